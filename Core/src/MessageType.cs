namespace Core
{
    /// <summary>
    /// Kind of message shown to the user; the GUI maps each value to a message box icon.
    /// </summary>
    public enum MessageType
    {
        Error,
        Information,
        Question,
        Warning
    }

    /// <summary>
    /// Buttons offered with a message; the GUI maps each value to message box buttons.
    /// </summary>
    public enum MessageButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    /// <summary>
    /// The button the user pressed. Core passes Cancel where no answer has been given yet.
    /// </summary>
    public enum MessageResult
    {
        Yes,
        No,
        OK,
        Cancel
    }
}
