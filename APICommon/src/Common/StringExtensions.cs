namespace APICommon.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string is neither null nor empty.
        /// </summary>
        public static bool StringNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
