using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HBASMC;
using libInterface;
using libPCSC;
using libPCSC.pcscWrapper;
using libSmartCard;
using libSmartCard.UI;
using Xunit;

namespace Tests
{
    [Collection("card")]
    public class HbaTests : IDisposable
    {
        private readonly SmartCard_HBA_Base card;
        private readonly GlobalPins pins;
        private readonly mL german = new mL(Languages.German);
        private readonly Form form = new Form();

        /// <summary>
        /// xUnit creates a new instance for every test, so every test starts from the initial
        /// content of card.txt.
        /// </summary>
        public HbaTests(CardFixture fixture)
        {
            fixture.FreshCard();
            card = new SmartCard_HBA_Base(new pcscWrapperLocal(), CardFixture.ReaderName);
            pins = new GlobalPins(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "pins.xml"));
        }

        public void Dispose()
        {
            form.Dispose();
            card.Disconnect();
        }

        private static byte[] Ascii(string s) => HelperClass.StringToHexValues(s);

        /// <summary>
        /// Find searches all nested controls. Single throws when no control has the name or more
        /// than one does, so a renamed or duplicated control fails the test at once.
        /// </summary>
        private static T Get<T>(Control c, string name) where T : Control => (T)c.Controls.Find(name, true).Single();

        /// <summary>
        /// Showing the shared form creates the window handles of the control and its child
        /// controls.
        /// </summary>
        private T Open<T>(T c) where T : Control
        {
            form.Controls.Add(c);
            form.Show();
            return c;
        }

        /// <summary>Answers the PIN dialog and the message box that follows it; returns the box's title.</summary>
        private static Func<string> Answer(string old, string pin = null)
        {
            // The watcher thread fills this when the message box appears. The returned function
            // reads it after the click has returned.
            string title = null;
            // With pin null, the new and confirm boxes are left empty; the retry-counter reset
            // uses that case.
            DialogAnswer.Next<PinDialog>(d => { d.tbOld.Text = old; d.tbNew.Text = d.tbConfirm.Text = pin; d.bOK.PerformClick(); });
            DialogAnswer.MessageBox(f => title = f.Text);
            return () => title;
        }

        [Fact]
        public void ManageCardShowsCountersChangesAndUnlocks()
        {
            ucManageCard m = Open(new ucManageCard(german, pins) { Card = card });
            Assert.Equal("PIN.CH: Fehlbedienungszähler 3/3", Get<ucPinInfo>(m, "myPinInfo").Text);
            Assert.Equal("PUK.CH: Verwendungen 10/10", Get<ucPinInfo>(m, "myPukInfo").Text);
            Assert.Equal("80276883110000012345", Get<ucCardInfo>(m, "myCardInfo").CardNumber);
            Button change = Get<Button>(m, "bPinChange"), reset = Get<Button>(m, "bPinReset"), fbz = Get<Button>(m, "bPinFBZReset");
            Assert.Equal("PIN.CH ändern", change.Text);
            Assert.True(change.Visible && !reset.Visible);

            // Changes PIN.CH from 123456 to 24681357. The check below changes it back, which only
            // works if the new PIN was stored.
            Func<string> title = Answer("123456", "24681357");
            change.PerformClick();
            Assert.Equal("Erfolgreich", title());
            Assert.True(card.initPin(1, Ascii("24681357"), Ascii("123456")).Success);

            // In each call below the current PIN comes first and the new PIN second. Three wrong
            // PINs take the counter from 3/3 down to 0/3.
            for (int i = 0; i < 3; i++)
                card.initPin(1, Ascii("000000"), Ascii("111111"));
            // Assigning the card again refreshes the counters and the set of visible buttons.
            m.Card = card;
            Assert.Equal("PIN.CH: Fehlbedienungszähler 0/3", Get<ucPinInfo>(m, "myPinInfo").Text);
            Assert.True(reset.Visible && fbz.Visible && !change.Visible);

            // Unlocks with PUK 12345678 and sets the new PIN 11223344. That uses one PUK use, so
            // 10/10 becomes 9/10.
            title = Answer("12345678", "11223344");
            reset.PerformClick();
            Assert.Equal("Erfolgreich", title());
            Assert.Equal(3, card.getPinStatus(1).RetryCount);
            Assert.Equal("PUK.CH: Verwendungen 9/10", Get<ucPinInfo>(m, "myPukInfo").Text);

            // The retry counter alone: the PIN keeps its new value.
            for (int i = 0; i < 3; i++)
                card.initPin(1, Ascii("000000"), Ascii("111111"));
            m.Card = card;
            title = Answer("12345678");
            fbz.PerformClick();
            Assert.Equal("Erfolgreich", title());
            Assert.True(card.initPin(1, Ascii("11223344"), Ascii("123456")).Success);

            // A wrong PUK: the unlock fails with a message and costs a use.
            for (int i = 0; i < 3; i++)
                card.initPin(1, Ascii("000000"), Ascii("111111"));
            m.Card = card;
            title = Answer("87654321", "11223344");
            reset.PerformClick();
            Assert.Equal("Fehler", title());
            // PUK uses: 10 minus one for the reset, one for the counter reset and one for this
            // wrong PUK gives 7.
            Assert.Equal(7, card.getPinStatus(2).RetryCount);
        }

