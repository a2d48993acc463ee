using System.Net;
namespace MerkezKontrol.Server.Services;

/// <summary>SNMP yönlendirme tablosu ayrıştırıcısı.</summary>
public static class RotaTablosu
{
    public const string InetCidr = "1.3.6.1.2.1.4.24.7.1";
    public const string IpCidr   = "1.3.6.1.2.1.4.24.4.1";
    public const string Eski     = "1.3.6.1.2.1.4.21.1";
    public const int EnCok       = 2000;

    public static List<Rota> InetCidrCoz(IReadOnlyDictionary<string, string> arayuz,
        IReadOnlyDictionary<string, string> tur, IReadOnlyDictionary<string, string> protokol,
        IReadOnlyDictionary<string, string> metrik, IReadOnlyDictionary<string, string> adlar)
    {
        var liste = new List<Rota>();
        foreach (var (dizin, nh) in arayuz)
        {
            var p = Sayilar(dizin);
            // Yalnızca IPv4 hedefler: 1.4.hedef(4).uzunluk
            if (p is null || p.Length < 8 || p[0] != 1 || p[1] != 4) continue;
            var hedef = $"{p[2]}.{p[3]}.{p[4]}.{p[5]}";
            int onek = p[6];
            if (onek < 0 || onek > 32) continue;
            int i = 7;
            // Index layout after the prefix length is a selector length followed by that many
            // selector numbers, then the next-hop address type and length; i is moved past the
            // selector so it points at the next-hop type.
            int seciciUzunluk = p[i]; i += 1 + seciciUzunluk;
            if (seciciUzunluk < 0 || i + 1 >= p.Length) continue;
            string atlama = "";
            // Next hop is filled only for an IPv4 type of 1 and length 4; any other address type
            // leaves it empty.
            if (p[i] == 1 && p[i + 1] == 4 && i + 5 < p.Length)
                atlama = $"{p[i + 2]}.{p[i + 3]}.{p[i + 4]}.{p[i + 5]}";
            liste.Add(Olustur(hedef, onek, atlama, nh, tur.GetValueOrDefault(dizin), protokol.GetValueOrDefault(dizin),
                metrik.GetValueOrDefault(dizin), adlar, true));
        }
        return Sirala(liste);
    }

    public static List<Rota> IpCidrCoz(IReadOnlyDictionary<string, string> arayuz,
        IReadOnlyDictionary<string, string> tur, IReadOnlyDictionary<string, string> protokol,
        IReadOnlyDictionary<string, string> metrik, IReadOnlyDictionary<string, string> adlar)
    {
        var liste = new List<Rota>();
        foreach (var (dizin, nh) in arayuz)
        {
            var p = Sayilar(dizin);
            // Exactly 13 numbers: destination (4), mask (4), TOS (1), next hop (4). Indices of any
            // other length are skipped.
            if (p is null || p.Length != 13) continue;            // ipv4 hedef.maske.tos.atlama
            int onek = OnekUzunlugu($"{p[4]}.{p[5]}.{p[6]}.{p[7]}");
            if (onek < 0) continue;
            liste.Add(Olustur($"{p[0]}.{p[1]}.{p[2]}.{p[3]}", onek, $"{p[9]}.{p[10]}.{p[11]}.{p[12]}",
                nh, tur.GetValueOrDefault(dizin), protokol.GetValueOrDefault(dizin), metrik.GetValueOrDefault(dizin),
                adlar, true));
        }
        return Sirala(liste);
    }

