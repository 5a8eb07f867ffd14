/*
 * Runs a card library against the card: identity, transparent and record file lifecycles, PIN
 * status, change and reset, and the PIN dialogs. The dialogs are driven by scripts queued with
 * DialogAnswer.Next, which fill in fields and press buttons. Each SmartCardTests instance starts
 * from a fresh card, connects through local PC/SC and disconnects in Dispose. Several tests change
 * retry counters and PIN values, so later assertions in a method depend on the earlier steps.
 * SmartCardHelperTests needs no card and checks TLV encoding, conversions, status-word decoding,
 * texts and PIN configuration.
 */
using System;
using System.IO;
using System.Linq;
using libPCSC;
using libPCSC.pcscWrapper;
using libSmartCard;
using libSmartCard.Types;
using libSmartCard.UI;
using Xunit;

namespace Tests
{
    [Collection("card")]
    public class SmartCardTests : IDisposable
    {
        private readonly SmartCard_HBA_Base card;

        public SmartCardTests(CardFixture fixture)
        {
            fixture.FreshCard();
            card = new SmartCard_HBA_Base(new pcscWrapperLocal(), CardFixture.ReaderName);
        }

        public void Dispose() => card.Disconnect();

        /// <summary>
        /// Each byte is i*7+seed cut to 8 bits, for example Bytes(3, 1) = {1, 8, 15}, and for i=37
        /// the sum 260 wraps to 4. Different seeds give different content, so stale data cannot
        /// match.
        /// </summary>
        private static byte[] Bytes(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray();

        [Fact]
        public void CardIdentifiesItself()
        {
            Assert.True(card.Connected);
            Assert.True(card.TCOS);
            Assert.Equal(3, card.getMajorVersion());
            Assert.False(card.IsSignatureCard2);
            Assert.Equal("TCOS 3.1 HBA", card.getCardType());
            Assert.Equal("80276883110000012345", card.getCardNumber());
            Assert.Equal("PUK.QES", card.getPinName("80276883110000012345", "d27600006601", true));
        }

        [Fact]
        public void TransparentFileLifeCycle()
        {
            Assert.True(card.SelectMF().Success);
            // A 300-byte transparent file 0x5001 under the MF; the later size check reads this 300
            // back from the FCP.
            FCP fcp = card.createBinaryFCP(300, 0x5001, 0, LifeCycleStatus.ACTIVATED, InternalFileType.TRANSPARENT, false, false, ACL.Certificate_TCOS3);
            Assert.True(card.createFile(fcp).Success);
            Assert.True(card.activateFile().Success);
            byte[] data = Bytes(300, 1);
            Assert.True(card.writeBinaryFile(data).Success);
            Assert.Equal(data, card.readBinaryFile().Response);
            // The length argument limits the read to the first three bytes.
            Assert.Equal(data.Take(3), card.readBinaryFile(3).Response);
            Assert.Equal(300, card.getFCPFromData(card.SelectFilebyID("5001", eFileInfo.FileInfo_FCP).Response).FileSize);

            // Too large for the file: written past its end it fails, resized it fits.
            byte[] larger = Bytes(400, 2);
            // Writing 400 bytes into the 300-byte file returns status 6B00 without success, while
            // the resizing write taking the file ID bytes 50 01 then holds all 400.
            Assert.Equal(0x6B00, card.writeBinaryFile(larger).StatusWord);
            Assert.True(card.writeBinaryFileResize(larger, new byte[] { 0x50, 0x01 }).Success);
            Assert.Equal(larger, card.readBinaryFile().Response);

            Assert.True(card.emptyFile("5001").Success);
            // After emptying, every byte reads back as zero.
            Assert.All(card.readBinaryFile().Response, b => Assert.Equal(0, b));
            Assert.True(card.deleteFile("5001").Success);
            CardResponse missing = card.SelectFilebyID((short)0x5001);
            Assert.False(missing.Success);
            // Once the file is deleted, selecting it gives 6A82, and the failed response parses to
            // no FCP.
            Assert.Equal(0x6A82, missing.StatusWord);
            Assert.Null(card.getFCPFromData(missing.Response));
        }

        [Fact]
        public void RecordFileLifeCycle()
        {
            Assert.True(card.SelectApplicationbyAppID(SmartCard_HBA_Base.AID_HPA).Success);
            // A linear fixed record file 0x5345; the appends below show records of 64 bytes
            // accepted and 65 bytes rejected with 6700.
            FCP_TCOS3 fcp = new FCP_TCOS3(128, 0x5345, 64, 2, 0, FileDescriptor.LINEAR_FIXED, LifeCycleStatus.ACTIVATED, InternalFileType.EF_SE_FILE, false, false, null);
            Assert.True(card.createFile(fcp).Success);
            Assert.True(card.appendRecord(Bytes(16, 3)).Success);
            Assert.True(card.appendRecord(Bytes(64, 4)).Success);
            Assert.Equal(0x6700, card.appendRecord(Bytes(65, 5)).StatusWord);
            Assert.Equal(Bytes(16, 3), card.readRecord(1).Response);
            Assert.True(card.updateRecordIntNr("2", Bytes(8, 6)).Success);
            Assert.Equal(Bytes(8, 6), card.readRecordIntNr("2").Response);
            Assert.True(card.eraseRecord("1").Success);
            // An erased record reads back with no data, and a record number that was never written
            // gives 6A83.
            Assert.Null(card.readRecord(1).Response);
            Assert.Equal(0x6A83, card.readRecord(5).StatusWord);
        }

        [Fact]
        public void PinStatusChangeAndReset()
        {
            byte[] pin = HelperClass.StringToHexValues("123456");
            byte[] puk = HelperClass.StringToHexValues("12345678");
            byte[] wrong = HelperClass.StringToHexValues("999999");
            byte[] next = HelperClass.StringToHexValues("654321");

            // PIN 1 starts with three tries and PIN 2 with ten; PIN 2 is the counter used by
            // resetPin below.
            PinStatus s = card.getPinStatus(1);
            Assert.True(s.Found);
            Assert.False(s.NullPin);
            Assert.Equal(3, s.RetryCount);
            Assert.Equal(10, card.getPinStatus(2).RetryCount);

            // A wrong old PIN costs a try; three lock the PIN, and then even the right one fails.
            Assert.Equal(0x63C2, card.initPin(1, wrong, next).StatusWord);
            Assert.Equal(2, card.getPinStatus(1).RetryCount);
            card.initPin(1, wrong, next);
            card.initPin(1, wrong, next);
            Assert.True(card.getPinStatus(1).Locked);
            Assert.Equal(0x6983, card.initPin(1, pin, next).StatusWord);

            // The PUK unlocks it with a new PIN and uses up one of its uses.
            Assert.Equal(0x63C9, card.resetPin(1, wrong.Concat(wrong).Take(8).ToArray(), next).StatusWord);
            Assert.True(card.resetPin(1, puk, next).Success);
            Assert.Equal(3, card.getPinStatus(1).RetryCount);
            Assert.Equal(8, card.getPinStatus(2).RetryCount);
            Assert.True(card.initPin(1, next, pin).Success);

            // The QES PIN is still at its null value until the first own PIN is set.
            Assert.True(card.getPinStatus(0x81).NullPin);
            // A null PIN is changed by giving "000000" as its old value; after that it holds three
            // tries.
            Assert.True(card.initPin(0x81, HelperClass.StringToHexValues("000000"), next).Success);
            PinStatus q = card.getPinStatus(0x81);
            Assert.False(q.NullPin);
            Assert.Equal(3, q.RetryCount);

            // Reference 5 has no PIN on this card.
            Assert.False(card.getPinStatus(0x05).Found);
        }

        [Fact]
        public void LoginDialogVerifiesOnCard()
        {
            string message = null;
            // The script first enters "12", shorter than the minimum of 6, and reads the dialog's
            // message. It then enters the wrong six-digit PIN, which costs PIN 1 one try, 3 to 2.
            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "12"; d.bOK.PerformClick(); message = d.lMessage.Text; d.tbOld.Text = "111111"; d.bOK.PerformClick(); });
            var wrong = UIFunctions.doPinLogin(1, "PIN.CH", card, 6, 8, null, true);
            Assert.Equal("Die PIN ist zu kurz.", message);
            Assert.Equal(UIFunctions.LoginReturn.WrongPin, wrong.Item1);
            Assert.Equal(2, card.getPinStatus(1).RetryCount);

            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "123456"; d.bOK.PerformClick(); });
            Assert.Equal(UIFunctions.LoginReturn.success, UIFunctions.doPinLogin(1, "PIN.CH", card, 6, 8, null, true).Item1);

            DialogAnswer.Next<PinDialog>(d => d.bCancel.PerformClick());
            Assert.Equal(UIFunctions.LoginReturn.pinInputCanceled, UIFunctions.doPinLogin(1, "PIN.CH", card, 6, 8, null, true).Item1);
            // This overload with an extra true argument returns noPinPad here.
            Assert.Equal(UIFunctions.LoginReturn.noPinPad, UIFunctions.doPinLogin(1, "PIN.CH", card, 6, 8, true, null, true).Item1);
        }

        [Fact]
        public void ChangeAndUnlockDialogs()
        {
            PinRuleReturnValue mismatch = PinRuleReturnValue.OK;
            // The confirmation lacks the last digit, so the dialog reports NotIdentical and stays
            // open; fixing it lets the change go through.
            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "123456"; d.tbNew.Text = "24681357"; d.tbConfirm.Text = "2468135"; d.bOK.PerformClick(); mismatch = d.RuleResult; d.tbConfirm.Text = "24681357"; d.bOK.PerformClick(); });
            var changed = UIFunctions.doPinChange(1, "PIN.CH", card, 6, 8, false, null, true);
            Assert.Equal(PinRuleReturnValue.NotIdentical, mismatch);
            Assert.Equal(UIFunctions.LoginReturn.OK, changed.Item1);
            Assert.Equal(PinRuleReturnValue.OK, changed.Item2);

            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "000000"; d.tbNew.Text = "13572468"; d.tbConfirm.Text = "13572468"; d.bOK.PerformClick(); });
            Assert.Equal(UIFunctions.LoginReturn.OK, UIFunctions.doPinChange(0x81, "PIN.QES", card, 6, 8, false, "transport", null, true, out PinRuleReturnValue rule));
            Assert.False(card.getPinStatus(0x81).NullPin);

            bool askedNewPin = true;
            // The dialog is checked for a new-PIN field; its absence shows that this reset asked
            // only for the PUK.
            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "87654321"; askedNewPin = d.Controls.Contains(d.tbNew); d.bOK.PerformClick(); });
            var counter = UIFunctions.doPinResetHBA(0x81, "PIN.QES", "PUK.QES", card, 6, 8, 8, 8, false, null, true, true, SmartCard_HBA_Base.AID_QES);
            Assert.False(askedNewPin);
            Assert.Equal(UIFunctions.LoginReturn.OK, counter.Item1);
            Assert.Equal(9, card.getPinStatus(0x82).RetryCount);

            DialogAnswer.Next<PinDialog>(d => d.bCancel.PerformClick());
            // Cancelling a change returns Exit, while cancelling a login returns pinInputCanceled.
            Assert.Equal(UIFunctions.LoginReturn.Exit, UIFunctions.doPinChange(1, "PIN.CH", card, 6, 8, false, null, true).Item1);
        }
    }

    public class SmartCardHelperTests
    {
        [Fact]
        public void TlvLengthsTagsAndChildren()
        {
            byte[] value = new byte[300];
            // The 300-byte child needs the two-byte length form 82 01 2C. The outer value is 304 +
            // 5 = 309 bytes, hence 7F 49 82 01 35.
            byte[] tlv = TLVObject.generateTLVObject((short)0x7F49, SBConvert.Combine(TLVObject.generateTLVObject((byte)0x81, value), TLVObject.generateTLVObject((byte)0x82, new byte[] { 1, 0, 1 })));
            Assert.Equal(new byte[] { 0x7F, 0x49, 0x82, 0x01, 0x35, 0x81, 0x82, 0x01, 0x2C }, tlv.Take(9));
            TLVObject t = new TLVObject(tlv);
            Assert.Equal(0x7F49, t.Tag);
            Assert.Equal(300, t.getSubObject(0x81).Value.Length);
            Assert.Equal(new byte[] { 1, 0, 1 }, t.getSubObject(0x82).Value);
            Assert.Null(t.getSubObject(0x86));
            // 128 is above 127, so even a one-byte length takes the long form 81 80.
            Assert.Equal(new byte[] { 0x30, 0x81, 0x80 }, TLVObject.generateTLVObject((byte)0x30, new byte[128]).Take(3));
            // The declared length 5 exceeds the one byte present, and the value is that one byte;
            // with no length byte at all, parsing throws ArgumentException.
            Assert.Equal(new byte[] { 0x01 }, new TLVObject(new byte[] { 0x04, 0x05, 0x01 }).Value);
            Assert.Throws<ArgumentException>(() => new TLVObject(new byte[] { 0x04 }));
        }

        [Fact]
        public void ConversionsAndByteSearch()
        {
            Assert.Equal(0x5345, SBConvert.HexStringToInt("5345"));
            // A non-hex digit makes the whole result 0 rather than throwing.
            Assert.Equal(0, SBConvert.HexStringToInt("53G5"));
            Assert.True(CertHelper.ContainsByteArray(new byte[] { 1, 2, 3, 4 }, new byte[] { 3, 4 }));
            Assert.False(CertHelper.ContainsByteArray(new byte[] { 1, 2, 3, 4 }, new byte[] { 4, 5 }));
            Assert.False(CertHelper.ContainsByteArray(new byte[] { 1 }, null));
            // Arrays of different lengths are unequal even when one is a prefix of the other.
            Assert.False(CertHelper.equalByteArray(new byte[] { 1 }, new byte[] { 1, 2 }));
        }

        [Fact]
        public void PinStatusFromStatusWords()
        {
            Assert.True(new PinStatus(0x63C0).Locked);
            Assert.Equal(2, new PinStatus(0x63C2).RetryCount);
            Assert.True(new PinStatus(0x6983).Locked);
            Assert.True(new PinStatus(0x62C1).NullPin);
            Assert.False(new PinStatus(0x6A88).Found);
        }

        [Fact]
        public void TextsAndPinConfiguration()
        {
            mL l = new mL(Languages.DE);
            // getOrNot falls back to the key itself when it is missing, get falls back to "", and
            // %%% is the slot for the PIN name.
            Assert.Equal("PIN.CH ändern", l.getOrNot("pin_change").Replace("%%%", "PIN.CH"));
            l.Language = Languages.English;
            Assert.Equal("Change %%%", l.get("pin_change"));
            Assert.Equal("no_such_key", l.getOrNot("no_such_key"));
            Assert.Equal("", l.get("no_such_key"));

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<pins><pin id=\"1\" aid=\"D27600014601\" name=\"PIN.CH\" global=\"true\"/><pin id=\"129\" aid=\"D27600006601\" name=\"PIN.QES\"/></pins>");
            // The file is read in the constructor, so it can be deleted right after.
            GlobalPins g = new GlobalPins(file);
            File.Delete(file);
            // IDs are looked up as hex strings, "01" for id 1, while id 129 gives byte 0x81; a
            // missing global attribute reads as false.
            Assert.Equal("PIN.CH", g.getPinInfoByPinId("01").Name);
            Assert.True(g.getPinInfoByPinId("01").GlobalPin);
            Assert.Equal(129, g.Pins[1].IDAsByte);
            Assert.False(g.Pins[1].GlobalPin);
            Assert.Null(g.getPinInfoByPinId("02"));
        }
    }
}
