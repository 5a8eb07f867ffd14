using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace HBASMC
{
    /// <summary>One PIN's state: an icon and a line of text.</summary>
    public class ucPinInfo : UserControl
    {
        private readonly PictureBox pIcon = new PictureBox();
        private readonly Label lText = new Label();

        public ucPinInfo()
        {
            // Text starts at x 22, right of the 16-pixel icon; AutoSize replaces the 300 width
            // with the text's own.
            pIcon.SetBounds(2, 2, 16, 16);
            pIcon.SizeMode = PictureBoxSizeMode.StretchImage;
            lText.SetBounds(22, 2, 300, 18);
            lText.AutoSize = true;
            Controls.Add(pIcon);
            Controls.Add(lText);
            Size = new Size(330, 22);
        }

        /// <summary>
        /// These attributes let the designer show and store Text, which UserControl hides.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get { return lText.Text; }
            set { lText.Text = value; }
        }

        public Image Icon
        {
            get { return pIcon.Image; }
            set { pIcon.Image = value; }
        }
    }
}
