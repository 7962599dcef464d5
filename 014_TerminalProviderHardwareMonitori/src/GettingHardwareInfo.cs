/*
 * Collects a one-time hardware inventory and on-demand temperature and disk-space readings. It
 * runs shell commands and parses their output line by line in Helper.SystemCommand callbacks. The
 * static constructor creates the single Instance, whose constructor starts a background task that
 * waits ten seconds and then runs GetHardware. GetHardware fills one HardwareCpu object from
 * lspci, yaourt, xrandr, smartctl and DMI sysfs files, stores disk and motherboard records,
 * reports serials not seen before to billing, and publishes the HardwareCpu over ClientMQ.
 * GetTemperature, GetFreeSpace and ParceFreeSpace are called separately and fill or return their
 * own results.
 */
using System;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Provider.Hardware.Monitoring
{

    /// <summary>
    ///  Класс получения списка оборудования в системе
    /// </summary>
    public class GettingHardwareInfo
    {
        /// <summary>
        /// When true, GetTemperature skips the hddtemp call, so TemperatureHD stays empty on
        /// non-arm systems.
        /// </summary>
        public bool IsSSD { get; set; }

        public static GettingHardwareInfo Instance { get; private set; }

        /// <summary>
        /// Runs before the first use of the class, so the first access to Instance also starts the
        /// delayed hardware scan.
        /// </summary>
        static GettingHardwareInfo()
        {
            Instance = new GettingHardwareInfo();
        }

        private GettingHardwareInfo()
        {

            // The scan runs on a thread-pool task so construction returns at once. Any exception
            // is logged as a warning and not rethrown, so that run publishes no inventory.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    System.Threading.Thread.Sleep(10000);

                    GetHardware();
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        private static void GetHardware()
        {
            var hardware = new HardwareCpu();

            string vga = string.Empty;
            string x;
            // For a line containing the VGA marker, only the text after it is kept. The marker is
            // 26 characters, and the +27 also skips the following space, so 'X VGA compatible
            // controller: Foo GPU' yields 'Foo GPU '. Lines without the marker are appended whole,
            // and every piece ends in a space.
            Helper.SystemCommand("/bin/bash", "-c \"lspci | grep VGA\"", null, true, false, (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    var i = e.Data.IndexOf("VGA compatible controller:");
                    if (i > 0)
                        vga += e.Data.Substring(i + 27) + " ";
                    else
                        vga += e.Data + " ";
                }
            }, out x, true);

            hardware.VGA = vga;

            // The driver and display queries run only when the lower-cased configured OS name does
            // not contain 'arch-3'. Otherwise Driver and VidInter keep the values a new
            // HardwareCpu starts with.
            if (!ApplicationConfig.Instance.OS.ToLower().Contains("arch-3"))
            {
                if (vga.ToLower().Contains("nvidia"))
                {
                    // Lists installed nvidia packages, excluding utils and opencl ones. For each
                    // line, the text after the 11-character marker is kept with ']' turned into a
                    // space, and all lines are concatenated into Driver.
                    Helper.SystemCommand("/bin/bash", "-c \"yaourt -Ss nvidia | grep -v grep | grep -v utils | grep -v opencl | grep nvidia | grep installed\"", null, true, false, (sender, e) =>
                     {
                         if (!string.IsNullOrEmpty(e.Data))
                         {
                             var i = e.Data.IndexOf("установлен:");
                             if (i > 0)
                                 hardware.Driver += e.Data.Substring(i + 11).Replace(']', ' ') + " ";
                             else
                                 hardware.Driver += e.Data + " ";
                         }
                     }, out x, true);
                }

                // Fallback mode used to pick the refresh rate if xrandr prints no 'current' line.
                string resolution = "1280x1024";

                // Mode lines are matched by the current resolution and the '*' marker. After runs
                // of spaces are collapsed, the second word is taken, so '   1920x1080     60.00*+'
                // appends ' 60.00*+ Hz' to VidInter.
                Helper.SystemCommand("xrandr", null, null, true, false, (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        // Example: 'HDMI-1 connected primary 1920x1080+0+0 (normal)' becomes
                        // 'HDMI-1 1920x1080+0+0' after dropping ' connected ' and 'primary ' and
                        // keeping the first two words. With several connected outputs, the last
                        // one overwrites VidInter.
                        if (e.Data.Contains(" connected "))
                            hardware.VidInter = string.Join(" ", e.Data.Replace(" connected ", " ").Replace("primary ", "").Replace("  ", " ").Split(' '), 0, 2);
                        else if (e.Data.Contains(" current "))
                        {
                            // 'Screen 0: minimum 8 x 8, current 1920 x 1080, maximum ...' is cut
                            // at 'current'. Words 1 to 3 ('1920', 'x', '1080,') are joined without
                            // spaces and the comma removed, giving '1920x1080'.
                            int i = e.Data.IndexOf("current");
                            resolution = string.Join("", e.Data.Substring(i).Split(' '), 1, 3).Replace(",", "");
                        }
                        else if (e.Data.Contains(resolution) && e.Data.Contains('*'))
                            hardware.VidInter += " " + e.Data.Replace("    ", " ").Replace("   ", " ").Replace("  ", " ").Trim().Split(' ')[1] + " Hz";
                    }
                }, out x, true);
            }

            // For each matching smartctl line, the text between the first and second colon is
            // trimmed, so 'Device Model:     XYZ' yields 'XYZ'. If no line matches, the serial and
            // model stay unset.
            Helper.SystemCommand("/bin/bash", "-c \"smartctl --all /dev/sda\"", null, true, false, (obj, args) =>
             {
                 if (!string.IsNullOrEmpty(args.Data))
                 {
                     if (args.Data.ToLower().Contains("serial number"))
                     {
                         hardware.Disk_Serial = args.Data.Split(':')[1].Trim();
                     }
                     if (args.Data.ToLower().Contains("device model"))
                     {
                         hardware.Disk_Model = args.Data.Split(':')[1].Trim();
                     }
                 }
             }, out x, true);

            // Each DMI value is read with cat, and a non-empty output line overwrites the field,
            // so the last such line is kept.
            Helper.SystemCommand("cat", "/sys/devices/virtual/dmi/id/board_vendor", null, true, false, (obj, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        hardware.MB_Vendor = args.Data;
                }, out x, true);

            Helper.SystemCommand("cat", "/sys/devices/virtual/dmi/id/board_name", null, true, false, (obj, args) =>
             {
                 if (!string.IsNullOrEmpty(args.Data))
                     hardware.MB_Model = args.Data;
             }, out x, true);

            Helper.SystemCommand("cat", "/sys/devices/virtual/dmi/id/board_serial", null, true, false, (obj, args) =>
             {
                 if (!string.IsNullOrEmpty(args.Data))
                     hardware.MB_Serial = args.Data;
             }, out x, true);

            // A disk counts as new only when no stored disk record has the same serial.
            var old = TotalStorage.Instance.HardwareInfo.Load(HardwareType.Disk);

            bool found = false;
            for (int i = 0; i < old.Count(); i++)
            {
                if (old.ElementAt(i).Serial == hardware.Disk_Serial)
                {
                    found = true;
                    break;
                }
            }

            var objHard = new HardwareInfo()
            {
                Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Type = HardwareType.Disk,
                Manufacturer = hardware.Disk_Vendor,
                Model = hardware.Disk_Model,
                Serial = hardware.Disk_Serial
            };
            // Store is called on every scan whether or not the serial was found; only the billing
            // report depends on found.
            TotalStorage.Instance.HardwareInfo.Store(objHard);

            if (!found)
            {
                var bil = new BillingProtocol();
                // If the immediate SendHardware returns false, the same call with the same record
                // is queued through DepositionTask as a TaskType.Now task, named by method so it
                // can be invoked later.
                if (!bil.SendHardware(objHard))
                    DepositionTask.CreateObject<BillingProtocol>(bil, nameof(BillingProtocol.SendHardware), new object[] { objHard }, TaskType.Now, string.Empty);
            }

            // Repeats the lookup, store and report steps for the motherboard, keyed on the DMI
            // board serial.
            old = TotalStorage.Instance.HardwareInfo.Load(HardwareType.Motherboard);

            found = false;
            for (int i = 0; i < old.Count(); i++)
            {
                if (old.ElementAt(i).Serial == hardware.MB_Serial)
                {
                    found = true;
                    break;
                }
            }

            // A separate record object is used for the motherboard, so a queued disk retry keeps
            // its own disk data.
            objHard = new HardwareInfo()
            {
                Date = objHard.Date,
                Type = HardwareType.Motherboard,
                Manufacturer = hardware.MB_Vendor,
                Model = hardware.MB_Model,
                Serial = hardware.MB_Serial
            };
            TotalStorage.Instance.HardwareInfo.Store(objHard);

            if (!found)
            {
                var bil = new BillingProtocol();
                if (!bil.SendHardware(objHard))
                    DepositionTask.CreateObject<BillingProtocol>(bil, nameof(BillingProtocol.SendHardware), new object[] { objHard }, TaskType.Now, string.Empty);
            }

            // Publishes the whole HardwareCpu as a Hardware event, including the VGA, driver and
            // display fields that are not put into the stored records.
            ClientMQ.Instance.Send(EventCreator.HardwareMonitor, EventType.Hardware, hardware);
        }

        /// <summary>
        /// Fills the caller's HardwareResource in place. An exception during parsing is logged as a
        /// warning and leaves any fields already set.
        /// </summary>
        public void GetTemperature(HardwareResource temperature)
        {
            try
            {
                string x = string.Empty;

                if (ApplicationConfig.Instance.OS == "arm")
                {
                    // On arm the CPU value comes from the first thermal zone, which the kernel
                    // reports in millidegrees, for example '48312'.
                    Helper.SystemCommand("cat", "/sys/class/thermal/thermal_zone0/temp", null, true, false, (sender, e) =>
                     {
                         if (!string.IsNullOrEmpty(e.Data))
                         {
                             temperature.TemperatureCPU = e.Data.Trim();
                         }
                     }, out x, true);

                    // If that reading is longer than two characters and does not start with '1',
                    // it is replaced by the vcgencmd output line.
                    if (temperature.TemperatureCPU.Length > 2 && !temperature.TemperatureCPU.StartsWith("1"))
                        Helper.SystemCommand("/opt/vc/bin/vcgencmd", "measure_temp", null, true, false, (sender, e) =>
                            {
                                if (!string.IsNullOrEmpty(e.Data))
                                {
                                    temperature.TemperatureCPU = e.Data.Trim();
                                }
                            }, out x, true);
                }
                else
                {
                    // Clearing the fields first lets the CPU check below take just the first
                    // matching sensors line. Each matching motherboard line overwrites the
                    // previous one, so the last one wins.
                    temperature.TemperatureCPU = ""; temperature.TemperatureHD = ""; temperature.TemperatureMB = "";
                    Helper.SystemCommand("sensors", "-A", null, true, false, (sender, e) =>
                            {
                                if (!string.IsNullOrEmpty(e.Data))
                                {
                                    if (e.Data.Contains("Physical id") || e.Data.Contains("MB Temperature")) // для мат.платы
                                    {
                                        string[] temp = e.Data.Split(':');
                                        // Example: 'Physical id 0:  +50.0°C  (high = +80.0°C)'
                                        // gives ' +50.0°C  (high = +80.0°C)' after the colon.
                                        // Trimming and taking the first word gives '+50.0°C', and
                                        // Substring(1) drops the sign, leaving '50.0°C'.
                                        temperature.TemperatureMB = temp[1].Trim().Split(' ')[0].Substring(1);
                                    }

                                    if ((string.IsNullOrEmpty(temperature.TemperatureCPU)) // второй сигнал - если не нашли еще температуру проца
                                        && ((e.Data.Contains("Core") || e.Data.Contains("CPU Temperature")) || e.Data.Contains("temp1"))) // для процессора
                                    {
                                        string[] temp = e.Data.Split(':');
                                        // Same extraction as the motherboard line, so 'Core 0:
                                        // +45.0°C' gives '45.0°C'.
                                        temperature.TemperatureCPU = temp[1].Trim().Split(' ')[0].Substring(1);
                                    }
                                }
                            }, out x, true);

                    // hddtemp prints the temperature as the last word, so '/dev/sda: Disk: 38°C'
                    // gives '38°C'.
                    if (!IsSSD)
                        Helper.SystemCommand("hddtemp", @"/dev/sda", null, true, false, (sender, e) =>
                         {
                             if (!string.IsNullOrEmpty(e.Data))
                                 temperature.TemperatureHD = e.Data.Trim().Split(' ').Last();
                         }, out x, true);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
        }

        /// <summary>
        /// Returns the Avail column of df -h for /dev/sda2 as text, such as '12G'. It returns
        /// 'Unknown' if no line matches or the command throws.
        /// </summary>
        public string GetFreeSpace()
        {
            var volume = "/dev/sda2";
            var free = "Unknown";
            string x;
            try
            {
                Helper.SystemCommand("/bin/bash", "-c \"df -h --output=source,avail | grep " + volume + " | grep -v grep\"", null, true, false, (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        if (e.Data.Contains(volume))
                            free = e.Data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
                }, out x, true);
            }
            catch (Exception e)
            {
                Logs.AppError.Info("Не удалось узнать свободное место на диске {0}", e.Message);
            }

            return free;
        }

        /// <summary>
        /// Drops the last character, taken as the df unit suffix, and parses the rest. '12G' gives
        /// 12, and '500M' gives 500 because the unit is not checked. '1.5G' or 'Unknown' fail to
        /// parse, so the default 200 is returned.
        /// </summary>
        public int ParceFreeSpace(string result)
        {
            var free = 200;
            if (int.TryParse(result.Substring(0, result.Length - 1), out var parsed))
            {
                free = parsed;
                Logs.Main.Debug("Free space {0}", free);
            }
            return free;
        }
    }
}
