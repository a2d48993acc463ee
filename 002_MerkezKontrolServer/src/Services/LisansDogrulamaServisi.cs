/*
 * Keeps license state current in the background. It refreshes the local demo counter, waits 20
 * seconds, records startup info, then every 10 minutes runs an online check whenever LisansServisi
 * reports one is due.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Server.Services;

public class LisansDogrulamaServisi : BackgroundService
{
    private readonly LisansServisi _lisans;
    private readonly ILogger<LisansDogrulamaServisi> _logger;

    public LisansDogrulamaServisi(LisansServisi lisans, ILogger<LisansDogrulamaServisi> logger)
    {
        _lisans = lisans;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Once yerel demo sayacini guncelle
        try { await _lisans.DemoDurumunuTazeleAsync(ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _logger.LogDebug(ex, "[LISANS] Demo sayaci tazelenemedi"); }

        // Acilis bilgisi, sonra her 10 dakikada bir zamani gelmisse kontrol
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch (OperationCanceledException) { return; }
        // This call has no try, so an exception here ends ExecuteAsync before the loop starts.
        await _lisans.AcilisBilgisiAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Failures are logged while the host runs, and the loop continues.
                if (_lisans.KontrolZamaniGeldi())
                {
                    await _lisans.KontrolEtAsync(ct);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested) { _logger.LogWarning(ex, "[LISANS] Cevrimici kontrol basarisiz"); }
            // The first check runs right after startup; cancellation during this wait exits the
            // loop.
            try { await Task.Delay(TimeSpan.FromMinutes(10), ct); } catch (OperationCanceledException) { break; }
        }
    }
}
