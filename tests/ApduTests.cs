using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using libPCSC;
using libPCSC.pcscRemote;
using libPCSC.pcscWrapper;
using Xunit;

namespace Tests
{
    /// <summary>A data file whose every read gives the next of a series of frames, as the card's file does.</summary>
    internal class FramedFile : FileStream
    {
        private readonly byte[][] frames;
        private int next;

        public FramedFile(string path, params byte[][] frames) : base(path, FileMode.Open, FileAccess.ReadWrite) => this.frames = frames;

        public override int Read(byte[] array, int offset, int count)
        {
            byte[] frame = frames[Math.Min(next++, frames.Length - 1)];
            Array.Copy(frame, 0, array, offset, Math.Min(count, frame.Length));
            return Math.Min(count, frame.Length);
        }
    }

    public class ApduTests
    {
        private static string Hex(byte[] b) => HelperClass.HexValuesToHexString(b);

        [Fact]
        public void ShortAndExtendedEncoding()
        {
            // Case 4 short: Lc, data, Le.
            Assert.Equal("00A4000402AABB00", Hex(new APDU(0x00, 0xA4, 0x00, 0x04, new byte[] { 0xAA, 0xBB }, 0).COMMAND));
            // Case 1: header only.
            Assert.Equal("00440000", Hex(new APDU(0x00, 0x44, 0x00, 0x00).COMMAND));
            // More than 128 data bytes switch to extended Lc (00 hi lo) and a two-byte Le.
            byte[] cmd = new APDU(0x00, 0xD6, 0x00, 0x00, new byte[300], 0).COMMAND;
            Assert.Equal(309, cmd.Length);
            Assert.Equal("00012C", Hex(new[] { cmd[4], cmd[5], cmd[6] }));
            // Extended case 2: the leading zero comes before the two Le bytes.
            Assert.Equal("00B0000000" + "0000", Hex(new APDU(0x00, 0xB0, 0x00, 0x00, true, true).COMMAND));
            // A large Le alone makes the APDU extended when data is set.
            Assert.True(new APDU(0, 0, 0, 0, new byte[10], 200).isExtended);
            Assert.False(new APDU(0, 0, 0, 0, new byte[128], 127).isExtended);
            // The short form rejects data above 255 bytes.
            Assert.Throws<OverflowException>(() => new APDU(0, 0xD6, 0, 0, new byte[256], 0).COMMANDNOEXT);
        }

        [Fact]
        public void ResponseSplitsStatusWord()
        {
            RAPDU r = new RAPDU(new byte[] { 0x01, 0x02, 0x90, 0x00 });
            Assert.True(r.is9000);
            Assert.Equal(new byte[] { 0x01, 0x02 }, r.Response);
            Assert.Equal(2, r.ResponseLength);
            RAPDU sw = new RAPDU(new byte[] { 0x63, 0xC2 });
            Assert.False(sw.is9000);
            Assert.Equal(0x63C2, sw.StatusWord);
            Assert.Null(sw.Response);
            Assert.Equal(0, new RAPDU(new byte[] { 0x90 }).StatusWord);
            Assert.Equal(0, new RAPDU(null).StatusWord);
        }

        [Fact]
        public void TerminalFeaturesReadWholeEntriesOnly()
        {
            byte[] tlv = { 0x06, 0x04, 0x42, 0x33, 0x00, 0x12, 0x07, 0x04, 0x42, 0x33, 0x00, 0x13, 0x01, 0x04 };
            TerminalFeatures f = new TerminalFeatures(tlv, (UIntPtr)tlv.Length);
            Assert.Equal(0x42330012UL, (ulong)f.pVerifyPinDirect);
            Assert.Equal(0x42330013UL, (ulong)f.pModifyPinDirect);
            Assert.Equal(0UL, (ulong)f.pVerifyPinStart);
            // The PIN verify block for the reader is packed, with a 3-byte TeoPrologue.
            Assert.Equal(5, (int)Marshal.OffsetOf(typeof(CCID_PIN_VERIFY_STRUCTURE), "wPINMaxExtraDigit"));
            Assert.Equal(15, (int)Marshal.OffsetOf(typeof(CCID_PIN_VERIFY_STRUCTURE), "ulDataLength"));
        }

        [Fact]
        public void CommandArgsNeedApduDadAndId()
        {
            CommandArgs ok = new CommandArgs("ID=7&DAD=0&CAPDU=00A4040C");
            Assert.True(ok.Valid);
            Assert.Equal(7, ok.ID);
            Assert.Equal(Target.ICC, ok.DAD);
            Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x0C }, ok.APDU);

