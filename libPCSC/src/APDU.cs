using System;



namespace libPCSC
{
    public class BitStringException : Exception
    {
        public BitStringException(string message) : base(message){}
    }
    /// <summary>
    /// APDU-Command to send to a card
    /// </summary>
    public class APDU
    {
        /// <summary>
        /// Set only through Extended or a constructor; isExtended may still choose extended form
        /// when this is false.
        /// </summary>
        private Boolean extended = false;
        private byte cla = 0;
        private byte ins = 0;
        private byte p1 = 0;
        private byte p2 = 0;

        /// <summary>
        /// Expected reply length (Le); only the constructor taking an int sets it, all others leave
        /// it 0.
        /// </summary>
        private int retDataLen = 0;

        /// <summary>
        /// When true, COMMAND appends an Le field even if retDataLen is 0.
        /// </summary>
        private Boolean retData = false;
        private byte[] data = null;
        /// <summary>
        /// Defines whether the APDU has 3 byte length fields (extended) or 1 byte length fields (not extended)
        /// </summary>
        public Boolean Extended
        {
            set
            {
                extended = value;
            }
            get
            {
                return extended;
            }
        }
        /// <summary>
        /// Class byte of the APDU
        /// </summary>
        public byte CLA
        {
            set
            {
                cla = value;
            }
            get
            {
                return cla;
            }
        }
        /// <summary>
        /// Instruction byte of the APDU
        /// </summary>
        public byte INS
        {
            set
            {
                ins = value;
            }
            get
            {
                return ins;
            }
        }
        /// <summary>
        /// first parameter byte
        /// </summary>
        public byte P1
        {
            set
            {
                p1 = value;
            }
            get
            {
                return p1;
            }
        }
        /// <summary>
        /// second parameter byte
        /// </summary>
        public byte P2
        {
            set
            {
                p2 = value;
            }
            get
            {
                return p2;
            }
        }  
        public int RetDataLen { get { return retDataLen; } }
        /// <summary>
        /// indicates whether to return data
        /// </summary>
        public Boolean RETDATA
        {
            get
            {
                return retData;
            }
        }
        /// <summary>
        /// Sets and returns a copy of the data
        /// </summary>
        public byte[] DATA
        {
            // Stores a copy, so later changes to the caller's array do not alter this APDU. Null
            // clears the data and makes hasData false.
            set
            {
                if (value == null)
                {
                    data = null;
                    return;
                }
                data = new byte[value.Length];
                int i = 0;
                foreach (byte b in value)
                {
                    data[i] = value[i++];
                }

            }
            // Returns a fresh copy on every read. Throws NullReferenceException when no data is
            // set, so check hasData first.
            get
            {
                byte[] ret = new byte[data.Length];
                int i = 0;
                foreach (byte b in data)
                {
                    ret[i] = data[i++];
                }
                return ret;
            }
        }
        /// <summary>
        /// return the length of the data
        /// </summary>
        public int DATALEN
        {
            get
            {
                if (data == null)
                    return 0;
                return data.Length;
            }
        }
        /// <summary>
        /// defines if the apdu shall be extended (3 byte length fields)
        /// </summary>
        public Boolean isExtended
        {
            // The Extended flag always wins. With no data, only that flag selects extended form,
            // whatever retDataLen is. Example: 129 data bytes give true; 128 data bytes with
            // retDataLen 127 give false; 10 data bytes with retDataLen 200 give true.
            get
            {
                if (extended) return true;
                if (data == null) return false;
                if (!(data.Length > 128) && retDataLen < 128) return false;
                return true;
            }
        }
        /// <summary>
        /// true if data has been set
        /// </summary>
        public Boolean hasData
        {
            get
            {
                if (data == null) return false;
                return true; 
            }
        }
        /// <summary>
        /// Construct an APDU with no data
        /// </summary>
        public APDU()
        {
            // Extended and retDataLen keep their field defaults, false and 0.
            CLA = 0;
            INS = 0;
            P1 = 0;
            P2 = 0;
            DATA = null;
            retData = false;
        }
        /// <summary>
        /// Construct an APDU with no data
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        public APDU(byte CLA, byte INS, byte P1, byte P2)
        {
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            DATA = null;
            retData = false;
            extended = false;
            retDataLen = 0;
        }
        /// <summary>
        /// Construct an APDU with data not extended and returnData = False
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        /// <param name="bData">bytes to send to the card</param>
        public APDU(byte CLA, byte INS, byte P1, byte P2, byte[] bData)
        {
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            DATA = bData;
            retData = false;
            extended = false;
            retDataLen = 0;
        }
        /// <summary>
        /// Construct an APDU with data, returnData and isExtended specified
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        /// <param name="bData">bytes to send to the card</param>
        /// <param name="bReturnData">set to true if card should return data</param>
        /// <param name="bExtended">set to true for the use of extended length fields</param>
        public APDU(byte CLA, byte INS, byte P1, byte P2, byte[] bData, Boolean bReturnData, Boolean bExtended)
        {
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            DATA = bData;
            retData = bReturnData;
            extended = bExtended;
            retDataLen = 0;
        }
        /// <summary>
        /// Construct an APDU with no data, returnData and isExtended specified
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        /// <param name="bReturnData">set to true if card should return data</param>
        /// <param name="bExtended">set to true for the use of extended length fields</param>
        public APDU(byte CLA, byte INS, byte P1, byte P2, Boolean bReturnData, Boolean bExtended)
        {
            // Data stays null here, so hasData is false and no Lc field is built.
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            extended = bExtended;
            retData = bReturnData;
            retDataLen = 0;
        }
        /// <summary>
        /// Construct an APDU with data, returnData specified and extended = false
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        /// <param name="bData">bytes to send to the card</param>
        /// <param name="bReturnData">set to true if card should return data</param>

