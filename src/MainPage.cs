/*
 * Builds the home dashboard entirely in code, then fills it each time the page appears. It shows
 * cached company details, and when online it runs the startup work once per session: a staged auto
 * sync, sending pending notifications and refreshing history. It then shows the license banner if
 * needed, the five most recent notifications and the last sync time. The static _startupSyncDone
 * flag is shared by every instance and gates that startup work until ResetStartupSync clears it.
 * The overlays are toggled by RunAutoSyncAsync, the error path and the welcome button.
 */
using Microsoft.EntityFrameworkCore;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Pages;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil;

public partial class MainPage : ContentPage
{
    // Oturum başına bir kez: otomatik sync, bekleyen gönderimler ve geçmiş yenileme (çıkışta sıfırlanır).
    private static bool _startupSyncDone;

    /// <summary>
    /// Services are resolved through ServiceHelper in the constructor rather than passed in as
    /// parameters.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly SyncService _syncService;
    private readonly DialogService _dialogService;
    private readonly IDbContextFactory<MobilDbContext> _dbFactory;

    /// <summary>
    /// These controls are created only in InitializeComponent; OnAppearing and the loaders assume
    /// it has already run.
    /// </summary>
    private HorizontalStackLayout FirmaHeader;
    private Image HeaderFirmaLogo;
    private Label HeaderFirmaName;
    private Label WelcomeLabel;
    private Border LicenseExpiredBanner;
    private Label LicenseExpiredLabel;
    private Border YeniBildirimButton;
    private Border BildirimGecmisiButton;
    private Button TumunuGorButton;
    private HorizontalStackLayout BildirimPreviewLoading;
    private Border BildirimPreviewEmpty;
    private VerticalStackLayout BildirimPreviewList;
    private Label LastSyncLabel;
    private Grid BlockingOverlay;
    private ActivityIndicator OverlayLoading;
    private Label OverlayStatusLabel;
    private Grid WelcomeOverlay;
    private Image WelcomeFirmaLogo;
    private Label WelcomeFirmaName;

    public MainPage()
    {
        // Runs first, so every control field is set before OnAppearing or any handler can touch
        // it.
        InitializeComponent();
        _apiService = ServiceHelper.GetRequiredService<ApiService>();
        _syncService = ServiceHelper.GetRequiredService<SyncService>();
        _dialogService = ServiceHelper.GetRequiredService<DialogService>();
        _dbFactory = ServiceHelper.GetRequiredService<IDbContextFactory<MobilDbContext>>();
    }

    /// <summary>
    /// After this, the next OnAppearing on any MainPage instance repeats the auto sync, pending
    /// send and history refresh.
    /// </summary>
    public static void ResetStartupSync() => _startupSyncDone = false;

    private void InitializeComponent()
    {
        var primary = FindColor("Primary");
        var cardStyle = FindResource("DashboardCard") as Style;

        // Üst başlık: firma logosu, adı ve karşılama metni
        HeaderFirmaLogo = new Image { HeightRequest = 40, WidthRequest = 40, Aspect = Aspect.AspectFit };
        var headerLogoFrame = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Padding = new Thickness(2),
            StrokeThickness = 0,
            BackgroundColor = Colors.White,
            Content = HeaderFirmaLogo
        };

        HeaderFirmaName = new Label { TextColor = Colors.White, FontSize = 18, FontAttributes = FontAttributes.Bold };
        WelcomeLabel = new Label { TextColor = FindColor("PrimaryLight"), FontSize = 12 };

