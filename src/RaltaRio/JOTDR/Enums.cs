namespace RaltaRio.JOTDR
{
    /// <summary>
    /// How a queued animation takes over from the animations before it.
    /// </summary>
    public enum TransitionMethod
    {
        InstantReplace,
        InstantFade,
        WaitOnPreviousAnimation,
        WaitOnPreviousTransition
    }

    /// <summary>
    /// How an animation is stopped.
    /// </summary>
    public enum StopAnimationOption
    {
        Now,
        Fade,
        WaitTillEnd
    }

    /// <summary>
    /// The difficulty the player chooses in the settings.
    /// </summary>
    public enum DifficultyLevel
    {
        Easy,
        Normal,
        High,
        Advanced
    }

    /// <summary>
    /// Called when a screen transition reaches its turning point.
    /// </summary>
    public delegate void TransitionDelegate();
}
