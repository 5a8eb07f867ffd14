using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using HBASMC;
using libInterface;
using libPCSC.pcscWrapper;
using libSmartCard;
using libSmartCard.UI;

namespace Host
{
    /// <summary>
    /// Example host: the part of the host program that the plug-ins need. It finds the first
    /// reader with a card, builds VersionInformation and GlobalPins from the files beside the
    /// program, shows the plug-ins' nodes, the controls they hand over and their notifications,
    /// and passes card-control events on to all plug-ins.
    /// </summary>
    public class MainForm : Form
    {
        public readonly TreeView Tree = new TreeView { Dock = DockStyle.Left, Width = 260, HideSelection = false };
        public readonly Panel View = new Panel { Dock = DockStyle.Fill };
        public readonly List<PlugInBase> PlugIns = new List<PlugInBase>();
        public SmartCard Card { get; }
        private readonly ucNotify notify;

        public MainForm(Languages language)
        {
            Text = "Smart-card toolkit";
            Width = 900;
            Height = 600;
            // View (Fill) is added before Tree (Left). WinForms docks the last-added control
            // first, so Tree takes its strip and View fills the rest.
            Controls.Add(View);
            Controls.Add(Tree);
            notify = new ucNotify(this);
            Controls.Add(notify);

            Card = ConnectFirstCard();
            // Without a card only this node is shown and no plug-in is loaded.
            TreeNode root = Tree.Nodes.Add("root", Card == null ? "keine Karte gefunden" : Card.Reader);
            if (Card == null)
                return;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            VersionInformation version = new VersionInformation("Host", 1, 0)
            {
                PathToConfig = Path.Combine(baseDir, "config") + Path.DirectorySeparatorChar,
                PathToDocumentation = Path.Combine(baseDir, "doc") + Path.DirectorySeparatorChar,
                Language = language,
                LibMajorVersion = typeof(SmartCard).Assembly.GetName().Version.Major,
                LibMinorVersion = typeof(SmartCard).Assembly.GetName().Version.Minor,
                TcosMajorVersion = Card.getMajorVersion(),
                TcosMinorVersion = Card.getMinorVersion()
            };
            // Only applications that answer the select are listed, and the AID also serves as the
            // name.
            foreach (string aid in new[] { SmartCard_HBA_Base.AID_HPA, SmartCard_HBA_Base.AID_QES })
                if (Card.SelectApplicationbyAppID(aid).Success)
                    version.Applications.Add(new Applications(aid, aid));
            PlugInBase.myGlobals = new GlobalPins(version.PathToConfig + "pins.xml");

            PlugIns.Add(new HBASMCPlugIn());
            foreach (PlugInBase p in PlugIns)
            {
                p.UserControlChanged += (s, e) => Show(e.Control);
                p.ShowNotify += (s, e) => ShowNotify(e);
                // A card-control event of one plug-in reaches every plug-in, its sender too.
                p.GlobalCardControl += (s, e) => PlugIns.ForEach(x => x.GlobalCardControlEvent(e));
                // A plug-in whose Initialize fails still appears, as its DisabledNode.
                root.Nodes.Add(p.Initialize(Card, version) ? p.TopNode : p.DisabledNode);
            }
            root.ExpandAll();
            Tree.AfterSelect += (s, e) =>
            {
                // The first plug-in that claims the node ends the search.
                foreach (PlugInBase p in PlugIns)
                    if (p.NodeSelected(e.Node))
                        break;
            };
        }

        /// <summary>The first reader holding a card; HBA cards get SmartCard_HBA_Base.</summary>
        private static SmartCard ConnectFirstCard()
        {
            pcscWrapperLocal pcsc = new pcscWrapperLocal();
            nuint ctx = pcsc.EstablishContext();
            string reader = null;
            foreach (string r in pcsc.ListReaders(ctx) ?? new string[0])
                if (reader == null && pcsc.ReaderValidCard(ctx, r))
                    reader = r;
            // This context only serves to find the reader; each SmartCard gets its own wrapper.
            pcsc.ReleaseContext(ctx);
            if (reader == null)
                return null;
            SmartCard_HBA_Base hba = new SmartCard_HBA_Base(new pcscWrapperLocal(), reader);
            // A card without the HPA application is disconnected and reopened as a plain
            // SmartCard.
            if (hba.SelectApplicationbyAppID(SmartCard_HBA_Base.AID_HPA).Success)
                return hba;
            hba.Disconnect();
            return new SmartCard(new pcscWrapperLocal(), reader);
        }

        private void Show(UserControl c)
        {
            View.Controls.Clear();
            c.Dock = DockStyle.Fill;
            View.Controls.Add(c);
        }

        private void ShowNotify(NotifyShowEventArgs e)
        {
            // One notification is shown at a time; the others wait in the queue.
            if (notify.isShowing)
                notify.Queue(e.Header, e.Message, e.Image, e.Duration);
            else
                notify.Show(e.Header, e.Message, e.Image, e.Duration);
        }
    }
}
