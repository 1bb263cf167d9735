/*
 * Shows the notification history that was sent from mobile, newest first and capped at 200 rows,
 * and marks what it loads as read. Each time the page appears, LoadAsync queries the history
 * table, wraps each row in a BildirimVm for the list, then sets the read flag on the matching
 * Notifications rows and on the history rows themselves. Tapping a row opens BildirimDetayPopup as
 * a modal, tapping an image opens the image viewer with the raw URL, and the clear button deletes
 * every history row after a confirmation and then reloads.
 */
using SydeVex.Mobil.Common;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Models;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    public BildirimGecmisiPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reloading on every appearance means that coming back from the popup or another page runs the
    /// query again, so rows marked read on the previous load now show in the read style.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // One context serves the query and both saves, so the history entities it returns are
        // tracked and setting IsRead on them further down is enough for SaveChangesAsync to write
        // it.
        await using var db = new AppDbContext();

        // Sadece mobilden gönderilmiş bildirimler — is_web_notification != 1
        // Max 200 kayıt (FIFO: en yeni ilk)
        var entries = await db.NotificationHistories
            .Where(n => n.IsWebNotification != 1)
            .OrderByDescending(n => n.CreatedAt)
            .Take(200)
            .ToListAsync();

        // The count is taken after Take(200), so it never shows more than 200 even when the table
        // holds more rows.
        CountLabel.Text = $"{entries.Count} kayıt";

        if (entries.Count == 0)
        {
            EmptyFrame.IsVisible = true;
            HistoryList.ItemsSource = null;
            return;
        }

        EmptyFrame.IsVisible = false;

        // The view models are built before the read flags change, so on this load unread rows keep
        // their unread colours.
        var viewModels = entries.Select(n => new BildirimVm(n)).ToList();
        HistoryList.ItemsSource = viewModels;

        // Silinmeyen bildirimleri okundu olarak işaretle
        var unreadIds = entries
            .Where(n => n.IsRead != 1 && !string.IsNullOrWhiteSpace(n.Ids))
            .SelectMany(n => n.Ids!.Split(',').Select(s => s.Trim()))
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();

        if (unreadIds.Count > 0)
        {
            // Contains on the in-memory list becomes an IN filter in the query; the save is
            // skipped when no Notifications row matches.
            var items = await db.Notifications
                .Where(n => unreadIds.Contains(n.NotificationId))
                .ToListAsync();
            foreach (var item in items)
                item.IsRead = 1;
            if (items.Count > 0)
                await db.SaveChangesAsync();
        }

        // This save always runs, even when every entry was already read.
        foreach (var n in entries.Where(n => n.IsRead != 1))
            n.IsRead = 1;
        await db.SaveChangesAsync();
    }

    private async void OnItemTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as VisualElement)?.BindingContext is not BildirimVm vm)
            return;

        var popup = new BildirimDetayPopup(vm);
        // Shell kullanılıyor — INavigation null gelirse Application üzerinden al
        var nav = Shell.Current?.Navigation
               ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (nav is not null)
            await nav.PushModalAsync(popup, false);
    }

    private async void OnClearClicked(object? sender, EventArgs e)
    {
        bool confirm = await DisplayAlert(
            "Bildirim Geçmişi",
            "Tüm bildirim geçmişi silinsin mi?",
            "Evet, Sil", "İptal");
        if (!confirm)
            return;

        await using var db = new AppDbContext();
        // No filter is applied here, so web notifications that the list hides are deleted too.
        var all = await db.NotificationHistories.ToListAsync();
        db.NotificationHistories.RemoveRange(all);
        await db.SaveChangesAsync();

        await LoadAsync();
    }

    // ── Görsel Önizleme: Görseli Aç ──────────────────────────────────────────
    private async void OnImageTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bindable) return;
        if (bindable.BindingContext is not BildirimVm vm) return;
        // The viewer receives RawImageUrl as stored, not the resolved ImageUrl used for display.
        if (!vm.HasImage || vm.RawImageUrl is null) return;
        await Common.AppHelpers.OpenImageViewerAsync(vm.RawImageUrl);
    }

    // ── ViewModel ────────────────────────────────────────────────────────────

    /// <summary>
    /// DB'den okunan NotificationHistoryItem'ları UI için zenginleştirir.
    /// </summary>
    public sealed class BildirimVm
    {
        public string Title { get; }
        public string Body { get; }

        public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Bildirim" : Title;
        public string DisplayBody => string.IsNullOrWhiteSpace(Body) ? "(İçerik yok)" : Body;

        public string AlindiTarihi { get; }

        public bool IsRead { get; }
        public Color RowBg => IsRead ? Color.FromArgb("#F8FAFC") : Colors.White;
        public Color DotColor => IsRead ? Color.FromArgb("#D1D5DB") : Color.FromArgb("#2563EB");
        public Color StatusBgColor => IsRead ? Color.FromArgb("#F1F5F9") : Color.FromArgb("#DBEAFE");
        public Color StatusTextColor => IsRead ? Color.FromArgb("#64748B") : Color.FromArgb("#2563EB");
        public bool HasUnread => !IsRead;

        // Kisi/Tur/Konu canlı talep verisinden çözümlenir
        public bool HasCozumlenmis { get; }
        public string Kisi { get; }
        public string Tur { get; }
        public string Konu { get; }

        // Sekme bilgisi — popup'tan talep detayına yönlendirme için
        public string TabKey { get; }

        public DateTimeOffset CreatedAt { get; }

        // Raw Ids field parsed into individual notification IDs for mark-as-read
        public List<string> IdList { get; }

        // Mobil gönderilmiş eski bildirimlerde Type=null olabilir; TalepId ve Ids'den tahmin et
        public string EffectiveType { get; }

        // Görsel Önizleme
        public bool HasImage { get; }
        public string ImageUrl { get; }
        public string? RawImageUrl { get; }
        public bool HasText { get; }

        public BildirimVm(NotificationHistoryItem n)
        {
            Title = n.Title ?? string.Empty;
            Body = n.Body ?? string.Empty;
            IsRead = n.IsRead == 1;
            TabKey = n.TabKey ?? "iletilen";
            CreatedAt = n.CreatedAt;
            // The tr-TR pattern gives the local time with the day unpadded, a two-digit month and
            // a 24-hour clock.
            AlindiTarihi = n.CreatedAt.ToLocalTime().ToString("d.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"));

            // Type null ise (eski mobil gönderimi) → TalepId veya Ids'den tahmin et
            var parsedIds = (n.Ids ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An explicit Type always wins; otherwise a non-blank TalepId or at least one ID gives
            // "assigned_kt". With Ids " , " and a blank TalepId, the split leaves nothing and the
            // result is "generic".
            EffectiveType = !string.IsNullOrWhiteSpace(n.Type)
                ? n.Type!
                : (!string.IsNullOrWhiteSpace(n.TalepId) || parsedIds.Length > 0)
                    ? "assigned_kt"   // taleplere özgü bildirim — talep detayına çözümlenir
                    : "generic";       // talep verisi yok, saf mobil push

            // Mark-as-read için Ids'i parse et
            IdList = parsedIds.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();

            // Talep verisi önce önbellekten, yoksa bildirim ID'lerinden çözümlenir
            if (!string.IsNullOrWhiteSpace(n.TalepId))
            {
                // A non-null cached request supplies the three text fields directly, and
                // HasCozumlenmis is true if any of them has content. The EnsureTalepDataAsync task
                // is discarded without being awaited, so the constructor does not wait for it.
                var cached = AppHelpers.GetCachedTalep(n.TalepId);
                if (cached is not null)
                {
                    Kisi = cached.KisiTurler ?? string.Empty;
                    Tur = cached.Turler ?? string.Empty;
                    Konu = cached.Konular ?? string.Empty;
                    HasCozumlenmis = !string.IsNullOrWhiteSpace(Kisi)
                                  || !string.IsNullOrWhiteSpace(Tur)
                                  || !string.IsNullOrWhiteSpace(Konu);

                    _ = AppHelpers.EnsureTalepDataAsync(cached);
                }
                else
                {
                    // Talep henüz cache'te yok — ID'lerden çöz
                    var resolved = AppHelpers.BuildClickableRows(parsedIds);
                    if (resolved.Count > 0)
                    {
                        Kisi = string.Join(", ", resolved.Select(r => r.KisiTur).Where(s => !string.IsNullOrWhiteSpace(s)));
                        Tur = string.Join(", ", resolved.Select(r => r.TurText).Where(s => !string.IsNullOrWhiteSpace(s)));
                        Konu = string.Join(", ", resolved.Select(r => r.KonuText).Where(s => !string.IsNullOrWhiteSpace(s)));
                        HasCozumlenmis = !string.IsNullOrWhiteSpace(Kisi) || !string.IsNullOrWhiteSpace(Tur) || !string.IsNullOrWhiteSpace(Konu);
                    }
                    else
                    {
                        // Son çare: db'den yükle
                        _ = LoadCozumlenmisFromDbAsync(string.Join(",", parsedIds));
                    }
                }
            }
            else if (parsedIds.Length > 0)
            {
                // On the branches that end in LoadCozumlenmisFromDbAsync, and when there is no
                // TalepId and no IDs, Kisi, Tur and Konu are never assigned and HasCozumlenmis
                // stays false.
                _ = LoadCozumlenmisFromDbAsync(string.Join(",", parsedIds));
            }

            // ── Görsel Önizleme init ────────────────────────────────────────────
            HasImage = !string.IsNullOrWhiteSpace(n.ImageUrl);
            RawImageUrl = n.ImageUrl;
            // An empty string replaces a null result here, so the binding always receives a
            // string.
            ImageUrl = AppHelpers.ResolvedImageUrl(n.ImageUrl) ?? string.Empty;
            HasText = !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Body);
        }

        /// <summary>
        /// Runs without being awaited. It builds a temporary history entry holding the joined IDs
        /// and the current UTC time and passes it to ResolveTalepCozumlenmisAsync with its own
        /// context. Any exception is swallowed, so a failure here cannot reach the constructor.
        /// </summary>
        private static async Task LoadCozumlenmisFromDbAsync(string ids)
        {
            try
            {
                await using var innerDb = new Data.AppDbContext();
                var innerEntry = new Data.NotificationHistoryItem { Ids = ids, CreatedAt = DateTimeOffset.UtcNow };
                await AppHelpers.ResolveTalepCozumlenmisAsync(innerEntry, innerDb);
            }
            catch { /* best-effort */ }
        }
    }
}
