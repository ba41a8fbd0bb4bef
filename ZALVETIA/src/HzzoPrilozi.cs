/*
 * Prepares encrypted invoice attachments and then checks a planned invoice package against the
 * database. Pripremi reads specification rows from MySQL and validates names, hashes and sizes. It
 * downloads each specification and its PDFs over SFTP after pinning the server host key, encrypts
 * them as CMS EnvelopedData for a certificate, publishes them into a destination folder, and
 * writes a tab-separated manifest. Provjeri reads a tab-separated plan of header (R), item (F) and
 * attachment (P) rows. It compares them in batches with IRA header, invoice item and irapdf rows
 * and with the local encrypted files, then writes one result line per header. Both entry points
 * return 1 or 0, and failures go to spec.log.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using MySqlConnector;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace ZALVETIA
{
    /// <summary>
    /// Both public entry points catch every exception and return 0, so callers get an integer
    /// status and never an exception; details go to spec.log.
    /// </summary>
    public static class HzzoPrilozi
    {
        private static readonly Encoding Cp = Encoding.GetEncoding(1250, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        /// <summary>
        /// Trims the path and turns backslashes into slashes, then adds a leading slash to a
        /// drive-letter path: "C:\data\a.pdf" becomes "/C:/data/a.pdf". Other paths only get the
        /// slash conversion.
        /// </summary>
        private static string SftpPutanja(string path)
        {
            string p = (path ?? "").Trim().Replace('\\', '/');
            if (Regex.IsMatch(p, @"^[A-Za-z]:/")) p = "/" + p;
            return p;
        }
        private static string Hash(byte[] data) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Returns the text after the last slash once backslashes are normalized. With no slash,
        /// LastIndexOf gives -1 and the whole trimmed string comes back. "a/b/c.pdf" gives "c.pdf",
        /// and a path ending in a slash gives "".
        /// </summary>
        private static string BaseName(string path) { string p = (path ?? "").Trim().Replace('\\', '/'); return p.Substring(p.LastIndexOf('/') + 1); }
        /// <summary>
        /// Throws FormatException for an empty name or one with surrounding spaces. It also throws
        /// for "." or "..", a trailing dot, invalid file-name characters, or a reserved device name
        /// with or without an extension, such as "nul.txt" or "COM1".
        /// </summary>
        private static void SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name == "." || name == ".." || name.EndsWith(".") ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase))
                throw new FormatException("Neispravan lokalni naziv priloga.");
        }
        /// <summary>
        /// Accepts exactly schema.table, each part made of letters, digits and underscores, and
        /// returns the backtick-quoted form used in SQL text. "db.ira" gives "`db`.`ira`"; "a.b.c"
        /// and "db.ira-x" throw.
        /// </summary>
        private static string Table(string text)
        {
            string[] p = (text ?? "").Split('.');
            if (p.Length != 2 || p.Any(x => !Regex.IsMatch(x, @"^[A-Za-z0-9_]+$"))) throw new ArgumentException("Tabela mora biti schema.tabela.");
            return "`" + p[0] + "`.`" + p[1] + "`";
        }
        /// <summary>
        /// Parses a comma-separated list of positive integers; spaces around items are allowed. "3,
        /// 7,9" gives [3,7,9], while "3,3", "0" or an empty string throws.
        /// </summary>
        private static List<int> Ids(string text)
        {
            List<int> ids = new List<int>();
            foreach (string x in (text ?? "").Split(','))
            {
                int id;
                if (!int.TryParse(x.Trim(), out id) || id < 1) throw new ArgumentException("Neispravan popis idp.");
                ids.Add(id);
            }
            if (ids.Distinct().Count() != ids.Count || ids.Count == 0) throw new ArgumentException("Prazan/ponovljen idp.");
            return ids;
        }
        /// <summary>
        /// The owner text must be exactly five pipe-separated fields:
        /// server|port|username|password|database. A password containing "|" produces more fields
        /// and is rejected. The port must be 1–65535. The connection is returned already open and
        /// the caller disposes it.
        /// </summary>
        private static MySqlConnection Connect(string owner)
        {
            string[] parts = (owner ?? "").Split('|');
            uint port;
            if (parts.Length != 5 || !uint.TryParse(parts[1], out port) || port < 1 || port > 65535) throw new ArgumentException("Owner: server|port|username|password|database.");
            MySqlConnection c = new MySqlConnection(new MySqlConnectionStringBuilder { Server = parts[0], Port = port, UserID = parts[2], Password = parts[3], Database = parts[4], SslMode = MySqlSslMode.Preferred, DefaultCommandTimeout = 600 }.ConnectionString);
            c.Open(); return c;
        }
        /// <summary>
        /// Read from JSON. HostKey has the form "algorithm bits fingerprint" parsed in Pripremi.
        /// Password is not required to be non-empty.
        /// </summary>
        public sealed class SftpPostavke { public string Host { get; set; } public int Port { get; set; } public string User { get; set; } public string Password { get; set; } public string HostKey { get; set; } }
        /// <summary>
        /// One database row. Files holds the specification first, then its PDFs in PdfPaths order.
        /// </summary>
        private sealed class Spec { public int Id; public string Name, Path, PdfPaths, Sha; public long Size; public List<Attachment> Files = new List<Attachment>(); }
        /// <summary>
        /// Remote is the SFTP source path, Local the final file in the destination, Stage the
        /// temporary encrypted copy, and Sha the hash of the encrypted bytes.
        /// </summary>
        private sealed class Attachment { public string Remote, Local, Stage, Sha; public bool Specification; }
        /// <summary>
        /// Envelopes the bytes for one recipient identified by issuer and serial number. It uses
        /// the same content-encryption OID that VerifyCms requires, and Encode returns the encoded
        /// message bytes.
        /// </summary>
        private static byte[] Encrypt(byte[] data, X509Certificate2 cert)
        {
            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(data), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
            cms.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, cert));
            return cms.Encode();
        }
        /// <summary>
        /// True only when the bytes decode as EnvelopedData with at least one recipient. A decode
        /// failure returns false instead of throwing.
        /// </summary>
        private static bool IsCms(byte[] data)
        {
            try { EnvelopedCms cms = new EnvelopedCms(); cms.Decode(data); return cms.RecipientInfos.Count > 0; }
            catch (CryptographicException) { return false; }
        }
        /// <summary>
        /// Stricter than IsCms: decode errors propagate, and a message without recipients or with
        /// another content-encryption OID throws. An input that is already enveloped with a
        /// different algorithm passes IsCms but fails here.
        /// </summary>
        private static void VerifyCms(byte[] data)
        {
            EnvelopedCms cms = new EnvelopedCms(); cms.Decode(data);
            if (cms.RecipientInfos.Count == 0 || cms.ContentEncryptionAlgorithm.Oid.Value != "2.16.840.1.101.3.4.1.42") throw new CryptographicException("Neispravan PKCS#7 AES-256 prilog.");
        }
        /// <summary>
        /// Appends one line tagged cs_hzzo_prilozi to spec.log in the application base folder. For
        /// stages starting with "SFTP", a fixed text replaces ex.Message. Logging failures are
        /// swallowed so they cannot replace the original error.
        /// </summary>
        private static void Log(string stage, int? id, Exception ex)
        {
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spec.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cs_hzzo_prilozi | faza=" + stage + " | idp=" + (id.HasValue ? id.ToString() : "-") + " | " + ex.GetType().Name + ": " + (stage.StartsWith("SFTP", StringComparison.Ordinal) ? "SFTP operacija nije uspjela (bez ispisa pristupnih podataka)." : ex.Message) + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
        /// <summary>
        /// Strips the folder, then a .p7m ending, then the last extension:
        /// "001_Rn_1234567890123456.A01.p7m" gives "001_Rn_1234567890123456". A name whose only dot
        /// is at position 0 is returned whole.
        /// </summary>
        private static string PrefiksSpecifikacije(string naziv)
        {
            string p = (naziv ?? "").Trim().Replace('\\', '/'); p = p.Substring(p.LastIndexOf('/') + 1);
            if (p.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - 4);
            int c = p.LastIndexOf('.'); return c <= 0 ? p : p.Substring(0, c);
        }
        /// <summary>
        /// All validation, downloads and encryption finish in a temporary folder before anything is
        /// written into the destination. A failure before publishing therefore leaves destination
        /// files unchanged, and the finally block always removes the temporary folder. Returns 1
        /// only after the manifest is in place.
        /// </summary>
        public static int Pripremi(string owner, string tabela, string idp, string sftpJson, string certificatePath, string destination, string manifestFile)
        {
            // Declared outside the try so the catch can log the stage and idp, and the finally can
            // delete the temporary folder.
            string stage = "parametri"; string tempDir = null; int? currentId = null;
            try
            {
                string table = Table(tabela); List<int> ids = Ids(idp);
                // JSON properties map onto SftpPostavke; a missing Port stays 0 and is rejected on
                // the next line.
                SftpPostavke sftp = new JavaScriptSerializer().Deserialize<SftpPostavke>(File.ReadAllText(sftpJson, Encoding.UTF8));
                if (sftp == null || string.IsNullOrWhiteSpace(sftp.Host) || string.IsNullOrWhiteSpace(sftp.User) || string.IsNullOrWhiteSpace(sftp.HostKey) || sftp.Port < 1 || sftp.Port > 65535) throw new ArgumentException("Nepotpune SFTP postavke.");
                string destRoot = Path.GetFullPath(destination), manifestFull = Path.GetFullPath(manifestFile);
                Directory.CreateDirectory(destRoot); Directory.CreateDirectory(Path.GetDirectoryName(manifestFull));
                // The old manifest is removed before any work, so a failed run leaves no manifest
                // for a caller to mistake for a result.
                if (File.Exists(manifestFull)) File.Delete(manifestFull);
                List<Spec> specs = new List<Spec>();
                stage = "dohvat specifikacija";
                using (MySqlConnection cn = Connect(owner))
                using (MySqlCommand cm = new MySqlCommand("SELECT idp,naziv_datoteke,naziv_datoteke_path,IFNULL(naziv_datoteke_pdf_path,''),sha256,velicina FROM " + table + " WHERE obrada_specifikacije=1 AND IFNULL(preuzeto,0)=0 AND idp IN (" + string.Join(",", ids) + ") ORDER BY idp", cn))
                using (MySqlDataReader r = cm.ExecuteReader())
                    while (r.Read()) specs.Add(new Spec { Id = r.GetInt32(0), Name = r.GetString(1).Trim(), Path = r.GetString(2).Trim(), PdfPaths = r.GetString(3), Sha = r.IsDBNull(4) ? "" : r.GetString(4), Size = r.IsDBNull(5) ? -1 : r.GetInt64(5) });
                // The run continues only when the row count equals the requested id count;
                // otherwise nothing is downloaded.
                if (specs.Count != ids.Count) throw new InvalidOperationException("Neki idp nedostaje ili vise nije spreman/nepreuzet.");
                // Output names are collected case-insensitively across all specifications, because
                // every file lands in the same destination folder.
                HashSet<string> planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Spec s in specs)
                {
                    currentId = s.Id; SafeName(s.Name);
                    // A trailing .p7m is dropped so plain and already-enveloped specification
                    // names are validated alike.
                    string logicalSpec = s.Name.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ? s.Name.Substring(0, s.Name.Length - 4) : s.Name;
                    // The name must be three digits, "_Rn_", sixteen digits, a dot, one letter and
                    // two digits, checked case-insensitively.
                    if (!Regex.IsMatch(logicalSpec, @"^\d{3}_Rn_\d{16}\.[A-Za-z]\d{2}$", RegexOptions.IgnoreCase)) throw new FormatException("Naziv specifikacije mora biti AAA_Rn_BBBBBBBBBCCCCCCC.XGG.");
                    // The stored name must equal the file name in the stored path exactly,
                    // including case.
                    if (BaseName(s.Path) != s.Name) throw new FormatException("Naziv specifikacije ne odgovara izvornoj putanji.");
                    // The SHA-256 and size recorded at processing time must be present; they are
                    // checked against the downloaded bytes later.
                    if (!Regex.IsMatch(s.Sha, @"^[0-9a-fA-F]{64}$") || s.Size < 0) throw new FormatException("Nedostaju ispravni SHA-256/velicina specifikacije. Ponovite obradu specifikacije.");
                    s.Files.Add(new Attachment { Remote = s.Path, Specification = true });
                    // PdfPaths is a pipe-separated list. An empty element, such as from a trailing
                    // "|", yields name "" and SafeName rejects it.
                    if (!string.IsNullOrWhiteSpace(s.PdfPaths))
                        foreach (string raw in s.PdfPaths.Split('|'))
                        {
                            string p = raw.Trim(); string name = BaseName(p); SafeName(name);
                            // Each PDF name must start with the specification prefix and end in
                            // .pdf or .pdf.p7m. For spec "001_Rn_1234567890123456.A01",
                            // "001_Rn_1234567890123456_nalaz.pdf" passes and "nalaz.pdf" throws.
                            if (!name.StartsWith(PrefiksSpecifikacije(logicalSpec), StringComparison.OrdinalIgnoreCase) || (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".pdf.p7m", StringComparison.OrdinalIgnoreCase))) throw new FormatException("PDF prilog nema prefiks specifikacije bez nastavka ili nastavak .pdf/.pdf.p7m.");
                            s.Files.Add(new Attachment { Remote = p, Specification = false });
                        }
                    foreach (Attachment a in s.Files)
                    {
                        // Tab, CR and LF would break the tab-separated, CRLF-ended manifest that
                        // carries the derived local path. "|" is the PdfPaths separator.
                        if (a.Remote.IndexOfAny(new char[] { '\r', '\n', '\t', '|' }) >= 0) throw new FormatException("Neispravna udaljena putanja.");
                        string logical = BaseName(a.Remote);
                        // Every output ends in .p7m: "x.pdf" becomes "x.pdf.p7m" and "x.pdf.p7m"
                        // stays as is. Attachments "a.pdf" and "a.pdf.p7m" therefore collide and
                        // are rejected.
                        string encName = logical.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ? logical : logical + ".p7m";
                        if (!planned.Add(encName)) throw new FormatException("Ponovljen izlazni naziv priloga u paketu.");
                        // GetBytes is called only so it throws when the path has a character
                        // outside code page 1250, which the manifest is written in. The result is
                        // discarded.
                        a.Local = Path.Combine(destRoot, encName); Cp.GetBytes(a.Local);
                        // This is the length limit the message ties to irapdf.pdffile, which
                        // Provjeri later matches against these paths.
                        if (a.Local.Length > 250) throw new FormatException("Putanja priloga je duza od irapdf.pdffile (250).");
                    }
                }
                // The temporary folder sits inside the destination, so publishing is a same-volume
                // move, which File.Replace requires.
                tempDir = Path.Combine(destRoot, ".hzzo_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tempDir);
                stage = "certifikat";
                // The certificate must be within its validity period by local time and carry the
                // public-key OID the message calls RSA. If a KeyUsage extension exists, it must
                // allow key encipherment; a certificate without the extension is accepted.
                using (X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(certificatePath)))
                {
                    if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter || cert.PublicKey.Oid.Value != "1.2.840.113549.1.1.1") throw new CryptographicException("HZZO certifikat nije valjan RSA certifikat.");
                    X509KeyUsageExtension ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                    if (ku != null && (ku.KeyUsages & X509KeyUsageFlags.KeyEncipherment) == 0) throw new CryptographicException("Certifikat ne dopusta kriptiranje kljuca.");
                    // Expects three space-separated parts, e.g. "ssh-ed25519 256 SHA256:…". The
                    // bit count only has to be a positive integer and is not compared further.
                    string[] hostKeyParts = sftp.HostKey.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); int bits;
                    if (hostKeyParts.Length != 3 || !int.TryParse(hostKeyParts[1], out bits) || bits <= 0) throw new FormatException("HostKey mora biti: algoritam broj_bitova SHA256_base64.");
                    string expected = hostKeyParts[2].StartsWith("SHA256:", StringComparison.Ordinal) ? hostKeyParts[2].Substring(7) : hostKeyParts[2];
                    // The padding is trimmed for the later text comparison and re-added only to
                    // decode. A 43-character fingerprint gives (4 − 43 % 4) % 4 = 1 "=", and must
                    // decode to 32 bytes.
                    expected = expected.TrimEnd('=');
                    byte[] expectedHash;
                    try { expectedHash = Convert.FromBase64String(expected + new string('=', (4 - expected.Length % 4) % 4)); }
                    catch (FormatException) { throw new FormatException("Neispravan SHA-256 HostKey."); }
                    if (expectedHash.Length != 32) throw new FormatException("HostKey mora biti SHA-256 otisak.");
                    using (SftpClient client = new SftpClient(sftp.Host, sftp.Port, sftp.User, sftp.Password))
                    {
                        client.ConnectionInfo.Timeout = TimeSpan.FromMinutes(10); client.OperationTimeout = TimeSpan.FromMinutes(10); client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                        bool rejectedHostKey = false;
                        // The configured algorithm must be known to SSH.NET. Every other algorithm
                        // is removed, so the server has to present a key of exactly that type.
                        if (!client.ConnectionInfo.HostKeyAlgorithms.ContainsKey(hostKeyParts[0])) throw new NotSupportedException("Nepodrzan algoritam kljuca: " + hostKeyParts[0]);
                        foreach (string name in client.ConnectionInfo.HostKeyAlgorithms.Keys.ToArray()) if (name != hostKeyParts[0]) client.ConnectionInfo.HostKeyAlgorithms.Remove(name);
                        // Hashes the raw host key blob with SHA-256 and base64-encodes it without
                        // padding, then compares the text exactly with the configured fingerprint.
                        // On a mismatch it sets the flag and logs the actual fingerprint through
                        // ZapisLog.
                        client.HostKeyReceived += (sender, args) =>
                        {
                            string actual; using (SHA256 sha = SHA256.Create()) actual = Convert.ToBase64String(sha.ComputeHash(args.HostKey)).TrimEnd('=');
                            args.CanTrust = string.Equals(args.HostKeyName, hostKeyParts[0], StringComparison.Ordinal) && string.Equals(actual, expected, StringComparison.Ordinal);
                            if (!args.CanTrust) { rejectedHostKey = true; ZapisLog("SFTP kljuc nije uskladen | algoritam=" + args.HostKeyName + " | SHA256=" + actual); }
                        };
                        stage = "SFTP spajanje";
                        // A connect failure after a host-key rejection is turned into a specific
                        // IOException. Its stage does not start with "SFTP", so Log writes this
                        // message. Other failures are rethrown and logged with the fixed SFTP
                        // text.
                        try { client.Connect(); }
                        catch
                        {
                            if (rejectedHostKey) { stage = "provjera kljuca SFTP servera"; throw new IOException("Kljuc SFTP servera ne odgovara konfiguriranom HostKey."); }
                            throw;
                        }
                        // Each attachment is downloaded into a new randomly named file (CreateNew)
                        // and then read fully into memory.
                        foreach (Spec s in specs)
                            foreach (Attachment a in s.Files)
                            {
                                currentId = s.Id; stage = "SFTP preuzimanje";
                                string temp; using (FileStream outFile = new FileStream(temp = Path.Combine(tempDir, Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None)) client.DownloadFile(SftpPutanja(a.Remote), outFile);
                                byte[] source = File.ReadAllBytes(temp); stage = "provjera izvora";
                                bool alreadyCms = IsCms(source);
                                // A .p7m name must hold valid EnvelopedData; other files may
                                // already be enveloped and then pass through unencrypted.
                                if (BaseName(a.Remote).EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) && !alreadyCms) throw new CryptographicException("Datoteka ima nastavak .p7m, ali nije valjan PKCS#7 EnvelopedData.");
                                // The specification must match the stored size and hash exactly.
                                // Other unenveloped files must contain "%PDF-" within their first
                                // 1024 bytes.
                                if (a.Specification)
                                {
                                    if (source.Length != s.Size) throw new IOException("Velicina preuzete specifikacije ne odgovara obradenoj datoteci. Ponovite obradu specifikacije.");
                                    if (!string.Equals(Hash(source), s.Sha, StringComparison.OrdinalIgnoreCase)) throw new IOException("SHA-256 preuzete specifikacije ne odgovara obradenoj datoteci. Ponovite obradu specifikacije.");
                                }
                                else if (!alreadyCms && (source.Length < 5 || Encoding.ASCII.GetString(source, 0, Math.Min(1024, source.Length)).IndexOf("%PDF-", StringComparison.Ordinal) < 0)) throw new IOException("Prilog nije PDF datoteka.");
                                // Enveloped input is kept as is, and everything else is encrypted.
                                // VerifyCms then checks both cases against the same algorithm.
                                stage = alreadyCms ? "provjera kriptiranog priloga" : "kriptiranje"; byte[] encrypted = alreadyCms ? source : Encrypt(source, cert);
                                VerifyCms(encrypted);
                                // Sha is the hash of the encrypted bytes, which the manifest
                                // records and Provjeri checks. The downloaded plain copy is
                                // deleted immediately.
                                a.Stage = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".p7m"); File.WriteAllBytes(a.Stage, encrypted); a.Sha = Hash(encrypted); File.Delete(temp);
                            }
                    }
                }
                // An existing target is replaced, otherwise the staged file is moved. Each
                // published file is reread, CMS-verified and hashed. If a later attachment fails,
                // those already published stay in place and no manifest is written.
                stage = "objava priloga";
                foreach (Spec s in specs) foreach (Attachment a in s.Files)
                {
                    currentId = s.Id;
                    if (File.Exists(a.Local)) File.Replace(a.Stage, a.Local, null); else File.Move(a.Stage, a.Local);
                    VerifyCms(File.ReadAllBytes(a.Local));
                    if (Hash(File.ReadAllBytes(a.Local)) != a.Sha) throw new IOException("Kontrola lokalnog priloga nije prosla.");
                }
                stage = "popis priloga"; StringBuilder sb = new StringBuilder();
                // Each line is idp, SPEC or PDF, local path and hash, separated by tabs and ending
                // in CRLF, in specification and attachment order.
                foreach (Spec s in specs) foreach (Attachment a in s.Files) sb.Append(s.Id).Append('\t').Append(a.Specification ? "SPEC" : "PDF").Append('\t').Append(a.Local).Append('\t').Append(a.Sha).Append("\r\n");
                string tempManifest = manifestFull + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The manifest is written under a temporary name and then moved, so it only
                // appears complete. Encoding 1250 throws on characters it cannot represent.
                File.WriteAllText(tempManifest, sb.ToString(), Cp); File.Move(tempManifest, manifestFull); return 1;
            }
            catch (Exception ex) { Log(stage, currentId, ex); return 0; }
            finally { if (tempDir != null) { try { Directory.Delete(tempDir, true); } catch { } } }
        }
        /// <summary>
        /// Appends a line tagged hzzo_upis_ira to spec.log. Returns 1, or 0 when writing fails, and
        /// never throws.
        /// </summary>
        public static int ZapisLog(string text) { try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spec.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " hzzo_upis_ira | " + text + Environment.NewLine, Encoding.UTF8); return 1; } catch { return 0; } }
        /// <summary>
        /// NULL or DBNull becomes ""; other values become invariant text, trimmed, for exact
        /// comparison with plan fields.
        /// </summary>
        private static string Txt(object value) { return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim(); }
        private static decimal Num(object value) { return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Commas become dots, and only a decimal point and a leading sign are allowed. "-12,50"
        /// gives -12.50, while "1.234,5" becomes "1.234.5" and throws.
        /// </summary>
        private static decimal MoneyText(string value) { decimal n; if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) throw new FormatException("Neispravan broj u planu upisa."); return n; }
        /// <summary>
        /// Returns 1 whenever the results file is written, even if some headers fail their checks;
        /// each header's own outcome is its 1/0 result column.
        /// </summary>
        public static int Provjeri(string owner, string iraTable, string faktureTable, string pdfTable, string planFile, string resultsFile)
        {
            try
            {
                string iraT = Table(iraTable), fakturaT = Table(faktureTable), pdfT = Table(pdfTable);
                // Blank lines are dropped and the rest are split on tabs.
                List<string[]> plan = File.ReadAllLines(planFile, Cp).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Split('\t')).ToList();
                // An R row has 24 fields, and field 23 must be HZZO or MIZ. F rows have 12 fields
                // and P rows 4. JIR (field 4) and identity (field 3) must be unique among headers.
                List<string[]> headers = plan.Where(x => x[0] == "R").ToList();
                if (headers.Count == 0 || headers.Any(x => x.Length != 24)) throw new FormatException("Neispravan plan zaglavlja.");
                if (headers.Any(x => x[23] != "HZZO" && x[23] != "MIZ")) throw new FormatException("Nepoznat partner u planu zaglavlja.");
                if (plan.Any(x => x[0] != "R" && x[0] != "F" && x[0] != "P")) throw new FormatException("Nepoznat redak plana.");
                if (plan.Any(x => (x[0] == "F" && x.Length != 12) || (x[0] == "P" && x.Length != 4))) throw new FormatException("Neispravan plan stavki/priloga.");
                if (headers.Select(x => x[4]).Distinct().Count() != headers.Count || headers.Select(x => x[3]).Distinct().Count() != headers.Count) throw new FormatException("Ponovljen JIR/identitet u planu.");
                // F and P rows are grouped by field 1, which the loop looks up with the header's
                // identity field 3.
                ILookup<string, string[]> planItems = plan.Where(x => x[0] == "F").ToLookup(x => x[1]), planAttachments = plan.Where(x => x[0] == "P").ToLookup(x => x[1]);
                // Caches each local file's hash by path, so a file shared by several headers is
                // read only once.
                StringBuilder results = new StringBuilder(); Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (MySqlConnection c = Connect(owner))
                {
                    // Headers are processed 100 at a time, which limits the parameters per query,
                    // with three queries per batch: IRA, invoice items and irapdf.
                    for (int i = 0; i < headers.Count; i += 100)
                    {
                     List<string[]> part = headers.Skip(i).Take(100).ToList();
                     List<object[]> ira = new List<object[]>(), fakture = new List<object[]>(), prilozi = new List<object[]>();
                     using (MySqlCommand cm = new MySqlCommand("", c))
                     {
                        List<string> jirParams = new List<string>(); for (int j = 0; j < part.Count; j++) { string p = "@j" + j; jirParams.Add(p); cm.Parameters.AddWithValue(p, part[j][4]); }
                        cm.CommandText = "SELECT jir,oznaka,brojracuna,godina,broj,fis_pproces,neoporezivo,osnovica_5,porez_5,osnovica13,porez13,poreznaosnovicap,porezpod,ukupno,sifrapartnera,poreznibroj,iznos,porez,nadnevak,nadnevakisporuke,hzzo_broj_racuna_ozo FROM " + iraT + " WHERE jir IN (" + string.Join(",", jirParams) + ")";
                        using (MySqlDataReader r = cm.ExecuteReader()) while (r.Read()) { object[] values = new object[r.FieldCount]; r.GetValues(values); ira.Add(values); }
                     }
                     // The first pass reads invoice items by knjiga, brojracuna and godina. The
                     // second reads irapdf by oznaka and brojracuna only, without the year.
                     foreach (bool pdfPass in new bool[] { false, true })
                     using (MySqlCommand cm = new MySqlCommand("", c))
                     {
                        List<string> parts = new List<string>();
                        for (int j = 0; j < part.Count; j++) { cm.Parameters.AddWithValue("@b" + j, part[j][5]); cm.Parameters.AddWithValue("@n" + j, MoneyText(part[j][6])); cm.Parameters.AddWithValue("@y" + j, MoneyText(part[j][7])); parts.Add("(" + (pdfPass ? "oznaka" : "knjiga") + "=@b" + j + " AND brojracuna=@n" + j + (pdfPass ? "" : " AND godina=@y" + j) + ")"); }
                        cm.CommandText = pdfPass ? "SELECT oznaka,brojracuna,pdffile FROM " + pdfT : "SELECT knjiga,brojracuna,godina,artikl,kolicina,iznos,porez,ukupno,neoporezivo,pdv_kategorija,pdv_stopa,pdv_oslobodjenje,kod_kpd,kod_iso,partner,jmj,cijena,cijenabp,iznosbp,mpc,porezposto FROM " + fakturaT;
                        cm.CommandText += " WHERE " + string.Join(" OR ", parts);
                        // Rows are kept as object arrays, so the indexes used below follow each
                        // SELECT's column order.
                        using (MySqlDataReader r = cm.ExecuteReader()) while (r.Read()) { object[] values = new object[r.FieldCount]; r.GetValues(values); (pdfPass ? prilozi : fakture).Add(values); }
                     }
                     foreach (string[] exp in part)
                     {
                        bool ok = true; List<string> reason = new List<string>();
                        List<object[]> iraRows = ira.Where(x => Txt(x[0]) == exp[4]).ToList();
                        List<string[]> items = planItems[exp[3]].ToList();
                        // Item rows for a header are matched on knjiga = field 5, brojracuna =
                        // field 6 and godina = field 7.
                        List<object[]> itemRows = fakture.Where(x => Txt(x[0]) == exp[5] && Num(x[1]) == MoneyText(exp[6]) && Num(x[2]) == MoneyText(exp[7])).ToList();
                        if (iraRows.Count != 1) { ok = false; reason.Add("IRA nema tocno jedno zaglavlje"); }
                        else
                        {
                            object[] iraRow = iraRows[0];
                            // Compares oznaka, brojracuna, godina, broj, fis_pproces,
                            // sifrapartnera, poreznibroj and both dates with fields 5–9 and 18–21.
                            // Dates are compared as numbers.
                            if (Txt(iraRow[1]) != exp[5] || Num(iraRow[2]) != MoneyText(exp[6]) || Num(iraRow[3]) != MoneyText(exp[7]) || Txt(iraRow[4]) != exp[8] || Txt(iraRow[5]) != exp[9] || Num(iraRow[14]) != MoneyText(exp[18]) || Txt(iraRow[15]) != exp[19] || Num(iraRow[18]) != MoneyText(exp[20]) || Num(iraRow[19]) != MoneyText(exp[21])) { ok = false; reason.Add("IRA identitet/partner/datum nije uskladen"); }
                            if (Txt(iraRow[20]) != exp[22].Trim()) { ok = false; reason.Add("IRA hzzo_broj_racuna_ozo nije uskladen s izvornim OZO brojem"); }
                            // Columns neoporezivo through ukupno must match fields 10–17 in order.
                            // At most one reason is added.
                            for (int v = 0; v < 8; v++) if (Num(iraRow[6 + v]) != MoneyText(exp[10 + v])) { ok = false; reason.Add("IRA financijska polja nisu uskladena"); break; }
                            // iznos must equal neoporezivo + osnovica_5 + osnovica13 +
                            // poreznaosnovicap, and porez must equal porez_5 + porez13 + porezpod.
                            // For 0 + 100 + 50 + 200, iznos must be 350.
                            decimal dueHeader = MoneyText(exp[10]) + MoneyText(exp[11]) + MoneyText(exp[13]) + MoneyText(exp[15]);
                            decimal taxHeader = MoneyText(exp[12]) + MoneyText(exp[14]) + MoneyText(exp[16]);
                            if (Num(iraRow[16]) != dueHeader || Num(iraRow[17]) != taxHeader) { ok = false; reason.Add("IRA iznos/porez nisu uskladeni"); }
                        }
                        // Beyond the count check, each plan item must match exactly one row by
                        // artikl (field 2).
                        if (itemRows.Count != items.Count) { ok = false; reason.Add("Broj stavki fakture nije uskladen"); }
                        foreach (string[] item in items)
                        {
                            List<object[]> rowsItem = itemRows.Where(x => Txt(x[3]) == item[2]).ToList();
                            if (rowsItem.Count != 1) { ok = false; reason.Add("Nedostajuca ili ponovljena kategorija stavke"); }
                            else
                            {
                                object[] itemRow = rowsItem[0];
                                // The item amounts and the VAT code columns must match F fields
                                // 3–11. kolicina must be 1, partner must equal the header's
                                // sifrapartnera, and jmj must be "kom".
                                if (Num(itemRow[4]) != 1m || Num(itemRow[5]) != MoneyText(item[3]) || Num(itemRow[6]) != MoneyText(item[4]) || Num(itemRow[7]) != MoneyText(item[5]) || Num(itemRow[8]) != MoneyText(item[6]) || Txt(itemRow[9]) != item[7] || Txt(itemRow[10]) != item[8] || Txt(itemRow[11]) != item[9] || Txt(itemRow[12]) != item[10] || Txt(itemRow[13]) != item[11] || Num(itemRow[14]) != MoneyText(exp[18]) || Txt(itemRow[15]) != "kom") { ok = false; reason.Add("Stavka fakture nije uskladena"); }
                                decimal itemNet = MoneyText(item[3]), itemVat = MoneyText(item[4]), itemGross = MoneyText(item[5]);
                                // cijena, cijenabp and iznosbp must equal the net amount and mpc
                                // the gross amount. NULL fails explicitly instead of counting as
                                // 0.
                                string[] cenaFields = new string[] { "cijena", "cijenabp", "iznosbp", "mpc" };
                                decimal[] cenaValues = new decimal[] { itemNet, itemNet, itemNet, itemGross };
                                for (int cenaIndex = 0; cenaIndex < cenaFields.Length; cenaIndex++)
                                {
                                    if (itemRow[16 + cenaIndex] == null || itemRow[16 + cenaIndex] == DBNull.Value || Num(itemRow[16 + cenaIndex]) != cenaValues[cenaIndex]) { ok = false; reason.Add("Fakture " + item[2] + ": " + cenaFields[cenaIndex] + " nije uskladen s planom"); }
                                }
                                // The check is exact: 100 + 25 against 125 passes, but against
                                // 125.01 it fails.
                                if (itemNet + itemVat != itemGross) { ok = false; reason.Add("Fakture " + item[2] + ": zbroj osnovice i PDV-a nije jednak ukupnom iznosu"); }
                                // Artikl odreduje porezposto i pdv_stopa.
                                decimal expectedPerc;
                                // An unknown artikl records a reason and continue moves on to the
                                // next item, skipping its rate checks.
                                switch (item[2])
                                {
                                    case "HZZO_0": expectedPerc = 0m; break;
                                    case "HZZO_5": expectedPerc = 5m; break;
                                    case "HZZO_13": expectedPerc = 13m; break;
                                    case "HZZO_25": expectedPerc = 25m; break;
                                    default: ok = false; reason.Add("Nepoznat HZZO artikl u planu stavke"); continue;
                                }
                                if (itemRow[20] == null || itemRow[20] == DBNull.Value || Num(itemRow[20]) != expectedPerc) { ok = false; reason.Add("Fakture " + item[2] + ": porezposto ne odgovara artiklu"); }
                                decimal parsedPdv;
                                // pdv_stopa text is parsed with a comma allowed, so "25" and
                                // "25,00" both equal 25, while "25%" fails.
                                if (!decimal.TryParse(Txt(itemRow[10]).Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsedPdv) || parsedPdv != expectedPerc) { ok = false; reason.Add("Fakture " + item[2] + ": pdv_stopa ne odgovara artiklu"); }
                            }
                        }
                        // MIZ headers, and non-MIZ headers whose fis_pproces ends in ",1,0" or
                        // ",1,1", must have no planned attachments. Other headers need at least
                        // one. The irapdf row count for oznaka and brojracuna must equal the plan
                        // count.
                        List<string[]> attachments = planAttachments[exp[3]].ToList();
                        bool miz = exp[23] == "MIZ";
                        if (miz && attachments.Count != 0) { ok = false; reason.Add("MIZ racun ne smije imati priloge u planu"); }
                        bool cus = !miz && Regex.IsMatch(exp[9], @",1,[01]$");
                        if (!miz && !cus && attachments.Count == 0) { ok = false; reason.Add("Nema priloga u planu"); }
                        if (cus && attachments.Count != 0) { ok = false; reason.Add("CUS racun ne smije imati priloge u planu"); }
                        if (prilozi.Count(x => Txt(x[0]) == exp[5] && Num(x[1]) == MoneyText(exp[6])) != attachments.Count) { ok = false; reason.Add("Broj irapdf priloga nije uskladen"); }
                        foreach (string[] item in attachments)
                        {
                            // Each planned path must occur exactly once in pdffile. A missing,
                            // unreadable or non-conforming file is cached with hash "", so it does
                            // not match a real hash.
                            if (prilozi.Count(x => Txt(x[0]) == exp[5] && Num(x[1]) == MoneyText(exp[6]) && Txt(x[2]) == item[2]) != 1) { ok = false; reason.Add("Nedostajuca/ponovljena irapdf veza"); }
                            string hash; if (!hashes.TryGetValue(item[2], out hash)) { try { byte[] b = File.ReadAllBytes(item[2]); VerifyCms(b); hash = Hash(b); } catch { hash = ""; } hashes[item[2]] = hash; }
                            if (hash != item[3]) { ok = false; reason.Add("Lokalni prilog nije uskladen"); }
                        }
                        // Each line holds plan fields 1 and 2, the 1/0 outcome, oznaka,
                        // brojracuna, godina and JIR. The reasons for a failed header are logged
                        // once each.
                        results.Append(exp[1]).Append('\t').Append(exp[2]).Append('\t').Append(ok ? "1" : "0").Append('\t').Append(exp[5]).Append('\t').Append(exp[6]).Append('\t').Append(exp[7]).Append('\t').Append(exp[4]).Append("\r\n");
                        if (!ok) ZapisLog("idp=" + exp[1] + " | osiguranje=" + exp[2] + " | " + string.Join("; ", reason.Distinct()));
                     }
                    }
                }
                // The results are written directly in code page 1250. Any exception is logged
                // under a single stage name and returns 0.
                File.WriteAllText(resultsFile, results.ToString(), Cp); return 1;
            }
            catch (Exception ex) { Log("provjera IRA paketa", null, ex); return 0; }
        }
    }
}
