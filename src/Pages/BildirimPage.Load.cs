/*
 * Loads the lookup and firm-specific lists the notification form needs the first time the page
 * appears, and makes picker focus open a custom themed popup instead. OnAppearing calls
 * LoadDataAsync only while _isLoaded is false. LoadDataAsync resolves the firm and user ids, reads
 * every list from one database context on a background thread, then returns to the main thread to
 * fill the pickers, set _isLoaded and hide the loading overlay. GetDisplayText turns a picker item
 * into the text a popup row shows.
 */
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
      /// <summary>
      /// Uses += for each picker, so a second call would attach the handler twice and one focus
      /// would run it twice.
      /// </summary>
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

    /// <summary>
    /// Async void because it is an event handler. Yielding first lets the focus change settle
    /// before the picker is unfocused, and then the picker is passed to ShowThemedPickerPopupAsync.
    /// </summary>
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

    /// <summary>
    /// Tries, in order: the string itself, the ItemDisplayBinding property, an Adi property, then
    /// ToString. For example, an object whose bindingPath property is null but whose Adi is "Bursa"
    /// shows "Bursa". Reflection errors are swallowed so the method never throws for them.
    /// </summary>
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
                // GetProperty matches a single property name, so a dotted path like "A.B" finds
                // nothing and falls through to Adi.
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

        // _isLoaded is set only after a successful load, so a failed or aborted load runs again
        // the next time the page appears.
        if (!_isLoaded)
            await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            ShowLoading("Veriler yükleniyor...");

            // Keeps the queries off the UI thread, so any UI work inside this lambda must go
            // through MainThread.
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
                    // Leaves the lambda without loading data or setting _isLoaded.
                    return;
                }

                // All queries share this context, which is disposed when the lambda ends.
                await using var db = await _dbFactory.CreateDbContextAsync();

                _bildirimTurleri = await db.BildirimTurleri.OrderBy(x => x.BildirimTuruAdi).ToListAsync();
                _sifatlar = await db.Sifatlar.OrderBy(x => x.SifatAdi).ToListAsync();
                _uretimSekilleri = await db.UretimSekilleri.OrderBy(x => x.UretimSekliAdi).ToListAsync();
                _urunBirimleri = await db.UrunBirimleri.OrderBy(x => x.UrunBirimAdi).ToListAsync();
                _malinNitelikleri = await db.MalinNitelikleri.OrderBy(x => x.MalinNiteligiAdi).ToListAsync();
                _ulkeler = await db.Ulkeler.OrderBy(x => x.UlkeAdi).ToListAsync();
                _isletmeTurleri = await db.IsletmeTurleri.OrderBy(x => x.IsletmeTuruAdi).ToListAsync();
                _belgeTipleri = await db.BelgeTipleri.OrderBy(x => x.BelgeTipiAdi).ToListAsync();
                _iller = await db.Iller.OrderBy(x => x.IlAdi).ToListAsync();
                _ilceler = await db.Ilceler.OrderBy(x => x.IlceAdi).ToListAsync();
                _beldeler = await db.Beldeler.OrderBy(x => x.BeldeAdi).ToListAsync();

                // These firm-scoped lists are filtered by _firmaId; _ureticiler is the only one
                // not sorted.
                _firmaAktifUrunler = await db.FirmaAktifUrunler.Where(x => x.FirmaId == _firmaId.Value).ToListAsync();

                _depolar = await db.Depolar
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.DepoAdi)
                    .ToListAsync();

                _subeler = await db.Subeler
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.SubeAdi)
                    .ToListAsync();

                _haliciIsyerleri = await db.HaliciIsyerleri
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .OrderBy(x => x.IsyeriAdi)
                    .ToListAsync();

                _ureticiler = await db.Ureticiler
                    .Where(x => x.FirmaId == _firmaId.Value)
                    .ToListAsync();

                _urunCinsleri = await db.UrunCinsleri.OrderBy(x => x.UrunCinsAdi).ToListAsync();

                var aktifUrunIds = _firmaAktifUrunler.Select(x => x.RefUrunId).ToList();

                // Skips the query when the firm has no active products. With ids [3, 7], it
                // returns the products with Id 3 or 7, sorted by UrunAdi.
                _urunler = aktifUrunIds.Count == 0
                    ? new List<Urun>()
                    : await db.Urunler.Where(x => aktifUrunIds.Contains(x.Id)).OrderBy(x => x.UrunAdi).ToListAsync();

                // PopulatePickers runs only after every list above has been assigned, and on the
                // main thread because it updates controls.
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
            // Exceptions from inside Task.Run also reach this catch because that task is awaited;
            // _isLoaded stays false.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                HideLoading();
                await _dialogService.ShowAsync("Hata", $"Veriler yüklenirken hata oluştu: {ex.Message}", "Tamam", DialogKind.Error);
            });
        }
    }
}
