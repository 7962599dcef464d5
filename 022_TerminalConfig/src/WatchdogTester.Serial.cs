using Belsaren.Device.Watchdog;

namespace Terminal.Config
{
    public partial class WatchdogTester
    {
        /// <summary>
        /// Подключается к плате вачдога на последовательном порту (один раз за время окна)
        /// </summary>
        private bool InitSerial()
        {
            if (_serialWatchdog == null)
                _serialWatchdog = new SerialWatchdog();
            return _serialWatchdog != null;
        }
    }
}
