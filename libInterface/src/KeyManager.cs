using System;
using libSmartCard;

namespace libInterface
{
    /// <summary>Reads the public key of a key slot from the card.</summary>
    public static class KeyManager
    {
        /// <summary>
        /// The stored public key object of file FID (record RNR when given), cut to its TLV
        /// length; with selectApplication the application AID is selected first. Null when it
        /// cannot be read or the slot is empty. KeyAlgorithm (RSA or ECC) does not change what is
        /// read: the object is returned as the card holds it.
        /// </summary>
        public static byte[] ReadPublicKeyData(SmartCard myCard, string FID, string KeyAlgorithm, string AID, string RNR, bool selectApplication)
        {
            if (selectApplication && !myCard.SelectApplicationbyAppID(AID).Success)
                return null;
            if (!myCard.SelectFilebyID(FID).Success)
                return null;
            CardResponse r = string.IsNullOrEmpty(RNR) ? myCard.readBinaryFile() : myCard.readRecordIntNr(RNR);
            if (!r.Success || r.Response == null || r.Response.Length < 2 || r.Response[0] == 0x00 || r.Response[0] == 0xFF)
                return null;
            try
            {
                TLVObject t = new TLVObject(r.Response);
                byte[] ret = new byte[t.Length];
                Array.Copy(r.Response, ret, ret.Length);
                return ret;
            }
            catch (Exception)
            {
                return r.Response;
            }
        }

        /// <summary>
        /// The slot's public key as a certificate holds it: for RSA the DER sequence of modulus
        /// (tag 81 on the card) and exponent (tag 82), for ECC the point (tag 86). Data already in
        /// that form is returned as it is.
        /// </summary>
        public static byte[] getPublicKeyData(SmartCard myCard, KeyInfo k, bool selectApplication)
        {
            byte[] data = ReadPublicKeyData(myCard, k.PublicKeyFile, k.isRSA ? KeyInfo.RSA : KeyInfo.ECC, k.Aid, k.PublicKeyRecord, selectApplication);
            if (data == null)
                return null;
            TLVObject t = new TLVObject(data);
            if (!k.isRSA)
                return t.getSubObject(0x86)?.Value ?? data;
            TLVObject m = t.getSubObject(0x81), e = t.getSubObject(0x82);
            if (m == null || e == null)
                return data;
            // DER INTEGERs are signed: a modulus with its top bit set gets a leading zero.
            byte[] modulus = (m.Value.Length > 0 && m.Value[0] >= 0x80) ? SBConvert.Combine(new byte[1], m.Value) : m.Value;
            return new RSAKeyData { m = modulus, pubExponent = e.Value }.PublicTLVTCOS4;
        }
    }
}
