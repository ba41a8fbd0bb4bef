// Stand-in for iTextSharp 5's iTextSharp.text.pdf names that iTextCW calls, handed on to
// iTextSharp.LGPLv2.Core. The signature appearance adds what that library lacks: the iTextSharp 5
// rendering modes, the reason and location captions and the signature creator in /Prop_Build.
extern alias LGPL;
using System.IO;
using iTextSharp.text;
using LP = LGPL::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public abstract class PdfObject
    {
        internal abstract LP.PdfObject Inner { get; }
    }

    public class PdfName : PdfObject
    {
        private readonly LP.PdfName inner;

        private PdfName(LP.PdfName inner) { this.inner = inner; }

        internal override LP.PdfObject Inner { get { return inner; } }

        /// <summary>
        /// Only ROTATE of iTextSharp 5's many name constants is defined here.
        /// </summary>
        public static readonly PdfName ROTATE = new PdfName(LP.PdfName.Rotate);
    }

    public class PdfNumber : PdfObject
    {
        private readonly LP.PdfNumber inner;

        public PdfNumber(int value) { inner = new LP.PdfNumber(value); }

        internal override LP.PdfObject Inner { get { return inner; } }
    }

    public class PdfDictionary
    {
        private readonly LP.PdfDictionary inner;

        internal PdfDictionary(LP.PdfDictionary inner) { this.inner = inner; }

        public void Put(PdfName key, PdfObject value) { inner.Put((LP.PdfName)key.Inner, value.Inner); }
    }

    public class PdfReader
    {
        internal readonly LP.PdfReader Inner;

        public PdfReader(string filename) { Inner = new LP.PdfReader(filename); }

        public int NumberOfPages { get { return Inner.NumberOfPages; } }

        public PdfDictionary GetPageN(int pageNum) { return new PdfDictionary(Inner.GetPageN(pageNum)); }

        public void Close() { Inner.Close(); }
    }

    public class PdfImportedPage
    {
        internal readonly LP.PdfImportedPage Inner;
        private readonly PdfReader reader;
        private readonly int pageNumber;

        internal PdfImportedPage(LP.PdfImportedPage inner, PdfReader reader, int pageNumber)
        {
            Inner = inner;
            this.reader = reader;
            this.pageNumber = pageNumber;
        }

        /// <summary>The page's size as it stands in the file, before its /Rotate.</summary>
        public float Width { get { return Inner.Width; } }

        public float Height { get { return Inner.Height; } }

        public int Rotation { get { return reader.Inner.GetPageRotation(pageNumber); } }
    }

    public class PdfCopy
    {
        private readonly LP.PdfCopy inner;

        public PdfCopy(Document document, Stream os)
        {
            inner = new LP.PdfCopy(document.Inner, os);
            document.Output = os;
        }

        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber)
        {
            return new PdfImportedPage(inner.GetImportedPage(reader.Inner, pageNumber), reader, pageNumber);
        }

        public void AddPage(PdfImportedPage iPage) { inner.AddPage(iPage.Inner); }
    }

    public class PdfStamper
    {
        /// <summary>
        /// No Close is offered, unlike iTextSharp 5's PdfStamper: MakeSignature.SignDetached
        /// finishes the signed output and closes its stream.
        /// </summary>
        private PdfStamper(LP.PdfStamper inner, Stream os) { SignatureAppearance = new PdfSignatureAppearance(inner.SignatureAppearance, os); }

        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(LP.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append), os);
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        internal readonly LP.PdfSignatureAppearance Inner;
        /// <summary>The signed document's stream, closed once the signature is written, as iTextSharp 5 does.</summary>
        internal readonly Stream Output;

        internal PdfSignatureAppearance(LP.PdfSignatureAppearance inner, Stream output)
        {
            Inner = inner;
            Output = output;
        }

        public RenderingMode SignatureRenderingMode { get; set; }
        public string LocationCaption { get; set; } = "Location: ";
        public string ReasonCaption { get; set; } = "Reason: ";
        public string SignatureCreator { get; set; }
        public string Contact { get { return Inner.Contact; } set { Inner.Contact = value; } }
        public string Location { get { return Inner.Location; } set { Inner.Location = value; } }
        public string Reason { get { return Inner.Reason; } set { Inner.Reason = value; } }
        public Image SignatureGraphic { get; set; }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }

        /// <summary>
        /// Sets up the visible appearance as iTextSharp 5 draws it, just before signing: the
        /// description names the signer and the date, then the reason and the location behind their
        /// captions; GRAPHIC shows the graphic alone.
        /// </summary>
        internal void PrepareAppearance(string signerName)
        {
            // iTextSharp 5 leaves out Acrobat's old status layers (the "?" and "Signature Not Verified").
            Inner.Acro6Layers = true;
            if (SignatureCreator != null) Inner.SignatureEvent = new CreatorEvent(SignatureCreator);
            string text = "Digitally signed by " + signerName + "\nDate: " + Inner.SignDate.ToString("yyyy.MM.dd HH:mm:ss zzz");
            if (!string.IsNullOrEmpty(Reason)) text += "\n" + ReasonCaption + Reason;
            if (!string.IsNullOrEmpty(Location)) text += "\n" + LocationCaption + Location;
            Inner.Layer2Text = text;
            // No graphic is required for the graphic modes here, where iTextSharp 5 throws if
            // SignatureGraphic is null; a null is handed on to the library as it is.
            switch (SignatureRenderingMode)
            {
                case RenderingMode.NAME_AND_DESCRIPTION:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.NameAndDescription;
                    break;
                case RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    Inner.SignatureGraphic = SignatureGraphic?.Inner;
                    break;
                case RenderingMode.GRAPHIC:
                    // With the text emptied, the layer holds only the background image, which is
                    // how this stub draws GRAPHIC.
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.Description;
                    Inner.Layer2Text = "";
                    Inner.Image = SignatureGraphic?.Inner;
                    // Scaled to fit the box with its proportions kept, centred.
                    Inner.ImageScale = -1;
                    break;
                default:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.Description;
                    break;
            }
        }

        /// <summary>Names the signature creator in the signature dictionary as /Prop_Build /App /Name, as iTextSharp 5 does.</summary>
        private sealed class CreatorEvent : LP.PdfSignatureAppearance.ISignatureEvent
        {
            private readonly string creator;

            public CreatorEvent(string creator) { this.creator = creator; }

            public void GetSignatureDictionary(LP.PdfDictionary sig)
            {
                var app = new LP.PdfDictionary();
                app.Put(LP.PdfName.Name, new LP.PdfName(creator));
                var build = new LP.PdfDictionary();
                build.Put(new LP.PdfName("App"), app);
                sig.Put(new LP.PdfName("Prop_Build"), build);
            }
        }
    }
}
