/*
 * Code-behind for a settings screen that restores and saves a dark-mode choice, shows firm, user
 * and license details, opens a support link, and logs the user out. The constructor sets the
 * switch from stored preferences while a guard flag stops the toggle handler from saving that
 * programmatic change. Each time the page appears, it loads the profile and then the license
 * status, one after the other. The profile comes from a cached API call, a stored user id and a
 * local database lookup. The license is queried online only when the device is connected and the
 * session is valid.
 */
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly ApiService _apiService;
    private readonly DialogService _dialogService;
    private readonly IDbContextFactory<Data.MobilDbContext> _dbFactory;
    private readonly SyncService _syncService;
    /// <summary>
    /// Set only while LoadSettingsState runs, so OnDarkModeToggled does not save or apply a theme
    /// for switch changes made by code.
    /// </summary>
    private bool _isLoadingSettings;

    /// <summary>
    /// Resolves the four services through ServiceHelper and chains to the injecting constructor, so
    /// the page can be created without arguments.
    /// </summary>
    public SettingsPage()
        : this(
            ServiceHelper.GetRequiredService<ApiService>(),
            ServiceHelper.GetRequiredService<DialogService>(),
            ServiceHelper.GetRequiredService<IDbContextFactory<Data.MobilDbContext>>(),
            ServiceHelper.GetRequiredService<SyncService>())
    {
    }

    public SettingsPage(
        ApiService apiService,
        DialogService dialogService,
        IDbContextFactory<Data.MobilDbContext> dbFactory,
        SyncService syncService)
    {
        // Must run before LoadSettingsState, which reads and sets DarkModeSwitch.
        InitializeComponent();
        _apiService = apiService;
        _dialogService = dialogService;
        _dbFactory = dbFactory;
        _syncService = syncService;

        LoadSettingsState();
    }

    private void LoadSettingsState()
    {
        _isLoadingSettings = true;
        try
        {
            // A value of -1 means nothing has been saved yet; OnDarkModeToggled stores 1 for dark
            // and 0 for light. For example, a stored 0 turns the switch off and returns without
            // checking the system theme.
            var mode = Preferences.Get("app_dark_mode_v2", -1);
            if (mode >= 0)
            {
                DarkModeSwitch.IsToggled = mode == 1;
                return;
            }
    
            // Falls back to Light when there is no current Application.
            var currentTheme = Application.Current?.RequestedTheme ?? AppTheme.Light;
            DarkModeSwitch.IsToggled = currentTheme == AppTheme.Dark;
        }
        finally
        {
            // Runs on the early return as well, so the toggle handler is never left disabled.
            _isLoadingSettings = false;
        }
    }


    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        await LoadUserProfileAsync();
        await LoadLicenseInfoAsync();
    }

    private void OnDarkModeToggled(object? sender, ToggledEventArgs e)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        // Writes to the same key that LoadSettingsState reads, then applies the theme at once.
        Preferences.Set("app_dark_mode_v2", e.Value ? 1 : 0);
        Application.Current!.UserAppTheme = e.Value ? AppTheme.Dark : AppTheme.Light;
    }

    private async void OnSupportClicked(object? sender, EventArgs e)
    {
        try
        {
            // Telefon numarası veya WhatsApp linki
            var uri = new Uri("https://wa.me/905000000000?text=JALTAZO%20Portal%20Destek");
            // Any failure to open the link shows the error dialog instead.
            await Browser.Default.OpenAsync(uri, BrowserLaunchMode.External);
        }
        catch
        {
            await _dialogService.ShowAsync("Hata", "Bağlantı açılamadı.", "Tamam", DialogKind.Error);
        }
    }

    private async Task LoadUserProfileAsync()
    {
        try
        {
            var response = await _apiService.GetCachedFirmaWelcomeAsync();
            // Shows the "Firma" placeholder when the call fails or the title is blank.
            FirmaNameLabel.Text = response.Success
                ? (string.IsNullOrWhiteSpace(response.Unvan) ? "Firma" : response.Unvan!)
                : "Firma";

            var userId = await _apiService.GetUserIdAsync();
            // With no stored user id, the labels get placeholders and the database is not queried.
            if (userId == null)
            {
                UserNameLabel.Text = "Kullanıcı";
                UserEmailLabel.Text = string.Empty;
                return;
            }

            // Uses a fresh context for each load, disposed on exit; the read-only lookup is by
            // user id.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var kullanici = await db.Kullanicilar
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == userId.Value);

            UserNameLabel.Text = string.IsNullOrWhiteSpace(kullanici?.AdSoyad) ? "Kullanıcı" : kullanici!.AdSoyad!;
            UserEmailLabel.Text = string.IsNullOrWhiteSpace(kullanici?.GirisEposta) ? string.Empty : kullanici!.GirisEposta!;
        }
        catch
        {
            // Any exception resets all three labels, including the firm name set earlier.
            FirmaNameLabel.Text = "Firma";
            UserNameLabel.Text = "Kullanıcı";
            UserEmailLabel.Text = string.Empty;
        }
    }

    private async Task LoadLicenseInfoAsync()
    {
        try
        {
            // Online means both internet access and a valid API session; if either check fails,
            // the license query is skipped.
            var isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
            if (isOnline)
            {
                isOnline = await _apiService.HasValidOnlineSessionAsync();
            }

            if (isOnline)
            {
                var response = await _apiService.GetLicenseStatusAsync();
                if (response.Success)
                {
                    // An unsuccessful response falls through to the offline message below.
                    UpdateLicenseUI(response.DaysRemaining, response.HasActiveLicense);
                    return;
                }
            }

            // Çevrimdışıysa veya online sorgu başarısız olduysa
            ExpireDateLabel.Text = "Durum kontrol edilemedi (Offline)";
        }
        catch
        {
            // Hata olsa bile Settings sayfasında kullanıcıya hata mesajı göstermeden sessiz kalıyoruz.
        }
    }

    private void UpdateLicenseUI(int? daysRemaining, bool isActive)
    {
        // An inactive license takes precedence whatever daysRemaining holds.
        if (!isActive)
        {
            LicenseStatusLabel.Text = "SÜRESİ DOLDU";
            LicenseStatusLabel.TextColor = Colors.White;
            LicenseStatusBadge.BackgroundColor = Colors.Red;
            ExpireDateLabel.Text = "Lütfen lisansınızı yenileyiniz.";
            return;
        }

        // Aktif Durum
        if (daysRemaining.HasValue)
        {
            // Reached only for an active license with a day count; an active license with null
            // leaves the badge unchanged. For example, 12 shows "12 gün kaldı".
            LicenseStatusLabel.Text = "AKTİF";
            LicenseStatusLabel.TextColor = Color.FromArgb("#166534"); // Yeşil
            LicenseStatusBadge.BackgroundColor = Color.FromArgb("#DCFCE7"); // Yeşil arkaplan
            ExpireDateLabel.Text = $"{daysRemaining.Value} gün kaldı";
        }
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        // Only on confirmation: log out, reset the startup sync, then go to the absolute route,
        // which replaces the navigation stack.
        if (await _dialogService.ConfirmAsync("Çıkış", "Oturumu kapatmak istediğinize emin misiniz?", "Evet", "Hayır", DialogKind.Confirm))
        {
            _apiService.Logout();
            MainPage.ResetStartupSync();
            await Shell.Current.GoToAsync("//LoginPage");
        }
    }
}
