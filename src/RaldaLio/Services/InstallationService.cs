/*
 * Answers simple questions about an install folder: whether it is configured, exists, is empty or
 * holds the game binary. On Windows only, it also records the UO data folder in the registry.
 * Per-user keys must succeed or the call throws; machine-wide keys are attempted and silently
 * skipped on failure.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RaldaLio.Services;

public class InstallationService
{
    public bool IsInstallPathConfigured(string installPath)
    {
        return !string.IsNullOrWhiteSpace(installPath);
    }

    public bool DirectoryExists(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
    }

    public bool IsInstallationValid(string installPath, string gameExecutableName)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            return false;
        }

        var gameExePath = Path.Combine(installPath, gameExecutableName);

        return File.Exists(gameExePath);
    }

    /// <summary>
    /// A missing folder counts as empty, and so does a blank path, because Directory.Exists returns
    /// false for it.
    /// </summary>
    public bool IsDirectoryEmpty(string installPath)
    {
        if (!Directory.Exists(installPath))
        {
            return true;
        }

        return !Directory.EnumerateFileSystemEntries(installPath).Any();
    }

    /// <summary>
    /// This only combines the two parts. Unlike IsInstallationValid, it does not check whether the
    /// file exists.
    /// </summary>
    public string GetGameExecutablePath(string installPath, string gameExecutableName)
    {
        return Path.Combine(installPath, gameExecutableName);
    }

    /// <summary>
    /// Setzt die Origin-Registry-Keys für die Erkennung des UO-Datenordners.
    /// </summary>
    public void RegisterUltimaOnlineForCurrentUser(string uoDataPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The check comes after the platform test, so non-Windows callers get no exception even
        // for a bad path.
        if (string.IsNullOrWhiteSpace(uoDataPath) || !Directory.Exists(uoDataPath))
        {
            throw new DirectoryNotFoundException("UO-Datenordner wurde nicht gefunden: " + uoDataPath);
        }

        // CurrentUser benötigt keine Administratorrechte.
        WriteUoRegistryKey(Registry.CurrentUser, @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0", uoDataPath);
        // Both the plain and the WOW6432Node key are written, so 32-bit and 64-bit registry views
        // find the same values.
        WriteUoRegistryKey(Registry.CurrentUser, @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0", uoDataPath);

        // Best effort: falls der Launcher zufällig bereits als Administrator läuft,
        // wird zusätzlich der systemweite Eintrag angelegt.
        TryWriteLocalMachineUoKeys(uoDataPath);
    }

    [SupportedOSPlatform("windows")]
    private static void TryWriteLocalMachineUoKeys(string uoDataPath)
    {
        try
        {
            WriteUoRegistryKey(Registry.LocalMachine, @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0", uoDataPath);
            WriteUoRegistryKey(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0", uoDataPath);
        }
        catch
        {
            // Kein Adminrecht oder HKLM nicht beschreibbar.
        }
    }

    [SupportedOSPlatform("windows")]
    private static void WriteUoRegistryKey(RegistryKey root, string keyName, string uoDataPath)
    {
        // CreateSubKey opens the key if it already exists, so repeated calls overwrite the values
        // in place.
        using var key = root.CreateSubKey(keyName, writable: true);
        if (key == null)
        {
            throw new InvalidOperationException("Registry-Key konnte nicht erstellt werden: " + keyName);
        }

        var clientExe = Path.Combine(uoDataPath, "client.exe");
        var uoExe = Path.Combine(uoDataPath, "uo.exe");
        var uopatchExe = Path.Combine(uoDataPath, "uopatch.exe");

        // Each path value falls back to the folder itself when its file is missing, and
        // StartExePath tries uo.exe, then client.exe, then the folder. For example, a folder
        // holding only client.exe gets that file for ExePath and StartExePath, and the folder for
        // PatchExePath.
        key.SetValue("ExePath", File.Exists(clientExe) ? clientExe : uoDataPath, RegistryValueKind.String);
        key.SetValue("InstCDPath", uoDataPath, RegistryValueKind.String);
        key.SetValue("PatchExePath", File.Exists(uopatchExe) ? uopatchExe : uoDataPath, RegistryValueKind.String);
        key.SetValue("StartExePath", File.Exists(uoExe) ? uoExe : (File.Exists(clientExe) ? clientExe : uoDataPath), RegistryValueKind.String);
        key.SetValue("Upgraded", "Yes", RegistryValueKind.String);
    }
}
