/*
 * Defines the constants and native layouts used to talk to the PC/SC smart card layer: card state
 * bits, protocol ids, share and disposition modes, scopes, return codes, log levels and file info
 * selectors. Most enum members carry a Description attribute that gives a readable text for the
 * raw number. The structs are sequentially laid out so they can be marshaled to native memory. The
 * file holds only types, with no methods or shared state, so no call order applies.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace libPCSC
{
	/// <summary>
	/// bitmask of card events.
	/// </summary>
	public enum CardState
		: uint
	{
		/// <summary>
		/// Each member except UNAWARE is its own power of two, so several can be combined with
		/// bitwise OR. For example, CHANGED (2) | PRESENT (32) = 34, and testing with (value &amp;
		/// PRESENT) != 0 recovers one bit.
		/// </summary>
		[Description("Application wants status")]
		UNAWARE = 0,
		[Description("Ignore this reader")]
		IGNORE = 1,
		[Description("State has changed")]
		CHANGED = 2,
		[Description("Reader unknown")]
		UNKNOWN = 4,
		[Description("Status unavailable")]
		UNAVAILABLE = 8,
		[Description("Card removed")]
		EMPTY = 16,
		[Description("Card inserted")]
		PRESENT = 32,
		[Description("ATR matches card")]
		ATRMATCH = 64,
		[Description("Exclusive Mode")]
		EXCLUSIVE = 128,
		[Description("Shared Mode")]
		INUSE = 256,
		[Description("Unresponsive card")]
		MUTE = 512,
		[Description("Unpowered card")]
		UNPOWERED = 1024
	}

	/// <summary>
	/// Protocol identifier defines the supported protocols.
	/// </summary>
	public enum Protocols
	: int
	{
		/// <summary>
		/// T0 and T1 are single bits, so Tx is their OR, 1 | 2 = 3, and it matches either protocol.
		/// RAW is 65536 (0x10000), which lies outside the low bits of T0 and T1.
		/// </summary>
		SCARD_PROTOCOL_UNDEFINED = 0,
		SCARD_PROTOCOL_T0 = 1,
		SCARD_PROTOCOL_T1 = 2,
		SCARD_PROTOCOL_Tx = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
		SCARD_PROTOCOL_RAW = 65536
	}

	/// <summary>
	/// Reader status. Used in Connect - Function.
	/// </summary>
	public enum SCARD_ShareMode
		: int
	{
		/// <summary>
		/// The values run 1 to 3 with no zero member, so a default-initialized field of this type
		/// holds 0, which has no name here.
		/// </summary>
		[Description("Die Karte wird exclusiv belegt.")]
		SCARD_SHARE_EXCLUSIVE = 1,
		[Description("Die Karte wird im shared Modus belegt.")]
		SCARD_SHARE_SHARED = 2,
		[Description("...")]
		SCARD_SHARE_DIRECT = 3
	}

	/// <summary>
	/// Used by CardState-Structure.
	/// </summary>
	public enum SCARD_Disposition
		: int
	{
		/// <summary>
		/// The four dispositions are numbered 0 to 3 in the order listed, and LEAVE_CARD takes the
		/// zero, so it is also the default value of the type.
		/// </summary>
		[Description("Karte bleibt in unverändertem Zustand.")]
		SCARD_LEAVE_CARD = 0,
		[Description("Es wird ein Kartenreset durchgeführt.")]
		SCARD_RESET_CARD = 1,
		[Description("...")]
		SCARD_UNPOWER_CARD = 2,
		[Description("...")]
		SCARD_EJECT_CARD = 3
	}

	/// <summary>
	/// Scopes are numbered 0 to 2, and USER is the default value 0.
	/// </summary>
	public enum SCARD_CardScope
		: int
	{
		[Description("...")]
		SCARD_SCOPE_USER = 0,
		[Description("...")]
		SCARD_SCOPE_TERMINAL = 1,
		[Description("...")]
		SCARD_SCOPE_SYSTEM = 2
	}


	/// <summary>
	/// PC/SC-Error Return Codes.
	/// </summary>
	public enum PCSC_RETURN
		: long
	{
		/// <summary>
		/// The base type is long, and each error code is written as a positive 64-bit number. For
		/// example, 0x80100001 becomes 2147483649. A 32-bit native code must therefore be widened
		/// without sign extension to match a member, because a negative int cast to long matches no
		/// member here.
		/// </summary>
		[Description("No error.")]
		SCARD_S_SUCCESS = 0,
		[Description("An internal consistency check failed.")]
		SCARD_F_INTERNAL_ERROR = unchecked((long)(0x80100001)),
		[Description("The action was cancelled by an SCardCancel request.")]
		SCARD_E_CANCELLED = unchecked((long)(0x80100002)),
		[Description("The supplied handle was invalid. ")]
		SCARD_E_INVALID_HANDLE = unchecked((long)(0x80100003)),
		[Description("One or more of the supplied parameters could not be properly interpreted.")]
		SCARD_E_INVALID_PARAMETER = unchecked((long)(0x80100004)),
		[Description("Registry startup information is missing or invalid.")]
		SCARD_E_INVALID_TARGET = unchecked((long)(0x80100005)),
		[Description("Not enough memory available to complete this command.")]
		SCARD_E_NO_MEMORY = unchecked((long)(0x80100006)),
		[Description("An internal consistency timer has expired.")]
		SCARD_F_WAITED_TOO_LONG = unchecked((long)(0x80100007)),
		[Description("The data buffer to receive returned data is too small for the returned data.")]
		SCARD_E_INSUFFICIENT_BUFFER = unchecked((long)(0x80100008)),
		[Description("The specified reader name is not recognized.")]
		SCARD_E_UNKNOWN_READER = unchecked((long)(0x80100009)),
		[Description("The user-specified timeout value has expired.")]
		SCARD_E_TIMEOUT = unchecked((long)(0x8010000A)),
		[Description("The smart card cannot be accessed because of other connections outstanding.")]
		SCARD_E_SHARING_VIOLATION = unchecked((long)(0x8010000B)),
		[Description("The operation requires a Smart Card, but no Smart Card is currently in the device.")]
		SCARD_E_NO_SMARTCARD = unchecked((long)(0x8010000C)),
		[Description("The specified smart card name is not recognized.")]
		SCARD_E_UNKNOWN_CARD = unchecked((long)(0x8010000D)),
		[Description("The system could not dispose of the media in the requested manner.")]
		SCARD_E_CANT_DISPOSE = unchecked((long)(0x8010000E)),
		[Description("The requested protocols are incompatible with the protocol currently in use with the smart card.")]
		SCARD_E_PROTO_MISMATCH = unchecked((long)(0x8010000F)),
		[Description("The reader or smart card is not ready to accept commands.")]
		SCARD_E_NOT_READY = unchecked((long)(0x80100010)),
		[Description("One or more of the supplied parameters values could not be properly interpreted.")]
		SCARD_E_INVALID_VALUE = unchecked((long)(0x80100011)),
		[Description("The action was cancelled by the system, presumably to log off or shut down.")]
		SCARD_E_SYSTEM_CANCELLED = unchecked((long)(0x80100012)),
		[Description("An internal communications error has been detected.")]
		SCARD_F_COMM_ERROR = unchecked((long)(0x80100013)),
		[Description("An internal error has been detected, but the source is unknown.")]
		SCARD_F_UNKNOWN_ERROR = unchecked((long)(0x80100014)),
		[Description("An ATR obtained from the registry is not a valid ATR string.")]
		SCARD_E_INVALID_ATR = unchecked((long)(0x80100015)),
		[Description("An attempt was made to end a non-existent transaction.")]
		SCARD_E_NOT_TRANSACTED = unchecked((long)(0x80100016)),
		[Description("The specified reader is not currently available for use.")]
		SCARD_E_READER_UNAVAILABLE = unchecked((long)(0x80100017)),
		/// <summary>
		/// The members are not listed in numeric order. The codes from 0x80100065 to 0x8010006A,
		/// all named W_, appear between 0x80100017 and 0x80100019, so only the numeric value
		/// identifies a code, not its position in the list.
		/// </summary>
		[Description("The reader cannot communicate with the card, due to ATR string configuration conflicts.")]
		SCARD_W_UNSUPPORTED_CARD = unchecked((long)(0x80100065)),
		[Description("The smart card is not responding to a reset.")]
		SCARD_W_UNRESPONSIVE_CARD = unchecked((long)(0x80100066)),
		[Description("Power has been removed from the smart card, so that further communication is not possible.")]
		SCARD_W_UNPOWERED_CARD = unchecked((long)(0x80100067)),
		[Description("The smart card has been reset, so any shared state information is invalid.")]
		SCARD_W_RESET_CARD = unchecked((long)(0x80100068)),
		[Description("The smart card has been removed, so further communication is not possible.")]
		SCARD_W_REMOVED_CARD = unchecked((long)(0x80100069)),
		[Description("The PCI Receive buffer was too small.")]
		SCARD_E_PCI_TOO_SMALL = unchecked((long)(0x80100019)),
		[Description("The reader driver does not meet minimal requirements for support.")]
		SCARD_E_READER_UNSUPPORTED = unchecked((long)(0x8010001A)),
		[Description("The reader driver did not produce a unique reader name.")]
		SCARD_E_DUPLICATE_READER = unchecked((long)(0x8010001B)),
		[Description("The smart card does not meet minimal requirements for support.")]
		SCARD_E_CARD_UNSUPPORTED = unchecked((long)(0x8010001C)),
		[Description("The Smart card resource manager is not running.")]
		SCARD_E_NO_SERVICE = unchecked((long)(0x8010001D)),
		[Description("The Smart card resource manager has shut down.")]
		SCARD_E_SERVICE_STOPPED = unchecked((long)(0x8010001E)),
		[Description("Cannot find a smart card reader.")]
		SCARD_E_NO_READERS_AVAILABLE = unchecked((long)(0x8010002E)),
		[Description("Card inserted.")]
		SCARD_W_INSERTED_CARD = unchecked((long)(0x8010006A)),
		[Description("Feature not supported")]
		SCARD_E_UNSUPPORTED_FEATURE = unchecked((long)(0x8010001F))
	}

	/// <summary>Logging Levels</summary>
	public enum LogLevel
		: int
	{
		/// <summary>
		/// The levels rise from NoLog at 0 to All at 5 in the order listed, so a larger number
		/// always names a later member of this list.
		/// </summary>
		[Description("No Logging")]
		NoLog = 0,
		[Description("Log Errors")]
		Error = 1,
		[Description("Log Warnings")]
		Warning = 2,
		[Description("Debug Logging")]
		Debug = 3,
		[Description("Log Info")]
		Info = 4,
		[Description("Log all")]
		All = 5
	}

	/// <summary>Logging Informations</summary>
	public struct LogInfo
	{
		/// <summary>
		/// Level is an enum field, so a new LogInfo starts at NoLog (0), and its three string
		/// fields start as null.
		/// </summary>
		public LogLevel Level;
		public string LogFileName;
		public string ApplicationName;
		public string Description;
	}

	/// <summary>Informations About File Control Parameters</summary>
	public enum eFileInfo
		: int
	{
		/// <summary>
		/// The selectors are spaced four apart: 0, 4, 8 and 12. Casting a value such as 1 or 5
		/// yields an unnamed value.
		/// </summary>
		[Description("File Control Information.")]
		FileInfo_FCI = 0,
		[Description("File Control Parameters.")]
		FileInfo_FCP = 4,
		[Description("FMD.")]
		FileInfo_FMD = 8,
		[Description("No File Info.")]
		FileInfo_NONE = 12
	}

	/// <summary>Struct For Verifiying Pins on Reader.</summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct CCID_PIN_VERIFY_STRUCTURE
	{
		/// <summary>
		/// With Pack = 1, the marshaled size is the plain sum of the fields: five bytes, 2, 1, 1,
		/// 2, 1, then 3 for bTeoPrologue, 4 for ulDataLength and 256 for abData, which gives 275
		/// bytes.
		/// </summary>
		public byte bTimeOut;
		public byte bTimeOut2;
		public byte bmFormatString;
		public byte bmPINBlockString;
		public byte bmPINLengthFormat;
		/// <summary>
		/// Packed, as the reader expects: no padding before the 16-bit fields.
		/// </summary>
		public Int16 wPINMaxExtraDigit;
		public byte bEntryValidationCondition;
		public byte bNumberMessage;
		public Int16 wLangId;
		public byte bMsgIndex;
		/// <summary>
		/// SizeConst fixes the marshaled length of this array at 3 bytes, whatever length the
		/// managed array has been given.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public byte[] bTeoPrologue;
		/// <summary>
		/// ulDataLength is a 4-byte int. It sits at offset 15, straight after the 3-byte array,
		/// because packing adds no alignment gap.
		/// </summary>
		public int ulDataLength;
		/// <summary>
		/// SizeConst fixes the marshaled length of this buffer at 256 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] abData;
	}

	/// <summary>Structure for Holding Reader State Infos (32Bit).</summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct READERSTATE32
	{
		/// <summary>
		/// The two pointer-sized fields come first, then three 4-byte counters and a 36-byte array.
		/// In a 32-bit process that gives 4 + 4 + 12 + 36 = 56 bytes.
		/// </summary>
		public string szReader;
		public IntPtr pvUserData;
		public UInt32 dwCurrentState;
		public UInt32 dwEventState;
		public UInt32 cbAtr;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public byte[] rgbAtr;
	}

	/// <summary>Structure for Holding Reader State Infos (64Bit).</summary>
	[Serializable()]
	[StructLayout(LayoutKind.Sequential)]
	public struct READERSTATE64
	{
		/// <summary>
		/// This struct differs from READERSTATE32 only in the width of the three counters, which
		/// are 8 bytes here. In a 64-bit process the size is 8 + 8 + 24 + 36 = 76 bytes, rounded up
		/// to 80 to keep 8-byte alignment.
		/// </summary>
		public string szReader;
		public IntPtr pvUserData;
		public UInt64 dwCurrentState;
		public UInt64 dwEventState;
		public UInt64 cbAtr;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public byte[] rgbAtr;
	}
}
