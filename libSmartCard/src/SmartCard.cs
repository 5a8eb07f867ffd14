using System;
using System.Collections.Generic;
using System.Text;
using libPCSC;
using libPCSC.pcscWrapper;
using libSmartCard.GDO;
using libSmartCard.Types;

namespace libSmartCard
{
    /// <summary>
    /// A card in a reader, reached through a libPCSC wrapper. Every command is an ISO 7816-4 APDU;
    /// the answers come back as CardResponse.
    /// </summary>
    public class SmartCard
    {
        private const int ReadChunk = 256;
        private const int WriteChunk = 128;

        protected readonly IpcscWrapper pcsc;
        private readonly nuint hContext;
        private nuint hCard;
        private readonly byte[] historical;
        private int transactionDepth;

        public string Reader { get; }

        /// <summary>Connects to the card in the named reader.</summary>
        public SmartCard(IpcscWrapper wrapper, string readerName)
        {
            pcsc = wrapper;
            Reader = readerName;
            hContext = pcsc.EstablishContext();
            if (hContext == Globals.SCARD_INVALID_HANDLE)
                throw new pcscException("No PC/SC context");
            hCard = pcsc.Connect(hContext, readerName);
            historical = HistoricalBytes(ReadATR());
        }

        /// <summary>True while the card is connected and still in its reader.</summary>
        public bool Connected
        {
            get
            {
                try
                {
                    return hCard != 0 && pcsc.ReaderValidCard(hContext, Reader);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>The ATR's historical bytes start with "TCOS", major and minor version.</summary>
        public bool TCOS =>
            historical.Length >= 6 && Encoding.ASCII.GetString(historical, 0, 4) == "TCOS";

        public int getMajorVersion() => TCOS ? historical[4] : 0;

        public int getMinorVersion() => TCOS ? historical[5] : 0;

        public bool IsSignatureCard2 => TCOS && getMajorVersion() == 2;

        /// <summary>E.g. "TCOS 3.1 HBA": version and the card type text that follows it in the ATR.</summary>
        public string getCardType()
        {
            if (!TCOS)
                return "unknown";
            string type = Encoding.ASCII.GetString(historical, 6, historical.Length - 6);
            return ("TCOS " + getMajorVersion() + "." + getMinorVersion() + " " + type).Trim();
        }

        public void Disconnect()
        {
            if (hCard != 0)
                pcsc.Disconnect(hCard, (nuint)SCARD_Disposition.SCARD_LEAVE_CARD);
            hCard = 0;
            pcsc.ReleaseContext(hContext);
        }

        private byte[] ReadATR()
        {
            object state = pcsc.getReaderState(hContext, Reader);
            byte[] buf;
            int len;
            if (state is READERSTATE64 s64) { buf = s64.rgbAtr; len = (int)s64.cbAtr; }
            else { READERSTATE32 s32 = (READERSTATE32)state; buf = s32.rgbAtr; len = (int)s32.cbAtr; }
            byte[] ret = new byte[buf == null ? 0 : Math.Min(len, buf.Length)];
            if (ret.Length > 0)
                Array.Copy(buf, ret, ret.Length);
            return ret;
        }

        /// <summary>Skips TS, T0 and the interface bytes that T0 and each TDi announce.</summary>
        private static byte[] HistoricalBytes(byte[] atr)
        {
            if (atr.Length < 2)
                return new byte[0];
            int k = atr[1] & 0x0F;
            int i = 1;
            // i moves over the interface bytes each Y nibble announces; bit 0x80 means a TD byte
            // follows, which has the next Y nibble.
            for (byte y = atr[1]; ; y = atr[i])
            {
                for (int bit = 0x10; bit <= 0x80; bit <<= 1)
                    if ((y & bit) != 0) i++;
                if ((y & 0x80) == 0 || i >= atr.Length)
                    break;
            }
            int start = i + 1;
            if (start + k > atr.Length)
                return new byte[0];
            byte[] ret = new byte[k];
            Array.Copy(atr, start, ret, 0, k);
            return ret;
        }

        public void BeginTransaction()
        {
            if (transactionDepth++ == 0)
                pcsc.BeginTransAction(hCard);
        }

        public void EndTransaction()
        {
            if (transactionDepth > 0 && --transactionDepth == 0)
                pcsc.EndTransAction(hCard, (nuint)SCARD_Disposition.SCARD_LEAVE_CARD);
        }

        /// <summary>
        /// Sends one APDU. 61xx fetches the rest with GET RESPONSE, 6Cxx repeats with the length
        /// the card asks for; a PC/SC error comes back as status word 0 with its text.
        /// </summary>
        protected CardResponse Send(APDU apdu, string function)
        {
            try
            {
                RAPDU r = new RAPDU(pcsc.Transmit(hCard, apdu.COMMAND, pcsc.GetProtocol()));
                int sw = r.StatusWord & 0xFFFF;
                if ((sw >> 8) == 0x6C)
                {
                    APDU again = new APDU(apdu.CLA, apdu.INS, apdu.P1, apdu.P2, apdu.hasData ? apdu.DATA : null, sw & 0xFF);
                    r = new RAPDU(pcsc.Transmit(hCard, again.COMMAND, pcsc.GetProtocol()));
                    sw = r.StatusWord & 0xFFFF;
                }
                List<byte> data = new List<byte>(r.Response ?? new byte[0]);
                while ((sw >> 8) == 0x61)
                {
                    r = new RAPDU(pcsc.Transmit(hCard, new APDU(0x00, 0xC0, 0x00, 0x00, null, sw & 0xFF).COMMAND, pcsc.GetProtocol()));
                    data.AddRange(r.Response ?? new byte[0]);
                    sw = r.StatusWord & 0xFFFF;
                }
                return new CardResponse(apdu.INS, sw, data.Count > 0 ? data.ToArray() : null, StatusText(sw), function);
            }
            catch (pcscException e)
            {
                return new CardResponse(apdu.INS, 0x0000, null, e.Message, function);
            }
        }

        private static string StatusText(int sw)
        {
            switch (sw)
            {
                case 0x9000: return "OK";
                case 0x6700: return "Wrong length";
                case 0x6982: return "Security status not satisfied";
                case 0x6983: return "Authentication method blocked";
                case 0x6985: return "Conditions of use not satisfied";
                case 0x6A82: return "File not found";
                case 0x6A83: return "Record not found";
                case 0x6A88: return "Referenced data not found";
                case 0x6A89: return "File already exists";
                case 0x6B00: return "Wrong offset";
            }
            if ((sw & 0xFFF0) == 0x63C0) return "Verification failed, " + (sw & 0x0F) + " tries left";
            return "Status " + sw.ToString("X4");
        }

        private static byte[] Fid(short fid) => new[] { (byte)(fid >> 8), (byte)fid };

        public CardResponse SelectMF() =>
            Send(new APDU(0x00, 0xA4, 0x00, 0x0C, new byte[] { 0x3F, 0x00 }), "SelectMF");

        public CardResponse SelectApplicationbyAppID(string AID) => SelectApplicationbyAppID(SBConvert.HexStringToByte(AID));

        public CardResponse SelectApplicationbyAppID(byte[] AID) =>
            Send(new APDU(0x00, 0xA4, 0x04, 0x0C, AID), "SelectApplicationbyAppID");

        public CardResponse SelectFilebyID(short FID) => SelectFilebyID(Fid(FID), eFileInfo.FileInfo_NONE);

        public CardResponse SelectFilebyID(string FID) => SelectFilebyID(SBConvert.HexStringToByte(FID), eFileInfo.FileInfo_NONE);

        public CardResponse SelectFilebyID(byte[] FID) => SelectFilebyID(FID, eFileInfo.FileInfo_NONE);

        public CardResponse SelectFilebyID(string FID, eFileInfo info) => SelectFilebyID(SBConvert.HexStringToByte(FID), info);

        /// <summary>SELECT by FID in the current DF; info chooses the answer (FCI, FCP, FMD or none).</summary>
        public CardResponse SelectFilebyID(byte[] FID, eFileInfo info) =>
            info == eFileInfo.FileInfo_NONE
                ? Send(new APDU(0x00, 0xA4, 0x00, (byte)info, FID), "SelectFilebyID")
                : Send(new APDU(0x00, 0xA4, 0x00, (byte)info, FID, 0), "SelectFilebyID");

        /// <summary>
        /// SELECT by path from the MF, e.g. "3F00/DF01/C000", "DF01C000" or "3F00:DF01:C000".
        /// </summary>
        public CardResponse SelectFilePath(string path, eFileInfo info)
        {
            string hex = (path ?? "").Replace("/", "").Replace("\\", "").Replace(":", "").Replace(" ", "");
            if (hex.ToUpper().StartsWith("3F00"))
                hex = hex.Substring(4);
            byte[] p = SBConvert.HexStringToByte(hex);
            if (p == null || p.Length == 0)
                return SelectMF();
            return info == eFileInfo.FileInfo_NONE
                ? Send(new APDU(0x00, 0xA4, 0x08, (byte)info, p), "SelectFilePath")
                : Send(new APDU(0x00, 0xA4, 0x08, (byte)info, p, 0), "SelectFilePath");
        }

        /// <summary>Reads the whole current transparent file.</summary>
        public CardResponse readBinaryFile() => readBinary(int.MaxValue);

        /// <summary>Reads the first Length bytes of the current transparent file.</summary>
        public CardResponse readBinaryFile(int Length) => readBinary(Length);

        private CardResponse readBinary(int wanted)
        {
            List<byte> data = new List<byte>();
            CardResponse last = null;
            while (data.Count < wanted && data.Count <= 0x7FFF)
            {
                int ask = Math.Min(ReadChunk, wanted - data.Count);
                int offset = data.Count;
                last = Send(new APDU(0x00, 0xB0, (byte)(offset >> 8), (byte)offset, null, ask == ReadChunk ? 0 : ask), "readBinaryFile");
                if (!last.Success)
                {
                    if (offset > 0 && (last.StatusWord == 0x6B00 || last.StatusWord == 0x6282))
                        break;
                    return last;
                }
                int got = last.Response == null ? 0 : last.Response.Length;
                if (got > 0) data.AddRange(last.Response);
                if (got < ask) break;
            }
            return new CardResponse(0xB0, 0x9000, data.ToArray(), "OK", "readBinaryFile");
        }

        /// <summary>Writes data into the current transparent file from offset 0.</summary>
        public CardResponse writeBinaryFile(byte[] Data)
        {
            CardResponse last = new CardResponse(0xD6, 0x9000, null, "OK", "writeBinaryFile");
            for (int offset = 0; offset < Data.Length && last.Success; offset += WriteChunk)
            {
                byte[] part = new byte[Math.Min(WriteChunk, Data.Length - offset)];
                Array.Copy(Data, offset, part, 0, part.Length);
                last = Send(new APDU(0x00, 0xD6, (byte)(offset >> 8), (byte)offset, part), "writeBinaryFile");
            }
            return last;
        }

        /// <summary>
        /// Writes data into the file FID of the current DF; a file too small for it is deleted and
        /// created again, with its FCP and the new size, before writing.
        /// </summary>
        public CardResponse writeBinaryFileResize(byte[] Data, byte[] FID)
        {
            CardResponse sel = SelectFilebyID(FID, eFileInfo.FileInfo_FCP);
            if (!sel.Success)
                return sel;
            FCP fcp = getFCPFromData(sel.Response);
            if (fcp == null)
                return new CardResponse(0xA4, 0x0000, sel.Response, "No FCP", "writeBinaryFileResize");
            if (fcp.FileSize < Data.Length)
            {
                CardResponse c = deleteFile(SBConvert.ByteToHexString(FID));
                if (!c.Success) return c;
                c = createFile(fcp.WithFileSize(Data.Length));
                if (!c.Success) return c;
                c = SelectFilebyID(FID);
                if (!c.Success) return c;
            }
            return writeBinaryFile(Data);
        }

        public CardResponse readRecord(int RecordNumber) =>
            Send(new APDU(0x00, 0xB2, (byte)RecordNumber, 0x04, null, 0), "readRecord");

        /// <summary>Record number as decimal text.</summary>
        public CardResponse readRecordIntNr(string RecordNumber) => readRecord(Convert.ToInt32(RecordNumber));

        public CardResponse updateRecord(string RecordNumber, byte[] Data) => updateRecordIntNr(RecordNumber, Data);

        /// <summary>Record number as decimal text.</summary>
        public CardResponse updateRecordIntNr(string RecordNumber, byte[] Data) =>
            Send(new APDU(0x00, 0xDC, (byte)Convert.ToInt32(RecordNumber), 0x04, Data), "updateRecord");

        public CardResponse appendRecord(byte[] Data) =>
            Send(new APDU(0x00, 0xE2, 0x00, 0x00, Data), "appendRecord");

        public CardResponse eraseRecord(string RecordNumber) =>
            Send(new APDU(0x00, 0x0C, (byte)Convert.ToInt32(RecordNumber), 0x04), "eraseRecord");

        /// <summary>CREATE FILE in the current DF; the card selects the new file.</summary>
        public CardResponse createFile(FCP f) =>
            Send(new APDU(0x00, 0xE0, 0x00, 0x00, f.Bytes), "createFile");

        /// <summary>ACTIVATE FILE on the current file.</summary>
        public CardResponse activateFile() =>
            Send(new APDU(0x00, 0x44, 0x00, 0x00), "activateFile");

        /// <summary>DELETE FILE on the current file.</summary>
        public CardResponse deleteFile() =>
            Send(new APDU(0x00, 0xE4, 0x00, 0x00), "deleteFile");

        public CardResponse deleteFile(string FID) =>
            Send(new APDU(0x00, 0xE4, 0x00, 0x00, SBConvert.HexStringToByte(FID)), "deleteFile");

        /// <summary>Selects FID and sets its content to zero bytes (ERASE BINARY).</summary>
        public CardResponse emptyFile(string FID)
        {
            CardResponse c = SelectFilebyID(FID);
            if (!c.Success)
                return c;
            return Send(new APDU(0x00, 0x0E, 0x00, 0x00), "emptyFile");
        }

        public FCP createBinaryFCP(short FileSize, ushort FileID, byte SFI, LifeCycleStatus lcs, InternalFileType type,
            bool shareable, bool secureMessaging, ACL acl) =>
            new FCP_TCOS3(FileSize, FileID, SFI, lcs, type, shareable, secureMessaging, acl);

        /// <summary>The FCP in a SELECT answer, or null when the answer holds none.</summary>
        public FCP getFCPFromData(byte[] data)
        {
            try
            {
                return new FCP(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Selects what a PIN command needs first; a plain card needs nothing.</summary>
        protected virtual void SelectPinApplication(byte PinID) { }

        /// <summary>VERIFY without data: how many tries are left, blocked, or still the null PIN.</summary>
        public PinStatus getPinStatus(byte PinID)
        {
            SelectPinApplication(PinID);
            return new PinStatus(Send(new APDU(0x00, 0x20, 0x00, PinID), "getPinStatus").StatusWord);
        }

        internal CardResponse verifyPin(byte PinID, byte[] Pin)
        {
            SelectPinApplication(PinID);
            return Send(new APDU(0x00, 0x20, 0x00, PinID, Pin), "verifyPin");
        }

        /// <summary>
        /// VERIFY with the PIN entered on the reader's pin pad (PC/SC part 10 VERIFY_PIN_DIRECT):
        /// the PIN is sent as ASCII, padded with FF to MaxLen. Null when the reader has no pin pad.
        /// </summary>
        internal CardResponse verifyPinPad(byte PinID, int MinLen, int MaxLen)
        {
            TerminalFeatures f = pcsc.getTerminalFeatures(hCard);
            if (f == null || (ulong)f.pVerifyPinDirect == 0)
                return null;
            List<byte> apdu = new List<byte> { 0x00, 0x20, 0x00, PinID, (byte)MaxLen };
            for (int i = 0; i < MaxLen; i++) apdu.Add(0xFF);
            List<byte> s = new List<byte> {
                0x1E, 0x1E,             // timeouts
                0x82,                   // format: byte units, ASCII, left justified
                (byte)MaxLen,           // PIN block size
                0x00,                   // no PIN length in the block
                (byte)MaxLen, (byte)MinLen,
                0x02,                   // entry ends with the validation key
                0x01, 0x07, 0x04, 0x00, // one message, German, index 0
                0x00, 0x00, 0x00 };     // TeoPrologue
            s.AddRange(BitConverter.GetBytes((uint)apdu.Count));
            s.AddRange(apdu);
            byte[] answer = pcsc.SCardControl(hCard, f.pVerifyPinDirect, s.ToArray(), (nuint)s.Count);
            RAPDU r = new RAPDU(answer);
            return new CardResponse(0x20, r.StatusWord & 0xFFFF, r.Response, StatusText(r.StatusWord & 0xFFFF), "verifyPinPad");
        }

        /// <summary>Replaces the null (or transport) PIN with the first own PIN.</summary>
        public CardResponse initPin(byte PinID, byte[] NullPin, byte[] NewPin) =>
            changeReferenceData(PinID, NullPin, NewPin, "initPin");

        internal CardResponse changePin(byte PinID, byte[] OldPin, byte[] NewPin) =>
            changeReferenceData(PinID, OldPin, NewPin, "changePin");

        private CardResponse changeReferenceData(byte PinID, byte[] OldPin, byte[] NewPin, string function)
        {
            SelectPinApplication(PinID);
            return Send(new APDU(0x00, 0x24, 0x00, PinID, SBConvert.Combine(OldPin, NewPin)), function);
        }

        /// <summary>
        /// RESET RETRY COUNTER with the reset code (PUK); with a new PIN it also sets the PIN,
        /// without one only the retry counter is reset.
        /// </summary>
        public CardResponse resetPin(byte PinID, byte[] ResetCode, byte[] NewPin)
        {
            bool withPin = NewPin != null && NewPin.Length > 0;
            SelectPinApplication(PinID);
            return Send(new APDU(0x00, 0x2C, (byte)(withPin ? 0x00 : 0x01), PinID, SBConvert.Combine(ResetCode, NewPin)), "resetPin");
        }

        /// <summary>The card number (ICCSN) from EF.GDO, or "" when it cannot be read.</summary>
        public string getCardNumber()
        {
            if (!SelectMF().Success || !SelectFilebyID(EF_GDO.FID).Success)
                return "";
            CardResponse r = readBinaryFile();
            return r.Success ? EF_GDO.CardNumber(r.Response) : "";
        }
    }
}
