/*
 * Displays one notification at a time as a bordered panel and hides it again when a one-shot timer
 * fires. Show fills in the header, message lines and icon, sizes the panel to the number of lines,
 * positions it and starts the timer. The tick clears and hides the panel, then shows the oldest
 * queued item, if there is one. Queue only appends and never displays anything itself, so a queued
 * item appears only after a running notification's timer elapses.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace libInterface;

public class ucNotify : UserControl
{
    private List<NotifyItem> myQueue;
    private Control myParent;
    /// <summary>
    /// Show sets this to true and the timer tick sets it back to false, so callers can read whether
    /// a notification is currently visible.
    /// </summary>
    public bool isShowing;

    public ucNotify(Control ParentForm)
    {
        InitializeComponent();
        this.Width = ParentForm.Width;
        myParent = ParentForm;
        this.Visible = false;

        this.timerDuration.Tick += new System.EventHandler(this.timerDuration_Tick);
        this.Dock = DockStyle.Top;
        myQueue = new List<NotifyItem>();
    }

    /// <summary>
    /// Stopping the timer first makes each notification fire only once before the content is reset
    /// and the next item, in first-in first-out order, is taken.
    /// </summary>
    private void timerDuration_Tick(object sender,EventArgs e)
    {
        timerDuration.Enabled=false;
        timerDuration.Stop();
        txtMessage.Text = "";
        lblHeader.Text = "";
        picNotify.Image = null;
        this.Visible = false;
        this.Cursor = Cursors.Default;
        isShowing = false;
        if (myQueue.Count > 0)
        {
            // The item is read before RemoveAt(0); Show does not touch the queue, so index 0 is
            // still the same entry.
            Show(myQueue[0].Header, myQueue[0].Message, myQueue[0].Image, myQueue[0].Duration);
            myQueue.RemoveAt(0);
        }
        
    }

    public void Show(string Header, string[] Message, NotifyImages NotifyImage, int ShowDuration)
    {
        isShowing=true;
        txtMessage.Lines = Message;
        lblHeader.Text = Header;
        // The enum value is cast directly to an image list index, and the designer names slots 0
        // to 3 ok, info, warning and error, so any value outside 0 to 3 fails here.
        picNotify.Image = ilNotify.Images[(int)NotifyImage];
        this.BringToFront();
        // Thirteen pixels per line plus a fixed 40; for example, three lines give 40 + 39 = 79
        // pixels.
        this.Height = 40 + 13 * Message.Length;
        FadeIn(ShowDuration);
        // ShowDuration is in milliseconds, and Timer.Interval throws for values below 1 after the
        // panel has already been made visible.
        timerDuration.Interval = ShowDuration;
        timerDuration.Enabled = true;
        timerDuration.Start();
    }

    public void FadeIn(int duration)
    {
        // Places the panel 12 pixels above the parent's bottom edge; for example, a parent Bottom
        // of 600 and a height of 79 give a Top of 509.
        this.Top = myParent.Bottom - this.Height - 12;
        this.Left = myParent.Right - this.Width - 10;
        txtMessage.BorderStyle = BorderStyle.None;
        this.Visible = true;
        this.Show();
    }

    public void Queue(string header, string[] message, NotifyImages image, int duration)
    {
        NotifyItem nI = new NotifyItem();
        nI.Duration = duration;
        nI.Header = header;
        nI.Message = message;
        nI.Image = image;
        nI.Id = System.Guid.NewGuid();
        myQueue.Add(nI);
    }
    #region Vom Komponenten-Designer generierter Code

    /// <summary> 
    /// Die verwendeten Ressourcen bereinigen.
    /// </summary>
    /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Komponenten-Designer generierter Code

    /// <summary> 
    /// Erforderliche Methode für die Designerunterstützung. 
    /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ucNotify));
            this.ilNotify = new System.Windows.Forms.ImageList(this.components);
            this.picNotify = new System.Windows.Forms.PictureBox();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.timerDuration = new System.Windows.Forms.Timer(this.components);
            this.lblHeader = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picNotify)).BeginInit();
            this.SuspendLayout();
            // 
            // ilNotify
            // 
            this.ilNotify.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilNotify.ImageStream")));
            this.ilNotify.TransparentColor = System.Drawing.Color.Transparent;
            this.ilNotify.Images.SetKeyName(0, "ok");
            this.ilNotify.Images.SetKeyName(1, "info");
            this.ilNotify.Images.SetKeyName(2, "warning");
            this.ilNotify.Images.SetKeyName(3, "error");
            // 
            // picNotify
            // 
            this.picNotify.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.picNotify.BackColor = System.Drawing.Color.White;
            this.picNotify.Location = new System.Drawing.Point(288, 5);
            this.picNotify.Name = "picNotify";
            this.picNotify.Size = new System.Drawing.Size(22, 22);
            this.picNotify.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.picNotify.TabIndex = 1;
            this.picNotify.TabStop = false;
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.BackColor = System.Drawing.SystemColors.Info;
            this.txtMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtMessage.Enabled = false;
            this.txtMessage.ForeColor = System.Drawing.Color.Black;
            this.txtMessage.Location = new System.Drawing.Point(8, 15);
            this.txtMessage.Margin = new System.Windows.Forms.Padding(0);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(305, 112);
            this.txtMessage.TabIndex = 2;
            this.txtMessage.Text = "Zeile1\r\nZeile2\r\nZeile3";
            // 
            // lblHeader
            // 
            this.lblHeader.AutoSize = true;
            this.lblHeader.Location = new System.Drawing.Point(5, 2);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new System.Drawing.Size(35, 13);
            this.lblHeader.TabIndex = 3;
            this.lblHeader.Text = "label1";
            // 
            // ucNotify
            // 
            this.BackColor = System.Drawing.SystemColors.Info;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.picNotify);
            this.Controls.Add(this.txtMessage);
            this.DoubleBuffered = true;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "ucNotify";
            this.Padding = new System.Windows.Forms.Padding(2);
            this.Size = new System.Drawing.Size(315, 127);
            ((System.ComponentModel.ISupportInitialize)(this.picNotify)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

    } 

    #endregion
    private System.ComponentModel.IContainer components;
    private ImageList ilNotify;
    private PictureBox picNotify;
    private TextBox txtMessage;
    private Timer timerDuration;
    private Label lblHeader; 
    #endregion
}
