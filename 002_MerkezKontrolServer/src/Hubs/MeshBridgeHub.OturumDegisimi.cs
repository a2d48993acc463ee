using System.Collections.Concurrent;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Hubs;

public sealed partial class MeshBridgeHub : Hub
{
    // Ajan başına son bilinen oturum kullanıcısı ("" = oturum yok).
    private static readonly ConcurrentDictionary<string, string> _sonOturumKullanicisi = new();

    /// <summary>Heartbeat'teki oturum kullanıcısı değişince session_logs'a Logout/Login yazar.</summary>
    private async Task TrackSessionChangeAsync(AgentHeartbeat heartbeat)
    {
        try
        {
            var yeni = (heartbeat.ActiveUser ?? "").Trim();
            await using var db = await _dbFactory.CreateDbContextAsync();
            if (!_sonOturumKullanicisi.TryGetValue(heartbeat.AgentId, out var eski))
            {
                // Sunucu yeniden başladıysa son durum kayıttan okunur.
                var son = await db.SessionLogs.AsNoTracking().Where(l => l.AgentId == heartbeat.AgentId)
                    .OrderByDescending(l => l.Id).FirstOrDefaultAsync();
                eski = son is { EventType: "Login" } ? son.Username : "";
            }
            _sonOturumKullanicisi[heartbeat.AgentId] = yeni;
            if (string.Equals(eski, yeni, StringComparison.OrdinalIgnoreCase)) return;
            if (eski.Length > 0)
                db.SessionLogs.Add(new SessionLogEntity { AgentId = heartbeat.AgentId, MachineName = heartbeat.MachineName ?? "", Username = eski, EventType = "Logout" });
            if (yeni.Length > 0)
                db.SessionLogs.Add(new SessionLogEntity { AgentId = heartbeat.AgentId, MachineName = heartbeat.MachineName ?? "", Username = yeni, EventType = "Login" });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OTURUM] Oturum değişimi kaydedilemedi: {AgentId}", heartbeat.AgentId);
        }
    }

    private static void PanoSayaciSil(string connectionId) => _panoBayt.TryRemove(connectionId, out _);

    private static string MacNormallestir(string mac) => Controllers.AgentsController.MacNormalize(mac);
}
