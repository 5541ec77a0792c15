namespace RaltaRio.JOTDR
{
    /// <summary>
    /// The level ends when the object comes within radius of the position:
    /// won when win is set, lost otherwise.
    /// </summary>
    class DistanceToPositionObjective
    {
        public bool win;
        /// <summary>
        /// Radius is in the same world units as position; the objective fires once the object with
        /// objectID is within it.
        /// </summary>
        public float radius;
        public Microsoft.DirectX.Vector3 position;
        public string objectID;
        public string message;
    }

    /// <summary>
    /// The level ends when the object is gone: won when win is set, lost
    /// otherwise.
    /// </summary>
    class RemoveObjectObjective
    {
        public bool win;
        public string objectID;
        public string message;
    }
}
