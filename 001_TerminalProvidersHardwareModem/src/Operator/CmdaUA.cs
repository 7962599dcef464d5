/*
 * Describes one CDMA operator, matched by code 25523, that dials #777 for internet and needs a
 * login with empty default credentials; it offers no balance check or phone-number code.
 */
using Terminal.Providers.Hardware.Modem;
using System;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class CmdaUa : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new[] { 25523 }; 
        }

        public string GetOperatorName()
        {
            return "CDMAua"; 
        }

        public string GetInternetServiceNumber()
        {
            return "#777"; 
        }

        /// <summary>
        /// Always throws NotImplementedException; IsHaveBalance is false for this operator.
        /// </summary>
        public float ParceBalance(string msg)
        {
            throw new NotImplementedException();
        }

        public string GetBalanceServiceNumber()
        {
            return string.Empty;
        }

        public bool IsHaveBalance => false;

        /// <summary>
        /// Returns null instead of a dial code.
        /// </summary>
        public string GetPhoneNumber()
        {
            return null; 
        }

        public bool NeedAuth => true;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
