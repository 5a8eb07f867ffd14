/*
 * A modal form asks for a current value and, when a new-value label is given, for a new value
 * typed twice. Clicking OK runs the static Check on each box and closes with DialogResult.OK only
 * when every check passes; otherwise it writes a German message into lMessage and stays open.
 * RuleResult keeps the outcome of the last OK click for the caller. A second form only shows a
 * message while the PIN is typed on the reader's pin pad, and the caller must close it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace libSmartCard.UI
{
    /// <summary>
    /// Modal PIN entry of UIFunctions: up to three masked boxes (current value, new PIN, new PIN
    /// again). OK checks the input rules first and stays open with a message while they fail.
    /// </summary>
    public class PinDialog : Form
    {
        public readonly TextBox tbOld = new TextBox();
        public readonly TextBox tbNew = new TextBox();
        public readonly TextBox tbConfirm = new TextBox();
        public readonly Button bOK = new Button();
        public readonly Button bCancel = new Button();
        public readonly Label lMessage = new Label();

        /// <summary>
        /// The length bounds are kept apart for the current value and the new value; digitsOnly
        /// applies to both.
        /// </summary>
        private readonly int oldMin, oldMax, newMin, newMax;
        private readonly bool digitsOnly;
        /// <summary>
        /// Set when newLabel is not null; it decides whether tbNew and tbConfirm are added to the
        /// form and checked.
        /// </summary>
        private readonly bool withNew;

        /// <summary>
        /// Starts as OK and is only set by Accept, so after Cancel without any OK click it still
        /// reads OK.
        /// </summary>
        public PinRuleReturnValue RuleResult { get; private set; } = PinRuleReturnValue.OK;

        /// <summary>oldLabel names the current value (PIN, PUK, transport PIN); newLabel null asks for no new PIN.</summary>
        public PinDialog(string title, string oldLabel, string newLabel, int oldMin, int oldMax, int newMin, int newMax, bool digitsOnly)
        {
            this.oldMin = oldMin; this.oldMax = oldMax; this.newMin = newMin; this.newMax = newMax;
            this.digitsOnly = digitsOnly;
            withNew = newLabel != null;
            Text = title;
            Name = "PinDialog";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            // The heights fit the rows: with a new PIN the rows start at 12, 42 and 72, the
            // message sits at 102 and the buttons end at 153 (below 190); without one they end at
            // 93 (below 110).
            ClientSize = new Size(360, withNew ? 190 : 110);
            int y = 12;
            AddRow(oldLabel, tbOld, "tbOld", ref y);
            if (withNew)
            {
                AddRow(newLabel, tbNew, "tbNew", ref y);
                AddRow(newLabel + " (Wiederholung)", tbConfirm, "tbConfirm", ref y);
            }
            lMessage.Name = "lMessage";
            lMessage.SetBounds(12, y, 336, 20);
            lMessage.ForeColor = Color.DarkRed;
            Controls.Add(lMessage);
            y += 26;
            bOK.Name = "bOK"; bOK.Text = "OK"; bOK.SetBounds(186, y, 75, 25);
            bCancel.Name = "bCancel"; bCancel.Text = "Abbrechen"; bCancel.SetBounds(273, y, 75, 25);
            // Cancel closes the form through its DialogResult without running Accept; bOK has
            // none, so only Accept decides whether the form closes.
            bCancel.DialogResult = DialogResult.Cancel;
            bOK.Click += (s, e) => Accept();
            Controls.Add(bOK);
            Controls.Add(bCancel);
            // Enter clicks bOK and so runs Accept; Esc cancels.
            AcceptButton = bOK;
            CancelButton = bCancel;
        }

        private void AddRow(string label, TextBox box, string name, ref int y)
        {
            Label l = new Label { Text = label };
            l.SetBounds(12, y + 3, 190, 20);
            box.Name = name;
            box.UseSystemPasswordChar = true;
            box.SetBounds(208, y, 140, 22);
            Controls.Add(l);
            Controls.Add(box);
            y += 30;
        }

        /// <summary>The input rules, checked in this order: empty, length, digits, repetition.</summary>
        public static PinRuleReturnValue Check(string pin, int min, int max, bool digitsOnly)
        {
            // The order decides which failure is reported: "12a" with min 6 gives TooShort, not
            // NotDigitsOnly, and an empty value gives Empty even when min is 0.
            if (string.IsNullOrEmpty(pin)) return PinRuleReturnValue.Empty;
            if (pin.Length < min) return PinRuleReturnValue.TooShort;
            if (pin.Length > max) return PinRuleReturnValue.TooLong;
            // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
            if (digitsOnly && !pin.All(char.IsDigit)) return PinRuleReturnValue.NotDigitsOnly;
            return PinRuleReturnValue.OK;
        }

        private void Accept()
        {
            // A failing current value stops the checks, so the message always refers to the first
            // box that fails.
            RuleResult = Check(tbOld.Text, oldMin, oldMax, digitsOnly);
            if (RuleResult == PinRuleReturnValue.OK && withNew)
            {
                RuleResult = Check(tbNew.Text, newMin, newMax, digitsOnly);
                // The boxes are compared only after the new value passes its own rules, so a short
                // new PIN reports TooShort even when the two boxes differ.
                if (RuleResult == PinRuleReturnValue.OK && tbNew.Text != tbConfirm.Text)
                    RuleResult = PinRuleReturnValue.NotIdentical;
            }
            switch (RuleResult)
            {
                case PinRuleReturnValue.OK:
                    // The caller of ShowDialog reads the values from the public text boxes after
                    // OK.
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                case PinRuleReturnValue.Empty: lMessage.Text = "Bitte geben Sie eine PIN ein."; break;
                case PinRuleReturnValue.TooShort: lMessage.Text = "Die PIN ist zu kurz."; break;
                case PinRuleReturnValue.TooLong: lMessage.Text = "Die PIN ist zu lang."; break;
                case PinRuleReturnValue.NotDigitsOnly: lMessage.Text = "Die PIN darf nur Ziffern enthalten."; break;
                case PinRuleReturnValue.NotIdentical: lMessage.Text = "Die neuen PINs sind nicht identisch."; break;
            }
        }
    }

    /// <summary>Shown while the PIN is entered on the reader's pin pad; closed by the caller.</summary>
    public class PinEnterPinPad : Form
    {
        public PinEnterPinPad(string message)
        {
            Text = "PIN";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // Without a control box or buttons the user cannot close this form; it closes only
            // from code.
            ControlBox = false;
            ClientSize = new Size(360, 80);
            Label l = new Label { Text = message, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
            Controls.Add(l);
        }
    }
}
