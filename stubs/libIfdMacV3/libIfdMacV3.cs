// Stand-in for the macOS microSD reader driver (a native library reached through SWIG
// wrappers), which is not part of this project. Only the members libPCSC calls exist, and the
// driver always reports that no card is present. The Linux and Windows branches never call it.
using System;
using System.Runtime.InteropServices;

namespace libPCSC.pcscWrapper
{
    public static class RESPONSECODE
    {
        public const uint IFD_SUCCESS = 0;
        public const uint IFD_ICC_NOT_PRESENT = 616;
    }

    /// <summary>A driver result code behind a pointer.</summary>
    public class SWIGTYPE_p_RESPONSECODE
    {
        private readonly int value;
        public SWIGTYPE_p_RESPONSECODE(int value) { this.value = value; }
        public int GetValue() => value;
    }

    /// <summary>An unsigned char buffer owned by the caller.</summary>
    public class SWIGTYPE_p_unsigned_char
    {
        private readonly IntPtr ptr;
        public SWIGTYPE_p_unsigned_char(IntPtr cPtr, bool futureUse) { ptr = cPtr; }
        public byte[] GetValue(long length)
        {
            byte[] ret = new byte[length];
            Marshal.Copy(ptr, ret, 0, (int)length);
            return ret;
        }
    }

    /// <summary>An unsigned int owned by the caller.</summary>
    public class SWIGTYPE_p_unsigned_int
    {
        private readonly IntPtr ptr;
        public SWIGTYPE_p_unsigned_int(IntPtr cPtr, bool futureUse) { ptr = cPtr; }
        public uint GetValue() => (uint)Marshal.ReadInt32(ptr);
    }

    /// <summary>An int owned by the caller.</summary>
    public class SWIGTYPE_p_int
    {
        private readonly IntPtr ptr;
        public SWIGTYPE_p_int(IntPtr cPtr, bool futureUse) { ptr = cPtr; }
        public IntPtr Pointer => ptr;
        public int GetValue() => Marshal.ReadInt32(ptr);
    }

    public static class libIfdMacV3
    {
        private static SWIGTYPE_p_RESPONSECODE NoCard => new SWIGTYPE_p_RESPONSECODE((int)RESPONSECODE.IFD_ICC_NOT_PRESENT);

        public static void init() { }
        public static SWIGTYPE_p_RESPONSECODE CardPresentV3() => NoCard;
        public static SWIGTYPE_p_RESPONSECODE CardResetV3() => NoCard;
        public static SWIGTYPE_p_RESPONSECODE CardGetATR(SWIGTYPE_p_unsigned_char atr, SWIGTYPE_p_unsigned_int length) => NoCard;

        /// <summary>No card answers, so the answer length is set to 0.</summary>
        public static SWIGTYPE_p_RESPONSECODE CardTransmitV3(SWIGTYPE_p_unsigned_char command, int commandLength,
            SWIGTYPE_p_unsigned_char answer, SWIGTYPE_p_int answerLength)
        {
            Marshal.WriteInt32(answerLength.Pointer, 0);
            return NoCard;
        }
    }
}
