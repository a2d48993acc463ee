/*
 * Turns raw LLDP and CDP neighbour tables read from switches into Komsu rows, and builds a network
 * map DTO from registered devices, printers, switch scan records, stored neighbour and MAC link
 * rows, port MAC rows and manual links. Kur is the entry point for the map. It indexes devices by
 * IP, MAC and short name, and resolves each LLDP/CDP row to a node. It then pairs the two reported
 * halves of each cable into one edge and infers further estimated edges and segment nodes from MAC
 * tables. Next it attaches endpoints by MAC and applies manual links last so they override
 * inference. Finally it merges parallel edges per node pair. The helpers Temiz, MacSade, PortEs,
 * AdAnahtari and Cift define the normalisation that every lookup and pairing step relies on, so
 * changing one changes how rows match across the whole build.
 */
using System.Text;
using System.Text.RegularExpressions;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// LLDP/CDP komşu tablolarını çözer ve kayıtlı bağlantılardan ağ topolojisi haritasını kurar.
/// </summary>
public static class AgTopolojisi
{
    /// <summary>Bir switch'in LLDP/CDP tablosundan çıkan tek bir komşu.</summary>
    public sealed record Komsu(
        int IfIndex, string Kaynak, string Ad, string Port,
        string Kimlik, string Ip, string Tanim, string Tur);

    /// <summary>
    /// Holds LLDP columns keyed by the index suffix of each remote-table row. LldpKomsulari reads
    /// the last two dot-separated parts of a key as local port and remote index, so every
    /// dictionary describing the same neighbour must use the same full key for its values to be
    /// joined.
    /// </summary>
    public sealed class LldpVerisi
    {
        public Dictionary<string, string> SistemAdi { get; init; } = new();
        public Dictionary<string, string> SistemTanim { get; init; } = new();
        public Dictionary<string, string> PortTanim { get; init; } = new();
        public Dictionary<string, string> SasiAltTur { get; init; } = new();
        public Dictionary<string, string> PortAltTur { get; init; } = new();
        /// <summary>
        /// Chassis ID, port ID and capability values stay raw bytes because LldpKomsulari decides
        /// per row whether to show them as text, hex or an IPv4 address.
        /// </summary>
        public Dictionary<string, byte[]> SasiId { get; init; } = new();
        public Dictionary<string, byte[]> PortId { get; init; } = new();
        public Dictionary<string, byte[]> Yetenek { get; init; } = new();
        /// <summary>
        /// Each entry is a management-address index string, not a value; the address itself is read
        /// back out of the index parts.
        /// </summary>
        public List<string> YonetimAdresleri { get; init; } = new();
        /// <summary>Yerel portun kimliği (anahtar yerel port numarası).</summary>
        public Dictionary<string, string> YerelPortId { get; init; } = new();
        /// <summary>
        /// Keyed by the local port number as text, like YerelPortId; YerelPortCoz tries it only
        /// after the port ID.
        /// </summary>
        public Dictionary<string, string> YerelPortTanim { get; init; } = new();
    }

    public sealed class CdpVerisi
    {
        /// <summary>
        /// CDP dictionaries share keys of the form ifIndex.deviceIndex; CihazId drives the loop in
        /// CdpKomsulari, so a neighbour absent from it is never emitted.
        /// </summary>
        public Dictionary<string, string> CihazId { get; init; } = new();
        public Dictionary<string, string> CihazPort { get; init; } = new();
        public Dictionary<string, string> Platform { get; init; } = new();
        /// <summary>
        /// Only a four-byte address becomes an IP; any other length gives an empty IP.
        /// </summary>
        public Dictionary<string, byte[]> Adres { get; init; } = new();
        public Dictionary<string, byte[]> Yetenek { get; init; } = new();
    }

    /// <summary>Switch'in port tablosundaki tek bir MAC satırı.</summary>
    public sealed record PortSatiri(string SwitchIp, int KopruPortu, string PortAdi, string Mac, string Durum, string Hiz);

    /// <summary>Bir bağlantının tek bir switch'ten görülen yarısı.</summary>
    private sealed record Yarim(
        string Kimden, string KimdenPort, string Kime, string KimePort,
        string Hiz, string Durum, long Hata, string Kaynak, bool Tahmini);

    /// <summary>
    /// Collects one row per (local port, remote index) pair from the union of four tables and reads
    /// the management address table separately. It then builds each neighbour from the first full
    /// key seen for that pair.
    /// </summary>
    public static List<Komsu> LldpKomsulari(
        LldpVerisi v, IReadOnlyDictionary<string, string> ifName, IReadOnlyDictionary<string, string> ifDescr)
    {
        var satirlar = new HashSet<(int Kopru, string Kod)>();
        var kodTamSoneki = new Dictionary<(int, string), string>();
        // Keys are taken in the order SistemAdi, SasiId, PortId, PortTanim, and the HashSet drops
        // later keys with the same pair, so lookups for a row always use the earliest key. A key
        // with fewer than three parts or a non-numeric local port is skipped.
        foreach (var anahtar in v.SistemAdi.Keys.Concat(v.SasiId.Keys).Concat(v.PortId.Keys).Concat(v.PortTanim.Keys))
        {
            var parca = anahtar.Split('.');
            if (parca.Length < 3 || !int.TryParse(parca[^2], out var kopru)) continue;
            var kod = parca[^1];
            if (!satirlar.Add((kopru, kod))) continue;
            kodTamSoneki[(kopru, kod)] = anahtar;
        }

        var yonetim = new Dictionary<(int Kopru, string Kod), string>();
        foreach (var a in v.YonetimAdresleri)
        {
            // LldpRemManAddrTable: timeMark.localPort.index.addrSubtype.addrLength.addr...
            var parca = a.Split('.');
            // Only entries of at least eight parts whose address subtype part is "1" are used, and
            // the last four parts form the address. Example: "0.5.3.1.4.10.0.0.1" gives key (5,
            // "3") and IP 10.0.0.1.
            if (parca.Length < 8 || parca[3] != "1") continue;
            if (!int.TryParse(parca[1], out var kopru)) continue;
            var ip = string.Join('.', parca[^4..]);
            // The unspecified address is dropped, and TryAdd keeps the first address when a
            // neighbour lists several.
            if (System.Net.IPAddress.TryParse(ip, out _) && ip != "0.0.0.0")
                yonetim.TryAdd((kopru, parca[2]), ip);
        }

        var liste = new List<Komsu>();
        foreach (var (kopru, kod) in satirlar)
        {
            var anahtar = kodTamSoneki[(kopru, kod)];
            var sistemAdi = Temiz(v.SistemAdi.GetValueOrDefault(anahtar, ""));
            var sasiAlt = v.SasiAltTur.GetValueOrDefault(anahtar, "");
            var sasiId = v.SasiId.GetValueOrDefault(anahtar) ?? Array.Empty<byte>();
            var ip = yonetim.GetValueOrDefault((kopru, kod), "");
            string kimlik;
            // A chassis ID with subtype "5", exactly five bytes and first byte 1 is rendered as
            // the IPv4 address in bytes 1 to 4. That address is used only when the management
            // table gave no IP, and the identity stays empty because it is not a MAC.
            if (sasiAlt == "5" && sasiId.Length == 5 && sasiId[0] == 1)
            {
                kimlik = "";
                if (ip.Length == 0) ip = $"{sasiId[1]}.{sasiId[2]}.{sasiId[3]}.{sasiId[4]}";
            }
            else if (sasiId.Length == 6 && (sasiAlt == "4" || !Yazilabilir(sasiId)))
            {
                // Six bytes with subtype "4", or six non-printable bytes, become a 12-digit hex
                // string so MacSade can later match it against registered MACs.
                kimlik = Convert.ToHexString(sasiId);
            }
            else
            {
                // Any other chassis ID is shown as ASCII when printable, otherwise as hex, then
                // cleaned.
                kimlik = Temiz(Metin(sasiId));
            }

            var portAlt = v.PortAltTur.GetValueOrDefault(anahtar, "");
            var portId = v.PortId.GetValueOrDefault(anahtar) ?? Array.Empty<byte>();
            var portTanim = Temiz(v.PortTanim.GetValueOrDefault(anahtar, ""));
            // Port IDs with subtype "3", or six non-printable bytes, are not treated as readable
            // names and are left empty.
            var portIcerik = portAlt == "3" || (portId.Length == 6 && !Yazilabilir(portId))
                ? "" : Temiz(Metin(portId));
            // Port kimliği boşsa ya da yalnız rakamsa ve tanım varsa tanım kullanılır.
            var port = (portIcerik.Length == 0 || portIcerik.All(char.IsDigit)) && portTanim.Length > 0 ? portTanim : portIcerik;

            // A neighbour with no name, no identity and no IP cannot be matched to anything later
            // and is dropped.
            if (sistemAdi.Length == 0 && kimlik.Length == 0 && ip.Length == 0) continue;
            liste.Add(new Komsu(
                YerelPortCoz(kopru, v, ifName, ifDescr),
                "lldp",
                Ad: sistemAdi,
                Port: port,
                Kimlik: kimlik,
                Ip: ip,
                Tanim: Temiz(v.SistemTanim.GetValueOrDefault(anahtar, "")),
                Tur: LldpTuru(v.Yetenek.GetValueOrDefault(anahtar))));
        }
        return liste;
    }

