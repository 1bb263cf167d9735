/*
 * Exercises the sync and settings tabs after StartLoggedIn, which begins from an emptied data
 * folder each time. It covers the row counts and success dialogs of full and firm sync, and a full
 * sync that fails after the stored secret key is replaced. On the settings page it checks the
 * profile, the licence status, the dark mode switch, the support button, the offline licence text
 * and logout.
 */
using Microsoft.Maui.Storage;

namespace SydeVex.Mobil.Tests;

public class SyncAndSettingsTests
{
    [Fact]
    public void FullSync_FillsSqlite_AndAFailingServerShowsTheError()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tab Senkronizasyon");
        var screen = host.Do("tap Full Sync Yap");
        Assert.Contains("Full sync tamamlandı", screen);
        Assert.Contains("İller: 3", screen);
        Assert.Contains("Ürün Cinsleri: 12", screen);
        Assert.Contains("Full Sync başarıyla tamamlandı.", screen);
        host.Do("tap Tamam");

        // With the stored key replaced, the next full sync ends in the session-ended dialog
        // instead of the counts.
        SecureStorage.SetAsync("jaltazo_secret_key", "gecersiz").Wait();
        screen = host.Do("tap Full Sync Yap");
        Assert.Contains("=== modal: ThemedDialogPage", screen);
        Assert.Contains("Oturum sonlandırıldı. Lütfen tekrar giriş yapın.", screen);
        Assert.DoesNotContain("modal", host.Do("tap Tamam"));
    }

    [Fact]
    public void FirmSync_FillsTheFirmsData()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tab Senkronizasyon");
        var screen = host.Do("tap Firma Sync Yap");
        Assert.Contains("Üreticiler: 3", screen);
        Assert.Contains("Depolar: 2", screen);
        Assert.Contains("Kullanıcılar: 2", screen);
        Assert.Contains("Firma Sync başarıyla tamamlandı.", screen);
        Assert.DoesNotContain("modal", host.Do("tap Tamam"));
    }

    [Fact]
    public void Settings_Profile_Licence_DarkMode_Support_Logout()
    {
        using var host = TestApp.StartLoggedIn();
        var screen = host.Do("tab Ayarlar");
        Assert.Contains("FirmaNameLabel: Anadolu Tarım Ürünleri Ltd. Şti.", screen);
        Assert.Contains("UserNameLabel: Mehmet Yılmaz", screen);
        Assert.Contains("UserEmailLabel: mehmet@anadolu", screen);
        Assert.Contains("LicenseStatusLabel: SÜRESİ DOLDU", screen);

        screen = host.Do("toggle DarkModeSwitch");
        Assert.Contains("tema: Dark", screen);
        // The switch state is stored in Preferences as 1; the -1 default separates a missing key
        // from a stored value.
        Assert.Equal(1, Preferences.Get("app_dark_mode_v2", -1));

        // Tapping the support button reports the browser launch on the console screen.
        Assert.Contains("Tarayıcı açıldı: https://wa.me/905000000000", host.Do("tap Bağlan"));

        // Switching tabs while offline reloads Settings, whose licence check then cannot reach the
        // server.
        host.Do("net off");
        host.Do("tab Anasayfa");
        Assert.Contains("ExpireDateLabel: Durum kontrol edilemedi (Offline)", host.Do("tab Ayarlar"));

        host.Do("tap OTURUMU KAPAT");
        Assert.StartsWith("=== LoginPage", host.Do("tap Evet"));
        // Logout also clears the stored firm id.
        Assert.Null(SecureStorage.GetAsync("jaltazo_firma_id").Result);
    }
}
