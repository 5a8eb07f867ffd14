/*
 * Collects a first PIN and optionally a second one, checks them as the user types, and writes them
 * to a smart card when Activate is clicked. The host sets the card, length bounds, current PIN and
 * IDs through write-only properties before any click. checkData gates the Activate button and runs
 * again on every change to the four PIN boxes and on each toggle of mtPuk. On click, initPin sets
 * the first PIN, and resetPin may set the second one using the new first PIN. The status label
 * then shows the outcome and Event_OnPinSet is raised.
 */
using System;
using System.Windows.Forms;
using libSmartCard;
using libPCSC;

namespace HBASMC
{
    /// <summary>
    /// Panel that sets the first PIN from the value passed in NullPin and, when enabled, a second
    /// PIN derived from the first. Card, lengths and IDs must be set before Activate is clicked.
    /// </summary>
    public class ucActivateCard : UserControl
    {
        /// <summary>
        /// While this is null, clicking Activate makes no card call, changes no status text and
        /// raises no event.
        /// </summary>
        private SmartCard myCard = null;
        /// <summary>
        /// The length bounds stay 0 until set. With a maximum of 0, a 4-character PIN fails 4 &gt;
        /// 0, so Activate can never be enabled.
        /// </summary>
        private int minPinLength;
        private int maxPinLength;
        private int minPukLength;
        private int maxPukLength;
        /// <summary>
        /// Current PIN value handed to initPin as the old value; the new first PIN replaces it.
        /// </summary>
        private byte[] bNullPin;
        /// <summary>
        /// Used as the first argument to initPin.
        /// </summary>
        private byte bPinID;
        /// <summary>
        /// Filled through Pin2ID and used as the ID for resetPin.
        /// </summary>
        private byte bPukID;

        public delegate void OnPinSetHandler();
        /// <summary>
        /// Raised after every activation attempt with a card present, whether it succeeded or
        /// failed.
        /// </summary>
        public OnPinSetHandler Event_OnPinSet;

        private System.ComponentModel.IContainer components = null;
        private ucCardInfo ucCardInfo1;
        private Panel metroPanel1;
        private TextBox mtbPin1;
        private TextBox mtbPin1Check;
        private Label metroLabel2;
        private Label mlPin;
        private CheckBox mtPuk;
        private Panel metroPanel2;
        private Label metroLabel3;
        private TextBox mtbPin2;
        private TextBox mtbPin2Check;
        private Label metroLabel4;
        private Button mtActivate;
        private Label metroLabel1;
        private Label metroLabel5;
        private Label mlStatus;

        public ucActivateCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Write-only; the control never reads a card back out through this property.
        /// </summary>
        public SmartCard Card
        {
            set
            {
                myCard = value;
            }
        }

        public int MinPinLength
        {
            set
            {
                minPinLength = value;
            }
        }


        public int MaxPinLength
        {
            set
            {
                maxPinLength = value;
            }
        }

        public int MinPukLength
        {
            set
            {
                minPukLength = value;
            }
        }

        public int MaxPukLength
        {
            set
            {
                maxPukLength = value;
            }
        }

        /// <summary>
        /// The array reference is stored as given, so later changes the caller makes to its
        /// contents reach initPin.
        /// </summary>
        public byte[] NullPin
        {
            set
            {
                bNullPin = value;
            }
        }

        public byte Pin1ID
        {
            set
            {
                bPinID = value;
            }
        }

        public byte Pin2ID
        {
            set
            {
                bPukID = value;
            }
        }

        /// <summary>
        /// Toggling clears both second-PIN boxes so stale input never passes checkData after a
        /// switch.
        /// </summary>
        private void mtPuk_CheckedChanged(object sender, EventArgs e)
        {
            // Both boxes follow the toggle's checked state.
            mtbPin2.Enabled = mtPuk.Checked;
            mtbPin2Check.Enabled = mtPuk.Checked;
            // Clearing the text also raises TextChanged on these boxes, so checkData already runs
            // before the explicit call below.
            mtbPin2.Text = "";
            mtbPin2Check.Text = "";
            // This call is still needed when the boxes were already empty, because the toggle
            // changes which rules apply. For example, unchecking with a valid first PIN enables
            // Activate again.
            checkData();
        }

