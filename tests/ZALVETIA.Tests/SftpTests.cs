/*
 * Runs the SFTP upload and the HZZO attachment preparation against a live server whose user home
 * is reached through local paths, so each result can be checked directly on disk. Each call is
 * checked by its numeric result and by the phase line it writes to a log file. The upload test
 * covers success, conflicts, a broken settings file and bad arguments. The preparation test seeds
 * the specifikacija table, then decrypts each produced .p7m with the test key and compares it with
 * the source bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace ZALVETIA.Tests
{
    /// <summary>Against the OpenSSH server that the test command starts; the SFTP user's home is on this machine.</summary>
    public class SftpTests : IClassFixture<TempDir>
    {
        /// <summary>
        /// Remote paths passed to the code under test are also read here with File, because this
        /// folder is on the same machine.
        /// </summary>
        private const string Home = "/home/zsftp";
        private readonly TempDir dir;

        public SftpTests(TempDir dir) { this.dir = dir; }

        /// <summary>
        /// Lowercase hex SHA-256 without dashes, the form written into the table rows and compared
        /// with the manifest's fourth column.
        /// </summary>
        private static string Sha(byte[] data) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void KopirajUploadsFilesAndRefusesConflicts()
        {
            string json = Db.TestData("sftp.json");
            // Eight hex characters from a new GUID keep file names distinct between runs, so files
            // left in the upload folder by an earlier run don't count as conflicts.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string a = dir.File("a_" + tag + ".pdf", "%PDF-1.4 prvi"), b = dir.File("b_" + tag + ".xml", "<x>drugi</x>");

            // Two local paths joined with '|' go up in one call, which still returns 1.
            Assert.Equal(1, SftpUpload.Kopiraj(a + "|" + b, Home + "/upload", json));
            Assert.Equal("%PDF-1.4 prvi", File.ReadAllText(Home + "/upload/" + Path.GetFileName(a)));
            Assert.Equal("<x>drugi</x>", File.ReadAllText(Home + "/upload/" + Path.GetFileName(b)));
            // Uploading the same unchanged file again, with a trailing slash on the folder, also
            // returns 1, so identical content under an existing name is accepted.
            Assert.Equal(1, SftpUpload.Kopiraj(a, Home + "/upload/", json));

            File.WriteAllText(a, "%PDF-1.4 promijenjen");
            // Same name with changed content returns -8, and the next line shows the remote copy
            // keeps its first content.
            Assert.Equal(-8, SftpUpload.Kopiraj(a, Home + "/upload", json));
            Assert.Equal("%PDF-1.4 prvi", File.ReadAllText(Home + "/upload/" + Path.GetFileName(a)));
            Assert.Contains("faza=provjera postojece datoteke | datoteka=1/1 | rezultat=-8", Db.Log("sftp.log"));

            string wrongKey = dir.File("krivi.json");
            string settings = File.ReadAllText(json);
            // Adding 7, the length of "SHA256:", gives the index just past that text, so the
            // settings must contain it followed by at least 43 characters.
            int at = settings.IndexOf("SHA256:") + 7;
            // Those 43 characters become 'A' and the rest of the JSON is kept, so only that value
            // differs and the connect phase fails with -4.
            File.WriteAllText(wrongKey, settings.Substring(0, at) + new string('A', 43) + settings.Substring(at + 43));
            Assert.Equal(-4, SftpUpload.Kopiraj(b, Home + "/upload", wrongKey));
            Assert.Contains("faza=SFTP spajanje | rezultat=-4", Db.Log("sftp.log"));

            // Without text, dir.File only builds the path, so this local file doesn't exist and
            // the parameter phase returns -3.
            Assert.Equal(-3, SftpUpload.Kopiraj(dir.File("nema.pdf"), Home + "/upload", json));
            Assert.Contains("faza=parametri | datoteka=1/1 | rezultat=-3", Db.Log("sftp.log"));
            // A remote folder without a leading slash is refused with -1 before any connection.
            Assert.Equal(-1, SftpUpload.Kopiraj(b, "upload", json));
            Assert.Contains("faza=parametri | rezultat=-1 | Failure: Udaljeni folder mora biti apsolutna", Db.Log("sftp.log"));
        }

        /// <summary>
        /// A specification name in the accepted pattern; row 3's shorter name is the one that
        /// breaks it.
        /// </summary>
        private const string Spec = "001_Rn_1234567890123456.A01";

        /// <summary>
        /// Only the idp and the output paths vary; owner, table, settings and certificate are the
        /// same for every call.
        /// </summary>
        private int Pripremi(string idp, string destination, string manifest)
        {
            return HzzoPrilozi.Pripremi(Db.Owner, "zalvetia.specifikacija", idp, Db.TestData("sftp.json"), Db.TestData("hzzo.crt"), destination, manifest);
        }

        [Fact]
        public void PripremiEncryptsSpecificationAndPdfsAndWritesTheManifest()
        {
            byte[] spec = Encoding.ASCII.GetBytes("specifikacija 001"), pdf = Encoding.ASCII.GetBytes("%PDF-1.4 prilog");
            File.WriteAllBytes(Home + "/spec/" + Spec, spec);
            File.WriteAllBytes(Home + "/spec/001_Rn_1234567890123456_1.pdf", pdf);
            // The table is emptied first. Row 1 is complete with a PDF, row 2 declares 999 bytes
            // although the file has 17, row 3 has the short name, and row 4 has 0 in the seventh
            // column.
            Db.Exec("DELETE FROM specifikacija; INSERT INTO specifikacija VALUES " +
                "(1, '" + Spec + "', '" + Home + "/spec/" + Spec + "', '" + Home + "/spec/001_Rn_1234567890123456_1.pdf', '" + Sha(spec) + "', " + spec.Length + ", 1, 0)," +
                "(2, '" + Spec + "', '" + Home + "/spec/" + Spec + "', NULL, '" + Sha(spec) + "', 999, 1, 0)," +
                "(3, '001_Rn_12345.A01', '" + Home + "/spec/001_Rn_12345.A01', NULL, '" + Sha(spec) + "', " + spec.Length + ", 1, 0)," +
                "(4, '" + Spec + "', '" + Home + "/spec/" + Spec + "', NULL, '" + Sha(spec) + "', " + spec.Length + ", 0, 0)");
            string destination = Path.Combine(dir.Root, "paket"), manifest = Path.Combine(dir.Root, "paket.txt");

            Assert.Equal(1, Pripremi("1", destination, manifest));
            var key = new X509Certificate2(Db.TestData("hzzo.p12"), "test");
            // The manifest is read as code page 1250 and has one line per encrypted file: the
            // specification first, then the PDF.
            string[] lines = File.ReadAllLines(manifest, Encoding.GetEncoding(1250));
            Assert.Equal(2, lines.Length);
            foreach (var (line, kind, content) in new[] { (lines[0], "SPEC", spec), (lines[1], "PDF", pdf) })
            {
                // Tab-separated fields: idp, kind, path of the stored file and the SHA-256 of the
                // stored, already encrypted bytes.
                string[] f = line.Split('\t');
                Assert.Equal("1", f[0]);
                Assert.Equal(kind, f[1]);
                byte[] stored = File.ReadAllBytes(f[2]);
                Assert.Equal(Sha(stored), f[3]);
                var cms = new EnvelopedCms();
                cms.Decode(stored);
                Assert.Equal("2.16.840.1.101.3.4.1.42", cms.ContentEncryptionAlgorithm.Oid.Value);
                // Decryption uses the private key from hzzo.p12; the plaintext must equal the
                // original bytes.
                cms.Decrypt(new X509Certificate2Collection(key));
                Assert.Equal(content, cms.ContentInfo.Content);
            }
            // The specification's output is its name plus ".p7m" inside the destination folder.
            Assert.Equal(Path.Combine(destination, Spec + ".p7m"), lines[0].Split('\t')[2]);

            // A wrong size, a name that breaks the pattern and an idp that isn't ready each fail before a manifest is written.
            foreach (var (idp, stage) in new[] { ("2", "faza=provjera izvora | idp=2"), ("3", "faza=dohvat specifikacija | idp=3"), ("4", "faza=dohvat specifikacija | idp=-") })
            {
                Assert.Equal(0, Pripremi(idp, destination, manifest));
                // The successful call above wrote a manifest at this path, so a failing call also
                // leaves no file there.
                Assert.False(File.Exists(manifest));
                Assert.Contains(stage, Db.Log("spec.log"));
            }
        }
    }
}
