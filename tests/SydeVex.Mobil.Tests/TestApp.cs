using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using SydeVex.ApiServer;
using SydeVex.Mobil;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeVex.Mobil.Tests;

/// <summary>
/// Starts the app as the phone does, on the console host, against the portal API stand-in on loopback.
/// One process holds one app's static state (as on a phone), so every test uses the same data folder,
/// emptied before each start, and the first app of the run is created once here.
/// </summary>
public static class TestApp
{
    public const string User = "mehmet@anadolu";
    public const string Password = "Sifre123";
    public const string KnownTc = "18452306762";     // Ali Çelik, firm 1
    public const string UnknownTc = "21648035728";   // valid, no producer

    static readonly WebApplication Server;
    /// <summary>
    /// The process id keeps separate test runs from sharing or deleting each other's folder.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "sydevex-tests-" + Environment.ProcessId);
    public static readonly string ApiUrl;

    static TestApp()
    {
        // Port 0 lets the system pick a free port; the real address is known only after
        // StartAsync.
        Server = ApiServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        Server.StartAsync().GetAwaiter().GetResult();
        ApiUrl = Server.Urls.First() + "/api/mobile/";
        // The app reads these variables when it is created, so they are set before the first
        // CreateMauiApp.
        Environment.SetEnvironmentVariable("SYDEVEX_DATA_DIR", DataDir);
        Environment.SetEnvironmentVariable("SYDEVEX_API_URL", ApiUrl);
        // This first app serves MauiProgram's connectivity handler for the whole run: give it the server now.
        MauiProgram.CreateMauiApp().Services.GetService(typeof(Services.ApiService));
    }

    /// <summary>Starts the app; keepData keeps the data folder of the previous start (a restart).</summary>
    public static ConsoleHost Start(bool keepData = false, string? apiUrl = null)
    {
        // Set on every start so that an apiUrl given to one test does not carry over to the next.
        Environment.SetEnvironmentVariable("SYDEVEX_API_URL", apiUrl ?? ApiUrl);
        if (!keepData)
        {
            // Pooled SQLite connections keep the database file open; they are closed first so the
            // folder can be deleted.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }
        // Static state left by the previous test is reset: network on, no queued photo, start-up
        // sync not yet run.
        Connectivity.SetNetworkAccess(NetworkAccess.Internet);
        MediaPicker.NextPhoto = null;
        MainPage.ResetStartupSync();
        return ConsoleHost.Start(MauiProgram.CreateMauiApp);
    }

    /// <summary>Logs in online and closes the welcome overlay (full and firm sync run on the way).</summary>
    public static ConsoleHost StartLoggedIn()
    {
        var host = Start();
        host.Do($"type EmailEntry {User}");
        host.Do($"type PasswordEntry {Password}");
        var screen = host.Do("tap LoginButton");
        // The welcome overlay shows only after a successful login, so this fails early if login
        // broke.
        Assert.Contains("Başlayalım", screen);
        host.Do("tap Başlayalım");
        return host;
    }

    /// <summary>Waits (a few seconds at most) until the screen holds the text.</summary>
    public static string WaitFor(this ConsoleHost host, string text)
    {
        var screen = host.Screen();
        // At most 100 rounds of 50 ms, about five seconds, before the last screen is returned as
        // it is.
        for (var i = 0; i < 100 && !screen.Contains(text); i++)
        {
            Thread.Sleep(50);
            host.Ui.WaitSettled();
            screen = host.Screen();
        }
        return screen;
    }

    public static T Service<T>(this ConsoleHost host) where T : notnull =>
        (T)host.App.Services.GetService(typeof(T))!;

    /// <summary>The number shown before the first element whose line holds the text, as "[n]".</summary>
    public static string Row(string screen, string text) =>
        Regex.Match(screen, @"^(\[\d+\])[^\n]*" + Regex.Escape(text), RegexOptions.Multiline).Groups[1].Value;
}
