/*
 * Runs a login screen that skips straight to the main page when a stored online or offline session
 * is still valid, and otherwise checks the typed email and password before signing in. Sign-in
 * goes through ApiService when the device reports internet access. It falls back to a check
 * against the local database when there is no internet, or when the online attempt fails with a
 * connection or timeout message. A successful local match records an offline session through
 * ApiService. While a request runs, the inputs are disabled and a spinner replaces the button.
 */
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public partial class LoginPage : ContentPage
{
    private readonly ApiService _apiService;
    private readonly IDbContextFactory<MobilDbContext> _dbFactory;

    /// <summary>
    /// Lets the page be created without arguments by pulling both dependencies from the service
    /// container through ServiceHelper.
    /// </summary>
    public LoginPage()
        : this(
            ServiceHelper.GetRequiredService<ApiService>(),
            ServiceHelper.GetRequiredService<IDbContextFactory<MobilDbContext>>())
    {
    }

    public LoginPage(ApiService apiService, IDbContextFactory<MobilDbContext> dbFactory)
    {
        InitializeComponent();
        _apiService = apiService;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Any exception from the session checks is swallowed, so a failure leaves the user on the
    /// login form instead of ending the app from this async void handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var hasOnline = await _apiService.HasValidOnlineSessionAsync();
            // Because of the short-circuit, the offline session is only checked when no online
            // session exists.
            var hasOffline = !hasOnline && await _apiService.HasValidOfflineSessionAsync();

            if (hasOnline || hasOffline)
            {
                await Shell.Current.GoToAsync("//MainPage", false);
                return;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The button click and the password field's Completed event both run the same login routine.
    /// </summary>
    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        await PerformLoginAsync();
    }

    private async void OnPasswordCompleted(object? sender, EventArgs e)
    {
        await PerformLoginAsync();
    }

    private async Task PerformLoginAsync()
    {
        var email = EmailEntry.Text?.Trim();
        var password = PasswordEntry.Text;

        if (string.IsNullOrEmpty(email))
        {
            ShowError("E-posta adresi gerekli.");
            return;
        }

        // Only the presence of an @ is checked, so an input like a@b passes.
        if (!email.Contains("@"))
        {
            ShowError("Geçerli bir e-posta adresi girin. (örn: kullanici@firma)");
            return;
        }

        if (string.IsNullOrEmpty(password))
        {
            ShowError("Şifre gerekli.");
            return;
        }

        SetLoadingState(true);
        HideError();

        try
        {
            LoginResult result;

            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                result = await OfflineLoginAsync(email, password);
            }
            else
            {
                result = await _apiService.LoginAsync(email, password);

                // The fallback depends on the exact message prefixes that LoginAsync returns; if
                // that text changes, network failures will no longer fall back to offline login.
                if (!result.Success && (result.Message.StartsWith("Bağlantı hatası:", StringComparison.OrdinalIgnoreCase) ||
                                        result.Message.StartsWith("İstek zaman aşımına uğradı.", StringComparison.OrdinalIgnoreCase)))
                {
                    result = await OfflineLoginAsync(email, password);
                }
            }

            if (result.Success)
            {
                await Shell.Current.GoToAsync("//MainPage", false);
                return;
            }

            ShowError(result.Message);
        }
        catch (Exception ex)
        {
            ShowError($"Bir hata oluştu: {ex.Message}");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the form is always re-enabled.
            SetLoadingState(false);
        }
    }

    private async Task<LoginResult> OfflineLoginAsync(string email, string password)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A user is found only if an earlier sync stored them locally; the lookup uses the trimmed
        // email.
        var user = await db.Kullanicilar.FirstOrDefaultAsync(x => x.GirisEposta == email);

        if (user is null)
        {
            return new LoginResult
            {
                Success = false,
                Message = "Offline giriş için kullanıcı bulunamadı. Önce internet varken firma sync çalıştırın."
            };
        }

        if (!user.AktifMi)
        {
            return new LoginResult
            {
                Success = false,
                Message = "Kullanıcı aktif değil."
            };
        }

        var hash = ApiService.HashPassword(password);
        // The stored SifreHash must have been produced by the same ApiService.HashPassword,
        // because the comparison is ordinal and exact.
        if (!string.Equals(user.SifreHash, hash, StringComparison.Ordinal))
        {
            return new LoginResult
            {
                Success = false,
                Message = "Şifre veya email hatalı."
            };
        }

        // The offline session is saved before success is returned, so later launches can pass the
        // OnAppearing check.
        await _apiService.SetOfflineSessionAsync(user.Id, user.FirmaId);

        return new LoginResult
        {
            Success = true,
            Message = "Offline giriş başarılı.",
            Kullanici = new KullaniciDto
            {
                Id = user.Id,
                AdSoyad = user.AdSoyad ?? string.Empty,
                GirisEposta = user.GirisEposta ?? string.Empty,
                AktifMi = user.AktifMi,
                SadeceMobilMi = user.SadeceMobilMi
            },
            Firma = new FirmaDto
            {
                Id = user.FirmaId,
                Unvan = string.Empty,
                KisaKod = string.Empty
            }
        };
    }

    /// <summary>
    /// Passing true hides the button, shows the running indicator and disables both entries;
    /// passing false reverses all of these.
    /// </summary>
    private void SetLoadingState(bool isLoading)
    {
        LoginButton.IsVisible = !isLoading;
        LoadingIndicator.IsVisible = isLoading;
        LoadingIndicator.IsRunning = isLoading;
        EmailEntry.IsEnabled = !isLoading;
        PasswordEntry.IsEnabled = !isLoading;
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private void HideError()
    {
        ErrorLabel.IsVisible = false;
    }
}
