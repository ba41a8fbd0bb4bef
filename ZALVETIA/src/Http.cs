/*
 * Performs a GET or POST and saves the raw response body to responseFile. It returns the HTTP
 * status code, or a negative code with a message in greska. Get and Post only fix the method and
 * forward to Send. Send checks its inputs, builds the request, adds pipe-separated headers through
 * AddHeaders, sends synchronously and writes the body. An error status such as 404 still counts as
 * a completed exchange: its body is saved and 404 is returned. The negative codes are -1 for bad
 * input or a bad header, -2 for a transport or read failure, -3 for SSL/TLS, -4 for the file
 * write, -7 for a timeout and -8 for anything else.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ZALVETIA
{
    public static class Http
    {
        /// <summary>
        /// A GET carries no body, so data and contentType are passed as null.
        /// </summary>
        public static int Get(string url, string headers, int timeout, string responseFile, out string greska)
        {
            return Send(HttpMethod.Get, url, null, null, headers, timeout, responseFile, out greska);
        }

        /// <summary>
        /// contentType defaults to application/json in Send when it is blank.
        /// </summary>
        public static int Post(string url, string data, string contentType, string headers, int timeout, string responseFile, out string greska)
        {
            return Send(HttpMethod.Post, url, data, contentType, headers, timeout, responseFile, out greska);
        }

        /// <summary>
        /// greska is "" on every path that returns a status code, and set on every negative return.
        /// </summary>
        private static int Send(HttpMethod method, string url, string data, string contentType, string headers, int timeout, string responseFile, out string greska)
        {
            greska = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    greska = "URL nije zadan.";
                    return -1;
                }

                Uri requestUri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out requestUri))
                {
                    greska = "Neispravan URL: " + url;
                    return -1;
                }

                // Rejects absolute URIs with other schemes, such as file or ftp, before any
                // request is made.
                if (requestUri.Scheme != Uri.UriSchemeHttp && requestUri.Scheme != Uri.UriSchemeHttps)
                {
                    greska = "URL mora koristiti HTTP ili HTTPS.";
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(responseFile))
                {
                    greska = "ResponseFile nije zadan.";
                    return -1;
                }

                // A zero or negative timeout falls back to 60 seconds. For example, timeout 0
                // gives a 60 s limit and timeout 15 gives 15 s.
                int timeoutSeconds = timeout > 0 ? timeout : 60;

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                    using (HttpRequestMessage request = new HttpRequestMessage(method, requestUri))
                    {
                        if (method == HttpMethod.Post)
                        {
                            // StringContent adds charset=utf-8 to the media type. contentType must
                            // be a bare media type: a value with parameters, such as "text/xml;
                            // charset=x", makes the constructor throw, which surfaces as -8.
                            string mediaType = string.IsNullOrWhiteSpace(contentType) ? "application/json" : contentType.Trim();
                            request.Content = new StringContent(data ?? string.Empty, Encoding.UTF8, mediaType);
                        }

                        string headerError;
                        // Headers are added after Content exists, so names such as Content-Type
                        // can fall back to content headers. On a GET those names have nowhere to
                        // go and return -1.
                        if (AddHeaders(request, headers, out headerError) != 1)
                        {
                            greska = headerError;
                            return -1;
                        }

                        HttpResponseMessage response;

                        try
                        {
                            // The default completion option buffers the whole response before
                            // returning.
                            response = client.SendAsync(request).GetAwaiter().GetResult();
                        }
                        catch (TaskCanceledException ex)
                        {
                            // HttpClient reports its own Timeout as TaskCanceledException, and no
                            // other cancellation token is used here.
                            greska = "HTTP timeout: " + ex.Message;
                            return -7;
                        }
                        catch (HttpRequestException ex)
                        {
                            // The inner exception's message, when present, is used for the check
                            // below.
                            string message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;

                            // The check is a case-insensitive substring test. For example, "The
                            // SSL connection could not be established" gives -3, while "No such
                            // host is known" gives -2.
                            if (message.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                message.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                message.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                greska = "SSL/TLS greška: " + message;
                                return -3;
                            }

                            greska = "HTTP greška: " + message;
                            return -2;
                        }

                        // Ensures the response is disposed once its body has been read and saved.
                        using (response)
                        {
                            byte[] body;

                            try
                            {
                                // A failure while reading the body is reported with the same -2 as
                                // a transport error.
                                body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                greska = "Greška kod čitanja HTTP odgovora: " + ex.Message;
                                return -2;
                            }

                            try
                            {
                                // A relative responseFile resolves against the current directory,
                                // and any missing parent folders are created.
                                string responseDir = Path.GetDirectoryName(Path.GetFullPath(responseFile));
                                if (!string.IsNullOrEmpty(responseDir) && !Directory.Exists(responseDir))
                                {
                                    Directory.CreateDirectory(responseDir);
                                }

                                File.WriteAllBytes(responseFile, body);
                            }
                            catch (Exception ex)
                            {
                                greska = "Greška kod zapisivanja HTTP odgovora u '" + responseFile + "': " + ex.Message;
                                return -4;
                            }

                            // Any status, 2xx or not, is returned as its number, for example 500,
                            // with the body already on disk.
                            return (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                greska = "Http: " + ex.Message;
                // -8 covers everything not classified above, such as exceptions thrown while
                // building the request.
                return -8;
            }
        }

        /// <summary>
        /// Parses a string such as "Accept: application/json|X-Id: 7". It returns 1 when every
        /// entry is added. On the first bad entry it returns 0 with greska set, and entries before
        /// it stay on the request.
        /// </summary>
        private static int AddHeaders(HttpRequestMessage request, string headers, out string greska)
        {
            greska = string.Empty;

            if (string.IsNullOrWhiteSpace(headers))
            {
                return 1;
            }

            // Empty segments from "||" are dropped, which also means a header value cannot contain
            // '|'.
            string[] parts = headers.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                string header = part.Trim();
                if (header.Length == 0)
                {
                    continue;
                }

                int delim = header.IndexOf(':');
                // Only the first ':' splits the entry, so "X-Time: 10:30" gives name X-Time and
                // value 10:30. A leading ':' or no ':' at all is rejected.
                if (delim <= 0)
                {
                    greska = "Neispravan HTTP header: " + header;
                    return 0;
                }

                string name = header.Substring(0, delim).Trim();
                string value = header.Substring(delim + 1).Trim();

                if (name.Length == 0)
                {
                    greska = "HTTP header nema naziv: " + header;
                    return 0;
                }

                // Request headers are tried first. Names the request collection refuses, such as
                // Content-Type, are retried on the content headers, which exist only for a POST.
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    if (request.Content != null)
                    {
                        if (!request.Content.Headers.TryAddWithoutValidation(name, value))
                        {
                            greska = "Ne mogu dodati HTTP header: " + name;
                            return 0;
                        }
                    }
                    else
                    {
                        greska = "Ne mogu dodati HTTP header: " + name;
                        return 0;
                    }
                }
            }

            return 1;
        }
    }
}
