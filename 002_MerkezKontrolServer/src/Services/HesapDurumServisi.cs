/*
 * Keeps an in-memory answer to whether an account is passive, so a check does not cost a database
 * query. A background loop reads two username sets from AppUsers every 30 seconds: inactive users,
 * and active users flagged as AD accounts. It replaces each set whole, and Pasif reads whichever
 * sets are current. An active AD user counts as passive only when AdHesapDurumServisi also reports
 * it disabled. If a read fails, the previous sets stay in place until the next round.
 */
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Pasif hesapları periyodik (30 sn) okuyup tutar.
/// </summary>
public sealed class HesapDurumServisi : BackgroundService
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<HesapDurumServisi> _logger;
    /// <summary>
    /// Replaced as a whole new set, never mutated, so volatile is enough for readers to see the
    /// latest reference. The comparer is case-insensitive, so "Ali" and "ali" match.
    /// </summary>
    private volatile HashSet<string> _pasifler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Etkin AD hesapları: AD'de devre dışı/süresi dolmuşsa (AdHesapDurumServisi) onlar da pasif sayılır.</summary>
    private volatile HashSet<string> _adHesaplari = new(StringComparer.OrdinalIgnoreCase);
    private readonly AdHesapDurumServisi _adDurum;

    public HesapDurumServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
                             ILogger<HesapDurumServisi> logger, AdHesapDurumServisi adDurum)
    {
        _dbFactory = dbFactory;
        _logger = logger;
        _adDurum = adDurum;
    }

    /// <summary>
    /// A null or blank name is never passive. Because &amp;&amp; binds tighter than ||, the AD
    /// check applies only to names in _adHesaplari.
    /// </summary>
    public bool Pasif(string kullaniciAdi) =>
        !string.IsNullOrWhiteSpace(kullaniciAdi) && (_pasifler.Contains(kullaniciAdi)
            || _adHesaplari.Contains(kullaniciAdi) && _adDurum.DevreDisiMi(kullaniciAdi));

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync(token);
                var pasifAdlar = await db.AppUsers.AsNoTracking()
                    .Where(u => !u.IsActive)
                    .Select(u => u.Username)
                    .ToListAsync(token);
                _pasifler = pasifAdlar.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Assigned separately from _pasifler, so for a moment a reader can see the new
                // inactive set together with the old AD set.
                _adHesaplari = (await db.AppUsers.AsNoTracking().Where(u => u.IsActive && u.IsAdUser)
                    .Select(u => u.Username).ToListAsync(token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The catch filter lets errors raised during shutdown pass through. Any other
                // failure is logged at debug level, and the old sets are kept.
                _logger.LogDebug(ex, "[HESAP] Pasif hesap listesi okunamadi");
            }

            // Cancellation during the wait ends the loop instead of throwing out of ExecuteAsync.
            try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
            catch (OperationCanceledException) { break; }
        }
    }
}
