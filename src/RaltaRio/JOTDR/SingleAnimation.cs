using OgreDotNet;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// This is the mutable state of one queue entry, changed only by AnimationController. A null
    /// currentFadeInTime or currentFadeOutTime means that fade is not running. An entry is removed
    /// once its fade-out completes or it is stopped.
    /// </summary>
    internal class SingleAnimation
    {
        /// <summary>
        /// Name of the animation
        /// </summary>
        public string animationName;

        /// <summary>
        /// The associated Ogre animation state
        /// </summary>
        public AnimationState animationState;

        /// <summary>
        /// A value that the animation time will be multiplied by if set
        /// </summary>
        public float? timeMultiplier;

        /// <summary>
        /// Time for the animation to fade in
        /// </summary>
        public float fadeInTime;

        /// <summary>
        /// Time for the animation to fade out
        /// </summary>
        public float fadeOutTime;

        /// <summary>
        /// Indicates whether the animation will loop forever if true
        /// </summary>
        public bool loop;

        /// <summary>
        /// The transition method used to change from one animation to another
        /// </summary>
        public TransitionMethod transitionMethod;

        /// <summary>
        /// The current time that has been faded in so far (only applies if the animation is fading
        /// in)
        /// </summary>
        public float? currentFadeInTime;

        /// <summary>
        /// The current time that has been faded out so far (only applies if the animation is fading
        /// out)
        /// </summary>
        public float? currentFadeOutTime;

        /// <summary>
        /// Indicates, if true, that the old animation should only start fading towards the end of its
        /// length
        /// </summary>
        public bool fadeAtEnd;

        /// <summary>
        /// Indicates that the animation should continue from its last position if true, or start from
        /// the beginning if false
        /// </summary>
        public bool continueFromLastPosition;

        /// <summary>
        /// Indicates if the animation is waiting to start, that is, it is in the queue but has not
        /// started yet
        /// </summary>
        public bool waitingToStart;
    }
}
