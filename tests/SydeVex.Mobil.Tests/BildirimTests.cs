/*
 * Drives the app through a text-command host ("tap", "type", "net", "photo") and checks both the
 * rendered screen text and the rows written to the local database. The tests cover several flows:
 * sending a filled notification online and offline, looking up the counter party by TC and
 * offering registration, reading an ID card from a photo, resending a queued record when the
 * network returns, and the order of required-field checks. Each test starts its own logged-in host
 * and disposes it with `using`, so no state is shared between tests except the image files under
 * DataFolder.
 */
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;

namespace SydeVex.Mobil.Tests;

public class BildirimTests
{
    /// <summary>
    /// Folder of ID-card images copied beside the test assembly; the scan test points the host's
    /// "photo" command at files in it.
    /// </summary>
    static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>Opens the form from MainPage and fills every required field with a known producer.</summary>
    static ConsoleHost OpenFilledForm(bool online = true)
    {
        var host = TestApp.StartLoggedIn();
        // The network is cut before the form is opened, so both the filling and the later send
        // happen offline.
        if (!online) host.Do("net off");
        host.Do("tap Yeni Bildirim");
        // Each pair is applied as two taps, first the picker to open it and then the row to
        // choose, in the order listed here.
        foreach (var (picker, row) in new[]
        {
            ("KisiSifatPicker", "Komisyoncu"), ("UrunPicker", "Domates"), ("UrunCinsiPicker", "Sofralık"),
            ("UretimSekliPicker", "Organik"), ("MiktarBirimiPicker", "Kg"), ("MalinNiteligiPicker", "Taze"),
            ("UretimIlPicker", "Antalya"), ("UretimIlcePicker", "Kumluca"), ("GidecekIsyeriPicker", "Kumluca Toplama Deposu"),
        })
        {
            host.Do("tap " + picker);
            host.Do("tap " + row);
        }
        host.Do("type MiktarEntry 100");
        host.Do("type SatisFiyatEntry 12.5");
        host.Do("type AracPlakaEntry 07ABC123");
        // A known TC makes the form fill the counter party's name and e-mail, as the counter-party
        // test shows, so no further counter-party fields need typing.
        host.Do("type IkinciKisiTcEntry " + TestApp.KnownTc);
        return host;
    }

    /// <summary>
    /// Opens a fresh context from the app's own factory on each call so it sees rows the app has
    /// just saved; ordering by Id makes list order match insertion order, which the status-sequence
    /// assertion relies on.
    /// </summary>
    static List<BildirimIslemKaydiLocal> Records(ConsoleHost host)
    {
        using var db = host.Service<IDbContextFactory<MobilDbContext>>().CreateDbContext();
        return db.BildirimIslemKayitlari.AsNoTracking().OrderBy(x => x.Id).ToList();
    }

    [Fact]
    public void NewBildirim_OnlineIsRefusedByTheLicence_OfflineWaits()
    {
        // Choosing the workplace and product also fills dependent fields; several of them appear
        // marked "(pasif)" on the screen.
        using var host = OpenFilledForm();
        var screen = host.Screen();
        Assert.Contains("BildirimTuruPicker: Satın Alım (pasif)", screen);
        Assert.Contains("IkinciKisiSifatPicker: Üretici (pasif)", screen);
        Assert.Contains("GelenUlkePicker: Türkiye", screen);
        Assert.Contains("GidecekIsletmeTuruPicker: Hal Dışı Depo", screen);
        Assert.Contains("GidecekIlPicker: Antalya (pasif)", screen);
        Assert.Contains("GidecekBeldePicker: Mavikent (pasif)", screen);
        Assert.Contains("GidecekAdresEntry: \"Mavikent Mah. Sera Yolu No: 3, Kumluca/Antalya\"", screen);

        // Online, the server refuses the send because of the licence, yet the record is still
        // stored locally with status Hata.
        screen = host.Do("tap SendButton");
        Assert.Contains("ErrorLabel: Sunucu hatası: Lisans süresi dolmuş. Bildirim göndermek için aktif lisans gerekli.", screen);
        var sent = Assert.Single(Records(host));
        Assert.Equal(SyncStatus.Hata, sent.SyncStatus);
        Assert.Equal(102, sent.MalinCinsiId);  // Sofralık + Organik
        Assert.Equal(2, sent.GidecekIsyeriId);
        Assert.Equal(7, sent.GidecekYerIlId);

        // Sending again offline adds a second row with status Bekliyor and leaves the earlier Hata
        // row unchanged, giving the sequence [Hata, Bekliyor].
        host.Do("net off");
        screen = host.Do("tap SendButton");
        Assert.Contains("İnternet olduğunda otomatik olarak sunucuya gönderilecektir.", screen);
        Assert.StartsWith("=== MainPage (//MainPage)", host.Do("tap Tamam"));
        Assert.Equal([SyncStatus.Hata, SyncStatus.Bekliyor], Records(host).Select(x => x.SyncStatus));
    }

