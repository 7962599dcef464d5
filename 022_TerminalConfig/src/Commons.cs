/*
 * Holds process-wide settings as static state, and decides from the configured OS string whether
 * the Linux major version is 3 or later.
 */
using System.Collections.Generic;
using Terminal.Service.Settings;

namespace Terminal.Config
{
    internal static class Commons
    {
        internal static Dictionary<string, int> DictPrintWidth;

        internal static bool ChDirectionEnabled { get; set; }

        internal static bool IsLowResolution { get; set; }

        internal static bool WithoutDebugButton { get; set; }

        internal static float HorizontalScaling { get; set; }

        internal static float VerticalScaling { get; set; }

        internal static bool IsLinuxVersion3()
        {
            if (ApplicationConfig.Instance.OS.ToLower().Contains("-"))
            {
                // The major version is the text after the first '-' up to its first '.', so
                // "Linux-3.10" gives "3" and returns true; a non-numeric part or one beyond byte
                // range gives false.
                string v = ApplicationConfig.Instance.OS.Split('-')[1].Split('.')[0];
                byte b = 0;
                if (byte.TryParse(v, out b) && b >= 3)
                    return true;
            }

            return false;
        }
    }
}