        [Fact]
        public void ManageCardActivatesTheNullPinOnItsTab()
        {
            ucManageCard m = Open(new ucManageCard(german, pins) { Card = card });
            // Tab 1 holds PIN.QES, which is still the null PIN on a fresh card.
            Get<TabControl>(m, "metroTabControlPins").SelectedIndex = 1;
            Assert.Equal("PIN.QES: Nullpin, bitte aktivieren", Get<ucPinInfo>(m, "myPinInfo").Text);
            Button change = Get<Button>(m, "bPinChange2");
            Assert.Equal("NULLPIN", change.Tag);
            Assert.Equal("PIN.QES aktivieren", change.Text);

            Func<string> title = Answer("000000", "13572468");
            change.PerformClick();
            Assert.Equal("Erfolgreich", title());
            // 0x81 is the PIN that the second tab manages.
            Assert.False(card.getPinStatus(0x81).NullPin);
            Assert.Equal("PIN.QES: Fehlbedienungszähler 3/3", Get<ucPinInfo>(m, "myPinInfo").Text);
            Assert.Null(change.Tag);
        }

        [Fact]
        public void ActivateCardChecksInputAndSetsTheFirstPin()
        {
            bool set = false;
            ucActivateCard a = Open(new ucActivateCard
            {
                Card = card, Pin1ID = 0x81, Pin2ID = 0x82, MinPinLength = 6, MaxPinLength = 8, MinPukLength = 8, MaxPukLength = 8,
                NullPin = Ascii("000000"), Event_OnPinSet = () => set = true
            });
            TextBox pin = Get<TextBox>(a, "mtbPin1"), check = Get<TextBox>(a, "mtbPin1Check"), puk = Get<TextBox>(a, "mtbPin2"), pukCheck = Get<TextBox>(a, "mtbPin2Check");
            Label status = Get<Label>(a, "mlStatus");
            Button activate = Get<Button>(a, "mtActivate");

            // The text goes through "1" first so that setting it to empty is a real change and the
            // status text updates.
            pin.Text = "1";
            pin.Text = "";
            Assert.Equal("Bitte geben sie eine Pin ein", status.Text);
            pin.Text = "135790";
            check.Text = "13579";
            Assert.Equal("Pins nicht identisch", status.Text);
            pin.Text = "13579";
            // Five digits is below MinPinLength 6.
            Assert.Equal("Pin zu kurz oder zu lang", status.Text);
            pin.Text = check.Text = "135790";
            Assert.True(activate.Enabled);

            // The optional second PIN: switched on, its boxes open and its checks apply.
            CheckBox second = Get<CheckBox>(a, "mtPuk");
            second.Checked = true;
            Assert.True(puk.Enabled);
            Assert.False(activate.Enabled);
            Assert.Equal("Bitte geben sie eine Puk ein", status.Text);
            puk.Text = pukCheck.Text = "1234";
            // Four digits is below MinPukLength 8.
            Assert.Equal("Puk zu kurz oder zu lang", status.Text);
            second.Checked = false;
            Assert.True(activate.Enabled && !puk.Enabled);

            activate.PerformClick();
            Assert.True(set);
            Assert.Equal("", status.Text);
            Assert.False(card.getPinStatus(0x81).NullPin);
            Assert.True(card.initPin(0x81, Ascii("135790"), Ascii("135791")).Success);

            set = false;
            // The PIN is no longer the null PIN 000000, so a second activation fails. The status
            // shows an error, yet Event_OnPinSet is still raised.
            activate.PerformClick();
            Assert.True(set);
            Assert.Equal("Beim freischalten der Karte trat ein Fehler auf!", status.Text);
        }

