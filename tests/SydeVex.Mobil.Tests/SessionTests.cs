/*
 * Covers login and session handling through the console host. The tests include online login with
 * a wrong and then the right password, and offline login checked against users stored by an
 * earlier sync. They also cover falling back to offline when the API port cannot be reached, and
 * resuming or dropping a stored session on restart. The rest checks confirmation dialogs, the
 * global dialog for unobserved task faults, and tab switching. Tests that restart pass keepData:
 * true so the previous host's database carries over.
 */
using Microsoft.Maui.Storage;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Tests;

public class SessionTests
{
    [Fact]
    public void OnlineLogin_ShowsTheServersMessage_ThenOpensMainPage()
    {
        using var host = TestApp.Start();
        host.Do($"type EmailEntry {TestApp.User}");
        host.Do("type PasswordEntry yanlis");
        // The online rejection text differs from the offline one checked in
        // OfflineLogin_UsesTheSyncedUsers.
        Assert.Contains("ErrorLabel: E-posta veya şifre hatalı.", host.Do("tap LoginButton"));

        host.Do($"type PasswordEntry {TestApp.Password}");
        var screen = host.Do("tap LoginButton");
        Assert.StartsWith("=== MainPage (//MainPage)", screen);
        Assert.True(host.Service<ApiService>().HasValidOnlineSessionAsync().Result);
    }

    [Fact]
    public void OfflineLogin_UsesTheSyncedUsers()
    {
        // StartLoggedIn ran the full and firm syncs, which fill the local user table used by the
        // offline checks.
        using (var first = TestApp.StartLoggedIn())
        {
            first.Do("tab Ayarlar");
            first.Do("tap OTURUMU KAPAT");
            Assert.StartsWith("=== LoginPage", first.Do("tap Evet"));
            // From here, login cannot reach the server, so each attempt takes the offline path.
            first.Do("net off");
            first.Do("type EmailEntry kimse@anadolu");
            first.Do($"type PasswordEntry {TestApp.Password}");
            Assert.Contains("Offline giriş için kullanıcı bulunamadı.", first.Do("tap LoginButton"));
            first.Do($"type EmailEntry {TestApp.User}");
            first.Do("type PasswordEntry yanlis");
            Assert.Contains("ErrorLabel: Şifre veya email hatalı.", first.Do("tap LoginButton"));
            // Only the email changes here, so the password field still holds the wrong one.
            first.Do("type EmailEntry pasif@anadolu");
            Assert.Contains("ErrorLabel: Kullanıcı aktif değil.", first.Do("tap LoginButton"));
            first.Do($"type EmailEntry {TestApp.User}");
            first.Do($"type PasswordEntry {TestApp.Password}");
            Assert.StartsWith("=== MainPage", first.Do("tap LoginButton"));
            Assert.True(first.Service<ApiService>().HasValidOfflineSessionAsync().Result);
            first.Do("tab Ayarlar");
            first.Do("tap OTURUMU KAPAT");
            // Logging out first makes the next start open on the login page, where the entries are
            // typed.
            first.Do("tap Evet");
        }

        // The server cannot be reached: the online attempt falls back to the offline path.
        using var host = TestApp.Start(keepData: true, apiUrl: "http://127.0.0.1:1/api/mobile/");
        host.Do($"type EmailEntry {TestApp.User}");
        host.Do($"type PasswordEntry {TestApp.Password}");
        // Start set the network to Internet, so the offline path here comes from the failed
        // request, not from the connectivity state.
        Assert.StartsWith("=== MainPage", host.Do("tap LoginButton"));
    }

    [Fact]
    public void Restart_ResumesAValidSession_AndDropsAnExpiredOne()
    {
        // Logs in and disposes at once; the stored session is what the next start finds.
        using (TestApp.StartLoggedIn()) { }
        using (var resumed = TestApp.Start(keepData: true))
            Assert.StartsWith("=== MainPage", resumed.Screen());

        // Builds a token payload whose exp claim lies five minutes in the past, base64-encoded
        // with the padding trimmed.
        var expired = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{{\"sub\":\"1\",\"exp\":{expired}}}")).TrimEnd('=');
        // Overwrites the stored token; the start-up check is expected to judge it by the payload's
        // exp.
        SecureStorage.SetAsync("jaltazo_jwt_token", $"e30.{payload}.x").Wait();
        using var host = TestApp.Start(keepData: true);
        Assert.StartsWith("=== LoginPage", host.Screen());
        // The expired token is deleted, not just ignored.
        Assert.Null(SecureStorage.GetAsync("jaltazo_jwt_token").Result);
    }

    [Fact]
    public void Dialogs_OkCancelBack_AndTheGlobalErrorDialog()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tab Ayarlar");
        var screen = host.Do("tap OTURUMU KAPAT");
        // Logout asks first through a modal ThemedDialogPage.
        Assert.Contains("=== modal: ThemedDialogPage", screen);
        Assert.Contains("Oturumu kapatmak istediğinize emin misiniz?", screen);
        // Answering Hayır closes the dialog and keeps the session.
        Assert.DoesNotContain("modal", host.Do("tap Hayır"));
        Assert.True(host.Service<ApiService>().HasValidOnlineSessionAsync().Result);

        // The back button answers the dialog with "cancel" and closes it.
        host.Do("tap OTURUMU KAPAT");
        Assert.DoesNotContain("modal", host.Do("back"));
        Assert.True(host.Service<ApiService>().HasValidOnlineSessionAsync().Result);

        // An app with no window yet shows no dialog: a confirmation is not taken as a yes.
        var app = Microsoft.Maui.Controls.Application.Current;
        // Constructing an App makes it Application.Current with no window. The finally puts the
        // host's app back so the later steps still drive it.
        try { _ = new App(); Assert.False(host.Service<DialogService>().ConfirmAsync("Çıkış", "Emin misiniz?").Result); }
        finally { Microsoft.Maui.Controls.Application.Current = app; }

        // Leaves a task faulted with no one observing its exception.
        LeaveUnobservedFault();
        // UnobservedTaskException fires only once the faulted task is finalized. GC is therefore
        // forced, up to 20 rounds, until the dialog shows.
        for (var i = 0; i < 20 && !screen.Contains("Arka plan hatası"); i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            screen = host.Do("show");
        }
        Assert.Contains("Arka plan hatası:", screen);
        Assert.Contains("kayıp görev", screen);
        // Every App created in this process listens; each shows its dialog in turn.
        for (var i = 0; i < 20 && screen.Contains("modal"); i++) screen = host.Do("tap Tamam");
        Assert.DoesNotContain("modal", screen);
    }

    /// <summary>
    /// Keeps the task reference inside its own frame so nothing in the test method holds it and it
    /// can be collected.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void LeaveUnobservedFault() => ((IAsyncResult)Task.Run(() => throw new InvalidOperationException("kayıp görev"))).AsyncWaitHandle.WaitOne();

    [Fact]
    public void Tabs_SwitchBetweenTheMainPages()
    {
        using var host = TestApp.StartLoggedIn();
        Assert.StartsWith("=== SyncPage (//SyncPage)", host.Do("tab Senkronizasyon"));
        Assert.StartsWith("=== SettingsPage (//SettingsPage)", host.Do("tab Ayarlar"));
        var screen = host.Do("tab Anasayfa");
        Assert.StartsWith("=== MainPage (//MainPage)", screen);
        // The selected tab is shown in brackets.
        Assert.Contains("Sekmeler: [Anasayfa] | Senkronizasyon | Ayarlar", screen);
    }
}
