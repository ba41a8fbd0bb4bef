/*
 * Exercises FileTools, UblAttachments and XmlConnector on UBL files from Ubl, checking return
 * codes and the text they leave on disk. FileTools cleans and reformats signed invoices, sanitizes
 * strings and extracts embedded attachments to files. UblAttachments replaces placeholder markers
 * with Base64 file contents taken from a tab-separated manifest. XmlConnector keeps one opened
 * document between Open and Close, and every read depends on that state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace ZALVETIA.Tests
{
    public class XmlJobsTests : IClassFixture<TempDir>
    {
        private readonly TempDir dir;

        public XmlJobsTests(TempDir dir) { this.dir = dir; }

        /// <summary>
        /// UTF-8 Base64 of a string, used to build embedded content and to compare inserted values.
        /// </summary>
        private static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void UblCleanUpStripsSignatureAndEmbeddedDocuments()
        {
            // An XML-DSig signature inside UBLExtensions, passed as extra so it sits at the top of
            // the invoice.
            string signature = "<ext:UBLExtensions><ext:UBLExtension><ext:ExtensionContent><ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                "<ds:SignedInfo/><ds:SignatureValue>AAAA</ds:SignatureValue></ds:Signature></ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions>";
            string source = dir.File("signed.xml", Ubl.Invoice(extra: signature, body: Ubl.Attachment("a.pdf", B64("one")) + Ubl.Attachment("b.pdf", B64("two"))));

            string pretty = dir.File("pretty.xml");
            // FormatXmlFile_UblSafe returns 1, drops the signature and indents by two spaces using
            // Environment.NewLine, and its result must still parse.
            Assert.Equal(1, FileTools.FormatXmlFile_UblSafe(source, pretty));
            string text = File.ReadAllText(pretty);
            Assert.DoesNotContain("Signature", text);
            Assert.Contains(Environment.NewLine + "  <cbc:ID>R-1/2026</cbc:ID>", text);
            new XmlDocument().LoadXml(text);

            string stripped = dir.File("stripped.xml");
            // The second variant also removes the embedded Base64 elements but keeps each
            // reference's cbc:ID.
            Assert.Equal(1, FileTools.FormatXmlFile_UblSafe2(source, stripped));
            text = File.ReadAllText(stripped);
            Assert.DoesNotContain("EmbeddedDocumentBinaryObject", text);
            Assert.Contains("<cbc:ID>a.pdf</cbc:ID>", text);
            // A missing source and malformed XML both return 0.
            Assert.Equal(0, FileTools.FormatXmlFile_UblSafe(dir.File("none.xml"), pretty));
            Assert.Equal(0, FileTools.FormatXmlFile_UblSafe(dir.File("broken.xml", "<Invoice><a></Invoice>"), pretty));

            // The en dash becomes a space, the two non-breaking spaces collapse into one, and the
            // ends are trimmed.
            Assert.Equal("Cijena s PDV om 10 EUR", FileTools.SanitizeString_UblSafe("  Cijena s PDV–om\u00a0\u00a010 EUR "));
            // Between "a" and "b", the two control characters and the letters č and ć leave one
            // space; null gives an empty string.
            Assert.Equal("a b", FileTools.SanitizeString_UblSafe("a\u0001čć\u0002b"));
            Assert.Equal("", FileTools.SanitizeString_UblSafe(null));
        }

        [Fact]
        public void EmbeddedDocumentsAreExtracted()
        {
            string xml = dir.File("prilozi.xml", Ubl.Invoice(body: Ubl.Attachment("r.pdf", B64("racun")) + Ubl.Attachment("p1.pdf", B64("prvi")) + Ubl.Attachment("p2.pdf", B64("drugi"))));
            string invoice = Path.Combine(dir.Root, "out", "racun.pdf"), attachment = Path.Combine(dir.Root, "out", "prilog.pdf");
            // Returns the number of attachments, 3. The first goes to the invoice path, and the
            // rest go to the attachment path with _1, _2 added before the extension. The out
            // folder didn't exist before this call.
            Assert.Equal(3, FileTools.xml_prilozi(xml, invoice, attachment));
            Assert.Equal("racun", File.ReadAllText(invoice));
            Assert.Equal("prvi", File.ReadAllText(Path.Combine(dir.Root, "out", "prilog_1.pdf")));
            Assert.Equal("drugi", File.ReadAllText(Path.Combine(dir.Root, "out", "prilog_2.pdf")));

            // Invalid Base64 returns -3, an invoice without attachments 0, and a missing file -1.
            Assert.Equal(-3, FileTools.xml_prilozi(dir.File("bad.xml", Ubl.Invoice(body: Ubl.Attachment("x.pdf", "@@@"))), invoice, attachment));
            Assert.Equal(0, FileTools.xml_prilozi(dir.File("plain.xml", Ubl.Invoice()), invoice, attachment));
            Assert.Equal(-1, FileTools.xml_prilozi(dir.File("missing.xml"), invoice, attachment));
        }

        [Fact]
        public void AttachmentsAreInsertedAtMarkers()
        {
            string pdf = dir.File("prilog.pdf", "%PDF-1.4 prilog");
            string other = dir.File("drugi.pdf", "%PDF-1.4 drugi");
            // Markers stand where the Base64 would go. The manifest maps each marker to a file,
            // one tab-separated line each, with CRLF endings in code page 1250.
            string template = Ubl.Invoice(body: Ubl.Attachment("prilog.pdf", "__CS_ATTACHMENT_1__") + Ubl.Attachment("drugi.pdf", "__CS_ATTACHMENT_2__"));
            string xml = dir.File("insert.xml", template);
            string manifest = dir.File("manifest.txt");
            File.WriteAllText(manifest, "__CS_ATTACHMENT_1__\t" + pdf + "\r\n__CS_ATTACHMENT_2__\t" + other + "\r\n", Encoding.GetEncoding(1250));

            // Insert rewrites the XML in place.
            Assert.Equal(1, UblAttachments.Insert(xml, manifest));
            string text = File.ReadAllText(xml);
            Assert.Contains(">" + B64("%PDF-1.4 prilog") + "<", text);
            Assert.Contains(">" + B64("%PDF-1.4 drugi") + "<", text);
            Assert.DoesNotContain("__CS_ATTACHMENT_", text);
            // Only insert.xml matches, so no temporary or backup copy is left next to it.
            Assert.Single(Directory.GetFiles(dir.Root, "insert.xml*"));

            // An unknown marker, a repeated one and an unused manifest entry each leave the XML untouched.
            foreach (string body in new[] { "__CS_ATTACHMENT_9__", "__CS_ATTACHMENT_1__ __CS_ATTACHMENT_1__ __CS_ATTACHMENT_2__", "__CS_ATTACHMENT_1__" })
            {
                File.WriteAllText(xml, "<Invoice>" + body + "</Invoice>");
                Assert.Equal(0, UblAttachments.Insert(xml, manifest));
                Assert.Equal("<Invoice>" + body + "</Invoice>", File.ReadAllText(xml));
            }
            Assert.Single(Directory.GetFiles(dir.Root, "insert.xml*"));
        }

        [Fact]
        public void XmlConnectorReadsByXPathAndSimplePath()
        {
            string xml = dir.File("read.xml", Ubl.Invoice(body: Ubl.Attachment("a.pdf", "QQ==") + Ubl.Attachment("b.pdf", "Qg==")));
            // Open returns 1 and keeps this document for the calls below until Close.
            Assert.Equal(1, XmlConnector.Open(xml));
            // XPath with the cbc and cac prefixes is accepted. A match returns 1 with its text,
            // and no match returns 0.
            Assert.Equal(1, XmlConnector.GetValue("/*/cbc:ID", out string value));
            Assert.Equal("R-1/2026", value);
            Assert.Equal(1, XmlConnector.GetValue("//cac:AccountingCustomerParty//cbc:RegistrationName", out value));
            Assert.Equal("Kupac d.o.o.", value);
            Assert.Equal(0, XmlConnector.GetValue("/*/cbc:Note", out value));
            Assert.Equal(2, XmlConnector.GetCount("//cac:AdditionalDocumentReference"));
            // The index is 1-based: 2 gives the second reference, and 3, past the two present,
            // returns 0.
            Assert.Equal(1, XmlConnector.GetValueN("//cac:AdditionalDocumentReference/cbc:ID", 2, out value));
            Assert.Equal("b.pdf", value);
            Assert.Equal(0, XmlConnector.GetValueN("//cac:AdditionalDocumentReference/cbc:ID", 3, out value));

            // The Simple forms take local names without prefixes, and tolerate a leading slash, a
            // trailing slash and "//".
            Assert.Equal(1, XmlConnector.GetValueSimple("Invoice/AccountingSupplierParty/Party/PartyLegalEntity/RegistrationName", out value));
            Assert.Equal("Prodavatelj d.o.o.", value);
            Assert.Equal(2, XmlConnector.GetCountSimple("/Invoice//AdditionalDocumentReference/"));
            Assert.Equal(1, XmlConnector.GetValueNSimple("Invoice/AdditionalDocumentReference/ID", 1, out value));
            Assert.Equal("a.pdf", value);
            // Index 0 returns 0, so the Simple index is 1-based too.
            Assert.Equal(0, XmlConnector.GetValueNSimple("Invoice/AdditionalDocumentReference/ID", 0, out value));

            Assert.Equal(1, XmlConnector.Close());
            // After Close, every read returns 0, and opening a missing file also returns 0.
            Assert.Equal(0, XmlConnector.GetValue("/*/cbc:ID", out value));
            Assert.Equal(0, XmlConnector.GetCountSimple("Invoice"));
            Assert.Equal(0, XmlConnector.Open(dir.File("missing.xml")));
        }
    }
}
