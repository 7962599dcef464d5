/*
 * Network configuration: interface type, server, proxy, the list of connections and the main and
 * reserve ones in use, modem options, reserve switching limits, ping targets, telemetry topic,
 * modem ports and MTU. InactivedNetworkInterfaces holds a list of interface names. Properties
 * without initializers start as null, false or zero.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Entities
{
    public class InactivedNetworkInterfaces
    {
        public string[] Names { get; set; }
        /// <summary>
        /// Starts with an empty array rather than null, so callers can enumerate Names at once.
        /// </summary>
        public InactivedNetworkInterfaces()
        {
            Names = new string[0];
        }
    }

    public class NetworkSettings
    {
        public NetworkInterface Type { get; set; }
        public bool DoNotManagerModem { get; set; }
        public ServerInterface UsedServer { get; set; }
        public ProxySettings ProxySetting { get; set; }
        public List<Connection> Connections { get; set; }
        public Connection UsedConnection { get; set; }
        public Connection UsedReservedConnection { get; set; }
        public bool Use2modems { get; set; }
        public bool UseNativePing { get; set; }
        public int TimeoutForReserve { get; set; }                      //время на сколько переходим на ресурвный канал. если 0 - ждем пока восстановится основной канал
        public int TriesConnect { get; set; }                           //Количество попыток соединений до переключения на резервный интерфейс
        public int QuantityCycles { get; set; }
        public string[] IPAdressForPing { get; set; }
        public string TelemetryTopic { get; set; }
        public string[] PortsModem { get; set; }
        public string Mtu { get; set; }
        public DeviceComparator ModemComparator { get; set; }

        /// <summary>
        /// Interpolation calls ToString on each value, so arrays and lists such as IPAdressForPing
        /// print their type name, for example "System.String[]", not their contents, and null
        /// values print as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"[NetworkSettings: Type={Type}, DoNotManagerModem={DoNotManagerModem}, UsedServer={UsedServer}, ProxySetting={ProxySetting}, Connections={Connections}, UsedConnection={UsedConnection}, UsedReservedConnection={UsedReservedConnection}, Use2modems={Use2modems}, TimeoutForReserve={TimeoutForReserve}, TriesConnect={TriesConnect}, QuantityCycles={QuantityCycles}, IPAdressForPing={IPAdressForPing}, TelemetryTopic={TelemetryTopic}, PortsModem={PortsModem}, ModemCompatator={ModemComparator}, UseNativePing={UseNativePing}]";
        }
    }
}
