/*
 * Describes the keys of smart-card applications and builds the byte structures needed to write
 * those keys to a card. getKeyConfiguration reads key_config.xml, matches its Application rows
 * against the applications and TCOS version in a VersionInformation, and creates one KeyInfo per
 * matching Key row. A KeyInfo then checks whether a certificate's key fits its slot (Importable,
 * fitsKeyType). It also patches fixed byte templates with its id, private key file and record
 * offset to produce key descriptor records (KeyDRecord, KeyDRecordECC). RSAKeyData and ECCKeyData
 * encode public key material as TLV objects; the remaining classes carry key bundles, notification
 * data and on-card certificate details.
 */
using libPCSC;
using libSmartCard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace libInterface
{
    /// <summary>
    /// Structure containing elements of an RSA Key
    /// </summary>
    public struct RSAKeyData
    {
        /// <summary>
        /// Modulus
        /// </summary>
        public byte[] m;

        /// <summary>
        /// Pre primenumber p
        /// </summary>
        public byte[] p;

        /// <summary>
        /// Pre primenumber q
        /// </summary>
        public byte[] q;

        /// <summary>
        /// Pre exponent dP
        /// </summary>
        public byte[] dP;

        /// <summary>
        /// Pre exponent dQ
        /// </summary>
        public byte[] dQ;

        /// <summary>
        /// Inverted prenumber q
        /// </summary>
        public byte[] invQ;

        /// <summary>
        /// Public exponent
        /// </summary>
        public byte[] pubExponent;
        /// <summary>
        /// key size
        /// </summary>
        public int keySizeInBits;
        /// <summary>
        /// Nests the modulus under tag 0x81 and the public exponent under tag 0x82, then wraps both
        /// in the two-byte tag 0x7F49; m and pubExponent must be set before reading this.
        /// </summary>
        public Byte[] PublicTLV
        {
            get
            {
                byte[] modulusTLV = TLVObject.generateTLVObject((byte)0x81, m);
                byte[] exponentTLV = TLVObject.generateTLVObject((byte)0x82, pubExponent);
                return TLVObject.generateTLVObject((short) 0x7F49, SBConvert.Combine(modulusTLV, exponentTLV));
            }
        }
        /// <summary>
        /// Uses ASN.1 INTEGER tags (0x02) for modulus and exponent inside a SEQUENCE (0x30), in
        /// that order, instead of the 0x7F49 layout of PublicTLV.
        /// </summary>
        public Byte[] PublicTLVTCOS4
        {
            get
            {
                byte[] modulusTLV = TLVObject.generateTLVObject((byte)0x02, m);
                byte[] exponentTLV = TLVObject.generateTLVObject((byte)0x02, pubExponent);
                return TLVObject.generateTLVObject((byte)0x30, SBConvert.Combine(modulusTLV, exponentTLV));
            }
        }


    }
    /// <summary>
    /// Stucture that holds an ECC key
    /// </summary>
    public struct ECCKeyData
    {
        /// <summary>
        /// private ECC key in byte array
        /// HAS TO BE IN BIG-ENDIAN ORDER - LSB FIRST!
        /// </summary>
        public byte[] privateKey;

        /// <summary>
        /// public key in byte array
        /// </summary>
        public byte[] publicKey;

        /// <summary>
        /// ECC curve
        /// </summary>
        public System.Security.Cryptography.ECCurve curve;

        /// <summary>
        /// key size in bits
        /// </summary>
        public int keySizeInBits;

        /// <summary>
        /// Reverse yields a reversed sequence, so the publicKey array itself keeps its order; a
        /// null publicKey makes this getter throw.
        /// </summary>
        public Byte[] PublicTLV
        {
            get
            {

                List<Byte> bytes = new List<byte>();

                // public key is stored in little-ending - wrong - order by libsmartcard - we do this here.
                bytes.AddRange(publicKey.Reverse<byte>());

                // Wraps the reversed public key bytes in tag 0x7F49 without the inner tags used on
                // the RSA side.
                return TLVObject.generateTLVObject((short)0x7F49, bytes.ToArray());
            }
        }
    }

    /// <summary>
    /// This class holds the neccessary information of a particular key
    /// </summary>
    public class KeyInfo
    {
        /// <summary>
        /// ECC identification string
        /// </summary>
        public static String ECC = "ECC";
        /// <summary>
        /// RSA identification string
        /// </summary>
        public static String RSA = "RSA";

        /// <summary>
        /// Value that KeyType returns when both the RSA and the ECC key size are greater than zero.
        /// </summary>
        public static String DUAL = "DUAL";
        /// <summary>
        /// Name of Armonik2 ECC Kurve in OpenSSL
        /// </summary>
        public static String secp256r1 = "secp256r1";

        /// <summary>
        /// Id of the card the key belongs to
        /// </summary>
        public static String ID_CERT = "FF";

        /// <summary>
        /// File ID that tells us, that no key is present.
        /// </summary>
        public static String InvalidFileID = "0000";

        /// <summary>
        /// RecordOriented selects record-based storage; it decides whether KeyDRecord writes record
        /// numbers and how getKeyConfiguration splits file strings.
        /// </summary>
        public KeyInfo(bool bRecord = false) { RecordOriented = bRecord; }

        /// <summary>
        /// Builds an RSA key descriptor from genericKeyDRecord by overwriting the id byte and six
        /// groups of six bytes; iLenExponent goes only into the last group. KeysizeinBitsRSA and
        /// PrivateKeyFile must be set first, and so must PrivateKeyRecordOffset when RecordOriented
        /// is true.
        /// </summary>
        public byte[] KeyDRecord(int iLenExponent)
        {
            // genericKeyDRecord builds a new array on every read, so patching it here never alters
            // the template for later calls.
            byte[] keyDRecord = genericKeyDRecord;
            keyDRecord[4] = IdByte;

            for (int i = 0; i < 6; i++)
            {
                // Groups start at offsets 12, 18, 24, 30, 36 and 42. Within each group, byte b+1
                // is a length, b+3 and b+4 are the file ID, and b+5 is a record number.
                int b = 12 + (i * 6);
                // The sixth group (offset 42) takes the exponent length; the first five take the
                // half-modulus length.
                if (i == 5)
                {
                    keyDRecord[b + 1] = (byte)iLenExponent;
                }
                else
                {
                    // For a 2048-bit key this gives 2048 / 16 = 128 (0x80), half of the 256-byte
                    // modulus. The byte cast keeps only the low eight bits, so results above 255
                    // wrap.
                    keyDRecord[b + 1] = (byte)(keysizeinBitsRSA / 16);
                }
                // Splits the number parsed from PrivateKeyFile into a high and a low byte. For
                // example, 0x4A01 is written as 0x4A and 0x01.
                keyDRecord[b + 3] = (byte)((SBConvert.HexStringToInt(PrivateKeyFile) & 0xFF00) >> 8);
                keyDRecord[b + 4] = (byte)(SBConvert.HexStringToInt(PrivateKeyFile) & 0xFF);
                if (RecordOriented)
                {
                    // The offset is parsed as decimal, so an offset of "3" numbers the six groups
                    // 3 to 8. When RecordOriented is false, the template's own numbers stay in
                    // place.
                    keyDRecord[b + 5] = (byte)(Convert.ToInt32(PrivateKeyRecordOffset) + i);
                }
            }
            return keyDRecord;
        }

        /// <summary>
        /// Patches a fresh genericKeyDRecordECC: the id at offset 4, the private key file ID at
        /// offsets 16 and 17, and the record offset at 18.
        /// </summary>
        public byte[] KeyDRecordECC
        {
            get
            {
                byte[] keyD =  genericKeyDRecordECC;
                keyD[4] = IdByte;
                keyD[16] = (byte)((SBConvert.HexStringToInt(PrivateKeyFile) & 0xFF00) >> 8);
                keyD[17] = (byte)(SBConvert.HexStringToInt(PrivateKeyFile) & 0xFF);
                // Written even when RecordOriented is false. A null offset string converts to 0,
                // and a decimal value above 255 makes Convert.ToByte-style casting wrap here
                // through the byte cast.
                keyD[18] = (byte)Convert.ToInt32(PrivateKeyRecordOffset);
                return keyD;
            }
        }
        /// <summary>
        /// Fixed RSA descriptor template; KeyDRecord patches only the id byte and the six groups
        /// described there.
        /// </summary>
        public static byte[] genericKeyDRecord { get {
                return new byte[] {
                    0xA0,//
                    0x3D,//
                    0x83,0x01,//
                    0x83,
                    0x8A,0x01,0x05,//
                    0x94,0x26,0x03,0x00,//
                    0x81,0x40,0x60,0x52,//
                    0x83,0x01,0x81,0x40,0x60,0x52,//
                    0x83,0x02,0x81,0x40,0x60,0x52,//
                    0x83,0x03,0x81,0x40,0x60,0x52,//
                    0x83,0x04,0x81,0x40,0x60,0x52,//
                    0x83,0x05,0x81,0x08,0x60,0x52,//
                    0x83,0x06,0xA1,0x0D,0xAB,0x0B,0x84,0x01,//
                    0x2A,
                    0xA4,0x06,0x95,0x01,0x08,0x83,0x01,0x00,//
                    0xB8,0x0B,0x95,0x01,0x40,0x7B,0x06,0x80,0x01,0x01,0x89,0x01,0x1D,//
                    0xB6,0x0B,0x95,0x01,0x40,0x7B,0x06,0x80,0x01,0x01,0x89,0x01,0x02,
                };
            }
        }
       
        /// <summary>
        /// Fixed ECC descriptor template, returned as a new array on every read so KeyDRecordECC
        /// can modify it freely.
        /// </summary>
        public static byte[] genericKeyDRecordECC
        {
            get
            {
                // packung decrypt und sign
                return new byte[] {
                    0xA0,//
                    0x20,//
                    0x83,0x01,
                        0x87,
                    0x8A,
                    0x01,0x05,
                    0x94,0x09,0x08,0x40,0x00,0x10,0x20,0x60,0x53,0x44,0x25,

                    0xA1,
                    0x0D,
                    0xAB,
                    0x0B,
                    0x84, 0x01,
                        0x2A,
                    0xA4, 0x06,0x95,0x01, 0x08, 0x83, 0x01, 0x00,
                    0xB8, 0x0B,0x95,0x01,0x40,0x7B,0x06,0x80,0x01,0x01,0x89,0x01,0x47,
                    0xB6,0x0B,0x95,0x01,0x40,0x7B,0x06,0x80,0x01,0x01,0x89,0x01,0x30
                };
            }
            
            }

        /// <summary>
        /// DUAL if private key has both types, RSA, ECC, or  UNKNOWN
        /// </summary>
        public String KeyType
        {
            get
            {
                // The RSA size is checked first, so a key with both sizes set reports DUAL, and a
                // key with neither set reports UNKNOWN.
                if (keysizeinBitsRSA > 0)
                {
                    if (keysizeinBitsECC > 0)
                    {
                        return DUAL;
                    }
                    return RSA;
                }
                if (keysizeinBitsECC > 0)
                {
                    return ECC;
                }
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Check if a certificate has a fitting key to be imported into the card
        /// </summary>
        /// <param name="CertificateToImport">Cert to be imported</param>
        /// <returns></returns>
        public bool Importable(X509Certificate2 CertificateToImport)
        {

            // The certificate must carry a private key, the slot must be marked deletable, and the
            // key type and size must match the slot. The first failed check returns false.
            if (!CertificateToImport.HasPrivateKey)
            {
                return false;
            }
            if (!Deletable)
            {
                return false;
            }

            if (!fitsKeyType(CertificateToImport))
                return false;

            return true;
        }

        /// <summary>
        /// Throws if Aid is null; getKeyConfiguration always sets it from the application row.
        /// </summary>
        public bool Local => Aid.Length > 0;
        /// <summary>
        /// True only for the application with this AID (case-insensitive) when the key is also
        /// marked for decryption.
        /// </summary>
        public bool setMSEAlgoID => Aid.Equals("D2760000030102", StringComparison.CurrentCultureIgnoreCase) && Decrypt;
        /// <summary>
        /// Id is parsed as hexadecimal, so "84" becomes 0x84; a value over "FF" makes
        /// Convert.ToByte throw.
        /// </summary>
        public byte IdByte => Convert.ToByte(id, 16);
        /// <summary>
        /// Sets the high bit for keys of an application with an AID. A local id "03" gives 0x83,
        /// "83" stays 0x83, and a non-local "03" stays 0x03.
        /// </summary>
        public byte IdLocal => (byte)(((Local && (IdByte < 0x80)) ? 0x80 : 0) + Convert.ToByte(id, 16));
        /// <summary>
        /// Compares against "0000"; throws if privateKeyFile was never set.
        /// </summary>
        public bool PrivateKeyFileValid => (!privateKeyFile.Equals(InvalidFileID));
        /// <summary>
        /// Converts the hex file ID string into bytes through SBConvert.
        /// </summary>
        public byte[] PublicKeyFileBytes { get { return SBConvert.HexStringToByte(publicKeyFile); } }
        public string KeyDFile { get { return keydFile; } set { keydFile = value; } }
        public string CertificateFile { get { return certFile; } set { certFile = value; } }
        public byte[] CertificateFileBytes => SBConvert.HexStringToByte(certFile);
        public string CertificateRecord { get { return certificateRecord; } set { certificateRecord = value; } }
        /// <summary>
        /// Parsed as decimal, unlike the hex parsing of Id; the value must lie between 0 and 255.
        /// </summary>
        public byte CertificateRecordByte => Convert.ToByte(CertificateRecord);
        public bool CertDeletable { get { return certDeletable; } set { certDeletable = value;} }
        public bool RecordOriented { get { return recordOriented; } set { recordOriented = value; } }
        public String Aid { get { return aid; } set { aid = value; } }
        public bool KeyfileEmpty { get { return keyfileEmpty; } set { keyfileEmpty = value; } }
        public bool Certthere { get { return certthere; } set { certthere = value; } }
        public bool PublicFileThere { get { return publicFileThere; } set { publicFileThere = value; } }
        public bool PrivateFileThere { get { return privateFileThere; } set { privateFileThere = value; } }
        public bool Signature { get { return signature; } set { signature = value; } }
        public bool Decrypt { get { return decrypt; } set { decrypt = value; } }

        public bool Deletable { get { return deletable; } set { deletable = value; } }
        public String PintoUse { get { return pintouse; } set { pintouse = value; } }
        public string Application { get { return appName; } set { appName = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Id { get { return id; } set { id = value; } }
        public string PrivateKeyFile { get { return privateKeyFile; } set { privateKeyFile = value; } }
        public string PublicKeyFile { get { return publicKeyFile; } set { publicKeyFile = value; } }
		public string PublicKeyRecord { get { return publicKeyRecord; } set { publicKeyRecord = value; } }
		/// <summary>
		/// Parsed as decimal from the part after the dash in the "public" column; it stays null for
		/// records without a dash.
		/// </summary>
		public byte PublicKeyRecordByte => Convert.ToByte(PublicKeyRecord);
        public string NullPinString { get { return nullPinString; } set { nullPinString = value; } }
        public string PrivateKeyRecordOffset { get { return privateKeyRecordOffset; } set { privateKeyRecordOffset = value; } }
        public byte PrimaryCardPin { get { return primaryCardPin; } set { primaryCardPin = value; } }
        public byte PrimaryResetPin { get { return primaryResetPin; } set { primaryResetPin = value; } }
        public Int32 KeysizeinBitsECC { get { return keysizeinBitsECC; } set { keysizeinBitsECC = value; } }
        public Int32 KeysizeinBitsRSA  {  get {  return keysizeinBitsRSA; }  set {  keysizeinBitsRSA = value; }  }

        /// <summary>
        /// Compares the uppercased id with "FF", so "ff" also counts as certificate-only.
        /// </summary>
        public bool OnlyCertificate => id.ToUpper() == ID_CERT;
        /// <summary>
        /// These two flags test the two sizes independently, so both are true for a DUAL key.
        /// </summary>
        public bool canECC => keysizeinBitsECC > 0;
        public bool isRSA => keysizeinBitsRSA > 0;
        /// <summary>
        /// Get/set rank during internal use.
        /// </summary>
        public Int32 Rank {  get {  return rank; }  set {  rank = value; }  }

        private string keydFile;

        private string certFile;

        private string certificateRecord;

        /// <summary>
        /// Size of the key in bits. For example if keysizeinByte is 32, and the key is a private key not beeing a CRT key
        /// it has a size of 32 * 128 and keysizeinBits equals 4096
        /// </summary>
        private int keysizeinBitsRSA;

        private int keysizeinBitsECC;

        private bool deletable;

        private bool decrypt;

        private bool signature;

        private bool privateFileThere;

        private bool publicFileThere;

        private bool certthere;

        private bool keyfileEmpty;

        /// <summary>
        /// name of the application this key is stored in
        /// </summary>
        private string appName;

        private string name;

        private string id;

        private string pintouse;

        /// <summary>
        /// File id of private key
        /// </summary>
        private string privateKeyFile;

        private string privateKeyRecordOffset;
        /// <summary>
        /// File id of public key
        /// </summary>
        private string publicKeyFile;
        private string publicKeyRecord;
        private string nullPinString;

        /// <summary>
        /// Refnr of Primary Pin used for full access
        /// </summary>
        private byte primaryCardPin;

        /// <summary>
        /// Refnr of Reset Pin
        /// </summary>
        private byte primaryResetPin;

        private bool recordOriented;

        private bool certDeletable;

        private String aid;
        /// <summary>
        /// Helper for sorting.
        /// </summary>

        private Int32 rank;

        /// <summary>
        /// Returns null if the version has no applications or if anything throws while reading or
        /// converting the XML; otherwise it returns an array, which may be empty. Each Key row is
        /// joined to its Application row through the Application_Id column, and a key is created
        /// only for an application whose AID and TCOS version match the card.
        /// </summary>
        public static KeyInfo[] getKeyConfiguration(VersionInformation myVersion)
        {


            List<KeyInfo> myKeys = new List<KeyInfo>();

            try
            {

                if (myVersion.Applications == null)
                {
                    return null;
                }

                DataSet dsConfig = new DataSet();
                // The file name is appended directly, so PathToConfig must already end with a
                // directory separator.
                dsConfig.ReadXml(myVersion.PathToConfig + "key_config.xml");
				// These values are declared outside the loops, so an application row without
				// primary, reset or nullpin keeps the value from the last matched row before it.
				Byte primary = 0x00;
                Byte reset = 0x01;
                String nullPinString = "";
                // Rank counts across all applications, so it reflects the order in which keys were
                // created.
                Int32 rank = 0;
                myKeys.Clear();
                foreach (DataRow app in dsConfig.Tables["Application"].Rows)
                {

                    // The unboxing cast requires the column to hold Int32 values; another type
                    // throws and ends the whole read with null.
                    Int32 appID = (Int32)app["Application_Id"];
                    foreach (Applications myApp in myVersion.Applications)
                    {
                        int major = 0;
                        int minor = 0;
                        bool record = false;
                        // Unlike primary and reset, this value is reset for every card
                        // application, so certdelete never carries over.
                        Boolean canDeleteCert = true;
                        if (app["tcos"] != System.DBNull.Value)
                        {
                            major = Convert.ToInt32((String)app["tcos"]);
                        }
                        if (app.Table.Columns.Contains("minor"))
                        {
                            if (app["minor"] != System.DBNull.Value)
                            {
                                minor = Convert.ToInt32((string)app["minor"]);
                            }
                        }
                        if (app.Table.Columns.Contains("storetype"))
                        {
                            if (app["storetype"] != System.DBNull.Value)
                            {
                                record = ((String)app["storetype"]).ToUpper() == "RECORD" ;
                            }
                        }
                        // Uses an exact, case-sensitive string comparison. If the card lists the
                        // same AID twice, every key of that row is added twice.
                        if ((String)app["aid"] == myApp.AID)
                        {
                            if (major == myVersion.TcosMajorVersion) 
                            {



                                // The minor version is ignored for TCOS major versions below 3.
                                // For example, major 2 matches any card minor, while major 3
                                // requires an exact minor.
                                if (minor == myVersion.TcosMinorVersion || major < 3)
                                {
                                    if (dsConfig.Tables["Application"].Columns.Contains("primary"))
                                    {
                                        if (app["primary"] != System.DBNull.Value)
                                        {
                                            primary = HelperClass.LoByte((Convert.ToInt32((String)app["primary"])));
                                        }
                                    }
                                    if (dsConfig.Tables["Application"].Columns.Contains("reset"))
                                    {
                                        if (app["reset"] != System.DBNull.Value)
                                        {
                                            reset = HelperClass.LoByte((Convert.ToInt32((String)app["reset"])));
                                        }
                                    }
                                    if (dsConfig.Tables["Application"].Columns.Contains("nullpin"))
                                    {
                                        if (app["nullpin"] != System.DBNull.Value)
                                        {
                                            nullPinString = (String)app["nullpin"];
                                        }
                                    }
                                    if (dsConfig.Tables["Application"].Columns.Contains("certdelete"))
                                    {
                                        if (app["certdelete"] != System.DBNull.Value)
                                        {
                                            canDeleteCert = ((String)app["certdelete"]).ToUpper() == "TRUE";
                                        }
                                    }
                                    // Scans every Key row for each matched application and keeps
                                    // the rows whose Application_Id equals this row's id.
                                    foreach (DataRow key in dsConfig.Tables["Key"].Rows)
                                    {
                                        if ((Int32)key["Application_Id"] == appID)
                                        {



                                            KeyInfo newKey = new KeyInfo(record);

                                            newKey.PrimaryCardPin = primary;
                                            newKey.PrimaryResetPin = reset;
                                            newKey.nullPinString = (String)nullPinString.Clone();
                                            newKey.KeysizeinBitsRSA = 0;
                                            newKey.KeysizeinBitsECC = 0;
                                            // Post-increment: the first key gets rank 0, and the
                                            // shared counter then advances.
                                            newKey.Rank = rank++;
                                            newKey.Aid = (string)app["aid"];
                                            newKey.Application = (string)app["name"];
                                            // An application-level size sets the default, and a
                                            // size on the key row overrides it; the same order
                                            // applies to size_ecc below.
                                            if (dsConfig.Tables["Application"].Columns.Contains("size"))
                                            {
                                                if (app["size"] != System.DBNull.Value)
                                                {
                                                    newKey.KeysizeinBitsRSA = Convert.ToInt32((String)app["size"]);
                                                }
                                            }
                                            if (key.Table.Columns.Contains("size"))
                                            {
                                                if (key["size"] != System.DBNull.Value)
                                                {
                                                    newKey.KeysizeinBitsRSA = Convert.ToInt32((String)key["size"]);
                                                }
                                            }
                                            if (dsConfig.Tables["Application"].Columns.Contains("size_ecc"))
                                            {
                                                if (app["size_ecc"] != System.DBNull.Value)
                                                {
                                                    newKey.KeysizeinBitsECC = Convert.ToInt32((String)app["size_ecc"]);
                                                }
                                            }
                                            if (key.Table.Columns.Contains("size_ecc"))
                                            {
                                                if (key["size_ecc"] != System.DBNull.Value)
                                                {
                                                    newKey.KeysizeinBitsECC = Convert.ToInt32((String)key["size_ecc"]);
                                                }
                                            }

                                            newKey.CertDeletable = canDeleteCert;
                                            // Only the exact lowercase string "true" enables these
                                            // flags, whereas certdelete is compared after
                                            // uppercasing.
                                            newKey.Decrypt = (String)key["decrypt"] == "true";
                                            newKey.Signature = (String)key["signature"] == "true";
                                            newKey.Deletable = (String)key["deleteable"] == "true";
                                            newKey.Id = (String)key["id"];
                                            newKey.Name = (String)key["name"];
                                            newKey.PintoUse = (String)key["pin"];


                                            newKey.KeyDFile = (String)key["keyd"];
                                            if (record)
                                            {
                                                // Record-oriented entries use the form
                                                // "file-record". With no dash, or more than one, the
                                                // public file and record stay unset.
                                                String[] PublicKeyInfo = ((String)key["public"]).Split(new string[] { "-" }, StringSplitOptions.None);
                                                if (PublicKeyInfo.Length == 2)
                                                {
                                                    newKey.PublicKeyFile = PublicKeyInfo[0];
                                                    newKey.PublicKeyRecord = PublicKeyInfo[1];
                                                }
                                                String[] PrivateKeyInfo = ((String)key["private"]).Split(new string[] { "-" }, StringSplitOptions.None);
                                                // With exactly one dash the value is split into file
                                                // and record offset; otherwise the whole string
                                                // becomes the file ID and the offset stays null.
                                                if (PrivateKeyInfo.Length == 2)

                                                {
                                                    newKey.PrivateKeyFile = PrivateKeyInfo[0];
                                                    newKey.PrivateKeyRecordOffset = PrivateKeyInfo[1];
                                                }
                                                else
                                                {
                                                    newKey.PrivateKeyFile = (String)key["private"];
                                                }
                                                // The certificate file and record are set only for
                                                // the two-part form; otherwise both remain null.
                                                String[] certInfo = ((String)key["certificate"]).Split(new string[] { "-" }, StringSplitOptions.None);
                                                if (certInfo.Length == 2)
                                                {
                                                    newKey.CertificateFile = certInfo[0];
                                                    newKey.CertificateRecord = certInfo[1];
                                                }
                                            }
                                            else
                                            {
                                                // Transparent storage takes the file IDs unchanged
                                                // and leaves the record fields null.
                                                newKey.PrivateKeyFile = (String)key["private"];
                                                newKey.PublicKeyFile = (String)key["public"];
                                                newKey.CertificateFile = (String)key["certificate"];
                                            }
                                            myKeys.Add(newKey);

                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return myKeys.ToArray();

            }
            catch (Exception)
            { }
            // Reached only after an exception; callers see the same null as when no applications
            // are present.
            return null;
        }

        /// <summary>
        /// To be used internally when importing cert.
        /// </summary>
        /// <param name="myCert"></param>
        /// <returns></returns>
        public bool fitsKeyType(X509Certificate2 myCert)
        {
            // The OID's friendly name decides the key family. For an RSA certificate it is "RSA",
            // which the string overload matches without regard to case.
            String keyType = myCert.PublicKey.Oid.FriendlyName;

            // ECC certificates are always treated as 256-bit without reading their key, so they
            // fit only slots with KeysizeinBitsECC equal to 256.
            int size = 256;
            if (keyType != "ECC")
            {
                size = myCert.PublicKey.Key.KeySize; // ECDSA does not like asking for the key size.
            }
            return fitsKeyType(keyType, size);
        }

        /// <summary>
        /// Requires an exact size match for the named family. A slot with RSA 2048 accepts ("rsa",
        /// 2048) but rejects ("RSA", 3072); any other type name returns false.
        /// </summary>
        public bool fitsKeyType (string keytype, int iKeySizeBits)
        {
            if (keytype.Equals(RSA, StringComparison.OrdinalIgnoreCase))
            {

                return KeysizeinBitsRSA == iKeySizeBits;
            }

            if (keytype.Equals(ECC, StringComparison.OrdinalIgnoreCase))
            {
                return KeysizeinBitsECC == iKeySizeBits;
            }
            return false;
        }

        public override string ToString()
        {
            // Joins the AID and the key id with an underscore, for example "A0_03".
            return Aid + "_" + Id;
        }
    }

    /// <summary>
    /// This class holds the private ECC key, the public key and the certificate to this key.
    /// </summary>
    public class ECCBundle
    {
        public byte[] bPrivateKey;
        public byte[] bPublicKey;
        public byte[] bCertificate;
        /// <summary>
        /// Stores the arrays as given, with no copying or validation; p12 and p12PWD hold the
        /// PKCS#12 data and its password.
        /// </summary>
        public ECCBundle(byte[] bprivate, byte[] bpublic, byte[] cert, byte[] p12, String p12PWD)
        {
            bPrivateKey = bprivate;
            bPublicKey = bpublic;
            bCertificate = cert;
            P12File = p12;
            P12Password = p12PWD;
        }
        /// <summary>
        /// Test whether this bundle has a certificate.
        /// </summary>
        public bool CertThere => bCertificate != null;
        /// <summary>
        /// This key type does not contain a public key.
        /// I have problems to import this into the card later.
        /// </summary>
        /// <param name="bprivate"></param>
        public ECCBundle(byte[] bprivate, byte[] bpublic)
        {
            // This constructor leaves bCertificate, P12File and P12Password null, so CertThere is
            // false for such a bundle.
            bPrivateKey = bprivate;
            bPublicKey = bpublic;
        }
        public byte[] P12File;
        public string P12Password;

        /// <summary>
        /// Derived from the private key length, so a 32-byte key gives 256; throws if bPrivateKey
        /// is null.
        /// </summary>
        public int KeySizeInBits => bPrivateKey.Length*8;
        
    }

    /// <summary>
    /// Carries the header, message lines, image and display duration of a notification to event
    /// handlers.
    /// </summary>
    public class NotifyShowEventArgs : EventArgs
    {

        public Int32 Duration { get; set; }
        public string Header { get; set; }
        public string[] Message { get; set; }

        public NotifyImages Image { get; set; }
        public NotifyShowEventArgs()
        {

        }
		/// <summary>
		/// Sets all four properties in one step; the parameterless constructor leaves them at their
		/// defaults.
		/// </summary>
		public NotifyShowEventArgs(String Header, String[] Message, NotifyImages Image, int Duration)
		{
			this.Duration = Duration;
			this.Image = Image;
			this.Message = Message;
			this.Header = Header;
		}
    }

	public class NotifyHelperClass
	{
		public NotifyHelperClass()
		{
		}

		/// <summary>
		/// Declares the Win32 SendMessage function from user32.dll; SetLastError lets
		/// Marshal.GetLastWin32Error report a failure after a call.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll",
			EntryPoint = "SendMessage", SetLastError = true)]
		private static extern IntPtr SendMessage(IntPtr hWnd,
		  UInt32 Msg, IntPtr wParam, IntPtr lParam);
	}

    /// <summary>
    /// Plain property bag describing one certificate found on a card: its application, key id, file
    /// IDs, PIN and status flags.
    /// </summary>
    public class onCardCertificate
    {
        
        public string FileIdPrivate { get { return fileIdPrivate; } set { fileIdPrivate = value; } }
        public string Aid { get { return aid; } set { aid = value; } }
        public string AppName { get { return app; } set { app = value; } }
        public string ShortAppName { get { return appshort; } set { appshort = value; } }
        public string Keyid { get { return keyid; } set { keyid = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Fileid { get { return fileid; } set { fileid = value; } }
        public string FileidPublic { get { return fileidPub; } set { fileidPub = value; } }
        public String PintoUse { get { return pintouse; } set { pintouse = value; } }
        public bool Readable { get { return readable; } set { readable = value; } }
        public bool Deletable { get { return deletable; } set { deletable = value; } }
        public bool Found { get { return found; } set { found = value; } }
        public bool Valid { get { return valid; } set { valid = value; } }
        public bool Internal { get { return internalKey; } set { internalKey = value; } }

        private string fileIdPrivate;
        private string aid;
        private string app;
        private string appshort;
        private string keyid;
        private string name;
        private string fileid;
        private string fileidPub;
        private String pintouse;
        
        private bool readable;
        private bool deletable;
        private bool found;
        private bool valid;
        private bool internalKey;

        public onCardCertificate()
        {
            
        }
        

    

    }
}
