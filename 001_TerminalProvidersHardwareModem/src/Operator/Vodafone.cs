/*
 * Describes the Vodafone operator, code 25501, which dials *99***1# for internet without login and
 * gives *101# for balance and *161# for the phone-number request.
 */
using Terminal.Providers.Hardware.Modem;
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class Vodafone : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new[] { 25501 }; 
        }

        public string GetOperatorName()
        {
            return "Vodafone"; 
        }

        public string GetInternetServiceNumber()
        {
            return "*99***1#"; 
        }
        public Vodafone()
        {
            List<OperatorSettings> set = new List<OperatorSettings>();
            set.Add(new OperatorSettings("Новые карты",                 "AT+CGDCONT=1,\"IP\",\"internet\""));
            set.Add(new OperatorSettings("Старые карты (до 2009 года)", "AT+CGDCONT=1,\"IP\",\"www.umc.ua\""));
        }
        
        
        /// <summary>
        /// Always throws NotImplementedException, so any call with a balance reply fails here.
        /// </summary>
        public float ParceBalance(string msg)
        {
            throw new NotImplementedException();
        }

        public string GetBalanceServiceNumber()
        {
            return "*101#";
        }

        /// <summary>
        /// Returns a service dial code, the same one Kyivstar and Life use, rather than a phone
        /// number.
        /// </summary>
        public string GetPhoneNumber()
        {
            return "*161#"; 
        }

        public bool IsHaveBalance => true;

        public bool NeedAuth => false;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
