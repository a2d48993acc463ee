/*
 * Decides which facility an agent or agentless device belongs to, from a facility code supplied at
 * install time and from ordered server rules that match IP, machine name, AD path or domain.
 * AtamaYapAsync changes the tracked agent in memory and leaves saving to the caller.
 * HedefTesisiAsync answers the same question for devices without an agent object.
 * CihazlariYerlestirAsync reassigns printers and network devices and saves them itself. In every
 * path, rules are read in Priority then Id order, and the first matching rule whose facility is
 * active wins.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Bir ajanın "hangi tesise" ait olduğunu belirler.
///
/// Kaynaklar, öncelik sırasıyla:
///
///   elle     -> yönetici kendisi seçti, bir daha dokunulmaz  (en güçlü)
///   kurulum  -> ajan kurulurken verilen tesis kodu, sunucuda tanımlıysa
///   kural    -> sunucudaki kurallardan ilk tutan (IP / ad / domain)
/// </summary>
public sealed class TesisAtamaServisi
{
    private readonly MerkezKontrolDbContext _db;
    private readonly ILogger<TesisAtamaServisi> _log;

    /// <summary>
    /// These are the values stored in FacilitySource. This class writes only "kurulum" and "kural".
    /// An agent already holding a facility with "elle" is left alone by AtamaYapAsync.
    /// </summary>
    public const string KaynakKurulum = "kurulum";
    public const string KaynakKural   = "kural";
    public const string KaynakElle    = "elle";

    public TesisAtamaServisi(MerkezKontrolDbContext db, ILogger<TesisAtamaServisi> log)
    {
        _db  = db;
        _log = log;
    }

    /// <summary>
    /// Ajanın tesisini hesaplar/günceller. Değiştiyse true döner,
    /// çağıran taraf SaveChanges çağırır.
    /// </summary>
    public async Task<bool> AtamaYapAsync(
        AgentEntity agent,
        string? tesisKodu,
        string? ipAdresi,
        string? makineAdi,
        string? etkiAlani)
    {
        // A null or blank code becomes "" and is cut to 32 characters for ReportedFacilityCode.
        // The lookup below compares against the trimmed input without this cut.
        var kod = (tesisKodu ?? "").Trim();
        if (kod.Length > 32) kod = kod[..32];

        // The result still reports true when only the reported code changed, so the caller saves
        // it even if the facility stays the same.
        var kodDegisti = agent.ReportedFacilityCode != kod;
        if (kodDegisti) agent.ReportedFacilityCode = kod;

        // El ile atanmış tesise dokunulmaz
        if (agent.FacilityId != null && agent.FacilitySource == KaynakElle)
            return kodDegisti;

        // Active facilities are loaded once and used twice: for the code lookup and to skip rules
        // that point at inactive facilities.
        var tesisler = await _db.Facilities
            .AsNoTracking()
            .Where(t => t.IsActive)
            .ToListAsync();
        // With no active facility, nothing is reassigned, and any existing FacilityId stays as it
        // is.
        if (tesisler.Count == 0) return kodDegisti;

        // 1) kurulumdaki kod
        if (!string.IsNullOrWhiteSpace(tesisKodu))
        {
            // The code match ignores case, so an installer code "ist01" finds a facility coded
            // "IST01".
            var t = tesisler.FirstOrDefault(x =>
                string.Equals(x.Code, tesisKodu.Trim(), StringComparison.OrdinalIgnoreCase));
            if (t != null)
                return Uygula(agent, t.Id, KaynakKurulum);

            // Kodu var ama sunucuda böyle bir tesis yok -> uyar, devam et
            _log.LogWarning("Ajan {Ajan} tanimsiz tesis kodu tasiyor: {Kod}",
                agent.MachineName, tesisKodu);
        }

        // 2) kurallar (öncelik sırasına göre, ilk tutan kazanır)
        var kurallar = await _db.FacilityRules
            .AsNoTracking()
            .Where(k => k.IsActive)
            .OrderBy(k => k.Priority).ThenBy(k => k.Id)
            .ToListAsync();

        // Lower Priority is tried first, and ties go to the lower Id. Rules for facilities outside
        // the active list are skipped, not failed.
        foreach (var kural in kurallar)
        {
            if (!tesisler.Any(t => t.Id == kural.FacilityId)) continue;
            if (KuralTutuyorMu(kural, ipAdresi, makineAdi, etkiAlani))
                return Uygula(agent, kural.FacilityId, KaynakKural);
        }

        // When nothing matches, the previous FacilityId and source are kept, including an earlier
        // "kural" assignment.
        return kodDegisti;
    }

    /// <summary>
    /// A change of source alone counts as a change. For example, an agent at facility 5 via "kural"
    /// whose install code now resolves to 5 gets source "kurulum" and a true result.
    /// </summary>
    private static bool Uygula(AgentEntity agent, int tesisId, string kaynak)
    {
        if (agent.FacilityId == tesisId && agent.FacilitySource == kaynak)
            return false;

        agent.FacilityId     = tesisId;
        agent.FacilitySource = kaynak;
        return true;
    }

    /// <summary>Ajan nesnesi olmayan cihazlar icin isim + IP + etki alanindan
    /// aktif kurallara gore hedef tesisi bulur. Hicbir kural tutmazsa null.</summary>
    public static async Task<int?> HedefTesisiAsync(
        MerkezKontrolDbContext db,
        string? makineAdi,
        string? ipAdresi,
        string? etkiAlani,
        CancellationToken ct = default)
    {
        // Only active facility ids are needed here. The rule query filters on them with Contains,
        // so rules for inactive facilities never reach the loop.
        var tesisler = await db.Facilities.AsNoTracking()
            .Where(t => t.IsActive).Select(t => t.Id).ToListAsync(ct);
        if (tesisler.Count == 0) return null;

        var kurallar = await db.FacilityRules.AsNoTracking()
            .Where(k => k.IsActive && tesisler.Contains(k.FacilityId))
            .OrderBy(k => k.Priority).ThenBy(k => k.Id)
            .ToListAsync(ct);

        foreach (var kural in kurallar)
            if (KuralTutuyorMu(kural, ipAdresi ?? "", makineAdi ?? "", etkiAlani ?? ""))
                return kural.FacilityId;

        return null;
    }

    /// <summary>Yazicilari ve ag cihazlarini aktif IP araligi kurallarina gore
    /// yeniden yerlestirir; degisiklik varsa kaydeder.
    /// Donus: degisen satir sayisi.</summary>
    public static async Task<int> CihazlariYerlestirAsync(
        MerkezKontrolDbContext db, CancellationToken ct = default)
    {
        var tesisler = await db.Facilities.AsNoTracking()
            .Where(t => t.IsActive).Select(t => t.Id).ToListAsync(ct);
        if (tesisler.Count == 0) return 0;

        // Only IpRange rules take part, because printers and network devices are matched by their
        // IpAddress alone.
        var kurallar = await db.FacilityRules.AsNoTracking()
            .Where(k => k.IsActive && k.RuleType == FacilityRuleType.IpRange && tesisler.Contains(k.FacilityId))
            .OrderBy(k => k.Priority).ThenBy(k => k.Id)
            .ToListAsync(ct);
        if (kurallar.Count == 0) return 0;

        // -1 means no rule matched. The loops assign only results >= 0, so unmatched devices keep
        // their current facility.
        int ESlesen(string? ip) =>
            kurallar.FirstOrDefault(k => IpAraligindaMi(ip, k.Value))
                   ?.FacilityId ?? -1;

        int degisen = 0;

        // Printers and network devices are loaded with tracking, so the assignments below are
        // picked up by the single SaveChangesAsync call.
        foreach (var pr in await db.Printers.ToListAsync(ct))
        {
            var o = ESlesen(pr.IpAddress);
            if (o >= 0 && pr.FacilityId != o) { pr.FacilityId = o; degisen++; }
        }
        foreach (var nd in await db.NetworkDevices.ToListAsync(ct))
        {
            var o = ESlesen(nd.IpAddress);
            if (o >= 0 && nd.FacilityId != o) { nd.FacilityId = o; degisen++; }
        }

        if (degisen > 0)
            await db.SaveChangesAsync(ct);

        return degisen;
    }

    /// <summary>Iki CIDR araligi ortusuyor mu ("ip/bits" -> [alt..ust] IPv4).
    /// Cozulemeyen aralikta false.</summary>
    public static bool AraliklarCakisiyorMu(string cidr1, string cidr2)
    {
        if (!AraligiCoz(cidr1, out var b1, out var s1)) return false;
        if (!AraligiCoz(cidr2, out var b2, out var s2)) return false;
        return b1 <= s2 && b2 <= s1;
    }

    /// <summary>"ip/bits" -> [bas, son] IPv4 degeri. Parse basarisizsa false.</summary>
    private static bool AraligiCoz(string cidr, out uint bas, out uint son)
    {
        bas = son = 0;
        if (string.IsNullOrWhiteSpace(cidr)) return false;
        var parcalar = cidr.Split('/');
        if (parcalar.Length != 2) return false;
        if (!IPAddress.TryParse(parcalar[0].Trim(), out var ip)) return false;
        if (!int.TryParse(parcalar[1].Trim(), out var bits) || bits is < 0 or > 32) return false;
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;

        var b = ip.GetAddressBytes();
        var ipv = ((uint) b[0] << 24) | ((uint) b[1] << 16) | ((uint) b[2] << 8) | b[3];
        var maske = bits == 0 ? 0u : 0xFFFFFFFFu << (32 - bits);
        bas = ipv & maske;
        son = bas | ~maske;
        return true;
    }

    /// <summary>Tek bir kuralin verilen IP / makine adi / etki alanina
    /// uyup uymadigini soyler.</summary>
    public static bool KuralTutuyorMu(FacilityRuleEntity kural, string? ipAdresi, string? makineAdi, string? etkiAlani)
    {
        // A rule with an empty or blank Value never matches anything.
        var deger = (kural.Value ?? "").Trim();
        if (deger.Length == 0) return false;

        // AdPath matches on a case-insensitive substring, Domain needs an exact trimmed match
        // ignoring case, and unknown rule types never match.
        return kural.RuleType switch
        {
            FacilityRuleType.IpRange     => IpAraligindaMi(ipAdresi, deger),
            FacilityRuleType.MachineName => KalipEslesiyorMu(makineAdi, deger),
            FacilityRuleType.AdPath      => !string.IsNullOrWhiteSpace(etkiAlani)
                                            && etkiAlani.Contains(deger, StringComparison.OrdinalIgnoreCase),
            FacilityRuleType.Domain      => string.Equals((etkiAlani ?? "").Trim(), deger, StringComparison.OrdinalIgnoreCase),
            _                            => false,
        };
    }

    /// <summary>* joker karakterli basit eslestirme. "PC-BINA3-*" gibi kaliplar icin.
    /// Joker yoksa tam esittir.</summary>
    public static bool KalipEslesiyorMu(string? metin, string kalip)
    {
        // Empty text fails even against a lone "*" pattern.
        if (string.IsNullOrEmpty(metin)) return false;
        metin = metin.ToLowerInvariant();
        kalip = kalip.ToLowerInvariant();

        if (!kalip.Contains('*')) return metin == kalip;

        // "a*b*c" -> parcalar metinde sirayla aranir
        var parcalar = kalip.Split('*');
        // baslangic is where the next fragment search begins. It moves past each fragment found,
        // so fragments must appear in pattern order.
        var baslangic = 0;
        for (int i = 0; i < parcalar.Length; i++)
        {
            var parca = parcalar[i];
            if (parca.Length == 0) continue;

            // Only the first fragment is anchored to the start. An empty first fragment, as in
            // "*abc", leaves the start free.
            if (i == 0)
            {
                if (!metin.StartsWith(parca, StringComparison.Ordinal)) return false;
                baslangic = parca.Length;
            }
            else
            {
                var idx = metin.IndexOf(parca, baslangic, StringComparison.Ordinal);
                if (idx < 0) return false;
                baslangic = idx + parca.Length;
            }
        }

        // The last fragment must also end the text. For example, "a*b" matches "axb" (starts with
        // a, b found at 2, ends with b) but not "axbc".
        var son = parcalar[^1];
        if (son.Length > 0 && !metin.EndsWith(son, StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>"192.168.1.0/24" gibi CIDR'e veya tek "192.168.1.50" IP'ye karsi.
    /// ipAdresi virgul/noktalı virgul ile ayrilmis birden fazla adres de olabilir —
    /// hepsi denenir, biri tutarsa true.</summary>
    public static bool IpAraligindaMi(string? ipAdresi, string cidr)
    {
        if (string.IsNullOrWhiteSpace(ipAdresi)) return false;
        var adaylar = ipAdresi.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var aday in adaylar)
        {
            // Unparseable candidates are skipped rather than failing the whole string.
            if (!IPAddress.TryParse(aday.Trim(), out var ip)) continue;
            if (ip.AddressFamily != AddressFamily.InterNetwork) continue; // IPv6 simdilik yok
            if (TekIpAraliktaMi(ip, cidr)) return true;
        }
        return false;
    }

    /// <summary>Panelden elle yazilan bir CIDR ya da tek IPv4 adresi gecerli mi.</summary>
    public static bool CidrGecerliMi(string cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr)) return false;
        var parcalar = cidr.Split('/');
        // Unlike AraligiCoz, a bare address with no "/" is accepted as valid.
        if (parcalar.Length > 2) return false;
        if (!IPAddress.TryParse(parcalar[0].Trim(), out var ip)) return false;
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        if (parcalar.Length == 1) return true;
        return int.TryParse(parcalar[1].Trim(), out var bits) && bits >= 0 && bits <= 32;
    }

    private static bool TekIpAraliktaMi(IPAddress ip, string cidr)
    {
        // With no "/bits" part, bits stays 32, so a bare address rule matches only that exact IPv4
        // address.
        var parcalar = cidr.Split('/');
        if (!IPAddress.TryParse(parcalar[0].Trim(), out var ag)) return false;
        if (ag.AddressFamily != AddressFamily.InterNetwork) return false;

        int bits = 32;
        if (parcalar.Length > 1 && (!int.TryParse(parcalar[1].Trim(), out bits) || bits < 0 || bits > 32))
            return false;

        var ipBytes = ip.GetAddressBytes();
        var agBytes = ag.GetAddressBytes();

        // GetAddressBytes is big-endian. Reversing it makes BitConverter, on a little-endian
        // machine, put the first octet in the high byte.
        var ipInt = BitConverter.ToUInt32(ipBytes.Reverse().ToArray(), 0);
        var agInt = BitConverter.ToUInt32(agBytes.Reverse().ToArray(), 0);

        if (bits == 0) return true; // /0 = her sey

        // For bits 24: 1u<<8 = 256, minus 1 = 0xFF, and its complement 0xFFFFFF00 keeps the
        // network part of both values.
        var maske = bits == 32 ? 0xFFFFFFFFu : ~((1u << (32 - bits)) - 1);
        return (ipInt & maske) == (agInt & maske);
    }
}
