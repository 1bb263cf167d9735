/*
 * Plain data classes made only of auto-properties, with no methods, validation or navigation
 * properties. Records link to each other only through integer id fields such as FirmaId, IlId or
 * UrunId, so the code that fills and reads them must keep those ids consistent. Non-nullable
 * strings start as string.Empty, so a new object never holds null there, while string?, int?,
 * long? and bool? members stay null until set. BildirimIslemKaydiLocal and BildirimGecmisLocal
 * share many field names but differ in types and nullability, so copying values between them needs
 * care.
 */
namespace SydeVex.Mobil.Data;

// Referans veriler (Full Sync)
public class Il
{
    public int Id { get; set; }
    public string IlAdi { get; set; } = string.Empty;
}

public class Ilce
{
    public int Id { get; set; }
    /// <summary>
    /// Holds an Il.Id by value only; nothing here checks that such an Il exists.
    /// </summary>
    public int IlId { get; set; }
    public string IlceAdi { get; set; } = string.Empty;
}

public class Belde
{
    public int Id { get; set; }
    public int IlceId { get; set; }
    public string BeldeAdi { get; set; } = string.Empty;
}

public class Ulke
{
    public int Id { get; set; }
    public string UlkeAdi { get; set; } = string.Empty;
}

public class Sifat
{
    public int Id { get; set; }
    public string SifatAdi { get; set; } = string.Empty;
    /// <summary>
    /// Three-valued: null means no value was given, which is distinct from false.
    /// </summary>
    public bool? BildirimciMi { get; set; }
}

public class BildirimTuru
{
    public int Id { get; set; }
    public string BildirimTuruAdi { get; set; } = string.Empty;
}

public class IsletmeTuru
{
    public int Id { get; set; }
    public string IsletmeTuruAdi { get; set; } = string.Empty;
}

public class BelgeTipi
{
    public int Id { get; set; }
    public string BelgeTipiAdi { get; set; } = string.Empty;
}

public class Urun
{
    public int Id { get; set; }
    public string UrunAdi { get; set; } = string.Empty;
}

public class UrunCins
{
    public int Id { get; set; }
    public int UrunId { get; set; }
    /// <summary>
    /// Each row carries one UrunId and one UretimSekilId, so one UrunCins belongs to a single
    /// pairing of the two.
    /// </summary>
    public int UretimSekilId { get; set; }
    public string UrunCinsAdi { get; set; } = string.Empty;
}

public class UrunBirim
{
    public int Id { get; set; }
    public string UrunBirimAdi { get; set; } = string.Empty;
}

public class UretimSekil
{
    public int Id { get; set; }
    public string UretimSekliAdi { get; set; } = string.Empty;
}

public class MalinNiteligi
{
    public int Id { get; set; }
    public string MalinNiteligiAdi { get; set; } = string.Empty;
}

// Firma verileri (Firma Sync)
public class Uretici
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    /// <summary>
    /// Kept as text, so leading zeros survive and numbers of any length fit; it starts as an empty
    /// string, not null.
    /// </summary>
    public string TcKimlikVergiNo { get; set; } = string.Empty;
    public string AdSoyad { get; set; } = string.Empty;
    public string? GSMNumarasi { get; set; }
    public string? EPosta { get; set; }
}

public class Depo
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    public string DepoAdi { get; set; } = string.Empty;
    public int IlId { get; set; }
    public int IlceId { get; set; }
    public int BeldeId { get; set; }
    public string Adres { get; set; } = string.Empty;
}

public class Sube
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    public string SubeAdi { get; set; } = string.Empty;
    public int IlId { get; set; }
    public int IlceId { get; set; }
    public int BeldeId { get; set; }
    public string Adres { get; set; } = string.Empty;
}

public class HaliciIsyeri
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    public string IsyeriAdi { get; set; } = string.Empty;
}

public class FirmaAktifUrun
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    public int RefUrunId { get; set; }
}

public class Kullanici
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    public string? AdSoyad { get; set; }
    public string? GirisEposta { get; set; }
    public string? TcKimlikNo { get; set; }
    public string? SifreHash { get; set; }
    /// <summary>
    /// Both flags are false on a new object until they are set.
    /// </summary>
    public bool AktifMi { get; set; }
    public bool SadeceMobilMi { get; set; }
}

