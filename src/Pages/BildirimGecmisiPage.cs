/*
 * Shows a paged, filterable list of notification history records for the current firm. Records are
 * read from the local database through SyncService and given lookup names before binding.
 * OnAppearing resolves the firm id and loads the current page locally, then pulls server data in
 * bulk and reloads if the device is online with a valid session and no automatic refresh has run
 * yet. Status chips, the search box and previous/next buttons change the shared filter and page
 * fields and call LoadPageAsync, while the _loading flag keeps a load and a refresh from running
 * at the same time.
 */
using System.Collections.ObjectModel;
using SydeVex.Mobil.Behaviors;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    private readonly ApiService _apiService;
    private readonly SyncService _syncService;
    private readonly IDbContextFactory<MobilDbContext> _dbFactory;
    private readonly DialogService _dialogService;
    /// <summary>
    /// The one collection bound to ItemsCollection; LoadPageAsync clears and refills it in place,
    /// so the binding set in the constructor stays valid.
    /// </summary>
    private readonly ObservableCollection<BildirimGecmisiItemVm> _items = new();
    private int _firmaId;
    /// <summary>
    /// One-based page index; LoadPageAsync overwrites it with the page number the service reports,
    /// so the service's value wins over the requested one.
    /// </summary>
    private int _page = 1;
    private string _filter = string.Empty;
    /// <summary>
    /// Null means no status filter; OnStatusChipTapped turns an empty chip parameter into null.
    /// </summary>
    private string? _statusFilter = null;
    private const int PageSize = 20;
    /// <summary>
    /// Shared guard for LoadPageAsync and RefreshFromApiAsync; a call made while it is set returns
    /// at once and is not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only when OnAppearing actually starts an API refresh, so a failed connectivity or
    /// session check lets the next appearance try again.
    /// </summary>
    private bool _didInitialRefresh;
    private Border[] _statusChips = null!;
    /// <summary>
    /// Status key to chip; UpdateChipStyles searches it by value to find each chip's key, with ""
    /// belonging to ChipTumu.
    /// </summary>
    private readonly Dictionary<string, Border> _chipMap = new();

    /// <summary>
    /// Resolves the services through ServiceHelper for cases where the page is created without
    /// constructor injection.
    /// </summary>
    public BildirimGecmisiPage() : this(
        ServiceHelper.GetRequiredService<ApiService>(),
        ServiceHelper.GetRequiredService<SyncService>(),
        ServiceHelper.GetRequiredService<IDbContextFactory<MobilDbContext>>(),
        ServiceHelper.GetRequiredService<DialogService>())
    {
    }

    public BildirimGecmisiPage(ApiService apiService, SyncService syncService, IDbContextFactory<MobilDbContext> dbFactory, DialogService dialogService)
    {
        InitializeComponent();
        _apiService = apiService;
        _syncService = syncService;
        _dbFactory = dbFactory;
        _dialogService = dialogService;
        ItemsCollection.ItemsSource = _items;

        _statusChips = new[] { ChipTumu, ChipBekliyor, ChipSunucuda, ChipTamamlandi, ChipHata };
        _chipMap[""] = ChipTumu;
        _chipMap["Bekliyor"] = ChipBekliyor;
        _chipMap["Sunucuda"] = ChipSunucuda;
        _chipMap["Tamamlandi"] = ChipTamamlandi;
        _chipMap["Hata"] = ChipHata;
    }

    /// <summary>
    /// The status comes from the tap gesture's parameter; a missing or non-string parameter is
    /// treated as "".
    /// </summary>
    private void OnStatusChipTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v) v.AnimateTap();
        var status = e.Parameter as string ?? "";
        if (_statusFilter == status) return;
        _statusFilter = string.IsNullOrEmpty(status) ? null : status;
        // Gets the raw string rather than _statusFilter, because the all chip is keyed by "" and
        // not null.
        UpdateChipStyles(status);
        _page = 1;
        // Not awaited; if a load or refresh is running, this load is skipped by the _loading
        // guard.
        _ = LoadPageAsync(resetToFirstPage: true);
    }

    private void UpdateChipStyles(string activeStatus)
    {
        // All four style keys must exist in the application resources, since each is cast and used
        // without a check.
        var activeStyle = (Style)Microsoft.Maui.Controls.Application.Current.Resources["StatusChipActive"];
        var inactiveStyle = (Style)Microsoft.Maui.Controls.Application.Current.Resources["StatusChip"];
        var activeLabelStyle = (Style)Microsoft.Maui.Controls.Application.Current.Resources["StatusChipLabelActive"];
        var inactiveLabelStyle = (Style)Microsoft.Maui.Controls.Application.Current.Resources["StatusChipLabel"];

        foreach (var chip in _statusChips)
        {
            // A chip missing from _chipMap gets a null key from the default pair and is styled
            // inactive.
            var isActive = _chipMap.FirstOrDefault(x => x.Value == chip).Key == activeStatus;
            chip.Style = isActive ? activeStyle : inactiveStyle;
            // The label is styled whether it is the chip's direct content or the first Label
            // inside a HorizontalStackLayout; other content layouts leave the label unstyled.
            if (chip.Content is Label lbl) lbl.Style = isActive ? activeLabelStyle : inactiveLabelStyle;
            else if (chip.Content is HorizontalStackLayout hsl)
            {
                var lbl2 = hsl.Children.OfType<Label>().FirstOrDefault();
                if (lbl2 != null) lbl2.Style = isActive ? activeLabelStyle : inactiveLabelStyle;
            }
        }
    }

    /// <summary>
    /// Runs on every appearance, reloading the current page with the current filters before any
    /// network refresh.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var firmaId = await _apiService.GetFirmaIdAsync();
        if (!firmaId.HasValue)
        {
            StatusLabel.Text = "Firma bilgisi bulunamadı.";
            return;
        }

        _firmaId = firmaId.Value;
        // The local load runs first so stored data is shown before any network work.
        await LoadPageAsync();

        // Checks connectivity first so the session check is only made when internet access is
        // reported.
        var canInitialRefresh = !_didInitialRefresh &&
            Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        if (canInitialRefresh)
        {
            canInitialRefresh = await _apiService.HasValidOnlineSessionAsync();
        }

        if (canInitialRefresh)
        {
            _didInitialRefresh = true;
            await RefreshFromApiAsync();
        }
    }

    /// <summary>
    /// Fetches one page of PageSize rows for the current firm, page and filters, rebuilds the bound
    /// items and updates the labels and buttons. Errors go to StatusLabel instead of being thrown.
    /// </summary>
    private async Task LoadPageAsync(bool resetToFirstPage = false)
    {
        if (_loading) return;
        try
        {
            _loading = true;
            Loading.IsVisible = true;

            if (resetToFirstPage)
                _page = 1;

            var result = await _syncService.GetBildirimGecmisiPagedAsync(_firmaId, _page, PageSize, _filter, _statusFilter);
            _items.Clear();
            foreach (var item in await BuildViewModelsAsync(result.Items))
                _items.Add(item);

            StatusLabel.Text = result.Message;
            // For example, page 2 of 5 with 87 records shows "Sayfa 2/5 • 87 kayıt".
            PageLabel.Text = $"Sayfa {result.Page}/{result.TotalPages} • {result.TotalCount} kayıt";
            // Both buttons follow the page the service returned; with TotalPages 0, Next stays
            // disabled.
            PrevButton.IsEnabled = result.Page > 1;
            NextButton.IsEnabled = result.Page < result.TotalPages;
            _page = result.Page;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Liste yüklenemedi: " + ex.Message;
        }
        finally
        {
            Loading.IsVisible = false;
            _loading = false;
        }
    }

    private async Task RefreshFromApiAsync()
    {
        if (_loading) return;
        // Filter values are saved before the refresh so the finally block can tell whether the
        // user changed them meanwhile.
        var filter = _filter;
        var statusFilter = _statusFilter;
        try
        {
            _loading = true;
            Loading.IsVisible = true;
            StatusLabel.Text = "Sunucudan güncelleniyor...";

            // Connectivity and session are checked again because the refresh button reaches this
            // method without the checks in OnAppearing.
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                StatusLabel.Text = "İnternet yok - SQLite gösteriliyor.";
                return;
            }

            var isSessionValid = await _apiService.HasValidOnlineSessionAsync();
            if (!isSessionValid)
            {
                StatusLabel.Text = "Oturum geçersiz - SQLite gösteriliyor.";
                return;
            }

            // If the bulk refresh fails, its message is shown and the list keeps its current local
            // contents.
            var syncRes = await _syncService.RefreshBildirimGecmisiBulkAsync(_firmaId, 3, 50, 500);
            if (!syncRes.Success)
            {
                StatusLabel.Text = syncRes.Message;
                return;
            }

            StatusLabel.Text = "Güncellendi.";
            // _loading must be cleared first, or the guard in LoadPageAsync would make this reload
            // return without doing anything.
            _loading = false;
            await LoadPageAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Yenileme başarısız: " + ex.Message;
        }
        finally
        {
            Loading.IsVisible = false;
            // This runs after the early returns too, so a filter change made during a failed or
            // skipped refresh still reloads page one.
            _loading = false;

            // Yenileme sürerken filtre değiştiyse güncel filtreyle yeniden yükle
            if (filter != _filter || statusFilter != _statusFilter)
                await LoadPageAsync(resetToFirstPage: true);
        }
    }

    private async void OnRefreshClicked(object sender, TappedEventArgs e)
    {
        RefreshButton.AnimateTap();
        await RefreshFromApiAsync();
    }

    private async void OnPrevClicked(object sender, EventArgs e)
    {
        // Prev is blocked at page one; Next has no such check and relies on LoadPageAsync taking
        // the page number the service returns.
        if (_page <= 1) return;
        if (sender is View btn) btn.AnimateTap();
        _page--;
        await LoadPageAsync();
    }

    private async void OnNextClicked(object sender, EventArgs e)
    {
        if (sender is View btn) btn.AnimateTap();
        _page++;
        await LoadPageAsync();
    }

    private async void OnFilterTextChanged(object sender, TextChangedEventArgs e)
    {
        // Input is trimmed before filtering, and every text change restarts from page one.
        _filter = (e.NewTextValue ?? string.Empty).Trim();
        await LoadPageAsync(resetToFirstPage: true);
    }

    private async void OnCardTapped(object sender, TappedEventArgs e)
    {
        if (sender is not View view) return;
        await view.AnimateTapAsync();
        if (view.BindingContext is not BildirimGecmisiItemVm vm) return;

        try
        {
            // The popup gets the TaskCompletionSource, and awaiting its task keeps this handler
            // suspended until the popup completes it; any exception is ignored.
            var tcs = new TaskCompletionSource<bool>();
            var popup = new BildirimDetayPopup(vm, tcs);
            await MainThread.InvokeOnMainThreadAsync(async () =>
                await Navigation.PushModalAsync(popup, animated: true));
            await tcs.Task;
        }
        catch { }
    }

    /// <summary>
    /// Collects the distinct ids from the rows and runs one query per lookup table, skipping a
    /// query when it has no ids, while unit names are always loaded in full. Missing names become
    /// "-", and a missing unit name becomes empty.
    /// </summary>
    private async Task<List<BildirimGecmisiItemVm>> BuildViewModelsAsync(List<BildirimGecmisLocal> items)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var urunIds = items.Select(x => x.MalinKodNo).Distinct().ToList();
        var bildirimTuruIds = items.Select(x => x.BildirimTuru).Distinct().ToList();
        var urunCinsIds = items.Select(x => x.MalinCinsiId).Where(x => x > 0).Distinct().ToList();
        var malinNiteligiIds = items.Select(x => x.MalinNiteligi).Where(x => x > 0).Distinct().ToList();

        var birimMap = await db.UrunBirimleri.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.UrunBirimAdi);
        var urunMap = urunIds.Count == 0 ? new Dictionary<int, string>() :
            await db.Urunler.AsNoTracking().Where(x => urunIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.UrunAdi);
        var bildirimTuruMap = bildirimTuruIds.Count == 0 ? new Dictionary<int, string>() :
            await db.BildirimTurleri.AsNoTracking().Where(x => bildirimTuruIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.BildirimTuruAdi);
        var urunCinsMap = urunCinsIds.Count == 0 ? new Dictionary<int, string>() :
            await db.UrunCinsleri.AsNoTracking().Where(x => urunCinsIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.UrunCinsAdi);
        var malinNiteligiMap = malinNiteligiIds.Count == 0 ? new Dictionary<int, string>() :
            await db.MalinNitelikleri.AsNoTracking().Where(x => malinNiteligiIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.MalinNiteligiAdi);

        var result = new List<BildirimGecmisiItemVm>(items.Count);
        foreach (var x in items)
        {
            var urunAdi = urunMap.TryGetValue(x.MalinKodNo, out var n) ? n : "-";
            var turAdi = bildirimTuruMap.TryGetValue(x.BildirimTuru, out var tn) ? tn : "-";
            var birimAdi = birimMap.TryGetValue(x.MiktarBirimId, out var bn) ? bn : string.Empty;
            var urunCinsiAdi = x.MalinCinsiId > 0 && urunCinsMap.TryGetValue(x.MalinCinsiId, out var urunCinsiName) ? urunCinsiName : "-";
            var malinTuruAdi = x.MalinNiteligi > 0 && malinNiteligiMap.TryGetValue(x.MalinNiteligi, out var malinTuruName) ? malinTuruName : "-";
            // A non-positive price becomes null rather than zero.
            var birimFiyat = x.MalinSatisFiyat > 0 ? (double?)x.MalinSatisFiyat : null;
            // A plate number takes precedence over document data, so a row with both a plate and a
            // BelgeNo reads "Araç Plaka". A row with only BelgeTipi above zero reads "Belge", and
            // a row with neither reads "Mobil".
            var bildirimYontemi = "Mobil";
            if (!string.IsNullOrWhiteSpace(x.AracPlakaNo))
                bildirimYontemi = "Araç Plaka";
            else if (!string.IsNullOrWhiteSpace(x.BelgeNo) || x.BelgeTipi > 0)
                bildirimYontemi = "Belge";

            // Blank producer and plate strings are stored as null so that empty text is not
            // displayed as a value.
            result.Add(new BildirimGecmisiItemVm(x)
            {
                UrunAdi = urunAdi,
                BildirimTuruAdi = turAdi,
                UrunCinsiAdi = urunCinsiAdi,
                MalinTuruAdi = malinTuruAdi,
                BirimAdi = birimAdi,
                BirimFiyat = birimFiyat,
                UreticiTc = string.IsNullOrWhiteSpace(x.IkinciKisiTcKimlikVergiNo) ? null : x.IkinciKisiTcKimlikVergiNo,
                UreticiAdi = string.IsNullOrWhiteSpace(x.IkinciKisiAdSoyad) ? null : x.IkinciKisiAdSoyad,
                AracPlakaNo = string.IsNullOrWhiteSpace(x.AracPlakaNo) ? null : x.AracPlakaNo,
                BildirimYontemi = bildirimYontemi
            });
        }
        return result;
    }

    private async void OnBackClicked(object sender, TappedEventArgs e)
    {
        try
        {
            // Awaited so the tap animation finishes before the page navigates back; errors from
            // either step are ignored.
            await BackButton.AnimateTapForNavAsync(0.94, 35u);
            await Shell.Current.GoToAsync("..", false);
        }
        catch { }
    }
}
