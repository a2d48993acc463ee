using System.Management;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.SignalR.Client;
using MerkezKontrol.Agent.Services.Masaustu;
using MerkezKontrol.Agent.Services.UsbPolicy;
using MerkezKontrol.Agent.Services.WebFilter;
using MerkezKontrol.Agent.Services.Izleme;
using MerkezKontrol.Agent.Services.UygulamaEngel;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Bağlantı çekirdeği: alanlar, hub bağlantısı (/hubs/meshbridge, MessagePack, X-Agent-Secret), yeniden bağlanma.</summary>
public sealed partial class AgentHubClient : IAsyncDisposable
{
    private readonly ILogger<AgentHubClient> _logger;
    private readonly IConfiguration _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string _agentId = GetOrCreateAgentId();
    private readonly EkranYakalayici _screenCapture;
    private readonly SemaphoreSlim _ekranKilidi = new(1, 1);
    private CancellationTokenSource? _screenCts;
    private volatile bool _ekranAkisiCalisiyor;
    private string? _lastStreamClientId;
    private int _lastStreamQuality = 50;
    private readonly DateTimeOffset? _acilisZamani = PowerEventTracker.AcilisZamani;
    private int _selfUpdateRunning;
    private HashSet<string> _lastKnownUsbDeviceIds = new();
    private HubConnection? _hub;
    private int _arkaPlanBasladi;

    private readonly HardwareInventoryService _envanter;
    private readonly FileManagerService _dosyalar;
    private readonly DefenderService _defender;
    private readonly DosyaDagitimAlici _dosyaDagitim;
    private readonly WindowsUpdateService _windowsUpdate;
    private readonly InstalledSoftwareListService _kuruluYazilim = new();
    private readonly SoftwareInstallerService _kurucu = new();
    private readonly UserConsentService _onay = new();
    private readonly UserProfileCleanupService _profiller = new();

    private static readonly object _cpuKilit = new();
    private static long _cpuOncekiBosta, _cpuOncekiCekirdek, _cpuOncekiKullanici;
    private static DateTime _cpuOncekiZaman = DateTime.MinValue;

    private static string HeartbeatFilePath => Path.Combine(AppContext.BaseDirectory, "heartbeat.txt");
    private static string FailedVersionsFile => Path.Combine(AppContext.BaseDirectory, "failed_versions.json");
    private static readonly string MakineAnahtari = MakineAnahtariUret();

    public bool IsConnected => _hub?.State == HubConnectionState.Connected;
    public string AgentId => _agentId;

    public AgentHubClient(ILogger<AgentHubClient> logger, IConfiguration config, ILoggerFactory loggerFactory,
        HardwareInventoryService envanter, FileManagerService dosyalar, DefenderService defender,
        DosyaDagitimAlici dosyaDagitim, WindowsUpdateService windowsUpdate)
    {
        _logger = logger;
        _config = config;
        _loggerFactory = loggerFactory;
        _envanter = envanter;
        _dosyalar = dosyalar;
        _defender = defender;
        _dosyaDagitim = dosyaDagitim;
        _windowsUpdate = windowsUpdate;
        _screenCapture = new EkranYakalayici(_agentId);
    }

    private string SunucuUrl => (_config["Agent:ServerUrl"] ?? "https://localhost:5001").TrimEnd('/');
    private string Anahtar => (_config["Agent:Secret"] ?? "").Trim();

    public async Task ConnectAsync(CancellationToken ct)
    {
        _hub = new HubConnectionBuilder()
            .WithUrl($"{SunucuUrl}/hubs/meshbridge", options =>
            {
                if (Anahtar.Length > 0) options.Headers["X-Agent-Secret"] = Anahtar;
                AgentTlsPolicy.HubTls(options);
            })
            .AddMessagePackProtocol()
            .WithAutomaticReconnect()
            .Build();

        IsleyicileriKaydet(_hub);
        _hub.Reconnected += async _ =>
        {
            _logger.LogInformation("Hub yeniden bağlandı");
            try { await HeartbeatGonder(); } catch (Exception ex) { _logger.LogWarning(ex, "Yeniden bağlanma heartbeat'i gönderilemedi"); }
            await ResumeScreenStreamIfActiveAsync();
        };
        _hub.Closed += ex =>
        {
            // Otomatik yeniden bağlanma da tükenirse döngü baştan kurar.
            _logger.LogWarning(ex, "Hub bağlantısı kapandı");
            if (!ct.IsCancellationRequested) _ = Task.Run(() => BaglanDongusuAsync(ct));
            return Task.CompletedTask;
        };

        await BaglanDongusuAsync(ct);
    }

