// Stand-in for ODE.NET (physics engine): a body's mass; only the total takes part in the stand-in's sums.

namespace ODE
{
    public struct Mass
    {
        internal float total;

        public static Mass BoxTotal(float totalMass, float lengthX, float lengthY, float lengthZ)
        {
            Mass mass = new Mass();
            mass.total = totalMass;
            return mass;
        }

        public static Mass SphereTotal(float totalMass, float radius)
        {
            Mass mass = new Mass();
            mass.total = totalMass;
            return mass;
        }
    }
}
