using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Zamanlanmış yönetici mesajlarını gönderir: zamanı gelen plan için bir AdminMessage kaydı ve
/// alıcı satırları açar, çevrimiçi ajanlara ShowAdminMessage iletir, sonraki çalışmayı
/// <see cref="MessageScheduleCalculator"/> ile hesaplar. Saatler yerel saattir (plan kayıtları gibi).
/// </summary>
public sealed class MessageScheduleService : BackgroundService
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<MessageScheduleService> _logger;

    public MessageScheduleService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, AgentSessionManager sessions,
        IHubContext<MeshBridgeHub> hub, ILogger<MessageScheduleService> logger)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _hub = hub;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ZamaniGelenleriGonderAsync(DateTime.Now, stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { _logger.LogError(ex, "[MESAJ-PLAN] Kontrol başarısız"); }

            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ZamaniGelenleriGonderAsync(DateTime simdi, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var planlar = await db.AdminMessageSchedules
            .Where(s => s.IsEnabled && s.NextRunAt != null && s.NextRunAt <= simdi)
            .ToListAsync(ct);

        foreach (var plan in planlar)
        {
            var nominal = plan.NextRunAt!.Value;
            await GonderAsync(db, plan, ct);

            plan.LastRunAt = simdi;
            plan.RunCount++;
            plan.NextRunAt = MessageScheduleCalculator.GetNextRun(plan, nominal, simdi);
            // Sonraki çalışması kalmayan plan (tek seferlik ya da bitiş tarihi geçmiş) kapanır.
            if (plan.NextRunAt == null) plan.IsEnabled = false;
            await db.SaveChangesAsync(ct);
        }
    }

    private async Task GonderAsync(MerkezKontrolDbContext db, AdminMessageScheduleEntity plan, CancellationToken ct)
    {
        var ajanlar = plan.TargetAgents.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Dictionary<string, string> adlar;
        try { adlar = JsonSerializer.Deserialize<Dictionary<string, string>>(plan.MachineNamesJson ?? "{}") ?? new(); }
        catch (JsonException) { adlar = new(); }

        var mesaj = new AdminMessageEntity
        {
            Sender = plan.Sender,
            Title = plan.Title,
            Body = plan.Body,
            Priority = plan.Priority,
            SentAt = DateTimeOffset.UtcNow,
            ScheduleId = plan.Id,
        };
        db.AdminMessages.Add(mesaj);
        await db.SaveChangesAsync(ct);

        int iletilen = 0;
        foreach (var agentId in ajanlar)
        {
            var alici = new AdminMessageRecipientEntity
            {
                MessageId = mesaj.Id,
                AgentId = agentId,
                MachineName = adlar.GetValueOrDefault(agentId) ?? _sessions.GetMachineName(agentId) ?? agentId,
            };
            db.AdminMessageRecipients.Add(alici);
            var baglanti = _sessions.GetConnectionId(agentId);
            if (baglanti is null) continue;
            try
            {
                await _hub.Clients.Client(baglanti).SendAsync("ShowAdminMessage", mesaj.Id, plan.Title, plan.Body, plan.Priority, ct);
                alici.DeliveredAt = DateTimeOffset.UtcNow;
                iletilen++;
            }
            catch (Exception ex) { _logger.LogWarning(ex, "[MESAJ-PLAN] {AgentId} ajanına iletilemedi", agentId); }
        }
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("[MESAJ-PLAN] Plan {Id} '{Baslik}' gönderildi: {Iletilen}/{Toplam} ajan", plan.Id, plan.Title, iletilen, ajanlar.Count);
    }
}
