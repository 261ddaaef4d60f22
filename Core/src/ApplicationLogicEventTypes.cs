namespace Core
{
    /// <summary>
    /// Job carried by JobFrameUpdateEventArgs. Nothing raises that event args class, so no job is
    /// named yet.
    /// </summary>
    public enum UpdateJobFrameEnum
    {
    }

    /// <summary>
    /// Change carried by AccountConnectionStateChangedEventArgs. Nothing raises that event args
    /// class, so no change is named yet.
    /// </summary>
    public enum AccountConnectionChangedType
    {
    }
}
