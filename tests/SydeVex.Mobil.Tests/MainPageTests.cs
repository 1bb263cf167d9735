/*
 * Drives the app through the console host to check the main page after an online login: the
 * welcome overlay, the licence notice, the start-up sync records, the recent-notification list and
 * navigation. It then restarts twice over the same data folder. Metas reads the sync metadata
 * straight from SQLite so that sync times can be compared across restarts. The restarts rely on
 * keepData: true leaving the previous database in place. The last start is made to fail by
 * dropping a table, so the start-up error path shows.
 */
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Tests;

public class MainPageTests
{
    /// <summary>
    /// Opens a fresh context on each call with no tracking, so every read sees the current rows.
    /// Ordering by SyncType puts "FirmaSync" before "FullSync", which the [0] and [1] indexes below
    /// rely on.
    /// </summary>
    static List<SyncMeta> Metas(ConsoleHost host)
    {
        using var db = host.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext();
        return db.SyncMetalar.AsNoTracking().OrderBy(x => x.SyncType).ToList();
    }

    [Fact]
    public void MainPage_StartupSync_Welcome_Licence_Recent_Navigation()
    {
        List<SyncMeta> before;
        using (var host = TestApp.Start())
        {
            host.Do($"type EmailEntry {TestApp.User}");
            host.Do($"type PasswordEntry {TestApp.Password}");
            var screen = host.Do("tap LoginButton");
            Assert.StartsWith("=== MainPage (//MainPage)", screen);
            Assert.Matches(@"Label: Hoş Geldiniz\n\[\d+\] Label: Anadolu Tarım Ürünleri Ltd\. Şti\.\n\[\d+\] Button: \[Başlayalım\]", screen);
            Assert.Contains("jaltazo_firma_logo_1.bin", screen);
            Assert.Contains("Lisans Bitti! Lütfen destek ekipleri ile iletişime geçip lisansınızı aktif hale getiriniz.", screen);
            // After login exactly these two sync records exist, and no automatic sync is left
            // pending.
            Assert.Equal(["FirmaSync", "FullSync"], Metas(host).Select(x => x.SyncType));
            Assert.False(host.Service<ApiService>().IsAutoSyncPendingAsync().Result);

            screen = host.Do("tap Başlayalım");
            Assert.DoesNotContain("Başlayalım", screen);
            Assert.Contains("Label: Henüz bildirim yok", screen);
            // The last-sync label shows the newest LastSyncDate in local time, formatted
            // dd.MM.yyyy HH:mm.
            Assert.Contains("Label: " + Metas(host).Max(x => x.LastSyncDate).ToLocalTime().ToString("dd.MM.yyyy HH:mm"), screen);

            Assert.StartsWith("=== BildirimPage", host.Do("tap Yeni Bildirim"));
            host.Do("back");
            Assert.StartsWith("=== BildirimGecmisiPage", host.Do("tap Bildirim Geçmişi"));
            host.Do("back");
            Assert.StartsWith("=== BildirimGecmisiPage", host.Do("tap Tümünü Gör"));
            host.Do("back");

            using (var db = host.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext())
            {
                // Adds seven failed rows whose MalinKodNo alternates (i % 2 + 1 gives 2, 1, 2, …)
                // and whose creation times rise one minute apart.
                for (var i = 1; i <= 7; i++)
                    db.BildirimGecmisler.Add(new BildirimGecmisLocal { FirmaId = 1, ServerBildirimId = i, MalinKodNo = i % 2 + 1, SyncStatus = "Hata", MalinMiktari = i, OlusturmaTarihi = DateTime.UtcNow.AddMinutes(i) });
                db.SaveChanges();
            }
            // Leaving the tab and coming back makes the main page pick up rows written directly to
            // the database.
            host.Do("tab Ayarlar");
            screen = host.Do("tab Anasayfa");
            // Only five of the seven rows end up as product label lines, so the recent list stops
            // at five entries.
            Assert.Equal(5, screen.Split('\n').Count(l => l.EndsWith("Label: Domates") || l.EndsWith("Label: Biber")));
            Assert.DoesNotContain("Henüz bildirim yok", screen);

            // A start-up that stopped after full sync keeps its stage: the next one runs only firm sync.
            before = Metas(host);
            host.Service<ApiService>().SetAutoSyncStageAsync("firma").Wait();
        }

        using (var restarted = TestApp.Start(keepData: true))
        {
            // The welcome overlay appears again on the restarted app.
            Assert.Contains("Button: [Başlayalım]", restarted.Screen());
            var after = Metas(restarted);
            // before was read just before the stage was set. An unchanged FullSync date therefore
            // shows full sync was skipped, while the FirmaSync date moved on.
            Assert.Equal(before[1].LastSyncDate, after[1].LastSyncDate);  // FullSync
            Assert.True(after[0].LastSyncDate > before[0].LastSyncDate);   // FirmaSync
            restarted.Do("tap Başlayalım");

            // A start-up sync that throws lifts its overlay and shows the error.
            restarted.Service<ApiService>().SetAutoSyncStageAsync("firma").Wait();
            using var db = restarted.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext();
            // Without Depolar, the firm sync of the next start-up throws SQLite's "no such table"
            // error.
            db.Database.ExecuteSqlRaw("DROP TABLE Depolar");
        }

        using var failed = TestApp.Start(keepData: true);
        var failedScreen = failed.Screen();
        // The loading text is gone even though the sync threw, so the overlay was lifted.
        Assert.DoesNotContain("Firma verileri indiriliyor...", failedScreen);
        Assert.Contains("no such table: Depolar", failedScreen);
        // Tamam closes the error dialog.
        Assert.DoesNotContain("modal", failed.Do("tap Tamam"));
    }
}
