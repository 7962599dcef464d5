/*
 * Describes the Kyivstar operator, code 25503, which dials *99***1# for internet without login.
 * The constructor builds three named AT+CGDCONT setup strings that GetInitString hands out, and
 * ParceBalance reads a number from a text reply at a fixed offset.
 */
using Terminal.Providers.Hardware.Modem;
using System.Collections.Generic;
using System.Globalization;
using Terminal.Service.Settings;

namespace Terminal.Providers.Hardware.Modem.Operator
{
    public class Kyivstar : ICellOperator
    {
        /// <summary>
        /// Filled once in the constructor; GetInitString returns this list itself, not a copy.
        /// </summary>
        List<OperatorSettings> _settings;

        public int[] GetOperatorUIDs()
        {
            return new int[] { 25503 }; 
        }

        public string GetOperatorName()
        {
            return "Киевстар"; 
        }

        public string GetInternetServiceNumber()
        {
            return "*99***1#"; 
        }

        public Kyivstar()
        {
            List<OperatorSettings> set = new List<OperatorSettings>();
            set.Add(new OperatorSettings("Предоплаченый", "AT+CGDCONT=1,\"IP\",\"www.ab.kyivstar.net\""));
            set.Add(new OperatorSettings("Контракт",      "AT+CGDCONT=1,\"IP\",\"www.kyivstar.net\""));
            set.Add(new OperatorSettings("Специальный",   "AT+CGDCONT=1,\"IP\",\"vpnn.kyivstar.net\""));
            _settings = set; 
        }


        public float ParceBalance(string msg)
        {
            byte Lenght = 0;
            // Offset 49 is fixed, so a reply shorter than 49 characters returns 0 like a failed parse.
            if (msg.Length < 49)
                return 0;
            // Counts the run of digits, dots and commas starting at index 49 and stops at the
            // first other character.
            for (int i = 49; i < msg.Length; i++)
            {
                // The comma is changed only in a fresh copy made on each pass, so it is counted
                // but the substring below keeps the original comma.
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
            string x = msg.Substring(49, Lenght);
            float y;
            // The configured culture decides whether a comma reads as a decimal point, and a
            // failed parse leaves y at 0; for example "12.50 UAH" from index 49 gives length 5 and
            // 12.5 under a dot-decimal culture.
            float.TryParse(x, NumberStyles.Float, ApplicationConfig.Instance.Culture, out y); 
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

        public IEnumerable<OperatorSettings> GetInitString()
        {
            return _settings; 
        }

        public bool IsHaveBalance => true;

        public bool NeedAuth => false;

        public string DefaultLogin => "";

        public string DefaultPassword => "";
    }
}
