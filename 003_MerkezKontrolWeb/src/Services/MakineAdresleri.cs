/*
 * Loads the agent address book from the server into two case-insensitive maps and answers IP
 * lookups from it. DefteriAl starts a new load when none exists or the last one started over two
 * minutes ago, and callers share that task; _hazir keeps the last finished book for the
 * synchronous IpHazir and Eslesir. Tazele only clears the task, so synchronous lookups keep using
 * the old book until the next load ends.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

/// <summary>Envanterdeki makinelerin IP adreslerini bir kez çekip AgentId'ye
/// ve makine adına göre çözer; defter iki dakika taze sayılır.</summary>
public sealed class MakineAdresleri
{
    private readonly ServerApiClient _api;
    private Task<Defter>? _yukleme;
    private Defter? _hazir;
    private DateTime _yuklemeZamani = DateTime.MinValue;
    private static readonly TimeSpan Tazelik = TimeSpan.FromMinutes(2);

    public MakineAdresleri(ServerApiClient api) { _api = api; }

    private Task<Defter> DefteriAl()
    {
        // The timestamp is set when loading starts, not when it ends, so a slow load still counts
        // toward the two minutes.
        if (_yukleme is null || DateTime.UtcNow - _yuklemeZamani > Tazelik)
        {
            _yuklemeZamani = DateTime.UtcNow;
            _yukleme = Yukle();
        }
        return _yukleme;
    }

    private async Task<Defter> Yukle()
    {
        var defter = new Defter();
        try
        {
            // A null body becomes an empty list; any fetch or parse error leaves an empty book,
            // which still replaces _hazir.
            var satirlar = await _api.Create().GetFromJsonAsync<List<Satir>>("api/Agents/adres-defteri") ?? new();
            var catisan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in satirlar)
            {
                if (string.IsNullOrWhiteSpace(s.IpAddress)) continue;
                // For a repeated AgentId the last row's IP wins.
                if (!string.IsNullOrWhiteSpace(s.AgentId)) defter.IdyeGore[s.AgentId] = s.IpAddress;
                // Two rows named PC1 and pc1 clash under the case-insensitive comparer, so that
                // name is removed after the loop and name lookups for it return empty.
                if (!string.IsNullOrWhiteSpace(s.MachineName) && !defter.AdaGore.TryAdd(s.MachineName, s.IpAddress))
                    catisan.Add(s.MachineName); // aynı ad iki makinede → ada göre eşleme yapma
            }
            foreach (var c in catisan) defter.AdaGore.Remove(c);
        }
        catch { /* erişilemezse boş defter */ }
        _hazir = defter;
        return defter;
    }

    public async Task<string> AdlaAsync(string? makineAdi)
    {
        if (string.IsNullOrWhiteSpace(makineAdi)) return "";
        var d = await DefteriAl();
        return d.AdaGore.TryGetValue(makineAdi.Trim(), out var ip) ? ip : "";
    }

    public async Task<string> IdyleAsync(string? agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId)) return "";
        var d = await DefteriAl();
        return d.IdyeGore.TryGetValue(agentId.Trim(), out var ip) ? ip : "";
    }

    /// <summary>Önce AgentId ile, bulunamazsa makine adıyla çözer.</summary>
    public async Task<string> CozAsync(string agentId, string? makineAdi)
    {
        // The name is tried only when the AgentId yields no IP, for instance when no row carried
        // that AgentId.
        var ip = await IdyleAsync(agentId);
        return string.IsNullOrEmpty(ip) ? await AdlaAsync(makineAdi) : ip;
    }

    /// <summary>Defter en az bir kez yüklendi mi.</summary>
    public bool Hazir => _hazir is not null;

    public string IpHazir(string? agentId, string? makineAdi)
    {
        var d = _hazir;
        if (d is null) return "";
        if (!string.IsNullOrWhiteSpace(agentId) && d.IdyeGore.TryGetValue(agentId.Trim(), out var ipId)) return ipId;
        if (!string.IsNullOrWhiteSpace(makineAdi) && d.AdaGore.TryGetValue(makineAdi.Trim(), out var ip)) return ip;
        return "";
    }

    /// <summary>Makine adı ya da yüklü defterdeki IP <paramref name="aranan"/>
    /// metnini içeriyor mu; defter henüz yoksa yüklemeyi başlatır, beklemez.</summary>
    public bool Eslesir(string? agentId, string? makineAdi, string? aranan)
    {
        if (string.IsNullOrWhiteSpace(aranan)) return true;
        // The load is started but not awaited, so early calls match by machine name only until the
        // book arrives.
        if (_hazir is null) { DefteriAl(); }
        var q = aranan.Trim();
        if (!string.IsNullOrWhiteSpace(makineAdi) && AramaMetni.Icerir(makineAdi, q)) return true;
        var ip = IpHazir(agentId, makineAdi);
        return ip.Length > 0 && AramaMetni.Icerir(ip, q);
    }

    /// <summary>Defterin bir sonraki istekte yeniden yüklenmesini sağlar.</summary>
    public void Tazele() { _yukleme = null; }

    private sealed record Satir(string? AgentId, string? MachineName, string? IpAddress);

    private sealed class Defter
    {
        public Dictionary<string, string> IdyeGore { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> AdaGore { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
