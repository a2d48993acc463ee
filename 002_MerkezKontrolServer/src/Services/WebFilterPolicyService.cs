using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Web katmanı politika servisi.
///
/// Akış: Politika DB'de saklanır (kurallar + gruplar). Sunucu bir "snapshot"
/// tutar — etkin kurallar + ajan→grup haritası + ajan→facility haritası —
/// ve DB değiştiğinde <see cref="Invalidate"/> ile yeniler. Ajana o ajana
/// uygulanacak efektif liste üretilir; ajanlara "WebFilterRefresh" ile
/// güncelleme hatırlatılır. Ajanların bildirdiği durum bellekte tutulur.
/// </summary>
public sealed class WebFilterPolicyService
{
    /// <summary>Ajana yeni/güncellenmiş politikayı hatırlat ("agents" grubu).</summary>
    public const string RefreshHubMethod = "WebFilterRefresh";

    /// <summary>Snapshot bu süreden sonra tazelenir — DB kaçak durumlarına karşı emniyet.</summary>
    private static readonly TimeSpan SnapshotMaxAge = TimeSpan.FromMinutes(5);

    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly AgentSessionManager _sessions;

    private volatile Snapshot? _snapshot;
    private readonly SemaphoreSlim _snapshotLock = new(1, 1);

    /// <summary>Her <see cref="Invalidate"/> çağrısında artar; yükleme sırasında değişirse snapshot saklanmaz.</summary>
    private int _generation;

    /// <summary>ajan id → efektif politika.</summary>
    private readonly ConcurrentDictionary<string, WebFilterPolicy> _policyCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>ajan id → ajanın bildirdiği durum (bellekte).</summary>
    private readonly ConcurrentDictionary<string, AgentFilterStatus> _statuses =
        new(StringComparer.OrdinalIgnoreCase);

    public WebFilterPolicyService(
        IHubContext<MeshBridgeHub> hub,
        AgentSessionManager sessions)
    {
        _hub = hub;
        _sessions = sessions;
    }

    /// <summary>
    /// Snapshot'ı ve politika cache'ini düşür. DB'de kural/grupla ilgili
    /// her değişiklikten sonra çağrılır.
    /// </summary>
    public void Invalidate()
    {
        Interlocked.Increment(ref _generation);
        _snapshot = null;
        _policyCache.Clear();
    }

    /// <summary>Kurallar + ajan→grup haritasının anlık görüntüsü (lazy, TTL'li).</summary>
    public async Task<Snapshot> GetSnapshotAsync(MerkezKontrolDbContext db)
    {
        var cur = _snapshot;
        // Fast path without the lock: _snapshot is volatile and a Snapshot is never changed after
        // it is built, so a reader sees either the old complete snapshot or the new one.
        if (cur is not null && DateTime.UtcNow - cur.LoadedAt < SnapshotMaxAge)
        {
            return cur;
        }

        await _snapshotLock.WaitAsync();
        try
        {
            // Checked again under the lock so callers queued behind one reload reuse its result
            // instead of each querying the database again.
            cur = _snapshot;
            if (cur is not null && DateTime.UtcNow - cur.LoadedAt < SnapshotMaxAge)
            {
                return cur;
            }

            var gen = Volatile.Read(ref _generation);
            var rules = await db.WebFilterRules.AsNoTracking()
                .Where(r => r.IsEnabled)
                .ToListAsync();

            var agents = await GetAgentGroupMapAsync(db);
            var agentFacilities = await GetAgentFacilityMapAsync(db);
            var fresh = new Snapshot(rules, agents, DateTime.UtcNow, agentFacilities);

            // Yeni snapshot ile cache'i boşalt — sonraki GetPolicyAsync
            // taze snapshot'tan build alır.
            _policyCache.Clear();
            _snapshot = fresh;
            if (Volatile.Read(ref _generation) != gen)
            {
                _snapshot = null;
                _policyCache.Clear();
            }
            return fresh;
        }
        finally
        {
            _snapshotLock.Release();
        }
    }