        [Fact]
        public void PlugInHandsOverTheScreens()
        {
            // This static setting is shared by every plug-in instance and has to be set before
            // Initialize.
            PlugInBase.myGlobals = pins;
            VersionInformation v = new VersionInformation("Test", 1, 0)
            {
                PathToConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config") + Path.DirectorySeparatorChar,
                LibMajorVersion = 1, TcosMajorVersion = 3, TcosMinorVersion = 1, Language = Languages.German,
                Applications = { new Applications(SmartCard_HBA_Base.AID_HPA, "HBA"), new Applications(SmartCard_HBA_Base.AID_QES, "QES") }
            };
            HBASMCPlugIn p = new HBASMCPlugIn();
            UserControl shown = null;
            NotifyShowEventArgs note = null;
            p.UserControlChanged += (s, e) => shown = e.Control;
            p.ShowNotify += (s, e) => note = e;
            Assert.True(p.Initialize(card, v));
            TreeNode top = p.TopNode;
            new TreeNode("root").Nodes.Add(top);
            Assert.Equal("HBA PIN-Verwaltung", top.Text);
            Assert.Equal(new[] { "PINs verwalten", "Karte aktivieren" }, top.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());

            Assert.True(p.NodeSelected(top.Nodes[HBASMCPlugIn.ManageNode]));
            Assert.IsType<ucManageCard>(shown);
            Assert.True(p.NodeSelected(top.Nodes[HBASMCPlugIn.ActivateNode]));
            ucActivateCard a = Assert.IsType<ucActivateCard>(shown);

            // The handed-over activation sets PIN.QES from the null PIN of the key configuration
            // and, switched on, PUK.QES as the second PIN.
            Open(a);
            // Activation through the plug-in: PIN.QES gets 246802 and, with the box checked,
            // PUK.QES gets 11223344.
            Get<TextBox>(a, "mtbPin1").Text = Get<TextBox>(a, "mtbPin1Check").Text = "246802";
            Get<CheckBox>(a, "mtPuk").Checked = true;
            Get<TextBox>(a, "mtbPin2").Text = Get<TextBox>(a, "mtbPin2Check").Text = "11223344";
            Get<Button>(a, "mtActivate").PerformClick();
            Assert.False(card.getPinStatus(0x81).NullPin);
            Assert.Equal("", Get<Label>(a, "mlStatus").Text);
            Assert.Equal(3, card.getPinStatus(0x81).RetryCount);
            // A reset with 11223344 only succeeds if that value was stored as the PUK.
            Assert.True(card.resetPin(0x81, Ascii("11223344"), null).Success);
            // After activating, the plug-in switches to the manage screen and raises an Info
            // notification.
            Assert.IsType<ucManageCard>(shown);
            Assert.Equal(NotifyImages.Info, note.Image);

            p.Language = Languages.English;
            p.updateLanguage();
            Assert.Equal("Manage PINs", top.Nodes[0].Text);
        }

        [Fact]
        public void HostShowsThePlugInAndItsScreen()
        {
            // Drops this test's connection before the host opens its own connection to the card.
            card.Disconnect();
            using (Host.MainForm host = new Host.MainForm(Languages.German))
            {
                host.Show();
                Assert.IsType<SmartCard_HBA_Base>(host.Card);
                // The plug-in's node sits under the first root node under the key "HBASMC".
                TreeNode plugin = host.Tree.Nodes[0].Nodes["HBASMC"];
                Assert.Equal(2, plugin.Nodes.Count);
                host.Tree.SelectedNode = plugin.Nodes[HBASMCPlugIn.ManageNode];
                Assert.IsType<ucManageCard>(host.View.Controls[0]);
                // Selecting the plug-in node itself shows the documentation view rather than a
                // screen.
                host.Tree.SelectedNode = plugin;
                Assert.IsType<ucDocView>(host.View.Controls[0]);
                host.Card.Disconnect();
            }
        }
    }
}
