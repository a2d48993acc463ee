/*
 * Keeps Active Directory users mirrored into the AdUserCache table and an in-memory
 * SamAccountName-to-DisplayName map, running as a hosted background loop. ExecuteAsync waits ten
 * seconds, fills the map once from the table, then repeats SyncFromAdAsync every six hours or
 * sooner when TriggerManualSync sets the shared event. Each sync reads the OU setting, queries AD
 * on a pool thread, upserts rows in 500-record batches, and then deactivates active panel AD
 * accounts whose AD account is disabled or expired. Deactivated names are also pushed into
 * AdHesapDurumServisi, so its DevreDisiMi answers true at once instead of waiting for its own
 * background lookup.
 */
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Shared;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// AD kullanıcılarını 6 saatte bir DB'ye senkronize eder + DisplayName in-memory cache'te tutar.
/// Böylece diğer servisler AD'ye gitmeden DisplayName'e erişebilir.
/// </summary>
public sealed class AdUserSyncService : BackgroundService
{
    // NetGetJoinInformation: etki alanına bağlı mı (domain üyesi mi)?
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? sunucu, out nint ad, out int durum);

    /// <summary>
    /// Releases the name buffer that NetGetJoinInformation allocates; EtkiAlaninaBagliMi calls it
    /// after a successful join query.
    /// </summary>
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint tampon);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<AdUserSyncService> _logger;
    /// <summary>
    /// Shared AD status cache; reconciliation marks disabled accounts here so live session checks
    /// see them immediately.
    /// </summary>
    private readonly AdHesapDurumServisi _adDurum;

    /// <summary>Etki alanı yok uyarısı yalnızca bir kez yazılsın diye.</summary>
    private bool _etkiAlaniYokYazildi;
    /// <summary>
    /// Operation-log writer; reconciliation writes one entry for each panel record it deactivates.
    /// </summary>
    private readonly IslemLogServisi _islemLog;

    /// <summary>
    /// Keys are bare SamAccountNames compared case-insensitively. The startup load and each sync
    /// add or overwrite entries, and nothing in this class removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _displayNameCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts unset. TriggerManualSync sets it, and the wait loop resets it after each wait.
    /// </summary>
    private readonly System.Threading.ManualResetEventSlim _manualTrigger = new(false);

    public AdUserSyncService(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        AdHesapDurumServisi adDurum,
        IslemLogServisi islemLog,
        ILogger<AdUserSyncService> logger)
    {
        _adDurum = adDurum;
        _islemLog = islemLog;
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
    }

    /// <summary>Kullanıcı ayarlar sayfasından manuel yenileme tetikleyebilir.</summary>
    public void TriggerManualSync()
    {
        // If no wait is running, for example during a sync, the event stays set. The next wait
        // then returns immediately, so the sync runs again straight after.
        _manualTrigger.Set();
    }

    // Samaccountname → DisplayName, in-memory cache
    public string GetDisplayName(string username)
    {
        // Missing names return an empty string, never a lookup, so callers can fall back to the
        // raw username.
        if (string.IsNullOrEmpty(username)) return "";

        // DOMAIN\username formatından sadece username kısmını al
        var username2 = username.Contains('\\')
            ? username[(username.IndexOf('\\') + 1)..]
            : username;

        return _displayNameCache.TryGetValue(username2, out var displayName)
            ? displayName
            : "";
    }

    /// <summary>
    /// Cancellation during the initial ten-second delay ends the service quietly before any
    /// database or AD work starts.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // İlk çalıştırma sunucu start'ından 10 sn sonra (DB hazır olsun diye)
        try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // DB'deki cache'i in-memory'ye yükle (restart sonrası AD'ye gitmeden DisplayName gelsin)
        await LoadCacheFromDb();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Every failure of a whole sync is caught here, so one bad round never stops the
                // six-hour loop.
                await SyncFromAdAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AD kullanıcı senkronizasyonu başarısız");
                // The notification runs in its own scope and its errors are swallowed, so a broken
                // mailer cannot end the loop. The error text is HTML-encoded before it goes into
                // the message body.
                try
                {
                    using var s = _scopeFactory.CreateScope();
                    await s.ServiceProvider.GetRequiredService<EventNotificationService>().NotifyAsync(
                        "ad-sync-fail",
                        "AD Senkronizasyon Hatası",
                        $"<p>Active Directory kullanıcı senkronizasyonu başarısız oldu.</p><p><b>Hata:</b> {WebUtility.HtmlEncode(HataCevirici.Turkce(ex))}</p>");
                }
                catch { }
            }

            // 6 saat bekle veya manuel tetikleme gelene kadar
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Two waiters race: a six-hour delay and a blocking event wait on a pool thread,
                // both tied to the linked token.
                var otomatikBekleme = Task.Delay(TimeSpan.FromHours(6), cts.Token);
                var manuelTetik = Task.Run(() => _manualTrigger.Wait(cts.Token), cts.Token);

                await Task.WhenAny(otomatikBekleme, manuelTetik);
                // Cancelling the linked source frees whichever waiter is still pending, including
                // the thread blocked in Wait.
                cts.Cancel();
                _manualTrigger.Reset();
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Loads the table into the map once at startup so display names work after a restart before AD
    /// answers. A failure only logs, and lookups return "" until the next successful sync.
    /// </summary>
    private async Task LoadCacheFromDb()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var users = await db.AdUserCache.ToListAsync();
            foreach (var u in users)
                _displayNameCache[u.Username] = u.DisplayName;
            _logger.LogInformation("AD cache DB'den yüklendi: {Count} kullanıcı", users.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AD cache DB'den yüklenemedi");
        }
    }

    // Ortam kontrolü: sunucu gerçekten bir etki alanına bağlı mı?
    // NetGetJoinInformation: NetSetupDomainName = 3.
    internal static bool EtkiAlaninaBagliMi()
    {
        // On non-Windows hosts this returns false, so with no configured domain the sync is
        // skipped entirely.
        if (!OperatingSystem.IsWindows()) return false; // Linux: AD/PrincipalContext her çağrıda zaman aşar, kısa devre
        try
        {
            var hr = NetGetJoinInformation(null, out var ad, out var durum);
            if (hr != 0)
            {
                // Any join-query failure counts as joined, so the sync still goes on to try AD.
                return true; // belirlenemedi: güvenli tarafta kal
            }
            // Only the join status is used; the returned name buffer is freed unread.
            if (ad != nint.Zero) NetApiBufferFree(ad);
            return durum == 3;
        }
        catch
        {
            return true; // belirlenemedi: güvenli tarafta kal
        }
    }

    /// <summary>
    /// Gates on environment, reads the OU filter, gathers AD users off the calling thread, upserts
    /// them, then reconciles panel accounts.
    /// </summary>
    private async Task SyncFromAdAsync(CancellationToken ct)
    {
        // Etki alanı ayarlı değilse ve sunucu bir etki alanına üye değilse AD sorgusu zaman aşımına düşer; hiç deneme.
        if (string.IsNullOrWhiteSpace(_config["ActiveDirectory:Domain"]) && !EtkiAlaninaBagliMi())
        {
            // The flag is never cleared, so this message is written at most once per process even
            // though the check repeats every round.
            if (!_etkiAlaniYokYazildi)
            {
                _logger.LogInformation("[AD] Bu sunucu bir etki alanına bağlı değil ve ayarlarda etki alanı yok; AD kullanıcı senkronizasyonu yapılmıyor.");
                _etkiAlaniYokYazildi = true;
            }
            return;
        }

        _logger.LogInformation("AD kullanıcı senkronizasyonu başlıyor...");

        // The settings read uses its own scope, separate from the one used later for the writes.
        using var settingsScope = _scopeFactory.CreateScope();
        var settingsDb = settingsScope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Görünür OU'ları DB'den oku (yoksa tüm AD gösterilir - boş liste)
        var ouSetting = await settingsDb.AppSettings.FindAsync("AdVisibleOUs");
        // The setting is a '|'-separated list. For example, "OU=A,DC=x| OU=B,DC=x |" yields two
        // trimmed entries, and an empty or missing value means all users.
        var visibleOUs = string.IsNullOrWhiteSpace(ouSetting?.Value)
            ? new List<string>()
            : ouSetting!.Value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // 1) AD'den oku - background thread'te
        var adUsers = await Task.Run(() =>
        {
            var list = new List<AdSyncUser>();
            try
            {
                var domain = _config["ActiveDirectory:Domain"];
                var dom = string.IsNullOrWhiteSpace(domain) ? null : domain;
                using var ctx = dom != null
                    ? new PrincipalContext(ContextType.Domain, dom)
                    : new PrincipalContext(ContextType.Domain); // boş = domain'e otomatik bağlan

                // In OU mode, LDAP search only collects SamAccountNames, and each user is then
                // loaded through the PrincipalContext so both modes build AdSyncUser the same way.
                if (visibleOUs.Count > 0)
                {
                    // Belirli OU'lardan topla
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The seen set is shared across OUs, so a user in nested or overlapping OUs is
                    // added only once.
                    foreach (var ou in visibleOUs)
                    {
                        try
                        {
                            var entry = new DirectoryEntry($"LDAP://{ou}");
                            var searcher = new DirectorySearcher(entry)
                            {
                                Filter = "(&(objectClass=user)(objectCategory=person))",
                                SearchScope = SearchScope.Subtree, // alt OU'lar dahil; tekrarlar seen ile elenir
                                PageSize = 1000
                            };
                            searcher.PropertiesToLoad.Add("samAccountName");

                            foreach (SearchResult r in searcher.FindAll())
                            {
                                var sam = r.Properties["samAccountName"]?[0]?.ToString();
                                // Results with no samAccountName, or one already collected, are
                                // skipped.
                                if (string.IsNullOrEmpty(sam) || !seen.Add(sam)) continue;

                                // UserPrincipal ile oku (AccountManagement API - doğru tip)
                                try
                                {
                                    // A failing lookup for one account is swallowed, so the rest
                                    // of the OU is still read.
                                    using var up = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, sam);
                                    if (up is not null)
                                        list.Add(ExtractUser(up));
                                }
                                catch { }
                            }
                        }
                        catch (Exception exOu)
                        {
                            // A failing OU is logged, and the loop moves on to the remaining OUs.
                            _logger.LogWarning(exOu, "AD OU kullanıcıları alınamadı: {OU}", ou);
                        }
                    }
                }
                else
                {
                    // Tüm AD kullanıcıları
                    using var filtre = new UserPrincipal(ctx);
                    using var searcher = new PrincipalSearcher(filtre);
                    // An empty UserPrincipal used as the query filter matches every user object.
                    // Each result is disposed after it is read.
                    foreach (var p in searcher.FindAll())
                    {
                        using (p)
                        {
                            try
                            {
                                if (p is UserPrincipal up && !string.IsNullOrEmpty(up.SamAccountName))
                                    list.Add(ExtractUser(up));
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (PrincipalServerDownException pe)
            {
                // Bağlantı kurulamadı: yığın izi olmadan kısa uyarı yazılır.
                _logger.LogWarning("[AD] Etki alanı denetleyicisine ulaşılamadı, kullanıcı listesi bu turda alınamadı: {Mesaj}", HataCevirici.Turkce(pe));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AD'den kullanıcı listesi alınamadı");
            }
            // After an error, the list holds whatever was collected before it, possibly nothing.
            return list;
        }, ct);

        // An empty result ends the round before any database write or deactivation, so an
        // unreachable domain controller changes no stored data.
        if (adUsers.Count == 0) return;

        _logger.LogInformation("AD'den {Count} kullanıcı alındı, DB'ye yazılıyor...", adUsers.Count);

        // 2) DB'ye yaz - her 500 kayıtta bir kesinlik, scoped DbContext (BackgroundService'te direkt olmaz)
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var now = DateTime.UtcNow;
        // Existing rows are matched case-insensitively. Rows missing from this AD read are neither
        // removed nor updated.
        var existing = await db.AdUserCache.ToDictionaryAsync(u => u.Username, StringComparer.OrdinalIgnoreCase, ct);

        // Each batch is saved separately. For example, 1200 users give saves of 500, 500 and 200,
        // and batches saved before a later failure stay committed.
        foreach (var chunk in adUsers.Chunk(500))
        {
            foreach (var u in chunk)
            {
                if (existing.TryGetValue(u.Username, out var existingEntity))
                {
                    existingEntity.DistinguishedName = u.DistinguishedName;
                    existingEntity.DisplayName = u.DisplayName;
                    existingEntity.Department = u.Department;
                    existingEntity.Title = u.Title;
                    existingEntity.Email = u.Email;
                    existingEntity.LastLogon = u.LastLogon;
                    existingEntity.PasswordLastSet = u.PasswordLastSet;
                    existingEntity.IsEnabled = u.IsEnabled;
                    existingEntity.LastSyncedAt = now;
                }
                else
                {
                    db.AdUserCache.Add(new AdUserCacheEntity
                    {
                        Username = u.Username,
                        DistinguishedName = u.DistinguishedName,
                        DisplayName = u.DisplayName,
                        Department = u.Department,
                        Title = u.Title,
                        Email = u.Email,
                        LastLogon = u.LastLogon,
                        PasswordLastSet = u.PasswordLastSet,
                        IsEnabled = u.IsEnabled,
                        LastSyncedAt = now,
                    });
                }

                // The map is updated as each user is processed, before that batch's
                // SaveChangesAsync runs.
                _displayNameCache[u.Username] = u.DisplayName;
            }
            await db.SaveChangesAsync(ct);
        }

        _logger.LogInformation("AD kullanıcı senkronizasyonu tamamlandı: {Count} kullanıcı", adUsers.Count);

        // Mutabakat: panel kaydı AD'de artık "kullanılamaz" (devre dışı / süresi dolmuş) olanlar pasife alınır.
        await DevreDisiHesaplariPasifleAsync(db, adUsers, ct);
    }

    /// <summary>
    /// Carries one AD user from the directory read to the upsert. AccountExpires is not stored in
    /// the table and is used only by the deactivation step.
    /// </summary>
    private sealed class AdSyncUser
    {
        public string Username { get; set; } = "";
        public string DistinguishedName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
        public string Email { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public DateTimeOffset? LastLogon { get; set; }  // Son logon (UTC) - null = hiç logon olmamış
        public DateTimeOffset? PasswordLastSet { get; set; }  // Şifre son set edilme (UTC)
        /// <summary>AD hesap sonlanma tarihi (yerel zaman). Tarih geçmişteyse hesap "süresi dolmuş" demektir
        /// ama <c>Enabled</c> bayrağı hâlâ true olabilir - panel bunu devre dışı sayar.</summary>
        public DateTime? AccountExpires { get; set; }
    }

    /// <summary>
    /// AD'de devre dışı ya da süresi dolmuş olan hesapların etkin panel kayıtlarını pasife alır,
    /// işlem günlüğüne yazar ve AD durum önbelleğini günceller.
    /// </summary>
    private async Task DevreDisiHesaplariPasifleAsync(MerkezKontrolDbContext db, List<AdSyncUser> adUsers, CancellationToken ct)
    {
        // Errors here are only logged, so a failed reconciliation does not raise the ad-sync-fail
        // notification for a sync that otherwise succeeded.
        try
        {
            var simdi = DateTime.UtcNow;
            // An account counts as unusable when disabled or when its expiry is at or before now.
            // An expiry of yesterday with Enabled still true is included.
            var devreDisiAdlar = adUsers
                .Where(u => !u.IsEnabled || (u.AccountExpires is { } exp && exp.ToUniversalTime() <= simdi))
                .Select(u => u.Username)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (devreDisiAdlar.Count == 0) return;

            // Yalnızca etkin AD kullanıcı kayıtları.
            var adAdaylari = await db.AppUsers.Where(u => u.IsAdUser && u.IsActive).ToListAsync(ct);
            // Keeps the stored usernames, domain prefix included, for logging.
            var pasiflenen = new List<string>();
            foreach (var k in adAdaylari)
            {
                var sam = k.Username;
                var b = sam.IndexOf('\\');
                if (b >= 0) sam = sam[(b + 1)..];
                if (!devreDisiAdlar.Contains(sam)) continue;

                k.IsActive = false;
                pasiflenen.Add(k.Username);
                // The AD status cache is marked disabled with the current time, so DevreDisiMi
                // returns true at once.
                _adDurum.DevreDisiGoruldu(sam); // arka plan doğrulamasını beklemeden, anlık oturum düşürme için
            }
            if (pasiflenen.Count == 0) return;

            // A single save covers all deactivations, and log entries are written only after it
            // succeeds.
            await db.SaveChangesAsync(ct);
            foreach (var k in pasiflenen)
            {
                _logger.LogWarning("[AD] Hesap AD'de devre disi: panel kaydi pasife alindi - {Kullanici}", k);
                await _islemLog.YazAsync("kullanici.pasif", "Kullanıcı", null, k,
                    "Hesap Active Directory'de kullanilamaz durumda (devre disi ya da suresi dolmus) oldugu icin panel erisimi kapatildi",
                    "aktif", "pasif", "ok", "(AD senkronizasyonu)", null, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AD] Devre disi hesap mutabakati basarisiz");
        }
    }

    private static AdSyncUser ExtractUser(UserPrincipal up)
    {
        // Department and title are read from the underlying directory entry's raw properties.
        var de = (DirectoryEntry)up.GetUnderlyingObject();
        DateTimeOffset? lastLogon = null;
        // Each attribute is read in its own try, so one unreadable value leaves its default
        // instead of dropping the user.
        try { if (up.LastLogon.HasValue) lastLogon = new DateTimeOffset(up.LastLogon.Value); } catch { }
        DateTimeOffset? pwdSet = null;
        try { if (up.LastPasswordSet.HasValue) pwdSet = new DateTimeOffset(up.LastPasswordSet.Value); } catch { }
        bool isEnabled = true;
        // A null or unreadable Enabled value counts as enabled, so such accounts are never
        // deactivated.
        try { isEnabled = up.Enabled ?? true; } catch { }
        DateTime? accountExpires = null;
        try { accountExpires = up.AccountExpirationDate; } catch { } // null = süresiz
        var email = "";
        try { email = up.EmailAddress ?? ""; } catch { }
        return new AdSyncUser
        {
            Username = up.SamAccountName,
            DistinguishedName = up.DistinguishedName ?? "",
            DisplayName = up.DisplayName ?? "",
            Department = de.Properties["department"]?.Value?.ToString() ?? "",
            Title = de.Properties["title"]?.Value?.ToString() ?? "",
            Email = email,
            LastLogon = lastLogon,
            PasswordLastSet = pwdSet,
            IsEnabled = isEnabled,
            AccountExpires = accountExpires,
        };
    }
}
