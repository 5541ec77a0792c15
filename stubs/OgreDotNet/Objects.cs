// Stand-in for OgreDotNet (renderer): the movable objects (entities on blank placeholder meshes, cameras, lights, particle systems).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace OgreDotNet
{
    public class MovableObject
    {
        internal string name;
        internal SceneNode parentNode;

        internal MovableObject(string name)
        {
            this.name = name;
        }

        internal void Detach()
        {
            if (parentNode != null)
            {
                parentNode.objects.Remove(this);
                parentNode = null;
            }
        }
    }

    // Art is missing: every mesh is a blank placeholder with one sub-mesh, a unit bounding box and a skeleton
    // whose bones and animation states are made on first use.
    public class Entity : MovableObject
    {
        private Mesh mesh;
        private SkeletonInstance skeleton = new SkeletonInstance();
        private Dictionary<string, AnimationState> animationStates = new Dictionary<string, AnimationState>();

        internal Entity(string name, Mesh mesh)
            : base(name)
        {
            this.mesh = mesh;
        }

        public MeshPtr Mesh
        {
            get { return new MeshPtr(mesh); }
        }

        public SkeletonInstance Skeleton
        {
            get { return skeleton; }
        }

        public AnimationState GetAnimationState(string name)
        {
            AnimationState state;
            if (!animationStates.TryGetValue(name, out state))
            {
                state = new AnimationState(name, 1f);
                animationStates.Add(name, state);
            }
            return state;
        }

        public AxisAlignedBox GetBoundingBox()
        {
            return new AxisAlignedBox(new Math3D.Vector3(-0.5f, -0.5f, -0.5f), new Math3D.Vector3(0.5f, 0.5f, 0.5f));
        }

        // Query flags, visibility and material matter only to queries that hit entities and to the 3D picture: the
        // placeholders have no shape to hit and nothing 3D is drawn.
        public void SetQueryFlags(uint flags)
        {
        }

        public void SetVisible(bool visible)
        {
        }

        public void SetMaterialName(string name)
        {
        }
    }

    public class SkeletonInstance
    {
        private Dictionary<string, Bone> bones = new Dictionary<string, Bone>();

        internal SkeletonInstance()
        {
        }

        public Bone GetBone(string name)
        {
            Bone bone;
            if (!bones.TryGetValue(name, out bone))
            {
                bone = new Bone(name);
                bones.Add(name, bone);
            }
            return bone;
        }
    }

    public class Mesh
    {
        private List<SubMesh> subMeshes = new List<SubMesh>();

        // The one sub-mesh's material is named after the mesh, without the ".mesh" ending.
        internal Mesh(string name)
        {
            string materialName = name;
            if (materialName.EndsWith(".mesh"))
                materialName = materialName.Substring(0, materialName.Length - 5);
            subMeshes.Add(new SubMesh(materialName));
        }

        public SubMeshIteratorWrap GetSubMeshIterator()
        {
            return new SubMeshIteratorWrap(subMeshes);
        }
    }

    public class MeshPtr
    {
        private Mesh mesh;

        internal MeshPtr(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public Mesh Get()
        {
            return mesh;
        }
    }

    public class SubMesh
    {
        private string materialName;

        internal SubMesh(string materialName)
        {
            this.materialName = materialName;
        }

        public string MaterialName
        {
            get { return materialName; }
        }
    }

    // Goes through a list as it was when the iterator was made, as Ogre's iterator wrappers do.
    public class IteratorWrap<T>
    {
        private List<T> items;
        private int next;

        internal IteratorWrap(List<T> items)
        {
            this.items = new List<T>(items);
        }

        public bool hasMoreElements()
        {
            return next < items.Count;
        }

        public T getNext()
        {
            T item = items[next];
            next++;
            return item;
        }
    }

    public class SubMeshIteratorWrap : IteratorWrap<SubMesh>
    {
        internal SubMeshIteratorWrap(List<SubMesh> subMeshes)
            : base(subMeshes)
        {
        }
    }

    public class AxisAlignedBox
    {
        private Math3D.Vector3 minimum;
        private Math3D.Vector3 maximum;

        internal AxisAlignedBox(Math3D.Vector3 minimum, Math3D.Vector3 maximum)
        {
            this.minimum = minimum;
            this.maximum = maximum;
        }

        public Math3D.Vector3 Minimum
        {
            get { return minimum; }
        }

        public Math3D.Vector3 Maximum
        {
            get { return maximum; }
        }
    }

    public class Camera : MovableObject
    {
        private Math3D.Vector3 position = Math3D.Vector3.Zero;
        private Math3D.Quaternion orientation = Math3D.Quaternion.Identity;
        private float nearClipDistance = 100f;
        private float farClipDistance = 100000f;
        private float aspectRatio = 1.33333f;

        internal SceneManager creator;

        internal Camera(string name, SceneManager creator)
            : base(name)
        {
            this.creator = creator;
        }

        public Math3D.Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Math3D.Quaternion Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }

        public void SetPosition(float x, float y, float z)
        {
            position = new Math3D.Vector3(x, y, z);
        }

        public void SetPosition(Math3D.Vector3 position)
        {
            this.position = position;
        }

        // Moves along the camera's own axes.
        public void MoveRelative(Math3D.Vector3 d)
        {
            position = position + orientation * d;
        }

        // Turns the camera to face the point; as Ogre's cameras do by default, it keeps the Y axis as its yaw axis.
        public Math3D.Vector3 LookAt
        {
            set
            {
                Math3D.Vector3 realPosition = position;
                if (parentNode != null)
                    realPosition = parentNode.DerivedOrientation * position + parentNode.DerivedPosition;
                Math3D.Vector3 vec = value - realPosition;
                if (vec.Length() == 0)
                    return;
                Math3D.Quaternion current = orientation;
                if (parentNode != null)
                    current = parentNode.DerivedOrientation * orientation;
                Math3D.Quaternion target = Math3D.Quaternion.Facing(vec.Negated().Normalised(), current, true, Math3D.Vector3.UnitY);
                if (parentNode != null)
                    target = parentNode.DerivedOrientation.Inverse() * target;
                orientation = target;
            }
        }

        public float NearClipDistance
        {
            get { return nearClipDistance; }
            set { nearClipDistance = value; }
        }

        public float FarClipDistance
        {
            get { return farClipDistance; }
            set { farClipDistance = value; }
        }

        public float AspectRatio
        {
            get { return aspectRatio; }
            set { aspectRatio = value; }
        }
    }

    // A light changes only the 3D picture, which the stand-in does not draw: only its name counts.
    public class Light : MovableObject
    {
        public enum LightTypes
        {
            LT_POINT,
            LT_DIRECTIONAL
        }

        internal Light(string name)
            : base(name)
        {
        }

        public void SetLightType(LightTypes lightType)
        {
        }

        public void SetDiffuseColour(Color colour)
        {
        }

        public void SetSpecularColour(Color colour)
        {
        }

        public void SetPosition(float x, float y, float z)
        {
        }

        public void SetDirection(float x, float y, float z)
        {
        }
    }

    // Particle systems keep their emitters but emit no particles (there is no art to show them).
    public class ParticleSystem : MovableObject
    {
        private List<ParticleEmitter> emitters = new List<ParticleEmitter>();

        internal ParticleSystem(string name)
            : base(name)
        {
            // Each new system already holds one emitter. In Ogre, a system has no emitters until
            // they are added or copied from the template it was made from.
            emitters.Add(new ParticleEmitter());
        }

        public ParticleEmitter GetEmitter(ushort index)
        {
            return emitters[index];
        }

        public void removeAllEmitters()
        {
            emitters.Clear();
        }

        public void FastForward(float time)
        {
        }

        public uint GetNumParticles()
        {
            return 0;
        }

        public Particle GetParticle(uint index)
        {
            throw new ArgumentOutOfRangeException("index", "The particle system has no particles.");
        }
    }

    public class ParticleEmitter
    {
        private float emissionRate = 10f;

        internal ParticleEmitter()
        {
        }

        public float EmissionRate
        {
            get { return emissionRate; }
            set { emissionRate = value; }
        }
    }

    public class Particle
    {
        public Math3D.Vector3 position;
        public float timeToLive;

        internal Particle()
        {
        }
    }
}
