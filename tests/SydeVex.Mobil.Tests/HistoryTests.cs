/*
 * Seeds local history rows, then exercises the Bildirim Geçmişi page through the host and
 * SyncService.GetBildirimGecmisiPagedAsync directly. The checks cover paging, free-text and status
 * filters, deletion of failed rows, and how BildirimGecmisiItemVm turns raw status strings into
 * display text. Seed runs after the host starts and writes through the app's own context factory,
 * so page and service read the same rows.
 */
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Pages;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Tests;

public class HistoryTests
{
    /// <summary>
    /// Row i takes Statuses[i % 9]; over i = 1..45 each slot is used 5 times, so "Hata" and "3"
    /// together give 15 rows, "2" with "Tamamlandi" 10, and "0" with "Bekliyor" 10.
    /// </summary>
    static readonly string[] Statuses = ["Bekliyor", "1", "Sunucuda", "2", "Hata", "3", "0", "Tamamlandi", "Hata"];

    /// <summary>45 local history rows of firm 1 (and one of firm 2), newest first by id.</summary>
    static void Seed(ConsoleHost host)
    {
        using var db = host.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext();
        var start = new DateTime(2026, 11, 1, 8, 0, 0, DateTimeKind.Utc);
        // MalinKodNo = i % 3 + 1 gives 15 rows per product code, and OlusturmaTarihi rises with i.
        for (var i = 1; i <= 45; i++)
        {
            db.BildirimGecmisler.Add(new BildirimGecmisLocal
            {
                FirmaId = 1, ServerBildirimId = 1000 + i, UniqueId = "u" + i, SyncStatus = Statuses[i % Statuses.Length],
                BildirimTuru = 1, MalinKodNo = i % 3 + 1, MiktarBirimId = 1, MalinMiktari = i, MalinSatisFiyat = 10,
                KunyeNo = 987650000000 + i, OlusturmaTarihi = start.AddHours(i), CachedAtUtc = start,
                HataMesaji = Statuses[i % Statuses.Length] is "Hata" or "3" ? "Lisans süresi dolmuş." : null
            });
        }
        // A row of firm 2 that firm-1 queries must never count.
        db.BildirimGecmisler.Add(new BildirimGecmisLocal { FirmaId = 2, ServerBildirimId = 1, UniqueId = "x", SyncStatus = "Hata", MalinKodNo = 1, OlusturmaTarihi = start });
        // A local record sharing UniqueId "u7" with a history row carries the plate and counter
        // party, which the text filter then matches ("07abc", "ali", the TC).
        db.BildirimIslemKayitlari.Add(new BildirimIslemKaydiLocal { FirmaId = 1, UniqueId = "u7", IkinciKisiTcKimlikVergiNo = TestApp.KnownTc, IkinciKisiAdSoyad = "Ali Çelik", AracPlakaNo = "07ABC123", SyncStatus = SyncStatus.Sunucuda });
        db.SaveChanges();
    }

    /// <summary>
    /// Counts screen lines that show one of the three product labels, i.e. the history cards
    /// currently listed.
    /// </summary>
    static int Cards(string screen) => screen.Split('\n').Count(l => l.Contains("Label: Domates") || l.Contains("Label: Biber") || l.Contains("Label: Elma"));

    [Fact]
    public void History_Pages_Filter_Chips_Refresh_Detail_DeleteErrors()
    {
        using var host = TestApp.StartLoggedIn();
        Seed(host);
        var screen = host.Do("tap Bildirim Geçmişi");
        // 45 rows at 20 per page give 3 pages; the last page holds 45 − 40 = 5 cards.
        Assert.Contains("Sayfa 1/3 • 45 kayıt", screen);
        Assert.Equal(20, Cards(screen));
        Assert.Contains("Label: Lisans süresi dolmuş.", screen);  // the refresh on opening
        Assert.Contains("Tümü", screen);

        Assert.Contains("Sayfa 2/3 • 45 kayıt", host.Do("tap ▶"));
        Assert.Equal(5, Cards(host.Do("tap ▶")));
        Assert.Contains("Sayfa 2/3", host.Do("tap ◀"));

        Assert.Contains("Sayfa 1/1 • 1 kayıt", host.Do("type Künye 1007"));           // server id
        Assert.Contains("Sayfa 1/1 • 1 kayıt", host.Do("type Künye 987650000012"));   // künye
        Assert.Contains("Sayfa 1/1 • 15 kayıt", host.Do("type Künye biber"));         // product name
        Assert.Contains("Sayfa 1/1 • 1 kayıt", host.Do("type Künye 07abc"));          // plate of the local record
        // Typing an empty filter clears it before the status chips are tested.
        host.Do("type Künye ");

        // The Hata chip counts both "Hata" and "3" rows (15); the Tamamlandı chip, spelled with
        // dotless ı, still matches its 10 rows.
        screen = host.Do("tap Hata");
        Assert.Contains("Sayfa 1/1 • 15 kayıt", screen);
        // Checks that the chip directly before the Hata label carries the active style.
        Assert.Matches(@"\] Border: \(dokun\) \{StatusChipActive\}\n\[\d+\] Label: Hata", screen);
        Assert.Contains("Sayfa 1/1 • 10 kayıt", host.Do("tap Tamamlandı"));

        screen = host.Do("tap Biber");
        Assert.Contains("=== modal: BildirimDetayPopup", screen);
        Assert.Contains("Label UrunLabel: Biber", screen);
        Assert.Contains("Label StatusLabel: Tamamlandi", screen);
        Assert.DoesNotContain("modal", host.Do("tap Kapat"));

        host.Do("net off");
        Assert.Contains("Label: İnternet yok - SQLite gösteriliyor.", host.Do("tap 🔄"));

        host.Do("tap Tümü");
        // Deleting the 15 error rows leaves 30, which is 2 pages.
        Assert.Contains("Hata durumundaki bildirimler silinsin mi?", host.Do("tap Hatalıları Sil"));
        screen = host.Do("tap Sil");
        Assert.Contains("Label: 15 kayıt silindi.", screen);
        Assert.Contains("Sayfa 1/2 • 30 kayıt", screen);

        Assert.StartsWith("=== MainPage", host.Do("back"));
    }

