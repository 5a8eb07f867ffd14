using System;

namespace libSmartCard.GDO
{
    /// <summary>
    /// EF.GDO (FID 2F02 under the MF) holds the card number (ICCSN) in tag 5A.
    /// </summary>
    public static class EF_GDO
    {
        public const short FID = 0x2F02;

        /// <summary>The card number as hex digits, or "" when the content has no tag 5A.</summary>
        public static string CardNumber(byte[] content)
        {
            if (content == null || content.Length < 2)
                return "";
            try
            {
                TLVObject t = new TLVObject(content);
                return t.Tag == 0x5A ? SBConvert.ByteToHexString(t.Value) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
