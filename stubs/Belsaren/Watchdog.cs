// Stand-in for the Belsaren.Device.Watchdog library (the watchdog board that power-cycles the modem
// and the bill validator, over a serial port or the sound card). No such device or library here:
// only the members the terminal calls, and they cut no power, they only report what was asked.
using System;
using System.Diagnostics;

namespace Belsaren.Device.Watchdog
{
    /// <summary>Watchdog board on a serial port.</summary>
    public class SerialWatchdog : IDisposable
    {
        /// <summary>Asks the board to switch off its output <paramref name="port"/> for <paramref name="duration"/>; returns the board's answer.</summary>
        public string Disconnect(int port, byte duration)
        {
            var answer = $"port {port} off for {duration}";
            Trace.WriteLine("SerialWatchdog: " + answer);
            return answer;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Watchdog board driven by tones from the sound card.</summary>
    public static class SoundWatchdog
    {
        public static void BreakPort(int port)
        {
            Trace.WriteLine("SoundWatchdog: break port " + port);
        }
    }
}
