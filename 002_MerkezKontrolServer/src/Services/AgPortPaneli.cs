/*
 * Builds the switch panel for one network device by merging three sources into a dictionary of
 * ports keyed by port number. Scanned port mappings create ports first. Connection traces then add
 * uplink, MAC-count and neighbour data, and create ports the scan lacked. Map edges then attach
 * neighbouring nodes. Finally each port name is split into block and sequence, and the ports are
 * sorted naturally. The caller's resolver turns a plain MAC into a known device entry.
 */
using System.Text.RegularExpressions;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ağ Haritası'nın Switch panelini kurar: bir cihazın taranmış portları gerçek durumuyla,
/// bağlantı izlerinden gelen uplink/komşu bilgisi ve harita kenarlarındaki komşu switch'ler,
/// portlara bağlı görünen cihazların listesiyle birlikte.
/// </summary>
public static partial class AgPortPaneli
{
    /// <summary>Sade MAC'ten port cihazını çözer. null dönerse taranan bilgiden kayıt kurulur.</summary>
    public delegate AgPortCihazDto? MacCozucu(string macSade);

    public static AgSwitchPanelDto Kur(
        NetworkDeviceEntity cihaz, string dugumId, AgDugumDto? dugum,
        IEnumerable<SwitchPortMappingEntity> eslesmeler,
        IEnumerable<AgBaglantisiEntity> baglantilar,
        IReadOnlyList<AgKenarDto> kenarlar,
        IReadOnlyDictionary<string, AgDugumDto> dugumler,
        MacCozucu coz)
    {
        var panel = new AgSwitchPanelDto
        {
            DugumId = dugumId,
            Ad = dugum?.Ad ?? (string.IsNullOrWhiteSpace(cihaz.Name) ? cihaz.IpAddress : cihaz.Name),
            Model = dugum?.Model ?? "",
            Konum = dugum?.Grup ?? cihaz.Location ?? "",
            TesisId = cihaz.FacilityId,
            Cevrimici = cihaz.IsOnline,
            SonTarama = dugum?.SonTarama,
            SwitchIp = cihaz.IpAddress
        };

        // Later steps look ports up by this key, so trace groups only merge with scanned ports
        // whose PortIndex equals their key.
        var portlar = new Dictionary<int, AgPortDto>();

        // 1) Gerçek taranmış portlar.
        foreach (var grp in eslesmeler.GroupBy(m => m.PortIndex))
        {
            // Name, status, speed and error counts come from the group's first record. VLAN id and
            // VLAN name take the first positive or non-empty value from any record.
            var ilk = grp.First();
            var dto = new AgPortDto
            {
                No = grp.Key, Ad = ilk.PortName, Durum = ilk.PortStatus, Hiz = ilk.PortSpeed,
                Kapatilmis = string.Equals(ilk.AdminStatus, "Down", StringComparison.OrdinalIgnoreCase),
                Vlan = grp.Select(m => m.VlanId).FirstOrDefault(v => v > 0),
                VlanAdi = grp.Select(m => m.VlanName).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "",
                Hata = ilk.InErrors + ilk.OutErrors
            };
            foreach (var m in grp.Where(m => !string.IsNullOrEmpty(m.MacAddress)))
            {
                var sade = AgTopolojisi.MacSade(m.MacAddress);
                // Comparing stripped MACs means the same address written in two formats is listed
                // only once per port.
                if (sade.Length == 0 || dto.Cihazlar.Any(c => AgTopolojisi.MacSade(c.Mac) == sade)) continue;
                // When the resolver returns null, a fallback entry is built from the scan; it is
                // typed "bilgisayar" only when a device name was scanned.
                var bagli = coz(sade) ?? new AgPortCihazDto
                {
                    Ad = m.ConnectedDevice ?? "",
                    Ip = m.ConnectedIp ?? "",
                    Tur = string.IsNullOrEmpty(m.ConnectedDevice) ? "bilinmeyen" : "bilgisayar"
                };
                // Çözülen kayıtta IP yoksa taranan IP yazılır.
                if (bagli.Ip.Length == 0) bagli.Ip = m.ConnectedIp ?? "";
                bagli.Mac = m.MacAddress; // ham MAC
                dto.Cihazlar.Add(bagli);
            }
            portlar[grp.Key] = dto;
        }

        // 2) Bağlantı izleri: uplink bilgisi, MAC sayısı ve lldp/cdp komşusu.
        foreach (var grp in baglantilar.GroupBy(b => b.KopruPortu > 0 ? b.KopruPortu : 100_000 + b.PortIndex))
        {
            // A positive bridge port is used as the key, so the group can merge with the scanned
            // port of that number. Otherwise the key is 100000 plus PortIndex, e.g. 3 becomes
            // 100003, which gives the trace a separate port.
            var izler = grp.ToList();
            // Sorting descending on the bool puts lldp/cdp traces first, so their neighbour data
            // is preferred.
            var ilk = izler.OrderByDescending(b => b.Kaynak is "lldp" or "cdp").First();
            if (!portlar.TryGetValue(grp.Key, out var p)) portlar[grp.Key] = p = new AgPortDto
            {
                No = grp.Key, Ad = ilk.PortAdi, Durum = ilk.PortDurumu, Hiz = ilk.PortHizi, Hata = ilk.HataSayisi
            };
            // A port counts as uplink if any trace marks it, and its MAC count is the largest any
            // trace reports.
            p.Uplink = izler.Any(b => b.Uplink);
            p.MacSayisi = izler.Max(b => b.MacSayisi);
            if (p.Hiz.Length == 0) p.Hiz = ilk.PortHizi;
            if (p.Durum.Length == 0) p.Durum = ilk.PortDurumu;
            if (ilk.Kaynak is "lldp" or "cdp")
            {
                // The neighbour IP stands in when no neighbour name was reported.
                p.KomsuAd = ilk.KomsuAd.Length > 0 ? ilk.KomsuAd : ilk.KomsuIp;
                p.KomsuPort = ilk.KomsuPort;
            }
        }

        // 3) Harita kenarlarındaki komşu düğümler (APort/BPort "8,9" gibi virgüllü olabilir). Cihaz bağlı
        //    bir porta yalnız omurga düğümü komşu yazılır; ilk eşleşen kenarda durulur.
        foreach (var p in portlar.Values)
        {
            var ad = Kisa(p.Ad);
            foreach (var kenar in kenarlar)
            {
                // This is the port list on this node's side of the edge, or null when the edge
                // does not touch this node.
                var portlar_ = kenar.A == dugumId ? kenar.APort : kenar.B == dugumId ? kenar.BPort : null;
                if (portlar_ is null || !portlar_.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(x => AgTopolojisi.PortEs(x, ad))) continue;
                var oburuDugum = kenar.A == dugumId ? kenar.B : kenar.A;
                // Edges to unknown nodes are skipped; a non-backbone neighbour is only set on a
                // port that has no devices.
                if (!dugumler.TryGetValue(oburuDugum, out var o) || !o.Omurga && p.Cihazlar.Count > 0) continue;
                p.KomsuDugum = oburuDugum;
                if (p.KomsuAd.Length == 0) p.KomsuAd = o.Ad;
                // The far side's port string is copied as-is and may itself be a comma list.
                if (p.KomsuPort.Length == 0) p.KomsuPort = kenar.A == dugumId ? kenar.BPort : kenar.APort;
                if (o.Omurga) p.Uplink = true;
                break;
            }
        }

        // 4) Port adının sonundaki sayı sırayı, önündeki kısım bloğu verir ("Gi5" → Blok "Gi", Sıra 5).
        foreach (var p in portlar.Values)
        {
            // For "Gi1/0/5 (x)", Kisa gives "Gi1/0/5". The lazy prefix lets the trailing digits
            // form group 2, so Blok is "Gi1/0/" and Sira is 5.
            var on = SonSayi().Match(Kisa(p.Ad));
            if (on.Success && int.TryParse(on.Groups[2].Value, out var son))
            {
                p.Blok = on.Groups[1].Value;
                p.Sira = son;
            }
            else
            {
                p.Blok = "";
                // Without a trailing number, the port falls into the empty block and sorts by its
                // port number.
                p.Sira = p.No;
            }
        }

        panel.Portlar = portlar.Values.OrderBy(p => BlokSirasi(p.Blok)).ThenBy(p => p.Blok, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Sira).ThenBy(p => p.No).ToList();
        return panel;
    }

    /// <summary>Port adından " (" ile başlayan eki atar.</summary>
    public static string Kisa(string ad)
    {
        var i = ad.IndexOf(" (", StringComparison.Ordinal);
        // The check is i > 0, so a name that begins with " (" is kept whole.
        return (i > 0 ? ad.Substring(0, i) : ad).Trim();
    }

    /// <summary>Blok adındaki sayıları dört haneye tamamlayarak doğal sıralama anahtarı üretir.</summary>
    private static string BlokSirasi(string blok) =>
        Sayi().Replace(blok.ToLowerInvariant(), m => m.Value.PadLeft(4, '0'));

    [GeneratedRegex(@"^(.*?)(\d+)$")]
    private static partial Regex SonSayi();

    /// <summary>
    /// Used by BlokSirasi: "Te2" becomes "te0002", so it sorts before "te0010".
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex Sayi();
}
