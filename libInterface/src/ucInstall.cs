/*
 * Shows a description label and an install button for the plug-in handed to the constructor, and
 * passes the language object straight to the ucLanguage base. Clicking the button first asks the
 * plug-in whether it is compatible and starts its installation only then.
 */
using libSmartCard.UI;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace libInterface;

public class ucInstall : ucLanguage
{
    private PlugInBase myPlugIn;

    public ucInstall(string sDescription, mL lng, PlugInBase p)
        : base(lng)
    {
        InitializeComponent();
        // Replaces the designer's placeholder text, so the label shows whatever description the
        // caller supplied.
        lDescription.Text = sDescription;
        myPlugIn = p;
    }

    private void bInstall_Click(object sender, EventArgs e)
    {
        // When the plug-in reports itself incompatible, the click does nothing and shows no
        // message.
        if (myPlugIn.isCompatible())
        {
            myPlugIn.InstallApp();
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

    #region Vom Windows Form-Designer generierter Code

    private void InitializeComponent()
    {
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.lDescription = new System.Windows.Forms.Label();
        this.bInstall = new System.Windows.Forms.Button();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = global::libInterface.Properties.Resources.go_down_10;
        this.pictureBox1.Location = new System.Drawing.Point(107, 3);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(132, 133);
        this.pictureBox1.TabIndex = 0;
        this.pictureBox1.TabStop = false;
        // 
        // lDescription
        // 
        this.lDescription.AutoSize = true;
        this.lDescription.Location = new System.Drawing.Point(104, 215);
        this.lDescription.Name = "lDescription";
        this.lDescription.Size = new System.Drawing.Size(57, 13);
        this.lDescription.TabIndex = 1;
        this.lDescription.Text = "Installieren";
        // 
        // bInstall
        // 
        this.bInstall.Location = new System.Drawing.Point(107, 155);
        this.bInstall.Name = "bInstall";
        this.bInstall.Size = new System.Drawing.Size(131, 34);
        this.bInstall.TabIndex = 2;
        this.bInstall.Text = "Installieren";
        this.bInstall.UseVisualStyleBackColor = true;
        this.bInstall.Click += new System.EventHandler(this.bInstall_Click);
        // 
        // ucInstall
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.bInstall);
        this.Controls.Add(this.lDescription);
        this.Controls.Add(this.pictureBox1);
        this.Name = "ucInstall";
        this.Size = new System.Drawing.Size(1021, 597);
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion
    private System.ComponentModel.IContainer components;
    private PictureBox pictureBox1;
    private Label lDescription;
    private Button bInstall;
}
