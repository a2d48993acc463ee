/*
 * Watches the local network for DHCP OFFER and ACK replies from servers missing from an allowed
 * list, and raises alerts for them. ExecuteAsync reloads settings from the AppSettings table on a
 * timer or on Reload, then starts or stops one SharpPcap capture thread; that thread's packet
 * callback reads the latest settings snapshot from a volatile field and hands each frame to
 * ProcessPacket. ProcessPacket parses the DHCP options, applies a five-minute cooldown per server
 * IP, and looks up a switch port in SwitchPortMappings. It then sends SMS and mail notices and
 * stores a DhcpAlertEntity. When no port is found, a detached task searches the switches' MAC
 * tables over SNMP and patches the stored alert.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharpPcap;

namespace MerkezKontrol.Server.Services;

public sealed class RogueDhcpMonitorService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RogueDhcpMonitorService> _logger;
    /// <summary>
    /// Non-null while a capture thread is expected to be running; cancelling it releases that
    /// thread's wait. StopCapture and the thread's own error path both clear it with Interlocked,
    /// so only the one that clears it disposes a given source.
    /// </summary>
    private CancellationTokenSource? _captureCts;
    /// <summary>
    /// Holds the last alert time for each rogue server IP. It is written from capture callbacks,
    /// and entries are only ever overwritten, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _cooldowns = [];
    /// <summary>
    /// The whole instance is replaced on each loop pass; volatile makes the capture callbacks read
    /// the newest one, and each packet takes one snapshot of it.
    /// </summary>
    private volatile DhcpMonitorSettings _currentSettings = new();
    private static readonly TimeSpan CooldownPeriod = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A maximum count of 1 makes several Reload calls before the next wait collapse into a single
    /// early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _reloadSignal = new(0, 1);

    public RogueDhcpMonitorService(
        IServiceScopeFactory scopeFactory,
        ILogger<RogueDhcpMonitorService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public void Reload()
    {
        // Release throws SemaphoreFullException when a signal is already pending; one pending
        // signal is enough, so the exception is dropped.
        try { _reloadSignal.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task WaitOrSignal(TimeSpan delay, CancellationToken ct)
    {
        // Returns when the delay ends, when a Reload signal arrives, or when the token is
        // cancelled. Cancellation is swallowed, so the loop condition in ExecuteAsync is what ends
        // the service.
        try { await _reloadSignal.WaitAsync(delay, ct); }
        catch (OperationCanceledException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
        SafeLog(LogLevel.Warning, "RogueDhcpMonitorService baslatildi");

        // A cancellation during this startup pause throws OperationCanceledException, which the
        // outer catch absorbs.
        await Task.Delay(5000, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var (enabled, settings) = await LoadSettings();
                // Published before capture starts, because SelectBestDevice reads NetworkInterface
                // from this field.
                _currentSettings = settings;

                if (!enabled)
                {
                    StopCapture();
                    // When disabled, any running capture is stopped and the setting is checked
                    // again after 30 s or on Reload.
                    await WaitOrSignal(TimeSpan.FromSeconds(30), stoppingToken);
                    continue;
                }

                var npcapInstalled = IsNpcapInstalled();
                if (!npcapInstalled)
                {
                    SafeLog(LogLevel.Warning, "Npcap kurulu degil, DHCP monitor baslatilmiyor");
                    await WaitOrSignal(TimeSpan.FromMinutes(2), stoppingToken);
                    continue;
                }

                // A capture that is already running is left alone, so a changed interface setting
                // applies only after capture has stopped, through disabling it or through an
                // error.
                if (_captureCts is null)
                {
                    try
                    {
                        // When no device is found, StartCapture returns with _captureCts still
                        // null, so the next pass, 60 s later, tries again.
                        StartCapture(stoppingToken);
                    }
                    catch (Exception ex) when (ex is System.IO.FileNotFoundException or DllNotFoundException or TypeLoadException)
                    {
                        SafeLog(LogLevel.Warning, "SharpPcap/Npcap yuklenemedi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
                        await WaitOrSignal(TimeSpan.FromMinutes(2), stoppingToken);
                        continue;
                    }
                }

                await WaitOrSignal(TimeSpan.FromSeconds(60), stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                SafeLog(LogLevel.Error, "DHCP monitor hatasi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
                StopCapture();
                await WaitOrSignal(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
        }
        catch (OperationCanceledException) { }
        finally { StopCapture(); }
    }

    /// <summary>
    /// NoInlining keeps SharpPcap types out of the caller's compiled body, so a missing assembly or
    /// native library fails on entry here, where ExecuteAsync's filtered catch handles it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void StartCapture(CancellationToken appToken)
    {
        var devices = CaptureDeviceList.Instance;
        if (devices.Count == 0)
        {
            SafeLog(LogLevel.Warning, "Yakalama cihazi bulunamadi");
            return;
        }

        var selectedDevice = SelectBestDevice(devices);
        if (selectedDevice is null)
        {
            SafeLog(LogLevel.Warning, "Uygun ag arayuzu bulunamadi");
            return;
        }

        // Linked to the host token so host shutdown also frees the thread's wait. It is stored
        // before the thread starts, so the next loop pass sees that capture is running.
        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(appToken);
        var ct = _captureCts.Token;
        // A local copy lets the error path clear the field only if it still holds this source and
        // not one created by a later restart.
        var cts = _captureCts;

        var thread = new Thread(() =>
        {
            ILiveDevice? device = null;
            try
            {
                device = selectedDevice;
                // Opens the device in promiscuous mode with a 1000 ms read timeout, so the device
                // also receives DHCP traffic addressed to other hosts.
                device.Open(DeviceModes.Promiscuous, 1000);
                // The BPF filter lets through only UDP on the DHCP server and client ports.
                device.Filter = "udp and (port 67 or port 68)";
                SafeLog(LogLevel.Warning, "DHCP monitor baslatildi: {Device}", device.Description);

                device.OnPacketArrival += (_, e) =>
                {
                    try
                    {
                        var raw = e.GetPacket();
                        if (raw is null) return;
                        // ProcessPacket returns a task that is not awaited, so the callback
                        // returns at its first await. This try catches only errors thrown before
                        // that point; ProcessPacket logs its own later failures.
                        ProcessPacket(raw, _currentSettings);
                    }
                    catch (Exception ex)
                    {
                        SafeLog(LogLevel.Warning, "Paket isleme hatasi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
                    }
                };

                device.StartCapture();
                // device.StartCapture delivers packets in the background, so this thread only
                // parks until the token is cancelled.
                ct.WaitHandle.WaitOne();
            }
            catch (Exception ex)
            {
                SafeLog(LogLevel.Error, "Capture thread hatasi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
                // Clearing the field lets the main loop start a new capture on its next pass.
                // Disposing only when the exchange succeeds stops StopCapture from disposing the
                // same source a second time.
                if (Interlocked.CompareExchange(ref _captureCts, null, cts) == cts)
                    cts.Dispose();
            }
            finally
            {
                if (device is not null)
                {
                    // Runs after both cancellation and failure; errors are ignored because the
                    // device may be only partly opened.
                    try { device.StopCapture(); } catch { }
                    try { device.Close(); } catch { }
                }
            }
        })
        { IsBackground = true, Name = "DhcpCaptureThread" };
        thread.Start();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private ILiveDevice? SelectBestDevice(CaptureDeviceList devices)
    {
        // A configured interface wins when it is a case-insensitive substring of a device's Name
        // or Description; for example, "Ethernet" matches a description such as "Intel Ethernet
        // Connection".
        var preferredIface = _currentSettings.NetworkInterface;
        if (!string.IsNullOrEmpty(preferredIface))
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].Name.Contains(preferredIface, StringComparison.OrdinalIgnoreCase) ||
                    (devices[i].Description ?? "").Contains(preferredIface, StringComparison.OrdinalIgnoreCase))
                    return devices[i];
            }
            SafeLog(LogLevel.Warning, "Ayarlardaki arayuz bulunamadi: {Iface}", preferredIface);
        }

        // Without a configured match, the first device whose description contains none of these
        // virtual or tunnel markers is chosen, and the first device overall is the last resort.
        var badPatterns = new[] { "WAN Miniport", "Microsoft Kernel", "Bluetooth", "Virtual", "Loopback", "Hyper-V", "VPN", "Tunnel" };
        for (int i = 0; i < devices.Count; i++)
        {
            var desc = devices[i].Description ?? "";
            if (!badPatterns.Any(p => desc.Contains(p, StringComparison.OrdinalIgnoreCase)))
                return devices[i];
        }
        return devices[0];
    }

    private void StopCapture()
    {
        // Exchange gives the source to exactly one caller. Cancel wakes the capture thread's
        // WaitOne, and a call with nothing running returns at once.
        var cts = Interlocked.Exchange(ref _captureCts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async Task ProcessPacket(RawCapture raw, DhcpMonitorSettings settings)
    {
        try
        {
            var data = raw.Data;
            // 282 bytes is 14 for Ethernet, 20 for a minimal IPv4 header, 8 for UDP and 240 for
            // the fixed DHCP fields plus the magic cookie.
            if (data.Length < 282) return;

            int ethHeaderLen = 14;
            // The IP header length is the low nibble of the first IP byte counted in 32-bit words;
            // 0x45 gives 5 × 4 = 20, so DHCP data starts at 14 + 20 + 8 = 42.
            int ipHeaderLen = (data[ethHeaderLen] & 0x0F) * 4;
            int udpDataStart = ethHeaderLen + ipHeaderLen + 8;

            // This rechecks the length when IP options make the header longer than 20 bytes.
            if (udpDataStart + 240 > data.Length) return;

            var dhcpData = new byte[data.Length - udpDataStart];
            Array.Copy(data, udpDataStart, dhcpData, 0, dhcpData.Length);

            int msgType = GetDhcpMessageType(dhcpData);
            // Only message types 2 (OFFER) and 5 (ACK), which servers send, are checked; -1 means
            // option 53 was missing.
            if (msgType != 2 && msgType != 5) return;

            var serverIp = GetDhcpServerIdentifier(dhcpData);
            if (string.IsNullOrEmpty(serverIp)) return;

            // An exact string match against the dotted IPv4 form taken from option 54.
            if (settings.AllowedServers.Contains(serverIp)) return;

            // The timestamp is set before the lookups and notifications, so a burst of offers
            // gives one alert. An offer 3 minutes after an alert is dropped, while one 6 minutes
            // after it alerts again.
            if (_cooldowns.TryGetValue(serverIp, out var lastAlert) && DateTimeOffset.UtcNow - lastAlert < CooldownPeriod)
                return;
            _cooldowns[serverIp] = DateTimeOffset.UtcNow;

            // Uses the frame's Ethernet source address, bytes 6 to 11, which for an OFFER or ACK
            // is the sending device, formatted in lowercase with colons.
            var clientMac = data.Length >= 12
                ? FormatMac(string.Join("", data[6..12].Select(b => b.ToString("x2"))))
                : GetClientMac(dhcpData);
            var typeName = msgType == 2 ? "OFFER" : "ACK";

            // A fresh scope is needed because this runs from the capture callback, outside any
            // request scope.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

            var switchInfo = await FindSwitchPort(db, clientMac, serverIp);
            var switchInfoText = switchInfo is not null ? $", Switch: {switchInfo.Value.Name} ({switchInfo.Value.Ip}) Port: {switchInfo.Value.Port}" : "";

            var message = $"Yetkisiz DHCP sunucusu tespit edildi! IP: {serverIp}, Tip: {typeName}, MAC: {clientMac}{switchInfoText}";
            SafeLog(LogLevel.Warning, message);

            var alert = new DhcpAlertEntity
            {
                ServerIp = serverIp,
                MacAddress = clientMac,
                SwitchName = switchInfo?.Name ?? "",
                SwitchPort = switchInfo is not null ? $"{switchInfo.Value.Port} ({switchInfo.Value.Ip})" : "",
                Message = message,
                DetectedAt = DateTimeOffset.UtcNow
            };

            // Notifications are sent before the row is saved so their outcome goes into the same
            // record; SmsSent is true when either SMS or mail succeeded.
            var (smsSent, mailSent) = await SendNotifications(scope.ServiceProvider, settings, message);
            alert.SmsSent = smsSent || mailSent;
            db.DhcpAlerts.Add(alert);
            // Saving assigns the generated alert.Id that the later background lookup uses to find
            // this row again.
            await db.SaveChangesAsync();

            // Switch/port bulunamadiysa switch'lerin MAC tablolarinda arka planda ara
            // (alarm kaydi bunu beklemez)
            if (switchInfo is null)
            {
                var alertId = alert.Id;
                var macCopy = clientMac;
                var serverCopy = serverIp;
                // The task is detached and not awaited. It opens its own scope because this
                // method's scope and DbContext are disposed when it returns, and it catches its
                // own errors.
                _ = Task.Run(() => ResolveSwitchPortLaterAsync(alertId, macCopy, serverCopy));
            }
        }
        catch (Exception ex)
        {
            SafeLog(LogLevel.Error, "ProcessPacket exception: {Msg}", ex.ToString());
        }
    }

    /// <summary>Eslemede bulunamayan MAC icin yonetilen switch'lerin ham MAC tablosunu SNMP ile
    /// sorgular (uplink portlari dahil). Bulunursa alarm kaydinin switch/port bilgisi guncellenir;
    /// port uplink ise etiketinde belirtilir.</summary>
    private async Task ResolveSwitchPortLaterAsync(int alertId, string mac, string serverIp)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sp = scope.ServiceProvider;
            var networkScan = sp.GetRequiredService<INetworkScanService>();
            var snmp = sp.GetRequiredService<ISnmpScanService>();

            var switches = await networkScan.GetSwitchConfigsAsync();
            SafeLog(LogLevel.Information, "Rogue DHCP: {Mac} cache'te yok, {Count} switch'in HAM MAC tablosunda aranıyor (uplink dahil)",
                mac, switches.Count);

            string switchName = "", switchIp = "", port = "";
            bool uplink = false, hit = false;

            foreach (var sw in switches)
            {
                // Switches are queried one at a time in list order and the first hit wins; an
                // empty community string falls back to "public".
                var hit2 = await snmp.FindMacPortRawAsync(
                    sw.IpAddress,
                    string.IsNullOrEmpty(sw.SnmpCommunity) ? "public" : sw.SnmpCommunity,
                    mac);
                if (hit2 is not null)
                {
                    // A switch with no name is labelled by its IP address.
                    switchName = string.IsNullOrEmpty(sw.Name) ? sw.IpAddress : sw.Name;
                    switchIp = sw.IpAddress;
                    port = hit2.Value.PortName;
                    uplink = hit2.Value.IsUplink;
                    hit = true;
                    break;
                }
            }

            if (!hit)
            {
                SafeLog(LogLevel.Warning, "Rogue DHCP: {Mac} hiçbir switch'te bulunamadı (cihaz kapanmış veya yönetilen switch'lerde değil olabilir)", mac);
                return;
            }

            var portLabel = uplink ? $"{port} [UPLINK — başka switch/hub arkasında]" : port;

            var db = sp.GetRequiredService<MerkezKontrolDbContext>();
            // The alert is read again by id in the new context, and nothing is updated if the row
            // no longer exists.
            var alert = await db.DhcpAlerts.FirstOrDefaultAsync(a => a.Id == alertId);
            if (alert is null) return;

            alert.SwitchName = switchName;
            alert.SwitchPort = $"{portLabel} ({switchIp})";
            // Mesaji da guncelle (alarm listesinde goruntulenen metin)
            if (!alert.Message.Contains("Switch:", StringComparison.OrdinalIgnoreCase))
                alert.Message += $", Switch: {switchName} ({switchIp}) Port: {portLabel}";
            await db.SaveChangesAsync();

            SafeLog(LogLevel.Information, "Rogue DHCP switch/port bulundu: {Mac} → {Sw} Port {Port} (uplink={Up})",
                mac, switchName, port, uplink);
        }
        catch (Exception ex)
        {
            SafeLog(LogLevel.Warning, "Rogue DHCP switch arama hatası: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    private static int GetDhcpMessageType(byte[] data)
    {
        // Walks the TLV options after the 240-byte fixed part. Pad (0) takes one byte, End (255)
        // stops, and every other option skips 2 + its length byte. For example, bytes 53, 1, 2 at
        // offset 240 return 2.
        int offset = 240;
        while (offset < data.Length - 1)
        {
            byte opt = data[offset];
            if (opt == 255) break;
            if (opt == 0) { offset++; continue; }
            // Stops instead of reading a length byte that lies past the buffer.
            if (offset + 1 >= data.Length) break;
            byte len = data[offset + 1];
            if (opt == 53 && len >= 1 && offset + 2 < data.Length)
                return data[offset + 2];
            offset += 2 + len;
        }
        return -1;
    }

    private static string? GetDhcpServerIdentifier(byte[] data)
    {
        int offset = 240;
        while (offset < data.Length - 1)
        {
            byte opt = data[offset];
            if (opt == 255) break;
            if (opt == 0) { offset++; continue; }
            if (offset + 1 >= data.Length) break;
            byte len = data[offset + 1];
            if (opt == 54 && len == 4 && offset + 5 < data.Length)
                return new System.Net.IPAddress(data.AsSpan(offset + 2, 4)).ToString();
            offset += 2 + len;
        }
        return null;
    }

    private static string GetClientMac(byte[] data)
    {
        // Reads the hardware address field at DHCP offset 28; 34 bytes is the least that holds all
        // six of its bytes.
        if (data.Length < 34) return "00:00:00:00:00:00";
        return string.Join(":", data.Skip(28).Take(6).Select(b => b.ToString("x2")));
    }

    /// <summary>12 hex karakteri AA:BB:CC:DD:EE:FF formatina cevirir (zaten formatliysa duzeltir).</summary>
    private static string FormatMac(string mac)
    {
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToLowerInvariant();
        // Input that is not 12 hex characters after separators are removed comes back only
        // lowercased, with its separators unchanged.
        if (clean.Length != 12) return mac.ToLowerInvariant();
        return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2)));
    }

    /// <summary>12 hex karakteri buyuk harfli AA:BB:CC:DD:EE:FF formatina cevirir.</summary>
    private static string NormalizeMac(string mac)
    {
        // Produces the uppercase form that FindSwitchPort compares against stored mappings.
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        if (clean.Length != 12) return mac.ToUpperInvariant();
        return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2)));
    }

    private static async Task<(string Name, string Ip, string Port)?> FindSwitchPort(MerkezKontrolDbContext db, string mac, string serverIp)
    {
        // Both stored MAC styles are tried; "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF" and
        // "AA:BB:CC:DD:EE:FF".
        var noSep = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        var colon = NormalizeMac(mac);
        // A row also matches on ConnectedIp equal to the server IP, and rows with an empty MAC
        // never match on MAC. The first row returned wins.
        var result = await db.SwitchPortMappings
            .Where(s => (s.MacAddress != "" && (s.MacAddress == noSep || s.MacAddress == colon)) ||
                        (serverIp != "" && s.ConnectedIp == serverIp))
            .Select(s => new { s.SwitchName, s.SwitchIp, s.PortName })
            .FirstOrDefaultAsync();
        if (result is not null) return (result.SwitchName, result.SwitchIp, result.PortName);
        return null;
    }

    private async Task<(bool smsSent, bool mailSent)> SendNotifications(IServiceProvider sp, DhcpMonitorSettings settings, string message)
    {
        bool smsSent = false, mailSent = false;
        // With no configured recipients, nothing is sent and both flags are false.
        if (settings.NotifyUsers.Count == 0) return (false, false);

        var db = sp.GetRequiredService<MerkezKontrolDbContext>();
        var usernames = settings.NotifyUsers.Keys.ToList();
        // Only active users whose username appears in the configured list are notified.
        var users = await db.AppUsers
            .Where(u => u.IsActive && usernames.Contains(u.Username))
            .ToListAsync();

        var phones = new List<string>();
        var mailAddresses = new List<string>();

        foreach (var u in users)
        {
            // Each user gets "sms", "mail" or "both"; any other value sends nothing to that user.
            var notifyType = settings.NotifyUsers.GetValueOrDefault(u.Username, "sms");
            if ((notifyType == "sms" || notifyType == "both") && !string.IsNullOrWhiteSpace(u.Phone))
                phones.Add(u.Phone.Trim());
            if ((notifyType == "mail" || notifyType == "both") && !string.IsNullOrWhiteSpace(u.Email))
                mailAddresses.Add(u.Email.Trim());
        }

        // Duplicates are removed so a phone or address shared by several users gets one message.
        phones = phones.Distinct().ToList();
        mailAddresses = mailAddresses.Distinct().ToList();

        // SMS is skipped while no API URL is set, which leaves smsSent false.
        if (phones.Count > 0 && !string.IsNullOrEmpty(settings.SmsApiUrl))
        {
            smsSent = await SendSmsAlert(settings, message, phones);
        }

        if (mailAddresses.Count > 0)
        {
            try
            {
                var emailService = sp.GetRequiredService<EmailService>();
                var mailSubject = "DHCP Alarm - Yetkisiz Sunucu Tespit Edildi";
                // The alert text is HTML-encoded before being placed in the markup, and the
                // timestamp uses server local time.
                var mailBody = $"<div style='font-family:Segoe UI; padding:20px;'>\n                    <h2 style='color:#dc3545;'>⚠ DHCP Alarm</h2>\n                    <p>{WebUtility.HtmlEncode(message)}</p>\n                    <p style='color:#666; font-size:12px;'>Tarih: {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}</p>\n                </div>";
                var (emailOk, emailError) = await emailService.SendAsync(mailAddresses, mailSubject, mailBody, "DhcpAlert");
                mailSent = emailOk;
            }
            catch (Exception ex)
            {
                SafeLog(LogLevel.Error, "DHCP mail gonderme hatasi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
            }
        }

        return (smsSent, mailSent);
    }

    /// <summary>
    /// Posts one JSON body with the API credentials, sender and the whole phone list. It returns
    /// true once a response body has been read, whatever the status code, and logs that body. Any
    /// exception, including the 15 s timeout, returns false.
    /// </summary>
    private async Task<bool> SendSmsAlert(DhcpMonitorSettings settings, string message, List<string> phones)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var payload = new
            {
                apiId = settings.SmsApiId,
                apiKey = settings.SmsApiKey,
                sender = settings.SmsSender,
                charset = "turkce",
                message,
                messageType = "bilgi",
                phones = phones
            };
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await http.PostAsync(settings.SmsApiUrl, content);
            var body = await response.Content.ReadAsStringAsync();
            SafeLog(LogLevel.Warning, "SMS yanit: {Body}", body);
            return true;
        }
        catch (Exception ex)
        {
            SafeLog(LogLevel.Error, "SMS gonderme hatasi: {Msg}", MerkezKontrol.Shared.HataCevirici.Turkce(ex));
            return false;
        }
    }

    private void SafeLog(LogLevel level, string message, params object[] args)
    {
        // Logging errors are swallowed so a failing logger cannot stop the capture thread or the
        // main loop.
        try { _logger.Log(level, message, args); } catch { }
    }

    /// <summary>
    /// On Windows a presence check only, by looking in the system and Program Files folders; whether the library
    /// loads is found out when capture starts.
    /// </summary>
    internal static bool IsNpcapInstalled()
    {
        // Windows dışında SharpPcap libpcap'i yükler: kitaplık yüklenebiliyorsa kurulu sayılır.
        if (!OperatingSystem.IsWindows())
        {
            // Tries several common libpcap file names and frees each handle as soon as it loads,
            // because only the load result matters here.
            foreach (var ad in new[] { "libpcap.so", "libpcap.so.1", "libpcap.so.0.8" })
                if (System.Runtime.InteropServices.NativeLibrary.TryLoad(ad, out var h)) { System.Runtime.InteropServices.NativeLibrary.Free(h); return true; }
            return false;
        }
        // On Windows, an Npcap folder or wpcap.dll under the system folder, or an Npcap folder
        // under Program Files, counts as installed.
        var sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (Directory.Exists(Path.Combine(sysDir, "Npcap"))) return true;
        if (File.Exists(Path.Combine(sysDir, "wpcap.dll"))) return true;
        var progDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (Directory.Exists(Path.Combine(progDir, "Npcap"))) return true;
        return false;
    }

    private async Task<(bool Enabled, DhcpMonitorSettings Settings)> LoadSettings()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // Reads every key with the DhcpMonitor prefix in one query; any missing key becomes an
        // empty string below.
        var dict = await db.AppSettings
            .Where(s => s.Key.StartsWith("DhcpMonitor"))
            .ToDictionaryAsync(s => s.Key, s => s.Value);

        // Only the exact lowercase value "true" enables monitoring; "True" or "1" leave it off.
        bool enabled = dict.GetValueOrDefault("DhcpMonitorEnabled") == "true";
        var serverList = dict.GetValueOrDefault("DhcpMonitorAllowedServers") ?? "";
        var allowed = serverList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        string networkInterface = dict.GetValueOrDefault("DhcpMonitorNetworkInterface") ?? "";
        string smsApiUrl = dict.GetValueOrDefault("DhcpMonitorSmsApiUrl") ?? "";
        string smsApiId = dict.GetValueOrDefault("DhcpMonitorSmsApiId") ?? "";
        string smsApiKey = dict.GetValueOrDefault("DhcpMonitorSmsApiKey") ?? "";
        string smsSender = dict.GetValueOrDefault("DhcpMonitorSmsSender") ?? "";
        string notifyUsers = dict.GetValueOrDefault("DhcpMonitorNotifyUsers") ?? "";

        return (enabled, new DhcpMonitorSettings
        {
            AllowedServers = allowed,
            NetworkInterface = networkInterface,
            SmsApiUrl = smsApiUrl,
            SmsApiId = smsApiId,
            SmsApiKey = smsApiKey,
            SmsSender = smsSender,
            NotifyUsers = ParseNotifyUsers(notifyUsers)
        });
    }

    private static Dictionary<string, string> ParseNotifyUsers(string raw)
    {
        // Parses "name:type" pairs separated by commas. "user1:mail,user2" gives user1 → mail and
        // user2 → sms. Parts after a second colon are ignored, keys compare case-insensitively,
        // and a repeated name keeps its last type.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = item.Split(':');
            dict[parts[0]] = parts.Length > 1 ? parts[1] : "sms";
        }
        return dict;
    }

    /// <summary>
    /// Set only through init and swapped whole into _currentSettings, so each packet works against
    /// one consistent snapshot.
    /// </summary>
    private sealed class DhcpMonitorSettings
    {
        public HashSet<string> AllowedServers { get; init; } = [];
        public string SmsApiUrl { get; init; } = "";
        public string SmsApiId { get; init; } = "";
        public string SmsApiKey { get; init; } = "";
        public string SmsSender { get; init; } = "";
        public string NetworkInterface { get; init; } = "";
        public Dictionary<string, string> NotifyUsers { get; init; } = [];
    }
}
