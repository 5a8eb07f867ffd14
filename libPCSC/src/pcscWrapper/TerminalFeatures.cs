/*
 * Turns a reader's feature table, a byte array of tagged entries, into one control code per known
 * feature and exposes eight of them through read-only properties. The table constructor walks the
 * array in 6-byte steps and stores each recognised tag's code in its field. The empty constructor
 * keeps every code at zero, so a caller should check a code against zero before using it.
 */
using System;

namespace libPCSC.pcscWrapper
{
    /// <summary>
    /// Holds the control code per reader feature taken from a feature table; a feature the table
    /// lacks stays zero.
    /// </summary>
    public class TerminalFeatures
    {
        /// <summary>
        /// Each field is the control code for one feature; zero means the table did not list that
        /// feature or no table was given.
        /// </summary>
        private UIntPtr Verify_Pin_Start = UIntPtr.Zero;
        private UIntPtr Verify_Pin_Finish = UIntPtr.Zero;
        private UIntPtr Modify_Pin_Start = UIntPtr.Zero;
        private UIntPtr Modify_Pin_Finish = UIntPtr.Zero;
        private UIntPtr Get_Key_Pressed = UIntPtr.Zero;
        private UIntPtr Verify_Pin_Direct = UIntPtr.Zero;
        private UIntPtr Modify_Pin_Direct = UIntPtr.Zero;
        private UIntPtr MCT_Reader_Direct = UIntPtr.Zero;
        private UIntPtr MCT_Universal = UIntPtr.Zero;
        private UIntPtr IFD_Pin_Prop = UIntPtr.Zero;
        private UIntPtr Execute_Pace = UIntPtr.Zero;
        private UIntPtr Abort = UIntPtr.Zero;
        /// <summary>
        /// Builds an instance with no table, so every property returns UIntPtr.Zero.
        /// </summary>
        public TerminalFeatures()
        {
        }
        /// <summary>
        /// Parses 6-byte entries: tag byte, a length byte that is skipped, then a 4-byte big-endian
        /// control code.
        /// </summary>
        public TerminalFeatures(byte[] bData, UIntPtr iLenData)
        {
            // Tag values are compared with the first byte of each entry; tag 32 lies outside the
            // run of 1 to 11 used by the others.
            const byte FEATURE_VERIFY_PIN_START = 1;
            const byte FEATURE_VERIFY_PIN_FINISH = 2;
            const byte FEATURE_MODIFY_PIN_START = 3;
            const byte FEATURE_MODIFY_PIN_FINISH = 4;
            const byte FEATURE_GET_KEY_PRESSED = 5;
            const byte FEATURE_VERIFY_PIN_DIRECT = 6;
            const byte FEATURE_MODIFY_PIN_DIRECT = 7;
            const byte FEATURE_MCT_READER_DIRECT = 8;
            const byte FEATURE_MCT_UNIVERSAL = 9;
            const byte FEATURE_IFD_PIN_PROPERTIES = 10;
            const byte FEATURE_EXECUTE_PACE = 32;
            const byte FEATURE_ABORT = 11;

            // iLenData must not exceed bData.Length, because the loop reads bData up to index
            // iLenData - 1; a length above uint.MaxValue makes ToUInt32 throw an OverflowException
            // before any entry is read.
            Verify_Pin_Start = (UIntPtr)0;
            Verify_Pin_Finish = (UIntPtr)0;
            Modify_Pin_Start = (UIntPtr)0;
            Modify_Pin_Finish = (UIntPtr)0;
            Get_Key_Pressed = (UIntPtr)0;
            Verify_Pin_Direct = (UIntPtr)0;
            Modify_Pin_Direct = (UIntPtr)0;
            MCT_Reader_Direct = (UIntPtr)0;
            MCT_Universal = (UIntPtr)0;
            IFD_Pin_Prop = (UIntPtr)0;
            Execute_Pace = (UIntPtr)0;
            Abort = (UIntPtr)0;
            // Only whole entries are read: with 14 bytes, entries start at 0 and 6 and the last 2
            // bytes are ignored.
            for (int i = 0; (i + 5) < (long)iLenData.ToUInt32(); i += 6)
            {
                // E.g. bytes 42 33 00 12 give control code 0x42330012.
                UIntPtr controlCode = (UIntPtr)((bData[i + 2] << 24) + (bData[i + 3] << 16) + (bData[i + 4] << 8) + bData[i + 5]);
                // Unknown tags are ignored; a repeated tag keeps the last value.
                switch (bData[i])
                {
                    // Each case stores the full four-byte code as it is; the byte at i + 1 is
                    // never compared with 4, so any entry length still yields the four bytes that
                    // follow it.
                    case FEATURE_VERIFY_PIN_START:
                        Verify_Pin_Start = controlCode;
                        break;
                    case FEATURE_VERIFY_PIN_FINISH:
                        Verify_Pin_Finish = controlCode;
                        break;
                    case FEATURE_MODIFY_PIN_START:
                        Modify_Pin_Start = controlCode;
                        break;
                    case FEATURE_MODIFY_PIN_FINISH:
                        Modify_Pin_Finish = controlCode;
                        break;
                    case FEATURE_GET_KEY_PRESSED:
                        Get_Key_Pressed = controlCode;
                        break;
                    case FEATURE_VERIFY_PIN_DIRECT:
                        Verify_Pin_Direct = controlCode;
                        break;
                    case FEATURE_MODIFY_PIN_DIRECT:
                        Modify_Pin_Direct = controlCode;
                        break;
                    case FEATURE_MCT_READER_DIRECT:
                        MCT_Reader_Direct = controlCode;
                        break;
                    case FEATURE_MCT_UNIVERSAL:
                        MCT_Universal = controlCode;
                        break;
                    case FEATURE_IFD_PIN_PROPERTIES:
                        IFD_Pin_Prop = controlCode;
                        break;
                    case FEATURE_EXECUTE_PACE:
                        Execute_Pace = controlCode;
                        break;
                    // Case order has no effect, since each tag value matches exactly one case, so
                    // Abort's 11 can follow 32.
                    case FEATURE_ABORT:
                        Abort = controlCode;
                        break;
                }
            }
        }
        /// <summary>
        /// The getters return the stored code unchanged; for a table with only entry 01 04 42 33 00
        /// 12, pVerifyPinStart gives 0x42330012 and every other property gives zero.
        /// </summary>
        public UIntPtr pExecute_Pace
        {
            get
            {
                return Execute_Pace;
            }
        }
        public UIntPtr pGet_Key_Pressed
        {
            get
            {
                return Get_Key_Pressed;
            }
        }
        public UIntPtr pModifyPinDirect
        {
            get
            {
                return Modify_Pin_Direct;
            }
        }
        /// <summary>
        /// Start and Finish codes come from separate table entries, so one of a pair can be nonzero
        /// while its partner stays zero.
        /// </summary>
        public UIntPtr pModifyPinStart
        {
            get
            {
                return Modify_Pin_Start;
            }
        }
        public UIntPtr pModifyPinFinish
        {
            get
            {
                return Modify_Pin_Finish;
            }
        }
        public UIntPtr pVerifyPinDirect
        {
            get
            {
                return Verify_Pin_Direct;
            }
        }
        /// <summary>
        /// Read-only: a code is fixed at construction and changes only by building a new instance
        /// from a new table.
        /// </summary>
        public UIntPtr pVerifyPinStart
        {
            get
            {
                return Verify_Pin_Start;
            }
        }
        public UIntPtr pVerifyPinFinish
        {
            get
            {
                return Verify_Pin_Finish;
            }
        }
    }
}
