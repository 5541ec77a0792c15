// Stand-in for ODE.NET (physics engine): the world that keeps the bodies, solves the step's contacts and integrates the bodies.
using System.Collections.Generic;
using Microsoft.DirectX;
using ODE.Joints;

namespace ODE
{
    public class World
    {
        // How much of the approaching speed a contact gives back.
        private const float Bounce = 0.5f;

        private Vector3 gravity = new Vector3(0f, 0f, 0f);
        private bool autoDisable = false;
        private float autoDisableLinearThreshold = 0.01f;
        private float autoDisableAngularThreshold = 0.01f;
        private int autoDisableSteps = 10;
        private float cfm = 0.00001f;

        internal List<Body> bodies = new List<Body>();
        internal List<ContactJoint> contactJoints = new List<ContactJoint>();

        public Vector3 Gravity
        {
            set { gravity = value; }
        }

        public bool AutoDisable
        {
            set { autoDisable = value; }
        }

        public float AutoDisableLinearThreshold
        {
            set { autoDisableLinearThreshold = value; }
        }

        public float AutoDisableAngularThreshold
        {
            set { autoDisableAngularThreshold = value; }
        }

        public int AutoDisableSteps
        {
            set { autoDisableSteps = value; }
        }

        public float CFM
        {
            set { cfm = value; }
        }

        public void QuickStep(float step, int iterations)
        {
            // Contacts first, a pass at a time, until no contact changes anything.
            for (int i = 0; i < iterations; i++)
            {
                bool changed = false;
                foreach (ContactJoint joint in contactJoints)
                {
                    if (SolveContact(joint))
                    {
                        changed = true;
                    }
                }
                if (!changed)
                {
                    break;
                }
            }

            foreach (Body body in bodies)
            {
                if (body.Enabled)
                {
                    MoveBody(body, step);
                }
            }
        }

        // Exchanges momentum along the contact normal (from body 2 towards body 1) when the two approach.
        // A geom with no body is immovable; a disabled body wakes when an enabled one runs into it.
        private bool SolveContact(ContactJoint joint)
        {
            Body body1 = joint.body1;
            Body body2 = joint.body2;
            bool enabled1 = body1 != null && body1.Enabled;
            bool enabled2 = body2 != null && body2.Enabled;
            if (!enabled1 && !enabled2)
            {
                return false;
            }

            Vector3 velocity1 = body1 != null ? body1.Velocity : new Vector3(0f, 0f, 0f);
            Vector3 velocity2 = body2 != null ? body2.Velocity : new Vector3(0f, 0f, 0f);
            float approach = Vector3.Dot(velocity1 - velocity2, joint.normal);
            if (approach >= 0f)
            {
                return false;
            }

            float inverseMass1 = body1 != null ? 1f / body1.Mass.total : 0f;
            float inverseMass2 = body2 != null ? 1f / body2.Mass.total : 0f;
            // The bounce is the same for every contact, and there is no friction and no torque, so
            // a contact changes only linear velocity along the normal. In ODE, each contact joint
            // carries its own surface settings and acts at its contact point.
            float impulse = -(1f + Bounce) * approach / (inverseMass1 + inverseMass2);
            if (body1 != null)
            {
                body1.Velocity = velocity1 + joint.normal * (impulse * inverseMass1);
                body1.Enabled = true;
            }
            if (body2 != null)
            {
                body2.Velocity = velocity2 - joint.normal * (impulse * inverseMass2);
                body2.Enabled = true;
            }
            return true;
        }

        private void MoveBody(Body body, float step)
        {
            Vector3 acceleration = body.force * (1f / body.Mass.total);
            if (body.InfluencedByGravity)
            {
                acceleration = acceleration + gravity;
            }
            body.Velocity = body.Velocity + acceleration * step;
            body.Position = body.Position + body.Velocity * step;

            float angularSpeed = body.AngularVelocity.Length();
            if (angularSpeed > 0f)
            {
                body.Rotation = body.Rotation * Matrix.RotationAxis(body.AngularVelocity, angularSpeed * step);
            }
            body.force = new Vector3(0f, 0f, 0f);

            if (autoDisable && body.Velocity.Length() <= autoDisableLinearThreshold && angularSpeed <= autoDisableAngularThreshold)
            {
                body.idleSteps++;
                if (body.idleSteps >= autoDisableSteps)
                {
                    body.Enabled = false;
                }
            }
            else
            {
                body.idleSteps = 0;
            }
        }
    }
}
