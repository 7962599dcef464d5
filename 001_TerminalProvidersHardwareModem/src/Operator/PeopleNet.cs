/*
 * Describes the PeopleNet operator, code 25521, which dials #777 for internet with a required
 * login and empty default credentials, and uses *102# as its balance code.
 */
using Terminal.Providers.Hardware.Modem;
using System;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class PeopleNet : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new[] { 25521 }; 
        }

        public string GetOperatorName()
        {
            return "PeopleNet"; 
        }

        public string GetInternetServiceNumber()
        {
            return "#777"; 
        }

        /// <summary>
        /// Always throws NotImplementedException, so no balance reply is parsed here.
        /// </summary>
        public float ParceBalance(string msg)
        {
            throw new NotImplementedException();
        }

        public string GetBalanceServiceNumber()
        {
            return "*102#";
        }

        /// <summary>
        /// Returns null instead of a dial code.
        /// </summary>
        public string GetPhoneNumber()
        {
            return null; 
        }

        public bool IsHaveBalance => true;

        public bool NeedAuth => true;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
