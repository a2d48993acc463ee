/*
 * Hands out random opaque tokens that stand for an address and resolves them back for twelve
 * hours. Olustur stores each token with its expiry in a shared concurrent map and, once the map
 * holds more than 1000 entries, sweeps out expired ones at most once a minute; Coz drops an
 * expired token when it is looked up.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MerkezKontrol.Web.Services;

public sealed class IstemciIzService
{
    private static readonly TimeSpan Omur = TimeSpan.FromHours(12);
    private readonly ConcurrentDictionary<string, (string Adres, DateTimeOffset Bitis)> _izler = new();
    private DateTimeOffset _sonTemizlik = DateTimeOffset.UtcNow;

    public string Olustur(string adres)
    {
        if (string.IsNullOrWhiteSpace(adres)) return "";
        // 16 random bytes give a 32-character hex token.
        var iz = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _izler[iz] = (adres, DateTimeOffset.UtcNow.Add(Omur));

        if (_izler.Count > 1000 && DateTimeOffset.UtcNow - _sonTemizlik > TimeSpan.FromMinutes(1))
        {
            _sonTemizlik = DateTimeOffset.UtcNow;
            Temizle();
        }
        return iz;
    }

    public string? Coz(string? iz)
    {
        if (string.IsNullOrWhiteSpace(iz)) return null;
        if (!_izler.TryGetValue(iz, out var kayit)) return null;
        if (kayit.Bitis < DateTimeOffset.UtcNow) { _izler.TryRemove(iz, out _); return null; }
        return kayit.Adres;
    }

    private void Temizle()
    {
        var an = DateTimeOffset.UtcNow;
        foreach (var k in _izler)
            if (k.Value.Bitis < an) _izler.TryRemove(k.Key, out _);
    }
}
