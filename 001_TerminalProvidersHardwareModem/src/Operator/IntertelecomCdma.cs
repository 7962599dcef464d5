/*
 * Describes the Intertelecom CDMA operator, matched by code 25504: internet by dialing #777 with a
 * required login whose defaults are empty, and no balance or phone-number service.
 */
using Terminal.Providers.Hardware.Modem;
using System;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class IntertelecomCdma : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new[] { 25504 }; 
        }

        public string GetOperatorName()
        {
            return "Интертелеком"; 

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

        /// <summary>
        /// Yields null, while the balance number above is an empty string instead.
        /// </summary>
        public string GetPhoneNumber()
        {
            return null;
        }

        public bool IsHaveBalance => false;

        public bool NeedAuth => true;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
