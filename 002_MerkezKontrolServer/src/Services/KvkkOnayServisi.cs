using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// KVKK uzak erişim onayı kapısı. KVKK gruplarından (RequiresConsent) birine
/// giren bilgisayara bağlanmadan önce makinedeki kullanıcıdan onay alınmalıdır.
/// Onaylar panel bağlantısına ve ajana bağlıdır: bağlantı kapanınca ya da
/// süresi dolunca onay geçersizdir.
/// </summary>
public sealed class KvkkOnayServisi
{
    /// <summary>
    /// Group membership lookups are reused for 60 seconds, so a membership change can take up to a
    /// minute to apply unless Unut is called.
    /// </summary>
    private static readonly TimeSpan OnbellekOmru = TimeSpan.FromSeconds(60);
    /// <summary>Verilen onay hangi ajan olursa olsun en fazla bu süre geçerli.</summary>
    private static readonly TimeSpan OnayOmru = TimeSpan.FromHours(8);

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<KvkkOnayServisi> _logger;
    private readonly ConcurrentDictionary<string, DateTime> _onaylar = new();
    // Önbellek (agentId -> (zaman, grup var mı, grup adları)): her istekte DB'ye gitmemek için.
    private readonly ConcurrentDictionary<string, (DateTime Zaman, bool Gerekli, List<string> Gruplar)> _onbellek = new();

    public KvkkOnayServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<KvkkOnayServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// The key joins connection and agent with "|"; BaglantiAyrildi relies on this prefix form to
    /// drop all approvals of one connection.
    /// </summary>
    private static string Anahtar(string baglantiId, string agentId) => baglantiId + "|" + agentId;

    /// <summary>Bilgisayar (AgentId veya makine adı üzerinden) herhangi bir KVKK korumalı grupta mı?</summary>
    public async Task<(bool Gerekli, List<string> Gruplar)> GerekliMiAsync(string agentId, CancellationToken ct = default)
    {
        // An empty agent id never requires consent and is not cached.
        if (string.IsNullOrWhiteSpace(agentId)) return (false, new List<string>());
        if (_onbellek.TryGetValue(agentId, out var ce) && DateTime.UtcNow - ce.Zaman < OnbellekOmru)
            return (ce.Gerekli, ce.Gruplar);
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var kimlikler = new List<string> { agentId };
            var ajan = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.AgentId == agentId, ct);
            // Membership may be stored by machine name as well as by AgentId, so both identifiers
            // are matched.
            if (ajan != null && !string.IsNullOrEmpty(ajan.MachineName)) kimlikler.Add(ajan.MachineName);
            var grupIdleri = await db.DeviceGroupMembers.AsNoTracking()
                .Where(m => kimlikler.Contains(m.DeviceIdentifier))
                .Select(m => m.GroupId).Distinct().ToListAsync(ct);
            // Only active groups that require consent count; membership in other groups does not
            // trigger the gate.
            var grupAdlari = await db.DeviceGroups.AsNoTracking()
                .Where(g => grupIdleri.Contains(g.Id) && g.RequiresConsent && g.IsActive)
                .Select(g => g.Name).ToListAsync(ct);
            var gruplar = grupAdlari;
            var sonuc = (Gerekli: gruplar.Count > 0, Gruplar: gruplar);
            _onbellek[agentId] = (DateTime.UtcNow, sonuc.Gerekli, gruplar);
            return sonuc;
        }
        catch (Exception ex)
        {
            // Okunamadığında güvenli taraf: onay gerekli sayılır.
            _logger.LogError(ex, "[KVKK] Onay gerekliligi okunamadi: {AgentId}", agentId);
            // Errors are not cached, so the next call retries the database instead of staying
            // blocked for the cache lifetime.
            return (true, new List<string> { "(onay durumu okunamadı)" });
        }
    }

    public void Onayla(string baglantiId, string agentId)
    {
        if (string.IsNullOrWhiteSpace(baglantiId) || string.IsNullOrWhiteSpace(agentId)) return;
        // A repeated approval overwrites the timestamp, restarting the 8-hour validity.
        _onaylar[Anahtar(baglantiId, agentId)] = DateTime.UtcNow;
        _logger.LogInformation("[KVKK] Onay verildi: Ajan={AgentId} Baglanti={Baglanti}", agentId, baglantiId);
    }

    /// <summary>Bu panel bağlantısı bu ajan için onay aldı mı (süresi dolmadı)?</summary>
    public bool OnayliMi(string baglantiId, string agentId)
    {
        if (!_onaylar.TryGetValue(Anahtar(baglantiId, agentId), out var t)) return false;
        // Expiry is checked lazily on read, and an expired entry is removed here; entries never
        // read again stay until the connection leaves.
        if (DateTime.UtcNow - t <= OnayOmru) return true;
        _onaylar.TryRemove(Anahtar(baglantiId, agentId), out _);
        return false;
    }

    /// <summary>Panel bağlantısı kesilince onayları da geçersiz kıl.</summary>
    public void BaglantiAyrildi(string baglantiId)
    {
        if (string.IsNullOrWhiteSpace(baglantiId)) return;
        var onek = baglantiId + "|";
        // The keys are copied into a list before removal, so the dictionary is not changed while
        // it is being enumerated.
        foreach (var k in _onaylar.Keys.Where(k => k.StartsWith(onek, StringComparison.Ordinal)).ToList())
            _onaylar.TryRemove(k, out _);
    }

    /// <summary>Grup üyeliği değişince önbelleği düşür.</summary>
    public void Unut(string? agentId = null)
    {
        // A null or blank id clears the whole cache, for changes that may affect many machines at
        // once.
        if (string.IsNullOrWhiteSpace(agentId)) { _onbellek.Clear(); return; }
        _onbellek.TryRemove(agentId, out _);
    }

    /// <summary>Kullanıcıya gösterilecek sebep metni.</summary>
    public static string RedMesaji(IEnumerable<string> gruplar)
    {
        // Blank group names are dropped; if none remain, the generic message without a group list
        // is used.
        var g = string.Join(", ", gruplar.Where(g => !string.IsNullOrWhiteSpace(g)));
        return string.IsNullOrWhiteSpace(g)
            ? "Bu bilgisayar KVKK kapsamında korunuyor: bağlanmadan önce makinedeki kullanıcıdan onay alınmalıdır."
            : "Bu bilgisayar KVKK kapsamında korunan bir gruba ait (" + g + "): bağlanmadan önce makinedeki kullanıcıdan onay alınmalıdır.";
    }
}
