/*
 * Downloads invoice records from a SOAP finance web service for a date range and loads them into
 * one MySQL table. ObradiEinvoiceStatuses checks its inputs, gets a client certificate, empties
 * the target table and walks the range in 7-day chunks. Chunks before a fixed switch date use the
 * specification operation, and later chunks use the e-invoice status operation. For each chunk it
 * builds an envelope, posts it with the certificate and saves the raw reply to a uniquely named
 * file. It then reads ResponseCode from that file and, only when the code is non-negative, turns
 * each record into a SQL VALUES tuple for batched inserts. The chosen certificate stays in a
 * static field for the rest of the process, and progress and errors are appended to a text log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using MySqlConnector;

namespace ZALVETIA
{
    public static class HZZOWebServisFin4
    {
        /// <summary>
        /// Holds the certificate picked in the selection dialog for the rest of the process, so
        /// later runs skip the dialog. It stays null until a selection succeeds, and a cancelled
        /// dialog leaves it null so the next run asks again.
        /// </summary>
        private static X509Certificate2 _cachedCert = null;
        /// <summary>
        /// Guards the first selection so that concurrent callers show the dialog only once.
        /// </summary>
        private static readonly object _certLock = new object();

        private const string PROD_URL = "https://hzzo-infoservisi.gov.hr/Fin/Fin.svc";
        private const string SOAP_ACTION_GET_SPEC = "https://e-usluge.hzzo.hr/ews/finance/IFin/GetSpecificationForInvoiceRecap";
        private const string SOAP_ACTION_GET_EINVOICE_STATUSES = "https://e-usluge.hzzo.hr/ews/finance/IFin/GetEinvoiceStatuses";

        /// <summary>
        /// Returns how many 7-day chunks the loops in ObradiEinvoiceStatuses make for an inclusive
        /// range. It returns 0 when the range is reversed.
        /// </summary>
        private static int CountIntervals(DateTime from, DateTime to)
        {
            if (to < from)
                return 0;

            // Counts inclusive days and rounds up to whole weeks. A ten-day range gives 9 + 1 + 6
            // = 16, and 16 / 7 = 2, matching the two chunks the loop makes (days 1-7 and 8-10). A
            // single day gives (0 + 1 + 6) / 7 = 1.
            return ((to.Date - from.Date).Days + 1 + 6) / 7;
        }

        /// <summary>
        /// Maximum number of row tuples joined into one INSERT statement by BulkInsert.
        /// </summary>
        private const int MYSQL_INSERT_BATCH_LIMIT = 500;

        /// <summary>
        /// Returns 1 on success or a negative code on failure, with errorMessage describing the
        /// failure. Input problems map to -100010 through -100018, a missing certificate to
        /// -100001, and unexpected exceptions to -100002. A negative ResponseCode from the service
        /// is passed through unchanged.
        /// </summary>
        public static int ObradiEinvoiceStatuses(
            string odDatuma,
            string doDatuma,
            string sifraUstanove,
            string mysqlHost,
            string mysqlPort,
            string mysqlDatabase,
            string mysqlUsername,
            string mysqlPassword,
            string hzzofin2Table,
            out string errorMessage)
        {
            // Cleared first so that every return path leaves a defined value in the out parameter.
            errorMessage = string.Empty;

            try
            {
                DateTime odDatum;
                // Both dates must be exactly yyyy-MM-dd in the invariant culture, so other formats
                // or times are rejected with their own codes.
                if (!DateTime.TryParseExact(odDatuma, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out odDatum))
                {
                    errorMessage = "Neispravan datum OD: " + odDatuma;
                    return -100010;
                }

                DateTime doDatum;
                if (!DateTime.TryParseExact(doDatuma, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out doDatum))
                {
                    errorMessage = "Neispravan datum DO: " + doDatuma;
                    return -100011;
                }

                // Equal dates are allowed and produce a single one-day chunk.
                if (doDatum < odDatum)
                {
                    errorMessage = "Datum DO je manji od datuma OD.";
                    return -100012;
                }

                if (string.IsNullOrWhiteSpace(sifraUstanove))
                {
                    errorMessage = "Nije zadana šifra ustanove.";
                    return -100013;
                }

                // Only the presence of each connection field is checked, and the password may be
                // empty. These checks run before any certificate prompt or network call.
                if (string.IsNullOrWhiteSpace(mysqlHost))
                {
                    errorMessage = "Nije zadan MySQL host.";
                    return -100014;
                }

                if (string.IsNullOrWhiteSpace(mysqlPort))
                {
                    errorMessage = "Nije zadan MySQL port.";
                    return -100015;
                }

                if (string.IsNullOrWhiteSpace(mysqlDatabase))
                {
                    errorMessage = "Nije zadana MySQL baza.";
                    return -100016;
                }

                if (string.IsNullOrWhiteSpace(mysqlUsername))
                {
                    errorMessage = "Nije zadan MySQL korisnik.";
                    return -100017;
                }

                if (string.IsNullOrWhiteSpace(hzzofin2Table))
                {
                    errorMessage = "Nije zadana tablica hzzofin2.";
                    return -100018;
                }

                // Built once and reused for the truncate and for every chunk's inserts. Each of
                // those opens its own connection.
                string conn = BuildMySqlConnectionString(
                    mysqlHost,
                    mysqlPort,
                    mysqlDatabase,
                    mysqlUsername,
                    mysqlPassword);

                // These settings are process-wide, so they also affect any other HttpWebRequest in
                // the application. They disable the 100-continue handshake and restrict TLS to
                // 1.2.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // May open a modal certificate dialog the first time. Cancelling it ends the run
                // with -100001 before the table is touched.
                X509Certificate2 cert = GetCertificateFromSmartCard();
                if (cert == null)
                {
                    errorMessage = "Certifikat sa smart kartice nije pronađen.";
                    return -100001;
                }

                // Chunk dates before this value are sent to GetSpecificationForInvoiceRecap, and
                // this date and later to GetEinvoiceStatuses. A range that spans it is cut so that
                // the old part ends the day before and the new part starts on it.
                DateTime switchDate = new DateTime(2026, 10, 16);

                // The interval count for both phases is the denominator for every progress update
                // and for MarkCompleted, so it must be computed with the same splitting the loops
                // use.
                int totalIntervals = 0;

                // This must clip the range exactly as the first loop below does. Otherwise the
                // progress total and the real request count drift apart.
                if (odDatum < switchDate)
                {
                    DateTime oldTo = doDatum < switchDate
                        ? doDatum
                        : switchDate.AddDays(-1);

                    totalIntervals += CountIntervals(odDatum, oldTo);
                }

                // This must clip the range exactly as the second loop below does.
                if (doDatum >= switchDate)
                {
                    DateTime newFrom = odDatum > switchDate
                        ? odDatum
                        : switchDate;

                    totalIntervals += CountIntervals(newFrom, doDatum);
                }

                // The using block disposes the window on every exit, including the early returns
                // inside the loops and exceptions.
                using (FinProgressWindow progressWindow = new FinProgressWindow())
                {
                    int completed = 0;

                    // Response files are written into this fixed folder, so it must exist before
                    // the first request. CreateDirectory does nothing if the folder is already
                    // there.
                    Directory.CreateDirectory(@"C:\hzzofin");

                    // Runs before any request, so the earlier contents are gone even when the
                    // first chunk fails. Rows from both phases are then appended to this same
                    // table.
                    TruncateHzzofin2(conn, hzzofin2Table);

                    if (odDatum < switchDate)
                    {
                        DateTime oldFrom = odDatum;
                        DateTime oldTo = doDatum < switchDate
                            ? doDatum
                            : switchDate.AddDays(-1);

                        DateTime currentFrom = oldFrom;

                        // Chunks are counted from the start of the range, not by calendar week.
                        // The last chunk is clipped and can be shorter than seven days.
                        while (currentFrom <= oldTo)
                        {
                            DateTime currentTo = currentFrom.AddDays(6);

                            if (currentTo > oldTo)
                                currentTo = oldTo;

                            string dateReceivedFrom = currentFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            string dateReceivedTo = currentTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                            // Incremented before the request, so the window shows the chunk
                            // currently being fetched, counted from 1.
                            completed++;
                            progressWindow.UpdateProgress(
                                "Stari FIN servis",
                                currentFrom,
                                currentTo,
                                completed,
                                totalIntervals);

                            LogError("HZZO_FIN4", "GetSpecificationForInvoiceRecap " + dateReceivedFrom + " - " + dateReceivedTo);

                            // Each chunk gets its own file, so the raw reply stays on disk after
                            // parsing.
                            string responseFile =
                                BuildResponseFilePath("spec", sifraUstanove, currentFrom, currentTo);

                            int result = GetSpecificationForInvoiceRecap(
                                responseFile,
                                sifraUstanove,
                                dateReceivedFrom,
                                dateReceivedTo,
                                cert,
                                conn,
                                hzzofin2Table,
                                out errorMessage);

                            // The first failing chunk stops the whole run. Rows inserted by
                            // earlier chunks stay in the table, and errorMessage carries the inner
                            // method's text.
                            if (result < 0)
                                return result;

                            // Moves to the day after the clipped end, so chunks neither overlap
                            // nor skip a day.
                            currentFrom = currentTo.AddDays(1);
                        }
                    }

                    if (doDatum >= switchDate)
                    {
                        DateTime newFrom = odDatum > switchDate
                            ? odDatum
                            : switchDate;

                        DateTime newTo = doDatum;
                        DateTime currentFrom = newFrom;

                        while (currentFrom <= newTo)
                        {
                            DateTime currentTo = currentFrom.AddDays(6);

                            if (currentTo > newTo)
                                currentTo = newTo;

                            string dateReceivedFrom = currentFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            string dateReceivedTo = currentTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                            completed++;
                            progressWindow.UpdateProgress(
                                "Novi FIN servis",
                                currentFrom,
                                currentTo,
                                completed,
                                totalIntervals);

                            LogError("HZZO_FIN4", "GetEinvoiceStatuses " + dateReceivedFrom + " - " + dateReceivedTo);

                            string responseFile =
                                BuildResponseFilePath("einvoice", sifraUstanove, currentFrom, currentTo);

                            int result = GetEinvoiceStatuses(
                                responseFile,
                                sifraUstanove,
                                dateReceivedFrom,
                                dateReceivedTo,
                                cert,
                                conn,
                                hzzofin2Table,
                                out errorMessage);

                            if (result < 0)
                                return result;

                            currentFrom = currentTo.AddDays(1);
                        }
                    }

                    // Sets the window to its final state using the same total as the per-chunk
                    // updates.
                    progressWindow.MarkCompleted(totalIntervals);
                }

                // At least one chunk always runs here, and its success path reset errorMessage to
                // empty.
                return 1;
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-chunk methods, such as the truncate, the
                // certificate store or the progress window.
                errorMessage = ex.Message;
                LogError("HZZO_FIN4", ex.ToString());
                return -100002;
            }
        }

        /// <summary>
        /// Runs one chunk on the old operation: it sends the request, checks ResponseCode and
        /// stores the records. It returns the service code when that code is zero or greater, that
        /// negative code when it is below zero, and -100002 on any exception.
        /// </summary>
        private static int GetSpecificationForInvoiceRecap(
            string responseFile,
            string sifraUstanove,
            string dateReceivedFrom,
            string dateReceivedTo,
            X509Certificate2 cert,
            string connectionString,
            string hzzofin2Table,
            out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                string soapXml = BuildSoapRequest_GetSpecificationForInvoiceRecap(
                    sifraUstanove,
                    dateReceivedFrom,
                    dateReceivedTo);

                // On an HTTP error this throws after saving the error body to responseFile. The
                // catch below turns that into -100002.
                SendSoapRequest(PROD_URL, soapXml, cert, responseFile, SOAP_ACTION_GET_SPEC);

                // The code is read back from the saved file rather than from memory, so whatever
                // SendSoapRequest wrote is what gets judged.
                int responseCode = ReadResponseCodeSafe(responseFile);
                if (responseCode < 0)
                {
                    errorMessage = "FIN ResponseCode = " + responseCode.ToString(CultureInfo.InvariantCulture);
                    return responseCode;
                }

                // Reached only for non-negative codes, so failed replies insert no rows.
                ParseAndStoreSpecificationResponse(responseFile, connectionString, hzzofin2Table);

                return responseCode;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                LogError("HZZO_FIN4", ex.ToString());
                return -100002;
            }
        }

        /// <summary>
        /// Builds the envelope by string concatenation. Only the three caller values are escaped,
        /// and the other filter fields are sent as empty elements.
        /// </summary>
        private static string BuildSoapRequest_GetSpecificationForInvoiceRecap(
            string sifraUstanove,
            string dateReceivedFrom,
            string dateReceivedTo)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The fin prefix is bound here, and every body element must use it so the operation
            // and field names resolve in the service namespace.
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:fin=\"https://e-usluge.hzzo.hr/ews/finance\">");
            sb.Append("<soapenv:Header/>");
            sb.Append("<soapenv:Body>");
            sb.Append("<fin:GetSpecificationForInvoiceRecap>");
            sb.Append("<fin:HealthcareInstitutionCode>").Append(XmlEscape(sifraUstanove)).Append("</fin:HealthcareInstitutionCode>");
            sb.Append("<fin:UnitCode></fin:UnitCode>");
            sb.Append("<fin:InvoiceDateFrom></fin:InvoiceDateFrom>");
            sb.Append("<fin:InvoiceDateTo></fin:InvoiceDateTo>");
            sb.Append("<fin:DateReceivedFrom>").Append(XmlEscape(dateReceivedFrom)).Append("</fin:DateReceivedFrom>");
            sb.Append("<fin:DateReceivedTo>").Append(XmlEscape(dateReceivedTo)).Append("</fin:DateReceivedTo>");
            sb.Append("<fin:InvoiceType></fin:InvoiceType>");
            sb.Append("<fin:InvoiceNumber></fin:InvoiceNumber>");
            sb.Append("</fin:GetSpecificationForInvoiceRecap>");
            sb.Append("</soapenv:Body>");
            sb.Append("</soapenv:Envelope>");

            return sb.ToString();
        }

        /// <summary>
        /// Same flow as GetSpecificationForInvoiceRecap, with the same return codes, but for chunks
        /// on or after the switch date, using the other operation and parser.
        /// </summary>
        private static int GetEinvoiceStatuses(
            string responseFile,
            string sifraUstanove,
            string dateReceivedFrom,
            string dateReceivedTo,
            X509Certificate2 cert,
            string connectionString,
            string hzzofin2Table,
            out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                string soapXml = BuildSoapRequest_GetEinvoiceStatuses(
                    sifraUstanove,
                    dateReceivedFrom,
                    dateReceivedTo);

                SendSoapRequest(PROD_URL, soapXml, cert, responseFile, SOAP_ACTION_GET_EINVOICE_STATUSES);

                int responseCode = ReadResponseCodeSafe(responseFile);
                if (responseCode < 0)
                {
                    errorMessage = "FIN ResponseCode = " + responseCode.ToString(CultureInfo.InvariantCulture);
                    return responseCode;
                }

                ParseAndStoreEinvoiceStatusesResponse(responseFile, connectionString, hzzofin2Table);

                return responseCode;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                LogError("HZZO_FIN4", ex.ToString());
                return -100002;
            }
        }

        /// <summary>
        /// Builds a shorter body than the old operation: only the institution code and the
        /// received-date range, each escaped.
        /// </summary>
        private static string BuildSoapRequest_GetEinvoiceStatuses(
            string sifraUstanove,
            string dateReceivedFrom,
            string dateReceivedTo)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:fin=\"https://e-usluge.hzzo.hr/ews/finance\">");
            sb.Append("<soapenv:Header/>");
            sb.Append("<soapenv:Body>");
            sb.Append("<fin:GetEinvoiceStatuses>");
            sb.Append("<fin:HealthcareInstitutionCode>").Append(XmlEscape(sifraUstanove)).Append("</fin:HealthcareInstitutionCode>");
            sb.Append("<fin:DateReceivedFrom>").Append(XmlEscape(dateReceivedFrom)).Append("</fin:DateReceivedFrom>");
            sb.Append("<fin:DateReceivedTo>").Append(XmlEscape(dateReceivedTo)).Append("</fin:DateReceivedTo>");
            sb.Append("</fin:GetEinvoiceStatuses>");
            sb.Append("</soapenv:Body>");
            sb.Append("</soapenv:Envelope>");

            return sb.ToString();
        }

        /// <summary>
        /// Produces a unique path for one chunk's reply and logs it. The method name, the cleaned
        /// institution code and the chunk dates make the file easy to find, and the time plus a
        /// GUID keep repeated runs from overwriting each other.
        /// </summary>
        private static string BuildResponseFilePath(
            string method,
            string sifraUstanove,
            DateTime datumOd,
            DateTime datumDo)
        {
            // Trimming and replacing every invalid file-name character with '_' keeps Path.Combine
            // and file creation from failing on codes that contain, for example, '/' or ':'.
            string safeUstanova = sifraUstanove.Trim();

            foreach (char c in Path.GetInvalidFileNameChars())
                safeUstanova = safeUstanova.Replace(c, '_');

            string fileName =
                "hzzofin4_" +
                method + "_" +
                safeUstanova + "_" +
                datumOd.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "_" +
                datumDo.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + "_" +
                Guid.NewGuid().ToString("N") +
                ".xml";

            string filePath = Path.Combine(@"C:\hzzofin", fileName);

            LogError("HZZO_FIN4", "XML odgovor: " + filePath);

            return filePath;
        }

        /// <summary>
        /// Posts the envelope and always tries to leave the reply body in responseFile. On success
        /// it writes the full response. On a WebException that carries a response, such as an HTTP
        /// 500 SOAP fault, it writes that body and then rethrows.
        /// </summary>
        private static void SendSoapRequest(
            string url,
            string soapXml,
            X509Certificate2 cert,
            string responseFile,
            string soapAction)
        {
            // ContentLength must match the byte count of the UTF-8 body, not the string length,
            // because non-ASCII characters take more than one byte.
            byte[] data = Encoding.UTF8.GetBytes(soapXml);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            req.ContentLength = data.Length;
            // Both the overall request and each read or write are limited to 120 seconds.
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            // The certificate is offered for TLS client authentication on this request.
            req.ClientCertificates.Add(cert);
            // The action value is sent wrapped in double quotes.
            req.Headers.Add("SOAPAction", "\"" + soapAction + "\"");

            try
            {
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // The whole body is read into one string and written to disk, and the parsers
                // reload it from there.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string responseText = sr.ReadToEnd();
                    File.WriteAllText(responseFile, responseText, Encoding.UTF8);
                }
            }
            catch (WebException wex)
            {
                // Timeouts and connection failures have no response, so nothing is written and the
                // exception simply propagates.
                if (wex.Response != null)
                {
                    // Failures while saving the error body are ignored on purpose so that the
                    // original WebException, not a secondary one, reaches the caller.
                    try
                    {
                        using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            string errorText = sr.ReadToEnd();
                            File.WriteAllText(responseFile, errorText, Encoding.UTF8);
                            LogError("HZZO_FIN4", "HTTP/SOAP error response: " + errorText);
                        }
                    }
                    catch
                    {
                    }
                }

                // A bare throw keeps the original exception and stack trace.
                throw;
            }
        }

        /// <summary>
        /// Turns each SpecificationInvoiceRecap element in the saved reply into one row of the
        /// target table, then inserts all rows in batches on a single connection.
        /// </summary>
        private static void ParseAndStoreSpecificationResponse(
            string responseFile,
            string connectionString,
            string hzzofin2Table)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(responseFile);

            // Matching on local-name() ignores namespace prefixes. The // axis finds records at
            // any depth in the envelope.
            XmlNodeList invoices = doc.SelectNodes("//*[local-name()='SpecificationInvoiceRecap']");
            // When there are no records, no connection is opened and nothing is inserted.
            if (invoices == null || invoices.Count == 0)
                return;

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();

                List<string> rows = new List<string>();

                foreach (XmlNode invoice in invoices)
                {
                    string errorsText = BuildErrorsText(invoice);
                    // Caps the joined error text at 60000 characters before it is quoted.
                    if (errorsText.Length > 60000)
                        errorsText = errorsText.Substring(0, 60000);

                    string attachmentsText = BuildAttachmentsText(invoice);

                    // Value order must match the column list passed to BulkInsert below,
                    // position by position. Str quotes and escapes text. Num turns anything that
                    // does not parse into 0, so a missing amount is stored as zero, not NULL.
                    string rowSql =
                        "(" +
                            Str(Get(invoice, "BT10")) + "," +
                            Str(Get(invoice, "UnitCode")) + "," +
                            Str(Get(invoice, "DocumentDate")) + "," +
                            Str(Get(invoice, "DateReceived")) + "," +
                            Str(Get(invoice, "BT23")) + "," +
                            Str(Get(invoice, "BT72")) + "," +
                            Num(Get(invoice, "InvoiceType")) + "," +
                            Str(Get(invoice, "Status")) + "," +
                            Num(Get(invoice, "Amount1")) + "," +
                            Num(Get(invoice, "GrossAmount2")) + "," +
                            Num(Get(invoice, "GrossAmount3")) + "," +
                            Num(Get(invoice, "GrossAmount4")) + "," +
                            Num(Get(invoice, "GrossAmount5")) + "," +
                            Num(Get(invoice, "GrossAmountAll")) + "," +
                            Num(Get(invoice, "NetAmount2")) + "," +
                            Num(Get(invoice, "NetAmount3")) + "," +
                            Num(Get(invoice, "NetAmount4")) + "," +
                            Num(Get(invoice, "NetAmount5")) + "," +
                            Num(Get(invoice, "VatAmount2")) + "," +
                            Num(Get(invoice, "VatAmount3")) + "," +
                            Num(Get(invoice, "VatAmount4")) + "," +
                            Num(Get(invoice, "VatAmount5")) + "," +
                            Num(Get(invoice, "VatRate2")) + "," +
                            Num(Get(invoice, "VatRate3")) + "," +
                            Num(Get(invoice, "VatRate4")) + "," +
                            Num(Get(invoice, "VatRate5")) + "," +
                            Str(Get(invoice, "BT1")) + "," +
                            Str(Get(invoice, "InvoicePairingStatus")) + "," +
                            Str(errorsText) + "," +
                            Str(attachmentsText) +
                        ")";

                    rows.Add(rowSql);
                }

                // The column list here and the tuple above must stay in the same order with the
                // same count. A mismatch either fails the INSERT or puts values into the wrong
                // columns.
                BulkInsert(
                    conn,
                    hzzofin2Table,
                    "(" +
                    "BT10,UnitCode,DocumentDate,DateReceived,BT23,BT72,InvoiceType,Status," +
                    "Amount1,GrossAmount2,GrossAmount3,GrossAmount4,GrossAmount5,GrossAmountAll," +
                    "NetAmount2,NetAmount3,NetAmount4,NetAmount5,VatAmount2,VatAmount3,VatAmount4,VatAmount5," +
                    "VatRate2,VatRate3,VatRate4,VatRate5,BT1,InvoicePairingStatus,Errors,InvoiceAttachments" +
                    ")",
                    rows);
            }
        }

        /// <summary>
        /// Turns each EinvoiceStatus element into a row and inserts the rows in batches. It writes
        /// a different, smaller column set than the specification parser into the same table.
        /// </summary>
        private static void ParseAndStoreEinvoiceStatusesResponse(
            string responseFile,
            string connectionString,
            string hzzofin2Table)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(responseFile);

            // When no status records are found, the method returns without opening a connection.
            XmlNodeList statuses = doc.SelectNodes("//*[local-name()='EinvoiceStatus']");
            if (statuses == null || statuses.Count == 0)
                return;

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();

                List<string> rows = new List<string>();

                foreach (XmlNode status in statuses)
                {
                    string errorsText = BuildErrorsText(status);
                    if (errorsText.Length > 60000)
                        errorsText = errorsText.Substring(0, 60000);

                    // Value order must match the column list passed to BulkInsert below.
                    string rowSql =
                        "(" +
                            Str(Get(status, "BT1")) + "," +
                            Str(Get(status, "DateReceived")) + "," +
                            Str(Get(status, "BT2")) + "," +
                            Str(Get(status, "BT10")) + "," +
                            Str(Get(status, "BT23")) + "," +
                            Num(Get(status, "TaxInclusiveAmount")) + "," +
                            Str(Get(status, "BT72")) + "," +
                            Str(Get(status, "Status")) + "," +
                            Str(Get(status, "ArchiveStatus")) + "," +
                            Str(Get(status, "ArchiveDocumentType")) + "," +
                            Str(Get(status, "SpecificationStatus")) + "," +
                            Str(errorsText) +
                        ")";

                    rows.Add(rowSql);
                }

                // Twelve columns, matching the twelve values in each tuple above.
                BulkInsert(
                    conn,
                    hzzofin2Table,
                    "(BT1,DateReceived,BT2,BT10,BT23,TaxInclusiveAmount,BT72,Status,ArchiveStatus,ArchiveDocumentType,SpecificationStatus,Errors)",
                    rows);
            }
        }

        /// <summary>
        /// Flattens a record's error children into one string with one line per error, separated by
        /// CRLF. Each line is code|type|message, followed by |REF:x and |NOTE:y only when those
        /// values are not blank. Two errors give two lines, and none gives an empty string.
        /// </summary>
        private static string BuildErrorsText(XmlNode invoice)
        {
            // The .// axis searches all descendants of this record only, not the whole document.
            // Both parsers look for the same element name.
            XmlNodeList errors = invoice.SelectNodes(".//*[local-name()='SpecificationInvoiceRecapErrors']");
            if (errors == null || errors.Count == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (XmlNode error in errors)
            {
                if (sb.Length > 0)
                    sb.Append("\r\n");

                sb.Append(Get(error, "ErrorMessageCode"));
                sb.Append("|");
                sb.Append(Get(error, "ErrorType"));
                sb.Append("|");
                sb.Append(Get(error, "ErrorMessage"));

                string refNo = Get(error, "ErrorReference");
                string note = Get(error, "Note");

                if (!string.IsNullOrWhiteSpace(refNo))
                {
                    sb.Append("|REF:");
                    sb.Append(refNo);
                }

                if (!string.IsNullOrWhiteSpace(note))
                {
                    sb.Append("|NOTE:");
                    sb.Append(note);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists a record's attachments as FileName|FileType, one per CRLF-separated line. It
        /// returns an empty string when there are none.
        /// </summary>
        private static string BuildAttachmentsText(XmlNode invoice)
        {
            XmlNodeList attachments = invoice.SelectNodes(".//*[local-name()='SpecificationInvoiceRecapAttachments']");
            if (attachments == null || attachments.Count == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (XmlNode at in attachments)
            {
                if (sb.Length > 0)
                    sb.Append("\r\n");

                sb.Append(Get(at, "FileName"));
                sb.Append("|");
                sb.Append(Get(at, "FileType"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Empties the target table on its own short-lived connection before any rows are fetched.
        /// </summary>
        private static void TruncateHzzofin2(string connectionString, string hzzofin2Table)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();

                // The table name is inserted into the statement text as given. The 600-second
                // timeout allows for large tables.
                using (MySqlCommand cmd = new MySqlCommand("TRUNCATE TABLE " + hzzofin2Table, conn))
                {
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends the prepared tuples as multi-row INSERT statements of at most
        /// MYSQL_INSERT_BATCH_LIMIT rows each, on the caller's open connection. An empty or null
        /// list sends nothing.
        /// </summary>
        private static void BulkInsert(MySqlConnection conn, string table, string columns, List<string> values)
        {
            if (values == null || values.Count == 0)
                return;

            // With 1234 rows, the offsets are 0, 500 and 1000, so three statements are sent.
            for (int offset = 0; offset < values.Count; offset += MYSQL_INSERT_BATCH_LIMIT)
            {
                // The last batch takes only what is left. In the 1234-row case that is 1234 - 1000
                // = 234 rows.
                int batchCount = Math.Min(MYSQL_INSERT_BATCH_LIMIT, values.Count - offset);
                string batchValues = string.Join(",", values.GetRange(offset, batchCount));

                string sql =
                    "INSERT INTO " + table + " " + columns + " VALUES " + batchValues;

                // Each batch is its own statement with no transaction here, so if a later batch
                // throws, the earlier batches stay inserted.
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the cached certificate or asks the user to pick one. It returns null when the
        /// dialog is cancelled or nothing is chosen.
        /// </summary>
        private static X509Certificate2 GetCertificateFromSmartCard()
        {
            // Fast path without taking the lock once a certificate has been chosen.
            if (_cachedCert != null)
                return _cachedCert;

            lock (_certLock)
            {
                // Checked again inside the lock so that a thread which waited reuses the first
                // thread's choice instead of showing another dialog.
                if (_cachedCert != null)
                    return _cachedCert;

                // Reads the current user's personal store, opened read-only.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                try
                {
                    // Shows a modal Windows dialog listing every certificate in that store, since
                    // the code applies no filter. Single selection means at most one certificate
                    // comes back.
                    X509Certificate2Collection selected =
                        X509Certificate2UI.SelectFromCollection(
                            store.Certificates,
                            "Odabir certifikata",
                            "Odaberite certifikat sa smart kartice za HZZO FIN",
                            X509SelectionFlag.SingleSelection);

                    // Returning here still runs the finally block, so the store is closed on this
                    // path too.
                    if (selected == null || selected.Count == 0)
                        return null;

                    _cachedCert = selected[0];
                    return _cachedCert;
                }
                finally
                {
                    store.Close();
                }
            }
        }

        /// <summary>
        /// Never throws. A missing node, unparsable text or a load failure is logged and returned
        /// as -100002, which callers treat like any negative service code.
        /// </summary>
        private static int ReadResponseCodeSafe(string responseFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(responseFile);

                // Takes the first ResponseCode element anywhere in the document, regardless of
                // namespace.
                XmlNode node = doc.SelectSingleNode("//*[local-name()='ResponseCode']");
                if (node == null)
                {
                    LogError("HZZO_FIN4", "ResponseCode nije pronađen u XML odgovoru.");
                    return -100002;
                }

                // Surrounding whitespace is removed, so " 0 " parses as 0.
                string raw = node.InnerText == null ? string.Empty : node.InnerText.Trim();

                int code;
                // Only a plain integer is accepted. A value like "OK" or "1.0" becomes -100002.
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                {
                    LogError("HZZO_FIN4", "Neispravan ResponseCode: " + raw);
                    return -100002;
                }

                return code;
            }
            catch (Exception ex)
            {
                LogError("HZZO_FIN4", ex.ToString());
                return -100002;
            }
        }

        /// <summary>
        /// Returns the trimmed text of a direct child with the given local name, or an empty string
        /// when the node or child is missing. The name is placed straight into the XPath, and
        /// callers pass fixed element names.
        /// </summary>
        private static string Get(XmlNode node, string name)
        {
            if (node == null)
                return string.Empty;

            XmlNode child = node.SelectSingleNode("./*[local-name()='" + name + "']");
            if (child == null || child.InnerText == null)
                return string.Empty;

            return child.InnerText.Trim();
        }

        /// <summary>
        /// Escapes XML special characters so that caller values cannot break the envelope markup.
        /// Null becomes an empty element.
        /// </summary>
        private static string XmlEscape(string value)
        {
            if (value == null)
                return string.Empty;

            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// Wraps a value in single quotes after MySqlHelper escaping, so a quote inside the text
        /// cannot end the SQL literal. Null and missing values become ''.
        /// </summary>
        private static string Str(string value)
        {
            return "'" + MySqlHelper.EscapeString(value ?? string.Empty) + "'";
        }

        /// <summary>
        /// Turns text into an invariant-culture decimal literal for SQL, or "0" when it does not
        /// parse. NumberStyles.Any accepts thousands separators and signs, so "1,234.50" becomes
        /// 1234.50. An empty field also becomes 0.
        /// </summary>
        private static string Num(string value)
        {
            decimal d;
            if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return "0";

            // Invariant formatting always uses '.' as the decimal point, so the literal stays
            // valid SQL whatever the machine's culture.
            return d.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins the fields into MySqlConnector key=value pairs, with the character set fixed to
        /// utf8.
        /// </summary>
        private static string BuildMySqlConnectionString(
            string mysqlHost,
            string mysqlPort,
            string mysqlDatabase,
            string mysqlUsername,
            string mysqlPassword)
        {
            return
                "Server=" + mysqlHost + ";" +
                "Port=" + mysqlPort + ";" +
                "Database=" + mysqlDatabase + ";" +
                "Uid=" + mysqlUsername + ";" +
                "Pwd=" + mysqlPassword + ";" +
                "CharSet=utf8;";
        }

        /// <summary>
        /// Appends one time-stamped line to mysql_log.txt in the application folder. It is used for
        /// progress messages as well as errors.
        /// </summary>
        private static void LogError(string source, string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt");

                string line =
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                    " [" + source + "] " +
                    message +
                    Environment.NewLine;

                // Any failure to write the log is swallowed so that logging can never interrupt a
                // download or an insert.
                File.AppendAllText(logPath, line, Encoding.Default);
            }
            catch
            {
            }
        }
    }
}
