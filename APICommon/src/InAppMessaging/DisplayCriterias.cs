namespace APICommon.InAppMessaging
{
    /// <summary>
    /// Some inapp messages might be rather delicate and distracting to the user (i.e. onboarding tutorial). As such we 
    /// only want to show such messages after a certain amount of times and not each time the inapp message popup
    /// opens. As such this enumeration specifies when to show such inappmessages so such strategies can be put in place.
    /// </summary>
    public enum DisplayCriterias
    {
        /// <summary>
        /// Immediate is zero, which makes it the default whenever no criteria is set.
        /// </summary>
        Immediate, //Some inappmessages are more or less time critical information and should be displayed instaneously and be injected on top of the queue. This is the default strategy.
        Scheduled, //For non-critical messages only. These will be put at the back of the queue and only when all other messages have been displayed will these get their turn.
        /// <summary>
        /// The name fixes the count at fifteen; changing the threshold elsewhere would make the
        /// name misleading.
        /// </summary>
        After15Times, //This is currently only used for synchronisation. We don't want the sync inapmessaging to be distracting hence only show on start-up or after n number of times.
        NotReadAfterDate,
    }
}
