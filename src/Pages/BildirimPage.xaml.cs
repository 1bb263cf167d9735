/*
 * Code-behind for a form page that can fill a second person's TC number, name and contact fields
 * from a camera photo of an ID card. A scan captures a photo and looks for a valid TC number,
 * first through TryReadBarcodeAsync and then through OCR, with both results passed through the
 * same checksum filter. It then looks the number up in the in-memory producer list and fills the
 * form from a match. Without a match, it runs OCR again, reads name and birth date from the card's
 * MRZ lines, and keeps them in the _lastScanned fields. Reentry flags stop overlapping scans and
 * lookups, and OCR initialisation is started only once and shared.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using SydeVex.Mobil.Helpers;
using Plugin.Maui.OCR;
using System.Text.RegularExpressions;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
    /// <summary>
    /// Injected services are set once in the constructor and never replaced, so every handler uses
    /// the same instances.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly IDbContextFactory<Data.MobilDbContext> _dbFactory;
    private readonly SyncService _syncService;
    private readonly DialogService _dialogService;
    private readonly IOcrService _ocrService;
    private int? _firmaId;
    private int? _kullaniciId;
    private List<BildirimTuru> _bildirimTurleri = new();
    private List<Sifat> _sifatlar = new();
    private List<Urun> _urunler = new();
    private List<UrunCins> _urunCinsleri = new();
    private List<UretimSekil> _uretimSekilleri = new();
    private List<UrunBirim> _urunBirimleri = new();
    private List<MalinNiteligi> _malinNitelikleri = new();
    private List<Il> _iller = new();
    private List<Ilce> _ilceler = new();
    private List<Belde> _beldeler = new();
    private List<Ulke> _ulkeler = new();
    private List<IsletmeTuru> _isletmeTurleri = new();
    private List<BelgeTipi> _belgeTipleri = new();
    private List<Depo> _depolar = new();
    private List<Sube> _subeler = new();
    private List<HaliciIsyeri> _haliciIsyerleri = new();
    private List<FirmaAktifUrun> _firmaAktifUrunler = new();
    /// <summary>
    /// In-memory producer list that both the scan handler and the TC lookup search by exact
    /// TcKimlikVergiNo match, with no database query at lookup time.
    /// </summary>
    private List<Uretici> _ureticiler = new();
    private string? _selectedUrunCinsiAdi;
    private string _selectedIsletmeTuruType = string.Empty;
    private int _calculatedMalinCinsiId;
    private int _gidecekYerIlId;
    private int _gidecekYerIlceId;
    private int _gidecekYerBeldeId;
    private bool _pickerHandling;
    /// <summary>
    /// Set for the whole body of OnIkinciKisiTcScanClicked and cleared in its finally, so a second
    /// tap while the camera or OCR is running is ignored.
    /// </summary>
    private bool _tcScanHandling;
    /// <summary>
    /// Holds the first InitAsync call's task so later scans await the same initialisation instead
    /// of starting another.
    /// </summary>
    private Task? _ocrInitTask;
    /// <summary>
    /// Records the last TC for which a registration prompt was opened, written just before
    /// PromptUreticiRegisterAsync is called.
    /// </summary>
    private string? _lastUreticiRegisterPromptTc;
    /// <summary>
    /// Reentry guard for HandleUreticiLookupForTcAsync, reset in its finally so an early return or
    /// exception cannot leave it stuck.
    /// </summary>
    private bool _isCheckingUretici;
    /// <summary>
    /// Values read from the last scan whose TC matched no producer; they are overwritten on each
    /// such scan, not cleared between scans.
    /// </summary>
    private string? _lastScannedTc;
    private string? _lastScannedAdSoyad;
    private DateTime? _lastScannedDogumTarihi;
    private bool _isLoaded;

    /// <summary>
    /// Parameterless constructor for XAML or Shell navigation; it resolves the same five services
    /// through ServiceHelper and chains to the injecting constructor.
    /// </summary>
    public BildirimPage()
        : this(
            ServiceHelper.GetRequiredService<ApiService>(),
            ServiceHelper.GetRequiredService<IDbContextFactory<Data.MobilDbContext>>(),
            ServiceHelper.GetRequiredService<SyncService>(),
            ServiceHelper.GetRequiredService<DialogService>(),
            ServiceHelper.GetRequiredService<IOcrService>())
    {
    }

    public BildirimPage(
        ApiService apiService,
        IDbContextFactory<Data.MobilDbContext> dbFactory,
        SyncService syncService,
        DialogService dialogService,
        IOcrService ocrService)
    {
        // InitializeComponent must run first because AttachThemedPickers, called last, works on
        // controls that the XAML creates.
        InitializeComponent();
        _apiService = apiService;
        _dbFactory = dbFactory;
        _syncService = syncService;
        _dialogService = dialogService;
        _ocrService = ocrService;
        AttachThemedPickers();
    }

    /// <summary>
    /// Any exception, including a failure while opening or copying the photo stream, makes this
    /// return null, and the caller then falls back to OCR.
    /// </summary>
    private async Task<string?> TryReadBarcodeAsync(FileResult photo)
    {
        try
        {
            using var stream = await photo.OpenReadAsync();
            // The photo is copied into a byte array so the work inside Task.Run has its own buffer
            // and no longer depends on the FileResult stream.
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var imageData = ms.ToArray();

            var barcodeResult = await Task.Run(() =>
            {
                try
                {
                    var reader = new ZXing.BarcodeReaderGeneric
                    {
                        Options = new ZXing.Common.DecodingOptions
                        {
                            PossibleFormats = new[] { ZXing.BarcodeFormat.PDF_417 },
                            TryHarder = true
                        }
                    };

                    using var imageStream = new MemoryStream(imageData);
                    return (string?)null;
                }
                catch
                {
                    return null;
                }
            });

            // Even a barcode payload is filtered through ExtractValidTckn, so only a
            // checksum-valid 11-digit number is returned.
            if (!string.IsNullOrWhiteSpace(barcodeResult))
            {
                return ExtractValidTckn(barcodeResult);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<string?> TryExtractTcFromOcrAsync(byte[] imageData)
    {
        try
        {
            // Passes true as the second argument to RecognizeTextAsync, and an unsuccessful or
            // blank result counts the same as finding no TC.
            var ocrResult = await _ocrService.RecognizeTextAsync(imageData, true);
            if (!ocrResult.Success || string.IsNullOrWhiteSpace(ocrResult.AllText)) return null;
            return ExtractValidTckn(ocrResult.AllText);
        }
        catch
        {
            return null;
        }
    }

    private async Task ShowManualEntryPromptAsync()
    {
        // Enabling the entry is marshalled to the UI thread, since this can be reached after
        // awaits that may resume on a background thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            IkinciKisiAdSoyadEntry.IsEnabled = true;
        });

        await _dialogService.ShowAsync(
            "Bilgi",
            "TC kimlik kartı okunamadı. Lütfen TC ve Ad Soyad bilgilerini manuel olarak girin.",
            "Tamam",
            DialogKind.Info);
    }

    /// <summary>
    /// Copies a known producer's data into the second-person fields; null phone or e-mail values
    /// become empty strings so the entries are blanked rather than left with stale text.
    /// </summary>
    private void FillProducerInfo(Uretici uretici)
    {
        IkinciKisiTcEntry.Text = uretici.TcKimlikVergiNo;
        IkinciKisiAdSoyadEntry.Text = uretici.AdSoyad;
        IkinciKisiTelEntry.Text = uretici.GSMNumarasi ?? string.Empty;
        IkinciKisiEpostaEntry.Text = uretici.EPosta ?? string.Empty;
    }

    /// <summary>
    /// Reads the whole photo into memory; the scan handler calls it lazily so the bytes are read at
    /// most once per scan.
    /// </summary>
    private async Task<byte[]> GetImageBytesAsync(FileResult photo)
    {
        using var stream = await photo.OpenReadAsync();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    private async void OnIkinciKisiTcScanClicked(object? sender, EventArgs e)
    {
        if (_tcScanHandling)
        {
            return;
        }

        _tcScanHandling = true;
        try
        {
            // The capture-support and null-photo exits come before ShowLoading, so they need no
            // HideLoading; every later exit path calls it.
            if (!MediaPicker.Default.IsCaptureSupported)
            {
                await _dialogService.ShowAsync("Uyarı", "Bu cihazda kamera ile fotoğraf çekme desteklenmiyor.", "Tamam", DialogKind.Warning);
                return;
            }

            var photo = await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions
            {
                Title = "TC Kimlik Kartının ARKA Yüzünü Gösterin"
            });

            if (photo is null)
            {
                return;
            }

            // OCR setup is awaited before the loading overlay appears, and only the first scan
            // actually waits for the initialisation to run.
            await EnsureOcrInitializedAsync();

            ShowLoading("TC Kimlik Kartı Okunuyor...");
            byte[]? imageData = null;

            string? tc = await TryReadBarcodeAsync(photo);

            // OCR is used only when TryReadBarcodeAsync yields nothing, and imageData stays null
            // when the barcode path succeeds.
            if (string.IsNullOrEmpty(tc))
            {
                imageData = await GetImageBytesAsync(photo);
                tc = await TryExtractTcFromOcrAsync(imageData);
            }

            // With no valid TC from either path, the scan ends by enabling manual name entry and
            // showing an info dialog.
            if (string.IsNullOrEmpty(tc))
            {
                HideLoading();
                await ShowManualEntryPromptAsync();
                return;
            }

            // A known producer short-circuits the flow, so the second OCR pass below runs only for
            // numbers not in _ureticiler.
            var uretici = _ureticiler.FirstOrDefault(u => u.TcKimlikVergiNo == tc);

            if (uretici != null)
            {
                await MainThread.InvokeOnMainThreadAsync(() => FillProducerInfo(uretici));
                HideLoading();
                await _dialogService.ShowAsync(
                    "Başarılı",
                    $"Üretici bulundu: {uretici.AdSoyad}",
                    "Tamam",
                    DialogKind.Success);
                return;
            }

            // Reuses the bytes read for the OCR fallback when they exist, or reads the photo now
            // if the TC came from the barcode path.
            if (imageData is null)
            {
                imageData = await GetImageBytesAsync(photo);
            }

            // This second OCR pass reads the MRZ lines for name and birth date; the TC already
            // found is kept over any number parsed from the MRZ.
            var ocrResult = await _ocrService.RecognizeTextAsync(imageData, true);
            string? adSoyad = null;
            DateTime? dogumTarihi = null;

            if (ocrResult.Success && !string.IsNullOrWhiteSpace(ocrResult.AllText))
            {
                var kimlik = ExtractKimlikBilgileri(ocrResult.AllText);
                adSoyad = kimlik.AdSoyad;
                dogumTarihi = kimlik.DogumTarihi;

                if (string.IsNullOrEmpty(tc) && !string.IsNullOrEmpty(kimlik.TckNo))
                {
                    tc = kimlik.TckNo;
                }
            }

            // Remembers what the scan produced so later steps can prefill a registration with
            // these values.
            _lastScannedTc = tc;
            _lastScannedAdSoyad = adSoyad;
            _lastScannedDogumTarihi = dogumTarihi;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IkinciKisiTcEntry.Text = tc;
                // With no name parsed, the name entry is enabled instead, so the user can type the
                // name.
                if (!string.IsNullOrWhiteSpace(adSoyad))
                {
                    IkinciKisiAdSoyadEntry.Text = adSoyad;
                }
                else
                {
                    IkinciKisiAdSoyadEntry.IsEnabled = true;
                }
            });

            HideLoading();
        }
        catch (PermissionException)
        {
            HideLoading();
            await _dialogService.ShowAsync("İzin Gerekli", "Kamera izni verilmediği için TC okunamadı.", "Tamam", DialogKind.Warning);
        }
        catch (Exception ex)
        {
            HideLoading();
            await _dialogService.ShowAsync("Hata", $"TC okunurken hata oluştu: {ex.Message}", "Tamam", DialogKind.Error);
        }
        finally
        {
            _tcScanHandling = false;
        }
    }

    /// <summary>
    /// Fills contact fields for a known TC, or opens the registration prompt for an unknown one,
    /// passing through the given name and birth date.
    /// </summary>
    private async Task HandleUreticiLookupForTcAsync(string tc, bool forcePrompt, string? prefillAdSoyad, DateTime? prefillDogumTarihi)
    {
        if (_isCheckingUretici)
        {
            return;
        }

        _isCheckingUretici = true;
        try
        {
            if (string.IsNullOrWhiteSpace(tc))
            {
                return;
            }

            // Trimmed before matching, because the list lookup is an exact string comparison.
            var normalized = tc.Trim();
            var uretici = _ureticiler.FirstOrDefault(u => u.TcKimlikVergiNo == normalized);

            if (uretici != null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    IkinciKisiAdSoyadEntry.Text = uretici.AdSoyad;
                    IkinciKisiTelEntry.Text = uretici.GSMNumarasi ?? string.Empty;
                    IkinciKisiEpostaEntry.Text = uretici.EPosta ?? string.Empty;
                });
            }
            else
            {
                // Only a well-formed, checksum-valid unknown TC leads to the registration prompt;
                // anything else returns silently.
                if (normalized.Length != 11 || !IsValidTckn(normalized))
                {
                    return;
                }

                _lastUreticiRegisterPromptTc = normalized;
                await PromptUreticiRegisterAsync(normalized, prefillAdSoyad, prefillDogumTarihi);
            }
        }
        catch
        {
            // Ignore lookup failures silently.
        }
        finally
        {
            _isCheckingUretici = false;
        }
    }

    private Task EnsureOcrInitializedAsync()
    {
        if (_ocrInitTask is null)
        {
            _ocrInitTask = _ocrService.InitAsync();
        }

        return _ocrInitTask;
    }

    /// <summary>
    /// Returns the first checksum-valid TC found in free text. Standalone runs of exactly 11 digits
    /// are tried first, and the lookarounds reject 11 digits cut from a longer number.
    /// </summary>
    private static string? ExtractValidTckn(string text)
    {
        var regexMatches = Regex.Matches(text, @"(?<!\d)\d{11}(?!\d)");
        foreach (Match match in regexMatches)
        {
            var candidate = match.Value;
            if (IsValidTckn(candidate)) return candidate;
        }

        // Fallback joins all digits and slides an 11-wide window over them, so text split by OCR
        // such as "100 000 001 46" still yields 10000000146.
        var digits = Regex.Replace(text, @"\D", string.Empty);
        if (digits.Length >= 11)
        {
            for (var i = 0; i <= digits.Length - 11; i++)
            {
                var candidate = digits.Substring(i, 11);
                if (IsValidTckn(candidate)) return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the three MRZ lines on the back of an ID card among OCR lines, then parses TC, name
    /// and birth date from them independently. Any part that fails stays null while the others can
    /// still be returned.
    /// </summary>
    private static KimlikBilgileri TryParseMRZ(List<string> lines)
    {
        try
        {
            // Spaces and tabs are removed and "(" is turned into the "<" filler before matching;
            // only lines with a filler and at least 15 characters stay candidates.
            var cleaned = lines
                .Select((line, index) => new
                {
                    Original = line,
                    Cleaned = line.Replace(" ", "").Replace("\t", "").Replace("(", "<").ToUpperInvariant(),
                    Index = index
                })
                .Where(x => x.Cleaned.Contains('<') && x.Cleaned.Length >= 15)
                .ToList();

            if (cleaned.Count < 3) return new KimlikBilgileri(null, null, null);

            string? line1 = null;
            string? line2 = null;
            string? line3 = null;

            // The first line starts with "I<" or "<" or contains "TUR". The second follows within
            // four lines, starts with a digit and contains "TUR". The third follows within two
            // lines and contains "<<". The first complete triple found wins.
            for (int i = 0; i < cleaned.Count && line1 is null; i++)
            {
                var c = cleaned[i];
                if (c.Cleaned.StartsWith("I<") || c.Cleaned.StartsWith("<") || c.Cleaned.Contains("TUR"))
                {
                    for (int j = i + 1; j < Math.Min(cleaned.Count, i + 5) && line1 is null; j++)
                    {
                        var c2 = cleaned[j];
                        if (char.IsDigit(c2.Cleaned.FirstOrDefault()) && c2.Cleaned.Contains("TUR"))
                        {
                            for (int k = j + 1; k < Math.Min(cleaned.Count, j + 3) && line1 is null; k++)
                            {
                                var c3 = cleaned[k];
                                if (c3.Cleaned.Contains("<<"))
                                {
                                    line1 = c.Cleaned;
                                    line2 = c2.Cleaned;
                                    line3 = c3.Cleaned;
                                }
                            }
                        }
                    }
                }
            }

            if (line1 is null || line2 is null || line3 is null) return new KimlikBilgileri(null, null, null);

            string? adSoyad = null;
            DateTime? dogumTarihi = null;
            string? tc = null;

            try
            {
                // The TC is taken from positions 14 to 28 of the first line with fillers removed,
                // keeping the first 11 characters if they pass the checksum.
                if (line1.Length >= 29)
                {
                    var tcPart = line1.Substring(14, 15).Replace("<", "").Trim();
                    if (tcPart.Length >= 11)
                    {
                        var cand = new string(tcPart.Take(11).ToArray());
                        if (IsValidTckn(cand)) tc = cand;
                    }
                }

                // Fallback for a shifted line: everything after the first filler that follows
                // "TUR" is used as the TC source.
                if (string.IsNullOrEmpty(tc) && line1.Contains("TUR"))
                {
                    var turIndex = line1.IndexOf("TUR");
                    var afterTur = line1.Substring(turIndex + 3);
                    var fillerIndex = afterTur.IndexOf('<');
                    if (fillerIndex != -1)
                    {
                        var tcPart = afterTur.Substring(fillerIndex + 1).Replace("<", "").Trim();
                        if (tcPart.Length >= 11)
                        {
                            var cand = new string(tcPart.Take(11).ToArray());
                            if (IsValidTckn(cand)) tc = cand;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The third line holds surname, then given names, separated by "<<", with single
                // "<" between words; "SOYAD<<AD<IKINCI" becomes "AD IKINCI SOYAD".
                var parts = line3.Split(new[] { "<<" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var netSurname = parts[0].Replace("<", " ").Trim();
                    var netGivenNames = parts[1].Replace("<", " ").Trim();

                    if (!string.IsNullOrWhiteSpace(netGivenNames) && !string.IsNullOrWhiteSpace(netSurname))
                    {
                        adSoyad = $"{netGivenNames} {netSurname}";
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The second line starts with YYMMDD; years below 50 map to the 2000s, so "850315"
                // gives 15 March 1985 and "030101" gives 1 January 2003.
                if (line2.Length >= 6)
                {
                    var dob = line2.Substring(0, 6);
                    if (dob.All(char.IsDigit))
                    {
                        var yy = int.Parse(dob.Substring(0, 2));
                        var mm = int.Parse(dob.Substring(2, 2));
                        var dd = int.Parse(dob.Substring(4, 2));
                        var fullYear = (yy < 50) ? (2000 + yy) : (1900 + yy);

                        if (mm >= 1 && mm <= 12 && dd >= 1 && dd <= 31)
                        {
                            try
                            {
                                dogumTarihi = new DateTime(fullYear, mm, dd);
                                // Dates in the future or before 1900 are dropped, and day values
                                // that do not exist in that month make the constructor throw,
                                // which also leaves the date null.
                                if (dogumTarihi > DateTime.Today || dogumTarihi < new DateTime(1900, 1, 1))
                                {
                                    dogumTarihi = null;
                                }
                            }
                            catch
                            {
                                dogumTarihi = null;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return new KimlikBilgileri(adSoyad, dogumTarihi, tc);
        }
        catch
        {
            return new KimlikBilgileri(null, null, null);
        }
    }

    /// <summary>
    /// Splits OCR text into trimmed, non-empty lines, treating a null text as empty, and hands them
    /// to the MRZ parser.
    /// </summary>
    private static KimlikBilgileri ExtractKimlikBilgileri(string text)
    {
        var lines = (text ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        return TryParseMRZ(lines);
    }

    /// <summary>
    /// Checks the TC checksum: 11 digits with no leading zero. The 10th digit must equal (7 × sum
    /// of digits 1,3,5,7,9 − sum of digits 2,4,6,8) mod 10, and the 11th must equal the sum of the
    /// first ten mod 10.
    /// </summary>
    private static bool IsValidTckn(string tckn)
    {
        if (tckn.Length != 11) return false;
        if (tckn[0] == '0') return false;
        if (!tckn.All(char.IsDigit)) return false;

        var digits = tckn.Select(c => c - '0').ToArray();

        // For 10000000146, the odd-position sum is 2 and the even-position sum is 0, so check10 =
        // 14 % 10 = 4, which matches the 10th digit.
        var sumOdd = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
        var sumEven = digits[1] + digits[3] + digits[5] + digits[7];
        var check10 = (sumOdd * 7 - sumEven) % 10;
        // C# % can return a negative result, for example 7×1 − 9 = −2 gives −2, so 10 is added,
        // giving 8.
        if (check10 < 0) check10 += 10;
        if (digits[9] != check10) return false;

        // For 10000000146, the first ten digits sum to 6, which matches the final digit.
        var check11 = digits.Take(10).Sum() % 10;
        return digits[10] == check11;
    }
}
