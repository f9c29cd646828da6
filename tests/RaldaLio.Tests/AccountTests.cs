using Avalonia.Headless.XUnit;
using RaldaLio.Models;
using RaldaLio.Services;

namespace RaldaLio.Tests;

/// <summary>
/// Each test starts its own server and launcher window and closes the window at the end.
/// </summary>
public class AccountTests
{
    [AvaloniaFact]
    public async Task Login_StoresEncryptedCredentials()
    {
        await using var server = await TestServer.StartAsync();
        var window = await TestEnvironment.OpenLauncherAsync(server);
        await window.WaitForAsync("LblStatus", "Bitte einloggen.");

        await window.LoginAsync();

        var settings = TestEnvironment.SavedSettings();
        Assert.Equal("spieler", settings.LastUsername);
        Assert.True(settings.AutoLogin);
        // The stored token must decrypt to the session token but must not equal it in plain form.
        Assert.Equal(LauncherSession.Token, new TokenProtectionService().Unprotect(settings.EncryptedToken));
        Assert.NotEqual(LauncherSession.Token, settings.EncryptedToken);
        Assert.Equal("geheim", new TokenProtectionService().Unprotect(settings.EncryptedPassword));
        window.Close();
    }

    /// <summary>
    /// A refused login must leave no session and AutoLogin switched off. The inactive case shows
    /// the server's status text in the message.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("", "geheim", "Bitte Username eingeben.")]
    [InlineData("spieler", "", "Bitte Passwort eingeben.")]
    [InlineData("spieler", "falsch", "Zugangsdaten sind nicht korrekt.")]
    [InlineData("gesperrt", "geheim", "Dieser Account ist gesperrt.")]
    [InlineData("inaktiv", "geheim", "Accountstatus ist nicht aktiv: inactive")]
    public async Task Login_Refused(string username, string password, string message)
    {
        await using var server = await TestServer.StartAsync();
        var window = await TestEnvironment.OpenLauncherAsync(server);
        await window.WaitForAsync("LblStatus", "Bitte einloggen.");

        window.Type("TxtUsername", username);
        window.Type("TxtPassword", password);
        window.Click("BtnLogin");

        await window.WaitForAsync("LblMessage", message);
        Assert.False(LauncherSession.IsLoggedIn);
        Assert.False(TestEnvironment.SavedSettings().AutoLogin);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AutoLogin_UsesTheStoredToken()
    {
        await using var server = await TestServer.StartAsync();
        var first = await TestEnvironment.OpenLauncherAsync(server);
        await first.WaitForAsync("LblStatus", "Bitte einloggen.");
        await first.LoginAsync();
        first.Close();
        var stored = TestEnvironment.SavedSettings();

        // The second window gets only what the first one saved, so auto login must work from the
        // persisted settings alone. The password box is refilled too.
        var window = await TestEnvironment.OpenLauncherAsync(server, stored);

        await window.WaitForAsync("LblAccountInfo", "Automatisch eingeloggt als: spieler");
        Assert.True(LauncherSession.IsLoggedIn);
        Assert.Equal("geheim", window.Text("TxtPassword"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AutoLogin_UnreadableToken_IsClearedWithWarning()
    {
        await using var server = await TestServer.StartAsync();
        var stored = new LauncherSettings
        {
            LastUsername = "spieler",
            AutoLogin = true,
            EncryptedToken = Convert.ToBase64String(new byte[64])
        };

        var window = await TestEnvironment.OpenLauncherAsync(server, stored);

        await window.WaitForAsync("LblStatus", "Gespeicherter Login konnte nicht geladen werden.");
        Assert.Equal("Gespeicherter Login war ungültig. Bitte erneut einloggen.", window.Text("LblMessage"));
        var settings = TestEnvironment.SavedSettings();
        Assert.False(settings.AutoLogin);
        Assert.Equal(string.Empty, settings.EncryptedToken);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Logout_ClearsSessionAndStoredCredentials()
    {
        await using var server = await TestServer.StartAsync();
        var window = await TestEnvironment.OpenLauncherAsync(server);
        await window.WaitForAsync("LblStatus", "Bitte einloggen.");
        await window.LoginAsync();

        // While logged in, the same button logs out.
        window.Click("BtnLogin");

        await window.WaitForAsync("LblMessage", "spieler wurde ausgeloggt.");
        Assert.False(LauncherSession.IsLoggedIn);
        var settings = TestEnvironment.SavedSettings();
        Assert.False(settings.AutoLogin);
        Assert.Equal(string.Empty, settings.EncryptedToken);
        Assert.Equal(string.Empty, settings.EncryptedPassword);
        window.Close();
    }
}
