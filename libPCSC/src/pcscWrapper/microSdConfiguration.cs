/*
 * Holds fixed data for one reader configuration: a display name built from a version string, a
 * constant 24-byte ATR, and two status-polling integers, all exposed read-only; only
 * ReplaceVersion can change the name later.
 */
namespace libPCSC.pcscWrapper
{
    public class microSdConfiguration
    {
        private string myName;

        public microSdConfiguration(string Version)
        {
            myName = "Telesec DIRECT microSD " + Version + " CardReader";
        }

        public string MyName => myName;

        /// <summary>
        /// Replaces every "%%%" in the current name, so the name changes only if the Version given
        /// to the constructor contained that placeholder.
        /// </summary>
        public void ReplaceVersion(string Version)
        {
            myName = myName.Replace("%%%", Version);
        }

        private byte[] myATR =
        {
            0x3B,
            0xBF,
            0xB6,
            0x00,
            0x81,
            0x31,
            0xFE,
            0x5D,
            0x00,
            0x64,
            0x04,
            0x28,
            0x03,
            0x02,
            0x31,
            0xC0,
            0x73,
            0xF7,
            0x01,
            0xD0,
            0x00,
            0x90,
            0x00,
            0x67
        };

        public byte[] MyATR => myATR;

        private int statusSleepingTime = 25;

        public int StatusSleepingTime => statusSleepingTime;

        private int statusRetries = 300;

        public int StatusRetries => statusRetries;
    }
}
