using System;
using System.IO;
using System.Text;

namespace libPCSC
{
    /// <summary>
    /// Writes the wrappers' trace to the file named in Settings, for every entry whose level is
    /// at or below Settings.Level. With the default NoLog nothing is written.
    /// </summary>
    public class pcscLogging
    {
        /// <summary>
        /// Static, so one setting holds for every instance.
        /// </summary>
        public static LogInfo Settings = new LogInfo { Level = LogLevel.NoLog, ApplicationName = "libPCSC" };

        private static readonly object fileLock = new object();

        public void LogSep(string message, LogLevel level) =>
            Log("---------- " + message, level);

        public void LogAsHex(string message, nuint value, LogLevel level) =>
            Log(message + "0x" + ((ulong)value).ToString("X"), level);

        public void Log(string message, string value, LogLevel level) =>
            Log(message + value, level);

        public void Log(string message, string[] values, LogLevel level) =>
            Log(message + ": " + (values == null ? "" : string.Join(", ", values)), level);

        public void Log(string message, byte[] data, LogLevel level) =>
            Log(message + HelperClass.HexValuesToHexString(data), level);

        public void LogResult(PCSC_RETURN result) =>
            Log("Result: " + result + " (" + ReturnValues.StringifyError(result) + ")",
                result == PCSC_RETURN.SCARD_S_SUCCESS ? LogLevel.Debug : LogLevel.Error);

        public void LogAPDU(byte[] data, bool isCommand) =>
            Log((isCommand ? "C-APDU: " : "R-APDU: ") + HelperClass.HexValuesToHexString(data), LogLevel.Info);

        public void Log(string message, LogLevel level)
        {
            // Read once, so one entry uses one Settings object even if it is replaced meanwhile.
            LogInfo s = Settings;
            // An entry is written only when its level is not above Settings.Level, it is not NoLog
            // and a file name is set.
            if (level == LogLevel.NoLog || s.Level < level || string.IsNullOrEmpty(s.LogFileName))
                return;
            // The lock is static, so appends from all instances in this process take turns.
            lock (fileLock)
            {
                File.AppendAllText(s.LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    " [" + s.ApplicationName + "] " + level + ": " + message + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
