using System.Net;
using System.Net.Sockets;
using System.Text;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// SNMP trap alıcısı. "SnmpTrapEnabled" açıkken "SnmpTrapPort" (varsayılan 162) UDP portunu dinler;
/// gelen v1/v2c trap'leri çözüp cihaz adıyla alarm kaydına (metric "snmptrap") yazar.
/// Port açılamazsa (162 yetki ister, ya da doluysa) uyarı yazar ve ayar değişince yeniden dener;
/// servis asla hata fırlatıp sunucuyu durdurmaz.
/// </summary>
public sealed class SnmpTrapServisi : BackgroundService
{
    private const string AnahtarAcik = "SnmpTrapEnabled";
    private const string AnahtarPort = "SnmpTrapPort";

    private static readonly Dictionary<string, string> BilinenTraplar = new()
    {
        ["1.3.6.1.6.3.1.1.5.1"] = "Soğuk başlatma (coldStart)",
        ["1.3.6.1.6.3.1.1.5.2"] = "Sıcak başlatma (warmStart)",
        ["1.3.6.1.6.3.1.1.5.3"] = "Port düştü (linkDown)",
        ["1.3.6.1.6.3.1.1.5.4"] = "Port açıldı (linkUp)",
        ["1.3.6.1.6.3.1.1.5.5"] = "Kimlik doğrulama hatası (authenticationFailure)",
    };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<SnmpTrapServisi> _logger;

