/*
 * Fills the notification form's pickers from lists already held in the page's fields, and keeps
 * the dependent pickers in step as the user chooses. PopulatePickers reads those lists, so it has
 * to run after they are loaded. It binds each picker, presets and locks some defaults, and may
 * call the destination business-type handler directly. The selection handlers narrow child lists
 * (product to kind, province to district to town, business type to workplace) and update shared
 * fields such as _calculatedMalinCinsiId, _selectedIsletmeTuruType and the destination location
 * Ids. Typing a second person's ID number fills their contact fields from cached producers or
 * passes the number to HandleUreticiLookupForTcAsync.
 */
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SydeVex.Mobil.Pages;

public partial class BildirimPage : ContentPage
{
    private void PopulatePickers()
    {
        BildirimTuruPicker.ItemsSource = _bildirimTurleri;
        BildirimTuruPicker.ItemDisplayBinding = new Binding("BildirimTuruAdi");

        // Picks the first notification type whose name contains either word, ignoring case. If
        // none matches, the picker stays unselected.
        var defaultBildirim = _bildirimTurleri.FirstOrDefault(x => x.BildirimTuruAdi.Contains("Satın", StringComparison.OrdinalIgnoreCase) || x.BildirimTuruAdi.Contains("Alım", StringComparison.OrdinalIgnoreCase));
        if (defaultBildirim != null) BildirimTuruPicker.SelectedItem = defaultBildirim;
        // The picker is disabled whether or not a default was found, so the user cannot change the
        // type from here.
        BildirimTuruPicker.IsEnabled = false;

        // Comparing with true leaves out entries whose flag is false or null. The second person's
        // picker further down gets the unfiltered list.
        var onlyBildirimci = _sifatlar.Where(s => s.BildirimciMi == true).ToList();
        KisiSifatPicker.ItemsSource = onlyBildirimci;
        KisiSifatPicker.ItemDisplayBinding = new Binding("SifatAdi");

        IkinciKisiSifatPicker.ItemsSource = _sifatlar;
        IkinciKisiSifatPicker.ItemDisplayBinding = new Binding("SifatAdi");
        var defaultIkinciKisiSifat = _sifatlar.FirstOrDefault(x => x.SifatAdi.Contains("Üretici", StringComparison.OrdinalIgnoreCase));
        if (defaultIkinciKisiSifat != null) IkinciKisiSifatPicker.SelectedItem = defaultIkinciKisiSifat;
        IkinciKisiSifatPicker.IsEnabled = false;

        UrunPicker.ItemsSource = _urunler;
        UrunPicker.ItemDisplayBinding = new Binding("UrunAdi");

        UretimSekliPicker.ItemsSource = _uretimSekilleri;
        UretimSekliPicker.ItemDisplayBinding = new Binding("UretimSekliAdi");

        MiktarBirimiPicker.ItemsSource = _urunBirimleri;
        MiktarBirimiPicker.ItemDisplayBinding = new Binding("UrunBirimAdi");

        MalinNiteligiPicker.ItemsSource = _malinNitelikleri;
        MalinNiteligiPicker.ItemDisplayBinding = new Binding("MalinNiteligiAdi");

        UretimIlPicker.ItemsSource = _iller;
        UretimIlPicker.ItemDisplayBinding = new Binding("IlAdi");

        GidecekIlPicker.ItemsSource = _iller;
        GidecekIlPicker.ItemDisplayBinding = new Binding("IlAdi");

        GelenUlkePicker.ItemsSource = _ulkeler;
        GelenUlkePicker.ItemDisplayBinding = new Binding("UlkeAdi");
        // The country with Id 201 becomes the default for both the origin and destination country
        // pickers. If no country has that Id, both stay unselected.
        var turkiye = _ulkeler.FirstOrDefault(u => u.Id == 201);
        if (turkiye != null)
        {
            GelenUlkePicker.SelectedItem = turkiye;
        }
        GidecekUlkePicker.ItemsSource = _ulkeler;
        GidecekUlkePicker.ItemDisplayBinding = new Binding("UlkeAdi");
        if (turkiye != null) GidecekUlkePicker.SelectedItem = turkiye;

        GidecekIsletmeTuruPicker.ItemsSource = _isletmeTurleri;
        GidecekIsletmeTuruPicker.ItemDisplayBinding = new Binding("IsletmeTuruAdi");

        // The first type whose name contains "Hal Dışı" wins, or failing that one that contains
        // "Depo" but not "Hal". A name like "Hal Depo" is skipped by this default.
        var defaultIsletme = _isletmeTurleri.FirstOrDefault(x =>
            x.IsletmeTuruAdi.Contains("Hal Dışı", StringComparison.OrdinalIgnoreCase) ||
            (x.IsletmeTuruAdi.Contains("Depo", StringComparison.OrdinalIgnoreCase) && !x.IsletmeTuruAdi.Contains("Hal", StringComparison.OrdinalIgnoreCase))
            );
        if (defaultIsletme != null)
        {
            GidecekIsletmeTuruPicker.SelectedItem = defaultIsletme;
            // Called by hand so the workplace picker is filled for the preset type straight away.
            // Without this call it would stay empty until the user touched the type picker.
            OnGidecekIsletmeTuruChanged(null, EventArgs.Empty);
        }

        BelgeTipiPicker.ItemsSource = _belgeTipleri;
        BelgeTipiPicker.ItemDisplayBinding = new Binding("BelgeTipiAdi");
    }

