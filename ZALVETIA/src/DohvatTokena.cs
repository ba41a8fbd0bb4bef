/*
 * Obtains a bearer token by POSTing a password grant with URL-encoded credentials. It finds the
 * access_token value in the reply text with a regex and a quote search instead of a JSON parser.
 * It returns 1 with token set, or 0 with token set to "" after an error status, a missing marker,
 * an unterminated value or any exception. The other request methods in this document take such a
 * token string for their Bearer header.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ZALVETIA
{
    public class DohvatTokena
    {
        /// <summary>
        /// Log lines are tagged with the token url, and write errors are swallowed.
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

        // Vraća: 1 = OK, 0 = Error
        public static int DohvatiToken(string url, string username, string password, out string token)
        {
            // An out parameter must be assigned on every path. Starting at "" means callers see an
            // empty token unless extraction succeeds.
            token = "";

            // Runs ApiInit's static setup, which sets TLS 1.2, before the request.
            ApiInit.Init();

            try
            {
                // Credentials are URL encoded, so a password containing '&', '+', '=' or '%'
                // reaches the server unaltered.
                string postData =
                    "grant_type=password" +
                    "&username=" + Uri.EscapeDataString(username) +
                    "&password=" + Uri.EscapeDataString(password);

                // This request carries no Authorization header; credentials travel only in the
                // form body.
                using (HttpClient httpClient = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url.Trim()))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(postData));
                    request.Content.Headers.ContentType =
                        new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    var response = httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead
                    ).GetAwaiter().GetResult();

                    string responseString =
                        response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // This log includes the reply body. The later failure logs record only its
                    // length, which keeps a token-bearing body out of the log.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError(url, string.Format(
                            "HTTP {0} {1} | {2}",
                            (int)response.StatusCode,
                            response.ReasonPhrase,
                            responseString));
                        token = "";
                        return 0;
                    }

                    // Minimalni bez-JSON extract; JSON smije imati razmake oko dvotočke
                    Match marker = Regex.Match(
                        responseString,
                        "\"access_token\"\\s*:\\s*\"",
                        RegexOptions.IgnoreCase
                    );

                    // The match is case-insensitive, so "Access_Token" is also found. The first
                    // occurrence in the text wins, even if it is nested deeper in the reply.
                    if (!marker.Success)
                    {
                        LogError(url, "access_token NOT FOUND | RESPONSE LENGTH=" + responseString.Length);
                        token = "";
                        return 0;
                    }

                    // idx is the first character of the token value, just past the marker.
                    int idx = marker.Index + marker.Length;
                    // The value runs to the next double quote and is kept verbatim, with no JSON
                    // unescaping. For example, in {"access_token" : "ab.cd"}, idx lands on 'a' and
                    // end on the quote after 'd'.
                    int end = responseString.IndexOf('"', idx);

                    if (end < 0)
                    {
                        LogError(url, "INVALID access_token FORMAT | RESPONSE LENGTH=" + responseString.Length);
                        token = "";
                        return 0;
                    }

                    // For the example above this gives end - idx = 5 characters, "ab.cd". An empty
                    // value "" gives length 0 and still returns 1.
                    token = responseString.Substring(idx, end - idx);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a bad url or a network failure, clears the token and
                // returns 0.
                LogError(url, "EXCEPTION: " + ex.ToString());
                token = "";
                return 0;
            }
        }
    }
}
