/*
 * Acceptor states, a wider set than MEI's; Unknown is the zero default.
 */
namespace SOLVEREX.Enums
{
    public enum EAcceptorStates
    {
        Unknown,
        Idling,
        Accepting,
        Stacking,
        Returning,
        Inhibit,
        BillInEscrow,
        Rejecting

    }
}
