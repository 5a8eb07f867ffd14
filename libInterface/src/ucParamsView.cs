/*
 * Shows a read-only, two-column grid of descriptions and values under a translated header, with a
 * context menu to copy a value or to save it as text or as bytes. The entries live in myValues,
 * and every addition or language switch clears the grid and rebuilds it from that list. The menu
 * items are enabled only when exactly one row is selected, and binary save additionally requires
 * the value to convert from hex.
 */
using libSmartCard.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using libPCSC;

namespace libInterface;

public class ucParamsView : ucLanguage
{
    private string myHeaderLink;
    /// <summary>
    /// Holds the entries in insertion order; it is the single source from which the grid rows are
    /// rebuilt.
    /// </summary>
    private List<KeyValuePair<string, string>> myValues=new List<KeyValuePair<string, string>>();


    public ucParamsView(string sDescription, mL Language):base(Language)
    {
        InitializeComponent();
        myHeaderLink = sDescription;
        // Must run after InitializeComponent because it writes to the designer controls; it sets
        // the header and column titles before any rows exist.
        updateLanguage(Language.Language);

    }

    public ucParamsView(string sDescription, mL Language, KeyValuePair<string,string>[] Values) : this(sDescription, Language) {

        this.addKeys(Values);
    
    }
    public override void updateLanguage(Languages l)
    {
        this.myLanguage.Language = l;
        // The description is treated as a language key, so the header shows its translation rather
        // than the raw string.
        lHeader.Text = myLanguage.get(this.myHeaderLink);
        dgvData.Columns[0].HeaderText = myLanguage.get("params_iColHeader1");
        dgvData.Columns[1].HeaderText = myLanguage.get("params_iColHeader2");
        mCopyValue.Text = myLanguage.get("params_menu_copy");
        mSaveValue.Text = myLanguage.get("params_menu_save");
        mBinarySaveValue.Text = myLanguage.get("params_menu_saveBinary");
        saveFileDialog1.Title = myLanguage.get("mSaveFile");
        updateRows();
    }

    public void updateRows()
    {
        // Clearing first prevents duplicate rows when the list is rebuilt after each change.
        dgvData.Rows.Clear();
        foreach (var obj in myValues)
        {
            // Keys pass through getOrNot while values are shown exactly as stored.
            dgvData.Rows.Add(new object[]{myLanguage.getOrNot(obj.Key),obj.Value});
        }
    }


    public void addKey(string sKey, string sValue)
    {
        myValues.Add(new KeyValuePair<string, string>(sKey, sValue));
        // Each addition rebuilds the whole grid, so addKeys with n pairs performs n rebuilds.
        updateRows();
    }

    public void addKey(string sKey, bool bChecked)
    {
        // bool.ToString yields True or False regardless of the current language.
        addKey(sKey, bChecked.ToString());
    }

    public void addKeys(KeyValuePair<string, string>[] Values)
    {
        foreach (KeyValuePair<string, string> kvp in Values)
        {
            this.addKey(kvp);
        }
    }

    public void addKey(KeyValuePair<string, string> k ) {
        this.addKey(k.Key, k.Value);
    
    }

