/*
 * Sends SOAP 1.1 requests over HTTPS to one fixed web service endpoint, authenticating with a
 * client certificate, and saves each raw XML reply to a file the caller names. Each public method
 * builds a fixed envelope, sets TLS 1.2, takes a certificate from FindHzzoCertificate, posts the
 * body and writes the response. Each returns 1 on success or 0 after logging through LogError.
 * ServicePointManager.SecurityProtocol is process-wide state, so setting it here also affects
 * every other HttpWebRequest in the process.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace ZALVETIA
{
    public class HzzoEcho
    {

        /// <summary>
        /// Appends one line per call to mysql_log.txt in the application base directory. Any I/O
        /// failure is swallowed so that calling it from a catch block can never throw a second
        /// exception.
        /// </summary>
        private static void LogError(string src, string msg)
        {
            try
            {
                // Produces a line shaped like "<date> <time> [HzzoEcho] <message>" ending in the
                // platform newline, so consecutive entries stay on separate lines.
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
                    DateTime.Now, src, msg, Environment.NewLine);
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt"), line);
            }
            catch { /* swallow logging errors */ }
        }

        /// <summary>
        /// Posts an echo request and writes the reply to outputSoapFile. A null or empty echoText
        /// is replaced with "test" before the envelope is built.
        /// </summary>
        public static int SendEcho(string echoText, string outputSoapFile)
        {
            try
            {
                if (string.IsNullOrEmpty(echoText))
                {
                    echoText = "test";
                }

                // TLS 1.2 zahtjev (vrlo često potreban)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // URL za TEST env
                string url = "https://hzzo-portal-test.gov.hr:8443/FileTransferWebService/ws";

                // SOAP 1.1 envelope za echo metodu
                string soap =
@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                   xmlns:urn=""urn:publicid:-:FileTransferWebService:WS-types:1.0"">
    <soapenv:Header/>
    <soapenv:Body>
        <urn:EchoRequest>" + System.Security.SecurityElement.Escape(echoText) + @"</urn:EchoRequest>
    </soapenv:Body>
</soapenv:Envelope>";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                // Većina WS-ova je tolerantna, ali za interop dodajemo SOAPAction
                req.Headers.Add("SOAPAction", "\"urn:publicid:-:FileTransferWebService:WS:1.0/echo\"");

                // TLS client certifikat s private key-em iz CurrentUser\My
                X509Certificate2 cert = FindHzzoCertificate();
                // The certificate is offered during the TLS handshake. If the store has none with
                // a private key, FindHzzoCertificate throws and the general catch returns 0 before
                // any network call.
                req.ClientCertificates.Add(cert);

                // UTF-8 bez BOM-a
                byte[] data = Encoding.UTF8.GetBytes(soap);
                // The length comes from the UTF-8 byte count, not the string length. An echo text
                // of "č" is 1 char but 2 bytes, so using soap.Length would declare too short a
                // body.
                req.ContentLength = data.Length;

                // The body must be fully written, and the stream disposed, before GetResponse is
                // called.
                using (Stream rs = req.GetRequestStream())
                {
                    rs.Write(data, 0, data.Length);
                }

                // GetResponse throws WebException for non-success statuses such as a 500 carrying
                // a SOAP fault, so those go to the first catch rather than being saved.
                using (WebResponse resp = req.GetResponse())
                using (StreamReader rdr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string responseXml = rdr.ReadToEnd();
                    // Overwrites any existing file. The parent directory is not created here, so
                    // it must already exist.
                    File.WriteAllText(outputSoapFile, responseXml, Encoding.UTF8);
                }

                return 1;
            }
            catch (WebException ex)
            {
                // Logs the server's response body when there is one, so fault details reach the
                // log instead of only the HTTP status text.
                LogError("HzzoEcho", ReadWebException(ex));
                return 0;
            }
            catch (Exception ex)
            {
                LogError("HzzoEcho", ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Opens CurrentUser\My read-only and returns the first certificate with a private key in
        /// enumeration order. Nothing filters by subject or issuer, so with several such
        /// certificates the store order decides which one is used.
        /// </summary>
        private static X509Certificate2 FindHzzoCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 c in store.Certificates)
            {
                if (c.HasPrivateKey)
                {
                    return c;
                }
            }

            throw new Exception("Nijedan certifikat s private key-em nije pronađen u CurrentUser\\My.");
        }

        /// <summary>
        /// Returns the error response body, for example SOAP fault XML, when the server answered.
        /// Otherwise it returns the exception message, and if reading the body fails it returns the
        /// full exception text.
        /// </summary>
        private static string ReadWebException(WebException ex)
        {
            try
            {
                // Response is null when no HTTP reply arrived, for example on a DNS, connect or
                // TLS handshake failure or a timeout.
                if (ex.Response == null) return ex.Message;
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    return sr.ReadToEnd();
            }
            catch
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Follows the same request flow as SendEcho but sends an empty ListaRezultataListRequest
        /// element. It also creates the output directory before writing.
        /// </summary>
        public static int FetchListaRezultataObradeList(string outputSoapFile)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string url = "https://hzzo-portal-test.gov.hr:8443/FileTransferWebService/ws";

                string soap =
@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                   xmlns:urn=""urn:publicid:-:FileTransferWebService:WS-types:1.0"">
    <soapenv:Header/>
    <soapenv:Body>
        <urn:ListaRezultataListRequest/>
    </soapenv:Body>
</soapenv:Envelope>";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                // Unlike the echo call, this SOAPAction value is sent without surrounding quotes.
                req.Headers.Add("SOAPAction", "urn:publicid:-:FileTransferWebService:WS:1.0/fetchListaRezultataObradeList");

                X509Certificate2 cert = FindHzzoCertificate();
                req.ClientCertificates.Add(cert);

                byte[] data = Encoding.UTF8.GetBytes(soap);
                req.ContentLength = data.Length;

                using (Stream rs = req.GetRequestStream())
                    rs.Write(data, 0, data.Length);

                using (WebResponse resp = req.GetResponse())
                using (StreamReader rdr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string responseXml = rdr.ReadToEnd();
                    // For a bare name like "out.xml", GetDirectoryName returns an empty string, so
                    // the create step is skipped and the file lands in the current directory.
                    // CreateDirectory does nothing if the directory already exists.
                    string dir = Path.GetDirectoryName(outputSoapFile);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(outputSoapFile, responseXml, Encoding.UTF8);
                }

                return 1;
            }
            catch (WebException ex)
            {
                LogError("HzzoFetchLista", ReadWebException(ex));
                return 0;
            }
            catch (Exception ex)
            {
                LogError("HzzoFetchLista", ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Matches FetchListaRezultataObradeList step for step, including the envelope body. Only
        /// the SOAPAction header and the log tag differ.
        /// </summary>
        public static int FetchListaRezultataObradeSKZZ(string outputSoapFile)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string url = "https://hzzo-portal-test.gov.hr:8443/FileTransferWebService/ws";

                string soap =
@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                   xmlns:urn=""urn:publicid:-:FileTransferWebService:WS-types:1.0"">
    <soapenv:Header/>
    <soapenv:Body>
        <urn:ListaRezultataListRequest/>
    </soapenv:Body>
</soapenv:Envelope>";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                req.Headers.Add("SOAPAction", "urn:publicid:-:FileTransferWebService:WS:1.0/fetchListaRezultataObradeLaboratorijRacun");

                X509Certificate2 cert = FindHzzoCertificate();
                req.ClientCertificates.Add(cert);

                byte[] data = Encoding.UTF8.GetBytes(soap);
                req.ContentLength = data.Length;

                using (Stream rs = req.GetRequestStream())
                    rs.Write(data, 0, data.Length);

                using (WebResponse resp = req.GetResponse())
                using (StreamReader rdr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string responseXml = rdr.ReadToEnd();
                    string dir = Path.GetDirectoryName(outputSoapFile);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(outputSoapFile, responseXml, Encoding.UTF8);
                }

                return 1;
            }
            catch (WebException ex)
            {
                // A separate log tag keeps failures from this call distinguishable from the list
                // fetch in the shared log file.
                LogError("HzzoFetchListaSKZZ", ReadWebException(ex));
                return 0;
            }
            catch (Exception ex)
            {
                LogError("HzzoFetchListaSKZZ", ex.ToString());
                return 0;
            }
        }
    }
}
