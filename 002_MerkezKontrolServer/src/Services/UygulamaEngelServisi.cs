using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

/// <summary>Uygulama Engelleme kurallarının altyapısı: her ajana gidecek etkin
/// kümeyi çözer, küme için sabit bir sürüm etiketi üretir ve kurallar değişince
/// bağlı ajanlara yeniden bakmalarını bildirir. Yasak listedeki programlar ve
/// paketler çözüm sırasında kümeden çıkarılır.</summary>
public sealed class UygulamaEngelServisi
{
    public const string RefreshHubMethod = "UygulamaEngelRefresh";

    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<UygulamaEngelServisi> _logger;
    /// <summary>
    /// Volatile so that readers on the lock-free path see a snapshot once it is published. Setting
    /// it to null forces the next read to rebuild.
    /// </summary>
    private volatile Goruntu? _goruntu;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private readonly ConcurrentDictionary<string, Durum> _durumlar = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan GoruntuOmru = TimeSpan.FromMinutes(5);

    public UygulamaEngelServisi(IHubContext<MeshBridgeHub> hub, ILogger<UygulamaEngelServisi> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    /// <summary>Bir ajanın en son bildirdiği uygulanan küme özeti. Hata boşsa kural
    /// kümesi ajana ulaştı ve uygulandı; dolu ise uygulanamayan kurallar vardır.</summary>
    public sealed record Durum(string Uygulanan, string Hata, DateTimeOffset Zaman);

    /// <summary>Engelleme kural sayfasında bir makinenin uygulama durumu: sunucu, ajanın son
    /// bildirimini makine için çözülmüş kümenin etiketiyle karşılaştırıp bunu kapali / hata /
    /// uygulandi / cevrimdisi / bildirmedi / bekliyor olarak verir.</summary>
    public sealed record MakineDurumu(string AgentId, string MachineName, bool Cevrimici, string Durum, string Hata, DateTimeOffset? Zaman);

    /// <summary>Sunucu belleğinde tutulan, sık çağrılan küme çözümünün görünümü:
    /// etkin kurallar + grup haritası + makine tesisleri. Kural/grup/grup üyeliği
    /// değişince Invalidate ile düşürülür; aksi halde en fazla beş dakika geçerlidir.</summary>
    private sealed record Goruntu(List<UygulamaEngelKuralEntity> Kurallar, Dictionary<string, HashSet<int>> AjanGruplari, Dictionary<string, int> AjanTesisleri, DateTimeOffset Zaman);

    /// <summary>Kural, grup veya grup üyeliği değiştiğinde bellekteki görünümü düşürür; sıradaki
    /// çözüm veritabanından taze okur.</summary>
    public void Invalidate() => _goruntu = null;

    private async Task<Goruntu> GoruntuAlAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        var g = _goruntu;
        // Fast path without the lock. A snapshot younger than five minutes is returned as is, so
        // frequent calls do not touch the database.
        if (g is not null && DateTimeOffset.UtcNow - g.Zaman < GoruntuOmru) return g;
        await _kilit.WaitAsync(ct);
        try
        {
            g = _goruntu;
            // Checked again inside the lock because another caller may have rebuilt the snapshot
            // while this one waited. Without this check, concurrent callers would each reload
            // everything.
            if (g is not null && DateTimeOffset.UtcNow - g.Zaman < GoruntuOmru) return g;
            var kurallar = await db.UygulamaEngelKurallari.AsNoTracking().Where(k => k.Etkin).ToListAsync(ct);
            var gruplar = await AjanGrupHaritasiAsync(db, ct);
            Dictionary<string, int> tesisler = await WebFilterPolicyService.GetAgentFacilityMapAsync(db);
            g = new Goruntu(kurallar, gruplar, tesisler, DateTimeOffset.UtcNow);
            _goruntu = g;
            return g;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Grup üyeliklerini ajan kimliğine göre küme olarak verir. Eşleme ajan
    /// kimliğinden büyük/küçük harf duyarsız yapılır.</summary>
    public static async Task<Dictionary<string, HashSet<int>>> AjanGrupHaritasiAsync(MerkezKontrolDbContext db, CancellationToken ct = default)
    {
        var uyeler = await db.UygulamaEngelGrupUyeleri.AsNoTracking().ToListAsync(ct);
        return uyeler
            .GroupBy(m => m.AgentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(m => m.GrupId).ToHashSet(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Bir ajana gönderilecek, yasak listeden arındırılmış geçerli küme. Ajanın
    /// kendi grup üyelikleri ve tesisi VERİTABANINDAN okunur; ajan bildirimi işe
    /// karıştırılmaz.</summary>
    public async Task<UygulamaEngelPayload> PolitikaAsync(MerkezKontrolDbContext db, string agentId, CancellationToken ct = default)
    {
        Goruntu g = await GoruntuAlAsync(db, ct);
        // An agent with no group membership gets an empty set, and one with no facility gets null.
        // Only rules without a facility and aimed at all machines, or naming it, can apply.
        return Coz(g.Kurallar, agentId, g.AjanGruplari.GetValueOrDefault(agentId) ?? new(), g.AjanTesisleri.TryGetValue(agentId, out var t) ? t : null);
    }

    /// <summary>Saf çözüm (test edilebilir): bir ajana gidecek programlar, paketler ve
    /// mesaj. Küme birleşimidir: bir makineyi her uygulanan kural engeller. Yasak listedeki
    /// girdiler atlanır; mesajlar tekrarsız ilk üçüyle birleştirilir; sürüm etiketi
    /// sonuç kümeden üretilir.</summary>
    public static UygulamaEngelPayload Coz(IEnumerable<UygulamaEngelKuralEntity> kurallar, string agentId, HashSet<int> gruplar, int? tesis)
    {
        var programlar = new SortedSet<string>(StringComparer.Ordinal);
        var paketler = new SortedSet<string>(StringComparer.Ordinal);
        var mesajlar = new List<string>();
        // Ordering by Id fixes which messages come first. That matters because only the first
        // three reach the payload and the tag.
        foreach (var k in kurallar.Where(k => k.Etkin && UygulanirMi(k, agentId, gruplar, tesis)).OrderBy(k => k.Id))
        {
            foreach (var exe in UygulamaEngelKurallari.Bol(k.Programlar))
            {
                var n = UygulamaEngelKurallari.Normalize(exe);
                if (n is not null && !UygulamaEngelKurallari.Yasak.Contains(n)) programlar.Add(n);
            }
            foreach (var paket in UygulamaEngelKurallari.Bol(k.Paketler))
            {
                var n = UygulamaEngelKurallari.PaketNormalize(paket);
                if (n is not null && !UygulamaEngelKurallari.YasakPaketMi(n)) paketler.Add(n);
            }
            // Messages are trimmed before the duplicate check, so two that differ only in
            // surrounding spaces count once.
            if (!string.IsNullOrWhiteSpace(k.Mesaj) && !mesajlar.Contains(k.Mesaj.Trim())) mesajlar.Add(k.Mesaj.Trim());
        }
        var kume = new UygulamaEngelPayload
        {
            Programlar = [.. programlar],
            Paketler = [.. paketler],
            Mesaj = string.Join('\n', mesajlar.Take(3))
        };
        // The summary is built from the ordinal-sorted sets and the capped message. The same
        // effective set therefore gives the same tag whatever order the rules or entries arrive
        // in.
        var ozet = string.Join('\n', kume.Programlar) + "|" + string.Join('\n', kume.Paketler) + "|" + kume.Mesaj;
        // The tag is "yok" whenever no program or package remains, even if a message exists.
        // Otherwise it is the first 16 hex characters, which is 8 bytes, of the SHA-256 of the
        // summary.
        kume.Surum = kume.Programlar.Count == 0 && kume.Paketler.Count == 0
            ? "yok"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ozet)))[..16];
        return kume;
    }

    /// <summary>Kural bir ajana uygulanır mı: tesis tutmuyorsa ya da ajan HARİÇ grupların
    /// üyesiyse ELENİR; sonra tümü veya hedef grup / hedef makine tutarsa uygulanır.</summary>
    public static bool UygulanirMi(UygulamaEngelKuralEntity k, string agentId, HashSet<int> gruplar, int? tesis)
    {
        // A rule bound to a facility never applies to an agent with no facility, because null does
        // not equal a value.
        if (k.FacilityId is not null && k.FacilityId != tesis) return false;
        // Exclusion is checked before Tumu, so membership in an excluded group removes the machine
        // even from an all-machines rule.
        if (Idler(k.HaricGruplar).Overlaps(gruplar)) return false;
        if (k.Tumu) return true;
        if (Idler(k.HedefGruplar).Overlaps(gruplar)) return true;
        return Makineler(k.HedefMakineler).Contains(agentId);
    }

    /// <summary>Virgüllü kimlik alanı kümeye (geçersiz girdiyi düşürür).</summary>
    public static HashSet<int> Idler(string csv) =>
        (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : 0).Where(i => i > 0).ToHashSet();

    /// <summary>
    /// Machine ids are trimmed and compared without regard to case, and empty entries are dropped.
    /// </summary>
    public static HashSet<string> Makineler(string csv) =>
        (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public void DurumBildir(string agentId, string uygulanan, string hata)
    {
        if (string.IsNullOrWhiteSpace(agentId)) return;
        // Only the latest report per agent is kept, matched without regard to case. It lives only
        // in memory, so it is empty after a restart.
        _durumlar[agentId] = new Durum(uygulanan ?? "", hata, DateTimeOffset.UtcNow);
    }

    /// <summary>Bir kuralın uygulanacağı her makine için durumunu verir. Ajanın son bildirimi
    /// makine için çözülen kümenin etiketiyle aynıysa uygulandı sayılır. Uygulanmış makineler
    /// sona, kalanlar makine adına göre sıralanır. Bildirimler yalnızca bellekte tutulur.</summary>
    /// <param name="izinliTesisler">Kullanıcının görebildiği tesisler (null = sınırsız): verildiyse
    /// tesisi olmayan ya da listede bulunmayan makineler atlanır.</param>
    public async Task<List<MakineDurumu>> KuralDurumuAsync(MerkezKontrolDbContext db, UygulamaEngelKuralEntity kural, ICollection<int>? izinliTesisler, CancellationToken ct)
    {
        var g = await GoruntuAlAsync(db, ct);
        var ajanlar = await db.Agents.AsNoTracking().Select(a => new { a.AgentId, a.MachineName, a.Status, a.FacilityId }).ToListAsync(ct);
        var liste = new List<MakineDurumu>();
        foreach (var a in ajanlar)
        {
            // When a facility filter is given, machines without a facility are hidden too.
            if (izinliTesisler is not null && (a.FacilityId is not { } tf || !izinliTesisler.Contains(tf))) continue;
            HashSet<int> gruplar = g.AjanGruplari.GetValueOrDefault(a.AgentId) ?? [];
            if (!UygulanirMi(kural, a.AgentId, gruplar, a.FacilityId)) continue;
            // Tek bir kuralın değil, makine için tüm kuralların birleşiminden çözülen kümenin etiketi
            string? surum = Coz(g.Kurallar, a.AgentId, gruplar, a.FacilityId).Surum;
            _durumlar.TryGetValue(a.AgentId, out var d);
            // Any status other than 0 counts as online.
            bool cevrimici = a.Status != 0;
            liste.Add(new MakineDurumu(
                a.AgentId,
                a.MachineName,
                cevrimici,
                !kural.Etkin ? "kapali"
                    : !string.IsNullOrWhiteSpace(d?.Hata) ? "hata"
                    : d is not null && d.Uygulanan == surum ? "uygulandi"
                    : !cevrimici ? "cevrimdisi"
                    : d is null ? "bildirmedi"
                    : "bekliyor",
                d?.Hata,
                d?.Zaman));
        }
        // false sorts before true, so applied machines come last. Within each part, machines are
        // ordered by name.
        return [.. liste.OrderBy(x => x.Durum == "uygulandi").ThenBy(x => x.MachineName)];
    }

    public async Task DuyurAsync(CancellationToken ct = default)
    {
        // The snapshot is dropped before notifying, so agents that refetch at once get the changed
        // rules.
        Invalidate();
        try
        {
            await _hub.Clients.Group("agents").SendAsync(RefreshHubMethod, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UYGENGEL] Yenileme duyurulamadı");
        }
    }
}
