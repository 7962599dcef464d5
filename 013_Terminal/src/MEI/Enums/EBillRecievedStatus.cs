/*
 * Outcome of a bill insertion; Accepted is the zero default value.
 */
namespace MEI.Enums
{
    public enum EBillRecievedStatus : byte
    {
        Accepted,
        Rejected
    }
}
