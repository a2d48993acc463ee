using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MerkezKontrol.Server.Controllers;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ağ keşfi: alt ağdaki/aralıktaki adreslere ping atar, yanıt verenlerin adını (ters DNS), MAC'ini
/// (ARP tablosu) ve SNMP kimliğini okur, türünü tahmin eder ve network_devices tablosunu günceller.
/// Yanıt vermeyen kayıtlı cihazlar çevrimdışı işaretlenir. SNMP ile yönetilen switch listesi de buradadır.
/// </summary>
public sealed class NetworkScanService : INetworkScanService
{
    private static readonly string[] KorunanTurler = { "Switch", "Printer", "LinuxServer", "RaspberryPi", "VMwareHost", "NAS", "Camera", "AccessPoint", "Computer" };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ISnmpScanService _snmp;
    private readonly ILogger<NetworkScanService> _logger;

    public NetworkScanService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ISnmpScanService snmp, ILogger<NetworkScanService> logger)
    {
        _dbFactory = dbFactory;
        _snmp = snmp;
        _logger = logger;
    }

    public Task<List<NetworkDeviceEntity>> ScanSubnetAsync(string subnet, CancellationToken ct = default)
        => TaraAsync(NetworkScanController.ExpandSubnetToIpsPublic(subnet).ToList(), subnet, ct);

    public Task<List<NetworkDeviceEntity>> ScanRangeAsync(string startIp, string endIp, CancellationToken ct = default)
        => TaraAsync(NetworkScanController.ExpandSubnetToIpsPublic($"{startIp.Trim()}-{endIp.Trim()}").ToList(), $"{startIp}-{endIp}", ct);

    public async Task<List<NetworkDeviceEntity>> GetAllDevicesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var liste = await db.NetworkDevices.AsNoTracking().ToListAsync();
        return liste.OrderBy(d => IpSirasi(d.IpAddress)).ToList();
    }

    public async Task SaveSwitchConfigAsync(string ip, string community)
    {
        ip = ip.Trim();
        if (!IPAddress.TryParse(ip, out _)) throw new FormatException("Geçersiz IP adresi: " + ip);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var d = await db.NetworkDevices.FirstOrDefaultAsync(x => x.IpAddress == ip);
        if (d == null)
        {
            d = new NetworkDeviceEntity { IpAddress = ip, Name = ip, FirstDiscovered = DateTimeOffset.UtcNow };
            db.NetworkDevices.Add(d);
        }
        d.DeviceType = "Switch";
        d.IsManaged = true;
        d.SnmpCommunity = string.IsNullOrWhiteSpace(community) ? "public" : community.Trim();
        await db.SaveChangesAsync();
    }

    public async Task<List<NetworkDeviceEntity>> GetSwitchConfigsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var liste = await db.NetworkDevices.AsNoTracking().Where(d => d.DeviceType == "Switch" && d.IsManaged).ToListAsync();
        return liste.OrderBy(d => IpSirasi(d.IpAddress)).ToList();
    }

    /// <summary>Switch yönetimden çıkar; cihaz kaydı keşfedilmiş cihaz olarak kalır.</summary>
    public async Task DeleteSwitchConfigAsync(string ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var d = await db.NetworkDevices.FirstOrDefaultAsync(x => x.IpAddress == ip.Trim());
        if (d == null) return;
        d.IsManaged = false;
        await db.SaveChangesAsync();
    }

    // ------------------------------------------------------------------

    private async Task<List<NetworkDeviceEntity>> TaraAsync(List<IPAddress> ipler, string etiket, CancellationToken ct)
    {
        var canli = new ConcurrentDictionary<string, bool>();
        await Parallel.ForEachAsync(ipler, new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = ct }, async (ip, _) =>
        {
            try
            {
                using var ping = new Ping();
                var r = await ping.SendPingAsync(ip, 1000);
                if (r.Status == IPStatus.Success) canli[ip.ToString()] = true;
            }
            catch (PingException) { }
        });

        var arp = ArpTablosu();
        var bilgiler = new ConcurrentDictionary<string, (string Ad, string Mac, string Descr, string ObjId, string SnmpAd, bool Yazici, bool Web)>();
        await Parallel.ForEachAsync(canli.Keys, new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = ct }, async (ip, c) =>
        {
            string ad = "";
            try
            {
                var dns = Dns.GetHostEntryAsync(ip, c);
                if (await Task.WhenAny(dns, Task.Delay(1500, c)) == dns && dns.Result.HostName != ip) ad = dns.Result.HostName;
            }
            catch { }
            string descr = "", objId = "", snmpAd = "";
            if (await _snmp.SnmpYanitVeriyorMu(ip, "public", 700, c))
            {
                descr = await _snmp.SnmpGetAsync(ip, "public", "1.3.6.1.2.1.1.1.0") ?? "";
                objId = await _snmp.SnmpGetAsync(ip, "public", "1.3.6.1.2.1.1.2.0") ?? "";
                snmpAd = await _snmp.SnmpGetAsync(ip, "public", "1.3.6.1.2.1.1.5.0") ?? "";
            }
            bilgiler[ip] = (ad, arp.GetValueOrDefault(ip, ""), descr, objId, snmpAd,
                await PortAcikMi(ip, 9100, c), await PortAcikMi(ip, 80, c) || await PortAcikMi(ip, 443, c));
        });

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ipMetinleri = ipler.Select(i => i.ToString()).ToList();
        var kayitlar = await db.NetworkDevices.Where(d => ipMetinleri.Contains(d.IpAddress)).ToListAsync(ct);
        var ajanlar = await db.Agents.AsNoTracking().Where(a => ipMetinleri.Contains(a.IpAddress))
            .Select(a => new { a.IpAddress, a.MachineName }).ToListAsync(ct);
        var simdi = DateTimeOffset.UtcNow;
        var bulunan = new List<NetworkDeviceEntity>();

        foreach (var (ip, b) in bilgiler)
        {
            var d = kayitlar.FirstOrDefault(x => x.IpAddress == ip);
            if (d == null)
            {
                d = new NetworkDeviceEntity { IpAddress = ip, FirstDiscovered = simdi };
                db.NetworkDevices.Add(d);
            }
            var ajan = ajanlar.FirstOrDefault(a => a.IpAddress == ip);
            var ad = b.SnmpAd.Length > 0 ? b.SnmpAd : b.Ad.Length > 0 ? b.Ad : ajan?.MachineName ?? "";
            if (string.IsNullOrWhiteSpace(d.Name)) d.Name = Kes(ad.Length > 0 ? ad : ip, 128);
            if (b.Mac.Length > 0) d.MacAddress = b.Mac;
            if (b.Descr.Length > 0) d.SysDescr = Kes(b.Descr, 512);
            if (b.ObjId.Length > 0) d.SysObjectId = Kes(b.ObjId, 64);
            if (!KorunanTurler.Contains(d.DeviceType))
                d.DeviceType = ajan != null ? "Computer"
                    : b.Yazici ? "Printer"
                    : b.Descr.Length > 0 ? NetworkScanController.DetermineDeviceType(b.Descr, "")
                    : b.Web ? "WebDevice" : "NetworkDevice";
            d.IsOnline = true;
            d.LastSeen = simdi;
            bulunan.Add(d);
        }
        foreach (var d in kayitlar.Where(k => !bilgiler.ContainsKey(k.IpAddress)))
            d.IsOnline = false;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("[AG-TARAMA] {Etiket}: {Canli}/{Toplam} adres yanıt verdi", etiket, bulunan.Count, ipler.Count);
        return bulunan;
    }

    private static async Task<bool> PortAcikMi(string ip, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new TcpClient();
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zaman.CancelAfter(700);
            await tcp.ConnectAsync(ip, port, zaman.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>İşletim sisteminin ARP tablosu (IP → MAC, "AA:BB:.." biçiminde).</summary>
    private static Dictionary<string, string> ArpTablosu()
    {
        var sonuc = new Dictionary<string, string>();
        try
        {
            if (File.Exists("/proc/net/arp"))
            {
                foreach (var satir in File.ReadAllLines("/proc/net/arp").Skip(1))
                {
                    var p = satir.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 && p[3] != "00:00:00:00:00:00") sonuc[p[0]] = p[3].ToUpperInvariant();
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                var psi = new System.Diagnostics.ProcessStartInfo("arp", "-a") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var pr = System.Diagnostics.Process.Start(psi)!;
                foreach (var satir in pr.StandardOutput.ReadToEnd().Split('\n'))
                {
                    var p = satir.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 2 && IPAddress.TryParse(p[0], out _) && p[1].Count(ch => ch == '-') == 5)
                        sonuc[p[0]] = p[1].Replace('-', ':').ToUpperInvariant();
                }
                pr.WaitForExit(5000);
            }
        }
        catch { }
        return sonuc;
    }

    private static uint IpSirasi(string ip)
        => IPAddress.TryParse(ip, out var a) && a.AddressFamily == AddressFamily.InterNetwork
            ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(a.GetAddressBytes(), 0)) : uint.MaxValue;

    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];
}
