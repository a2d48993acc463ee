/*
 * Loads the network map data a user may see, builds the topology with AgTopolojisi.Kur, and
 * answers switch panel and device search requests from that one snapshot. YukleAsync must run
 * first: its Veri result is the shared state that Cozucu, Panel and BulAsync read and never
 * reload. AjanlarAsync supplies the agent table that Cozucu turns into a MAC resolver, and that
 * resolver is then handed to Panel. All rows are read with AsNoTracking, so nothing here writes
 * back to the database.
 */
namespace MerkezKontrol.Server.Services;

using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Ağ haritası ve anahtar paneli için verileri yükler, <see cref="AgTopolojisi.Kur"/> ile
/// haritayı kurar ve aygıt aramasını yapar. Kapsam, <see cref="YukleAsync"/>'e verilen
/// kullanıcının izinli tesislerinden gelir.
/// </summary>
public sealed class AgHaritaServisi(MerkezKontrol.Server.Data.MerkezKontrolDbContext db,
    KapsamServisi kapsam)
{
    /// <summary>
    /// Snapshot passed between the service's calls: the init-only lists hold raw rows, while Harita
    /// and Dugumler are set by YukleAsync after the map is built, with Dugumler keyed by node Id.
    /// </summary>
    public sealed class Veri
    {
        /// <summary>
        /// Null means no facility limit; Cozucu and BulAsync check it again to decide whether an
        /// agent's user name may be shown or matched.
        /// </summary>
        public List<int>? Izinli { get; init; }
        public List<NetworkDeviceEntity> Cihazlar { get; init; } = [];
        public List<PrinterEntity> Yazicilar { get; init; } = [];
        public List<AgSwitchKimligiEntity> Kimlikler { get; init; } = [];
        public List<AgBaglantisiEntity> Baglantilar { get; init; } = [];
        public List<SwitchPortMappingEntity> Eslesmeler { get; init; } = [];
        public List<AgElleBaglantiEntity> Elle { get; init; } = [];
        /// <summary>
        /// Keyed by each saved position's Anahtar; a duplicate Anahtar in the table makes
        /// ToDictionary throw while loading.
        /// </summary>
        public Dictionary<string, (double X, double Y)> Konumlar { get; init; } = [];

        public AgTopolojiDto Harita { get; set; } = new();
        public Dictionary<string, AgDugumDto> Dugumler { get; set; } = [];
    }

    /// <summary>
    /// Harita verisini kullanıcının izinli tesisleriyle ve isteğe bağlı tek bir tesisle
    /// süzerek yükler. <c>null</c> izin listesi = sınır yok.
    /// </summary>
    public async Task<Veri> YukleAsync(string kullanici, int? tesisId = null, CancellationToken ct = default)
    {
        var izinli = await kapsam.IzinliTesislerAsync(kullanici, ct);

        var cihazSorgusu = db.NetworkDevices.AsNoTracking().AsQueryable();
        var yaziciSorgusu = db.Printers.AsNoTracking().AsQueryable();
        if (izinli != null)
        {
            // When the list is limited, devices and printers without a FacilityId are left out;
            // with a null list they are kept.
            cihazSorgusu = cihazSorgusu.Where(d => d.FacilityId != null && izinli.Contains(d.FacilityId.Value));
            yaziciSorgusu = yaziciSorgusu.Where(y => y.FacilityId != null && izinli.Contains(y.FacilityId.Value));
        }
        // Both filters combine, so a tesisId outside the permitted list yields empty device and
        // printer lists.
        if (tesisId is { } tId)
        {
            cihazSorgusu = cihazSorgusu.Where(d => d.FacilityId == tId);
            yaziciSorgusu = yaziciSorgusu.Where(y => y.FacilityId == tId);
        }

        var cihazlar = await cihazSorgusu.ToListAsync(ct);
        var ipler = cihazlar.Select(c => c.IpAddress).Where(ip => !string.IsNullOrEmpty(ip)).Distinct().ToList();

        // Manual links and saved positions are not filtered by scope; manual links are pruned just
        // below, and ordering them by Id keeps their order stable.
        var veri = new Veri
        {
            Izinli = izinli,
            Cihazlar = cihazlar,
            Yazicilar = await yaziciSorgusu.ToListAsync(ct),
            Kimlikler = await db.AgSwitchKimlikleri.AsNoTracking()
                .Where(k => ipler.Contains(k.SwitchIp)).ToListAsync(ct),
            Baglantilar = await db.AgBaglantilari.AsNoTracking()
                .Where(b => ipler.Contains(b.SwitchIp)).ToListAsync(ct),
            Eslesmeler = await db.SwitchPortMappings.AsNoTracking()
                .Where(m => ipler.Contains(m.SwitchIp)).ToListAsync(ct),
            Elle = await db.AgElleBaglantilari.AsNoTracking().OrderBy(e => e.Id).ToListAsync(ct),
            Konumlar = (await db.AgHaritaKonumlari.AsNoTracking().ToListAsync(ct)).ToDictionary(k => k.Anahtar, k => (k.X, k.Y)),
        };
        var cihazIdleri = cihazlar.Select(c => $"c:{c.Id}").ToHashSet();
        // Ids without the "c:" prefix always pass; ids with it must belong to a loaded device.
        bool Gecerli(string id) => !id.StartsWith("c:") || cihazIdleri.Contains(id);
        // A manual link is kept only if both ends pass and at least one end is a loaded device:
        // with c:1 and c:2 loaded, c:1–x stays, c:1–c:9 is removed, and x–y is removed.
        veri.Elle.RemoveAll(e => !Gecerli(e.ADugum) || !Gecerli(e.BDugum)
                              || (!cihazIdleri.Contains(e.ADugum) && !cihazIdleri.Contains(e.BDugum)));

        // Mapping rows are reduced to the PortSatiri shape that Kur takes.
        var portlar = veri.Eslesmeler
            .Select(m => new AgTopolojisi.PortSatiri(
                m.SwitchIp, m.PortIndex, m.PortName, m.MacAddress, m.PortStatus, m.PortSpeed))
            .ToList();

        veri.Harita = AgTopolojisi.Kur(
            veri.Cihazlar, veri.Yazicilar, veri.Kimlikler, veri.Baglantilar,
            portlar, veri.Elle, veri.Konumlar);
        // Throws if Kur returns two nodes with the same Id.
        veri.Dugumler = veri.Harita.Dugumler.ToDictionary(d => d.Id);

        // Düğümü kalmayan grubun kaydedilmiş yeri haritadan atılır.
        var gruplar = veri.Harita.Dugumler
            .Select(d => AgHaritaAnahtari.Grup(d.TesisId, d.Grup))
            .Where(g => g.Length > 0).ToHashSet();
        // Keys are copied with ToList before removal, because changing the dictionary while
        // enumerating Keys would throw; an empty group key is never in gruplar, so it is always
        // removed.
        foreach (var anahtar in veri.Harita.GrupKonumlari.Keys.Where(k => !gruplar.Contains(k)).ToList())
            veri.Harita.GrupKonumlari.Remove(anahtar);

        return veri;
    }

    /// <summary>
    /// Etkin ve MAC'i bilinen ajanları sade MAC'e göre döndürür; aynı MAC'te ilki kalır.
    /// </summary>
    public async Task<Dictionary<string, AjanOzeti>> AjanlarAsync(CancellationToken ct)
    {
        var ajanlar = await db.Agents.AsNoTracking()
            .Where(a => a.IsActive && a.MacAddress != "")
            .Select(a => new { a.AgentId, a.MachineName, a.IpAddress, a.MacAddress, a.ActiveUser, a.FacilityId, a.Status })
            .ToListAsync(ct);

        var sonuc = new Dictionary<string, AjanOzeti>();
        foreach (var a in ajanlar)
        {
            var mac = AgTopolojisi.MacSade(a.MacAddress);
            if (mac.Length == 0) continue;
            // Agents whose MAC reduces to an empty form are skipped; with no OrderBy, which
            // duplicate wins follows the order the query returns, and Status other than 0 counts
            // as online.
            sonuc.TryAdd(mac, new AjanOzeti(a.AgentId, a.MachineName, a.IpAddress,
                a.MacAddress, a.ActiveUser, a.FacilityId, a.Status != 0));
        }
        return sonuc;
    }

    /// <summary>MAC'e hangi aygıtın oturduğunu çözer: önce ajan, sonra yazıcı, sonra ağ cihazı.</summary>
    public AgPortPaneli.MacCozucu Cozucu(Veri veri, Dictionary<string, AjanOzeti> ajanlar)
    {
        // The lookups are built once so the returned delegate does only dictionary reads; keys are
        // MacSade output, so callers must pass MACs already in that form to get a match.
        var yazicilar = new Dictionary<string, PrinterEntity>();
        foreach (var y in veri.Yazicilar)
        {
            var mac = AgTopolojisi.MacSade(y.MacAddress);
            if (mac.Length > 0) yazicilar.TryAdd(mac, y);
        }
        var cihazlar = new Dictionary<string, NetworkDeviceEntity>();
        foreach (var c in veri.Cihazlar)
        {
            var mac = AgTopolojisi.MacSade(c.MacAddress);
            if (mac.Length > 0) cihazlar.TryAdd(mac, c);
        }

        return mac =>
        {
            if (ajanlar.TryGetValue(mac, out var ajan))
            {
                // An agent outside the permitted facilities, or with no facility while a limit
                // applies, is still shown by name, IP and status, but its AgentId and user are
                // blanked.
                var izinliMi = veri.Izinli == null
                    || (ajan.TesisId is { } t && veri.Izinli.Contains(t));
                return new AgPortCihazDto
                {
                    Ad = ajan.Ad, Ip = ajan.Ip, Tur = "bilgisayar", Cevrimici = ajan.Cevrimici,
                    AgentId = izinliMi ? ajan.AgentId : "",
                    Kullanici = izinliMi ? ajan.Kullanici : "",
                };
            }
            if (yazicilar.TryGetValue(mac, out var yazici))
                return new AgPortCihazDto
                {
                    Ad = string.IsNullOrWhiteSpace(yazici.Name) ? yazici.IpAddress : yazici.Name,
                    Ip = yazici.IpAddress, Tur = "yazici", Cevrimici = yazici.IsOnline,
                };
            if (cihazlar.TryGetValue(mac, out var cihaz))
                return new AgPortCihazDto
                {
                    Ad = string.IsNullOrWhiteSpace(cihaz.Name) ? cihaz.IpAddress : cihaz.Name,
                    Ip = cihaz.IpAddress, Tur = "ag", Cevrimici = cihaz.IsOnline,
                };
            // Null tells the caller no known device sits on that MAC.
            return null;
        };
    }

    /// <summary>
    /// Anahtar paneli: o IP'li cihazın portları, eşleştirme kayıtları, bağlantıları ve
    /// haritadaki kenarlarıyla birlikte. Cihaz yüklenen veride yoksa <c>null</c>.
    /// </summary>
    public AgSwitchPanelDto? Panel(Veri veri, string ip, AgPortPaneli.MacCozucu coz)
    {
        // If several loaded devices share the IP, the first one wins.
        var c = veri.Cihazlar.FirstOrDefault(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
        if (c == null) return null;
        var dugumId = $"c:{c.Id}";
        // The node may be missing from the map, in which case Kur gets null; only this switch's
        // mappings and links are passed.
        return AgPortPaneli.Kur(c, dugumId,
            veri.Dugumler.GetValueOrDefault(dugumId),
            veri.Eslesmeler.Where(m => string.Equals(m.SwitchIp, ip, StringComparison.OrdinalIgnoreCase)),
            veri.Baglantilar.Where(b => string.Equals(b.SwitchIp, ip, StringComparison.OrdinalIgnoreCase)),
            veri.Harita.Kenarlar, veri.Dugumler, coz);
    }

    /// <summary>
    /// Aygıt arama: yazıcı, ağ cihazı ve bilgisayarlar ad, IP veya MAC ile aranır;
    /// her bulunanın bağlı olduğu anahtar portu eklenir. Anahtar portu bulunamayanlar
    /// sonuçta yer almaz. MAC'ler ayraçlarından arındırılarak karşılaştırılır.
    /// </summary>
    public async Task<List<AgBulDto>> BulAsync(Veri veri, string? ara, CancellationToken ct)
    {
        var sonuc = new List<AgBulDto>();
        // Blank search text returns an empty list without querying agents.
        if (string.IsNullOrWhiteSpace(ara)) return sonuc;

        // Maps a switch IP to its device, keeping the first device per IP; the default string
        // comparer makes this lookup case-sensitive.
        var ipCihaz = new Dictionary<string, NetworkDeviceEntity>();
        foreach (var c in veri.Cihazlar)
            if (!string.IsNullOrEmpty(c.IpAddress)) ipCihaz.TryAdd(c.IpAddress, c);
        // Only the first mapping per plain MAC is kept, so a MAC seen on several ports resolves to
        // one port.
        var macPort = new Dictionary<string, SwitchPortMappingEntity>();
        foreach (var m in veri.Eslesmeler.Where(m => !string.IsNullOrEmpty(m.MacAddress)))
        {
            var mac = AgTopolojisi.MacSade(m.MacAddress);
            if (mac.Length > 0) macPort.TryAdd(mac, m);
        }

        void Ekle(AgBulDto b, SwitchPortMappingEntity m)
        {
            // If the port's switch is not a loaded device, no switch fields are set and the result
            // is dropped at the end.
            if (!ipCihaz.TryGetValue(m.SwitchIp, out var sw)) return;
            b.SwitchIp = m.SwitchIp;
            b.DugumId = $"c:{sw.Id}";
            // Prefers the map node's name, then the device name, then its IP.
            b.SwitchAd = veri.Dugumler.GetValueOrDefault(b.DugumId)?.Ad
                         ?? (string.IsNullOrWhiteSpace(sw.Name) ? sw.IpAddress : sw.Name);
            b.PortNo = m.PortIndex;
            b.Port = AgPortPaneli.Kisa(m.PortName);
            b.Vlan = m.VlanId;
            b.Hiz = m.PortSpeed;
        }
        void Bul(AgBulDto b, string mac)
        {
            // Every match is added first; switch fields are attached only if its MAC sits on a
            // known port.
            sonuc.Add(b);
            if (macPort.TryGetValue(AgTopolojisi.MacSade(mac), out var m)) Ekle(b, m);
        }
        bool Eslesir(params string?[] alanlar)
            => AramaMetni.Eslesir(ara, alanlar);

        foreach (var y in veri.Yazicilar)
            if (Eslesir(y.Name, y.IpAddress, y.MacAddress, y.Model))
                Bul(new AgBulDto { Ad = y.Name, Ip = y.IpAddress, Model = y.Model, Tur = "yazici" }, y.MacAddress);
        foreach (var c in veri.Cihazlar)
        {
            // Omurga düğümü olan cihazlar aramada atlanır.
            if (veri.Dugumler.TryGetValue($"c:{c.Id}", out var dugum) && dugum.Omurga) continue;
            if (Eslesir(c.Name, c.IpAddress, c.MacAddress, c.Model))
                Bul(new AgBulDto { Ad = c.Name, Ip = c.IpAddress, Model = c.Model, Tur = "ag" }, c.MacAddress);
        }

        // Agents are read fresh here instead of through AjanlarAsync and are not filtered by
        // facility, so any active agent can be found by name, IP or MAC.
        var ajanlar = await db.Agents.AsNoTracking()
            .Where(a => a.IsActive && a.MacAddress != "")
            .Select(a => new { a.AgentId, a.MachineName, a.IpAddress, a.MacAddress, a.ActiveUser, a.FacilityId })
            .ToListAsync(ct);
        foreach (var a in ajanlar)
        {
            // The active user is matched only for agents inside the user's facilities, as in the resolver.
            var izinliMi = veri.Izinli == null
                || (a.FacilityId is { } t && veri.Izinli.Contains(t));
            if (Eslesir(a.MachineName, a.IpAddress, a.MacAddress, izinliMi ? a.ActiveUser : null))
                Bul(new AgBulDto { Ad = a.MachineName, Ip = a.IpAddress, Mac = a.MacAddress, Tur = "bilgisayar" }, a.MacAddress);
        }

        // Aranan metin de portların MAC'leri de ayraçlarından arındırılıp karşılaştırılır:
        // "a4:c1" portun MAC'i "a4c1.0012.3456" ile ancak böyle eşleşir.
        var aranMac = AgTopolojisi.MacSade(ara);
        // The search is a substring match on plain MACs; each hit becomes a "port" result, and Bul
        // then attaches that same port because its key matches.
        if (aranMac.Length > 0)
            foreach (var x in macPort.Where(x => x.Key.Contains(aranMac)))
                Bul(new AgBulDto { Ad = x.Value.MacAddress, Mac = x.Value.MacAddress, Tur = "port" }, x.Value.MacAddress);

        // Results without a switch port are dropped and the rest are sorted by name; one item can
        // appear more than once, for example as a printer and as a port hit.
        return sonuc.Where(b => b.SwitchIp.Length > 0).OrderBy(b => b.Ad).ToList();
    }

    /// <summary>
    /// Mac keeps the MAC exactly as stored, while AjanlarAsync keys the dictionary by its plain
    /// form.
    /// </summary>
    public sealed record AjanOzeti(string AgentId, string Ad, string Ip, string Mac,
        string Kullanici, int? TesisId, bool Cevrimici);
}
