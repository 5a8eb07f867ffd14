/*
 * Drives pcscWrapperLocal directly against the virtual reader. A context is established, the
 * reader is looked up and connected, and raw APDUs are sent inside a transaction before the
 * context is released. A second test shows that an unknown reader fails with the PC/SC error text.
 * The class shares the "card" collection and resets the card in its constructor.
 */
using System;
using libPCSC;
using libPCSC.pcscWrapper;
using Xunit;

namespace Tests
{
    [Collection("card")]
    public class PcscTests
    {
        private readonly pcscWrapperLocal pcsc = new pcscWrapperLocal();

        /// <summary>
        /// Resetting in the constructor gives each test the same card state.
        /// </summary>
        public PcscTests(CardFixture fixture) => fixture.FreshCard();

        [Fact]
        public void LocalReaderSelectsAndReadsThroughPcsc()
        {
            // A valid context must differ from SCARD_INVALID_HANDLE. It is released in finally on
            // every path.
            nuint ctx = pcsc.EstablishContext();
            Assert.NotEqual(Globals.SCARD_INVALID_HANDLE, ctx);
            try
            {
                Assert.Contains(CardFixture.ReaderName, pcsc.ListReaders(ctx));
                Assert.True(pcsc.ReaderExists(ctx, CardFixture.ReaderName));
                Assert.False(pcsc.ReaderEmpty(ctx, CardFixture.ReaderName));
                Assert.True(pcsc.ReaderValidCard(ctx, CardFixture.ReaderName));

                nuint card = pcsc.Connect(ctx, CardFixture.ReaderName);
                // The virtual reader has no pin pad and no control codes.
                Assert.Equal(0UL, (ulong)pcsc.getTerminalFeatures(card).pVerifyPinDirect);
                // With no control code supported, SCardControl returns null.
                Assert.Null(pcsc.SCardControl(card, HelperClass.CTL_CODE(0x31, 0xD48, 0, 0), null, 0));
                pcsc.BeginTransAction(card);
                // This is a SELECT (A4) by file id 2F02 with P2 04, which asks for an FCP. The
                // answer starts with tag 0x62.
                RAPDU select = new RAPDU(pcsc.Transmit(card, new APDU(0x00, 0xA4, 0x00, 0x04, new byte[] { 0x2F, 0x02 }, 0).COMMAND, pcsc.GetProtocol()));
                Assert.True(select.is9000);
                Assert.Equal(0x62, select.Response[0]);
                // A READ BINARY (B0) at offset 0 of the selected file returns data that starts 5A
                // 0A.
                RAPDU read = new RAPDU(pcsc.Transmit(card, new APDU(0x00, 0xB0, 0x00, 0x00, null, 0).COMMAND, pcsc.GetProtocol()));
                Assert.True(read.is9000);
                Assert.Equal("5A0A", HelperClass.HexValuesToHexString(read.Response).Substring(0, 4));
                // A return value of 0 means PC/SC success for both ending the transaction and
                // disconnecting.
                Assert.Equal(0UL, (ulong)pcsc.EndTransAction(card, 0));
                Assert.Equal(0UL, (ulong)pcsc.Disconnect(card, 0));
            }
            finally
            {
                pcsc.ReleaseContext(ctx);
            }
        }

        [Fact]
        public void UnknownReaderFailsWithPcscText()
        {
            nuint ctx = pcsc.EstablishContext();
            try
            {
                Assert.False(pcsc.ReaderExists(ctx, "No Such Reader 00 00"));
                // Connect throws pcscException with the PC/SC message for an unknown reader name.
                pcscException e = Assert.Throws<pcscException>(() => pcsc.Connect(ctx, "No Such Reader 00 00"));
                Assert.Equal("The specified reader name is not recognized.", e.Message);
            }
            finally
            {
                pcsc.ReleaseContext(ctx);
            }
        }
    }
}
