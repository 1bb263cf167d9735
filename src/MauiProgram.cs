/*
 * Builds the MAUI app by registering fonts, OCR, the API, dialog and sync services, a SQLite
 * context factory and transient pages, then hands the built provider to ServiceHelper so code
 * without injection can resolve services. The first time it runs, it subscribes to connectivity
 * changes so that regaining internet access starts a background send of pending notifications for
 * the paired company. Finally it creates the database if it is absent and applies a series of
 * additive schema changes. Each change is wrapped in its own try/catch, so a table or column that
 * already exists is skipped and startup continues.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Maui.OCR;
using SydeVex.Mobil.Data;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Pages;
using SydeVex.Mobil.Services;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace SydeVex.Mobil;

public static class MauiProgram
{
    /// <summary>
    /// Guards the static ConnectivityChanged subscription, so a second CreateMauiApp call in the
    /// same process doesn't attach another handler that would send pending items twice per change.
    /// </summary>
    private static bool _connectivitySubscribed;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .UseOcr();

        // Services
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<DialogService>();
        // Registers the plugin's shared default instance rather than constructing a new one per
        // resolution.
        builder.Services.AddSingleton<IOcrService>(_ => OcrPlugin.Default);

        // Transient, so each connectivity-triggered scope below gets its own SyncService instance.
        builder.Services.AddTransient<SyncService>();

        // The factory is a singleton, and each caller creates and disposes its own short-lived
        // context, as the startup code here and MainPage do.
        builder.Services.AddDbContextFactory<MobilDbContext>(options =>
        {
            var dbPath = Path.Combine(FileSystem.AppDataDirectory, "sydevex.db");
            options.UseSqlite($"Filename={dbPath}");
        }, ServiceLifetime.Singleton);

        // Pages
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<BildirimPage>();
        builder.Services.AddTransient<BildirimGecmisiPage>();
        builder.Services.AddTransient<SyncPage>();
        builder.Services.AddTransient<SettingsPage>();

        var app = builder.Build();
        // Must run before anything reads ServiceHelper.ServiceProvider, such as MainPage's
        // statistics queries.
        ServiceHelper.Initialize(app.Services);

        if (!_connectivitySubscribed)
        {
            _connectivitySubscribed = true;
            var provider = app.Services;
            // Fires for every connectivity change, and only a change that reports full internet
            // access goes on to send.
            Connectivity.ConnectivityChanged += (_, e) =>
            {
                if (e.NetworkAccess != NetworkAccess.Internet)
                    return;
                // Runs off the event thread without being awaited, and the catch swallows
                // failures, so a failed send simply waits for the next connectivity change.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var scope = provider.CreateScope();
                        var api = scope.ServiceProvider.GetRequiredService<ApiService>();
                        var syncService = scope.ServiceProvider.GetRequiredService<SyncService>();
                        var firmaId = await api.GetFirmaIdAsync();
                        // A null company ID means the device isn't paired, so there is nothing to
                        // send.
                        if (firmaId == null) return;

                        await syncService.TrySendPendingBildirimlerAsync(firmaId.Value, 10);
                    }
                    catch
                    {
                        // Sessiz geçiş
                    }
                });
            };
        }

        using var scope = app.Services.CreateScope();
        var dbContextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<MobilDbContext>>();
        using var db = dbContextFactory.CreateDbContext();
        // EnsureCreated builds the whole schema only when the database file doesn't exist and
        // leaves an existing database untouched, which is why the ALTER statements below follow
        // it.
        db.Database.EnsureCreated();

        // Mevcut DB üzerinde ürün çinsi tablosunda eksik kolonu güvenli şekilde ekle
        // (Development modda tablo silip yeniden üretmek yerine)
        try
        {
            // SQLite requires a default when adding a NOT NULL column, and existing rows receive
            // 0.
            db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE UrunCinsleri ADD COLUMN UretimSekilId INTEGER NOT NULL DEFAULT 0;
                    ");
        }
        catch
        {
            // Kolon zaten var veya tablo yok ise sessizce geç
        }

        // BildirimGecmisler tablosu ve MiktarBirimId kolonu (eski cihazlar için)
        try
        {
            // IF NOT EXISTS makes this statement and the index statements repeatable on every
            // launch without error.
            db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS BildirimGecmisler (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            FirmaId INTEGER NOT NULL,
                            ServerBildirimId INTEGER NOT NULL,
                            UniqueId TEXT NULL,
                            KunyeNo INTEGER NULL,
                            SyncStatus TEXT NULL,
                            BildirimTuru INTEGER NOT NULL,
                            MalinKodNo INTEGER NOT NULL,
                            MiktarBirimId INTEGER NOT NULL DEFAULT 0,
                            MalinMiktari REAL NOT NULL,
                            OlusturmaTarihi TEXT NOT NULL,
                            HataMesaji TEXT NULL,
                            CachedAtUtc TEXT NOT NULL
                        );
                    ");
            db.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_BildirimGecmisler_FirmaId ON BildirimGecmisler (FirmaId);");
            db.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_BildirimGecmisler_OlusturmaTarihi ON BildirimGecmisler (OlusturmaTarihi);");
            // Enforces one local row per server notification per company, so caching the same
            // server record twice fails instead of duplicating it.
            db.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_BildirimGecmisler_FirmaId_ServerBildirimId ON BildirimGecmisler (FirmaId, ServerBildirimId);");
        }
        catch
        {
            // Tablo zaten var veya yaratılamadıysa sessizce geç
        }

        // Eski tablolara MiktarBirimId kolonunu ekle; eski satırlar 0 kalır.
        try
        {
            // Covers databases whose BildirimGecmisler table predates MiktarBirimId, while on a
            // table created by the statement above the column already exists and the catch skips
            // it.
            db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE BildirimGecmisler ADD COLUMN MiktarBirimId INTEGER NOT NULL DEFAULT 0;
                    ");
        }
        catch
        {
            // Kolon zaten var veya tablo yok ise sessizce geç
        }

        try
        {
            db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE BildirimIslemKayitlari ADD COLUMN MiktarBirimId INTEGER NOT NULL DEFAULT 0;
                    ");
        }
        catch
        {
            // Kolon zaten var veya tablo yok ise sessizce geç
        }

        // BildirimGecmisler tablosuna ek alanları ekleme (eski cihazlar için)
        try
        {
            // These eight statements share one try, so they run in order and the first one that
            // throws skips every statement after it in this block.
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN MalinCinsiId INTEGER NOT NULL DEFAULT 0;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN MalinNiteligi INTEGER NOT NULL DEFAULT 0;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN MalinSatisFiyat REAL NOT NULL DEFAULT 0;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN IkinciKisiTcKimlikVergiNo TEXT;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN IkinciKisiAdSoyad TEXT;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN BelgeNo TEXT;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN BelgeTipi INTEGER NOT NULL DEFAULT 0;");
            db.Database.ExecuteSqlRaw("ALTER TABLE BildirimGecmisler ADD COLUMN AracPlakaNo TEXT;");
        }
        catch
        {
            // Kolonlar zaten var veya tablo yok ise sessizce geç
        }

        return app;
    }
}