    /// <summary>
    /// Bir ajan için efektif politika (snapshot'tan, on-demand, cache'li).
    /// Snapshot yenilendiğinde cache boşaltılır.
    /// </summary>
    public async Task<WebFilterPolicy> GetPolicyAsync(MerkezKontrolDbContext db, string agentId)
    {
        var snap = await GetSnapshotAsync(db);
        if (_policyCache.TryGetValue(agentId, out var cached))
        {
            return cached;
        }

        // An agent in no group gets an empty set, so only ApplyToAll rules reach it; an agent
        // without a facility gets null, so only rules without a FacilityId reach it.
        var built = BuildPolicy(
            snap.EnabledRules,
            snap.AgentGroups.GetValueOrDefault(agentId) ?? new HashSet<int>(),
            snap.AgentFacilities.GetValueOrDefault(agentId));
        // Sadece hâlâ aktif snapshot'a karşı cache'le — yarış sırasında eski
        // snapshot'tan build yapılmışsa cache'e konmaz; sonraki çağrı
        // yeni snapshot'tan build alır.
        if (ReferenceEquals(_snapshot, snap))
        {
            _policyCache[agentId] = built;
        }
        return built;
    }

    /// <summary>Tek ajan için cache'siz, doğrudan DB'den politika derlemesi.</summary>
    public static async Task<WebFilterPolicy> BuildPolicyAsync(MerkezKontrolDbContext db, string agentId)
    {
        var rules = await db.WebFilterRules.AsNoTracking()
            .Where(r => r.IsEnabled)
            .ToListAsync();

        // Group ids come from a set, so duplicate membership rows count once.
        var agentGroups = (await db.WebFilterGroupMembers.AsNoTracking()
            .Where(m => m.AgentId == agentId)
            .Select(m => m.GroupId)
            .ToListAsync()).ToHashSet();

        // An unknown agent or one without a facility yields null here, the same as no facility.
        var agentFacilityId = await db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId)
            .Select(a => a.FacilityId)
            .FirstOrDefaultAsync();

