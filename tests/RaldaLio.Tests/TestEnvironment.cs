using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Microsoft.AspNetCore.Builder;
using RaldaLio.Avalonia;
using RaldaLio.Models;
using RaldaLio.Services;

[assembly: AvaloniaTestApplication(typeof(RaldaLio.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaLio.Tests;

public static class TestEnvironment
{
    public static readonly string Root = Directory.CreateTempSubdirectory("raldalio-tests-").FullName;

    /// <summary>
    /// Runs before any test: settings, logs and the key of the ProtectedData stand-in go to a temp
    /// folder, not the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public static string NewFolder()
    {
        return Directory.CreateTempSubdirectory("raldalio-case-").FullName;
    }

    /// <summary>
    /// Writes launcher-config.json beside the launcher (null: removes it), clears the static
    /// session and the saved settings, then opens MainWindow as the App does.
    /// </summary>
    public static async Task<MainWindow> OpenLauncherAsync(TestServer? server, LauncherSettings? settings = null)
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
        if (server is null)
            File.Delete(configPath);
        else
            File.WriteAllText(configPath, server.ConfigJson());

        LauncherSession.Clear();
        LauncherRuntimeState.ClearInstallationState();
        await new SettingsService().SaveAsync(settings ?? new LauncherSettings());

        var window = new MainWindow();
        window.Show();
        return window;
    }

    public static LauncherSettings SavedSettings()
    {
        return JsonSerializer.Deserialize<LauncherSettings>(
            File.ReadAllText(Path.Combine(PlatformPaths.AppDataDirectory, "settings.json")))!;
    }

    /// <summary>
    /// Makes the window's folder picker fail as Avalonia's GTK picker does when the user types a
    /// folder that does not exist. Avalonia's reference assembly hides the locator's setter side.
    /// </summary>
    public static void PickFolderThatDoesNotExist()
    {
        dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        locator.Bind<IStorageProviderFactory>().ToConstant(DispatchProxy.Create<IStorageProviderFactory, MissingFolderPicker>());
    }

    public static string Text(this Window window, string name)
    {
        var control = window.FindControl<Control>(name);
        return control switch
        {
            TextBlock block => block.Text ?? string.Empty,
            TextBox box => box.Text ?? string.Empty,
            _ => throw new ArgumentException(name)
        };
    }

    public static void Type(this Window window, string name, string text)
    {
        window.FindControl<TextBox>(name)!.Text = text;
    }

    public static void Click(this Window window, string name)
    {
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task WaitForAsync(this Window window, string name, string expected)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (window.Text(name) != expected)
        {
            if (DateTime.UtcNow > until)
                Assert.Fail($"{name} zeigt \"{window.Text(name)}\" statt \"{expected}\".");
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Logs in as the active demo account.
    /// </summary>
    public static async Task LoginAsync(this Window window)
    {
        window.Type("TxtUsername", "spieler");
        window.Type("TxtPassword", "geheim");
        window.Click("BtnLogin");
        await window.WaitForAsync("LblAccountInfo", "Eingeloggt als: spieler | Rollen: player, tester");
    }
}

/// <summary>
/// The stand-in launcher server of stubs/, in this process on a free loopback port, serving a copy
/// of its game files in which the client runs five seconds, long enough to count as started.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly string[] _args;
    private WebApplication _app;

    public string Url { get; }
    public string GameFiles { get; } = TestEnvironment.NewFolder();

    private TestServer(string[] extraArgs)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var shippedGameFiles = Path.Combine(AppContext.BaseDirectory, "game-files");
        foreach (var file in Directory.GetFiles(shippedGameFiles, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(GameFiles, Path.GetRelativePath(shippedGameFiles, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(GameFiles, "ClassicUO-linux", "ClassicUO.bin.x86_64"), "#!/bin/sh\necho \"$@\"\nsleep 5\n");

        _args = ["--urls", Url, "--gameFiles", GameFiles, .. extraArgs];
        _app = global::StandInServer.Create(_args);
    }

    public static async Task<TestServer> StartAsync(params string[] extraArgs)
    {
        var server = new TestServer(extraArgs);
        await server._app.StartAsync();
        return server;
    }

    /// <summary>
    /// A new server process would forget every token it issued; so does a new app instance.
    /// </summary>
    public async Task RestartAsync()
    {
        await _app.DisposeAsync();
        _app = global::StandInServer.Create(_args);
        await _app.StartAsync();
    }

    public string ConfigJson()
    {
        return JsonSerializer.Serialize(new
        {
            apiBaseUrl = Url,
            manifestUrl = Url + "/api/launcher/manifest",
            gameExe = "ClassicUO/ClassicUO.exe",
            launcherUpdateUrl = Url + "/api/launcher/update",
            gameServer = new { ip = "127.0.0.1", port = 2593, clientVersion = "7.0.95.0", serverNum = 1, serverName = "Garnera", language = "DEU", encryption = 0 }
        });
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
    }
}

/// <summary>
/// The storage provider factory and provider for the headless window, whose own provider picks
/// nothing.
/// </summary>
public class MissingFolderPicker : DispatchProxy
{
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "CreateProvider" => Create<IStorageProvider, MissingFolderPicker>(),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        "OpenFolderPickerAsync" => Task.FromException<IReadOnlyList<IStorageFolder>>(new ArgumentException("Directory must exist")),
        _ => throw new NotSupportedException(method.Name)
    };
}
