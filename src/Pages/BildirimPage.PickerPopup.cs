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

    private async Task ShowThemedPickerPopupAsync(Picker picker)
    {
        // Unfocus and the IsEnabled toggle below can raise focus events again. This flag stops a
        // second popup from opening while one is showing.
        if (_pickerHandling)
            return;
        if (!picker.IsEnabled)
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

            // ItemsSource is a non-generic list, so items are copied. The chosen index then maps
            // to the same item via labels[i] == items[i].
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
            // An index outside the list is ignored, so a stale dialog result cannot select the
            // wrong item.
            if (index.Value < 0 || index.Value >= items.Count)
                return;

            // Setting SelectedIndex raises the picker's change handlers, which drive the dependent
            // pickers.
            picker.SelectedIndex = index.Value;
        }
        finally
        {
            _pickerHandling = false;
        }
    }
}
