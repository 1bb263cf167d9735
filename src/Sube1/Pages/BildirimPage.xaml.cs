using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
      private void AttachThemedPickers()
    {
        KisiSifatPicker.Focused += OnPickerFocused;

        UrunPicker.Focused += OnPickerFocused;
        UrunCinsiPicker.Focused += OnPickerFocused;
        UretimSekliPicker.Focused += OnPickerFocused;
        MiktarBirimiPicker.Focused += OnPickerFocused;
        MalinNiteligiPicker.Focused += OnPickerFocused;

        GelenUlkePicker.Focused += OnPickerFocused;
        UretimIlPicker.Focused += OnPickerFocused;
        UretimIlcePicker.Focused += OnPickerFocused;
        UretimBeldePicker.Focused += OnPickerFocused;

        GidecekIsyeriPicker.Focused += OnPickerFocused;
        GidecekUlkePicker.Focused += OnPickerFocused;

        BelgeTipiPicker.Focused += OnPickerFocused;
    }

    private async void OnPickerFocused(object? sender, FocusEventArgs e)
    {
        if (sender is not Picker picker)
            return;

        // DropDown focus değiştirir (picker blur olduğu için), açılmasını bir tick bekleyelim.
        await Task.Yield();

        // Platform/Picker bazlı dialog açılıyorsa bazı kombinasyonlarda açılmayabiliyor.
        // Her zaman kendi popup overlay'imizi aç.
        picker.Unfocus();
        await ShowThemedPickerPopupAsync(picker);
    }

    private static string GetDisplayText(object? item, string bindingPath)
    {
        if (item is null)
            return string.Empty;

        // string ise direkt göster
        if (item is string s)
            return s;

        // ItemDisplayBinding dolu ise reflection ile oku
        if (!string.IsNullOrWhiteSpace(bindingPath))
        {
            try
            {
                var prop = item.GetType().GetProperty(bindingPath);
                if (prop != null)
                {
                    var val = prop.GetValue(item);
                    if (val is not null)
                        return val.ToString() ?? string.Empty;
                }
            }
            catch
            {
                // ignore
            }
        }

        // Son çare: Adi property + ToString
        try
        {
            var adi = item.GetType().GetProperty("Adi")?.GetValue(item);
            if (adi is not null)
                return adi.ToString() ?? string.Empty;
        }
        catch { }

        return item.ToString() ?? string.Empty;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!_isLoaded)
            await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            ShowLoading("Veriler yükleniyor...");

            await Task.Run(async () =>
            {
                _firmaId = await _apiService.GetFirmaIdAsync();
                _kullaniciId = await _apiService.GetUserIdAsync();

                if (!_firmaId.HasValue || !_kullaniciId.HasValue)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        HideLoading();
                        await _dialogService.ShowAsync("Hata", "Oturum bilgisi alınamadı.", "Tamam", DialogKind.Error);
                        await Shell.Current.GoToAsync("//MainPage", false);
                    });
                    return;
                }

                await using var db = await _dbFactory.CreateDbContextAsync();

                var tBildirimTurleri = db.BildirimTurleri.OrderBy(x => x.BildirimTuruAdi).ToListAsync();
                var tSifatlar = db.Sifatlar.OrderBy(x => x.SifatAdi).ToListAsync();
                var tUretimSekilleri = db.UretimSekilleri.OrderBy(x => x.UretimSekliAdi).ToListAsync();
                var tUrunBirimleri = db.UrunBirimleri.OrderBy(x => x.UrunBirimAdi).ToListAsync();
                var tMalinNitelikleri = db.MalinNitelikleri.OrderBy(x => x.MalinNiteligiAdi).ToListAsync();
                var tUlkeler = db.Ulkeler.OrderBy(x => x.UlkeAdi).ToListAsync();
                var tIsletmeTurleri = db.IsletmeTurleri.OrderBy(x => x.IsletmeTuruAdi).ToListAsync();
                var tBelgeTipleri = db.BelgeTipleri.OrderBy(x => x.BelgeTipiAdi).ToListAsync();
                var tIller = db.Iller.OrderBy(x => x.IlAdi).ToListAsync();
                var tIlceler = db.Ilceler.OrderBy(x => x.IlceAdi).ToListAsync();
                var tBeldeler = db.Beldeler.OrderBy(x => x.BeldeAdi).ToListAsync();

                var tFirmaAktifUrunler = db.FirmaAktifUrunler.Where(x => x.FirmaId == _firmaId.Value).ToListAsync();

                var tDepolar = db.Depolar
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.DepoAdi)
                    .ToListAsync();

                var tSubeler = db.Subeler
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.SubeAdi)
                    .ToListAsync();

                var tHaliciIsyerleri = db.HaliciIsyerleri
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.IsyeriAdi)
                    .ToListAsync();

                var tUreticiler = db.Ureticiler
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .ToListAsync();

                await Task.WhenAll(
                    tBildirimTurleri, tSifatlar, tUretimSekilleri, tUrunBirimleri,
                    tMalinNitelikleri, tUlkeler, tIsletmeTurleri, tBelgeTipleri,
                    tIller, tIlceler, tBeldeler, tFirmaAktifUrunler,
                    tDepolar, tSubeler, tHaliciIsyerleri, tUreticiler);

                _bildirimTurleri = tBildirimTurleri.Result;
                _sifatlar = tSifatlar.Result;
                _uretimSekilleri = tUretimSekilleri.Result;
                _urunBirimleri = tUrunBirimleri.Result;
                _malinNitelikleri = tMalinNitelikleri.Result;
                _ulkeler = tUlkeler.Result;
                _isletmeTurleri = tIsletmeTurleri.Result;
                _belgeTipleri = tBelgeTipleri.Result;
                _iller = tIller.Result;
                _ilceler = tIlceler.Result;
                _beldeler = tBeldeler.Result;
                _firmaAktifUrunler = tFirmaAktifUrunler.Result;
                _depolar = tDepolar.Result;
                _subeler = tSubeler.Result;
                _haliciIsyerleri = tHaliciIsyerleri.Result;
                _ureticiler = tUreticiler.Result;

                _urunCinsleri = await db.UrunCinsleri.OrderBy(x => x.UrunCinsAdi).ToListAsync();

                var aktifUrunIds = _firmaAktifUrunler.Select(x => x.RefUrunId).ToList();

                _urunler = aktifUrunIds.Count == 0
                    ? new List<Urun>()
                    : await db.Urunler.Where(x => aktifUrunIds.Contains(x.Id)).OrderBy(x => x.UrunAdi).ToListAsync();

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    PopulatePickers();
                    _isLoaded = true;
                    HideLoading();
                });


            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                HideLoading();
                await _dialogService.ShowAsync("Hata", $"Veriler yüklenirken hata oluştu: {ex.Message}", "Tamam", DialogKind.Error);
            });
        }
    }
}
