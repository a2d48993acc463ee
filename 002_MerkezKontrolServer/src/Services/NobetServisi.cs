/*
 * Finds the users on duty right now. It reads the duty records whose time window contains the
 * current moment, optionally narrows them to one facility, and joins them to active user accounts
 * to build contact records. Any failure is logged and yields an empty list. Two static helpers
 * turn such a list into e-mail addresses or phone numbers for notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Bugun nobetci listesini okur. Nobetci bir KULLANICIDIR (AppUserEntity).
/// </summary>
public sealed class NobetServisi
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<NobetServisi> _logger;

    public NobetServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<NobetServisi> logger) { _dbFactory = dbFactory; _logger = logger; }

    /// <summary>Simdi nobette (aktif ve aralik icinde) olan kullanicilar.</summary>
    public async Task<List<Nobetci>> SuAnNobettekilerAsync(int? tesisId = null,
        CancellationToken ct = default)
    {
        try
        {
            // A fresh context is created for each call and disposed when the method ends, so no
            // context is held between calls.
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // Both bounds are inclusive, so a record whose EndAt is exactly now still counts.
            var simdi = DateTimeOffset.UtcNow;
            var q = db.NobetKayitlari.AsNoTracking()
                .Where(n => n.StartAt <= simdi && n.EndAt >= simdi);
            // Records with a null FacilityId apply to every facility: for tesisId 3, records with
            // FacilityId 3 or null match and 5 does not. Without tesisId, every record in the
            // window is kept.
            if (tesisId.HasValue) q = q.Where(n => n.FacilityId == null || n.FacilityId == tesisId);
            var kulAdlari = await q.Select(n => new { n.Username, n.FacilityId }).ToListAsync(ct);
            if (kulAdlari.Count == 0) return new List<Nobetci>();

            // Only the distinct usernames go into the single user lookup below.
            var adlar = kulAdlari.Select(k => k.Username).Distinct().ToList();
            var kullanicilar = await db.AppUsers.AsNoTracking()
                .Where(u => adlar.Contains(u.Username) && u.IsActive)
                .Select(u => new { u.Username, u.DisplayName, u.Email, u.Phone })
                .ToListAsync(ct);

            // Each duty record is paired with its user by case-insensitive name. Records whose
            // user is missing or inactive are dropped. DistinctBy keeps one entry per username,
            // with the FacilityId of the first matching record.
            var sonuc = kulAdlari.Select(k =>
            {
                var u = kullanicilar.FirstOrDefault(x => string.Equals(x.Username, k.Username,
                    StringComparison.OrdinalIgnoreCase));
                return u == null ? null
                    : new Nobetci(u.Username, u.DisplayName, u.Email, u.Phone, k.FacilityId);
            }).Where(n => n != null).Select(n => n!).DistinctBy(n => n.Username,
                StringComparer.OrdinalIgnoreCase).ToList();
            return sonuc;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends here, so callers get the same empty list
            // as when nobody is on duty.
            _logger.LogWarning(ex, "[NOBET] Nöbetçi listesi okunamadı");
            return new List<Nobetci>();
        }
    }

    public sealed record Nobetci(string Username, string DisplayName,
        string Email, string Telefon, int? FacilityId);

    /// <summary>E-posta adresleri (gecerli @ iceren, yinelenmeyen).</summary>
    public static List<string> Adresler(IEnumerable<Nobetci> nobetciler) =>
        nobetciler.Select(n => n.Email)
            .Where(e => !string.IsNullOrWhiteSpace(e) && e.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Cep telefonlari (SmsServisi.Temizle ile normalize).</summary>
    public static List<string> Telefonlar(IEnumerable<Nobetci> nobetciler) =>
        SmsServisi.Temizle(nobetciler.Select(n => n.Telefon));
}
