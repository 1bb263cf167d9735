/*
 * Wraps one locally stored record for display, turning its own fields and caller-assigned lookup
 * values into text lines and status colors. Blank text values show as "-". The stored sync status
 * is normalized into a label on every read, and the three color properties branch on that label.
 * The lookup properties are settable, so callers fill them after construction.
 */
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Services;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Pages;

public sealed class BildirimGecmisiItemVm
{
    public BildirimGecmisiItemVm(BildirimGecmisLocal entity)
    {
        Entity = entity;
    }

    public BildirimGecmisLocal Entity { get; }

    /// <summary>
    /// This is recomputed on each read, and each of the three color properties calls it again.
    /// </summary>
    public string StatusText => NormalizeStatus(Entity.SyncStatus);
    public string TarihText => Entity.OlusturmaTarihi.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string KunyeLine => "Künye: " + KunyeNoText;
    /// <summary>
    /// The quantity is always shown with two decimals, while an unset price shows as "-".
    /// </summary>
    public string InfoLine => $"Ürün: {UrunAdiText} • Miktar: {Entity.MalinMiktari:N2} • Fiyat: {(BirimFiyat.HasValue ? BirimFiyat.Value.ToString("N2") : "-")}";
    public string UreticiLine => "Üretici TC: " + (string.IsNullOrWhiteSpace(UreticiTc) ? "-" : UreticiTc);

    public string KunyeNoText => Entity.KunyeNo?.ToString() ?? "-";
    public string UrunAdiText => string.IsNullOrWhiteSpace(UrunAdi) ? "-" : UrunAdi;
    public string UrunCinsiText => string.IsNullOrWhiteSpace(UrunCinsiAdi) ? "-" : UrunCinsiAdi;
    public string MalinTuruText => string.IsNullOrWhiteSpace(MalinTuruAdi) ? "-" : MalinTuruAdi;
    public string BildirimYontemiText => string.IsNullOrWhiteSpace(BildirimYontemi) ? "-" : BildirimYontemi;
    /// <summary>
    /// Trim drops the trailing space left when BirimAdi is null. For example, a quantity of 3.5
    /// with no unit gives "3.50", with the decimal separator depending on culture.
    /// </summary>
    public string MalinMiktariText => $"{Entity.MalinMiktari:N2} {BirimAdi}".Trim();
    public string KalanMiktarText => "-";
    public string BirimFiyatText => BirimFiyat.HasValue ? $"{BirimFiyat.Value:N2} ₺" : "-";
    /// <summary>
    /// When both values are present the result is "name (TC)". Otherwise it is whichever one is
    /// non-blank, or "-" if neither is.
    /// </summary>
    public string UreticiText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(UreticiAdi) && !string.IsNullOrWhiteSpace(UreticiTc))
                return UreticiAdi + " (" + UreticiTc + ")";
            if (!string.IsNullOrWhiteSpace(UreticiTc))
                return UreticiTc;
            if (!string.IsNullOrWhiteSpace(UreticiAdi))
                return UreticiAdi;
            return "-";
        }
    }
    public string AracPlakaNoText => string.IsNullOrWhiteSpace(AracPlakaNo) ? "-" : AracPlakaNo;
    public string HataMesaji => Entity.HataMesaji;

    public string? UrunAdi { get; set; }
    public string? BildirimTuruAdi { get; set; }
    public string? UrunCinsiAdi { get; set; }
    public string? MalinTuruAdi { get; set; }
    public string? BirimAdi { get; set; }
    public double? BirimFiyat { get; set; }
    public string? UreticiTc { get; set; }
    public string? UreticiAdi { get; set; }
    public string? AracPlakaNo { get; set; }
    public string? BildirimYontemi { get; set; }

    /// <summary>
    /// Any label other than the three listed, including "Bekliyor" and unmapped raw values, gets
    /// the blue palette.
    /// </summary>
    public Color StatusColor => StatusText switch
    {
        "Sunucuda" => Color.FromArgb("#d97706"),
        "Tamamlandi" => Color.FromArgb("#059669"),
        "Hata" => Color.FromArgb("#dc2626"),
        _ => Color.FromArgb("#2563eb"),
    };

    public Color StatusBgColor => StatusText switch
    {
        "Sunucuda" => Color.FromArgb("#fffbeb"),
        "Tamamlandi" => Color.FromArgb("#ecfdf5"),
        "Hata" => Color.FromArgb("#fef2f2"),
        _ => Color.FromArgb("#eff6ff"),
    };

    public Color StatusBorderColor => StatusText switch
    {
        "Sunucuda" => Color.FromArgb("#fcd34d"),
        "Tamamlandi" => Color.FromArgb("#6ee7b7"),
        "Hata" => Color.FromArgb("#fca5a5"),
        _ => Color.FromArgb("#93c5fd"),
    };

    public bool HasError => !string.IsNullOrWhiteSpace(HataMesaji);

    /// <summary>
    /// Takes the first character of the name, upper-cased with invariant culture rules.
    /// </summary>
    public string InitialLetter => string.IsNullOrWhiteSpace(UrunAdi)
        ? "?"
        : UrunAdi.Substring(0, 1).ToUpperInvariant();

    private static string NormalizeStatus(string? raw)
    {
        // Null becomes empty and surrounding whitespace is removed before any comparison, so " 1 "
        // is treated as "1".
        raw = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw)) return "Bekliyor";

        // Numeric codes 0 to 3 map to the four labels. Any other number, such as "7", is returned
        // as is and so falls to the default colors.
        if (int.TryParse(raw, out var i))
        {
            return i switch
            {
                0 => "Bekliyor",
                1 => "Sunucuda",
                2 => "Tamamlandi",
                3 => "Hata",
                _ => raw,
            };
        }

        if (string.Equals(raw, "Bekliyor", StringComparison.OrdinalIgnoreCase)) return "Bekliyor";
        if (string.Equals(raw, "Sunucuda", StringComparison.OrdinalIgnoreCase)) return "Sunucuda";
        // Both the dotless and the dotted spelling normalize to the same "Tamamlandi" label.
        if (string.Equals(raw, "Tamamlandi", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "Tamamlandı", StringComparison.OrdinalIgnoreCase)) return "Tamamlandi";
        if (string.Equals(raw, "Hata", StringComparison.OrdinalIgnoreCase)) return "Hata";

        // Unrecognized text is returned trimmed but otherwise unchanged.
        return raw;
    }
}
