using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace libPCSC
{
    /// <summary>
    /// Conversions and runtime checks shared by the wrappers.
    /// </summary>
    public static class HelperClass
    {
        /// <summary>
        /// "00A4 04" gives { 0x00, 0xA4, 0x04 }; blanks are skipped. Returns null when the text
        /// has an odd number of digits or a character that is no hex digit.
        /// </summary>
        public static byte[] HexStringToByte(string hex)
        {
            if (hex == null)
                return null;
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0)
                return null;
            byte[] ret = new byte[hex.Length / 2];
            for (int i = 0; i < ret.Length; i++)
            {
                int hi = Uri.IsHexDigit(hex[2 * i]) ? Uri.FromHex(hex[2 * i]) : -1;
                int lo = Uri.IsHexDigit(hex[2 * i + 1]) ? Uri.FromHex(hex[2 * i + 1]) : -1;
                if (hi < 0 || lo < 0)
                    return null;
                ret[i] = (byte)((hi << 4) | lo);
            }
            return ret;
        }

        /// <summary>
        /// { 0x00, 0xA4 } gives "00A4"; null gives "".
        /// </summary>
        public static string HexValuesToHexString(byte[] data)
        {
            if (data == null)
                return "";
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The character codes of a text, e.g. "123" gives { 0x31, 0x32, 0x33 }.
        /// </summary>
        public static byte[] StringToHexValues(string text) =>
            Encoding.ASCII.GetBytes(text ?? "");

        public static byte HiByte(int value) => (byte)((value >> 8) & 0xFF);

        public static byte LoByte(int value) => (byte)(value & 0xFF);

        public static short MakeWord(byte hi, byte lo) => (short)((hi << 8) | lo);

        /// <summary>
        /// The Description attribute of an enum value, or its name when it has none.
        /// </summary>
        public static string GetAttrDesc(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());
            if (fi != null)
            {
                object[] attrs = fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attrs.Length > 0)
                    return ((DescriptionAttribute)attrs[0]).Description;
            }
            return value.ToString();
        }

        public static bool IsRunningOnMono() => Type.GetType("Mono.Runtime") != null;

        public static bool Is64BitRuntime() => IntPtr.Size == 8;

        /// <summary>
        /// Control code for SCardControl. Windows builds it from device type, function, method and
        /// access; pcsc-lite expects 0x42000000 plus the function.
        /// </summary>
        public static nuint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                return (nuint)(0x42000000 + Function);
            return (nuint)((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }

        /// <summary>
        /// Diagnostic output of the macOS microSD branch.
        /// </summary>
        public static void DebugMac(string message) => Trace.WriteLine(message, "libPCSC");
    }
}
