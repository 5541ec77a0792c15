// Stand-in for ODE.NET (physics engine): the collider that tells both geoms of a pair and, unless one cancels, joins their bodies by contact joints for the step.
using System;
using ODE.Geoms;
using ODE.Joints;

namespace ODE
{
    public class ContactEventArgs : EventArgs
    {
        private Geom collidingGeom;
        private bool cancel = false;

        internal ContactEventArgs(Geom collidingGeom)
        {
            this.collidingGeom = collidingGeom;
        }

        public Geom CollidingGeom
        {
            get { return collidingGeom; }
        }

        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }
    }

    public class DefaultCollider
    {
        private World world;

        public DefaultCollider(World world)
        {
            this.world = world;
        }

        public void Collide(ContactInfo[] contacts, Geom geom1, Geom geom2)
        {
            bool cancelled = geom1.RaiseCollide(geom2);
            if (geom2.RaiseCollide(geom1))
            {
                cancelled = true;
            }
            if (cancelled || contacts == null)
            {
                return;
            }
            Body body1 = geom1.RigidBody;
            Body body2 = geom2.RigidBody;
            if (body1 == null && body2 == null)
            {
                return;
            }
            foreach (ContactInfo contact in contacts)
            {
                world.contactJoints.Add(new ContactJoint(this, body1, body2, contact.normal));
            }
        }

        public void ClearContactJoints()
        {
            world.contactJoints.RemoveAll(delegate(ContactJoint joint) { return joint.group == this; });
        }
    }
}
