/*
 * Sends one licence request over HTTP. The request object is serialised to JSON and posted to the
 * configured server plus a relative path, and the reply body is parsed. A missing server setting
 * and the caught network, timeout, URI and parse failures come back as refusals rather than
 * exceptions.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing {
    /// <summary>
    /// Posts licence requests as JSON to the server named by the PRILAREL_LICENSE_SERVER
    /// environment variable. With none set, or none answering, the answer is a refusal.
    /// </summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport {
        public const string ServerVariable = "PRILAREL_LICENSE_SERVER";

        /// <summary>
        /// One client serves every call. A request running past 20 seconds is cancelled, which
        /// shows up as TaskCanceledException and so becomes a refusal.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public async Task<LicenseResponse> PostAsync(string path, object request) {
            string server = Environment.GetEnvironmentVariable(ServerVariable);
            if (string.IsNullOrWhiteSpace(server)) {
                return Refusal("Сервер лицензий не задан (переменная среды " + ServerVariable + ").");
            }
            try {
                var uri = new Uri(new Uri(server.TrimEnd('/') + "/"), path);
                var body = new StringContent(LicenseJson.Write(request), Encoding.UTF8, "application/json");
                using (HttpResponseMessage answer = await Client.PostAsync(uri, body).ConfigureAwait(false)) {
                    return LicenseJson.Read<LicenseResponse>(await answer.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            } catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException
                                        || e is SerializationException || e is UriFormatException) {
                return Refusal("Сервер лицензий недоступен: " + e.Message);
            }
        }

        private static LicenseResponse Refusal(string message) {
            return new LicenseResponse { Accepted = false, Message = message };
        }
    }
}
