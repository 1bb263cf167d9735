/*
 * EF Core context for the local mobile database. It exposes lookup tables, firm-scoped records and
 * sync bookkeeping, and OnModelCreating configures their keys and indexes. The options come in
 * through the constructor, so the provider and connection are chosen wherever the context is
 * registered.
 */
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Data;

public class MobilDbContext : DbContext
{
    public MobilDbContext(DbContextOptions<MobilDbContext> options) : base(options) { }

    /// <summary>
    /// Each expression-bodied property calls Set&lt;T&gt;() on access instead of holding a stored
    /// DbSet field.
    /// </summary>
    public DbSet<Il> Iller => Set<Il>();
    public DbSet<Ilce> Ilceler => Set<Ilce>();
    public DbSet<Belde> Beldeler => Set<Belde>();
    public DbSet<Ulke> Ulkeler => Set<Ulke>();
    public DbSet<Sifat> Sifatlar => Set<Sifat>();
    public DbSet<BildirimTuru> BildirimTurleri => Set<BildirimTuru>();
    public DbSet<IsletmeTuru> IsletmeTurleri => Set<IsletmeTuru>();
    public DbSet<BelgeTipi> BelgeTipleri => Set<BelgeTipi>();
    public DbSet<Urun> Urunler => Set<Urun>();
    public DbSet<UrunCins> UrunCinsleri => Set<UrunCins>();
    public DbSet<UrunBirim> UrunBirimleri => Set<UrunBirim>();
    public DbSet<UretimSekil> UretimSekilleri => Set<UretimSekil>();
    public DbSet<MalinNiteligi> MalinNitelikleri => Set<MalinNiteligi>();

    public DbSet<Uretici> Ureticiler => Set<Uretici>();
    public DbSet<Depo> Depolar => Set<Depo>();
    public DbSet<Sube> Subeler => Set<Sube>();
    public DbSet<HaliciIsyeri> HaliciIsyerleri => Set<HaliciIsyeri>();
    public DbSet<FirmaAktifUrun> FirmaAktifUrunler => Set<FirmaAktifUrun>();
    public DbSet<Kullanici> Kullanicilar => Set<Kullanici>();
    public DbSet<BildirimIslemKaydiLocal> BildirimIslemKayitlari => Set<BildirimIslemKaydiLocal>();
    public DbSet<BildirimGecmisLocal> BildirimGecmisler => Set<BildirimGecmisLocal>();
    public DbSet<SyncMeta> SyncMetalar => Set<SyncMeta>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Every entity here is keyed on its Id property.
        modelBuilder.Entity<Il>().HasKey(x => x.Id);
        modelBuilder.Entity<Ilce>().HasKey(x => x.Id);
        modelBuilder.Entity<Belde>().HasKey(x => x.Id);
        modelBuilder.Entity<Ulke>().HasKey(x => x.Id);
        modelBuilder.Entity<Sifat>().HasKey(x => x.Id);
        modelBuilder.Entity<BildirimTuru>().HasKey(x => x.Id);
        modelBuilder.Entity<IsletmeTuru>().HasKey(x => x.Id);
        modelBuilder.Entity<BelgeTipi>().HasKey(x => x.Id);
        modelBuilder.Entity<Urun>().HasKey(x => x.Id);
        modelBuilder.Entity<UrunCins>().HasKey(x => x.Id);
        modelBuilder.Entity<UrunBirim>().HasKey(x => x.Id);
        modelBuilder.Entity<UretimSekil>().HasKey(x => x.Id);
        modelBuilder.Entity<MalinNiteligi>().HasKey(x => x.Id);

        // These non-unique indexes on parent ids speed up loading child rows, such as all Ilce
        // rows for one IlId.
        modelBuilder.Entity<Ilce>().HasIndex(x => x.IlId);
        modelBuilder.Entity<Belde>().HasIndex(x => x.IlceId);
        modelBuilder.Entity<UrunCins>().HasIndex(x => x.UrunId);

        modelBuilder.Entity<Uretici>().HasKey(x => x.Id);
        // The same TcKimlikVergiNo can appear under different FirmaId values, but a second row
        // with the same pair fails when saved.
        modelBuilder.Entity<Uretici>().HasIndex(x => new { x.FirmaId, x.TcKimlikVergiNo }).IsUnique();

        modelBuilder.Entity<Depo>().HasKey(x => x.Id);
        modelBuilder.Entity<Depo>().HasIndex(x => x.FirmaId);

        modelBuilder.Entity<Sube>().HasKey(x => x.Id);
        modelBuilder.Entity<Sube>().HasIndex(x => x.FirmaId);

        modelBuilder.Entity<HaliciIsyeri>().HasKey(x => x.Id);
        modelBuilder.Entity<HaliciIsyeri>().HasIndex(x => x.FirmaId);

        modelBuilder.Entity<FirmaAktifUrun>().HasKey(x => x.Id);
        // Allows only one row per (FirmaId, RefUrunId) pair.
        modelBuilder.Entity<FirmaAktifUrun>().HasIndex(x => new { x.FirmaId, x.RefUrunId }).IsUnique();

        modelBuilder.Entity<Kullanici>().HasKey(x => x.Id);
        modelBuilder.Entity<Kullanici>().HasIndex(x => x.FirmaId);
        // GirisEposta is unique only within a firm, while the TcKimlikNo index below is not unique
        // at all.
        modelBuilder.Entity<Kullanici>().HasIndex(x => new { x.FirmaId, x.GirisEposta }).IsUnique();
        modelBuilder.Entity<Kullanici>().HasIndex(x => x.TcKimlikNo);

        modelBuilder.Entity<BildirimIslemKaydiLocal>().HasKey(x => x.Id);
        // UniqueId must be unique across all local records, and its column is limited to 100
        // characters.
        modelBuilder.Entity<BildirimIslemKaydiLocal>().HasIndex(x => x.UniqueId).IsUnique();
        modelBuilder.Entity<BildirimIslemKaydiLocal>().Property(x => x.UniqueId).HasMaxLength(100);
        // This index supports queries that select records by their sync state, for example those
        // still at Bekliyor.
        modelBuilder.Entity<BildirimIslemKaydiLocal>().HasIndex(x => x.SyncStatus);
        modelBuilder.Entity<BildirimIslemKaydiLocal>().HasIndex(x => x.FirmaId);

        modelBuilder.Entity<BildirimGecmisLocal>().HasKey(x => x.Id);
        modelBuilder.Entity<BildirimGecmisLocal>().HasIndex(x => x.FirmaId);
        modelBuilder.Entity<BildirimGecmisLocal>().HasIndex(x => x.OlusturmaTarihi);
        // Pairing FirmaId with ServerBildirimId stops the same server record from being stored
        // twice for one firm.
        modelBuilder.Entity<BildirimGecmisLocal>().HasIndex(x => new { x.FirmaId, x.ServerBildirimId }).IsUnique();

        modelBuilder.Entity<SyncMeta>().HasKey(x => x.Id);
        // Because SyncType is unique, there is at most one SyncMeta row per sync type.
        modelBuilder.Entity<SyncMeta>().HasIndex(x => x.SyncType).IsUnique();
    }
}
