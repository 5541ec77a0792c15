// Stand-in for ODE.NET (physics engine): a rigid body kept by a World and moved by World.QuickStep.
using Microsoft.DirectX;

namespace ODE
{
    public class Body
    {
        private Vector3 position = new Vector3(0f, 0f, 0f);
        private Matrix rotation = Matrix.RotationX(0f);
        private Vector3 velocity = new Vector3(0f, 0f, 0f);
        private Vector3 angularVelocity = new Vector3(0f, 0f, 0f);
        private Mass mass = Mass.SphereTotal(1f, 1f);
        private bool influencedByGravity = true;
        private bool enabled = true;

        internal Vector3 force = new Vector3(0f, 0f, 0f);
        internal int idleSteps = 0;

        public Body(World world)
        {
            world.bodies.Add(this);
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Matrix Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        public Vector3 Velocity
        {
            get { return velocity; }
            set { velocity = value; }
        }

        public Vector3 AngularVelocity
        {
            get { return angularVelocity; }
            set { angularVelocity = value; }
        }

        public Mass Mass
        {
            get { return mass; }
            set { mass = value; }
        }

        public bool InfluencedByGravity
        {
            get { return influencedByGravity; }
            set { influencedByGravity = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                idleSteps = 0;
            }
        }

        // The force acts through the next step; a body that is pushed wakes.
        public void AddForce(Vector3 addedForce)
        {
            force = force + addedForce;
            Enabled = true;
        }
    }
}
