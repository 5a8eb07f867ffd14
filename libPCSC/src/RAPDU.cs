using System;

namespace libPCSC
{
    /// <summary>
    /// RAPDU = ResponseAPDU
    /// </summary>
    public class RAPDU
    {
        /// <summary>
        /// Holds the whole card reply, with the status word SW1 SW2 as its last two bytes.
        /// </summary>
        private byte[] data = null;
        private byte[] DATA
        {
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
        private int DATALEN
        {
            get
            {
                if (data == null)
                    return 0;
                return data.Length;
            }
        }
        /// <summary>
        /// Returns the status word of the response
        /// (SW1,SW2 as of ISO7816 -4 ]
        /// </summary>
        public short StatusWord
        {
            get
            {
                // A reply too short to hold a status word reports 0, so is9000 is false.
                if (DATALEN < 2)
                {
                    return 0;
                } 
                else
                {
                   return HelperClass.MakeWord(data[data.Length-2],data[data.Length-1]);
                }
            }
        }
        /// <summary>
        /// returns the response without the status word
        /// </summary>
        public byte[] Response
        {
            get
            {
                // A reply of exactly two bytes holds only the status word and gives null here, not
                // an empty array.
                if(DATALEN>2)
                {
                    byte[] ret = new byte[data.Length-2];
                    for(int i = 0; i<ret.Length;i++)
                    {
                        ret[i] = data[i];
                    }
                    return ret;
                }
                return null;
            }
        }
        /// <summary>
        /// Checks whether statusWord equals 0x9000
        /// </summary>
        public Boolean is9000
        {
            get
            {
                // 0x9000 as a short is negative (-28672). The mask keeps the low 16 bits, so the
                // comparison with the positive int 0x9000 holds.
                return (StatusWord & 0xFFFF) == 0x9000;
            }
        }
        /// <summary>
        /// returns the length of the response without the status word
        /// </summary>
        public int ResponseLength
        {
            get
            {
                if (DATALEN > 2) return DATALEN - 2;
                return 0;
            }
        }
        /// <summary>
        /// constructor that will set the response to bData
        /// </summary>
        /// <param name="bData">bytes received as a card reply</param>
        public RAPDU(byte[] bData)
        {
            // Stores a copy of bData. Null is accepted and gives StatusWord 0, Response null and
            // ResponseLength 0.
            DATA = bData;
        }
    }
}
