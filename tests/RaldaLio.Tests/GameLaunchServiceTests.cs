using System.Text.Json;
using RaldaLio.Models;
using RaldaLio.Services;

namespace RaldaLio.Tests;

public class GameLaunchServiceTests
{
    /// <summary>
    /// The client is faked by a shell script, so these tests need a Unix shell.
    /// </summary>
    private const string ClientPath = "ClassicUO-linux/ClassicUO.bin.x86_64";

    private static string InstallClient(string script, string settingsJson)
    {
        var installPath = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(installPath, "ClassicUO-linux"));
        File.WriteAllText(Path.Combine(installPath, ClientPath), script);
        File.WriteAllText(Path.Combine(installPath, "ClassicUO-linux", "settings.json"), settingsJson);
        return installPath;
    }

    [Fact]
    public async Task ClientThatExitsAtOnce_IsReportedWithItsOutput()
    {
        // The script writes its second argument to standard error and exits with 3. The assertion
        // needs that argument to begin with the install path.
        var installPath = InstallClient("#!/bin/sh\necho \"Fehlende Datei: $2\" >&2\nexit 3\n", "{}");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GameLaunchService().LaunchAsync(installPath, ClientPath, "spieler", "geheim", new GameServerConfig()));

        Assert.Contains("Exit-Code 3", error.Message);
        Assert.Contains($"Client-Ausgabe: Fehlende Datei: {installPath}", error.Message);
    }

    /// <summary>
    /// A null plugin list gets CharLogPlugin.dll. An entry that matches ignoring case is not added
    /// a second time.
    /// </summary>
    [Theory]
    [InlineData("null", new[] { "CharLogPlugin.dll" })]
    [InlineData("[\"Other.dll\", \"charlogplugin.dll\"]", new[] { "Other.dll", "charlogplugin.dll" })]
    public async Task Plugins_GetCharLogPluginOnce(string plugins, string[] expected)
    {
        var installPath = InstallClient("#!/bin/sh\nexit 0\n", $"{{\"plugins\": {plugins}}}");

        // A client that exits at once, even with 0, is an error. The settings have already been
        // rewritten by then.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GameLaunchService().LaunchAsync(installPath, ClientPath, "spieler", "geheim", new GameServerConfig()));

        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(installPath, "ClassicUO-linux", "settings.json")));
        Assert.Equal(expected, settings.RootElement.GetProperty("plugins").EnumerateArray().Select(e => e.GetString()));
    }
}
