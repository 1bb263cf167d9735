/*
 * A sync screen where each of two buttons runs one operation through SyncService, shows a loading
 * overlay while it runs and writes the outcome to the status label. On success the label gets the
 * sync time and summary, and a success dialog follows. On failure the result message goes to both
 * the label and an error dialog. A thrown exception only updates the label. The finally block
 * hides the overlay on every path.
 */
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class SyncPage : ContentPage
{
    private readonly SyncService _syncService;
    private readonly DialogService _dialogService;

    /// <summary>
    /// Lets the page be created without arguments by resolving both services through ServiceHelper
    /// and passing them to the two-argument constructor.
    /// </summary>
    public SyncPage() : this(ServiceHelper.GetRequiredService<SyncService>(), ServiceHelper.GetRequiredService<DialogService>())
    {
    }

    public SyncPage(SyncService syncService, DialogService dialogService)
    {
        // Must run before any handler touches named controls such as SyncStatusLabel or
        // LoadingOverlay.
        InitializeComponent();
        _syncService = syncService;
        _dialogService = dialogService;
    }

    private async void OnFullSyncClicked(object? sender, EventArgs e)
    {
        try
        {
            SyncStatusLabel.Text = "Full sync yapılıyor...";
            ShowLoading("Full Sync Yapılıyor...");
            var result = await _syncService.FullSyncAsync();
            if (result.Success)
            {
                // The format gives year-month-day and 24-hour time, then a blank line, then the
                // result's summary text.
                SyncStatusLabel.Text = $"Full sync tamamlandı ({result.SyncDate:yyyy-MM-dd HH:mm}).\n\n{result.Summary}";
                await _dialogService.ShowAsync("Başarılı", "Full Sync başarıyla tamamlandı.", "Tamam", DialogKind.Success);
                
            }
            else
            {
                SyncStatusLabel.Text = result.Message;
                await _dialogService.ShowAsync("Hata", result.Message, "Tamam", DialogKind.Error);
            }
        }
        catch (Exception ex)
        {
            SyncStatusLabel.Text = $"Full sync hata: {ex.Message}";
        }
        finally
        {
            // Runs after success, failure and exception alike, so the overlay never stays up after
            // an attempt ends.
            HideLoading();
        }
    }

    private async void OnFirmaSyncClicked(object? sender, EventArgs e)
    {
        try
        {
            SyncStatusLabel.Text = "Firma sync yapılıyor...";
            ShowLoading("Firma Verileri İndiriliyor...");
            // This follows the same label, dialog and overlay flow as the full sync, but calls
            // FirmaSyncAsync instead.
            var result = await _syncService.FirmaSyncAsync();
            if (result.Success)
            {
                SyncStatusLabel.Text = $"Firma sync tamamlandı ({result.SyncDate:yyyy-MM-dd HH:mm}).\n\n{result.Summary}";
                await _dialogService.ShowAsync("Başarılı", "Firma Sync başarıyla tamamlandı.", "Tamam", DialogKind.Success);
            }
            else
            {
                SyncStatusLabel.Text = result.Message;
                await _dialogService.ShowAsync("Hata", result.Message, "Tamam", DialogKind.Error);
            }
        }
        catch (Exception ex)
        {
            SyncStatusLabel.Text = $"Firma sync hata: {ex.Message}";
        }
        finally
        {
            HideLoading();
        }
    }

    private void ShowLoading(string message)
    {
        LoadingLabel.Text = message;
        LoadingOverlay.IsVisible = true;
    }

    private void HideLoading()
    {
        // Only visibility changes here; the old LoadingLabel text stays until the next ShowLoading
        // overwrites it.
        LoadingOverlay.IsVisible = false;
    }
}
