/*
 * Serializable hotlink record with a numeric id, a hotlink type and an image string.
 */
using System;

namespace Terminal.Entities {

	[Serializable]
	public class Hotlink {

	

		public ushort       Id { get; set; }
		public HotlinkType  Type { get; set; }
		public string       Image { get; set; }

		public Hotlink() {

		}

	}

}
