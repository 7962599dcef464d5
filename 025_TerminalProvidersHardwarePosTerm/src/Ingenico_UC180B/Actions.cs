/*
 * Constants for a framed serial exchange. ConstantByte holds the ASCII control bytes used for
 * framing (STX, ETX) and for replies (ACK, NAK, EOT). The other enums name operation kinds and the
 * tags of request and response fields, used as they stand.
 */
namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public enum ConstantByte : byte
    {
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        NAK = 0x15,
        ACK = 0x06
    }

    public enum TypeOperation
    {
        PUR,
        CAN,
        CON,
        SET,
        EOT,
        ASK
    }

    public enum TegRequest
    {
        REQ,
        AMOUNT,
        MID,
        SERVID,
        INVOICE,
    }

    public enum TagResponse
    {
        RESP,
        AMOUNT,
        RC,
        PAN,
        DATETIM,
        EAID,
        HOLDER,
        AUTH,
        MID,
        TID,
        SIGN,
        INVOICE,
        BATCH,
        CARDTYPE,
        EXP,
        DEBAMT,
        DEBNUM,
        CRDAMT,
        CRDNUM,
        CANAMT,
        CANNUM,
        TXNNUM,
        RRN
    }
}
