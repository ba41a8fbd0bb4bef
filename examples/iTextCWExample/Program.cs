using System;
using System.Runtime.InteropServices;
using System.Text;

// Does the host's part for iTextCW: merges the PDFs named on the command line through MergePDF's
// IntPtr entry point, the file list as fixed-width ANSI slots.  usage: iTextCWExample.exe out.pdf in1.pdf in2.pdf ...
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: iTextCWExample.exe out.pdf in1.pdf [in2.pdf ...]");
            return 1;
        }
        const int slot = 260;
        int count = args.Length - 1;
        IntPtr files = Marshal.AllocHGlobal(slot * count);
        IntPtr output = Marshal.StringToHGlobalAnsi(args[0]);
        for (int i = 0; i < count; i++)
        {
            byte[] bytes = new byte[slot];
            Encoding.Default.GetBytes(args[i + 1]).CopyTo(bytes, 0);
            Marshal.Copy(bytes, 0, IntPtr.Add(files, i * slot), slot);
        }
        bool merged = iTextCW.PDFMerger.MergePDF(files, count, slot, output);
        Console.WriteLine("PDFMerger.MergePDF = " + merged + " -> " + args[0]);
        Marshal.FreeHGlobal(files);
        Marshal.FreeHGlobal(output);
        return merged ? 0 : 1;
    }
}
