/*
 * Tests of the static SiLogger. Each call is written to the shared ACS.sil file under the common
 * documents folder and raised through the matching event, and the tests read the file back with
 * the SmartInspect SDK. Titles carry a fresh Guid, because the file keeps entries from earlier
 * runs and AssertLogged needs exactly one match. The last test starts a second AppDomain to
 * compare a logger set up from a saved .sic file with the built-in setup.
 */
using System;
using System.IO;
using System.Linq;
using Gurock.SmartInspect.SDK;
using SmartInspectLogging;
using Xunit;

namespace Tests
{
    public class SiLoggerTests
    {
        // SiLogger's own folders, as its setup builds them.
        internal static readonly string LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Fabrikam Security, Inc\ACS");
        /// <summary>
        /// The file that the built-in setup writes, in LogDir's Log Files folder; ServiceTests
        /// reads it too.
        /// </summary>
        internal static readonly string LogFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Fabrikam Security, Inc\ACS\Log Files"), "ACS.sil");

        internal static LogEntry[] Entries(string path, string title)
        {
            // OfType keeps only log entries, and the filter keeps only those whose title matches
            // exactly.
            using (ILog file = new LogFile(path))
                return file.OfType<LogEntry>().Where(e => e.Title == title).ToArray();
        }

        private static void AssertLogged(string title, DateTime before)
        {
            var entry = Assert.Single(Entries(LogFilePath, title));
            // The timestamp bound ties the single match to this run.
            Assert.InRange(entry.Timestamp, before, DateTime.Now);
        }

        [Fact]
        public void LogMessageAndWarningWriteFormattedEntriesAndRaiseOnLogMessage()
        {
            var id = Guid.NewGuid();
            var raised = new System.Collections.Generic.List<string>();
            LogMessageHandler handler = (s, e) => raised.Add(e.Message);
            var before = DateTime.Now;
            SiLogger.OnLogMessage += handler;
            try
            {
                // Arguments are formatted into the title as string.Format would.
                SiLogger.LogMessage("message {0} {1}", id, 7);
                SiLogger.LogWarning("warning {0}", id);
            }
            finally { SiLogger.OnLogMessage -= handler; }

            AssertLogged($"message {id} 7", before);
            AssertLogged($"warning {id}", before);
            // Warnings raise OnLogMessage as well, so both land in the same list.
            Assert.Contains($"message {id} 7", raised);
            Assert.Contains($"warning {id}", raised);
        }

        [Fact]
        public void LogErrorWritesEntryAndRaisesOnLogError()
        {
            var id = Guid.NewGuid();
            string raised = null;
            LogMessageHandler handler = (s, e) => raised = e.Message;
            var before = DateTime.Now;
            SiLogger.OnLogError += handler;
            try { SiLogger.LogError("error {0}", id); }
            finally { SiLogger.OnLogError -= handler; }

            AssertLogged($"error {id}", before);
            Assert.Equal($"error {id}", raised);
        }

        [Fact]
        public void LogExceptionKeepsTitleAsGivenAndRaisesOnLogException()
        {
            // The {0} is never filled in: LogException keeps the title as given.
            var title = "exception {0} " + Guid.NewGuid();
            var ex = new InvalidOperationException("boom");
            LogExceptionEventArgs raised = null;
            LogExceptionHandler handler = (s, e) => raised = e;
            var before = DateTime.Now;
            SiLogger.OnLogException += handler;
            try { SiLogger.LogException(title, ex); }
            finally { SiLogger.OnLogException -= handler; }

            AssertLogged(title, before);
            Assert.Equal(title, raised.Title);
            // The event passes the same exception object.
            Assert.Same(ex, raised.Ex);
        }

        [Fact]
        public void SavedSicFileTakesPrecedenceOverBuiltInSetup()
        {
            // Logging once here sets this domain up before the .sic file exists, so it keeps
            // writing to LogFilePath.
            SiLogger.LogMessage("setup of this domain first"); // this domain keeps the built-in setup
            var sicLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sil");
            var sic = Path.Combine(LogDir, "SmartInspect.sic");
            File.WriteAllText(sic, "connections = file(filename=\"" + sicLog + "\", append=true)\n");
            // A new domain has fresh statics, so SiLogger sets itself up again there and finds the
            // .sic file.
            var domain = AppDomain.CreateDomain("sic", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The title crosses into the domain as domain data, because DoCallBack takes no
                // arguments.
                domain.SetData("title", "from sic");
                domain.DoCallBack(LogInThisDomain);
            }
            finally
            {
                AppDomain.Unload(domain);
                // Deleted so no later setup picks up the redirect.
                File.Delete(sic);
            }

            Assert.Single(Entries(sicLog, "from sic"));
            // The entry went only to the file that the .sic names.
            Assert.Empty(Entries(LogFilePath, "from sic"));
        }

        private static void LogInThisDomain()
        {
            SiLogger.LogMessage((string)AppDomain.CurrentDomain.GetData("title"));
        }
    }
}
