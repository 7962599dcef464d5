/*
 * Holds the AT command strings the modem classes send, mostly written without the leading "AT",
 * which the Huawei writer adds itself; Balance, unlike the rest, is a complete lower-case USSD
 * command line.
 */
namespace Terminal.Providers.Hardware.Modem
{
    internal static class Commands
    {
        internal static readonly string Initialize = "Z";
        internal static readonly string NetworkOff = "+CFUN=0";
        internal static readonly string NetworkOn = "+CFUN=1";

        internal static readonly string OperatorUID = "+COPS";

        internal static readonly string SignalLevel = "+CSQ";

        internal static readonly string CellList = "ATZ";
        internal static readonly string SendSMS = "ATZ";
        internal static readonly string ReadSMS = "ATZ";
        internal static readonly string ListSMS = "ATZ";
        /// <summary>
        /// Callers append "=1,&lt;request&gt;,15" to this prefix, as BuildUssd and the ZTE requests
        /// do, where 15 is the data coding scheme.
        /// </summary>
        internal static readonly string SendUSSD = "+CUSD";
        internal static readonly string IMEI = "+CGSN";
        internal static readonly string IMSI = "+CIMI";
        internal static readonly string Manufacturer = "+CGMI";
        internal static readonly string Model = "+CGMM";

        internal static readonly string Version = "^VERSION?";
        internal static readonly string Firmware = "+CGMR";

        internal static readonly string Pin = "+CPIN";
        internal static readonly string Ready = "+CPAS";
        internal static readonly string NetworkRegistration = "+CREG";

        internal static readonly string Balance = "at+cusd=1,*111#,15";
    }
}
