/*
 * Creates a directory, including missing parents, from a path that may use forward slashes or end
 * in a separator, and returns 1 when it exists afterwards or 0 after logging to mysql_log.txt.
 */
using System;
using System.IO;
using System.Text;

namespace ZALVETIA
{
    public static class KreiranjeDirektorija
    {
        public static int Kreiraj(string putanja)
        {
            if (string.IsNullOrWhiteSpace(putanja))
            {
                LogError("KreirajDirektorije", "Empty directory path.");
                return 0;
            }

            string dir = putanja.Trim();

            try
            {
                dir = dir.Replace('/', '\\');

                // Ukloni zadnji slash ako postoji
                if (dir.EndsWith("\\"))
                    dir = dir.TrimEnd('\\');

                // Ako je zadnji segment file (ima ekstenziju), koristi samo parent
                string finalPath = dir;
                string fileName = Path.GetFileName(dir); // samo zadnji segment

                // A last segment with a dot counts as a file name, so C:\out\a.pdf creates C:\out,
                // and so does C:\out\v1.2.
                if (!string.IsNullOrEmpty(fileName) && fileName.Contains("."))
                {
                    finalPath = Path.GetDirectoryName(dir);
                    if (string.IsNullOrEmpty(finalPath))
                    {
                        LogError("KreirajDirektorije", "Invalid path: " + dir);
                        return 0;
                    }
                }

                // CreateDirectory also succeeds for an existing folder, so repeated calls still
                // return 1.
                DirectoryInfo di = Directory.CreateDirectory(finalPath);
                if (di.Exists)
                    return 1;

                LogError("KreirajDirektorije", "Directory not created: " + finalPath);
                return 0;
            }
            catch (Exception ex)
            {
                LogError("KreirajDirektorije", ex.Message);
                return 0;
            }
        }

        private static void LogError(string func, string msg)
        {
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt");
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string fullMsg = $"{ts} [localhost]  {func}: {msg}" + Environment.NewLine;
                File.AppendAllText(logFile, fullMsg, Encoding.UTF8);
            }
            catch { }
        }
    }
}
