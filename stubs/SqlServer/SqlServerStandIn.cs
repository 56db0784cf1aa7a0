// Stand-in for SQL Server: the DNA database is a SQLite file reached through EF6's SQLite provider.
// This adds what SQL Server has and SQLite lacks for the project's own SQL: the GETDATE() and LEN()
// functions, a CHARINDEX() that ignores case as SQL Server's does (the provider writes StartsWith
// with it), and an EF6 command interceptor (configured in App.config) that lets the SQL Server-only
// schema batches (IF NOT EXISTS ... BEGIN ALTER ..., DECLARE @... ALTER ...) pass as done, since
// schema.sql already holds what they add. All other SQL runs on SQLite as written.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    [SQLiteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GetDateFunction : SQLiteFunction
    {
        // Local now, in the text form System.Data.SQLite stores dates in.
        public override object Invoke(object[] args) => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF");
    }

    [SQLiteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class LenFunction : SQLiteFunction
    {
        // SQL Server's LEN leaves trailing blanks out.
        public override object Invoke(object[] args) => args[0] is DBNull || args[0] == null ? (object)DBNull.Value : Convert.ToString(args[0]).TrimEnd(' ').Length;
    }

    [SQLiteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class CharIndexFunction : SQLiteFunction
    {
        // SQL Server compares text without regard to case; SQLite's own CHARINDEX does not.
        public override object Invoke(object[] args) => args[0] is DBNull || args[1] is DBNull ? (object)DBNull.Value : Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.OrdinalIgnoreCase) + 1;
    }

    public static class SqlServerFunctions
    {
        private static bool _registered;

        /// <summary>Makes GETDATE(), LEN() and CHARINDEX() known to every SQLite connection opened after this.</summary>
        public static void Register()
        {
            if (_registered)
                return;
            SQLiteFunction.RegisterFunction(typeof(GetDateFunction));
            SQLiteFunction.RegisterFunction(typeof(LenFunction));
            SQLiteFunction.RegisterFunction(typeof(CharIndexFunction));
            _registered = true;
        }
    }

    /// <summary>Configured in App.config; registers the functions and passes the SQL Server-only schema batches.</summary>
    public class SqlServerBatchInterceptor : IDbCommandInterceptor
    {
        private static readonly Regex SchemaBatch = new Regex(@"^\s*(IF\s+NOT\s+EXISTS|DECLARE\s+@|SET\s+ANSI_NULLS)[\s\S]*\bALTER\s+TABLE\b", RegexOptions.IgnoreCase);

        public SqlServerBatchInterceptor()
        {
            SqlServerFunctions.Register();
        }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            if (SchemaBatch.IsMatch(command.CommandText))
                interceptionContext.Result = 0;
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }
        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }
        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            if (interceptionContext.Result != null && !(interceptionContext.Result is SqlServerReader))
                interceptionContext.Result = new SqlServerReader(interceptionContext.Result);
        }
        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
    }
}

namespace SqlServerStandIn
{
    /// <summary>
    /// SQLite's reader answers GetOrdinal of a missing column with -1; SQL Server's throws, which is
    /// how EF's SqlQuery leaves a property that the query has no column for unset.
    /// </summary>
    public class SqlServerReader : DbDataReader
    {
        private readonly DbDataReader _r;

        public SqlServerReader(DbDataReader reader) { _r = reader; }

        public override int GetOrdinal(string name)
        {
            var i = _r.GetOrdinal(name);
            if (i < 0)
                throw new IndexOutOfRangeException(name);
            return i;
        }

        public override object this[int ordinal] => _r[ordinal];
        public override object this[string name] => _r[GetOrdinal(name)];
        public override int Depth => _r.Depth;
        public override int FieldCount => _r.FieldCount;
        public override bool HasRows => _r.HasRows;
        public override bool IsClosed => _r.IsClosed;
        public override int RecordsAffected => _r.RecordsAffected;
        public override int VisibleFieldCount => _r.VisibleFieldCount;
        public override void Close() => _r.Close();
        public override bool GetBoolean(int ordinal) => _r.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _r.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _r.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _r.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _r.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _r.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _r.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => ((IEnumerable)_r).GetEnumerator();
        public override Type GetFieldType(int ordinal) => _r.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _r.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _r.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _r.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _r.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _r.GetInt64(ordinal);
        public override string GetName(int ordinal) => _r.GetName(ordinal);
        public override DataTable GetSchemaTable() => _r.GetSchemaTable();
        public override string GetString(int ordinal) => _r.GetString(ordinal);
        public override object GetValue(int ordinal) => _r.GetValue(ordinal);
        public override int GetValues(object[] values) => _r.GetValues(values);
        public override bool IsDBNull(int ordinal) => _r.IsDBNull(ordinal);
        public override bool NextResult() => _r.NextResult();
        public override bool Read() => _r.Read();
        protected override void Dispose(bool disposing) { if (disposing) _r.Dispose(); base.Dispose(disposing); }
    }
}
