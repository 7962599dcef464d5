/*
 * Exposes the serial port held in the base Modem class as BasePort, so callers can read or replace
 * it.
 */
using System.IO.Ports;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// Support of GSM modems 
    /// </summary>
    public class GsmModem : Terminal.Providers.Hardware.Modem.Modem
    {
        public SerialPort BasePort
        {
            get
            {
                return _serialPort;
            }
            set { _serialPort = value; }
        }
    }
}
