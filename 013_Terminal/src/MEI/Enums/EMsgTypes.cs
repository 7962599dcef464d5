/*
 * Message type codes 0x01–0x07; none is zero, so default(EMsgTypes) is unnamed.
 */
namespace MEI.Enums
{
    public enum EMsgTypes : byte
    {
        HostToAcceptor = 0x01,
        AcceptorToHost = 0x02,
        Bookmark = 0x03,
        CalibrateMode = 0x04,
        FlashDownload = 0x05,
        System = 0x06,
        Extended = 0x07
    }
}
