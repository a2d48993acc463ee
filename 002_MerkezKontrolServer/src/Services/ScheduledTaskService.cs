using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Hubs;

namespace MerkezKontrol.Server.Services;

public sealed class ScheduledTaskService : BackgroundService
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHubContext<MeshBridgeHub> _hubContext;
    private readonly AgentSessionManager _sessions;
    private readonly ILogger<ScheduledTaskService> _logger;

    public ScheduledTaskService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, IHubContext<MeshBridgeHub> hubContext, AgentSessionManager sessions, ILogger<ScheduledTaskService> logger)
    { _dbFactory = dbFactory; _hubContext = hubContext; _sessions = sessions; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Her 30 saniyede planlanmış görevleri kontrol et
        while (!ct.IsCancellationRequested)
        {
            // One failed pass is only logged, so the loop keeps running and tries again on the
            // next tick.
            try { await CheckAndRunTasksAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Zamanlanmış görev kontrol hatası"); }
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckAndRunTasksAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;

        // Only enabled tasks whose NextRunAt is due are loaded; NextRunAt is moved forward only
        // after all of a task's agents have run.
        var dueTasks = await db.ScheduledTasks
            .Where(t => t.IsEnabled && t.NextRunAt != null && t.NextRunAt <= now)
            .ToListAsync();

        foreach (var task in dueTasks)
        {
            _logger.LogInformation("Zamanlanmış görev çalıştırılıyor: {Name}", task.Name);

            var agentIds = await HedefleriCozAsync(db, task.TargetAgents);
            // For PowerShell the command goes inside double quotes without escaping, so any quote
            // inside the command ends that argument.
            var fullCommand = task.CommandType == "powershell"
                ? $"powershell -NoProfile -Command \"{task.Command}\""
                : task.Command;

            foreach (var agentId in agentIds)
            {
                var connectionId = _sessions.GetConnectionId(agentId);
                if (connectionId is null)
                {
                    // Offline agents get a log row and are not retried in this pass.
                    db.ScheduledTaskLogs.Add(new() { TaskId = task.Id, AgentId = agentId, MachineName = agentId, Output = "Agent çevrimdışı", Status = "Offline" });
                    continue;
                }

                try
                {
                    var callbackId = $"exec_{Guid.NewGuid():N}";
                    var tcs = new TaskCompletionSource<string>();
                    // The callback is registered before the command is sent, so a fast reply can
                    // still find it.
                    MeshBridgeHub.CommandCallbacks[callbackId] = tcs;

                    await _hubContext.Clients.Client(connectionId).SendAsync("RemoteCommand", "execute", fullCommand, callbackId);

                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // The timeout completes the same task with a text result and throws nothing;
                    // the status below checks for that text to record Timeout.
                    cts.Token.Register(() => tcs.TrySetResult("Zaman aşımı (60sn)"));

                    // Agents are awaited one at a time, so one pass can take up to 60 seconds for
                    // each connected agent.
                    var result = await tcs.Task;
                    MeshBridgeHub.CommandCallbacks.TryRemove(callbackId, out _);

                    var machineName = _sessions.GetMachineName(agentId) ?? agentId;
                    db.ScheduledTaskLogs.Add(new()
                    {
                        TaskId = task.Id,
                        AgentId = agentId,
                        MachineName = machineName,
                        Output = result,
                        Status = result.StartsWith("Zaman aşımı") ? "Timeout" : "OK"
                    });
                }
                catch (Exception ex)
                {
                    db.ScheduledTaskLogs.Add(new() { TaskId = task.Id, AgentId = agentId, MachineName = agentId, Output = MerkezKontrol.Shared.HataCevirici.Turkce(ex), Status = "Error" });
                }
            }

            // Güncelle
            task.LastRunAt = now;
            // A "once" task is disabled after a single run; other types with no match in
            // CalculateNextRun also end up with a null NextRunAt.
            if (task.ScheduleType == "once")
            {
                task.IsEnabled = false;
                task.NextRunAt = null;
            }
            else
            {
                task.NextRunAt = CalculateNextRun(task);
            }

            // Saving is done per task, so the logs and next run of tasks already finished are kept
            // if a later task fails.
            await db.SaveChangesAsync();
        }

    }

    // Hedef listesini ajan kimliklerine çözer: "tesis:<id>" öğesi o
    // tesise bağlı etkin ajanların kimliklerine açılır.
    internal static async Task<string[]> HedefleriCozAsync(MerkezKontrolDbContext db, string? hedefler)
    {
        var parcalar = (hedefler ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tesisKimlikleri = new List<int>();
        var ajanlar = new List<string>();
        foreach (var parca in parcalar)
        {
            if (parca.StartsWith("tesis:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(parca[6..], out var tesisKimlik))
            {
                tesisKimlikleri.Add(tesisKimlik);
                continue;
            }
            ajanlar.Add(parca);
        }
        if (tesisKimlikleri.Count > 0)
        {
            var tesisAjanlari = await db.Agents.AsNoTracking()
                .Where(a => a.IsActive && a.FacilityId != null && tesisKimlikleri.Contains(a.FacilityId.Value))
                .Select(a => a.AgentId).ToListAsync();
            ajanlar.AddRange(tesisAjanlari);
        }
        // The same agent listed directly and through a site runs only once; the comparison ignores
        // case.
        return ajanlar.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // Zamanlanmış görevin bir sonraki çalışma anı.
    private static DateTime? CalculateNextRun(MerkezKontrol.Server.Data.Entities.ScheduledTaskEntity task)
    {
        var now = DateTime.UtcNow;
        return task.ScheduleType switch
        {
            "hourly" => now.AddHours(1),
            "daily" => task.ScheduledAt is null ? now.AddDays(1) : now.Date.AddDays(1).Add(task.ScheduledAt.Value.TimeOfDay),
            "weekly" => task.ScheduledAt is null ? now.AddDays(7) : now.Date.AddDays(7).Add(task.ScheduledAt.Value.TimeOfDay),
            _ => null
        };
    }
}
