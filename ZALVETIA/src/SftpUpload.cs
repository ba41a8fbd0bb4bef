/*
 * Uploads one or more local files to a folder on an SFTP server pinned to a known host key, and
 * reports the outcome as an integer: 1 on success, a negative code naming the failing stage
 * otherwise. Kopiraj checks the pipe-separated file list and the remote folder, then reads
 * connection settings from a JSON file and connects. For each file it either verifies an existing
 * remote copy or writes a uniquely named temporary file, checks its size and SHA-256, and renames
 * it into place. stage and status are advanced before each step, so the single catch block can log
 * where it failed and return the matching code. A Failure's own code overrides status. The finally
 * block deletes a leftover temporary file and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using static ZALVETIA.HzzoPrilozi;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Text.RegularExpressions;
using System.Linq;

namespace ZALVETIA
{
    public static class SftpUpload
    {
        static readonly object LogLock = new object();


        /// <summary>
        /// Exception carrying the result code Kopiraj returns. Only Kopiraj's handler catches it,
        /// plus the existing-file check, which remaps it to -8.
        /// </summary>
        private sealed class Failure : Exception
        {
            public readonly int Code;

            public Failure(int code, string message)
                : base(message)
            {
                Code = code;
            }
        }

        private static byte[] Digest(Stream input)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(input);
        }

        /// <summary>
        /// Never stops at the first difference: the XOR of each byte pair is OR-ed into diff. For
        /// example, {1,2} against {1,3} gives diff 1 and returns false. Arrays of unequal length
        /// return false at once; both arguments must be non-null.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Turns the configured remote folder into an absolute SFTP path ending in exactly one
        /// slash.
        /// </summary>
        private static string RemoteFolder(string value)
        {
            var folder = (value ?? "").Trim().Replace('\\', '/');
            // A drive-letter path such as "C:\out" becomes "/C:/out", which then passes the
            // absolute-path check.
            if (Regex.IsMatch(folder, @"^[A-Za-z]:/")) folder = "/" + folder;
            // Rejects relative paths, control characters and any "." or ".." segment. Trailing
            // slashes are trimmed and one is re-added, so "/in//" becomes "/in/".
            if (!folder.StartsWith("/", StringComparison.Ordinal) || folder.Any(char.IsControl) ||
                folder.Split('/').Any(x => x == "." || x == ".."))
                throw new Failure(-1, "Udaljeni folder mora biti apsolutna SFTP putanja bez . i .. segmenata.");
            return folder.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Throws Failure(-6) unless the remote path is a regular file, not a symlink, of the
        /// expected length, and its downloaded SHA-256 equals expected. The type and size test runs
        /// first, so a wrong-length file is never downloaded.
        /// </summary>
        private static void Verify(SftpClient client, string path, long size, byte[] expected)
        {
            var attributes = client.GetAttributes(path);
            if (!attributes.IsRegularFile || attributes.IsSymbolicLink || attributes.Size != size)
                throw new Failure(-6, "Udaljena datoteka: neispravan tip ili velicina.");
            byte[] actual;
            using (var destination = client.OpenRead(path)) actual = Digest(destination);
            if (!Equal(actual, expected))
                throw new Failure(-6, "Udaljena datoteka: SHA-256 nije jednak izvorniku.");
        }

        /// <summary>
        /// Appends one line to sftp.log in the application folder, with CR and LF in the detail
        /// turned into spaces so each failure stays on one line. The lock serialises appends within
        /// the process, and any logging error is ignored.
        /// </summary>
        private static void Log(string stage, int code, Exception ex)
        {
            try
            {
                string detail = ex.GetType().Name + ": " + ex.Message;
                var connection = ex as SshConnectionException;
                if (connection != null) detail += " | DisconnectReason=" + connection.DisconnectReason;
                if (ex.InnerException != null) detail += " | Inner=" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                detail = detail.Replace("\r", " ").Replace("\n", " ");
                lock (LogLock)
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sftp.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cs_sftp_upload | faza=" + stage +
                        " | rezultat=" + code + " | " + detail + Environment.NewLine,
                        Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 on success, otherwise the code of the failing stage: -1 arguments, -2
        /// configuration, -3 source file, -4 connection, -5 folder or transfer, -6 verification, -7
        /// rename, -8 an existing target with different content.
        /// </summary>
        public static int Kopiraj(string datoteka, string folder, string sftpJson)
        {
            string stage = "parametri";
            string partial = null;
            SftpClient client = null;
            // True only while a temporary remote file exists that finally must delete; cleared
            // right after the rename succeeds.
            bool partialCreated = false;
            int status = -1;
            // 1-based number of the file being handled, added to the log line; 0 means no
            // particular file.
            int fileIndex = 0;
            int fileCount = 0;
            try
            {
                if (string.IsNullOrWhiteSpace(datoteka) || string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(sftpJson))
                    throw new Failure(-1, "Nedostaje datoteka, udaljeni folder ili putanja do SFTP JSON datoteke.");

                // Paths are split on '|'; an empty segment, as in "a||b", is rejected below.
                string[] files = datoteka.Split('|');
                fileCount = files.Length;
                // Target names are compared case-insensitively, so "A.xml" and "a.xml" from
                // different local folders are refused before any connection is made.
                var remoteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    fileIndex = i + 1;
                    if (string.IsNullOrWhiteSpace(files[i]))
                        throw new Failure(-1, "Prazna putanja u popisu datoteka.");
                    files[i] = Path.GetFullPath(files[i].Trim());
                    string remoteName = Path.GetFileName(files[i]);
                    if (string.IsNullOrWhiteSpace(remoteName) || remoteName.Any(char.IsControl))
                        throw new Failure(-1, "Neispravan naziv datoteke.");
                    if (!remoteNames.Add(remoteName))
                        throw new Failure(-1, "Vise ulaznih datoteka ima isti odredisni naziv.");
                    // Every file is checked for existence up front, so a missing third file fails
                    // with -3 before the first one is uploaded.
                    if (!File.Exists(files[i])) throw new Failure(-3, "Ulazna datoteka ne postoji.");
                }
                fileIndex = 0;

                string remoteFolder = RemoteFolder(folder);

                stage = "SFTP konfiguracija";
                status = -2;
                string configPath = Path.GetFullPath(sftpJson.Trim());
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Host, User and HostKey must be non-blank and Port must lie in 1..65535,
                // otherwise the result is -2.
                SftpPostavke config = serializer.Deserialize<SftpPostavke>(File.ReadAllText(configPath, Encoding.UTF8));
                if (config == null || string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(config.User) ||
                    string.IsNullOrWhiteSpace(config.HostKey) || config.Port < 1 || config.Port > 65535)
                    throw new Failure(-2, "Nepotpune SFTP postavke.");
                // HostKey must have exactly three space-separated parts: algorithm name, bit count
                // and base64 SHA-256 fingerprint. The bit count is only checked to be a positive
                // integer.
                string[] pin = config.HostKey.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int bits;
                if (pin.Length != 3 || !int.TryParse(pin[1], out bits) || bits <= 0)
                    throw new Failure(-2, "HostKey mora biti: algoritam broj_bitova SHA256_base64.");
                // Accepts the fingerprint with or without a "SHA256:" prefix and with or without
                // '=' padding, then re-pads it. A 43-character fingerprint has remainder 3, gets
                // one '=', and decodes to 32 bytes; remainder 0 adds none.
                string hostKeyBase64 = pin[2].StartsWith("SHA256:", StringComparison.Ordinal) ? pin[2].Substring(7) : pin[2];
                hostKeyBase64 = hostKeyBase64.TrimEnd('=');
                int remainder = hostKeyBase64.Length % 4;
                byte[] expectedKey = Convert.FromBase64String(hostKeyBase64 + new string('=', 4 - (remainder == 0 ? 4 : remainder)));
                // Only a 32-byte value can be a SHA-256 digest.
                if (expectedKey.Length != 32) throw new Failure(-2, "HostKey nije SHA-256 otisak.");

                client = new SftpClient(config.Host, config.Port, config.User, config.Password);
                // Ten-minute connect and operation timeouts; while connected, keep-alive messages
                // are sent every 30 seconds.
                client.ConnectionInfo.Timeout = TimeSpan.FromMinutes(10);
                client.OperationTimeout = TimeSpan.FromMinutes(10);
                client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                // Negotiation is narrowed to the pinned algorithm alone, so a server that cannot
                // offer a key of that type fails to connect.
                if (!client.ConnectionInfo.HostKeyAlgorithms.ContainsKey(pin[0]))
                    throw new Failure(-2, "Nepodrzan HostKey algoritam.");
                // The keys are copied to an array first because the dictionary is modified inside
                // the loop.
                string[] algorithms = client.ConnectionInfo.HostKeyAlgorithms.Keys.ToArray();
                foreach (string algorithm in algorithms)
                {
                    if (algorithm != pin[0])
                        client.ConnectionInfo.HostKeyAlgorithms.Remove(algorithm);
                }

                bool rejected = false;
                // Trusts the server only if the offered key name equals the pinned algorithm and
                // the SHA-256 of the raw host key equals the decoded fingerprint. rejected lets
                // the catch below tell a key mismatch from other connection errors.
                client.HostKeyReceived += (sender, args) =>
                {
                    byte[] actualKey;
                    using (var sha = SHA256.Create()) actualKey = sha.ComputeHash(args.HostKey);
                    args.CanTrust = args.HostKeyName == pin[0] && Equal(actualKey, expectedKey);
                    if (!args.CanTrust) rejected = true;
                };

                stage = "SFTP spajanje";
                status = -4;
                try { client.Connect(); }
                catch
                {
                    // A rejected key becomes Failure(-4) with its own message; any other
                    // connection error is rethrown and still reported with status -4.
                    if (rejected) throw new Failure(-4, "Kljuc SFTP servera ne odgovara HostKey postavci.");
                    throw;
                }

                stage = "provjera foldera";
                status = -5;
                // GetAttributes throws if the folder does not exist, which also ends with status
                // -5.
                if (!client.GetAttributes(remoteFolder).IsDirectory)
                    throw new Failure(-5, "Odredisni folder nije direktorij.");


                for (int fileNo = 0; fileNo < files.Length; fileNo++)
                {
                    fileIndex = fileNo + 1;
                    string file = files[fileNo];
                    string remoteName = Path.GetFileName(file);
                    string remote = remoteFolder + remoteName;
                    stage = "citanje izvora";
                    status = -3;
                    // Opened once per file with FileShare.Read, so other processes can read the
                    // file but cannot open it for writing during hashing and upload.
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        long size = source.Length;
                        // The hash is taken first, and Position is reset to 0 so the same stream
                        // can then be copied.
                        byte[] expected = Digest(source);
                        source.Position = 0;

                        // An existing remote file is never overwritten. Identical size and hash
                        // counts as already uploaded and the file is skipped; anything else
                        // returns -8.
                        if (client.Exists(remote))
                        {
                            stage = "provjera postojece datoteke";
                            status = -8;
                            try { Verify(client, remote, size, expected); }
                            catch (Failure) { throw new Failure(-8, "Odredisni naziv vec postoji s drugim sadrzajem ili tipom; nije prepisan."); }
                            continue;
                        }

                        stage = "SFTP prijenos";
                        status = -5;
                        // The temporary name starts with a dot, is made unique by a GUID and lies
                        // in the target folder, for example "/in/.a.xml.<32 hex digits>.upload".
                        partial = remoteFolder + "." + remoteName + "." + Guid.NewGuid().ToString("N") + ".upload";
                        // CreateNew fails if that name already exists. partialCreated is set only
                        // after the open succeeds, so finally never deletes a file this call did
                        // not create.
                        using (var destination = client.Open(partial, FileMode.CreateNew, FileAccess.Write))
                        {
                            partialCreated = true;
                            source.CopyTo(destination, 65536);
                            destination.Flush();
                        }

                        stage = "provjera prenesene datoteke";
                        status = -6;
                        // The uploaded copy is verified before the rename, then the source is
                        // hashed again. A changed source returns -3, and finally deletes the
                        // temporary file.
                        Verify(client, partial, size, expected);
                        source.Position = 0;
                        if (source.Length != size || !Equal(Digest(source), expected))
                            throw new Failure(-3, "Izvor se promijenio tijekom prijenosa.");

                        stage = "konacno imenovanje";
                        status = -7;
                        // Checked again just before renaming, because the target may have appeared
                        // during the upload.
                        if (client.Exists(remote)) throw new Failure(-8, "Odredisna datoteka nastala je tijekom prijenosa; nije prepisana.");
                        client.RenameFile(partial, remote);
                        partialCreated = false;
                        stage = "zavrsna provjera";
                        status = -6;
                        // The renamed file is read once more. If this check fails the file stays
                        // in place, because partialCreated is already false.
                        Verify(client, remote, size, expected);
                    } // source (and its FileShare.Read lock) is released before the next upload

                }

                return 1;
            }
            catch (Exception ex)
            {
                var failure = ex as Failure;
                if (failure != null) status = failure.Code;
                // When a file was being handled, the stage in the log gains a position such as " |
                // datoteka=2/3".
                Log(stage + (fileIndex > 0 ? " | datoteka=" + fileIndex + "/" + fileCount : ""), status, ex);
                return status;
            }
            finally
            {
                if (client != null)
                {
                    // Deletion is tried only while still connected. A failure to delete is logged
                    // with -9 and does not change the returned code.
                    if (partialCreated && client.IsConnected)
                    {
                        try { client.DeleteFile(partial); }
                        catch (Exception cleanup) { Log("brisanje privremene datoteke", -9, cleanup); }
                    }
                    try { client.Dispose(); }
                    catch { }
                }
            }
        }
    }
}
