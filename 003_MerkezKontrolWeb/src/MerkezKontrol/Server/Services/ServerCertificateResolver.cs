/*
 * Picks the HTTPS server certificate according to configuration and keeps serving it, switching to
 * another when a later search finds a different one. Bul does the search in three steps: a
 * configured thumbprint, then a name match against the CN and SAN entries, both among certificates
 * in LocalMachine\My that have a private key and are valid now, and finally a certificate file on
 * disk. Current wraps Bul in a lock with a ten-minute cache, holds the chosen certificate in
 * _gecerli and logs each new thumbprint once. DepoOzeti and HttpsSizDevamEt serve the path where
 * HTTPS cannot start: they print a store summary, then either narrow the listen addresses to
 * non-HTTPS ones or end the process.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// HTTPS sertifikasını yapılandırmadan çözer ve süresi dolmadan yenisine otomatik geçer.
/// Her TazelemeAraligi'nda depoya yeniden bakılır; daha uygun bir sertifika varsa
/// yeni bağlantılardan itibaren o verilir.
/// </summary>
public sealed class ServerCertificateResolver
{
    private readonly IConfiguration _config;
    private static readonly TimeSpan TazelemeAraligi = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The certificate being served. It is null until a search succeeds, and it is kept even after
    /// it expires when nothing replaces it.
    /// </summary>
    private X509Certificate2? _gecerli;
    /// <summary>
    /// Thumbprint last written to the log, so the details line appears once for each distinct
    /// certificate rather than on every poll.
    /// </summary>
    private string? _sonParmakIzi;
    /// <summary>
    /// Guards _gecerli, _sonParmakIzi and _sonKontrol together, so concurrent readers of Current
    /// never interleave a search and a swap.
    /// </summary>
    private readonly object _kilit = new();

    private DateTime _sonKontrol = DateTime.MinValue;

    public ServerCertificateResolver(IConfiguration config) => _config = config;

    /// <summary>Şu an verilmesi gereken sertifika. Depo en fazla TazelemeAraligi'nda bir yoklanır.</summary>
    public X509Certificate2? Current
    {
        get
        {
            lock (_kilit)
            {
                // Depo her çağrıda değil, TazelemeAraligi dolunca yoklanır.
                if (_gecerli != null && DateTime.UtcNow - _sonKontrol < TazelemeAraligi)
                    return _gecerli;

                // Stamped before searching, so a search that fails or finds nothing still counts
                // as this interval's check. While _gecerli is null, the cache test above never
                // holds and every call searches again.
                _sonKontrol = DateTime.UtcNow;

                var bulunan = Bul();
                if (bulunan != null && bulunan.Thumbprint != _sonParmakIzi)
                {
                    // Yeni (ya da ilk) sertifika log'a yazılır.
                    Console.WriteLine($"HTTPS sertifikası: {bulunan.Subject} | bitiş: {bulunan.NotAfter:dd.MM.yyyy} | parmak izi: {bulunan.Thumbprint}");
                    // NotAfter is in local time, so it is compared with DateTime.Now. Example: a
                    // certificate ending 20 days from now triggers the warning with 20 days left.
                    if (bulunan.NotAfter < DateTime.Now.AddDays(30))
                        Console.WriteLine($"UYARI: Sertifikanın bitmesine {(bulunan.NotAfter - DateTime.Now).Days} gün kaldı.");
                    _sonParmakIzi = bulunan.Thumbprint;
                }

                if (bulunan != null && _gecerli != null && bulunan.Thumbprint == _gecerli.Thumbprint)
                {
                    // Same certificate as the one already served; the fresh copy is released.
                    bulunan.Dispose();
                }
                else if (bulunan != null)
                {
                    // A different thumbprint takes over for every later read of Current.
                    _gecerli = bulunan;
                }
                else if (_gecerli != null && _gecerli.NotAfter < DateTime.Now)
                {
                    // Reached on every poll after the held certificate has passed NotAfter while
                    // Bul finds nothing, so the message repeats each interval and the expired
                    // certificate is still returned.
                    Console.WriteLine($"KRİTİK: HTTPS sertifikasının süresi doldu ({_gecerli.NotAfter:dd.MM.yyyy}) " +
                                       "ve yerine geçecek geçerli sertifika bulunamadı. Ajanlar bağlanamaz. Yeni sertifikayı LocalMachine deposuna kurun.");
                }

                // This is null only when no search has ever found a certificate, because _gecerli
                // is never reset once set.
                return _gecerli;
            }
        }
    }

    /// <summary>
    /// Returns a new certificate object on each call, and Current owns it. It returns null when
    /// nothing matches or any step throws; exceptions are logged and not rethrown.
    /// </summary>
    public X509Certificate2? Bul()
    {
        var subject   = _config["Https:CertificateSubject"];
        // Normalizes a pasted thumbprint, so "AB CD:EF…" becomes "ABCDEF…". The comparison below
        // ignores case.
        var thumb     = _config["Https:CertificateThumbprint"]?.Replace(" ", "").Replace(":", "").Trim();
        var path      = _config["Https:CertificatePath"];
        var password  = _config["Https:CertificatePassword"];

        try
        {
            // Yalnızca LocalMachine\My deposu aranır; CurrentUser deposuna bakılmaz.
            if (!string.IsNullOrWhiteSpace(subject) || !string.IsNullOrWhiteSpace(thumb))
            {
                using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                // A certificate qualifies only if it has a private key and the current local time
                // falls between NotBefore and NotAfter, so expired or not-yet-valid certificates
                // never match by thumbprint or by name.
                var adaySertifikalar = store.Certificates
                    .Where(c => c.HasPrivateKey && c.NotAfter > DateTime.Now && c.NotBefore <= DateTime.Now)
                    .ToList();

                // Parmak izi verildiyse önce o aranır; bulunamazsa ada göre aramaya geçilir.
                if (!string.IsNullOrWhiteSpace(thumb))
                {
                    var parmakIzi = adaySertifikalar.FirstOrDefault(c => string.Equals(c.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase));
                    if (parmakIzi != null) return parmakIzi;

                    Console.WriteLine($"UYARI: Parmak izi eşleşen geçerli sertifika yok: {thumb}");
                }

                // Ada göre: CN ya da alternatif adlardan (SAN) biri eşleşmeli; en geç biten seçilir.
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    var adlaraGore = adaySertifikalar
                        .Where(c => AdEslesiyorMu(c, subject))
                        .ToList();
                    // Example: if two certificates match and end in 30 and 90 days, the 90-day one
                    // is returned, so a renewal installed beside the old one wins on the next
                    // poll.
                    if (adlaraGore.Count > 0) return adlaraGore.OrderByDescending(c => c.NotAfter).First();

                    Console.WriteLine($"UYARI: '{subject}' adına uygun geçerli sertifika bulunamadı.");
                }
            }

            // Reached when the store search returned nothing or when neither subject nor
            // thumbprint is set. A path that does not exist is skipped without a message.
            // MachineKeySet places the private key in the machine key store instead of the user
            // profile.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return new X509Certificate2(path, password,
                    X509KeyStorageFlags.MachineKeySet);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"UYARI: Sertifika aranırken hata: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Sertifika deposunun kısa, tanılamaya uygun özeti: ya depo boştur ya da
    /// kurulu sertifikaların adları, süreleri ve özel anahtar durumları görünür.
    /// </summary>
    public static string DepoOzeti()
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            if (store.Certificates.Count == 0) return "LocalMachine\\My deposu BOŞ (sertifika kurulmamış).";

            // Lists at most 15 certificates, latest expiry first. Each line shows the subject, the
            // collected names, the expiry state and whether a private key is present.
            var satirlar = store.Certificates.Cast<X509Certificate2>()
                .OrderByDescending(c => c.NotAfter).Take(15)
                .Select(c =>
                {
                    var ad = string.Join(", ", AdlariTopla(c));
                    var pk = c.HasPrivateKey ? "özel anahtar VAR" : "özel anahtar YOK";
                    var sure = c.NotAfter < DateTime.Now ? "SÜRESİ DOLMUŞ" : $"bitiş {c.NotAfter:dd.MM.yyyy}";
                    return $"  - {c.Subject} | adlar: {ad} | {sure} | {pk}";
                });
            return "LocalMachine\\My deposundaki sertifikalar:" + Environment.NewLine
                + string.Join(Environment.NewLine, satirlar);
        }
        catch (Exception ex)
        {
            // Any failure opening or reading the store becomes a returned message, so callers
            // printing the summary never see an exception.
            return "Sertifika deposu okunamadı: " + HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// HTTPS açılamayınca nedeni ve depo özetini yazar. https:// dışı adres varsa
    /// yalnız onlarla devam edilir; yoksa sunucu başlatılmadan çıkılır.
    /// </summary>
    public static void HttpsSizDevamEt(WebApplicationBuilder builder, string neden, string aranan)
    {
        var adresler = (builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "")
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .ToArray();
        var httpAdresleri = adresler
            .Where(a => !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        Console.WriteLine();
        Console.WriteLine("=======================================================================");
        Console.WriteLine("KRİTİK: HTTPS açılamadı. " + neden);
        if (!string.IsNullOrWhiteSpace(aranan))
            Console.WriteLine("Aranan sertifika adı (Https:CertificateSubject): " + aranan);
        Console.WriteLine(DepoOzeti());
        Console.WriteLine("Olası nedenler: ad birebir tutmuyor, sertifika CurrentUser deposunda,");
        Console.WriteLine("özel anahtarı yok (.cer olarak kurulmuş) ya da süresi dolmuş.");
        Console.WriteLine("=======================================================================");

        if (httpAdresleri.Length != 0)
        {
            Console.WriteLine("HTTPS adresleri devre dışı bırakıldı, şu adres(ler)le devam ediliyor: " + string.Join(", ", httpAdresleri));
            Console.WriteLine("Sertifika kurulduktan sonra servisi yeniden başlatın.");
            Console.WriteLine("=======================================================================");
            // UseUrls replaces the whole URL list, so the HTTPS entries are dropped for this run.
            builder.WebHost.UseUrls(httpAdresleri);
            return;
        }

        Console.WriteLine("Dinlenecek HTTPS dışı adres yok; sunucu BAŞLATILMIYOR.");
        Console.WriteLine("Çözüm: sertifikayı LocalMachine\\My deposuna özel anahtarıyla kurun,");
        Console.WriteLine("ya da appsettings.json'da Https:Enabled'i false yapıp servisin");
        Console.WriteLine("--urls değerini http:// olarak düzeltin (nssm set <servis> AppParameters).");
        Console.WriteLine("=======================================================================");
        // The process ends here with exit code 2, so the caller never continues past this call.
        Environment.Exit(2);
    }

    /// <summary>Sertifikanın SAN (DNS adları) + CN + Subject değerleri.</summary>
    private static IEnumerable<string> AdlariTopla(X509Certificate2 cert)
    {
        var adlar = new List<string>();
        var cn = cert.GetNameInfo(X509NameType.DnsName, false);
        if (!string.IsNullOrWhiteSpace(cn)) adlar.Add(cn!);

        foreach (var uzanti in cert.Extensions)
        {
            if (uzanti.Oid?.Value != "2.5.29.17") continue; // Subject Alternative Name
            // The CN-derived DNS name comes first, then the SAN entries. The formatted SAN text is
            // split on commas and line breaks, and each part keeps only what follows its first
            // '=', so "DNS Name=host.local" becomes "host.local". Repeated names are skipped.
            foreach (var parca in uzanti.Format(multiLine: true)
                         .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var deger = parca.Contains('=') ? parca[(parca.IndexOf('=') + 1)..] : parca;
                var temiz = deger.Trim();
                if (temiz.Length > 0 && !adlar.Contains(temiz)) adlar.Add(temiz);
            }
        }

        // The placeholder keeps a summary line from showing an empty name list.
        return adlar.Count > 0 ? adlar : new[] { "(ad yok)" };
    }

    private static bool AdEslesiyorMu(X509Certificate2 cert, string ad)
    {
        // Both sides are lowercased, so matching ignores case even though JokerEslesme uses
        // ordinal comparison.
        ad = ad.Trim().ToLowerInvariant();

        var cn = cert.GetNameInfo(X509NameType.DnsName, false)?.ToLowerInvariant();
        if (JokerEslesme(cn, ad)) return true;

        foreach (var uzanti in cert.Extensions)
        {
            // Subject Alternative Name
            if (uzanti.Oid?.Value != "2.5.29.17") continue;

            // Lowercased before splitting, so the values compared below are on the same case as
            // the lowercased request. The '=' prefix stripping works as in AdlariTopla.
            var format = uzanti.Format(multiLine: true).ToLowerInvariant();
            foreach (var parca in format.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var deger = parca.Contains('=') ? parca[(parca.IndexOf('=') + 1)..] : parca;
                if (JokerEslesme(deger.Trim(), ad)) return true;
            }
        }

        return false;
    }

    private static bool JokerEslesme(string? sertifikaAdi, string istenen)
    {
        if (string.IsNullOrEmpty(sertifikaAdi)) return false;
        // An exact match covers plain names, including the apex name when it is listed separately.
        if (sertifikaAdi == istenen) return true;

        // "*.example.com" tek seviyeli bir alt adla eşleşir; "a.b.example.com"la
        // ve apex olan example.com ile eşleşmez.
        if (sertifikaAdi.StartsWith("*.", StringComparison.Ordinal))
        {
            var kok = sertifikaAdi[1..]; // ".example.com"
            if (!istenen.EndsWith(kok, StringComparison.Ordinal)) return false;
            // Example: for "*.corp.local" against "app.corp.local", kok is ".corp.local" and
            // oncesi is "app", so it matches. Against ".corp.local", oncesi is empty and the match
            // fails.
            var oncesi = istenen[..^kok.Length];
            return oncesi.Length > 0 && !oncesi.Contains('.');
        }

        return false;
    }
}
