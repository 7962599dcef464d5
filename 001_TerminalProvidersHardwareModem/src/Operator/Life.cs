/*
 * Describes the Life:) operator, code 25506, which dials *99***1# for internet without login;
 * balance is requested with *111#, and ParceBalance reads a number from a reply at fixed offset
 * 49.
 */
using Terminal.Providers.Hardware.Modem;
using System.Collections.Generic;
using System.Globalization;
using Terminal.Service.Settings;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class Life : ICellOperator
    {
        public int[] GetOperatorUIDs()
        {
            return new int[] { 25506 }; 
        }

        public string GetOperatorName()
        {
            return "Life:)"; 
        }

        public string GetInternetServiceNumber()
        {
            return "*99***1#"; 
        }

        public Life()
        {
            List<OperatorSettings> set = new List<OperatorSettings>();
            set.Add(new OperatorSettings("Стандартный", "AT+CGDCONT=1,\"IP\",\"internet\""));
        }


        public float ParceBalance(string msg)
        {
            byte Lenght = 0;
            // Counts digits, dots and commas from index 49 until another character appears; on a
            // message shorter than 50 characters the body never runs, so Lenght stays 0.
            for (int i = 49; i < msg.Length; i++)
            {
                // The comma is replaced only in a copy rebuilt on each pass, so it is counted but
                // Substring still takes the original comma.
                char[] sim = msg.ToCharArray();
                if (sim[i] == ',')
                    sim[i] = '.';    
                string sym = sim[i].ToString();
                int val;
                if (int.TryParse(sym, out val) || (sym == "."))
                    Lenght++;
                else
                    break;
            }
            // For example, "12.5 UAH" from index 49 gives "12.5"; a reply shorter than 49
            // characters yields 0.
            if (msg.Length < 49)
                return 0;
            string x = msg.Substring(49, Lenght);
            float y;
            // The configured culture decides whether a comma counts as a decimal separator; if
            // parsing fails, y stays 0.
            float.TryParse(x, NumberStyles.Float, ApplicationConfig.Instance.Culture , out y);
            return y;
        }

        public string GetBalanceServiceNumber()
        {
            return "*111#";
        }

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
