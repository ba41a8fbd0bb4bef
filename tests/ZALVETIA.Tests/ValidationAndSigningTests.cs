/*
 * Checks ValidatorUbl and FileSigner on invoices built by Ubl. Validation returns 1 when clean, 0
 * on a fatal error and 2 when only warnings remain, and writes a text report that the tests
 * search. Syntax and XSD failures end the report before either rule-set section.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using Xunit;

namespace ZALVETIA.Tests
{
    public class ValidationAndSigningTests : IClassFixture<TempDir>
    {
        private readonly TempDir dir;

        public ValidationAndSigningTests(TempDir dir) { this.dir = dir; }

        /// <summary>
        /// Writes the XML to a fresh file and the report to the same path plus ".txt", then returns
        /// the result together with the report text.
        /// </summary>
        private long Validate(string xml, out string report)
        {
            string input = dir.File(Guid.NewGuid().ToString("N") + ".xml", xml), output = input + ".txt";
            long result = ValidatorUbl.ValidatorUblFunc(input, output);
            report = File.ReadAllText(output);
            return result;
        }

        [Fact]
        public void ValidInvoicePassesBothRuleSets()
        {
            Assert.Equal(1, Validate(Ubl.Invoice(), out string report));
            Assert.Contains("=== EN16931 VALIDACIJA ===: Nema grešaka.", report);
            Assert.Contains("=== HR-CIUS VALIDACIJA ===: Nema grešaka.", report);
        }

        [Fact]
        public void BrokenRulesAreReportedBySeverity()
        {
            // A missing invoice number trips BR-02 in the EN16931 set only; the HR-CIUS section
            // still reports no errors.
            Assert.Equal(0, Validate(Ubl.Invoice(id: null), out string report));
            Assert.Contains("1) FATAL   [BR-02] An Invoice shall have an Invoice number (BT-1).", report);
            Assert.Contains("Element: Invoice", report);
            Assert.Contains("=== HR-CIUS VALIDACIJA ===: Nema grešaka.", report);

            // A three-digit buyer OIB breaks the HR-CIUS rule for the customer party.
            Assert.Equal(0, Validate(Ubl.Invoice(buyerOib: "123"), out report));
            Assert.Contains("FATAL   [HR-OIB-CustomerParty]", report);

            // An empty extensions element is only a warning, giving 2, and its report line carries
            // no Element: line.
            Assert.Equal(2, Validate(Ubl.Invoice(extra: "<ext:UBLExtensions/>"), out report));
            Assert.Contains("Warning [UBL-CR-001] A UBL invoice should not include extensions.", report);
            Assert.DoesNotContain("Element:", report);
        }

        [Fact]
        public void SyntaxAndSchemaFailuresStopBeforeTheRules()
        {
            Assert.Equal(0, Validate("<Invoice><cbc:ID>", out string report));
            Assert.StartsWith("XML nije ispravno formatiran (syntax greška):", report);

            // A date not in ISO form fails the schema, and the report names IssueDate.
            Assert.Equal(0, Validate(Ubl.Invoice(issueDate: "01.10.2026."), out report));
            Assert.StartsWith("XML nije prošao XSD validaciju", report);
            Assert.Contains("IssueDate", report);

            // Renaming the root element fails the schema as well.
            Assert.Equal(0, Validate(Ubl.Invoice().Replace("<Invoice ", "<CreditNoteX ").Replace("</Invoice>", "</CreditNoteX>"), out report));
            Assert.StartsWith("XML nije prošao XSD validaciju", report);
        }

        [Fact]
        public void SignFileWritesAttachedCmsWithSha384()
        {
            string input = dir.File("racun.xml", Ubl.Invoice());
            Assert.Equal(1, FileSigner.SignFile(input));
            var cms = new SignedCms();
            cms.Decode(File.ReadAllBytes(input + ".p7s"));
            // true verifies the signature alone and skips building the certificate chain.
            cms.CheckSignature(true);
            // The signature is attached: the signed content equals the file's bytes. The output
            // path is the input plus ".p7s".
            Assert.Equal(File.ReadAllBytes(input), cms.ContentInfo.Content);
            Assert.Equal("2.16.840.1.101.3.4.2.2", cms.SignerInfos[0].DigestAlgorithm.Value);
            Assert.Contains("OU=Signature", cms.SignerInfos[0].Certificate.Subject);

            string missing = dir.File("nema.xml");
            // A missing input returns 0 and writes its message to mysql_log.txt.
            Assert.Equal(0, FileSigner.SignFile(missing));
            Assert.Contains("Ulazni file ne postoji: " + missing, Db.Log("mysql_log.txt"));
        }
    }
}
