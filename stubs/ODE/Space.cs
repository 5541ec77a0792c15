// Stand-in for ODE.NET (physics engine): a space of geoms that finds the touching pairs (by bounding spheres) and hands each to its collider.
using System.Collections.Generic;
using Microsoft.DirectX;
using ODE.Geoms;
using ODE.Joints;

namespace ODE
{
    public delegate void CollisionDelegate(ContactInfo[] contacts, Geom geom1, Geom geom2);

    public class Space
    {
        private List<Geom> geoms = new List<Geom>();
        private CollisionDelegate collider;

        public CollisionDelegate Collider
        {
            set { collider = value; }
        }

        public void Add(Geom geom)
        {
            if (geom.space != this)
            {
                geoms.Add(geom);
                geom.space = this;
            }
        }

        public void Remove(Geom geom)
        {
            if (geom.space == this)
            {
                geoms.Remove(geom);
                geom.space = null;
            }
        }

        public void Collide()
        {
            if (collider == null)
            {
                return;
            }
            // A handler may take geoms out while the pairs are handed on.
            Geom[] current = geoms.ToArray();
            for (int i = 0; i < current.Length; i++)
            {
                for (int j = i + 1; j < current.Length; j++)
                {
                    Geom geom1 = current[i];
                    Geom geom2 = current[j];
                    if (geom1.space != this || geom2.space != this)
                    {
                        continue;
                    }
                    if (geom1.RigidBody != null && geom1.RigidBody == geom2.RigidBody)
                    {
                        continue;
                    }
                    Vector3 between = geom1.Position - geom2.Position;
                    float reach = geom1.BoundingRadius + geom2.BoundingRadius;
                    if (between.LengthSq() > reach * reach)
                    {
                        continue;
                    }
                    Vector3 normal = new Vector3(0f, 1f, 0f);
                    if (between.LengthSq() > 0f)
                    {
                        normal = between;
                        normal.Normalize();
                    }
                    // Each touching pair gives one contact that carries only a normal, with no
                    // position or depth. ODE reports up to the requested number of contact points,
                    // each with its position and penetration depth.
                    collider(new ContactInfo[] { new ContactInfo(normal) }, geom1, geom2);
                }
            }
        }
    }
}
