/*
 * Tests MySqlDll, which runs a query and passes rows one at a time into a buffer the caller
 * allocates, plus a table copy between servers and the HzzoPrilozi check of a plan against the ira
 * tables. MySqlExecBin keeps its result open between calls. Each MySqlCopyData call then copies
 * the next row, returning 0 at the end or -1 when a row cannot be read, and MySqlReset drops the
 * open result. Bytes come out in code page 1250, so expected text is encoded with Cp1250.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace ZALVETIA.Tests
{
    public class MySqlTests : IClassFixture<TempDir>
    {
        private static readonly Encoding Cp1250 = Encoding.GetEncoding(1250);
        private readonly TempDir dir;

        public MySqlTests(TempDir dir) { this.dir = dir; }

        /// <summary>
        /// Fetch copies one row. n is the row length; one extra byte is kept to show whether a
        /// terminator was written, capped at maxLen, and n of 0 gives an empty array.
        /// </summary>
        private static byte[] Fetch(int maxLen)
        {
            IntPtr buffer = Marshal.AllocHGlobal(maxLen);
            try
            {
                // 0xAA marks bytes that MySqlCopyData left untouched.
                for (int i = 0; i < maxLen; i++) Marshal.WriteByte(buffer, i, 0xAA);
                int n = MySqlDll.MySqlCopyData(buffer, maxLen);
                byte[] bytes = new byte[n == 0 ? 0 : Math.Min(n + 1, maxLen)];
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void ExecFetchesRowsIntoTheHostBuffer()
        {
            Db.Exec("DROP TABLE IF EXISTS t_exec; CREATE TABLE t_exec (id INT, naziv VARCHAR(50), napomena VARCHAR(50)) DEFAULT CHARSET=utf8mb4;" +
                "INSERT INTO t_exec VALUES (1, 'Čžić', NULL), (2, 'drugi', 'x');");
            const string select = "SELECT naziv, id, napomena FROM t_exec ORDER BY id";

            // Mode 0 gives fixed-width rows: every field is padded with spaces to 255 bytes.
            Assert.Equal(1, MySqlDll.MySqlExecBin(select, "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", out int rows, out int fields, 0, out string greska));
            Assert.Equal(3, fields);
            Assert.Equal("", greska);
            // A row here is 3 × 255 = 765 bytes, so a 775-byte buffer leaves room to inspect byte
            // 765.
            byte[] row = Fetch(3 * 255 + 10);
            Assert.Equal(3 * 255 + 1, row.Length);
            // "Čžić" is 4 bytes in cp1250, then 251 spaces fill the field to 255.
            Assert.Equal(Cp1250.GetBytes("Čžić"), row.Take(4).ToArray());
            Assert.All(row.Skip(4).Take(251), b => Assert.Equal((byte)' ', b));
            Assert.Equal((byte)'1', row[255]);
            // The NULL napomena field starts at byte 510 and holds spaces, so a NULL reads as
            // blank in this mode.
            Assert.Equal((byte)' ', row[511]);
            // Byte 765 is still 0xAA, so mode 0 writes no terminator.
            Assert.Equal(0xAA, row[765]);
            Assert.NotEmpty(Fetch(3 * 255));
            // The second row comes back non-empty, then the next call gives 0 at the end.
            Assert.Empty(Fetch(3 * 255));

            // Mode 1 joins fields with two 0x1E bytes and ends the row with a zero byte, giving 10
            // bytes here. NULL becomes an empty field.
            Assert.Equal(1, MySqlDll.MySqlExecBin(select, "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", out rows, out fields, 1, out greska));
            row = Fetch(100);
            Assert.Equal(Cp1250.GetBytes("Čžić\x1E\x1E" + "1\x1E\x1E\0"), row);
            // After MySqlReset the unread second row is gone.
            MySqlDll.MySqlReset();
            Assert.Empty(Fetch(100));

            // TLS when the server offers it; a row that cannot be read is an error, not the end.
            Assert.Equal(1, MySqlDll.MySqlExecBin("SHOW SESSION STATUS LIKE 'Ssl_version'", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", out rows, out fields, 1, out greska));
            // The session's Ssl_version starts with TLS, so the connection uses TLS.
            Assert.StartsWith("Ssl_version\x1E\x1ETLS", Cp1250.GetString(Fetch(100)));
            // The zero DATETIME in the second row cannot be read, while the first row can.
            Db.Exec("DROP TABLE IF EXISTS t_datum; CREATE TABLE t_datum (id INT, datum DATETIME); INSERT INTO t_datum VALUES (1, '2026-01-31'), (2, '0000-00-00');");
            Assert.Equal(1, MySqlDll.MySqlExecBin("SELECT id, datum FROM t_datum ORDER BY id", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", out rows, out fields, 1, out greska));
            Assert.NotEmpty(Fetch(100));
            // The raw call is needed because Fetch turns -1 into an empty array and would hide the
            // error.
            IntPtr rest = Marshal.AllocHGlobal(100);
            try { Assert.Equal(-1, MySqlDll.MySqlCopyData(rest, 100)); }
            finally { Marshal.FreeHGlobal(rest); }

            // A failing query gives 0 and a message prefixed "MySqlExecBin: " that names the
            // table; the same text goes to the log.
            Assert.Equal(0, MySqlDll.MySqlExecBin("SELECT * FROM nema_tablice", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", out rows, out fields, 0, out greska));
            Assert.StartsWith("MySqlExecBin: ", greska);
            Assert.Contains("nema_tablice", greska);
            Assert.Contains(greska, Db.Log("mysql_log.txt"));
        }

        [Fact]
        public void CopyTableBetweenServersCopiesCommonColumnsInBatches()
        {
            // The source covers a quote and backslash, blob bytes 00 27 5C, a negative TIME above
            // 24 hours with a fraction, a NULL row, an empty blob, and row 4, which the filter
            // leaves out.
            Db.Exec("DROP TABLE IF EXISTS izvor; CREATE TABLE izvor (id INT, naziv VARCHAR(50), samo_izvor INT, iznos DECIMAL(10,2), podaci BLOB, trajanje TIME(1), oznaka CHAR(36));" +
                "INSERT INTO izvor VALUES (1, 'O''Brien \\\\ d.o.o.', 9, 1.50, X'00275C', '-26:30:15.5', '1b0f5a43-7c9e-4d0b-9c51-0a6f3e1d2a11'), (2, NULL, 9, NULL, NULL, NULL, NULL)," +
                " (3, 'treći', 9, 3.00, '', '08:00', NULL), (4, 'preskoči', 9, 4.00, NULL, NULL, NULL);");
            // The target orders its columns differently, lacks samo_izvor and has samo_odrediste
            // with default 7.
            Db.Exec("DROP TABLE IF EXISTS odrediste; CREATE TABLE odrediste (iznos DECIMAL(10,2), id INT, naziv VARCHAR(50), samo_odrediste INT DEFAULT 7, podaci BLOB, trajanje TIME(1), oznaka CHAR(36));", "zalvetia_kopija");
            var error = new StringBuilder();

            // Copies only the columns both tables share, rows matching "id < 4", in batches of 8;
            // 0 means success.
            Assert.Equal(0, MySqlDll.cs_mysql_copy_table_diff_server("zalvetia.izvor", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia",
                "zalvetia_kopija.odrediste", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", "id < 4", 8, error));
            // Values must round-trip exactly. samo_odrediste takes its default 7, the empty blob
            // has empty hex and '08:00' reads back as 08:00:00.0.
            Assert.Equal("1|O'Brien \\ d.o.o.|1.50|7|00275C|-26:30:15.5|1b0f5a43-7c9e-4d0b-9c51-0a6f3e1d2a11;2|NULL|NULL|7|NULL|NULL|NULL;3|treći|3.00|7||08:00:00.0|NULL",
                Db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', id, IFNULL(naziv, 'NULL'), IFNULL(iznos, 'NULL'), samo_odrediste, IFNULL(HEX(podaci), 'NULL'), IFNULL(trajanje, 'NULL'), IFNULL(oznaka, 'NULL')) ORDER BY id SEPARATOR ';') FROM odrediste", "zalvetia_kopija"));

            Db.Exec("DROP TABLE IF EXISTS drugacija; CREATE TABLE drugacija (x INT);", "zalvetia_kopija");
            // Tables with no column in common give -1 and a message in the error builder.
            Assert.Equal(-1, MySqlDll.cs_mysql_copy_table_diff_server("zalvetia.izvor", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia",
                "zalvetia_kopija.drugacija", "localhost", 3306, "zalvetia", "zalvetia", "zalvetia", "", 1000, error));
            Assert.StartsWith("Nema zajedničkih polja", error.ToString());
        }

        /// <summary>
        /// Writes a tab-separated plan in cp1250 with CRLF lines: an R line whose last field is the
        /// partner, an F line of item data and a P line naming the attachment file and its hash.
        /// </summary>
        private string Plan(string pdf, string hash, string partner = "HZZO")
        {
            string r = string.Join("\t", "R", "7", "OSIG-č", "ID1", "JIR-1", "HZ", "15", "2026", "15/1/1", "P1,1,2",
                "0.00", "100.00", "5.00", "0.00", "0.00", "0.00", "0.00", "105.00", "42", "12345678901", "82500", "82499", "OZO-1", partner);
            string f = string.Join("\t", "F", "ID1", "HZZO_5", "100.00", "5.00", "105.00", "0.00", "S", "5", "", "86.90.11", "HR");
            string p = string.Join("\t", "P", "ID1", pdf, hash);
            string file = dir.File("plan.txt");
            File.WriteAllText(file, r + "\r\n" + f + "\r\n" + p + "\r\n", Cp1250);
            return file;
        }

        [Fact]
        public void ProvjeriChecksThePlanAgainstTheIraTables()
        {
            // The PDF text is wrapped as CMS enveloped data encrypted to the test certificate,
            // giving a .p7m attachment.
            var cms = new EnvelopedCms(new ContentInfo(Encoding.ASCII.GetBytes("%PDF-1.4 prilog")), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
            cms.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, new X509Certificate2(Db.TestData("user.crt"))));
            string pdf = dir.File("HZ_15.pdf.p7m");
            File.WriteAllBytes(pdf, cms.Encode());
            string hash;
            // The plan expects the file's SHA-256 as lowercase hex without dashes.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(pdf))).Replace("-", "").ToLowerInvariant();

            // Table rows mirror the R and F lines, and irapdf points at the .p7m file.
            Db.Exec("DELETE FROM ira; DELETE FROM fakture; DELETE FROM irapdf;" +
                "INSERT INTO ira VALUES ('JIR-1','HZ',15,2026,'15/1/1','P1,1,2',0,100,5,0,0,0,0,105,42,'12345678901',100,5,82500,82499,'OZO-1');" +
                "INSERT INTO fakture VALUES ('HZ',15,2026,'HZZO_5',1,100,5,105,0,'S','5',NULL,'86.90.11','HR',42,'kom',100,100,100,105,5);" +
                "INSERT INTO irapdf VALUES ('HZ',15,@pdf);".Replace("@pdf", "'" + pdf + "'"));
            string results = dir.File("rezultat.txt");

            Assert.Equal(1, HzzoPrilozi.Provjeri(Db.Owner, "zalvetia.ira", "zalvetia.fakture", "zalvetia.irapdf", Plan(pdf, hash), results));
            // One result line per plan: idp, osiguranje, a match flag of 1, then oznaka, broj,
            // godina and JIR.
            Assert.Equal("7\tOSIG-č\t1\tHZ\t15\t2026\tJIR-1\r\n", File.ReadAllText(results, Cp1250));

            Db.Exec("UPDATE ira SET iznos = 99");
            // A changed amount and a wrong hash give flag 0, yet Provjeri still returns 1.
            Assert.Equal(1, HzzoPrilozi.Provjeri(Db.Owner, "zalvetia.ira", "zalvetia.fakture", "zalvetia.irapdf", Plan(pdf, new string('0', 64)), results));
            Assert.Equal("7\tOSIG-č\t0\tHZ\t15\t2026\tJIR-1\r\n", File.ReadAllText(results, Cp1250));
            string log = Db.Log("spec.log");
            // Both mismatches are written to spec.log on one line joined by "; ".
            Assert.Contains("hzzo_upis_ira | idp=7 | osiguranje=OSIG-č | IRA iznos/porez nisu uskladeni; Lokalni prilog nije uskladen", log);

            // An unknown partner gives 0.
            Assert.Equal(0, HzzoPrilozi.Provjeri(Db.Owner, "zalvetia.ira", "zalvetia.fakture", "zalvetia.irapdf", Plan(pdf, hash, "NEPOZNAT"), results));
            // A table name without its database prefix also gives 0.
            Assert.Equal(0, HzzoPrilozi.Provjeri(Db.Owner, "ira", "zalvetia.fakture", "zalvetia.irapdf", Plan(pdf, hash), results));
            // ZapisLog writes a line to the log and returns 1.
            Assert.Equal(1, HzzoPrilozi.ZapisLog("kraj"));
        }
    }
}