        /// <summary>
        /// Always returns true, so the error branch in mtActivate_Click depends only on cR.Success.
        /// </summary>
        private bool changeCR()
        {
            return true;
        }

        private void mtActivate_Click(object sender, EventArgs e)
        {
            if(myCard != null)
            {
                // Both PIN texts go through HelperClass.StringToHexValues before reaching the
                // card.
                CardResponse cR = myCard.initPin(bPinID,bNullPin,HelperClass.StringToHexValues(mtbPin1.Text));
                // The second PIN is set only after initPin succeeds; resetPin uses the new first
                // PIN as its old value.
                if(cR.Success&&mtPuk.Checked)
                {
                    // Arguments are the second ID, the new first PIN as the old value and the
                    // second PIN as the new value.
                    cR =myCard.resetPin(bPukID,HelperClass.StringToHexValues(mtbPin1.Text),HelperClass.StringToHexValues(mtbPin2.Text));
                }
                // cR holds the last call made, so a failed resetPin also shows the error even
                // though the first PIN is already set.
                if (!cR.Success || !changeCR())
                {
                    mlStatus.Text = "Beim freischalten der Karte trat ein Fehler auf!";
                }
                else
                {
                    // A success clears the error of an earlier attempt.
                    mlStatus.Text = "";
                }
                // Reached after both success and failure, so subscribers must check the card state
                // themselves.
                if (Event_OnPinSet != null)
                {
                    Event_OnPinSet.Invoke();
                }
            }
        }

        /// <summary>
        /// Re-run on every keystroke in any of the four boxes; disables Activate first so any early
        /// return leaves it off.
        /// </summary>
        private void checkData()
        {
            mtActivate.Enabled = false;
            if (mtbPin1.Text.Equals(""))
            {
                mlStatus.Text = "Bitte geben sie eine Pin ein";
                return;
            }

            // string.Equals is an ordinal, case-sensitive comparison, so "ab" and "AB" do not
            // match.
            if (!mtbPin1.Text.Equals(mtbPin1Check.Text))
            {
                mlStatus.Text = "Pins nicht identisch";
                return;
            }

            // Length bounds are inclusive; with min 6 and max 8, lengths 6, 7 and 8 pass.
            if (mtbPin1.Text.Length < minPinLength || mtbPin1.Text.Length > maxPinLength)
            {
                mlStatus.Text = "Pin zu kurz oder zu lang";
                return;
            }

            // The second-PIN checks run only while mtPuk is checked, with their own length bounds.
            if (mtPuk.Checked)
            {
               

                // An empty second PIN is reported even when the minimum second-PIN length is 0.
                if (mtbPin2.Text.Equals(""))
                {
                    mlStatus.Text = "Bitte geben sie eine Puk ein";
                    return;
                }

                if (!mtbPin2.Text.Equals(mtbPin2Check.Text))
                {
                    mlStatus.Text = "Puks nicht identisch";
                    return;
                }

                // Length counts the characters typed, which is not necessarily the length after
                // the text is converted for the card.
                if (mtbPin2.Text.Length < minPukLength || mtbPin2.Text.Length > maxPukLength)
                {
                    mlStatus.Text = "Puk zu kurz oder zu lang";
                    return;
                }
            }


            // Reached only when every check above has passed.
            mtActivate.Enabled = true;
            mlStatus.Text = "";
        }

