/*
 * Works out which desktop template applies to each agent, keeps track of what agents report back,
 * and signals agents over SignalR to refetch. Enabled templates and the agent-to-facility map are
 * cached in a snapshot that is reused for five minutes and reloaded under a semaphore.
 * PolitikaAsync and HedefAjanlarAsync resolve a template the same way: the newest template for the
 * agent's facility first, then the newest one with no facility. Reports are held in memory and
 * also written to the database in the background, and the reading methods merge both sources.
 * HaberVerAsync clears the snapshot before signalling, so the agents' next fetch sees current
 * templates.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

public sealed class MasaustuPolitikaServisi
{
    public const string YenileHubMetodu = "MasaustuRefresh";
    /// <summary>
    /// After this age GorumAsync reloads the snapshot even if Invalidate was never called.
    /// </summary>
    private static readonly TimeSpan AnlikGorumOmru = TimeSpan.FromMinutes(5);

    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<MasaustuPolitikaServisi> _log;
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;

    public MasaustuPolitikaServisi(IHubContext<MeshBridgeHub> hub, ILogger<MasaustuPolitikaServisi> log, IDbContextFactory<MerkezKontrolDbContext> dbFactory)
    {
        _hub = hub;
        _log = log;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Volatile so that a null from Invalidate or a newly built snapshot is seen by other threads'
    /// lock-free reads; the record is only ever replaced whole.
    /// </summary>
    private volatile AnlikGorum? _gorum;
    /// <summary>
    /// Lets only one caller at a time reload the snapshot.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// Sablonlar is sorted newest-first by UpdatedAt, falling back to CreatedAt, so FirstOrDefault
    /// on it picks the most recently changed enabled template.
    /// </summary>
    private sealed record AnlikGorum(List<MasaustuSablonEntity> Sablonlar, Dictionary<string, int> AjanTesisleri, DateTime Yuklendi);

    public void Invalidate()
    {
        _gorum = null;
    }

    public sealed record Durum(int SablonId, string Imza, string Uygulanan, string Hata, DateTimeOffset Zaman);
    public sealed record MakineDurumu(string AgentId, string MakineAdi, string Uygulanan, string Hata, DateTimeOffset Zaman);

    /// <summary>
    /// Holds the latest report per agent id. It is lost on restart, which is why DurumBildir also
    /// persists each report.
    /// </summary>
    private readonly ConcurrentDictionary<string, Durum> _durumlar = new();

    public void DurumBildir(string agentId, int sablonId, string imza, string uygulanan, string hata)
    {
        // Reports with a blank agent id are dropped and are neither cached nor stored.
        if (string.IsNullOrWhiteSpace(agentId)) return;
        var d = new Durum(sablonId, imza ?? "", uygulanan ?? "", hata, DateTimeOffset.UtcNow);
        // The in-memory entry is updated before the database write starts, so readers see the
        // report at once.
        _durumlar[agentId] = d;
        // Restart ile birlikte kaybolmasin diye kalicilestir.
        _ = Task.Run(async () =>
        {
            // The task is not awaited and may finish after the method returns. It therefore opens
            // its own context from the factory, and failures are only logged at debug level.
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var r = await db.MasaustuDurumlari.FindAsync(agentId);
                // Upsert: a missing row for the agent is created, and an existing one is
                // overwritten.
                if (r is null) { r = new MasaustuDurumEntity { AgentId = agentId }; db.MasaustuDurumlari.Add(r); }
                r.SablonId = d.SablonId;
                // The signature is cut to 128 characters and the applied value to 64; the error
                // text is stored in full.
                r.Imza = d.Imza.Length > 128 ? d.Imza[..128] : d.Imza;
                r.Uygulanan = d.Uygulanan.Length > 64 ? d.Uygulanan[..64] : d.Uygulanan;
                r.Hata = d.Hata;
                r.Zaman = d.Zaman;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { _log.LogDebug(ex, "[MASAUSTU] Durum kalici yazilamadi: {Ajan}", agentId); }
        });
    }

    public Durum? DurumAl(string agentId) => _durumlar.TryGetValue(agentId, out var d) ? d : null;

    public async Task<(int Uygulanan, int Toplam)> SayimAsync(MerkezKontrolDbContext db, int sablonId)
    {
        var kalici = await db.MasaustuDurumlari.AsNoTracking()
            .Where(x => x.SablonId == sablonId)
            .Select(x => new { x.AgentId, x.Uygulanan, x.Hata })
            .ToListAsync();
        var durumlar = kalici.ToDictionary(x => x.AgentId, x => (x.Uygulanan, x.Hata));
        // The in-memory report for this template replaces the stored one. A memory report for
        // another template removes the agent, because its latest report shows it has moved on.
        foreach (var (id, d) in _durumlar)
        {
            if (d.SablonId == sablonId) durumlar[id] = (d.Uygulanan, d.Hata);
            else durumlar.Remove(id);
        }
        // A report counts as applied only if Uygulanan is non-empty, not "yok" or "sunucu", and
        // Hata is blank. For example, reports "yok", "a" with no error and "a" with an error give
        // 1.
        var uygulanan = durumlar.Values.Count(x => !string.IsNullOrEmpty(x.Uygulanan) && x.Uygulanan != "yok" && x.Uygulanan != "sunucu"
                                                   && string.IsNullOrWhiteSpace(x.Hata));
        var hedef = await HedefAjanlarAsync(db, sablonId);
        // The total is the larger of the target count and the report count, so agents that
        // reported but are no longer targeted still count. For example, 4 targets and 5 reports
        // give a total of 5.
        return (uygulanan, Math.Max(hedef.Count, durumlar.Count));
    }

    public async Task<List<string>> HedefAjanlarAsync(MerkezKontrolDbContext db, int sablonId)
    {
        var gorum = await GorumAsync(db);
        var sablon = gorum.Sablonlar.FirstOrDefault(s => s.Id == sablonId);
        // A template id that is not among the cached enabled templates has no targets.
        if (sablon is null) return new();
        var tumu = await db.Agents.AsNoTracking().Where(a => a.IsActive).Select(a => a.AgentId).ToListAsync();
        var sonuc = new List<string>();
        foreach (var id in tumu)
        {
            MasaustuSablonEntity? s = null;
            if (gorum.AjanTesisleri.TryGetValue(id, out int tesisId))
                s = gorum.Sablonlar.FirstOrDefault(x => x.FacilityId == tesisId);
            s ??= gorum.Sablonlar.FirstOrDefault(x => x.FacilityId is null);
            // An agent counts as a target only when resolution lands on this template. An agent
            // covered by its facility's template is not a target of the no-facility template.
            if (s?.Id == sablonId) sonuc.Add(id);
        }
        return sonuc;
    }

    public async Task<List<MakineDurumu>> MakineDurumlariAsync(MerkezKontrolDbContext db, int sablonId)
    {
        var gorum = await GorumAsync(db);
        var isimler = await db.Agents.AsNoTracking().Where(a => a.IsActive).Select(a => new { a.AgentId, a.MachineName, a.LastSeen }).ToDictionaryAsync(a => a.AgentId, a => a);
        var meta = isimler.ToDictionary(kv => kv.Key, kv => kv.Value.MachineName);
        // Stored rows for this template, keyed by agent id, are the base that memory reports are
        // merged into below.
        var kalici = await db.MasaustuDurumlari.AsNoTracking().Where(x => x.SablonId == sablonId).ToDictionaryAsync(x => x.AgentId, x => new Durum(x.SablonId, x.Imza, x.Uygulanan, x.Hata, x.Zaman));
        foreach (var (id, d) in _durumlar)
        {
            if (d.SablonId != sablonId) { kalici.Remove(id); continue; }
            // If both sources hold a report for the agent, the one with the later Zaman wins.
            if (!kalici.TryGetValue(id, out var mevcut) || mevcut.Zaman < d.Zaman) kalici[id] = d;
        }

        var sonuc = new List<MakineDurumu>();
        foreach (var (id, d) in kalici)
            sonuc.Add(new MakineDurumu(id, meta.GetValueOrDefault(id, id), d.Uygulanan, d.Hata, d.Zaman));

        foreach (var id in await HedefAjanlarAsync(db, sablonId))
        {
            // Targeted agents with no report get a placeholder row. It has an empty applied value,
            // an explanatory message, and the agent's last-seen time, or MinValue if that is null.
            if (kalici.ContainsKey(id)) continue;
            var son = isimler.TryGetValue(id, out var ajan) ? ajan.LastSeen : (DateTimeOffset?)null;
            sonuc.Add(new MakineDurumu(id, meta.GetValueOrDefault(id, id), "", "Henüz bildirmedi (makine kapalı olabilir ya da ajan bu şablonu hiç çekmedi).", son ?? DateTimeOffset.MinValue));
        }
        // Sorted by machine name, which falls back to the agent id when the name is unknown.
        return sonuc.OrderBy(x => x.MakineAdi).ToList();
    }

    private async Task<AnlikGorum> GorumAsync(MerkezKontrolDbContext db)
    {
        // This fast path skips the lock while the snapshot is still fresh.
        if (_gorum is { } g && DateTime.UtcNow - g.Yuklendi < AnlikGorumOmru) return g;
        await _kilit.WaitAsync();
        try
        {
            // The check is repeated after the lock is taken, so callers that waited reuse the
            // snapshot another caller just loaded.
            if (_gorum is { } tekrar && DateTime.UtcNow - tekrar.Yuklendi < AnlikGorumOmru) return tekrar;
            var sablonlar = await db.MasaustuSablonlari.AsNoTracking()
                .Where(x => x.Etkin).OrderByDescending(x => x.UpdatedAt ?? x.CreatedAt).ToListAsync();
            // Only agents with a facility enter the map. Agents without one resolve straight to
            // the no-facility template.
            var tesisler = await db.Agents.AsNoTracking().Where(a => a.FacilityId != null)
                .Select(a => new { a.AgentId, a.FacilityId }).ToDictionaryAsync(a => a.AgentId, a => a.FacilityId!.Value);
            g = new AnlikGorum(sablonlar, tesisler, DateTime.UtcNow);
            _gorum = g;
            return g;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Bir ajan icin aktif politika: onu kapsayan tesis sablonu, yoksa (varsa) merkez (tum tesisler) sablonu.</summary>
    public async Task<MasaustuPolitikasi?> PolitikaAsync(MerkezKontrolDbContext db, string agentId)
    {
        var gorum = await GorumAsync(db);
        MasaustuSablonEntity? s = null;
        if (gorum.AjanTesisleri.TryGetValue(agentId, out var tesisId))
            s = gorum.Sablonlar.FirstOrDefault(x => x.FacilityId == tesisId);
        s ??= gorum.Sablonlar.FirstOrDefault(x => x.FacilityId is null);
        // When neither a facility template nor a no-facility template exists, a disabled policy is
        // returned. Its message depends on whether the agent has a facility.
        if (s is null) return new MasaustuPolitikasi { Etkin = false, Mesaj = gorum.AjanTesisleri.ContainsKey(agentId) ? "Bu makinenin tesisine şablon atanmamış ve merkez (tüm tesisler) şablonu yok." : "Bu makine hiçbir tesise atanmamış; yalnızca merkez (tüm tesisler) şablonu uygulanabilirdi, o da yok." };

        // The template list in Alanlar is split on commas, trimmed, and empty entries are dropped.
        // YenilemeDakika is clamped to 5–1440, so 0 becomes 5 and 2000 becomes 1440.
        return new MasaustuPolitikasi
        {
            Etkin = true,
            SablonId = s.Id,
            Imza = Imza(s),
            DuvarKagidiAcik = s.DuvarKagidiAcik,
            KilitEkraniAcik = s.KilitEkraniAcik,
            ArkaPlanVar = !string.IsNullOrWhiteSpace(s.ArkaPlanDosya),
            ArkaPlanRengi = s.ArkaPlanRengi,
            Alanlar = s.Alanlar.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            EkMetin = s.EkMetin,
            YaziRengi = s.YaziRengi,
            YaziBoyutu = s.YaziBoyutu,
            Konum = s.Konum,
            KutuSaydamligi = s.KutuSaydamligi,
            TumMonitorler = s.TumMonitorler,
            Sigdirma = s.Sigdirma,
            YenilemeDakika = Math.Clamp(s.YenilemeDakika, 5, 1440),
        };
    }

    public static string Imza(MasaustuSablonEntity s)
    {
        // Görsel içeriğin tamamı ve son güncelleme zamanı (saniye) üzerinden kısa bir imza.
        var icerik = string.Join('|', s.Id, s.ArkaPlanDosya, s.ArkaPlanRengi, s.Alanlar, s.EkMetin, s.YaziRengi, s.YaziBoyutu,
            s.Konum, s.KutuSaydamligi, s.TumMonitorler, s.Sigdirma, s.DuvarKagidiAcik, s.KilitEkraniAcik,
            (s.UpdatedAt ?? s.CreatedAt).ToUnixTimeSeconds());
        // The first 16 hex characters of the MD5 digest change whenever any listed visual field or
        // the update second changes. That lets a stored or reported signature be compared with the
        // current one.
        return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(icerik))).Substring(0, 16);
    }

    /// <summary>Şablon atamasi/degisimi/silinmesi sonrasi ajanlara "bekleme, hemen cek" haberi yollar.</summary>
    public async Task HaberVerAsync()
    {
        // The snapshot is cleared before signalling, so agents refetching straight away get
        // freshly loaded templates.
        Invalidate();
        try
        {
            // The signal goes only to the "agents" group. A send failure is logged as a warning
            // and not rethrown.
            await _hub.Clients.Group("agents").SendAsync(YenileHubMetodu);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[MASAUSTU] Ajanlara haber verilemedi");
        }
    }
}
