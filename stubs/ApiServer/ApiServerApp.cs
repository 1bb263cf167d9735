// Stands in for the JALTAZO portal API (a stand-in, not the real server).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeVex.ApiServer;

/// <summary>
/// Loopback stand-in for the JALTAZO portal mobile API (/api/mobile/...), serving the data in seed.json.
/// Its licence check always refuses: license-status reports no active licence and every endpoint
/// that needs a licence answers 403. Nothing in the seed, the settings or the environment changes that.
/// </summary>
public static class ApiServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    private static readonly string[] ReferansKeys =
    {
        "iller", "ilceler", "beldeler", "ulkeler", "sifatlar", "bildirimTurleri", "isletmeTurleri",
        "belgeTipleri", "urunler", "urunCinsleri", "urunBirimleri", "uretimSekilleri", "malinNitelikleri"
    };

    private static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web);

    private sealed record LoginRequest(string? Email, string? Password);
    private sealed record SeedFirma(int Id, string Unvan, string KisaKod, string? VergiNumarasi, string? LogoBase64);
    private sealed record SeedKullanici(int Id, int FirmaId, string? AdSoyad, string? GirisEposta, string? TcKimlikNo,
        string? SifreHash, bool AktifMi, bool SadeceMobilMi);
    private sealed record Session(string Token, int UserId, int FirmaId, DateTimeOffset ExpiresAt);

    public static WebApplication Create(string[] args)
    {
        // No appsettings file is used; don't leave file watchers behind for each in-process instance.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args.Prepend("--hostBuilder:reloadConfigOnChange=false").ToArray(),
            ContentRootPath = AppDirectory(),
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

        var seedPath = Path.GetFullPath(builder.Configuration["seed"] ?? Path.Combine(AppDirectory(), "seed.json"));
        if (!File.Exists(seedPath))
            throw new FileNotFoundException($"Seed file not found: {seedPath}", seedPath);
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))?.AsObject()
                   ?? throw new InvalidDataException($"Seed file is empty: {seedPath}");
        var firmalar = seed["firmalar"].Deserialize<List<SeedFirma>>(SeedJson) ?? new();
        var kullanicilar = seed["kullanicilar"].Deserialize<List<SeedKullanici>>(SeedJson) ?? new();

        var signingKey = RandomNumberGenerator.GetBytes(32);
        var sessions = new ConcurrentDictionary<string, Session>(StringComparer.Ordinal);

        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"JALTAZO portal API stand-in listening on {string.Join(", ", app.Urls)} (seed: {seedPath})"));

        var api = app.MapGroup("/api/mobile");

        // ---------- auth/login (no session needed) ----------
        api.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            LoginRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<LoginRequest>(SeedJson); }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { req = null; }
            if (req is null || string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrEmpty(req.Password))
                return Fail(StatusCodes.Status400BadRequest, "E-posta ve şifre gerekli.");

            var email = req.Email.Trim();
            var user = kullanicilar.FirstOrDefault(k => string.Equals(k.GirisEposta, email, StringComparison.OrdinalIgnoreCase));
            var firma = user is null ? null : firmalar.FirstOrDefault(f => f.Id == user.FirmaId);
            if (user is null || firma is null || !HashMatches(user.SifreHash, req.Password))
                return Fail(StatusCodes.Status401Unauthorized, "E-posta veya şifre hatalı.");
            if (!user.AktifMi)
                return Fail(StatusCodes.Status403Forbidden, "Kullanıcı aktif değil.");

            var expires = DateTimeOffset.UtcNow.AddHours(8);
            var token = CreateJwt(signingKey, user.Id, user.FirmaId, expires);
            var secretKey = Base64Url(RandomNumberGenerator.GetBytes(32));
            sessions[secretKey] = new Session(token, user.Id, user.FirmaId, expires);

            return Results.Json(new
            {
                success = true,
                message = "Giriş başarılı.",
                secretKey,
                token,
                kullanici = new { id = user.Id, adSoyad = user.AdSoyad ?? "", girisEposta = user.GirisEposta ?? "", aktifMi = user.AktifMi, sadeceMobilMi = user.SadeceMobilMi },
                firma = new { id = firma.Id, unvan = firma.Unvan, kisaKod = firma.KisaKod, vergiNumarasi = firma.VergiNumarasi },
            });
        });

        // ---------- everything else needs X-Api-Key + Bearer token of one live session ----------
        var secured = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var session = FindSession(ctx.HttpContext.Request, sessions);
            if (session is null)
                return Fail(StatusCodes.Status401Unauthorized, "Oturum geçersiz.");
            ctx.HttpContext.Items[typeof(Session)] = session;
            return await next(ctx);
        });
        static Session S(HttpContext ctx) => (Session)ctx.Items[typeof(Session)]!;

        secured.MapGet("/auth/firma-welcome", (HttpContext ctx) =>
        {
            var firma = firmalar.FirstOrDefault(f => f.Id == S(ctx).FirmaId);
            if (firma is null)
                return Fail(StatusCodes.Status404NotFound, "Firma bulunamadı.");
            return Results.Json(new
            {
                success = true,
                message = (string?)null,
                unvan = firma.Unvan,
                kisaKod = firma.KisaKod,
                logoBase64 = firma.LogoBase64,
                logoContentType = "image/png",
            });
        });

        // The licence server of this stand-in always refuses. Deliberately hard-coded.
        secured.MapGet("/auth/license-status", () => Results.Json(new
        {
            success = true,
            hasActiveLicense = false,
            activeEndUtc = (DateTime?)null,
            daysRemaining = (int?)null,
            message = "Aktif lisans bulunamadı.",
        }));

        secured.MapGet("/sync/full", () =>
        {
            var referans = seed["referans"] as JsonObject;
            var data = new JsonObject();
            foreach (var key in ReferansKeys)
                data[key] = referans?[key]?.DeepClone() ?? new JsonArray();
            return Results.Json(new { success = true, message = (string?)null, data, syncDate = DateTime.UtcNow });
        });

        secured.MapGet("/sync/firma/{id:int}", (int id, HttpContext ctx) =>
        {
            if (id != S(ctx).FirmaId)
                return Fail(StatusCodes.Status403Forbidden, "Bu firmaya erişim yetkiniz yok.");
            JsonArray Rows(string key) => new((seed[key] as JsonArray ?? new JsonArray())
                .Where(n => n?["firmaId"]?.GetValue<int>() == id).Select(n => n!.DeepClone()).ToArray());
            var data = new
            {
                ureticiler = Rows("ureticiler"),
                depolar = Rows("depolar"),
                subeler = Rows("subeler"),
                haliciIsyerleri = Rows("haliciIsyerleri"),
                aktifUrunler = Rows("aktifUrunler"),
                kullaniciBilgisi = kullanicilar.Where(k => k.FirmaId == id).ToList(),
            };
            return Results.Json(new { success = true, message = (string?)null, data, syncDate = DateTime.UtcNow });
        });

        // Endpoints that need an active licence: always refused (no licence is ever active here).
        static IResult LicenceRefused() => Fail(StatusCodes.Status403Forbidden, "Aktif lisans bulunamadı.");
        secured.MapPost("/uretici/kaydet", LicenceRefused);
        secured.MapPost("/bildirim/kaydet", LicenceRefused);
        secured.MapGet("/bildirim/gecmis", LicenceRefused);
        secured.MapGet("/bildirim/detay/{id}", LicenceRefused);

        // Nothing is ever stored (saving is refused), so no status can be found.
        secured.MapGet("/bildirim/status/{uniqueId}", () =>
            Fail(StatusCodes.Status404NotFound, "Bildirim bulunamadı."));

        return app;
    }

    private static string AppDirectory() =>
        Path.GetDirectoryName(typeof(ApiServerApp).Assembly.Location) is { Length: > 0 } dir ? dir : AppContext.BaseDirectory;

    private static IResult Fail(int status, string message) =>
        Results.Json(new { success = false, message }, statusCode: status);

    /// <summary>Same hash as the app's ApiService.HashPassword: Base64(SHA-256(UTF-8(password))).</summary>
    public static string HashPassword(string password) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static bool HashMatches(string? storedHash, string password) =>
        storedHash is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(storedHash), Encoding.UTF8.GetBytes(HashPassword(password)));

    private static Session? FindSession(HttpRequest request, ConcurrentDictionary<string, Session> sessions)
    {
        var apiKey = request.Headers["X-Api-Key"].ToString().Trim();
        var auth = request.Headers.Authorization.ToString().Trim();
        if (apiKey.Length == 0 || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!sessions.TryGetValue(apiKey, out var session))
            return null;
        var token = auth["Bearer ".Length..].Trim();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(session.Token), Encoding.UTF8.GetBytes(token)))
            return null;
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            sessions.TryRemove(apiKey, out _);
            return null;
        }
        return session;
    }

    private static string CreateJwt(byte[] key, int userId, int firmaId, DateTimeOffset expires)
    {
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = userId.ToString(),
            firmaId,
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            exp = expires.ToUnixTimeSeconds(),
            jti = Guid.NewGuid().ToString("N"),
        }));
        var signature = Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + signature;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
