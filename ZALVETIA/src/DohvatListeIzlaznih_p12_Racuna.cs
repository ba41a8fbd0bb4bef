/*
 * Sends a company and date-range query with a bearer token and saves the raw JSON reply to
 * file_result. It returns the reply's NumberOfRecords value as text, or the string "Error". The
 * query always adds a fixed UniqueId range and onlyP12=true. The file is written before the count
 * is parsed. So a 2xx reply that is not JSON, or that lacks the count, still leaves its body on
 * disk while the method returns "Error".
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZALVETIA
{
    public class DohvatListeIzlaznih_p12_Racuna
    {
        /// <summary>
        /// Tags each log line with the request url. Errors while writing the log are swallowed.
        /// </summary>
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

        public static string DohvatiListuIzlaznih_p12_Racuna(
            string url, string token, string messageId, string companyGuid,
            string dateFrom, string dateTo, string file_result)
        {
            // Sets TLS 1.2 directly on every call instead of going through ApiInit.Init. This
            // replaces the process-wide protocol setting, and on its own it does not change
            // Expect100Continue.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            try
            {
                // The UniqueIdFrom and UniqueIdTo bounds are fixed here, not taken from the
                // caller. dateFrom and dateTo are passed in whatever text form the caller
                // supplies.
                string postData =
                    "MessageId=" + messageId +
                    "&CompanyGuid=" + companyGuid +
                    "&DateFrom=" + dateFrom +
                    "&DateTo=" + dateTo +
                    "&UniqueIdFrom=1" +
                    "&UniqueIdTo=9999999" +
                    "&onlyP12=true";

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

                    // On an error status nothing is written to file_result, so an older file from
                    // an earlier call stays as it was.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError(url, string.Format(
                            "HTTP {0} {1} | {2}",
                            (int)response.StatusCode,
                            response.ReasonPhrase,
                            responseString));
                        return "Error";
                    }

                    // Encoding.UTF8 makes WriteAllText put a byte order mark at the start of the
                    // file.
                    File.WriteAllText(file_result, responseString, Encoding.UTF8);

                    // Higijenski parse: case-insensitive
                    try
                    {
                        JObject json = JObject.Parse(responseString);
                        // The two usual casings are tried directly. The loop below accepts any
                        // other casing, taking the first such property in document order.
                        JToken numberOfRecords = json["NumberOfRecords"] ?? json["numberOfRecords"];

                        if (numberOfRecords == null)
                        {
                            foreach (var p in json.Properties())
                            {
                                if (string.Equals(p.Name, "NumberOfRecords", StringComparison.OrdinalIgnoreCase))
                                {
                                    numberOfRecords = p.Value;
                                    break;
                                }
                            }
                        }

                        if (numberOfRecords == null)
                        {
                            // The full raw body goes into the log, so large lists make long log
                            // lines.
                            LogError(url, "NumberOfRecords NOT FOUND (any case) | RAW=" + responseString);
                            return "Error";
                        }

                        // Returns the value's text. For example, a JSON 42 becomes "42", and a
                        // JSON null becomes "".
                        return numberOfRecords.ToString();
                    }
                    catch (Exception ex)
                    {
                        // Reached when the body is not a JSON object, such as an array or invalid
                        // text. The file has already been saved at this point.
                        LogError(url, "JSON PARSE ERROR: " + ex.Message + " | RAW=" + responseString);
                        return "Error";
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(url, "EXCEPTION: " + ex.ToString());
                return "Error";
            }
        }
    }
}
