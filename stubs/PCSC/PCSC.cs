// Stand-in for the PC/SC library pcsc-sharp (NuGet "PCSC" + "PCSC.Iso7816", not served here) and the
// ACR122U contactless reader behind it: only the members Acs122u (025) calls. The reader is a
// device, so this is a plain in-process reader: VirtualReader.CardUid holds the UID of the club card
// lying on it (null: no card), or a bank card is put on it from outside the process as a file
// `virtualCard` in the current folder holding its PAN (deleted: taken off). It answers GET DATA
// (FF CA 00 00) with the UID and 90 00; the bank card also answers the reads of its PAN (SELECT of
// PPSE and of its application, GET PROCESSING OPTIONS, READ RECORD); any other command gets 6A 82
// (file not found), as a club card without applications does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PCSC.Exceptions;
using PCSC.Iso7816;

namespace PCSC
{
	public enum SCardScope { User = 0, Terminal = 1, System = 2 }
	public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }
	[Flags] public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Raw = 0x10000, Any = T0 | T1 }
	public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }
	[Flags]
	public enum SCRState
	{
		Unaware = 0, Ignore = 1, Changed = 2, Unknown = 4, Unavailable = 8, Empty = 0x10,
		Present = 0x20, AtrMatch = 0x40, Exclusive = 0x80, InUse = 0x100, Mute = 0x200, Unpowered = 0x400
	}

	/// <summary>The simulated reader: its name and the card lying on it.</summary>
	public static class VirtualReader
	{
		public static string Name { get; set; } = "ACS ACR122U PICC Interface 00 00";
		public static volatile byte[] CardUid;
		/// <summary>A bank card put on from outside: this file (in the current folder) holds its PAN.</summary>
		public const string CardFile = "virtualCard";

		/// <summary>The bank card of CardFile (its UID: the PAN's last 8 digits), else the club card of CardUid; null: no card.</summary>
		internal static (byte[] Uid, string Pan)? Card()
		{
			string pan = File.Exists(CardFile) ? File.ReadAllText(CardFile).Trim() : "";
			if (pan.Length >= 8) return (Bcd(pan.Substring(pan.Length - 8)), pan);
			var uid = CardUid;
			return uid == null ? ((byte[], string)?)null : (uid, (string)null);
		}

		internal static byte[] Bcd(string digits) => Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
	}

	public class SCardReaderState
	{
		public string ReaderName { get; set; }
		public SCRState EventState { get; set; }
	}

	public class SCardPCI
	{
		public static IntPtr GetPci(SCardProtocol protocol) => new IntPtr((int)protocol);
	}

	public interface ISCardContext : IDisposable
	{
		string[] GetReaders();
		SCardReaderState GetReaderStatus(string readerName);
		ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol);
	}

	public interface ICardReader : IDisposable
	{
		SCardProtocol Protocol { get; }
		IDisposable Transaction(SCardReaderDisposition disposition);
		int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength);
	}

	public class ContextFactory
	{
		public static ContextFactory Instance { get; } = new ContextFactory();
		public ISCardContext Establish(SCardScope scope) => new Context();

		class Context : ISCardContext
		{
			public string[] GetReaders() => new[] { VirtualReader.Name };

			public SCardReaderState GetReaderStatus(string readerName)
			{
				if (readerName != VirtualReader.Name) throw new PCSCException("SCARD_E_UNKNOWN_READER");
				return new SCardReaderState
				{
					ReaderName = readerName,
					EventState = SCRState.Changed | (VirtualReader.Card() != null ? SCRState.Present : SCRState.Empty)
				};
			}

			public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol)
			{
				GetReaderStatus(readerName);
				var card = VirtualReader.Card();
				if (card == null) throw new NoSmartcardException("SCARD_E_NO_SMARTCARD");
				return new Reader(card.Value);
			}

			public void Dispose() { }
		}

		class Reader : ICardReader
		{
			static readonly byte[] Ppse = Encoding.ASCII.GetBytes("2PAY.SYS.DDF01"), Aid = { 0xA0, 0x00, 0x00, 0x00, 0x04, 0x10, 0x10 };
			readonly (byte[] Uid, string Pan) _card;
			public Reader((byte[] Uid, string Pan) card) { _card = card; }
			public SCardProtocol Protocol => SCardProtocol.T1;
			public IDisposable Transaction(SCardReaderDisposition disposition) => this;

			public int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength)
			{
				// The card is the one that was connected; taking it away ends the exchange.
				var now = VirtualReader.Card();
				if (now == null || now.Value.Pan != _card.Pan || !now.Value.Uid.SequenceEqual(_card.Uid)) throw new RemovedCardException("SCARD_W_REMOVED_CARD");
				var data = Answer(sendBuffer.Take(sendBufferLength).ToArray());
				var answer = new List<byte>(data ?? new byte[0]);
				answer.AddRange(data != null ? new byte[] { 0x90, 0x00 } : new byte[] { 0x6A, 0x82 });
				if (answer.Count > receiveBufferLength) throw new PCSCException("SCARD_E_INSUFFICIENT_BUFFER");
				answer.CopyTo(receiveBuffer);
				return answer.Count;
			}

			// The card's answer (without the status word) to one command; null: not found.
			byte[] Answer(byte[] c)
			{
				if (c.Length >= 4 && c[0] == 0xFF && c[1] == (byte)InstructionCode.GetData && c[2] == 0 && c[3] == 0) return _card.Uid;
				if (_card.Pan == null || c.Length < 4) return null;
				if (c[0] == 0x00 && c[1] == 0xA4 && c[2] == 0x04 && c.Length >= 5 + c[4])
				{
					var name = c.Skip(5).Take(c[4]).ToArray();
					if (name.SequenceEqual(Ppse))   // the payment directory lists the one application
						return Tlv(0x6F, Tlv(0x84, Ppse), Tlv(0xA5, Tlv(0xBF0C, Tlv(0x61, Tlv(0x4F, Aid), Tlv(0x87, new byte[] { 1 })))));
					if (name.SequenceEqual(Aid))
						return Tlv(0x6F, Tlv(0x84, Aid), Tlv(0xA5, Tlv(0x50, Encoding.ASCII.GetBytes("DEBIT MASTERCARD"))));
				}
				if (c[0] == 0x80 && c[1] == 0xA8)   // GET PROCESSING OPTIONS: AIP, AFL = SFI 1 record 1
					return Tlv(0x77, Tlv(0x82, new byte[] { 0x19, 0x80 }), Tlv(0x94, new byte[] { 0x08, 0x01, 0x01, 0x00 }));
				if (c[0] == 0x00 && c[1] == (byte)InstructionCode.ReadRecord && c[2] == 1 && c[3] == 0x0C)
					return Tlv(0x70, Tlv(0x5A, VirtualReader.Bcd(_card.Pan)), Tlv(0x5F24, new byte[] { 0x30, 0x12, 0x31 }));
				return null;
			}

			static byte[] Tlv(int tag, params byte[][] value)
			{
				var data = value.SelectMany(v => v).ToArray();
				return (tag > 0xFF ? new[] { (byte)(tag >> 8), (byte)tag } : new[] { (byte)tag }).Concat(new[] { (byte)data.Length }).Concat(data).ToArray();
			}

			public void Dispose() { }
		}
	}
}

