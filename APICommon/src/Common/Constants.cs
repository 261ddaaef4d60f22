namespace APICommon.Common
{
    /// <summary>
    /// Shared constants, imported with "using static" by the HTML and Beatport track sources.
    /// </summary>
    public static class Constants
    {
    }
}