    private void OnUrunChanged(object sender, EventArgs e)
    {
        if (UrunPicker.SelectedItem is Urun selectedUrun)
        {
            // A kind record is keyed by product, name and production method, so several records
            // can share a name. Distinct shows each name once. For example, records {Id 10, "X",
            // method 1} and {Id 11, "X", method 2} for the same product appear as a single "X".
            var filteredCinsler = _urunCinsleri
                .Where(c => c.UrunId == selectedUrun.Id)
                .Select(c => c.UrunCinsAdi)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            UrunCinsiPicker.ItemsSource = filteredCinsler;
            // The previous kind name and computed Id may belong to another product, so both are
            // cleared and the user must choose again.
            UrunCinsiPicker.SelectedIndex = -1;
            UrunCinsiPicker.Title = filteredCinsler.Count > 0 ? "Seçiniz..." : "Cins bulunamadı";
            _selectedUrunCinsiAdi = null;
            _calculatedMalinCinsiId = 0;
        }
    }

    private void OnUrunCinsiChanged(object sender, EventArgs e)
    {
        if (UrunCinsiPicker.SelectedItem is string selectedAdi)
        {
            _selectedUrunCinsiAdi = selectedAdi;
            UpdateMalinCinsiId();
        }
    }

    private void OnUretimSekliChanged(object sender, EventArgs e)
    {
        UpdateMalinCinsiId();
    }

    /// <summary>
    /// Resolves the kind record from three inputs: the selected product, the chosen kind name and
    /// the selected production method. Continuing the example above, product with "X" and method 2
    /// gives 11. If any input is missing or no record matches, the result is 0.
    /// </summary>
    private void UpdateMalinCinsiId()
    {
        if (UrunPicker.SelectedItem is Urun selectedUrun &&
            !string.IsNullOrEmpty(_selectedUrunCinsiAdi) &&
            UretimSekliPicker.SelectedItem is UretimSekil selectedUretimSekli)
        {
            // Exact, case-sensitive name match. The first matching record is used if duplicates
            // exist.
            var record = _urunCinsleri.FirstOrDefault(c =>
                c.UrunId == selectedUrun.Id &&
                c.UrunCinsAdi == _selectedUrunCinsiAdi &&
                c.UretimSekilId == selectedUretimSekli.Id);

            _calculatedMalinCinsiId = record?.Id ?? 0;
        }
        else
        {
            _calculatedMalinCinsiId = 0;
        }
    }