namespace PCSC.Exceptions
{
	public class PCSCException : Exception { public PCSCException(string message) : base(message) { } }
	public class NoSmartcardException : PCSCException { public NoSmartcardException(string message) : base(message) { } }
	public class RemovedCardException : PCSCException { public RemovedCardException(string message) : base(message) { } }
}

namespace PCSC.Iso7816
{
	public enum IsoCase { Case1 = 0, Case2Short = 1, Case3Short = 2, Case4Short = 3 }
	public enum InstructionCode : byte { SelectFile = 0xA4, ReadRecord = 0xB2, GetData = 0xCA }

	/// <summary>Command APDU of ISO 7816-4, short case 2 (header + Le) as Acs122u builds it.</summary>
	public class CommandApdu
	{
		public CommandApdu(IsoCase isoCase, SCardProtocol protocol) { Case = isoCase; Protocol = protocol; }
		public IsoCase Case { get; }
		public SCardProtocol Protocol { get; }
		public byte CLA { get; set; }
		public InstructionCode Instruction { get; set; }
		public byte P1 { get; set; }
		public byte P2 { get; set; }
		public int Le { get; set; }
		public byte[] ToArray() => Case == IsoCase.Case1
			? new[] { CLA, (byte)Instruction, P1, P2 }
			: new[] { CLA, (byte)Instruction, P1, P2, (byte)Le };
	}

	/// <summary>Response APDU: data followed by the status word SW1 SW2.</summary>
	public class ResponseApdu
	{
		readonly byte[] _response;
		public ResponseApdu(byte[] response, int length, IsoCase isoCase, SCardProtocol protocol)
		{
			_response = new byte[Math.Max(0, Math.Min(length, response.Length))];
			Array.Copy(response, _response, _response.Length);
		}
		public byte SW1 => _response.Length >= 2 ? _response[_response.Length - 2] : (byte)0;
		public byte SW2 => _response.Length >= 2 ? _response[_response.Length - 1] : (byte)0;
		public bool HasData => _response.Length > 2;
		public byte[] GetData()
		{
			var data = new byte[Math.Max(0, _response.Length - 2)];
			Array.Copy(_response, data, data.Length);
			return data;
		}
	}
}
