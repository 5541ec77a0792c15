namespace RaltaRio.JOTDR
{
    /// <summary>
    /// The sound system the player chooses on the launch form (Hardware, the first item, by default).
    /// </summary>
    public enum SoundSettings
    {
        Hardware,
        /// <summary>
        /// Only Software changes behaviour; the other two values both initialise DirectSound3D.
        /// </summary>
        Software,
        HardwareAlternate
    }
}
