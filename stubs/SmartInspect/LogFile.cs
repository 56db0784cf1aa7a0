// Stand-in for the SmartInspect SDK's log reader (Gurock.SmartInspect.SDK); not the product itself.
// It reads back the text lines that the Gurock.SmartInspect stand-in writes, one LogEntry each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Gurock.SmartInspect.SDK
{
    public enum PacketType { LogEntry }

    public abstract class Packet
    {
        public abstract PacketType PacketType { get; }
    }

    public class LogEntry : Packet
    {
        public override PacketType PacketType => PacketType.LogEntry;
        public string Title { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public interface ILog : IEnumerable<Packet>, IDisposable { }

    public class LogFile : ILog
    {
        private readonly List<Packet> _packets = new List<Packet>();

        public LogFile(string fileName)
        {
            foreach (var line in File.ReadAllLines(fileName))
            {
                var parts = line.Split('\t');
                if (parts.Length >= 3)
                    _packets.Add(new LogEntry
                    {
                        Timestamp = DateTime.Parse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Title = Unescape(parts[2])
                    });
            }
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
                }
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public IEnumerator<Packet> GetEnumerator() => _packets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
