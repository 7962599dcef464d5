/*
 * Declares a delegate type that takes a BillAccept and returns a Boolean.
 */
using System;
using Terminal.Providers.Hardware;

namespace Terminal.Providers.Hardware.BillValidator
{
    public delegate Boolean BillValidatingEventHandler(BillAccept aBillAcceptAcceptBase);
}
