using System;
using libPCSC;

namespace libSmartCard
{
    public static class SBConvert
    {
        public static byte[] HexStringToByte(string hex) => HelperClass.HexStringToByte(hex);

        public static string ByteToHexString(byte[] data) => HelperClass.HexValuesToHexString(data);

        /// <summary>"5345" gives 0x5345; null, empty or invalid text gives 0.</summary>
        public static int HexStringToInt(string hex)
        {
            // Once the text is bytes, each byte is shifted in from the right. Only the last four
            // survive, and a high first byte gives a negative value: "0102030405" gives
            // 0x02030405, "80000000" gives int.MinValue.
            byte[] b = HexStringToByte(hex);
            int ret = 0;
            if (b != null)
                foreach (byte x in b)
                    ret = (ret << 8) | x;
            return ret;
        }

        public static byte[] Combine(byte[] first, byte[] second)
        {
            // Null counts as empty, so the result is always a new array, possibly of length 0.
            first = first ?? new byte[0];
            second = second ?? new byte[0];
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
    }

    public static class CertHelper
    {
        public static bool equalByteArray(byte[] a, byte[] b)
        {
            // Null on either side gives false, even when both are null.
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>True when needle stands somewhere in haystack as one run of bytes.</summary>
        public static bool ContainsByteArray(byte[] haystack, byte[] needle)
        {
            // An empty needle counts as not found.
            if (haystack == null || needle == null || needle.Length == 0 || needle.Length > haystack.Length)
                return false;
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                int k = 0;
                while (k < needle.Length && haystack[i + k] == needle[k])
                    k++;
                if (k == needle.Length)
                    return true;
            }
            return false;
        }
    }

    /// <summary>An application on the card: its AID and a display name.</summary>
    public class Applications
    {
        public string AID { get; set; }
        public string Name { get; set; }

        public Applications(string AID, string Name)
        {
            this.AID = AID;
            this.Name = Name;
        }
    }
}
