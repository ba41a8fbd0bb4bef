/*
 * Decodes a text file that holds base64 into a binary file. It returns 1 on success and 0 on any
 * failure, and each failure first appends a timestamped reason to a log file in the application
 * base directory.
 */
using System;
using System.IO;

namespace ZALVETIA
{
    public class Base64ToFile
    {
        /// <summary>
        /// Appends one line in the form "yyyy-MM-dd HH:mm:ss [server]  msg". Any failure while
        /// writing the log is swallowed, so logging never throws and never changes the caller's
        /// return value.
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
        public static int ConvertBase64ToFile(string ulazni_base64_file, string izlazni_file)
        {
            try
            {
                if (string.IsNullOrEmpty(ulazni_base64_file) || !File.Exists(ulazni_base64_file))
                {
                    LogError("Base64ToFile", "BASE64 INPUT FILE NOT FOUND: " + ulazni_base64_file);
                    return 0;
                }

                // Trim makes a file that holds only whitespace count as empty, so it reaches the
                // EMPTY branch below.
                string base64 = File.ReadAllText(ulazni_base64_file).Trim();

                if (string.IsNullOrEmpty(base64))
                {
                    LogError("Base64ToFile", "BASE64 FILE EMPTY: " + ulazni_base64_file);
                    return 0;
                }

                // Bad characters, or a length that is not a multiple of four once whitespace is
                // ignored, throw FormatException. That exception is caught below and logs only its
                // message, not a stack trace.
                byte[] bytes = Convert.FromBase64String(base64);
                // Overwrites izlazni_file if it already exists.
                File.WriteAllBytes(izlazni_file, bytes);

                return 1;
            }
            catch (FormatException ex)
            {
                LogError("Base64ToFile", "INVALID BASE64 FORMAT: " + ex.Message);
                return 0;
            }
            catch (Exception ex)
            {
                LogError("Base64ToFile", "EXCEPTION: " + ex.ToString());
                return 0;
            }
        }
    }
}
