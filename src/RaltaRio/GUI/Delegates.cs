namespace RaltaRio.GUI
{
    /// <summary>
    /// The mouse buttons that the GUI system is told about.
    /// </summary>
    public enum MouseButton
    {
        /// <summary>
        /// Only these two buttons are ever reported to GUI items.
        /// </summary>
        Left,
        Right
    }

    /// <summary>
    /// Invoked by a button with itself when it is clicked.
    /// </summary>
    public delegate void ButtonEventHandler(Button buttonClicked);

    /// <summary>
    /// Invoked by a list with the index of the item selected.
    /// </summary>
    public delegate void ListEventHandler(ushort itemIndex);

    /// <summary>
    /// Invoked by a toggle with true when the top value is selected.
    /// </summary>
    public delegate void ToggleEventHandler(bool topValueSelected);

    /// <summary>
    /// Invoked by a number value with its new value.
    /// </summary>
    public delegate void NumberValueEventHandler(int value);
}
