/*
 * Calls the iTextCW PDFMerger and PDFSigner entry points through unmanaged ANSI pointers, as a
 * native caller would. Input PDFs are built with the iTextSharp assembly reached through the LGPL
 * extern alias. The same library reopens each output to check page count, page rotation and
 * signature contents. Each helper frees the HGlobal memory it allocates in a finally block, and
 * every test works in a temp folder that Dispose removes.
 */
extern alias LGPL;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using iTextCW;
using Xunit;
using L = LGPL::iTextSharp.text;
using LP = LGPL::iTextSharp.text.pdf;

namespace iTextCW.Tests
{
    /// <summary>Through the IntPtr entry points, with ANSI strings as a native caller passes them.</summary>
    public class PdfTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "itextcw-" + Guid.NewGuid().ToString("N"));

        public PdfTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>A PDF with one page of each given size (width, height), each with a line of text.</summary>
        private string Pdf(string name, params (float w, float h)[] pages)
        {
            string path = Path.Combine(dir, name);
            var doc = new L.Document(new L.Rectangle(pages[0].w, pages[0].h));
            LP.PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
            doc.Open();
            for (int i = 0; i < pages.Length; i++)
            {
                if (i > 0) { doc.SetPageSize(new L.Rectangle(pages[i].w, pages[i].h)); doc.NewPage(); }
                doc.Add(new L.Paragraph("Stranica " + (i + 1)));
            }
            doc.Close();
            return path;
        }

        /// <summary>
        /// Allocated with HGlobal; the caller must free it.
        /// </summary>
        private static IntPtr Ansi(string s) { return Marshal.StringToHGlobalAnsi(s); }

        /// <summary>
        /// Paths are packed into one block of fixed 260-byte slots. Each slot starts zeroed, so the
        /// bytes after a path end it; two inputs give 520 bytes, the second starting at offset 260.
        /// The count and slot size tell the merger how to read the block.
        /// </summary>
        private static bool Merge(string output, params string[] inputs)
        {
            const int slot = 260;
            IntPtr list = Marshal.AllocHGlobal(slot * inputs.Length), outPtr = Ansi(output);
            try
            {
                for (int i = 0; i < inputs.Length; i++)
                {
                    byte[] bytes = new byte[slot];
                    Encoding.Default.GetBytes(inputs[i]).CopyTo(bytes, 0);
                    Marshal.Copy(bytes, 0, IntPtr.Add(list, i * slot), slot);
                }
                return PDFMerger.MergePDF(list, inputs.Length, slot, outPtr);
            }
            finally { Marshal.FreeHGlobal(list); Marshal.FreeHGlobal(outPtr); }
        }

        /// <summary>
        /// Page numbers start at 1; the result holds each page's rotation in order.
        /// </summary>
        private static int[] Rotations(string path)
        {
            var reader = new LP.PdfReader(File.ReadAllBytes(path));
            try { return Enumerable.Range(1, reader.NumberOfPages).Select(reader.GetPageRotation).ToArray(); }
            finally { reader.Close(); }
        }

        [Fact]
        public void MergeAddsUpThePages()
        {
            // Two portrait pages plus one landscape page give three pages.
            string a = Pdf("a.pdf", (595, 842), (595, 842)), b = Pdf("b.pdf", (842, 595)), output = Path.Combine(dir, "spojeno.pdf");
            Assert.True(Merge(output, a, b));
            Assert.Equal(3, new LP.PdfReader(File.ReadAllBytes(output)).NumberOfPages);

            string missing = Path.Combine(dir, "nema.pdf"), output2 = Path.Combine(dir, "spojeno2.pdf");
            // A missing input, and below an input that isn't a PDF, return false and leave no
            // output file.
            Assert.False(Merge(output2, a, missing));
            Assert.False(File.Exists(output2));

            File.WriteAllText(missing, "nije PDF");
            Assert.False(Merge(output2, a, missing));
            Assert.False(File.Exists(output2));
        }

        [Fact]
        public void RotateAllOrOnlyThePagesThatNeedIt()
        {
            // Portrait, landscape and square pages, so each rotation mode can be told apart page
            // by page.
            string input = Pdf("mix.pdf", (595, 842), (842, 595), (600, 600)), all = Path.Combine(dir, "sve.pdf"), needed = Path.Combine(dir, "potrebno.pdf");
            IntPtr inPtr = Ansi(input), allPtr = Ansi(all), neededPtr = Ansi(needed);
            try
            {
                Assert.True(PDFMerger.RotatePDF(inPtr, allPtr, 90));
                Assert.Equal(new[] { 90, 90, 90 }, Rotations(all));

                // With true, only the landscape page turns. With false, only the portrait page
                // turns. The square page is never rotated. The second call overwrites the same
                // output file.
                Assert.True(PDFMerger.RotatePDFIfNeeded(inPtr, neededPtr, 270, true));
                Assert.Equal(new[] { 0, 270, 0 }, Rotations(needed));
                Assert.True(PDFMerger.RotatePDFIfNeeded(inPtr, neededPtr, 90, false));
                Assert.Equal(new[] { 90, 0, 0 }, Rotations(needed));

                Assert.False(PDFMerger.RotatePDF(Ansi(Path.Combine(dir, "nema.pdf")), allPtr, 90));
                File.WriteAllText(Path.Combine(dir, "nije.pdf"), "nije PDF");
                Assert.False(PDFMerger.RotatePDF(Ansi(Path.Combine(dir, "nije.pdf")), allPtr, 90));
                // The first call wrote this file, so a failed call leaves nothing at the output
                // path.
                Assert.False(File.Exists(all));
            }
            finally { Marshal.FreeHGlobal(inPtr); Marshal.FreeHGlobal(allPtr); Marshal.FreeHGlobal(neededPtr); }
        }

        private static bool Sign(string input, string output, string password, bool visible, out string error, int errorSize = 255)
        {
            // The signature box runs from (36,36) to (300,120) on page 1. Each caption is followed
            // directly by its value in the appearance, e.g. "Razlog: " + "Odobreno".
            var group = new _PdfSigAppearanceGrp
            {
                SignatureRenderingMode = 1, LLX = 36, LLY = 36, URX = 300, URY = 120, Page = 1,
                SignatureCreator = "iTextCW test", Contact = "test@example.hr", LocationCaption = "Mjesto: ", Location = "Zagreb",
                ReasonCaption = "Razlog: ", Reason = "Odobreno", FieldName = "Potpis1", Visible = visible
            };
            // The certificate folder comes from ZALVETIA_TESTDATA, falling back to .testdata.
            string p12 = Path.Combine(Environment.GetEnvironmentVariable("ZALVETIA_TESTDATA") ?? ".testdata", "user.p12");
            IntPtr inPtr = Ansi(input), outPtr = Ansi(output), certPtr = Ansi(p12), passPtr = Ansi(password), err = Marshal.AllocHGlobal(256);
            try
            {
                // 255 'x' bytes and a NUL fill the 256-byte buffer, so text the signer wrote can
                // be told from an untouched buffer; errorSize states the capacity passed in.
                Marshal.Copy(Enumerable.Repeat((byte)'x', 255).Concat(new byte[1]).ToArray(), 0, err, 256);
                bool ok = PDFSigner.Sign(inPtr, outPtr, certPtr, passPtr, ref group, false, err, errorSize);
                error = Marshal.PtrToStringAnsi(err);
                return ok;
            }
            finally { foreach (IntPtr p in new[] { inPtr, outPtr, certPtr, passPtr, err }) Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void SignVisibleAndInvisible()
        {
            string input = Pdf("racun.pdf", (595, 842));
            foreach (bool visible in new[] { true, false })
            {
                string output = Path.Combine(dir, "potpisano-" + visible + ".pdf");
                // On failure, the signer's error text becomes the assertion message.
                Assert.True(Sign(input, output, "test", visible, out string error), error);
                var reader = new LP.PdfReader(File.ReadAllBytes(output));
                var fields = reader.AcroFields;
                var names = fields.GetSignatureNames();
                Assert.Single(names);
                var pkcs7 = fields.VerifySignature(names[0]);
                Assert.True(pkcs7.Verify());
                Assert.Contains("CN=Test Potpis", pkcs7.SigningCertificate.SubjectDN.ToString());
                // Dashes are removed so both "SHA-256" and "SHA256" match.
                Assert.Equal("SHA256", pkcs7.GetHashAlgorithm().Replace("-", ""));
                // The build dictionary's App name must equal the SignatureCreator set in the
                // group.
                var build = fields.GetSignatureDictionary(names[0]).GetAsDict(new LP.PdfName("Prop_Build"));
                Assert.Equal(new LP.PdfName("iTextCW test"), build.GetAsDict(new LP.PdfName("App")).GetAsName(LP.PdfName.Name));
                if (visible)
                {
                    Assert.Equal("Potpis1", names[0]);
                    var appearance = new StringBuilder();
                    // Every indirect stream object is joined as ASCII text, so the appearance text
                    // can be searched whichever stream holds it.
                    for (int i = 1; i < reader.XrefSize; i++)
                        if (reader.GetPdfObject(i) is LP.PrStream stream)
                            appearance.Append(Encoding.ASCII.GetString(LP.PdfReader.GetStreamBytes(stream)));
                    Assert.Contains("(Razlog: Odobreno)", appearance.ToString());
                    Assert.Contains("(Mjesto: Zagreb)", appearance.ToString());
                    // Neither of these texts may appear anywhere in the streams.
                    Assert.DoesNotContain("% DSUnknown", appearance.ToString());
                    Assert.DoesNotContain("Signature Not Verified", appearance.ToString());
                }
                reader.Close();
            }

            Assert.False(Sign(input, Path.Combine(dir, "krivo.pdf"), "kriva", true, out string message, 8));
            // A wrong password fails. With a capacity of 8, the message holds 7 characters, so the
            // signer wrote its terminator at index 7 and the prefilled x's were cut off.
            Assert.Equal(7, message.Length);
        }
    }
}
