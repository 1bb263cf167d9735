using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil;

public partial class MainPage : ContentPage
{
    private class RecentNotificationItem
    {
        public int Id { get; set; }
        public int UniqueId { get; set; }
        public DateTime DateTime { get; set; }
        public string Kanal { get; set; } = string.Empty;
        public string PlakaPreview { get; set; } = string.Empty;
    }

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
        InitializeComponent();
    }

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

        var root = new Grid
        {
            BackgroundColor = primary,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { header, body, BlockingOverlay, WelcomeOverlay }
        };

        Content = root;
    }

    private static object? FindResource(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;
        return null;
    }

    private static Color? FindColor(string key) => FindResource(key) as Color;

    private static void SetThemeColor(BindableObject target, BindableProperty property, string lightKey, string darkKey)
    {
        target.SetAppThemeColor(property, FindColor(lightKey), FindColor(darkKey));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        var firmaAdi = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaAdi();
        if (!string.IsNullOrWhiteSpace(firmaAdi))
        {
            try { WelcomeLabel.Text = $"Hoş geldiniz, {firmaAdi}"; } catch { }
            try { HeaderFirmaName.Text = firmaAdi.Trim(); } catch { }
        }

        // Header firma logosu
        try
        {
            if (FirmaHeader != null)
            {
                FirmaHeader.IsVisible = true;
                // Varsayılan logo (app icon)
                HeaderFirmaLogo.Source = "app_icon.png";
            }
        }
        catch { }

        // Welcome dialog'daki firma bilgileri
        try
        {
            if (WelcomeFirmaLogo != null)
                WelcomeFirmaLogo.Source = "app_icon.png";
        }
        catch { }

        // Lisans süresi bitmişse banner göster
        try
        {
            var lisansBitis = SydeVex.Mobil.Services.FirmaProfilService.GetAktifLisansBitisTarihi();
            var artik = DateTime.Now;
            
            await Task.Delay(500);

            if (lisansBitis.HasValue)
            {
                // Lisansın gerçek bitiş saatini kullan (eşikleme yapmadan)
                // Eğer saat 00:00 ise o günün sonuna (23:59:59) kaydır
                var bitisTarihi = lisansBitis.Value;
                if (bitisTarihi.TimeOfDay == TimeSpan.Zero)
                {
                    bitisTarihi = bitisTarihi.Date.AddDays(1).AddSeconds(-1);
                }

                if (bitisTarihi < artik)
                {
                    LicenseExpiredBanner.IsVisible = true;
                    LicenseExpiredLabel.Text = "Lisans Bitti! Lütfen destek ekipleri ile iletişime geçip lisansınızı aktif hale getiriniz.";
                    
                    // Sadece gerçekten lisansı bitmiş durumdaysa işlemleri engelle ve çık
                    await Task.Delay(500);
                    await Navigation.PushModalAsync(new LicenseExpiredPage());
                    return; // İşlemlere burada devam etme
                }
            }

            // Yeni DB randevu kota bildirimi (lisanstan bağımsız)
            await CheckDbRandevuModuleNotifyAsync();

            // Her açılışta: OCR + Debug beklemeden listeyi dene (DB'den son kayıtlar)
            await LoadRecentNotificationsAsync();

            // 1-2 sn sonra arka planda OCR & tarama yap, sonra listeyi yenile
            // (Eğitim modunda OCR yapılmıyor — Welcome dialog gösterilecek)
            _ = Task.Run(async () =>
            {
                try
                {
                    var firmaKodu = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaKodu();
                    var dm = new SydeVex.Mobil.Services.DatabaseMigrationService();
                    await dm.SwitchToTenantAsync(firmaKodu);
                    var db = dm.GetCurrentDbContext();

                    var tarihSetting = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "OtomatikModBaslangicTarihi");
                    bool isTrainingMode = tarihSetting == null || string.IsNullOrWhiteSpace(tarihSetting.Value);

                    if (!isTrainingMode)
                    {
                        await Task.Delay(1600);
                        var ocrService = new SydeVex.Mobil.Services.NotificationOcrService();
                        await ocrService.ProcessPendingNotificationsAsync();

                        await Task.Delay(200);
                        var monitor = new SydeVex.Mobil.Services.EuasBackgroundMonitor();
                        await monitor.TaraVeIslaAsync(App.CurrentUsername, App.CurrentUserNameSurname);
                        await RefreshNotificationPreviewsAfterScanAsync();
                    }
                }
                catch { }
            });

            await Task.Delay(900);


            // Loading overlay (RandevuPage ile aynı görünüm)
            BlockingOverlay.IsVisible = true;
            BlockingOverlay.Opacity = 1.0;
            OverlayStatusLabel.Text = "Otomatik mod başlatılıyor...";

            await Task.Delay(600);


            // OcrLanguages.xml deploy (eski mekanizmayla aynı: FileSystem AppDataDirectory)
            try
            {
                var assetPath = Path.Combine(FileSystem.AppDataDirectory, "OcrLanguages.xml");
                if (!File.Exists(assetPath))
                    await DeployOcrLanguagesAsset();
            }
            catch { }

            // Otomatik bildirim merkezi servisini başlat (modüllerin yüklenmesini tetikler)
            SmsListenerService.App.StartSmsService();
            
            // Reactive UI bağlantısı
            SydeVex.Mobil.Services.BildirimGuncellemeServisi.GuncellemeTamamlandi += async (eklenenler, buAkis) => {
                await LoadRecentNotificationsAsync();
            };
            
            await Task.Delay(600);
            BlockingOverlay.IsVisible = false;
            BlockingOverlay.Opacity = 0.0;

            await CheckEasyLoginInfoScreenAsync();
        }
        catch { }
    }

    private async Task CheckEasyLoginInfoScreenAsync()
    {
        if (Preferences.Default.Get("EasyLoginMvp_Launch", false))
            return;

        Preferences.Default.Set("EasyLoginMvp_Launch", true);
        await Task.Delay(220);
        await Navigation.PushModalAsync(new Pages.EasyLoginInfoPage());
    }

    private async Task CheckDbRandevuModuleNotifyAsync()
    {
        try
        {
            var firmaKodu = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaKodu();
            if (string.IsNullOrEmpty(firmaKodu)) return;

            var db = new AppDatabase();
            var today = DateTime.Now.Date;
            var logs = await db.RandevuLogKayitlars
                .Where(r => r.FirmaKodu == firmaKodu && r.KayitTarihi >= today && r.KayitTarihi < today.AddDays(1))
                .ToListAsync();

            if (!logs.Any()) return;

            var toplamBasarili = logs.Count;
            var toplamHata = logs.Sum(x => x.HataliKayitSayisi);
            var hataliRandevular = logs.Where(l => l.HataliKayitSayisi > 0 && !string.IsNullOrWhiteSpace(l.HataliRandevuDetaylariJson)).ToList();

            var body = $"Bugün: {toplamBasarili} başarılı, {toplamHata} hatalı kayıt";
            if (toplamHata > 0 && hataliRandevular.Any())
            {
                body += "\n\nHatalı randevular:";
                foreach (var hr in hataliRandevular.Take(5)) // İlk 5 hatayı göster
                {
                    body += $"\n{hr.Saat} - {hr.Plaka} - {hr.SonucMesaji}";
                }
                if (hataliRandevular.Count > 5)
                    body += $"\n(+{hataliRandevular.Count - 5} daha)";
            }

            await NotificationService.NotifyAsync("📊 DB Randevu Modülü", body);
        }
        catch { }
    }

    private async Task LoadRecentNotificationsAsync()
    {
        try
        {
            var firmaKodu = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaKodu();
            if (string.IsNullOrEmpty(firmaKodu)) return;

            var db = new AppDatabase();

            await Dispatcher.DispatchAsync(() =>
            {
                BildirimPreviewLoading.IsVisible = true;
                BildirimPreviewList.IsVisible = false;
                BildirimPreviewEmpty.IsVisible = false;
            });

            await Task.Delay(50);

            // Son bildirimleri auto EUAS tarama ile DB'ye bas
            try { await SydeVex.Mobil.Services.AutoRandevuMonitorService.SyncLastPreviewNotificationsAsync(); } catch { }
            try { await new SydeVex.Mobil.Services.EuasBackgroundMonitor().TaraVeIslaAsync(App.CurrentUsername, App.CurrentUserNameSurname); } catch { }

            var recentFromRandevu = await db.RandevuKayitlar
                .Where(r => r.FirmaKodu == firmaKodu && r.DurumKodu <= 300)
                .OrderByDescending(r => r.KayitTarihi)
                .Take(5)
                .Select(r => new RecentNotificationItem
                {
                    Id = (int)r.Id,
                    UniqueId = r.UniqueRandevuId,
                    DateTime = r.KayitTarihi,
                    Kanal = string.IsNullOrWhiteSpace(r.HataliKayitKaynagi) ? "auto" : r.HataliKayitKaynagi,
                    PlakaPreview = r.Plaka
                })
                .ToListAsync();

            var recentFromNot = await db.RandevuBildirimleri
                .Where(r => r.FirmaKodu == firmaKodu)
                .OrderByDescending(r => r.ReceivedAt)
                .Take(5)
                .ToListAsync();

            var recentItems = recentFromRandevu
                .Concat(recentFromNot.Select(r => new RecentNotificationItem
                {
                    Id = (int)r.Id,
                    UniqueId = 0,
                    DateTime = r.ReceivedAt,
                    Kanal = r.UygulamaOzel ?? r.Kanal ?? "manuel",
                    PlakaPreview = r.Plaka
                }))
                .OrderByDescending(x => x.DateTime)
                .Take(5)
                .ToList();

            _visibleNotificationItems = recentItems;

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
                        var prefix = !string.IsNullOrWhiteSpace(item.PlakaPreview)
                            ? (item.PlakaPreview.Length > 8 ? item.PlakaPreview[..8] + "..." : item.PlakaPreview)
                            : "-";

                        var phoneFromDb = db.RandevuBildirimleri
                            .Where(r => r.Id == item.Id)
                            .Select(r => r.Telefon)
                            .FirstOrDefault();
                        var phoneNormalized = NormalizePhone(phoneFromDb);
                        var displayText = string.IsNullOrWhiteSpace(phoneNormalized)
                            ? $"{item.DateTime.ToString("HH:mm")}  {prefix}"
                            : phoneNormalized;

                        var primalStack = new HorizontalStackLayout { Spacing = 6 };

                        var label = new Label
                        {
                            Text = displayText,
                            FontSize = 12,
                            TextColor = Colors.Red,
                            VerticalOptions = LayoutOptions.Center
                        };
                        var tapGesture = new TapGestureRecognizer { CommandParameter = item.Id };
                        tapGesture.Tapped += OnBildirimGecmisiClicked;
                        label.GestureRecognizers.Add(tapGesture);

                        primalStack.Children.Add(label);
                        BildirimPreviewList.Children.Add(primalStack);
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
        catch { }
    }

    private async Task RefreshNotificationPreviewsAfterScanAsync()
    {
        try
        {
            var firmaKodu = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaKodu();
            if (string.IsNullOrEmpty(firmaKodu)) return;

            var db = new AppDatabase();

            await Dispatcher.DispatchAsync(() =>
            {
                BildirimPreviewLoading.IsVisible = true;
                BildirimPreviewList.IsVisible = false;
                BildirimPreviewEmpty.IsVisible = false;
            });
            await Task.Delay(50);

            var recentRandevu = await db.RandevuKayitlar
                .Where(r => r.FirmaKodu == firmaKodu && r.DurumKodu <= 300)
                .OrderByDescending(r => r.KayitTarihi)
                .Take(5)
                .Select(r => new RecentNotificationItem
                {
                    Id = (int)r.Id,
                    UniqueId = r.UniqueRandevuId,
                    DateTime = r.KayitTarihi,
                    Kanal = string.IsNullOrWhiteSpace(r.HataliKayitKaynagi) ? "auto" : r.HataliKayitKaynagi,
                    PlakaPreview = r.Plaka
                })
                .ToListAsync();

            var recentNot = await db.RandevuBildirimleri
                .Where(r => r.FirmaKodu == firmaKodu)
                .OrderByDescending(r => r.ReceivedAt)
                .Take(5)
                .ToListAsync();

            var recentItems = recentRandevu
                .Concat(recentNot.Select(r => new RecentNotificationItem
                {
                    Id = (int)r.Id,
                    UniqueId = 0,
                    DateTime = r.ReceivedAt,
                    Kanal = r.UygulamaOzel ?? r.Kanal ?? "manuel",
                    PlakaPreview = r.Plaka
                }))
                .OrderByDescending(x => x.DateTime)
                .Take(5)
                .ToList();

            await Dispatcher.DispatchAsync(() =>
            {
                BildirimPreviewLoading.IsVisible = false;

                if (recentItems.Any())
                {
                    BildirimPreviewEmpty.IsVisible = false;
                    BildirimPreviewList.IsVisible = true;
                    BildirimPreviewList.Children.Clear();

                    foreach (var item in recentItems.Take(5))
                    {
                        var prefix = !string.IsNullOrWhiteSpace(item.PlakaPreview)
                            ? (item.PlakaPreview.Length > 8 ? item.PlakaPreview[..8] + "..." : item.PlakaPreview)
                            : "-";

                        var phoneFromDb = db.RandevuBildirimleri
                            .Where(r => r.Id == item.Id)
                            .Select(r => r.Telefon)
                            .FirstOrDefault();
                        var phoneNormalized = NormalizePhone(phoneFromDb);
                        var displayText = string.IsNullOrWhiteSpace(phoneNormalized)
                            ? $"{item.DateTime.ToString("HH:mm")}  {prefix}"
                            : phoneNormalized;

                        var primalStack = new HorizontalStackLayout { Spacing = 6 };
                        var label = new Label
                        {
                            Text = displayText,
                            FontSize = 12,
                            TextColor = Colors.Red,
                            VerticalOptions = LayoutOptions.Center
                        };
                        var tapGesture = new TapGestureRecognizer { CommandParameter = item.Id };
                        tapGesture.Tapped += OnBildirimGecmisiClicked;
                        label.GestureRecognizers.Add(tapGesture);

                        primalStack.Children.Add(label);
                        BildirimPreviewList.Children.Add(primalStack);
                    }
                }
                else
                {
                    BildirimPreviewEmpty.IsVisible = true;
                    BildirimPreviewList.IsVisible = false;
                }
            });
        }
        catch { }
    }

    private async Task DeployOcrLanguagesAsset()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("OcrLanguages.xml");
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();
            var fullPath = Path.Combine(FileSystem.AppDataDirectory, "OcrLanguages.xml");
            await File.WriteAllTextAsync(fullPath, content);
            System.Diagnostics.Debug.WriteLine($"OcrLanguages.xml deploy edildi: {fullPath}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"OcrLanguages.xml deploy hatasi: {ex.Message}");
        }
    }

    private async void OnWelcomeCloseClicked(object sender, EventArgs e)
    {
        try
        {
            if (WelcomeOverlay is not null)
                WelcomeOverlay.IsVisible = false;

            if (BlockingOverlay is not null)
                BlockingOverlay.IsVisible = false;

            // OCR ve arka plan taramasını başlat (welcome kapandıktan sonra)
            _ = Task.Run(async () =>
            {
                try
                {
                    var firmaKodu = SydeVex.Mobil.Services.FirmaProfilService.GetAktifFirmaKodu();
                    var dm = new SydeVex.Mobil.Services.DatabaseMigrationService();
                    await dm.SwitchToTenantAsync(firmaKodu);

                    var ocrService = new SydeVex.Mobil.Services.NotificationOcrService();
                    await ocrService.ProcessPendingNotificationsAsync();

                    await Task.Delay(200);
                    var monitor = new SydeVex.Mobil.Services.EuasBackgroundMonitor();
                    await monitor.TaraVeIslaAsync();

                    await RefreshNotificationPreviewsAfterScanAsync();
                }
                catch { }
            });
        }
        catch { }
    }

    private async void OnYeniBildirimClicked(object? sender, TappedEventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(YeniBildirimPage));
        }
        catch { }
    }

    private async void OnBildirimGecmisiClicked(object? sender, TappedEventArgs e)
    {
        try
        {
            int randevuId = 0;
            
            if (e?.Parameter is int id)
            {
                randevuId = id;
            }

            await Shell.Current.GoToAsync($"{nameof(BildirimGecmisiPage)}?randevuId={randevuId}");
        }
        catch { }
    }

    private async void OnTumunuGorClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(BildirimPage));
        }
        catch { }
    }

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
