using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

public sealed partial class AgentHubClient : IAsyncDisposable
{
    private async Task ResumeScreenStreamIfActiveAsync()
    {
        // A captured copy is used, since a stop can set the field to null at any moment.
        var clientId = _lastStreamClientId;
        if (clientId is null) return;
        _logger.LogInformation("Reconnect sonrası ekran stream yeniden başlatılıyor");
        await EkranAkisiniBaslatAsync(clientId, _lastStreamQuality, zorla: true);
    }

    private async Task EkranAkisiniBaslatAsync(string clientId, int quality, bool zorla = false)
    {
        // The semaphore serialises start and stop, so two commands cannot each swap the token
        // source at the same time.
        await _ekranKilidi.WaitAsync();
        try
        {
            // An identical request for the same client and quality does not rebuild the stream. It
            // only asks for a key frame, so a viewer that joins or reloads gets a full image. The
            // forced restart after a reconnect bypasses this check.
            if (_ekranAkisiCalisiyor && _lastStreamClientId == clientId && _lastStreamQuality == quality && !zorla)
            {
                _logger.LogDebug("Ekran paylaşımı zaten açık -> {Client}, yeniden kurulmadı", clientId);
                _screenCapture.AnahtarKareIste();
                return;
            }

            _logger.LogInformation("Ekran paylaşımı başlatıldı -> {Client} (quality={Quality})", clientId, quality);
            EkranUyandirma.Uyandir();
            EkranUyandirma.UyanikTut(); // seans sürdükçe otomatik kapanma yok
            // The new token source is installed before the old one is cancelled. The old capture
            // loop's finally block therefore runs against a stream that has already been replaced.
            var eskiCts = _screenCts;
            var yeniCts = new CancellationTokenSource();
            _screenCts = yeniCts;
            // The old source may already be disposed if its start failed, so that exception is
            // ignored.
            try { eskiCts?.Cancel(); } catch (ObjectDisposedException) { }
            await StartScreenStreamAsync(clientId, quality, yeniCts);
        }
        finally
        {
            _ekranKilidi.Release();
        }
    }

