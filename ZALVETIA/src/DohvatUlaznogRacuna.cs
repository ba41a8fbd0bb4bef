/*
 * POSTs MessageId and Guid with a bearer token and saves the raw reply body, unparsed, to
 * file_result. It returns 1 once the file is written. It returns 0 after an error status or any
 * exception, each logged with the url as tag.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace ZALVETIA
{
    public class DohvatUlaznogRacuna
    {
        /// <summary>
        /// Failures to append to the log are swallowed, so they never change the result.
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

        /// <summary>
        /// Returns 1 for any 2xx reply, even an empty body, because the content is never checked.
        /// </summary>
        public static int DohvatiUlazniRacun(
            string url, string token, string messageId, string guid, string file_result)
        {
            // Forces ApiInit's TLS 1.2 setup before the first request.
            ApiInit.Init();

            try
            {
                // messageId and guid are inserted as given, for example MessageId=5&Guid=xyz.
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

                    // On an error status nothing is written, so an older file_result stays as it
                    // was.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError(url, string.Format(
                            "HTTP {0} {1} | {2}",
                            (int)response.StatusCode,
                            response.ReasonPhrase,
                            responseString));
                        return 0;
                    }

                    // Saved as text in UTF-8 with a byte order mark. A failing write lands in the
                    // outer catch and returns 0.
                    File.WriteAllText(file_result, responseString, Encoding.UTF8);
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
