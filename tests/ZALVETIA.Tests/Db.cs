using System;
using System.IO;
using MySqlConnector;

namespace ZALVETIA.Tests
{
    /// <summary>The MariaDB that the test command starts, with the user of setupl.ini.</summary>
    public static class Db
    {
        public const string Owner = "localhost|3306|zalvetia|zalvetia|zalvetia";

        public static void Exec(string sql, string database = "zalvetia")
        {
            using (var c = new MySqlConnection("Server=localhost;Port=3306;Uid=zalvetia;Pwd=zalvetia;SslMode=none;Database=" + database))
            {
                c.Open();
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, string database = "zalvetia")
        {
            using (var c = new MySqlConnection("Server=localhost;Port=3306;Uid=zalvetia;Pwd=zalvetia;SslMode=none;Database=" + database))
            {
                c.Open();
                return new MySqlCommand(sql, c).ExecuteScalar();
            }
        }

        /// <summary>A file of the test data that the test command makes (certificates).</summary>
        public static string TestData(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ZALVETIA_TESTDATA") ?? ".testdata", name);
        }
    }
}
