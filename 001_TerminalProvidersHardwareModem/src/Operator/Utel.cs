/*
 * Describes the Utel operator, code 25507, which dials *99***1# for internet without login and
 * gives *100# for balance and *145# for the phone-number request.
 */
using Terminal.Providers.Hardware.Modem;
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class Utel : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new[] { 25507 }; 
        }

        public string GetOperatorName()
        {
            return "Utel/Укртелеком"; 
        }

        public string GetInternetServiceNumber()
        {
            return "*99***1#"; 
        }
        public Utel()
        {
            List<OperatorSettings> set = new List<OperatorSettings>();
            set.Add(new OperatorSettings("Стандартный", "AT+CGDCONT=1,\"IP\",\"3g.utel.ua\""));
        }
        /// <summary>
        /// Always throws NotImplementedException; a balance reply is not parsed for this operator.
        /// </summary>
        public float ParceBalance(string msg)
        {
            throw new NotImplementedException();
        }

        public string GetBalanceServiceNumber()
        {
            return "*100#";
        }

        /// <summary>
        /// Returns a service dial code rather than a phone number.
        /// </summary>
        public string GetPhoneNumber()
        {
            return "*145#"; 

        }

        public bool IsHaveBalance => true;

        public bool NeedAuth => false;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