    private async Task BaglanDongusuAsync(CancellationToken ct)
    {
        var bekleme = 5;
        while (!ct.IsCancellationRequested && _hub is not null)
        {
            try
            {
                if (_hub.State == HubConnectionState.Disconnected) await _hub.StartAsync(ct);
                _logger.LogInformation("Hub'a bağlanıldı: {Url} (AgentId={AgentId})", SunucuUrl, _agentId);
                // Reddedilen heartbeat (lisans sınırı, silinmiş kayıt) bağlantıyı düşürmez; Worker döngüsü yeniden dener.
                try { await HeartbeatGonder(); }
                catch (Exception ex) { _logger.LogWarning("İlk heartbeat reddedildi: {Hata}", ex.Message); }
                ArkaPlanGorevleriniBaslat(ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _logger.LogWarning("Hub bağlantısı kurulamadı, {Sn} sn sonra tekrar: {Hata}", bekleme, ex.Message);
                try { await Task.Delay(TimeSpan.FromSeconds(bekleme), ct); } catch (OperationCanceledException) { return; }
                bekleme = Math.Min(bekleme * 2, 60);
            }
        }
    }

    /// <summary>Ajan kimliği, sunucu adresi ve anahtarla çalışan yan servisler; ilk bağlantıda bir kez başlar.</summary>
    private void ArkaPlanGorevleriniBaslat(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _arkaPlanBasladi, 1) != 0) return;
        var log = _loggerFactory.CreateLogger("MerkezKontrol.Agent");
        void Calistir(string ad, Func<Task> is_) => _ = Task.Run(async () =>
        {
            try { await is_(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.LogWarning(ex, "{Ad} durdu", ad); }
        });
        Calistir("USB izleme", () => StartUsbMonitoring(ct));
        Calistir("Güç olayı eşitleme", StartPowerEventSync);
        Calistir("İzleme", () => new IzlemeServisi(log, SunucuUrl, _agentId, Anahtar).RunAsync(ct));
        Calistir("USB politikası", () => new UsbPolitikaServisi(log, SunucuUrl, _agentId, Anahtar).RunAsync(ct));
        Calistir("Uygulama engeli", () => new UygulamaEngelServisi(log, SunucuUrl, _agentId, Anahtar).RunAsync(ct));
        Calistir("Web filtresi", () => new WebFilterService(log, SunucuUrl, _agentId, Anahtar).RunAsync(ct));
        Calistir("Masaüstü", () => new MasaustuServisi(log, SunucuUrl, _agentId, Anahtar, MasaustuDegerleri.Bul).RunAsync(ct));
        Calistir("Grup ilkesi", () => new GrupIlkesiYenileyici(log, SunucuUrl, Anahtar).RunAsync(ct));
    }

    /// <summary>Windows servisi olarak çalışıyorsa servis adı, konsol/Mono'da null.</summary>
    internal static string? GetServiceName()
    {
        if (Environment.UserInteractive || !OperatingSystem.IsWindows()) return null;
        try
        {
            var pid = Environment.ProcessId;
            using var s = new ManagementObjectSearcher($"SELECT Name FROM Win32_Service WHERE ProcessId = {pid}");
            foreach (ManagementObject mo in s.Get())
                using (mo) return mo["Name"]?.ToString();
        }
        catch { }
        return null;
    }

    private List<UsbDeviceInfo> GetConnectedUsbDevices()
    {
        var liste = new List<UsbDeviceInfo>();
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, PNPClass, Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%' OR DeviceID LIKE 'USBSTOR%'");
            foreach (ManagementObject mo in s.Get())
            {
                using (mo)
                {
                    var id = mo["DeviceID"]?.ToString() ?? "";
                    if (id.Length == 0) continue;
                    var parca = id.Split('\\');
                    liste.Add(new UsbDeviceInfo
                    {
                        DeviceId = id,
                        DeviceName = mo["Name"]?.ToString() ?? "",
                        DeviceType = mo["PNPClass"]?.ToString() ?? "",
                        Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                        SerialNumber = parca.Length > 2 ? parca[2] : ""
                    });
                }
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "USB cihazları okunamadı"); }
        return liste;
    }

    /// <summary>Yeni takılan cihaz USB politikasınca engelli bir sınıftaysa kullanıcı oturumuna bildirim düşer.</summary>
    private void UsbEngeliniBildir(List<UsbDeviceInfo> yeniCihazlar)
    {
        UsbPolitikaPayload? politika = null;
        try
        {
            var yol = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "usbpolitika_policy.json");
            if (File.Exists(yol)) politika = System.Text.Json.JsonSerializer.Deserialize<UsbPolitikaPayload>(File.ReadAllText(yol));
        }
        catch { }
        if (politika is null || politika.Mod == "serbest" || politika.GeciciIzinBitisi > DateTimeOffset.UtcNow) return;
        var engelliler = yeniCihazlar.Where(d => d.DeviceType switch
        {
            "DiskDrive" or "Floppy" => true,
            "WPD" => politika.TelefonDahil,
            "CDROM" => politika.CdDahil,
            _ => false
        }).ToList();
        if (engelliler.Count == 0) return;
        var adlar = string.Join(", ", engelliler.Select(d => string.IsNullOrEmpty(d.DeviceName) ? d.DeviceId : d.DeviceName));
        _logger.LogWarning("[USB] Politika gereği engelli cihaz takıldı: {Adlar}", adlar);
        _ = Task.Run(() =>
        {
            try { System.Windows.Forms.MessageBox.Show($"Bu USB cihazın kullanımı kurum politikası gereği {(politika.Mod == "saltokunur" ? "salt okunur yapılmıştır" : "engellenmiştir")}:\n{adlar}", "USB cihaz kısıtlı"); }
            catch { }
        });
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);
}
