namespace Core.InAppMessaging
{
    /// <summary>
    /// Whether a chat message came from a user or was made by the application itself.
    /// </summary>
    public enum ChatMessageType
    {
        User,
        System
    }
}
