using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CardStandIn;
using libInterface;
using libSmartCard;
using libSmartCard.UI;

namespace Tests
{
    /// <summary>
    /// A stand-in card with a token application whose key slots match tests/data/key_config.xml:
    /// slot 1 holds the public key of data/user.der and an empty certificate file, slot 2 the key
    /// and certificate of data/other.der, slot 3 nothing; C010 is a record certificate store whose
    /// record 2 belongs to the key in record 2 of 4B10.
    /// </summary>
    public static class CertCard
    {
        public const string AID = "D2760000030102";
        public static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        public static X509Certificate2 User => new X509Certificate2(Data("user.der"));
        public static X509Certificate2 Other => new X509Certificate2(Data("other.der"));

        public static byte[] PublicTLV(X509Certificate2 c)
        {
            RSAParameters p = ((RSA)c.PublicKey.Key).ExportParameters(false);
            return new RSAKeyData { m = p.Modulus, pubExponent = p.Exponent }.PublicTLV;
        }

        private static string Hex(byte[] b) => SBConvert.ByteToHexString(b);

        public static void Insert(CardFixture fixture)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "atr 3B89800154434F5303014842414A",
                "df 3F00/0B01 " + AID,
                "ef 3F00/0B01/4B01 " + Hex(PublicTLV(User)),
                "ef 3F00/0B01/C001 " + Hex(new byte[900]),
                "ef 3F00/0B01/4B02 " + Hex(PublicTLV(Other)),
                "ef 3F00/0B01/C002 " + Hex(Other.RawData.Concat(new byte[1000 - Other.RawData.Length]).ToArray()),
                "ef 3F00/0B01/4B03 00",
                "ef 3F00/0B01/C003 " + Hex(new byte[900]),
                "rf 3F00/0B01/C010 1024 00 00",
                "rf 3F00/0B01/4B10 300 00 " + Hex(PublicTLV(User)),
            });
            fixture.Card.Insert(new VirtualCard(file));
            File.Delete(file);
        }

        public static VersionInformation Version() => new VersionInformation("Test", 1, 0)
        {
            PathToConfig = Data("") + Path.DirectorySeparatorChar,
            PathToDocumentation = Data("") + Path.DirectorySeparatorChar,
            TcosMajorVersion = 3,
            TcosMinorVersion = 1,
            LibMajorVersion = 1,
            Language = Languages.German,
            Applications = { new Applications(AID, "Token"), new Applications("D27600000A0000", "Records") }
        };
    }
}
