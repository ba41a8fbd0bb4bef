/*
 * Wraps file copy, move and delete, directory checks, UBL XML clean-up, string sanitizing,
 * attachment extraction and file metadata queries in static methods that return status codes
 * instead of throwing. Most methods validate their arguments, create the target folder and do the
 * work. They then poll the result with WaitForFileReady or WaitForDeleteReady until the file can
 * be opened exclusively, for up to 3000 ms. Most failure paths write a timestamped line through
 * LogError to mysql_log.txt in the application base directory. They then return 0, an empty string
 * or, for xml_prilozi, a negative code.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZALVETIA
{
    public static class FileTools
    {
        /// <summary>
        /// Win32 volume query used only by cs_check_file to read sectors per cluster and bytes per
        /// sector of a drive root; the free and total cluster counts it also returns are ignored.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetDiskFreeSpace(
            string lpRootPathName,
            out uint lpSectorsPerCluster,
            out uint lpBytesPerSector,
            out uint lpNumberOfFreeClusters,
            out uint lpTotalNumberOfClusters);

        /// <summary>
        /// Returns 1 when the copy exists and can be opened exclusively within 3 s, else 0; an
        /// existing target is overwritten because the third File.Copy argument is true.
        /// </summary>
        public static int Copy(string sourceFile, string targetFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFile))
            {
                LogError("FileTools.Copy", "Invalid parameters.");
                return 0;
            }

            if (!File.Exists(sourceFile))
            {
                LogError("FileTools.Copy", "Source file does not exist: " + sourceFile);
                return 0;
            }

            try
            {
                // GetDirectoryName gives an empty string for a bare name like out.xml, so no
                // folder is created and the file lands relative to the current directory.
                string targetDir = Path.GetDirectoryName(targetFile);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                File.Copy(sourceFile, targetFile, true);

                // A 0 from here leaves the copied file in place even though the method reports
                // failure.
                if (!WaitForFileReady(targetFile, 3000))
                {
                    LogError("FileTools.Copy", "Copied file locked or incomplete: " + targetFile);
                    return 0;
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileTools.Copy", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Premješta file (cut/move) iz sourceFile → targetFile.
        /// Ako file već postoji na izvoru, premješta.
        /// Ako source ne postoji, vraća 0.
        /// </summary>
        public static int Move(string sourceFile, string targetFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFile))
            {
                LogError("FileTools.Move", "Invalid parameters.");
                return 0;
            }

            if (!File.Exists(sourceFile))
            {
                LogError("FileTools.Move", "Source file does not exist: " + sourceFile);
                return 0;
            }

            try
            {
                // Kreiraj target folder ako ne postoji
                string targetDir = Path.GetDirectoryName(targetFile);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                // Premjesti file
                File.Move(sourceFile, targetFile);

                // Počekaj da je file dostupan (max 3s, svakih 50 ms)
                if (!WaitForFileReady(targetFile, 3000))
                {
                    // The source is already gone at this point, so a 0 here does not mean the file
                    // is still at the source.
                    LogError("FileTools.Move", "Moved file not accessible: " + targetFile);
                    return 0;
                }

                return 1;
            }
            catch (IOException ex)
            {
                // The two-argument File.Move throws IOException when the target already exists, so
                // a move never overwrites and ends here with 0.
                LogError("FileTools.Move", "I/O Error: " + ex.Message);
                return 0;
            }
            catch (Exception ex)
            {
                LogError("FileTools.Move", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 when the file is gone afterwards, including when it never existed, and 0 when
        /// it stays locked, survives File.Delete or an exception occurs.
        /// </summary>
        public static int Delete(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                LogError("FileTools.Delete", "Invalid file parameter.");
                return 0;
            }

            if (!File.Exists(file))
                return 1; // već obrisan

            try
            {
                // Needs an exclusive read-write open; a file that cannot be opened for writing,
                // such as a read-only one, keeps failing until the 3000 ms run out.
                if (!WaitForDeleteReady(file, 3000))
                {
                    LogError("FileTools.Delete", "File locked, cannot delete: " + file);
                    return 0;
                }

                File.Delete(file);

                if (File.Exists(file))
                {
                    LogError("FileTools.Delete", "File not deleted: " + file);
                    return 0;
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileTools.Delete", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Polls every 50 ms until the file opens for reading with FileShare.None, which fails
        /// while any other handle is open; a timeoutMs of 3000 allows at most 60 attempts. Any
        /// exception, a missing file included, counts as not ready, and a timeoutMs of 0 or less
        /// returns false without trying.
        /// </summary>
        private static bool WaitForFileReady(string file, int timeoutMs)
        {
            int waited = 0;
            while (waited < timeoutMs)
            {
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        return true;
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(50);
                    waited += 50;
                }
            }
            return false;
        }

        /// <summary>
        /// Same loop as WaitForFileReady but opens with ReadWrite access, so a file that can be
        /// read but not written never counts as ready.
        /// </summary>
        private static bool WaitForDeleteReady(string file, int timeoutMs)
        {
            int waited = 0;
            while (waited < timeoutMs)
            {
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return true;
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(50);
                    waited += 50;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends one line of timestamp, the fixed tag [localhost], the caller name and the
        /// message to the same mysql_log.txt that KreiranjeDirektorija and MySqlDll write; write
        /// failures are swallowed, so logging never throws into callers.
        /// </summary>
        private static void LogError(string func, string message)
        {
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt");
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string fullMsg = $"{ts} [localhost]  {func}: {message}" + Environment.NewLine;
                File.AppendAllText(logFile, fullMsg, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 or 0 rather than bool; slashes become backslashes and trailing backslashes are
        /// dropped before the check.
        /// </summary>
        public static int DirectoryExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                LogError("FileTools.DirectoryExists", "Invalid directory parameter.");
                return 0; // ne postoji
            }

            try
            {
                // Normalize: skini whitespace
                string folder = path.Trim().Replace('/', '\\');
                folder = folder.TrimEnd('\\'); // makni zadnji slash

                // Provjeri da li je path zapravo file
                string fileName = Path.GetFileName(folder);
                // Any last segment containing a dot is taken as a file name and its parent is
                // checked instead, so C:\data\v1.2 tests C:\data, and a bare name like a.txt
                // returns 0 because it has no parent.
                if (!string.IsNullOrEmpty(fileName) && fileName.Contains("."))
                {
                    // ekstrahuj samo parent direktorij iz file path-a
                    string parentDir = Path.GetDirectoryName(folder);
                    if (string.IsNullOrEmpty(parentDir))
                        return 0;

                    return Directory.Exists(parentDir) ? 1 : 0;
                }

                // Normalna putanja direktorija
                return Directory.Exists(folder) ? 1 : 0;
            }
            catch (Exception ex)
            {
                LogError("FileTools.DirectoryExists", ex.Message);
                return 0; // default fail-safe
            }
        }

        /// <summary>
        /// Strips signature elements, reparses the rest and pretty-prints it with two-space
        /// indentation as UTF-8 without a byte order mark; returns 1 on success and 0 when the
        /// remaining text is not well-formed XML or the output stays locked.
        /// </summary>
        public static int FormatXmlFile_UblSafe(string sourceFile, string targetFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFile))
            {
                LogError("FileTools.FormatXmlFile_UblSafe", "Invalid parameters.");
                return 0;
            }

            if (!File.Exists(sourceFile))
            {
                LogError("FileTools.FormatXmlFile_UblSafe", "Source file does not exist: " + sourceFile);
                return 0;
            }

            try
            {
                // The regex below matches an optional prefix such as ds:, then Signature as a
                // whole word, then lazily everything up to the first closing Signature tag with
                // that prefix or none, ignoring case.
                string xml = File.ReadAllText(sourceFile, Encoding.UTF8);

                // Step 1 – remove ALL <...:Signature> elements with namespace agnostic regex
                xml = Regex.Replace(
                    xml,
                    @"<([a-zA-Z0-9_]+:)?Signature\b[\s\S]*?</\1?Signature>",
                    string.Empty,
                    RegexOptions.IgnoreCase
                );

                // Step 2 – parse XML cleanly
                XmlDocument doc = new XmlDocument();
                // Dropping insignificant whitespace removes the old indentation text nodes, so the
                // writer's indentation is not mixed with the original layout.
                doc.PreserveWhitespace = false;
                doc.LoadXml(xml);

                // Step 3 – pretty print (prettify) with XmlWriter
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineHandling = NewLineHandling.Replace,
                    NewLineChars = Environment.NewLine,
                    Encoding = new UTF8Encoding(false),  // UTF-8 bez BOM-a
                    OmitXmlDeclaration = false
                };

                string formatted;
                // The writer emits a utf-8 declaration into the stream; the bytes are decoded back
                // to a string, which File.WriteAllText then writes again without a BOM.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (XmlWriter writer = XmlWriter.Create(ms, settings))
                    {
                        doc.Save(writer);
                    }
                    formatted = new UTF8Encoding(false).GetString(ms.ToArray());
                }

                // Step 4 – output
                string outDir = Path.GetDirectoryName(targetFile);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                File.WriteAllText(targetFile, formatted, new UTF8Encoding(false));

                if (!WaitForFileReady(targetFile, 3000))
                {
                    LogError("FileTools.FormatXmlFile_UblSafe", "Formatted file not accessible: " + targetFile);
                    return 0;
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileTools.FormatXmlFile_UblSafe", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Removes every EmbeddedDocumentBinaryObject element with the same prefix-agnostic lazy
        /// pattern and keeps the rest of the text as is; it neither parses nor reindents, so input
        /// that is not well-formed XML still yields 1.
        /// </summary>
        public static int FormatXmlFile_UblSafe2(string sourceFile, string targetFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFile))
            {
                LogError("FileTools.FormatXmlFile_UblSafe2", "Invalid parameters.");
                return 0;
            }

            if (!File.Exists(sourceFile))
            {
                LogError("FileTools.FormatXmlFile_UblSafe2", "Source file does not exist: " + sourceFile);
                return 0;
            }

            try
            {
                string xml = File.ReadAllText(sourceFile, Encoding.UTF8);

                // Remove ALL <EmbeddedDocumentBinaryObject> elements (namespace agnostic)
                xml = Regex.Replace(
                    xml,
                    @"<([a-zA-Z0-9_]+:)?EmbeddedDocumentBinaryObject\b[\s\S]*?</\1?EmbeddedDocumentBinaryObject>",
                    string.Empty,
                    RegexOptions.IgnoreCase
                );

                // Ensure output directory exists
                string outDir = Path.GetDirectoryName(targetFile);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                // Write file
                File.WriteAllText(targetFile, xml, new UTF8Encoding(false));

                if (!WaitForFileReady(targetFile, 3000))
                {
                    LogError("FileTools.FormatXmlFile_UblSafe2", "File not accessible: " + targetFile);
                    return 0;
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileTools.FormatXmlFile_UblSafe2", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns a trimmed string of printable ASCII plus CR, LF and tab; null or empty input
        /// gives an empty string.
        /// </summary>
        public static string SanitizeString_UblSafe(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            try
            {
                // 1) Replace all non-ASCII / control chars with single space
                string cleaned = Regex.Replace(
                    input,
                    @"[^\x20-\x7E\r\n\t]",   // keep ASCII printable + CR, LF, TAB
                    " ",
                    RegexOptions.None
                );

                // 2) Replace multiple spaces (length >= 2) with a single space
                cleaned = Regex.Replace(
                    cleaned,
                    @"[ ]{2,}",
                    " ",
                    RegexOptions.None
                );

                // Example: a Ž followed by two spaces and x becomes three spaces and x after step
                // 1, one space and x after step 2, and x after trimming; runs of tabs or newlines
                // are not collapsed.
                return cleaned.Trim();
            }
            catch (Exception ex)
            {
                LogError("FileTools.SanitizeString_UblSafe", ex.Message);
                return string.Empty; // fail-safe
            }
        }

        /// <param name="xmlfile">Putanja do UBL XML fajla</param>
        /// <param name="put_racuna">Putanja za spremanje prvog EmbeddedDocumentBinaryObject</param>
        /// <param name="put_priloga">Putanja za spremanje svih ostalih EmbeddedDocumentBinaryObject</param>
        public static int xml_prilozi(string xmlfile, string put_racuna, string put_priloga)
        {
            // Return codes: -10 for a blank argument, -1 for a missing XML file, 0 when no
            // attachment element is found, -3 for bad Base64, -4 when a written file stays locked,
            // -99 for any other exception, and otherwise the number of matched elements.
            if (string.IsNullOrWhiteSpace(xmlfile) || string.IsNullOrWhiteSpace(put_racuna) || string.IsNullOrWhiteSpace(put_priloga))
            {
                LogError("FileTools.xml_prilozi", "Invalid parameters.");
                return -10;
            }

            if (!File.Exists(xmlfile))
            {
                LogError("FileTools.xml_prilozi", "XML file does not exist: " + xmlfile);
                return -1;
            }

            try
            {
                string xml = File.ReadAllText(xmlfile, Encoding.UTF8);

                // Namespace agnostic regex za sve EmbeddedDocumentBinaryObject
                MatchCollection matches = Regex.Matches(
                    xml,
                    @"<([a-zA-Z0-9_]+:)?EmbeddedDocumentBinaryObject\b[^>]*>([\s\S]*?)</\1?EmbeddedDocumentBinaryObject>",
                    RegexOptions.IgnoreCase
                );

                // Group 2 holds the text between the opening tag, which may carry attributes, and
                // the first matching closing tag.
                if (matches.Count == 0)
                    return 0; // nema attachment-a

                for (int i = 0; i < matches.Count; i++)
                {
                    Match m = matches[i];
                    string base64 = m.Groups[2].Value;

                    // An empty element is skipped, but it still counts in the returned total and
                    // still uses up its index in the file numbering.
                    if (string.IsNullOrWhiteSpace(base64))
                        continue;

                    byte[] bytes;
                    try
                    {
                        bytes = Convert.FromBase64String(base64.Trim());
                    }
                    catch
                    {
                        // Files already written for earlier matches stay on disk when a later
                        // match fails.
                        LogError("FileTools.xml_prilozi", $"Invalid Base64 in attachment #{i+1}");
                        return -3;
                    }

                    // Određivanje target fajla
                    string targetFile;
                    // The first match goes to put_racuna; each later match i goes beside
                    // put_priloga with _i before the extension, so C:\out\pr.pdf and i = 2 give
                    // C:\out\pr_2.pdf, and put_priloga itself is never written.
                    if (i == 0)
                        targetFile = put_racuna;
                    else
                    {
                        string dir = Path.GetDirectoryName(put_priloga) ?? "";
                        string name = Path.GetFileNameWithoutExtension(put_priloga);
                        string ext = Path.GetExtension(put_priloga);
                        targetFile = Path.Combine(dir, $"{name}_{i}{ext}");
                    }

                    // Kreiraj folder ako ne postoji
                    string targetDir = Path.GetDirectoryName(targetFile);
                    if (!string.IsNullOrEmpty(targetDir))
                        Directory.CreateDirectory(targetDir);

                    // Upiši file
                    File.WriteAllBytes(targetFile, bytes);

                    // File.WriteAllBytes above replaces any existing file of that name.
                    if (!WaitForFileReady(targetFile, 3000))
                    {
                        LogError("FileTools.xml_prilozi", "File not accessible: " + targetFile);
                        return -4;
                    }
                }

                return matches.Count;
            }
            catch (Exception ex)
            {
                LogError("FileTools.xml_prilozi", ex.Message);
                return -99;
            }
        }

        /// <summary>
        /// Fills the size, allocated size, and creation and modification day numbers, then returns
        /// 1. It returns 0 with every output left at 0 when the name is blank, the file is missing
        /// (logged for neither) or reading FileInfo throws.
        /// </summary>
        public static int cs_check_file(
            string file,
            out int file_size,
            out int file_size_on_disk,
            out int datum_kreiranja,
            out int datum_izmjene)
        {
            // inicijaliziraj izlazne parametre (Clarion zahtjev)
            file_size = 0;
            file_size_on_disk = 0;
            datum_kreiranja = 0;
            datum_izmjene = 0;

            if (string.IsNullOrWhiteSpace(file))
            {
                LogError("FileTools.cs_check_file", "Invalid file parameter.");
                return 0;
            }

            if (!File.Exists(file))
                return 0;

            try
            {
                FileInfo fi = new FileInfo(file);

                long size = fi.Length;
                // Sizes are clamped to int.MaxValue, so any file of 2147483647 bytes or more
                // reports exactly that.
                file_size = (int)Math.Min(size, int.MaxValue);

                // Disk allocation; without the disk's cluster size it stays the file size
                file_size_on_disk = file_size;
                try
                {
                    uint sectorsPerCluster, bytesPerSector, numberOfFreeClusters, totalNumberOfClusters;
                    // GetPathRoot yields a root such as C:\ for a local path; if the call fails,
                    // the allocated size stays equal to the file size.
                    string root = Path.GetPathRoot(fi.FullName);

                    if (GetDiskFreeSpace(root, out sectorsPerCluster, out bytesPerSector, out numberOfFreeClusters, out totalNumberOfClusters))
                    {
                        long clusterSize = (long)sectorsPerCluster * bytesPerSector;

                        if (clusterSize > 0)
                        {
                            // Rounds up to whole clusters: 8 sectors of 512 bytes make 4096, so a
                            // 1000-byte file reports 4096, a 4097-byte file 8192 and an empty file
                            // 0.
                            long diskUsed = ((size + clusterSize - 1) / clusterSize) * clusterSize;
                            file_size_on_disk = (int)Math.Min(diskUsed, int.MaxValue);
                        }
                    }
                }
                catch
                {
                    // fallback → disk size = file size
                    file_size_on_disk = file_size;
                }

                // Both dates are local time with the time of day dropped.
                datum_kreiranja = ToClarionDate(fi.CreationTime);
                datum_izmjene = ToClarionDate(fi.LastWriteTime);

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileTools.cs_check_file", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Converts a date to whole days since the fixed base date in the code, so the day after
        /// the base gives 1 and earlier dates give negative numbers; any exception gives 0.
        /// </summary>
        private static int ToClarionDate(DateTime dt)
        {
            try
            {
                DateTime clarionStart = new DateTime(1800, 12, 28);
                TimeSpan diff = dt.Date - clarionStart;
                return (int)diff.TotalDays;
            }
            catch
            {
                return 0;
            }
        }
    }
}
