/*
 * Tests of the frmMain log viewer, driven through its private handlers. Each test writes
 * SmartInspect entries whose titles are packet lines, loads the file through the browse handler
 * and reads what the process handler puts into the log box. A packet line is a direction sign, the
 * group's address in brackets and the packet's bytes in hex. The viewer lists groups, pairs each
 * packet with the opposite-direction ACK that has the same first byte, decodes landing matrices
 * and reports packets left unanswered. The last test covers copying and selecting the log text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelriTix;
using PelriTix.Properties;
using Xunit;

namespace Tests
{
    public class PelriTixTests
    {
        /// <summary>
        /// A 16-byte landing matrix with every bit set, which the viewer reports as no open floor.
        /// </summary>
        private const string Closed = "FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF";
        /// <summary>
        /// Only the lowest bit of the first byte is cleared (FE), which decodes as floor 1 open, as
        /// lines[2] of the process test shows.
        /// </summary>
        private const string Landing1Open = "FE-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF";

        /// <summary>Writes the titles as log entries through the SmartInspect stand-in.</summary>
        internal static string WriteLog(params string[] titles)
        {
            // A fresh folder for each call, so each test reads only the entries it wrote.
            var dir = Path.Combine(Path.GetTempPath(), "pelritix-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, "ACS.sil");
            // Logging goes through a file connection at path, and the returned path is what Open
            // gives the browse dialog.
            var si = new Gurock.SmartInspect.SmartInspect { Connections = "file(filename=\"" + path + "\", append=true)", Enabled = true };
            var session = new Gurock.SmartInspect.Session(si);
            foreach (var t in titles)
                session.LogMessage(t);
            return path;
        }

        // Group 3 at 10.0.0.3: an ES status (ACKed by the driver), a configuration opening landing 1
        // front (ACKed by the group), a configuration with no open landing; group 1 at 10.0.0.1.
        private static readonly string[] Traffic =
        {
            "Some other log line",
            "<[10.0.0.3] 0A-00-00-00-02-00-03-05-01-01-01",
            ">[10.0.0.3] 0A-00-00-00-01-00-00",
            ">[10.0.0.3] 14-00-00-00-03-00-03-05-01-01-00-" + Landing1Open + "-" + Closed,
            "<[10.0.0.3] 14-00-00-00-01-00-00",
            ">[10.0.0.3] 15-00-00-00-03-00-03-05-01-01-00-" + Closed + "-" + Closed,
            "<[10.0.0.1] 0B-00-00-00-02-00-01-05-01-01-00",
            "<[10.0.0.9] 0C-00-00-00-02-00-01-05-01-01-01",
        };

        private static frmMain Open(string log)
        {
            var form = new frmMain();
            // The browse handler opens its file dialog modally; while it waits, the second action
            // answers that dialog with the log path, so the handler goes on to read the file.
            Ui.WhileModal(() => Ui.Call(form, "btnBrowse_Click"), () => Ui.ChooseFile(Ui.Get<OpenFileDialog>(form, "openFileDialog1"), log));
            return form;
        }

        private static string Process(frmMain form, int groupIndex, bool decode = true)
        {
            // Index 0 is All Group Activity, and the groups follow in the order the browse test
            // shows.
            Ui.Get<ComboBox>(form, "cbxGroups").SelectedIndex = groupIndex;
            Ui.Get<CheckBox>(form, "chkDecodeLandingMatrix").Checked = decode;
            Ui.Call(form, "btnProcess_Click");
            return Ui.Get<TextBox>(form, "txtLog").Text;
        }

        [Fact]
        public void BrowseListsGroupsByFirstStatusAddressEnablesProcessAndRemembersFolder()
        {
            var log = WriteLog(Traffic);
            using (var form = Open(log))
            {
                var items = Ui.Get<ComboBox>(form, "cbxGroups").Items.Cast<object>().Select(i => i.ToString());
                Assert.Equal(new[] { "All Group Activity", "Group 1 - 10.0.0.1", "Group 3 - 10.0.0.3" }, items);
                Assert.True(Ui.Get<Button>(form, "btnProcess").Enabled);
                // Browsing saves the file's folder to the settings, and a new form opens its
                // dialog there, as the end of this test checks.
                Assert.Equal(Path.GetDirectoryName(log), Settings.Default.LastPath);
            }
            using (var next = new frmMain())
                Assert.Equal(Path.GetDirectoryName(log), Ui.Get<OpenFileDialog>(next, "openFileDialog1").InitialDirectory);
        }

        [Fact]
        public void ProcessAllListsEveryPacketWithDecodedCommandAndOpenFloors()
        {
            using (var form = Open(WriteLog(Traffic)))
            {
                var lines = Process(form, 0).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                Assert.Equal(9, lines.Length);
                Assert.EndsWith("<[10.0.0.3] 0A-00-00-00-02-00-03-05-01-01-01 ES Status(K-3.5.1:F)  Online (0xA)", lines[0]);
                // The ack line carries a time in ms ahead of the packet text.
                Assert.Contains("ms) >[10.0.0.3] 0A-00-00-00-01-00-00 Ack (0xA)", lines[1]);
                Assert.Equal("    Floor: 1F is Open", lines[2]);
                Assert.Equal("No Floors in landing matrix for ESConfig", lines[5]);
                Assert.EndsWith("ES Status(K-1.5.1:F)  Offline (0xB)", lines[7]);
                Assert.DoesNotContain("Some other", string.Join("\n", lines));

                // With decoding off, no floor lines are written.
                Assert.DoesNotContain("Floor:", Process(form, 0, decode: false));
            }
        }

        [Fact]
        public void ProcessOneGroupPairsPacketsWithTheirAcks()
        {
            // Acks pair with packets by first byte and opposite direction: the group's 0A is
            // answered by the driver's 0A, and the driver's 14 by the group's 14.
            var log = WriteLog(
                "<[10.0.0.3] 0A-00-00-00-02-00-03-05-01-01-01",
                ">[10.0.0.9] 0A-00-00-00-01-00-00",                       // another group: skipped
                ">[10.0.0.3] 0A-00-00-00-01-00-00",
                "<[10.0.0.3] 0B-00-00-00-02-00-03-05-01-01-01",
                "<[10.0.0.3] 0B-00-00-00-02-00-03-05-01-01-01",           // duplicate id
                ">[10.0.0.3] 14-00-00-00-03-00-03-05-01-01-00-" + Landing1Open + "-" + Closed,
                "<[10.0.0.3] 14-00-00-00-01-00-00",
                "<[10.0.0.3] 33-00-00-00-01-00-00",                       // ACK without its packet
                ">[10.0.0.3] 44-00-00-00-01-00-00",                       // ACK without its packet
                ">[10.0.0.3] 15-00-00-00-04-00-03-05-01-01-00-00-00-00-01-" + Closed + "-" + Closed + "-00");
            using (var form = Open(log))
            {
                // Only group 3 appears in this log, so index 1 selects it.
                var text = Process(form, 1);

                Assert.DoesNotContain("10.0.0.9", text);
                Assert.Contains("Duplicate Packet: 0B", text);
                Assert.Contains("ACK/NAK could not find associated DNA Outbound Packet: 33", text);
                Assert.Contains("ACK could not find associated LORMETRO Packet: 44", text);
                // The second 0B is reported as a duplicate and the other 0B never gets an ack,
                // which leaves one inbound orphan; the final 15 is unanswered, the outbound one.
                Assert.Contains("1 Inbound packets left orphaned.", text);
                Assert.Contains("1 Outbound packets left orphaned.", text);
                Assert.Contains("Inbound: Min Ack Time:", text);
                // Count 1 on each side: the 0A pair inbound and the 14 pair outbound.
                Assert.Matches(@"Inbound: Min Ack Time: \d+ms, Max Ack Time: \d+ms, Count: 1, Avg: \d+ms", text);
                Assert.Matches(@"Outbound: Min Ack Time: \d+ms, Max Ack Time: \d+ms, Count: 1, Avg: \d+ms", text);
                // Here the command byte at offset 4 reads 04, not the 03 of the configurations in
                // Traffic, so the leading 15 is decoded as a Card Swipe.
                Assert.Contains("No Floors in landing matrix for Card Swipe", text);
            }
        }

        [Fact]
        public void CopyTakesTheSelectionOrAllAndCtrlASelectsAll()
        {
            using (var form = new frmMain())
            {
                var log = Ui.Get<TextBox>(form, "txtLog");
                // Copying from an empty log must not fail; nothing else is checked here.
                Ui.Call(form, "btnCopyToClipboard_Click");   // an empty log: nothing to copy
                log.Text = "first line\r\nsecond line";
                // Setting the text updates the line count label.
                Assert.Equal("2 lines", Ui.Get<Label>(form, "lblLineCount").Text);

                // With no selection the whole text is copied; with a selection, only that.
                Ui.Call(form, "btnCopyToClipboard_Click");
                Assert.Equal("first line\r\nsecond line", Clipboard.GetText());

                log.Select(0, 5);
                Ui.Call(form, "btnCopyToClipboard_Click");
                Assert.Equal("first", Clipboard.GetText());

                var keys = new KeyEventArgs(Keys.Control | Keys.A);
                // The key handler is private, so it is invoked through reflection with the text
                // box as sender.
                form.GetType().GetMethod("txtLog_KeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { log, keys });
                Assert.Equal(log.Text, log.SelectedText);
                // The key press is suppressed once handled.
                Assert.True(keys.SuppressKeyPress);
            }
        }
    }
}
