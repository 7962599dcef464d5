/*
 * Whether the bill cassette is fitted; Inplace is the zero default.
 */
namespace MEI.Enums
{
    public enum EBillCassetteStatus : byte
    {
        Inplace,
        Removed
    }
}
