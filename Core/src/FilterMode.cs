namespace Core
{
    /// <summary>
    /// Which filters to apply. Include and Exclude are compared by name with
    /// DLL_Filter.GetActionString(), so they must keep these names.
    /// </summary>
    public enum FilterMode
    {
        Include,
        Exclude,
        Both
    }
}
