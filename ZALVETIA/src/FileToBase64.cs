/*
 * Encodes any file as one line of base64 text and writes it to izlazni_file. It returns 1 on
 * success and 0 when the input is missing or any exception occurs, logging the reason first.
 */
using System;
using System.IO;

namespace ZALVETIA
{
    public class FileToBase64
    {
        /// <summary>
        /// Writes one timestamped line to the log in the application base directory, swallowing any
        /// error.
        /// </summary>
        private static void LogError(string server, string msg)
        {
            try
            {
                string log = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}]  {2}{3}",
                    DateTime.Now, server, msg, Environment.NewLine);

                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt"),
                    log
                );
            }
            catch { }
        }

        // Vraća: 1 = OK, 0 = Error
        public static int ConvertFileToBase64(string ulazni_file, string izlazni_file)
        {
            try
            {
                // A null or empty path and a nonexistent path both take this branch, with no
                // exception.
                if (string.IsNullOrEmpty(ulazni_file) || !File.Exists(ulazni_file))
                {
                    LogError("FileToBase64", "INPUT FILE NOT FOUND: " + ulazni_file);
                    return 0;
                }

                // The whole file is read into memory. Output length is 4 * ceil(n / 3): for
                // example, 10 bytes give 16 characters ending in "==".
                string base64 = Convert.ToBase64String(File.ReadAllBytes(ulazni_file));
                // Written as UTF-8 without a byte order mark and with no line breaks, which
                // ConvertBase64ToFile can read back after its Trim.
                File.WriteAllText(izlazni_file, base64);

                return 1;
            }
            catch (Exception ex)
            {
                LogError("FileToBase64", "EXCEPTION: " + ex.ToString());
                return 0;
            }
        }
    }
}
