namespace Core
{
    /// <summary>
    /// Outcome reported with a background job's progress; the GUI colours its progress bar by it.
    /// </summary>
    public enum JobActionResult
    {
        Success,
        Warning,
        Error
    }
}
