/*
 * Asks for confirmation, deletes this firm's error-state notifications through the sync service,
 * reloads the page, then shows the count; _loading blocks overlapping runs.
 */
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    private async void OnDeleteErrorsClicked(object sender, EventArgs e)
    {
        // Ignores taps while a load or delete is in progress.
        if (_loading) return;
        try
        {
            var confirm = await _dialogService.ConfirmAsync("Onay", "Hata durumundaki bildirimler silinsin mi?", "Sil", "Vazgeç", DialogKind.Warning);
            if (!confirm) return;
            _loading = true;
            Loading.IsVisible = true;
            var affected = await _syncService.DeleteHataBildirimlerAsync(_firmaId);
            _loading = false;
            await LoadPageAsync(false);
            // A count of 3 shows "3 kayıt silindi.", and 0 shows the nothing-to-delete message.
            StatusLabel.Text = affected > 0 ? $"{affected} kayıt silindi." : "Silinecek hata kaydı yok.";
        }
        catch (Exception ex) { StatusLabel.Text = "Silme başarısız: " + ex.Message; }
        finally { Loading.IsVisible = false; _loading = false; }
    }
}
