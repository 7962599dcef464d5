// Stand-in for the vendor library Belsaren.Device.Watchdog (the watchdog board that power-cycles
// the modem and the bill validator). The board is not here: the stand-in keeps what was asked of it.
using System;
using System.Collections.Generic;

namespace Belsaren.Device.Watchdog
{
    /// <summary>Serial watchdog board: Disconnect cuts the power of one port for some seconds.</summary>
    public class SerialWatchdog : IDisposable
    {
        public SerialWatchdog(string portName) { PortName = portName; }

        public string PortName { get; }

        /// <summary>Ports cut so far, with their duration in seconds.</summary>
        public List<KeyValuePair<byte, byte>> Disconnected { get; } = new List<KeyValuePair<byte, byte>>();

        public string Disconnect(byte port, byte seconds)
        {
            Disconnected.Add(new KeyValuePair<byte, byte>(port, seconds));
            return string.Format("port {0} off for {1} s", port, seconds);
        }

        public void Dispose() { }
    }

    /// <summary>Sound-card watchdog: a tone on a channel breaks the power of that port.</summary>
    public static class SoundWatchdog
    {
        public static List<byte> BrokenPorts { get; } = new List<byte>();

        public static void BreakPort(byte port) { BrokenPorts.Add(port); }
    }
}
