// Stand-in for a GSM modem answering AT commands on a pseudo-terminal (echo off): SIM ready,
// registered in the network given by Mcc/Mnc, and a USSD balance service (*101#) reading Balance.
#if NET
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stubs.Devices
{
    public class AtModem : PtyDevice
    {
        private readonly StringBuilder _line = new StringBuilder();

        public string Network { get; set; } = "25501";
        public string Imsi { get; set; } = "255010123456789";
        public string BalanceCode { get; set; } = "*101#";
        public decimal Balance { get; set; }

        /// <summary>Every command line the driver sent, without "AT".</summary>
        public List<string> Commands { get; } = new List<string>();

        protected override void Received(byte[] data)
        {
            foreach (char c in Encoding.ASCII.GetString(data))
            {
                if (c == '\r' || c == '\n')
                {
                    if (_line.Length > 0)
                        Answer(_line.ToString());
                    _line.Clear();
                }
                else
                    _line.Append(c);
            }
        }

        private void Answer(string line)
        {
            if (!line.StartsWith("AT", System.StringComparison.OrdinalIgnoreCase))
                return;
            var command = line.Substring(2).ToUpperInvariant();
            Commands.Add(command);
            string reply;
            switch (command)
            {
                case "": case "Z": case "+COPS=0,2": case "+CREG=2": reply = ""; break;
                case "+CPIN?": reply = "+CPIN: READY"; break;
                case "+CGMI": reply = "SIMCOM_Ltd"; break;
                case "+CGMM": reply = "SIMCOM_SIM800"; break;
                case "+CGMR": reply = "1418B04SIM800"; break;
                case "+CGSN": reply = "867567040123456"; break;
                case "+CIMI": reply = Imsi; break;
                case "+COPS?": reply = "+COPS: 0,2,\"" + Network + "\",2"; break;
                case "+CREG?": reply = "+CREG: 2,1"; break;
                case "+CSQ": reply = "+CSQ: 20,99"; break;
                default:
                    if (command.StartsWith("+CUSD=1,"))
                    {
                        var code = command.Split(',')[1].Trim('"');
                        Send("\r\nOK\r\n");
                        Send(code == BalanceCode
                            ? "\r\n+CUSD: 0,\"Balans " + Balance.ToString("0.00", CultureInfo.InvariantCulture) + " grn\",15\r\n"
                            : "\r\n+CUSD: 4\r\n");
                        return;
                    }
                    Send("\r\nERROR\r\n");
                    return;
            }
            Send(reply.Length > 0 ? "\r\n" + reply + "\r\n\r\nOK\r\n" : "\r\nOK\r\n");
        }

        private void Send(string text) => Reply(Encoding.ASCII.GetBytes(text));
    }
}
#endif
