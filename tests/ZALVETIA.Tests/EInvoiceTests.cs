/*
 * Exercises the e-invoice client calls against the local test service. Each test first gets a
 * bearer token through DohvatTokena, then sends UBL invoices, lists and fetches them back, checks
 * participants or probes the error returns. Input and reply files go into the TempDir fixture that
 * the class shares. Failures are also checked in the library's log beside the test DLL, read
 * through Db.Log. The service keeps documents across calls and runs, so list counts are compared
 * before and after a send rather than against fixed numbers.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZALVETIA.Tests
{
    /// <summary>Against the e-invoice stand-in (stubs/Services, settings in einvoice.json).</summary>
    public class EInvoiceTests : IClassFixture<TempDir>
    {
        /// <summary>
        /// Base address of every operation; each call appends its own path such as "send",
        /// "outgoing" or "participant".
        /// </summary>
        private const string Api = "http://localhost:5080/api/";
        /// <summary>
        /// Company identifiers passed to the send and list calls; the incoming test sends as Buyer
        /// and then lists as Seller.
        /// </summary>
        private const string Seller = "1b0f5a43-7c9e-4d0b-9c51-0a6f3e1d2a11", Buyer = "2c1e6b54-8daf-4e1c-8d62-1b7f4f2e3b22";
        private readonly TempDir dir;

        public EInvoiceTests(TempDir dir) { this.dir = dir; }

        // The account's password holds '&', '+', '=' and '%'; the stand-in answers in indented JSON.
        private static string Token()
        {
            // DohvatiToken returns 1 and fills the out token on success. The password's special
            // characters must survive form encoding for this call to succeed.
            Assert.Equal(1, DohvatTokena.DohvatiToken("http://localhost:5080/token", "zalvetia", "lozinka&test+1=%", out string token));
            return token;
        }

        private JObject Send(string token, string company, string xml)
        {
            // A GUID file name keeps sends from different tests apart in the shared folder. The
            // reply lands beside the input with ".json" appended.
            string file = dir.File(Guid.NewGuid().ToString("N") + ".xml", xml), reply = file + ".json";
            // Send returns the literal "OK" on success; the parsed reply is handed back so callers
            // can read DocumentGuid.
            Assert.Equal("OK", SendInvoice.Send(file, token, company, "Invoice", "m-1", Api + "send", reply));
            return JObject.Parse(File.ReadAllText(reply));
        }

        [Fact]
        public void TokenForTheAccountOnly()
        {
            Assert.NotEmpty(Token());
            // A wrong password gives 0, sets the out token to an empty string rather than null,
            // and logs the HTTP status and body.
            Assert.Equal(0, DohvatTokena.DohvatiToken("http://localhost:5080/token", "zalvetia", "kriva", out string token));
            Assert.Equal("", token);
            Assert.Contains("HTTP 400 Bad Request | {\"error\":\"invalid_grant\"", Db.Log("mysql_log.txt"));
        }

        [Fact]
        public void SentInvoiceIsListedAndFetchedBack()
        {
            string token = Token();
            // A new invoice number on each run keeps this invoice distinct from those sent by
            // earlier runs.
            string xml = Ubl.Invoice(id: "IZL-" + Guid.NewGuid().ToString("N"), extra: "<cbc:ProfileID>P12</cbc:ProfileID>");
            JObject sent = Send(token, Seller, xml);
            string guid = (string)sent["DocumentGuid"];
            Assert.NotNull(guid);

            string today = DateTime.Today.ToString("yyyy-MM-dd"), list = dir.File("izlazni.json");
            // The list call returns the document count as a string. Sending once more must raise
            // it by exactly one, for example "3" before and "4" after, whatever earlier runs sent
            // today.
            int before = int.Parse(DohvatListeIzlaznih_p12_Racuna.DohvatiListuIzlaznih_p12_Racuna(Api + "outgoing", token, "m-2", Seller, today, today, list));
            Send(token, Seller, xml);
            Assert.Equal((before + 1).ToString(), DohvatListeIzlaznih_p12_Racuna.DohvatiListuIzlaznih_p12_Racuna(Api + "outgoing", token, "m-2", Seller, today, today, list));
            Assert.Contains(guid, File.ReadAllText(list));

            string ubl = dir.File("izlazni.xml");
            Assert.Equal(1, DohvatIzlaznogRacunaUBLa.DohvatiIzlazniRacunUBLa(Api + "outgoing/ubl", token, "m-3", guid, ubl));
            // The fetched UBL must equal the UTF-8 bytes of the sent string, so no byte-order mark
            // and no re-encoding are expected.
            Assert.Equal(Encoding.UTF8.GetBytes(xml), File.ReadAllBytes(ubl));
            // An unknown GUID gives 0, and the 404 reply is written to the log.
            Assert.Equal(0, DohvatIzlaznogRacunaUBLa.DohvatiIzlazniRacunUBLa(Api + "outgoing/ubl", token, "m-3", Guid.NewGuid().ToString(), ubl));
            Assert.Contains("HTTP 404 Not Found | {\"Message\":\"Document not found", Db.Log("mysql_log.txt"));

            string order = dir.File("narudzba.xml", "<Order/>");
            // A document that is not an invoice makes Send return "Greška: " followed by the
            // status and the body.
            Assert.StartsWith("Greška: HTTP 400 Bad Request | {\"Message\":\"The document is not a UBL invoice",
                SendInvoice.Send(order, token, Seller, "Invoice", "m-1", Api + "send", order + ".json"));
            // No reply file is written when the send fails.
            Assert.False(File.Exists(order + ".json"));
        }

        [Fact]
        public void InvoiceFromAnotherCompanyArrivesAsIncoming()
        {
            string token = Token();
            string number = "ULZ-" + Guid.NewGuid().ToString("N");
            // Swapping the seller and buyer numbers makes the invoice arrive for the other
            // company.
            string xml = Ubl.Invoice(id: number, sellerOib: "98765432109", buyerOib: "12345678901");
            string guid = (string)Send(token, Buyer, xml)["DocumentGuid"];

            string today = DateTime.Today.ToString("yyyy-MM-dd"), list = dir.File("ulazni.json");
            Assert.NotEqual("0", DohvatListeUlaznihRacuna.DohvatiListuUlaznihRacuna(Api + "incoming", token, "m-4", Seller, today, today, list));
            Assert.Contains(guid, File.ReadAllText(list));
            // A date range holding no documents gives "0".
            Assert.Equal("0", DohvatListeUlaznihRacuna.DohvatiListuUlaznihRacuna(Api + "incoming", token, "m-4", Seller, "2020-01-01", "2020-01-02", list));

            string raw = dir.File("ulazni-odgovor.json"), ubl = dir.File("ulazni.xml");
            // DohvatiUlazniRacun saves the raw JSON reply, whose DocumentNr is the number sent;
            // the UBL variant below saves the XML itself.
            Assert.Equal(1, DohvatUlaznogRacuna.DohvatiUlazniRacun(Api + "incoming/document", token, "m-5", guid, raw));
            Assert.Equal(number, (string)JObject.Parse(File.ReadAllText(raw))["DocumentNr"]);
            Assert.Equal(1, DohvatUlaznogRacunaUBLa.DohvatiUlazniRacunUBLa(Api + "incoming/document", token, "m-6", guid, ubl));
            Assert.Equal(xml, File.ReadAllText(ubl));
        }

        [Fact]
        public void ParticipantCheckAndBadToken()
        {
            string token = Token();
            // Check answers "True" or "False" as text for a published or an unknown identifier.
            Assert.Equal("True", CheckParticipant.Check(Api + "participant", token, "m-7", "9934", "98765432109"));
            Assert.Equal("False", CheckParticipant.Check(Api + "participant", token, "m-7", "9934", "11111111111"));

            string file = dir.File("x.json");
            // With a bad token Check returns "0", the list calls return "Error" and the document
            // calls return 0.
            Assert.Equal("0", CheckParticipant.Check(Api + "participant", "los", "m-7", "9934", "98765432109"));
            Assert.Equal("Error", DohvatListeUlaznihRacuna.DohvatiListuUlaznihRacuna(Api + "incoming", "los", "m", Seller, "2026-01-01", "2026-01-02", file));
            Assert.Equal("Error", DohvatListeIzlaznih_p12_Racuna.DohvatiListuIzlaznih_p12_Racuna(Api + "outgoing", "los", "m", Seller, "2026-01-01", "2026-01-02", file));
            Assert.Equal(0, DohvatUlaznogRacuna.DohvatiUlazniRacun(Api + "incoming/document", "los", "m", "g", file));
            Assert.Equal(0, DohvatUlaznogRacunaUBLa.DohvatiUlazniRacunUBLa(Api + "incoming/document", "los", "m", "g", file));
            Assert.Equal(0, DohvatIzlaznogRacunaUBLa.DohvatiIzlazniRacunUBLa(Api + "outgoing/ubl", "los", "m", "g", file));
            // None of the failed calls creates its output file.
            Assert.False(File.Exists(file));
            // The log entry puts the request address in square brackets before the status.
            Assert.Contains("[" + Api + "participant]  HTTP 401 Unauthorized", Db.Log("mysql_log.txt"));
        }

        [Fact]
        public void HttpGetAndPostSaveStatusAndBody()
        {
            string token = Token(), file = dir.File("http.json");
            // Post returns the HTTP status and writes the body to the file. Headers come as one
            // string of "Name: value" pairs split by "|", and greska stays empty on success.
            Assert.Equal(200, Http.Post(Api + "participant", "messageId=h&scheme=9934&Identifier=12345678901", "application/x-www-form-urlencoded",
                "Authorization: Bearer " + token + "|Accept: application/json", 10, file, out string greska));
            Assert.Equal("", greska);
            Assert.Contains("\"isPublished\":true", File.ReadAllText(file));
            // Content-Language is a content header rather than a request header, yet it must still
            // be accepted.
            Assert.Equal(200, Http.Post(Api + "participant", "messageId=h&scheme=9934&Identifier=12345678901", "application/x-www-form-urlencoded",
                "Authorization: Bearer " + token + "|Content-Language: hr", 10, file, out greska));

            Assert.Equal(401, Http.Post(Api + "participant", "scheme=9934", "application/x-www-form-urlencoded", "", 10, file, out greska));
            // Error replies are saved too, so the 404 body can be read from the file.
            Assert.Equal(404, Http.Post(Api + "outgoing/ubl", "Guid=nema", "application/x-www-form-urlencoded", "Authorization: Bearer " + token, 10, file, out greska));
            Assert.Contains("Document not found: nema", File.ReadAllText(file));
            // A GET to an operation that takes only POST gives 405.
            Assert.Equal(405, Http.Get(Api + "participant", "Authorization: Bearer " + token, 10, file, out greska));

            // -1 means the request could not be built: an invalid URL, or a header without a
            // colon.
            Assert.Equal(-1, Http.Get("nije url", "", 10, file, out greska));
            Assert.Equal(-1, Http.Get(Api + "participant", "bez dvotocke", 10, file, out greska));
            // -2 means the request failed to connect because nothing answers on that port; the
            // message then starts with "HTTP greška: ".
            Assert.Equal(-2, Http.Get("http://localhost:5099/", "", 10, file, out greska));
            Assert.StartsWith("HTTP greška: ", greska);
        }
    }
}
