using System.Security.Cryptography;
using System.Text;
using MerkezKontrol.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ajanın X-Agent-Secret anahtarını doğrular: ortak ajan anahtarı ya da bir tesisin kayıt anahtarı.
/// Anahtarlar bir dakika bellekte tutulur; tesis anahtarı değişince <see cref="Temizle"/> çağrılır.
/// </summary>
public static class AjanAnahtarServisi
{
    private sealed record Anahtarlar(string Ortak, List<(string Anahtar, int TesisId)> Tesisler, DateTimeOffset Zaman);
    private static volatile Anahtarlar? _onbellek;

    public static void Temizle() => _onbellek = null;

    /// <summary>Geçerliyse tesis anahtarı için o tesisin kimliği, ortak anahtar için null döner.</summary>
    public static async Task<(bool Gecerli, int? TesisId)> DogrulaAsync(MerkezKontrolDbContext db, string anahtar, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(anahtar)) return (false, null);
        var a = _onbellek;
        if (a == null || DateTimeOffset.UtcNow - a.Zaman > TimeSpan.FromMinutes(1))
        {
            var ortak = await AuthSeedService.GetAgentSecretAsync(db);
            var tesisler = await db.Facilities.AsNoTracking().Where(f => f.EnrollmentKey != "")
                .Select(f => new { f.Id, f.EnrollmentKey }).ToListAsync(ct);
            a = new Anahtarlar(ortak, tesisler
                .Select(t => (SecretProtector.Current?.Unprotect(t.EnrollmentKey) ?? t.EnrollmentKey, t.Id))
                .Where(t => t.Item1.Length > 0).ToList(), DateTimeOffset.UtcNow);
            _onbellek = a;
        }
        if (Esit(anahtar, a.Ortak)) return (true, null);
        foreach (var (tesisAnahtari, tesisId) in a.Tesisler)
            if (Esit(anahtar, tesisAnahtari)) return (true, tesisId);
        return (false, null);
    }

    private static bool Esit(string x, string y) =>
        y.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(x), Encoding.UTF8.GetBytes(y));
}
