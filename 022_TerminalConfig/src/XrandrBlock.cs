/*
 * Holds one interface name with its auto mode and its list of all modes. The constructor stores
 * the given list reference as it is.
 */
using System.Collections.Generic;

namespace Terminal.Config
{
    public class XrandrBlock
    {
        public string Interface { get; set; }
        public string AutoMode { get; set; }
        public List<string> AllModes { get; set; }

        public XrandrBlock(string @interface, string autoMode, List<string> allModes)
        {
            Interface = @interface;
            AutoMode = autoMode;
            AllModes = allModes;
        }
    }
}
