using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace ZALVETIA
{
    /// <summary>
    /// Wrapper klasa za slanje PEPPOL/UBL dokumenata na HUB API.
    /// Može se lako pozivati iz CLARION aplikacije.
    /// </summary>
    public static class SendInvoice
    {
        /// <summary>
        /// Sinkroni wrapper za slanje UBL/PEPPOL dokumenta na HUB API.
        /// </summary>
        /// <param name="xmlFile">Putanja do XML fajla za slanje</param>
        /// <param name="token">Bearer token za autentikaciju</param>
        /// <param name="companyGuid">Company GUID vlasnika servisa na HUB-u</param>
        /// <param name="ublDocumentType">Tip UBL dokumenta</param>
        /// <param name="messageId">Message ID od servisa</param>
        /// <param name="url">URL HUB API endpoint-a</param>
        /// <param name="outputPath">Putanja gdje se upisuje POST odgovor; odbijeno slanje vraća grešku s odgovorom servera</param>
        public static string Send(string xmlFile, string token, string companyGuid,
                                  string ublDocumentType, string messageId, string url,
                                  string outputPath)
        {
            ApiInit.Init();
            try
            {
                if (!File.Exists(xmlFile))
                    return "Greška: XML file ne postoji -> " + xmlFile;

                string xmlContent = File.ReadAllText(xmlFile, Encoding.UTF8);
                string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlContent));

                // Poziv asinkrone metode i čekanje rezultata
                string result = SendRequest(token, base64, companyGuid,
                                            ublDocumentType, messageId, url).GetAwaiter().GetResult();

                File.WriteAllText(outputPath, result, Encoding.UTF8);

                return "OK"; // Uspješno poslano i POST odgovor zapisan
            }
            catch (Exception ex)
            {
                return "Greška: " + ex.Message;
            }
        }

        /// <summary>
        /// Asinkrono slanje zahtjeva na HUB API.
        /// </summary>
        private static async Task<string> SendRequest(string token, string base64,
                                                      string companyGuid, string ublDocumentType,
                                                      string messageId, string url)
        {
            string postData =
                "UblDocumentType=" + UrlEncode(ublDocumentType) +
                "&Base64EncodedUbl=" + UrlEncode(base64) +
                "&CompanyGuid=" + UrlEncode(companyGuid) +
                "&IsDraft=" + UrlEncode("false") +
                "&messageId=" + UrlEncode(messageId);

            using (HttpClient client = new HttpClient())
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url.Trim()))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                byte[] data = Encoding.UTF8.GetBytes(postData);
                request.Content = new ByteArrayContent(data);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                HttpResponseMessage response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead
                );

                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + " | " + body);

                return body;
            }
        }

        internal static string UrlEncode(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "";

            return input
                .Replace("%", "%25")
                .Replace("&", "%26")
                .Replace("+", "%2B")
                .Replace("=", "%3D")
                .Replace("?", "%3F");
        }
    }
}
