namespace APICommon.InAppMessaging
{
    /// <summary>
    /// Represents the platform that the targeted user is on
    /// </summary>
    public enum TargetPlatforms
    {
        /// <summary>
        /// All is zero and thus the default; it covers every platform listed below.
        /// </summary>
        All, 
        Desktop,
        WindowsDesktop,
        MacDesktop,
        AppStoreMacDesktop,
        iOS,
        InternalAdmin,
        None
    }
}