    private void OnUretimIlChanged(object sender, EventArgs e)
    {
        if (UretimIlPicker.SelectedItem is Il selectedIl)
        {
            var ilceler = _ilceler.Where(i => i.IlId == selectedIl.Id).ToList();
            UretimIlcePicker.ItemsSource = ilceler;
            UretimIlcePicker.ItemDisplayBinding = new Binding("IlceAdi");
            UretimIlcePicker.SelectedIndex = -1;
            UretimIlcePicker.Title = ilceler.Count > 0 ? "Seçiniz..." : "İlçe bulunamadı";

            // Towns depend on the district, which was just cleared, so the town list is emptied
            // until a district is picked.
            UretimBeldePicker.ItemsSource = null;
            UretimBeldePicker.SelectedIndex = -1;
            UretimBeldePicker.Title = "Önce ilçe seçiniz...";
        }
    }

    private void OnUretimIlceChanged(object sender, EventArgs e)
    {
        if (UretimIlcePicker.SelectedItem is Ilce selectedIlce)
        {
            var beldeler = _beldeler.Where(b => b.IlceId == selectedIlce.Id).ToList();
            UretimBeldePicker.ItemsSource = beldeler;
            UretimBeldePicker.ItemDisplayBinding = new Binding("BeldeAdi");
            UretimBeldePicker.SelectedIndex = -1;
            UretimBeldePicker.Title = beldeler.Count > 0 ? "Seçiniz..." : "Belde bulunamadı";
        }
    }

    private void OnGidecekIlChanged(object sender, EventArgs e)
    {
        if (GidecekIlPicker.SelectedItem is Il selectedIl)
        {
            var ilceler = _ilceler.Where(i => i.IlId == selectedIl.Id).ToList();
            GidecekIlcePicker.ItemsSource = ilceler;
            GidecekIlcePicker.ItemDisplayBinding = new Binding("IlceAdi");
            GidecekIlcePicker.SelectedIndex = -1;
            GidecekIlcePicker.Title = ilceler.Count > 0 ? "Seçiniz..." : "İlçe bulunamadı";

            // Same reset as the production side: the old town list belonged to the previous
            // province's district.
            GidecekBeldePicker.ItemsSource = null;
            GidecekBeldePicker.SelectedIndex = -1;
            GidecekBeldePicker.Title = "Önce ilçe seçiniz...";
        }
    }

    private void OnGidecekIlceChanged(object sender, EventArgs e)
    {
        if (GidecekIlcePicker.SelectedItem is Ilce selectedIlce)
        {
            var beldeler = _beldeler.Where(b => b.IlceId == selectedIlce.Id).ToList();
            GidecekBeldePicker.ItemsSource = beldeler;
            GidecekBeldePicker.ItemDisplayBinding = new Binding("BeldeAdi");
            GidecekBeldePicker.SelectedIndex = -1;
            GidecekBeldePicker.Title = beldeler.Count > 0 ? "Seçiniz..." : "Belde bulunamadı";
        }
    }

