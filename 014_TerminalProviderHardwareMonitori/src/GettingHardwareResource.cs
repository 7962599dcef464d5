using System;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Provider.Hardware.Monitoring
{
    public static class GettingHardwareResource
    {
        public static string TrafficInPerMonth { get; set; }
        public static string TrafficOutPerMonth { get; set; }
        public static string TrafficTotalPerMonth { get; set; }

        static GettingHardwareResource()
        {
            // Reads the network type into a local that is never used.
            var net = ApplicationConfig.Instance.NetworkSettings.Type;
        }

        /// <summary>
        /// The awk command prints the 3rd and 7th columns of the "Mem" row in MiB. The first number
        /// parsed goes to UsedMemory and the second to FreeMemory. Values above 32767 do not fit in
        /// a short, fail to parse and are skipped, which shifts the assignment.
        /// </summary>
        private static void GetRAM(HardwareResource resource)
        {
            bool free = false;
            string x;
            Helper.SystemCommand("/bin/bash", "-c \"free -m | grep Mem | awk '{print $3}{print $7}'\"", null, true, false, (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if (short.TryParse(e.Data, out var memory))
                    {
                        if (!free)
                        { resource.UsedMemory = memory; free = true; }
                        else
                            resource.FreeMemory = memory;
                    }
                }
            }, out x, true);
        }

        /// <summary>
        /// Вызывает формирование сообщения и отправку
        /// </summary>
        public static void SendEvent()
        {
            Logs.Main.Info("Отправляем информацию о ресурсах и температуре");
            // The ?. skips sending when ClientMQ has no instance.
            ClientMQ.Instance?.Send(EventCreator.HardwareMonitor, EventType.Resource, ConstructResource());
        }

        /// <summary>
        /// Формирую объект с информацией
        /// </summary>
        public static HardwareResource ConstructResource()
        {
            // Order matters only in that each step fills its own fields of the same object;
            // GetTemperature swallows its own errors, so a failure there does not stop the load
            // and memory readings.
            HardwareResource hardware = new HardwareResource();

            GettingHardwareInfo.Instance.GetTemperature(hardware);

            GetLoadingProc(hardware);

            GetRAM(hardware);

            return hardware;
        }

        private static void GetLoadingProc(HardwareResource resource)
        {
            Byte res = 0;
            string nproc = null;
            string x;

            // The core count is taken from nproc as raw text and spliced into the awk expression,
            // so the CPU percentages summed by ps are averaged across cores.
            Helper.SystemCommand("nproc", null, null, true, false, (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        nproc = e.Data;
                }, out x, true);

            if (!string.IsNullOrEmpty(nproc))
            {
                Helper.SystemCommand("/bin/bash", "-c \"ps aux | awk '{s += $3} END {print s/" + nproc + "}'\"", null, true, false, (sender, e) =>
                {
                    // Only the integer part is kept, and it must fit in a byte (0–255). If it does
                    // not parse, LoadProccessor is not set.
                    if (!string.IsNullOrEmpty(e.Data))
                        if (Byte.TryParse(e.Data.Split('.')[0], out res))
                            resource.LoadProccessor = res;
                }, out x, true);
            }
        }
    }
}
