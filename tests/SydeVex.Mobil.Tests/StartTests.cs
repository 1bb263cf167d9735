/*
 * Checks a fresh start: the login page with its three controls, a new database with the expected
 * tables and no notifications, and the login form's checks. Those checks run in order: missing
 * email, then malformed email, then missing password.
 */
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;

namespace SydeVex.Mobil.Tests;

public class StartTests
{
    [Fact]
    public void Start_CreatesDatabase_ShowsLogin_AndChecksTheFields()
    {
        using var host = TestApp.Start();

        var screen = host.Screen();
        Assert.StartsWith("=== LoginPage (//LoginPage)", screen);
        Assert.Contains("Entry EmailEntry", screen);
        Assert.Contains("Entry PasswordEntry", screen);
        Assert.Contains("Button LoginButton", screen);

        using var db = host.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext();
        // Reads table names from SQLite's catalog; the Value alias lets SqlQueryRaw<string> map
        // the single column.
        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type='table'").ToList();
        foreach (var table in new[] { "Iller", "UrunCinsleri", "Kullanicilar", "BildirimIslemKayitlari", "BildirimGecmisler", "SyncMetalar" })
            Assert.Contains(table, tables);
        Assert.Equal(0, db.BildirimGecmisler.Count());

        Assert.Contains("ErrorLabel: E-posta adresi gerekli.", host.Do("tap LoginButton"));
        host.Do("type EmailEntry ali");
        Assert.Contains("ErrorLabel: Geçerli bir e-posta adresi girin. (örn: kullanici@firma)", host.Do("tap LoginButton"));
        host.Do("type EmailEntry ali@anadolu");
        // Once the email is valid, the empty password is reported next.
        Assert.Contains("ErrorLabel: Şifre gerekli.", host.Do("tap LoginButton"));
    }
}
