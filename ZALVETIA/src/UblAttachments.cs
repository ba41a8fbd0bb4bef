/*
 * Insert first checks every manifest row (marker shape, uniqueness, attachment file present)
 * before touching the XML. It then streams the XML line by line into a temporary file, writing
 * each marker's attachment in its place. Every listed marker must appear exactly once in the XML,
 * and every marker found in the XML must be listed; otherwise the original stays unchanged and 0
 * is returned. On success the backup left by File.Replace is deleted and 1 is returned. Every
 * error is appended to mysql_log.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZALVETIA
{
    /// <summary>
    /// Replaces attachment markers in one UBL invoice with the Base64 content
    /// of the listed files. The marker and file list is read from a tab-separated
    /// windows-1250 manifest. The XML is rewritten through a temporary file with File.Replace.
    /// </summary>
    public static class UblAttachments
    {
        public static int Insert(string xmlPath, string manifestPath)
        {
            string temporaryPath = null;
            string backupPath = null;
            try
            {
                if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
                    throw new IOException("XML file not found: " + xmlPath);
                if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
                    throw new IOException("Attachment manifest not found: " + manifestPath);

                var attachments = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each non-empty row is marker, tab, path, for example "__CS_ATTACHMENT_1__", a
                // tab, then "C:\a.pdf". The path is everything after the first tab.
                string[] manifest = File.ReadAllLines(manifestPath, Encoding.GetEncoding(1250));
                for (int i = 0; i < manifest.Length; ++i)
                {
                    string row = manifest[i];
                    if (row.Length == 0) continue;
                    int separator = row.IndexOf('\t');
                    // separator <= 0 rejects a row with no tab or an empty marker; separator ==
                    // Length - 1 rejects an empty path.
                    if (separator <= 0 || separator == row.Length - 1)
                        throw new InvalidDataException("Invalid attachment manifest line.");
                    string marker = row.Substring(0, separator);
                    string attachmentPath = row.Substring(separator + 1);
                    // A marker must start with "__CS_ATTACHMENT_" and end with "__". A second row
                    // with the same marker fails because TryAddCompat returns false.
                    if (!marker.StartsWith("__CS_ATTACHMENT_", StringComparison.Ordinal) ||
                        !marker.EndsWith("__", StringComparison.Ordinal) ||
                        !attachments.TryAddCompat(marker, attachmentPath))
                        throw new InvalidDataException("Invalid or duplicate attachment marker: " + marker);
                    if (!File.Exists(attachmentPath))
                        throw new FileNotFoundException("Attachment not found", attachmentPath);
                }
                if (attachments.Count == 0)
                    throw new InvalidDataException("Empty attachment manifest.");

                // Records the markers already written, so a marker used twice in the XML is an
                // error rather than a second copy of the attachment.
                var replaced = new HashSet<string>(StringComparer.Ordinal);
                temporaryPath = xmlPath + ".attachments." + Guid.NewGuid().ToString("N") + ".tmp";
                // The input encoding may be detected from a byte-order mark; output is UTF-8
                // without one. ReadLine and WriteLine rewrite line endings as Environment.NewLine,
                // and the last line always ends with a newline.
                using (var reader = new StreamReader(xmlPath, new UTF8Encoding(false), true, 65536))
                using (var writer = new StreamWriter(
                    temporaryPath, false, new UTF8Encoding(false), 65536))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int position = 0;
                        while (true)
                        {
                            // Markers are found left to right within one line; a marker broken
                            // across lines is reported as unterminated unless a later "__" on the
                            // same line closes it.
                            int token = line.IndexOf(
                                "__CS_ATTACHMENT_", position, StringComparison.Ordinal);
                            if (token < 0) break;
                            // The marker ends at the first "__" after the prefix. In
                            // "<a>__CS_ATTACHMENT_7__</a>" end points at the "__" after 7, and the
                            // marker is "__CS_ATTACHMENT_7__".
                            int end = line.IndexOf(
                                "__", token + "__CS_ATTACHMENT_".Length, StringComparison.Ordinal);
                            if (end < 0) throw new InvalidDataException("Unterminated attachment marker.");
                            string marker = line.Substring(token, end + 2 - token);
                            string attachmentPath;
                            if (!attachments.TryGetValue(marker, out attachmentPath))
                                throw new InvalidDataException("Unknown attachment marker: " + marker);
                            if (!replaced.Add(marker))
                                throw new InvalidDataException("Repeated attachment marker: " + marker);
                            // Text before the marker is copied, the marker is replaced by the
                            // attachment's Base64, and scanning resumes after its closing "__".
                            writer.Write(line.Substring(position, token - position));
                            WriteBase64(attachmentPath, writer);
                            position = end + 2;
                        }
                        writer.WriteLine(line.Substring(position));
                    }
                }
                // Checked only after the whole file is written, so a listed marker missing from
                // the XML still aborts, and finally deletes the temporary file.
                if (replaced.Count != attachments.Count)
                    throw new InvalidDataException("Some attachment markers are missing from the XML.");

                backupPath = xmlPath + ".attachments.bak";
                // The original is kept as backupPath while the new content takes its place.
                // temporaryPath is cleared so finally does not delete the moved file, and a
                // failure to delete the backup is ignored.
                File.Replace(temporaryPath, xmlPath, backupPath);
                temporaryPath = null;
                try { File.Delete(backupPath); } catch { }
                return 1;
            }
            catch (Exception ex)
            {
                try
                {
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt");
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    File.AppendAllText(logPath, timestamp + " [localhost] UblAttachments.Insert: " + ex + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
                return 0;
            }
            finally
            {
                if (temporaryPath != null)
                {
                    try { File.Delete(temporaryPath); } catch { }
                }
            }
        }
        /// <summary>
        /// Encodes in chunks of 49152 bytes, a multiple of 3, so no full chunk needs '=' padding.
        /// The joined chunks therefore equal the Base64 of the whole file, and only the last chunk
        /// may be padded.
        /// </summary>
        private static void WriteBase64(string path, TextWriter output)
        {
            byte[] buffer = new byte[49152];
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
            {
                int count;
                while ((count = ReadFullChunk(input, buffer)) > 0)
                    output.Write(Convert.ToBase64String(buffer, 0, count));
            }
        }
        /// <summary>
        /// Fills the buffer unless the stream ends, because Read may return fewer bytes. A short
        /// chunk in the middle would put padding inside the Base64.
        /// </summary>
        private static int ReadFullChunk(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count == 0) break;
                offset += count;
            }
            return offset;
        }

    }
    internal static class UblAttachmentDictionaryExtensions
    {
        /// <summary>
        /// Adds the pair only if the key is absent, returning false on a duplicate instead of
        /// throwing.
        /// </summary>
        public static bool TryAddCompat(this Dictionary<string, string> dictionary,
            string key, string value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}
