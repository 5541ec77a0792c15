using OgreDotNet;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// A rectangle of water; the ground height is at least its height.
    /// </summary>
    class WaterEntity
    {
        public float x;
        public float y;
        public float z;
        public float xLength;
        public float zLength;
    }

    /// <summary>
    /// A tree type that the tree map may place.
    /// </summary>
    class TreeDefinition
    {
        public string name;
        public float scaleMin;
        public float scaleMax;
        public float randomOffsetMax;
        public float weight;

        public TreeDefinition(string name, float scaleMin, float scaleMax, float randomOffsetMax, float weight)
        {
            this.name = name;
            this.scaleMin = scaleMin;
            this.scaleMax = scaleMax;
            this.randomOffsetMax = randomOffsetMax;
            this.weight = weight;
        }
    }

    /// <summary>
    /// The one entity made for a tree type, shared by every tree of that type.
    /// </summary>
    class TreeEntity
    {
        public string name;
        public Entity ogreEntity;
    }
}
