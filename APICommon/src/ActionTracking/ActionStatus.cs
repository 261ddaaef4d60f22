namespace APICommon.ActionTracking
{
    public enum ActionStatus
    {
        /// <summary>
        /// Values are implicit and positional, so reordering changes the meaning of stored
        /// statuses.
        /// </summary>
        Fresh, //Action has been recorded and is awaiting confirmation that it has been actioned.
        Consumed, //The requested action has been taken. E.g. A designator was added to cart.
        Expired, //Action no long needs confirmation to be taken.
    }

}
