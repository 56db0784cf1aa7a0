/*
 * Lists every card format from ExtCardFormats in a checkable list and restores the saved choices:
 * formats whose CredentialType is stored in a TKE DEDSwipe_FMT setting are checked, and the
 * normalize checkbox reflects the NormalizeDedSwipe setting. When Ok is clicked, those TKE rows
 * are deleted and rewritten from the current check states, so saving replaces the earlier choices
 * rather than merging with them. Ok reads only the list and the checkbox, so it relies on the Load
 * handler having filled them first. Cancel closes the form without writing anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ADODB;
using AUDITCLI32Lib;
using NOBJ32Lib;

namespace ConfigureDedSwipe
{
    /// <summary>
    /// Lists the card formats and saves which ones the TKE settings accept, plus the normalize
    /// flag, as GlobalDNA settings.
    /// </summary>
    public class FrmMain : Form
    {
        private IContainer components;
        private ListView lvCardFormats;
        private Button btnCancel;
        private CheckBox chkNormalizeDedSwipes;
        private Button btnOk;
        private ColumnHeader ColId;
        private ColumnHeader colBitLength;
        private ColumnHeader colName;
        private ColumnHeader colMask;

        public FrmMain()
        {
            InitializeComponent();
        }

        private void FrmMain_Load(System.Object sender, System.EventArgs e)
        {
            LoadFormats();
            // Column 3 is Mask, the last column. HeaderSize makes the last column fill the
            // remaining width of the list, and this runs after LoadFormats so it applies to the
            // loaded rows.
            lvCardFormats.Columns[3].AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
        }

        private void LoadFormats()
        {
            // Clearing also removes the sample row added in InitializeComponent.
            lvCardFormats.Items.Clear();

            // One TopLevelObject serves all three queries. Each recordset is closed before the
            // variable is reused for the next query.
            TopLevelObject topLevelObject = new TopLevelObject();

            // Ordering by mask length keeps formats of the same bit length together.
            _Recordset rsDedSwipeFormats = (_Recordset)topLevelObject.FetchRSWithSQL("SELECT CredentialType,Description,CardMask FROM ExtCardFormats ORDER BY LEN(CardMask), CredentialType");

            // A null recordset leaves the list empty, and the later steps still run.
            while (rsDedSwipeFormats != null && !rsDedSwipeFormats.EOF)
            {
                // Bit Length is the number of characters in CardMask, one per bit, so a
                // 26-character mask shows 26.
                int bitLength = rsDedSwipeFormats.Fields["CardMask"].Value.ToString().Length;
                // The column order is Id, Bit Length, Name, Mask. btnOk_Click reads Text as the Id
                // and SubItems[1] as the bit length, so reordering these breaks saving.
                string[] formatRow = new string[4] { rsDedSwipeFormats.Fields["CredentialType"].Value.ToString(), bitLength.ToString(), rsDedSwipeFormats.Fields["Description"].Value.ToString(), rsDedSwipeFormats.Fields["CardMask"].Value.ToString() };
                ListViewItem lvi = new ListViewItem(formatRow);
                lvCardFormats.Items.Add(lvi);

                rsDedSwipeFormats.MoveNext();
            }

            if (rsDedSwipeFormats != null)
            {
                rsDedSwipeFormats.Close();
            }

            // Each stored value is a CredentialType. Rows with a matching Id are checked, and
            // stored values with no listed format are ignored.
            rsDedSwipeFormats = (_Recordset)topLevelObject.FetchRSWithSQL("SELECT ValueSetting1 FROM DNASettings WHERE KeyName='TKE' AND SettingName LIKE 'DEDSwipe_FMT%'");

            while (rsDedSwipeFormats != null && !rsDedSwipeFormats.EOF)
            {
                // Both sides are compared as integers, so a stored 26 matches an Id shown as
                // "026".
                int dataEntryFormat = Convert.ToInt32(rsDedSwipeFormats.Fields["ValueSetting1"].Value);

                foreach (ListViewItem item in lvCardFormats.Items)
                {
                    // Every row whose Id matches is checked, not just the first.
                    if (Convert.ToInt32(item.Text) == dataEntryFormat)
                    {
                        item.Checked = true;
                    }
                }

                rsDedSwipeFormats.MoveNext();
            }

            if (rsDedSwipeFormats != null)
            {
                rsDedSwipeFormats.Close();
            }

            // With no NormalizeDedSwipe row the box stays checked, so normalizing is the default.
            chkNormalizeDedSwipes.Checked = true;
            rsDedSwipeFormats = (_Recordset)topLevelObject.FetchRSWithSQL("SELECT ValueSetting1 FROM DNASettings WHERE KeyName='TKE' AND SettingName = 'NormalizeDedSwipe'");

            if (rsDedSwipeFormats != null && !rsDedSwipeFormats.EOF)
            {
                // ToBoolean maps the stored 1 to true and 0 to false.
                chkNormalizeDedSwipes.Checked = Convert.ToBoolean(rsDedSwipeFormats.Fields["ValueSetting1"].Value);
            }

            if (rsDedSwipeFormats != null)
            {
                rsDedSwipeFormats.Close();
            }
        }

        private void btnOk_Click(System.Object sender, System.EventArgs e)
        {
            TopLevelObject topLevelObject = new TopLevelObject();
            // All format and normalize rows are deleted first so that unchecked formats drop out.
            // Only the rows added below remain.
            string sql = "DELETE FROM [DNASettings] WHERE KeyName='TKE' AND ((SettingName LIKE 'DEDSwipe_FMT%') OR (SettingName = 'NormalizeDedSwipe'))";
            topLevelObject.ExecuteDnaSQL(sql);

            DNASetting setting = new DNASetting();
            setting.KeyName = "TKE";
            setting.SettingName = "NormalizeDedSwipe";
            // The flag is stored as 1 or 0, which LoadFormats turns back into the check state.
            setting.ValueSetting1 = chkNormalizeDedSwipes.Checked ? 1 : 0;
            // Every row is written with the same fixed station and operator names. The DELETE
            // above filters only on KeyName and SettingName.
            setting.StationName = "GlobalDNA";
            setting.OperatorName = "admin";
            setting.Add();

            foreach (ListViewItem it in lvCardFormats.CheckedItems)
            {
                DNASetting setDedSwipe = new DNASetting();
                setDedSwipe.KeyName = "TKE";
                // The name suffix is the Bit Length column, so two checked formats with equal mask
                // length get the same SettingName, such as DEDSwipe_FMT_26.
                setDedSwipe.SettingName = "DEDSwipe_FMT_" + it.SubItems[1].Text;
                // The Id stored here is what LoadFormats later compares with item.Text to restore
                // the check mark.
                setDedSwipe.ValueSetting1 = Convert.ToInt32(it.Text);
                setDedSwipe.StationName = "GlobalDNA";
                setDedSwipe.OperatorName = "admin";
                setDedSwipe.Add();
            }

            MessageBox.Show("Settings successfully updated.\r\nIf Thyssenkrupp driver is running be sure and restart it.", "Thyssenkrupp DED Swipe Settings", MessageBoxButtons.OK);
            // Closing a form with DialogResult set on btnOk has no other effect here; the settings
            // have already been written.
            this.Close();
        }

        private void btnCancel_Click(System.Object sender, System.EventArgs e)
        {
            // Nothing has been written to the database at this point, so closing discards every
            // change in the form.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the list, its four columns, the checkbox and both buttons. AcceptButton and
        /// CancelButton make Enter act as Ok and Escape as Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {"1010", "26", "H10301"}, -1);
            this.lvCardFormats = new System.Windows.Forms.ListView();
            this.ColId = new System.Windows.Forms.ColumnHeader();
            this.colBitLength = new System.Windows.Forms.ColumnHeader();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colMask = new System.Windows.Forms.ColumnHeader();
            this.btnCancel = new System.Windows.Forms.Button();
            this.chkNormalizeDedSwipes = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this.lvCardFormats.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
            this.lvCardFormats.CheckBoxes = true;
            this.lvCardFormats.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {this.ColId, this.colBitLength, this.colName, this.colMask});
            this.lvCardFormats.FullRowSelect = true;
            this.lvCardFormats.HideSelection = false;
            listViewItem1.StateImageIndex = 0;
            this.lvCardFormats.Items.AddRange(new System.Windows.Forms.ListViewItem[] {listViewItem1});
            this.lvCardFormats.Location = new System.Drawing.Point(12, 12);
            this.lvCardFormats.Name = "lvCardFormats";
            this.lvCardFormats.Size = new System.Drawing.Size(867, 301);
            this.lvCardFormats.TabIndex = 0;
            this.lvCardFormats.UseCompatibleStateImageBehavior = false;
            this.lvCardFormats.View = System.Windows.Forms.View.Details;

            this.ColId.Text = "Id";
            this.ColId.Width = 65;

            this.colBitLength.Text = "Bit Length";
            this.colBitLength.Width = 78;

            this.colName.Text = "Name";
            this.colName.Width = 247;

            this.colMask.Text = "Mask";

            this.btnCancel.Anchor = ((AnchorStyles) (AnchorStyles.Bottom | AnchorStyles.Right));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(804, 326);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            this.chkNormalizeDedSwipes.Anchor = ((AnchorStyles) (AnchorStyles.Bottom | AnchorStyles.Left));
            this.chkNormalizeDedSwipes.AutoSize = true;
            this.chkNormalizeDedSwipes.Location = new System.Drawing.Point(12, 324);
            this.chkNormalizeDedSwipes.Name = "chkNormalizeDedSwipes";
            this.chkNormalizeDedSwipes.Size = new System.Drawing.Size(254, 19);
            this.chkNormalizeDedSwipes.TabIndex = 2;
            this.chkNormalizeDedSwipes.Text = "Normalize DED Swipe data (recommended)";
            this.chkNormalizeDedSwipes.UseVisualStyleBackColor = true;

            this.btnOk.Anchor = ((AnchorStyles) (AnchorStyles.Bottom | AnchorStyles.Right));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(723, 326);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);

            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(894, 367);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.chkNormalizeDedSwipes);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lvCardFormats);
            this.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "FrmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configure Thyssenkrupp DED Swipe Parameters";
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


    }
    /// <summary>
    /// Entry point that runs FrmMain as the main form and returns when the form closes.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms and the COM objects used here need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }
    }

}
