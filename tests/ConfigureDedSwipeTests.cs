/*
 * Drives the DED swipe settings form against a seeded database. It opens FrmMain, reads and sets
 * the card-format list and the normalize checkbox, and presses OK or Cancel through the Ui
 * helpers. It then compares the whole DNASettings table against what it expects. The OK test also
 * reloads CustomCardFormats to show that the saved assignments are the ones the card-format code
 * uses.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ConfigureDedSwipe;
using PrilaRio.Utility;
using Xunit;

namespace Tests
{
    public class ConfigureDedSwipeTests
    {
        /// <summary>
        /// Seeds three formats and three assignments: a TKE one for 26 bits, a 35-bit one under
        /// another key, and a TKE one pointing to type 4040, which has no format row. normalizeRow
        /// adds NormalizeDedSwipe set to 0.
        /// </summary>
        private static void Seed(bool normalizeRow = false)
        {
            TestDb.Create();
            TestDb.Exec(@"INSERT INTO ExtCardFormats (CredentialType, Description, CardMask) VALUES
                  (1020, 'C1000 35', 'XXFFFFFFFFFFFFCCCCCCCCCCCCCCCCCCCCX'), (1010, 'H10301', 'XFFFFFFFFCCCCCCCCCCCCCCCCX'), (1005, 'Plain 26', 'XCCCCCCCCCCCCCCCCCCCCCCCCX');
                INSERT INTO DNASettings (KeyName, SettingName, ValueSetting1) VALUES ('TKE', 'DEDSwipe_FMT_26', 1010), ('OTHER', 'DEDSwipe_FMT_35', 1020), ('TKE', 'DEDSwipe_FMT_40', 4040);");
            if (normalizeRow)
                TestDb.Exec("INSERT INTO DNASettings (KeyName, SettingName, ValueSetting1) VALUES ('TKE', 'NormalizeDedSwipe', 0)");
        }

        /// <summary>
        /// Flattens every DNASettings row, sorted by key and name and with NULL station and
        /// operator shown as empty, so a test can compare the whole table at once.
        /// </summary>
        private static string Settings() => (string)TestDb.Scalar("SELECT group_concat(KeyName || ',' || SettingName || ',' || ValueSetting1 || ',' || IFNULL(StationName, '') || ',' || IFNULL(OperatorName, ''), ';') FROM (SELECT * FROM DNASettings ORDER BY KeyName, SettingName)");

        private static FrmMain Open()
        {
            var form = new FrmMain();
            // Showing the form runs its load, so the list is filled and Visible can later tell
            // whether a button closed it.
            form.Show();
            return form;
        }

        [DbFact]
        public void OpenListsEveryFormatByLengthThenTypeAndChecksTheSavedOnes()
        {
            Seed();
            using (var form = Open())
            {
                var items = Ui.Get<ListView>(form, "lvCardFormats").Items.Cast<ListViewItem>().ToList();
                // Rows are sorted by bit length, then by type. The 4040 assignment adds no row,
                // since no format has that type.
                Assert.Equal(new[] { "1005|26|Plain 26", "1010|26|H10301", "1020|35|C1000 35" }, items.Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text))));
                // Only the TKE assignment is checked; the 35-bit one under OTHER doesn't count.
                Assert.Equal(new[] { "1010" }, items.Where(i => i.Checked).Select(i => i.Text));
                Assert.True(Ui.Get<CheckBox>(form, "chkNormalizeDedSwipes").Checked);   // no row: checked
            }

            Seed(normalizeRow: true);
            using (var form = Open())
                Assert.False(Ui.Get<CheckBox>(form, "chkNormalizeDedSwipes").Checked);
        }

        [DbFact]
        public void OkReplacesTheSettingsConfirmsClosesAndCardFormatsLoadTheCheckedOnes()
        {
            Seed();
            var form = Open();
            var items = Ui.Get<ListView>(form, "lvCardFormats").Items.Cast<ListViewItem>().ToList();
            items.Single(i => i.Text == "1020").Checked = true;
            Ui.Get<CheckBox>(form, "chkNormalizeDedSwipes").Checked = false;
            string caption = null;
            // The OK handler shows a modal box. The second callback finds it as the open form that
            // isn't FrmMain, keeps its caption and closes it so the handler can return.
            Ui.WhileModal(() => Ui.Call(form, "btnOk_Click"), () =>
            {
                var box = Application.OpenForms.Cast<Form>().First(f => f != form);
                caption = box.Text;
                box.Close();
            });

            Assert.Equal("Thyssenkrupp DED Swipe Settings", caption);
            Assert.False(form.Visible);
            // The OTHER row is untouched. The TKE rows are rewritten from the form (26 → 1010, 35
            // → 1020, NormalizeDedSwipe 0), each stamped with station GlobalDNA and operator
            // admin, and the 4040 row is gone.
            Assert.Equal("OTHER,DEDSwipe_FMT_35,1020,,;TKE,DEDSwipe_FMT_26,1010,GlobalDNA,admin;TKE,DEDSwipe_FMT_35,1020,GlobalDNA,admin;TKE,NormalizeDedSwipe,0,GlobalDNA,admin", Settings());

            CustomCardFormats.LoadFormats();
            Assert.True(CustomCardFormats.EncodeCard(1010, 1, 1, out _));
            Assert.True(CustomCardFormats.EncodeCard(1020, 1, 1, out _));
            // 1005 was left unchecked, and with explicit assignments saved it no longer loads.
            Assert.False(CustomCardFormats.EncodeCard(1005, 1, 1, out _));
        }

        [DbFact]
        public void CancelClosesAndSavesNothing()
        {
            Seed();
            var before = Settings();
            var form = Open();
            // A change made before Cancel must not reach the table.
            Ui.Get<ListView>(form, "lvCardFormats").Items[0].Checked = true;
            Ui.Call(form, "btnCancel_Click");

            Assert.False(form.Visible);
            Assert.Equal(before, Settings());
        }
    }
}
