using MerkezKontrol.Agent.Services;
using MerkezKontrol.Agent.Services.Masaustu;
using System.Diagnostics;
using System.Net.Http.Json;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MerkezKontrol.Agent;

/// <summary>
/// Hosted service that runs startup cleanup, then background hub, inventory and update loops, and a
/// 30-second heartbeat loop in the foreground.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly AgentHubClient _hubClient;
    private readonly SelfServiceTrayService _trayService;
    private readonly IConfiguration _config;
    private readonly ILogger<Worker> _logger;

    public Worker(
        AgentHubClient hubClient,
        SelfServiceTrayService trayService,
        IConfiguration config,
        ILogger<Worker> logger)
    {
        _hubClient = hubClient;
        _trayService = trayService;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("MerkezKontrol Agent başlatılıyor...");

        // WMI servisi (Winmgmt) otomatik başlatma — uzak boot/shutdown/process/service/format komutları WMI bağımlı
        try { EnsureWmiServiceRunning(); } catch (Exception ex) { _logger.LogWarning(ex, "WMI servisi kontrol/başlatma başarısız"); } // Mono: StartType yok, JIT hatası metodun dışında atılır

        // Ctrl+Alt+Delete: CAD düğmesine basılmasını yazılımsal olarak etkinleştir
        // (uzaktan yönetimde fiziksel kullanıcı-bekleme ekranında gerekli).
        try
        {
            using var policyKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", writable: true);
            // If the key cannot be opened, nothing is written.
            policyKey?.SetValue("SoftwareSASGeneration", 3, RegistryValueKind.DWord);
        }
        catch { /* yönetici hakkı yoksa sessizce geç */ }

        // Startup cleanup: başarılı başlangıçta eski crash sayacını sıfırla
        var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // The key uses the same Major.Minor.Build format as localVersion in CheckForUpdateAsync.
        if (currentVersion != null)
            _hubClient.ClearFailedVersion($"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}");

        // Eski güncelleme artıklarını temizle (*.old, *.backup.exe, *.new.exe, güncelleme script'leri)
        try
        {
            var dir = AppContext.BaseDirectory;
            string[] patterns = { "*.old", "*.backup.exe", "*.new.exe", "update_agent.bat", "update.bat", "update_ready.flag" };
            foreach (var pattern in patterns)
                foreach (var f in Directory.GetFiles(dir, pattern))
                    try { File.Delete(f); } catch { }
        }
        catch { }

        // Eski update watchdog task'larını temizle (artık kullanılmıyorlar)
        try
        {
            foreach (var taskName in new[] { "MKUpdateRecovery", "MerkezKontrol_RestartAgent" })
            {
                var psi = new ProcessStartInfo("schtasks", $"/delete /tn \"{taskName}\" /f")
                {
                    CreateNoWindow = true, UseShellExecute = false
                };
                // Each schtasks call is bounded to 5 seconds. A null process is skipped.
                Process.Start(psi)?.WaitForExit(5000);
            }
        }
        catch { }

        // Tray'i başlat — bağlantı durumundan bağımsız olarak her zaman görünür kalsın
        _trayService.Start();

        // Hub bağlantısını arkaplanda başlat — ilk denemenin zaman aşımına girmesi Worker'ı bloklamasın
        _ = Task.Run(async () =>
        {
            try
            {
                await _hubClient.ConnectAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Hub bağlantısı kurulamadı");
            }
        }, stoppingToken);

        // Envanter döngüsü: ilk toplama 15 sn sonra, sonra 6 saatte bir
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            using var inventoryTimer = new PeriodicTimer(TimeSpan.FromHours(6));
            do
            {
                // The do/while form makes the first collection run right after the 15-second
                // delay, before any 6-hour tick.
                try { await _hubClient.CollectAndSendInventoryAsync(); }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Envanter gönderilemedi, 6 saat sonra tekrar denenecek");
                }
            }
            while (await inventoryTimer.WaitForNextTickAsync(stoppingToken));
        }, stoppingToken);

        // Otomatik güncelleme kontrolü — ilk 5-15 dk random delay, sonra sunucudan gelen saatte bir tekrar.
        // Random delay filo-geneli thundering herd'i engeller (tüm agent'lar aynı anda sunucuya düşmez).
        _ = Task.Run(async () =>
        {
            // Next(0, 10) yields 0–9, so the first check comes 5 to 14 minutes after start.
            var initialDelay = TimeSpan.FromMinutes(5 + Random.Shared.Next(0, 10));
            await Task.Delay(initialDelay, stoppingToken);
            await CheckForUpdateAsync();

            // Sunucudan interval bilgisi çekip o kadar saat aralıkta tekrar dene (default 24 saat = günde bir)
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Any fetch failure or non-positive value falls back to 24 hours, so this call
                    // does not throw.
                    var intervalHours = await GetAutoUpdateIntervalAsync();
                    // A new timer is built each round so an interval changed on the server takes
                    // effect on the next round. The check runs only after a full interval has
                    // passed.
                    using var timer = new PeriodicTimer(TimeSpan.FromHours(intervalHours));
                    if (!await timer.WaitForNextTickAsync(stoppingToken)) break;
                    await CheckForUpdateAsync();
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Güncelleme kontrolü başarısız, bir sonraki turda tekrar denenecek");
                    // This pause only runs while not stopping. On stop the filter skips the catch
                    // and the task ends.
                    await Task.Delay(TimeSpan.FromMinutes(30), stoppingToken);
                }
            }
        }, stoppingToken);

        // Masaüstü ayarlarını uygula — başlangıçta bir kez, sonra heartbeat döngüsünde her 10 tick'te (~5 dk) tekrar
        var masaustu = new MasaustuUygulayici(_logger, MasaustuDegerleri.Bul);
        try { masaustu.Uygula(true); } catch (Exception ex) { _logger.LogWarning(ex, "[MASAUSTU] İlk uygulama"); }

        _hubClient.CanliligiYaz();
        using var heartbeatTimer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        int masaustuSayac = 0;
        // Ticks come every 30 s, so 10 ticks make about 5 minutes between desktop re-applies.
        while (await heartbeatTimer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await _hubClient.SendHeartbeatAsync();
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Heartbeat gönderilemedi, bir sonraki döngüde tekrar denenecek");
            }

            // Masaüstü ayarlarını her 10. tick'te (~5 dk) yeniden uygula
            masaustuSayac++;
            if (masaustuSayac >= 10)
            {
                masaustuSayac = 0;
                // Repeated failures are logged only at debug level. This keeps them from flooding
                // the log every 5 minutes, unlike the first apply at startup.
                try { masaustu.Uygula(true); }
                catch (Exception ex) { _logger.LogDebug("[MASAUSTU] {Hata}", ex.Message); }
            }
        }
    }

    /// <summary>
    /// Triggers a self-update only when the server version is strictly newer and not blocked. All
    /// errors are logged, never thrown, so callers need no handling.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // ServerUrl her kontrolde config'den okunmalı — uzaktan URL değiştirilebilsin diye
            var serverUrl = _config["Agent:ServerUrl"] ?? "https://localhost:5001";
            _logger.LogInformation("Otomatik güncelleme kontrolü başlıyor, sunucu: {Url}", serverUrl);
            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromSeconds(30));

            var info = await http.GetFromJsonAsync<AutoUpdateInfo>($"{serverUrl}/api/Agents/latest-version");
            // Version defaults to "", so a missing field lands here.
            if (info == null || string.IsNullOrEmpty(info.Version))
            {
                _logger.LogWarning("Sunucudan versiyon bilgisi alınamadı");
                return;
            }

            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (currentVersion == null) return;

            var localVersion = $"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}";
            _logger.LogInformation("Versiyon karşılaştırma: lokal={Local}, sunucu={Remote}", localVersion, info.Version);

            // Aynı versiyonda zaten çalışıyoruz, işlem yok
            if (string.Equals(localVersion, info.Version, StringComparison.Ordinal))
            {
                _logger.LogInformation("Versiyon güncel, güncelleme gerekmiyor");
                return;
            }

            // Sunucudaki version lokalden YÜKSEKSE gerçek bir upgrade — sadece o zaman update at.
            // Sunucu eski versiyon servis ederse agent'lar downgrade yapmasın diye bu check kritik.
            if (!Version.TryParse(info.Version, out var remoteVersion))
            {
                _logger.LogWarning("Sunucu versiyonu parse edilemedi: {Version}", info.Version);
                return;
            }
            if (remoteVersion <= currentVersion)
            {
                _logger.LogInformation("Sunucu versiyonu ({Remote}) lokal versiyondan ({Local}) eski veya eşit",
                    info.Version, localVersion);
                return;
            }

            // Circuit breaker: aynı versiyon 3+ kez başarısızsa skip
            if (_hubClient.IsVersionBlocked(info.Version))
            {
                _logger.LogWarning("Versiyon {Version} daha önce 3 kez başarısız oldu, atlanıyor", info.Version);
                return;
            }

            _logger.LogInformation("Yeni versiyon bulundu: {Remote} (mevcut: {Local}). Güncelleme başlatılıyor...",
                info.Version, localVersion);

            var url = info.DownloadUrl;
            // An empty DownloadUrl uses the server's default download endpoint.
            if (string.IsNullOrEmpty(url))
                url = $"{serverUrl}/api/Agents/agent-download";

            // Random delay (0-3 saat): tüm agent'lar sunucuya aynı anda düşmesin.
            // Rolling deployment — filoya yayılım dağılır, sunucu thundering herd'den korunur.
            var delayMs = Random.Shared.Next(0, 10_800_000);
            _logger.LogInformation("Guncelleme {Dakika} dakika sonra baslayacak (filoya yayma)", delayMs / 60000);
            // No stopping token is passed, so service stop does not cut this wait short.
            await Task.Delay(delayMs);

            _hubClient.TriggerSelfUpdate(url);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Otomatik güncelleme kontrolü başarısız");
        }
    }

    /// <summary>
    /// Returns hours between update checks, 24 when the server gives nothing usable.
    /// </summary>
    private async Task<int> GetAutoUpdateIntervalAsync()
    {
        try
        {
            var serverUrl = _config["Agent:ServerUrl"] ?? "https://localhost:5001";
            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromSeconds(10));
            var info = await http.GetFromJsonAsync<AutoUpdateInfo>($"{serverUrl}/api/Agents/latest-version");
            if (info != null && info.AutoUpdateIntervalHours > 0)
                return info.AutoUpdateIntervalHours;
        }
        catch { }
        return 24; // varsayılan: günde bir
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("MerkezKontrol Agent durduruluyor...");
        await _hubClient.DisposeAsync();
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// WMI servisi (Winmgmt) çalışmıyorsa otomatik başlatır.
    /// WMI olmadan boot/shutdown/process/service/format komutları çalışmaz.
    /// </summary>
    private void EnsureWmiServiceRunning()
    {
        try
        {
            using var sc = new ServiceController("Winmgmt");
            if (sc.Status == ServiceControllerStatus.Running) return;

            _logger.LogWarning("WMI servisi (Winmgmt) çalışmıyor, durum: {Status}. Başlatılıyor...", sc.Status);

            // Disabled ise otomatik başlat yap
            if (sc.StartType == ServiceStartMode.Disabled)
            {
                Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Winmgmt", true)?
                    .SetValue("Start", 2, RegistryValueKind.DWord); // 2 = Automatic
                _logger.LogInformation("WMI servisi 'Otomatik' olarak ayarlandı");
            }

            sc.Start();
            // If 30 seconds pass without reaching Running, this throws, and the catch below logs
            // it.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            _logger.LogInformation("WMI servisi başarıyla başlatıldı");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WMI servisi kontrol/başlatma başarısız");
        }
    }

    private sealed class AutoUpdateInfo
    {
        public string Version { get; set; } = "";
        public string? DownloadUrl { get; set; }
        /// <summary>
        /// The JSON field name differs from the property name. Absent, it stays 24.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("updateIntervalHours")] public int AutoUpdateIntervalHours { get; set; } = 24;
    }
}
