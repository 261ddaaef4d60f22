namespace APICommon.Common
{
    /// <summary>
    /// Type of charge added to lossless downloads, if any
    /// </summary>
    public enum LosslessChargeType
    {
        /// <summary>
        /// Absolute is zero, so an unset field reads as Absolute, not None.
        /// </summary>
        Absolute,
        Surcharge,
        Calculation,
        None,
        Unavailable
    }
}