        FirmaHeader = new HorizontalStackLayout
        {
            Spacing = 12,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                headerLogoFrame,
                new VerticalStackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Children = { HeaderFirmaName, WelcomeLabel }
                }
            }
        };

        var header = new VerticalStackLayout
        {
            BackgroundColor = primary,
            Padding = new Thickness(20, 25, 20, 16),
            Spacing = 8,
            Children = { FirmaHeader }
        };
        Grid.SetRow(header, 0);

        // Lisans bitti uyarısı
        LicenseExpiredLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        LicenseExpiredBanner = new Border
        {
            IsVisible = false,
            Padding = new Thickness(12),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = new HorizontalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Label { Text = "⚠\uFE0F", FontSize = 20, VerticalOptions = LayoutOptions.Center },
                    LicenseExpiredLabel
                }
            }
        };

        // Yeni bildirim kartı
        var yeniBildirimTitle = new Label { Text = "Yeni Bildirim", FontSize = 18, FontAttributes = FontAttributes.Bold };
        SetThemeColor(yeniBildirimTitle, Label.TextColorProperty, "Gray900", "White");
        var yeniBildirimSubtitle = new Label { Text = "Hızlı bildirim girişi yapın", FontSize = 13 };
        SetThemeColor(yeniBildirimSubtitle, Label.TextColorProperty, "Gray500", "Gray400");

        var yeniBildirimTap = new TapGestureRecognizer();
        yeniBildirimTap.Tapped += OnYeniBildirimClicked;

        YeniBildirimButton = new Border
        {
            Style = cardStyle,
            Content = new HorizontalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    new Border
                    {
                        BackgroundColor = Color.FromArgb("#DCFCE7"),
                        StrokeThickness = 0,
                        Padding = new Thickness(12),
                        HeightRequest = 56,
                        WidthRequest = 56,
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(28) },
                        Content = new Image
                        {
                            Source = "arti_sembolu.png",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 32,
                            WidthRequest = 32,
                            Aspect = Aspect.AspectFit
                        }
                    },
                    new VerticalStackLayout
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 2,
                        Children = { yeniBildirimTitle, yeniBildirimSubtitle }
                    }
                }
            }
        };
        YeniBildirimButton.GestureRecognizers.Add(yeniBildirimTap);

        // Bildirim geçmişi kartı
        var gecmisTitle = new Label { Text = "Bildirim Geçmişi", FontSize = 18, FontAttributes = FontAttributes.Bold };
        SetThemeColor(gecmisTitle, Label.TextColorProperty, "Gray900", "White");
        var gecmisSubtitle = new Label { Text = "Kayıtları filtreleyin ve sayfa sayfa gezin", FontSize = 13 };
        SetThemeColor(gecmisSubtitle, Label.TextColorProperty, "Gray500", "Gray400");

        var gecmisTap = new TapGestureRecognizer();
        gecmisTap.Tapped += OnBildirimGecmisiClicked;

        BildirimGecmisiButton = new Border
        {
            Style = cardStyle,
            Content = new HorizontalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    new Border
                    {
                        BackgroundColor = Color.FromArgb("#E0F2FE"),
                        StrokeThickness = 0,
                        Padding = new Thickness(12),
                        HeightRequest = 56,
                        WidthRequest = 56,
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(28) },
                        Content = new Image
                        {
                            Source = "bildirim_gecmisi.png",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 32,
                            WidthRequest = 32,
                            Aspect = Aspect.AspectFit
                        }
                    },
                    new VerticalStackLayout
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 2,
                        Children = { gecmisTitle, gecmisSubtitle }
                    }
                }
            }
        };
        BildirimGecmisiButton.GestureRecognizers.Add(gecmisTap);

        // Son bildirimler bölümü
        var sonBildirimlerLabel = new Label
        {
            Text = "Son Bildirimler",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        SetThemeColor(sonBildirimlerLabel, Label.TextColorProperty, "Gray900", "White");

        TumunuGorButton = new Button
        {
            Text = "Tümünü Gör",
            BackgroundColor = Colors.Transparent,
            TextColor = primary,
            FontSize = 13,
            Padding = new Thickness(8, 4),
            VerticalOptions = LayoutOptions.Center
        };
        TumunuGorButton.Clicked += OnTumunuGorClicked;

        var sonBildirimlerHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children = { sonBildirimlerLabel, TumunuGorButton }
        };
        Grid.SetColumn(TumunuGorButton, 1);

        var yukleniyorLabel = new Label { Text = "Yükleniyor...", FontSize = 12, VerticalOptions = LayoutOptions.Center };
        SetThemeColor(yukleniyorLabel, Label.TextColorProperty, "Gray500", "Gray400");

        BildirimPreviewLoading = new HorizontalStackLayout
        {
            IsVisible = false,
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new ActivityIndicator { IsRunning = true, HeightRequest = 16, WidthRequest = 16, Color = primary },
                yukleniyorLabel
            }
        };

        var bosLabel = new Label { Text = "Henüz bildirim yok", FontSize = 14, HorizontalOptions = LayoutOptions.Center };
        SetThemeColor(bosLabel, Label.TextColorProperty, "Gray500", "Gray400");

        BildirimPreviewEmpty = new Border
        {
            IsVisible = false,
            Style = cardStyle,
            Padding = new Thickness(20),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = "📋", FontSize = 32, HorizontalOptions = LayoutOptions.Center },
                    bosLabel
                }
            }
        };

        BildirimPreviewList = new VerticalStackLayout { Spacing = 10 };

        var sonBildirimlerSection = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { sonBildirimlerHeader, BildirimPreviewLoading, BildirimPreviewEmpty, BildirimPreviewList }
        };

        // Senkronizasyon kartı
        var senkronTitle = new Label { Text = "Son Senkronizasyon", FontSize = 12, FontAttributes = FontAttributes.Bold };
        SetThemeColor(senkronTitle, Label.TextColorProperty, "Gray700", "Gray300");
        LastSyncLabel = new Label { Text = "-", FontSize = 12 };
        SetThemeColor(LastSyncLabel, Label.TextColorProperty, "Gray500", "Gray400");

        var senkronCard = new Border
        {
            Style = cardStyle,
            Padding = new Thickness(16),
            BackgroundColor = Colors.Transparent,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            Content = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Children =
                {
                    new VerticalStackLayout { Spacing = 4, Children = { senkronTitle, LastSyncLabel } },
                    new Label
                    {
                        Text = "Otomatik mod aktif",
                        FontSize = 10,
                        TextColor = primary,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.End
                    }
                }
            }
        };

        var body = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(24, 24, 0, 0) },
            Content = new ScrollView
            {
                Padding = new Thickness(20, 24, 20, 20),
                Content = new VerticalStackLayout
                {
                    Spacing = 20,
                    Children = { LicenseExpiredBanner, YeniBildirimButton, BildirimGecmisiButton, sonBildirimlerSection, senkronCard }
                }
            }
        };
        SetThemeColor(body, VisualElement.BackgroundColorProperty, "BgLight", "DarkBg");
        Grid.SetRow(body, 1);

        // Yükleniyor overlay
        OverlayLoading = new ActivityIndicator { IsRunning = true, Color = primary, HeightRequest = 40 };
        OverlayStatusLabel = new Label { HorizontalTextAlignment = TextAlignment.Center, FontSize = 14 };
        SetThemeColor(OverlayStatusLabel, Label.TextColorProperty, "Gray900", "White");

        BlockingOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#80000000"),
            Children =
            {
                new Border
                {
                    Style = cardStyle,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 260,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 16,
                        HorizontalOptions = LayoutOptions.Center,
                        Children = { OverlayLoading, OverlayStatusLabel }
                    }
                }
            }
        };
        Grid.SetRowSpan(BlockingOverlay, 2);

        // Hoş geldiniz overlay
        WelcomeFirmaLogo = new Image { HeightRequest = 100, WidthRequest = 100, Aspect = Aspect.AspectFit };
        var hosGeldinizLabel = new Label { Text = "Hoş Geldiniz", HorizontalTextAlignment = TextAlignment.Center };
        SetThemeColor(hosGeldinizLabel, Label.TextColorProperty, "Gray500", "Gray400");
        WelcomeFirmaName = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = primary,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var baslayalimButton = new Button { Text = "Başlayalım" };
        baslayalimButton.Clicked += OnWelcomeCloseClicked;

        WelcomeOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#80000000"),
            Children =
            {
                new Border
                {
                    Style = cardStyle,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 300,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 20,
                        HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                            WelcomeFirmaLogo,
                            new VerticalStackLayout { Spacing = 4, Children = { hosGeldinizLabel, WelcomeFirmaName } },
                            baslayalimButton
                        }
                    }
                }
            }
        };
        Grid.SetRowSpan(WelcomeOverlay, 2);

        Content = new Grid
        {
            BackgroundColor = primary,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { header, body, BlockingOverlay, WelcomeOverlay }
        };
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is missing, so callers end up
    /// assigning a null style or color.
    /// </summary>
    private static object? FindResource(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;
        return null;
    }

    /// <summary>
    /// The 'as' cast also yields null when the resource exists but is not a Color.
    /// </summary>
    private static Color? FindColor(string key) => FindResource(key) as Color;

    private static void SetThemeColor(BindableObject target, BindableProperty property, string lightKey, string darkKey)
    {
        // The property switches between the two resource colors as the app theme changes between
        // light and dark.
        target.SetAppThemeColor(property, FindColor(lightKey), FindColor(darkKey));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Uses cached data so the header fills in without waiting for the network.
        var firma = await _apiService.GetCachedFirmaWelcomeAsync();
        var firmaAdi = firma.Success ? firma.Unvan : null;
        if (!string.IsNullOrWhiteSpace(firmaAdi))
        {
            // Each UI update has its own try, so one failure does not skip the steps that follow.
            try { WelcomeLabel.Text = $"Hoş geldiniz, {firmaAdi}"; } catch { }
            try { HeaderFirmaName.Text = firmaAdi.Trim(); } catch { }
        }

        // Header firma logosu
        try
        {
            if (FirmaHeader != null)
            {
                // Falls back to the bundled app icon when no logo file path is cached.
                FirmaHeader.IsVisible = true;
                // Varsayılan logo (app icon)
                HeaderFirmaLogo.Source = firma.LogoFilePath ?? "app_icon.png";
            }
        }
        catch { }

        // Welcome dialog'daki firma bilgileri
        try
        {
            if (WelcomeFirmaLogo != null)
                WelcomeFirmaLogo.Source = firma.LogoFilePath ?? "app_icon.png";
        }
        catch { }

        try
        {
            // The session check runs only when internet access is reported, because &&
            // short-circuits.
            var isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet
                           && await _apiService.HasValidOnlineSessionAsync();

            if (isOnline && !_startupSyncDone)
            {
                // The flag is set before any await, so an OnAppearing that fires during the sync
                // does not start it again. A failed sync is not retried until ResetStartupSync is
                // called.
                _startupSyncDone = true;

                if (await _apiService.IsAutoSyncPendingAsync())
                    await RunAutoSyncAsync();

                var firmaId = await _apiService.GetFirmaIdAsync();
                if (firmaId.HasValue)
                {
                    await _syncService.TrySendPendingBildirimlerAsync(firmaId.Value);
                    await _syncService.RefreshBildirimGecmisiAsync(firmaId.Value);
                }
            }

            // Lisans süresi bitmişse banner göster
            if (isOnline)
            {
                // The banner is only ever shown here, never hidden, so once visible it stays for
                // the life of the page.
                var lisans = await _apiService.GetLicenseStatusAsync();
                if (lisans.Success && !lisans.HasActiveLicense)
                {
                    LicenseExpiredBanner.IsVisible = true;
                    LicenseExpiredLabel.Text = "Lisans Bitti! Lütfen destek ekipleri ile iletişime geçip lisansınızı aktif hale getiriniz.";
                }
            }

            // Her açılışta: DB'den son kayıtlar
            await LoadRecentNotificationsAsync();
            await LoadLastSyncAsync();
        }
        catch (Exception ex)
        {
            // Hides the overlay in case the exception interrupted RunAutoSyncAsync while the
            // overlay was visible.
            BlockingOverlay.IsVisible = false;
            await _dialogService.ShowAsync("Hata", $"Veriler yüklenirken hata oluştu: {ex.Message}", "Tamam", DialogKind.Error);
        }
    }

    private async Task RunAutoSyncAsync()
    {
        // Loading overlay
        BlockingOverlay.IsVisible = true;
        BlockingOverlay.Opacity = 1.0;
        OverlayStatusLabel.Text = "Otomatik mod başlatılıyor...";

        SyncResult? hata = null;
        // The stage is a small state machine. "full" downloads reference data, and on success it
        // persists "firma" and falls through to the firma step in the same call. If the full step
        // fails, the stage stays "full" and the firma step is skipped. A stored "firma" skips the
        // reference download. Any other value skips both steps and goes straight to the welcome
        // overlay.
        var stage = await _apiService.GetAutoSyncStageAsync();
        if (stage == "full")
        {
            OverlayStatusLabel.Text = "Referans veriler indiriliyor...";
            var full = await _syncService.FullSyncAsync();
            if (full.Success)
            {
                stage = "firma";
                await _apiService.SetAutoSyncStageAsync(stage);
            }
            else hata = full;
        }

        if (stage == "firma")
        {
            OverlayStatusLabel.Text = "Firma verileri indiriliyor...";
            var firmaSync = await _syncService.FirmaSyncAsync();
            // MarkAutoSyncDone is called without await.
            if (firmaSync.Success) _apiService.MarkAutoSyncDone();
            else hata = firmaSync;
        }

        BlockingOverlay.IsVisible = false;
        BlockingOverlay.Opacity = 0.0;

        // On failure the error dialog replaces the welcome overlay.
        if (hata != null)
        {
            await _dialogService.ShowAsync("Hata", hata.Message, "Tamam", DialogKind.Error);
            return;
        }

        // Tries live company data first and falls back to the cache when that call does not
        // succeed.
        var firma = await _apiService.GetFirmaWelcomeAsync();
        if (!firma.Success)
            firma = await _apiService.GetCachedFirmaWelcomeAsync();
        WelcomeFirmaName.Text = firma.Unvan ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(firma.LogoFilePath))
        {
            WelcomeFirmaLogo.Source = firma.LogoFilePath;
            HeaderFirmaLogo.Source = firma.LogoFilePath;
        }
        WelcomeOverlay.IsVisible = true;
    }

    /// <summary>
    /// Switches between the loading, empty and list views. If an exception occurs, only the loading
    /// indicator is hidden, so the list and the empty view may both remain hidden.
    /// </summary>
    private async Task LoadRecentNotificationsAsync()
    {
        try
        {
            var firmaId = await _apiService.GetFirmaIdAsync();
            if (firmaId == null) return;

            await Dispatcher.DispatchAsync(() =>
            {
                BildirimPreviewLoading.IsVisible = true;
                BildirimPreviewList.IsVisible = false;
                BildirimPreviewEmpty.IsVisible = false;
            });

            // Asks the cache for at most 5 items.
            var recentItems = (await _syncService.GetBildirimGecmisiCachedAsync(firmaId.Value, 5)).Items;

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Looks up all product names in one query over the distinct codes. A code with no
            // matching product is shown as "-".
            var urunIds = recentItems.Select(x => x.MalinKodNo).Distinct().ToList();
            var urunMap = await db.Urunler.AsNoTracking()
                .Where(x => urunIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.UrunAdi);

            await Dispatcher.DispatchAsync(() =>
            {
                if (recentItems.Any())
                {
                    BildirimPreviewLoading.IsVisible = false;
                    BildirimPreviewEmpty.IsVisible = false;
                    BildirimPreviewList.IsVisible = true;
                    BildirimPreviewList.Children.Clear();

                    foreach (var item in recentItems.Take(5))
                    {
                        var urunAdi = urunMap.TryGetValue(item.MalinKodNo, out var adi) ? adi : "-";
                        BildirimPreviewList.Children.Add(CreateBildirimPreviewCard(item, urunAdi));
                    }
                }
                else
                {
                    BildirimPreviewLoading.IsVisible = false;
                    BildirimPreviewList.IsVisible = false;
                    BildirimPreviewEmpty.IsVisible = true;
                }
            });
        }
        catch
        {
            BildirimPreviewLoading.IsVisible = false;
        }
    }

    private async Task LoadLastSyncAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Takes the newest LastSyncDate across all rows, converts it to local time and formats it
        // as day.month.year with a 24-hour hour:minute.
        var son = await db.SyncMetalar.AsNoTracking().OrderByDescending(x => x.LastSyncDate).FirstOrDefaultAsync();
        LastSyncLabel.Text = son == null ? "-" : son.LastSyncDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Declared async but never awaits; it simply closes both overlays.
    /// </summary>
    private async void OnWelcomeCloseClicked(object sender, EventArgs e)
    {
        try
        {
            if (WelcomeOverlay is not null)
                WelcomeOverlay.IsVisible = false;

            if (BlockingOverlay is not null)
                BlockingOverlay.IsVisible = false;
        }
        catch { }
    }

    /// <summary>
    /// The route name is the page type's name, and navigation errors are swallowed.
    /// </summary>
    private async void OnYeniBildirimClicked(object? sender, TappedEventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(BildirimPage));
        }
        catch { }
    }

    private async void OnBildirimGecmisiClicked(object? sender, TappedEventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(BildirimGecmisiPage));
        }
        catch { }
    }

    private async void OnTumunuGorClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(BildirimGecmisiPage));
        }
        catch { }
    }

    /// <summary>
    /// Keeps only the digits and adds the 90 prefix. Fewer than 10 digits are returned unchanged,
    /// as are numbers already starting with 90. For example, "0123 456 78 90" gives "01234567890",
    /// the leading 0 is replaced, and the result is "901234567890". A bare 10 digits such as
    /// "1234567890" becomes "901234567890".
    /// </summary>
    private static string NormalizePhone(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length < 10) return digits;
        if (digits.StartsWith("90")) return digits;
        if (digits.StartsWith("0")) return "90" + digits[1..];
        if (digits.Length == 10) return "90" + digits;
        return digits;
    }
}
