/*
 * Bridges MySQL to a caller that reads result rows as raw bytes, and copies tables between
 * servers. The row API keeps state per thread. MySqlExecBin opens a connection and reader and
 * stores them with the column count and output mode; MySqlCopyData is then called once per row
 * until it returns 0 or -1, and MySqlReset or the next MySqlExecBin closes everything.
 * cs_mysql_copy_table_diff_server does not use that state and copies shared columns in batched
 * multi-row INSERTs inside one transaction. Errors are appended to mysql_log.txt in the
 * application base directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MySqlConnector;
using System.Text;
using System.IO;

namespace ZALVETIA
{
    public static class MySqlDll
    {
        // === THREAD-STATIC stanje (više MDI forma može paralelno) ===
        [ThreadStatic] private static MySqlConnection conn;
        /// <summary>
        /// Reader and connection belong to the thread that called MySqlExecBin; any other thread
        /// sees its own null state and gets 0 from MySqlCopyData.
        /// </summary>
        [ThreadStatic] private static MySqlDataReader reader;
        [ThreadStatic] private static int fieldCount = 0;
        /// <summary>
        /// 0 selects fixed 255-byte fields in MySqlCopyData, and any other value selects the
        /// separator-joined row format.
        /// </summary>
        [ThreadStatic] private static int vrstaRezultata = 0;

        private const int FIELD_LEN = 255;
        /// <summary>
        /// Code page 1250 turns field text into bytes, matching CharSet=cp1250 in ConnectionString.
        /// </summary>
        private static readonly Encoding enc1250 = Encoding.GetEncoding(1250);

        //------------------------------------------------------------
        // 1) OPEN + EXEC + COUNT
        //------------------------------------------------------------
        public static int MySqlExecBin(
            string naredba,
            string server,
            int port,
            string user,
            string pass,
            string database,
            out int brojSlogova,
            out int brojPolja,
            int vrsta_rezultata,
            out string greska
        )
        {
            // Closing first discards any connection and reader still open on this thread, since
            // only one pending result is kept per thread.
            CloseReader();
            brojSlogova = 0;
            brojPolja = 0;
            greska = string.Empty;
            vrstaRezultata = vrsta_rezultata;

            try
            {
                // The connection stays open after return until CloseReader runs through the end of
                // rows, an error, MySqlReset or the next MySqlExecBin.
                conn = new MySqlConnection(ConnectionString(server, port, database, user, pass));
                conn.Open();

                reader = new MySqlCommand(naredba, conn).ExecuteReader();

                fieldCount = reader.FieldCount;
                brojPolja = fieldCount;
                // NAPOMENA: brojSlogova se ne može znati unaprijed (SELECT*)
                // Clarion koristi cs_mysql_fetch(); C# ovdje samo vraća 1/0
                return 1;
            }
            catch (Exception ex)
            {
                CloseReader();
                string msg = "MySqlExecBin: " + ex.Message;
                LogError(server, msg);   // <- write to mysql_log.txt
                greska = msg;            // <- write to %greska
                return 0;
            }
        }

        //------------------------------------------------------------
        // 2) FETCH
        //------------------------------------------------------------
        public static int MySqlCopyData(IntPtr dest, int maxLen)
        {
            // Writes the next row to dest and returns its byte count. It returns 0 when no reader
            // is open or the rows are exhausted, which also closes everything, and -1 after an
            // error.
            if (reader == null || reader.IsClosed)
                return 0;

            try
            {
                if (!reader.Read())
                {
                    CloseReader();
                    return 0;                       // 0 → nema više redova, -1 → greška
                }

                if (vrstaRezultata == 0)            // fiksni blokovi 255 B
                {
                    // Each field takes exactly 255 bytes, truncated or padded with spaces, so 3
                    // columns make a 765-byte row; a maxLen of 500 copies only the first 500
                    // bytes, and this mode writes no terminating zero.
                    byte[] buf = new byte[fieldCount * FIELD_LEN];

                    for (int i = 0; i < fieldCount; i++)
                    {
                        // NULL and an empty value both become 255 spaces.
                        string val = reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString();
                        byte[] fieldBytes = enc1250.GetBytes(val);

                        int pos = i * FIELD_LEN;
                        int copyLen = Math.Min(fieldBytes.Length, FIELD_LEN);

                        Buffer.BlockCopy(fieldBytes, 0, buf, pos, copyLen);

                        for (int j = copyLen; j < FIELD_LEN; j++)
                            buf[pos + j] = (byte)' ';
                    }

                    int copy = Math.Min(maxLen, buf.Length);
                    Marshal.Copy(buf, 0, dest, copy);
                    return copy;
                }

                // vrsta_rezultata == 1 -> delimiter mode (RS RS)
                string DELIM = '\x1E'.ToString(); // ASCII 30 Record Separator

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < fieldCount; i++)
                {
                    // Fields A, NULL and BC give A, two separators, nothing, two separators and
                    // BC, which is 7 bytes; NULL and empty text look the same here.
                    if (i > 0)
                        sb.Append(DELIM).Append(DELIM); // DVA RS separatora

                    string val = reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString();
                    sb.Append(val);
                }

                string rowString = sb.ToString();
                byte[] delimBytes = enc1250.GetBytes(rowString);

                int bytesToCopy = Math.Min(maxLen, delimBytes.Length);
                Marshal.Copy(delimBytes, 0, dest, bytesToCopy);

                // uvijek nulta-termiraj radi sigurnosti
                if (bytesToCopy < maxLen)
                    Marshal.WriteByte(dest, bytesToCopy, 0);

                // The returned count excludes the zero byte, and when the row fills maxLen exactly
                // no zero is written.
                return bytesToCopy;
            }
            catch (Exception ex)
            {
                // The full exception text is logged, not just the message, and closing the reader
                // makes the next call return 0.
                LogError(conn?.DataSource ?? "?", "MySqlCopyData: " + ex.ToString());
                CloseReader();
                return -1;
            }
        }

        //------------------------------------------------------------
        // 3) RESET  (zatvara sve)
        //------------------------------------------------------------
        public static void MySqlReset()
        {
            CloseReader();
        }

        /// <summary>
        /// Closes the reader before its connection and clears all per-thread state; errors while
        /// closing are ignored, so the reset still completes.
        /// </summary>
        private static void CloseReader()
        {
            try
            {
                reader?.Close();
                conn?.Close();
                reader?.Dispose();
                conn?.Dispose();
            }
            catch { /* ignore */ }

            reader = null;
            conn = null;
            fieldCount = 0;
            vrstaRezultata = 0;
        }

        /// <summary>
        /// MySQL connection string s portom + CharSet=cp1250, TLS kad ga server nudi; lozinku
        /// upisuje builder, pa ';' ili '=' u njoj ne kvare string.
        /// </summary>
        private static string ConnectionString(string server, int port, string database, string user, string pass)
        {
            // Only the password goes through the builder; server, database and user are
            // interpolated as given. DefaultCommandTimeout is 600 seconds, and AllowUserVariables
            // lets statements use @variables.
            string cs =
                $"Server={server};Port={port};Database={database};Uid={user};" +
                $"SslMode=Preferred;AllowUserVariables=true;" +
                $"CharSet=cp1250;TreatTinyAsBoolean=false;DefaultCommandTimeout=600;";
            return new MySqlConnectionStringBuilder(cs) { Password = pass }.ConnectionString;
        }

        /// <summary>
        /// Writes to the same log file as the other writers but tags the line with the server name
        /// instead of a function name.
        /// </summary>
        private static void LogError(string server, string msg)
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{server}]  {msg}{Environment.NewLine}";
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt"),
                    line);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns 0 after committing every row, or -1 with the exception message placed in error,
        /// which may be null.
        /// </summary>
        public static int cs_mysql_copy_table_diff_server(
                     string src_table, string src_host, int src_port, string src_user, string src_pass, string src_db,
                     string dst_table, string dst_host, int dst_port, string dst_user, string dst_pass, string dst_db,
                     string whereClause, int buffer, StringBuilder error)
        {
            try
            {
                // SOURCE i DEST connection stringovi
                string srcCs = ConnectionString(src_host, src_port, src_db, src_user, src_pass);
                string dstCs = ConnectionString(dst_host, dst_port, dst_db, dst_user, dst_pass);

                // razdvoji schema i tablicu
                SplitTableName(src_table, out string srcSchema, out string srcTable);
                SplitTableName(dst_table, out string dstSchema, out string dstTable);
                // A schema.table name overrides the database used for column lookup and in the SQL
                // text, while both connections still open with src_db and dst_db as passed,
                // because the connection strings were built above.
                if (!string.IsNullOrEmpty(srcSchema)) src_db = srcSchema;
                if (!string.IsNullOrEmpty(dstSchema)) dst_db = dstSchema;

                using (var srcConn = new MySqlConnection(srcCs))
                using (var dstConn = new MySqlConnection(dstCs))
                {
                    srcConn.Open();
                    dstConn.Open();

                    var srcCols = LoadColumns(srcConn, src_db, srcTable);
                    var dstCols = LoadColumns(dstConn, dst_db, dstTable);

                    // Only columns present in both tables, compared ignoring case, are copied, in
                    // source column order; when none match the throw below gives -1, which also
                    // covers a missing table because LoadColumns then returns nothing.
                    var cols = srcCols.Where(c => dstCols.Any(d => d.Equals(c, StringComparison.OrdinalIgnoreCase))).ToList();
                    if (cols.Count == 0)
                        throw new Exception($"Nema zajedničkih polja između tablica ({src_db}.{srcTable} → {dst_db}.{dstTable}).");

                    string sql = $"SELECT {string.Join(",", cols.Select(QuoteName))} FROM {QuoteName(src_db)}.{QuoteName(srcTable)}";
                    // whereClause is appended verbatim after WHERE, so it has to be valid SQL for
                    // the source table.
                    if (!string.IsNullOrWhiteSpace(whereClause))
                        sql += " WHERE " + whereClause;

                    using (var cmd = new MySqlCommand(sql, srcConn))
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                    using (var tx = dstConn.BeginTransaction())
                    {
                        var sb = new StringBuilder(1024 * 1024);
                        int currentSize = 0;

                        while (reader.Read())
                        {
                            int rowSize = 0;
                            for (int i = 0; i < cols.Count; i++)
                            {
                                if (!reader.IsDBNull(i))
                                {
                                    string s = reader.GetValue(i).ToString();
                                    rowSize += enc1250.GetByteCount(s);
                                }
                            }

                            // rowSize sums the code page 1250 length of non-null values, and a
                            // batch is sent before the row that would push it past buffer. With
                            // buffer 100 and 40-byte rows, two rows go per INSERT; a single row
                            // larger than buffer still goes alone, and buffer 0 sends one row per
                            // INSERT.
                            if (sb.Length > 0 && currentSize + rowSize > buffer)
                            {
                                ExecInsert(dstConn, tx, QuoteName(dst_db) + "." + QuoteName(dstTable), cols, sb);
                                sb.Clear();
                                currentSize = 0;
                            }

                            if (sb.Length > 0) sb.Append(",");
                            sb.Append("(");
                            for (int i = 0; i < cols.Count; i++)
                            {
                                if (i > 0) sb.Append(",");
                                if (reader.IsDBNull(i))
                                    sb.Append("NULL");
                                else
                                    sb.Append(SqlValue(reader.GetValue(i)));
                            }
                            sb.Append(")");

                            currentSize += rowSize;
                        }

                        if (sb.Length > 0)
                            ExecInsert(dstConn, tx, QuoteName(dst_db) + "." + QuoteName(dstTable), cols, sb);

                        // Every batch runs in this transaction; if anything throws before Commit,
                        // the transaction is disposed without being committed.
                        tx.Commit();
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                // src_db and dst_db may already hold the schema parts taken from the table names.
                try { Log("cs_mysql_copy_table_diff_server ERROR | SRC=" + src_db + "." + src_table + " -> DST=" + dst_db + "." + dst_table + Environment.NewLine + ex.ToString()); } catch { }
                error?.Clear();
                error?.Append(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Reads one table's column names from INFORMATION_SCHEMA in table order, using parameters;
        /// an unknown table gives an empty list rather than an error.
        /// </summary>
        private static List<string> LoadColumns(MySqlConnection conn, string db, string table)
        {
            var list = new List<string>();
            string sql = @"SELECT COLUMN_NAME
              FROM INFORMATION_SCHEMA.COLUMNS
              WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@tbl
              ORDER BY ORDINAL_POSITION";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@db", db);
                cmd.Parameters.AddWithValue("@tbl", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(r.GetString(0));
            }
            return list;
        }

        /// <summary>
        /// Renders a value as a MySQL literal for the INSERT text. Strings double backslashes and
        /// single quotes, so it's a\b becomes 'it''s a\\b'. DateTime drops fractions of a second,
        /// and bytes become a hex literal such as X'0AFF'.
        /// </summary>
        private static string SqlValue(object v)
        {
            if (v == null || v == DBNull.Value)
                return "NULL";

            switch (v)
            {
                case string s:
                    s = s.Replace("\\", "\\\\");
                    s = s.Replace("'", "''");
                    return "'" + s + "'";
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                case bool b:
                    return b ? "1" : "0";
                case byte[] bytes:
                    return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
                case TimeSpan t:
                    // Custom TimeSpan formats omit the sign, hence the explicit minus; 1 day 2
                    // hours becomes '1 02:00:00.000000'.
                    return "'" + (t < TimeSpan.Zero ? "-" : "") + t.ToString(@"d\ hh\:mm\:ss\.ffffff") + "'";
                case Guid g:
                    return "'" + g + "'";
                default:
                    // Invariant culture keeps a dot as the decimal separator, so 3.5 stays 3.5
                    // under any regional setting.
                    return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Sends one multi-row INSERT built from the quoted column list and the collected value
        /// tuples. On failure it logs the whole statement and rethrows, so the copy aborts and logs
        /// again.
        /// </summary>
        private static void ExecInsert(MySqlConnection conn, MySqlTransaction tx,
                                       string table, List<string> cols, StringBuilder values)
        {
            string sql = $"INSERT INTO {table} ({string.Join(",", cols.Select(QuoteName))}) VALUES {values.ToString()}";
            try
            {
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Transaction = tx;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                try { Log("BATCH INSERT ERROR | TABLE=" + table + Environment.NewLine + sql + Environment.NewLine + ex.ToString()); } catch { }
                throw;
            }
        }

        private static void Log(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        private static string QuoteName(string name)
        {
            // Wraps an identifier in backticks and doubles any backtick inside, so a`b becomes
            // `a``b`.
            return "`" + name.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Splits at the first dot unless the dot is the first character: db.t gives db and t,
        /// a.b.c gives a and b.c, and .t or t keep the whole name as the table with a null schema.
        /// </summary>
        private static void SplitTableName(string fullName, out string schema, out string table)
        {
            schema = null;
            table = fullName;
            if (!string.IsNullOrEmpty(fullName))
            {
                int idx = fullName.IndexOf('.');
                if (idx > 0)
                {
                    schema = fullName.Substring(0, idx);
                    table = fullName.Substring(idx + 1);
                }
            }
        }
    }
}
