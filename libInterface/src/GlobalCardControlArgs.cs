using System;
using System.Collections.Specialized;

namespace libInterface
{
    /// <summary>
    /// A card-control event that a plug-in sends to the host and the host passes on to all
    /// plug-ins: the code and its parameters by name (PLUGIN, READER, MESSAGE, NODE, AID, PIN,
    /// PINNAME, GLOBALPIN).
    /// </summary>
    public class GlobalCardControlArgs : EventArgs
    {
        public ControlCode Event { get; }
        public NameValueCollection Params { get; } = new NameValueCollection();

        public GlobalCardControlArgs(ControlCode code)
        {
            Event = code;
        }

        private GlobalCardControlArgs With(string name, string value)
        {
            Params.Add(name, value ?? "");
            return this;
        }

        public static GlobalCardControlArgs ProgressStart(string PlugIn, string Reader) =>
            new GlobalCardControlArgs(ControlCode.ProgressStart).With("PLUGIN", PlugIn).With("READER", Reader);

        public static GlobalCardControlArgs ProgressStop(string PlugIn, string Reader) =>
            new GlobalCardControlArgs(ControlCode.ProgressEnd).With("PLUGIN", PlugIn).With("READER", Reader);

        public static GlobalCardControlArgs WaitCursorStart(string Message) =>
            new GlobalCardControlArgs(ControlCode.WaitCursorStart).With("MESSAGE", Message);

        public static GlobalCardControlArgs WaitCursorStop(string Message) =>
            new GlobalCardControlArgs(ControlCode.WaitCursorEnd).With("MESSAGE", Message);

        public static GlobalCardControlArgs ReloadPlugInControlCode(string PlugIn, string NodeName) =>
            new GlobalCardControlArgs(ControlCode.ReloadPlugIn).With("PLUGIN", PlugIn).With("NODE", NodeName);

        /// <summary>A PIN was entered; pin ids are two-digit hex text.</summary>
        public static GlobalCardControlArgs PinLogin(string PlugIn, string Reader, string AID, string PinID, string PinName, bool GlobalPin) =>
            new GlobalCardControlArgs(ControlCode.PinEntered).With("PLUGIN", PlugIn).With("READER", Reader).With("AID", AID)
                .With("PIN", PinID).With("PINNAME", PinName).With("GLOBALPIN", GlobalPin ? "TRUE" : "FALSE");
    }
}
