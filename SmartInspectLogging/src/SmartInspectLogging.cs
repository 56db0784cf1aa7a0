/*
 * Sends log entries to SmartInspect and raises events so other code can watch each entry. The
 * static constructor sets up SmartInspect once, before any logging call. A SmartInspect.sic file
 * in the common documents folder, if it exists, supplies the connections; otherwise the code
 * builds a rotating file log and a named-pipe connection. Messages and warnings raise
 * OnLogMessage, errors raise OnLogError, and exceptions raise OnLogException, each after
 * SmartInspect has the entry and with a null sender.
 */
using System;
using System.IO;

namespace SmartInspectLogging
{
    public static class SiLogger
    {
        private static Gurock.SmartInspect.ConfigurationTimer _siConfigTimer;

        public static event LogMessageHandler OnLogMessage;
        public static event LogExceptionHandler OnLogException;
        public static event LogMessageHandler OnLogError;
        /// <summary>
        /// Runs once, before the first member is used, so every Log call finds the connections
        /// already set.
        /// </summary>
        static SiLogger()
        {
            SetupSi();
        }
        private static void SetupSi()
        {
            // find/create a folder to hold smartinspect log files
            string logdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Fabrikam Security, Inc\ACS");

            // create the directory if it doesn't exist
            if (!Directory.Exists(logdir))
                Directory.CreateDirectory(logdir);

            // get filename
            string sicpath = Path.Combine(logdir, "SmartInspect.sic");

            // The early return lets the file decide the connections; AppName, Level and Enabled
            // below are then not set by this code.
            if (File.Exists(sicpath))
            {
                Gurock.SmartInspect.SiAuto.Si.LoadConnections(sicpath);
                return;
            }

            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Fabrikam Security, Inc\ACS\Log Files");
            if (!Directory.Exists(logFilePath))
                Directory.CreateDirectory(logFilePath);

            var logname = Path.Combine(logFilePath, "ACS.sil");

            Gurock.SmartInspect.SiAuto.Si.AppName = "ACS";
            // The file connection appends, rotates daily, keeps at most 25 parts, flushes on error
            // and reconnects after failures.
            string cfg = "file(append=true, " +
                            "filename=\"" + logname + "\", " +
                            "maxsize=51200, rotate=daily, maxparts=25, backlog=0, caption=DNAFusion, flushon=error, keepopen=false, level=debug, reconnect=true)";

            // setup pipe connection
            cfg = cfg + ",pipe(reconnect=true, reconnect.interval=5)";

            Gurock.SmartInspect.SiAuto.Si.Connections = cfg;
            Gurock.SmartInspect.SiAuto.Si.Level = Gurock.SmartInspect.Level.Debug;
            Gurock.SmartInspect.SiAuto.Si.Enabled = true;
        }

        public static void LogMessage(string titleFmt, params object[] args)
        {
            // string.Format throws FormatException if a placeholder index has no matching
            // argument; literal braces in titleFmt must be doubled.
            var logMsg = string.Format(titleFmt, args);

            Gurock.SmartInspect.SiAuto.Main.LogMessage(logMsg);

            // ?.Invoke skips the call when no handler is attached; the sender is null because the
            // class is static.
            OnLogMessage?.Invoke(null, new LogMessageEventArgs(logMsg));
        }

        public static void LogWarning(string titleFmt, params object[] args)
        {
            var logWarning = string.Format(titleFmt, args);

            Gurock.SmartInspect.SiAuto.Main.LogWarning(logWarning);

            // Warnings raise OnLogMessage, so subscribers receive them with no way to tell them
            // from plain messages.
            OnLogMessage?.Invoke(null, new LogMessageEventArgs(logWarning));
        }

        public static void LogError(string titleFmt, params object[] args)
        {
            var logErrMsg = string.Format(titleFmt, args);

            Gurock.SmartInspect.SiAuto.Main.LogError(logErrMsg);

            OnLogError?.Invoke(null, new LogMessageEventArgs(logErrMsg));
        }

        public static void LogException(string titleFmt, Exception e)
        {
            // titleFmt is passed as it is, not formatted.
            Gurock.SmartInspect.SiAuto.Main.LogException(titleFmt, e);

            OnLogException?.Invoke(null, new LogExceptionEventArgs(titleFmt, e));
	    }
    }

    public delegate void LogMessageHandler(object sender, LogMessageEventArgs e);
    public delegate void LogExceptionHandler(object sender, LogExceptionEventArgs e);

    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public LogMessageEventArgs(string Msg)
        {
            Message = Msg;
        }
    }

    public class LogExceptionEventArgs : EventArgs
    {
        public string Title { get; set; }
        public Exception Ex { get; set; }

        public LogExceptionEventArgs(string title, Exception e)
        {
            Title = title;
            Ex = e;
        }
    }
}
