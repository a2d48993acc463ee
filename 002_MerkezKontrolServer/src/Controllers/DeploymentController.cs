/*
 * Lets operators install and update the agent program on remote Windows machines, and query or
 * cancel the background deployment jobs behind it. A single install or update resolves credentials
 * first. These come from the central deployment account, from IP or domain groups, from discovered
 * computers, or from general scan credentials, in that order of preference. Connected agents are
 * told to update themselves over SignalR, and a recovery scheduled task is always sent before the
 * update command. Unreachable agents are redeployed over WMI through IAgentDeploymentService.
 * Batch updates hand WMI targets to BackgroundDeploymentService and stagger SignalR sends on a
 * background task. Each update attempt is written to AgentUpdateLogs, and the batch path reads
 * that table back to throttle repeats.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Uzak makinelere ajan dağıtımı
/// </summary>
[ApiController]
[Authorize]
[RequirePermission("deploy.view")]
[Route("api/[controller]")]
public sealed class DeploymentController : ControllerBase
{
    private readonly IAgentDeploymentService _deploymentService;
    private readonly MerkezKontrolDbContext _db;
    private readonly IConfiguration _config;
    private readonly ILogger<DeploymentController> _logger;
    /// <summary>
    /// Holds the queue for WMI batch jobs. It also answers whether the current user may see a job,
    /// and it cancels jobs.
    /// </summary>
    private readonly BackgroundDeploymentService _bgDeploy;
    /// <summary>
    /// Maps an agent id to its live SignalR connection id. A null result is treated everywhere here
    /// as "agent offline".
    /// </summary>
    private readonly AgentSessionManager _sessions;
    /// <summary>
    /// Used to push the SelfUpdate and RemoteCommand messages to a single agent connection.
    /// </summary>
    private readonly IHubContext<MeshBridgeHub> _hubContext;
    private readonly EventNotificationService _eventNotif;

    /// <summary>
    /// Only stores the injected services. All work happens in the actions.
    /// </summary>
    public DeploymentController(
        IAgentDeploymentService deploymentService,
        MerkezKontrolDbContext db,
        IConfiguration config,
        ILogger<DeploymentController> logger,
        BackgroundDeploymentService bgDeploy,
        AgentSessionManager sessions,
        IHubContext<MeshBridgeHub> hubContext,
        EventNotificationService eventNotif)
    {
        _deploymentService = deploymentService;
        _db = db;
        _config = config;
        _logger = logger;
        _bgDeploy = bgDeploy;
        _sessions = sessions;
        _hubContext = hubContext;
        _eventNotif = eventNotif;
    }

    /// <summary>
    /// Belirtilen sunucuya ajan dağıtımı yapar.
    /// </summary>
    [HttpPost("deploy")]
    [RequirePermission("deploy.execute")]
    public async Task<IActionResult> Deploy(
        [FromBody] DeploymentRequest request,
        [FromServices] AjanKaldirmaServisi ajanKaldirma,
        [FromServices] IAgentRepository repo)
    {
        // Operatör üç noktalı menüden "AJAN KALDIR" ile karantinaya aldıysa,
        // bilinçli olarak yeniden kurmak isteyince kilidi sessizce aç.
        ajanKaldirma.KilidiAcMakine(request.TargetHost);

        // Auto-resolve credentials from IpGroups if not provided
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
        {
            // Önce merkezi dağıtım kullanıcısı (Ayarlar → Genel → Sunucu Bağlantısı).
            // Domain sunucusunun DNS çözebildiği makinelere operatör her defasında
            // kimlik girmek zorunda kalmasın: hepsi birebir aynı dağıtım hesabını kullanır.
            var dagitim = await DagitimKimligi.CozAsync(_db, HttpContext.RequestAborted);
            // The central deployment account takes priority over any group credential, so every
            // host gets the same account when it is configured.
            if (dagitim.Var)
            {
                request.Domain = dagitim.EtkiAlani;
                request.Username = dagitim.Kullanici;
                request.Password = dagitim.Sifre;
            }
            else if (await FindCredentialForHost(request.TargetHost) is { } cred)
            {
                // Reached only when no central account exists; the host's own group or
                // discovered-computer match supplies the credential.
                request.Domain = cred.Domain;
                request.Username = cred.Username;
                request.Password = cred.Password;
            }
            else
            {
                const string credMsg = "Dağıtım kullanıcısı tanımlı değil. Ayarlar → Genel → Sunucu Bağlantısı altında \"Dağıtım Kullanıcısı\" ve \"Dağıtım Şifresi\" doldurulmalı; hesap hedef makinede yerel yönetici olmalı (ör. DOMAIN\\administrator). Alternatif olarak Ağ Yapılandırma'da bu hedefin IP grubuna WMI kimliği tanımlanabilir.";
                // The failed attempt is recorded before returning 400, so a missing credential
                // still shows up in the deployment history.
                await DagitimKaydi.YazAsync(repo, _logger, request.TargetHost, User.Identity?.Name, false, credMsg);
                return BadRequest(new DeploymentResult
                {
                    TargetHost = request.TargetHost,
                    Message = credMsg
                });
            }
        }

        // Only the password length is logged, which is enough to tell an empty password from a
        // filled one.
        _logger.LogInformation("[DEPLOY] {Host} -> Domain={Domain} User={User} PwLen={PwLen}",
            request.TargetHost, request.Domain, request.Username, request.Password?.Length ?? 0);

        // Credentials supplied in the request body are used unchanged; auto-resolution above runs
        // only when the username or password is blank.
        var result = await _deploymentService.DeployAsync(request, null, User.Identity?.Name);

        if (!result.Success)
        {
            // A failure notification is raised only for unsuccessful deployments; successful ones
            // return without any event.
            _eventNotif.NotifyAsync("deployment-fail", "Ajan Dağıtım Hatası",
                $"<p><b>{WebUtility.HtmlEncode(result.TargetHost)}</b> için ajan dağıtımı başarısız oldu.</p><p>{WebUtility.HtmlEncode(result.Message)}</p>");
        }

        // The service result object is returned as the body in both cases, so the caller sees the
        // same message that was stored.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>
    /// Tek bir agent'ı günceller. Online ve bilinen connectionId varsa SignalR ile,
    /// yoksa eşleşen IP grubundaki credential ile WMI deploy.
    /// </summary>
    [HttpPost("update-agent/{agentId}")]
    [RequirePermission("deploy.execute")]
    public async Task<IActionResult> UpdateAgent(string agentId)
    {
        // An unknown agent id returns 404 before any version or credential work is done.
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId);
        if (agent == null) return NotFound(new DeploymentResult { Message = "Agent bulunamadı" });

        // The download URL is sent to the agent, which fetches the new build from this server's
        // agent-download endpoint.
        var serverUrl = await GetServerUrl();
        var downloadUrl = $"{serverUrl}/api/Agents/agent-download";

        // Hedef sürüm: sunucudaki ajan kurulum dosyasının sürümü; aynı veya daha yeni ajan güncellenmez.
        var installerPathSingle = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        // When the installer file is missing or its version cannot be parsed, the target stays
        // 0.0.0. IsAgentUpToDate then treats any agent with a parseable version as current, which
        // blocks the update.
        var latestStr = "0.0.0";
        if (System.IO.File.Exists(installerPathSingle))
        {
            if (Version.TryParse(SurumDenetimServisi.DosyaSurumu(installerPathSingle) ?? "0.0.0", out var lv))
                latestStr = $"{lv.Major}.{lv.Minor}.{lv.Build}";
        }
        // An agent at or above the installer version is refused with 400, so this endpoint never
        // downgrades.
        if (IsAgentUpToDate(agent.AgentVersion, latestStr))
        {
            return BadRequest(new DeploymentResult
            {
                TargetHost = agent.MachineName,
                Message = $"Ajan zaten {agent.AgentVersion}; sunucudaki ajan sürümü {latestStr}. Sürüm düşürme engellendi."
            });
        }

        // 1) SignalR — zaten bağlı agent (self-update).
        // Önce servisi birkaç dakika sonra yeniden başlatacak recovery schtask gönderilir.
        var connId = _sessions.GetConnectionId(agentId);
        // A known connection id means the agent is online; only then is self-update over SignalR
        // tried.
        if (connId != null)
        {
            try
            {
                // The recovery task goes out first, so a service that stops during self-update is
                // restarted about three minutes later even if the update fails.
                await SendRecoverySchtask(connId, agent.MachineName);
                await _hubContext.Clients.Client(connId).SendAsync("SelfUpdate", downloadUrl);
                _logger.LogWarning("[UPDATE] SignalR ile self-update gönderildi: {AgentId} -> {Host}", agentId, agent.MachineName);

                _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
                {
                    AgentId = agentId,
                    MachineName = agent.MachineName,
                    OldVersion = agent.AgentVersion ?? "",
                    NewVersion = latestStr,
                    Status = "Sent",
                    Message = "SignalR ile güncelleme gönderildi (tekli)"
                });
                // A "Sent" log marks that the command was sent, not that the agent finished
                // updating. The batch path's ten-minute and three-attempt rules count these rows.
                await _db.SaveChangesAsync();
                return Ok(new DeploymentResult { Success = true, TargetHost = agent.MachineName, Message = "Güncelleme komutu gönderildi (self-update)" });
            }
            catch (Exception ex)
            {
                // Any failure in the SignalR branch, including the log save, falls through to the
                // WMI path instead of returning an error.
                _logger.LogWarning(ex, "[UPDATE] SignalR başarısız, WMI denenecek: {AgentId}", agentId);
            }
        }

        // 2) WMI deploy — eşleşen tüm credential'lar sırayla denenir (her deneme en fazla 60 sn).
        var allCreds = await FindAllCredentialsForAgent(agent);
        string? lastError = null;
        if (allCreds.Count > 0)
        {
            foreach (var credInfo in allCreds)
            {
                // A fresh request per credential keeps the target host and server URL fixed while
                // only the identity changes.
                var wmiRequest = new DeploymentRequest
                {
                    TargetHost = agent.MachineName,
                    Domain = credInfo.Domain,
                    Username = credInfo.Username,
                    Password = credInfo.Password,
                    ServerUrl = serverUrl
                };
                _logger.LogWarning("[UPDATE] WMI ile agent güncelleme deneniyor: {AgentId} -> {Host} (User={User}, Domain={Domain})",
                    agentId, agent.MachineName, credInfo.Username, credInfo.Domain);
                try
                {
                    // This token only bounds the wait below. It is not passed to DeployAsync.
                    using var wmiCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    var wmiTask = _deploymentService.DeployAsync(wmiRequest, null, User.Identity?.Name);
                    // Task.Delay with an infinite timeout completes only when the 60-second token
                    // cancels, so WhenAny returns whichever finishes first: the deploy or the
                    // timer.
                    var completed = await Task.WhenAny(wmiTask, Task.Delay(Timeout.Infinite, wmiCts.Token));
                    // On timeout the next credential is tried, and the timeout text becomes the
                    // last error if nothing else succeeds.
                    if (completed != wmiTask)
                    {
                        lastError = "WMI 60s timeout aşıldı";
                        _logger.LogWarning("[UPDATE] WMI timeout (User={User}): {Host}", credInfo.Username, agent.MachineName);
                        continue;
                    }

                    var result = await wmiTask;
                    // The first credential that succeeds ends the loop; later credentials are not
                    // tried.
                    if (result.Success)
                    {
                        _logger.LogWarning("[UPDATE] Agent güncelleme başarılı: {AgentId} -> {Host} (User={User})",
                            agentId, agent.MachineName, credInfo.Username);
                        _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
                        {
                            AgentId = agentId,
                            MachineName = agent.MachineName,
                            OldVersion = agent.AgentVersion ?? "",
                            NewVersion = latestStr,
                            Status = "Sent",
                            Message = "WMI ile güncelleme başarılı (User=" + credInfo.Username + ")"
                        });
                        await _db.SaveChangesAsync();
                        return Ok(result);
                    }

                    lastError = result.Message;
                    _logger.LogWarning("[UPDATE] WMI başarısız (User={User}): {Message}, sonraki credential denenecek",
                        credInfo.Username, result.Message);
                }
                catch (Exception ex)
                {
                    // Exceptions are turned into a Turkish message for the final error text, and
                    // the loop continues with the next credential.
                    lastError = HataCevirici.Turkce(ex);
                    _logger.LogWarning(ex, "[UPDATE] WMI exception (User={User}), sonraki credential denenecek", credInfo.Username);
                }
            }
            _logger.LogWarning("[UPDATE] Tüm WMI credential'ları başarısız: {AgentId}", agentId);
        }

        // With no credentials, the message tells whether the agent was offline or the SignalR send
        // had failed. Otherwise it reports how many credentials were tried and the last error, for
        // example "(3 adet) ... Son hata: WMI 60s timeout aşıldı".
        var failMsg = allCreds.Count == 0
            ? (connId == null ? "Kimlik bilgisi bulunamadı ve agent çevrimdışı" : "SignalR ile güncelleme gönderilemedi")
            : $"Tüm credential'lar denendi ({allCreds.Count} adet) ve başarısız. Son hata: {lastError}";

        // Every path that reaches here writes a "Failed" log, so each unsuccessful single update
        // leaves one row.
        _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
        {
            AgentId = agentId,
            MachineName = agent.MachineName,
            OldVersion = agent.AgentVersion ?? "",
            NewVersion = latestStr,
            Status = "Failed",
            Message = failMsg
        });
        await _db.SaveChangesAsync();
        return BadRequest(new DeploymentResult { TargetHost = agent.MachineName, Message = failMsg });
    }

    /// <summary>
    /// Kuyruktaki aktif dağıtım işlerini listeler
    /// </summary>
    [HttpGet("deploy-batch/jobs")]
    public async Task<IActionResult> GetDeployBatchJobs([FromServices] KapsamServisi kapsam)
    {
        // Only jobs visible to the current user under KapsamServisi's scope rules are returned.
        var jobs = await _bgDeploy.GorunurIslerAsync(User.Identity?.Name, kapsam);
        return Ok(jobs);
    }

    /// <summary>
    /// Arka plan dağıtım durumunu sorgular
    /// </summary>
    [HttpGet("deploy-batch/status/{jobId}")]
    public async Task<IActionResult> GetDeployBatchStatus(
        string jobId, [FromServices] KapsamServisi kapsam)
    {
        // An invisible job and an unknown job both return 404, so the caller cannot tell them
        // apart.
        if (!await _bgDeploy.GorebilirMiAsync(jobId, User.Identity?.Name, kapsam))
            return NotFound();
        var status = _bgDeploy.GetStatus(jobId);
        return status == null ? NotFound() : Ok(status);
    }

    /// <summary>
    /// Arka plan dağıtım işini iptal eder
    /// </summary>
    [HttpPost("deploy-batch/cancel/{jobId}")]
    [RequirePermission("deploy.execute")]
    public async Task<IActionResult> CancelDeployBatch(
        string jobId, [FromServices] KapsamServisi kapsam)
    {
        if (!await _bgDeploy.GorebilirMiAsync(jobId, User.Identity?.Name, kapsam))
            return NotFound("İş bulunamadı");
        // CancelJob returning false covers jobs that are unknown or already finished; both give
        // 404.
        var cancelled = _bgDeploy.CancelJob(jobId);
        return cancelled ? Ok(new { Message = "İş iptal edildi" }) : NotFound("İş bulunamadı veya zaten tamamlanmış");
    }

    /// <summary>
    /// Dahili güncelleme servislerinin çağırdığı yol (Bearer kimliği olmadan).
    /// Doğrulama: paylaşılan dahili anahtar (operatör yolu Bearer kimliğiyle gider).
    /// </summary>
    [AllowAnonymous]
    [HttpPost("internal/update-agents-batch")]
    public async Task<IActionResult> UpdateAgentsBatchInternal([FromBody] List<string> agentIds)
    {
        // This action is marked AllowAnonymous, so the shared internal key checked here is its
        // only check before the batch logic runs.
        if (!DahiliApiAnahtari.Gecerli(HttpContext))
        {
            // The caller's remote address is logged for each rejected attempt, with "?" when it is
            // unknown.
            _logger.LogWarning("[AUTO-UPDATE] Dahili uca gecersiz erisim denemesi: IP={Ip}",
                HttpContext.Connection.RemoteIpAddress?.ToString() ?? "?");
            return Unauthorized(new { Message = "Dahili cagri dogrulanamadi." });
        }
        // The batch method is called directly as a plain method, so this endpoint returns exactly
        // the same response shape as the operator endpoint.
        return await UpdateAgentsBatch(agentIds);
    }

    /// <summary>
    /// Toplu agent güncellemesi: Bağlı agent'lara SignalR ile, diğerlerine WMI deploy ile.
    ///
    /// SignalR gönderimi KADEMELİ yapılır: agent'lar arasında 30 sn beklenir,
    /// böylece tüm agent'lar aynı anda güncellenmeye başlamaz.
    /// </summary>
    [HttpPost("update-agents-batch")]
    [RequirePermission("agents.update", "deploy.execute")]
    public async Task<IActionResult> UpdateAgentsBatch([FromBody] List<string> agentIds)
    {
        // Server URL and target version are resolved once for the whole batch, not once per agent.
        var serverUrl = await GetServerUrl();
        var downloadUrl = $"{serverUrl}/api/Agents/agent-download";

        // Hedef = sunucudaki ajan kurulum dosyasının sürümü.
        var installerPath = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        var latestStr = "0.0.0";
        if (System.IO.File.Exists(installerPath))
        {
            // Same version rule as the single update: a missing or unreadable installer leaves the
            // target at 0.0.0.
            if (Version.TryParse(SurumDenetimServisi.DosyaSurumu(installerPath) ?? "0.0.0", out var lv))
                latestStr = $"{lv.Major}.{lv.Minor}.{lv.Build}";
        }

        // These four lists feed the response and the two delivery paths: WMI targets, skipped
        // entries with reasons, SignalR names for the reply, and the SignalR items for the
        // staggered sender.
        var targets = new List<DeployTarget>();
        var skipped = new List<object>();
        var signalRSent = new List<object>();
        var signalRQueue = new List<SignalRUpdateItem>();

        foreach (var agentId in agentIds)
        {
            var agent = await _db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId);
            // Unknown ids are reported as skipped, using the id itself as the name, and the batch
            // continues.
            if (agent == null) { skipped.Add(new { AgentId = agentId, Name = agentId, Reason = "Agent bulunamadı" }); continue; }
            // Aynı veya daha yeni sürümdeki ajan atlanır (sürüm düşürme yok).
            if (IsAgentUpToDate(agent.AgentVersion, latestStr))
            {
                skipped.Add(new { AgentId = agentId, Name = agent.MachineName, Reason = $"Ajan zaten {agent.AgentVersion} (sunucu: {latestStr}), atlandı" });
                continue;
            }

            // Retry-after: Son 10 dakika içinde zaten update gönderildiyse atla
            var recentUpdate = await _db.AgentUpdateLogs
                .Where(l => l.AgentId == agentId && l.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-10))
                .OrderByDescending(l => l.CreatedAt)
                .FirstOrDefaultAsync();
            // Only a most-recent log with status Sent or Downloading blocks a resend. For example,
            // if the latest row from five minutes ago is "Failed", the agent is tried again at
            // once.
            if (recentUpdate != null && (recentUpdate.Status == "Sent" || recentUpdate.Status == "Downloading"))
            {
                skipped.Add(new { AgentId = agentId, Name = agent.MachineName, Reason = "Son 10 dk içinde zaten güncelleme gönderildi" });
                continue;
            }

            // Retry-limit: Aynı versiyon için 3 kez güncelleme gönderilmiş ama hala eski sürümdeyse — kilitlenmeyi önle
            var sameVersionAttempts = await _db.AgentUpdateLogs
                .CountAsync(l => l.AgentId == agentId && l.OldVersion == agent.AgentVersion && (l.Status == "Sent" || l.Status == "Downloading"));
            if (sameVersionAttempts >= 3)
            {
                skipped.Add(new { AgentId = agentId, Name = agent.MachineName, Reason = $"Versiyon {agent.AgentVersion} için {sameVersionAttempts} kez güncelleme gönderildi ama uygulanmadı, atlanıyor" });
                continue;
            }

            // SignalR ile bağlı mı? Değilse WMI ile denenir.
            var connId = _sessions.GetConnectionId(agentId);
            // Agents with a live connection go to the staggered SignalR queue; the rest need a WMI
            // credential.
            if (connId != null)
            {
                // SignalR kuyruğa alındı — kademeli gönderilecek
                signalRQueue.Add(new SignalRUpdateItem
                {
                    AgentId = agentId,
                    MachineName = agent.MachineName,
                    ConnectionId = connId,
                    OldVersion = agent.AgentVersion ?? ""
                });
                signalRSent.Add(new { AgentId = agentId, Name = agent.MachineName });
            }
            else
            {
                var creds = await FindAllCredentialsForAgent(agent);
                if (creds.Count > 0)
                {
                    // A batch WMI target carries only the first credential found. Unlike the
                    // single-agent update, no further credentials are tried here.
                    targets.Add(new DeployTarget
                    {
                        Hostname = agent.MachineName,
                        Domain = creds[0].Domain,
                        Username = creds[0].Username,
                        Password = creds[0].Password
                    });
                    // The log is only added to the context here; it is written by the single
                    // SaveChangesAsync after the job is queued.
                    _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
                    {
                        AgentId = agentId,
                        MachineName = agent.MachineName,
                        OldVersion = agent.AgentVersion ?? "",
                        NewVersion = latestStr,
                        Status = "Sent",
                        Message = "WMI ile güncelleme kuyruğuna alındı"
                    });
                }
                else
                {
                    // An offline agent with no credential is both listed as skipped and logged as
                    // Failed.
                    skipped.Add(new { AgentId = agentId, Name = agent.MachineName, Reason = "Agent çevrimdışı ve kimlik bilgisi bulunamadı" });
                    _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
                    {
                        AgentId = agentId,
                        MachineName = agent.MachineName,
                        OldVersion = agent.AgentVersion ?? "",
                        NewVersion = latestStr,
                        Status = "Failed",
                        Message = "Agent çevrimdışı ve kimlik bilgisi bulunamadı"
                    });
                }
            }
        }

        // SignalR gönderimi ARKA PLANDA kademeli yapılır (agent'lar arası 30 sn);
        // HTTP isteği bekletilmez.
        if (signalRQueue.Count > 0)
        {
            // SignalR agents are logged as Sent up front, before the background loop has actually
            // sent anything.
            foreach (var item in signalRQueue)
            {
                _db.AgentUpdateLogs.Add(new Data.Entities.AgentUpdateLogEntity
                {
                    AgentId = item.AgentId,
                    MachineName = item.MachineName,
                    OldVersion = item.OldVersion,
                    NewVersion = latestStr,
                    Status = "Sent",
                    Message = "SignalR ile güncelleme kuyruğa alındı (kademeli)"
                });
            }

            // The loop is started without awaiting it, so the HTTP reply returns right away and
            // the sends continue after the request ends. It uses only captured values and
            // services, not the request's DbContext.
            _ = Task.Run(async () =>
            {
                var waveDelay = TimeSpan.FromSeconds(30);
                for (int i = 0; i < signalRQueue.Count; i++)
                {
                    var item = signalRQueue[i];
                    try
                    {
                        // The connection id is read again at send time, because the agent may have
                        // reconnected during the wait. The id recorded at queue time is the
                        // fallback.
                        var connId = _sessions.GetConnectionId(item.AgentId) ?? item.ConnectionId;
                        // Each agent gets its recovery task just before its SelfUpdate, keeping
                        // the same order as the single-agent path.
                        await SendRecoverySchtask(connId, item.MachineName);
                        await _hubContext.Clients.Client(connId).SendAsync("SelfUpdate", downloadUrl);
                        _logger.LogInformation("[UPDATE-BATCH] Kademeli gönderim {N}/{Total}: {Host}",
                            i + 1, signalRQueue.Count, item.MachineName);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is only logged; the loop moves on to the next agent and
                        // keeps the same spacing.
                        _logger.LogWarning(ex, "[UPDATE-BATCH] Kademeli gönderim başarısız: {Host}", item.MachineName);
                    }
                    // No delay follows the last item. With four agents, for example, sends go out
                    // at about 0, 30, 60 and 90 seconds.
                    if (i < signalRQueue.Count - 1)
                        await Task.Delay(waveDelay);
                }
                _logger.LogInformation("[UPDATE-BATCH] Kademeli gönderim tamamlandı: {Count} agent", signalRQueue.Count);
            });
        }

        // WMI hedefleri kuyruğa al — arka plan servisi çalıştırır,
        // HTTP isteği hemen döner (UI bekletmez)
        string? jobId = null;
        // A background job is created only when at least one WMI target exists, so JobId is null
        // for SignalR-only or fully skipped batches.
        if (targets.Count > 0)
        {
            var job = new DeployBatchJob
            {
                Targets = targets,
                ServerUrl = serverUrl
            };
            jobId = _bgDeploy.Enqueue(job);
        }

        // One save writes all update logs added during the loop and the SignalR queueing above.
        await _db.SaveChangesAsync();

        var message = $"Güncelleme başlatıldı. {targets.Count} agent WMI ile, {signalRSent.Count} agent SignalR ile kademeli güncelleniyor.";

        // Counts and lists are returned so the caller can see what was queued, sent and skipped
        // without polling.
        return Ok(new
        {
            JobId = jobId,
            SignalRCount = signalRSent.Count,
            QueuedCount = targets.Count,
            SkippedCount = skipped.Count,
            SignalRAgents = signalRSent,
            Skipped = skipped,
            Message = message
        });
    }

    // Major.Minor.Build karşılaştırması (revizyon yok sayılır); ajan sürümü hedefe eşit veya yüksekse güncel sayılır.
    private static bool IsAgentUpToDate(string? agentVersion, string latestStr)
    {
        // If either version cannot be parsed, including a null agent version, the agent counts as
        // out of date and an update is allowed.
        if (!(Version.TryParse(agentVersion, out var av) && Version.TryParse(latestStr, out var lv)))
            return false;
        var avn = new Version(av.Major, av.Minor, Math.Max(av.Build, 0));
        var lvn = new Version(lv.Major, lv.Minor, Math.Max(lv.Build, 0));
        return avn >= lvn;
    }

    /// <summary>
    /// Windows sunucu URL'ini bul (Deployment:ServerUrl → AppSettings → default)
    /// </summary>
    private async Task<string> GetServerUrl()
    {
        // Try config first
        var url = _config["Deployment:ServerUrl"];
        // The configuration value wins. The ServerUrl row in AppSettings is read only when
        // configuration has no value, and a built-in default is used when neither exists.
        if (string.IsNullOrEmpty(url))
        {
            var setting = await _db.AppSettings.FirstOrDefaultAsync(s => s.Key == "ServerUrl");
            url = setting?.Value ?? "https://server.example:5443";
        }
        return url;
    }

    /// <summary>
    /// Hostname/IP için eşleşen IP grubunu ve Credential bilgilerini ara
    /// </summary>
    private async Task<CredentialInfo?> FindCredentialForHost(string hostname)
    {
        // Extract domain name from FQDN (e.g. "PC01.corp.local" → "corp.local")
        string? domainName = null;
        // Everything after the first dot is taken as the domain. "PC01.corp.local" gives
        // "corp.local"; a name with no dot, or one starting with a dot, gives null.
        var dotIndex = hostname.IndexOf('.');
        if (dotIndex > 0)
            domainName = hostname[(dotIndex + 1)..];

        // Resolve to IP if hostname
        string? resolvedIp = null;
        // An IP literal is used as-is. A name is resolved by DNS and the first IPv4 address is
        // taken.
        if (System.Net.IPAddress.TryParse(hostname, out _))
            resolvedIp = hostname;
        else
        {
            try
            {
                // Resolution errors are swallowed, which leaves resolvedIp null. Matching then
                // relies only on the domain name, discovered computers or the fallback group.
                var entry = await System.Net.Dns.GetHostEntryAsync(hostname);
                resolvedIp = entry.AddressList.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
            }
            catch { }
        }

        _logger.LogWarning("[DEPLOY-CRED] FindCredentialForHost: hostname={Host} resolvedIp={Ip} domainName={Dom}", hostname, resolvedIp, domainName);

        // Match by domain name first
        var allGroups = await _db.IpGroups.Where(g => g.IsActive).ToListAsync();
        IpGroupEntity? matchedGroup = null;

        // A domain group matches when its Subnets text, trimmed, equals the host's domain ignoring
        // case. For domain groups that field holds a domain name.
        if (!string.IsNullOrEmpty(domainName))
            matchedGroup = allGroups.FirstOrDefault(g =>
                g.GroupType == "domain" &&
                g.Subnets.Trim().Equals(domainName, StringComparison.OrdinalIgnoreCase));

        // Match by IP
        if (matchedGroup == null && !string.IsNullOrEmpty(resolvedIp)
            && System.Net.IPAddress.TryParse(resolvedIp, out var ip))
        {
            foreach (var group in allGroups.Where(g => g.GroupType != "domain"))
            {
                // Subnets may be separated by commas, semicolons or newlines, and each entry is a
                // CIDR block or a dash range checked by IsIpInEntry.
                var subnets = group.Subnets.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var subnet in subnets)
                {
                    if (IsIpInEntry(ip, subnet))
                    {
                        matchedGroup = group;
                        break;
                    }
                }
                // The first matching group in list order wins; the remaining groups are not
                // examined.
                if (matchedGroup != null) break;
            }
        }

        // IP match failed → check DiscoveredComputer by IP or hostname
        if (matchedGroup == null)
        {
            // Only the first label of the name is compared, upper-cased. "pc01.corp.local" looks
            // up "PC01", or the resolved IP.
            var name = hostname.Contains('.') ? hostname[..hostname.IndexOf('.')] : hostname;
            var upperName = name.ToUpperInvariant();
            var discovered = await _db.DiscoveredComputers.FirstOrDefaultAsync(c =>
                c.Name == upperName || (!string.IsNullOrEmpty(resolvedIp) && c.IpAddress == resolvedIp));

            if (discovered != null && !string.IsNullOrEmpty(discovered.Domain))
            {
                // Here a discovered computer's Domain is compared with the group's Name, not with
                // its Subnets.
                matchedGroup = allGroups.FirstOrDefault(g =>
                    g.Name.Equals(discovered.Domain, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Last resort: try any domain-type group as fallback
        if (matchedGroup == null)
        {
            // If nothing else matched, the first active domain group is used, whichever host it
            // belongs to.
            matchedGroup = allGroups.FirstOrDefault(g => g.GroupType == "domain");
        }

        if (matchedGroup == null)
        {
            // No group found at all → check for any general credential
            var generalCred = await _db.ScanCredentials
                .Where(c => c.IsActive && (c.CredentialType == "WMI" || c.CredentialType == "AD"))
                .FirstOrDefaultAsync();
            // Reached only when no active group exists at all; the first active WMI or AD scan
            // credential becomes the general fallback.
            if (generalCred == null) return null;
            var generalDomain = string.IsNullOrEmpty(generalCred.Domain)
                ? (generalCred.CredentialType == "AD" ? domainName ?? "" : "")
                : generalCred.Domain;
            // The credential's PasswordEncrypted property is what fills the Password slot of the
            // result.
            return new CredentialInfo(generalDomain, generalCred.Username, generalCred.PasswordEncrypted);
        }

        // Get credentials linked to the matched group, ordered by priority
        var creds = await _db.GroupCredentials
            .Where(gc => gc.GroupId == matchedGroup.Id)
            .Include(gc => gc.Credential)
            .OrderBy(gc => gc.Priority)
            .Select(gc => gc.Credential)
            .Where(c => c.IsActive && (c.CredentialType == "WMI" || c.CredentialType == "AD"))
            .ToListAsync();

        // Only the highest-priority active WMI or AD credential of the group is returned; the rest
        // are ignored here.
        var cred = creds.FirstOrDefault();
        if (cred == null) return null;

        // Resolve domain: credential's own domain > group subnet (AD domain) > hostname domain
        var resolvedDomain = string.IsNullOrEmpty(cred.Domain)
            ? (cred.CredentialType == "AD" && matchedGroup.GroupType == "domain"
                ? matchedGroup.Subnets.Trim()
                : cred.CredentialType == "AD" ? domainName ?? "" : "")
            : cred.Domain;

        _logger.LogWarning(
            "[DEPLOY-CRED] Host={Host} MatchedGroup={Group}(type={GType}) Cred={Label} CredType={CType} CredDomain={CDom} ResolvedDomain={Dom} User={User}",
            hostname, matchedGroup?.Name, matchedGroup?.GroupType, cred.Label, cred.CredentialType, cred.Domain, resolvedDomain, cred.Username);

        return new CredentialInfo(
            resolvedDomain,
            cred.Username,
            cred.PasswordEncrypted
        );
    }

    /// <summary>
    /// Bir agent için eşleşen IP grubundaki TÜM credential'ları bul (priority sırasıyla)
    /// </summary>
    private async Task<List<CredentialInfo>> FindAllCredentialsForAgent(AgentEntity agent)
    {
        // Order matters: callers try entries front to back, and the batch path uses only the first
        // one.
        var results = new List<CredentialInfo>();

        // Önce merkezi dağıtım kullanıcısı: tüm agentlar için birebir aynı dağıtım hesabı
        // (domain DNS'i çözen, grup eşleşmesi olmayan ajanlar "sadece manuel dağıtım" sınırına takılmasın).
        var dagitimK = await DagitimKimligi.CozAsync(_db, HttpContext.RequestAborted);
        // When the central account exists it is always first, and because results is then
        // non-empty, the general scan credentials further down are never added.
        if (dagitimK.Var)
            results.Add(new CredentialInfo(dagitimK.EtkiAlani, dagitimK.Kullanici, dagitimK.Sifre));
        var allGroups = await _db.IpGroups.Where(g => g.IsActive).ToListAsync();
        var matchedGroups = new List<IpGroupEntity>();

        // Domain match
        if (!string.IsNullOrEmpty(agent.DomainName) && !agent.DomainName.Equals("WORKGROUP", StringComparison.OrdinalIgnoreCase))
        {
            var domainGroup = allGroups.FirstOrDefault(g =>
                g.GroupType == "domain" && g.Subnets.Trim().Equals(agent.DomainName, StringComparison.OrdinalIgnoreCase));
            if (domainGroup != null) matchedGroups.Add(domainGroup);
        }

        // IP match
        if (!string.IsNullOrEmpty(agent.IpAddress) && IPAddress.TryParse(agent.IpAddress, out var ip))
        {
            // Unlike FindCredentialForHost, every matching IP group is collected, so credentials
            // from several groups can be tried.
            foreach (var group in allGroups.Where(g => g.GroupType != "domain" && !matchedGroups.Contains(g)))
            {
                var subnets = group.Subnets.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var subnet in subnets)
                {
                    if (IsIpInEntry(ip, subnet))
                    {
                        matchedGroups.Add(group);
                        break;
                    }
                }
            }
        }

        // DiscoveredComputer match
        if (matchedGroups.Count == 0)
        {
            var discovered = await _db.DiscoveredComputers.FirstOrDefaultAsync(c =>
                c.Name == agent.MachineName || (!string.IsNullOrEmpty(agent.IpAddress) && c.IpAddress == agent.IpAddress));
            if (discovered != null && !string.IsNullOrEmpty(discovered.Domain))
            {
                var discoveredGroup = allGroups.FirstOrDefault(g =>
                    g.Name.Equals(discovered.Domain, StringComparison.OrdinalIgnoreCase));
                if (discoveredGroup != null) matchedGroups.Add(discoveredGroup);
            }
        }

        // Fallback: any domain-type group
        if (matchedGroups.Count == 0)
        {
            var fallbackGroup = allGroups.FirstOrDefault(g => g.GroupType == "domain");
            if (fallbackGroup != null) matchedGroups.Add(fallbackGroup);
        }

        // Gather credentials from all matched groups
        foreach (var matchedGroup in matchedGroups)
        {
            // Credentials are appended group by group, in priority order within each group.
            // Domain-group credentials therefore come before IP-group ones.
            var groupCreds = await _db.GroupCredentials
                .Where(gc => gc.GroupId == matchedGroup.Id)
                .Include(gc => gc.Credential)
                .OrderBy(gc => gc.Priority)
                .Select(gc => gc.Credential)
                .Where(c => c.IsActive && (c.CredentialType == "WMI" || c.CredentialType == "AD"))
                .ToListAsync();

            foreach (var cred in groupCreds)
            {
                // Same domain rule as FindCredentialForHost, except the fallback is the domain the
                // agent reported, not one taken from a hostname.
                var resolvedDomain = string.IsNullOrEmpty(cred.Domain)
                    ? (cred.CredentialType == "AD" && matchedGroup.GroupType == "domain"
                        ? matchedGroup.Subnets.Trim()
                        : cred.CredentialType == "AD" ? agent.DomainName ?? "" : "")
                    : cred.Domain;
                results.Add(new CredentialInfo(resolvedDomain, cred.Username, cred.PasswordEncrypted));
            }
        }

        // Also try any general AD/WMI credential as fallback
        if (results.Count == 0)
        {
            // Unlike the single-host lookup, every active general WMI or AD credential is added,
            // not just the first.
            var generalCreds = await _db.ScanCredentials
                .Where(c => c.IsActive && (c.CredentialType == "WMI" || c.CredentialType == "AD"))
                .ToListAsync();
            foreach (var cred in generalCreds)
            {
                var resolvedDomain = string.IsNullOrEmpty(cred.Domain)
                    ? (cred.CredentialType == "AD" ? agent.DomainName ?? "" : "")
                    : cred.Domain;
                results.Add(new CredentialInfo(resolvedDomain, cred.Username, cred.PasswordEncrypted));
            }
        }

        // Only the count and first user are logged; nothing is logged when the list is empty.
        if (results.Count > 0)
            _logger.LogWarning("[UPDATE-CRED] Agent={Machine} IP={Ip} Domain={AgentDom} CredCount={Count} FirstUser={User}",
                agent.MachineName, agent.IpAddress, agent.DomainName, results.Count, results[0].Username);

        return results;
    }

    private async Task<CredentialInfo?> FindCredentialForAgent(AgentEntity agent)
    {
        // Returns the first entry of the full ordered list, or null when the list is empty.
        var all = await FindAllCredentialsForAgent(agent);
        return all.Count > 0 ? all[0] : null;
    }

    /// <summary>
    /// 3 dakika sonra MerkezKontrol Agent servisini başlatan recovery schtask gönder.
    /// Self-update başarısız olur ve servis durmuş kalırsa bu schtask servisi yeniden başlatır.
    /// </summary>
    private async Task SendRecoverySchtask(string connectionId, string machineName)
    {
        try
        {
            // Local server time plus three minutes, formatted as HH:mm for schtasks /st. For
            // example, 23:58 gives "00:01".
            var runAt = DateTime.Now.AddMinutes(3).ToString("HH:mm");
            // The one-time task runs as SYSTEM and tries to start the service under both names. /f
            // replaces any earlier task with the same name, so repeated updates do not pile up
            // tasks.
            var cmd = "schtasks /create /tn \"MKUpdateRecovery\" /tr \"cmd /c sc start \\\"MerkezKontrol Agent\\\" & sc start \\\"MerkezKontrol.Agent\\\"\" /sc ONCE /st " + runAt + " /ru SYSTEM /f";
            // The agent receives this as a "run" remote command over its own connection, so it
            // only works for connected agents.
            await _hubContext.Clients.Client(connectionId).SendAsync("RemoteCommand", "run", cmd, "");
            _logger.LogInformation("[UPDATE-RECOVERY] Recovery schtask gönderildi: {Host} -> {Time}", machineName, runAt);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a missing recovery task never stops the SelfUpdate that
            // follows.
            _logger.LogWarning(ex, "[UPDATE-RECOVERY] Recovery schtask gönderilemedi: {Host}", machineName);
        }
    }

    /// <summary>
    /// Check if an IP address matches a subnet/range entry (CIDR or range)
    /// </summary>
    private static bool IsIpInEntry(IPAddress ip, string entry)
    {
        try
        {
            // Entries with a slash are treated as CIDR, entries with a dash as ranges; anything
            // else, such as a single address, never matches.
            if (entry.Contains('/'))
            {
                // CIDR: 192.168.1.0/24
                var parts = entry.Split('/');
                var network = IPAddress.Parse(parts[0].Trim());
                var prefixLen = int.Parse(parts[1].Trim());
                var netBytes = network.GetAddressBytes();
                var ipBytes = ip.GetAddressBytes();
                for (int i = 0; i < 4 && prefixLen > 0; i++, prefixLen -= 8)
                {
                    // Tam byte'larda mask 255, son kısmi byte'ta yalnız prefix bitleri.
                    int mask = prefixLen >= 8
                        ? 255
                        : ((255 << (8 - prefixLen)) & 255);
                    if ((netBytes[i] & mask) != (ipBytes[i] & mask)) return false;
                }
                return true;
            }
            if (entry.Contains('-'))
            {
                // Range: 10.130.10.1-10.130.10.250
                var parts = entry.Split('-', 2, StringSplitOptions.TrimEntries);
                var start = IPAddress.Parse(parts[0]).GetAddressBytes();
                var end = IPAddress.Parse(parts[1]).GetAddressBytes();
                var target = ip.GetAddressBytes();
                // Each address is packed into an unsigned 32-bit number, so the range test is a
                // plain numeric comparison. Both ends are inclusive.
                var targetNum = (uint)(target[0] << 24 | target[1] << 16 | target[2] << 8 | target[3]);
                var startNum = (uint)(start[0] << 24 | start[1] << 16 | start[2] << 8 | start[3]);
                var endNum = (uint)(end[0] << 24 | end[1] << 16 | end[2] << 8 | end[3]);
                return targetNum >= startNum && targetNum <= endNum;
            }
        }
        catch { }
        // Parse errors in the entry are caught above and treated as no match.
        return false;
    }

    /// <summary>
    /// Credential bilgisi (Domain, Username, Password)
    /// </summary>
    private record struct CredentialInfo(string Domain, string Username, string Password);

    /// <summary>
    /// A snapshot of one queued agent, so the background sender does not need the request's
    /// database context.
    /// </summary>
    private sealed class SignalRUpdateItem
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string ConnectionId { get; set; } = "";
        public string OldVersion { get; set; } = "";
    }
}
