/*
 * Sends launcher credentials as a JSON POST to a server's login endpoint and turns the reply into
 * a LauncherLoginResponse. A non-success HTTP status becomes an exception carrying a German
 * user-facing message instead.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;

namespace RaldaLio.Services
{
    public class AuthService
    {
        /// <summary>
        /// One HttpClient is created per AuthService instance and reused by every LoginAsync call
        /// on it.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AuthService()
        {
            _httpClient = new HttpClient();
        }

        public async Task<LauncherLoginResponse?> LoginAsync(string baseUrl, string username, string password)
        {
            // Trailing slashes are trimmed so that a baseUrl ending in one or more slashes still
            // joins the path with exactly one.
            var url = $"{baseUrl.TrimEnd('/')}/api/launcher/login";

            // The anonymous type serialises to a JSON object whose keys are username and password.
            var payload = new { username, password };
            var json = JsonSerializer.Serialize(payload);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(url, content);

            // The body is read before the status check but is only used on success; error
            // responses are mapped by status code alone.
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Codes 401, 403 and 500 get specific messages, and any other non-success code
                // falls to the generic one.
                switch ((int)response.StatusCode)
                {
                    case 401:
                        throw new Exception("Zugangsdaten sind nicht korrekt.");

                    case 403:
                        throw new Exception("Dein Account hat keine Berechtigung für den Zugriff.");

                    case 500:
                        throw new Exception("Serverfehler. Bitte versuche es später erneut.");

                    default:
                        throw new Exception("Login fehlgeschlagen. Bitte versuche es erneut.");
                }
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // The result is null when the body is the JSON literal null, so callers must handle
            // the nullable return.
            return JsonSerializer.Deserialize<LauncherLoginResponse>(responseBody, options);
        }
    }
}