    /// <summary>
    /// LLDP'nin yerel port numarasını ifIndex'e çözer. Yerel port kimliği ya da tanımı
    /// ifName/ifDescr'daki bir değere denk geliyorsa o arayüzün ifIndex'i döner; yoksa
    /// numara olduğu gibi kullanılır.
    /// </summary>
    private static int YerelPortCoz(int lldpPort, LldpVerisi v,
        IReadOnlyDictionary<string, string> ifName, IReadOnlyDictionary<string, string> ifDescr)
    {
        // Tries the local port ID first, then its description. For each, ifName is searched before
        // ifDescr, and the first entry whose trimmed value matches case-insensitively and whose
        // key is numeric wins. Example: port 3 with ID "Gi0/3" and ifName {"10103": "Gi0/3"}
        // returns 10103.
        var anahtar = lldpPort.ToString();
        foreach (var ham in new[]
        {
            v.YerelPortId.GetValueOrDefault(anahtar, ""),
            v.YerelPortTanim.GetValueOrDefault(anahtar, "")
        })
        {
            var aranan = ham.Trim();
            if (aranan.Length == 0) continue;
            foreach (var harita in new[] { ifName, ifDescr })
                foreach (var (ifAnahtari, deger) in harita)
                    if (string.Equals(deger.Trim(), aranan, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(ifAnahtari, out var h))
                        return h;
        }
        // With no match, the LLDP port number is returned unchanged as the ifIndex.
        return lldpPort;
    }

    private static string LldpTuru(byte[]? b)
    {
        if (b is null || b.Length == 0) return "";
        // Reads only the first capability byte and tests bits in a fixed priority, so a device
        // reporting several roles gets the first that matches. Bit 0x04 gives telephone before
        // 0x10 gives access point. A byte of 0x28 has 0x08 and 0x20 set and is classed as switch,
        // while 0x08 alone is classed as router.
        var y = b[0];
        if ((y & 0x0004) != 0) return "telefon";
        if ((y & 0x0010) != 0) return "ap";
        if ((y & 0x0008) != 0 && (y & 0x0020) == 0) return "router";
        if ((y & (0x0020 | 0x0040)) != 0) return "switch";
        if ((y & 0x0008) != 0) return "router";
        if ((y & 0x0001) != 0) return "istasyon";
        return "";
    }

    private static string CdpTuru(byte[]? b)
    {
        if (b is null || b.Length == 0) return "";
        // CDP capabilities are read from the last byte; telephone wins over switch, and switch
        // wins over router. Example: 0x29 has 0x08 set and returns switch even though 0x01 is also
        // set.
        var y = b[^1];
        if ((y & 0x80) != 0) return "telefon";
        if ((y & 0x08) != 0 || (y & 0x02) != 0) return "switch";
        if ((y & 0x01) != 0) return "router";
        if ((y & 0x10) != 0) return "istasyon";
        return "";
    }

    public static List<Komsu> CdpKomsulari(CdpVerisi v)
    {
        var liste = new List<Komsu>();
        // The local ifIndex is the first index part, so CDP rows need no LLDP-style port
        // resolution.
        foreach (var (anahtar, sistemAdi) in v.CihazId)
        {
            var parca = anahtar.Split('.');
            // cdpCacheTable indeksi: ifIndex.deviceIndex.
            if (parca.Length < 1 || !int.TryParse(parca[0], out var ifIndex)) continue;
            var adres = v.Adres.GetValueOrDefault(anahtar) ?? Array.Empty<byte>();
            var ip = adres.Length == 4 ? $"{adres[0]}.{adres[1]}.{adres[2]}.{adres[3]}" : "";
            if (ip == "0.0.0.0") ip = "";
            var sistemAdiTemiz = Temiz(sistemAdi);
            // Bazı switch'ler Device ID'de sistem adıyla birlikte MAC basar: "Router(001D0F42507D)".
            var parantez = sistemAdiTemiz.IndexOf('(');
            // The suffix is cut only when "(" is not the first character and the name ends with
            // ")". So "sw1(AABB)" becomes "sw1", but "(x)" is kept whole.
            if (parantez > 0 && sistemAdiTemiz.EndsWith(')')) sistemAdiTemiz = sistemAdiTemiz[..parantez];
            var port = Temiz(v.CihazPort.GetValueOrDefault(anahtar, ""));
            var platform = Temiz(v.Platform.GetValueOrDefault(anahtar, ""));

            // Rows with neither a name nor an IP are dropped. CDP rows carry no identity, so
            // KomsuBul can match them only by IP or name.
            if (sistemAdiTemiz.Length == 0 && ip.Length == 0) continue;
            liste.Add(new Komsu(
                ifIndex, "cdp",
                Ad: sistemAdiTemiz,
                Port: port,
                Kimlik: "",
                Ip: ip,
                Tanim: platform,
                Tur: CdpTuru(v.Yetenek.GetValueOrDefault(anahtar))));
        }
        return liste;
    }

    /// <summary>
    /// True only for a non-empty array whose bytes all lie from 32 through 126.
    /// </summary>
    private static bool Yazilabilir(byte[] b) => b.Length > 0 && b.All(x => x >= 32 && x < 127);

    /// <summary>
    /// Printable bytes decode as ASCII, other non-empty arrays as uppercase hex, and an empty array
    /// gives an empty string.
    /// </summary>
    private static string Metin(byte[] b) =>
        Yazilabilir(b) ? Encoding.ASCII.GetString(b) : b.Length > 0 ? Convert.ToHexString(b) : "";

    /// <summary>Kontrol karakterlerini boşluğa çevirir, art arda boşlukları teke indirir
    /// ve metni verilen sınıra kırpar.</summary>
    public static string Temiz(string? s, int sinir = 128)
    {
        // Null or empty gives an empty string. Example: "a\tb   c " becomes "a b c". A result
        // longer than sinir is cut to its first sinir characters after trimming.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        var temiz = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        return temiz.Length <= sinir ? temiz : temiz[..sinir];
    }

    public static string MacSade(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return "";
        // Keeps only hex digits, uppercased, so "aa:bb:cc:dd:ee:ff" and "AABB.CCDD.EEFF" both give
        // "AABBCCDDEEFF". Any other length, or all zeros, yields an empty string, which callers
        // treat as no MAC.
        var saf = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        return saf.Length == 12 && saf != "000000000000" ? saf : "";
    }

    /// <summary>
    /// Orders two ids ordinally so (a, b) and (b, a) give the same tuple; every adjacency set and
    /// edge grouping keys on this.
    /// </summary>
    private static (string, string) Cift(string a, string b) =>
        string.CompareOrdinal(a, b) > 0 ? (b, a) : (a, b);

    private static string PortKisa(string p)
    {
        // Drops everything from the first " (" on, so "Gi1/0/1 (uplink)" becomes "Gi1/0/1"; a name
        // starting with " (" is kept.
        var i = p.IndexOf(" (", StringComparison.Ordinal);
        return (i > 0 ? p[..i] : p).Trim();
    }

    /// <summary>İki port adını karşılaştırır: aynıysa ya da ilk harfleri ve sondaki
    /// port numaraları tutuyorsa eş sayılır.</summary>
    public static bool PortEs(string? a, string? b)
    {
        a = PortKisa(a).Replace(" ", "").ToLowerInvariant();
        b = PortKisa(b).Replace(" ", "").ToLowerInvariant();
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        // The suffix is the trailing run that starts with a digit and continues with digits, '/',
        // '.' or ':'. Example: "gigabitethernet1/0/5" and "gi1/0/5" share "1/0/5" and both start
        // with 'g', so they match. "5" and "gi5" do not, because a bare number leaves no prefix.
        var anSon = Regex.Match(a, @"[0-9][0-9/.:]*$").Value;
        var bnSon = Regex.Match(b, @"[0-9][0-9/.:]*$").Value;
        return anSon.Length > 0
            && anSon == bnSon
            && a.Length > anSon.Length
            && b.Length > bnSon.Length
            && a[0] == b[0];
    }

    public static string AdAnahtari(string? ad)
    {
        // Lowercases and trims. An IP is returned whole so its dots are not cut; otherwise the
        // name is cut at the first dot, so "SW1.corp.local" and "sw1" share the key "sw1". A name
        // starting with a dot is kept whole.
        var temiz = (ad ?? "").Trim().ToLowerInvariant();
        if (temiz.Length == 0 || System.Net.IPAddress.TryParse(temiz, out _)) return temiz;
        var ilk = temiz.IndexOf('.');
        return ilk > 0 ? temiz[..ilk] : temiz;
    }

    private static string MacYaz(string? m)
    {
        var s = MacSade(m);
        // A valid MAC is shown as six colon-separated pairs, for example AA:BB:CC:DD:EE:FF;
        // anything else is returned as given, or as an empty string for null.
        return s.Length != 12 ? (m ?? "") : string.Join(':', Enumerable.Range(0, 6).Select(i => s.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Maps device type names case-insensitively to map types; an unlisted type becomes switch for
    /// a backbone device and diger otherwise.
    /// </summary>
    private static string CihazTuru(string? tur, bool omurga) => (tur ?? "").ToLowerInvariant() switch
    {
        "switch" => "switch",
        "router" => "router",
        "firewall" => "guvenlik",
        "accesspoint" => "ap",
        "printer" => "yazici",
        "camera" => "kamera",
        "linuxserver" or "vmwarehost" or "nas" => "sunucu",
        _ => omurga ? "switch" : "diger",
    };

    /// <summary>
    /// Empty, "unknown" and "computer" types, in any case, are not drawn as their own leaf nodes.
    /// </summary>
    private static bool YaprakOlarakCizilir(string? tur) =>
        (tur ?? "").ToLowerInvariant() is not ("" or "unknown" or "computer");

    /// <summary>Kayıtlı cihazlar, switch taramaları ve elle girilen bağlantılardan topoloji
    /// haritasını kurar. Yalnız okur, hiçbir şey yazmaz.</summary>
    public static AgTopolojiDto Kur(
        IReadOnlyList<NetworkDeviceEntity> cihazlar,
        IReadOnlyList<PrinterEntity> yazicilar,
        IReadOnlyList<AgSwitchKimligiEntity> kimlikler,
        IReadOnlyList<AgBaglantisiEntity> baglantilar,
        IReadOnlyList<PortSatiri> portlar,
        IReadOnlyList<AgElleBaglantiEntity>? elle = null,
        IReadOnlyDictionary<string, (double X, double Y)>? konumlar = null,
        DateTimeOffset? simdi = null)
    {
        var dto = new AgTopolojiDto();
        // The first device wins for each trimmed IP. This map decides which link rows and port
        // rows are usable at all, because later code indexes it directly with their switch IPs.
        var ipCihaz = new Dictionary<string, NetworkDeviceEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cihazlar)
            if (!string.IsNullOrWhiteSpace(c.IpAddress)) ipCihaz.TryAdd(c.IpAddress.Trim(), c);

        var kars = StringComparer.OrdinalIgnoreCase;
        var kimlikIp = new Dictionary<string, AgSwitchKimligiEntity>(kars);
        foreach (var k in kimlikler)
            if (ipCihaz.ContainsKey(k.SwitchIp)) kimlikIp.TryAdd(k.SwitchIp, k);

        // Link rows from unregistered switches are dropped here, so Kimlik can look up
        // ipCihaz[r.SwitchIp] directly for every remaining row.
        var gecerli = baglantilar.Where(s => ipCihaz.ContainsKey(s.SwitchIp)).ToList();
        // Any switch that reported at least one usable row counts as backbone in IsManaged.
        var kaynakIpler = new HashSet<string>(gecerli.Select(s => s.SwitchIp), kars);

        var macCihaz = new Dictionary<string, NetworkDeviceEntity>();
        foreach (var c in cihazlar)
        {
            var m = MacSade(c.MacAddress);
            if (m.Length > 0) macCihaz.TryAdd(m, c);
        }
        // Device MACs were added first-wins. MACs from a switch's scan record then overwrite them,
        // so a MAC listed by a scanned switch always maps to that switch.
        foreach (var (ip, kimlik) in kimlikIp)
            foreach (var m in (kimlik.MacListesi ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                macCihaz[m.Trim()] = ipCihaz[ip];

        var adCihaz = new Dictionary<string, NetworkDeviceEntity?>();
        // Builds the short-name index. A null value marks an ambiguous name, and because TryAdd
        // then fails on the existing key, the name stays null for every later device. Adding the
        // same device twice, as by Name and by scanned system name, is not a conflict.
        void adEkle(string? ad, NetworkDeviceEntity c)
        {
            var anahtar = AdAnahtari(ad);
            if (anahtar.Length == 0) return;
            // Aynı sistem adı iki cihazda varsa hangisi doğru belirlenemez; kapatılır.
            if (adCihaz.TryGetValue(anahtar, out var mevcut) && mevcut is not null && mevcut.Id != c.Id)
            { adCihaz[anahtar] = null; return; }
            adCihaz.TryAdd(anahtar, c);
        }
        foreach (var c in cihazlar) adEkle(c.Name, c);
        foreach (var (ip, kimlik) in kimlikIp) adEkle(kimlik.SistemAdi, ipCihaz[ip]);

        NetworkDeviceEntity? KomsuBul(AgBaglantisiEntity r)
        {
            // Tries IP, then MAC, then short name. At each step it rejects a match that is the
            // reporting switch itself, so such a row falls through to the next key or to null.
            if (r.KomsuIp.Length > 0 && ipCihaz.TryGetValue(r.KomsuIp, out var x) && !kars.Equals(x.IpAddress, r.SwitchIp)) return x;
            var m = MacSade(r.KomsuKimlik);
            if (m.Length > 0 && macCihaz.TryGetValue(m, out var y) && !kars.Equals(y.IpAddress, r.SwitchIp)) return y;
            var anahtar = AdAnahtari(r.KomsuAd);
            if (anahtar.Length > 0 && adCihaz.TryGetValue(anahtar, out var z) && z is not null && !kars.Equals(z.IpAddress, r.SwitchIp)) return z;
            return null;
        }

        // Registered devices use "c:" ids, unknown neighbours "k:", segments "b:" and printers
        // "y:"; later code tests these prefixes.
        string DugumKimlik(NetworkDeviceEntity c) => $"c:{c.Id}";

        // All nodes by id. Later passes add to it and adjust counts in place, and only nodes that
        // are backbone or used by an edge reach the DTO.
        var dugumler = new Dictionary<string, AgDugumDto>();

        string DugumEkle(NetworkDeviceEntity c)
        {
            var id = DugumKimlik(c);
            // The first call fixes a node's fields; later calls only return the existing id.
            if (dugumler.ContainsKey(id)) return id;
            var omurga = IsManaged(c);
            kimlikIp.TryGetValue(c.IpAddress, out var kimlik);
            // The name falls back from device name to scanned system name to IP. Taranmadi marks a
            // backbone device with no scan record. SwitchIp is set only for scanned switches,
            // which later limits port counting to them. Grup uses the manual map group, else the
            // location.
            dugumler[id] = new AgDugumDto
            {
                Id = id,
                Ad = string.IsNullOrWhiteSpace(c.Name) ? kimlik?.SistemAdi is { Length: > 0 } s ? s : c.IpAddress : c.Name,
                Ip = c.IpAddress,
                Tur = CihazTuru(c.DeviceType, omurga),
                Omurga = omurga,
                Yonetilen = c.IsManaged,
                Cevrimici = c.IsOnline,
                Taranmadi = omurga && kimlik is null,
                Model = Temiz($"{c.Manufacturer} {c.Model}".Trim(), 96),
                Konum = c.Location ?? "",
                TesisId = c.FacilityId,
                SonTarama = kimlik?.SonTarama,
                SwitchIp = kimlik is not null ? c.IpAddress : "",
                CihazId = c.Id,
                Grup = !string.IsNullOrWhiteSpace(c.HaritaGrubu) ? c.HaritaGrubu.Trim() : (c.Location ?? "").Trim(),
                GrupElle = !string.IsNullOrWhiteSpace(c.HaritaGrubu),
            };
            return id;
        }

        // A device is backbone if marked managed, scanned, a source of link rows, or typed Switch.
        // This is checked again at many later steps, so changing it changes which devices become
        // leaves.
        bool IsManaged(NetworkDeviceEntity c) =>
            c.IsManaged || kimlikIp.ContainsKey(c.IpAddress) || kaynakIpler.Contains(c.IpAddress)
            || string.Equals(c.DeviceType, "Switch", StringComparison.OrdinalIgnoreCase);

        // Returns the node id of the switch that owns a link row, creating the node if needed. It
        // is used only with rows from gecerli, whose switch IP is known to be in ipCihaz.
        string Kimlik(AgBaglantisiEntity r) => DugumEkle(ipCihaz[r.SwitchIp]);

        // Omurga cihazlar bağlantısı bulunmasa da haritada yer alır.
        foreach (var c in cihazlar.Where(IsManaged)) DugumEkle(c);

        // LLDP/CDP'den gelen bağlantı yarıları; aynı kablonun iki ucu sonra eşleştirilir.
        var yarimlar = new List<Yarim>();
        // Uplink olmayan her switch portunda LLDP/CDP ile görülen komşu düğüm.
        var portKomsusu = new Dictionary<(string Sw, int Port), string>();

        // Each LLDP/CDP row becomes one half-link from its switch to a resolved node.
        foreach (var r in gecerli.Where(s => s.Kaynak is "lldp" or "cdp"))
        {
            var kendi = Kimlik(r);
            var uzak = KomsuBul(r);
            string hedef;
            if (uzak is not null)
            {
                // A registered neighbour is skipped when it is neither backbone nor a drawable
                // type, for example a computer.
                if (!IsManaged(uzak) && !YaprakOlarakCizilir(uzak.DeviceType)) continue;
                hedef = DugumEkle(uzak);
            }
            else
            {
                // Uplink olmayan porttaki istasyon ya da türü bilinmeyen komşu ayrı düğüm olarak çizilmez.
                if (!r.Uplink && r.KomsuTuru is "istasyon" or "") continue;
                // Aynı komşu her seferinde aynı düğüme bağlansın diye kimlik önce MAC'ten,
                // yoksa addan, yoksa IP'den üretilir.
                var macTabanli = MacSade(r.KomsuKimlik);
                // Example: a neighbour with MAC AABBCCDDEEFF becomes k:AABBCCDDEEFF on every
                // switch that reports it, so all reports of that unknown device share one node.
                // Without a MAC, the short name, then the IP, then the raw identity is used.
                var ham = macTabanli is { Length: > 0 }
                    ? macTabanli
                    : AdAnahtari(r.KomsuAd) is { Length: > 0 } ad ? ad
                    : r.KomsuIp.Length > 0 ? r.KomsuIp
                    : r.KomsuKimlik;
                // With no usable key, the neighbour cannot be placed.
                if (ham.Length == 0) continue;
                hedef = "k:" + ham;
                if (!dugumler.ContainsKey(hedef))
                {
                    // An unregistered neighbour is backbone if it reports switch or router, or if
                    // it sits on an uplink with no clearer type.
                    var omurga = r.KomsuTuru is "switch" or "router" || (r.Uplink && r.KomsuTuru is "" or "istasyon");
                    dugumler[hedef] = new AgDugumDto
                    {
                        Id = hedef,
                        Ad = r.KomsuAd.Length > 0 ? r.KomsuAd : r.KomsuIp.Length > 0 ? r.KomsuIp : MacYaz(r.KomsuKimlik),
                        Ip = r.KomsuIp,
                        Tur = r.KomsuTuru is "switch" or "router" or "ap" or "telefon" ? r.KomsuTuru : "komsu",
                        Omurga = omurga,
                        Cevrimici = null,
                        Model = Temiz(r.KomsuTanim, 96),
                        Aciklama = "Kayıtlı ağ cihazları arasında yok; komşu switch'in bildirimiyle biliniyor.",
                    };
                }
            }

            // A row that resolves back to its own switch is not drawn as a loop.
            if (hedef == kendi) continue;
            // Only the first neighbour of each access port is remembered; the port-table pass
            // hangs that port's endpoints off this node.
            if (!r.Uplink) portKomsusu.TryAdd((r.SwitchIp, r.KopruPortu), hedef);
            yarimlar.Add(new Yarim(kendi, PortKisa(r.PortAdi), hedef, r.KomsuPort,
                r.PortHizi, r.PortDurumu, r.HataSayisi, r.Kaynak, false));
        }

        // Aynı kablonun iki yönden duyulan yarıları porta göre eşleştirilip tek kenar olur.
        var kenarlar = new List<AgKenarDto>();
        foreach (var grup in yarimlar.GroupBy(y => Cift(y.Kimden, y.Kime)))
        {
            var (a, b) = grup.Key;
            // gidis holds halves reported by the ordinally lower id, and donus those reported by
            // the higher one.
            var gidis = grup.Where(h => h.Kimden == a).ToList();
            var donus = grup.Where(h => h.Kimden == b).ToList();
            var kullanildi = new HashSet<Yarim>(ReferenceEqualityComparer.Instance);
            foreach (var h in gidis)
            {
                // A reverse half matches when either side's far port equals the other side's own
                // port under PortEs. Example: A reports B on port Te1/1 from its Gi1/0/1, and B
                // reports A on Gi1/0/1 from its Te1/1. Te1/1 matches Te1/1, so both become one
                // edge.
                var karsi = donus.FirstOrDefault(m => !kullanildi.Contains(m)
                    && (PortEs(h.KimePort, m.KimdenPort) || PortEs(m.KimePort, h.KimdenPort)));
                // When exactly one half exists in each direction and their port names never match,
                // the two are still paired as one cable.
                if (karsi is null && gidis.Count == 1 && donus.Count == 1 && !kullanildi.Contains(donus[0]))
                    karsi = donus[0];
                if (karsi is not null) kullanildi.Add(karsi);
                // Down from either side wins. Speed and state prefer the forward half, errors take
                // the larger count, and BPort prefers what the far switch says about its own port.
                kenarlar.Add(new AgKenarDto
                {
                    A = a,
                    B = b,
                    APort = h.KimdenPort,
                    BPort = karsi?.KimdenPort ?? h.KimePort,
                    Hiz = h.Hiz.Length > 0 ? h.Hiz : karsi?.Hiz ?? "",
                    Durum = h.Durum == "Down" || karsi?.Durum == "Down" ? "Down"
                        : h.Durum.Length > 0 ? h.Durum : karsi?.Durum ?? "",
                    Hata = Math.Max(h.Hata, karsi?.Hata ?? 0),
                    Kaynak = h.Kaynak,
                });
            }
            // Reverse halves left unpaired become their own edges, oriented from b.
            foreach (var kalan in donus.Where(m => !kullanildi.Contains(m)))
                kenarlar.Add(new AgKenarDto
                {
                    A = b, B = a, APort = kalan.KimdenPort, BPort = kalan.KimePort,
                    Hiz = kalan.Hiz, Durum = kalan.Durum, Hata = kalan.Hata, Kaynak = kalan.Kaynak,
                });
        }

        // This pair set gives quick adjacency tests. The MAC inference below adds to it as it
        // creates edges, so the reverse row does not add a second edge.
        var komsuluk = new HashSet<(string A, string B)>(kenarlar.Select(k => Cift(k.A, k.B)));
        bool VarMi(string a, string b) => komsuluk.Contains(Cift(a, b));

        // MAC satırlarının portunda görülen yönetilen switch düğümleri ve yönetilmeyen cihazlar.
        var gorulen = new Dictionary<AgBaglantisiEntity, HashSet<string>>(ReferenceEqualityComparer.Instance);
        var yonetilmeyenler = new Dictionary<AgBaglantisiEntity, List<NetworkDeviceEntity>>(ReferenceEqualityComparer.Instance);
        var macSatirlari = gecerli.Where(s => s.Kaynak == "mac").ToList();
        // For each MAC row, registered devices seen behind the port are split into backbone nodes,
        // created now, and other devices; the switch itself is left out.
        foreach (var r in macSatirlari)
        {
            var switchler = new HashSet<string>();
            var digerleri = new List<NetworkDeviceEntity>();
            foreach (var ip in (r.GorulenCihazlar ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!ipCihaz.TryGetValue(ip, out var c) || kars.Equals(ip, r.SwitchIp)) continue;
                if (IsManaged(c)) switchler.Add(DugumEkle(c));
                else digerleri.Add(c);
            }
            gorulen[r] = switchler;
            yonetilmeyenler[r] = digerleri;
        }

        // Bir portun arkasında birden çok switch görülüp hangisinin doğrudan bağlı olduğu
        // belirlenemeyen durumlar ve bu portun sahibi olan switch.
        var belirsizler = new List<(string Id, HashSet<string> Switchler)>();
        // Maps each ambiguous segment id to the switch that owns the port.
        var bolumSahibi = new Dictionary<string, string>();
        var yonetilmeyenBolumler = new List<(string Id, List<NetworkDeviceEntity> Cihazlar)>();
        // Portu zaten bir LLDP/CDP bağlantısının ucu olan MAC satırları atlanır.
        var lldpsizMac = macSatirlari
            .Where(r => !yarimlar.Any(h => h.Kime == Kimlik(r) && PortEs(h.KimePort, PortKisa(r.PortAdi))))
            .ToList();

        // İki switch birbirini görüyor ve karşı portun gördükleri bizimkilerle kesişmiyorsa doğrudan bağlıdır.
        foreach (var r in lldpsizMac)
        {
            var kendi = Kimlik(r);
            var gorulenler = gorulen[r];
            foreach (var uzakId in gorulenler)
            {
                if (VarMi(kendi, uzakId)) continue;
                // Example: S1's port sees {S2, S3} and S2 has a port that sees {S1}. The sets do
                // not overlap, so S1–S2 becomes a direct, estimated edge. If S2's port also saw
                // S3, S3 would be on both sides and no edge would be added.
                var karsi = lldpsizMac.FirstOrDefault(q => Kimlik(q) == uzakId
                    && gorulen[q].Contains(kendi) && !gorulen[q].Overlaps(gorulenler));
                if (karsi is null) continue;
                komsuluk.Add(Cift(kendi, uzakId));
                kenarlar.Add(new AgKenarDto
                {
                    A = kendi, B = uzakId, APort = PortKisa(r.PortAdi), BPort = PortKisa(karsi.PortAdi),
                    Hiz = r.PortHizi, Durum = r.PortDurumu,
                    Hata = Math.Max(r.HataSayisi, karsi.HataSayisi), Kaynak = "mac", Tahmini = true,
                });
            }
        }

        foreach (var r in lldpsizMac)
        {
            var kendi = Kimlik(r);
            var port = PortKisa(r.PortAdi);
            var gorulenler = gorulen[r];
            // Rows whose port already leads to an adjacent switch need nothing more.
            if (gorulenler.Any(s => VarMi(kendi, s))) continue;
            // One switch behind the port is taken as directly connected, without requiring the
            // reverse view.
            if (gorulenler.Count == 1)
            {
                var tek = gorulenler.First();
                komsuluk.Add(Cift(kendi, tek));
                kenarlar.Add(new AgKenarDto
                {
                    A = kendi, B = tek, APort = port, Hiz = r.PortHizi, Durum = r.PortDurumu,
                    Hata = r.HataSayisi, Kaynak = "mac", Tahmini = true,
                });
            }
            else if (gorulenler.Count > 1)
            {
                // The same switch IP and port index always give the same segment id.
                var id = $"b:{r.SwitchIp}:{r.PortIndex}";
                dugumler[id] = new AgDugumDto
                {
                    Id = id,
                    Ad = "Belirlenemeyen bağlantı",
                    Tur = "bolum",
                    Omurga = true,
                    Cevrimici = null,
                    Aciklama = "Bu portun arkasında birden fazla switch görülüyor, hangisinin doğrudan bağlı olduğu belirlenemedi: "
                        + string.Join(", ", gorulenler.Select(x => dugumler[x].Ad))
                        + ". Switch'lerde LLDP açılırsa bağlantı kesinleşir.",
                };
                kenarlar.Add(new AgKenarDto
                {
                    A = kendi, B = id, APort = port, Hiz = r.PortHizi, Durum = r.PortDurumu,
                    Hata = r.HataSayisi, Kaynak = "mac", Tahmini = true,
                });
                // Candidates and owner are kept so manual links can remove this segment and
                // quality checks can name it.
                belirsizler.Add((id, gorulenler));
                bolumSahibi[id] = kendi;
            }
            else if (r.MacSayisi > 0)
            {
                // A port with MACs but no switch behind it gets an unmanaged segment carrying the
                // MAC count; its recorded unmanaged devices are attached after the port pass.
                var id = $"b:{r.SwitchIp}:{r.PortIndex}";
                dugumler[id] = new AgDugumDto
                {
                    Id = id,
                    Ad = "Bilinmeyen bölüm",
                    Tur = "bolum",
                    Omurga = false,
                    Cevrimici = null,
                    UcSayisi = r.MacSayisi,
                    Aciklama = $"Bu portun arkasında {r.MacSayisi} cihaz görülüyor ama yönetilen bir switch yok: yönetilmeyen switch, kablosuz köprü ya da sanallaştırma sunucusu olabilir.",
                };
                kenarlar.Add(new AgKenarDto
                {
                    A = kendi, B = id, APort = port, Hiz = r.PortHizi, Durum = r.PortDurumu,
                    Hata = r.HataSayisi, Kaynak = "mac", Tahmini = true,
                });
                if (yonetilmeyenler[r].Count > 0) yonetilmeyenBolumler.Add((id, yonetilmeyenler[r]));
            }
        }

        // Printers indexed by normalised MAC, first wins; used when a port MAC matches no drawable
        // device.
        var macYazici = new Dictionary<string, PrinterEntity>();
        foreach (var yazici in yazicilar)
        {
            var m = MacSade(yazici.MacAddress);
            if (m.Length > 0) macYazici.TryAdd(m, yazici);
        }

        // Nodes already on an edge. Each endpoint is attached only once, so a device seen on
        // several ports stays on the first port processed.
        var baglananlar = new HashSet<string>(kenarlar.SelectMany(k => new[] { k.A, k.B }));
        var ucSayisi = new Dictionary<string, int>();
        // Port rows are grouped per switch and bridge port, with the IP lowercased so case
        // differences do not split a port.
        foreach (var grup in portlar.Where(p => ipCihaz.ContainsKey(p.SwitchIp))
                     .GroupBy(p => (p.SwitchIp.ToLowerInvariant(), p.KopruPortu)))
        {
            var sw = ipCihaz[grup.First().SwitchIp];
            var swId = DugumEkle(sw);
            var maclar = grup.Select(p => MacSade(p.Mac)).Where(m => m.Length > 0).Distinct().ToList();
            // Ports whose rows carry no valid MAC contribute nothing, not even to the count.
            if (maclar.Count == 0) continue;
            var ilk = grup.First();
            var port = PortKisa(ilk.PortAdi);
            var kaynak = swId;
            var sayilan = 0;
            // When LLDP/CDP found a neighbour on this access port, endpoints hang off that node
            // and none of the MACs count on the switch. The neighbour's count grows by all MACs
            // but one. Example: 3 MACs raise it by 2, and each endpoint drawn below lowers it by
            // 1.
            if (portKomsusu.TryGetValue((sw.IpAddress, ilk.KopruPortu), out var komsuId)
                && dugumler.TryGetValue(komsuId, out var komsuDugum))
            {
                kaynak = komsuId;
                if (maclar.Count > 1) komsuDugum.UcSayisi += maclar.Count - 1;
                sayilan = maclar.Count;
            }
            else if (maclar.Count >= 3)
            {
                // Three or more MACs on a port with no known neighbour get a segment node that
                // takes the endpoints; its count starts at the MAC total.
                var id = $"b:{sw.IpAddress}:p{ilk.KopruPortu}";
                dugumler[id] = new AgDugumDto
                {
                    Id = id,
                    Ad = "Yönetilmeyen switch",
                    Tur = "bolum",
                    Cevrimici = null,
                    UcSayisi = maclar.Count,
                    Aciklama = $"Tek bir erişim portunda {maclar.Count} cihaz görülüyor: arada yönetilmeyen bir switch ya da hub var.",
                };
                kenarlar.Add(new AgKenarDto
                {
                    A = swId, B = id, APort = port, Hiz = ilk.Hiz, Durum = ilk.Durum, Kaynak = "port", Tahmini = true,
                });
                baglananlar.Add(id);
                kaynak = id;
                sayilan = maclar.Count;
            }

            foreach (var mac in maclar)
            {
                string? uc = null;
                // A MAC resolves first to a registered, non-backbone, drawable device, else to a
                // printer; backbone devices and undrawable types are not attached here.
                if (macCihaz.TryGetValue(mac, out var cihaz) && !IsManaged(cihaz) && YaprakOlarakCizilir(cihaz.DeviceType))
                {
                    uc = DugumEkle(cihaz);
                }
                else if (macYazici.TryGetValue(mac, out var yazici))
                {
                    uc = "y:" + yazici.Id;
                    dugumler.TryAdd(uc, new AgDugumDto
                    {
                        Id = uc,
                        Ad = !string.IsNullOrWhiteSpace(yazici.Name) ? yazici.Name : yazici.IpAddress,
                        Ip = yazici.IpAddress,
                        Tur = "yazici",
                        Cevrimici = yazici.IsOnline,
                        Model = Temiz(yazici.Model, 96),
                        Konum = yazici.Location ?? "",
                        TesisId = yazici.FacilityId,
                    });
                }
                // Unresolved MACs, self-links and endpoints already attached elsewhere are
                // skipped; baglananlar.Add both tests and claims the endpoint.
                if (uc is null || uc == kaynak || !baglananlar.Add(uc)) continue;
                kenarlar.Add(new AgKenarDto
                {
                    A = kaynak,
                    B = uc,
                    APort = kaynak == swId ? port : "",
                    Hiz = kaynak == swId ? ilk.Hiz : "",
                    Durum = kaynak == swId ? ilk.Durum : "",
                    Kaynak = "port",
                });
                // A drawn endpoint lowers a segment's or neighbour's remaining count, or raises
                // sayilan on a direct switch port.
                if (kaynak != swId && dugumler[kaynak].UcSayisi > 0) dugumler[kaynak].UcSayisi--;
                else if (kaynak == swId) sayilan++;
            }
            // The switch keeps the MACs it could not draw. Example: a direct port with 2 MACs, one
            // matched to a PC, adds 1. On a neighbour or segment port, sayilan equals the MAC
            // total and adds 0.
            ucSayisi[swId] = ucSayisi.GetValueOrDefault(swId) + Math.Max(0, maclar.Count - sayilan);
        }
        // Overwrites the switch nodes' counts with the totals summed over all their ports.
        foreach (var (id, sayi) in ucSayisi) dugumler[id].UcSayisi = sayi;

        // Unknown segments from MAC rows now take their recorded unmanaged devices that the port
        // table did not attach, lowering the segment count for each.
        foreach (var (bolum, adaylar) in yonetilmeyenBolumler)
            foreach (var cihaz in adaylar.Where(a => YaprakOlarakCizilir(a.DeviceType)))
            {
                var id = DugumEkle(cihaz);
                if (!baglananlar.Add(id)) continue;
                kenarlar.Add(new AgKenarDto { A = bolum, B = id, Kaynak = "mac", Tahmini = true });
                if (dugumler[bolum].UcSayisi > 0) dugumler[bolum].UcSayisi--;
            }
        baglananlar.UnionWith(kenarlar.SelectMany(k => new[] { k.A, k.B }));

        // Belirsiz bölümün arkasındaki, başka hiçbir yere bağlanmamış switch'ler bölüme bağlanır.
        foreach (var (bolum, switchler) in belirsizler)
            foreach (var sw in switchler.Where(s => !kenarlar.Any(k => (k.A == s || k.B == s) && k.A != bolum && k.B != bolum)))
                if (!kenarlar.Any(k => Cift(k.A, k.B) == Cift(bolum, sw)))
                    kenarlar.Add(new AgKenarDto { A = bolum, B = sw, Kaynak = "mac", Tahmini = true });

        // Manual links run after all inference so they can hide or replace any edge, including
        // estimated ones.
        foreach (var e in elle ?? Array.Empty<AgElleBaglantiEntity>())
        {
            // For an old edge, true gives the port on e.ADugum's side and false the port on
            // e.BDugum's side, whichever way the edge was stored.
            string PortSec(AgKenarDto k, bool aTarafi) => (k.A == e.ADugum) == aTarafi ? k.APort : k.BPort;

            foreach (var dugumId in new[] { e.ADugum, e.BDugum })
            {
                // Device nodes named by a manual link are created even if nothing else drew them.
                // Ids without "c:", or naming no existing device, stay absent.
                if (dugumler.ContainsKey(dugumId) || !dugumId.StartsWith("c:")) continue;
                if (!int.TryParse(dugumId[2..], out var cihazId)) continue;
                var cihaz = cihazlar.FirstOrDefault(c => c.Id == cihazId);
                if (cihaz is not null) DugumEkle(cihaz);
            }

            var aVar = dugumler.TryGetValue(e.ADugum, out var aDugum);
            var bVar = dugumler.TryGetValue(e.BDugum, out var bDugum);
            var cift = Cift(e.ADugum, e.BDugum);
            var kenarVar = kenarlar.Any(k => Cift(k.A, k.B) == cift);
            // Every manual link is reported. Etkisiz means it had no effect: a hide with no edge
            // to hide, or a link with an absent end.
            dto.Elle.Add(new AgElleDto
            {
                Id = e.Id,
                Tur = e.Tur,
                A = e.ADugum,
                B = e.BDugum,
                APort = e.APort,
                BPort = e.BPort,
                AAd = aDugum?.Ad ?? "",
                BAd = bDugum?.Ad ?? "",
                Aciklama = e.Aciklama,
                Olusturan = e.Olusturan,
                Olusturma = e.Olusturma,
                Etkisiz = e.Tur == "gizle" ? !kenarVar : !(aVar & bVar),
            });

            if (e.Tur == "gizle")
            {
                // Hiding removes every edge of the pair, whatever its source.
                kenarlar.RemoveAll(k => Cift(k.A, k.B) == cift);
            }
            else if (aVar && bVar && e.ADugum != e.BDugum)
            {
                // Old edges of the pair are merged into one manual edge. Given ports win,
                // otherwise old ports are joined; Up wins over Down, and errors are summed.
                var eski = kenarlar.Where(k => Cift(k.A, k.B) == cift).ToList();
                kenarlar.RemoveAll(k => Cift(k.A, k.B) == cift);
                kenarlar.Add(new AgKenarDto
                {
                    A = e.ADugum,
                    B = e.BDugum,
                    APort = e.APort.Length > 0 ? e.APort
                        : string.Join(", ", eski.Select(k => PortSec(k, true)).Where(p => p.Length > 0).Distinct()),
                    BPort = e.BPort.Length > 0 ? e.BPort
                        : string.Join(", ", eski.Select(k => PortSec(k, false)).Where(p => p.Length > 0).Distinct()),
                    Hiz = eski.Select(k => k.Hiz).FirstOrDefault(h => h.Length > 0) ?? "",
                    Durum = eski.Any(k => k.Durum == "Up") ? "Up" : eski.Any(k => k.Durum == "Down") ? "Down" : "",
                    Hata = eski.Sum(k => k.Hata),
                    Kaynak = "elle",
                    ElleId = e.Id,
                });

                // Elle girilen bağlantı belirsiz bir bölümün sahibini adaylardan birine bağlıyorsa bölüm kalkar.
                foreach (var (bolum, switchler) in belirsizler.ToList())
                {
                    // A segment is removed only when the manual link joins its owner to one of its
                    // candidate switches. Iterating a copy allows removing entries from
                    // belirsizler inside the loop.
                    if (!bolumSahibi.TryGetValue(bolum, out var sahip)) continue;
                    var karsi = sahip == e.ADugum ? e.BDugum : sahip == e.BDugum ? e.ADugum : null;
                    if (karsi is null || !switchler.Contains(karsi)) continue;
                    kenarlar.RemoveAll(k => k.A == bolum || k.B == bolum);
                    dugumler.Remove(bolum);
                    belirsizler.RemoveAll(x => x.Id == bolum);
                }
            }
        }

        // Parallel edges between the same pair become one DTO edge oriented like the first edge.
        // Ports are flipped to that orientation, and at most four distinct names are kept per
        // side. Kaynak prefers elle, then lldp or cdp, and the merged edge is estimated only if
        // all its parts were.
        foreach (var g in kenarlar.GroupBy(k => Cift(k.A, k.B)))
        {
            var ilkKenar = g.First();
            var a = ilkKenar.A;
            string Portlar(Func<AgKenarDto, string> sec) =>
                string.Join(", ", g.Select(sec).Where(p => p.Length > 0).Distinct().Take(4));
            dto.Kenarlar.Add(new AgKenarDto
            {
                A = a,
                B = ilkKenar.B,
                APort = Portlar(k => k.A == a ? k.APort : k.BPort),
                BPort = Portlar(k => k.A == a ? k.BPort : k.APort),
                Hiz = g.Select(k => k.Hiz).FirstOrDefault(h => h.Length > 0) ?? "",
                Durum = g.Any(k => k.Durum == "Up") ? "Up" : g.Any(k => k.Durum == "Down") ? "Down" : "",
                Hata = g.Sum(k => k.Hata),
                Kaynak = g.Select(k => k.Kaynak).FirstOrDefault(k => k == "elle")
                    ?? g.Select(k => k.Kaynak).FirstOrDefault(k => k is "lldp" or "cdp")
                    ?? ilkKenar.Kaynak,
                Tahmini = g.All(k => k.Tahmini),
                ElleId = g.Select(k => k.ElleId).FirstOrDefault(i => i.HasValue),
            });
        }

        // Backbone non-segment nodes always stay on the map; everything else, segments included,
        // is kept only if some merged edge uses it.
        var cizilenler = new HashSet<string>(dto.Kenarlar.SelectMany(k => new[] { k.A, k.B }));
        dto.Dugumler = dugumler.Values
            .Where(d => (d.Omurga && d.Tur != "bolum") || cizilenler.Contains(d.Id))
            .OrderBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Per switch, one Up flag per bridge port, taken from that port's first row.
        var switchPortlari = portlar.Where(p => ipCihaz.ContainsKey(p.SwitchIp))
            .GroupBy(p => p.SwitchIp, kars)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(p => p.KopruPortu).Select(x => x.First().Durum == "Up").ToList(),
                kars);

        foreach (var d in dto.Dugumler)
        {
            if (d.SwitchIp.Length > 0)
            {
                var portDurumlari = switchPortlari.GetValueOrDefault(d.SwitchIp) ?? new List<bool>();
                // Uplink ports come from link rows, one flag per bridge port, and are added to the
                // port-table counts.
                var uplinkDurumlari = gecerli
                    .Where(s => kars.Equals(s.SwitchIp, d.SwitchIp) && s.Uplink)
                    .GroupBy(s => s.KopruPortu)
                    .Select(g => g.First().PortDurumu == "Up")
                    .ToList();
                d.PortSayisi = portDurumlari.Count + uplinkDurumlari.Count;
                d.DoluPort = portDurumlari.Count(x => x) + uplinkDurumlari.Count(x => x);
            }
            // Saved positions are applied by node id; group box positions use "g:" keys.
            if (konumlar is not null && konumlar.TryGetValue(d.Id, out var konum))
            {
                d.X = konum.X;
                d.Y = konum.Y;
            }
        }

        if (konumlar is not null)
            foreach (var (anahtar, konum) in konumlar.Where(k => k.Key.StartsWith("g:")))
                dto.GrupKonumlari[anahtar] = new AgNoktaDto { X = konum.X, Y = konum.Y };

        // Counts drawable non-backbone devices and printers that ended up on no edge.
        dto.YerlestirilemeyenCihaz =
            cihazlar.Count(c => !IsManaged(c) && YaprakOlarakCizilir(c.DeviceType) && !cizilenler.Contains("c:" + c.Id))
            + yazicilar.Count(y => !cizilenler.Contains("y:" + y.Id));
        dto.TaranmamisSwitch = dto.Dugumler.Count(d => d.Taranmadi);
        // Oldest and newest scan times are set only when at least one scan record exists.
        if (kimlikIp.Count > 0)
        {
            dto.EnEskiTarama = kimlikIp.Values.Min(k => k.SonTarama);
            dto.EnYeniTarama = kimlikIp.Values.Max(k => k.SonTarama);
        }

        if (dto.TaranmamisSwitch > 0)
            dto.Uyarilar.Add($"{dto.TaranmamisSwitch} switch henüz SNMP ile taranmadı; bağlantıları bilinmiyor. Switch Yönetimi sekmesinden yönetime alıp tarayın.");
        // Fires when scanned switches exist but no usable row came from LLDP or CDP, so every
        // switch link is MAC-based.
        if (kimlikIp.Count > 0 && !gecerli.Any(s => s.Kaynak is "lldp" or "cdp"))
            dto.Uyarilar.Add("Taranan switch'lerin hiçbiri komşu bildirmiyor (LLDP/CDP kapalı). Bağlantılar MAC tablolarından tahmin edildi; switch'lerde LLDP açılırsa kesinleşir.");

        // Counts scanned backbone devices with no edge at all; the warning is raised only when
        // there is more than one backbone node.
        var baglantisiz = dto.Dugumler.Count(d => d.Omurga && !d.Taranmadi && d.Id.StartsWith("c:") && !cizilenler.Contains(d.Id));
        if (baglantisiz > 0 && dto.Dugumler.Count(d => d.Omurga) > 1)
            dto.Uyarilar.Add($"{baglantisiz} switch'in başka bir switch'le bağlantısı bulunamadı (LLDP kapalı ve MAC tablosunda diğer switch'ler görünmüyor olabilir).");
        if (belirsizler.Count > 0)
            dto.Uyarilar.Add($"{belirsizler.Count} portun arkasında birden fazla switch görülüyor ve hangisinin doğrudan bağlı olduğu belirlenemedi.");

        void KaliteEkle(AgDugumDto d, string kod, bool onemli, string sorun, string cozum) =>
            dto.Kalite.Add(new AgKaliteDto
            {
                DugumId = d.Id, Ad = d.Ad, Ip = d.Ip, Kod = kod, Onemli = onemli, Sorun = sorun, Cozum = cozum,
            });

        // A supplied simdi replaces the current UTC time in the seven-day staleness check.
        var an = simdi ?? DateTimeOffset.UtcNow;
        var komsuBildiren = new HashSet<string>(
            gecerli.Where(s => s.Kaynak is "lldp" or "cdp").Select(s => s.SwitchIp), kars);
        var omurgaSayisi = dto.Dugumler.Count(d => d.Omurga && d.Tur != "bolum");

        foreach (var d in dto.Dugumler.Where(x => x.Omurga && x.Id.StartsWith("c:")))
        {
            var dugumKenarlari = dto.Kenarlar.Where(k => k.A == d.Id || k.B == d.Id).ToList();
            // A switch counts as linked only through an edge to another backbone, non-segment
            // node; edges to segments or endpoints do not count.
            var switchBagli = dugumKenarlari.Any(k =>
                dugumler.TryGetValue(k.A == d.Id ? k.B : k.A, out var o) && o.Omurga && o.Tur != "bolum");

            // Unscanned switches get only the scan and no-link items, then the loop moves on.
            if (d.Taranmadi)
            {
                KaliteEkle(d, "taranmadi", true,
                    "SNMP ile hiç taranmadı; portları ve bağlantıları bilinmiyor.",
                    "Switch Yönetimi sekmesinde yönetime alın, SNMP topluluk adını yazıp tarayın. Cihazda SNMP (v2c, salt okunur) açık ve sunucunun adresine izinli olmalı.");
                if (!switchBagli && omurgaSayisi > 1)
                    KaliteEkle(d, "baglanti-yok", true,
                        "Başka hiçbir switch'le bağlantısı bulunamadı.",
                        "Taranınca bağlantıları kendiliğinden gelir; taranamıyorsa bağlantıyı elle ekleyin: haritada switch'i seçin → Bağlantı ekle.");
                continue;
            }

            // The missing-neighbours item is marked important only when the switch has an
            // estimated edge or is not linked to another switch.
            if (!komsuBildiren.Contains(d.Ip))
                KaliteEkle(d, "komsu-yok", dugumKenarlari.Any(k => k.Tahmini) || !switchBagli,
                    "Komşularını bildirmiyor (LLDP/CDP kapalı). Bağlantıları MAC tablosundan tahmin ediliyor.",
                    "Switch'te LLDP'yi açın (Cisco: lldp run · HP/Aruba: lldp run · Huawei: lldp enable · MikroTik: /ip neighbor discovery-settings), ardından yeniden tarayın.");
            if (!switchBagli && omurgaSayisi > 1)
                KaliteEkle(d, "baglanti-yok", true,
                    "Başka hiçbir switch'le bağlantısı bulunamadı.",
                    "LLDP'yi açıp yeniden tarayın ya da bağlantıyı elle ekleyin: haritada switch'i seçin → Bağlantı ekle.");

            // Adds one item per ambiguous segment owned by this switch, naming each candidate or,
            // if its node is gone, its id.
            foreach (var (_, switchler) in belirsizler.Where(b => bolumSahibi.GetValueOrDefault(b.Id) == d.Id))
                KaliteEkle(d, "belirsiz", true,
                    "Bir portunun arkasında birden fazla switch görülüyor, hangisinin doğrudan bağlı olduğu belirlenemedi: "
                        + string.Join(", ", switchler.Select(x => dugumler.TryGetValue(x, out var o) ? o.Ad : x)) + ".",
                    "Doğrudan bağlı olanı elle ekleyin (switch'i seçin → Bağlantı ekle); belirlenemeyen bağlantı kendiliğinden kalkar.");

            // Example: a last scan 9 days before an gives a non-important item saying 9 days.
            if (d.SonTarama is { } sonTarama && an - sonTarama > TimeSpan.FromDays(7))
                KaliteEkle(d, "eski-tarama", false,
                    $"Son tarama {(int)(an - sonTarama).TotalDays} gün önce; harita bu switch için güncel olmayabilir.",
                    "Switch Yönetimi sekmesinden yeniden tarayın. Otomatik tarama açıksa cihazın SNMP'ye yanıt verip vermediğine bakın.");

            // An empty Grup means neither a map group nor a location was set.
            if (d.Grup.Length == 0)
                KaliteEkle(d, "konum-yok", false,
                    "Konumu girilmemiş; haritada bir bina/kat/dolap kutusuna yerleşmiyor.",
                    "Haritada switch'i seçip Konum alanını doldurun (ya da cihazda sysLocation yazıp yeniden tarayın).");
        }

        // Important items come first, then items are ordered by node name.
        dto.Kalite = dto.Kalite
            .OrderByDescending(k => k.Onemli)
            .ThenBy(k => k.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return dto;
    }
}
