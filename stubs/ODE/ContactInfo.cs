// Stand-in for ODE.NET (physics engine): the contacts that Space.Collide finds and the contact joints that a collider makes from them.
using Microsoft.DirectX;

namespace ODE.Joints
{
    public class ContactInfo
    {
        // Unit vector from the second geom's centre towards the first's.
        internal Vector3 normal;

        internal ContactInfo(Vector3 normal)
        {
            this.normal = normal;
        }
    }

    internal class ContactJoint
    {
        internal DefaultCollider group;
        internal Body body1;
        internal Body body2;
        internal Vector3 normal;

        internal ContactJoint(DefaultCollider group, Body body1, Body body2, Vector3 normal)
        {
            this.group = group;
            this.body1 = body1;
            this.body2 = body2;
            this.normal = normal;
        }
    }
}
