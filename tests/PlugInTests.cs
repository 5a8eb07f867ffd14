/*
 * A minimal PlugInPin, TestPlugIn, is used to test plug-in behaviour. The tests cover version
 * checks, the tree node and its language texts, the views raised through UserControlChanged,
 * notify and card-control events, and PIN login shared between plug-ins. PlugInTests loads a
 * two-entry PIN table into the static PlugInBase.myGlobals before each test. ControlTests drives
 * the notify, parameter, install and documentation controls and the message and version helpers.
 * Dialogs are answered in advance through DialogAnswer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using libInterface;
using libPCSC.pcscWrapper;
using libSmartCard;
using libSmartCard.UI;
using Xunit;

namespace Tests
{
    /// <summary>The smallest plug-in: a PlugInPin on PIN.CH whose install state a test sets.</summary>
    public class TestPlugIn : PlugInPin
    {
        /// <summary>
        /// Tests set these fields to change what isInstalled and isCompatible report.
        /// </summary>
        public bool Installed = true;
        public bool Compatible = true;

        public TestPlugIn() : this(new mL(Languages.German)) { }
        public TestPlugIn(mL language) : base("TestPlugIn", "pin_enter", "doc.rtf", "nullpin", 5, "img", 1, "PIN.CH", language) { }

        /// <summary>
        /// This sets the minimum library minor version that Initialize checks against.
        /// </summary>
        public int MinMinor { set => MinLibMinor = value; }

        public override bool isCompatible() => Compatible;
        public override bool isInstalled() => Installed;
        /// <summary>
        /// Install sets the flag and reports true. Uninstall clears it and also reports true,
        /// through !false.
        /// </summary>
        public override bool InstallApp() => Installed = true;
        public override bool UnInstallApp() => !(Installed = false);
        public override Type getType() => GetType();

        /// <summary>
        /// Two children are added with the same key, and the test expects one node under the top
        /// node.
        /// </summary>
        public TreeNode Build()
        {
            createStandardTopNode();
            addChildNode("Child", "child", "img");
            addChildNode("Child", "child", "img");
            return TopNode;
        }
    }

    [Collection("card")]
    public class PlugInTests : IDisposable
    {
        private readonly SmartCard card;
        private readonly VersionInformation version = CertCard.Version();

        public PlugInTests(CardFixture fixture)
        {
            fixture.FreshCard();
            // The PIN table has PIN.CH as id 1 (global) and PIN.QES as id 129, which is 0x81. It
            // is written to a temporary file that is deleted right after loading.
            card = new SmartCard_HBA_Base(new pcscWrapperLocal(), CardFixture.ReaderName);
            string pins = Path.GetTempFileName();
            File.WriteAllText(pins, "<pins><pin id=\"1\" aid=\"D27600014601\" name=\"PIN.CH\" global=\"true\"/><pin id=\"129\" aid=\"D27600006601\" name=\"PIN.QES\"/></pins>");
            PlugInBase.myGlobals = new GlobalPins(pins);
            File.Delete(pins);
        }

        public void Dispose() => card.Disconnect();

        /// <summary>
        /// This searches depth first and returns the control itself if it is a T, otherwise the
        /// first T among its descendants, or null.
        /// </summary>
        private static T Find<T>(Control c) where T : Control =>
            c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null);

        [Fact]
        public void InitialiseNodesAndViews()
        {
            // Initialize fails with no card and for library major version 0.
            TestPlugIn p = new TestPlugIn { MinMinor = 2 };
            Assert.False(p.Initialize(null, version));
            version.LibMajorVersion = 0;
            Assert.False(p.Initialize(card, version));
            // Library 1.0 is older than the 1.2 asked for, 2.0 is newer.
            version.LibMajorVersion = 1;
            Assert.False(p.Initialize(card, version));
            version.LibMajorVersion = 2;
            Assert.True(p.Initialize(card, version));
            Assert.True(p.Initialized);

            // Only one child exists although Build added two.
            TreeNode top = p.Build();
            Assert.Single(top.Nodes);
            // The tooltip follows the language object, German first and then English after
            // updateLanguage.
            Assert.Equal("%%% eingeben", top.ToolTipText);
            p.Language = Languages.English;
            p.updateLanguage();
            Assert.Equal("Enter %%%", top.ToolTipText);
            // The AID is matched without regard to case. Id 2 is not in the table, so the plain
            // name "PIN" is returned.
            Assert.Equal("PIN.CH", p.GetPinName(1, "d27600014601"));
            Assert.Equal("PIN", p.GetPinName(2, "d27600014601"));

            // Every view the plug-in shows is collected, so shown.Last() is the newest.
            List<UserControl> shown = new List<UserControl>();
            p.UserControlChanged += (s, e) => shown.Add(e.Control);
            TreeNode root = new TreeNode("root");
            root.Nodes.Add(top);
            // The top node is handled and shows a text view, which says documentation is
            // unsupported on Unix. The child node is not handled.
            Assert.True(p.NodeSelected(top));
            Assert.False(p.NodeSelected(top.Nodes[0]));
            Assert.Contains("Unix", Find<RichTextBox>(shown.Last()).Text);

            // The disabled node is attached to a parent before selecting it. It shows the
            // translated "Null PIN" text.
            TreeNode disabled = p.DisabledNode;
            new TreeNode("root").Nodes.Add(disabled);
            Assert.True(p.NodeSelected(disabled));
            Assert.Contains("Null PIN", Find<RichTextBox>(shown.Last()).Text);
            // A language change keeps the text that was set, as there is no file to load again.
            ((ucDocView)shown.Last()).updateLanguage(Languages.English);
            Assert.Contains("Null PIN", Find<RichTextBox>(shown.Last()).Text);
            // A plug-in without language object shows its own texts.
            TestPlugIn bare = new TestPlugIn(null);
            bare.UserControlChanged += (s, e) => shown.Add(e.Control);
            new TreeNode("root").Nodes.Add(bare.DisabledNode);
            Assert.True(bare.NodeSelected(bare.DisabledNode));
            Assert.EndsWith("nullpin", Find<RichTextBox>(shown.Last()).Text);
            // The bare plug-in's view is dropped so the count below holds only p's views.
            shown.RemoveAt(shown.Count - 1);

            // An uninstalled plug-in shows a view with a tool strip, giving three views in all.
            p.Installed = false;
            Assert.True(p.NodeSelected(top));
            Assert.True(Find<ToolStrip>(shown.Last()).Items.Cast<ToolStripItem>().Count(i => i.Available) >= 1);
            Assert.Equal(3, shown.Count);

            List<NotifyShowEventArgs> notes = new List<NotifyShowEventArgs>();
            List<GlobalCardControlArgs> controls = new List<GlobalCardControlArgs>();
            p.ShowNotify += (s, e) => notes.Add(e);
            p.GlobalCardControl += (s, e) => controls.Add(e);
            // An error note lasts 5000 ms and an info note 2500 ms.
            p.throwErrorNotify(p, "bad", "head");
            p.throwInfoNotify(p, new[] { "a", "b" }, "head");
            Assert.Equal(new[] { NotifyImages.Error, NotifyImages.Info }, notes.Select(n => n.Image).ToArray());
            Assert.Equal(new[] { 5000, 2500 }, notes.Select(n => n.Duration).ToArray());
            // ProgressStart sends the reader name as READER, and ReloadPlugin sends the node key
            // as NODE.
            p.ProgressStart();
            p.ReloadPlugin("child");
            Assert.Equal(ControlCode.ProgressStart, controls[0].Event);
            Assert.Equal(CardFixture.ReaderName, controls[0].Params.Get("READER"));
            Assert.Equal("child", controls[1].Params.Get("NODE"));

            // DeActivate clears the top node.
            p.DeActivate();
            Assert.Null(p.TopNode);
        }

        [Fact]
        public void PinLoginIsSharedThroughCardControlEvents()
        {
            TestPlugIn p = new TestPlugIn();
            TestPlugIn other = new TestPlugIn();
            Assert.True(p.Initialize(card, version));
            Assert.True(other.Initialize(card, version));
            List<GlobalCardControlArgs> sent = new List<GlobalCardControlArgs>();
            // Forwarding p's events to the other plug-in acts like a host passing card control
            // events between them.
            p.GlobalCardControl += (s, e) => { sent.Add(e); other.GlobalCardControlEvent(e); };

            // The queued handler fills the next PIN dialog with 123456 and confirms it.
            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = "123456"; d.bOK.PerformClick(); });
            // A successful login sends one PinEntered event with PIN "01", and the other plug-in
            // then counts as logged in too. A second call returns true without any dialog queued.
            Assert.True(p.PinEnterIfNeeded());
            Assert.True(p.LoggedIn);
            Assert.Equal(ControlCode.PinEntered, sent.Single().Event);
            Assert.Equal("01", sent[0].Params.Get("PIN"));
            Assert.True(other.LoggedIn);
            Assert.True(p.PinEnterIfNeeded());

            // A card status change clears the login.
            other.GlobalCardControlEvent(new GlobalCardControlArgs(ControlCode.CardStatusChanged));
            Assert.False(other.LoggedIn);

            // A PIN still at its null value is not asked for.
            string text = null;
            DialogAnswer.MessageBox(f => text = f.GetType().Name);
            // Switching to PIN 0x81 logs out. Instead of a PIN dialog, a message box appears.
            p.changePin(0x81, "PIN.QES");
            Assert.False(p.LoggedIn);
            Assert.False(p.PinEnterIfNeeded());
            Assert.NotNull(text);

            // A PIN missing from the pin table is asked for under the plug-in's own name.
            p.changePin(0x02, "PUK.CH");
            DialogAnswer.Next<PinDialog>(d => { text = d.Text; d.Close(); });
            Assert.False(p.PinEnterIfNeeded());
            // The title comes from the German text with the name PUK.CH.
            Assert.Equal("PUK.CH eingeben", text);
            // Without a pin pad the pin-pad dialog closes by itself, also when the login ends
            // before the dialog is up (most tries here).
            bool leftOpen = false;
            // With UsePinPad set, each try opens the pin-pad dialog. No queued handler runs,
            // because the dialog closes before or as soon as it is up.
            version.UsePinPad = true;
            for (int i = 0; i < 3; i++)
            {
                DialogAnswer.Next<PinEnterPinPad>(d => { leftOpen = true; d.Close(); });
                Assert.False(p.PinEnterIfNeeded());
            }
            Assert.False(leftOpen);
        }
    }

    public class ControlTests
    {
        /// <summary>
        /// This processes window messages in 20 ms steps until the condition holds, for at most 200
        /// steps, about 4 s.
        /// </summary>
        private static void Pump(Func<bool> until)
        {
            for (int i = 0; i < 200 && !until(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void NotifyShowsAndQueues()
        {
            using (Form f = new Form())
            {
                ucNotify n = new ucNotify(f);
                f.Controls.Add(n);
                f.Show();
                n.Show("first", new[] { "a", "b", "c" }, NotifyImages.Warning, 100);
                Assert.True(n.isShowing && n.Visible);
                // The height grows with the lines: three lines give 40 + 13 × 3 = 79.
                Assert.Equal(40 + 13 * 3, n.Height);
                // The queued message replaces the header after the first one's 100 ms run out. The
                // control then hides once nothing is left.
                n.Queue("second", new[] { "x" }, NotifyImages.Ok, 100);
                Label header = n.Controls.OfType<Label>().First();
                Pump(() => header.Text == "second");
                Assert.Equal("second", header.Text);
                Pump(() => !n.isShowing);
                Assert.False(n.Visible);
            }
        }

        [Fact]
        public void ParamsViewCopiesAndSaves()
        {
            using Form form = new Form();
            // The key params_iColHeader1 is shown as its German text, and the bool value is shown
            // as "True".
            ucParamsView v = new ucParamsView("params_menu_copy", new mL(Languages.German));
            form.Controls.Add(v);
            form.Show();
            v.addKey("params_iColHeader1", "0A0B");
            v.addKey("Flag", true);
            DataGridView grid = v.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<DataGridView>().First();
            Assert.Equal(new object[] { "Beschreibung", "0A0B" }, new[] { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value });
            ContextMenuStrip menu = grid.ContextMenuStrip;
            ToolStripItem copy = menu.Items[0], save = menu.Items[1], binary = menu.Items[2];

            // Save is enabled for any row. Binary save is enabled for the hex value 0A0B but not
            // for "True".
            grid.ClearSelection();
            grid.Rows[1].Selected = true;
            menu.Show(grid, 0, 0);
            Assert.Equal("True", grid.SelectedRows[0].Cells[1].Value);
            Assert.True(save.Enabled);
            Assert.False(binary.Enabled);
            menu.Close();
            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            menu.Show(grid, 0, 0);
            Assert.True(binary.Enabled);
            menu.Close();

            Assert.True(copy.Enabled);
            string text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"), bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            // Each save dialog is answered with its own path. Save writes the value text, and
            // binary save writes the bytes 0A 0B.
            DialogAnswer.File(text);
            save.PerformClick();
            DialogAnswer.File(bin);
            binary.PerformClick();
            Assert.Equal("0A0B", File.ReadAllText(text));
            Assert.Equal(new byte[] { 0x0A, 0x0B }, File.ReadAllBytes(bin));
            File.Delete(text);
            File.Delete(bin);
        }

        [Fact]
        public void DocViewInstallAndMessages()
        {
            // The install button installs a compatible plug-in. It leaves an incompatible one
            // uninstalled.
            TestPlugIn p = new TestPlugIn { Installed = false };
            ucInstall install = new ucInstall("Install", new mL(Languages.German), p);
            install.Controls.OfType<Button>().First().PerformClick();
            Assert.True(p.Installed);
            p.Installed = false;
            p.Compatible = false;
            install.Controls.OfType<Button>().First().PerformClick();
            Assert.False(p.Installed);

            UserControl caller = new UserControl();
            // The back button raises UserControlChanged with the control that opened the view.
            ucDocView doc = new ucDocView("Doc", caller, null, new mL(Languages.English));
            UserControl back = null;
            doc.UserControlChanged += (s, e) => back = e.Control;
            ToolStripItem bBack = doc.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<ToolStrip>().First()
                .Items.Cast<ToolStripItem>().First(i => i.Available);
            bBack.PerformClick();
            Assert.Same(caller, back);
            // On Unix, LoadFile replaces the earlier text with the unsupported message, even for a
            // missing file.
            doc.setString("plain");
            doc.LoadFile("/no/such/file.rtf");
            Assert.Equal("Viewing the documentation is not supported on Unix!", doc.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<RichTextBox>().First().Text);

            string title = null;
            // The message box title is the code's name.
            DialogAnswer.MessageBox(f => title = f.Text);
            showMessage.Error(Codes.ReaderNotConnected);
            Assert.Equal("ReaderNotConnected", title);

            // isECC is true for TCOS 3.4 and false for 3.3. Added applications are found by AID
            // and by name.
            VersionInformation v = new VersionInformation("x", 1, 2) { TcosMajorVersion = 3, TcosMinorVersion = 4 };
            Assert.True(v.isECC);
            v.TcosMinorVersion = 3;
            Assert.False(v.isECC);
            v.Applications.Add(new Applications("D27600014601", "HBA"));
            Assert.True(v.ContainsAID("D27600014601") && v.ContainsApplicationName("HBA"));
            Assert.Equal("//", VersionInformation.Separator);
        }
    }
}
