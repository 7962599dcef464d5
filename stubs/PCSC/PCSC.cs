// Stand-in for the PC/SC library pcsc-sharp (NuGet "PCSC" + "PCSC.Iso7816", not served here) and the
// ACR122U contactless reader behind it: only the members Acs122u (025) calls. The reader is a
// device, so this is a plain in-process reader: VirtualReader.CardUid holds the UID of the card
// lying on it (null: no card). It answers GET DATA (FF CA 00 00) with the UID and 90 00, and any
// other command with 6A 82 (file not found), as a club card without applications does.
using System;
using System.Collections.Generic;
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
					EventState = SCRState.Changed | (VirtualReader.CardUid != null ? SCRState.Present : SCRState.Empty)
				};
			}

			public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol)
			{
				GetReaderStatus(readerName);
				var uid = VirtualReader.CardUid;
				if (uid == null) throw new NoSmartcardException("SCARD_E_NO_SMARTCARD");
				return new Reader(uid);
			}

			public void Dispose() { }
		}

		class Reader : ICardReader
		{
			readonly byte[] _uid;
			public Reader(byte[] uid) { _uid = uid; }
			public SCardProtocol Protocol => SCardProtocol.T1;
			public IDisposable Transaction(SCardReaderDisposition disposition) => this;

			public int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength)
			{
				// The card is the one that was connected; taking it away ends the exchange.
				if (VirtualReader.CardUid != _uid) throw new RemovedCardException("SCARD_W_REMOVED_CARD");
				var answer = new List<byte>();
				if (sendBufferLength >= 4 && sendBuffer[0] == 0xFF && sendBuffer[1] == (byte)InstructionCode.GetData && sendBuffer[2] == 0 && sendBuffer[3] == 0)
				{
					answer.AddRange(_uid);
					answer.AddRange(new byte[] { 0x90, 0x00 });
				}
				else answer.AddRange(new byte[] { 0x6A, 0x82 });
				if (answer.Count > receiveBufferLength) throw new PCSCException("SCARD_E_INSUFFICIENT_BUFFER");
				answer.CopyTo(receiveBuffer);
				return answer.Count;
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
