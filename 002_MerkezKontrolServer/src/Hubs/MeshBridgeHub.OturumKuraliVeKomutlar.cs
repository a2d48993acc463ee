/*
 * Enforces per-user session limits after an agent heartbeat, logs USB device events, and relays
 * requests and replies between browser clients and agents. The browser-facing methods check a
 * permission with Require, find the agent's connection through _sessions, and pass their own
 * Context.ConnectionId along. The agent then calls the matching response method, which checks
 * RequireAgent and forwards the result to that stored connection id. The session check reads
 * settings and rules through _dbFactory, scans the in-memory agent list for the same user, and
 * sends a warning and logoff commands through _hubContext. Wake-on-LAN packets are built and
 * broadcast by the server itself.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace MerkezKontrol.Server.Hubs;

public sealed partial class MeshBridgeHub : Hub
{
    /// <summary>
    /// Ajan heartbeat aldiktan sonra oturum kurali kontrol et.
    /// Max asiliyorsa yeni girise uyari gonder + en eski oturumlari logoff et.
    /// user rule yoksa OU eslesmesi, yoksa default rule kullanilir.
    /// </summary>
    private async Task CheckSessionRuleAsync(AgentHeartbeat heartbeat, string username)
    {
        // Everything runs inside one try, so a database or send failure in the rule check is only
        // logged as a warning and does not surface to the heartbeat handler.
        try
        {
            // Each check opens its own short-lived context from the factory, and await using
            // disposes it when the method exits.
            await using var db = await _dbFactory.CreateDbContextAsync();

            var enabled = await db.AppSettings.AsNoTracking()
                .Where(s => s.Key == "SessionControlEnabled")
                .Select(s => s.Value)
                .FirstOrDefaultAsync();
            // Feature switch: a missing setting or any value other than "true" (case-insensitive)
            // ends the check. For example, "TRUE" enables it and "1" does not.
            if (enabled == null || !string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase)) return;

            // Short name after the last backslash, so "ALAN\ali" becomes "ali". It is used to
            // match rule TargetName and the AD cache Username.
            var usernameOnly = username.Contains('\\') ? username.Split('\\').Last() : username;

            // Local account (PC bilgisayar adiyla ayni) - domain disi, kural uygulanmaz
            var domainPrefix = username.Contains('\\') ? username.Split('\\').First() : "";
            if (Services.OturumHesabi.YerelMi(username, heartbeat.MachineName))
            {
                _logger.LogDebug("Oturum kontrolu: {User} local account, atlanıyor", username);
                return;
            }

            // 1) user rule
            var rule = await db.SessionRules.AsNoTracking()
                .Where(r => r.IsActive && r.RuleType == "user" && r.TargetName == usernameOnly)
                .FirstOrDefaultAsync();

            // 2) OU rule (LDAP DistinguishedName uzerinde contains)
            if (rule == null)
            {
                // The AD cache is looked up by short name to get the DistinguishedName. If the
                // user is not cached or has an empty DN, the OU step is skipped and lookup falls
                // through to the default rule.
                var adUser = await db.Set<Data.Entities.AdUserCacheEntity>().AsNoTracking()
                    .Where(u => u.Username == usernameOnly)
                    .Select(u => u.DistinguishedName)
                    .FirstOrDefaultAsync();
                if (!string.IsNullOrEmpty(adUser))
                {
                    var ouRules = await db.SessionRules.AsNoTracking()
                        .Where(r => r.IsActive && r.RuleType == "ou")
                        .ToListAsync();
                    // OU rules are matched in memory by a case-insensitive substring test on the
                    // DN. For example, DN "CN=ali,OU=Muhasebe,DC=x" matches TargetName
                    // "OU=Muhasebe". The query has no ordering, so when several rules match, the
                    // one applied is the first the database returns.
                    rule = ouRules.FirstOrDefault(r => adUser.Contains(r.TargetName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // 3) default rule
            if (rule == null)
            {
                // The default rule must have both RuleType "default" and the reserved TargetName
                // "__default__".
                rule = await db.SessionRules.AsNoTracking()
                    .Where(r => r.IsActive && r.RuleType == "default" && r.TargetName == "__default__")
                    .FirstOrDefaultAsync();
            }

            int maxSessions;
            if (rule != null)
            {
                maxSessions = rule.MaxSessions;
            }
            else
            {
                var defMax = await db.AppSettings.AsNoTracking()
                    .Where(s => s.Key == "SessionControlDefaultMax")
                    .Select(s => s.Value)
                    .FirstOrDefaultAsync();
                // With no rule at all, the limit falls back to the SessionControlDefaultMax
                // setting. If that setting is missing, blank or not an integer, nothing is
                // enforced.
                if (string.IsNullOrWhiteSpace(defMax) || !int.TryParse(defMax, out maxSessions)) return;
            }

            // A limit of 0 means unlimited and ends the check here.
            if (maxSessions == 0) return;

            // AgentSessionManager'da buldugumuz aktif kullanicilar (sadece aktif ajanlardan)
            var normalized = NormalizeUser(username);
            // The heartbeat's domain is compared in lower case. A user without a backslash gives
            // "", which only matches other usernames that also have no backslash.
            var domainLower = domainPrefix.ToLowerInvariant();

            // Aktif session listesinden ayni USER (kisa ad) + AYNI DOMAIN eslesen satirlari topla
            // Domain karsilastirmasi: PC\kullanici ile ALAN\kullanici farkli kisi sayilir
            var matchingSessions = new List<UserSessionCandidate>();
            // Only the in-memory agent list is scanned. Offline agents are ignored, and the
            // heartbeat's own agent is excluded so the new login is neither counted nor logged
            // off.
            foreach (var a in _sessions.GetAll())
            {
                if (a.Status == AgentStatus.Offline) continue;
                if (a.AgentId == heartbeat.AgentId) continue;

                // A per-session list, when reported, gives one candidate per matching Windows
                // session with its SessionId. Agents without that list fall back to ActiveUser
                // with SessionId -1.
                if (a.Sessions != null && a.Sessions.Count > 0)
                {
                    foreach (var s in a.Sessions)
                    {
                        if (string.IsNullOrEmpty(s.Username)) continue;
                        if (NormalizeUser(s.Username) != normalized) continue;
                        if (GetDomainPrefix(s.Username) != domainLower) continue;
                        matchingSessions.Add(new UserSessionCandidate(a.AgentId, a.MachineName, s.SessionId, s.Username, a.LastSeen));
                    }
                }
                else if (!string.IsNullOrEmpty(a.ActiveUser) && NormalizeUser(a.ActiveUser) == normalized && GetDomainPrefix(a.ActiveUser) == domainLower)
                {
                    matchingSessions.Add(new UserSessionCandidate(a.AgentId, a.MachineName, -1, a.ActiveUser, a.LastSeen));
                }
            }

            // Candidates are sorted oldest LastSeen first, so the least recently seen agents are
            // logged off first. LastSeen is per agent, so sessions on one agent share the same
            // value.
            var ordered = matchingSessions.OrderBy(c => c.LastSeen).ToList();
            // Yeni oturum henuz eklenmedi (heartbeat aninda); logoff sonrasi yeni session'in sayisi maxSessions - 1 olmali
            // Yani mevcut toplam en az maxSessions ise -> en eski (count - max + 1) tane logoff et
            if (ordered.Count < maxSessions) return;
            // The new login is not yet counted, so count - max + 1 are removed. With max 2 and 3
            // other sessions, 3 - 2 + 1 = 2 are logged off, leaving 1 old session plus the new
            // one, which equals 2. With max 1 and 1 other session, that session is logged off.
            var toLogoff = ordered.Take(ordered.Count - maxSessions + 1).ToList();

            // Yeni girise uyari mesaji
            var logoffMachines = string.Join(", ", toLogoff.Select(c => c.MachineName).Distinct());
            // The warning lists the machine names once each and goes to the agent that sent the
            // heartbeat. It is sent before the logoff loop, which skips agents whose connection
            // has gone.
            var notifyConn = _sessions.GetConnectionId(heartbeat.AgentId);
            if (notifyConn != null)
            {
                await _hubContext.Clients.Client(notifyConn).SendAsync("ShowAdminMessage",
                    0,
                    "Oturum Kontrolü",
                    $"Aşağıdaki bilgisayarlarda açık oturumunuz kapatılıyor:\n\n{logoffMachines}\n\nYeni oturumunuz bu bilgisayarda başlıyor.",
                    "warning");
            }

            // Eski oturumlari kapat (her oturumun ajanina SystemCommand gonder)
            foreach (var c in toLogoff)
            {
                var connId = _sessions.GetConnectionId(c.AgentId);
                // An agent that disconnected between the scan and now is skipped without a
                // command.
                if (connId == null) continue;
                _logger.LogInformation("Oturum kurali: {User} icin {Machine} (session={Sid}) logoff gonderiliyor (max={Max})",
                    username, c.MachineName, c.SessionId, maxSessions);

                // SessionId varsa logoffsid: prefix'i; yoksa logoff: prefix'i
                var cmd = c.SessionId > 0
                    ? $"logoffsid:{c.SessionId}"
                    : $"logoff:{c.Username}";
                // A SessionId of 7 gives "logoffsid:7". A SessionId of -1 or 0 gives "logoff:"
                // with the full reported username, for example "logoff:ALAN\ali".
                await _hubContext.Clients.Client(connId).SendAsync("SystemCommand", cmd);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Oturum kurali kontrolu sirasinda hata");
        }
    }

    /// <summary>
    /// Takes the text after the last backslash, then trims it and lowers it. For example, "ALAN\
    /// Ali " becomes "ali". The heartbeat user and candidate users pass through the same function,
    /// so comparisons are symmetric.
    /// </summary>
    private static string NormalizeUser(string user)
    {
        if (string.IsNullOrEmpty(user)) return "";
        var name = user.Contains('\\') ? user.Split('\\').Last() : user;
        return name.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// "ALAN\kullanici" -> "alan"; ters bolu yoksa "".
    /// </summary>
    private static string GetDomainPrefix(string user)
    {
        if (string.IsNullOrEmpty(user)) return "";
        if (!user.Contains('\\')) return "";
        // Takes the first segment only, so "a\b\c" gives "a" while NormalizeUser gives "c".
        return user.Split('\\')[0].Trim().ToLowerInvariant();
    }

    #region USB Events

    /// <summary>
    /// Writes one log row per device, each with the same eventType, user and UTC timestamp. A null
    /// or empty list returns before the database is touched, and nothing is broadcast. Rows are
    /// saved before the broadcast, and the broadcast carries only the device count, not the list.
    /// </summary>
    public async Task ReportUsbDevices(string agentId, string machineName, string? activeUser, List<UsbDeviceInfo> devices, string eventType)
    {
        RequireAgent(agentId);
        if (devices == null || devices.Count == 0) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        foreach (var d in devices)
        {
            db.UsbDeviceLogs.Add(new UsbDeviceLogEntity
            {
                AgentId = agentId,
                MachineName = machineName,
                DeviceId = d.DeviceId,
                DeviceName = d.DeviceName,
                Manufacturer = d.Manufacturer,
                DeviceType = d.DeviceType,
                SerialNumber = d.SerialNumber,
                EventType = eventType,
                ActiveUser = activeUser,
                CreatedAt = DateTime.UtcNow
            });
        }
        await db.SaveChangesAsync();

        // Yalnizca bu ajani gorebilen tarayicilara gonder
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "UsbDeviceEvent", agentId, machineName, eventType, devices.Count);
    }

    /// <summary>
    /// The browser's connection id travels to the agent so that UsbDeviceListResponse can address
    /// that browser. If the agent is not connected, the call does nothing and the browser gets no
    /// reply.
    /// </summary>
    public async Task RequestUsbDevices(string agentId)
    {
        Require("agents.view");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RequestUsbDevices", Context.ConnectionId);
    }

    public async Task UsbDeviceListResponse(string requestingClientId, List<UsbDeviceInfo> devices)
    {
        RequireAgent(null);
        // The reply goes to whichever connection id the agent sends back.
        await Clients.Client(requestingClientId).SendAsync("UsbDeviceListResponse", devices);
    }

    #endregion

    #region Computer Description & Remote Commands

    /// <summary>
    /// The same relay pattern: the agent answers through ComputerDescriptionResult with the
    /// requesting browser's id.
    /// </summary>
    public async Task SetComputerDescription(string agentId, string description)
    {
        Require("agents.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("SetComputerDescription", description, Context.ConnectionId);
    }

    public async Task ComputerDescriptionResult(string agentId, bool success, string message, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("ComputerDescriptionResult", agentId, success, message);
    }

    #endregion

    #region Event Log Viewer (Remote)

    public async Task RequestEventLogs(string agentId, string logName, string level, int maxEntries = 100)
    {
        Require("agents.eventlog");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RequestEventLogs", logName, level ?? "", maxEntries, Context.ConnectionId);
    }

    public async Task EventLogResponse(string agentId, string entriesJson, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("EventLogResponse", agentId, entriesJson);
    }

    public async Task RequestEventLogNames(string agentId)
    {
        Require("agents.eventlog");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RequestEventLogNames", Context.ConnectionId);
    }

    public async Task EventLogNamesResponse(string agentId, string namesJson, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("EventLogNamesResponse", agentId, namesJson);
    }

    public async Task ClearEventLog(string agentId, string logName)
    {
        // Clearing a log requires agents.manage rather than agents.eventlog, the permission that
        // reading logs requires.
        Require("agents.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("ClearEventLog", logName, Context.ConnectionId);
    }

    public async Task ClearEventLogResult(string agentId, bool success, string message, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("ClearEventLogResult", agentId, success, message);
    }

    #endregion

    #region Remote Commands

    public async Task RestartComputer(string agentId)
    {
        Require("agents.restart");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RemoteCommand", "restart", "", Context.ConnectionId);
    }

    public async Task ShutdownComputer(string agentId)
    {
        Require("agents.restart"); // restart ile ayni yetki
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RemoteCommand", "shutdown", "", Context.ConnectionId);
    }

    /// <summary>
    /// Checks scope first, then strips colons and dashes. Only exactly 12 characters are accepted;
    /// other lengths return silently. A non-hex character makes Convert.ToByte throw to the caller.
    /// </summary>
    public async Task WakeOnLan(string macAddress)
    {
        Require("agents.restart");
        // Caller kapsam: en az bir ajanda bu MAC varsa gonder (kullaniciyi veya cihazi sizdirmasin)
        if (!await MacKapsamdaMi(macAddress)) return;
        var mac = macAddress.Replace(":", "").Replace("-", "");
        if (mac.Length != 12) return;
        var macBytes = Enumerable.Range(0, 6).Select(i => Convert.ToByte(mac.Substring(i * 2, 2), 16)).ToArray();
        // The magic packet is six 0xFF bytes followed by the 6-byte MAC repeated 16 times: 6 + 96
        // = 102 bytes.
        var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Range(0, 16).SelectMany(_ => macBytes)).ToArray();
        using var udp = new System.Net.Sockets.UdpClient();
        udp.EnableBroadcast = true;
        await udp.SendAsync(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
    }

    public async Task WakeOnLanBulk(List<string> macAddresses)
    {
        Require("agents.restart");
        // Caller'in goremedigi MAC'leri sessizce atla - kullaniciyi/cihazi sizdirmayalim
        macAddresses = await MacleriSuz(macAddresses);
        using var udp = new System.Net.Sockets.UdpClient();
        udp.EnableBroadcast = true;
        var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9);
        foreach (var mac in macAddresses)
        {
            var m = mac.Replace(":", "").Replace("-", "");
            // A malformed length skips that entry only. A non-hex character throws and stops the
            // remaining sends, which all share one socket.
            if (m.Length != 12) continue;
            var macBytes = Enumerable.Range(0, 6).Select(i => Convert.ToByte(m.Substring(i * 2, 2), 16)).ToArray();
            var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Range(0, 16).SelectMany(_ => macBytes)).ToArray();
            await udp.SendAsync(packet, packet.Length, endpoint);
        }
    }

    #endregion

    #region User Consent

    /// <summary>
    /// The request goes to the agent with the browser's connection id, which the agent returns in
    /// UserConsentResponse.
    /// </summary>
    public async Task RequestUserConsent(string agentId, string requesterInfo)
    {
        Require("agents.remote");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
            await Clients.Client(connId).SendAsync("RequestUserConsent", requesterInfo, Context.ConnectionId);
    }

    /// <summary>
    /// Kullanıcı ajan tarafında "Onayla / Reddet" butonuna basinca cagrilir.
    /// Onay sonucunu KVKK onay servisine isler ve isteyen tarayiciya iletir.
    /// </summary>
    public async Task UserConsentResponse(string agentId, bool approved, string requestingClientId)
    {
        RequireAgent(agentId);

        // KVKK onay servisine isle
        if (approved)
        {
            // Only approvals are recorded, keyed by the browser connection id and agent. A
            // rejection is just forwarded.
            _kvkk.Onayla(requestingClientId, agentId);
        }

        await Clients.Client(requestingClientId).SendAsync("UserConsentResponse", agentId, approved);
    }

    /// <summary>
    /// Bu ajan icin KVKK onayi gerekiyorsa ve baglantinin onayi yoksa istegi reddeder.
    /// </summary>
    private async Task OnayKapisiAsync(string agentId)
    {
        // Access is allowed when consent is not required for this agent, or when this connection
        // already holds an approval for it. Otherwise the attempt is logged and a HubException
        // carrying the message built from beklenen is thrown. The check uses Context.ConnectionId,
        // so only an approval recorded for this same browser connection passes.
        var (gerek, beklenen) = await _kvkk.GerekliMiAsync(agentId, Context.ConnectionAborted);
        if (!gerek) return;
        if (_kvkk.OnayliMi(Context.ConnectionId, agentId)) return;

        _logger.LogWarning("[KVKK] Onaysiz baglanti denemesi reddedildi: Ajan={AgentId} Kullanici={Kullanici}",
            agentId, Context.User?.Identity?.Name ?? "?");
        throw new HubException(KvkkOnayServisi.RedMesaji(beklenen));
    }

    #endregion

    #region Software Deployment

    public async Task<string> DeploySoftware(string agentId, int packageId, string downloadUrl, string fileName, string silentArgs, string installerType)
    {
        Require("software.deploy");
        using var db = _dbFactory.CreateDbContext();
        // A package that is not found just means no detection data is sent.
        var pkg = await db.SoftwarePackages.FindAsync(packageId);

        // Detection kriterleri - ajan onceden kurulu mu kontrol eder
        var detectionJson = "";
        if (pkg != null && !string.IsNullOrEmpty(pkg.DetectionValue))
        {
            // The detection criteria let the agent test for an existing install. A missing
            // DetectionType defaults to "Name", and missing values become "".
            var detection = new Dictionary<string, string>
            {
                ["Type"] = pkg.DetectionType ?? "Name",
                ["Value"] = pkg.DetectionValue ?? "",
                ["Version"] = pkg.DetectionVersion ?? ""
            };
            detectionJson = JsonSerializer.Serialize(detection);
        }

        var connId = _sessions.GetConnectionId(agentId);
        if (connId != null)
        {
            await Clients.Client(connId).SendAsync("DeploySoftware",
                packageId, downloadUrl, fileName, silentArgs, installerType, Context.ConnectionId, detectionJson);

            // When the agent is online, the command is sent directly and nothing is written to the
            // database.
            return "sent";
        }

        // Ajan cevrimdışı - bekleyen kayda kuyruk bilgisini yaz
        var queuedDeployment = await db.SoftwareDeployments
            .Where(d => d.AgentId == agentId && d.PackageId == packageId && d.Status == "Pending")
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync();

        if (queuedDeployment != null)
        {
            // The offline install parameters are stored as one pipe-separated string in
            // ResultMessage on the newest Pending row for this agent and package.
            queuedDeployment.ResultMessage = $"QUEUED|{downloadUrl}|{fileName}|{silentArgs}|{installerType}|{detectionJson}";
            await db.SaveChangesAsync();
        }

        _logger.LogInformation("Agent çevrimdışı, yazılım dağıtımı kuyruğa alındı: {AgentId} Package:{PackageId}", agentId, packageId);
        // "queued" is returned after the offline branch whether or not a Pending row was found to
        // update.
        return "queued";
    }

    #endregion
}
