using Avalonia.Headless.XUnit;

namespace RaldaLio.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_WithConfig_ShowsVersionAndAsksForLogin()
    {
        await using var server = await TestServer.StartAsync();
        var window = await TestEnvironment.OpenLauncherAsync(server);

        await window.WaitForAsync("LblStatus", "Bitte einloggen.");
        Assert.Equal("Launcher v1.0.0", window.Text("LblVersion"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_WithoutConfig_ReportsIt()
    {
        var window = await TestEnvironment.OpenLauncherAsync(null);

        await window.WaitForAsync("LblStatus", "Konfiguration konnte nicht geladen werden.");
        Assert.Equal("launcher-config.json wurde nicht gefunden.", window.Text("LblMessage"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OpenLog_OpensTheLauncherDataFolder()
    {
        // xdg-open is replaced by a script that records the folder it was given.
        var shimFolder = TestEnvironment.NewFolder();
        var opened = Path.Combine(shimFolder, "opened.txt");
        var shim = Path.Combine(shimFolder, "xdg-open");
        // The script writes its first argument to opened.txt.
        File.WriteAllText(shim, $"#!/bin/sh\necho \"$1\" > \"{opened}\"\n");
        File.SetUnixFileMode(shim, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this script is found before any real xdg-open. The variable is
        // process-wide, so the finally block restores it for later tests.
        Environment.SetEnvironmentVariable("PATH", shimFolder + ":" + path);

        try
        {
            await using var server = await TestServer.StartAsync();
            var window = await TestEnvironment.OpenLauncherAsync(server);
            await window.WaitForAsync("LblStatus", "Bitte einloggen.");

            window.Click("LnkOpenLog");

            // The script runs in its own process; poll for up to 200 × 25 ms = 5 s.
            for (var i = 0; i < 200 && !File.Exists(opened); i++)
                await Task.Delay(25);
            Assert.Equal(PlatformPaths.AppDataDirectory, File.ReadAllText(opened).Trim());
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
