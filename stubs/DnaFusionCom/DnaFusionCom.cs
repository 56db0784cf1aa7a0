// Stand-in for the DNA Fusion host's COM objects; not the products themselves: ADODB's recordset,
// NOBJ32Lib's TopLevelObject and AUDITCLI32Lib's DNASetting, with the members ConfigureDedSwipe
// calls. They run its SQL on the DNA database, the SQLite file that the program's "dnaModel"
// connection string names (SQL Server's LEN() from the SQL Server stand-in).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;

namespace ADODB
{
    public interface _Recordset
    {
        bool EOF { get; }
        Fields Fields { get; }
        void MoveNext();
        void Close();
    }

    /// <summary>A forward-only recordset over rows read in full when it is opened.</summary>
    public class Recordset : _Recordset
    {
        internal readonly List<string> Names = new List<string>();
        internal readonly List<object[]> Rows = new List<object[]>();
        internal int Position;

        public bool EOF => Position >= Rows.Count;
        public Fields Fields => new Fields(this);
        public void MoveNext() => Position++;
        public void Close() => Position = Rows.Count;
    }

    public class Fields
    {
        private readonly Recordset _rs;

        internal Fields(Recordset rs)
        {
            _rs = rs;
        }

        public Field this[object index]
        {
            get
            {
                var i = index is string name ? _rs.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index);
                if (i < 0 || _rs.EOF)
                    throw new IndexOutOfRangeException(Convert.ToString(index));
                return new Field(_rs.Rows[_rs.Position][i]);
            }
        }
    }

    public class Field
    {
        internal Field(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}

namespace NOBJ32Lib
{
    using ADODB;

    public class TopLevelObject
    {
        internal static SQLiteConnection Open()
        {
            SqlServerStandIn.SqlServerFunctions.Register();
            var conn = new SQLiteConnection(ConfigurationManager.ConnectionStrings["dnaModel"].ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>Runs a query; returns its rows as a recordset.</summary>
        public object FetchRSWithSQL(string sql)
        {
            var rs = new Recordset();
            using (var conn = Open())
            using (var cmd = new SQLiteCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    rs.Names.Add(reader.GetName(i));
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rs.Rows.Add(row);
                }
            }
            return rs;
        }

        public void ExecuteDnaSQL(string sql)
        {
            using (var conn = Open())
            using (var cmd = new SQLiteCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }
    }
}

namespace AUDITCLI32Lib
{
    /// <summary>One DNASettings row; Add inserts it.</summary>
    public class DNASetting
    {
        public string KeyName { get; set; }
        public string SettingName { get; set; }
        public int ValueSetting1 { get; set; }
        public string StationName { get; set; }
        public string OperatorName { get; set; }

        public void Add()
        {
            using (var conn = NOBJ32Lib.TopLevelObject.Open())
            using (var cmd = new SQLiteCommand("INSERT INTO DNASettings (KeyName, SettingName, ValueSetting1, StationName, OperatorName) VALUES (@key, @name, @value, @station, @operator)", conn))
            {
                cmd.Parameters.AddWithValue("@key", KeyName);
                cmd.Parameters.AddWithValue("@name", SettingName);
                cmd.Parameters.AddWithValue("@value", ValueSetting1);
                cmd.Parameters.AddWithValue("@station", StationName);
                cmd.Parameters.AddWithValue("@operator", OperatorName);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