        /// <summary>
        /// Shared TextChanged handler for all four PIN boxes.
        /// </summary>
        private void mtbPin1_TextChanged(object sender, EventArgs e)
        {
            checkData();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and connects all handlers. The second-PIN boxes start disabled to
        /// match the unchecked mtPuk, and Activate starts disabled until checkData passes. All four
        /// PIN boxes share mtbPin1_TextChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this.metroPanel1 = new Panel();
            this.mlPin = new Label();
            this.mtbPin1 = new TextBox();
            this.mtbPin1Check = new TextBox();
            this.metroLabel2 = new Label();
            this.mtPuk = new CheckBox();
            this.metroPanel2 = new Panel();
            this.metroLabel5 = new Label();
            this.metroLabel3 = new Label();
            this.mtbPin2 = new TextBox();
            this.mtbPin2Check = new TextBox();
            this.metroLabel4 = new Label();
            this.mtActivate = new Button();
            this.metroLabel1 = new Label();
            this.mlStatus = new Label();
            this.ucCardInfo1 = new ucCardInfo();
            this.metroPanel1.SuspendLayout();
            this.metroPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // metroPanel1
            // 
            this.metroPanel1.Controls.Add(this.mlPin);
            this.metroPanel1.Controls.Add(this.mtbPin1);
            this.metroPanel1.Controls.Add(this.mtbPin1Check);
            this.metroPanel1.Controls.Add(this.metroLabel2);
            this.metroPanel1.Location = new System.Drawing.Point(3, 40);
            this.metroPanel1.Name = "metroPanel1";
            this.metroPanel1.Size = new System.Drawing.Size(296, 106);
            this.metroPanel1.TabIndex = 1;
            // 
            // mlPin
            // 
            this.mlPin.AutoSize = true;
            this.mlPin.Location = new System.Drawing.Point(45, 28);
            this.mlPin.Name = "mlPin";
            this.mlPin.Size = new System.Drawing.Size(31, 13);
            this.mlPin.TabIndex = 7;
            this.mlPin.Text = "Pin 1";
            // 
            // mtbPin1
            // 
            this.mtbPin1.Location = new System.Drawing.Point(101, 15);
            this.mtbPin1.Name = "mtbPin1";
            this.mtbPin1.Size = new System.Drawing.Size(190, 20);
            this.mtbPin1.TabIndex = 6;
            this.mtbPin1.TextChanged += new EventHandler(this.mtbPin1_TextChanged);
            // 
            // mtbPin1Check
            // 
            this.mtbPin1Check.Location = new System.Drawing.Point(101, 62);
            this.mtbPin1Check.Name = "mtbPin1Check";
            this.mtbPin1Check.Size = new System.Drawing.Size(190, 20);
            this.mtbPin1Check.TabIndex = 5;
            this.mtbPin1Check.TextChanged += new EventHandler(this.mtbPin1_TextChanged);
            // 
            // metroLabel2
            // 
            this.metroLabel2.AutoSize = true;
            this.metroLabel2.Location = new System.Drawing.Point(12, 68);
            this.metroLabel2.Name = "metroLabel2";
            this.metroLabel2.Size = new System.Drawing.Size(67, 13);
            this.metroLabel2.TabIndex = 3;
            this.metroLabel2.Text = "Wiederholen";
            // 
            // mtPuk
            // 
            this.mtPuk.Appearance = Appearance.Button;
            this.mtPuk.AutoSize = true;
            this.mtPuk.BackColor = System.Drawing.Color.SteelBlue;
            this.mtPuk.ForeColor = System.Drawing.Color.White;
            this.mtPuk.Location = new System.Drawing.Point(18, 8);
            this.mtPuk.Name = "mtPuk";
            this.mtPuk.Size = new System.Drawing.Size(80, 23);
            this.mtPuk.TabIndex = 9;
            this.mtPuk.Text = "Aus";
            this.mtPuk.UseVisualStyleBackColor = false;
            this.mtPuk.CheckedChanged += new EventHandler(this.mtPuk_CheckedChanged);
            // 
            // metroPanel2
            // 
            this.metroPanel2.Controls.Add(this.metroLabel5);
            this.metroPanel2.Controls.Add(this.mtPuk);
            this.metroPanel2.Controls.Add(this.metroLabel3);
            this.metroPanel2.Controls.Add(this.mtbPin2);
            this.metroPanel2.Controls.Add(this.mtbPin2Check);
            this.metroPanel2.Controls.Add(this.metroLabel4);
            this.metroPanel2.Location = new System.Drawing.Point(325, 3);
            this.metroPanel2.Name = "metroPanel2";
            this.metroPanel2.Size = new System.Drawing.Size(296, 143);
            this.metroPanel2.TabIndex = 8;
            // 
            // metroLabel5
            // 
            this.metroLabel5.AutoSize = true;
            this.metroLabel5.Location = new System.Drawing.Point(104, 6);
            this.metroLabel5.Name = "metroLabel5";
            this.metroLabel5.Size = new System.Drawing.Size(80, 13);
            this.metroLabel5.TabIndex = 10;
            this.metroLabel5.Text = "Pin 2 aktivieren";
            // 
            // metroLabel3
            // 
            this.metroLabel3.AutoSize = true;
            this.metroLabel3.Location = new System.Drawing.Point(45, 61);
            this.metroLabel3.Name = "metroLabel3";
            this.metroLabel3.Size = new System.Drawing.Size(31, 13);
            this.metroLabel3.TabIndex = 7;
            this.metroLabel3.Text = "Pin 2";
            // 
            // mtbPin2
            // 
            this.mtbPin2.Enabled = false;
            this.mtbPin2.Location = new System.Drawing.Point(103, 48);
            this.mtbPin2.Name = "mtbPin2";
            this.mtbPin2.Size = new System.Drawing.Size(190, 20);
            this.mtbPin2.TabIndex = 6;
            this.mtbPin2.TextChanged += new EventHandler(this.mtbPin1_TextChanged);
            // 
            // mtbPin2Check
            // 
            this.mtbPin2Check.Enabled = false;
            this.mtbPin2Check.Location = new System.Drawing.Point(103, 95);
            this.mtbPin2Check.Name = "mtbPin2Check";
            this.mtbPin2Check.Size = new System.Drawing.Size(190, 20);
            this.mtbPin2Check.TabIndex = 5;
            this.mtbPin2Check.TextChanged += new EventHandler(this.mtbPin1_TextChanged);
            // 
            // metroLabel4
            // 
            this.metroLabel4.AutoSize = true;
            this.metroLabel4.Location = new System.Drawing.Point(14, 101);
            this.metroLabel4.Name = "metroLabel4";
            this.metroLabel4.Size = new System.Drawing.Size(67, 13);
            this.metroLabel4.TabIndex = 3;
            this.metroLabel4.Text = "Wiederholen";
            // 
            // mtActivate
            // 
            this.mtActivate.BackColor = System.Drawing.Color.SteelBlue;
            this.mtActivate.Enabled = false;
            this.mtActivate.ForeColor = System.Drawing.Color.White;
            this.mtActivate.Location = new System.Drawing.Point(15, 209);
            this.mtActivate.Name = "mtActivate";
            this.mtActivate.Size = new System.Drawing.Size(164, 45);
            this.mtActivate.TabIndex = 10;
            this.mtActivate.Text = "Aktivieren";
            this.mtActivate.UseVisualStyleBackColor = false;
            this.mtActivate.Click += new EventHandler(this.mtActivate_Click);
            // 
            // metroLabel1
            // 
            this.metroLabel1.AutoSize = true;
            this.metroLabel1.Location = new System.Drawing.Point(3, 3);
            this.metroLabel1.Name = "metroLabel1";
            this.metroLabel1.Size = new System.Drawing.Size(81, 13);
            this.metroLabel1.TabIndex = 11;
            this.metroLabel1.Text = "Karte aktivieren";
            // 
            // mlStatus
            // 
            this.mlStatus.AutoSize = true;
            this.mlStatus.Location = new System.Drawing.Point(15, 172);
            this.mlStatus.Name = "mlStatus";
            this.mlStatus.Size = new System.Drawing.Size(0, 13);
            this.mlStatus.TabIndex = 12;
            // 
            // ucCardInfo1
            // 
            this.ucCardInfo1.CardNumber = "";
            this.ucCardInfo1.Location = new System.Drawing.Point(370, 165);
            this.ucCardInfo1.Name = "ucCardInfo1";
            this.ucCardInfo1.Size = new System.Drawing.Size(251, 102);
            this.ucCardInfo1.TabIndex = 0;
            // 
            // ucActivateCard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.mlStatus);
            this.Controls.Add(this.metroLabel1);
            this.Controls.Add(this.mtActivate);
            this.Controls.Add(this.metroPanel2);
            this.Controls.Add(this.metroPanel1);
            this.Controls.Add(this.ucCardInfo1);
            this.Name = "ucActivateCard";
            this.Size = new System.Drawing.Size(675, 270);
            this.metroPanel1.ResumeLayout(false);
            this.metroPanel1.PerformLayout();
            this.metroPanel2.ResumeLayout(false);
            this.metroPanel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
