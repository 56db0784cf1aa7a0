/*
 * Gives each database test an empty SQLite file built from schema.sql in a new temporary folder,
 * and runs statements against it with a fresh connection per call. Create must run first: it sets
 * Dir, which File_, Exec and Scalar all read. Dir is one static value, so the assembly attribute
 * runs tests one at a time; otherwise one test could switch the folder while another is still
 * using it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh database made from schema.sql, in a folder of its own, for each test.</summary>
    internal static class TestDb
    {
        public static string Dir { get; private set; }

        public static void Create()
        {
            Dir = Path.Combine(Path.GetTempPath(), "dnatest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // The trailing separator lets a file name appended to the DataDirectory value land
            // inside this folder rather than beside it.
            AppDomain.CurrentDomain.SetData("DataDirectory", Dir + Path.DirectorySeparatorChar);
            Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
        }

        public static string File_ => Path.Combine(Dir, "dna.db");

        public static void Exec(string sql, params object[] args)
        {
            using (var conn = new SQLiteConnection("Data Source=" + File_))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static object Scalar(string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + File_))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }
    }

    /// <summary>A test on the SQLite database: skipped, saying why, off x86-64 (SQLite's native part exists for it alone).</summary>
    public sealed class DbFactAttribute : FactAttribute
    {
        public DbFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "SQLite's native library ships for Linux x86-64 only";
        }
    }
}
