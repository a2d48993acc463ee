using System.Globalization;
using System.Text.RegularExpressions;
using MerkezKontrol.Shared;
using Renci.SshNet;

namespace MerkezKontrol.Server.Services;

/// <summary>SSH ile okunan cihaz bilgisi (panelin SshDeviceInfoDto'su ile aynı biçim).</summary>
public sealed class SshScanResult
{
    public string Hostname { get; set; } = "";
    public string OsName { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string DeviceModel { get; set; } = "";
    public string ThrottleStatus { get; set; } = "";
    public string CpuModel { get; set; } = "";
    public int CpuCores { get; set; }
    public double CpuTemperature { get; set; }
    public double CpuUsagePercent { get; set; }
    public double LoadAvg1 { get; set; }
    public double LoadAvg5 { get; set; }
    public double LoadAvg15 { get; set; }
    public long TotalMemoryMB { get; set; }
    public long UsedMemoryMB { get; set; }
    public long FreeMemoryMB { get; set; }
    public long SwapTotalMB { get; set; }
    public long SwapUsedMB { get; set; }
    public long TotalDiskGB { get; set; }
    public long UsedDiskGB { get; set; }
    public long FreeDiskGB { get; set; }
    public double DiskUsedPercent { get; set; }
    public int ProcessCount { get; set; }
    public string UptimeInfo { get; set; } = "";
    public string LastBootTime { get; set; } = "";
    public List<string> LoggedInUsers { get; set; } = new();
    public List<string> ListeningPorts { get; set; } = new();
    public List<string> DockerContainers { get; set; } = new();
    public List<string> TopProcesses { get; set; } = new();
    public List<string> IpAddresses { get; set; } = new();
    public List<string> MacAddresses { get; set; } = new();
    public string DefaultGateway { get; set; } = "";
    public string DnsServers { get; set; } = "";
    public string SwitchName { get; set; } = "";
    public string SwitchIp { get; set; } = "";
    public string SwitchPort { get; set; } = "";
    public int VlanId { get; set; }
    public string VlanName { get; set; } = "";
    public string SwitchPortStatus { get; set; } = "";
    public string SwitchPortSpeed { get; set; } = "";
    public bool Success { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>
/// SSH ile Linux/Unix cihazlardan (sunucu, Raspberry Pi, ESXi) kimlik, kaynak ve ağ bilgisini okur.
/// Parola şifreli saklanmış olabilir (<see cref="SecretProtector"/>), düz metin de kabul edilir.
/// </summary>
public sealed class SshScanService
{
    private static readonly TimeSpan Zaman = TimeSpan.FromSeconds(15);

    // Her bölüm "@@ad" satırıyla başlar; eksik araçlar sessizce boş bölüm bırakır.
    private const string Betik =
        "echo @@host; hostname; echo @@os; cat /etc/os-release 2>/dev/null; echo @@uname; uname -sr; " +
        "echo @@vmware; vmware -v 2>/dev/null; " +
        "echo @@model; cat /proc/device-tree/model 2>/dev/null | tr -d '\\0'; echo; " +
        "echo @@throttle; vcgencmd get_throttled 2>/dev/null; " +
        "echo @@cpu; grep -m1 -i 'model name' /proc/cpuinfo; echo @@cores; nproc 2>/dev/null; " +
        "echo @@temp; cat /sys/class/thermal/thermal_zone0/temp 2>/dev/null; " +
        "echo @@stat; head -1 /proc/stat; sleep 1; head -1 /proc/stat; " +
        "echo @@load; cat /proc/loadavg; echo @@mem; cat /proc/meminfo; " +
        "echo @@disk; df -P -k / | tail -1; " +
        "echo @@uptime; uptime -p 2>/dev/null; echo @@boot; uptime -s 2>/dev/null; " +
        "echo @@who; who 2>/dev/null; echo @@ports; (ss -tlnH 2>/dev/null || netstat -tln 2>/dev/null); " +
        "echo @@docker; docker ps --format '{{.Names}} ({{.Image}}) {{.Status}}' 2>/dev/null; " +
        "echo @@top; ps -eo comm,pcpu,pmem --sort=-pcpu 2>/dev/null | head -6; " +
        "echo @@ps; ps -e 2>/dev/null | wc -l; " +
        "echo @@ip; ip -o -4 addr show 2>/dev/null; echo @@mac; cat /sys/class/net/*/address 2>/dev/null; " +
        "echo @@gw; ip route show default 2>/dev/null; echo @@dns; grep -i '^nameserver' /etc/resolv.conf 2>/dev/null";

    private readonly SecretProtector _sir;
    private readonly ILogger<SshScanService> _logger;

    public SshScanService(SecretProtector sir, ILogger<SshScanService> logger)
    {
        _sir = sir;
        _logger = logger;
    }

    public Task<SshScanResult> ScanAsync(string ip, string user, string password) => ScanAsync(ip, user, password, 22);

    public async Task<SshScanResult> ScanAsync(string ip, string user, string password, int port, CancellationToken ct = default)
    {
        try
        {
            using var istemci = Istemci(ip, port, user, password);
            await istemci.ConnectAsync(ct);
            using var komut = istemci.CreateCommand(Betik);
            komut.CommandTimeout = TimeSpan.FromSeconds(30);
            var cikti = await Task.Run(() => komut.Execute(), ct);
            istemci.Disconnect();
            var sonuc = Coz(cikti);
            sonuc.Success = sonuc.Hostname.Length > 0 || sonuc.OsName.Length > 0;
            if (!sonuc.Success) sonuc.Error = "Cihaz SSH komutlarına yanıt vermedi (Linux/Unix kabuğu bulunamadı).";
            return sonuc;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[SSH] {Ip} taranamadı", ip);
            return new SshScanResult { Error = Hata(ex) };
        }
    }

    /// <summary>Tek komut çalıştırır; çıktı ve çıkış koduna göre sonuç.</summary>
    public async Task<(bool Success, string Output, string Error)> KomutCalistirAsync(string ip, int port, string user, string password,
        string komut, CancellationToken ct = default)
    {
        try
        {
            using var istemci = Istemci(ip, port, user, password);
            await istemci.ConnectAsync(ct);
            using var k = istemci.CreateCommand(komut);
            k.CommandTimeout = TimeSpan.FromSeconds(30);
            string cikti;
            try { cikti = await Task.Run(() => k.Execute(), ct); }
            // reboot/shutdown bağlantıyı komut bitmeden kesebilir: gönderilmiş sayılır.
            catch (Exception) when (!istemci.IsConnected) { return (true, "", ""); }
            try { istemci.Disconnect(); } catch { }
            return k.ExitStatus is null or 0 ? (true, cikti, "") : (false, cikti, string.IsNullOrWhiteSpace(k.Error) ? $"Çıkış kodu {k.ExitStatus}" : k.Error.Trim());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, "", Hata(ex)); }
    }

    private SshClient Istemci(string ip, int port, string user, string password)
    {
        var sifre = _sir.Unprotect(password);
        var kb = new KeyboardInteractiveAuthenticationMethod(user);
        kb.AuthenticationPrompt += (_, e) => { foreach (var s in e.Prompts) s.Response = sifre; };
        return new SshClient(new Renci.SshNet.ConnectionInfo(ip.Trim(), port is > 0 and < 65536 ? port : 22, user,
            new PasswordAuthenticationMethod(user, sifre), kb) { Timeout = Zaman });
    }

    private static string Hata(Exception ex) =>
        ex.Message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) || ex is Renci.SshNet.Common.SshAuthenticationException
            ? "Kullanıcı adı ya da parola kabul edilmedi."
            : ex is System.Net.Sockets.SocketException or Renci.SshNet.Common.SshOperationTimeoutException
                ? "Cihaza SSH ile ulaşılamadı (adres, port ya da güvenlik duvarı)."
                : HataCevirici.Turkce(ex);

    internal static SshScanResult Coz(string cikti)
    {
        var b = new Dictionary<string, List<string>>();
        List<string>? cari = null;
        foreach (var ham in cikti.Split('\n'))
        {
            var s = ham.TrimEnd('\r');
            if (s.StartsWith("@@")) { cari = b[s[2..].Trim()] = new(); continue; }
            if (cari != null && s.Trim().Length > 0) cari.Add(s.Trim());
        }
        List<string> B(string ad) => b.GetValueOrDefault(ad) ?? new();
        string Ilk(string ad) => B(ad).FirstOrDefault() ?? "";
        static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        var r = new SshScanResult { Hostname = Ilk("host") };
        var os = B("os").Select(x => x.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim('"'));
        var uname = Ilk("uname").Split(' ', 2);
        var vmware = Ilk("vmware");
        if (vmware.Length > 0) { r.OsName = vmware; r.OsVersion = Regex.Match(vmware, @"\d+(\.\d+)+").Value; }
        else
        {
            r.OsName = os.GetValueOrDefault("PRETTY_NAME") ?? os.GetValueOrDefault("NAME") ?? uname[0];
            r.OsVersion = uname.Length > 1 ? uname[1] : "";
        }
        r.DeviceModel = Ilk("model");
        r.ThrottleStatus = Ilk("throttle").Replace("throttled=", "");
        r.CpuModel = Ilk("cpu").Split(':', 2).ElementAtOrDefault(1)?.Trim() ?? "";
        r.CpuCores = int.TryParse(Ilk("cores"), out var c) ? c : 0;
        if (double.TryParse(Ilk("temp"), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) r.CpuTemperature = Math.Round(t / 1000, 1);

        var stat = B("stat").Where(x => x.StartsWith("cpu ")).Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(D).ToArray()).ToList();
        if (stat.Count == 2 && stat[0].Length >= 4)
        {
            double Bos(double[] v) => v[3] + (v.Length > 4 ? v[4] : 0);
            var toplam = stat[1].Sum() - stat[0].Sum();
            if (toplam > 0) r.CpuUsagePercent = Math.Round(100 * (1 - (Bos(stat[1]) - Bos(stat[0])) / toplam), 1);
        }
        var load = Ilk("load").Split(' ');
        if (load.Length >= 3) { r.LoadAvg1 = D(load[0]); r.LoadAvg5 = D(load[1]); r.LoadAvg15 = D(load[2]); }

        var mem = B("mem").Select(x => x.Split(':', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => (long)(D(p[1].Replace("kB", "").Trim()) / 1024));
        r.TotalMemoryMB = mem.GetValueOrDefault("MemTotal");
        r.FreeMemoryMB = mem.TryGetValue("MemAvailable", out var kullanilabilir) ? kullanilabilir : mem.GetValueOrDefault("MemFree");
        r.UsedMemoryMB = Math.Max(0, r.TotalMemoryMB - r.FreeMemoryMB);
        r.SwapTotalMB = mem.GetValueOrDefault("SwapTotal");
        r.SwapUsedMB = Math.Max(0, r.SwapTotalMB - mem.GetValueOrDefault("SwapFree"));

        var disk = Ilk("disk").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (disk.Length >= 5)
        {
            r.TotalDiskGB = (long)(D(disk[1]) / 1024 / 1024);
            r.UsedDiskGB = (long)(D(disk[2]) / 1024 / 1024);
            r.FreeDiskGB = (long)(D(disk[3]) / 1024 / 1024);
            r.DiskUsedPercent = D(disk[4].TrimEnd('%'));
        }

        r.UptimeInfo = Ilk("uptime");
        r.LastBootTime = Ilk("boot");
        r.LoggedInUsers = B("who").Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).Distinct().ToList();
        r.ListeningPorts = B("ports").Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 4 && (p[0] == "LISTEN" || p[0].StartsWith("tcp")))
            .Select(p => p[3].Split(':').Last())
            .Where(p => p.All(char.IsDigit) && p.Length > 0).Distinct().OrderBy(p => int.Parse(p)).ToList();
        r.DockerContainers = B("docker");
        r.TopProcesses = B("top").Skip(1).Take(5).ToList();
        r.ProcessCount = int.TryParse(Ilk("ps"), out var ps) ? Math.Max(0, ps - 1) : 0;
        r.IpAddresses = B("ip").Select(x => Regex.Match(x, @"inet (\d+\.\d+\.\d+\.\d+)").Groups[1].Value)
            .Where(x => x.Length > 0 && !x.StartsWith("127.")).Distinct().ToList();
        r.MacAddresses = B("mac").Select(x => x.ToUpperInvariant())
            .Where(x => x.Length == 17 && x != "00:00:00:00:00:00").Distinct().ToList();
        r.DefaultGateway = Regex.Match(Ilk("gw"), @"via (\S+)").Groups[1].Value;
        r.DnsServers = string.Join(", ", B("dns").Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)).OfType<string>());
        return r;
    }
}
