using System;
using libPCSC.pcscWrapper;

namespace libSmartCard
{
    /// <summary>
    /// A health-professional card with the applications D27600014601 (PIN.CH, PUK.CH) and
    /// D27600006601 (PIN.QES, PUK.QES). PIN ids with bit 0x80 belong to the QES application.
    /// </summary>
    public class SmartCard_HBA_Base : SmartCard
    {
        public const string AID_HPA = "D27600014601";
        public const string AID_QES = "D27600006601";

        public SmartCard_HBA_Base(IpcscWrapper wrapper, string readerName) : base(wrapper, readerName) { }

        /// <summary>PIN commands go to the application that holds the PIN.</summary>
        protected override void SelectPinApplication(byte PinID) =>
            SelectApplicationbyAppID((PinID & 0x80) != 0 ? AID_QES : AID_HPA);

        /// <summary>
        /// Name of the PIN (or, with puk, of its PUK) of an HBA application; without a card
        /// number only "PIN" or "PUK".
        /// </summary>
        public string getPinName(string CardNumber, string AID, bool puk)
        {
            string kind = puk ? "PUK" : "PIN";
            if (string.IsNullOrEmpty(CardNumber))
                return kind;
            if (string.Equals(AID, AID_HPA, StringComparison.OrdinalIgnoreCase))
                return kind + ".CH";
            if (string.Equals(AID, AID_QES, StringComparison.OrdinalIgnoreCase))
                return kind + ".QES";
            return kind;
        }
    }
}