        return BuildPolicy(rules, agentGroups, agentFacilityId);
    }

    /// <summary>Tüm "Facility'li" ajanların (AgentId → FacilityId) haritası.</summary>
    public static async Task<Dictionary<string, int>> GetAgentFacilityMapAsync(
        MerkezKontrolDbContext db)
    {
        var rows = await db.Agents.AsNoTracking()
            .Where(a => a.FacilityId != null)
            .Select(a => new { a.AgentId, a.FacilityId })
            .ToListAsync();
        return rows.ToDictionary(
            a => a.AgentId,
            a => a.FacilityId!.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Tüm (AgentId → grup id kümesi) haritası.</summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetAgentGroupMapAsync(
        MerkezKontrolDbContext db)
    {
        var rows = await db.WebFilterGroupMembers.AsNoTracking().ToListAsync();
        return rows
            .GroupBy(m => m.AgentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(m => m.GroupId).ToHashSet(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SAF derleme: kurallar + ajanın grupları → efektif block/allow listeleri.
    /// "allow" eylemli kuralların geçerli desenleri Allow'a, diğerleri Block'a
    /// eklenir; listeler sıralı ve küçük harflidir.
    /// </summary>
    public static WebFilterPolicy BuildPolicy(
        IEnumerable<WebFilterRuleEntity> enabledRules,
        HashSet<int> agentGroups,
        int? agentFacilityId = null)
    {
        // Filtered again so the method gives the same result when given rules that were not
        // pre-filtered by IsEnabled.
        var rules = enabledRules.Where(r => r.IsEnabled);

        // Ordinal sorted sets drop duplicates and give a fixed order, so identical effective lists
        // always produce the same Version hash.
        var block = new SortedSet<string>(StringComparer.Ordinal);
        var allow = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var rule in rules.Where(r => AppliesTo(r, agentGroups, agentFacilityId)))
        {
            // Only the exact lowercase string "allow" selects the allow list; any other action
            // value, including "Allow", goes to block.
            var target = rule.Action == "allow" ? allow : block;
            foreach (var line in SplitPatterns(rule.Patterns))
            {
                // Patterns that WebFilterPattern rejects are silently dropped, so a partly
                // malformed rule still contributes its valid lines.
                if (WebFilterPattern.TryParse(line, out _, out _))
                {
                    target.Add(line.Trim().ToLowerInvariant());
                }
            }
        }

        var pw = new WebFilterPolicy
        {
            Block = block.ToList(),
            Allow = allow.ToList()
        };

        // İçerik-tabanlı sürüm: yalnız efektif listeler hash'lenir;
        // listeyi etkilemeyen değişiklikler version'ı değiştirmez.
        var hashInput = $"B:{string.Join("\n", pw.Block)}\nA:{string.Join("\n", pw.Allow)}";
        // The first 16 hex characters (64 bits) of the SHA-256 digest are used; the "B:" and "A:"
        // prefixes keep a pattern moved from block to allow from yielding the same hash.
        pw.Version = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(hashInput)))[..16];

        return pw;
    }

    /// <summary>Kural bu ajana uygulanıyor mu? (Facility filtresi + hariç gruplar + kapsam)</summary>
    public static bool AppliesTo(
        WebFilterRuleEntity rule,
        HashSet<int> agentGroups,
        int? agentFacilityId = null)
    {
        // 1) Facility filtresi: kural yalnız belirtilen facility'deki
        // ajanlara uygulanır; facility'siz kural herkese.
        if (rule.FacilityId is not null && rule.FacilityId != agentFacilityId)
        {
            return false;
        }

        // 2) Hariç tutulan bir grupta mı?
        var exclude = ParseIds(rule.ExcludeGroupIds);
        // Exclusion is checked before ApplyToAll, so an excluded group wins even over a rule that
        // targets every agent.
        if (exclude.Overlaps(agentGroups))
        {
            return false;
        }

        // 3) Tüm ajanlara uygulanıyor mu?
        if (rule.ApplyToAll)
        {
            return true;
        }

        // 4) Hedef gruplarından biri ajanın grubunda mı?
        var targets = ParseIds(rule.TargetGroupIds);
        // With no ApplyToAll and no valid target ids the set is empty and the rule applies to
        // nobody.
        return targets.Overlaps(agentGroups);
    }

    /// <summary>
    /// Entries that are not numbers, zero or negative are discarded: "3, x, -2,0,3" gives {3}.
    /// </summary>
    public static HashSet<int> ParseIds(string? csv) =>
        (csv ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : -1)
            .Where(n => n > 0)
            .ToHashSet();

    /// <summary>Satır/virgül/boşluk ile ayrılmış desen metnini benzersiz listeye çevirir.</summary>
    public static IEnumerable<string> SplitPatterns(string? patterns) =>
        (patterns ?? "")
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .SelectMany(line => line.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ajanın bildirdiği politika durumunu kaydet.</summary>
    public void ReportStatus(string agentId, string version, string dns, string browser, string error)
    {
        // Each report replaces the previous one for that agent; statuses exist only in memory and
        // are lost on restart.
        _statuses[agentId] = new AgentFilterStatus
        {
            AgentId = agentId,
            AppliedVersion = version ?? "",
            DnsStatus = dns ?? "",
            BrowserStatus = browser ?? "",
            Error = error ?? "",
            ReportedAt = DateTime.Now
        };
    }

    public IReadOnlyCollection<AgentFilterStatus> GetStatuses() => _statuses.Values.ToList();

    /// <summary>Bağlı tüm ajanlara politika güncelle mesajı.</summary>
    public Task NotifyAllAsync() =>
        _hub.Clients.Group("agents").SendAsync(RefreshHubMethod);

    /// <summary>Tek bir ajana politika güncelle mesajı (bağlıysa).</summary>
    public async Task NotifyAgentAsync(string agentId)
    {
        // Agents that are not connected get no notice; they pick up the new policy the next time
        // they fetch it.
        var connectionId = _sessions.GetConnectionId(agentId);
        if (connectionId is not null)
        {
            await _hub.Clients.Client(connectionId).SendAsync(RefreshHubMethod);
        }
    }

    /// <summary>Snapshot: etkin kurallar + ajan→grup haritası + Facility haritası.</summary>
    public sealed record Snapshot(
        List<WebFilterRuleEntity> EnabledRules,
        Dictionary<string, HashSet<int>> AgentGroups,
        DateTime LoadedAt,
        Dictionary<string, int> AgentFacilities);

    public sealed class AgentFilterStatus
    {
        public string AgentId { get; set; } = "";
        public string AppliedVersion { get; set; } = "";
        public string DnsStatus { get; set; } = "";
        public string BrowserStatus { get; set; } = "";
        public string Error { get; set; } = "";
        public DateTime ReportedAt { get; set; }
    }
}
