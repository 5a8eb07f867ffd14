/*
 * Tests for the interface library, run against a virtual card reader and a local OpenSSL program.
 * They cover settings that AppParams keeps per plug-in in an XML file, the key table read for a
 * card version and the key descriptors and public key TLVs built from it, and certificate handling
 * on the card. They also cover subject and DER parsing and the OpenSSL config and run helpers.
 * Card tests share the "card" collection and start each test from a fresh card through the
 * fixture. File and message dialogs are answered in advance through DialogAnswer, so no user is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using libInterface;
using libPCSC;
using libPCSC.pcscWrapper;
using libSmartCard;
using libSmartCard.UI;
using Xunit;

namespace Tests
{
    public class AppParamsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own plug-in name. That
        /// keeps its entries apart from other settings in the shared file and lets the file check
        /// look for a unique string.
        /// </summary>
        private readonly string plugin = "Test" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SettingsAreKeptInFile()
        {
            Assert.True(AppParams.setString(plugin, "s", "text"));
            Assert.True(AppParams.setInt(plugin, "i", 42));
            Assert.True(AppParams.setBool(plugin, "b", true));
            Assert.Equal("text", AppParams.getParam(plugin, "s"));
            Assert.Equal(42, AppParams.getParamAsInt(plugin, "i"));
            Assert.True(AppParams.getParamAsBool(plugin, "b"));
            Assert.True(AppParams.hasParam(plugin, "s"));
            // Reading the file directly shows the set calls wrote through to disk. The path joins
            // the user data path and the file name with VersionInformation.Separator.
            string file = Application.UserAppDataPath + VersionInformation.Separator + "app_params.xml";
            Assert.Contains(plugin, File.ReadAllText(file));

            // Setting a name that already exists replaces its value instead of adding a second
            // entry.
            Assert.True(AppParams.setString(plugin, "s", "other"));
            Assert.Equal("other", AppParams.getParam(plugin, "s"));
            // Once all three names are deleted, the plug-in has no entry left, so its unique name
            // no longer appears anywhere in the file.
            foreach (string n in new[] { "s", "i", "b" })
                Assert.True(AppParams.deleteParam(plugin, n));
            Assert.False(AppParams.hasParam(plugin, "s"));
            Assert.DoesNotContain(plugin, File.ReadAllText(file));
        }

        [Fact]
        public void TypedReadsNeedTheirType()
        {
            // A value stored as the string "7" is not read as a number. getParamAsInt gives -1 and
            // getParamAsBool gives false, so a typed read needs the value set with that type.
            AppParams.setString(plugin, "n", "7");
            Assert.Equal(-1, AppParams.getParamAsInt(plugin, "n"));
            Assert.False(AppParams.getParamAsBool(plugin, "n"));
            // A missing name reads as the empty string, or -1 as an int, and deleting a missing
            // name still reports true.
            Assert.Equal("", AppParams.getParam(plugin, "missing"));
            Assert.Equal(-1, AppParams.getParamAsInt(plugin, "missing"));
            Assert.True(AppParams.deleteParam(plugin, "missing"));
            // Removes the test's entry so the shared settings file keeps nothing from this test.
            AppParams.deleteParam(plugin, "n");
        }
    }

    public class KeyInfoTests
    {
        /// <summary>
        /// Reads the key table for the card version that CertCard.Version supplies. The tests then
        /// index the result by position 0 to 3.
        /// </summary>
        private static KeyInfo[] Keys() => KeyInfo.getKeyConfiguration(CertCard.Version());

        [Fact]
        public void ConfigurationForTheCardVersion()
        {
            KeyInfo[] keys = Keys();
            // The TCOS 2 application does not match the 3.1 card.
            Assert.Equal(new[] { "01", "02", "03", "84" }, keys.Select(k => k.Id));
            // The first key has its public key in file 4B01 and its certificate in C001, RSA 2048,
            // PIN 1 with reset PIN 2, and every delete and decrypt flag set.
            KeyInfo k1 = keys[0];
            Assert.Equal(CertCard.AID, k1.Aid);
            Assert.Equal("4B01", k1.PublicKeyFile);
            Assert.Equal("C001", k1.CertificateFile);
            Assert.Equal(2048, k1.KeysizeinBitsRSA);
            Assert.Equal("303030303030", k1.NullPinString);
            Assert.Equal(1, k1.PrimaryCardPin);
            Assert.Equal(2, k1.PrimaryResetPin);
            Assert.True(k1.CertDeletable && k1.Decrypt && k1.Deletable);
            // Only the exact text "true" counts; the key row's size overrides the application's.
            Assert.False(keys[2].Decrypt);
            Assert.Equal(3072, keys[2].KeysizeinBitsRSA);
            Assert.Equal("DUAL", keys[2].KeyType);
            // The fourth key is record oriented. Its public key is record 3 of 4B02, its
            // certificate record 1 of C010, and its private key record offset is 2. IdLocal is the
            // text id "84" read as hex, 0x84.
            KeyInfo rec = keys[3];
            Assert.True(rec.RecordOriented);
            Assert.False(rec.CertDeletable);
            Assert.Equal("4B02", rec.PublicKeyFile);
            Assert.Equal("3", rec.PublicKeyRecord);
            Assert.Equal("C010", rec.CertificateFile);
            Assert.Equal("1", rec.CertificateRecord);
            Assert.Equal("2", rec.PrivateKeyRecordOffset);
            Assert.Equal(0x84, rec.IdLocal);

            // If a version has a null application list, the result is null, not an empty array.
            VersionInformation none = CertCard.Version();
            none.Applications = null;
            Assert.Null(KeyInfo.getKeyConfiguration(none));
        }

        [Fact]
        public void KeyDescriptorRecords()
        {
            KeyInfo rec = Keys()[3];
            // In the descriptor built for record 3, byte 4 carries the local key id 0x84.
            byte[] d = rec.KeyDRecord(3);
            Assert.Equal(0x84, d[4]);
            // Six 6-byte entries start at offset 12. At b+1 each holds the key size divided by 16,
            // 2048/16 = 128, except the sixth, which holds 3. At b+3 to b+5 each holds 4C 01 and
            // then 2+i, so entry 0 ends 4C0102 and entry 5 ends 4C0107.
            for (int i = 0; i < 6; i++)
            {
                int b = 12 + i * 6;
                Assert.Equal(i == 5 ? 3 : 2048 / 16, d[b + 1]);
                Assert.Equal(new byte[] { 0x4C, 0x01, (byte)(2 + i) }, d.Skip(b + 3).Take(3));
            }
            // For the first key, byte 17 stays as in the generic template.
            Assert.Equal(KeyInfo.genericKeyDRecord[17], Keys()[0].KeyDRecord(3)[17]);
            // The ECC descriptor has the key id at byte 4 and 4C 01 02 at bytes 16 to 18. The
            // generic ECC template itself has 0x87 at byte 4.
            byte[] e = rec.KeyDRecordECC;
            Assert.Equal(new byte[] { 0x84, 0x4C, 0x01, 0x02 }, new[] { e[4], e[16], e[17], e[18] });
            Assert.Equal(0x87, KeyInfo.genericKeyDRecordECC[4]);
        }

        [Fact]
        public void KeyTypeFitAndImport()
        {
            KeyInfo[] keys = Keys();
            // The type name matches without regard to case, "rsa" against RSA 2048, but the size
            // must match exactly, so 3072 fails for a 2048 key. The DUAL key takes ECC 256, and
            // DSA does not fit the RSA key.
            Assert.True(keys[0].fitsKeyType("rsa", 2048));
            Assert.False(keys[0].fitsKeyType("RSA", 3072));
            Assert.True(keys[2].fitsKeyType("ECC", 256));
            Assert.False(keys[0].fitsKeyType("DSA", 2048));
            // The PKCS#12 file, password "alt", gives a certificate with its private key. The
            // first key accepts it for import. The same key refuses CertCard.User, and the DUAL
            // key refuses the PKCS#12 certificate.
            X509Certificate2 withKey = new X509Certificate2(File.ReadAllBytes(CertCard.Data("user.p12")), "alt");
            Assert.True(keys[0].fitsKeyType(withKey));
            Assert.True(keys[0].Importable(withKey));
            Assert.False(keys[0].Importable(CertCard.User));
            Assert.False(keys[2].Importable(withKey));
        }

        [Fact]
        public void PublicKeyTlvs()
        {
            // Modulus C102 with exponent 010001 gives 7F49 of length 9: tag 81, length 2, C1 02,
            // then tag 82, length 3, 01 00 01, so 4 + 5 = 9 bytes. The TCOS 4 form puts the same
            // two values as ASN.1 INTEGERs (02) in a SEQUENCE (30) of the same length.
            RSAKeyData k = new RSAKeyData { m = new byte[] { 0xC1, 0x02 }, pubExponent = new byte[] { 0x01, 0x00, 0x01 } };
            Assert.Equal(SBConvert.HexStringToByte("7F490981 02C10282 03010001".Replace(" ", "")), k.PublicTLV);
            Assert.Equal(SBConvert.HexStringToByte("30090202C10202030100 01".Replace(" ", "")), k.PublicTLVTCOS4);
            // The ECC public key stands once in 7F49, byte order reversed.
            ECCKeyData e = new ECCKeyData { publicKey = new byte[] { 0x04, 0x11, 0x22, 0x33, 0x44 } };
            // The length byte 05 counts the five key bytes.
            Assert.Equal(SBConvert.HexStringToByte("7F4905 4433221104".Replace(" ", "")), e.PublicTLV);
        }
    }

    /// <summary>
    /// Tests in the "card" collection run one after another, so they never use the one virtual
    /// reader at the same time.
    /// </summary>
    [Collection("card")]
    public class CardApplicationTests : IDisposable
    {
        private readonly CardFixture fixture;
        private SmartCard card;

        public CardApplicationTests(CardFixture fixture)
        {
            this.fixture = fixture;
            // The card is reset before connecting, so each test starts from the same card content.
            fixture.FreshCard();
            card = new SmartCard(new pcscWrapperLocal(), CardFixture.ReaderName);
        }

        public void Dispose() => card.Disconnect();

        [Fact]
        public void AppManagerCreatesApplications()
        {
            // generateP11Data makes application D2760000030E01 with record file 5345, whose first
            // record starts with 0x7B. A second call still reports true once the data exists.
            Assert.True(AppManager.generateP11Data(card));
            Assert.True(card.SelectApplicationbyAppID("D2760000030E01").Success);
            Assert.True(card.SelectFilebyID((short)0x5345).Success);
            Assert.Equal(0x7B, card.readRecord(1).Response[0]);
            Assert.True(AppManager.generateP11Data(card));

            // The external key needs the token application, which the HBA card lacks.
            Assert.False(AppManager.generateExternalKey(card));
            // With the certificate card inserted, the external key is made as file 5183 in
            // application D2760001050002. A second call reports false.
            CertCard.Insert(fixture);
            Assert.True(AppManager.generateExternalKey(card));
            Assert.True(card.SelectApplicationbyAppID("D2760001050002").Success);
            Assert.True(card.SelectFilebyID((short)0x5183).Success);
            Assert.False(AppManager.generateExternalKey(card));

            // createDataFile makes file 5010 holding the given bytes in the selected application.
            // It fails for an id already present, and returns false for a null card.
            Assert.True(card.SelectApplicationbyAppID(CertCard.AID).Success);
            Assert.True(AppManager.createDataFile(card, 0x5010, new byte[] { 1, 2, 3 }));
            Assert.True(card.SelectFilebyID((short)0x5010).Success);
            Assert.Equal(new byte[] { 1, 2, 3 }, card.readBinaryFile().Response);
            Assert.False(AppManager.createDataFile(card, 0x5010, new byte[] { 1 }));
            Assert.False(AppManager.generateP11Data(null));
        }

        [Fact]
        public void CertificatesOnTheCard()
        {
            // Only the first three keys are used, so the record-oriented fourth key takes no part
            // in the slot searches.
            CertCard.Insert(fixture);
            string aid = CertCard.AID;
            KeyInfo[] keys = KeyInfo.getKeyConfiguration(CertCard.Version()).Take(3).ToArray();
            X509Certificate2 user = CertCard.User;

            // A certificate loads both by application and file id and by a slash-separated path
            // from 3F00. Both give the same bytes.
            Assert.Equal(CertCard.Other.RawData, CertificateManager.LoadCert(card, aid, "C002").RawData);
            Assert.Equal(CertCard.Other.RawData, CertificateManager.LoadCert(card, "3F00/0B01/C002").RawData);
            // CertThere is true only for C002 here. It is false for C001, which the slot search
            // below treats as free, and for C0FF.
            Assert.True(CertificateManager.CertThere(card, aid, "C002"));
            Assert.False(CertificateManager.CertThere(card, aid, "C001"));
            Assert.False(CertificateManager.CertThere(card, aid, "C0FF"));
            // When raw data is passed, LoadCert parses that data instead of reading the card. The
            // five trailing zero bytes are cut off, so the certificate comes out unchanged.
            Assert.Equal(user.RawData, CertificateManager.LoadCert(card, aid, "C001", user.RawData.Concat(new byte[5]).ToArray()).RawData);

            // Free slots: the first key without a public key, the first certificate slot whose key fits.
            Assert.Equal("03", CertificateManager.getFreeKeySlot(keys, card).Id);
            Assert.Equal("01", CertificateManager.getFreeCertSlot(user, keys, card).Id);

            // Deletable binary slot: the file is made anew at the certificate's size.
            Assert.True(CertificateManager.importCert(user, Languages.NULL, card, aid, "C001", "4B01", "", true, keys[0]));
            Assert.Equal(user.RawData, CertificateManager.LoadCert(card, aid, "C001").RawData);
            // The recreated C001 has a file size equal to the certificate's length. With C001
            // filled, no certificate slot among the three keys is free.
            Assert.Equal(user.RawData.Length, card.getFCPFromData(card.SelectFilebyID("C001", eFileInfo.FileInfo_FCP).Response).FileSize);
            Assert.Null(CertificateManager.getFreeCertSlot(user, keys, card));

            // Fixed binary slot: written into the file as it is.
            Assert.True(CertificateManager.importCertonly(user, Languages.NULL, card, aid, "C003", "", false));
            // Because it is written in place, C003 keeps its size of 900 bytes.
            Assert.Equal(900, card.getFCPFromData(card.SelectFilebyID("C003", eFileInfo.FileInfo_FCP).Response).FileSize);
            Assert.Equal(user.RawData, CertificateManager.LoadCert(card, aid, "C003").RawData);

            // Record slot, found through the public key file without a key configuration.
            Assert.True(CertificateManager.importCert(user, Languages.NULL, card, aid, "C010", "4B10", "2", false));
            Assert.Equal(user.RawData, CertificateManager.LoadCert(card, aid, "C010", "2").RawData);
            // Appending to C010 after records 1 and 2 gives record 3.
            Assert.True(CertificateManager.writeCertificateToNewRecord(CertCard.Other, card, aid, "C010").Success);
            Assert.Equal(CertCard.Other.RawData, CertificateManager.LoadCert(card, aid, "C010", "3").RawData);
            // A deletable record slot keeps its other records.
            Assert.True(CertificateManager.importCertonly(user, Languages.NULL, card, aid, "C010", "2", true));
            Assert.Equal(CertCard.Other.RawData, CertificateManager.LoadCert(card, aid, "C010", "3").RawData);
            // Record 1 is written and then deleted, and loading it afterwards gives null.
            Assert.True(CertificateManager.writeCertificateToExistingRecord(CertCard.Other, card, aid, "C010", "1").Success);
            Assert.True(CertificateManager.DeleteCert(Languages.NULL, card, aid, "C010", "1", true, true));
            Assert.Null(CertificateManager.LoadCert(card, aid, "C010", "1"));

            // A certificate that is not the key's own is refused when the file exists.
            Assert.Equal(0xA4, CertificateManager.writeCertificateToNewFile(user, card, aid, "C002", card.createBinaryFCP(10, 0xC002, 0, libSmartCard.Types.LifeCycleStatus.OPERATION_ACTIVATED, libSmartCard.Types.InternalFileType.TRANSPARENT, false, false, null)).Instruction);

            // Overwrite with a certificate chosen in the file dialog.
            DialogAnswer.File(CertCard.Data("user.der"));
            Assert.True(CertificateManager.Overwrite(Languages.NULL, card, aid, "C002"));
            Assert.Equal(user.RawData, CertificateManager.LoadCert(card, aid, "C002").RawData);

            // saveCert writes the certificate's DER bytes to the path the save dialog returns.
            string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".crt");
            DialogAnswer.File(saved);
            CertificateManager.saveCert(Languages.NULL, user);
            Assert.Equal(user.RawData, File.ReadAllBytes(saved));
            File.Delete(saved);

            // Deleting through the first key removes file C001. The user certificate is then not
            // found in the private store either.
            Assert.True(CertificateManager.DeleteCert(card, keys[0]));
            Assert.False(card.SelectFilebyID("C001").Success);
            Assert.False(CertificateManager.CertInPrivateStore(user));
        }
    }

    public class CertificateRuleTests
    {
        [Fact]
        public void CommonNameFromSubject()
        {
            // A quoted value keeps its comma. An unclosed quote or a subject without CN comes back
            // whole, and null gives null.
            Assert.Equal("Test User", CertificateManager.getCNFromSubject("CN=Test User, O=Test, C=DE"));
            Assert.Equal("Doe, John", CertificateManager.getCNFromSubject("C=DE, CN=\"Doe, John\", O=X"));
            Assert.Equal("CN=\"open", CertificateManager.getCNFromSubject("CN=\"open"));
            Assert.Equal("O=Test", CertificateManager.getCNFromSubject("O=Test"));
            Assert.Null(CertificateManager.getCNFromSubject(null));
        }

        [Fact]
        public void CertificateDataIsTrimmedToItsSequence()
        {
            byte[] raw = CertCard.User.RawData;
            // CertGenerator keeps only the outer DER SEQUENCE and drops the bytes after it. CertOK
            // accepts trailing zeros but rejects a 4-byte prefix, whose stated length runs past
            // the data. It also rejects data that does not start with a SEQUENCE tag, and a SET
            // (31 00) gives null.
            Assert.Equal(raw, CertificateManager.CertGenerator(raw.Concat(new byte[] { 0, 0, 0xFF }).ToArray()).RawData);
            Assert.True(CertificateManager.CertOK(raw.Concat(new byte[7]).ToArray()));
            Assert.False(CertificateManager.CertOK(raw.Take(4).ToArray()));
            Assert.False(CertificateManager.CertOK(new byte[] { 0x00, 0x82, 0x01 }));
            Assert.Null(CertificateManager.CertGenerator(new byte[] { 0x31, 0x00 }));
            Assert.Null(CertificateManager.CertGenerator(null));
        }
    }

    public class OpenSSLTests
    {
        /// <summary>
        /// This static field collects the text of every log event raised while the handler below is
        /// attached.
        /// </summary>
        private static string log;

        [Fact]
        public void CheckVersionAndSelectProgram()
        {
            // checkSSL accepts a real openssl and refuses echo. GetVersion gives "" for a program
            // that fails.
            Assert.True(OpenSSLManager.checkSSL("/usr/bin/openssl"));
            Assert.False(OpenSSLManager.checkSSL("/bin/echo"));
            Assert.Equal("", OpenSSLManager.GetVersion("/bin/false"));
            // validateSSL takes the path from the Global PathToOpenSSL parameter and sets
            // OpenSSLPath from it.
            AppParams.setString("Global", "PathToOpenSSL", "/usr/bin/openssl");
            Assert.True(OpenSSLManager.validateSSL());
            Assert.Equal("/usr/bin/openssl", OpenSSLManager.OpenSSLPath);
            // SelectOpenSSLEXE stores the path chosen in the file dialog as the Global parameter.
            DialogAnswer.File("/usr/bin/openssl");
            OpenSSLManager.SelectOpenSSLEXE();
            Assert.Equal("/usr/bin/openssl", AppParams.getParam("Global", "PathToOpenSSL"));
        }

        [Fact]
        public void ConfigMakesACertificateAndPasswordChanges()
        {
            OpenSSLManager.OpenSSLPath = "/usr/bin/openssl";
            EventHandler<OpenSSLManagerLogEventArgs> h = (s, e) => log += e.Text + "|" + e.sLogMessage + "\n";
            OpenSSLManager.LogEvent += h;
            try
            {
                // The three flags map in order to digitalSignature, keyEncipherment and
                // dataEncipherment, so true, false, true gives
                // "digitalSignature,dataEncipherment". The empty state is left out of the config.
                OpenSSLManager.genConfig("DE", "", "Bonn", "Test", "", "Tester", "", true, false, true);
                string config = File.ReadAllText(OpenSSLManager.TempPath + "cardman.config");
                Assert.Contains("keyUsage = critical,digitalSignature,dataEncipherment", config);
                Assert.Contains("commonName = \"Tester\"", config);
                Assert.DoesNotContain("stateOrProvinceName", config);
                // The config and key files are named without a directory and c.pem is read from
                // TempPath, so the command runs in TempPath. The result is the exit code, 0 on
                // success.
                Assert.Equal(0, OpenSSLManager.startSSL("req -x509 -new -newkey rsa:2048 -nodes -config cardman.config -keyout k.pem -out c.pem"));
                X509Certificate2 made = new X509Certificate2(OpenSSLManager.TempPath + "c.pem");
                Assert.Equal("Tester", CertificateManager.getCNFromSubject(made.Subject));
                // With the second argument true, standard output is collected in sbSTDOut, and it
                // also reaches the log event.
                Assert.Equal(0, OpenSSLManager.startSSL("version", true));
                Assert.StartsWith("OpenSSL", OpenSSLManager.sbSTDOut.ToString());
                Assert.Contains("OpenSSL", log);

                OpenSSLManager.genConfig("DE", "", "", "", "", "", "", false, false, false);
                // With all three flags false, keyUsage keeps only "critical,".
                Assert.Contains("keyUsage = critical,\n", File.ReadAllText(OpenSSLManager.TempPath + "cardman.config"));
                OpenSSLManager.genConfigCSRPKCS11("DE", "NRW", "", "", "", "Tester", "", false, true, false);
                Assert.Contains("keyUsage = critical,keyEncipherment", File.ReadAllText(OpenSSLManager.TempPath + "cardman.config"));
                OpenSSLManager.genConfigTCKeyPKCS11("DE", "", "", "", "", "Tester", "", true, true, false);
                // The token key config adds a pkcs11 engine section.
                Assert.Contains("engine_id = pkcs11", File.ReadAllText(OpenSSLManager.TempPath + "cardman.config"));

                ECCBundle bundle = new ECCBundle(null, null, null, File.ReadAllBytes(CertCard.Data("user.p12")), "alt");
                // The new password contains a space and quotes and still works when passed back to
                // openssl. The bundle's file and password are both replaced, and the intermediate
                // file is removed. A wrong old password gives false.
                Assert.True(OpenSSLManager.ChangeP12Password(bundle, "neu \"pw\""));
                Assert.Equal("neu \"pw\"", bundle.P12Password);
                File.WriteAllBytes(OpenSSLManager.TempPath + "check.p12", bundle.P12File);
                Assert.Equal(0, OpenSSLManager.startSSL("pkcs12 -in check.p12 -nokeys -passin \"pass:neu \\\"pw\\\"\""));
                Assert.False(File.Exists(OpenSSLManager.TempPath + "p12change_intermed.tmp"));
                Assert.False(OpenSSLManager.ChangeP12Password(new ECCBundle(null, null, null, bundle.P12File, "wrong"), "x"));
            }
            finally
            {
                // LogEvent is static, so the handler is removed even when an assertion fails,
                // which keeps later tests from writing to the log.
                OpenSSLManager.LogEvent -= h;
            }
        }
    }
}
