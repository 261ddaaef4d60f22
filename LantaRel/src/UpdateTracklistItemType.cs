namespace LantaRel
{
    /// <summary>
    /// How a single track list row is redrawn: as the playing (highlighted) track or as a normal
    /// row.
    /// </summary>
    public enum UpdateTracklistItemType
    {
        HIGHLIGHT_ITEM,
        UNHIGHLIGHT_ITEM
    }
}
