namespace APICommon.InAppMessaging
{
    /// <summary>
    /// When do you want to be allowed to delete messages? For now the options are either on "read" or on "actiontaken".
    /// Read means the message has been read, whereas ActionTaken implies it has been acted on
    /// </summary>
    public enum ExpirationCriterias
    {
        /// <summary>
        /// Read is zero, so messages default to expiring once read.
        /// </summary>
        Read,
        ActionTaken,
        Version
    }
}