            Assert.False(new CommandArgs("ID=7&DAD=9&CAPDU=00A4040C").Valid);
            Assert.False(new CommandArgs("ID=7&DAD=0&CAPDU=00A4G").Valid);
            Assert.False(new CommandArgs("ID=x&DAD=0&CAPDU=00A4").Valid);
            Assert.Null(new CommandArgs("DAD=0&CAPDU=00A4").APDU);
        }

        [Fact]
        public void MicroSdReadersWithoutADrive()
        {
            microSdConfiguration c1 = new microSdConfiguration("V1"), c3 = new microSdConfiguration("V3");
            pcscWrapperuSD v1 = new pcscWrapperuSD(c1);
            pcscWrapperuSDv3 v3 = new pcscWrapperuSDv3(c3);
            nuint ctx1 = v1.EstablishContext(), ctx3 = v3.EstablishContext();
            Assert.Equal(new[] { c1.MyName }, v1.ListReaders(ctx1));
            Assert.True(v3.ReaderExists(ctx3, c3.MyName));
            Assert.Null(v1.ListReaders((nuint)7));
            // No removable FAT drive holds a card here.
            Assert.True(v1.ReaderEmpty(ctx1, c1.MyName));
            Assert.False(v3.ReaderValidCard(ctx3, c3.MyName));
            Assert.Equal(0x8010000CUL, (ulong)v1.Connect(ctx1, c1.MyName));
            Assert.Equal(0x80100009UL, (ulong)v1.Connect(ctx1, c3.MyName));
            Assert.Equal(0x80100009UL, (ulong)v3.Connect(ctx3, c1.MyName));
            Assert.Equal((ulong)SCARD_PROTOCOL.T1, (ulong)v3.GetProtocol());
            // Without a card a command and a reset get no answer.
            Assert.Null(v3.Transmit(ctx3, new byte[] { 0x00, 0xA4, 0x00, 0x0C }, v3.GetProtocol()));
            Assert.Null(v3.fsi_reset(ctx3));
            // A drive used before whose card is gone: its closed stream does not count as kept.
            FileStream closed = File.OpenRead(typeof(ApduTests).Assembly.Location);
            closed.Close();
            typeof(pcscWrapperuSDv3).GetField("myDrive", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(v3, new DriveInfo("/"));
            typeof(pcscWrapperuSDv3).GetField("myStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(v3, closed);
            Assert.True(v3.ReaderEmpty(ctx3, c3.MyName));
        }

        [Fact]
        public void MicroSdV3FramesOnPlainFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (FileStream f = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
                {
                    f.Write(new byte[4096], 0, 4096);
                    pcscWrapperuSDv3.fsi_send(f, 0x01, new byte[] { 0x00, 0xA4, 0x00, 0x0C });
                    byte[] block = new byte[512];
                    f.Seek(0, SeekOrigin.Begin);
                    f.Read(block, 0, 512);
                    Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x04, 0x00, 0xA4, 0x00, 0x0C }, new ArraySegment<byte>(block, 32, 8));
                    Assert.Throws<Exception>(() => pcscWrapperuSDv3.fsi_send(f, 0x01, new byte[477]));

                    // An unbuffered reply frame from source 0x03: mode, big-endian length, payload.
                    f.Seek(0, SeekOrigin.Begin);
                    f.Write(new byte[] { 0x03, 0x00, 0x00, 0x03, 0x6A, 0x82, 0x00 }, 0, 7);
                    Assert.Equal(new byte[] { 0x6A, 0x82, 0x00 }, pcscWrapperuSDv3.fsi_receive(f, 0x03));
                    // A frame from another source gives nothing.
                    Assert.Null(pcscWrapperuSDv3.fsi_receive(f, 0x02));
                }
                // An answer in two frames: a buffered one, then the last one.
                byte[] first = new byte[4096], last = new byte[4096];
                Array.Copy(new byte[] { 0x03, 0x01, 0x00, 0x03, 0x01, 0x02, 0x03 }, first, 7);
                Array.Copy(new byte[] { 0x03, 0x00, 0x00, 0x02, 0x90, 0x00 }, last, 6);
                using (FramedFile f = new FramedFile(path, first, last))
                    Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x90, 0x00 }, pcscWrapperuSDv3.fsi_receive(f, 0x03));
                // A busy frame between the frames of one answer keeps what was gathered.
                byte[] buffered = new byte[4096], busy = new byte[4096], end = new byte[4096];
                Array.Copy(new byte[] { 0x03, 0x01, 0x00, 0x02, 0x11, 0xAA }, buffered, 6);
                busy[0] = 0x04;
                Array.Copy(new byte[] { 0x03, 0x00, 0x00, 0x02, 0xBB, 0x33 }, end, 6);
                using (FramedFile f = new FramedFile(path, buffered, busy, end))
                    Assert.Equal(new byte[] { 0x11, 0xAA, 0xBB, 0x33 }, pcscWrapperuSDv3.fsi_receive(f, 0x03));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
