using Avalonia.Headless.XUnit;
using RaldaLio.Avalonia;
using RaldaLio.Models;
using RaldaLio.Services;

namespace RaldaLio.Tests;

public class PatchTests
{
    /// <summary>
    /// Opens the launcher on an empty install folder, logs in and waits for the background check.
    /// </summary>
    private static async Task<MainWindow> LoggedInAsync(TestServer server, string installPath)
    {
        var window = await TestEnvironment.OpenLauncherAsync(server, new LauncherSettings { InstallPath = installPath });
        await window.WaitForAsync("LblStatus", "Bitte einloggen.");
        await window.LoginAsync();
        // The install folder is empty, so every served file counts as missing; adding a file to
        // game-files changes this expected count.
        await window.WaitForAsync("LblStatus", "4 Update-Datei(en) gefunden.");
        return window;
    }

    [AvaloniaFact]
    public async Task BackgroundCheckThenUpdate_DownloadsEveryFile()
    {
        await using var server = await TestServer.StartAsync();
        var installPath = TestEnvironment.NewFolder();
        var window = await LoggedInAsync(server, installPath);

        window.Click("BtnUpdate");

        await window.WaitForAsync("LblStatus", "Update abgeschlossen. Alles aktuell.");
        // Every served file is compared byte for byte, including the client script that TestServer
        // writes over the shipped binary.
        foreach (var file in Directory.GetFiles(server.GameFiles, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(installPath, Path.GetRelativePath(server.GameFiles, file))));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PickingAFolderThatDoesNotExist_KeepsTheOldOne()
    {
        await using var server = await TestServer.StartAsync();
        var installPath = TestEnvironment.NewFolder();
        var window = await TestEnvironment.OpenLauncherAsync(server, new LauncherSettings { InstallPath = installPath });
        await window.WaitForAsync("LblStatus", "Bitte einloggen.");
        TestEnvironment.PickFolderThatDoesNotExist();

        window.Click("BtnInstallPath");
        // A rejected pick is expected to change nothing visible, so there is no status to wait for
        // and a fixed pause is used instead.
        await Task.Delay(200);

        Assert.Equal(installPath, window.Text("TxtInstallPath"));
        window.Close();
    }

    [Fact]
    public async Task CheckFiles_FindsMissingAndOutdatedFiles()
    {
        await using var server = await TestServer.StartAsync();
        var installPath = TestEnvironment.NewFolder();
        // This is the same file that OpenLauncherAsync writes; this test uses the services
        // directly, without a window.
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
        File.WriteAllText(configPath, server.ConfigJson());
        var login = await new AuthService().LoginAsync(server.Url, "spieler", "geheim");
        var patchService = new PatchService(new ConfigService());
        var manifest = await patchService.LoadManifestAsync(login!.Token);
        // An identical copy must show up neither as missing nor as outdated.
        File.Copy(Path.Combine(server.GameFiles, "map0.mul"), Path.Combine(installPath, "map0.mul"));
        // tiledata.mul: one byte longer; the client's settings.json: same size, other bytes.
        File.WriteAllText(Path.Combine(installPath, "tiledata.mul"), File.ReadAllText(Path.Combine(server.GameFiles, "tiledata.mul")) + "x");
        Directory.CreateDirectory(Path.Combine(installPath, "ClassicUO-linux"));
        var settings = File.ReadAllBytes(Path.Combine(server.GameFiles, "ClassicUO-linux", "settings.json"));
        // Flipping one bit keeps the length, so this file is caught only if the check compares
        // contents and not just sizes.
        settings[0] ^= 1;
        File.WriteAllBytes(Path.Combine(installPath, "ClassicUO-linux", "settings.json"), settings);

        var result = await patchService.CheckFilesAsync(manifest, installPath);

        // The client binary is the only file left out, so it is the only one missing.
        Assert.Equal(["ClassicUO-linux/ClassicUO.bin.x86_64"], result.MissingFiles.Select(f => f.Path));
        // Sorted because the order of the outdated list is not fixed.
        Assert.Equal(["ClassicUO-linux/settings.json", "tiledata.mul"], result.OutdatedFiles.Select(f => f.Path).Order());
    }

    [AvaloniaFact]
    public async Task Update_WithExpiredToken_ClearsTheSession()
    {
        await using var server = await TestServer.StartAsync();
        var window = await LoggedInAsync(server, TestEnvironment.NewFolder());
        // The new app instance has forgotten the token from the login above, so the update request
        // is refused.
        await server.RestartAsync();

        window.Click("BtnUpdate");

        await window.WaitForAsync("LblStatus", "Bitte erneut einloggen.");
        Assert.Equal("Sitzung abgelaufen. Bitte erneut einloggen.", window.Text("LblMessage"));
        Assert.False(LauncherSession.IsLoggedIn);
        // The token must be removed from the saved settings as well, not only from the static
        // session.
        Assert.Equal(string.Empty, TestEnvironment.SavedSettings().EncryptedToken);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Play_WritesClientSettingsAndStartsTheClient()
    {
        await using var server = await TestServer.StartAsync();
        var installPath = TestEnvironment.NewFolder();
        var window = await LoggedInAsync(server, installPath);
        window.Click("BtnUpdate");
        await window.WaitForAsync("LblStatus", "Update abgeschlossen. Alles aktuell.");

        window.Click("BtnPlay");

        await window.WaitForAsync("LblMessage", "Spiel wurde gestartet.");
        var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(installPath, "ClassicUO-linux", "settings.json"))).RootElement;
        Assert.Equal("spieler", settings.GetProperty("username").GetString());
        // Only the prefix is fixed by the test.
        Assert.StartsWith("1-", settings.GetProperty("password").GetString());
        // The ip and port come from gameServer in ConfigJson.
        Assert.Equal("127.0.0.1", settings.GetProperty("ip").GetString());
        Assert.Equal(2593, settings.GetProperty("port").GetInt32());
        Assert.Equal(installPath, settings.GetProperty("ultimaonlinedirectory").GetString());
        window.Close();
    }
}
