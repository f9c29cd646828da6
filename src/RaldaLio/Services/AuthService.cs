/*
 * Posts username and password as JSON to the server's launcher login endpoint and deserializes the
 * reply case-insensitively. A non-success status becomes an exception carrying a user-facing
 * German message. Deserializing a body that is JSON null returns null, so callers must handle a
 * null result.
 */
using System.Text;
using System.Text.Json;
using RaldaLio.Models;

namespace RaldaLio.Services;

public class AuthService
{
    private readonly HttpClient _httpClient;

    public AuthService()
    {
        _httpClient = new HttpClient();
    }

    public async Task<LauncherLoginResponse?> LoginAsync(string baseUrl, string username, string password)
    {
        // The trim makes "base/" and "base" both produce "base/api/launcher/login", with no double
        // slash.
        var url = baseUrl.TrimEnd('/') + "/api/launcher/login";

        var payload = JsonSerializer.Serialize(new
        {
            username,
            password
        });

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync(url, content);

        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Only 401, 403 and 500 get specific messages, and every other failure status gets the
            // generic one. The body read above is not included in the exception.
            throw response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized =>
                    new Exception("Zugangsdaten sind nicht korrekt."),

                System.Net.HttpStatusCode.Forbidden =>
                    new Exception("Dein Account hat keine Berechtigung für den Zugriff."),

                System.Net.HttpStatusCode.InternalServerError =>
                    new Exception("Serverfehler. Bitte versuche es später erneut."),

                _ =>
                    new Exception("Login fehlgeschlagen. Bitte versuche es erneut.")
            };
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        return JsonSerializer.Deserialize<LauncherLoginResponse>(raw, options);
    }
}