    private void OnGidecekIsletmeTuruChanged(object sender, EventArgs e)
    {
        if (GidecekIsletmeTuruPicker.SelectedItem is IsletmeTuru selectedTur)
        {
            // Holds anonymous objects with Id and Adi so that different workplace lists can share
            // one picker. Adi is what the picker displays.
            var isyerleri = new List<object>();

            // Checked in this order, so a name containing both "Depo" and "Hal", or the type with
            // Id 1, is treated as a depot.
            if (selectedTur.Id == 1 || selectedTur.IsletmeTuruAdi.Contains("Depo", StringComparison.OrdinalIgnoreCase))
            {
                // This tag is what OnGidecekIsyeriChanged uses to decide which list the selected
                // Id belongs to.
                _selectedIsletmeTuruType = "Depo";
                isyerleri.AddRange(_depolar.Select(d => new { Id = d.Id, Adi = d.DepoAdi }));
            }
            else if (selectedTur.IsletmeTuruAdi.Contains("Şube", StringComparison.OrdinalIgnoreCase) || selectedTur.IsletmeTuruAdi.Contains("Mağaza", StringComparison.OrdinalIgnoreCase))
            {
                _selectedIsletmeTuruType = "Sube";
                isyerleri.AddRange(_subeler.Select(s => new { Id = s.Id, Adi = s.SubeAdi }));
            }
            else if (selectedTur.IsletmeTuruAdi.Contains("Hal", StringComparison.OrdinalIgnoreCase) || selectedTur.IsletmeTuruAdi.Contains("Toptancı", StringComparison.OrdinalIgnoreCase))
            {
                _selectedIsletmeTuruType = "HaliciIsyeri";
                isyerleri.AddRange(_haliciIsyerleri.Select(h => new { Id = h.Id, Adi = h.IsyeriAdi }));
            }
            else
            {
                // Any type not matched above lists every workplace. The bracketed prefix in each
                // name is later read back to tell the source list, since the bare Id alone cannot.
                _selectedIsletmeTuruType = "Karisik";
                isyerleri.AddRange(_depolar.Select(d => new { Id = d.Id, Adi = "[Depo] " + d.DepoAdi }));
                isyerleri.AddRange(_subeler.Select(s => new { Id = s.Id, Adi = "[Şube] " + s.SubeAdi }));
                isyerleri.AddRange(_haliciIsyerleri.Select(h => new { Id = h.Id, Adi = "[Hal] " + h.IsyeriAdi }));
            }

            GidecekIsyeriPicker.ItemsSource = isyerleri;
            GidecekIsyeriPicker.ItemDisplayBinding = new Binding("Adi");
            GidecekIsyeriPicker.SelectedIndex = -1;
            GidecekIsyeriPicker.Title = isyerleri.Count > 0 ? "Seçiniz..." : "İşyeri bulunamadı";
        }
    }

    private void OnGidecekIsyeriChanged(object sender, EventArgs e)
    {
        if (GidecekIsyeriPicker.SelectedItem == null) return;

        try
        {
            var anon = GidecekIsyeriPicker.SelectedItem;
            // The items are anonymous types that cannot be named here, so Id is read through
            // reflection.
            var idProp = anon.GetType().GetProperty("Id");
            if (idProp == null) return;
            int selectedId = (int)idProp.GetValue(anon);

            if (_selectedIsletmeTuruType == "Depo")
            {
                var depo = _depolar.FirstOrDefault(d => d.Id == selectedId);
                if (depo != null) FillGidecekYerBilgileri(depo.IlId, depo.IlceId, depo.BeldeId, depo.Adres);
            }
            else if (_selectedIsletmeTuruType == "Sube")
            {
                var sube = _subeler.FirstOrDefault(s => s.Id == selectedId);
                if (sube != null) FillGidecekYerBilgileri(sube.IlId, sube.IlceId, sube.BeldeId, sube.Adres);
            }
            else if (_selectedIsletmeTuruType == "HaliciIsyeri")
            {
                // Hal workplaces fill no location, so only the address box is cleared.
                GidecekAdresEntry.Text = string.Empty;
            }
            else if (_selectedIsletmeTuruType == "Karisik")
            {
                var adiProp = anon.GetType().GetProperty("Adi");
                if (adiProp != null)
                {
                    string name = adiProp.GetValue(anon)?.ToString() ?? string.Empty;
                    // The prefix added in OnGidecekIsletmeTuruChanged picks which list to search
                    // with the Id.
                    if (name.StartsWith("[Depo]"))
                    {
                        var depo = _depolar.FirstOrDefault(d => d.Id == selectedId);
                        if (depo != null) FillGidecekYerBilgileri(depo.IlId, depo.IlceId, depo.BeldeId, depo.Adres);
                    }
                    else if (name.StartsWith("[Şube]"))
                    {
                        var sube = _subeler.FirstOrDefault(s => s.Id == selectedId);
                        if (sube != null) FillGidecekYerBilgileri(sube.IlId, sube.IlceId, sube.BeldeId, sube.Adres);
                    }
                    else if (name.StartsWith("[Hal]"))
                    {
                        GidecekAdresEntry.Text = string.Empty;
                    }
                }
            }
        }
        catch (Exception) { }
    }

