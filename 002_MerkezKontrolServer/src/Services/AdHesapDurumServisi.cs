using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Active Directory hesap durumunu (devre dışı / süresi dolmuş) nonblocking olarak tazeleyen,
/// paylaşılan AD durum önbelleği. Giriş döngüsünü ve canlı oturum doğrulamayı BLOKLAYAN AD
/// sorgusu (güvenilmeyen etki alanında 10 sn zaman aşımı) yerine "son bilinen durum"u anında döner;
/// gerçek disable bilgisi arkada (kabul anında / 60 sn doğrulamada) taze okunup önbelleğe yazılır.
/// </summary>
public sealed class AdHesapDurumServisi
{
    /// <summary>AD durumu bu süre içinde güncellenmediyse arka planda yenilenir (devre dışı kalma gecikmesi üst sınırı).</summary>
    private static readonly TimeSpan Tazelik = TimeSpan.FromMinutes(15);

    private readonly IConfiguration _config;
    private readonly ILogger<AdHesapDurumServisi> _logger;
    /// <summary>
    /// Keys are bare account names compared case-insensitively; the timestamp drives the
    /// fifteen-minute staleness check.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Disabled, DateTimeOffset Guncellendi)> _durum
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _kosanlar = new(StringComparer.OrdinalIgnoreCase);

    public AdHesapDurumServisi(IConfiguration config, ILogger<AdHesapDurumServisi> logger)
    {
        _config = config;
        _logger = logger;
    }

    private static string Sadelestir(string kullaniciAdi)
    {
        // Only the part after the first backslash is kept, so "DOM\\ali" and "ali" share one cache
        // entry.
        var b = kullaniciAdi.IndexOf('\\');
        return b >= 0 ? kullaniciAdi[(b + 1)..] : kullaniciAdi;
    }

    /// <summary>
    /// Hesap devre dışı mı (ya da süresi dolmuş mu)? Önbellekten anında; önbellek yaşlıysa veya hiç
    /// sorgulanmadıysa arka planda tazelenir. Tazelik beklenmez, exception/timeout YOK; etki alanı
    /// ulaşılamazsa "etkin" döner (canlı-devre-dışı-bırakmasız eski davranış korunur - güvenli taraf).
    /// </summary>
    public bool DevreDisiMi(string kullaniciAdi)
    {
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) return false;
        var ad = Sadelestir(kullaniciAdi);

        if (_durum.TryGetValue(ad, out var mevcut))
        {
            // A stale entry still returns its old value now; the fresh result only shows up on a
            // later call.
            if (DateTimeOffset.UtcNow - mevcut.Guncellendi >= Tazelik) Tazele(ad);
            return mevcut.Disabled;
        }

        Tazele(ad);
        // The first read of an unknown name always answers enabled, so a disabled account can pass
        // until the background lookup lands.
        return false; // bilinmiyor: beklemeden etkin say, sorgu arkada
    }

    /// <summary>AD sorgusu "etkin" dediyse önbellekten düş (tekrarlayan zaman asımı önlenir).</summary>
    public void Dogrulandi(string kullaniciAdi)
    {
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) return;
        _durum[Sadelestir(kullaniciAdi)] = (false, DateTimeOffset.UtcNow);
    }

    /// <summary>Kullanıcı senkronizasyonu AD'deki devre dışılığı gördüyse önbelleği ısıt.</summary>
    public void DevreDisiGoruldu(string kullaniciAdi)
    {
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) return;
        _durum[Sadelestir(kullaniciAdi)] = (true, DateTimeOffset.UtcNow);
    }

    /// <summary>Arka planda tek seferlik AD sorgusu (aynı kullanıcı için aynı anda birden fazla gitmez).</summary>
    private void Tazele(string ad)
    {
        // Only one lookup per name runs at a time; a caller that loses this race returns at once
        // and keeps reading the cached value.
        if (!_kosanlar.TryAdd(ad, 0)) return;

        _ = Task.Run(() =>
        {
            try
            {
                var domain = _config["ActiveDirectory:Domain"];
                using var ctx = string.IsNullOrWhiteSpace(domain)
                    ? new PrincipalContext(ContextType.Domain)
                    : new PrincipalContext(ContextType.Domain, domain);
                using var user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, ad);
                // An unknown user leaves any cached value and its old timestamp as they were, so
                // the next read tries again.
                if (user is null) return; // bulunamadı; bu turu sessizce bırak

                // A null expiration date compares as false here, so an account with no end date
                // never counts as expired; the date is converted to UTC before comparing with now.
                var siresiDolmus = user.AccountExpirationDate?.ToUniversalTime() <= DateTime.UtcNow;
                var disabled = user.Enabled == false || siresiDolmus;
                _durum[ad] = (disabled, DateTimeOffset.UtcNow);

                if (disabled)
                    _logger.LogInformation("[AD] Hesap kullanilamaz ({Sebep}): {Kullanici} - oturumu dusurulecek",
                        siresiDolmus ? "suresi doldu" : "devre disi", ad);
            }
            catch (Exception ex)
            {
                // Etki alanı ulaşılamaz: önbellekteki (varsa) değer eski kalır. Debug'da iz.
                _logger.LogDebug(ex, "[AD] Hesap durumu okunamadi: {Kullanici}", ad);
            }
            finally
            {
                // Removing the marker in finally lets the next stale read start a new lookup even
                // after a failure or an unknown user.
                _kosanlar.TryRemove(ad, out _);
            }
        });
    }
}
