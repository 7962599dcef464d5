/*
 * Serializable currency list; RUR is the zero default value.
 */
using System;

namespace Terminal.Providers.Hardware.BillValidator
{
    [Serializable]
    public enum Currency
    {
        RUR,
        UAH
    }
}
