/*
 * Runs the launcher's main window: once the window opens it loads the config, offers or forces a
 * launcher update, loads saved settings and, when enabled, restores a login from the protected
 * stored token. The login, update, play and folder handlers all share one cached patch state, made
 * of a manifest, a file check result and the folder that check was made for.
 * EnsurePatchStateLoadedAsync fills that cache under a one-permit semaphore, so the background
 * check started after login and the button handlers never check files at the same time. After each
 * step, UpdateUiState recomputes which controls are enabled from the session, the bearer token,
 * the background flag and the installation readiness flag. Logout and an expired session both
 * clear the session, the cache and the stored credentials, and persist the settings.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RaldaLio.Models;
using RaldaLio.Services;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RaldaLio.Avalonia;

public partial class MainWindow : Window
{
    private readonly AuthService _authService = new();
    private readonly SettingsService _settingsService = new();
    private readonly InstallationService _installationService = new();
    private readonly ConfigService _configService = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it needs _configService, and a field
    /// initializer cannot refer to another instance field.
    /// </summary>
    private readonly PatchService _patchService;
    private readonly GameLaunchService _gameLaunchService = new();
    private readonly TokenProtectionService _tokenProtectionService = new();
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// One-shot auto-hide timer: each tick calls HideMessage, which stops it again, and ShowMessage
    /// sets a new interval before restarting it.
    /// </summary>
    private readonly DispatcherTimer _messageTimer;

    /// <summary>
    /// Placeholder values until MainWindow_Opened replaces both with what LoadAsync returns.
    /// </summary>
    private LauncherSettings _settings = new();
    private LauncherConfig _config = new();
    /// <summary>
    /// Cached manifest; null forces the next EnsurePatchStateLoadedAsync to fetch it again. It is
    /// cleared on folder change, logout, expired session and forced refresh.
    /// </summary>
    private PatchManifestResponse? _currentManifest;
    /// <summary>
    /// A non-empty token counts as logged in for UpdateUiState, ToggleLoginControls and the login
    /// button, even when LauncherSession reports otherwise.
    /// </summary>
    private string _currentBearerToken = string.Empty;
    private PatchCheckResult? _lastPatchCheckResult;
    /// <summary>
    /// Folder that _lastPatchCheckResult was computed for; a cached result is reused only when the
    /// requested folder equals this one.
    /// </summary>
    private string? _lastPatchCheckInstallPath;
    private readonly SemaphoreSlim _patchStateSemaphore = new(1, 1);
    /// <summary>
    /// True while StartBackgroundPatchCheck's task runs; it keeps the Update button disabled and
    /// stops a second background check from starting.
    /// </summary>
    private bool _isPreloadingPatchState;

    public MainWindow()
    {
        InitializeComponent();

        _patchService = new PatchService(_configService);
        _messageTimer = new DispatcherTimer();
        // The tick only hides the message; HideMessage stops the timer, so it fires once per
        // ShowMessage call.
        _messageTimer.Tick += (_, _) => HideMessage();

        LoadAssets();
        // The async startup work waits until the window is shown, so the update dialogs opened
        // there get this window as their owner.
        Opened += MainWindow_Opened;
    }

    /// <summary>
    /// Each asset is optional; a missing file leaves that control without an image. Only the icon
    /// load is wrapped in a try block.
    /// </summary>
    private void LoadAssets()
    {
        var baseDir = AppContext.BaseDirectory;

        var bgPath = Path.Combine(baseDir, "Assets", "swbg.jpg");
        if (File.Exists(bgPath))
        {
            using var stream = File.OpenRead(bgPath);
            ImgBackground.Source = new Bitmap(stream);
        }

        var logoPath = Path.Combine(baseDir, "Assets", "sitelogo.png");
        if (File.Exists(logoPath))
        {
            using var stream = File.OpenRead(logoPath);
            ImgLogo.Source = new Bitmap(stream);
        }

        var iconPath = Path.Combine(baseDir, "Assets", "favicon.ico");
        if (File.Exists(iconPath))
        {
            // Any failure while reading the icon is ignored, and the window keeps whatever icon it
            // already had.
            try
            {
                using var stream = File.OpenRead(iconPath);
                Icon = new WindowIcon(stream);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Startup order matters: the config comes first because it supplies the launcher update URL,
    /// the update check may hand off to the updater before settings load, and settings then drive
    /// the install path and auto-login. UpdateUiState runs after the try block, so it also runs
    /// when any of these steps fail.
    /// </summary>
    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        LauncherLogger.Info("MainWindow_Opened gestartet.");

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        LblVersion.Text = version is null ? string.Empty : $"Launcher v{version.Major}.{version.Minor}.{version.Build}";
        PbProgress.Value = 0;
        LblStatus.Text = "Lade Konfiguration ...";
        HideMessage();

        try
        {
            _config = await _configService.LoadAsync();
            await CheckForLauncherUpdateOnStartupAsync();
            _settings = await _settingsService.LoadAsync();

            // Computes installation readiness from the stored folder before any login, so the Play
            // button state is already known.
            ApplySettingsToRuntime();
            UpdatePathTextBoxes();

            if (!string.IsNullOrWhiteSpace(_settings.LastUsername))
            {
                TxtUsername.Text = _settings.LastUsername;
            }

            // Auto-login needs both the flag and a stored token. The token is not sent to the
            // server here; the account is built locally with status "active". A rejected token is
            // only noticed later, by the handlers that catch UnauthorizedAccessException.
            if (_settings.AutoLogin && !string.IsNullOrWhiteSpace(_settings.EncryptedToken))
            {
                LblStatus.Text = "Versuche Auto-Login ...";

                try
                {
                    var decryptedToken = _tokenProtectionService.Unprotect(_settings.EncryptedToken);
                    // An empty result from Unprotect is turned into an exception so it goes
                    // through the same cleanup in the catch block as a decryption failure.
                    if (string.IsNullOrWhiteSpace(decryptedToken))
                        throw new Exception("Gespeicherter Token konnte nicht gelesen werden.");

                    _currentBearerToken = decryptedToken;
                    LauncherSession.Token = decryptedToken;
                    LauncherSession.Account = new LauncherAccount
                    {
                        Username = _settings.LastUsername,
                        Status = "active"
                    };
                    // The password is restored because BtnPlay_Click passes
                    // LauncherSession.Password to the game launch.
                    LauncherSession.Password = string.IsNullOrWhiteSpace(_settings.EncryptedPassword)
                        ? string.Empty
                        : _tokenProtectionService.Unprotect(_settings.EncryptedPassword);
                    TxtPassword.Text = LauncherSession.Password;

                    LblStatus.Text = "Automatisch eingeloggt.";
                    LblAccountInfo.Text = $"Automatisch eingeloggt als: {_settings.LastUsername}";
                    ShowMessage("Auto-Login erfolgreich.", LauncherMessageType.Success);
                    StartBackgroundPatchCheck();
                }
                catch
                {
                    _currentBearerToken = string.Empty;
                    LauncherSession.Clear();
                    _settings.AutoLogin = false;
                    _settings.EncryptedToken = string.Empty;
                    _settings.EncryptedPassword = string.Empty;
                    await _settingsService.SaveAsync(_settings);

                    LblStatus.Text = "Gespeicherter Login konnte nicht geladen werden.";
                    ShowMessage("Gespeicherter Login war ungültig. Bitte erneut einloggen.", LauncherMessageType.Warning);
                }
            }
            else
            {
                LblStatus.Text = "Bitte einloggen.";
            }
        }
        catch (Exception ex)
        {
            LauncherLogger.Error("MainWindow_Opened fehlgeschlagen", ex);
            LblStatus.Text = "Konfiguration konnte nicht geladen werden.";
            ShowMessage(ex.Message, LauncherMessageType.Error);
        }

        UpdateUiState();
    }

    /// <summary>
    /// Skipped entirely when no update URL is configured; a null result from CheckForUpdateAsync
    /// means no update is offered. Every failure is caught here and shown as a warning, so startup
    /// continues with loading settings.
    /// </summary>
    private async Task CheckForLauncherUpdateOnStartupAsync()
    {
        if (string.IsNullOrWhiteSpace(_config.LauncherUpdateUrl))
            return;

        try
        {
            LblStatus.Text = "Prüfe Launcher-Update ...";
            PbProgress.Value = 0;

            var updateInfo = await _updateService.CheckForUpdateAsync(_config.LauncherUpdateUrl);
            if (updateInfo is null)
                return;

            var message = $"Eine neue Launcher-Version ist verfügbar: {updateInfo.Version}.";
            if (!string.IsNullOrWhiteSpace(updateInfo.Notes))
                message += $"\n\n{updateInfo.Notes}";

            // A mandatory update gets only an info dialog and is always installed; an optional one
            // installs only when the user answers yes.
            bool shouldInstall = updateInfo.Mandatory;

            if (updateInfo.Mandatory)
            {
                await MessageDialog.ShowInfoAsync(this, "Pflichtupdate",
                    $"{message}\n\nDieses Update ist erforderlich und wird jetzt installiert.");
            }
            else
            {
                shouldInstall = await MessageDialog.ShowYesNoAsync(this, "Launcher-Update verfügbar",
                    $"{message}\n\nJetzt installieren?");
            }

            if (!shouldInstall)
            {
                LblStatus.Text = "Launcher-Update übersprungen.";
                return;
            }

            // Progress<int> is created on the UI thread, so its callback runs there too. The bar
            // value is clamped but the label shows the raw value; a report of 105 sets the bar to
            // 100 and the label to "105%".
            var progress = new Progress<int>(percent =>
            {
                PbProgress.Value = Math.Clamp(percent, 0, 100);
                LblStatus.Text = $"Lade Launcher-Update ... {percent}%";
            });

            var updatePackagePath = await _updateService.DownloadUpdatePackageAsync(updateInfo, progress);

            LblStatus.Text = "Starte Launcher-Updater ...";
            ShowMessage("Launcher wird aktualisiert und danach neu gestartet.", LauncherMessageType.Info);

            // Starts the updater with the downloaded package; per its name this call also ends the
            // launcher.
            _updateService.StartUpdaterAndExit(updatePackagePath);
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Launcher-Update konnte nicht geprüft werden.";
            ShowMessage($"Launcher-Update konnte nicht geprüft werden: {ex.Message}", LauncherMessageType.Warning);
        }
    }

    /// <summary>
    /// The same button logs out when a session or bearer token exists. Otherwise it validates the
    /// input, logs in through the API and stores the token and password in protected form.
    /// </summary>
    private async void BtnLogin_Click(object? sender, RoutedEventArgs e)
    {
        if (LauncherSession.IsLoggedIn || !string.IsNullOrWhiteSpace(_currentBearerToken))
        {
            await PerformLogoutAsync();
            return;
        }

        // The username is trimmed but the password is used exactly as typed.
        var username = TxtUsername.Text?.Trim() ?? string.Empty;
        var password = TxtPassword.Text ?? string.Empty;

        LauncherLogger.Info($"Login gestartet für Benutzer: {username}");
        HideMessage();

        if (string.IsNullOrWhiteSpace(username))
        {
            ShowMessage("Bitte Username eingeben.", LauncherMessageType.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            ShowMessage("Bitte Passwort eingeben.", LauncherMessageType.Warning);
            return;
        }

        try
        {
            ToggleLoginControls(false);
            LblStatus.Text = "Logge ein ...";
            PbProgress.Value = 20;

            var result = await _authService.LoginAsync(_config.ApiBaseUrl, username, password);
            if (result is null)
                throw new Exception("Leere Antwort vom Server.");

            // Every rejection is thrown so the catch block resets the session in one place. Status
            // is compared case-insensitively: "Active" passes, "locked" fails.
            if (!result.Success || string.IsNullOrWhiteSpace(result.Token) || result.Account is null)
                throw new Exception("Login war nicht erfolgreich.");

            if (result.Account.Blocked != 0)
                throw new Exception("Dieser Account ist gesperrt.");

            if (!string.Equals(result.Account.Status, "active", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Accountstatus ist nicht aktiv: {result.Account.Status}");

            LauncherSession.Token = result.Token;
            LauncherSession.Account = result.Account;
            LauncherSession.Password = password;
            _currentBearerToken = result.Token;

            _settings.LastUsername = username;
            // Every successful manual login turns auto-login on for the next start.
            _settings.AutoLogin = true;
            _settings.EncryptedToken = _tokenProtectionService.Protect(result.Token);
            _settings.EncryptedPassword = _tokenProtectionService.Protect(password);
            await _settingsService.SaveAsync(_settings);

            PbProgress.Value = 100;
            LblStatus.Text = "Login erfolgreich.";
            LblAccountInfo.Text = $"Eingeloggt als: {result.Account.Username} | Rollen: {string.Join(", ", result.Account.Roles)}";
            ShowMessage($"Erfolgreich eingeloggt als {result.Account.Username}.", LauncherMessageType.Success);
            UpdateUiState();
            StartBackgroundPatchCheck();
        }
        catch (Exception ex)
        {
            LauncherSession.Clear();
            _currentBearerToken = string.Empty;
            LauncherLogger.Error("Login fehlgeschlagen", ex);
            PbProgress.Value = 0;
            LblStatus.Text = "Login fehlgeschlagen.";
            LblAccountInfo.Text = "Nicht eingeloggt.";
            ShowMessage(ex.Message, LauncherMessageType.Error);
            UpdateUiState();
        }
        finally
        {
            // ToggleLoginControls leaves the text boxes alone once logged in, so after success
            // they stay disabled as UpdateUiState set them; only the button is re-enabled.
            ToggleLoginControls(true);
        }
    }

    /// <summary>
    /// Needs both a session and a token. The three action buttons are disabled during the run; the
    /// finally block re-enables Login and lets UpdateUiState decide about Update and Play.
    /// </summary>
    private async void BtnUpdate_Click(object? sender, RoutedEventArgs e)
    {
        if (!LauncherSession.IsLoggedIn || string.IsNullOrWhiteSpace(_currentBearerToken))
        {
            ShowMessage("Bitte zuerst einloggen.", LauncherMessageType.Info);
            return;
        }

        try
        {
            HideMessage();
            BtnUpdate.IsEnabled = false;
            BtnLogin.IsEnabled = false;
            BtnPlay.IsEnabled = false;
            PbProgress.Value = 10;
            LblStatus.Text = "Prüfe Pfade ...";

            var installPath = await EnsureInstallPathAsync();
            if (string.IsNullOrWhiteSpace(installPath))
            {
                PbProgress.Value = 0;
                LblStatus.Text = "Installationsprüfung abgebrochen.";
                UpdateUiState();
                return;
            }

            LauncherRuntimeState.IsInstallationReady = true;
            PbProgress.Value = 25;
            // When the background check is still running, the wait on the semaphore inside
            // EnsurePatchStateLoadedAsync blocks this call until it finishes.
            LblStatus.Text = _isPreloadingPatchState ? "Warte auf Hintergrundprüfung ..." : "Prüfe Updates ...";

            // Without a forced refresh, a result already made by the background check for the same
            // folder is reused, with no second file check.
            await EnsurePatchStateLoadedAsync(installPath, false);
            if (_lastPatchCheckResult is null)
                throw new Exception("Dateiprüfung konnte nicht durchgeführt werden.");

            if (_lastPatchCheckResult.TotalFilesToDownload == 0)
            {
                PbProgress.Value = 100;
                LblStatus.Text = "Spiel ist aktuell.";
                ShowMessage("Alle Dateien sind aktuell.", LauncherMessageType.Success);
                UpdateUiState();
                return;
            }

            LblStatus.Text = $"{_lastPatchCheckResult.TotalFilesToDownload} Datei(en) werden aktualisiert ...";
            PbProgress.Value = 45;

            var filesToDownload = _lastPatchCheckResult.GetFilesToDownload();
            var downloadProgress = new Progress<PatchProgressInfo>(info =>
            {
                var percent = Math.Clamp(info.TotalPercent, 0, 100);
                PbProgress.Value = percent;
                LblStatus.Text = $"Lade {info.CurrentFileIndex}/{info.TotalFiles}: {info.FileName} ({percent}%)";
            });

            // Downloads with the cached manifest, so the file list and the manifest come from the
            // same check.
            await _patchService.DownloadFilesAsync(_currentManifest, installPath, _currentBearerToken, filesToDownload, downloadProgress);

            LblStatus.Text = "Prüfe aktualisierte Dateien ...";
            PbProgress.Value = 95;
            // The forced refresh fetches the manifest again and re-checks the disk, so the outcome
            // reflects what was actually written.
            await EnsurePatchStateLoadedAsync(installPath, true);

            if (_lastPatchCheckResult?.TotalFilesToDownload == 0)
            {
                LauncherRuntimeState.IsInstallationReady = true;
                PbProgress.Value = 100;
                LblStatus.Text = "Update abgeschlossen. Alles aktuell.";
                ShowMessage("Update erfolgreich abgeschlossen.", LauncherMessageType.Success);
            }
            else
            {
                LauncherRuntimeState.IsInstallationReady = false;
                LblStatus.Text = "Update unvollständig.";
                ShowMessage($"Nach dem Update fehlen noch {_lastPatchCheckResult?.TotalFilesToDownload ?? 0} Datei(en).", LauncherMessageType.Warning);
            }

            UpdateUiState();
        }
        catch (UnauthorizedAccessException ex)
        {
            await HandleExpiredSessionAsync(ex.Message);
        }
        catch (Exception ex)
        {
            LauncherRuntimeState.IsInstallationReady = false;
            PbProgress.Value = 0;
            LblStatus.Text = "Fehler beim Patchen.";
            ShowMessage(ex.Message, LauncherMessageType.Error);
            UpdateUiState();
        }
        finally
        {
            BtnLogin.IsEnabled = true;
            UpdateUiState();
        }
    }

    /// <summary>
    /// Only LauncherSession.IsLoggedIn is checked here. Before launching it always re-checks the
    /// files with a fresh manifest and repairs any files that are reported, then starts the game
    /// with the username, the session password and the configured server.
    /// </summary>
    private async void BtnPlay_Click(object? sender, RoutedEventArgs e)
    {
        if (!LauncherSession.IsLoggedIn)
        {
            ShowMessage("Bitte zuerst einloggen.", LauncherMessageType.Info);
            return;
        }

        var installPath = await EnsureInstallPathAsync();
        if (string.IsNullOrWhiteSpace(installPath))
            return;

        // A folder that IsInstallationValid rejects for the configured executable stops the launch
        // and marks the installation as not ready.
        if (!_installationService.IsInstallationValid(installPath, _config.ResolvedGameExe))
        {
            ShowMessage($"Spieldatei nicht gefunden: {_config.ResolvedGameExe}. Bitte zuerst updaten.", LauncherMessageType.Error);
            LauncherRuntimeState.IsInstallationReady = false;
            UpdateUiState();
            return;
        }

        try
        {
            BtnPlay.IsEnabled = false;
            BtnUpdate.IsEnabled = false;
            LblStatus.Text = "Prüfe Client-Dateien ...";
            PbProgress.Value = 5;

            // Forced refresh, so a cached "up to date" result cannot hide files changed since the
            // last check.
            await EnsurePatchStateLoadedAsync(installPath, true);

            if (_lastPatchCheckResult is not null && _lastPatchCheckResult.TotalFilesToDownload > 0)
            {
                var filesToDownload = _lastPatchCheckResult.GetFilesToDownload();
                LblStatus.Text = $"Repariere {filesToDownload.Count} Datei(en) vor dem Start ...";

                var repairProgress = new Progress<PatchProgressInfo>(info =>
                {
                    var percent = Math.Clamp(info.TotalPercent, 0, 100);
                    PbProgress.Value = percent;
                    LblStatus.Text = $"Repariere {info.CurrentFileIndex}/{info.TotalFiles}: {info.FileName} ({percent}%)";
                });

                await _patchService.DownloadFilesAsync(_currentManifest, installPath, _currentBearerToken, filesToDownload, repairProgress);
                await EnsurePatchStateLoadedAsync(installPath, true);
            }

            // Readiness reflects the check after the repair, and the launch is attempted
            // regardless of that value.
            LauncherRuntimeState.IsInstallationReady = _lastPatchCheckResult?.TotalFilesToDownload == 0;
            LblStatus.Text = "Spiel wird gestartet ...";
            PbProgress.Value = 100;

            await _gameLaunchService.LaunchAsync(
                installPath,
                _config.ResolvedGameExe,
                TxtUsername.Text ?? string.Empty,
                LauncherSession.Password,
                _config.GameServer);

            LauncherLogger.Info("Spiel erfolgreich gestartet.");
            ShowMessage("Spiel wurde gestartet.", LauncherMessageType.Success);
        }
        catch (UnauthorizedAccessException ex)
        {
            await HandleExpiredSessionAsync(ex.Message);
        }
        catch (Exception ex)
        {
            LauncherLogger.Error("Spielstart fehlgeschlagen", ex);
            LblStatus.Text = "Spielstart fehlgeschlagen.";
            ShowMessage($"Spiel konnte nicht gestartet werden: {ex.Message}", LauncherMessageType.Error);
        }
        finally
        {
            UpdateUiState();
        }
    }

    /// <summary>
    /// Cancelling the picker changes nothing. A new folder drops the cached manifest and result, is
    /// saved and registered, and triggers a background check when logged in.
    /// </summary>
    private async void BtnInstallPath_Click(object? sender, RoutedEventArgs e)
    {
        var selectedPath = await SelectFolderAsync("Bitte den Garnera-Installationsordner auswählen", LauncherRuntimeState.InstallPath);
        if (string.IsNullOrWhiteSpace(selectedPath))
            return;

        LauncherRuntimeState.InstallPath = selectedPath;
        _settings.InstallPath = selectedPath;
        _currentManifest = null;
        _lastPatchCheckResult = null;
        await _settingsService.SaveAsync(_settings);
        TryRegisterUoForCurrentUser(selectedPath);

        UpdatePathTextBoxes();
        UpdateUiState();

        if (LauncherSession.IsLoggedIn)
        {
            // If a background check is already running, this call returns at once; that check's
            // finally block sees the changed folder and starts a new check.
            StartBackgroundPatchCheck();
        }
    }

    /// <summary>
    /// Returns the configured folder when IsInstallPathConfigured accepts it and it exists;
    /// otherwise it asks for one and saves it. Returns null when the user cancels.
    /// </summary>
    private async Task<string?> EnsureInstallPathAsync()
    {
        var installPath = LauncherRuntimeState.InstallPath;

        if (!_installationService.IsInstallPathConfigured(installPath) || !Directory.Exists(installPath))
        {
            ShowMessage("Keine gültige Installation gefunden. Bitte Installationsordner wählen.", LauncherMessageType.Info);

            var selectedPath = await SelectFolderAsync("Bitte den Garnera-Installationsordner auswählen", installPath);
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                ShowMessage("Es wurde kein Installationsordner ausgewählt.", LauncherMessageType.Warning);
                return null;
            }

            LauncherRuntimeState.InstallPath = selectedPath;
            _settings.InstallPath = selectedPath;
            // The cache is not cleared here; EnsurePatchStateLoadedAsync compares folders, so a
            // result made for another folder is not reused.
            await _settingsService.SaveAsync(_settings);
            installPath = selectedPath;
            UpdatePathTextBoxes();
        }

        // Registration is attempted on every call, and its failures are ignored.
        if (!string.IsNullOrWhiteSpace(installPath))
            TryRegisterUoForCurrentUser(installPath);

        return installPath;
    }

    private async void LnkOpenLog_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the parent of LogDirectory: for a value ending in "logs/launcher" it opens
            // "logs". The fallback covers a root path, where GetDirectoryName returns null.
            var logFolder = Path.GetDirectoryName(LauncherLogger.LogDirectory) ?? LauncherLogger.LogDirectory;
            // Creating the folder first means the opener is always given a path that exists.
            Directory.CreateDirectory(logFolder);
            await OpenFolderAsync(logFolder);
        }
        catch (Exception ex)
        {
            LauncherLogger.Error("Log-Ordner konnte nicht geöffnet werden", ex);
            ShowMessage("Log-Ordner konnte nicht geöffnet werden.", LauncherMessageType.Error);
        }
    }

    /// <summary>
    /// Works synchronously and returns a completed task. On Windows the shell opens the folder;
    /// elsewhere the path goes through ArgumentList, so a path with spaces stays a single argument
    /// to open or xdg-open.
    /// </summary>
    private static Task OpenFolderAsync(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        else if (OperatingSystem.IsMacOS())
        {
            var startInfo = new ProcessStartInfo("open");
            startInfo.ArgumentList.Add(path);
            Process.Start(startInfo);
        }
        else
        {
            var startInfo = new ProcessStartInfo("xdg-open");
            startInfo.ArgumentList.Add(path);
            Process.Start(startInfo);
        }

        return Task.CompletedTask;
    }

    private async Task<string?> SelectFolderAsync(string title, string? initialDirectory)
    {
        IStorageFolder? suggestedStartFolder = null;

        // A start location is suggested only for a folder that exists; otherwise the picker
        // chooses its own.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            suggestedStartFolder = await StorageProvider.TryGetFolderFromPathAsync(initialDirectory);
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = suggestedStartFolder
        };

        IReadOnlyList<IStorageFolder> folders;
        try
        {
            folders = await StorageProvider.OpenFolderPickerAsync(options);
        }
        catch (ArgumentException)
        {
            // Avalonia's GTK picker throws this for a typed folder that does not exist; treated
            // as cancelled.
            return null;
        }

        // Single selection, so only the first entry matters; an empty list means the user
        // cancelled.
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Starts a fire-and-forget check on the thread pool for the folder current at call time. It
    /// returns early without a token or while another check runs, and only prompts for a folder
    /// when the current one is missing.
    /// </summary>
    private void StartBackgroundPatchCheck()
    {
        if (_isPreloadingPatchState || string.IsNullOrWhiteSpace(_currentBearerToken))
            return;

        var installPath = LauncherRuntimeState.InstallPath;
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            LblStatus.Text = "Bitte Installationsordner wählen.";
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Setting the flag makes the following UpdateUiState disable the Update button
                // until the finally block clears it.
                _isPreloadingPatchState = true;
                SafeUi(() =>
                {
                    LblStatus.Text = "Prüfe Updates im Hintergrund ...";
                    UpdateUiState();
                });

                await EnsurePatchStateLoadedAsync(installPath, false);

                // The result is read on the UI thread after the check; a null result means no
                // check result was produced.
                SafeUi(() =>
                {
                    if (_lastPatchCheckResult is null)
                    {
                        LblStatus.Text = "Updateprüfung nicht verfügbar.";
                    }
                    else if (_lastPatchCheckResult.TotalFilesToDownload == 0)
                    {
                        LauncherRuntimeState.IsInstallationReady = true;
                        LblStatus.Text = "Spiel ist aktuell.";
                    }
                    else
                    {
                        LauncherRuntimeState.IsInstallationReady = false;
                        LblStatus.Text = $"{_lastPatchCheckResult.TotalFilesToDownload} Update-Datei(en) gefunden.";
                    }
                    UpdateUiState();
                });
            }
            catch (UnauthorizedAccessException ex)
            {
                SafeUi(async () =>
                {
                    await HandleExpiredSessionAsync(ex.Message);
                });
            }
            catch
            {
                SafeUi(() =>
                {
                    LblStatus.Text = "Hintergrundprüfung fehlgeschlagen. Bitte manuell updaten.";
                    UpdateUiState();
                });
            }
            finally
            {
                _isPreloadingPatchState = false;
                SafeUi(() =>
                {
                    UpdateUiState();
                    // A folder picked while this check ran was skipped; check it now.
                    if (installPath != LauncherRuntimeState.InstallPath)
                        StartBackgroundPatchCheck();
                });
            }
        });
    }

    /// <summary>
    /// Serialises manifest loading and file checking between the background check and the button
    /// handlers, so only one check runs at a time. Without forceRefresh, a cached manifest and
    /// check result are reused as they are when they were made for the same folder. With
    /// forceRefresh, both are dropped and the manifest is fetched again with the current bearer
    /// token before the files are re-checked.
    /// </summary>
    private async Task EnsurePatchStateLoadedAsync(string installPath, bool forceRefresh)
    {
        await _patchStateSemaphore.WaitAsync();
        try
        {
            // Cache hit: with no forced refresh, both values present and the same folder, the call
            // returns without any network or disk work.
            if (!forceRefresh && _currentManifest is not null && _lastPatchCheckResult is not null && _lastPatchCheckInstallPath == installPath)
                return;

            if (forceRefresh)
            {
                _currentManifest = null;
                _lastPatchCheckResult = null;
            }

            // When only the folder changed, the existing manifest is kept and the files are
            // checked again against it.
            if (_currentManifest is null)
                _currentManifest = await _patchService.LoadManifestAsync(_currentBearerToken);

            _lastPatchCheckResult = await _patchService.CheckFilesAsync(_currentManifest, installPath);
            _lastPatchCheckInstallPath = installPath;
        }
        finally
        {
            // Releasing in finally means an exception, including UnauthorizedAccessException,
            // never leaves later callers waiting on the semaphore.
            _patchStateSemaphore.Release();
        }
    }

    private void ApplySettingsToRuntime()
    {
        LauncherRuntimeState.InstallPath = _settings.InstallPath;
        // Readiness comes from the stored folder and executable alone, without a login or a
        // manifest.
        LauncherRuntimeState.IsInstallationReady = _installationService.IsInstallationValid(_settings.InstallPath, _config.ResolvedGameExe);
    }

    private void UpdatePathTextBoxes()
    {
        TxtInstallPath.Text = LauncherRuntimeState.InstallPath;
    }

    /// <summary>
    /// Errors from the registration are swallowed, so a folder can be selected and used even when
    /// registration fails.
    /// </summary>
    private void TryRegisterUoForCurrentUser(string uoDataPath)
    {
        try
        {
            _installationService.RegisterUltimaOnlineForCurrentUser(uoDataPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the action at once on the UI thread; from any other thread it posts the action and
    /// returns without waiting for it.
    /// </summary>
    private void SafeUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    private void UpdateUiState()
    {
        // Either a session or a non-empty token counts as logged in, matching the checks in
        // BtnLogin_Click.
        var isLoggedIn = LauncherSession.IsLoggedIn || !string.IsNullOrWhiteSpace(_currentBearerToken);

        TxtUsername.IsEnabled = !isLoggedIn;
        TxtPassword.IsEnabled = !isLoggedIn;
        // Update stays disabled while the background check runs; Play also needs the readiness
        // flag.
        BtnUpdate.IsEnabled = isLoggedIn && !_isPreloadingPatchState;
        BtnPlay.IsEnabled = isLoggedIn && LauncherRuntimeState.IsInstallationReady;

        if (isLoggedIn)
        {
            BtnLogin.Content = "Ausloggen";
            BtnLogin.Classes.Remove("primary");
            // The Contains check keeps the class from being added a second time on repeated calls.
            if (!BtnLogin.Classes.Contains("danger"))
                BtnLogin.Classes.Add("danger");
        }
        else
        {
            BtnLogin.Content = "Einloggen";
            BtnLogin.Classes.Remove("danger");
            if (!BtnLogin.Classes.Contains("primary"))
                BtnLogin.Classes.Add("primary");
            LblAccountInfo.Text = "Nicht eingeloggt.";
        }
    }

    /// <summary>
    /// The text boxes are only toggled while logged out, so a finished login cannot re-enable them.
    /// </summary>
    private void ToggleLoginControls(bool enabled)
    {
        if (!LauncherSession.IsLoggedIn && string.IsNullOrWhiteSpace(_currentBearerToken))
        {
            TxtUsername.IsEnabled = enabled;
            TxtPassword.IsEnabled = enabled;
        }
        BtnLogin.IsEnabled = enabled;
    }

    private void ShowMessage(string message, LauncherMessageType type)
    {
        // Stopping first keeps the previous message's remaining time from hiding this one early.
        _messageTimer.Stop();
        LblMessage.Text = message;
        PnlMessage.IsVisible = true;

        // Every type auto-hides: success after 3 s, warning 4 s, error 6 s, and Info through the
        // default branch after 4 s with an orange background.
        switch (type)
        {
            case LauncherMessageType.Success:
                PnlMessage.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69));
                LblMessage.Foreground = Brushes.White;
                _messageTimer.Interval = TimeSpan.FromSeconds(3);
                _messageTimer.Start();
                break;
            case LauncherMessageType.Warning:
                PnlMessage.Background = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                LblMessage.Foreground = Brushes.Black;
                _messageTimer.Interval = TimeSpan.FromSeconds(4);
                _messageTimer.Start();
                break;
            case LauncherMessageType.Error:
                PnlMessage.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                LblMessage.Foreground = Brushes.White;
                _messageTimer.Interval = TimeSpan.FromSeconds(6);
                _messageTimer.Start();
                break;
            default:
                PnlMessage.Background = new SolidColorBrush(Color.FromRgb(255, 140, 0));
                LblMessage.Foreground = Brushes.White;
                _messageTimer.Interval = TimeSpan.FromSeconds(4);
                _messageTimer.Start();
                break;
        }
    }

    private void HideMessage()
    {
        _messageTimer.Stop();
        PnlMessage.IsVisible = false;
        LblMessage.Text = string.Empty;
    }

    /// <summary>
    /// Like a logout, but it shows the given reason as a warning and asks for a new login. Stored
    /// credentials are wiped so auto-login does not reuse the rejected token; LastUsername and the
    /// username text stay.
    /// </summary>
    private async Task HandleExpiredSessionAsync(string message)
    {
        LauncherSession.Clear();
        LauncherRuntimeState.IsInstallationReady = false;
        // Resets the runtime folder to the saved one, dropping any unsaved runtime value.
        LauncherRuntimeState.InstallPath = _settings.InstallPath;
        _currentBearerToken = string.Empty;
        _currentManifest = null;
        _lastPatchCheckResult = null;

        _settings.AutoLogin = false;
        _settings.EncryptedToken = string.Empty;
        _settings.EncryptedPassword = string.Empty;
        await _settingsService.SaveAsync(_settings);

        TxtPassword.Text = string.Empty;
        LblAccountInfo.Text = "Nicht eingeloggt.";
        LblStatus.Text = "Bitte erneut einloggen.";
        PbProgress.Value = 0;

        ShowMessage(message, LauncherMessageType.Warning);
        UpdateUiState();
    }

    private async Task PerformLogoutAsync()
    {
        // Names the user in the message, using the account, then LastUsername, then the word
        // "Benutzer" when both are missing.
        var previousUser = LauncherSession.Account?.Username;
        if (string.IsNullOrWhiteSpace(previousUser))
            previousUser = _settings.LastUsername;

        LauncherSession.Clear();
        LauncherRuntimeState.IsInstallationReady = false;
        LauncherRuntimeState.InstallPath = _settings.InstallPath;

        // Only the password box is cleared; the username stays for the next login.
        TxtPassword.Text = string.Empty;
        LblAccountInfo.Text = "Nicht eingeloggt.";
        LblStatus.Text = "Bitte einloggen.";
        PbProgress.Value = 0;

        _currentBearerToken = string.Empty;
        _currentManifest = null;
        _lastPatchCheckResult = null;

        _settings.AutoLogin = false;
        _settings.EncryptedToken = string.Empty;
        _settings.EncryptedPassword = string.Empty;
        await _settingsService.SaveAsync(_settings);

        ShowMessage($"{previousUser ?? "Benutzer"} wurde ausgeloggt.", LauncherMessageType.Info);
        UpdateUiState();
    }

    /// <summary>
    /// Picks the colour and auto-hide time in ShowMessage; Info has no case of its own and uses the
    /// default branch.
    /// </summary>
    private enum LauncherMessageType
    {
        Success,
        Warning,
        Error,
        Info
    }
}
