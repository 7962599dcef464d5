/*
 * Commands the host can send to the acceptor; None is zero.
 */
namespace MEI.Enums
{
    public enum EAcceptorCommands : byte
    {
        None,
        PowerUp,
        Return,
        SoftReset
    }
}
