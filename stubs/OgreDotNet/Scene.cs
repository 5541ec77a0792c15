// Stand-in for OgreDotNet (renderer): the scene manager with its named objects, flat world geometry and ray queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace OgreDotNet
{
    public enum SceneType
    {
        ST_EXTERIOR_CLOSE = 2
    }

    public enum ShadowTechnique
    {
        SHADOWTYPE_NONE = 0x00,
        SHADOWTYPE_STENCIL_ADDITIVE = 0x11
    }

    public enum FogMode
    {
        FOG_NONE = 0,
        FOG_LINEAR = 3
    }

    public class SceneManager
    {
        public const uint WORLD_GEOMETRY_TYPE_MASK = 0x80000000;

        internal string name;
        private SceneNode rootSceneNode;
        private Dictionary<string, SceneNode> sceneNodes = new Dictionary<string, SceneNode>();
        private Dictionary<string, Entity> entities = new Dictionary<string, Entity>();
        private Dictionary<string, Camera> cameras = new Dictionary<string, Camera>();
        private Dictionary<string, Light> lights = new Dictionary<string, Light>();
        private Dictionary<string, ParticleSystem> particleSystems = new Dictionary<string, ParticleSystem>();
        private Dictionary<string, StaticGeometry> staticGeometries = new Dictionary<string, StaticGeometry>();
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation>();
        private Dictionary<string, AnimationState> animationStates = new Dictionary<string, AnimationState>();
        private List<SceneNode> autoTrackingNodes = new List<SceneNode>();
        internal bool hasWorldGeometry;
        private int nextNodeNumber = 1;
        internal Viewport currentViewport;

        internal SceneManager(string name)
        {
            this.name = name;
            rootSceneNode = new SceneNode(this, name + "/Root");
        }

        // Names are unique for each kind of object.
        private static T Register<T>(Dictionary<string, T> registry, string name, T item, string kind)
        {
            // A name already in use throws ArgumentException in this stub; Ogre's SceneManager
            // also refuses a duplicate name, but with its own exception type.
            if (registry.ContainsKey(name))
                throw new ArgumentException("A " + kind + " with the name '" + name + "' already exists.", "name");
            registry.Add(name, item);
            return item;
        }

        // Frees the name, unless another object has taken it since.
        private static void Unregister<T>(Dictionary<string, T> registry, string name, T item) where T : class
        {
            T registered;
            if (registry.TryGetValue(name, out registered) && registered == item)
                registry.Remove(name);
        }

        public SceneNode GetRootSceneNode()
        {
            return rootSceneNode;
        }

        internal string NextNodeName()
        {
            string nodeName;
            do
            {
                nodeName = "Unnamed_" + nextNodeNumber;
                nextNodeNumber++;
            }
            while (sceneNodes.ContainsKey(nodeName));
            return nodeName;
        }

        internal SceneNode CreateSceneNode(string nodeName)
        {
            if (nodeName == null)
                nodeName = NextNodeName();
            return Register(sceneNodes, nodeName, new SceneNode(this, nodeName), "scene node");
        }

        internal void DestroySceneNode(SceneNode node)
        {
            Unregister(sceneNodes, node.name, node);
            if (node.parent != null)
                node.parent.RemoveChild(node);
            foreach (Node child in new List<Node>(node.children))
                node.RemoveChild(child);
            node.DetachAllObjects();
            autoTrackingNodes.Remove(node);
            foreach (SceneNode tracking in new List<SceneNode>(autoTrackingNodes))
            {
                if (tracking.autoTrackTarget == node)
                    tracking.SetAutoTracking(false);
            }
        }

        internal void NotifyAutoTracking(SceneNode node, bool enabled)
        {
            autoTrackingNodes.Remove(node);
            if (enabled)
                autoTrackingNodes.Add(node);
        }

        public Camera CreateCamera(string name)
        {
            return Register(cameras, name, new Camera(name, this), "camera");
        }

        public Entity CreateEntity(string name, string meshName)
        {
            return Register(entities, name, new Entity(name, MeshManager.Instance.GetMesh(meshName)), "entity");
        }

        public void DestroyEntity(Entity entity)
        {
            Unregister(entities, entity.name, entity);
            entity.Detach();
        }

        public Light CreateLight(string name)
        {
            return Register(lights, name, new Light(name), "light");
        }

        // The template's particles are art: the system keeps one emitter whatever the template.
        public ParticleSystem CreateParticleSystem(string name, string templateName)
        {
            return Register(particleSystems, name, new ParticleSystem(name), "particle system");
        }

        public void DestroyParticleSystem(ParticleSystem particleSystem)
        {
            Unregister(particleSystems, particleSystem.name, particleSystem);
            particleSystem.Detach();
        }

        public StaticGeometry CreateStaticGeometry(string name)
        {
            return Register(staticGeometries, name, new StaticGeometry(), "static geometry");
        }

        public Animation CreateAnimation(string name, float length)
        {
            return Register(animations, name, new Animation(length), "animation");
        }

        public AnimationState CreateAnimationState(string animationName)
        {
            Animation animation;
            if (!animations.TryGetValue(animationName, out animation))
                throw new ArgumentException("There is no animation named '" + animationName + "'.", "animationName");
            return Register(animationStates, animationName, new AnimationState(animationName, animation.Length), "animation state");
        }

        // Destroys everything in the scene but the cameras, which are only set loose from their nodes.
        public void ClearScene()
        {
            staticGeometries.Clear();
            entities.Clear();
            lights.Clear();
            particleSystems.Clear();
            animationStates.Clear();
            animations.Clear();
            autoTrackingNodes.Clear();
            foreach (SceneNode node in new List<SceneNode>(sceneNodes.Values))
                DestroySceneNode(node);
            rootSceneNode.DetachAllObjects();
            hasWorldGeometry = false;
        }

        // Lighting, shadows, fog and sky change only the 3D picture, which the stand-in does not draw.
        public void SetAmbientLight(Color colour)
        {
        }

        private ShadowTechnique shadowTechnique = ShadowTechnique.SHADOWTYPE_NONE;

        public void SetShadowTechnique(ShadowTechnique technique)
        {
            shadowTechnique = technique;
        }

        public void SetShadowFarDistance(float distance)
        {
        }

        public void SetShadowColour(Color colour)
        {
        }

        public void SetFog(FogMode mode)
        {
        }

        public void SetFog(FogMode mode, Color colour, float density, float linearStart, float linearEnd)
        {
        }

        public void SetSkyPlane(bool enable, Plane plane, string materialName, float scale, float tiling,
            bool drawFirst, float bow, int xsegments, int ysegments)
        {
        }

        public Viewport getCurrentViewport()
        {
            return currentViewport;
        }

        // Whatever the terrain configuration, the world geometry is flat ground at height 0.
        public void SetWorldGeometry(string fileName)
        {
            hasWorldGeometry = true;
        }

        public RaySceneQuery CreateRayQuery(Ray ray)
        {
            RaySceneQuery query = new RaySceneQuery(this);
            query.setRay(ray);
            return query;
        }

        // What Ogre does between frame started and frame ended: enabled scene animations move their nodes,
        // then auto-tracking nodes turn towards their targets.
        internal void UpdateScene()
        {
            foreach (AnimationState state in animationStates.Values)
            {
                Animation animation;
                if (state.Enabled && animations.TryGetValue(state.AnimationName, out animation))
                    animation.Apply(state.TimePosition, state.Weight);
            }
            foreach (SceneNode node in autoTrackingNodes)
                node.AutoTrack();
        }
    }

    // Static geometry is only baked and drawn, and the stand-in draws nothing 3D.
    public class StaticGeometry
    {
        internal StaticGeometry()
        {
        }

        public void addEntity(Entity entity, Math3D.Vector3 position, Math3D.Quaternion orientation, Math3D.Vector3 scale)
        {
        }

        public void setCastShadows(bool castShadows)
        {
        }

        public void build()
        {
        }
    }

    public class OgreVector3
    {
        internal float x;
        internal float y;
        internal float z;

        public OgreVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Plane
    {
        public OgreVector3 Normal = new OgreVector3(0, 0, 0);
        public float D;
    }

    public class Ray
    {
        internal Math3D.Vector3 origin;
        internal Math3D.Vector3 direction;

        public Ray(Math3D.Vector3 origin, Math3D.Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public void setOrigin(Math3D.Vector3 origin)
        {
            this.origin = origin;
        }

        public void setDirection(Math3D.Vector3 direction)
        {
            this.direction = direction;
        }
    }

    public class SceneQuery
    {
        public enum WorldFragmentType
        {
            WFT_NONE = 0,
            WFT_SINGLE_INTERSECTION = 2
        }

        internal SceneManager creator;
        internal uint queryTypeMask = 0xFFFFFFFF;
        internal WorldFragmentType worldFragmentType = WorldFragmentType.WFT_NONE;

        internal SceneQuery(SceneManager creator)
        {
            this.creator = creator;
        }

        // The mask picks the movable objects a query may hit; the placeholder entities have no shape to hit.
        public void setQueryMask(uint mask)
        {
        }

        public void setQueryTypeMask(uint mask)
        {
            queryTypeMask = mask;
        }

        public void setWorldFragmentType(WorldFragmentType worldFragmentType)
        {
            this.worldFragmentType = worldFragmentType;
        }
    }

    public class RaySceneQuery : SceneQuery
    {
        private Ray ray;

        internal RaySceneQuery(SceneManager creator)
            : base(creator)
        {
        }

        // The query keeps its own copy of the ray, as Ogre's does.
        public void setRay(Ray ray)
        {
            this.ray = new Ray(ray.origin, ray.direction);
        }

        // Only world geometry is hit (the placeholder entities have no shape to hit): the flat ground at height 0,
        // where the ray reaches it.
        public RaySceneQueryResult execute()
        {
            List<RaySceneQueryResultEntry> entries = new List<RaySceneQueryResultEntry>();
            if (creator.hasWorldGeometry && (queryTypeMask & SceneManager.WORLD_GEOMETRY_TYPE_MASK) != 0 &&
                worldFragmentType == WorldFragmentType.WFT_SINGLE_INTERSECTION && ray.direction.y != 0)
            {
                float t = -ray.origin.y / ray.direction.y;
                if (t >= 0)
                    entries.Add(new RaySceneQueryResultEntry(new WorldFragment(ray.origin + ray.direction * t)));
            }
            return new RaySceneQueryResult(entries);
        }
    }

    public class RaySceneQueryResult : IEnumerable<RaySceneQueryResultEntry>
    {
        private List<RaySceneQueryResultEntry> entries;

        internal RaySceneQueryResult(List<RaySceneQueryResultEntry> entries)
        {
            this.entries = entries;
        }

        public IEnumerator<RaySceneQueryResultEntry> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }

    public class RaySceneQueryResultEntry
    {
        private WorldFragment worldFragment;

        internal RaySceneQueryResultEntry(WorldFragment worldFragment)
        {
            this.worldFragment = worldFragment;
        }

        public WorldFragment getWorldFragment()
        {
            return worldFragment;
        }
    }

    public class WorldFragment
    {
        private Math3D.Vector3 singleIntersection;

        internal WorldFragment(Math3D.Vector3 singleIntersection)
        {
            this.singleIntersection = singleIntersection;
        }

        public Math3D.Vector3 getSingleIntersection()
        {
            return singleIntersection;
        }
    }
}
