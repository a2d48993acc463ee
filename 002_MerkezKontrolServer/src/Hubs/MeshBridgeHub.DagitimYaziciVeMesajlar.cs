/*
 * Relays commands and results between web admin clients and agents over SignalR, and records some
 * of them in the database. Admin-facing methods call Require with a permission string, look up the
 * agent's connection through _sessions, and forward the command along with Context.ConnectionId.
 * Agent-facing methods call RequireAgent and send the reply to the requestingClientId or
 * adminConnectionId they are given, which matches the id forwarded earlier. Deployment progress,
 * admin message delivery and read times, and Windows Update results are also written through a
 * context that each method creates from _dbFactory and disposes. Deployment progress, read
 * receipts and update results are also broadcast through KapsamliYayinlaAsync.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Hubs;

public sealed partial class MeshBridgeHub : Hub
{
    /// <summary>
    /// Agent operasyon ilerlemesini web istemcisine iletir.
    /// </summary>
    public async Task DeploymentProgress(string agentId, int packageId, string status, int progress, string message, string requestingClientId)
    {
        // RequireAgent runs before anything is sent or written, so if it throws, nothing is
        // relayed or persisted.
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("DeploymentProgress", agentId, packageId, status, progress, message);

        // Ilerlemeyi oturum grubuna da yayinla.
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "DeploymentProgress",
            agentId, packageId, status, progress, message);

        // DB güncelle
        using var db = _dbFactory.CreateDbContext();
        // Only the newest deployment row for this agent and package is updated, chosen by
        // CreatedAt. If no row matches, the progress is still relayed and broadcast, but nothing
        // is stored.
        var deployment = await db.SoftwareDeployments
            .Where(d => d.AgentId == agentId && d.PackageId == packageId)
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync();
        
        if (deployment != null)
        {
            // Null becomes an empty string, and a status longer than 32 characters keeps only its
            // first 32. For example, a 40-character status is stored as its first 32 characters.
            deployment.Status = (status ?? "").Length > 32 ? status!.Substring(0, 32) : status ?? "";
            deployment.Progress = progress;
            // A message over 8000 characters is cut to 8000 and given an ellipsis, so the stored
            // text is 8001 characters long. Shorter messages are stored as they are.
            deployment.ResultMessage = (message ?? "").Length > 8000 ? message!.Substring(0, 8000) + "…" : message ?? "";
            
            // These three statuses are the only terminal ones. CompletedAt is overwritten if a
            // terminal status is reported again.
            if (status is "Completed" or "Failed" or "AlreadyInstalled")
                deployment.CompletedAt = DateTimeOffset.UtcNow;

            // The deployment row is saved on its own first, so it is stored even when the task
            // update below is skipped or finds no task.
            await db.SaveChangesAsync();

            // TaskId varsa ve terminal durum ise görev sayaçlarını güncelle.
            if (deployment.TaskId.HasValue &&
                status is "Completed" or "Failed" or "AlreadyInstalled")
            {
                // FindAsync takes the key values as an array. A deleted task gives null, and the
                // counters are then left alone.
                var task = await db.DeploymentTasks.FindAsync([deployment.TaskId.Value]);
                if (task is not null)
                {
                    // Every deployment of the task is loaded, so the counters are recounted from
                    // scratch instead of incremented. A repeated terminal report for the same row
                    // therefore cannot inflate them.
                    var targets = await db.SoftwareDeployments
                        .Where(d => d.TaskId == task.Id)
                        .ToListAsync();

                    // AlreadyInstalled counts as a success. For example, with 5 targets, 3
                    // Completed, 1 AlreadyInstalled and 1 Failed give CompletedCount 4 and
                    // FailedCount 1.
                    task.CompletedCount = targets.Count(d => d.Status is "Completed" or "AlreadyInstalled");
                    task.FailedCount = targets.Count(d => d.Status == "Failed");

                    // The task closes as Completed once successes plus failures reach
                    // TotalTargets, even if some targets failed. In the example above, 4 + 1 >= 5,
                    // so the task closes. Using >= also closes it if the counts exceed the total.
                    if (task.CompletedCount + task.FailedCount >= task.TotalTargets)
                    {
                        task.Status = "Completed";
                        task.CompletedAt = DateTimeOffset.UtcNow;
                    }

                    await db.SaveChangesAsync();
                }
            }
        }
    }

    /// <summary>
    /// The read request is sent as one string, the printer name and the caller's connection id
    /// joined with '|'. The apply methods below send these as separate arguments instead.
    /// </summary>
    public async Task YaziciAyariOku(string agentId, string yaziciAdi)
    {
        Require("agents.view");
        var connId = _sessions.GetConnectionId(agentId);
        // A null connection id means the agent has no live connection. The request is dropped
        // without any reply to the caller.
        if (connId is null) return;
        await Clients.Client(connId).SendAsync("YaziciAyariOku", yaziciAdi + "|" + Context.ConnectionId);
    }

    public async Task YaziciAyariSonucu(string agentId, string yaziciAdi, string devMode, string surucu, string hata, string requestingClientId)
    {
        RequireAgent(agentId);
        // The relayed reply adds agentId, so a client waiting on several machines can tell which
        // one answered.
        await Clients.Client(requestingClientId).SendAsync("YaziciAyariSonucu", agentId, yaziciAdi, devMode, surucu, hata);
    }

    /// <summary>
    /// The apply methods report an offline agent to the caller through the same
    /// YaziciUygulamaSonucu event the agent's own result uses, with basarili false. One client
    /// handler therefore covers both outcomes.
    /// </summary>
    public async Task YaziciAyariUygula(string agentId, string yaziciAdi, string devMode, bool kullanicilariTemizle)
    {
        Require("printers.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            await Clients.Caller.SendAsync("YaziciUygulamaSonucu", agentId, yaziciAdi, false, "Makine çevrimdışı; ayar gönderilemedi.");
            return;
        }
        await Clients.Client(connId).SendAsync("YaziciAyariUygula", yaziciAdi, devMode, kullanicilariTemizle, Context.ConnectionId);
    }

    /// <summary>
    /// The driver name is sent in place of a printer name, and the offline reply puts it in the
    /// printer-name position.
    /// </summary>
    public async Task YaziciProfiliUygula(string agentId, string surucu, string devMode, bool kullanicilariTemizle)
    {
        Require("printers.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            await Clients.Caller.SendAsync("YaziciUygulamaSonucu", agentId, surucu, false, "Makine çevrimdışı; ayar gönderilemedi.");
            return;
        }
        await Clients.Client(connId).SendAsync("YaziciProfiliUygula", surucu, devMode, kullanicilariTemizle, Context.ConnectionId);
    }

    /// <summary>Yazıcı ayarlarını alan bazlı uygular.</summary>
    public async Task YaziciAlanUygula(string agentId, string surucu, string devMode, string alanlarJson, bool kullanicilariTemizle)
    {
        Require("printers.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            await Clients.Caller.SendAsync("YaziciUygulamaSonucu", agentId, surucu, false, "Makine çevrimdışı; ayar gönderilemedi.");
            return;
        }
        await Clients.Client(connId).SendAsync("YaziciAlanUygula", surucu, devMode, alanlarJson, kullanicilariTemizle, Context.ConnectionId);
    }

    /// <summary>Profili komut metniyle birlikte agent'a gönderir.</summary>
    public async Task YaziciProfilGonder(string agentId, string surucu, string devMode, string alanlarJson, string komutMetni, bool kullanicilariTemizle)
    {
        Require("printers.manage");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            await Clients.Caller.SendAsync("YaziciUygulamaSonucu", agentId, surucu, false, "Makine çevrimdışı; ayar gönderilemedi.");
            return;
        }
        await Clients.Client(connId).SendAsync("YaziciProfilGonder", surucu, devMode, alanlarJson, komutMetni, kullanicilariTemizle, Context.ConnectionId);
    }

    /// <summary>
    /// The agent reports results for all four apply methods through this method, tagged with the
    /// printer or driver name it was given.
    /// </summary>
    public async Task YaziciUygulamaSonucu(string agentId, string yaziciAdi, bool basarili, string mesaj, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("YaziciUygulamaSonucu", agentId, yaziciAdi, basarili, mesaj);
    }

    /// <summary>
    /// This follows the same request and response pairing as the printer read: the caller's
    /// connection id goes out, and InstalledAppsResponse routes the JSON back to it.
    /// </summary>
    public async Task RequestInstalledApps(string agentId)
    {
        Require("agents.view");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        await Clients.Client(connId).SendAsync("RequestInstalledApps", Context.ConnectionId);
    }

    public async Task InstalledAppsResponse(string agentId, string appsJson, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("InstalledAppsResponse", agentId, appsJson);
    }

    /// <summary>
    /// An offline agent is reported as a Failed UninstallProgress at 100 percent, so the caller's
    /// progress view finishes instead of waiting.
    /// </summary>
    public async Task UninstallSoftware(string agentId, string uninstallString, string appName)
    {
        Require("software.uninstall");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            _logger.LogWarning("[UNINSTALL] Agent bağlantısı bulunamadı: {AgentId}", agentId);
            await Clients.Caller.SendAsync("UninstallProgress", agentId, appName, "Failed", 100, "Agent bağlantısı bulunamadı (çevrimdışı)");
            return;
        }
        _logger.LogWarning("[UNINSTALL] Kaldırma komutu gönderiliyor: {AgentId} -> {App}", agentId, appName);
        // A failed send is caught and reported to the caller in the same progress format, with the
        // exception text passed through HataCevirici.Turkce. Nothing is rethrown to the client.
        try
        {
            await Clients.Client(connId).SendAsync("UninstallSoftware", uninstallString, appName, Context.ConnectionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UNINSTALL] Komut gönderilemedi: {AgentId}", agentId);
            await Clients.Caller.SendAsync("UninstallProgress", agentId, appName, "Failed", 100, "Komut gönderilemedi: " + HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Agent kaldırma sonucunu kaldırma servisine iletir.
    /// </summary>
    public async Task KaldirmaSonucu(string agentId, int gorevId, string durum, string mesaj)
    {
        RequireAgent(agentId);
        // Context.ConnectionAborted is passed so the result write can be cancelled if the agent's
        // connection drops midway.
        await _kaldirma.SonucYazAsync(gorevId, agentId, durum, mesaj, Context.ConnectionAborted);
    }

    public async Task UninstallProgress(string agentId, string appName, string status, int progress, string message, string requestingClientId)
    {
        RequireAgent(agentId);
        // Progress relayed from the agent goes only to the requester. Unlike DeploymentProgress,
        // it is not broadcast or stored.
        await Clients.Client(requestingClientId).SendAsync("UninstallProgress", agentId, appName, status, progress, message);
    }

    public async Task ScanInstallerArgs(string agentId, string filePath)
    {
        // For an offline agent, the reply is a serialized object with Verdict "Hata", an empty
        // SilentArgs and an explanation in Evidence, sent on the same event name as a real scan
        // result.
        Require("agents.command");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null)
        {
            // Agent çevrimdışıysa çağırana hata sonucu dön
            await Clients.Caller.SendAsync("ScanInstallerArgsResult", agentId, filePath, JsonSerializer.Serialize(new { Verdict = "Hata", SilentArgs = "", Evidence = "Agent çevrimdışı" }), Context.ConnectionId);
            return;
        }
        await Clients.Client(connId).SendAsync("ScanInstallerArgs", filePath, Context.ConnectionId);
    }

    public async Task ScanInstallerArgsResult(string agentId, string filePath, string resultJson, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("ScanInstallerArgsResult", agentId, filePath, resultJson);
    }

    public async Task SendAdminMessage(int messageId, string title, string body, string priority, List<string> agentIds)
    {
        Require("messages.send");
        // A null agent list is logged as zero agents.
        _logger.LogInformation("[MSG] SendAdminMessage called: msgId={MsgId}, agents={Count}", messageId, agentIds?.Count ?? 0);
        try
        {
            using var db = _dbFactory.CreateDbContext();
            // A null list is iterated as empty. Agents without a connection are skipped, so their
            // recipient rows keep DeliveredAt unset.
            foreach (var agentId in agentIds ?? [])
            {
                var connId = _sessions.GetConnectionId(agentId);
                if (connId is not null)
                {
                    // DeliveredAt is stamped only after SendAsync returns. Changes are saved once
                    // per agent, so deliveries made before an exception stay recorded.
                    await Clients.Client(connId).SendAsync("ShowAdminMessage", messageId, title, body, priority);
                    var row = await db.AdminMessageRecipients
                        .FirstOrDefaultAsync(r => r.MessageId == messageId && r.AgentId == agentId);
                    if (row is not null)
                    {
                        row.DeliveredAt = DateTimeOffset.UtcNow;
                        await db.SaveChangesAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[MSG] SendAdminMessage hata: {Message}", ex.Message);
            // The exception is logged and then rethrown, so the calling client still sees the
            // failure.
            throw;
        }
    }

    public async Task AdminMessageRead(int messageId, string agentId)
    {
        RequireAgent(agentId);
        using var db = _dbFactory.CreateDbContext();
        var row = await db.AdminMessageRecipients
            .FirstOrDefaultAsync(r => r.MessageId == messageId && r.AgentId == agentId);
        if (row is not null)
        {
            // ??= keeps the first read time, so later read reports for the same message do not
            // move ReadAt.
            row.ReadAt ??= DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }

        // Okundu bildirimini oturum grubuna yayinla.
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "MessageReadNotification", messageId, agentId);
    }

    public async Task OpenChat(string agentId, string adminName)
    {
        Require("messages.send");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        // The admin's connection id goes to the agent, and ChatMessageToAdmin, ChatOpened and
        // ChatClosed later receive it back as adminConnectionId.
        await Clients.Client(connId).SendAsync("OpenChat", adminName, Context.ConnectionId);
    }

    public async Task CloseChat(string agentId)
    {
        Require("messages.send");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        // The close command carries no connection id, only the instruction.
        await Clients.Client(connId).SendAsync("CloseChat");
    }

    public async Task ChatMessageToAgent(string agentId, string message)
    {
        Require("messages.send");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        await Clients.Client(connId).SendAsync("ChatMessageToAgent", message);
    }

    /// <summary>
    /// The agent addresses the admin connection directly, so only the admin whose id the agent
    /// holds gets the message.
    /// </summary>
    public async Task ChatMessageToAdmin(string adminConnectionId, string agentId, string message)
    {
        RequireAgent(agentId);
        await Clients.Client(adminConnectionId).SendAsync("ChatMessageToAdmin", agentId, message);
    }

    public async Task ChatOpened(string adminConnectionId, string agentId)
    {
        RequireAgent(agentId);
        await Clients.Client(adminConnectionId).SendAsync("ChatOpened", agentId);
    }

    public async Task ChatClosed(string adminConnectionId, string agentId)
    {
        RequireAgent(agentId);
        await Clients.Client(adminConnectionId).SendAsync("ChatClosed", agentId);
    }

    public async Task DeleteUserProfile(string agentId, string sid, string profilePath)
    {
        Require("maintenance.profiles");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        // The profile is identified by both SID and path. The outcome comes back through
        // DeleteUserProfileResult to this caller.
        await Clients.Client(connId).SendAsync("DeleteUserProfile", sid, profilePath, Context.ConnectionId);
    }

    public async Task DeleteUserProfileResult(string agentId, bool success, string message, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("DeleteUserProfileResult", agentId, success, message);
    }

    public async Task CleanChrome(string agentId, List<string> targets)
    {
        Require("maintenance.chrome");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        // The target list is forwarded to the agent exactly as the client sent it.
        await Clients.Client(connId).SendAsync("CleanChrome", targets, Context.ConnectionId);
    }

    public async Task CleanChromeResult(string agentId, bool success, string message, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("CleanChromeResult", agentId, success, message);
    }

    public async Task WindowsUpdateAction(string agentId, string eylem)
    {
        Require("security.remediate");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId is null) return;
        // Eylemi agent'a gondermeden once durumu isaretle.
        await DurumuIsaretleAsync(agentId, eylem);
        await Clients.Client(connId).SendAsync("WindowsUpdateAction", eylem, Context.ConnectionId);
    }

    public async Task WindowsUpdateActionResult(string agentId, string eylem, bool basarili,
        int bekleyen, int kritik, int kurulan, bool yenidenBaslatmaGerekli, string basliklarJson,
        string mesaj, string requestingClientId)
    {
        RequireAgent(agentId);
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var durum = await db.GuncellemeDurumlari.FirstOrDefaultAsync(g => g.AgentId == agentId);
            // Update status is kept as one row per agent. The row is created on the agent's first
            // result and reused afterwards.
            if (durum is null) { durum = new GuncellemeDurumEntity { AgentId = agentId }; db.GuncellemeDurumlari.Add(durum); }
            // Hata sonucu ESKI tarama durumunu ezmez.
            if (basarili)
            {
                durum.ScannedAt = DateTimeOffset.UtcNow;
                durum.PendingCount = bekleyen;
                durum.CriticalCount = kritik;
                durum.TitlesJson = string.IsNullOrWhiteSpace(basliklarJson) ? "[]" : basliklarJson;
                // InstalledCount changes only for the "kur" action, so other successful actions
                // keep the previous install count.
                if (eylem == "kur") durum.InstalledCount = kurulan;
            }
            // LastAction is cut to 20 characters. A result message over 1000 characters keeps its
            // first 1000 with no ellipsis, unlike deployment messages.
            durum.LastAction = eylem.Length > 20 ? eylem[..20] : eylem;
            durum.LastActionAt = DateTimeOffset.UtcNow;
            durum.LastResult = (mesaj ?? "").Length > 1000 ? mesaj![..1000] : mesaj ?? "";
            // LastAction, LastResult and RebootRequired are updated for failed results too, so the
            // newest attempt is always visible.
            durum.RebootRequired = yenidenBaslatmaGerekli;
            await db.SaveChangesAsync();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[GUNCELLEME] Durum yazilamadi: {AgentId}", agentId); }

        // Sonucu eylemi baslatan istemciye ve oturum grubuna ilet.
        if (!string.IsNullOrWhiteSpace(requestingClientId))
            await Clients.Client(requestingClientId).SendAsync("WindowsUpdateActionResult", agentId, eylem, basarili, bekleyen, kritik, kurulan, yenidenBaslatmaGerekli, mesaj);
        // A blank requestingClientId skips the direct reply, but the broadcast still goes out.
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "WindowsUpdateActionResult",
            agentId, eylem, basarili, bekleyen, kritik, kurulan, yenidenBaslatmaGerekli, mesaj);
    }
}
