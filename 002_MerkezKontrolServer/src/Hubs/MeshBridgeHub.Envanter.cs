using System.Text.Json;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Hubs;

/// <summary>Ajanın envanter, güç olayı ve komut sonucu bildirimleri.</summary>
public sealed partial class MeshBridgeHub : Hub
{
    /// <summary>Donanım/yazılım envanteri: yazılım farkı kaydedilir, envanter hardware_inventory'ye yazılır.</summary>
    public async Task ReportInventory(HardwareInventory envanter)
    {
        RequireAgent(envanter.AgentId);
        var agentId = string.IsNullOrEmpty(envanter.AgentId) ? _sessions.GetAgentByConnectionId(Context.ConnectionId) : envanter.AgentId;
        if (string.IsNullOrEmpty(agentId)) throw new HubException("Ajan kimliği henüz bildirilmedi (önce heartbeat).");
        envanter.AgentId = agentId;
        await using (var db = await _dbFactory.CreateDbContextAsync())
            await _yazilimFark.KarsilastirAsync(db, envanter, Context.ConnectionAborted);
        await _repository.UpsertHardwareInventoryAsync(agentId, JsonSerializer.Serialize(envanter));
        _logger.LogInformation("[ENVANTER] {AgentId} envanteri alındı", agentId);
        await EnvanteriIsteyenlereGonder(agentId, envanter);
    }

    /// <summary>Heartbeat sonrası biriken güç olayları (boot/wake/sleep/shutdown/crash).</summary>
    public async Task ReportPowerEvents(List<PowerEventDto> olaylar)
    {
        RequireAgent(null); // ajan kimligi baglanti ID'si uzerinden cozulur
        var agentId = _sessions.GetAgentByConnectionId(Context.ConnectionId);
        if (string.IsNullOrEmpty(agentId) || olaylar is null || olaylar.Count == 0) return;
        await GucOlaylariniYazAsync(agentId, olaylar);
    }

    /// <summary>Ajanın olay günlüğünden okuduğu geçmiş güç olayları (JSON); kayıtlı olanlar atlanır.</summary>
    public async Task SyncPowerEvents(string agentId, string olaylarJson)
    {
        RequireAgent(agentId);
        var olaylar = JsonSerializer.Deserialize<List<PowerEventDto>>(olaylarJson ?? "[]") ?? new();
        if (olaylar.Count > 0) await GucOlaylariniYazAsync(agentId, olaylar);
    }

    /// <summary>Güç olaylarını durum geçmişine (agent_status_log) yazar; aynı an ve türdeki kayıt tekrar yazılmaz.</summary>
    private async Task GucOlaylariniYazAsync(string agentId, List<PowerEventDto> olaylar)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var enEski = olaylar.Min(o => o.Timestamp).AddMinutes(-1);
        var kayitli = await db.AgentStatusLogs.AsNoTracking()
            .Where(l => l.AgentId == agentId && l.Timestamp >= enEski)
            .Select(l => new { l.Timestamp, l.Reason }).ToListAsync();
        foreach (var o in olaylar.Where(o => o.Type is "boot" or "wake" or "sleep" or "shutdown" or "crash"))
        {
            if (kayitli.Any(k => k.Reason == o.Type && Math.Abs((k.Timestamp - o.Timestamp).TotalSeconds) < 60)) continue;
            db.AgentStatusLogs.Add(new AgentStatusLogEntity
            {
                AgentId = agentId,
                IsOnline = o.Type is "boot" or "wake",
                Reason = o.Type,
                Timestamp = o.Timestamp
            });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>RemoteCommand'in geri çağrı kimliğiyle dönen sonucu bekleyen işi (zamanlanmış görev vb.) tamamlar; bekleyen yoksa isteyen panele iletir.</summary>
    public Task RemoteCommandResult(string agentId, string callbackId, string sonuc)
    {
        RequireAgent(agentId);
        if (!string.IsNullOrEmpty(callbackId) && CommandCallbacks.TryGetValue(callbackId, out var bekleyen))
            bekleyen.TrySetResult(sonuc ?? "");
        else if (!string.IsNullOrEmpty(callbackId)) return KomutSonucunuIlet(agentId, callbackId, sonuc ?? "");
        return Task.CompletedTask;
    }
}
