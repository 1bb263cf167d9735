/*
 * Holds the form-side logic of the notification page: checking the entered fields, turning them
 * into a local notification record, handling the send and back buttons, and toggling the error
 * label and loading overlay. On send, `OnSendClicked` works out whether the device is online and
 * passes that flag to `SaveBildirimAsync`. `ValidateForm` checks the fields before
 * `BuildBildirimFromForm` reads them, and that builder assumes every required picker already has a
 * selection. `PromptUreticiRegisterAsync` asks whether to register an unknown producer, then opens
 * a modal registration page and waits for it through a `TaskCompletionSource`. If a producer comes
 * back, it is added to the page's in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using SydeVex.Mobil.Behaviors;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
    // İkinci kişiyi local cache'te bulamazsa otomatik oluşturma akışı aktif.
    private async Task PromptUreticiRegisterAsync(string tc, string? prefillAdSoyad, DateTime? prefillDogumTarihi)
    {
        // Any exception from the dialog, the navigation or the awaited result is caught and
        // dropped, so callers of this method never see a failure.
        try
        {
            // Navigasyonla sayfa açmak yerine modal olarak göster; geri dönünce bekleyen işlem kaybolmaz.
            var ask = await _dialogService.ConfirmAsync(
                "Üretici Bulunamadı",
                "Bu TC ile kayıtlı üretici bulunamadı. Yeni üretici kaydı oluşturmak ister misiniz?",
                "Kayıt Oluştur",
                "Vazgeç",
                DialogKind.Confirm);

            // When the user declines, no page is opened and the producer list stays unchanged.
            if (!ask)
                return;

            // Kayıt ekranını modal stack'e ekle
            var tcs = new TaskCompletionSource<Uretici?>();
            // The registration page gets `tcs` and the prefill values, and this method resumes
            // only when that page completes the task. The value it sets is the result, and null
            // means no producer was created.
            var page = new UreticiKayitPage(tc, tcs, prefillAdSoyad, prefillDogumTarihi);

            // Modal açmayı UI thread'e al — thread-safe
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // `PushModalAsync` finishes once the page is shown, not when it closes, so the
                // actual wait for the user happens at `tcs.Task` below.
                await Navigation.PushModalAsync(page);
            });

            // Kayıt sayfasında verilen isim/doğum tarihi korunur; eksik alanlar sayfada tamamlanır.
            var created = await tcs.Task;

            // A null result, such as a cancelled registration, ends the flow without touching
            // `_ureticiler`.
            if (created == null)
                return;

            // The new producer is appended to the page's in-memory producer list.
            _ureticiler.Add(created);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
            });
        }
        catch { }
    }
    /// <summary>
    /// The online flag is true only when the device reports internet access and the API service
    /// also confirms a valid session. For example, with Wi-Fi up but an expired session, `false` is
    /// passed.
    /// </summary>
    private async void OnSendClicked(object? sender, EventArgs e)
    {
        // "Gönder" → Her zaman Taslaklar'a kaydet, internet varsa senkronize et
        bool isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet
                        && await _apiService.HasValidOnlineSessionAsync();

        // Being `async void`, any exception thrown here is not caught by this handler.
        await SaveBildirimAsync(isOnline);
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try
        {
            // The tap animation runs only when the sender is a `View` and is awaited, so
            // navigation starts after it finishes.
            if (sender is View view)
                await view.AnimateTapForNavAsync(0.94, 35);
            
            // `..` goes back one level in the Shell stack, and `false` disables the transition
            // animation.
            await Shell.Current.GoToAsync("..", false);
        }
        catch { }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure shows its own message and returns
    /// `false`, so only one error is shown at a time. This method never hides an earlier error
    /// itself.
    /// </summary>
    private bool ValidateForm()
    {
        // Zorunlu alan kontrolü: Bildirim Türü
        if (BildirimTuruPicker.SelectedIndex < 0) { ShowError("Bildirim türü seçiniz."); return false; }
        
        // Kişi Sıfatı (Sıfatınız)
        if (KisiSifatPicker.SelectedIndex < 0) { ShowError("Kişi sıfatı seçiniz."); return false; }
        
        // Ürün Bilgileri (zorunlu)
        if (UrunPicker.SelectedIndex < 0) { ShowError("Ürün seçiniz."); return false; }
        // A product type needs both a picker selection and a cached name. An index without a name
        // still fails.
        if (UrunCinsiPicker.SelectedIndex < 0 || string.IsNullOrEmpty(_selectedUrunCinsiAdi)) { ShowError("Ürün cinsi seçiniz."); return false; }
        if (UretimSekliPicker.SelectedIndex < 0) { ShowError("Üretim şekli seçiniz."); return false; }
        // The id is computed elsewhere from the product type and production method. A value of 0
        // or less means that pair did not map to a record.
        if (_calculatedMalinCinsiId <= 0) { ShowError("Seçilen ürün cinsi ve üretim şekli kombinasyonu bulunamadı."); return false; }
        if (MiktarBirimiPicker.SelectedIndex < 0) { ShowError("Miktar birimi seçiniz."); return false; }
        // Parsing uses the current culture. Quantity must be strictly positive, while price may be
        // zero: "0" fails here but passes the price check below.
        if (!double.TryParse(MiktarEntry.Text, out double miktarTest) || miktarTest <= 0) { ShowError("Geçerli bir miktar giriniz."); return false; }
        if (!double.TryParse(SatisFiyatEntry.Text, out double fiyatTest) || fiyatTest < 0) { ShowError("Geçerli bir satış fiyatı giriniz."); return false; }
        if (MalinNiteligiPicker.SelectedIndex < 0) { ShowError("Malın niteliğini seçiniz."); return false; }
        
        // Gidecek Yer İşletme Türü (Kimin deposuna?)
        if (GidecekIsletmeTuruPicker.SelectedIndex < 0) { ShowError("Gidecek yer işletme türü seçiniz."); return false; }
        if (GidecekIsyeriPicker.SelectedIndex < 0) { ShowError("Gidecek işyeri seçiniz."); return false; }
        
        // Araç Bilgileri: Plaka VEYA (Belge No + Belge Tipi) zorunlu
        bool plakaGirilmis = !string.IsNullOrWhiteSpace(AracPlakaEntry.Text);
        // A document only counts when both its number and its type are present.
        bool belgeTamamen = !string.IsNullOrWhiteSpace(BelgeNoEntry.Text) && BelgeTipiPicker.SelectedIndex >= 0;
        
        // Example: no plate, document number "123" and no type gives `belgeTamamen` false, so this
        // message is shown and the later document-type check is not reached.
        if (!plakaGirilmis && !belgeTamamen)
        {
            ShowError("Araç Plaka veya (Belge No + Belge Tipi) zorunludur.");
            return false;
        }
        
        // Belge No girilirse Belge Tipi de zorunlu
        if (!string.IsNullOrWhiteSpace(BelgeNoEntry.Text) && BelgeTipiPicker.SelectedIndex < 0)
        {
            // This is reached only when a plate was entered together with a document number that
            // has no type.
            ShowError("Belge No girildiğinde Belge Tipi de seçilmelidir.");
            return false;
        }
        
        // İkinci Kişi (Sizin malınızı kime aldı/sattı) - ZORUNLU
        if (string.IsNullOrWhiteSpace(IkinciKisiTcEntry.Text))
        {
            ShowError("Karşı taraf TC/Vergi No giriniz.");
            return false;
        }
        
        if (string.IsNullOrWhiteSpace(IkinciKisiAdSoyadEntry.Text))
        {
            ShowError("Karşı taraf Ad Soyad/Unvan giriniz.");
            return false;
        }
        
        // İkinci kişi sıfatı zorunlu
        if (IkinciKisiSifatPicker.SelectedIndex < 0)
        {
            // Sets the counterparty type error text shown to the user.
            ShowError("Karşı taraf sıfatı seçilmedi. Lütfen sayfayı yeniden yükleyin.");
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Must only be called after `ValidateForm` returns true. The direct casts below end in a null
    /// dereference if a required picker has no selection.
    /// </summary>
    private BildirimIslemKaydiLocal BuildBildirimFromForm()
    {
        var bildirimTuru = (BildirimTuru)BildirimTuruPicker.SelectedItem;
        var kisiSifat = (Sifat)KisiSifatPicker.SelectedItem;
        var urun = (Urun)UrunPicker.SelectedItem;
        var uretimSekli = (UretimSekil)UretimSekliPicker.SelectedItem;
        var miktarBirimi = (UrunBirim)MiktarBirimiPicker.SelectedItem;
        var malinNiteligi = (MalinNiteligi)MalinNiteligiPicker.SelectedItem;
        var gidecekIsletme = (IsletmeTuru)GidecekIsletmeTuruPicker.SelectedItem;
        // The document type is optional, so `as` allows it to be missing and its id falls back to
        // 0 below.
        var belgeTipi = BelgeTipiPicker.SelectedItem as BelgeTipi;
        var ikinciKisiSifat = (Sifat)IkinciKisiSifatPicker.SelectedItem;

        // GidecekIsyeriPicker.SelectedItem runtime'da BildirimPage inner record'u alır,
        // Uretici'yi cast edemeyiz. Reflection ile Id'yi alıyoruz.
        var selectedGidecekIsyeri = GidecekIsyeriPicker.SelectedItem;
        // The destination workplace id is read through reflection from an `Id` property. A null
        // selection or a type without `Id` leaves it at 0.
        int gidecekIsyeriId = 0;
        if (selectedGidecekIsyeri != null)
        {
            var idProp = selectedGidecekIsyeri.GetType().GetProperty("Id");
            if (idProp != null)
                gidecekIsyeriId = (int)(idProp.GetValue(selectedGidecekIsyeri) ?? 0);
        }

        // Each call creates a new GUID and a UTC timestamp, so building twice gives two distinct
        // records, both marked as pending sync. Missing user or company ids, empty optional
        // pickers and unparsable numbers all become 0. Text fields are trimmed, and null becomes
        // an empty string.
        return new BildirimIslemKaydiLocal
        {
            UniqueId = Guid.NewGuid().ToString(),
            KullaniciId = _kullaniciId ?? 0,
            FirmaId = _firmaId ?? 0,
            OlusturmaTarihi = DateTime.UtcNow,
            SyncStatus = SyncStatus.Bekliyor,
            
            // Bildirim Türü ve Sıfat
            BildirimTuru = bildirimTuru.Id,
            KisiSifat = kisiSifat.Id,
                // Referans Kunye No (opsiyonel)
                ReferansBildirimKunyeNo = long.TryParse(ReferansKunyeNoEntry.Text, out var kunyeParsed) ? kunyeParsed : 0,
            
            // Ürün Bilgileri
            MalinKodNo = urun.Id,
            MalinCinsiId = _calculatedMalinCinsiId,
            UretimSekli = uretimSekli.Id,
            MiktarBirimId = miktarBirimi.Id,
            MalinMiktari = double.TryParse(MiktarEntry.Text, out double miktarVal) ? miktarVal : 0,
            MalinSatisFiyat = double.TryParse(SatisFiyatEntry.Text, out double fiyatVal) ? fiyatVal : 0,
            MalinNiteligi = malinNiteligi.Id,
            
            // Üretim Yeri
            UretimIlId = (UretimIlPicker.SelectedItem as Il)?.Id ?? 0,
            UretimIlceId = (UretimIlcePicker.SelectedItem as Ilce)?.Id ?? 0,
            UretimBeldeId = (UretimBeldePicker.SelectedItem as Belde)?.Id ?? 0,
            GelenUlkeId = (GelenUlkePicker.SelectedItem as Ulke)?.Id ?? 0,
            AnalizeGonderilecekMi = AnalizeGonderSwitch.IsToggled,
            
            // Gidecek Yer
            GidecekYerIsletmeTuruId = gidecekIsletme.Id,
            GidecekIsyeriId = gidecekIsyeriId,
            GidecekUlkeId = (GidecekUlkePicker.SelectedItem as Ulke)?.Id ?? 0,
            GidecekYerIlId = _gidecekYerIlId,
            GidecekYerIlceId = _gidecekYerIlceId,
            GidecekYerBeldeId = _gidecekYerBeldeId,
            
            // Belge ve Nakil
            BelgeNo = BelgeNoEntry.Text?.Trim() ?? string.Empty,
            BelgeTipi = belgeTipi?.Id ?? 0,
            AracPlakaNo = AracPlakaEntry.Text?.Trim() ?? string.Empty,
            
            // İkinci Kişi - Tüm alanları save et
            IkinciKisiTcKimlikVergiNo = IkinciKisiTcEntry.Text?.Trim() ?? string.Empty,
            IkinciKisiAdSoyad = IkinciKisiAdSoyadEntry.Text?.Trim() ?? string.Empty,
            IkinciKisiEposta = IkinciKisiEpostaEntry.Text?.Trim() ?? string.Empty,
            IkinciKisiCepTel = IkinciKisiTelEntry.Text?.Trim() ?? string.Empty,
            IkinciKisiSifat = ikinciKisiSifat.Id,
            IkinciKisiYurtDisiMi = IkinciKisiYurtDisiSwitch.IsToggled
        };
    }


    /// <summary>
    /// The message stays visible until `HideError` is called.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private void HideError()
    {
        ErrorLabel.IsVisible = false;
    }

    private void ShowLoading(string message)
    {
        LoadingLabel.Text = message;
        // `HideLoading` only hides the overlay and leaves the last message in the label.
        LoadingOverlay.IsVisible = true;
    }

    private void HideLoading()
    {
        LoadingOverlay.IsVisible = false;
    }
}
