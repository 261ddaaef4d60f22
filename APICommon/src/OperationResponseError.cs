/*
 * Three error states; None comes first, so it is the default value.
 */
namespace APICommon
{
    public enum OperationResponseError
    {
        None,
        NotInitialised,
        CommunicationFailure
    }
}
