// Stand-in for the shard's launcher server, so the launcher can be tried on this machine: login
// against accounts.json, the manifest and files of the game-files folder (bearer token needed) and
// the launcher update descriptor and zip. Tokens live in memory only, so a restart makes them expire.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

await StandInServer.Create(args).RunAsync();

public static class StandInServer
{
    /// <summary>
    /// Options: --urls (default http://127.0.0.1:5080), --gameFiles, and to publish a launcher
    /// update --updateZip with --updateVersion, --updateMandatory and --updateNotes.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");

        var app = builder.Build();
        var config = app.Configuration;
        var accounts = JsonSerializer.Deserialize<List<Account>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
        var gameFiles = Path.GetFullPath(config["gameFiles"] ?? Path.Combine(AppContext.BaseDirectory, "game-files"));
        var updateZip = config["updateZip"];
        var tokens = new ConcurrentDictionary<string, string>();

        bool IsAuthorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..]);
        }

        string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        app.MapPost("/api/launcher/login", (LoginRequest login) =>
        {
            var account = accounts.FirstOrDefault(a =>
                string.Equals(a.Username, login.Username, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
            if (account is null)
                return Results.Unauthorized();

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = account.Username;
            return Results.Ok(new
            {
                success = true,
                token,
                account = new { account.Username, account.Status, account.Blocked, account.Roles }
            });
        });

        app.MapGet("/api/launcher/manifest", (HttpRequest request) =>
        {
            if (!IsAuthorized(request))
                return Results.Unauthorized();

            var files = Directory.EnumerateFiles(gameFiles, "*", SearchOption.AllDirectories)
                .Select(file => new
                {
                    path = Path.GetRelativePath(gameFiles, file).Replace('\\', '/'),
                    size = new FileInfo(file).Length,
                    sha256 = Sha256Of(file)
                });
            return Results.Ok(new { baseUrl = BaseUrl(request) + "/api/launcher/files/", files });
        });

        app.MapGet("/api/launcher/files/{**path}", (string path, HttpRequest request) =>
        {
            if (!IsAuthorized(request))
                return Results.Unauthorized();

            var file = Path.Combine(gameFiles, path);
            return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
        });

        // Without a published zip the descriptor has no version, which the launcher reads as "no update".
        app.MapGet("/api/launcher/update", (HttpRequest request) => string.IsNullOrEmpty(updateZip)
            ? Results.Ok(new { })
            : Results.Ok(new
            {
                version = config["updateVersion"],
                url = BaseUrl(request) + "/api/launcher/update.zip",
                sha256 = Sha256Of(updateZip),
                mandatory = config.GetValue<bool>("updateMandatory"),
                notes = config["updateNotes"] ?? string.Empty
            }));

        app.MapGet("/api/launcher/update.zip", () => string.IsNullOrEmpty(updateZip)
            ? Results.NotFound()
            : Results.File(Path.GetFullPath(updateZip), "application/zip"));

        return app;
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private record Account(string Username, string Password, string Status, int Blocked, List<string> Roles);

    private record LoginRequest(string Username, string Password);
}