    public static List<Rota> EskiCoz(IReadOnlyDictionary<string, string> arayuz, IReadOnlyDictionary<string, string> metrik,
        IReadOnlyDictionary<string, string> atlama, IReadOnlyDictionary<string, string> tur,
        IReadOnlyDictionary<string, string> protokol, IReadOnlyDictionary<string, string> maske,
        IReadOnlyDictionary<string, string> adlar)
    {
        var liste = new List<Rota>();
        foreach (var (dizin, d) in arayuz)
        {
            var p = Sayilar(dizin);
            // In this table the index is the destination address itself, so it must have exactly
            // four parts and is passed on unchanged as the destination.
            if (p is null || p.Length != 4) continue;
            int onek = OnekUzunlugu(maske.GetValueOrDefault(dizin) ?? "");
            if (onek < 0) continue;
            liste.Add(Olustur(dizin, onek, atlama.GetValueOrDefault(dizin) ?? "", d, tur.GetValueOrDefault(dizin),
                protokol.GetValueOrDefault(dizin), metrik.GetValueOrDefault(dizin), adlar, false));
        }
        return Sirala(liste);
    }

    private static Rota Olustur(string hedef, int onek, string atlama, string ifNo, string? tur, string? protokol,
        string? metrik, IReadOnlyDictionary<string, string> adlar, bool yeni)
    {
        int.TryParse(ifNo, out int no);
        int.TryParse(metrik, out int met);
        string ad = adlar.TryGetValue(no.ToString(), out var a) ? Temiz(a) : "";
        return new Rota(hedef, onek, atlama == "0.0.0.0" ? "" : atlama, no, ad, TurAdi(tur, yeni),
            ProtokolAdi(protokol), met < 0 ? 0 : met);
    }

    /// <summary>
    /// Default routes (prefix 0) sort first, then by numeric address and prefix length; only the
    /// first EnCok (2000) rows are kept.
    /// </summary>
    private static List<Rota> Sirala(List<Rota> liste) => liste
        .OrderBy(r => r.Onek != 0 ? 1 : 0).ThenBy(r => AdresSayisi(r.Hedef)).ThenBy(r => r.Onek).Take(EnCok).ToList();

    private static uint AdresSayisi(string ip)
        => IPAddress.TryParse(ip, out var x) && x.GetAddressBytes() is { Length: 4 } b
            ? ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3] : 0;

    private static int[]? Sayilar(string dizin)
    {
        var pp = dizin.Trim('.').Split('.');
        var sonuc = new int[pp.Length];
        for (int i = 0; i < pp.Length; i++)
            if (!int.TryParse(pp[i], out sonuc[i]) || sonuc[i] < 0) return null;
        return sonuc;
    }

    public static int OnekUzunlugu(string maske)
    {
        if (!IPAddress.TryParse(maske.Trim(), out var ip) || ip.GetAddressBytes() is not { Length: 4 } b) return -1;
        uint deger = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        int sayac = 0;
        while (sayac < 32 && (deger & (0x80000000 >>> sayac)) != 0) sayac++;
        // Any one bit left after the leading run means a non-contiguous mask; the sayac != 32
        // check covers a full mask, since shifting a uint by 32 keeps the value unchanged.
        return deger << sayac != 0 && sayac != 32 ? -1 : sayac;  // bitişik olmayan maske geçersizdir
    }

    // 2 reddet · 3 doğrudan · 4 ağ geçidi · 5 kara delik; eski tabloda 2 geçersiz demektir.
    private static string TurAdi(string? t, bool yeni) => t switch
    {
        "3" => "Doğrudan bağlı", "4" => "Ağ geçidi üzerinden",
        "2" => yeni ? "Reddet" : "Geçersiz", "5" => yeni ? "Kara delik" : "", _ => "",
    };
    private static string ProtokolAdi(string? p) => p switch
    {
        "1" => "", "2" => "Yerel", "3" => "Statik", "4" => "ICMP", "8" => "RIP", "9" => "IS-IS",
        "11" => "IGRP", "13" => "OSPF", "14" => "BGP", "16" => "EIGRP", _ => p is null or "" ? "" : "Diğer (" + p + ")",
    };
    private static string Temiz(string s)
    {
        var x = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Interface names are cut to 64 characters after control characters are removed.
        return x.Length <= 64 ? x : x[..64];
    }

    public sealed record Rota(string Hedef, int Onek, string SonrakiAtlama, int ArayuzNo, string Arayuz, string Tur,
        string Protokol, int Metrik);
}
