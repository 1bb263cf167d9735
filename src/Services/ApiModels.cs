/*
 * Plain data classes for the bodies that go to and from the app's HTTP API. Every type holds data
 * only through public get/set properties, so a JSON serializer fills them field by field and
 * anything the JSON omits keeps its initial value. Response types share a Success flag and an
 * optional Message, and carry their payloads in nested objects such as ReferansVeriler and
 * FirmaSyncData, whose list elements are types from SydeVex.Mobil.Data. LoginResult is a trimmed
 * login shape without the key and token fields.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SydeVex.Mobil.Data;

namespace SydeVex.Mobil.Services
{
    // ==================== RESPONSE MODELS ====================

    public class LoginResponse
    {
        /// <summary>
        /// Success has no initializer, so a body that lacks the field reads as false, the same as
        /// an explicit failure.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// SecretKey and Token are nullable and stay null when the body omits them. LoginResult has
        /// no place for either, so they exist only on this response shape.
        /// </summary>
        public string? SecretKey { get; set; }
        public string? Token { get; set; }
        public KullaniciDto? Kullanici { get; set; }
        public FirmaDto? Firma { get; set; }
    }

    /// <summary>
    /// Success and HasActiveLicense are separate flags, so a response can succeed and still report
    /// no active license. ActiveEndUtc and DaysRemaining are nullable, so a missing value stays
    /// null and is distinct from a day count of 0.
    /// </summary>
    public class LicenseStatusResponse
    {
        public bool Success { get; set; }
        public bool HasActiveLicense { get; set; }
        public DateTime? ActiveEndUtc { get; set; }
        public int? DaysRemaining { get; set; }
        public string? Message { get; set; }
    }

    public class FirmaWelcomeResponse
    {
        public bool Success { get; set; }
        public string? Unvan { get; set; }
        public string? KisaKod { get; set; }
        public string? Message { get; set; }
        public string? LogoBase64 { get; set; }
        public string? LogoContentType { get; set; }
        /// <summary>
        /// DialogService reads only LogoFilePath from these logo fields. It uses the path only when
        /// Success is true, the path is not blank and a file exists there.
        /// </summary>
        public string? LogoFilePath { get; set; }
    }

    public class KullaniciDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable strings start as string.Empty, so a body that omits AdSoyad or GirisEposta
        /// still leaves a non-null value.
        /// </summary>
        public string AdSoyad { get; set; } = string.Empty;
        public string GirisEposta { get; set; } = string.Empty;
        public bool AktifMi { get; set; }
        public bool SadeceMobilMi { get; set; }
    }

    public class FirmaDto
    {
        public int Id { get; set; }
        public string Unvan { get; set; } = string.Empty;
        public string KisaKod { get; set; } = string.Empty;
        /// <summary>
        /// VergiNumarasi is the only nullable string here, so unlike Unvan and KisaKod it stays
        /// null when absent.
        /// </summary>
        public string? VergiNumarasi { get; set; }
    }

    /// <summary>
    /// Carries the same Kullanici and Firma payloads as LoginResponse, but its Message is non-null
    /// and it has no SecretKey or Token.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public KullaniciDto? Kullanici { get; set; }
        public FirmaDto? Firma { get; set; }
    }

    public class FullSyncResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public ReferansVeriler? Data { get; set; }
        /// <summary>
        /// SyncDate is a non-nullable DateTime, so a response without it reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime SyncDate { get; set; }
    }

    public class ReferansVeriler
    {
        /// <summary>
        /// Each list is created empty up front, so a payload that omits a category yields an empty
        /// list instead of null and can be iterated without a null check.
        /// </summary>
        public List<Il> Iller { get; set; } = new();
        public List<Ilce> Ilceler { get; set; } = new();
        public List<Belde> Beldeler { get; set; } = new();
        public List<Ulke> Ulkeler { get; set; } = new();
        public List<Sifat> Sifatlar { get; set; } = new();
        public List<BildirimTuru> BildirimTurleri { get; set; } = new();
        public List<IsletmeTuru> IsletmeTurleri { get; set; } = new();
        public List<BelgeTipi> BelgeTipleri { get; set; } = new();
        public List<Urun> Urunler { get; set; } = new();
        public List<UrunCins> UrunCinsleri { get; set; } = new();
        public List<UrunBirim> UrunBirimleri { get; set; } = new();
        public List<UretimSekil> UretimSekilleri { get; set; } = new();
        public List<MalinNiteligi> MalinNitelikleri { get; set; } = new();
    }

    /// <summary>
    /// Same shape as FullSyncResponse, with FirmaSyncData as the payload; its lists get the same
    /// empty defaults.
    /// </summary>
    public class FirmaSyncResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public FirmaSyncData? Data { get; set; }
        public DateTime SyncDate { get; set; }
    }

    public class FirmaSyncData
    {
        public List<Uretici> Ureticiler { get; set; } = new();
        public List<Depo> Depolar { get; set; } = new();
        public List<Sube> Subeler { get; set; } = new();
        public List<HaliciIsyeri> HaliciIsyerleri { get; set; } = new();
        public List<FirmaAktifUrun> AktifUrunler { get; set; } = new();
        /// <summary>
        /// This list holds the Kullanici data type, not the KullaniciDto used by the login shapes.
        /// </summary>
        public List<Kullanici> KullaniciBilgisi { get; set; } = new();
    }

    /// <summary>
    /// Every numeric field defaults to 0 and every string to string.Empty. Under default serializer
    /// settings, a field the caller leaves unset is therefore written as 0 or an empty string
    /// rather than left out.
    /// </summary>
    public class BildirimKaydetRequest
    {
        /// <summary>
        /// The same UniqueId property appears on BildirimKaydetResponse, BildirimStatusResponse,
        /// BildirimOzet and BildirimDetay, so a sent request can be matched against those responses
        /// by value.
        /// </summary>
        public string UniqueId { get; set; } = string.Empty;
        public int BildirimTuru { get; set; }
        public int KisiSifat { get; set; }
        /// <summary>
        /// This field is a non-nullable long, so an unset reference goes out as 0.
        /// </summary>
        public long ReferansBildirimKunyeNo { get; set; }
        public int MalinKodNo { get; set; }
        public int MalinCinsiId { get; set; }
        public int UretimSekli { get; set; }
        public int MiktarBirimId { get; set; }
        /// <summary>
        /// Amounts are double and carry binary floating-point rounding; for example, 0.1 + 0.2
        /// gives 0.30000000000000004.
        /// </summary>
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

    public class UreticiKaydetRequestDto
    {
        public string TcKimlikVergiNo { get; set; } = string.Empty;
        public string AdSoyad { get; set; } = string.Empty;
        public string GSMNumarasi { get; set; } = string.Empty;
        /// <summary>
        /// EPosta is typed nullable but starts as string.Empty. A new request therefore carries an
        /// empty string unless the caller sets it to null explicitly.
        /// </summary>
        public string? EPosta { get; set; } = string.Empty;
        public DateTime? DogumTarihi { get; set; }
        /// <summary>
        /// Sifat is 4 unless the caller sets another value.
        /// </summary>
        public int Sifat { get; set; } = 4;
    }

    public class UreticiResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// UreticiId is nullable, so a missing id is distinct from 0.
        /// </summary>
        public int? UreticiId { get; set; }
    }

    public class BildirimKaydetResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? BildirimId { get; set; }
        public string? UniqueId { get; set; }
        /// <summary>
        /// KunyeNo is a nullable long, unlike the non-nullable ReferansBildirimKunyeNo on the
        /// request. A response without a number therefore leaves null instead of 0.
        /// </summary>
        public long? KunyeNo { get; set; }
        public string? SyncStatus { get; set; }
    }

    public class BildirimStatusResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int? BildirimId { get; set; }
        public string? UniqueId { get; set; }
        public string? SyncStatus { get; set; }
    }

    /// <summary>
    /// Sayfa, Adet, ToplamKayit and ToplamSayfa are plain ints that read as 0 when absent.
    /// Bildirimler starts empty, so a response without items still gives an iterable list.
    /// </summary>
    public class BildirimGecmisiResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int Sayfa { get; set; }
        public int Adet { get; set; }
        public int ToplamKayit { get; set; }
        public int ToplamSayfa { get; set; }
        public List<BildirimOzet> Bildirimler { get; set; } = new();
    }

    /// <summary>
    /// Every field here also appears on BildirimDetay with the same name and type.
    /// </summary>
    public class BildirimOzet
    {
        public int Id { get; set; }
        public string? UniqueId { get; set; }
        public long? KunyeNo { get; set; }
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
    }

    public class BildirimDetayResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public BildirimDetay? Bildirim { get; set; }
    }

    /// <summary>
    /// Holds every field of BildirimKaydetRequest under the same names, plus Id, KunyeNo,
    /// SyncStatus, HataMesaji and OlusturmaTarihi. Its strings are nullable here, so missing text
    /// stays null instead of becoming empty.
    /// </summary>
    public class BildirimDetay
    {
        public int Id { get; set; }
        public string? UniqueId { get; set; }
        public long? KunyeNo { get; set; }
        public string? SyncStatus { get; set; }
        public string? HataMesaji { get; set; }
        public DateTime OlusturmaTarihi { get; set; }
        public int BildirimTuru { get; set; }
        public int KisiSifat { get; set; }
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
        public string? BelgeNo { get; set; }
        public int BelgeTipi { get; set; }
        public string? AracPlakaNo { get; set; }
        public string? IkinciKisiTcKimlikVergiNo { get; set; }
        public string? IkinciKisiAdSoyad { get; set; }
        public string? IkinciKisiEposta { get; set; }
        public string? IkinciKisiCepTel { get; set; }
        public int IkinciKisiSifat { get; set; }
        public bool IkinciKisiYurtDisiMi { get; set; }
    }
}