    [Fact]
    public void CounterParty_KnownTcFills_UnknownTcOffersRegistration()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tap Yeni Bildirim");
        var screen = host.Do("type IkinciKisiTcEntry " + TestApp.KnownTc);
        Assert.Contains("IkinciKisiAdSoyadEntry: \"Ali Çelik\"", screen);
        Assert.Contains("IkinciKisiEpostaEntry: \"ali.celik@ornek.com.tr\"", screen);

        // An unknown TC does not fill anything; instead it offers a "Kayıt Oluştur" registration
        // prompt, which opens UreticiKayitPage with the TC pre-filled.
        screen = host.Do("type IkinciKisiTcEntry " + TestApp.UnknownTc);
        Assert.Contains("Üretici Bulunamadı", screen);
        screen = host.Do("tap Kayıt Oluştur");
        Assert.Contains("=== modal: UreticiKayitPage", screen);
        Assert.Contains($"TcEntry: \"{TestApp.UnknownTc}\"", screen);
        // The missing name is reported before the licence check is reached; only once name and
        // birth date are filled does Kaydet hit the licence refusal.
        Assert.Contains("ErrorLabel: Ad Soyad giriniz.", host.Do("tap Kaydet"));
        host.Do("type AdSoyadEntry Veli Ak");
        host.Do("type DogumTarihiEntry 01.01.1990");
        Assert.Contains("ErrorLabel: Lisans süresi dolmuş. Üretici kaydı için aktif lisans gerekli.", host.Do("tap Kaydet"));
        // Vazgeç closes the modal and returns to the form with no modal left on screen.
        screen = host.Do("tap Vazgeç");
        Assert.StartsWith("=== BildirimPage", screen);
        Assert.DoesNotContain("modal", screen);

