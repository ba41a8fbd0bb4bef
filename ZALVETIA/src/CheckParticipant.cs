/*
 * Asks a remote endpoint, with a bearer token, for the isPublished field for a messageId, scheme
 * and identifier, and returns that field as text. The request is a form-encoded POST that blocks
 * until the full reply is read. An error status, a body that is not a JSON object, a missing field
 * or any exception is logged with the url as tag and becomes the string "0". That means "0" stands
 * both for a failure and for any reply value whose text is "0".
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZALVETIA
{
    public class CheckParticipant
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

        public static string Check(string url, string token, string messageId, string scheme, string identifier)
        {
            // Touching ApiInit runs its static constructor, so TLS 1.2 is set before the first
            // request goes out.
            ApiInit.Init();

            try
            {
                // Values are inserted as given. For example, messageId "M1", scheme "S" and
                // identifier "123" give messageId=M1&scheme=S&Identifier=123.
                string postData =
                    "messageId=" + messageId +
                    "&scheme=" + scheme +
                    "&Identifier=" + identifier;

                // A new client and request are made on each call. url is trimmed so that stray
                // whitespace from the caller does not break the URI.
                using (HttpClient httpClient = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url.Trim()))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(postData));
                    request.Content.Headers.ContentType =
                        new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    // Blocks until the whole body is buffered. The body is read even on an error
                    // status, so it can go into the log.
                    var response = httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead
                    ).GetAwaiter().GetResult();

                    string responseString =
                        response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Any non-2xx status logs the code, reason phrase and raw body, then returns
                    // "0".
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError(url, string.Format(
                            "HTTP {0} {1} | {2}",
                            (int)response.StatusCode,
                            response.ReasonPhrase,
                            responseString));
                        return "0";
                    }

                    try
                    {
                        var json = JObject.Parse(responseString);
                        // The JObject indexer is case-sensitive and returns null when the key is
                        // absent. A JSON array or other non-object reply throws in Parse and lands
                        // in the catch below.
                        var isPublished = json["isPublished"];

                        if (isPublished == null)
                        {
                            LogError(url, "isPublished NOT FOUND | RAW=" + responseString);
                            return "0";
                        }

                        // Returns the value's text form. A JSON null is a JValue rather than a C#
                        // null, so it passes the check above and yields an empty string.
                        return isPublished.ToString();
                    }
                    catch (Exception ex)
                    {
                        LogError(url, "JSON PARSE ERROR: " + ex.Message + " | RAW=" + responseString);
                        return "0";
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(url, "EXCEPTION: " + ex.ToString());
                return "0";
            }
        }
    }
}
