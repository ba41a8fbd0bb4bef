/*
 * Exercises the HZZO client calls against a local test service that records every request it gets.
 * Tests read that record before and after a call and compare the difference, which shows the
 * addresses, operations and date ranges that were sent. Replies are checked in files under TempDir
 * and in MariaDB tables read back through Db.Scalar. Some calls read or write under C:\hzzofin,
 * which HzzoFin maps into the current folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZALVETIA.Tests
{
    /// <summary>Against the HZZO stand-in (stubs/Services, rows in hzzo.json), reached through the hosts file.</summary>
    public class HzzoTests : IClassFixture<TempDir>
    {
        /// <summary>
        /// Institution code used on every call; an unknown one returns -1 further down.
        /// </summary>
        private const string Institution = "0123456";
        private readonly TempDir dir;

        public HzzoTests(TempDir dir) { this.dir = dir; }

        /// <summary>The operations the stand-in has been asked for so far.</summary>
        private static JArray Requests() { return JArray.Parse(new WebClient().DownloadString("http://localhost:5080/hzzo/requests")); }

        /// <summary>
        /// Db.Scalar returns object, so the COUNT result is converted before it is compared.
        /// </summary>
        private static long Count(string sql) { return Convert.ToInt64(Db.Scalar(sql)); }

        /// <summary>C:\hzzofin under Mono with MONO_IOMAP=all: files open under C:/hzzofin in the current folder.</summary>
        private static string HzzoFin()
        {
            // "C:" becomes an ordinary folder name here. CreateDirectory does nothing when the
            // folder already exists.
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "C:", "hzzofin");
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void EchoAndResultLists()
        {
            string echo = dir.File("echo.xml"), list = Path.Combine(dir.Root, "liste", "lista.xml"), lab = Path.Combine(dir.Root, "liste", "lab.xml");
            // The "&" must come back escaped as "&amp;" in the saved reply, and the "č" unchanged.
            Assert.Equal(1, HzzoEcho.SendEcho("Pozdrav & čestitke", echo));
            Assert.Contains("<EchoResponse xmlns=\"urn:publicid:-:FileTransferWebService:WS-types:1.0\">Pozdrav &amp; čestitke</EchoResponse>", File.ReadAllText(echo));

            // The two calls fetch different lists: only the SKZZ list holds the LAB file.
            Assert.Equal(1, HzzoEcho.FetchListaRezultataObradeList(list));
            Assert.Equal(1, HzzoEcho.FetchListaRezultataObradeSKZZ(lab));
            Assert.Contains("001_Rn_1234567890123456.A01", File.ReadAllText(list));
            Assert.DoesNotContain("LAB_2026_10.XML", File.ReadAllText(list));
            Assert.Contains("LAB_2026_10.XML", File.ReadAllText(lab));
            // A reply path whose folder is missing gives 0, although the list calls above wrote
            // into a "liste" folder that the test never creates.
            Assert.Equal(0, HzzoEcho.SendEcho("x", Path.Combine(dir.Root, "nema", "echo.xml")));
        }

        [Fact]
        public void FinStoresSpecificationAndCapitation()
        {
            int seen = Requests().Count;
            // urlType 0 and 1 pick different service addresses, as the request record checked
            // after the loop shows.
            foreach (int urlType in new[] { 0, 1 })
            {
                string reply = dir.File("spec" + urlType + ".xml");
                Assert.Equal(1, HZZOWebServisFin.GetSpecificationForInvoiceRecap(urlType, reply, Institution, "", "", "", "2026-10-01", "2026-10-31", out string error));
                Assert.Equal("", error);
                // The count is 2 on both passes, so each call replaces the table's rows rather
                // than adding to them.
                Assert.Equal(2, Count("SELECT COUNT(*) FROM hzzo_fin_spec"));
                Assert.Equal(56.50m, Convert.ToDecimal(Db.Scalar("SELECT GrossAmountAll FROM hzzo_fin_spec WHERE BT10 = 'SPEC-002'")));
                Assert.Equal(2, Count("SELECT COUNT(*) FROM hzzo_fin_spec_error WHERE BT10 = 'SPEC-002' AND ErrorType = 'GRESKA'"));
                // Error rows go to their own table: 2 GRESKA rows for SPEC-002 and 3 in all.
                Assert.Equal(3, Count("SELECT COUNT(*) FROM hzzo_fin_spec_error"));

                Assert.Equal(1, HZZOWebServisFin.GetCapitationCalculations(urlType, dir.File("cap.xml"), Institution, "01", "2026-10-01", "2026-10-31", out error));
                Assert.Equal("GLAV-2026-09|9|2026|1250.40", Db.Scalar("SELECT CONCAT_WS('|', BT10, Month_, Year_, Amount) FROM hzzo_fin_cap"));
            }
            // Skip(seen) leaves only the requests made by this test: test then production, two per
            // pass.
            string[] urls = Requests().Skip(seen).Select(r => (string)r["Url"]).ToArray();
            Assert.Equal(new[] { "e-usluge.hzzo.hr/testws/ews/Fin.svc", "e-usluge.hzzo.hr/testws/ews/Fin.svc", "hzzo-infoservisi.gov.hr/Fin/Fin.svc", "hzzo-infoservisi.gov.hr/Fin/Fin.svc" }, urls);

            Assert.Equal(-1, HZZOWebServisFin.GetSpecificationForInvoiceRecap(0, dir.File("nepoznata.xml"), "9999999", "", "", "", "2026-10-01", "2026-10-31", out _));
            // The failed call still leaves the table empty.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM hzzo_fin_spec"));

            // fin_test stores the reply saved at C:\hzzofin\test.xml.
            File.Copy(dir.File("spec1.xml"), Path.Combine(HzzoFin(), "test.xml"), true);
            // fin_test stores the file copied above without calling the service, so the table
            // again holds 2 rows.
            Assert.Equal(1, HZZOWebServisFin.fin_test());
            Assert.Equal(2, Count("SELECT COUNT(*) FROM hzzo_fin_spec"));
        }

        [Fact]
        public void EinvoiceStatusesWeekByWeekAroundTheSwitchDate()
        {
            // The folder under C:/hzzofin must exist before ObradiEinvoiceStatuses runs.
            HzzoFin();
            int seen = Requests().Count;
            // The range is split into weeks of at most 7 days. Days up to 2026-10-15 use
            // GetSpecificationForInvoiceRecap and days from 2026-10-16 use GetEinvoiceStatuses.
            // Traced: 05–11, then 12–15 cut at the switch, then 16–22, then 23–25 cut at the end.
            Assert.Equal(1, HZZOWebServisFin4.ObradiEinvoiceStatuses("2026-10-05", "2026-10-25", Institution, "localhost", "3306", "zalvetia", "zalvetia", "zalvetia", "hzzofin2", out string error));
            Assert.Equal("", error);
            var asked = Requests().Skip(seen).Select(r => r["Operation"] + " " + r["From"] + " " + r["To"]).ToArray();
            Assert.Equal(new[]
            {
                "GetSpecificationForInvoiceRecap 2026-10-05 2026-10-11", "GetSpecificationForInvoiceRecap 2026-10-12 2026-10-15",
                "GetEinvoiceStatuses 2026-10-16 2026-10-22", "GetEinvoiceStatuses 2026-10-23 2026-10-25"
            }, asked);
            // Rows from both operations end up in the one table named by the last argument.
            Assert.Equal("SPEC-001,SPEC-002,SPEC-003,SPEC-004", Db.Scalar("SELECT GROUP_CONCAT(BT10 ORDER BY BT10) FROM hzzofin2"));
            // One line per error, joined by CRLF; each line joins code, type and text with "|",
            // followed by REF: and NOTE: parts when present.
            Assert.Equal("E200|GRESKA|Iznos ne odgovara specifikaciji|REF:BT-112|NOTE:Ponovite slanje\r\nE201|GRESKA|Nedostaje prilog",
                Db.Scalar("SELECT Errors FROM hzzofin2 WHERE BT10 = 'SPEC-002'"));
            Assert.Equal("001_Rn_1234567890123456.A01|SPEC", Db.Scalar("SELECT InvoiceAttachments FROM hzzofin2 WHERE BT10 = 'SPEC-001'"));
            Assert.Equal("ODBIJEN|99.90", Db.Scalar("SELECT CONCAT_WS('|', Status, TaxInclusiveAmount) FROM hzzofin2 WHERE BT10 = 'SPEC-004'"));

            seen = Requests().Count;
            // Each case breaks one argument in turn and expects its own code, from -100010 for a
            // start date not in yyyy-MM-dd form to -100018 for an empty table name.
            var checks = new (int code, string[] args)[]
            {
                (-100010, new[] { "05.10.2026", "2026-10-25", Institution, "localhost", "3306", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100011, new[] { "2026-10-05", "", Institution, "localhost", "3306", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100012, new[] { "2026-10-25", "2026-10-05", Institution, "localhost", "3306", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100013, new[] { "2026-10-05", "2026-10-25", " ", "localhost", "3306", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100014, new[] { "2026-10-05", "2026-10-25", Institution, "", "3306", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100015, new[] { "2026-10-05", "2026-10-25", Institution, "localhost", "", "zalvetia", "zalvetia", "hzzofin2" }),
                (-100016, new[] { "2026-10-05", "2026-10-25", Institution, "localhost", "3306", "", "zalvetia", "hzzofin2" }),
                (-100017, new[] { "2026-10-05", "2026-10-25", Institution, "localhost", "3306", "zalvetia", "", "hzzofin2" }),
                (-100018, new[] { "2026-10-05", "2026-10-25", Institution, "localhost", "3306", "zalvetia", "zalvetia", "" }),
            };
            foreach (var (code, a) in checks)
            {
                Assert.Equal(code, HZZOWebServisFin4.ObradiEinvoiceStatuses(a[0], a[1], a[2], a[3], a[4], a[5], a[6], "zalvetia", a[7], out error));
                Assert.NotEqual("", error);
            }
            // None of the invalid calls reached the service, so every check runs before any
            // request is sent.
            Assert.Equal(seen, Requests().Count);
        }

        [Fact]
        public void WebSendPostsWithTheClientCertificate()
        {
            string document = dir.File("poruka.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Poruka><PorukaId>P-77</PorukaId><Oib>12345678901</Oib><Tekst>č</Tekst></Poruka>");
            string reply = dir.File("odgovor.xml"), p12 = Db.TestData("user.p12");
            // WebSend returns "OK" and writes the reply using the client certificate in user.p12.
            Assert.Equal("OK", websend.WebSend(document, reply, "localhost", "12345678901", "8444", p12, "test", "racuni"));
            string text = File.ReadAllText(reply);
            // The reply repeats Objekt, PorukaId and Oib and adds IdPrimitka.
            Assert.Contains("<Objekt>racuni</Objekt>", text);
            Assert.Contains("<PorukaId>P-77</PorukaId>", text);
            Assert.Contains("<Oib>12345678901</Oib>", text);
            Assert.Contains("<IdPrimitka>", text);

            string broken = dir.File("pokvareno.xml", "<Poruka><Oib>1</Poruka>");
            // For malformed XML, WebSend returns the SOAP fault text itself instead of "OK".
            string fault = websend.WebSend(broken, reply, "localhost", "1", "8444", p12, "test", "racuni");
            Assert.StartsWith("<?xml", fault);
            Assert.Contains("<faultstring>Zahtjev nije ispravan XML", fault);

            // A missing certificate file gives a message starting "Greška: certifikat nije
            // pronađen: ".
            Assert.StartsWith("Greška: certifikat nije pronađen: ", websend.WebSend(document, reply, "localhost", "1", "8444", dir.File("nema.p12"), "test", "racuni"));
        }
    }
}
