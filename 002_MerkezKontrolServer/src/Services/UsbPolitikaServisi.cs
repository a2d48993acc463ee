/*
 * Works out which USB policy each agent should apply, and tracks what agents report back. Policy
 * rules, the agent-to-facility map and unexpired temporary permits are loaded into one shared
 * snapshot. The snapshot is kept for five minutes and rebuilt under a semaphore, and both policy
 * lookups and status listings read from it. Agent reports go into an in-memory dictionary, and the
 * status listing compares each report with the version resolved from the snapshot. DuyurAsync
 * drops the snapshot and asks the "agents" hub group to refresh.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

public sealed class UsbPolitikaServisi
{
    public const string RefreshHubMethod = "UsbPolitikaRefresh";
    /// <summary>
    /// Database changes made without calling Invalidate can take up to five minutes to show.
    /// </summary>
    private static readonly TimeSpan AnlikGoruntuOmru = TimeSpan.FromMinutes(5);

    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<UsbPolitikaServisi> _logger;
    /// <summary>
    /// Volatile so lock-free readers see the newest reference; null forces a rebuild on the next
    /// read.
    /// </summary>
    private volatile AnlikGoruntu? _goruntu;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    /// <summary>
    /// Keys ignore case, like the comparisons in Coz; each agent keeps only its latest report, and
    /// reports are lost on restart.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, UsbDurum> _durumlar =
        new(StringComparer.OrdinalIgnoreCase);

    public UsbPolitikaServisi(IHubContext<MeshBridgeHub> hub, ILogger<UsbPolitikaServisi> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    public void Invalidate() => _goruntu = null;

    private async Task<AnlikGoruntu> GoruntuAlAsync(MerkezKontrolDbContext db, CancellationToken ct = default)
    {
        var g = _goruntu;
        // The fast path reads the cached snapshot without waiting on the semaphore.
        if (g is not null && DateTimeOffset.UtcNow - g.Zaman < AnlikGoruntuOmru) return g;

        await _kilit.WaitAsync(ct);
        try
        {
            g = _goruntu;
            // A caller that held the lock may already have rebuilt the snapshot, so only one
            // rebuild runs per expiry.
            if (g is not null && DateTimeOffset.UtcNow - g.Zaman < AnlikGoruntuOmru) return g;

            var kurallar = await db.UsbPolitikalari.AsNoTracking().ToListAsync(ct);
            var ajanTesisleri = await db.Agents.AsNoTracking()
                .Select(a => new { a.AgentId, a.FacilityId })
                .ToDictionaryAsync(a => a.AgentId, a => a.FacilityId, StringComparer.OrdinalIgnoreCase, ct);
            var simdi = DateTimeOffset.UtcNow;
            // Permits are filtered at load time, but Coz checks expiry again because the snapshot
            // can be up to five minutes old.
            var izinler = await db.UsbGeciciIzinler.AsNoTracking()
                .Where(i => i.ExpiresAt > simdi)
                .ToListAsync(ct);
            var yeni = new AnlikGoruntu(kurallar, ajanTesisleri, izinler, DateTimeOffset.UtcNow);
            _goruntu = yeni;
            return yeni;
        }
        finally { _kilit.Release(); }
    }

    public async Task<UsbPolitikaPayload> PolitikaAsync(MerkezKontrolDbContext db, string agentId, CancellationToken ct = default)
    {
        var g = await GoruntuAlAsync(db, ct);
        return Coz(g, agentId);
    }

    private static UsbPolitikaPayload Coz(AnlikGoruntu g, string agentId)
    {
        // If several permits exist, the one ending last wins.
        var izin = g.Izinler.Where(i => i.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.ExpiresAt).FirstOrDefault();
        // The order of precedence is: temporary permit, then the agent's own rule, then its
        // facility rule (empty AgentId), then the central rule (empty AgentId, FacilityId 0), and
        // otherwise unrestricted with version "yok".
        if (izin is not null && izin.ExpiresAt > DateTimeOffset.UtcNow)
            return new UsbPolitikaPayload
            {
                Mod = "serbest",
                GeciciIzinBitisi = izin.ExpiresAt,
                Kaynak = "geçici izin",
                Surum = $"izin-{izin.Id}-{izin.ExpiresAt:O}"
            };

        var makine = g.Kurallar.FirstOrDefault(k => k.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase));
        if (makine is not null) return Payload(makine, "makine");
        // Unknown agents and agents with no facility get null here and skip straight to the
        // central rule.
        if (g.AjanTesisleri.GetValueOrDefault(agentId) is { } tid)
        {
            var tesis = g.Kurallar.FirstOrDefault(k => k.AgentId.Length == 0 && k.FacilityId == tid);
            if (tesis is not null) return Payload(tesis, "tesis");
        }
        var merkez = g.Kurallar.FirstOrDefault(k => k.AgentId.Length == 0 && k.FacilityId == 0);
        if (merkez is not null) return Payload(merkez, "merkez");

        return new UsbPolitikaPayload { Mod = "serbest", Kaynak = "tanımsız", Surum = "yok" };
    }

    private static UsbPolitikaPayload Payload(UsbPolitikaEntity k, string kaynak) => new()
    {
        Mod = UsbPolitikaModlari.Gecerli(k.Mod) ? k.Mod : "serbest",
        CdDahil = k.CdDahil,
        TelefonDahil = k.TelefonDahil,
        Kaynak = kaynak,
        Mesaj = k.Note,
        Surum = $"{k.Id}-{k.UpdatedAt ?? k.CreatedAt:O}"
    };

    public void DurumBildir(string agentId, string? uygulanan, string? hata)
    {
        // Blank agent IDs are ignored, and a null applied version is stored as "".
        if (string.IsNullOrWhiteSpace(agentId)) return;
        _durumlar[agentId] = new UsbDurum(uygulanan ?? "", hata, DateTimeOffset.UtcNow);
    }

    public UsbDurum? Durum(string agentId) => _durumlar.TryGetValue(agentId, out var d) ? d : null;

    public sealed record UsbDurum(string Uygulanan, string? Hata, DateTimeOffset Zaman);

    public async Task<List<MakineDurumu>> MakineDurumlariAsync(
        MerkezKontrolDbContext db, List<string> ajanlar, CancellationToken ct = default)
    {
        var g = await GoruntuAlAsync(db, ct);
        var makineler = await db.Agents.AsNoTracking()
            .Where(a => ajanlar.Contains(a.AgentId))
            .Select(a => new { a.AgentId, a.MachineName, a.Status, a.LastSeen })
            .ToListAsync(ct);
        var sonuc = new List<MakineDurumu>();
        foreach (var m in makineler)
        {
            var beklenen = Coz(g, m.AgentId).Surum;
            var durum = _durumlar.TryGetValue(m.AgentId, out var d) ? d : null;
            // Any nonzero Status counts as online.
            var cevrimici = m.Status != 0;
            // The checks run in order, so a reported error outranks everything else. An offline
            // agent that already reported the expected version still shows "uygulandi".
            var ozet = durum is not null && !string.IsNullOrWhiteSpace(durum.Hata)
                ? "hata"
                : durum is not null && durum.Uygulanan == beklenen ? "uygulandi"
                : !cevrimici ? "cevrimdisi"
                : durum is null ? "bildirmedi"
                : "bekliyor";
            sonuc.Add(new MakineDurumu(
                m.AgentId, m.MachineName, cevrimici, beklenen,
                durum?.Uygulanan ?? "", ozet, durum?.Hata, durum?.Zaman));
        }
        // False sorts before true, so machines not yet applied come first, then ordered by name.
        return sonuc.OrderBy(x => x.Durum == "uygulandi").ThenBy(x => x.MachineName).ToList();
    }

    public sealed record MakineDurumu(
        string AgentId, string MachineName, bool Cevrimici,
        string Beklenen, string Uygulanan, string Durum, string? Hata, DateTimeOffset? Zaman);

    public async Task DuyurAsync(CancellationToken ct = default)
    {
        // The snapshot is invalidated before the broadcast so that agents fetching again get fresh
        // rules.
        Invalidate();
        // Send failures are logged as warnings and not rethrown to the caller.
        try { await _hub.Clients.Group("agents").SendAsync(RefreshHubMethod, ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "[USBPOL] Yenileme duyurulamadı"); }
    }

    private sealed record AnlikGoruntu(
        List<UsbPolitikaEntity> Kurallar,
        Dictionary<string, int?> AjanTesisleri,
        List<UsbGeciciIzinEntity> Izinler,
        DateTimeOffset Zaman);
}
