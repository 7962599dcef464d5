/*
 * Plain data record for one content item, holding values only and carrying no logic.
 */
using System;

namespace Terminal.Entities {
    public class Content {
        public uint Id { get; set; }

        public ushort Order { get; set; }

        public ushort Duration { get; set; }

        public ContentType Type { get; set; }

        public String File { get; set; }

        public String MD5 { get; set; }
    }
}
