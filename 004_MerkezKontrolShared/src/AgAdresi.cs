namespace MerkezKontrol.Shared;

using System.Net;
using System.Net.Sockets;

/// <summary>Ajanın bildirdiği/bağlandığı IPv4 adresinin kullanılabilirliği ve ağ kartı seçimi.</summary>
public static class AgAdresi
{
    /// <summary>Ağ kartı adayı (ad, açıklama, IPv4, MAC, ağ geçidi var mı, kart açık mı).</summary>
    public sealed record Aday(string ad, string aciklama, string ipv4, string mac, bool agGecidiVar, bool acik);

    /// <summary>Başka makinelerin ulaşabileceği bir IPv4 mü: loopback, 0.0.0.0, 169.254/16 (APIPA), çok yayın ve yayın değil.</summary>
    public static bool KullanilabilirMi(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || ip!.Trim().Count(c => c == '.') != 3
            || !IPAddress.TryParse(ip.Trim(), out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        return b[0] is not (0 or 127) && b[0] < 224 && !(b[0] == 169 && b[1] == 254);
    }

    /// <summary>Bağlantının kaynak adresi (IPv6'ya gömülü IPv4 açılır); kullanılamıyorsa null.</summary>
    public static string? UzakAdres(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip!.Trim(), out var a)) return null;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        var metin = a.ToString();
        return KullanilabilirMi(metin) ? metin : null;
    }

    private static readonly string[] SanalIzler =
    [
        "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "wsl", "docker", "vpn", "tap-", "tap adapter",
        "wireguard", "tunnel", "loopback", "fortinet", "forticlient", "anyconnect", "globalprotect", "pangp",
        "zerotier", "tailscale", "hamachi", "npcap", "teredo", "isatap", "wan miniport",
    ];

    /// <summary>Kart sanal/VPN/WSL/Hyper-V bağdaştırıcısı mı (adından ya da açıklamasından)?</summary>
    public static bool SanalArayuzMu(string? ad, string? aciklama)
    {
        var m = ((ad ?? "") + " " + (aciklama ?? "")).ToLowerInvariant();
        return SanalIzler.Any(m.Contains);
    }

    /// <summary>
    /// Heartbeat'te bildirilecek kartı seçer: açık ve kullanılabilir IPv4'ü olan kartlardan önce ağ geçidi olan
    /// fiziksel kart, sonra fiziksel kart, sonra ağ geçidi olan sanal kart (ör. Hyper-V sunucusunun dış anahtarı).
    /// </summary>
    public static Aday? Sec(List<Aday> adaylar)
    {
        var uygun = adaylar.Where(a => a.acik && KullanilabilirMi(a.ipv4)).ToList();
        return uygun.FirstOrDefault(a => a.agGecidiVar && !SanalArayuzMu(a.ad, a.aciklama))
            ?? uygun.FirstOrDefault(a => !SanalArayuzMu(a.ad, a.aciklama))
            ?? uygun.FirstOrDefault(a => a.agGecidiVar);
    }
}

/// <summary>IP grubu ağ adresi listesinin denetimi.</summary>
public static class AgAraligi
{
    private const int EnFazlaAdres = 65536;

    /// <summary>
    /// Virgül, noktalı virgül ya da satırla ayrılmış kalemleri (192.168.1.0/24, 10.0.0.1-10.0.0.50, 10.0.0.5) denetler.
    /// Hatalıysa Türkçe mesaj, geçerliyse null döner.
    /// </summary>
    public static string? Dogrula(string? araliklar, bool bosOlabilir)
    {
        var kalemler = (araliklar ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        if (kalemler.Count == 0)
            return bosOlabilir ? null : "En az bir ağ adresi girin (ör. 192.168.1.0/24).";
        foreach (var k in kalemler)
        {
            var hata = KalemHatasi(k);
            if (hata != null) return $"\"{k}\": {hata}";
        }
        return null;
    }

    private static string? KalemHatasi(string k)
    {
        const string Ornek = "geçerli bir ağ adresi değil. Örnek: 192.168.1.0/24, 10.0.0.1-10.0.0.50 ya da 10.0.0.5";
        var bolu = k.IndexOf('/');
        if (bolu >= 0)
        {
            if (Sayi(k[..bolu]) is null || !int.TryParse(k[(bolu + 1)..], out var on) || on is < 0 or > 32) return Ornek;
            return on < 16 ? "ağ çok büyük; en fazla /16 girilebilir." : null;
        }
        var tire = k.IndexOf('-');
        if (tire >= 0)
        {
            var bas = Sayi(k[..tire]);
            var son = Sayi(k[(tire + 1)..]);
            if (bas is null || son is null) return Ornek;
            if (son < bas) return "aralığın sonu başından küçük.";
            return son - bas >= EnFazlaAdres ? $"aralık çok büyük; en fazla {EnFazlaAdres} adres girilebilir." : null;
        }
        return Sayi(k) is null ? Ornek : null;
    }

    /// <summary>Noktalı dört sayı biçimindeki IPv4'ü sayıya çevirir; değilse null.</summary>
    private static uint? Sayi(string ip)
    {
        var p = ip.Trim().Split('.');
        if (p.Length != 4) return null;
        uint s = 0;
        foreach (var x in p)
        {
            if (x.Length is 0 or > 3 || !x.All(char.IsDigit) || int.Parse(x) > 255) return null;
            s = (s << 8) | uint.Parse(x);
        }
        return s;
    }
}
