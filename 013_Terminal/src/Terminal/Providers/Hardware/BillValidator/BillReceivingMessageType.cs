/*
 * BillStacked aliases BillAccept (value 4), so switch labels for both cannot coexist.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public enum BillReceivingMessageType
    {
        INCASS_CODE,
        UNEXCEPTED_ERROR,
        UnknowFaceValue,
        ReCalculationRest,
        BillAccept,
        BillStacked = BillAccept
    }
}
