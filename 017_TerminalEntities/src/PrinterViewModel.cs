/*
 * A serializable printer description: name, display name, supported speeds with the current one,
 * and port.
 */
using System;

namespace Terminal.Entities {
    [Serializable()]
    public class PrinterViewModel {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int[] Speeds {get;set;}
        public int CurrentSpeed { get; set; }
        public string Port { get; set; }
    }
}
