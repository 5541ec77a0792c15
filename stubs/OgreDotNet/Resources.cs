// Stand-in for OgreDotNet (renderer): materials, meshes, textures and resource groups; nothing is read from disk.
using System;
using System.Collections.Generic;

namespace OgreDotNet
{
    public enum TextureFilterOptions
    {
        TFO_BILINEAR = 1
    }

    public enum LayerBlendOperationEx
    {
        LBX_SOURCE1 = 0
    }

    public enum LayerBlendSource
    {
        LBS_MANUAL = 4
    }

    public class ResourcePtr
    {
        internal Material material;

        internal ResourcePtr(Material material)
        {
            this.material = material;
        }
    }

    public class MaterialPtr
    {
        private Material material;

        public MaterialPtr(ResourcePtr resource)
        {
            material = resource.material;
        }

        public Material Get()
        {
            return material;
        }
    }

    // Materials are made on first use, each with one technique, one pass and one texture unit.
    public class MaterialManager
    {
        private static MaterialManager instance = new MaterialManager();
        private Dictionary<string, Material> materials = new Dictionary<string, Material>();

        internal MaterialManager()
        {
        }

        public static MaterialManager Instance
        {
            get { return instance; }
        }

        public static MaterialManager GetSingleton()
        {
            return Instance;
        }

        internal static void Reset()
        {
            instance = new MaterialManager();
        }

        internal Material GetMaterial(string name)
        {
            Material material;
            if (!materials.TryGetValue(name, out material))
            {
                material = new Material(name, 1f);
                materials.Add(name, material);
            }
            return material;
        }

        internal void Add(Material material)
        {
            materials[material.name] = material;
        }

        /// <summary>
        /// An unknown name makes a new material here, whereas Ogre's getByName gives a null pointer
        /// for a material it does not have.
        /// </summary>
        public ResourcePtr getByName(string name)
        {
            return new ResourcePtr(GetMaterial(name));
        }

        /// <summary>
        /// The group is ignored and nothing is read; Ogre finds and loads the resource from the
        /// locations of the group it is given.
        /// </summary>
        public ResourcePtr Load(string name, string group)
        {
            return getByName(name);
        }

        // Removing a material that is not there does nothing.
        public void remove(string name)
        {
            materials.Remove(name);
        }

        // Texture filtering has no effect: no textures are drawn.
        public void SetDefaultTextureFiltering(TextureFilterOptions filtering)
        {
        }

        public void SetDefaultAnisotropy(uint anisotropy)
        {
        }
    }

    public class Material
    {
        internal string name;
        private Technique technique;

        internal Material(string name, float manualAlpha)
        {
            this.name = name;
            technique = new Technique(manualAlpha);
        }

        // The copy takes the new name, replacing any material of that name.
        public MaterialPtr Clone(string newName)
        {
            // Only the manual alpha carries over to the copy; Ogre's clone copies every technique,
            // pass and texture unit setting of the material.
            Material copy = new Material(newName, technique.pass.textureUnit.manualAlpha);
            MaterialManager.Instance.Add(copy);
            return new MaterialPtr(new ResourcePtr(copy));
        }

        public Technique GetTechnique(ushort index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return technique;
        }

        internal float ManualAlpha
        {
            get { return technique.pass.textureUnit.manualAlpha; }
        }
    }

    public class Technique
    {
        internal Pass pass;

        internal Technique(float manualAlpha)
        {
            pass = new Pass(manualAlpha);
        }

        public Pass getPass(ushort index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return pass;
        }
    }

    public class Pass
    {
        internal TextureUnitState textureUnit;

        internal Pass(float manualAlpha)
        {
            textureUnit = new TextureUnitState(manualAlpha);
        }

        public TextureUnitState getTextureUnitState(ushort index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return textureUnit;
        }
    }

    public class TextureUnitState
    {
        internal float manualAlpha;

        internal TextureUnitState(float manualAlpha)
        {
            this.manualAlpha = manualAlpha;
        }

