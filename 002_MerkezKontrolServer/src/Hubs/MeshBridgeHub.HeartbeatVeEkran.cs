/*
 * Handles the agent side of the hub: permission gating for hub calls, heartbeats, update and power
 * reports, and relaying screen frames and file listings. A heartbeat is rejected first if the
 * license limit is full or the agent was deleted in the panel. Otherwise it maps the connection to
 * the agent, repairs the reported address, registers the agent in the session store and notifies
 * admins. Slower database work then runs in the background through ProcessHeartbeatDbAsync, one at
 * a time behind a semaphore. Screen frames feed any running recording first, then are rate-limited
 * and de-duplicated per agent in static dictionaries shared by every hub instance.
 */
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Threading.Channels;
using System.Collections.Concurrent;

namespace MerkezKontrol.Server.Hubs;

public sealed partial class MeshBridgeHub : Hub
{
    /// <summary>
    /// Refreshes the cached permission set of one connection in the background, at most once per
    /// YetkiTazeligi window and never twice at the same time. The caller does not wait for it, so
    /// the check in progress uses the old set and new permissions apply from the next call.
    /// </summary>
    private void YetkileriTazeleGerekirse(string connectionId, string kullaniciAdi)
    {
        // Guest users and empty names have no database permissions to read, so nothing is
        // refreshed for them.
        if (string.IsNullOrEmpty(kullaniciAdi) || MisafirServisi.MisafirMi(kullaniciAdi)) return;
        if (_permissionsReadAt.TryGetValue(connectionId, out var su) && DateTimeOffset.UtcNow - su < YetkiTazeligi) return;
        // The TryAdd acts as a per-connection "refresh running" flag; it is cleared in the finally
        // block whether the query succeeds or fails.
        if (!_permissionRefreshing.TryAdd(connectionId, 0)) return;
        // Her durumda okuma zamanini damgala: basarisiz/bos sonuc da her mesajda
        // db'ye yuklenmek yerine bekletilir.
        _permissionsReadAt[connectionId] = DateTimeOffset.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                // Collects every permission of every role held by the user, but only while the
                // user is active, so a deactivated user ends up with an empty set.
                var yetkiler = await db.AppUserRoles.AsNoTracking()
                    .Where(ur => ur.User.Username == kullaniciAdi && ur.User.IsActive)
                    .SelectMany(ur => ur.Role.RolePermissions).Select(rp => rp.Permission)
                    .ToListAsync();
                // The set is replaced only if the connection still has an entry, so a refresh that
                // finishes after the connection is gone does not bring the entry back.
                if (_connectionPermissions.ContainsKey(connectionId))
                    _connectionPermissions[connectionId] = yetkiler.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Because the read time was already stamped, a failed refresh is retried only
                // after the freshness window has passed.
                _logger.LogDebug(ex, "[AUTH] Hub yetkileri tazelenemedi: {User}", kullaniciAdi);
            }
            finally
            {
                _permissionRefreshing.TryRemove(connectionId, out _);
            }
        });
    }

    // Varsayilan-kapali: yetkisi bulunmayan hicbir cagri gecmez.
    private void Require(params string[] permissions)
    {
        // Pasif hesabin canli hub cagrisi reddedilir.
        var kimlik = Context.User?.Identity?.Name;
        // The passive-account check comes before any permission lookup, so a passive account is
        // refused even if it holds "*".
        if (_hesapDurum.Pasif(kimlik))
        {
            _logger.LogWarning("[AUTH] Pasif hesabin hub cagrisi reddedildi: Kullanici={User} Conn={Conn}",
                kimlik, Context.ConnectionId);
            throw new HubException("Hesabınız pasife alınmış. Yeniden giriş yapın.");
        }
        // Only starts a refresh; the decision below still uses whatever set is cached right now.
        YetkileriTazeleGerekirse(Context.ConnectionId, kimlik);
        // A connection with no cached entry is denied. Otherwise "*" allows everything, and any
        // one of the listed permissions is enough: Require("a", "b") passes for a set holding only
        // "b". Sets built by the refresh compare names case-insensitively.
        if (_connectionPermissions.TryGetValue(Context.ConnectionId, out var perms))
        {
            if (perms.Contains("*")) return;
            if (permissions.Any(perms.Contains)) return;
        }

        // Every denial is logged with the permissions asked for, the user and the remote IP, then
        // turned into a HubException for the caller.
        var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "?";
        var user = Context.User?.Identity?.Name ?? "(kimliksiz)";
        _logger.LogWarning("[AUTH] Yetkisiz hub çağrısı reddedildi: Yetki={Perm} Kullanıcı={User} IP={Ip} Conn={Conn}",
            string.Join("/", permissions), user, ip, Context.ConnectionId);
        throw new HubException("Bu işlem için yetkiniz yok.");
    }

    /// <summary>
    /// Rewrites the heartbeat's IP and MAC in place when the reported IP is not usable. Fallbacks
    /// are tried in order: the last usable pair cached for this agent, then the session record if
    /// its IP is usable, then the connection's remote address with an empty MAC.
    /// </summary>
    private void AdresiDuzelt(AgentHeartbeat heartbeat)
    {
        // Bildirilen adres kullanilamazsa dogru adres son iyi kayit/kayittaki deger,
        // yoksa baglantinin gercek kaynagidir.
        if (AgAdresi.KullanilabilirMi(heartbeat.IpAddress))
        {
            // A usable report becomes the new last good pair, so later unusable reports fall back
            // to it before the session record is consulted.
            _sonIyiAdres[heartbeat.AgentId] = (heartbeat.IpAddress, heartbeat.MacAddress ?? "");
            return;
        }

        // Keeps the original reported value so the log line can show it after the heartbeat fields
        // have been overwritten.
        var bildirilen = heartbeat.IpAddress ?? "";
        string? iyiAdres = null;
        string? iyiMac = null;
        if (_sonIyiAdres.TryGetValue(heartbeat.AgentId, out var son))
        {
            iyiAdres = son.Adres;
            iyiMac = son.Mac;
        }
        else
        {
            var kayit = _sessions.Get(heartbeat.AgentId);
            if (AgAdresi.KullanilabilirMi(kayit?.IpAddress))
            {
                iyiAdres = kayit!.IpAddress;
                iyiMac = kayit.MacAddress;
            }
            else
            {
                // Baglantinin kaynagi
                iyiAdres = AgAdresi.UzakAdres(Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString());
            }
        }

        // The registration, broadcasts and database work that follow all see these corrected
        // fields, not what the agent sent.
        heartbeat.IpAddress = iyiAdres ?? "";
        heartbeat.MacAddress = iyiMac ?? "";

        // Ayni bildirilen deger icin yalniz bir kez loglanir (spam olmaz).
        if (_adresUyarisi.TryGetValue(heartbeat.AgentId, out var onceki) && onceki == bildirilen)
            return;
        // Storing the last unusable value means a repeat of the same value is not logged again,
        // while a different unusable value logs once more.
        _adresUyarisi[heartbeat.AgentId] = bildirilen;
        _logger.LogInformation("[ADRES] {Makine}: ajan '{Bildirilen}' bildirdi (kullanilamaz, muhtemelen Npcap/sanal kart), yazilan: '{Yeni}'.",
            heartbeat.MachineName, bildirilen, string.IsNullOrEmpty(heartbeat.IpAddress) ? "(bos)" : heartbeat.IpAddress);
    }

    /// <summary>
    /// Both rejections come before the connection is mapped or registered, so a rejected agent
    /// never enters the session store or the "agents" group.
    /// </summary>
    public async Task AgentHeartbeat(AgentHeartbeat heartbeat)
    {
        RequireAgent(heartbeat.AgentId);

        // Lisans terminal siniri dolu ise yeni makine reddedilir.
        var (kabul, red) = await _lisans.YeniTerminalKabulMu(heartbeat.AgentId);
        if (!kabul)
        {
            // The first rejection finds the default DateTimeOffset, so it always logs. After that
            // the warning is written at most every 30 minutes per agent, but the exception is
            // still thrown on every heartbeat.
            var son = _sinirUyarisi.GetValueOrDefault(heartbeat.AgentId);
            if (DateTimeOffset.UtcNow - son > TimeSpan.FromMinutes(30))
            {
                _sinirUyarisi[heartbeat.AgentId] = DateTimeOffset.UtcNow;
                _logger.LogWarning("[LISANS] Terminal siniri dolu, yeni makine reddedildi: AgentId={AgentId} Makine={Makine} IP={Ip}",
                    heartbeat.AgentId, heartbeat.MachineName, Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "?");
            }
            throw new HubException(red ?? "Lisans terminal sınırı dolu.");
        }

        // Panelden silinmiş ajanin kaydı yeniden kurulmasın.
        if (_ajanKaldirma.SilinmisMi(heartbeat.AgentId))
        {
            // Same throttling pattern as the license warning, with a 5-minute gap between log
            // lines.
            var son = _silinmisUyarisi.GetValueOrDefault(heartbeat.AgentId);
            if (DateTimeOffset.UtcNow - son > TimeSpan.FromMinutes(5))
            {
                _silinmisUyarisi[heartbeat.AgentId] = DateTimeOffset.UtcNow;
                _logger.LogWarning("[KALDIRMA] {Makine} ({AgentId}) kaydı silinmişti; yeniden kayıt REDDEDİLDİ. " +
                    "Ajan makinede hâlâ çalışıyor demektir. Makineyi geri almak için panelden yeniden dağıtın ya da {Dk} dakika bekleyin.",
                    heartbeat.MachineName, heartbeat.AgentId, (int)AjanKaldirmaServisi.SilinmeKilidi.TotalMinutes);
            }
            throw new HubException("Bu bilgisayarın kaydı panelden silindi. Ajan kaldırılmış olmalı; kayıt yeniden oluşturulmayacak.");
        }

        // The connection-to-agent map is filled only for non-empty ids; later lookups by
        // connection depend on it.
        if (!string.IsNullOrEmpty(heartbeat.AgentId))
            _agentConnections[Context.ConnectionId] = heartbeat.AgentId; // Track connection → agentId

        AdresiDuzelt(heartbeat);
        heartbeat.LastSeen = DateTimeOffset.UtcNow;

        // Remote session check: if agent is being watched remotely, preserve that status
        heartbeat.Status = _sessions.UzaktanIzleniyorMu(heartbeat.AgentId)
            ? AgentStatus.InSession
            : AgentStatus.Online;

        // The returned flag tells whether this connection is new for the agent. Only then is
        // screen sharing restarted below.
        var isNewConnection = await _sessions.RegisterAgentAsync(Context.ConnectionId, heartbeat);

        await Groups.AddToGroupAsync(Context.ConnectionId, "agents");

        // Broadcast connection status to all admin portals
        AdminlereYayinla("AgentStatusChanged", heartbeat.AgentId, heartbeat);

        // If agent reconnected while viewers are connected, restart screen sharing
        if (isNewConnection)
        {
            var remoteSession = _sessions.GetRemoteSession(heartbeat.AgentId);
            if (remoteSession is not null)
            {
                List<string> viewerIds;
                // The viewer list is copied under the lock so the send below runs without holding
                // it.
                lock (remoteSession.Viewers)
                {
                    viewerIds = remoteSession.Viewers.Select(v => v.ConnectionId).ToList();
                }

                if (viewerIds.Count > 0)
                {
                    _logger.LogInformation("Agent {AgentId} reconnect, {Count} viewer var, ekran paylaşımı yeniden başlatılıyor (quality={Quality})",
                        heartbeat.AgentId, viewerIds.Count, remoteSession.Quality);
                    // Only the first viewer's id and the session's stored quality are sent. The
                    // send is not awaited, so the heartbeat does not wait for the agent.
                    _ = Clients.Client(Context.ConnectionId).SendAsync("StartScreenShare", viewerIds[0], remoteSession.Quality);
                }
            }
        }

        // Check alerts in background (with suppression)
        _ = _alertCheck.CheckHeartbeatAsync(heartbeat);

        // Track session changes
        _ = TrackSessionChangeAsync(heartbeat);
        YeniOturumlariDenetle(heartbeat);

        // Fire-and-forget DB operations — heartbeat hemen dönsün
        var connectionId = Context.ConnectionId;
        // The connection id is captured before leaving the hub method. The background work then
        // sends through _hubContext with that id instead of using this hub instance.
        _ = Task.Run(async () => await ProcessHeartbeatDbAsync(heartbeat, connectionId));
    }

    /// <summary>
    /// Runs in three steps: version tracking on every heartbeat, then, at most every 5 minutes per
    /// agent, pending software deployments and the newest pending self-update. The semaphore
    /// serializes this work across heartbeats and is released in finally on every path.
    /// </summary>
    private async Task ProcessHeartbeatDbAsync(AgentHeartbeat heartbeat, string connectionId)
    {
        await _heartbeatDbSemaphore.WaitAsync();
        try
        {
            // Update agent version tracking for OTA promote
            if (!string.IsNullOrEmpty(heartbeat.AgentVersion) && heartbeat.AgentVersion != "1.0.0")
            {
                // Empty versions and "1.0.0" skip version tracking entirely. The in-memory map
                // holds the last version seen per agent.
                var prevVersion = _lastKnownVersions.GetValueOrDefault(heartbeat.AgentId);
                _lastKnownVersions[heartbeat.AgentId] = heartbeat.AgentVersion;

                // Restart recovery: reconnect sends "first heartbeat" but DB version may
                // differ (dropped ack, agent started with pending update). Check update
                // log for the last attempted update's OldVersion before treating as failure.
                if (prevVersion == null)
                {
                    // With no in-memory version, the OldVersion of the newest "Sent" update log
                    // stands in. Example: a log Sent from 2.3 while the agent now reports 2.4
                    // gives prevVersion 2.3, so the change below is detected. If the agent still
                    // reports 2.3, nothing changes.
                    try
                    {
                        using var dbCheck = _dbFactory.CreateDbContext();
                        var lastLog = await dbCheck.AgentUpdateLogs
                            .Where(l => l.AgentId == heartbeat.AgentId && l.Status == "Sent")
                            .OrderByDescending(l => l.CreatedAt)
                            .FirstOrDefaultAsync();
                        if (lastLog != null)
                            prevVersion = lastLog.OldVersion; // Compare versions below will trigger recovery
                    }
                    catch { }
                }

                // On a version change, every Sent or Downloading log for the agent is marked
                // Success with the new version. If there is none, a Success row is written so the
                // change is still logged. Errors here are ignored and the step goes on.
                if (prevVersion != null && prevVersion != heartbeat.AgentVersion)
                {
                    try
                    {
                        using var dbCheck = _dbFactory.CreateDbContext();
                        var ctsList = await dbCheck.AgentUpdateLogs
                            .Where(l => l.AgentId == heartbeat.AgentId && (l.Status == "Sent" || l.Status == "Downloading"))
                            .ToListAsync();
                        foreach (var cts in ctsList)
                        {
                            cts.Status = "Success";
                            cts.NewVersion = heartbeat.AgentVersion;
                            cts.Message = "Güncelleme başarılı, yeni versiyon aktif";
                        }
                        if (ctsList.Count == 0)
                        {
                            // No active log (may have been lost during restart), create success record
                            dbCheck.AgentUpdateLogs.Add(new MerkezKontrol.Server.Data.Entities.AgentUpdateLogEntity
                            {
                                AgentId = heartbeat.AgentId, MachineName = heartbeat.MachineName,
                                OldVersion = prevVersion!, NewVersion = heartbeat.AgentVersion,
                                Status = "Success", Message = "Güncelleme başarılı, yeni versiyon aktif"
                            });
                        }
                        await dbCheck.SaveChangesAsync();
                    }
                    catch { }
                }
            }

            // Checks run on the first heartbeat seen for the agent or once 5 minutes have passed.
            // The time is stamped before querying, so a check that fails also waits 5 minutes.
            var now = DateTimeOffset.UtcNow;
            var shouldCheckPending = !_lastPendingCheck.TryGetValue(heartbeat.AgentId, out var lastCheck)
                                     || (now - lastCheck).TotalMinutes >= 5;
            if (!shouldCheckPending) return;
            _lastPendingCheck[heartbeat.AgentId] = now;

            // This context is used for both the deployment and the self-update queries, so both
            // are saved through it.
            using var db = _dbFactory.CreateDbContext();

            // Bekleyen yazılım dağıtımları — ajan bağlanınca DB'den yükle.
            var pendingDeploys = await db.SoftwareDeployments
                .Where(d => d.AgentId == heartbeat.AgentId && d.Status == "Pending"
                         && d.ResultMessage.StartsWith("QUEUED|"))
                .ToListAsync();

            // Only Pending rows whose ResultMessage starts with "QUEUED|" are picked. A payload
            // KuyrukYuku.Coz cannot parse is skipped and stays Pending.
            foreach (var dep in pendingDeploys)
            {
                var parsed = KuyrukYuku.Coz(dep.ResultMessage);
                if (parsed is null) continue;
                var downloadUrl = parsed.DownloadUrl;
                var fileName = parsed.FileName;
                var silentArgs = parsed.SilentArgs;
                var installerType = parsed.InstallerType;
                var detJson = parsed.DetectionJson;

                // Gonderim BASARISIZ olursa kayit Pending kalsin.
                try
                {
                    // On a failed send the row stays Pending for the next check. On success it
                    // becomes Downloading and is saved at once, so earlier deployments stay saved
                    // even if a later one fails.
                    await _hubContext.Clients.Client(connectionId).SendAsync(
                        "DeploySoftware", dep.PackageId, downloadUrl, fileName, silentArgs, installerType, connectionId, detJson);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Yazılım dağıtımı gönderilemedi, kuyrukta kalıyor: {AgentId} Package:{PackageId}", heartbeat.AgentId, dep.PackageId);
                    continue;
                }
                dep.Status = "Downloading";
                dep.ResultMessage = ""; // Ajan sonucu bu alana yazacak
                await db.SaveChangesAsync();
                _logger.LogInformation("Bekleyen yazılım dağıtımı gönderildi: {AgentId} Package:{PackageId}", heartbeat.AgentId, dep.PackageId);
            }

            // Bekleyen ajan guncellemesi: en yenisi gonderilir, teslim edilmemis digerleri de teslim sayilir.
            var pending = await db.PendingAgentUpdates
                .Where(p => p.AgentId == heartbeat.AgentId && !p.IsDelivered)
                .OrderByDescending(p => p.CreatedAt)
                .FirstOrDefaultAsync();
            // Only the newest undelivered update is sent. On a failed send the method returns and
            // all updates stay undelivered until the next check.
            if (pending != null)
            {
                try
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("SelfUpdate", pending.DownloadUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Bekleyen guncelleme gonderilemedi, kuyrukta kaliyor: {AgentId}", heartbeat.AgentId);
                    return;
                }
                pending.IsDelivered = true;
                pending.DeliveredAt = DateTimeOffset.UtcNow;
                // The database still shows the newest row as undelivered until SaveChanges, so
                // this query returns it too along with older ones. Marking all of them delivered
                // means an older URL is not sent later.
                var teslimEdilmemis = await db.PendingAgentUpdates
                    .Where(p => p.AgentId == heartbeat.AgentId && !p.IsDelivered)
                    .ToListAsync();
                foreach (var eski in teslimEdilmemis)
                {
                    eski.IsDelivered = true;
                    eski.DeliveredAt = DateTimeOffset.UtcNow;
                }
                await db.SaveChangesAsync();
                _logger.LogInformation("Bekleyen güncelleme gönderildi: {AgentId}", heartbeat.AgentId);
            }
        }
        catch (Exception ex)
        {
            // Any other failure in the pending checks is logged here; the semaphore is still
            // released in finally.
            _logger.LogWarning(ex, "Heartbeat DB hatası: {AgentId}", heartbeat.AgentId);
        }
        finally
        {
            _heartbeatDbSemaphore.Release();
        }
    }

    /// <summary>
    /// Appends one log row per report, even for repeated reports. The machine name is taken from
    /// the Agents table, or left empty if the agent is not found. Failures are logged and not
    /// returned to the agent.
    /// </summary>
    public async Task ReportUpdateResult(string agentId, string oldVersion, string newVersion, string status, string message)
    {
        RequireAgent(agentId);
        try
        {
            using var db = _dbFactory.CreateDbContext();
            var agent = await db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId);
            db.AgentUpdateLogs.Add(new MerkezKontrol.Server.Data.Entities.AgentUpdateLogEntity
            {
                AgentId = agentId,
                MachineName = agent?.MachineName ?? "",
                OldVersion = oldVersion,
                NewVersion = newVersion,
                Status = status,
                Message = message
            });
            await db.SaveChangesAsync();
            _logger.LogInformation("[UPDATE-RESULT] Agent={AgentId}, {OldVer}->{NewVer}, Status={Status}, Msg={Msg}",
                agentId, oldVersion, newVersion, status, message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ReportUpdateResult hatası: {AgentId}", agentId);
        }
    }

    public async Task NotifyPowerState(string state)
    {
        // No agent id comes with the call; a connection not mapped to an agent returns quietly
        // below.
        RequireAgent(null); // ajan kimligi baglanti ID'si uzerinden cozulur
        var agentId = _sessions.GetAgentByConnectionId(Context.ConnectionId);
        if (string.IsNullOrEmpty(agentId)) return;
        // Only "sleep", "shutdown" and "wake" change session state; any other value is still
        // logged but has no effect.
        switch (state)
        {
            case "sleep": await _sessions.NotifySleepAsync(agentId); break;
            case "shutdown": await _sessions.NotifyShutdownAsync(agentId); break;
            case "wake": await _sessions.NotifyWakeAsync(agentId); break;
        }
        _logger.LogInformation("[POWER] {AgentId} → {State}", agentId, state);
    }

    public async Task StreamScreen(ScreenFrame frame, string requestingClientId)
    {
        // An empty AgentId is replaced by the agent mapped to this connection, when one is found.
        RequireAgent(frame.AgentId);

        // Fallback: if agentId is empty (agent restarted, doesn't know its own ID), resolve from connection
        if (string.IsNullOrEmpty(frame.AgentId))
        {
            var resolvedId = _sessions.GetAgentByConnectionId(Context.ConnectionId);
            if (resolvedId is not null) frame.AgentId = resolvedId;
        }

        // Track which connection is streaming for this agent
        if (!string.IsNullOrEmpty(frame.AgentId))
            _akisBaglantilari[frame.AgentId] = Context.ConnectionId;

        // Kayıt sürüyorsa kare her zaman kayda işlenir — FPS sınırlaması yalnız normal aktarıma.
        // Ajan yalnız Paket gönderir: kayda paketteki tam kare (JPEG) yazılır.
        var kayitKaresi = frame.Data.Length > 0 ? frame.Data : KarePaketi.TamKareJpegi(frame.Paket);
        // The recording gets each frame before the viewer check and rate limiting, so frames are
        // recorded even with no viewers. The JPEG comes from Data or, if that is empty, from the
        // full frame inside Paket.
        if (frame.AgentId != null && kayitKaresi.Length > 0 && _kayit.KayitSuruyorMu(frame.AgentId))
            _kayit.KareyiIsle(frame.AgentId, kayitKaresi);

        // Without an agent id the frame goes only to the client that asked for it.
        var viewerIds = frame.AgentId is not null
            ? _sessions.GetViewerConnectionIds(frame.AgentId)
            : new List<string> { requestingClientId };

        // With no viewers left, the per-agent duplicate and timing entries are dropped so they are
        // not kept for a stream that has ended.
        if (viewerIds.Count == 0)
        {
            // Biten akışın kare belleği de düşsün (bellek sızdırma olmasın)
            if (frame.AgentId != null) KareHafizasiniBirak(frame.AgentId);
            return;
        }

        // Tam kare (Paket dolu): fps sınırı ve özdeş-kare denetimi atlanır.
        var tamKare = frame.Paket.Length > 0;
        // Full frames skip both the fps limit and the duplicate check; only delta frames can be
        // dropped here.
        if (!tamKare)
        {
            // Hız sınırlama: fps aşılıyorsa kare atlanır
            if (frame.AgentId != null && !KareGecsinMi(frame.AgentId)) return;

            // Özdeş-kare: ekran aynıysa viewer'lara gönderim atlanır.
            if (frame.AgentId != null && frame.Data.Length > 0 && AyniKareMi(frame.AgentId, frame.Data)) return;
        }

        // A single viewer that disconnected just before the send is ignored; sends to several
        // viewers go out in one call without that catch.
        if (viewerIds.Count == 1)
        {
            try { await Clients.Client(viewerIds[0]).SendAsync("ReceiveScreenFrame", frame); }
            catch { /* Viewer may have disconnected between check and send */ }
        }
        else
        {
            await Clients.Clients(viewerIds).SendAsync("ReceiveScreenFrame", frame);
        }
    }

    // Son gönderilen kare (AgentId → veri + zaman): aynı kare 2 sn içinde tekrar gelirse düşürülür.
    private static bool AyniKareMi(string agentId, byte[] veri)
    {
        // TickCount64 gives elapsed milliseconds. A frame counts as a duplicate only within 2000
        // ms and only if it has the same length and identical bytes. A dropped duplicate does not
        // reset the time: stored at 0 ms, the same frame is dropped at 500 ms but passes and is
        // stored again at 2100 ms, so a still screen is sent about every 2 seconds.
        var simdi = Environment.TickCount64;
        if (_sonRelayKare.TryGetValue(agentId, out var son) && simdi - son.Item2 < 2000
            && son.Item1.Length == veri.Length && son.Item1.AsSpan().SequenceEqual(veri))
            return true;
        _sonRelayKare[agentId] = (veri, simdi);
        return false;
    }

    private static void KareHafizasiniBirak(string agentId)
    {
        // Clears both the duplicate-check entry and the fps timing entry for the agent.
        _sonRelayKare.TryRemove(agentId, out _);
        _sonKareAni.TryRemove(agentId, out _);
    }

    /// <summary>
    /// The limit is static, so one value applies to every agent and hub instance.
    /// </summary>
    public static void KareHiziSinirla(int fps)
    {
        // Values outside 1..60 fall back to the default of 25 instead of being clamped, so 0 and 61
        // both use that value rather than the nearest bound.
        _maxFps = fps < 1 || fps > 60 ? 25 : fps;
    }

    private static bool KareGecsinMi(string agentId)
    {
        if (_maxFps <= 0) return true;
        // Integer division: 25 fps gives 40 ms and 60 fps gives 16 ms. The first frame compares
        // against 0, so it always passes.
        var aralikMs = 1000 / _maxFps;
        var simdi = Environment.TickCount64;
        var son = _sonKareAni.GetOrAdd(agentId, 0L);
        if (simdi - son < aralikMs) return false;
        // TryUpdate succeeds only if no other frame moved the timestamp since it was read, so when
        // two frames from the same agent race, only one passes.
        return _sonKareAni.TryUpdate(agentId, simdi, son);
    }

    public async Task FileSystemList(string agentId, List<FileSystemEntry> entries, string requestingClientId)
    {
        // The listing goes only to the client that asked for it, not to every viewer of the agent.
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("ReceiveFileList", agentId, entries);
    }
}
