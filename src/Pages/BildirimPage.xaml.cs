using System.Collections.Generic;
using System.Linq;
using SydeVex.Mobil.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
    private sealed record KimlikBilgileri(string? AdSoyad, DateTime? DogumTarihi, string? TckNo);

    private async void Picker_OnFocused(object sender, FocusEventArgs e)
    {
        if (_pickerHandling)
            return;
        if (sender is not Picker picker || !picker.IsEnabled)
            return;

        _pickerHandling = true;
        try
        {
            try
            {
                picker.Unfocus();
                picker.IsEnabled = false;
                picker.IsEnabled = true;
            }
            catch { }

            var source = picker.ItemsSource;
            if (source == null)
            {
                await _dialogService.ShowAsync("Uyarı", "Listede seçim yapılacak öğe yok.", "Tamam", DialogKind.Warning);
                return;
            }

            var bindingPath = (picker.ItemDisplayBinding as Binding)?.Path;
            var items = new List<object>();
            foreach (var item in source)
                items.Add(item);

            if (items.Count == 0)
            {
                await _dialogService.ShowAsync("Uyarı", "Listede seçim yapılacak öğe yok.", "Tamam", DialogKind.Warning);
                return;
            }

            var labels = items.Select(x => GetDisplayText(x, bindingPath)).ToList();
            var title = string.IsNullOrWhiteSpace(picker.Title) ? "Seçiniz" : picker.Title;
            var index = await _dialogService.PickIndexAsync(title, labels, "Vazgeç");
            if (!index.HasValue)
                return;
            if (index.Value < 0 || index.Value >= items.Count)
                return;

            picker.SelectedIndex = index.Value;
        }
        finally
        {
            _pickerHandling = false;
        }
    }

    private async Task ShowNewSelectedIkinciKisiModalCoreAsync(Uretici? initial, string? initialSource)
    {
        var tcs = new TaskCompletionSource<Uretici?>();
        var prefill = initial == null
            ? null
            : new[] { initial.TcKimlikVergiNo, initial.AdSoyad, initial.GSMNumarasi, initial.EPosta }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => (x ?? "").Trim());
        var page = new UreticiKayitPage(initialSource: initialSource, prefill: prefill is null ? null : string.Join(Environment.NewLine, prefill));
        page.Disappearing += (_, __) =>
        {
            if (page.WasSaved && page.CreatedUretici is not null)
            {
                UretmenKayitBasla();
                try
                {
                    tcs.TrySetResult(page.CreatedUretici);
                    return;
                }
                catch { }
            }

            tcs.TrySetResult(null);
        };

        try
        {
            await DispatcherUi.Ui(async () =>
            {
                var nav = Shell.Current?.Navigation ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
                if (nav is null)
                {
                    tcs.TrySetResult(null);
                    return;
                }

                await nav.PushModalAsync(page, false);
            });
        }
        catch { }
        var created = await tcs.Task;
        if (created is null)
            return;

        try
        {
            var merkez = GetCurrentMerkezForUretim();
            if (merkez.HasValue)
                await SetUreticiForMerkezAsync("ikinci_kisi", merkez.Value, created.Id);
        }
        catch { }

        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IkinciKisiTcEntry.Text = created.TcKimlikVergiNo;
                IkinciKisiAdSoyadEntry.Text = created.AdSoyad;
                IkinciKisiTelEntry.Text = created.GSMNumarasi ?? string.Empty;
                IkinciKisiEpostaEntry.Text = created.EPosta ?? string.Empty;
            });
            selectedIkinciKisiUreticiId = created.Id;
        }
        catch
        {
        }
    }
}
