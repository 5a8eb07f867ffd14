/*
 * A WinForms control that shows a card's number, reader and type as labeled text on a white panel
 * filling the control; each property writes straight into its label's Text.
 */
using System.Windows.Forms;

namespace HBASMC
{
    public class ucCardInfo : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private Panel metroPanel2;
        private Label metroLabel3;
        private Label metroLabel2;
        private Label metroLabel1;
        private Label lCardType;
        private Label lCardNumber;
        private Label lReaderName;

        public ucCardInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The only readable property; it returns the label text, which stays empty until first
        /// set.
        /// </summary>
        public string CardNumber
        {
            set
            {
                lCardNumber.Text = value;
            }
            get
            {
                return lCardNumber.Text;
            }
        }

        /// <summary>
        /// Write-only; setting it replaces the designer's default reader text.
        /// </summary>
        public string ReaderName
        {
            set
            {
                lReaderName.Text = value;
            }
        }

        public string CardType
        {
            set
            {
                lCardType.Text = value;
            }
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
        /// Layout stays suspended while the child labels are built and added.
        /// </summary>
        private void InitializeComponent()
        {
            this.metroPanel2 = new Panel();
            this.metroLabel3 = new Label();
            this.metroLabel2 = new Label();
            this.metroLabel1 = new Label();
            this.lCardType = new Label();
            this.lCardNumber = new Label();
            this.lReaderName = new Label();
            this.metroPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // metroPanel2
            // 
            this.metroPanel2.BackColor = System.Drawing.Color.White;
            this.metroPanel2.Controls.Add(this.metroLabel3);
            this.metroPanel2.Controls.Add(this.metroLabel2);
            this.metroPanel2.Controls.Add(this.metroLabel1);
            this.metroPanel2.Controls.Add(this.lCardType);
            this.metroPanel2.Controls.Add(this.lCardNumber);
            this.metroPanel2.Controls.Add(this.lReaderName);
            this.metroPanel2.Dock = DockStyle.Fill;
            this.metroPanel2.Location = new System.Drawing.Point(0, 0);
            this.metroPanel2.Name = "metroPanel2";
            this.metroPanel2.Size = new System.Drawing.Size(291, 121);
            this.metroPanel2.TabIndex = 31;
            // 
            // metroLabel3
            // 
            this.metroLabel3.AutoSize = true;
            this.metroLabel3.Location = new System.Drawing.Point(4, 67);
            this.metroLabel3.Name = "metroLabel3";
            this.metroLabel3.Size = new System.Drawing.Size(28, 13);
            this.metroLabel3.TabIndex = 39;
            this.metroLabel3.Text = "Typ:";
            // 
            // metroLabel2
            // 
            this.metroLabel2.AutoSize = true;
            this.metroLabel2.Location = new System.Drawing.Point(4, 37);
            this.metroLabel2.Name = "metroLabel2";
            this.metroLabel2.Size = new System.Drawing.Size(36, 13);
            this.metroLabel2.TabIndex = 38;
            this.metroLabel2.Text = "Leser:";
            // 
            // metroLabel1
            // 
            this.metroLabel1.AutoSize = true;
            this.metroLabel1.Location = new System.Drawing.Point(4, 10);
            this.metroLabel1.Name = "metroLabel1";
            this.metroLabel1.Size = new System.Drawing.Size(35, 13);
            this.metroLabel1.TabIndex = 37;
            this.metroLabel1.Text = "Karte:";
            // 
            // lCardType
            // 
            this.lCardType.Location = new System.Drawing.Point(53, 67);
            this.lCardType.Name = "lCardType";
            this.lCardType.Size = new System.Drawing.Size(238, 54);
            this.lCardType.TabIndex = 36;
            this.lCardType.Text = "ID Key 1.0";
            // 
            // lCardNumber
            // 
            this.lCardNumber.AutoSize = true;
            this.lCardNumber.Location = new System.Drawing.Point(53, 10);
            this.lCardNumber.Name = "lCardNumber";
            this.lCardNumber.Size = new System.Drawing.Size(0, 13);
            this.lCardNumber.TabIndex = 34;
            // 
            // lReaderName
            // 
            this.lReaderName.AutoSize = true;
            this.lReaderName.Location = new System.Drawing.Point(53, 37);
            this.lReaderName.Name = "lReaderName";
            this.lReaderName.Size = new System.Drawing.Size(75, 13);
            this.lReaderName.TabIndex = 35;
            this.lReaderName.Text = "Omnikey 3121";
            // 
            // ucCardInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.metroPanel2);
            this.Name = "ucCardInfo";
            this.Size = new System.Drawing.Size(291, 121);
            this.metroPanel2.ResumeLayout(false);
            this.metroPanel2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
