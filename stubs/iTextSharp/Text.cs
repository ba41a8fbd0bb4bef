// Stand-in for iTextSharp 5's iTextSharp.text names that iTextCW calls, handed on to
// iTextSharp.LGPLv2.Core.
extern alias LGPL;
using L = LGPL::iTextSharp.text;

namespace iTextSharp.text
{
    public class Document
    {
        internal readonly L.Document Inner = new L.Document();
        /// <summary>The stream a writer of this document writes to; closed with the document, as iTextSharp 5 does.</summary>
        internal System.IO.Stream Output;

        public void Open() { Inner.Open(); }

        public void Close()
        {
            Inner.Close();
            Output?.Close();
        }
    }

    public class Rectangle
    {
        internal readonly L.Rectangle Inner;

        public Rectangle(float llx, float lly, float urx, float ury) { Inner = new L.Rectangle(llx, lly, urx, ury); }
    }

    public class Image
    {
        internal readonly L.Image Inner;

        private Image(L.Image inner) { Inner = inner; }

        /// <summary>A file name is resolved against the current folder, as iTextSharp 5 does.</summary>
        public static Image GetInstance(string filename) { return new Image(L.Image.GetInstance(System.IO.Path.GetFullPath(filename))); }
    }
}
