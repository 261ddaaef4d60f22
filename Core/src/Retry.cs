namespace Core
{
    /// <summary>
    /// The context values of an application profile update that say how the call is retried:
    /// once at start-up, without limit at shutdown. The five-minute housekeeping update uses 2.
    /// </summary>
    public static class Retry
    {
        public const int Once = 1;
        public const int Infinitely = -1;
    }
}
