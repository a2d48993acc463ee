/*
 * Reads the password policy from four AppSettings keys, keeps it in memory for 60 seconds, and
 * falls back to Politika.Varsayilan when reading fails. HataAsync checks a proposed password first
 * against the shared rule check, then against the stored hash history and the current hash.
 * UygulaAsync hashes the new password, moves the old hash to the front of the JSON history, and
 * trims the history to the policy's length. The caller must save afterwards. SuresiDolduMuAsync
 * uses the same cached policy to decide whether a password has expired.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using static MerkezKontrol.Shared.ParolaKurali;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// <para>Parola politikasinin (AppSettings anahtarlari) tek okuyucusu.</para>
///
/// <para><b>Onbellek:</b> Politika admin panelinden degisir; kisa sureli (60 sn) hafiza onbellegi
/// DB'ye gitmeyi dakikada bir sorguya indirir. Suresi dolmadan admin kaydederse <see cref="Unut"/> ile
/// anlik uygulanir.</para>
/// </summary>
public sealed class ParolaPolitikaServisi
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<ParolaPolitikaServisi> _logger;
    /// <summary>
    /// Cached policy and the moment it was read; Unut clears only _onbellek, which is enough
    /// because PolitikaAsync checks it for null first.
    /// </summary>
    private Politika? _onbellek;
    private DateTimeOffset _onbellekAni;

    public ParolaPolitikaServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<ParolaPolitikaServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<Politika> PolitikaAsync(CancellationToken ct = default)
    {
        if (_onbellek is not null && DateTimeOffset.UtcNow - _onbellekAni < TimeSpan.FromSeconds(60))
            return _onbellek;

        // Starting from the defaults means a failed read still ends with a usable policy.
        var p = Politika.Varsayilan;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var anahtarlar = new[] { "ParolaEnAzUzunluk", "ParolaKarmasiklik", "ParolaGecmisSayisi", "ParolaGecerlilikGun" };
            var ayarlar = await db.AppSettings.AsNoTracking()
                .Where(a => anahtarlar.Contains(a.Key))
                .ToDictionaryAsync(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase, ct);

            // A key that is missing or not an integer gives the default, so "abc" for
            // ParolaEnAzUzunluk keeps the default length.
            int Say(string anahtar, int varsayilan)
                => ayarlar.TryGetValue(anahtar, out var v) && int.TryParse(v, out var n) ? n : varsayilan;

            // Complexity stays on unless the value is exactly "false" in any case, so "0" or "no"
            // keep it on. History count is clamped to 0..24 (30 becomes 24), and a negative
            // validity becomes 0.
            p = new Politika(
                EnAzUzunluk: Say("ParolaEnAzUzunluk", p.EnAzUzunluk),
                Karmasiklik: !ayarlar.TryGetValue("ParolaKarmasiklik", out var k)
                             || !string.Equals(k, "false", StringComparison.OrdinalIgnoreCase),
                GecmisSayisi: Math.Clamp(Say("ParolaGecmisSayisi", p.GecmisSayisi), 0, 24),
                GecerlilikGun: Math.Max(0, Say("ParolaGecerlilikGun", p.GecerlilikGun)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PAROLA] Politika okunamadi, varsayilan uygulaniyor");
        }

        // This also runs after the catch, so a failed read caches the defaults for 60 seconds as
        // well.
        _onbellek = p;
        _onbellekAni = DateTimeOffset.UtcNow;
        return p;
    }

    /// <summary>Admin panelinden politika kaydedilince cagrilir; sonraki istek DB'den okur.</summary>
    public void Unut() => _onbellek = null;

    /// <summary>
    /// Yeni parola politikaya ve gecmise uyuyor mu? Hata yoksa null.
    /// Gecmis kontrolu hem onceki parolalara (<c>ParolaGecmisi</c>) hem de mevcut parolanin kendisine
    /// bakar.
    /// </summary>
    public async Task<string?> HataAsync(AppUserEntity kullanici, string? yeniParola, CancellationToken ct = default)
    {
        var p = await PolitikaAsync(ct);
        var neden = Shared.ParolaKurali.Hata(yeniParola, p, kullanici.Username);
        if (neden is not null) return neden;
        // A history count of 0 turns off both the history check and the same-as-current check.
        if (p.GecmisSayisi <= 0) return null;

        // History is stored newest first, so Take keeps the most recent entries that the policy
        // counts.
        foreach (var eski in Gecmis(kullanici.ParolaGecmisi).Take(p.GecmisSayisi))
        {
            if (AuthSeedService.VerifyPassword(yeniParola!, eski))
                return $"Bu parola son {p.GecmisSayisi} parolanızdan biri. "
                     + "Daha önce kullanmadığınız bir parola seçin.";
        }
        if (!string.IsNullOrEmpty(kullanici.PasswordHash)
            && AuthSeedService.VerifyPassword(yeniParola!, kullanici.PasswordHash))
            return "Yeni parola mevcut parolanızla aynı olamaz.";

        return null;
    }

    /// <summary>
    /// Parolayi degistirir; eskisini gecmise alir (politikanin GecmisSayisi kadar saklanir).
    /// Cagiranda SaveChangesAsync.
    /// </summary>
    public async Task UygulaAsync(AppUserEntity kullanici, string yeniParola, CancellationToken ct = default)
    {
        var p = await PolitikaAsync(ct);
        var gecmis = Gecmis(kullanici.ParolaGecmisi);
        // The outgoing hash goes to index 0 so that the list stays newest first.
        if (!string.IsNullOrEmpty(kullanici.PasswordHash))
            gecmis.Insert(0, kullanici.PasswordHash);

        // For example, with a count of 3, three stored hashes plus the current one make 4, and the
        // oldest is dropped.
        var tut = Math.Clamp(p.GecmisSayisi, 0, 24);
        if (gecmis.Count > tut) gecmis = gecmis.Take(tut).ToList();

        kullanici.PasswordHash = AuthSeedService.HashPassword(yeniParola);
        // An empty history is stored as null rather than "[]".
        kullanici.ParolaGecmisi = gecmis.Count == 0 ? null : JsonSerializer.Serialize(gecmis);
        kullanici.ParolaDegisme = Saat.Simdi;
    }

    /// <summary>
    /// Parolanin suresi doldu mu? AD kullanicilari bu kuraldan muaftir.
    /// </summary>
    public async Task<bool> SuresiDolduMuAsync(AppUserEntity kullanici, CancellationToken ct = default)
    {
        if (kullanici.IsAdUser) return false; // AD parolasi burada degismiyor, sayac anlamsiz
        // The marker date set for the initial setup password forces a change at first login,
        // whatever the policy says.
        if (kullanici.ParolaDegisme == AuthSeedService.IlkParolaIsareti) return true; // kurulumdaki ilk parola
        var p = await PolitikaAsync(ct);
        return Shared.ParolaKurali.SuresiDoldu(kullanici.ParolaDegisme, p, Saat.Simdi);
    }

    private static List<string> Gecmis(string? json)
    {
        // Blank or malformed JSON gives an empty list, so a corrupt history does not block
        // changes.
        if (string.IsNullOrWhiteSpace(json)) return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }
}
