/*
 * Connects the mobile app to its HTTP backend and keeps the session in MAUI SecureStorage between
 * runs. LoginAsync posts credentials with a per-install device id. SaveCredentialsAsync then
 * stores the secret key, token, user and Firma ids and sets the auto-sync flags. Later calls read
 * the secret key and token back and send them as the X-Api-Key header and a Bearer token. A 401
 * from any authenticated call runs Logout, which wipes the stored session, so the next session
 * check fails. Offline mode and auto-sync state are plain "1"/stage strings in the same store, and
 * network failures come back as result objects with Success false rather than as exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace SydeVex.Mobil.Services;

public class ApiService
{
    /// <summary>
    /// A single client per ApiService instance; relative paths such as "auth/login" are resolved
    /// against its BaseAddress, so that address has to end with a slash or its last path segment is
    /// replaced during resolution.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only when the SYDEVEX_API_URL environment variable is not set.
    /// </summary>
    private const string BaseUrl = "https://api.mobile-portal.example/api/mobile/";

    /// <summary>
    /// SecureStorage keys; Logout removes every one of these except DeviceIdStorageKey, so the
    /// device id outlives a logout.
    /// </summary>
    private const string SecretKeyStorageKey = "jaltazo_secret_key";
    private const string TokenStorageKey = "jaltazo_jwt_token";
    private const string UserIdStorageKey = "jaltazo_user_id";
    private const string FirmaIdStorageKey = "jaltazo_firma_id";
    private const string FirmaUnvanStorageKey = "jaltazo_firma_unvan";
    private const string FirmaKisaKodStorageKey = "jaltazo_firma_kisakod";
    private const string FirmaLogoContentTypeStorageKey = "jaltazo_firma_logo_content_type";
    /// <summary>
    /// Offline mode counts as on only when the stored value is exactly "1"; a missing key or any
    /// other value means off.
    /// </summary>
    private const string OfflineModeStorageKey = "jaltazo_offline_mode";
    /// <summary>
    /// Holds "1" while an automatic sync is still owed; SaveCredentialsAsync and
    /// SetAutoSyncStageAsync set it, MarkAutoSyncDone and Logout remove it.
    /// </summary>
    private const string AutoSyncPendingStorageKey = "jaltazo_auto_sync_pending";
    /// <summary>
    /// Holds the name of the sync stage to run next; SaveCredentialsAsync writes "full".
    /// </summary>
    private const string AutoSyncStageStorageKey = "jaltazo_auto_sync_stage";
    /// <summary>
    /// Created once by GetOrCreateDeviceIdAsync and then reused for every login from this install.
    /// </summary>
    private const string DeviceIdStorageKey = "jaltazo_device_id";

    public ApiService()
    {
        // The environment variable wins over BaseUrl. The 30-second Timeout shows up as a
        // TaskCanceledException, which the methods below catch, either explicitly or in their
        // general handler.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SYDEVEX_API_URL") ?? BaseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Posts the credentials and checks the raw body in order: HTML page, empty body, non-JSON,
    /// JSON null, then the server's own Success flag. Each failing stage returns a LoginResult with
    /// a readable message instead of throwing.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        try
        {
            // Serialized as a JSON object whose property names come straight from the parameter
            // names, email and password.
            var request = new { email, password };

            // On the first login after install this creates and persists a new GUID; later logins
            // send the same value.
            var deviceId = await GetOrCreateDeviceIdAsync();
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "auth/login")
            {
                Content = JsonContent.Create(request)
            };
            httpRequest.Headers.Add("X-Device-Id", deviceId);
            var response = await _httpClient.SendAsync(httpRequest);
            // The body is read whatever the status code, because the checks below inspect it for
            // HTML, emptiness and JSON regardless of success.
            var content = await response.Content.ReadAsStringAsync();

            // HTML dönerse (ör. 404 / WAF / yanlış endpoint) anlaşılır hata ver
            if (content.TrimStart().StartsWith("<"))
            {
                // Pulls the page title out of the HTML for the message; for a body of
                // "<html><title>Not Found</title>..." pageTitle is "Not Found", and with no title
                // tag the fixed fallback text is used.
                var titleMatch = Regex.Match(content, "<title>([^<]+)</title>");
                var pageTitle = titleMatch.Success ? titleMatch.Groups[1].Value : "Bilinmiyor";
                return new LoginResult
                {
                    Success = false,
                    Message = $"Status: {(int)response.StatusCode} ({response.StatusCode})\n" +
                              $"URL: {_httpClient.BaseAddress}auth/login\n" +
                              $"Sayfa: {pageTitle}"
                };
            }

            // Reached only for non-HTML bodies; a whitespace-only body also lands here.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new LoginResult
                {
                    Success = false,
                    Message = $"Sunucudan boş yanıt alındı. Status: {(int)response.StatusCode} ({response.StatusCode})"
                };
            }

            LoginResponse? result;
            try
            {
                // Case-insensitive matching lets the server send either camelCase or PascalCase
                // property names.
                result = JsonSerializer.Deserialize<LoginResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException)
            {
                // The message shows at most the first 300 characters of the body; a 50-character
                // body is shown whole.
                return new LoginResult
                {
                    Success = false,
                    Message = $"Sunucu yanıtı JSON değil. Status: {(int)response.StatusCode} ({response.StatusCode})\n" +
                              $"Content: {content.Substring(0, Math.Min(300, content.Length))}"
                };
            }

            // Deserialize yields null when the body is the JSON literal null.
            if (result == null)
            {
                return new LoginResult
                {
                    Success = false,
                    Message = "Sunucudan yanıt alınamadı."
                };
            }

            // Credentials are written only on a successful login, so a failed attempt leaves any
            // earlier session in storage untouched.
            if (result.Success)
            {
                await SaveCredentialsAsync(result);
            }

            // The server's message wins; when it is null, a default success or failure text is
            // picked from result.Success.
            return new LoginResult
            {
                Success = result.Success,
                Message = result.Message ?? (result.Success ? "Giriş başarılı" : "Giriş başarısız"),
                Kullanici = result.Kullanici,
                Firma = result.Firma
            };
        }
        catch (HttpRequestException ex)
        {
            // Raised by SendAsync for network-level failures such as DNS or connection errors.
            return new LoginResult
            {
                Success = false,
                Message = "Bağlantı hatası: " + ex.Message
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 30-second Timeout as a TaskCanceledException; this catch must
            // stay ahead of the general Exception catch to keep the timeout message.
            return new LoginResult
            {
                Success = false,
                Message = "İstek zaman aşımına uğradı."
            };
        }
        catch (Exception ex)
        {
            return new LoginResult
            {
                Success = false,
                Message = "Beklenmeyen hata: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Each field is written only when present, so a response that omits one keeps the previously
    /// stored value. The method ends by leaving offline mode and queuing a full auto-sync.
    /// </summary>
    private async Task SaveCredentialsAsync(LoginResponse response)
    {
        if (!string.IsNullOrEmpty(response.SecretKey))
            await SecureStorage.SetAsync(SecretKeyStorageKey, response.SecretKey);

        if (!string.IsNullOrEmpty(response.Token))
            await SecureStorage.SetAsync(TokenStorageKey, response.Token);

        // Ids are stored as decimal strings; GetUserIdAsync and GetFirmaIdAsync parse them back
        // with int.TryParse.
        if (response.Kullanici != null)
            await SecureStorage.SetAsync(UserIdStorageKey, response.Kullanici.Id.ToString());

        if (response.Firma != null)
            await SecureStorage.SetAsync(FirmaIdStorageKey, response.Firma.Id.ToString());

        if (response.Firma != null)
        {
            if (!string.IsNullOrWhiteSpace(response.Firma.Unvan))
                await SecureStorage.SetAsync(FirmaUnvanStorageKey, response.Firma.Unvan);
            if (!string.IsNullOrWhiteSpace(response.Firma.KisaKod))
                await SecureStorage.SetAsync(FirmaKisaKodStorageKey, response.Firma.KisaKod);
        }

        // A fresh online login always ends offline mode, so IsOfflineModeAsync returns false
        // afterwards.
        SecureStorage.Remove(OfflineModeStorageKey);

        // After this pair, IsAutoSyncPendingAsync returns true and GetAutoSyncStageAsync returns
        // "full" until MarkAutoSyncDone runs.
        await SecureStorage.SetAsync(AutoSyncStageStorageKey, "full");
        await SecureStorage.SetAsync(AutoSyncPendingStorageKey, "1");
    }

    /// <summary>
    /// Checks only that both values exist; it does not look at the token's expiry. An empty string
    /// fails the check, but a whitespace-only value passes.
    /// </summary>
    public async Task<bool> HasValidCredentialsAsync()
    {
        var secretKey = await SecureStorage.GetAsync(SecretKeyStorageKey);
        var token = await SecureStorage.GetAsync(TokenStorageKey);

        return !string.IsNullOrEmpty(secretKey) && !string.IsNullOrEmpty(token);
    }

    /// <summary>
    /// For console/session use: offline mode is NOT a valid session.
    /// </summary>
    public async Task<bool> HasValidOnlineSessionAsync()
    {
        // Unlike HasValidCredentialsAsync, whitespace-only values count as missing here.
        var secretKey = await SecureStorage.GetAsync(SecretKeyStorageKey);
        var token = await SecureStorage.GetAsync(TokenStorageKey);

        if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            return false;

        // A token without a readable exp claim yields null, and such a token is treated as never
        // expiring.
        var expUtc = TryGetJwtExpirationUtc(token);
        if (expUtc == null)
            return true;

        // Compared in UTC; TryGetJwtExpirationUtc returns a UTC DateTime, so no time zone shift
        // applies.
        if (DateTime.UtcNow < expUtc.Value)
            return true;

        // Token expired: force re-login next time.
        SecureStorage.Remove(TokenStorageKey);
        // Only the token and offline flag are removed; the secret key and ids stay. With the token
        // gone, HasValidCredentialsAsync also returns false until the next login.
        SecureStorage.Remove(OfflineModeStorageKey);
        return false;
    }

    /// <summary>
    /// Does not look at the token at all. An offline session needs the "1" flag plus non-blank user
    /// and Firma ids, which SetOfflineSessionAsync writes together.
    /// </summary>
    public async Task<bool> HasValidOfflineSessionAsync()
    {
        if (!await IsOfflineModeAsync())
            return false;

        var userId = await SecureStorage.GetAsync(UserIdStorageKey);
        var firmaId = await SecureStorage.GetAsync(FirmaIdStorageKey);
        return !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(firmaId);
    }

    /// <summary>
    /// Removes keys synchronously and keeps the device id. The logo file written by
    /// GetFirmaWelcomeAsync stays on disk under its Firma id.
    /// </summary>
    public void Logout()
    {
        SecureStorage.Remove(SecretKeyStorageKey);
        SecureStorage.Remove(TokenStorageKey);
        SecureStorage.Remove(UserIdStorageKey);
        SecureStorage.Remove(FirmaIdStorageKey);
        SecureStorage.Remove(FirmaUnvanStorageKey);
        SecureStorage.Remove(FirmaKisaKodStorageKey);
        SecureStorage.Remove(FirmaLogoContentTypeStorageKey);
        SecureStorage.Remove(OfflineModeStorageKey);
        SecureStorage.Remove(AutoSyncPendingStorageKey);
        SecureStorage.Remove(AutoSyncStageStorageKey);
    }

    private static string GetFirmaLogoPath(int firmaId)
    {
        // One file per Firma id; for firmaId 42 the name is jaltazo_firma_logo_42.bin inside the
        // app's data directory.
        return Path.Combine(FileSystem.AppDataDirectory, $"jaltazo_firma_logo_{firmaId}.bin");
    }

    /// <summary>
    /// Builds the welcome data from storage and disk only, with no network call. The result is
    /// successful whenever a Firma id is stored, even if the title, short code or logo were never
    /// cached.
    /// </summary>
    public async Task<FirmaWelcomeResponse> GetCachedFirmaWelcomeAsync()
    {
        var firmaId = await GetFirmaIdAsync();
        if (firmaId is null)
            return new FirmaWelcomeResponse { Success = false, Message = "Firma bilgisi bulunamadı." };

        var unvan = await SecureStorage.GetAsync(FirmaUnvanStorageKey);
        var kisaKod = await SecureStorage.GetAsync(FirmaKisaKodStorageKey);
        var contentType = await SecureStorage.GetAsync(FirmaLogoContentTypeStorageKey);

        var path = GetFirmaLogoPath(firmaId.Value);
        // LogoFilePath is filled only when the cached file really exists, so callers can load it
        // without checking again.
        var hasLogo = File.Exists(path);

        return new FirmaWelcomeResponse
        {
            Success = true,
            Unvan = unvan,
            KisaKod = kisaKod,
            LogoFilePath = hasLogo ? path : null,
            LogoContentType = contentType
        };
    }

    /// <summary>
    /// Fetches the Firma welcome data and caches its text fields in SecureStorage and its logo as a
    /// file. That cache is what GetCachedFirmaWelcomeAsync reads when offline.
    /// </summary>
    public async Task<FirmaWelcomeResponse> GetFirmaWelcomeAsync()
    {
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            // With no stored session, no request is sent.
            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new FirmaWelcomeResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, "auth/firma-welcome");
            // Every authenticated call here sends the same pair: the stored secret key as
            // X-Api-Key and the token as a Bearer Authorization header.
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // A 401 clears the whole stored session, so later HasValidCredentialsAsync and
            // HasValidOnlineSessionAsync calls return false.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new FirmaWelcomeResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new FirmaWelcomeResponse
                {
                    Success = false,
                    Message = $"Firma bilgisi alınamadı. Status: {(int)response.StatusCode} ({response.StatusCode})"
                };
            }

            // Not wrapped in its own try; a non-JSON body throws JsonException, which the outer
            // catch turns into a failure message.
            var result = JsonSerializer.Deserialize<FirmaWelcomeResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A parsed result with Success false is returned as the server sent it, and nothing is
            // cached.
            if (result == null || !result.Success)
                return result ?? new FirmaWelcomeResponse { Success = false, Message = "Sunucudan yanıt alınamadı." };

            // Caching is tied to the stored Firma id, since the logo path is built from it;
            // without an id the result is returned as parsed.
            var firmaId = await GetFirmaIdAsync();
            if (firmaId is not null)
            {
                if (!string.IsNullOrWhiteSpace(result.Unvan))
                    await SecureStorage.SetAsync(FirmaUnvanStorageKey, result.Unvan);
                if (!string.IsNullOrWhiteSpace(result.KisaKod))
                    await SecureStorage.SetAsync(FirmaKisaKodStorageKey, result.KisaKod);
                if (!string.IsNullOrWhiteSpace(result.LogoContentType))
                    await SecureStorage.SetAsync(FirmaLogoContentTypeStorageKey, result.LogoContentType);

                // The decoded bytes replace any existing logo file for this Firma. A bad Base64
                // string or a failed write is swallowed, and LogoFilePath then keeps whatever
                // value was deserialized.
                if (!string.IsNullOrWhiteSpace(result.LogoBase64))
                {
                    try
                    {
                        var bytes = Convert.FromBase64String(result.LogoBase64);
                        var path = GetFirmaLogoPath(firmaId.Value);
                        await File.WriteAllBytesAsync(path, bytes);
                        result.LogoFilePath = path;
                    }
                    catch
                    {
                        // ignore
                    }
                }
                else
                {
                    // When the response carries no logo, an earlier cached file is offered
                    // instead.
                    var path = GetFirmaLogoPath(firmaId.Value);
                    if (File.Exists(path))
                        result.LogoFilePath = path;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            return new FirmaWelcomeResponse
            {
                Success = false,
                Message = "Firma bilgisi hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Ordinal comparison with "1"; a missing key (null) gives false.
    /// </summary>
    public async Task<bool> IsAutoSyncPendingAsync()
    {
        return string.Equals(
            await SecureStorage.GetAsync(AutoSyncPendingStorageKey),
            "1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves the next stage: a stored stage wins. Otherwise a pending flag alone means "full",
    /// and with neither it returns null. Example: pending "1" and no stage gives "full".
    /// </summary>
    public async Task<string?> GetAutoSyncStageAsync()
    {
        var stage = await SecureStorage.GetAsync(AutoSyncStageStorageKey);
        if (!string.IsNullOrWhiteSpace(stage))
            return stage;

        // Eski davranış: pending varsa full sync
        if (await IsAutoSyncPendingAsync())
            return "full";

        return null;
    }

    /// <summary>
    /// Any string is accepted as a stage, and setting one always marks a sync as pending too.
    /// </summary>
    public async Task SetAutoSyncStageAsync(string stage)
    {
        await SecureStorage.SetAsync(AutoSyncStageStorageKey, stage);
        await SecureStorage.SetAsync(AutoSyncPendingStorageKey, "1");
    }

    /// <summary>
    /// After this, GetAutoSyncStageAsync returns null and IsAutoSyncPendingAsync returns false.
    /// </summary>
    public void MarkAutoSyncDone()
    {
        SecureStorage.Remove(AutoSyncPendingStorageKey);
        SecureStorage.Remove(AutoSyncStageStorageKey);
    }

    public async Task<bool> IsOfflineModeAsync()
    {
        return string.Equals(
            await SecureStorage.GetAsync(OfflineModeStorageKey),
            "1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Switches to a cached session: stores the ids, sets the offline flag and drops the token. The
    /// secret key is left in place.
    /// </summary>
    public async Task SetOfflineSessionAsync(int userId, int firmaId)
    {
        await SecureStorage.SetAsync(UserIdStorageKey, userId.ToString());
        await SecureStorage.SetAsync(FirmaIdStorageKey, firmaId.ToString());
        await SecureStorage.SetAsync(OfflineModeStorageKey, "1");

        // If offline mode was selected, ensure app behaves as authenticated-from-cache.
        SecureStorage.Remove(TokenStorageKey);
    }

    /// <summary>
    /// Deterministic: the same password always gives the same string. A SHA-256 digest is 32 bytes,
    /// which Base64-encodes to exactly 44 characters.
    /// </summary>
    public static string HashPassword(string password)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Reads the exp claim (Unix seconds) from the second dot-separated segment of the token. Every
    /// parse failure, a missing claim or a non-number claim returns null instead of throwing.
    /// </summary>
    private static DateTime? TryGetJwtExpirationUtc(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            // A string with no dot splits into one part and is not treated as a token.
            if (parts.Length < 2)
                return null;

            var payloadBytes = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(payloadBytes);
            if (!doc.RootElement.TryGetProperty("exp", out var expProp))
                return null;

            if (expProp.ValueKind != JsonValueKind.Number)
                return null;

            // GetInt64 throws for a fractional value such as 1.5, and the catch below turns that
            // into null; an exp of 0 maps to the Unix epoch and so reads as expired.
            var expSeconds = expProp.GetInt64();
            return DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns Base64url back into standard Base64 by swapping the two URL-safe characters and
    /// restoring padding. Example: a 10-character segment has 10 % 4 == 2, so "==" is appended to
    /// reach 12.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // Length % 4 == 0 needs no padding. A remainder of 1 can't be valid Base64, is left
        // unchanged, and makes FromBase64String throw; TryGetJwtExpirationUtc catches that.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }

        return Convert.FromBase64String(s);
    }

    public async Task<string?> GetSecretKeyAsync()
    {
        return await SecureStorage.GetAsync(SecretKeyStorageKey);
    }

    public async Task<string?> GetTokenAsync()
    {
        return await SecureStorage.GetAsync(TokenStorageKey);
    }

    /// <summary>
    /// Returns null when no id is stored or the stored text is not a valid int.
    /// </summary>
    public async Task<int?> GetUserIdAsync()
    {
        var value = await SecureStorage.GetAsync(UserIdStorageKey);
        return int.TryParse(value, out var id) ? id : null;
    }

    /// <summary>
    /// Follows the same header and 401 handling as the other authenticated GETs. A 403 gets no
    /// separate message here and falls under the generic non-success status text.
    /// </summary>
    public async Task<LicenseStatusResponse> GetLicenseStatusAsync()
    {
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new LicenseStatusResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, "auth/license-status");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new LicenseStatusResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new LicenseStatusResponse
                {
                    Success = false,
                    Message = $"Lisans kontrolü başarısız. Status: {(int)response.StatusCode} ({response.StatusCode})"
                };
            }

            // Like GetFirmaWelcomeAsync, a non-JSON body throws and is reported through the outer
            // catch message.
            var result = JsonSerializer.Deserialize<LicenseStatusResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return result ?? new LicenseStatusResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new LicenseStatusResponse
            {
                Success = false,
                Message = "Lisans kontrolü hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Returns null when no Firma id is stored or the stored text is not a valid int.
    /// GetCachedFirmaWelcomeAsync and the logo caching rely on this.
    /// </summary>
    public async Task<int?> GetFirmaIdAsync()
    {
        var value = await SecureStorage.GetAsync(FirmaIdStorageKey);
        return int.TryParse(value, out var id) ? id : null;
    }

    /// <summary>
    /// Downloads the full sync payload with the stored session. The response object is returned for
    /// the caller to apply; nothing is stored here.
    /// </summary>
    public async Task<FullSyncResponse> GetFullSyncAsync()
    {
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new FullSyncResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı. Lütfen tekrar giriş yapın."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, "sync/full");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new FullSyncResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new FullSyncResponse
                {
                    Success = false,
                    Message = $"Full sync başarısız. Status: {(int)response.StatusCode} ({response.StatusCode})"
                };
            }

            var result = JsonSerializer.Deserialize<FullSyncResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // JSON null yields this fallback; a successful status with a non-JSON body lands in
            // the catch below.
            return result ?? new FullSyncResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new FullSyncResponse
            {
                Success = false,
                Message = "Full sync hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The given firmaId goes into the path, so any id can be requested; it is not checked against
    /// the stored Firma id.
    /// </summary>
    public async Task<FirmaSyncResponse> GetFirmaSyncAsync(int firmaId)
    {
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new FirmaSyncResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı. Lütfen tekrar giriş yapın."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"sync/firma/{firmaId}");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new FirmaSyncResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new FirmaSyncResponse
                {
                    Success = false,
                    Message = $"Firma sync başarısız. Status: {(int)response.StatusCode} ({response.StatusCode})"
                };
            }

            var result = JsonSerializer.Deserialize<FirmaSyncResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return result ?? new FirmaSyncResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new FirmaSyncResponse
            {
                Success = false,
                Message = "Firma sync hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Static because it uses only SecureStorage. The GUID is created lazily on the first login and
    /// kept until the app's storage is cleared, since Logout leaves it.
    /// </summary>
    private static async Task<string> GetOrCreateDeviceIdAsync()
    {
        var existing = await SecureStorage.GetAsync(DeviceIdStorageKey);
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        var deviceId = Guid.NewGuid().ToString();
        await SecureStorage.SetAsync(DeviceIdStorageKey, deviceId);
        return deviceId;
    }

    /// <summary>
    /// Üretici kaydeder veya günceller
    /// </summary>
    public async Task<UreticiResponseDto> SaveUreticiAsync(UreticiKaydetRequestDto request)
    {
        // Posts the Uretici record. Any JSON body is returned as the server wrote it, whatever the
        // HTTP status; only 401, 403, empty and unparseable bodies get a local message.
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new UreticiResponseDto
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı. Lütfen tekrar giriş yapın."
                };
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "uretici/kaydet");
            httpRequest.Headers.Add("X-Api-Key", secretKey);
            httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // The request is sent with camelCase property names, unlike the responses, which are
            // read case-insensitively.
            httpRequest.Content = JsonContent.Create(request, options: new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            var response = await _httpClient.SendAsync(httpRequest);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new UreticiResponseDto
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            // A 403 is answered with the license message before the body is looked at, so a server
            // message on 403 is not shown.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new UreticiResponseDto
                {
                    Success = false,
                    Message = "Lisans süresi dolmuş. Üretici kaydı için aktif lisans gerekli."
                };
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new UreticiResponseDto
                {
                    Success = false,
                    Message = $"Sunucu boş yanıt döndü. (HTTP {(int)response.StatusCode})"
                };
            }

            // Try to parse response as JSON
            try
            {
                // A JSON body is returned even on non-success statuses, so a 400 with a JSON
                // Success/Message pair reaches the caller unchanged.
                var result = JsonSerializer.Deserialize<UreticiResponseDto>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (result != null)
                {
                    return result;
                }
            }
            catch
            {
                // Response could not be parsed as JSON
            }

            // Reached when the body is not JSON or is the JSON literal null; the message shows the
            // status code and at most 200 characters of the body.
            return new UreticiResponseDto
            {
                Success = false,
                Message = $"Üretici kaydı başarısız. HTTP {(int)response.StatusCode} - {content.Substring(0, Math.Min(200, content.Length))}"
            };
        }
        catch (HttpRequestException ex)
        {
            return new UreticiResponseDto
            {
                Success = false,
                Message = "Bağlantı hatası: " + ex.Message
            };
        }
        catch (TaskCanceledException)
        {
            return new UreticiResponseDto
            {
                Success = false,
                Message = "İstek zaman aşımına uğradı."
            };
        }
        catch (Exception ex)
        {
            return new UreticiResponseDto
            {
                Success = false,
                Message = "Üretici kayıt hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Hayvan sevk bildirimi kaydeder.
    /// </summary>
    public async Task<BildirimKaydetResponse> SaveBildirimAsync(BildirimKaydetRequest request)
    {
        // Same pipeline as SaveUreticiAsync, with 401, 403 and empty bodies checked first. Error
        // and success bodies are then parsed on separate paths, so each gets its own fallback
        // message.
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı. Lütfen tekrar giriş yapın."
                };
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "bildirim/kaydet");
            httpRequest.Headers.Add("X-Api-Key", secretKey);
            httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // camelCase on the way out matches SaveUreticiAsync.
            httpRequest.Content = JsonContent.Create(request, options: new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            var response = await _httpClient.SendAsync(httpRequest);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = "Lisans süresi dolmuş. Bildirim göndermek için aktif lisans gerekli."
                };
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = $"Sunucu boş yanıt döndü. (HTTP {(int)response.StatusCode})"
                };
            }

            // Response başarısız olsa bile parse et
            if (!response.IsSuccessStatusCode)
            {
                // On a failing status, a JSON body from the server is preferred over a locally
                // built message; a parse failure falls through to the status-and-preview text.
                try
                {
                    var errorResult = JsonSerializer.Deserialize<BildirimKaydetResponse>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    if (errorResult != null)
                        return errorResult;
                }
                catch { }

                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = $"Sunucu hatası: HTTP {(int)response.StatusCode} - {content.Substring(0, Math.Min(200, content.Length))}"
                };
            }

            // Only a JsonException is caught here, with a preview of the body; other exceptions
            // reach the outer handlers.
            try
            {
                var result = JsonSerializer.Deserialize<BildirimKaydetResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A body of JSON null gives the no-response message instead of a null return.
                return result ?? new BildirimKaydetResponse
                {
                    Success = false,
                    Message = "Sunucudan yanıt alınamadı."
                };
            }
            catch (JsonException ex)
            {
                return new BildirimKaydetResponse
                {
                    Success = false,
                    Message = "Bildirim kayıt hatası: " + ex.Message + "\n\nSunucu yanıtı: " + content.Substring(0, Math.Min(200, content.Length))
                };
            }
        }
        catch (HttpRequestException ex)
        {
            return new BildirimKaydetResponse
            {
                Success = false,
                Message = "Bağlantı hatası: " + ex.Message
            };
        }
        catch (TaskCanceledException)
        {
            return new BildirimKaydetResponse
            {
                Success = false,
                Message = "İstek zaman aşımına uğradı."
            };
        }
        catch (Exception ex)
        {
            return new BildirimKaydetResponse
            {
                Success = false,
                Message = "Bildirim kayıt hatası: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Bildirim durum sorgusu yapar
    /// </summary>
    public async Task<BildirimStatusResponse> GetBildirimStatusAsync(string uniqueId)
    {
        // Looks up a submitted Bildirim by its unique id, which is placed into the path as given.
        // Apart from 401 and 404, the status is not checked; any body is parsed, and non-JSON ends
        // up in the outer catch.
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new BildirimStatusResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"bildirim/status/{uniqueId}");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new BildirimStatusResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            // Checked after 401, so an expired session logs out even if the record is also
            // missing.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new BildirimStatusResponse
                {
                    Success = false,
                    Message = "Bildirim bulunamadı."
                };
            }

            var result = JsonSerializer.Deserialize<BildirimStatusResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return result ?? new BildirimStatusResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new BildirimStatusResponse
            {
                Success = false,
                Message = "Bildirim durum sorgusu hatası: " + ex.Message
            };
        }
    }
    /// <summary>
    /// Pages through the Bildirim history. The defaults request page 1 with 20 items, giving
    /// "bildirim/gecmis?sayfa=1&amp;adet=20"; the values are sent unchecked.
    /// </summary>
    public async Task<BildirimGecmisiResponse> GetBildirimGecmisiAsync(int sayfa = 1, int adet = 20)
    {
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new BildirimGecmisiResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"bildirim/gecmis?sayfa={sayfa}&adet={adet}");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new BildirimGecmisiResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            // Statuses other than 401 and 403 are not handled separately; their body goes straight
            // to the deserializer.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new BildirimGecmisiResponse
                {
                    Success = false,
                    Message = "Lisans süresi dolmuş."
                };
            }

            // A non-JSON error page throws here and is reported through the catch below as a
            // history error.
            var result = JsonSerializer.Deserialize<BildirimGecmisiResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return result ?? new BildirimGecmisiResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new BildirimGecmisiResponse
            {
                Success = false,
                Message = "Bildirim geçmişi hatası: " + ex.Message
            };
        }
    }
    /// <summary>
    /// Bildirim detayını getirir
    /// </summary>
    public async Task<BildirimDetayResponse> GetBildirimDetayAsync(int bildirimId)
    {
        // Fetches one Bildirim by numeric id. It handles 401, 404 and 403 in that order before
        // parsing, and any other status falls through to deserialization.
        try
        {
            var secretKey = await GetSecretKeyAsync();
            var token = await GetTokenAsync();

            if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(token))
            {
                return new BildirimDetayResponse
                {
                    Success = false,
                    Message = "Oturum bilgisi bulunamadı."
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"bildirim/detay/{bildirimId}");
            request.Headers.Add("X-Api-Key", secretKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Logout();
                return new BildirimDetayResponse
                {
                    Success = false,
                    Message = "Oturum sonlandırıldı. Lütfen tekrar giriş yapın."
                };
            }

            // The 404 message covers both a missing record and one belonging to another Firma,
            // because the server answers both with the same status.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new BildirimDetayResponse
                {
                    Success = false,
                    Message = "Bildirim bulunamadı veya bu firmaya ait değil."
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new BildirimDetayResponse
                {
                    Success = false,
                    Message = "Lisans süresi dolmuş."
                };
            }

            // As in GetBildirimGecmisiAsync, a non-JSON body surfaces as the detail error message
            // from the outer catch.
            var result = JsonSerializer.Deserialize<BildirimDetayResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return result ?? new BildirimDetayResponse
            {
                Success = false,
                Message = "Sunucudan yanıt alınamadı."
            };
        }
        catch (Exception ex)
        {
            return new BildirimDetayResponse
            {
                Success = false,
                Message = "Bildirim detay hatası: " + ex.Message
            };
        }
    }
}