    private void FillGidecekYerBilgileri(int ilId, int ilceId, int beldeId, string adres)
    {
        // These fields keep the destination location Ids even when a matching province, district
        // or town is not found in the picker lists.
        _gidecekYerIlId = ilId;
        _gidecekYerIlceId = ilceId;
        _gidecekYerBeldeId = beldeId;
        GidecekAdresEntry.Text = adres ?? string.Empty;

        var il = _iller.FirstOrDefault(i => i.Id == ilId);
        if (il != null)
        {
            // If OnGidecekIlChanged and OnGidecekIlceChanged are attached to the pickers'
            // selection events, setting the province rebuilds the district list and clears its
            // selection. Queuing each later selection on the main thread orders it after that
            // rebuild, so the district and then the town can be chosen from the refreshed lists.
            GidecekIlPicker.SelectedItem = il;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var ilce = _ilceler.FirstOrDefault(i => i.Id == ilceId);
                if (ilce != null)
                {
                    GidecekIlcePicker.SelectedItem = ilce;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        var belde = _beldeler.FirstOrDefault(b => b.Id == beldeId);
                        if (belde != null) GidecekBeldePicker.SelectedItem = belde;
                    });
                }
            });
        }
    }

    private async void OnIkinciKisiTcChanged(object sender, TextChangedEventArgs e)
    {
        // An emptied ID box clears the contact fields filled for a previous match, along with the
        // remembered prompt number.
        if (string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            IkinciKisiAdSoyadEntry.Text = string.Empty;
            IkinciKisiTelEntry.Text = string.Empty;
            IkinciKisiEpostaEntry.Text = string.Empty;
            _lastUreticiRegisterPromptTc = null;
            return;
        }

        // Below 11 characters the remembered prompt number is dropped, so it is only kept while an
        // entry of at least 11 characters stands.
        if (e.NewTextValue.Length < 11)
            _lastUreticiRegisterPromptTc = null;

        // Prevent duplicate executions from layout shifts / masking updates
        if (e.OldTextValue == e.NewTextValue)
            return;

        // Otomatik Arama (Yerel)
        if (e.NewTextValue.Length >= 10)
        {
            // With 10 or more characters, a partial number also matches. The first cached producer
            // whose number starts with the typed text is used.
            var matchedUretici = _ureticiler.FirstOrDefault(u => u.TcKimlikVergiNo == e.NewTextValue || u.TcKimlikVergiNo.StartsWith(e.NewTextValue));
            if (matchedUretici != null)
            {
                IkinciKisiAdSoyadEntry.Text = matchedUretici.AdSoyad;
                IkinciKisiTelEntry.Text = matchedUretici.GSMNumarasi ?? string.Empty;
                IkinciKisiEpostaEntry.Text = matchedUretici.EPosta ?? string.Empty;
            }
            else
            {
                var tcDigits = e.NewTextValue.Trim();
                string? name = null;
                DateTime? birth = null;
                // The last scanned name and birth date are passed on only when the scanned number
                // equals the typed one exactly. Otherwise both stay null.
                if (string.Equals(_lastScannedTc, tcDigits, StringComparison.Ordinal))
                {
                    name = _lastScannedAdSoyad;
                    birth = _lastScannedDogumTarihi;
                }

                // The lookup is awaited inside an async void event handler, so its exceptions are
                // not returned to the caller.
                await HandleUreticiLookupForTcAsync(tcDigits, forcePrompt: false, prefillAdSoyad: name, prefillDogumTarihi: birth);
            }
        }
    }
}
