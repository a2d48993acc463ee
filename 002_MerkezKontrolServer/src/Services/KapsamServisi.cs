/*
 * Works out which agent IDs and which facility IDs a user may see, with null meaning no
 * restriction and an empty collection meaning nothing. IzinliAjanlarAsync sends guest users to
 * MisafirKapsamiAsync, which reads the guest's connection and caches the answer for 20 seconds.
 * Other users go through a per-user cache that falls back to HesaplaAsync. IzinliTesislerAsync
 * follows the same pattern with TesisHesaplaAsync. IzinliMiAsync, SinirsizMiAsync and SuzAsync
 * build on these two entry points. One semaphore guards all three dictionaries, and database work
 * runs outside it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

// =============================================================
// KAPSAM SERVISI
// -------------------------------------------------------------
// Operatorun "hangi bilgisayarlar gorunur ve yonetilebilir" sorusunun
// tek kaynak cevabi. Kapsam = atanmis etkin tesislerdeki bilgisayarlar.
//   - "*" yetkili bir role sahip olanlar kapsamsizdir (filtre uygulanmaz)
//   - Tesis atamasi olmayan kullanicilar da kapsamsizdir
//   - Diger kullanicilarin tesis atamalarina gore kapsam hesaplanir
// Onbellek: kullanici basina, Temizle() cagrilana kadar gecerli.
// =============================================================
public sealed class KapsamServisi
{
    /// <summary>
    /// A new context is created for each computation and disposed at the end of it, so no context
    /// is shared between concurrent calls.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<KapsamServisi> _logger;
    // Kullanici -> izinli ajan kimlikleri (null = sinirsiz)
    private readonly Dictionary<string, HashSet<string>> _onbellek =
        new(StringComparer.OrdinalIgnoreCase);
    // Kullanici -> izinli etkin tesis id'leri (null = sinirsiz)
    private readonly Dictionary<string, List<int>> _tesisOnbellek =
        new(StringComparer.OrdinalIgnoreCase);
    // Misafir oturumlari ayri tutulur ve 20 sn sonra yeniden okunur.
    private readonly Dictionary<string, (HashSet<string> Ajanlar, DateTime Gecerli)> _misafirOnbellek =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single-slot lock held only around dictionary reads and writes, never across database
    /// queries.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public KapsamServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<KapsamServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    // Kullanici kapsam onbelleklerini temizler
    public void Temizle()
    {
        // This is a blocking Wait, so it holds up the calling thread. The guest cache is left as
        // is, and its entries expire on their own after 20 seconds.
        _kilit.Wait();
        try { _onbellek.Clear(); _tesisOnbellek.Clear(); }
        finally { _kilit.Release(); }
    }

    // Kullanicinin izinli ajan kimlikleri; null = sinirsiz (rolle gorur)
    public async Task<HashSet<string>?> IzinliAjanlarAsync(string? kullanici, CancellationToken ct = default)
    {
        // A blank user name yields null, which callers treat as unrestricted.
        if (string.IsNullOrWhiteSpace(kullanici)) return null;

        // Misafir oturumu: kapsam, misafirin gecerli baglantisindaki ajandir.
        if (MisafirServisi.MisafirMi(kullanici))
            return await MisafirKapsamiAsync(kullanici, ct);

        // A cached null is a real entry: TryGetValue succeeds and returns null, so an unrestricted
        // user is not recomputed.
        await _kilit.WaitAsync(ct);
        try { if (_onbellek.TryGetValue(kullanici, out var o)) return o; }
        finally { _kilit.Release(); }

        // The computation runs outside the lock. Two concurrent misses for the same user both
        // query the database, and the later write wins.
        var hesaplanan = await HesaplaAsync(kullanici, ct);
        await _kilit.WaitAsync(ct);
        try { _onbellek[kullanici] = hesaplanan; }
        finally { _kilit.Release(); }
        return hesaplanan;
    }

    private async Task<HashSet<string>> MisafirKapsamiAsync(string kullanici, CancellationToken ct)
    {
        // The time is captured before the database read, and expiry is counted from it. A read at
        // 10:00:00 is reused until 10:00:20.
        var simdi = DateTime.UtcNow;
        await _kilit.WaitAsync(ct);
        try
        {
            if (_misafirOnbellek.TryGetValue(kullanici, out var oz) && oz.Gecerli > simdi)
                return oz.Ajanlar;
        }
        finally { _kilit.Release(); }

        var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If no record number is obtained, the result stays empty and is still cached for 20
        // seconds.
        var misafirId = MisafirServisi.KayitNo(kullanici);
        if (misafirId != null)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync(ct);
                var baglanti = await db.MisafirBaglantilari.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.Id == misafirId.Value, ct);
                // The agent counts only when the connection is not cancelled and its end time is
                // later than Saat.Simdi.
                if (baglanti != null && !baglanti.Iptal && baglanti.Bitis > Saat.Simdi)
                    sonuc.Add(baglanti.AgentId);
            }
            catch (Exception ex)
            {
                // On failure the set stays empty and is cached, so the guest sees no agents until
                // the next read after expiry.
                _logger.LogWarning(ex, "[KAPSAM] Misafir kapsami okunamadi: {Kullanici}", kullanici);
            }
        }

        await _kilit.WaitAsync(ct);
        try { _misafirOnbellek[kullanici] = (sonuc, simdi.AddSeconds(20)); }
        finally { _kilit.Release(); }
        return sonuc;
    }

    /// <summary>
    /// Steps are checked in order: active user record, then the "*" permission, then facility
    /// assignments, then active facilities, then their agents.
    /// </summary>
    private async Task<HashSet<string>?> HesaplaAsync(string kullanici, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var kullaniciKaydi = await db.AppUsers
            .Where(u => u.Username == kullanici && u.IsActive)
            .Select(u => new { u.Id })
            .FirstOrDefaultAsync(ct);
        // A missing or inactive user gets an empty set, so that user sees no agents at all.
        if (kullaniciKaydi == null) return new();

        // Kapsamsiz: kullanicinin rollerinden biri "*" yetkisine sahipse
        bool kapsamsiz = await db.AppUserRoles
            .Where(ur => ur.UserId == kullaniciKaydi.Id)
            .SelectMany(ur => ur.Role.RolePermissions)
            .AnyAsync(rp => rp.Permission == "*", ct);
        if (kapsamsiz) return null;

        var tesisler = await db.UserFacilities
            .Where(t => t.UserId == kullaniciKaydi.Id)
            .Select(t => t.FacilityId)
            .ToListAsync(ct);
        // A user with no facility rows is unrestricted. A user whose assigned facilities are all
        // inactive instead gets an empty set from the queries below.
        if (tesisler.Count == 0) return null;

        var etkinTesisler = await db.Facilities
            .Where(f => tesisler.Contains(f.Id) && f.IsActive)
            .Select(f => f.Id)
            .ToListAsync(ct);

        // Agents without a facility are never in a restricted user's set.
        var ajanlar = await db.Agents
            .Where(a => a.FacilityId != null && etkinTesisler.Contains(a.FacilityId!.Value))
            .Select(a => a.AgentId)
            .ToListAsync(ct);

        _logger.LogInformation("[KAPSAM] {Kullanici}: {TesisSayisi} tesis, {AjanSayisi} bilgisayar",
            kullanici, etkinTesisler.Count, ajanlar.Count);

        return new HashSet<string>(ajanlar, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<bool> IzinliMiAsync(string? kullanici, string? ajanId, CancellationToken ct = default)
    {
        // A blank agent ID is allowed without looking up scope.
        if (string.IsNullOrWhiteSpace(ajanId)) return true;
        var izinli = await IzinliAjanlarAsync(kullanici, ct);
        // Example: a scope of {"PC1"} allows "pc1" because the set ignores case, and rejects
        // "PC2".
        return izinli == null || izinli.Contains(ajanId);
    }

    // Tesis filtrelemesi icin: kullanicinin izinli ve etkin TESIS id'leri.
    // null = sinirsiz; bos liste = hic izinli tesis yok.
    public async Task<List<int>?> IzinliTesislerAsync(string? kullanici, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(kullanici)) return null;

        // Misafir: tesis kapsami yoktur.
        if (MisafirServisi.MisafirMi(kullanici)) return new List<int>();

        await _kilit.WaitAsync(ct);
        try { if (_tesisOnbellek.TryGetValue(kullanici, out var o)) return o; }
        finally { _kilit.Release(); }

        var hesaplanan = await TesisHesaplaAsync(kullanici, ct);
        await _kilit.WaitAsync(ct);
        try { _tesisOnbellek[kullanici] = hesaplanan; }
        finally { _kilit.Release(); }
        return hesaplanan;
    }

    /// <summary>
    /// Same checks as HesaplaAsync, stopping at the active facility IDs.
    /// </summary>
    private async Task<List<int>?> TesisHesaplaAsync(string kullanici, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var kullaniciKaydi = await db.AppUsers
            .Where(u => u.Username == kullanici && u.IsActive)
            .Select(u => new { u.Id })
            .FirstOrDefaultAsync(ct);
        if (kullaniciKaydi == null) return new();

        bool kapsamsiz = await db.AppUserRoles
            .Where(ur => ur.UserId == kullaniciKaydi.Id)
            .SelectMany(ur => ur.Role.RolePermissions)
            .AnyAsync(rp => rp.Permission == "*", ct);
        if (kapsamsiz) return null;

        var tesisler = await db.UserFacilities
            .Where(t => t.UserId == kullaniciKaydi.Id)
            .Select(t => t.FacilityId)
            .ToListAsync(ct);
        if (tesisler.Count == 0) return null;

        return await db.Facilities
            .Where(f => tesisler.Contains(f.Id) && f.IsActive)
            .Select(f => f.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// True for a blank user name, a "*" permission, or no facility assignments. Guests and missing
    /// users get false.
    /// </summary>
    public async Task<bool> SinirsizMiAsync(string? kullanici, CancellationToken ct = default)
        => (await IzinliTesislerAsync(kullanici, ct)) == null;

    // Generic kayit filtreleme yardimcisi
    public async Task<List<T>> SuzAsync<T>(string? kullanici, List<T> kayitlar, Func<T, string?> ajanIdSec, CancellationToken ct = default)
    {
        // When the user is unrestricted the caller's own list instance is returned. Otherwise a
        // new list is built, and records whose selected ID is null or empty are dropped.
        var izinli = await IzinliAjanlarAsync(kullanici, ct);
        if (izinli == null) return kayitlar;
        return kayitlar.Where(k =>
        {
            var id = ajanIdSec(k);
            return !string.IsNullOrEmpty(id) && izinli.Contains(id);
        }).ToList();
    }
}
