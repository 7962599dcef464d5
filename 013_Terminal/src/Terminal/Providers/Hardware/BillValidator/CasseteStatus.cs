/*
 * Cassette status codes; Ok aliases InPosition 0xD4, so ToString may print either name.
 */
using System;

namespace Terminal.Providers.Hardware.BillValidator
{
    [Serializable]
    public enum CasseteStatus
    {
        InPosition = 0xD4,
        OutOfPosition = 0xD1,
        Undefined = 0xD0,
        Full = 0xCD,
        Ok = InPosition
    }
}
