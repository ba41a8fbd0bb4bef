using System;
using System.IO;
using MySqlConnector;

namespace ZALVETIA.Tests
{
    /// <summary>The MariaDB that the test command starts, with the user of setupl.ini.</summary>
    public static class Db
    {
        public const string Owner = "localhost|3306|zalvetia|zalvetia|zalvetia";

        public static void Exec(string sql, string database = "zalvetia") { Scalar(sql, database); }

        public static object Scalar(string sql, string database = "zalvetia")
        {
            using (var c = new MySqlConnection("Server=localhost;Port=3306;Uid=zalvetia;Pwd=zalvetia;SslMode=none;Database=" + database))
            {
                c.Open();
                return new MySqlCommand(sql, c).ExecuteScalar();
            }
        }

        /// <summary>A log that the libraries write beside the DLL (mysql_log.txt, spec.log, sftp.log).</summary>
        public static string Log(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        }

        /// <summary>A file of the test data that the test command makes (certificates).</summary>
        public static string TestData(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ZALVETIA_TESTDATA") ?? ".testdata", name);
        }
    }
}
