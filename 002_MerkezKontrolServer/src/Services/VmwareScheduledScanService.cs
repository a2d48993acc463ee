/*
 * Runs a background loop that, after a two-minute start delay, scans enabled VMware targets whose
 * interval has elapsed, then waits ten minutes before checking again. Each pass opens its own
 * service scope for the database context and scan service, and stores each target's scan time and
 * result summary. A failed pass is logged and the loop continues.
 */
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;

namespace MerkezKontrol.Server.Services;

/// <summary>Zamanlanmış VMware taraması: Enabled hedefleri interval_hours aralığıyla çalıştırır.</summary>
public sealed class VmwareScheduledScanService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<VmwareScheduledScanService> _logger;

    public VmwareScheduledScanService(IServiceScopeFactory scopeFactory, ILogger<VmwareScheduledScanService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancellation during the start delay ends the service before any pass runs.
        try { await Task.Delay(TimeSpan.FromMinutes(2), ct); } catch { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await RunDueAsync(ct); }
            catch (Exception ex) { _logger.LogWarning(ex, "VMware zamanlanmış tarama hatası"); }
            try { await Task.Delay(TimeSpan.FromMinutes(10), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunDueAsync(CancellationToken ct)
    {
        // A fresh scope per pass means each pass gets its own scoped context and scan service
        // instead of sharing one across passes.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var scan = scope.ServiceProvider.GetRequiredService<VmwareScanService>();
        var now = DateTimeOffset.UtcNow;
        var targets = await db.VmwareTargets.Where(t => t.IsEnabled).ToListAsync(ct);
        foreach (var t in targets)
        {
            if (ct.IsCancellationRequested) break;
            // A target that was never scanned is due at once, and the interval is at least one
            // hour: IntervalHours 0 with a scan 30 minutes ago is not due.
            var due = t.LastScanAt is null || (now - t.LastScanAt.Value).TotalHours >= Math.Max(1, t.IntervalHours);
            if (!due) continue;
            _logger.LogInformation("VMware zamanlanmış tarama: {Src} ({Method})", t.Source, t.Method);
            var (ok, msg, h, v) = await scan.ScanTargetAsync(t);
            // The scan time is set even on failure, so a failing target waits a full interval
            // before retrying.
            t.LastScanAt = DateTimeOffset.UtcNow;
            t.LastResult = ok ? $"{h} host, {v} VM" : msg;
            // Saving per target keeps earlier results if a later scan throws.
            await db.SaveChangesAsync(ct);
        }
    }
}