// Yerel bildirim kayıtları
public class BildirimIslemKaydiLocal
{
    public int Id { get; set; }
    /// <summary>
    /// Starts as an empty string, and nothing in this class assigns it, so the code that creates a
    /// record must set a value.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;
    public int FirmaId { get; set; }
    public int KullaniciId { get; set; }
    public DateTime OlusturmaTarihi { get; set; }
    /// <summary>
    /// A new object holds the zero value of the SyncStatus enum until it is set.
    /// </summary>
    public SyncStatus SyncStatus { get; set; }
    /// <summary>
    /// SunucuBildirimId, YeniKunyeNo and HataMesaji are nullable, so a record can be stored with
    /// none of them.
    /// </summary>
    public int? SunucuBildirimId { get; set; }
    public long? YeniKunyeNo { get; set; }
    public string? HataMesaji { get; set; }

    /// <summary>
    /// BildirimTuru, MalinNiteligi and BelgeTipi are plain ints that share their names with
    /// reference classes; no type ties these fields to those classes.
    /// </summary>
    public int BildirimTuru { get; set; }
    public int KisiSifat { get; set; }
    /// <summary>
    /// Not nullable, so a missing reference is stored as 0, unlike the long? YeniKunyeNo.
    /// </summary>
    public long ReferansBildirimKunyeNo { get; set; }
    public int MalinKodNo { get; set; }
    public int MalinCinsiId { get; set; }
    public int UretimSekli { get; set; }
    public int MiktarBirimId { get; set; }
    public double MalinMiktari { get; set; }
    public double MalinSatisFiyat { get; set; }
    public int MalinNiteligi { get; set; }
    public int UretimIlId { get; set; }
    public int UretimIlceId { get; set; }
    public int UretimBeldeId { get; set; }
    public int GelenUlkeId { get; set; }
    public bool AnalizeGonderilecekMi { get; set; }
    public int GidecekYerIsletmeTuruId { get; set; }
    public int GidecekIsyeriId { get; set; }
    public int GidecekUlkeId { get; set; }
    public int GidecekYerIlId { get; set; }
    public int GidecekYerIlceId { get; set; }
    public int GidecekYerBeldeId { get; set; }
    /// <summary>
    /// These strings default to empty, while the same-named fields in BildirimGecmisLocal are
    /// string? and may be null.
    /// </summary>
    public string BelgeNo { get; set; } = string.Empty;
    public int BelgeTipi { get; set; }
    public string AracPlakaNo { get; set; } = string.Empty;
    public string IkinciKisiTcKimlikVergiNo { get; set; } = string.Empty;
    public string IkinciKisiAdSoyad { get; set; } = string.Empty;
    public string IkinciKisiEposta { get; set; } = string.Empty;
    public string IkinciKisiCepTel { get; set; } = string.Empty;
    public int IkinciKisiSifat { get; set; }
    public bool IkinciKisiYurtDisiMi { get; set; }
}

// Bildirim geçmişi önbelleği (MauiProgram'daki BildirimGecmisler tablosu)
public class BildirimGecmisLocal
{
    public int Id { get; set; }
    public int FirmaId { get; set; }
    /// <summary>
    /// ServerBildirimId is a plain int, so a row always has a value here (0 if never set), whereas
    /// UniqueId and KunyeNo may be null.
    /// </summary>
    public int ServerBildirimId { get; set; }
    public string? UniqueId { get; set; }
    public long? KunyeNo { get; set; }
    /// <summary>
    /// A nullable string here, not the SyncStatus enum used by BildirimIslemKaydiLocal, so values
    /// are stored and compared as text.
    /// </summary>
    public string? SyncStatus { get; set; }
    public int BildirimTuru { get; set; }
    public int MalinKodNo { get; set; }
    public int MalinCinsiId { get; set; }
    public int MalinNiteligi { get; set; }
    public int MiktarBirimId { get; set; }
    public double MalinMiktari { get; set; }
    public double MalinSatisFiyat { get; set; }
    public DateTime OlusturmaTarihi { get; set; }
    public string? HataMesaji { get; set; }
    public string? IkinciKisiTcKimlikVergiNo { get; set; }
    public string? IkinciKisiAdSoyad { get; set; }
    public string? BelgeNo { get; set; }
    public int BelgeTipi { get; set; }
    public string? AracPlakaNo { get; set; }
    public DateTime CachedAtUtc { get; set; }
}

public class SyncMeta
{
    public int Id { get; set; }
    public string SyncType { get; set; } = string.Empty;
    /// <summary>
    /// Holds DateTime.MinValue on a new object until a sync date is set.
    /// </summary>
    public DateTime LastSyncDate { get; set; }
}
