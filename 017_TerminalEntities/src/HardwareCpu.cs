/*
 * Protobuf contract of nine strings for board, disk and video details; ProtoMember numbers 1 to 9
 * are the wire tags, so renumbering breaks already encoded data.
 */
using ProtoBuf;

namespace Terminal.Entities
{
	[ProtoContract]
	public class HardwareCpu
	{
		[ProtoMember(1)]
		public string MB_Vendor { get; set; }

		[ProtoMember(2)]
		public string MB_Model { get; set; }

		[ProtoMember(3)]
		public string MB_Serial { get; set; }

		[ProtoMember(4)]
		public string Disk_Vendor { get; set; }

		[ProtoMember(5)]
		public string Disk_Model { get; set; }

		[ProtoMember(6)]
		public string Disk_Serial { get; set; }

		[ProtoMember(7)]
		public string VGA { get; set; }

		[ProtoMember(8)]
		public string VidInter { get; set; }

		[ProtoMember(9)]
		public string Driver { get; set; }
	}
}
