// Stand-in for ODE.NET (physics engine): collision shapes; a shape with a RigidBody takes that body's place and turn.
using Microsoft.DirectX;

namespace ODE.Geoms
{
    public delegate void GeomContactEventHandler(ContactEventArgs eventArgs);

    public abstract class Geom
    {
        private Vector3 position = new Vector3(0f, 0f, 0f);
        private Matrix rotation = Matrix.RotationX(0f);
        private Body rigidBody;
        private object userData;

        internal Space space;

        public event GeomContactEventHandler Collide;

        // Radius of a sphere about the centre that holds the whole shape.
        internal abstract float BoundingRadius { get; }

        public Vector3 Position
        {
            get { return rigidBody != null ? rigidBody.Position : position; }
            set
            {
                if (rigidBody != null)
                {
                    rigidBody.Position = value;
                }
                else
                {
                    position = value;
                }
            }
        }

        public Matrix Rotation
        {
            get { return rigidBody != null ? rigidBody.Rotation : rotation; }
            set
            {
                if (rigidBody != null)
                {
                    rigidBody.Rotation = value;
                }
                else
                {
                    rotation = value;
                }
            }
        }

        public Body RigidBody
        {
            internal get { return rigidBody; }
            set
            {
                if (rigidBody != null && value == null)
                {
                    position = rigidBody.Position;
                    rotation = rigidBody.Rotation;
                }
                rigidBody = value;
            }
        }

        public object UserData
        {
            get { return userData; }
            set { userData = value; }
        }

        // Tells this geom's handlers that it touches the other; true when a handler cancels the contact.
        internal bool RaiseCollide(Geom collidingGeom)
        {
            ContactEventArgs eventArgs = new ContactEventArgs(collidingGeom);
            if (Collide != null)
            {
                Collide(eventArgs);
            }
            return eventArgs.Cancel;
        }
    }

    public class Sphere : Geom
    {
        private float radius;

        public Sphere(float radius)
        {
            this.radius = radius;
        }

        internal override float BoundingRadius
        {
            get { return radius; }
        }
    }

    public class Box : Geom
    {
        private float lengthX;
        private float lengthY;
        private float lengthZ;

        public Box(float lengthX, float lengthY, float lengthZ)
        {
            this.lengthX = lengthX;
            this.lengthY = lengthY;
            this.lengthZ = lengthZ;
        }

        internal override float BoundingRadius
        {
            get { return 0.5f * (float)System.Math.Sqrt(lengthX * lengthX + lengthY * lengthY + lengthZ * lengthZ); }
        }
    }
}
