using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace libSmartCard.UI
{
    /// <summary>One PIN of the card: decimal id, the application holding it and its name.</summary>
    public class PinInfo
    {
        public string ID { get; set; }
        public string AID { get; set; }
        public string Name { get; set; }
        /// <summary>A global PIN lives in the MF and counts for every application.</summary>
        public bool GlobalPin { get; set; }
        /// <summary>Bounds for a new value of this PIN.</summary>
        public int MinLength { get; set; } = 6;
        public int MaxLength { get; set; } = 8;

        public byte IDAsByte => Convert.ToByte(ID);
    }

    /// <summary>
    /// The card's PINs from a pin configuration file:
    /// &lt;pins&gt;&lt;pin id="1" aid="D27600014601" name="PIN.CH" global="true" minlength="6" maxlength="8"/&gt;...&lt;/pins&gt;
    /// </summary>
    public class GlobalPins
    {
        public List<PinInfo> Pins { get; } = new List<PinInfo>();

        public GlobalPins(string configFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFile);
            foreach (XmlElement e in doc.SelectNodes("/pins/pin"))
            {
                PinInfo p = new PinInfo
                {
                    ID = e.GetAttribute("id"),
                    AID = e.GetAttribute("aid"),
                    Name = e.GetAttribute("name"),
                    GlobalPin = string.Equals(e.GetAttribute("global"), "true", StringComparison.OrdinalIgnoreCase)
                };
                if (e.HasAttribute("minlength")) p.MinLength = Convert.ToInt32(e.GetAttribute("minlength"));
                if (e.HasAttribute("maxlength")) p.MaxLength = Convert.ToInt32(e.GetAttribute("maxlength"));
                Pins.Add(p);
            }
        }

        /// <summary>The PIN whose decimal id has the same value ("01" finds id "1"), or null.</summary>
        public PinInfo getPinInfoByPinId(string id)
        {
            if (!int.TryParse(id, out int wanted))
                return null;
            foreach (PinInfo p in Pins)
                if (int.TryParse(p.ID, out int have) && have == wanted)
                    return p;
            return null;
        }
    }

    /// <summary>A plug-in hands a control to the host to show.</summary>
    public class UserControlChangedArgs : EventArgs
    {
        public UserControl Control { get; }

        public UserControlChangedArgs(UserControl control)
        {
            Control = control;
        }
    }

    /// <summary>Outcome of the input checks of a PIN dialog.</summary>
    public enum PinRuleReturnValue
    {
        OK,
        Empty,
        TooShort,
        TooLong,
        NotDigitsOnly,
        NotIdentical
    }
}