        public APDU(byte CLA, byte INS, byte P1, byte P2, byte[] bData, Boolean bReturnData)
        {
            // Extended keeps its default of false, but isExtended can still turn true for large
            // data.
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            DATA = bData;
            retData = bReturnData;
            retDataLen = 0;
        }
        /// <summary>
        /// Construct an APDU with data and return length specified, and extended length = false
        /// </summary>
        /// <param name="CLA">APDU CLA Byte</param>
        /// <param name="INS">APDU INS Byte</param>
        /// <param name="P1">APDU P1 Byte</param>
        /// <param name="P2">APDU P2 Byte</param>
        /// <param name="bData"> bytes to send to the card </param>
        /// <param name="iReturnData"> maximum amount of return data </param>
        public APDU(byte CLA, byte INS, byte P1, byte P2, byte[] bData, int iReturnData)
        {
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
            DATA = bData;
            // Any call to this constructor asks for reply data, even when iReturnData is 0.
            retData = true;
            retDataLen = iReturnData;
        }
        /// <summary>
        /// Always short form, ignoring Extended and isExtended. Convert.ToByte throws
        /// OverflowException when the data is longer than 255 bytes or retDataLen is outside 0 to
        /// 255.
        /// </summary>
        public byte[] COMMANDNOEXT
        {

            get
            {
                int len = 4;
                if(hasData)
                {
                    len += 1;
                    len += DATALEN;
                }
                if(RETDATA)
                {
                    len++;
                }
                byte[] ret = new byte[len];
                int i = 0;
                ret[i++] = CLA;
                ret[i++] = INS;
                ret[i++] = P1;
                ret[i++] = P2;
                if(hasData)
                {
                    ret[i++] = System.Convert.ToByte(data.Length);
                }
                if(hasData)
                {
                    foreach (byte b in data)
                    {
                        ret[i++] = b;
                    }
                }
                if(RETDATA)
                {
                    ret[i++]=System.Convert.ToByte(retDataLen);
                }
                return ret;
            }
        }
       /// <summary>
        /// returns a bytearray representing the whole APDU to send to a smartcard
       /// </summary>
       /// <returns>bytearray representing the APDU</returns>
        public byte[] COMMAND
        {
            get
            {
                // Header is CLA, INS, P1, P2.
                int len = 4;
                if (isExtended && (hasData || RETDATA))
                {
                    // One leading zero byte marks the extended length fields. It is shared by Lc
                    // and Le, so it is counted once here; a header alone has none.
                    len += 1;
                }
                if (hasData)
                {
                    len += 1;
                    if (isExtended)
                    {
                        // Extended Lc takes two bytes after the shared zero byte. Example: 300
                        // data bytes with RETDATA give 4 + 1 + 1 + 1 + 300 + 1 + 1 = 309 bytes.
                        len += 1;
                    }
                    len += DATALEN;
                }
                if (RETDATA)
                {
                    len += 1;
                    if (isExtended)
                    {
                        len += 1;
                    }
                }
                byte[] ret = new byte[len];
                int i = 0;
                ret[i++] = CLA;
                ret[i++] = INS;
                ret[i++] = P1;
                ret[i++] = P2;
                if (hasData)
                {
                    // This branch and the one at the Le field must match the counting above, or an
                    // index will fall outside ret.
                    if (isExtended)
                    {
                        ret[i++] = 0;
                        ret[i++] = HelperClass.HiByte(data.Length);
                        ret[i++] = HelperClass.LoByte(data.Length);
                    }
                    else
                    {
                        // Short Lc is one byte; Convert.ToByte throws OverflowException above 255.
                        ret[i++] = System.Convert.ToByte(data.Length);
                    }
                    foreach (byte b in data)
                    {
                        ret[i++] = b;
                    }
                }
                if (RETDATA)
                {
                    if (isExtended)
                    {
                        // The leading zero was already written before Lc when data is present.
                        // Without data it must come here, before the two Le bytes.
                        if (!hasData) ret[i++] = 0;
                        ret[i++] = HelperClass.HiByte(retDataLen);
                        ret[i++] = HelperClass.LoByte(retDataLen);
                    }
                    else
                    {
                        // Short Le is one byte. A retDataLen of 0 is still sent as 0x00 when
                        // RETDATA is true.
                        ret[i++] = System.Convert.ToByte(retDataLen);
                    }
                }
                return ret;
            }

        }
    }
}
