/*
 * Reads a SmartInspect log file (.sil) and turns the packet lines in it into a decoded report in
 * txtLog. Browse picks the file, scans it once to find each group's address from inbound ES Status
 * packets, and fills cbxGroups, where entry 0 means all groups. Process then reads the file again.
 * With entry 0, every inbound and outbound line is decoded and timed. With a group selected, only
 * that group's lines are kept, and packets are paired with their ACKs by PacketId to report
 * acknowledgement times and orphans. showLandingMatrix is copied from the checkbox on each Process
 * and read by both analysers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Gurock.SmartInspect.SDK;
using Gurock.SmartInspect;
using System.Text.RegularExpressions;
using System.IO;
using PelriTix.Properties;

namespace PelriTix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Read by both analysis methods; btnProcess_Click overwrites it from
        /// chkDecodeLandingMatrix before each run.
        /// </summary>
        internal bool showLandingMatrix = true; // show the landing matrix by default

        /// <summary>
        /// Sets the starting state of the buttons and the folder the file dialog opens in.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();

            // Process stays disabled until txtFileName_TextChanged sees an existing file. Because
            // txtFileName is disabled for typing, that only happens after Browse.
            btnProcess.Enabled = false;
            // Blank until txtLog first changes.
            lblLineCount.Text = "";

            // set the dialog's last path            
            if (Directory.Exists(Settings.Default.LastPath))            
                openFileDialog1.InitialDirectory = Settings.Default.LastPath;                        
            else
            {
                // If no saved path is found default to the default location for Smart Inspect log files
                String directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                // CommonDocuments plus a fixed subfolder path; it is used only when it exists, and
                // otherwise the dialog keeps its own default folder.
                directory = Path.Combine(directory, "PrilaRio, Inc", "LORMETRO", "Log Files");
                if(Directory.Exists(directory))
                    openFileDialog1.InitialDirectory = directory;
            }        
        }

        // Process the Smart Inspect Log file.
        private void btnProcess_Click(object sender, EventArgs e)
        {
            // Clearing first makes the later "txtLog.Text +=" in the analysers replace the old
            // report rather than add to it.
            txtLog.Clear();
            // The file is read on the UI thread while the buttons are off. The finally below turns
            // them back on even when opening the log throws, since the analysers only catch errors
            // raised after the file is open.
            btnProcess.Enabled = false;
            btnBrowse.Enabled = false;
            btnCopyToClipboard.Enabled = false;

            try
            {                                           
                this.showLandingMatrix = chkDecodeLandingMatrix.Checked;

                // Index 0 is the "All Group Activity" text entry added by Browse; every later
                // entry is a GroupData, so the cast below holds.
                if (cbxGroups.SelectedIndex == 0)
                {
                    AnalyzeEntireFile(txtFileName.Text);
                }
                else
                {
                    AnalyzeSingleGroup(txtFileName.Text, (GroupData)cbxGroups.SelectedItem);
                }                                           
            }
            finally
            {
                btnProcess.Enabled = true;
                btnBrowse.Enabled = true;
                btnCopyToClipboard.Enabled = true;
            }
        }

        // Change the Smart Inspect log file to analyze
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog leaves the file, the groups and the saved path unchanged.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Rebuilt for each new file so that groups from a previous file do not remain.
                cbxGroups.Items.Clear();
                cbxGroups.Items.Add("All Group Activity");

                // Setting the text raises txtFileName_TextChanged, which enables Process when the
                // file exists.
                txtFileName.Text = openFileDialog1.FileName;
                // Reads the whole file now; Process reads it again later.
                var groups = FindGroupIpAddresses(txtFileName.Text);
                List<int> groupKeys = groups.Keys.ToList();
                // Sorted so groups are listed by number: keys 5, 1 and 3 appear as 1, 3 and 5.
                groupKeys.Sort();

                foreach (int groupKey in groupKeys)
                {
                    GroupData g = new GroupData();
                    g.GroupNo = groupKey;
                    g.IPAddress = groups[groupKey];
                    cbxGroups.Items.Add(g);
                }

                // Selecting entry 0 makes the next Process analyse all groups.
                cbxGroups.SelectedIndex = 0;

                // Save the new path
                Settings.Default.LastPath = Path.GetDirectoryName(openFileDialog1.FileName);
                // Persisted now so that the constructor's Directory.Exists check finds it on the
                // next start.
                Settings.Default.Save();
            }
        }

        private void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            // With nothing selected the whole log is copied; otherwise only the selection. An
            // empty log has nothing to copy.
            if (txtLog.TextLength == 0)
            {
                return;
            }
            if (txtLog.SelectionLength == 0)
            {
                Clipboard.SetText(txtLog.Text);
            }
            else
            {
                Clipboard.SetText(txtLog.SelectedText);
            }


        }
        /// <summary>
        /// Returns the decimal number between "SSP-" and the next comma, such as 12 from "unit
        /// SSP-12, ok", or 0 when "SSP-" is not found.
        /// </summary>
        int ExtractSspFromText(string txt)
        {
            int sspAddress = 0;
            int sspStart = txt.IndexOf("SSP-", StringComparison.Ordinal);
            if (sspStart > 0)
            {
                int sspEnd = txt.IndexOf(",", sspStart, StringComparison.Ordinal);
                // The 4 skips the "SSP-" prefix itself; Convert.ToInt32 throws FormatException
                // when the text there is not a number.
                sspAddress = Convert.ToInt32(txt.Substring(sspStart + 4, sspEnd - (sspStart + 4)));
            }

            return sspAddress;
        }

        /// <summary>
        /// Returns the rest of the text after "HostAddress: " up to its end, or an empty string
        /// when the marker is absent.
        /// </summary>
        string ExtractHostAddress(string txt)
        {
            string hostAddress = "";
            int hostAddressStart = txt.IndexOf("HostAddress: ", StringComparison.Ordinal);
            if (hostAddressStart > -1)
            {
                // 13 is the length of "HostAddress: ", so "HostAddress: abc" gives "abc".
                hostAddress = txt.Substring(hostAddressStart + 13);
            }
            return hostAddress;
        }

        /// <summary>
        /// Returns the text inside the first pair of square brackets, such as "host" from
        /// "&lt;[host] 01-00", or an empty string when there is no '['; FindGroupIpAddresses stores
        /// this as the group's address.
        /// </summary>
        string ExtractTKEIPAddress(string txt)
        {
            string hostAddress = "";
            int ipAddrStart = txt.IndexOf("[", StringComparison.Ordinal);
            if (ipAddrStart > -1)
            {
                int ipAddrEnd = txt.IndexOf("]", ipAddrStart, StringComparison.Ordinal);
                // The +1 skips the '[' and the length stops before the ']'.
                hostAddress = txt.Substring(ipAddrStart + 1, ipAddrEnd - ipAddrStart - 1);
            }

            return hostAddress;
        }


        // The raw command bytes follow the "] " after the address: 03-00-04..
        byte[] ExtractCommandBytes(string txt)
        {
            // The split drops empty entries, so a doubled hyphen as in "01--02" still gives two
            // bytes.
            char[] delimiters = new char[] { '-' };

            // if the title has a time-stamp and direction strip it
            int strt = txt.IndexOf("] ", StringComparison.Ordinal);
            string rawBytes = txt;

            if (strt > -1)
            {
                rawBytes = txt.Substring(strt + 2);
            }

            // The bytes are hyphen-separated hex string.
            String[] hexStrings = rawBytes.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            List<byte> resultBytes = new List<byte>();

            foreach (var hexString in hexStrings)
            {
                // Each token is parsed as base 16, so "0A" gives 10; a token that is not hex, or
                // is above FF, throws FormatException or OverflowException.
                resultBytes.Add(Convert.ToByte(hexString, 16));
            }

            return resultBytes.ToArray();
        }

        // Scan log file to extract the IP address of each group from its inbound status packets
        Dictionary<int, string> FindGroupIpAddresses(string fileName)
        {
            // Keyed by GroupNo, the top byte of the ES Status object id, so keys run from 0 to
            // 255.
            Dictionary<int, string> groupInfo = new Dictionary<int, string>();

            // The LogFile is disposed when the scan ends and is opened again on each Process run.
            using (ILog file = new LogFile(fileName))
            {
                foreach (Packet packet in file)
                {
                    if (packet.PacketType == PacketType.LogEntry)
                    {
                        var logEntry = packet as LogEntry;

                        // look for inbound command packets.
                        var regex = new Regex(@"<\[\d+\.\d+\.\d+\.\d+\]\s", RegexOptions.IgnoreCase);
                        // Matches titles containing "<[", four dot-separated digit groups, "]" and
                        // a whitespace character, so only inbound-marked lines with such an
                        // address are decoded.
                        if (regex.IsMatch(logEntry.Title))
                        {
                            // Every matching line is decoded, but only ES Status packets go on to
                            // record an address.
                            var command = new LormetroInboundPacket(ExtractCommandBytes(logEntry.Title));

                            // only consider ES Status messages of groups not recorded yet
                            if (command.Command == (UInt16)LormetroPacketType.EsStatus)
                            {
                                // The first address seen for a group wins;
                                // later status packets for that group from other addresses are
                                // ignored.
                                if(groupInfo.ContainsKey(command.GroupNo) == false)
                                    groupInfo[command.GroupNo] = ExtractTKEIPAddress(logEntry.Title);
                            }
                        }
                    }

                }
            }

            return groupInfo;
        }

        // Analyze the entire file.
        private void AnalyzeEntireFile(string fileName)
        {
            using (ILog file = new LogFile(fileName))
            {                
                // Analyze entire Smart-Inspect File
                try
                {
                    // 1 January 1900 means no earlier packet; the check against 2 January below
                    // keeps the first packet's elapsed time at 0.
                    DateTime prevTimestamp = new DateTime(1900, 1, 1);
                    // All lines collect here and reach txtLog in one assignment after the loop; if
                    // an exception stops the loop, none of this output is shown, only the message
                    // box.
                    StringBuilder output = new StringBuilder();

                    foreach (Packet packet in file)
                    {
                        if (packet.PacketType == PacketType.LogEntry)
                        {
                            var logEntry = packet as LogEntry;
                            byte[] rawCommandBytes = null;

                            // The gap is measured to the previous packet line, because
                            // prevTimestamp changes only for "<" and ">" titles and not for other
                            // log entries.
                            TimeSpan elapsed = TimeSpan.FromSeconds(0);
                            if (prevTimestamp > DateTime.Parse("1900-01-02"))
                            {
                                elapsed = logEntry.Timestamp - prevTimestamp;
                            }

                            // Process Inbound and Outbound packets only
                            if (logEntry.Title.StartsWith("<") || logEntry.Title.StartsWith(">"))
                            {
                                // Both directions are decoded with LormetroInboundPacket for the
                                // text on the line; outbound ones are decoded again below for
                                // their landing matrices.
                                rawCommandBytes = ExtractCommandBytes(logEntry.Title);
                                var command = new LormetroInboundPacket(rawCommandBytes);

                                if(logEntry.Title.StartsWith(">"))
                                {
                                    var outboundPacket = new LormetroOutboundPacket(rawCommandBytes);

                                    // for Log Image and Cross Master Floor Vote Packets extract the landing matrix so it an be decoded.
                                    if ((outboundPacket.Command >= (UInt16)LormetroPacketType.EsConfiguration) && (outboundPacket.Command <= (UInt16)LormetroPacketType.SsCardSwipe))
                                    {
                                        if (showLandingMatrix)
                                        {
                                            bool hasLogicalMatrix = true;

                                            // there will be entries for each floor that is open in the landing matrix.
                                            for (int floor = 0; floor < 128; floor++)
                                            {
                                                bool hasOpenFloor = false;

                                                // Check the front matrix.
                                                if(outboundPacket.LandingMatrixFront.Get(floor) == false)
                                                {
                                                    output.AppendFormat("    Floor: {0}F is Open", floor + 1);
                                                    hasOpenFloor = true;
                                                    hasLogicalMatrix = false;
                                                }

                                                if(outboundPacket.LandingMatrixRear.Get(floor) == false)
                                                {
                                                    output.AppendFormat("    Floor: {0}R is Open", floor + 1);
                                                    hasOpenFloor = true;
                                                    hasLogicalMatrix = false;
                                                }

                                                // Front and rear openings of the same floor share
                                                // one line, which is ended here.
                                                if (hasOpenFloor)
                                                {
                                                    output.AppendLine();
                                                }
                                            }

                                            // Still true only when no bit in either matrix was
                                            // cleared for floors 1 to 128.
                                            if(hasLogicalMatrix)
                                            {
                                                output.AppendLine("No Floors in landing matrix for " + outboundPacket.CommandName);
                                            }
                                        }
                                    }
                                }

                                // Matrix lines come before the packet's own line. The format "
                                // 000.00" writes a literal space and at least three integer
                                // digits, so 5.25 ms prints as "( 005.25ms)".
                                output.AppendFormat("{0} ({1: 000.00}ms) {2} {3}", logEntry.Timestamp, 
                                        elapsed.TotalMilliseconds, logEntry.Title, command.ToString());
                                output.AppendLine();

                                prevTimestamp = logEntry.Timestamp;
                            }
                        }
                    }

                    if (output.Length > 0)
                    {
                        txtLog.Text += output.ToString();
                    }

                }
                catch(Exception ex)
                {
                    MessageBox.Show(String.Format("Exception during processing: {0}", ex.Message));
                }
            }
        }

        // Analyze a specific group only.
        private void AnalyzeSingleGroup(string fileName, GroupData groupInfo)
        {
            using (ILog file = new LogFile(fileName))
            {
                // Pending packets are keyed by PacketId until their ACK is seen, then moved to the
                // matching acked list: inbound ACKs close outbound packets, and outbound ACKs
                // close inbound packets.
                Dictionary<uint, InBoundPacket> inboundPackets = new Dictionary<uint, InBoundPacket>();
                List<InBoundPacket> inboundAcked = new List<InBoundPacket>();
                Dictionary<uint, InBoundPacket> outboundPackets = new Dictionary<uint, InBoundPacket>();
                List<InBoundPacket> outboundAcked = new List<InBoundPacket>();

                try
                {
                    // The group's address goes into the pattern directly, and the match must begin
                    // at the title's first character with the direction sign followed by
                    // "[address]".
                    var regex = @"^(<|>)(\[" + groupInfo.IPAddress + @"\])";
                    StringBuilder output = new StringBuilder();
                    DateTime prevTimestamp = new DateTime(1900, 1, 1);

                    foreach (Packet packet in file)
                    {
                        if (packet.PacketType == PacketType.LogEntry)
                        {
                            var logEntry = packet as LogEntry;

                            // Process Inbound and Outbound packets only for the group
                            if (Regex.IsMatch(logEntry.Title, regex, RegexOptions.IgnoreCase))
                            {
                                // Timed as in the whole-file view, but prevTimestamp moves only on
                                // this group's lines, so the gap is between this group's packets.
                                TimeSpan elapsed = TimeSpan.FromSeconds(0);
                                if (prevTimestamp > DateTime.Parse("1900-01-02"))
                                {
                                    elapsed = logEntry.Timestamp - prevTimestamp;
                                }

                                byte[] rawData = ExtractCommandBytes(logEntry.Title);
                                var command = new LormetroInboundPacket(rawData);

                                // "<" lines come in from the group and ">" lines go out to it.
                                if (logEntry.Title.StartsWith("<"))
                                {
                                    // Not an ACK.
                                    if (command.Command != (UInt16)LormetroPacketType.AckNak)
                                    {
                                        // They should be unique; keep the first to arrive.
                                        if (inboundPackets.ContainsKey(command.PacketId))
                                        {
                                            // Notes like this are written before the packet's own
                                            // line, which is appended at the end of the iteration;
                                            // X2 pads to at least two hex digits, so id 10 prints
                                            // as "0A".
                                            output.AppendFormat("Duplicate Packet: {0:X2}\r\n", command.PacketId);
                                        }
                                        else
                                        {
                                            // Default Acknowledged to 1/1/1900 00:00:00
                                            inboundPackets[command.PacketId] = new InBoundPacket() { PacketId = command.PacketId, Arrived = logEntry.Timestamp };
                                        }
                                    }
                                    else //ACK
                                    {
                                        // lookup the pending send command and remove it (move to processed list).
                                        if (outboundPackets.ContainsKey(command.PacketId))
                                        {
                                            InBoundPacket pendingCommand = outboundPackets[command.PacketId];
                                            // The ACK's log time closes the outbound packet, and
                                            // ElapsedMs then gives its acknowledgement time.
                                            pendingCommand.Acknowledged = logEntry.Timestamp;

                                            outboundAcked.Add(pendingCommand);
                                            outboundPackets.Remove(command.PacketId);
                                        }
                                        else
                                        {
                                            output.AppendFormat("ACK/NAK could not find associated DNA Outbound Packet: {0:X2}\r\n", command.PacketId);
                                        }
                                    }
                                }
                                else
                                {
                                    // Decoded again as LormetroOutboundPacket for the command
                                    // range and the landing matrices; the line text still comes
                                    // from the inbound decode above.
                                    var outboundPacket = new LormetroOutboundPacket(rawData);

                                    if (outboundPacket.Command != (UInt16)LormetroPacketType.AckNak)
                                    {
                                        // Only commands in this numeric range become pending.
                                        // Other outbound non-ACK commands are printed but never
                                        // tracked, so an inbound ACK for one of them gets the
                                        // "could not find" note.
                                        if ((outboundPacket.Command >= (UInt16)LormetroPacketType.EsConfiguration) && (outboundPacket.Command <= (UInt16)LormetroPacketType.SsCardSwipe))
                                        {
                                            // They should be unique; keep the first to arrive.
                                            if (outboundPackets.ContainsKey(outboundPacket.PacketId))
                                            {
                                                output.AppendFormat("Duplicate Outbound DNA Packet: {0:X2}\r\n", outboundPacket.PacketId);
                                            }
                                            else
                                            {
                                                // Default Acknowledged to 1/1/1900 00:00:00
                                                outboundPackets[outboundPacket.PacketId] = new InBoundPacket() { PacketId = outboundPacket.PacketId, Arrived = logEntry.Timestamp };
                                            }

                                            // for Log Image and Cross Master Floor Vote Packets extract the landing matrix so it an be decoded.
                                            if (this.showLandingMatrix)
                                            {
                                                // Same landing matrix output as in
                                                // AnalyzeEntireFile, written before this packet's
                                                // line.
                                                bool hasLogicalMatrix = true;

                                                // there will be entries for each floor that is open in the landing matrix.
                                                for (int floor = 0; floor < 128; floor++)
                                                {
                                                    bool hasOpenFloor = false;

                                                    // Check the front matrix.
                                                    if (outboundPacket.LandingMatrixFront.Get(floor) == false)
                                                    {
                                                        output.AppendFormat("    Floor: {0}F is Open", floor + 1);
                                                        hasOpenFloor = true;
                                                        hasLogicalMatrix = false;
                                                    }

                                                    if (outboundPacket.LandingMatrixRear.Get(floor) == false)
                                                    {
                                                        output.AppendFormat("    Floor: {0}R is Open", floor + 1);
                                                        hasOpenFloor = true;
                                                        hasLogicalMatrix = false;
                                                    }

                                                    if (hasOpenFloor)
                                                    {
                                                        output.AppendLine();
                                                    }
                                                }

                                                if (hasLogicalMatrix)
                                                {
                                                    output.AppendLine("No Floors in landing matrix for " + outboundPacket.CommandName);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // lookup the pending send command and remove it (move to processed list).
                                        if (inboundPackets.ContainsKey(outboundPacket.PacketId))
                                        {
                                            InBoundPacket pendingCommand = inboundPackets[outboundPacket.PacketId];
                                            // An outbound ACK closes the inbound packet with the
                                            // same id.
                                            pendingCommand.Acknowledged = logEntry.Timestamp;

                                            inboundAcked.Add(pendingCommand);
                                            inboundPackets.Remove(outboundPacket.PacketId);
                                        }
                                        else
                                        {
                                            output.AppendFormat("ACK could not find associated LORMETRO Packet: {0:X2}\r\n", outboundPacket.PacketId);
                                        }
                                    }
                                }

                                output.AppendFormat("{0} ({1: 000.00}ms) {2} {3}\r\n", logEntry.Timestamp,
                                        elapsed.TotalMilliseconds, logEntry.Title, command.ToString());

                                prevTimestamp = logEntry.Timestamp;
                            }
                        }

                    }

                    // Separates the per-line log from the summary figures.
                    output.Append("=================================================\r\n");

                    // decode the acknowledged Inbound packets.
                    UInt32 packetsAnalyzed = 0;
                    UInt32 totalAcknowledgeTime = 0;
                    // 999 stands until the first acknowledged packet replaces it. With no
                    // acknowledged packets the report shows Min 999, Max 0 and Avg 0.
                    UInt32 minTime = 999;
                    UInt32 maxTime = 0;

                    // Packets still pending had no ACK anywhere in the file; they are counted here
                    // and left out of the timing figures.
                    if (inboundPackets.Count > 0)
                    {
                        output.AppendFormat("{0} Inbound packets left orphaned.\r\n", inboundPackets.Count);
                    }

                    foreach (InBoundPacket p in inboundAcked)
                    {
                        if (packetsAnalyzed == 0 || p.ElapsedMs < minTime) minTime = p.ElapsedMs;
                        if (p.ElapsedMs > maxTime) maxTime = p.ElapsedMs;

                        packetsAnalyzed++;
                        totalAcknowledgeTime += p.ElapsedMs;
                    }

                    // The average uses integer division, so times of 10 and 15 ms give 25 / 2 = 12
                    // ms.
                    output.AppendFormat("Inbound: Min Ack Time: {0}ms, Max Ack Time: {1}ms, Count: {2}, Avg: {3}ms \r\n",
                                    minTime, maxTime, packetsAnalyzed, packetsAnalyzed > 0 ? totalAcknowledgeTime / packetsAnalyzed : 0);

                    // decode the acknowledged Outbound packets.
                    packetsAnalyzed = 0;
                    // Reset so the outbound figures do not include the inbound ones.
                    totalAcknowledgeTime = 0;
                    minTime = 999;
                    maxTime = 0;

                    if (outboundPackets.Count > 0)
                    {
                        output.AppendFormat("{0} Outbound packets left orphaned.\r\n", outboundPackets.Count);

                    }

                    // Same calculation for outbound packets closed by inbound ACKs.
                    foreach (InBoundPacket p in outboundAcked)
                    {
                        if (packetsAnalyzed == 0 || p.ElapsedMs < minTime) minTime = p.ElapsedMs;
                        if (p.ElapsedMs > maxTime) maxTime = p.ElapsedMs;

                        packetsAnalyzed++;
                        totalAcknowledgeTime += p.ElapsedMs;
                    }

                    output.AppendFormat("Outbound: Min Ack Time: {0}ms, Max Ack Time: {1}ms, Count: {2}, Avg: {3}ms \r\n",
                                    minTime, maxTime, packetsAnalyzed, packetsAnalyzed > 0 ? totalAcknowledgeTime / packetsAnalyzed : 0);

                    if (output.Length > 0)
                    {
                        // The log and the summary reach txtLog together; an exception anywhere
                        // before this discards both.
                        txtLog.Text += output.ToString();
                    }

                }
                catch(Exception ex)
                {
                    MessageBox.Show(String.Format("Exception occurred during processing: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Process is enabled only when the text names an existing file; an empty name disables it.
        /// </summary>
        private void txtFileName_TextChanged(object sender, EventArgs e)
        {
            bool validFile = false;

            if (string.IsNullOrEmpty(txtFileName.Text) == false)
            {
                validFile = File.Exists(txtFileName.Text);
            }

            btnProcess.Enabled = validFile;
        }

        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            // Recounted on every change, including the txtLog.Clear at the start of a run, which
            // shows "0 lines".
            lblLineCount.Text = String.Format("{0} lines", txtLog.Lines.Length);
        }

        /// <summary>
        /// Ctrl+A selects the whole log; marking the key press as suppressed keeps it from reaching
        /// the text box as a typed key.
        /// </summary>
        private void txtLog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                var txt = sender as TextBox;

                if (txt != null)
                    txt.SelectAll();

                e.SuppressKeyPress = true;
            }
        }
    }
}