        // Direct3D 9 keeps a single manual blend factor per texture stage: with both sources manual, the second
        // source's value (arg2) is the one that stays, and that is the alpha the GUI gives.
        public void setAlphaOperation(LayerBlendOperationEx operation, LayerBlendSource source1, LayerBlendSource source2,
            float arg1, float arg2, float manualBlend)
        {
            // The operation, both sources, arg1 and manualBlend are neither checked nor kept, so
            // any call leaves only arg2; Ogre records the whole blend mode on the texture unit.
            manualAlpha = arg2;
        }
    }

    public class MeshManager
    {
        private static MeshManager instance = new MeshManager();
        private Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        internal MeshManager()
        {
        }

        public static MeshManager Instance
        {
            get { return instance; }
        }

        internal static void Reset()
        {
            instance = new MeshManager();
        }

        internal Mesh GetMesh(string name)
        {
            Mesh mesh;
            if (!meshes.TryGetValue(name, out mesh))
            {
                mesh = new Mesh(name);
                meshes.Add(name, mesh);
            }
            return mesh;
        }

        public MeshPtr Load(string name, string group)
        {
            return new MeshPtr(GetMesh(name));
        }

        public MeshPtr CreatePlane(string name, string group, Plane plane, float width, float height,
            int xsegments, int ysegments, bool normals, int numTexCoordSets, float uTile, float vTile, Math3D.Vector3 upVector)
        {
            // No geometry is built: the plane, sizes, segments, normals and tiling are all
            // ignored, and the mesh is the same empty one Load gives for that name, while Ogre
            // creates the plane's vertices here.
            return new MeshPtr(GetMesh(name));
        }

        public void unloadUnreferencedResources()
        {
        }
    }

    public class TextureManager
    {
        private static TextureManager instance = new TextureManager();

        internal TextureManager()
        {
        }

        public static TextureManager Instance
        {
            get { return instance; }
        }

        // No textures are loaded: mipmap settings and unloading change nothing.
        public void SetDefaultNumMipmaps(int num)
        {
        }

        public void unloadUnreferencedResources()
        {
        }
    }

    // Resource groups record their locations; there are no resources to find in them.
    public class ResourceGroupManager
    {
        public const string DEFAULT_RESOURCE_GROUP_NAME = "General";

        private static ResourceGroupManager instance = new ResourceGroupManager();
        private Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();

        internal ResourceGroupManager()
        {
            groups.Add(DEFAULT_RESOURCE_GROUP_NAME, new List<string>());
        }

        public static ResourceGroupManager Instance
        {
            get { return instance; }
        }

        public static ResourceGroupManager getSingleton()
        {
            return Instance;
        }

        internal static void Reset()
        {
            instance = new ResourceGroupManager();
        }

        private void CheckGroup(string name)
        {
            if (!groups.ContainsKey(name))
                throw new ArgumentException("Cannot find a resource group named '" + name + "'.", "name");
        }

        public void createResourceGroup(string name)
        {
            if (groups.ContainsKey(name))
                throw new ArgumentException("A resource group named '" + name + "' already exists.", "name");
            groups.Add(name, new List<string>());
        }

        public void destroyResourceGroup(string name)
        {
            CheckGroup(name);
            groups.Remove(name);
        }

        public void addResourceLocation(string name, string locType)
        {
            addResourceLocation(name, locType, DEFAULT_RESOURCE_GROUP_NAME);
        }

        // A location added to a group not made yet makes the group, as Ogre does.
        internal void addResourceLocation(string name, string locType, string groupName)
        {
            List<string> locations;
            if (!groups.TryGetValue(groupName, out locations))
            {
                locations = new List<string>();
                groups.Add(groupName, locations);
            }
            locations.Add(locType + ":" + name);
        }

        // There are no resources to load: initialising only needs the group to be there.
        public void initialiseResourceGroup(string name)
        {
            CheckGroup(name);
        }

        /// <summary>
        /// This does nothing here; Ogre parses the scripts and loads the resources of every group
        /// at this call.
        /// </summary>
        public void initialiseAllResourceGroups()
        {
        }
    }
}