        // A TC that fails the check digits asks nothing.
        Assert.DoesNotContain("modal", host.Do("type IkinciKisiTcEntry 21648035729"));
    }

    [Fact]
    public void TcScan_ReadsTheCardWithOcr()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tap Yeni Bildirim");

        // With no photo supplied, the scan button opens nothing.
        Assert.DoesNotContain("modal", host.Do("tap IkinciKisiTcScanButton"));  // no photo taken

        // Supplies the image that the next scan reads; this card's TC is known, so the producer is
        // found and the name filled.
        host.Do("photo " + Path.Combine(DataFolder, "kimlik_bilinen.png"));
        var screen = host.Do("tap IkinciKisiTcScanButton");
        Assert.Contains("Üretici bulundu: Ali Çelik", screen);
        Assert.Contains("IkinciKisiAdSoyadEntry: \"Ali Çelik\"", screen);
        host.Do("tap Tamam");

        // This image yields the unknown TC and an upper-case name, and the registration page then
        // opens with the birth date read from the card.
        host.Do("photo " + Path.Combine(DataFolder, "kimlik_mrz.png"));
        screen = host.Do("tap IkinciKisiTcScanButton");
        Assert.Contains($"IkinciKisiTcEntry: \"{TestApp.UnknownTc}\"", screen);
        Assert.Contains("IkinciKisiAdSoyadEntry: \"VELI AK\"", screen);
        Assert.Contains("Üretici Bulunamadı", screen);
        screen = host.Do("tap Kayıt Oluştur");
        Assert.Contains("DogumTarihiEntry: \"01.01.1990\"", screen);
        host.Do("tap Vazgeç");

        // An image with no readable card gives an error dialog instead of filling fields.
        host.Do("photo " + Path.Combine(DataFolder, "kimlik_yok.png"));
        screen = host.Do("tap IkinciKisiTcScanButton");
        Assert.Contains("TC kimlik kartı okunamadı.", screen);
        host.Do("tap Tamam");
    }

    [Fact]
    public void PendingBildirim_IsSentWhenTheConnectionReturns()
    {
        // Offline send queues the record as Bekliyor.
        using var host = OpenFilledForm(online: false);
        host.Do("tap SendButton");
        host.Do("tap Tamam");
        Assert.Equal(SyncStatus.Bekliyor, Assert.Single(Records(host)).SyncStatus);

        // Once back online, the queued record is sent in the background; the loop polls the single
        // history row up to 100 times at 50 ms (about 5 s) until its string status becomes "Hata".
        host.Do("net on");
        var db = host.Service<IDbContextFactory<MobilDbContext>>();
        BildirimGecmisLocal History() { using var c = db.CreateDbContext(); return c.BildirimGecmisler.AsNoTracking().Single(); }
        for (var i = 0; i < 100 && History().SyncStatus != "Hata"; i++) Thread.Sleep(50);

        // The same local record is updated in place, not duplicated, and the server's error text
        // is copied to both it and the history row.
        var record = Assert.Single(Records(host));
        Assert.Equal(SyncStatus.Hata, record.SyncStatus);
        Assert.Equal("Lisans süresi dolmuş. Bildirim göndermek için aktif lisans gerekli.", record.HataMesaji);
        Assert.Equal(record.HataMesaji, History().HataMesaji);
    }

    /// <summary>
    /// Each send reports only the first unmet rule, so fields are filled one at a time in the order
    /// the form checks them, and no record is ever saved.
    /// </summary>
    [Fact]
    public void Form_RequiredFields_AreCheckedInOrder()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tap Yeni Bildirim");
        string Send() => host.Do("tap SendButton");

        Assert.Contains("Kişi sıfatı seçiniz.", Send());
        host.Do("tap KisiSifatPicker"); host.Do("tap Sanayici");
        Assert.Contains("Ürün seçiniz.", Send());
        host.Do("tap UrunPicker"); host.Do("tap Domates");
        Assert.Contains("Ürün cinsi seçiniz.", Send());
        host.Do("tap UrunCinsiPicker"); host.Do("tap Salkım");
        Assert.Contains("Üretim şekli seçiniz.", Send());
        host.Do("tap UretimSekliPicker"); host.Do("tap Organik");
        // Salkım with Organik has no matching combination, so the production method is switched to
        // Geleneksel.
        Assert.Contains("Seçilen ürün cinsi ve üretim şekli kombinasyonu bulunamadı.", Send());
        host.Do("tap UretimSekliPicker"); host.Do("tap Geleneksel");
        Assert.Contains("Miktar birimi seçiniz.", Send());
        host.Do("tap MiktarBirimiPicker"); host.Do("tap Kasa");
        // A quantity of 0 is rejected, while a sale price of 0 passes and only -1 is refused.
        host.Do("type MiktarEntry 0");
        Assert.Contains("Geçerli bir miktar giriniz.", Send());
        host.Do("type MiktarEntry 5");
        host.Do("type SatisFiyatEntry -1");
        Assert.Contains("Geçerli bir satış fiyatı giriniz.", Send());
        host.Do("type SatisFiyatEntry 0");
        Assert.Contains("Malın niteliğini seçiniz.", Send());
        host.Do("tap MalinNiteligiPicker"); host.Do("tap Kuru");
        Assert.Contains("Gidecek işyeri seçiniz.", Send());
        host.Do("tap GidecekIsyeriPicker"); host.Do("tap Polatlı Soğuk Hava Deposu");
        Assert.Contains("Araç Plaka veya (Belge No + Belge Tipi) zorunludur.", Send());
        // A Belge No alone does not satisfy the plate-or-document rule; once a plate is given, the
        // Belge No still demands a Belge Tipi.
        host.Do("type BelgeNoEntry MM-1");
        Assert.Contains("Araç Plaka veya (Belge No + Belge Tipi) zorunludur.", Send());
        host.Do("type AracPlakaEntry 06XYZ06");
        Assert.Contains("Belge No girildiğinde Belge Tipi de seçilmelidir.", Send());
        host.Do("tap BelgeTipiPicker"); host.Do("tap Fatura");
        Assert.Contains("Karşı taraf TC/Vergi No giriniz.", Send());
        // A five-digit entry fills no name, so the next check asks for the counter party's name.
        host.Do("type IkinciKisiTcEntry 12345");
        Assert.Contains("Karşı taraf Ad Soyad/Unvan giriniz.", Send());
        Assert.Empty(Records(host));
    }

    /// <summary>
    /// Choosing the business type narrows the workplace list to that type, and picking a workplace
    /// fills its district and address.
    /// </summary>
    [Fact]
    public void Form_IsletmeTuru_ListsItsWorkplaces()
    {
        using var host = TestApp.StartLoggedIn();
        host.Do("tap Yeni Bildirim");
        host.Do("type GidecekIsletmeTuruPicker Şube / Mağaza");
        var screen = host.Do("tap GidecekIsyeriPicker");
        Assert.Contains("Button: [Ayaş Şubesi]", screen);
        Assert.DoesNotContain("Polatlı Soğuk Hava Deposu", screen);
        screen = host.Do("tap Ayaş Şubesi");
        Assert.Contains("GidecekIlcePicker: Ayaş (pasif)", screen);
        Assert.Contains("GidecekAdresEntry: \"Başbereket Mah. Çarşı Cad. No: 22, Ayaş/Ankara\"", screen);
    }
}
