/*
 * Validates AdSoyad and an optional DogumTarihi, sends them to ApiService together with the tc
 * given to the constructor, and on success builds an Uretici from the entered values and the
 * returned id. Save, cancel and back all end in CloseAsync, which pops the modal and completes the
 * caller's TaskCompletionSource, with null for cancel and back. Validation errors and an
 * unsuccessful response only fill ErrorLabel and leave the page open for another try.
 */
using System.Globalization;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

// Bulunamayan üretici için kayıt ekranı (modal): sunucuya kaydeder, oluşan üreticiyi tcs ile döner.
public partial class UreticiKayitPage : ContentPage
{
    /// <summary>
    /// Resolved in a field initializer, so ServiceHelper.Initialize must have run before this page
    /// is constructed.
    /// </summary>
    private readonly ApiService _apiService = ServiceHelper.GetRequiredService<ApiService>();
    private readonly TaskCompletionSource<Uretici?> _tcs;
    private readonly string _tc;

    public UreticiKayitPage(string tc, TaskCompletionSource<Uretici?> tcs, string? prefillAdSoyad, DateTime? prefillDogumTarihi)
    {
        InitializeComponent();
        _tc = tc;
        _tcs = tcs;
        TcEntry.Text = tc;
        AdSoyadEntry.Text = prefillAdSoyad;
        // Uses the same dd.MM.yyyy pattern that OnSaveClicked parses; a null prefill leaves the
        // field empty.
        DogumTarihiEntry.Text = prefillDogumTarihi?.ToString("dd.MM.yyyy");
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        var adSoyad = AdSoyadEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(adSoyad))
        {
            ShowError("Ad Soyad giriniz.");
            return;
        }

        // An empty date is allowed and sent as null; only non-empty text must match the pattern,
        // for example "05.03.1980" parses to 5 March 1980 while "1980-03-05" shows the error.
        DateTime? dogumTarihi = null;
        if (!string.IsNullOrWhiteSpace(DogumTarihiEntry.Text))
        {
            if (!DateTime.TryParseExact(DogumTarihiEntry.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
            {
                ShowError("Doğum tarihi gg.aa.yyyy biçiminde olmalı.");
                return;
            }
            dogumTarihi = tarih;
        }

        // Disabled while the request runs so a second tap cannot send a duplicate; the finally
        // block turns it back on at every exit, including the error return.
        SaveButton.IsEnabled = false;
        LoadingIndicator.IsVisible = LoadingIndicator.IsRunning = true;
        try
        {
            var request = new UreticiKaydetRequestDto
            {
                TcKimlikVergiNo = _tc,
                AdSoyad = adSoyad,
                GSMNumarasi = GsmEntry.Text?.Trim() ?? string.Empty,
                EPosta = EpostaEntry.Text?.Trim(),
                DogumTarihi = dogumTarihi
            };
            var response = await _apiService.SaveUreticiAsync(request);
            if (!response.Success)
            {
                ShowError(response.Message);
                return;
            }

            var uretici = new Uretici
            {
                Id = response.UreticiId ?? 0,
                FirmaId = await _apiService.GetFirmaIdAsync() ?? 0,
                TcKimlikVergiNo = _tc,
                AdSoyad = adSoyad,
                GSMNumarasi = request.GSMNumarasi,
                EPosta = request.EPosta
            };
            await CloseAsync(uretici);
        }
        finally
        {
            SaveButton.IsEnabled = true;
            LoadingIndicator.IsVisible = LoadingIndicator.IsRunning = false;
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(null);

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        return true;
    }

    private async Task CloseAsync(Uretici? uretici)
    {
        if (Navigation.ModalStack.Count > 0 && Navigation.ModalStack.Last() == this)
            await Navigation.PopModalAsync(false);
        _tcs.TrySetResult(uretici);
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }
}
