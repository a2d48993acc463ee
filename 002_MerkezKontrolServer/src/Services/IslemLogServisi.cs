/*
 * Writes audit records of operations into the IslemLoglari table. YazAsync takes the user and
 * client address from the current HTTP request unless they are passed in. It fills the facility
 * and a missing target name from the Agents row, cuts text to column limits, and saves in its own
 * DbContext. Any failure only becomes a warning log. Each call also flags the current request,
 * which IstektePYazildiMi can check later. TopluYazAsync folds an operation on several agents into
 * one record.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Server.Services;

public sealed class IslemLogServisi
{
    /// <summary>
    /// Key in HttpContext.Items; only its presence is checked, never its value.
    /// </summary>
    private const string IstekAnahtari = "mk.islemlog.yazildi";
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHttpContextAccessor _http;
    private readonly ILogger<IslemLogServisi> _logger;

    /// Sayaç/işlem küme sabitleri — küme sütunu normalize etsin diye
    public static class Kume
    {
        public const string Bilgisayar = "Bilgisayar";
        public const string Yazilim = "Yazılım";
        public const string Kullanici = "Kullanıcı";
        public const string Kural = "Kural";
        public const string Tesis = "Tesis";
        public const string Oturum = "Oturum";
        public const string Talep = "Talep";
        public const string Sistem = "Sistem";
    }

    public IslemLogServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IHttpContextAccessor http,
        ILogger<IslemLogServisi> logger)
    {
        _dbFactory = dbFactory;
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// The flag is set before the database write, so this is true even when that write failed.
    /// </summary>
    public static bool IstektePYazildiMi(HttpContext? ctx) => ctx != null && ctx.Items.ContainsKey(IstekAnahtari);

    public async Task YazAsync(string eylem, string kume, string? hedefAjanId = null, string? hedefAd = null,
                               string? ayrinti = null, string? oncesi = null, string? sonrasi = null,
                               string sonuc = "ok", string? kullanici = null, string? ip = null,
                               CancellationToken ct = default)
    {
        try
        {
            var ctx = _http.HttpContext;
            // Set first, so the request stays flagged even if the lookup or save below throws.
            if (ctx != null) ctx.Items[IstekAnahtari] = true;

            // The order is the explicit argument, then the authenticated name, then "(sistem)". An
            // authenticated user with a null Name also falls to "(sistem)".
            var kull = kullanici ?? (ctx?.User?.Identity?.IsAuthenticated == true ? ctx.User.Identity!.Name : null) ?? "(sistem)";
            var addr = ip ?? (ctx != null ? Security.IstemciAdresi.Coz(ctx) : "");

            // A separate context per call, disposed on return, so this save does not touch the
            // caller's tracked changes.
            await using var db = await _dbFactory.CreateDbContextAsync(ct);

            int? facilityId = null;
            string? hedefAdV = hedefAd;
            // Tesis + hedef adını (verilmemişse) cihaz kaydından doldur
            if (!string.IsNullOrWhiteSpace(hedefAjanId))
            {
                var cihaz = await db.Agents.AsNoTracking()
                    .Where(a => a.AgentId == hedefAjanId)
                    .Select(a => new { a.MachineName, a.FacilityId })
                    .FirstOrDefaultAsync(ct);
                // An unknown agent id leaves facilityId null and the name as given.
                if (cihaz != null)
                {
                    facilityId = cihaz.FacilityId;
                    if (string.IsNullOrWhiteSpace(hedefAdV)) hedefAdV = cihaz.MachineName;
                }
            }

            db.IslemLoglari.Add(new IslemLogEntity
            {
                CreatedAt = DateTimeOffset.UtcNow,
                Username = Kes(kull, 128),
                Ip = Kes(addr, 64),
                Action = Kes(eylem, 64),
                Category = Kes(kume, 32),
                TargetAgentId = Kes(hedefAjanId ?? "", 64),
                TargetName = Kes(hedefAdV ?? "", 190),
                FacilityId = facilityId,
                Detail = Kes(ayrinti ?? "", 1000),
                BeforeValue = oncesi,
                AfterValue = sonrasi,
                Result = Kes(sonuc, 32),
            });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Log yazımı asıl işlemi bozmaz; sadece uyarı olarak kaydedilir
            _logger.LogWarning(ex, "[ISLEMLOG] Kayit yazilamadi: {Eylem}", eylem);
        }
    }

    public Task TopluYazAsync(string eylem, string kume, IReadOnlyCollection<string> ajanIdler, string? ayrinti = null,
                              string sonuc = "ok", string? kullanici = null, CancellationToken ct = default)
    {
        // With 3 ids and ayrinti "x" this gives "3 bilgisayar. x", and with null ayrinti "3
        // bilgisayar.". One id passes ayrinti unchanged, and the target name then comes from the
        // device.
        var ozet = ajanIdler.Count == 1 ? ayrinti : $"{ajanIdler.Count} bilgisayar. {ayrinti}".Trim();
        return YazAsync(eylem, kume,
            hedefAjanId: ajanIdler.Count == 1 ? ajanIdler.First() : null,
            hedefAd: ajanIdler.Count == 1 ? null : $"{ajanIdler.Count} bilgisayar",
            ayrinti: ozet, sonuc: sonuc, kullanici: kullanici, ct: ct);
    }

    /// <summary>
    /// Null or empty gives "", otherwise the first uzunluk characters. For example, a 200-character
    /// name is cut to 190.
    /// </summary>
    private static string Kes(string deger, int uzunluk) =>
        string.IsNullOrEmpty(deger) ? "" : (deger.Length > uzunluk ? deger[..uzunluk] : deger);
}
