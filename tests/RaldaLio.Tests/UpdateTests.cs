using System.Diagnostics;
using System.IO.Compression;
using RaldaLio.Models;
using RaldaLio.Services;

namespace RaldaLio.Tests;

public class UpdateTests
{
    /// <summary>
    /// Each call writes into a fresh folder. Entry names go into the archive verbatim, so a name
    /// like "../ausserhalb.txt" reaches the updater unchanged.
    /// </summary>
    private static string MakeZip(params (string Name, string Content)[] entries)
    {
        var zipPath = Path.Combine(TestEnvironment.NewFolder(), "update.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // Disposing the writer closes the entry before the next CreateEntry. In Create mode a
            // ZipArchive allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
        return zipPath;
    }

    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9", false)]
    public async Task CheckForUpdate_ReturnsOnlyANewerVersion(string version, bool offered)
    {
        await using var server = await TestServer.StartAsync("--updateZip", MakeZip(("RaldaLio.dll", "neu")), "--updateVersion", version);

        var info = await new UpdateService().CheckForUpdateAsync(server.Url + "/api/launcher/update");

        Assert.Equal(offered, info is not null);
    }

    [Theory]
    [InlineData(true, "Launcher-Update Hash stimmt nicht.")]
    [InlineData(false, "Launcher-Update ZIP ist beschädigt oder ungültig.")]
    public async Task Download_RefusesAWrongHashOrNoZip(bool wrongHash, string message)
    {
        var package = Path.Combine(TestEnvironment.NewFolder(), "update.zip");
        // The same non-ZIP package serves both cases. With the server's hash kept, only the ZIP
        // check can fail. An unmatching hash makes the hash check fail first.
        File.WriteAllText(package, "kein zip");
        await using var server = await TestServer.StartAsync("--updateZip", package, "--updateVersion", "1.1.0");
        var info = (await new UpdateService().CheckForUpdateAsync(server.Url + "/api/launcher/update"))!;
        if (wrongHash)
            info.Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<Exception>(() => new UpdateService().DownloadUpdatePackageAsync(info));

        Assert.StartsWith(message, error.Message);
    }

    /// <summary>
    /// Copies the published updater to a temp folder and starts it there, as StartUpdaterAndExit does.
    /// </summary>
    private static (int ExitCode, string Error) RunUpdater(params string[] args)
    {
        // Each run copies the updater to its own folder, so runs share no files.
        var updater = Path.Combine(TestEnvironment.NewFolder(), "GarneraUpdater");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "GarneraUpdater"), updater);
        var startInfo = new ProcessStartInfo(updater) { RedirectStandardError = true };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)!;
        // Reading stderr to the end before WaitForExit keeps the child from blocking on a full
        // pipe.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Trim());
    }

    private static (string Target, string Restart, string Marker, string Pid) InstalledLauncher()
    {
        var target = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(target, "RaldaLio.dll"), "alt");
        var marker = Path.Combine(target, "restarted.txt");
        var restart = Path.Combine(target, "RaldaLio");
        File.WriteAllText(restart, $"#!/bin/sh\necho ok > \"{marker}\"\n");
        // The updater starts this script, so it needs the execute bit.
        File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The launcher the updater waits for has already exited.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        // Passing this id means the updater's wait for the launcher ends at once.
        return (target, restart, marker, exited.Id.ToString());
    }

    [Fact]
    public async Task Updater_ReplacesFilesAndRestartsTheLauncher()
    {
        var (target, restart, marker, pid) = InstalledLauncher();
        var zip = MakeZip(("RaldaLio.dll", "neu"), ("Assets/sitelogo.png", "logo"));

        var (exitCode, _) = RunUpdater("--pid", pid, "--zip", zip, "--target", target, "--restart", restart);

        Assert.Equal(0, exitCode);
        Assert.Equal("neu", File.ReadAllText(Path.Combine(target, "RaldaLio.dll")));
        Assert.Equal("logo", File.ReadAllText(Path.Combine(target, "Assets", "sitelogo.png")));
        // The restart can finish after the updater exits, so this polls for up to 100 × 50 ms = 5
        // s.
        for (var i = 0; i < 100 && !File.Exists(marker); i++)
            await Task.Delay(50);
        Assert.True(File.Exists(marker));
    }

    [Theory]
    [InlineData(new string[0], "Parameter --pid fehlt.")]
    [InlineData(new[] { "--pid", "x1" }, "Parameter --pid ist ungültig.")]
    [InlineData(new[] { "--pid", "1", "--zip", "/fehlt.zip" }, "Parameter --zip fehlt oder die ZIP-Datei existiert nicht.")]
    public void Updater_MissingOrBadArgument_ExitsWith1(string[] args, string message)
    {
        var (exitCode, error) = RunUpdater(args);

        // The updater's stderr is the assertion message, so a wrong exit code shows why.
        Assert.True(exitCode == 1, error);
        Assert.Equal(message, error);
    }

    [Fact]
    public void Updater_EntryOutsideTarget_RollsBackAndExitsWith1()
    {
        var (target, restart, marker, pid) = InstalledLauncher();
        var before = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Order().ToArray();
        // The valid entries come before the bad one. Rollback must therefore undo both the
        // replaced RaldaLio.dll and the added Neu.dll.
        var zip = MakeZip(("RaldaLio.dll", "neu"), ("Neu.dll", "neu"), ("../ausserhalb.txt", "böse"));

        var (exitCode, error) = RunUpdater("--pid", pid, "--zip", zip, "--target", target, "--restart", restart);

        Assert.Equal(1, exitCode);
        Assert.Equal("Update fehlgeschlagen: Ungültiger Pfad im ZIP: ../ausserhalb.txt", error);
        Assert.Equal(before, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Order());
        Assert.Equal("alt", File.ReadAllText(Path.Combine(target, "RaldaLio.dll")));
        // Nothing may be written beside the target folder.
        Assert.False(File.Exists(Path.Combine(target, "..", "ausserhalb.txt")));
        Assert.False(File.Exists(marker));
    }
}
