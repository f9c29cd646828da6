/*
 * Holds the chosen install path and a readiness flag as process-wide statics that any caller can
 * read. ClearInstallationState resets both together.
 */
namespace RaldaLio;

/// <summary>
/// Ephemerer Laufzeit-Zustand — wird nicht persistiert.
/// </summary>
public static class LauncherRuntimeState
{
    public static string InstallPath { get; set; } = string.Empty;
    public static bool IsInstallationReady { get; set; }

    public static void ClearInstallationState()
    {
        InstallPath = string.Empty;
        IsInstallationReady = false;
    }
}