    private void EkranAkisiniDurdur()
    {
        _ekranKilidi.Wait();
        try
        {
            try { _screenCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Clearing the client id stops a later reconnect from resuming this stream.
            _lastStreamClientId = null;
        }
        finally
        {
            _ekranKilidi.Release();
        }
    }

    // WebRTC kolunda Data boş; asıl boyut Paket — ikisini de oku
    private static int KareBoyutu(MerkezKontrol.Shared.Models.ScreenFrame kare)
        => kare.Paket.Length == 0 ? kare.Data.Length : kare.Paket.Length;

    private async Task StartScreenStreamAsync(string clientId, int quality, CancellationTokenSource cts)
    {
        var ct = cts.Token;

        try
        {
            _screenCapture.Initialize();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ekran yakalama başlatılamadı");
            // This source was never handed to a capture loop, so it is disposed here. It stays
            // assigned in _screenCts, which is why cancel calls catch ObjectDisposedException.
            cts.Dispose();
            _ekranAkisiCalisiyor = false;
            EkranUyandirma.SeansBitti();
            return;
        }

        // The client and quality are recorded only after capture initialised. A failed start
        // leaves the previous values, and a reconnect resumes only a stream that actually started.
        _lastStreamClientId = clientId;
        _lastStreamQuality = quality;

        _ekranAkisiCalisiyor = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each frame is sent through the hub with the stream's token, so cancelling also
                // aborts a send that is still in flight.
                await _screenCapture.StreamAsync(data => _hub.InvokeAsync("StreamScreen", data, clientId, ct), quality, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ekran yakalama hatası");
            }
            finally
            {
                // Runs on every exit of the loop, whether cancelled, failed or completed. The
                // running flag and the keep-awake session end together, unless a newer stream has
                // already replaced this one.
                if (ReferenceEquals(_screenCts, cts))
                {
                    _ekranAkisiCalisiyor = false;
                    EkranUyandirma.SeansBitti();
                }
            }
        });
    }

    // paket numarası varsa -> kod servisten çekilir, yoksa eski yoldan (dizin+betik)
    private Task<(string ciktiDizin, List<string> uygulamaEtiketleri)> EkDosyalariKopyalaAsync(int packageId, string asama, bool agdanKurulum)
    {
        // A missing server URL is passed as an empty string.
        var servis = new EkDosyaServisi(_config["Agent:ServerUrl"] ?? "", _logger);
        return servis.KopyalaAsync(packageId, asama, agdanKurulum);
    }

    /// <summary>Agent işlediğini dosyaya damgalar — sistem görevi/servis watchdog okuyo</summary>
    public void CanliligiYaz()
    {
        try { File.WriteAllText(HeartbeatFilePath, DateTimeOffset.UtcNow.ToString("o")); }
        catch { }
    }

    public async Task SendHeartbeatAsync()
    {
        // The liveness file is stamped before any hub call, so a lost connection does not look
        // like a hung agent to the watchdog.
        CanliligiYaz();
        var heartbeat = BuildHeartbeat();
        await _hub.InvokeAsync("AgentHeartbeat", heartbeat);
        // Power events are sent after the heartbeat, and their own failure is only logged.
        await SyncPowerEventsAsync();
    }

    private async Task SyncPowerEventsAsync()
    {
        try
        {
            // Nothing is sent when there are no events.
            var events = PowerEventTracker.GetEvents();
            if (events.Count > 0)
            {
                await _hub.InvokeAsync("ReportPowerEvents", events);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Power event gönderilemedi");
        }
    }

    public async Task CollectAndSendInventoryAsync()
    {
        try
        {
            var boot = _envanter.Collect();
            await _hub.InvokeAsync("ReportInventory", boot);
            _logger.LogInformation("Envanter (BootInventory) sunucuya iletildi");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Envanter gönderilemedi");
        }
    }

    private AgentHeartbeat BuildHeartbeat()
    {
        var agKarti = AgKartiSecici.Kart();
        var ip = AgKartiSecici.Ip();
        var mac = AgKartiSecici.Mac();
        var monitors = new List<MonitorInfo>();
        try
        {
            // Initialise is called on every heartbeat, and the monitor list is also filled while
            // no stream is running.
            _screenCapture.Initialize();
            monitors = _screenCapture.GetMonitors();
        }
        catch { /* monitor bilgisi alınamazsa bos kalır */ }

        var ver = typeof(AgentHubClient).Assembly.GetName().Version;
        var cpuUsage = GetCpuUsage();
        var usedMemMb = GetUsedMemoryMb();
        var (diskTotal, diskFree) = SistemDiski();

        // Kaynak darboğazı varsa neyin yuttuğu — normal durumda atlanır (maliyet yok)
        var totalMem = GetTotalPhysicalMemory();
        // Used memory is compared with total in MB. If the total is unknown, the percentage is 0,
        // so the memory branch never triggers.
        var memPct = totalMem > 0 ? usedMemMb / totalMem * 100 : 0;
        var oncelikler = new List<SurecOzeti>();
        try
        {
            // Top consumers are collected only under load: CPU at 80 or more, otherwise memory at
            // 85 or more. A normal heartbeat skips this cost.
            if (cpuUsage >= 80) oncelikler = SurecToplayici.EnCokTuketenler(3, 700);
            else if (memPct >= 85) oncelikler = SurecToplayici.EnCokBellek(3);
        }
        catch { }

        return new AgentHeartbeat
        {
            AgentId = _agentId,
            MachineName = Environment.MachineName,
            MachineKey = MakineAnahtari,
            TesisKodu = _config["Agent:Tesis"] ?? "",
            AgentVersion = ver is not null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "1.0.0",
            DomainName = Environment.UserDomainName,
            IpAddress = ip,
            MacAddress = mac,
            OsVersion = GetOsCaption(),
            ActiveUser = GetActiveConsoleUser(),
            CpuUsage = cpuUsage,
            MemoryUsageMb = usedMemMb,
            TotalMemoryMb = totalMem,
            DiskTotalBytes = diskTotal,
            DiskFreeBytes = diskFree,
            EnCokTuketenler = oncelikler,
            MonitorCount = monitors.Count > 0 ? monitors.Count : 1,
            Monitors = monitors,
            Status = AgentStatus.Online,
            LastSeen = DateTimeOffset.UtcNow,
            ComputerDescription = GetComputerDescription(),
            AcilisZamani = _acilisZamani,
            Sessions = GetAllUserSessions()
        };
    }

    internal static string GetOsCaption()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    var caption = mo["Caption"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(caption))
                        return caption.Trim();
                }
            }
        }
        catch { }
        // If WMI fails or the caption is empty, the runtime's version string is used.
        return Environment.OSVersion.VersionString;
    }

    private static string GetComputerDescription()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Description FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    var desc = mo["Description"]?.ToString();
                    if (!string.IsNullOrEmpty(desc)) return desc;
                }
            }
        }
        catch { }
        return "";
    }


    private void ExecuteShutdown()
    {
        try
        {
            // /f closes applications without asking, and /t 0 removes the delay.
            var psi = new ProcessStartInfo("shutdown", "/s /f /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Only the process handle is released, and the command is not awaited.
            Process.Start(psi)?.Dispose();
            _logger.LogInformation("Otomatik kapatma çalıştırıldı (shutdown /s /f)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kapatma komutu çalıştırılamadı");
        }
    }

    internal static string GetActiveConsoleUser()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    var uname = mo["UserName"]?.ToString();
                    // Names ending in $ are computer accounts, not people, and are skipped in
                    // every lookup below.
                    if (!string.IsNullOrEmpty(uname) && !uname.EndsWith("$"))
                        return uname;
                }
            }
        }
        catch { }

        // explorer.exe owner fallback
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Handle FROM Win32_Process WHERE Name = 'explorer.exe'");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    var args = new object[2];
                    // GetOwner returns 0 on success and fills args with user name then domain.
                    var ret = (uint)mo.InvokeMethod("GetOwner", args);
                    if (ret == 0)
                    {
                        var userName = args[0]?.ToString() ?? "";
                        var domain = args[1]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(userName) && !userName.EndsWith("$"))
                            return string.IsNullOrEmpty(domain) ? userName : $"{domain}\\{userName}";
                    }
                }
            }
        }
        catch { }

        // Win32_ComputerSystem UserName ve explorer.exe cagirisi fail olursa:
        try
        {
            // Server handle zero means the local machine. The version argument must be 1.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var ppSessionInfo, out var count))
            {
                try
                {
                    int dataSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(ppSessionInfo + i * dataSize);
                        if (info.State == WTS_CONNECTSTATE.WTSActive)
                        {
                            if (WTSQuerySessionInformation(IntPtr.Zero, info.SessionId, WTS_INFO_CLASS.WTSUserName, out var ppUserName, out _))
                            {
                                var user = Marshal.PtrToStringUni(ppUserName) ?? "";
                                // Each buffer from WTSQuerySessionInformation is freed right after
                                // the string is copied out.
                                WTSFreeMemory(ppUserName);

                                if (!string.IsNullOrEmpty(user) && !user.EndsWith("$"))
                                {
                                    if (WTSQuerySessionInformation(IntPtr.Zero, info.SessionId, WTS_INFO_CLASS.WTSDomainName, out var ppDomain, out _))
                                    {
                                        var domain = Marshal.PtrToStringUni(ppDomain) ?? "";
                                        WTSFreeMemory(ppDomain);
                                        return string.IsNullOrEmpty(domain) ? user : $"{domain}\\{user}";
                                    }
                                    return user;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The session array is freed in finally, so early returns inside the loop do
                    // not leak it.
                    WTSFreeMemory(ppSessionInfo);
                }
            }
        }
        catch { }

        var fallback = Environment.UserName;
        // A service running as a computer account reports "-" rather than its own machine account
        // name.
        return fallback.EndsWith("$") ? "-" : fallback;
    }

    private static List<UserSessionInfo> GetAllUserSessions()
    {
        var result = new List<UserSessionInfo>();
        try
        {
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var ppSessionInfo, out var count))
                return result;

            try
            {
                int dataSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(ppSessionInfo + i * dataSize);
                    // Session 0 holds services, not interactive users.
                    if (info.SessionId == 0) continue; // session 0 = services/system
                    // Only active and disconnected sessions are listed. Disconnected ones still
                    // hold a logged-on user.
                    if (info.State != WTS_CONNECTSTATE.WTSActive && info.State != WTS_CONNECTSTATE.WTSDisconnected) continue;

                    // Username
                    var userPtr = IntPtr.Zero;
                    var userName = "";
                    if (WTSQuerySessionInformation(IntPtr.Zero, info.SessionId, WTS_INFO_CLASS.WTSUserName, out userPtr, out _))
                    {
                        userName = Marshal.PtrToStringUni(userPtr) ?? "";
                        WTSFreeMemory(userPtr);
                    }
                    if (string.IsNullOrEmpty(userName) || userName.EndsWith("$")) continue;

                    // Domain
                    var domainPtr = IntPtr.Zero;
                    var domain = "";
                    if (WTSQuerySessionInformation(IntPtr.Zero, info.SessionId, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out _))
                    {
                        domain = Marshal.PtrToStringUni(domainPtr) ?? "";
                        WTSFreeMemory(domainPtr);
                    }

                    result.Add(new UserSessionInfo
                    {
                        SessionId = info.SessionId,
                        Username = string.IsNullOrEmpty(domain) ? userName : $"{domain}\\{userName}",
                        State = info.State == WTS_CONNECTSTATE.WTSActive ? "Active" : "Disconnected"
                    });
                }
            }
            finally
            {
                WTSFreeMemory(ppSessionInfo);
            }
        }
        catch { }
        return result;
    }

    /// <summary>SAS (Ctrl+Alt+Del) isteğini named pipe üzerinden Session 0'daki servise delege eder.</summary>
    private bool SendSasViaPipe()
    {
        try
        {
            // The message is only written. An outbound pipe gives no confirmation that the service
            // acted, so true means the bytes were written within the 3 s connect limit.
            using var pipe = new NamedPipeClientStream(".", "MerkezKontrol_SAS_Pipe", PipeDirection.Out);
            pipe.Connect(3000);
            var data = System.Text.Encoding.UTF8.GetBytes("SAS");
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
            _logger.LogInformation("SAS isteği Session 0'a pipe ile gönderildi");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SAS pipe bağlantısı başarısız");
            return false;
        }
    }

    /// <summary>Windows HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System
    /// "SoftwareSASGeneration" = 3 -> yazılım tarafından SAS (Ctrl+Alt+Del) üretilebiliyo.
    /// SendSAS API'si bunu gerektiriyo çünkü secure desktop güvenliği.</summary>
    private static void EnableSoftwareSAS()
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true);
            // A value of 3 lets both services and ease-of-access applications generate the SAS.
            // Writing under HKLM needs administrator rights, and a failure is silently ignored.
            key?.SetValue("SoftwareSASGeneration", 3, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static double GetCpuUsage()
    {
        // GetSystemTimes = cekirdek+bosta; onceki sample kalici saklanir ve referans alinir. Ilk cagri icin 500ms kisa warmup yeterli
        try
        {
            if (!GetSystemTimes(out var idle1, out var kernel1, out var user1))
                return 0;

            var now = DateTime.UtcNow;

            long prevIdle, prevKernel, prevUser;
            bool haveBaseline;
            lock (_cpuKilit)
            {
                // Onceki sample sadece makul bir araliksa referans al (2-600 sn)
                haveBaseline = _cpuOncekiZaman != DateTime.MinValue &&
                               (now - _cpuOncekiZaman).TotalSeconds is >= 2 and <= 600;
                prevIdle = _cpuOncekiBosta;
                prevKernel = _cpuOncekiCekirdek;
                prevUser = _cpuOncekiKullanici;
            }

            // Without a usable baseline, the first reading becomes the baseline and a second one
            // is taken 500 ms later. The calling heartbeat thread blocks for that time.
            if (!haveBaseline)
            {
                // Warmup: kisa bir sample daha al ve oradan delta hesapla
                (prevIdle, prevKernel, prevUser) = (idle1, kernel1, user1);
                Thread.Sleep(500);
                if (!GetSystemTimes(out idle1, out kernel1, out user1))
                    return 0;
                now = DateTime.UtcNow;
            }

            // The newest reading is stored as the next call's baseline, under the same lock that
            // guards the reads above, so the four fields always stay consistent with each other.
            lock (_cpuKilit)
            {
                _cpuOncekiBosta = idle1;
                _cpuOncekiCekirdek = kernel1;
                _cpuOncekiKullanici = user1;
                _cpuOncekiZaman = now;
            }

            return CpuYuzdesi(idle1 - prevIdle, kernel1 - prevKernel, user1 - prevUser);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Bosta delta'sından CPU yüzdesi — bosta kernel süresine dahil olduğu için
    /// payda kernel+user toplamıdır</summary>
    public static double CpuYuzdesi(long bostaFark, long cekirdekFark, long kullaniciFark)
    {
        double toplam = cekirdekFark + kullaniciFark;
        // A zero or negative total, as with two samples taken back to back, yields 0 rather than a
        // division by zero.
        if (toplam <= 0) return 0;
        // Idle time is counted inside kernel time, so busy share is 1 minus idle over kernel plus
        // user. Example: idle 600, kernel 800, user 200 gives (1 - 600/1000) * 100 = 40.0. The
        // clamp keeps counter glitches inside 0-100, and the result is rounded to one decimal.
        return Math.Round(Math.Clamp((1d - bostaFark / toplam) * 100d, 0, 100), 1);
    }

    /// <summary>GlobalMemoryStatusEx ile sistemde fiziksel RAM boyutunu MB cinsine alıyo (Win32_ComputerSystem yedek)</summary>
    private static double GetTotalPhysicalMemory()
    {
        try
        {
            // dwLength must be set before the call, or GlobalMemoryStatusEx fails.
            var memStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref memStatus))
                return (double)memStatus.ullTotalPhys / 1048576.0;
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    // The fallback uses the first result only.
                    return Convert.ToDouble(mo["TotalPhysicalMemory"]) / 1048576.0;
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>Kullanilan = toplam - bos (MB)</summary>
    private static double GetUsedMemoryMb()
    {
        try
        {
            var memStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref memStatus))
                return ((double)memStatus.ullTotalPhys - memStatus.ullAvailPhys) / 1048576.0;
        }
        catch { }
        return 0;
    }

    /// <summary>Sistem diski (Windows dizininin kökü, yoksa C:\): (toplam, boş) bayt</summary>
    private static (long Total, long Free) SistemDiski()
    {
        try
        {
            // The root of the Windows folder is used, so systems installed on a drive other than
            // C: are measured correctly.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrEmpty(root))
                root = "C:\\";
            var drive = new DriveInfo(root);
            // A drive that is not ready reports (0, 0) instead of throwing.
            return drive.IsReady
                ? (drive.TotalSize, drive.TotalFreeSpace)
                : (0L, 0L);
        }
        catch
        {
            return (0L, 0L);
        }
    }

    internal static string GetOrCreateAgentId()
    {
        var idPath = Path.Combine(AppContext.BaseDirectory, ".agent-id");
        // An id file that exists but is empty is treated as missing, and a new id is generated.
        if (File.Exists(idPath))
        {
            var existing = File.ReadAllText(idPath).Trim();
            if (existing.Length > 0) return existing;
        }

        var newId = MakineyeOzelKimlik();
        // If writing the id fails, this id still applies for this run, but the next start
        // generates another one. When MachineGuid is present that id is the same; otherwise it is
        // random.
        try { File.WriteAllText(idPath, newId); } catch { }
        return newId;
    }

    /// <summary>Makine adı + MachineGuid (+ varsa donanım UUID'si) özetinden kimlik; MachineGuid yoksa rastgele kimlik</summary>
    private static string MakineyeOzelKimlik()
    {
        var guid = MachineGuidOku();
        if (string.IsNullOrWhiteSpace(guid))
            return $"{Environment.MachineName}-{Guid.NewGuid():N}".Substring(0, 32);

        var donanim = DonanimUuidOku();
        var kaynak = string.IsNullOrWhiteSpace(donanim)
            ? Environment.MachineName + "|" + guid
            : $"{Environment.MachineName}|{guid}|{donanim}";
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(kaynak));
        // The id is up to 7 characters of the machine name plus a dash plus 24 hex characters of
        // the hash. Renaming the machine changes it.
        var ozet = Convert.ToHexString(hash).Substring(0, 24);
        var onEk = Environment.MachineName.Length > 7 ? Environment.MachineName.Substring(0, 7) : Environment.MachineName;
        return onEk + "-" + ozet;
    }

    /// <summary>Donanım kimliğinden yeniden üretilen stabil parmak izi (yerel kimlik kaybolursa aynı makineyi tanımak için)
    /// kaynak yoksa boş döner — bu durumda yer tutucu yazmak yerine atlanacak</summary>
    private static string MakineAnahtariUret()
    {
        var guid = MachineGuidOku();
        // An empty key means no key, and nothing stands in for it.
        if (string.IsNullOrWhiteSpace(guid)) return "";
        var donanim = DonanimUuidOku();
        if (string.IsNullOrWhiteSpace(donanim)) return "";
        // The machine name is left out here, so the key survives a rename. The guid is trimmed and
        // lowercased, and the UUID is already lowercased when read, so case differences do not
        // change the key.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(guid.Trim().ToLowerInvariant() + "|" + donanim));
        return Convert.ToHexString(hash).Substring(0, 32);
    }

    /// <summary>BIOS SMBIOS'tan okunan platform UUID'si; kısa, sıfır ya da ffff değerler geçersiz sayılır -> null</summary>
    private static string? DonanimUuidOku()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    var uuid = (mo["UUID"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    // The UUID must be at least 32 characters and not all zeros or all f's, since
                    // those values do not tell machines apart.
                    if (uuid.Length >= 32 &&
                        uuid != "00000000-0000-0000-0000-000000000000" &&
                        uuid != "ffffffff-ffff-ffff-ffff-ffffffffffff")
                        return uuid;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>MachineGuid: tek registry değeri, SMBIOS UUID'si yoksa tek başına kimlik</summary>
    private static string? MachineGuidOku()
    {
        try
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process still reads the
            // real MachineGuid and not the redirected one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return k?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    public async ValueTask DisposeAsync()
    {
        // Streaming is stopped before the capture object is disposed, so the loop does not use a
        // disposed capturer. The hub is disposed last, after the loop has no more frames to send.
        EkranAkisiniDurdur();
        _screenCapture.Dispose();
        if (_hub is not null)
            await _hub.DisposeAsync();
    }

    // === SELF UPDATE ===

    public void TriggerSelfUpdate(string downloadUrl)
    {
        _ = Task.Run(async () => await ExecuteSelfUpdateAsync(downloadUrl));
    }

    public bool IsVersionBlocked(string version)
    {
        try
        {
            if (!File.Exists(FailedVersionsFile)) return false;
            var json = File.ReadAllText(FailedVersionsFile);
            var failed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            // A version is blocked after three recorded failures. A missing or unreadable file
            // blocks nothing.
            return failed != null && failed.TryGetValue(version, out var count) && count >= 3;
        }
        catch { return false; }
    }

    private void RecordFailedUpdate(string version)
    {
        try
        {
            var failed = new Dictionary<string, int>();
            if (File.Exists(FailedVersionsFile))
            {
                var json = File.ReadAllText(FailedVersionsFile);
                // The counter is read, incremented and written back without a lock, so two
                // failures recorded at the same moment can lose one count.
                failed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? new();
            }
            failed.TryGetValue(version, out var count);
            failed[version] = count + 1;
            File.WriteAllText(FailedVersionsFile, System.Text.Json.JsonSerializer.Serialize(failed));
            _logger.LogWarning("Self-update: Versiyon {Version} başarısız deneme sayısı: {Count}", version, count + 1);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Başarısız güncelleme kaydedilemedi"); }
    }

    /// <summary>Başarısız versiyonu sayacından siler — tekrar güncellemeye izin verir; 3 deneme limiti bu metodla aşılıyo</summary>
    public void ClearFailedVersion(string version)
    {
        try
        {
            if (!File.Exists(FailedVersionsFile)) return;
            var json = File.ReadAllText(FailedVersionsFile);
            var failed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            // The file is rewritten only when the version was actually present.
            if (failed != null && failed.Remove(version))
            {
                File.WriteAllText(FailedVersionsFile, System.Text.Json.JsonSerializer.Serialize(failed));
            }
        }
        catch { }
    }

    /// <summary>Sunucu isteğiyle tüm başarısız versiyon sayaçlarını sıfırlar</summary>
    private void ClearAllFailedVersions()
    {
        try
        {
            if (File.Exists(FailedVersionsFile))
            {
                File.Delete(FailedVersionsFile);
                _logger.LogInformation("Self-update: Başarısız versiyon sayacı sıfırlandı (sunucu isteği)");
            }
        }
        catch { }
    }

    /// <summary>Dosyanın Valid bir PE olduğunu doğrular (DOS header MZ + file version info yükleme) -
    /// 0-byte veya bozuk dosyada exception -> false. Backup sağlıklı mı kontrolü için kullanıyo.</summary>
    private static bool IsValidPeFile(string path)
    {
        try
        {
            // The share flags let the check open a file that another process still holds open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Files under 1 KB are treated as broken without parsing them.
            if (fs.Length < 1024) return false; // <1KB = küçük bozuk dosya pattern'i
            var headerBuf = new byte[2];
            fs.Read(headerBuf, 0, 2);
            if (headerBuf[0] != (byte)'M' || headerBuf[1] != (byte)'Z') return false;
            // FileVersionInfo yükleyebiliyorsa geçerli PE
            var fvi = FileVersionInfo.GetVersionInfo(path);
            // Version info must be readable and hold a file version. A file that only starts with
            // MZ is not enough.
            return !string.IsNullOrEmpty(fvi.FileVersion);
        }
        catch
        {
            return false;
        }
    }

    private async Task ExecuteSelfUpdateAsync(string downloadUrl)
    {
        // Aynı anda iki kez başlatma: metot void olarak fire-and-forget çağrılıyo, concurrent download/extract/rename savaşı engellenmeli
        if (Interlocked.CompareExchange(ref _selfUpdateRunning, 1, 0) != 0)
        {
            _logger.LogWarning("Self-update zaten devam ediyor, tekrar komut atlandı");
            return;
        }
        try
        {
            await HandleSelfUpdate(downloadUrl);
        }
        finally
        {
            // Always released, even when the core throws, so a failed attempt does not block every
            // later update.
            Interlocked.Exchange(ref _selfUpdateRunning, 0);
        }
    }

    /// <summary>Dışarıdan gelen update URL'si beklenen sunucuya ait mi? Rastgele bir URL'ye yönlendirilip kod enjekte edilebiliyo aksi halde</summary>
    private bool GuncellemeAdresiGuvenliMi(string downloadUrl)
    {
        var sunucu = _config["Agent:ServerUrl"];
        // With no configured server, every update address is refused.
        if (string.IsNullOrEmpty(sunucu)) return false;
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var indirme)) return false;
        if (!Uri.TryCreate(sunucu, UriKind.Absolute, out var temel)) return false;
        // Both host and port must match the configured server, with the host compared
        // case-insensitively. The scheme and path are not compared.
        var ayniSunucu = string.Equals(indirme.Host, temel.Host, StringComparison.OrdinalIgnoreCase)
                         && indirme.Port == temel.Port;
        if (ayniSunucu) return true;
        _logger.LogError("Self-update reddedildi — adres yapilandirilmis sunucuya ait degil: {Url} (beklenen host: {Host})",
            downloadUrl, temel.Host);
        return false;
    }

    /// <summary>Dosya varsa sessizce siler</summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