    [Fact]
    public async Task Paging_ClampsThePage_AndCountsOnlyTheFirm()
    {
        using var host = TestApp.Start();
        Seed(host);
        var sync = host.Service<SyncService>();

        // Page 9 is clamped to the last page, 3, whose first item is 1005 because rows come newest
        // first (1005..1001).
        var last = await sync.GetBildirimGecmisiPagedAsync(1, 9, 20, null);
        Assert.Equal((3, 3, 45), (last.Page, last.TotalPages, last.TotalCount));
        Assert.Equal(5, last.Items.Count);
        Assert.Equal(1005, last.Items[0].ServerBildirimId);  // newest first

        // Page 0 and size 0 fall back to page 1 and size 20.
        var first = await sync.GetBildirimGecmisiPagedAsync(1, 0, 0, null);
        Assert.Equal((1, 20), (first.Page, first.PageSize));
        Assert.Equal(1045, first.Items[0].ServerBildirimId);

        // A firm with no rows still reports one page, a zero count and a message.
        var none = await sync.GetBildirimGecmisiPagedAsync(3, 1, 20, null);
        Assert.Equal((1, 0, "Henüz kayıt yok."), (none.TotalPages, none.TotalCount, none.Message));
    }

    [Fact]
    public async Task Filter_NumbersTextAndStatusNames()
    {
        using var host = TestApp.Start();
        Seed(host);
        var sync = host.Service<SyncService>();
        async Task<int> Count(string? filter, string? status = null) => (await sync.GetBildirimGecmisiPagedAsync(1, 1, 50, filter, status)).TotalCount;

        Assert.Equal(45, await Count("1"));                 // bildirim türü 1
        Assert.Equal(15, await Count("3"));                 // product code 3
        Assert.Equal(1, await Count("987650000040"));       // künye (a long)
        Assert.Equal(0, await Count("987650000099"));
        Assert.Equal(1, await Count("ali"));                // counter party of the local record
        Assert.Equal(1, await Count(TestApp.KnownTc));      // its TC: all digits, still a text field
        Assert.Equal(15, await Count("lisans"));            // error text
        Assert.Equal(10, await Count(null, "Tamamlandi"));  // "2" and "Tamamlandi"
        Assert.Equal(5, await Count(null, "2"));            // a number matches only itself
        Assert.Equal(10, await Count(null, "Bekliyor"));    // "0" and "Bekliyor"
        // "u1" matches u1 and u10..u19; of these, u1, u10 and u19 have status "1" (slot 1) and u11
        // has "Sunucuda" (slot 2), giving 4.
        Assert.Equal(4, await Count("u1", "Sunucuda"));     // unique id u1, u10…u19 that are "1" or "Sunucuda"
    }

    [Fact]
    public void StatusNormalisation_NumbersAndNames()
    {
        // Numeric codes 0–3 and null map to names while other numbers stay as they are; names are
        // matched ignoring case, surrounding spaces and the dotless ı, and unknown names pass
        // through unchanged.
        string Status(string? raw) => new BildirimGecmisiItemVm(new BildirimGecmisLocal { SyncStatus = raw }).StatusText;
        Assert.Equal(["Bekliyor", "Bekliyor", "Sunucuda", "Tamamlandi", "Hata", "7"], new[] { null, "0", "1", "2", "3", "7" }.Select(Status));
        Assert.Equal(["Tamamlandi", "Hata", "Sunucuda", "Yolda"], new[] { "Tamamlandı", " hata ", "SUNUCUDA", "Yolda" }.Select(Status));
    }
}