    public SnmpTrapServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<SnmpTrapServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int? hataliPort = null;
        int denenen = 162;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var (acik, port) = await AyarlarAsync(stoppingToken);
                denenen = port;
                if (acik && port != hataliPort)
                {
                    using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                    hataliPort = null;
                    _logger.LogInformation("[SNMP-TRAP] UDP {Port} dinleniyor", port);
                    await DinleAsync(udp, port, stoppingToken);
                    continue;
                }
                if (!acik) hataliPort = null;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (SocketException ex)
            {
                hataliPort = denenen;
                _logger.LogWarning("[SNMP-TRAP] UDP {Port} açılamadı ({Hata}); 162 gibi düşük portlar yönetici yetkisi ister. Ayar değişince yeniden denenecek.",
                    denenen, ex.SocketErrorCode);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "[SNMP-TRAP] Dinleyici hatası"); }

            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Ayar kapanana ya da port değişene kadar (dakikada bir bakılır) trap alır.</summary>
    private async Task DinleAsync(UdpClient udp, int port, CancellationToken ct)
    {
        var sonBakis = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            using var dakika = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dakika.CancelAfter(TimeSpan.FromMinutes(1));
            try
            {
                var paket = await udp.ReceiveAsync(dakika.Token);
                if (Coz(paket.Buffer) is { } trap) await KaydetAsync(paket.RemoteEndPoint.Address, trap, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (SocketException ex) { _logger.LogDebug(ex, "[SNMP-TRAP] Alma hatası"); }

            if (DateTime.UtcNow - sonBakis < TimeSpan.FromMinutes(1)) continue;
            sonBakis = DateTime.UtcNow;
            var (acik, yeniPort) = await AyarlarAsync(ct);
            if (!acik || yeniPort != port)
            {
                _logger.LogInformation("[SNMP-TRAP] Dinleyici kapatıldı (açık={Acik}, port={Port})", acik, yeniPort);
                return;
            }
        }
    }

    private async Task<(bool Acik, int Port)> AyarlarAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayar = await db.AppSettings.AsNoTracking().Where(s => s.Key == AnahtarAcik || s.Key == AnahtarPort)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        bool acik = ayar.TryGetValue(AnahtarAcik, out var a) && a.Equals("true", StringComparison.OrdinalIgnoreCase);
        int port = ayar.TryGetValue(AnahtarPort, out var p) && int.TryParse(p, out var n) && n is > 0 and < 65536 ? n : 162;
        return (acik, port);
    }

    private sealed record Trap(string TrapOid, List<(string Oid, string Deger)> Degiskenler);

    private async Task KaydetAsync(IPAddress kaynak, Trap trap, CancellationToken ct)
    {
        var ip = (kaynak.IsIPv4MappedToIPv6 ? kaynak.MapToIPv4() : kaynak).ToString();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var cihaz = await db.NetworkDevices.AsNoTracking().Where(d => d.IpAddress == ip)
            .Select(d => d.Name).FirstOrDefaultAsync(ct);
        var mesaj = Ozet(trap);
        db.AlertLogs.Add(new AlertLogEntity
        {
            AgentId = "",
            MachineName = Kisalt(string.IsNullOrWhiteSpace(cihaz) ? ip : $"{cihaz} ({ip})", 128),
            Metric = "snmptrap",
            Message = Kisalt(mesaj, 500),
        });
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("[SNMP-TRAP] {Ip}: {Mesaj}", ip, mesaj);
    }

    private static string Ozet(Trap trap)
    {
        var ad = BilinenTraplar.GetValueOrDefault(trap.TrapOid, trap.TrapOid);
        var ayrinti = trap.Degiskenler
            .Where(v => v.Oid != "1.3.6.1.2.1.1.3.0" && v.Oid != "1.3.6.1.6.3.1.1.4.1.0")
            .Select(v => $"{v.Oid}={v.Deger}");
        return $"SNMP trap: {ad}" + (trap.Degiskenler.Count > 0 ? " — " + string.Join("; ", ayrinti) : "");
    }

    /// <summary>SNMPv1 Trap-PDU ve v2c SNMPv2-Trap çözümü; başka paket için null.</summary>
    private static Trap? Coz(byte[] veri)
    {
        try
        {
            int i = 0;
            var (t, mesaj) = Oku(veri, ref i);
            if (t != 0x30) return null;
            i = 0;
            Oku(mesaj, ref i);
            Oku(mesaj, ref i);
            var (pduTuru, pdu) = Oku(mesaj, ref i);
            i = 0;
            string trapOid;
            if (pduTuru == 0xA4)
            {
                var kurum = Oid(Oku(pdu, ref i).Icerik);
                Oku(pdu, ref i);
                var genel = (int)Sayi(Oku(pdu, ref i).Icerik);
                var ozel = Sayi(Oku(pdu, ref i).Icerik);
                Oku(pdu, ref i);
                // RFC 3584: v1 genel trap n → 1.3.6.1.6.3.1.1.5.(n+1); kurumsal trap → kurum.0.özel
                trapOid = genel < 6 ? $"1.3.6.1.6.3.1.1.5.{genel + 1}" : $"{kurum}.0.{ozel}";
            }
            else if (pduTuru == 0xA7)
            {
                Oku(pdu, ref i); Oku(pdu, ref i); Oku(pdu, ref i);
                trapOid = "";
            }
            else return null;

            var liste = Oku(pdu, ref i).Icerik;
            var degiskenler = new List<(string, string)>();
            for (int j = 0; j < liste.Length;)
            {
                var bag = Oku(liste, ref j).Icerik;
                int k = 0;
                var oid = Oid(Oku(bag, ref k).Icerik);
                var (tag, icerik) = Oku(bag, ref k);
                var deger = Deger(tag, icerik);
                if (oid == "1.3.6.1.6.3.1.1.4.1.0") trapOid = deger;
                degiskenler.Add((oid, deger));
            }
            return new Trap(trapOid, degiskenler);
        }
        catch (FormatException) { return null; }
    }

    private static string Deger(byte tag, byte[] c) => tag switch
    {
        0x02 => Sayi(c).ToString(),
        0x04 => c.All(b => b >= 0x20 || b is 0x09 or 0x0A or 0x0D) ? Encoding.UTF8.GetString(c) : BitConverter.ToString(c).Replace('-', ':'),
        0x06 => Oid(c),
        0x40 => string.Join(".", c),
        0x41 or 0x42 or 0x43 or 0x46 => c.Aggregate(0UL, (v, b) => (v << 8) | b).ToString(),
        _ => "",
    };

    private static long Sayi(byte[] c)
    {
        long v = c.Length > 0 && c[0] >= 0x80 ? -1 : 0;
        foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    private static string Oid(byte[] c)
    {
        var sb = new StringBuilder();
        ulong v = 0;
        bool ilk = true;
        foreach (var b in c)
        {
            v = (v << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (ilk) { var x = v < 40 ? 0UL : v < 80 ? 1UL : 2UL; sb.Append(x).Append('.').Append(v - x * 40); ilk = false; }
            else sb.Append('.').Append(v);
            v = 0;
        }
        return sb.ToString();
    }

    private static (byte Tag, byte[] Icerik) Oku(byte[] veri, ref int i)
    {
        if (i + 2 > veri.Length) throw new FormatException();
        byte tag = veri[i++];
        int n = veri[i++];
        if ((n & 0x80) != 0)
        {
            int k = n & 0x7F;
            if (k is 0 or > 4 || i + k > veri.Length) throw new FormatException();
            n = 0;
            while (k-- > 0) n = (n << 8) | veri[i++];
        }
        if (n < 0 || i + n > veri.Length) throw new FormatException();
        var icerik = veri.AsSpan(i, n).ToArray();
        i += n;
        return (tag, icerik);
    }

    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n];
}
