// Stand-in for the SmartInspect logging library (Gurock.SmartInspect); not the product itself.
// It writes each log entry as one line of text, "timestamp<TAB>level<TAB>title[<TAB>exception]", to the file that
// the file(filename="...") part of the connections string names. Other connections (the pipe to
// a desktop viewer) are not rebuilt and are ignored.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public enum Level { Debug, Verbose, Message, Warning, Error, Fatal, Control }

    /// <summary>Declared for callers that hold one; the stand-in never reloads a configuration.</summary>
    public class ConfigurationTimer { }

    public class SmartInspect
    {
        private readonly object _writeLock = new object();

        public string AppName { get; set; }
        public string Connections { get; set; }
        public Level Level { get; set; } = Level.Debug;
        public bool Enabled { get; set; }

        /// <summary>Takes the connections line of a .sic file ("connections = ...") and enables logging.</summary>
        public void LoadConnections(string fileName)
        {
            foreach (var line in File.ReadAllLines(fileName))
            {
                var m = Regex.Match(line, @"^\s*connections\s*=\s*(.*)$", RegexOptions.IgnoreCase);
                if (m.Success)
                    Connections = m.Groups[1].Value.Trim();
            }
            Enabled = true;
        }

        internal void Write(Level level, string title, Exception e = null)
        {
            if (!Enabled || level < Level || Connections == null)
                return;
            var file = Regex.Match(Connections, @"file\s*\((?:[^()""]|""[^""]*"")*?filename\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
            if (!file.Success)
                return;
            var path = file.Groups[1].Value;
            var line = DateTime.Now.ToString("o") + "\t" + level + "\t" + Escape(title) + (e == null ? "" : "\t" + Escape(e.ToString())) + Environment.NewLine;
            lock (_writeLock)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                File.AppendAllText(path, line);
            }
        }

        internal static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }

    public class Session
    {
        private readonly SmartInspect _parent;

        public Session(SmartInspect parent)
        {
            _parent = parent;
        }

        public void LogMessage(string title) => _parent.Write(Level.Message, title);
        public void LogWarning(string title) => _parent.Write(Level.Warning, title);
        public void LogError(string title) => _parent.Write(Level.Error, title);
        public void LogException(string title, Exception e) => _parent.Write(Level.Error, title, e);
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect();
        public static readonly Session Main = new Session(Si);
    }
}
