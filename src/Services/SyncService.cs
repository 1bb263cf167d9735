/*
 * Keeps a device-side database in step with a remote API reached through ApiService. It mirrors
 * server pages into the BildirimGecmisler table, sends BildirimIslemKayitlari records still marked
 * Bekliyor, and replaces firma-scoped and global tables with fresh server snapshots. Every method
 * opens its own DbContext from the factory, so no tracked entities are shared between calls; the
 * only shared state is a static semaphore that lets one send pass run at a time. BildirimGecmisler
 * rows are written from two sources: server pages stored under positive ServerBildirimId values,
 * and sent local records mirrored by UpsertBildirimGecmisiFromLocalAsync. The cached reads and the
 * paged search all order rows the same way.
 */
using SydeVex.Mobil.Data;
using Microsoft.EntityFrameworkCore;

namespace SydeVex.Mobil.Services;

public class SyncService
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Each method creates and disposes its own short-lived context from this factory, so a failure
    /// in one call leaves no half-tracked state for the next.
    /// </summary>
    private readonly IDbContextFactory<MobilDbContext> _dbFactory;
    /// <summary>
    /// Static, so the one-at-a-time rule for send passes holds across every SyncService instance,
    /// not just this one.
    /// </summary>
    private static readonly SemaphoreSlim _pendingSendLock = new(1, 1);

    public SyncService(ApiService apiService, IDbContextFactory<MobilDbContext> dbFactory)
    {
        _apiService = apiService;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns one page of BildirimGecmisler rows for a firma, narrowed by an optional status
    /// filter and an optional text filter, with counts for paging. Both filters compose onto one
    /// IQueryable, so the count query and the page query below see the same conditions.
    /// </summary>
    public async Task<BildirimGecmisiPagedResult> GetBildirimGecmisiPagedAsync(
        int firmaId,
        int page,
        int pageSize,
        string? filter,
        string? statusFilter = null)
    {
        // Out-of-range input is corrected rather than rejected: page 0 becomes 1 and pageSize 0
        // becomes 20.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;

        using var db = await _dbFactory.CreateDbContextAsync();

        var query = db.BildirimGecmisler
            .AsNoTracking()
            .Where(x => x.FirmaId == firmaId);

        // statusFilter accepts a numeric code or one of the words below. A word is mapped to its
        // code so that rows storing either form match, and "Tamamlandi" and "Tamamlandı" both map
        // to "2".
        statusFilter = (statusFilter ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(statusFilter))
        {
            var statusCode = statusFilter;
            // A numeric filter such as "2" is kept as is. An unrecognised word leaves statusCode
            // equal to the raw text, so only exact matches remain.
            if (!int.TryParse(statusFilter, out _))
            {
                if (string.Equals(statusFilter, "Bekliyor", StringComparison.OrdinalIgnoreCase))
                    statusCode = "0";
                else if (string.Equals(statusFilter, "Sunucuda", StringComparison.OrdinalIgnoreCase))
                    statusCode = "1";
                else if (string.Equals(statusFilter, "Tamamlandi", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(statusFilter, "Tamamlandı", StringComparison.OrdinalIgnoreCase))
                    statusCode = "2";
                else if (string.Equals(statusFilter, "Hata", StringComparison.OrdinalIgnoreCase))
                    statusCode = "3";
            }

            // Example: "Hata" gives statusCode "3", so rows whose SyncStatus is either "Hata" or
            // "3" are kept.
            query = query.Where(x =>
                x.SyncStatus != null &&
                (x.SyncStatus == statusFilter || x.SyncStatus == statusCode));
        }

        filter = (filter ?? string.Empty).Trim();
        // The shape of the filter picks the branch. Text that parses as int is tried first, then
        // text that parses as long, and anything else goes to the free-text search.
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // TC/vergi no ve belge no da yalnız rakamdan oluşabilir.
            var matchingNumberUniqueIds = db.BildirimIslemKayitlari
                .Where(x => x.FirmaId == firmaId && (x.IkinciKisiTcKimlikVergiNo == filter || x.BelgeNo == filter))
                .Select(x => x.UniqueId);

            // matchingNumberUniqueIds has not been executed yet, so Contains becomes a subquery
            // that runs inside this one. It matches BildirimIslemKayitlari records whose
            // IkinciKisiTcKimlikVergiNo or BelgeNo equals the filter exactly.
            if (int.TryParse(filter, out var filterInt))
            {
                query = query.Where(x =>
                    x.ServerBildirimId == filterInt ||
                    x.MalinKodNo == filterInt ||
                    x.BildirimTuru == filterInt ||
                    matchingNumberUniqueIds.Contains(x.UniqueId));
            }
            else if (long.TryParse(filter, out var filterLong))
            {
                // Reached only by digit strings beyond int range. For example, "12345678901"
                // exceeds 2147483647, so it is compared with KunyeNo and with the same exact-match
                // subquery.
                query = query.Where(x => (x.KunyeNo.HasValue && x.KunyeNo.Value == filterLong) || matchingNumberUniqueIds.Contains(x.UniqueId));
            }
            else
            {
                // Free-text matching lowercases both sides and tests for a substring.
                var filterLower = filter.ToLowerInvariant();

                // BildirimIslemKayitlari records whose IkinciKisiTcKimlikVergiNo,
                // IkinciKisiAdSoyad, AracPlakaNo or BelgeNo contain the text are loaded into a
                // list of UniqueId values first. The Contains below is then translated against
                // that list.
                var matchingUniqueIds = await db.BildirimIslemKayitlari
                    .AsNoTracking()
                    .Where(x => x.FirmaId == firmaId &&
                                ((x.IkinciKisiTcKimlikVergiNo != null && x.IkinciKisiTcKimlikVergiNo.ToLower().Contains(filterLower)) ||
                                 (x.IkinciKisiAdSoyad != null && x.IkinciKisiAdSoyad.ToLower().Contains(filterLower)) ||
                                 (x.AracPlakaNo != null && x.AracPlakaNo.ToLower().Contains(filterLower)) ||
                                 (x.BelgeNo != null && x.BelgeNo.ToLower().Contains(filterLower))))
                    .Select(x => x.UniqueId)
                    .ToListAsync();

                // Urunler rows are searched the same way on UrunAdi, and their Ids are compared
                // with MalinKodNo. Typing part of an UrunAdi therefore finds rows with that
                // MalinKodNo.
                var matchingUrunIds = await db.Urunler
                    .AsNoTracking()
                    .Where(x => x.UrunAdi != null && x.UrunAdi.ToLower().Contains(filterLower))
                    .Select(x => x.Id)
                    .ToListAsync();

                // A row matches when its own UniqueId, SyncStatus or HataMesaji contains the text,
                // or when it links to a matched record or Urunler Id.
                query = query.Where(x =>
                    (x.UniqueId != null && x.UniqueId.ToLower().Contains(filterLower)) ||
                    (x.SyncStatus != null && x.SyncStatus.ToLower().Contains(filterLower)) ||
                    (x.HataMesaji != null && x.HataMesaji.ToLower().Contains(filterLower)) ||
                    (x.UniqueId != null && matchingUniqueIds.Contains(x.UniqueId)) ||
                    matchingUrunIds.Contains(x.MalinKodNo));
            }
        }

        // The count runs before clamping, so a page past the end returns the last page. Example:
        // 45 rows with pageSize 20 give 3 pages, and a request for page 5 becomes page 3, which
        // skips 40 rows and returns 5. With no rows, totalPages is 1, page stays 1 and Skip is 0.
        var totalCount = await query.CountAsync();
        var totalPages = totalCount == 0 ? 1 : (int)Math.Ceiling(totalCount / (double)pageSize);
        if (page > totalPages) page = totalPages;

        // Newest OlusturmaTarihi comes first, and ties are broken by ServerBildirimId descending,
        // so rows keep a fixed order from page to page.
        var items = await query
            .OrderByDescending(x => x.OlusturmaTarihi)
            .ThenByDescending(x => x.ServerBildirimId)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Success is true even when no row matches; only the message signals the empty state.
        return new BildirimGecmisiPagedResult
        {
            Success = true,
            Message = totalCount == 0 ? "Henüz kayıt yok." : string.Empty,
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Pulls up to maxPages server pages of adet items each and upserts each page as it arrives;
    /// with the defaults that is at most 250 items. The loop ends early on the first failed call or
    /// the first empty page. Pages saved before a failure stay saved, and the result carries only
    /// Success and Message, never Items.
    /// </summary>
    public async Task<BildirimGecmisiLocalResult> RefreshBildirimGecmisiBulkAsync(
        int firmaId,
        int maxPages = 5,
        int adet = 50,
        int keepLatest = 500)
    {
        var lastResult = new BildirimGecmisiLocalResult { Success = true };
        var page = 1;

        while (page <= maxPages)
        {
            var apiResult = await _apiService.GetBildirimGecmisiAsync(page, adet);
            if (!apiResult.Success)
            {
                lastResult.Success = false;
                lastResult.Message = apiResult.Message ?? "Bildirim geçmişi alınamadı.";
                break;
            }

            var serverItems = apiResult.Bildirimler ?? new List<BildirimOzet>();
            if (serverItems.Count == 0)
                break;

            // Each page's upsert also trims the firma's rows to keepLatest, so the cap holds after
            // every page, not only at the end.
            await UpsertBildirimGecmisiFromServerAsync(firmaId, serverItems, keepLatest);
            page++;
        }

        return lastResult;
    }

    /// <summary>
    /// Writes a BildirimGecmisler row that mirrors a local record, matched by FirmaId and UniqueId,
    /// so a sent record appears there before the server's list is fetched again. Arguments that are
    /// not null win over the values on local; null arguments fall back to the fields on local.
    /// </summary>
    public async Task UpsertBildirimGecmisiFromLocalAsync(
        BildirimIslemKaydiLocal local,
        int? serverBildirimId,
        long? kunyeNo,
        string? syncStatus,
        string? hataMesaji = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var existing = await db.BildirimGecmisler
            .FirstOrDefaultAsync(x => x.FirmaId == local.FirmaId && x.UniqueId == local.UniqueId);

        // The server id is taken from the argument first, then from the existing row, and is 0
        // when neither has one.
        var resolvedServerId = serverBildirimId ?? existing?.ServerBildirimId ?? 0;
        if (resolvedServerId == 0)
        {
            // Without a server id, a negative placeholder is stored: the negated local Id (Id 42
            // gives -42), or a negated GUID hash when Id is 0. Negative values stay apart from the
            // server upsert, which skips ids of 0 or less.
            resolvedServerId = local.Id != 0
                ? -local.Id
                : -Math.Abs(Guid.NewGuid().GetHashCode());
        }

        if (existing is not null)
        {
            existing.ServerBildirimId = resolvedServerId;
            existing.KunyeNo = kunyeNo ?? local.YeniKunyeNo;
            // SyncStatus is stored as text here, so the enum fallback is written as its name
            // through ToString.
            existing.SyncStatus = syncStatus ?? local.SyncStatus.ToString();
            existing.BildirimTuru = local.BildirimTuru;
            existing.MalinKodNo = local.MalinKodNo;
            existing.MiktarBirimId = local.MiktarBirimId;
            existing.MalinMiktari = local.MalinMiktari;
            existing.OlusturmaTarihi = local.OlusturmaTarihi;
            existing.HataMesaji = hataMesaji ?? local.HataMesaji;
            existing.CachedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // Rows created here leave MalinCinsiId, MalinNiteligi, MalinSatisFiyat and the
            // IkinciKisi, Belge and AracPlakaNo fields unset. Only the server upsert fills those
            // fields.
            db.BildirimGecmisler.Add(new BildirimGecmisLocal
            {
                FirmaId = local.FirmaId,
                ServerBildirimId = resolvedServerId,
                UniqueId = local.UniqueId,
                KunyeNo = kunyeNo ?? local.YeniKunyeNo,
                SyncStatus = syncStatus ?? local.SyncStatus.ToString(),
                BildirimTuru = local.BildirimTuru,
                MalinKodNo = local.MalinKodNo,
                MiktarBirimId = local.MiktarBirimId,
                MalinMiktari = local.MalinMiktari,
                OlusturmaTarihi = local.OlusturmaTarihi,
                HataMesaji = hataMesaji ?? local.HataMesaji,
                CachedAtUtc = DateTime.UtcNow
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Reads the newest take rows for a firma without calling the server, in the same order as the
    /// paged query. An empty table still reports Success, with the "Henüz kayıt yok." message.
    /// </summary>
    public async Task<BildirimGecmisiLocalResult> GetBildirimGecmisiCachedAsync(int firmaId, int take = 10)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var items = await db.BildirimGecmisler
            .AsNoTracking()
            .Where(x => x.FirmaId == firmaId)
            .OrderByDescending(x => x.OlusturmaTarihi)
            .ThenByDescending(x => x.ServerBildirimId)
            .Take(take)
            .ToListAsync();

        return new BildirimGecmisiLocalResult
        {
            Success = true,
            Message = items.Count == 0 ? "Henüz kayıt yok." : "",
            Items = items
        };
    }

    /// <summary>
    /// Fetches one server page and merges it into the table, then returns the newest 10 stored rows
    /// whatever adet was.
    /// </summary>
    public async Task<BildirimGecmisiLocalResult> RefreshBildirimGecmisiAsync(
        int firmaId,
        int sayfa = 1,
        int adet = 20,
        int keepLatest = 200)
    {
        var apiResult = await _apiService.GetBildirimGecmisiAsync(sayfa, adet);
        if (!apiResult.Success)
        {
            // On API failure the stored rows are still returned so the caller has something to
            // show, but Success is false and the API's message is passed on.
            var fallback = await GetBildirimGecmisiCachedAsync(firmaId, 10);
            fallback.Success = false;
            fallback.Message = apiResult.Message ?? "Bildirim geçmişi alınamadı.";
            return fallback;
        }

        var serverItems = apiResult.Bildirimler ?? new List<BildirimOzet>();
        // A null list from a successful call is treated as empty, so the upsert only trims.
        await UpsertBildirimGecmisiFromServerAsync(firmaId, serverItems, keepLatest);

        using var db = await _dbFactory.CreateDbContextAsync();
        var items = await db.BildirimGecmisler
            .AsNoTracking()
            .Where(x => x.FirmaId == firmaId)
            .OrderByDescending(x => x.OlusturmaTarihi)
            .ThenByDescending(x => x.ServerBildirimId)
            .Take(10)
            .ToListAsync();

        return new BildirimGecmisiLocalResult
        {
            Success = true,
            Message = "",
            Items = items
        };
    }

    /// <summary>
    /// Merges server items into the firma's rows by ServerBildirimId, then trims to keepLatest, all
    /// in one transaction. Disposing tx without reaching CommitAsync rolls back both the merge and
    /// the trim.
    /// </summary>
    private async Task UpsertBildirimGecmisiFromServerAsync(
        int firmaId,
        List<BildirimOzet> serverItems,
        int keepLatest)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Ids of 0 or less are dropped here and skipped in the loop, so rows holding locally
        // assigned negative ids are never matched by the merge.
        var serverIds = serverItems
            .Where(x => x.Id > 0)
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        // One query loads every existing row for these ids, and it is skipped when there are none.
        var existingByServerId = serverIds.Count == 0
            ? new List<BildirimGecmisLocal>()
            : await db.BildirimGecmisler
                .Where(x => x.FirmaId == firmaId && serverIds.Contains(x.ServerBildirimId))
                .ToListAsync();

        // Keyed by ServerBildirimId, so the loop chooses update or insert for each item without
        // another query.
        var existingMap = existingByServerId.ToDictionary(x => x.ServerBildirimId, x => x);

        foreach (var item in serverItems)
        {
            if (item.Id <= 0) continue;

            if (existingMap.TryGetValue(item.Id, out var existing))
            {
                // An existing row is overwritten field by field with server values, UniqueId
                // included, replacing whatever a local mirror wrote.
                existing.UniqueId = item.UniqueId;
                existing.KunyeNo = item.KunyeNo;
                existing.SyncStatus = item.SyncStatus;
                existing.BildirimTuru = item.BildirimTuru;
                existing.MalinKodNo = item.MalinKodNo;
                existing.MalinCinsiId = item.MalinCinsiId;
                existing.MalinNiteligi = item.MalinNiteligi;
                existing.MiktarBirimId = item.MiktarBirimId;
                existing.MalinMiktari = item.MalinMiktari;
                existing.MalinSatisFiyat = item.MalinSatisFiyat;
                existing.OlusturmaTarihi = item.OlusturmaTarihi;
                existing.HataMesaji = item.HataMesaji;
                existing.IkinciKisiTcKimlikVergiNo = item.IkinciKisiTcKimlikVergiNo;
                existing.IkinciKisiAdSoyad = item.IkinciKisiAdSoyad;
                existing.BelgeNo = item.BelgeNo;
                existing.BelgeTipi = item.BelgeTipi;
                existing.AracPlakaNo = item.AracPlakaNo;
                existing.CachedAtUtc = DateTime.UtcNow;
            }
            else
            {
                db.BildirimGecmisler.Add(new BildirimGecmisLocal
                {
                    FirmaId = firmaId,
                    ServerBildirimId = item.Id,
                    UniqueId = item.UniqueId,
                    KunyeNo = item.KunyeNo,
                    SyncStatus = item.SyncStatus,
                    BildirimTuru = item.BildirimTuru,
                    MalinKodNo = item.MalinKodNo,
                    MalinCinsiId = item.MalinCinsiId,
                    MalinNiteligi = item.MalinNiteligi,
                    MiktarBirimId = item.MiktarBirimId,
                    MalinMiktari = item.MalinMiktari,
                    MalinSatisFiyat = item.MalinSatisFiyat,
                    OlusturmaTarihi = item.OlusturmaTarihi,
                    HataMesaji = item.HataMesaji,
                    IkinciKisiTcKimlikVergiNo = item.IkinciKisiTcKimlikVergiNo,
                    IkinciKisiAdSoyad = item.IkinciKisiAdSoyad,
                    BelgeNo = item.BelgeNo,
                    BelgeTipi = item.BelgeTipi,
                    AracPlakaNo = item.AracPlakaNo,
                    CachedAtUtc = DateTime.UtcNow
                });
            }
        }

        // Saving before the trim lets the trim query count the rows just inserted.
        await db.SaveChangesAsync();

        // A keepLatest of 0 or less turns trimming off.
        if (keepLatest > 0)
        {
            // Every row past the newest keepLatest rows, in the same order the reads use, is
            // deleted, whichever path wrote it. Example: 520 rows with keepLatest 500 removes the
            // 20 oldest.
            var overflow = await db.BildirimGecmisler
                .Where(x => x.FirmaId == firmaId)
                .OrderByDescending(x => x.OlusturmaTarihi)
                .ThenByDescending(x => x.ServerBildirimId)
                .Skip(keepLatest)
                .ToListAsync();

            if (overflow.Count > 0)
            {
                db.BildirimGecmisler.RemoveRange(overflow);
                await db.SaveChangesAsync();
            }
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Removes failed entries from both tables for a firma and returns the sum of rows deleted.
    /// BildirimGecmisler stores status as text, so both the enum name and "3" are matched, while
    /// BildirimIslemKayitlari holds the enum itself. ExecuteDeleteAsync runs directly in the
    /// database without loading rows, and the two deletes do not share a transaction.
    /// </summary>
    public async Task<int> DeleteHataBildirimlerAsync(int firmaId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var deletedHistory = await db.BildirimGecmisler
            .Where(x => x.FirmaId == firmaId && (x.SyncStatus == SyncStatus.Hata.ToString() || x.SyncStatus == "3"))
            .ExecuteDeleteAsync();
        var deletedPending = await db.BildirimIslemKayitlari
            .Where(x => x.FirmaId == firmaId && x.SyncStatus == SyncStatus.Hata)
            .ExecuteDeleteAsync();
        return deletedHistory + deletedPending;
    }

    /// <summary>
    /// Sends up to maxToSend Bekliyor records, oldest first, and returns how many the server
    /// accepted. It returns 0 without sending when there is no internet, when the session check
    /// fails, or when another pass holds the lock.
    /// </summary>
    public async Task<int> TrySendPendingBildirimlerAsync(int firmaId, int maxToSend = 10)
    {
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return 0;

        if (!await _apiService.HasValidOnlineSessionAsync())
            return 0;

        // WaitAsync(0) does not wait: a second caller gets false at once and returns instead of
        // queuing behind the running pass.
        if (!await _pendingSendLock.WaitAsync(0))
            return 0;

        // The finally block is entered only after the lock was acquired, because every early
        // return above comes before the try.
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync();

            var pendingItems = await db.BildirimIslemKayitlari
                .Where(x => x.FirmaId == firmaId && x.SyncStatus == SyncStatus.Bekliyor)
                .OrderBy(x => x.OlusturmaTarihi)
                .Take(maxToSend)
                .ToListAsync();

            var sentCount = 0;

            foreach (var local in pendingItems)
            {
                var request = new BildirimKaydetRequest
                {
                    UniqueId = local.UniqueId,
                    BildirimTuru = local.BildirimTuru,
                    KisiSifat = local.KisiSifat,
                    ReferansBildirimKunyeNo = local.ReferansBildirimKunyeNo,
                    MalinKodNo = local.MalinKodNo,
                    MalinCinsiId = local.MalinCinsiId,
                    UretimSekli = local.UretimSekli,
                    MiktarBirimId = local.MiktarBirimId,
                    MalinMiktari = local.MalinMiktari,
                    MalinSatisFiyat = local.MalinSatisFiyat,
                    MalinNiteligi = local.MalinNiteligi,
                    UretimIlId = local.UretimIlId,
                    UretimIlceId = local.UretimIlceId,
                    UretimBeldeId = local.UretimBeldeId,
                    GelenUlkeId = local.GelenUlkeId,
                    AnalizeGonderilecekMi = local.AnalizeGonderilecekMi,
                    GidecekYerIsletmeTuruId = local.GidecekYerIsletmeTuruId,
                    GidecekIsyeriId = local.GidecekIsyeriId,
                    GidecekUlkeId = local.GidecekUlkeId,
                    GidecekYerIlId = local.GidecekYerIlId,
                    GidecekYerIlceId = local.GidecekYerIlceId,
                    GidecekYerBeldeId = local.GidecekYerBeldeId,
                    BelgeNo = local.BelgeNo,
                    BelgeTipi = local.BelgeTipi,
                    AracPlakaNo = local.AracPlakaNo,
                    IkinciKisiTcKimlikVergiNo = local.IkinciKisiTcKimlikVergiNo,
                    IkinciKisiAdSoyad = local.IkinciKisiAdSoyad,
                    IkinciKisiEposta = local.IkinciKisiEposta,
                    IkinciKisiCepTel = local.IkinciKisiCepTel,
                    IkinciKisiSifat = local.IkinciKisiSifat,
                    IkinciKisiYurtDisiMi = local.IkinciKisiYurtDisiMi
                };

                BildirimKaydetResponse response;
                // A thrown call stops the whole pass. The current record and those after it stay
                // Bekliyor for the next pass, while records already handled keep their saved
                // status.
                try
                {
                    response = await _apiService.SaveBildirimAsync(request);
                }
                catch
                {
                    break;
                }

                // Each outcome is saved at once, so a later exception in the loop does not lose
                // earlier updates.
                if (response.Success)
                {
                    local.SyncStatus = SyncStatus.Sunucuda;
                    local.SunucuBildirimId = response.BildirimId;

                    // When the response has no KunyeNo, the record keeps its current YeniKunyeNo.
                    if (response.KunyeNo.HasValue)
                        local.YeniKunyeNo = response.KunyeNo;

                    local.HataMesaji = string.Empty;
                    db.BildirimIslemKayitlari.Update(local);
                    await db.SaveChangesAsync();

                    // The mirror is written through a separate context after this save. It stores
                    // response.SyncStatus, or "Sunucuda" from the local enum when the response has
                    // none.
                    await UpsertBildirimGecmisiFromLocalAsync(
                        local, response.BildirimId, response.KunyeNo, response.SyncStatus, null);
                    sentCount++;
                }
                else
                {
                    // A rejected record is set to Hata with the server's message, so later passes
                    // no longer pick it up as Bekliyor. It is not counted in the result, and
                    // DeleteHataBildirimlerAsync can remove it.
                    local.SyncStatus = SyncStatus.Hata;
                    local.HataMesaji = response.Message ?? string.Empty;
                    db.BildirimIslemKayitlari.Update(local);
                    await db.SaveChangesAsync();

                    await UpsertBildirimGecmisiFromLocalAsync(
                        local, response.BildirimId, response.KunyeNo, SyncStatus.Hata.ToString(), response.Message);
                }
            }

            return sentCount;
        }
        finally
        {
            _pendingSendLock.Release();
        }
    }

    /// <summary>
    /// Replaces the current firma's six firma-scoped tables with the server snapshot and records
    /// the sync time. Each guard returns a failure before any database work: no stored firma id, a
    /// failed call, or null Data.
    /// </summary>
    public async Task<SyncResult> FirmaSyncAsync()
    {
        var firmaId = await _apiService.GetFirmaIdAsync();
        if (firmaId == null)
            return new SyncResult { Success = false, Message = "Firma bilgisi bulunamadı. Lütfen tekrar giriş yapın." };

        var apiResult = await _apiService.GetFirmaSyncAsync(firmaId.Value);
        if (!apiResult.Success)
            return new SyncResult { Success = false, Message = apiResult.Message ?? "Firma sync başarısız." };

        if (apiResult.Data == null)
            return new SyncResult { Success = false, Message = "Sunucudan firma verisi alınamadı." };

        using var db = await _dbFactory.CreateDbContextAsync();
        // All deletes, inserts and the meta update share this transaction. An exception before
        // CommitAsync rolls back the deletes too, so the previous rows remain.
        await using var tx = await db.Database.BeginTransactionAsync();

        // ExecuteDeleteAsync runs immediately inside the transaction, while AddRangeAsync below
        // only queues inserts for SaveChangesAsync.
        await db.Kullanicilar.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();
        await db.FirmaAktifUrunler.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();
        await db.Ureticiler.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();
        await db.Depolar.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();
        await db.Subeler.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();
        await db.HaliciIsyerleri.Where(x => x.FirmaId == firmaId.Value).ExecuteDeleteAsync();

        // Each incoming row is stamped with the current firma id, so it falls under the FirmaId
        // filters used by the deletes and counts.
        foreach (var item in apiResult.Data.Ureticiler) item.FirmaId = firmaId.Value;
        foreach (var item in apiResult.Data.Depolar) item.FirmaId = firmaId.Value;
        foreach (var item in apiResult.Data.Subeler) item.FirmaId = firmaId.Value;
        foreach (var item in apiResult.Data.HaliciIsyerleri) item.FirmaId = firmaId.Value;
        foreach (var item in apiResult.Data.AktifUrunler) item.FirmaId = firmaId.Value;
        foreach (var item in apiResult.Data.KullaniciBilgisi) item.FirmaId = firmaId.Value;

        await db.Ureticiler.AddRangeAsync(apiResult.Data.Ureticiler);
        await db.Depolar.AddRangeAsync(apiResult.Data.Depolar);
        await db.Subeler.AddRangeAsync(apiResult.Data.Subeler);
        await db.HaliciIsyerleri.AddRangeAsync(apiResult.Data.HaliciIsyerleri);
        await db.FirmaAktifUrunler.AddRangeAsync(apiResult.Data.AktifUrunler);
        await db.Kullanicilar.AddRangeAsync(apiResult.Data.KullaniciBilgisi);

        // One SyncMetalar row is kept per SyncType: it is created on the first sync and updated
        // afterwards.
        var metaFirma = await db.SyncMetalar
            .FirstOrDefaultAsync(x => x.SyncType == "FirmaSync");

        if (metaFirma is null)
        {
            db.SyncMetalar.Add(new SyncMeta
            {
                SyncType = "FirmaSync",
                LastSyncDate = apiResult.SyncDate == default ? DateTime.UtcNow : apiResult.SyncDate
            });
        }
        else
        {
            // A default SyncDate from the server is replaced by the current UTC time in the meta
            // row only; the returned SyncResult still carries the server's value unchanged.
            metaFirma.LastSyncDate = apiResult.SyncDate == default ? DateTime.UtcNow : apiResult.SyncDate;
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The counts are read after commit through the same context, so they reflect what was
        // actually saved.
        var summary = await BuildFirmaSyncSummaryAsync(db, firmaId.Value);
        return new SyncResult
        {
            Success = true,
            Message = "Firma sync tamamlandı.",
            SyncDate = apiResult.SyncDate,
            Summary = summary
        };
    }

    /// <summary>
    /// Builds newline-separated row counts for the firma's six tables, one label per line, by
    /// running a count query for each table.
    /// </summary>
    private static async Task<string> BuildFirmaSyncSummaryAsync(MobilDbContext db, int firmaId)
    {
        var ureticiler = await db.Ureticiler.CountAsync(x => x.FirmaId == firmaId);
        var depolar = await db.Depolar.CountAsync(x => x.FirmaId == firmaId);
        var subeler = await db.Subeler.CountAsync(x => x.FirmaId == firmaId);
        var haliciIsyerleri = await db.HaliciIsyerleri.CountAsync(x => x.FirmaId == firmaId);
        var aktifUrunler = await db.FirmaAktifUrunler.CountAsync(x => x.FirmaId == firmaId);
        var kullanicilar = await db.Kullanicilar.CountAsync(x => x.FirmaId == firmaId);

        return
            $"Üreticiler: {ureticiler}\n" +
            $"Depolar: {depolar}\n" +
            $"Şubeler: {subeler}\n" +
            $"Halici İşyerleri: {haliciIsyerleri}\n" +
            $"Aktif Ürünler: {aktifUrunler}\n" +
            $"Kullanıcılar: {kullanicilar}";
    }

    /// <summary>
    /// Does the same as FirmaSyncAsync for 13 tables that have no FirmaId filter: every row in them
    /// is deleted and replaced by the server's lists in one transaction. The same guards return a
    /// failure before the database is touched.
    /// </summary>
    public async Task<SyncResult> FullSyncAsync()
    {
        var apiResult = await _apiService.GetFullSyncAsync();
        if (!apiResult.Success)
            return new SyncResult { Success = false, Message = apiResult.Message ?? "Full sync başarısız." };

        if (apiResult.Data == null)
            return new SyncResult { Success = false, Message = "Sunucudan referans veri alınamadı." };

        using var db = await _dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Beldeler, Ilceler and Iller are deleted in the reverse of the order in which they are
        // inserted below.
        await db.Beldeler.ExecuteDeleteAsync();
        await db.Ilceler.ExecuteDeleteAsync();
        await db.Iller.ExecuteDeleteAsync();
        await db.UrunCinsleri.ExecuteDeleteAsync();
        await db.Urunler.ExecuteDeleteAsync();
        await db.UrunBirimleri.ExecuteDeleteAsync();
        await db.UretimSekilleri.ExecuteDeleteAsync();
        await db.MalinNitelikleri.ExecuteDeleteAsync();
        await db.BelgeTipleri.ExecuteDeleteAsync();
        await db.IsletmeTurleri.ExecuteDeleteAsync();
        await db.BildirimTurleri.ExecuteDeleteAsync();
        await db.Sifatlar.ExecuteDeleteAsync();
        await db.Ulkeler.ExecuteDeleteAsync();

        // These inserts are only queued; they reach the database at SaveChangesAsync, before
        // commit.
        await db.Iller.AddRangeAsync(apiResult.Data.Iller);
        await db.Ilceler.AddRangeAsync(apiResult.Data.Ilceler);
        await db.Beldeler.AddRangeAsync(apiResult.Data.Beldeler);
        await db.Ulkeler.AddRangeAsync(apiResult.Data.Ulkeler);
        await db.Sifatlar.AddRangeAsync(apiResult.Data.Sifatlar);
        await db.BildirimTurleri.AddRangeAsync(apiResult.Data.BildirimTurleri);
        await db.IsletmeTurleri.AddRangeAsync(apiResult.Data.IsletmeTurleri);
        await db.BelgeTipleri.AddRangeAsync(apiResult.Data.BelgeTipleri);
        await db.Urunler.AddRangeAsync(apiResult.Data.Urunler);
        await db.UrunCinsleri.AddRangeAsync(apiResult.Data.UrunCinsleri);
        await db.UrunBirimleri.AddRangeAsync(apiResult.Data.UrunBirimleri);
        await db.UretimSekilleri.AddRangeAsync(apiResult.Data.UretimSekilleri);
        await db.MalinNitelikleri.AddRangeAsync(apiResult.Data.MalinNitelikleri);

        var meta = await db.SyncMetalar
            .FirstOrDefaultAsync(x => x.SyncType == "FullSync");

        if (meta is null)
        {
            db.SyncMetalar.Add(new SyncMeta
            {
                SyncType = "FullSync",
                LastSyncDate = apiResult.SyncDate == default ? DateTime.UtcNow : apiResult.SyncDate
            });
        }
        else
        {
            // As in FirmaSyncAsync, a default server date falls back to the current UTC time in
            // the meta row.
            meta.LastSyncDate = apiResult.SyncDate == default ? DateTime.UtcNow : apiResult.SyncDate;
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        var summary = await BuildFullSyncSummaryAsync(db);

        return new SyncResult
        {
            Success = true,
            Message = "Full sync tamamlandı.",
            SyncDate = apiResult.SyncDate,
            Summary = summary
        };
    }

    /// <summary>
    /// Counts all rows in each of the 13 tables, one query per table, and lists them in a fixed
    /// label order that differs from the query order.
    /// </summary>
    private static async Task<string> BuildFullSyncSummaryAsync(MobilDbContext db)
    {
        var iller = await db.Iller.CountAsync();
        var ilceler = await db.Ilceler.CountAsync();
        var beldeler = await db.Beldeler.CountAsync();
        var ulkeler = await db.Ulkeler.CountAsync();
        var urunler = await db.Urunler.CountAsync();
        var urunCinsleri = await db.UrunCinsleri.CountAsync();
        var urunBirimleri = await db.UrunBirimleri.CountAsync();
        var uretimSekilleri = await db.UretimSekilleri.CountAsync();
        var malinNitelikleri = await db.MalinNitelikleri.CountAsync();
        var sifatlar = await db.Sifatlar.CountAsync();
        var bildirimTurleri = await db.BildirimTurleri.CountAsync();
        var isletmeTurleri = await db.IsletmeTurleri.CountAsync();
        var belgeTipleri = await db.BelgeTipleri.CountAsync();

        return
            $"İller: {iller}\n" +
            $"İlçeler: {ilceler}\n" +
            $"Beldeler: {beldeler}\n" +
            $"Ülkeler: {ulkeler}\n" +
            $"Sıfatlar: {sifatlar}\n" +
            $"Bildirim Türleri: {bildirimTurleri}\n" +
            $"İşletme Türleri: {isletmeTurleri}\n" +
            $"Belge Tipleri: {belgeTipleri}\n" +
            $"Ürünler: {urunler}\n" +
            $"Ürün Cinsleri: {urunCinsleri}\n" +
            $"Ürün Birimleri: {urunBirimleri}\n" +
            $"Üretim Şekilleri: {uretimSekilleri}\n" +
            $"Malın Niteliği: {malinNitelikleri}";
    }
}