    public void Clear()
    {
        // Only the stored list is emptied; the grid rows stay until updateRows or updateLanguage
        // rebuilds them.
        myValues.Clear();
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
        System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
        this.dgvData = new System.Windows.Forms.DataGridView();
        this.Beschreibung = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.Wert = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.cmParamsView = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.mCopyValue = new System.Windows.Forms.ToolStripMenuItem();
        this.mSaveValue = new System.Windows.Forms.ToolStripMenuItem();
        this.mBinarySaveValue = new System.Windows.Forms.ToolStripMenuItem();
        this.pHeader = new System.Windows.Forms.Panel();
        this.lHeader = new System.Windows.Forms.Label();
        this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
        ((System.ComponentModel.ISupportInitialize)(this.dgvData)).BeginInit();
        this.cmParamsView.SuspendLayout();
        this.pHeader.SuspendLayout();
        this.SuspendLayout();
        // 
        // dgvData
        // 
        this.dgvData.AllowUserToAddRows = false;
        this.dgvData.AllowUserToDeleteRows = false;
        dataGridViewCellStyle1.BackColor = System.Drawing.Color.BlanchedAlmond;
        this.dgvData.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
        this.dgvData.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        this.dgvData.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
        this.dgvData.BackgroundColor = System.Drawing.SystemColors.Window;
        this.dgvData.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.dgvData.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single;
        this.dgvData.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
        this.dgvData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.dgvData.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Beschreibung,
            this.Wert});
        this.dgvData.ContextMenuStrip = this.cmParamsView;
        this.dgvData.Dock = System.Windows.Forms.DockStyle.Fill;
        this.dgvData.Location = new System.Drawing.Point(0, 24);
        this.dgvData.MultiSelect = false;
        this.dgvData.Name = "dgvData";
        this.dgvData.ReadOnly = true;
        this.dgvData.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
        this.dgvData.RowHeadersVisible = false;
        this.dgvData.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
        this.dgvData.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.dgvData.Size = new System.Drawing.Size(696, 368);
        this.dgvData.TabIndex = 1;
        // 
        // Beschreibung
        // 
        this.Beschreibung.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
        this.Beschreibung.HeaderText = "Beschreibung";
        this.Beschreibung.Name = "Beschreibung";
        this.Beschreibung.ReadOnly = true;
        this.Beschreibung.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.Beschreibung.Width = 78;
        // 
        // Wert
        // 
        this.Wert.HeaderText = "Wert";
        this.Wert.Name = "Wert";
        this.Wert.ReadOnly = true;
        this.Wert.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        // 
        // cmParamsView
        // 
        this.cmParamsView.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mCopyValue,
            this.mSaveValue,
            this.mBinarySaveValue});
        this.cmParamsView.Name = "cmParamsView";
        this.cmParamsView.Size = new System.Drawing.Size(132, 70);
        this.cmParamsView.Opening += new System.ComponentModel.CancelEventHandler(this.cmParamsView_Opening);
        // 
        // mCopyValue
        // 
        this.mCopyValue.Name = "mCopyValue";
        this.mCopyValue.Size = new System.Drawing.Size(131, 22);
        this.mCopyValue.Text = "Copy";
        this.mCopyValue.Click += new System.EventHandler(this.mCopyValue_Click);
        // 
        // mSaveValue
        // 
        this.mSaveValue.Name = "mSaveValue";
        this.mSaveValue.Size = new System.Drawing.Size(131, 22);
        this.mSaveValue.Text = "Save";
        this.mSaveValue.Click += new System.EventHandler(this.mSaveValue_Click);
        // 
        // mBinarySaveValue
        // 
        this.mBinarySaveValue.Name = "mBinarySaveValue";
        this.mBinarySaveValue.Size = new System.Drawing.Size(131, 22);
        this.mBinarySaveValue.Text = "BinarySave";
        this.mBinarySaveValue.Click += new System.EventHandler(this.mBinarySaveValue_Click);
        // 
        // pHeader
        // 
        this.pHeader.BackColor = System.Drawing.SystemColors.ControlDark;
        this.pHeader.Controls.Add(this.lHeader);
        this.pHeader.Dock = System.Windows.Forms.DockStyle.Top;
        this.pHeader.Location = new System.Drawing.Point(0, 0);
        this.pHeader.Name = "pHeader";
        this.pHeader.Size = new System.Drawing.Size(696, 24);
        this.pHeader.TabIndex = 2;
        // 
        // lHeader
        // 
        this.lHeader.AutoSize = true;
        this.lHeader.BackColor = System.Drawing.Color.Transparent;
        this.lHeader.ForeColor = System.Drawing.Color.White;
        this.lHeader.Location = new System.Drawing.Point(5, 6);
        this.lHeader.Name = "lHeader";
        this.lHeader.Size = new System.Drawing.Size(35, 13);
        this.lHeader.TabIndex = 0;
        this.lHeader.Text = "label1";
        // 
        // saveFileDialog1
        // 
        this.saveFileDialog1.DefaultExt = "dat";
        this.saveFileDialog1.Title = "Save file";
        // 
        // ucParamsView
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.dgvData);
        this.Controls.Add(this.pHeader);
        this.Name = "ucParamsView";
        this.Size = new System.Drawing.Size(696, 392);
        ((System.ComponentModel.ISupportInitialize)(this.dgvData)).EndInit();
        this.cmParamsView.ResumeLayout(false);
        this.pHeader.ResumeLayout(false);
        this.pHeader.PerformLayout();
        this.ResumeLayout(false);

    }

    #endregion
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.DataGridView dgvData;
    private System.Windows.Forms.Panel pHeader;
    private System.Windows.Forms.Label lHeader;
    private System.Windows.Forms.DataGridViewTextBoxColumn Beschreibung;
    private System.Windows.Forms.DataGridViewTextBoxColumn Wert;
    private System.Windows.Forms.ContextMenuStrip cmParamsView;
    private System.Windows.Forms.ToolStripMenuItem mCopyValue;
    private System.Windows.Forms.ToolStripMenuItem mSaveValue;
    private System.Windows.Forms.ToolStripMenuItem mBinarySaveValue;
    private System.Windows.Forms.SaveFileDialog saveFileDialog1; 

    #endregion

    private void cmParamsView_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // All three items share one condition: exactly one selected row.
        this.mSaveValue.Enabled = this.mCopyValue.Enabled = this.mBinarySaveValue.Enabled = dgvData.SelectedRows.Count == 1;
        if (this.mBinarySaveValue.Enabled) {
            // Cell 1 is the value column; a null result from HexStringToByte disables binary save
            // for this row.
            this.mBinarySaveValue.Enabled = HelperClass.HexStringToByte(dgvData.SelectedRows[0].Cells[1].Value.ToString())!=null;
        }
    }

    private void mCopyValue_Click(object sender, EventArgs e)
    {
        if (dgvData.SelectedRows.Count == 1) {
            // Copies the raw value, not the translated description; Clipboard.SetText throws on an
            // empty string.
            Clipboard.SetText(dgvData.SelectedRows[0].Cells[1].Value.ToString());
        }
    }

    private void mBinarySaveValue_Click(Object sender, EventArgs e) {
        if (saveFileDialog1.ShowDialog() == DialogResult.OK) {
            // Relies on the Opening handler having enabled this item only for a single selected
            // row whose value converts; if the conversion still yields null, nothing is written.
            byte[] b=HelperClass.HexStringToByte(dgvData.SelectedRows[0].Cells[1].Value.ToString());
            if (b != null) {
                File.WriteAllBytes(saveFileDialog1.FileName, b);
            }
        }
    }


    private void mSaveValue_Click(Object sender, EventArgs e) {
        if (saveFileDialog1.ShowDialog() == DialogResult.OK) {
            // Writes the value string as text, replacing any existing file at the chosen path.
            File.WriteAllText(saveFileDialog1.FileName, dgvData.SelectedRows[0].Cells[1].Value.ToString());
        }
    }


}
