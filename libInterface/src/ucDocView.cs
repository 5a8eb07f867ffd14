/*
 * Shows a plug-in description or other text under a header, in a read-only rich text box or an
 * embedded web browser, with one of the two visible at a time. The constructors chain from
 * simplest to fullest: the first sets the header and hides every button, the plug-in one reveals
 * install or uninstall from the plug-in's state, and the last one adds a caller and the Back
 * button. LoadFile picks the viewer by file extension and writes any error as text. updateLanguage
 * reloads the remembered file so that its messages follow the new language.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using libSmartCard.UI;

namespace libInterface
{
    public class ucDocView : ucLanguage
    {
        /// <summary>
        /// The control handed back through UserControlChanged when Back is clicked; stays null if
        /// no caller was given.
        /// </summary>
        private UserControl? ucCaller;
        /// <summary>
        /// Set only when a non-null plug-in reaches the constructor; the install and uninstall
        /// handlers rely on it, since those buttons show only then.
        /// </summary>
        private PlugInBase? myPlugIn;

        //Dateiname des angezeigten Dokumentes
        private string myFile;
        private System.ComponentModel.IContainer components;
        private Panel pHeader;
        private Label lHeader;
        private RichTextBox rtbMain;
        private ToolStrip toolStrip1;
        private ToolStripButton bView;
        private ToolStripButton bBack;
        private ToolStripButton bPrint;
        private WebBrowser webDoc;
        private ToolStripButton bInstallApp;
        private ToolStripButton bUnInstall;

        public event EventHandler<UserControlChangedArgs>? UserControlChanged;
        /// <summary>
        /// All five buttons start hidden; only the chained constructors make Back, install or
        /// uninstall visible again.
        /// </summary>
        public ucDocView(string sDescription, mL lng) : base(lng)
        {
            InitializeComponent();
            lHeader.Text = sDescription;
            bBack.Visible = false;
            bPrint.Visible = false;
            bView.Visible = false;
            bInstallApp.Visible = false;
            bUnInstall.Visible = false;
        }
        /// <summary>
        /// Passes the stored caller in the event args; the button is visible only when a caller
        /// exists.
        /// </summary>
        private void bBack_Click_1(object sender, EventArgs e)
        {
            if (UserControlChanged != null)
                UserControlChanged(this, new UserControlChangedArgs(ucCaller));
        }

        public ucDocView(string sDescription, mL lng, PlugInBase p) : this(sDescription, lng)
        {
            if (p != null) {
                myPlugIn = p;
                // Install shows for a compatible plug-in that is not installed, uninstall for an
                // installed one that may be deleted; because they test isInstalled in opposite
                // ways, at most one of them is visible.
                bInstallApp.Visible = (!myPlugIn.isInstalled() && myPlugIn.isCompatible());
                bUnInstall.Visible = (myPlugIn.isInstalled() && myPlugIn.isDeleteable());
            }

        }

        /// <summary>
        /// The null-forgiving p! only quiets the compiler: a null plug-in still reaches the
        /// constructor above, which skips it.
        /// </summary>
        public ucDocView(string sDescription, UserControl Back, PlugInBase? p, mL lng) : this (sDescription, lng, p!)
        {
            if (Back != null)
                ucCaller = Back;
            // A null Back leaves ucCaller null, so the Back button stays hidden.
            bBack.Visible = ucCaller != null;
        }

        public void setString(string sData)
        {
            // The text replaces any file, so a language change keeps it.
            myFile = null;
            webDoc.Visible = false;
            rtbMain.Visible = true;
            rtbMain.Dock = DockStyle.Fill;
            rtbMain.Text = sData;
        }

        /// <summary>
        /// LoadFile puts this text in front of every HTML document it shows.
        /// </summary>
        public string getCSS()
        {
            return "";
        }
        public void LoadFile(string sFileName)
        {
            // Stored before any check, so updateLanguage retries this name even when loading
            // failed or ran on Unix.
            myFile = sFileName;

            if (VersionInformation.Unix)
            {
                rtbMain.Text = "Anzeige der Dokumentation wird derzeit nur unter Windows unterstützt!";
                if (myLanguage?.Language == Languages.English)
                {
                    rtbMain.Text = "Viewing the documentation is not supported on Unix!";
                }
                return;
            }

            if (!File.Exists(sFileName))
            {
                rtbMain.Text = "Beschreibung nicht gefunden ...";
                if (myLanguage?.Language == Languages.English)
                {
                    rtbMain.Text = "Documentation not found ...";
                }
            }
            else
            {
                // Case-sensitive test on the extension: "guide.htm" gives ".htm" and goes to the
                // browser, while "GUIDE.HTM" and a name without an extension go to the rich text
                // box.
                bool isHTML = Path.GetExtension(sFileName).EndsWith("html") || Path.GetExtension(sFileName).EndsWith("htm");
                try
                {
                    if (isHTML)
                    {
                        webDoc.Visible = true;
                        rtbMain.Visible = false;
                        webDoc.Dock = DockStyle.Fill;
                        webDoc.DocumentText = getCSS() + File.ReadAllText(sFileName);
                    }
                    else
                    {
                        webDoc.Visible = false;
                        rtbMain.Visible = true;
                        rtbMain.Dock = DockStyle.Fill;
                        // RichTextBox.LoadFile with only a path expects RTF, so a file in another
                        // format throws and ends in the catch below.
                        rtbMain.LoadFile(sFileName);
                    }
                }
                catch (Exception e)
                {
                    // The error shows in the text box, even when the browser was chosen.
                    webDoc.Visible = false;
                    rtbMain.Visible = true;
                    rtbMain.Dock = DockStyle.Fill;
                    rtbMain.Text = "Laden der Plugin Beschreibung fehlgeschlagen ...\n";
                    rtbMain.Text += "Datei : " + sFileName + "\n";
                    rtbMain.Text += "Fehler : " + e.Message;
                    // English replaces the German message; any other language keeps German.
                    if (myLanguage?.Language == Languages.English)
                    {
                        rtbMain.Text = "Error loading plug-ins ...\n";
                        rtbMain.Text += "File : " + sFileName + "\n";
                        rtbMain.Text += "Error : " + e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Clears only the rich text box; the browser keeps its document.
        /// </summary>
        public void clearData()
        {
            rtbMain.Clear();
        }
        public override void updateLanguage(Languages l)
        {
            base.updateLanguage(l);
            // Text given through setString, or no file at all, stays as it is.
            if (myFile == null) return;
            clearData();
            LoadFile(myFile);
        }

        private void bInstallApp_Click(object sender, EventArgs e)
        {
            // Compatibility is checked again at click time; the button's visibility is not updated
            // after the install.
            if (myPlugIn!.isCompatible())
            {
                myPlugIn.InstallApp();
            }
        }

        private void bUnInstall_Click(object sender, EventArgs e)
        {
            // Installed state is checked again at click time; the buttons are not re-evaluated
            // afterwards.
            if (myPlugIn!.isInstalled())
            {
                myPlugIn.UnInstallApp();
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only when called from Dispose rather than from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucDocView));
            pHeader = new Panel();
            lHeader = new Label();
            rtbMain = new RichTextBox();
            toolStrip1 = new ToolStrip();
            webDoc = new WebBrowser();
            bPrint = new ToolStripButton();
            bView = new ToolStripButton();
            bBack = new ToolStripButton();
            bUnInstall = new ToolStripButton();
            bInstallApp = new ToolStripButton();
            pHeader.SuspendLayout();
            toolStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // pHeader
            // 
            pHeader.BackColor = System.Drawing.SystemColors.ControlDark;
            pHeader.Controls.Add(lHeader);
            pHeader.Dock = DockStyle.Top;
            pHeader.Location = new System.Drawing.Point(0, 54);
            pHeader.Name = "pHeader";
            pHeader.Size = new System.Drawing.Size(605, 24);
            pHeader.TabIndex = 3;
            // 
            // lHeader
            // 
            lHeader.AutoSize = true;
            lHeader.BackColor = System.Drawing.Color.Transparent;
            lHeader.ForeColor = System.Drawing.Color.White;
            lHeader.Location = new System.Drawing.Point(5, 6);
            lHeader.Name = "lHeader";
            lHeader.Size = new System.Drawing.Size(35, 13);
            lHeader.TabIndex = 0;
            lHeader.Text = "label1";
            // 
            // rtbMain
            // 
            rtbMain.BackColor = System.Drawing.Color.White;
            rtbMain.BorderStyle = BorderStyle.None;
            rtbMain.Location = new System.Drawing.Point(0, 78);
            rtbMain.Name = "rtbMain";
            rtbMain.ReadOnly = true;
            rtbMain.Size = new System.Drawing.Size(281, 198);
            rtbMain.TabIndex = 4;
            rtbMain.Text = "";
            // 
            // toolStrip1
            // 
            toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip1.ImageScalingSize = new System.Drawing.Size(32, 32);
            toolStrip1.Items.AddRange(new ToolStripItem[] { bPrint, bView, bBack, bUnInstall, bInstallApp });
            toolStrip1.Location = new System.Drawing.Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.RenderMode = ToolStripRenderMode.System;
            toolStrip1.Size = new System.Drawing.Size(605, 54);
            toolStrip1.TabIndex = 6;
            toolStrip1.Text = "toolStrip1";
            // 
            // webDoc
            // 
            webDoc.Location = new System.Drawing.Point(278, 78);
            webDoc.MinimumSize = new System.Drawing.Size(20, 20);
            webDoc.Name = "webDoc";
            webDoc.Size = new System.Drawing.Size(324, 198);
            webDoc.TabIndex = 7;
            // 
            // bPrint
            // 
            bPrint.Image = (System.Drawing.Image)resources.GetObject("bPrint.Image");
            bPrint.ImageTransparentColor = System.Drawing.Color.Magenta;
            bPrint.Name = "bPrint";
            bPrint.Size = new System.Drawing.Size(55, 51);
            bPrint.Text = "Drucken";
            bPrint.TextImageRelation = TextImageRelation.ImageAboveText;
            // 
            // bView
            // 
            bView.Image = (System.Drawing.Image)resources.GetObject("bView.Image");
            bView.ImageTransparentColor = System.Drawing.Color.Magenta;
            bView.Name = "bView";
            bView.Size = new System.Drawing.Size(43, 51);
            bView.Text = "Extern";
            bView.TextImageRelation = TextImageRelation.ImageAboveText;
            // 
            // bBack
            // 
            bBack.Image = (System.Drawing.Image)resources.GetObject("bBack.Image");
            bBack.ImageTransparentColor = System.Drawing.Color.Magenta;
            bBack.Name = "bBack";
            bBack.Size = new System.Drawing.Size(48, 51);
            bBack.Text = "Zurück";
            bBack.TextImageRelation = TextImageRelation.ImageAboveText;
            bBack.Click += bBack_Click_1;
            // 
            // bUnInstall
            // 
            bUnInstall.Image = Properties.Resources.Cancel;
            bUnInstall.ImageTransparentColor = System.Drawing.Color.Magenta;
            bUnInstall.Name = "bUnInstall";
            bUnInstall.Size = new System.Drawing.Size(80, 51);
            bUnInstall.Text = "App Löschen";
            bUnInstall.TextImageRelation = TextImageRelation.ImageAboveText;
            bUnInstall.Click += bUnInstall_Click;
            // 
            // bInstallApp
            // 
            bInstallApp.Image = Properties.Resources.go_down_10;
            bInstallApp.ImageTransparentColor = System.Drawing.Color.Magenta;
            bInstallApp.Name = "bInstallApp";
            bInstallApp.Size = new System.Drawing.Size(68, 51);
            bInstallApp.Text = "Installieren";
            bInstallApp.TextImageRelation = TextImageRelation.ImageAboveText;
            bInstallApp.Click += bInstallApp_Click;
            // 
            // ucDocView
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(webDoc);
            Controls.Add(rtbMain);
            Controls.Add(pHeader);
            Controls.Add(toolStrip1);
            Name = "ucDocView";
            Size = new System.Drawing.Size(605, 279);
            pHeader.ResumeLayout(false);
            pHeader.PerformLayout();
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

    }
}
