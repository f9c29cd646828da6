/*
 * Keeps the token, account and password as process-wide statics. IsLoggedIn needs both a non-blank
 * token and a non-null account, and Clear resets all three.
 */
using RaldaLio.Models;

namespace RaldaLio;

public static class LauncherSession
{
    public static string Token { get; set; } = string.Empty;
    public static LauncherAccount? Account { get; set; }
    public static string Password { get; set; } = string.Empty;

    public static bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token) && Account != null;

    public static void Clear()
    {
        Token = string.Empty;
        Account = null;
        Password = string.Empty;
    }
}
