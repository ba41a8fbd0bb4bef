using System;
using System.IO;

namespace ZALVETIA.Tests
{
    /// <summary>A fresh folder under the system temp path for one test class, removed afterwards.</summary>
    public class TempDir : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zalvetia-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Root); }

        public string File(string name, string text = null)
        {
            string path = Path.Combine(Root, name);
            if (text != null) System.IO.File.WriteAllText(path, text);
            return path;
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }
}
