/*
 * Posts an XML file over HTTPS with a client certificate loaded from a PFX file, and saves the
 * server's reply body to a second file. The outcome is reported as a string: OK on success, the
 * raw reply body when an error response is itself XML, and otherwise a Croatian error message.
 * Only WebException is caught; a failure while loading the certificate propagates to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace ZALVETIA
{
    public static class websend
    {
        public static string WebSend(
            string file_za_slanje,
            string file_odgovor,
            string url,
            string oib,
            string port,
            string certifikat,
            string cert_pass,
            string objectName)
        {
            try
            {
                // OBAVEZNO: TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Each of these seven values must be non-blank; a blank one returns an error
                // message rather than throwing.
                if (string.IsNullOrWhiteSpace(file_za_slanje) ||
                    string.IsNullOrWhiteSpace(file_odgovor) ||
                    string.IsNullOrWhiteSpace(url) ||
                    string.IsNullOrWhiteSpace(port) ||
                    string.IsNullOrWhiteSpace(certifikat) ||
                    string.IsNullOrWhiteSpace(cert_pass) ||
                    string.IsNullOrWhiteSpace(objectName))
                {
                    return "Greška: nedostaju obavezni parametri.";
                }

                if (!File.Exists(file_za_slanje))
                    return "Greška: datoteka za slanje ne postoji: " + file_za_slanje;

                if (!File.Exists(certifikat))
                    return "Greška: certifikat nije pronađen: " + certifikat;

                // URL: https://url:port/objectName
                string fullUrl = "https://" + url + ":" + port + "/" + objectName;

                // PAYLOAD: read as-is, encode as UTF-8
                string xmlPayload = File.ReadAllText(file_za_slanje, Encoding.UTF8);

                // CERT: učitavamo certifikat iz P12/PFX fajla; ključ se ne trajno sprema i oslobađa
                // se s certifikatom na kraju poziva
                using var cert = new X509Certificate2(
                    certifikat,
                    cert_pass,
                    X509KeyStorageFlags.MachineKeySet |
                    X509KeyStorageFlags.Exportable
                );

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fullUrl);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                req.ClientCertificates.Add(cert);
                // The 60000 ms limit applies to both opening the request stream and waiting for
                // the response; exceeding it raises a WebException handled below.
                req.Timeout = 60000;

                // SEND
                byte[] data = Encoding.UTF8.GetBytes(xmlPayload);
                // The length counts UTF-8 bytes, not characters, and must be set before the
                // request stream is opened; no byte-order mark is sent even if the file began with
                // one.
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);

                // RESPONSE: uvijek upisati string u file_odgovor i vratiti "OK"
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string respXml = sr.ReadToEnd();
                    File.WriteAllText(file_odgovor, respXml, Encoding.UTF8);
                }

                // OK is returned only after the whole response body has been written to
                // file_odgovor.
                return "OK";
            }
            catch (WebException webEx)
            {
                // Non-success HTTP statuses arrive here with Response set, so a server's error
                // body is still saved and inspected.
                string errorText = "WebException: " + webEx.Message;
                try
                {
                    if (webEx.Response != null)
                    {
                        using (HttpWebResponse resp = (HttpWebResponse)webEx.Response)
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                        {
                            string body = sr.ReadToEnd();

                            File.WriteAllText(file_odgovor, body, Encoding.UTF8);

                            // An XML error body is returned itself instead of the error text, so
                            // the caller gets a string other than OK that it can parse as the
                            // server's reply.
                            if (body.TrimStart().StartsWith("<?xml"))
                                return body;

                            errorText += "\n" + body;
                        }
                    }
                    else
                    {
                        errorText += "\n(Nema response objekta)";
                    }
                }
                catch (Exception innerEx)
                {
                    // A failure while reading or saving the error body is added to the message, so
                    // the method still returns a string.
                    errorText += "\nGreška kod čitanja odgovora: " + innerEx.Message;
                }

                return errorText;
            }
        }
    }
}
