using System;
using System.Linq;
using System.Windows.Forms;
using libInterface;
using libSmartCard;
using libSmartCard.UI;

namespace HBASMC
{
    /// <summary>
    /// The HBASMC plug-in the host loads: for a health-professional card (SmartCard_HBA_Base) a
    /// tree node with two children that hand over the PIN management and the card activation.
    /// </summary>
    public class HBASMCPlugIn : PlugInPin
    {
        public const string ManageNode = "manage";
        public const string ActivateNode = "activate";

        public HBASMCPlugIn()
            : base("HBASMC", "hbasmc_description", "HBASMC.rtf", "hbasmc_inactive", 10, "hba", 1, "PIN.CH", new mL(Languages.German))
        {
        }

        public override bool isCompatible() => myCard is SmartCard_HBA_Base;

        /// <summary>The HBA applications come with the card; there is nothing to install.</summary>
        public override bool isInstalled() => isCompatible();

        public override bool InstallApp() => false;

        public override bool UnInstallApp() => false;

        public override Type getType() => GetType();

        public override bool Initialize(SmartCard s, VersionInformation ver)
        {
            if (!base.Initialize(s, ver) || !isCompatible())
                return initialized = false;
            createStandardTopNode();
            addChildNode(myLanguage.getOrNot("hbasmc_manage"), ManageNode, imageString);
            addChildNode(myLanguage.getOrNot("hbasmc_activate"), ActivateNode, imageString);
            return true;
        }

        public override void updateLanguage()
        {
            base.updateLanguage();
            if (myTopNode == null)
                return;
            myTopNode.Nodes[ManageNode].Text = myLanguage.getOrNot("hbasmc_manage");
            myTopNode.Nodes[ActivateNode].Text = myLanguage.getOrNot("hbasmc_activate");
        }

        public override bool NodeSelected(TreeNode t)
        {
            if (base.NodeSelected(t))
                return true;
            if (!isDirectChild(t))
                return false;
            if (t.Name == ManageNode)
                throwUserControlChanged(this, new UserControlChangedArgs(new ucManageCard(myLanguage, myGlobals) { Card = myCard }));
            else if (t.Name == ActivateNode)
                throwUserControlChanged(this, new UserControlChangedArgs(ActivateCard()));
            else
                return false;
            return true;
        }

        /// <summary>
        /// Activation of the first PIN still at its null value (else the first PIN), with the PIN
        /// after it as the optional second PIN; lengths from GlobalPins, the null PIN from the key
        /// configuration of the PIN's application.
        /// </summary>
        private ucActivateCard ActivateCard()
        {
            int i = myGlobals.Pins.FindIndex(p => myCard.getPinStatus(p.IDAsByte).NullPin);
            PinInfo pin = myGlobals.Pins[Math.Max(i, 0)];
            PinInfo second = myGlobals.Pins.ElementAtOrDefault(Math.Max(i, 0) + 1) ?? pin;
            KeyInfo key = KeyInfo.getKeyConfiguration(v)?.FirstOrDefault(k => string.Equals(k.Aid, pin.AID, StringComparison.OrdinalIgnoreCase));
            ucActivateCard activate = new ucActivateCard
            {
                Card = myCard,
                Pin1ID = pin.IDAsByte,
                Pin2ID = second.IDAsByte,
                MinPinLength = pin.MinLength,
                MaxPinLength = pin.MaxLength,
                MinPukLength = second.MinLength,
                MaxPukLength = second.MaxLength,
                NullPin = SBConvert.HexStringToByte(key?.NullPinString)
            };
            // The control reports every attempt; only a PIN that left its null value counts as set,
            // otherwise its error text stays in view.
            activate.Event_OnPinSet = () =>
            {
                if (myCard.getPinStatus(pin.IDAsByte).NullPin)
                    return;
                throwInfoNotify(this, myLanguage.getOrNot("hbasmc_pinset"), Text);
                throwUserControlChanged(this, new UserControlChangedArgs(new ucManageCard(myLanguage, myGlobals) { Card = myCard }));
            };
            return activate;
        }
    }
}
