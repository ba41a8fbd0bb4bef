/*
 * POSTs MessageId and Guid with a bearer token and expects a JSON object that carries a base64
 * document under the sendingInvoiceUBL property. It decodes that document and writes the bytes to
 * file_result. Finding the key takes two steps: two exact spellings are tried first, then a
 * case-insensitive scan of all properties. Each failure stage logs its own reason with the url as
 * tag and returns 0: HTTP status, JSON parse, missing or empty key, bad base64, and any other
 * exception. Only a fully decoded document returns 1.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZALVETIA
{
    public class DohvatIzlaznogRacunaUBLa
    {
        private static void LogError(string server, string msg)
        {
            try
            {
                string log = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}]  {2}{3}",
                    DateTime.Now, server, msg, Environment.NewLine);

                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt"),
                    log
                );
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 only after the decoded bytes are written. On every 0 path, file_result is left
        /// untouched unless the final write itself fails.
        /// </summary>
        public static int DohvatiIzlazniRacunUBLa(
            string url, string token, string messageId, string guid, string file_result)
        {
            // Forces ApiInit's static setup of TLS 1.2 before sending.
            ApiInit.Init();

            try
            {
                // Values go into the form body without encoding. For example, messageId "7" and
                // guid "abc" give MessageId=7&Guid=abc.
                string postData =
                    "MessageId=" + messageId +
                    "&Guid=" + guid;

                using (HttpClient httpClient = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url.Trim()))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(postData));
                    request.Content.Headers.ContentType =
                        new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    var response = httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead
                    ).GetAwaiter().GetResult();

                    string responseString =
                        response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // On an error status the raw body goes to the log and no file is written.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError(url, string.Format(
                            "HTTP {0} {1} | {2}",
                            (int)response.StatusCode,
                            response.ReasonPhrase,
                            responseString));
                        return 0;
                    }

                    // Parse JSON safely (case-insensitive key)
                    JObject json;
                    try
                    {
                        json = JObject.Parse(responseString);
                    }
                    catch (Exception ex)
                    {
                        LogError(url, "JSON PARSE ERROR: " + ex.Message + " | RAW=" + responseString);
                        return 0;
                    }

                    // The two common casings are found by direct lookup. The loop below handles
                    // any other casing, such as "SENDINGINVOICEUBL".
                    JToken ublValue = json["sendingInvoiceUBL"] ?? json["SendingInvoiceUBL"];

                    if (ublValue == null)
                    {
                        // Takes the first match in document order if several keys differ only in
                        // case.
                        foreach (var p in json.Properties())
                        {
                            if (string.Equals(p.Name, "sendingInvoiceUBL", StringComparison.OrdinalIgnoreCase))
                            {
                                ublValue = p.Value;
                                break;
                            }
                        }
                    }

                    if (ublValue == null)
                    {
                        LogError(url, "sendingInvoiceUBL NOT FOUND | RAW=" + responseString);
                        return 0;
                    }

                    // A JSON null here becomes "" and takes the EMPTY branch. A nested object or
                    // array becomes its JSON text and then fails base64 decoding.
                    string base64 = ublValue.ToString();
                    if (string.IsNullOrEmpty(base64))
                    {
                        LogError(url, "sendingInvoiceUBL EMPTY");
                        return 0;
                    }

                    byte[] bytes;
                    try
                    {
                        // A malformed string throws FormatException. The exception is logged with
                        // the key name so it can be told apart from an HTTP or parse failure.
                        bytes = Convert.FromBase64String(base64);
                    }
                    catch (Exception ex)
                    {
                        LogError(url, "INVALID BASE64 sendingInvoiceUBL: " + ex.Message);
                        return 0;
                    }

                    // Writing happens only after decoding succeeds, so a bad reply never
                    // overwrites an existing file_result.
                    File.WriteAllBytes(file_result, bytes);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogError(url, "EXCEPTION: " + ex.ToString());
                return 0;
            }
        }
    }
}
