/*
 * Protobuf contract with seven text and id fields; ProtoMember numbers 1 to 7 are the wire tags,
 * so renumbering breaks already encoded data.
 */
using ProtoBuf;

namespace Terminal.Entities
{
	[ProtoContract]
	public class Bug
	{
		[ProtoMember(1)]
		public string Report { get; set; }

		[ProtoMember(2)]
		public string Message { get; set; }

		[ProtoMember(3)]
		public string StackTrace { get; set; }

		[ProtoMember(4)]
		public string Date { get; set; }

		[ProtoMember(5)]
		public uint PointId { get; set; }

		[ProtoMember(6)]
		public uint MemberId { get; set; }

		[ProtoMember(7)]
		public string SoftwareVersion { get; set; }
	}
}
