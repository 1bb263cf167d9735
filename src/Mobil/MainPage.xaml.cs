/*
 * Acts as the home page, reloading stored API settings each time it appears and redirecting to the
 * login route when there is no access token. Otherwise it shows the pairing or company label and
 * counts this month's local notification-history rows whose status marks success or rejection.
 * Icon taps play a shrink-and-grow animation and navigate through Shell routes, with the entry and
 * exit icons passing Tur=1 or Tur=2 to BildirimPage. Database reads go through ServiceHelper's
 * provider, using a new scope and context for each query.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using SydeVex.Mobil.Behaviors;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;
using SydeVex.Mobil.Data;
using BildirimGecmisLocal = SydeVex.Mobil.Data.BildirimGecmisLocal;

namespace SydeVex.Mobil
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Holds a default instance until the first OnAppearing replaces it with the loaded
        /// settings.
        /// </summary>
        private ApiSettings _settings = new();

        public MainPage()
        {
            InitializeComponent();
            AttachTapAnimations();
        }

        private void AttachTapAnimations()
        {
            EventHandler<TappedEventArgs> onTap = async (s, e) =>
            {
                if (s is View v)
                    await v.AnimateTapAsync(0.94, 40);
            };

            // Card'ların tıklanmasını kaldırıyoruz, artık sadece iç ikonlar tıklanabiliyor ve navigasyon var
        }

        /// <summary>
        /// Runs every time the page becomes visible, so the label and counts refresh after
        /// returning from other pages.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            _settings = await ApiService.LoadSettingsAsync();
            // An empty or whitespace token counts as logged out, and the absolute "//Login" route
            // replaces the navigation stack before the return skips the statistics.
            if (string.IsNullOrWhiteSpace(_settings.AccessToken))
            {
                await Shell.Current.GoToAsync("//Login");
                return;
            }

            var firmaId = await _api.GetFirmaIdAsync();
            // A null ID means the device hasn't been paired with a company yet.
            FirmaLbl.Text = firmaId == null 
                ? "Cihaz: eşleştirilmemiş" 
                : $"Firma ID: {firmaId} | Kullanıcı: {_settings.UserDisplayName}";
            
            await RefreshStatsAsync();
        }

        private async Task RefreshStatsAsync()
        {
            var firmaId = await _api.GetFirmaIdAsync();
            // Without a company there is no data to count, and the labels keep their previous
            // text.
            if (firmaId is null) return;

            try
            {
                // Uses the provider that MauiProgram stored in ServiceHelper at startup, and both
                // the scope and the context are disposed when the method ends.
                await using var scope = ServiceHelper.ServiceProvider.CreateAsyncScope();
                var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<MobilDbContext>>();
                await using var db = await dbFactory.CreateDbContextAsync();

                var now = DateTime.UtcNow;
                // Midnight UTC on day 1 of the current UTC month, so any moment in a month counts
                // only rows from that month onward.
                var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

                // Başarılı işlemler (GİRİŞ/ÇIKIŞ)
                var basariliCount = await db.BildirimGecmisler
                    .Where(b => b.FirmaId == firmaId.Value 
                        && b.OlusturmaTarihi >= monthStart
                        && (b.SyncStatus.ToUpper().Contains("GİRİŞ") 
                    || b.SyncStatus.ToUpper().Contains("GIRIS") 
                    || b.SyncStatus.ToUpper().Contains("ÇIKIŞ") 
                    || b.SyncStatus.ToUpper().Contains("CIKIS")))
                    .CountAsync();

                // Reddedilen işlemler
                var reddedilenCount = await db.BildirimGecmisler
                    .Where(b => b.FirmaId == firmaId.Value 
                        && b.OlusturmaTarihi >= monthStart
                        && (b.SyncStatus.ToUpper().Contains("REDDED")))
                    .CountAsync();

                // The labels change only after both queries succeed, with a row counted as
                // successful when its uppercased status contains GİRİŞ, GIRIS, ÇIKIŞ or CIKIS, as
                // rejected when it contains REDDED, and in neither count otherwise.
                BasariliIslemLbl.Text = $"✓ Başarılı: {basariliCount}";
                ReddedilenIslemLbl.Text = $"✗ Reddedilen: {reddedilenCount}";
            }
            catch (Exception ex)
            {
                // Hata durumunda sessizce devam et
            }
        }

        /// <summary>
        /// Returns every history row for the company from the start of the current UTC month, with
        /// no status filter.
        /// </summary>
        private async Task<List<BildirimGecmisLocal>> GetMonthlyBildirimlerAsync(int firmaId)
        {
            await using var scope = ServiceHelper.ServiceProvider.CreateAsyncScope();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<MobilDbContext>>();
            await using var db = await dbFactory.CreateDbContextAsync();

            var now = DateTime.UtcNow;
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            return await db.BildirimGecmisler
                .Where(b => b.FirmaId == firmaId && b.OlusturmaTarihi >= monthStart)
                .ToListAsync();
        }

        private async Task<List<SydeVex.Mobil.Data.Urun>> GetUrunlerAsync(int firmaId)
        {
            await using var scope = ServiceHelper.ServiceProvider.CreateAsyncScope();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<MobilDbContext>>();
            await using var db = await dbFactory.CreateDbContextAsync();
            // Loads all of the company's products, with no further filter.
            return await db.Urunler.Where(u => u.FirmaId == firmaId).ToListAsync();
        }

        /// <summary>
        /// Starts an 80 ms shrink without waiting for it, then on the main thread waits 120 ms,
        /// grows to 1.08 over 150 ms and settles to 1.0 over 100 ms, about 370 ms in all, while
        /// navigation proceeds at the same time.
        /// </summary>
        private void OnIconTapAnimation(View? sender)
        {
            if (sender != null)
            {
                // Küçültme (shrink)
                _ = sender.ScaleTo(0.88, 80, Easing.CubicOut);
                
                // Sonra büyütme (grow)
                Device.InvokeOnMainThreadAsync(async () => 
                {
                    await Task.Delay(120);
                    await sender.ScaleTo(1.08, 150, Easing.CubicOut);
                    // Normal boyuta dön
                    await sender.ScaleTo(1.0, 100, Easing.CubicOut);
                });
            }
        }

        private async void GirisIconGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            OnIconTapAnimation(sender as View);
            // The Tur query value is handed to BildirimPage, and the exit handler below sends 2
            // where this one sends 1.
            await Shell.Current.GoToAsync($"{nameof(SydeVex.Mobil.Pages.BildirimPage)}?Tur=1");
        }

        private async void CikisIconGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            OnIconTapAnimation(sender as View);
            await Shell.Current.GoToAsync($"{nameof(SydeVex.Mobil.Pages.BildirimPage)}?Tur=2");
        }

        private async void GecmisIconGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            OnIconTapAnimation(sender as View);
            // A relative route pushes onto the current stack, so going back returns to this page.
            await Shell.Current.GoToAsync(nameof(SydeVex.Mobil.Pages.BildirimGecmisiPage));
        }

        private async void AyarlarIconGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            OnIconTapAnimation(sender as View);
            await Shell.Current.GoToAsync(nameof(SydeVex.Mobil.Pages.SettingsPage));
        }
    }
}
