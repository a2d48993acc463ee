using System.Security.Cryptography.X509Certificates;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// HTTPS sertifikasını GÜNCEL haliyle bulan çözücü.
///
/// Sertifika yenilenip depoya kurulduğunda, servis yeniden başlatılmadan
/// yeni sertifikaya geçilebilsin diye depo belirli aralıklarla yeniden taranır.
/// </summary>
public sealed class ServerCertificateResolver
{
    /// <summary>
    /// Ne kadar süre boyunca AYNI sertifika dönsün. Sık çağrılıyor (her bağlantı),
    /// her seferinde hem disk hem işlemci süren aramaya gerek kalmasın diye.
    /// 10 dk: yenilenen sertifika en geç bu kadar sonra devreye girer.
    /// </summary>
    private static readonly TimeSpan TazelemeAraligi = TimeSpan.FromMinutes(10);

    private readonly IConfiguration _config;
    /// <summary>
    /// Last certificate handed out. It stays in place, even after expiry, whenever a new search
    /// returns nothing.
    /// </summary>
    private X509Certificate2? _gecerli;
    /// <summary>
    /// Used only so the certificate details are logged once per thumbprint change, not on every
    /// refresh.
    /// </summary>
    private string? _sonParmakIzi;
    private readonly object _kilit = new();
    /// <summary>
    /// UTC time of the last search. MinValue makes the first call search.
    /// </summary>
    private DateTime _sonKontrol = DateTime.MinValue;

    public ServerCertificateResolver(IConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Şu an kullanılması gereken sertifika. SÜRESİ DOLMAMIŞ bir sertifika bulursa
    /// onu döndürür; aksi halde son bilinen sertifikayı (süresi dolmuş olsa bile).
    /// </summary>
    public X509Certificate2? Current
    {
        get
        {
            lock (_kilit)
            {
                // The cache applies only while a certificate is held. With none, every call runs a
                // full search.
                if (_gecerli is not null
                    && DateTime.UtcNow - _sonKontrol < TazelemeAraligi)
                    return _gecerli;

                // The timestamp is set before searching, so a slow or empty search still starts
                // the ten-minute window.
                _sonKontrol = DateTime.UtcNow;
                var yeni = Bul();
                if (yeni is not null && yeni.Thumbprint != _sonParmakIzi)
                {
                    Console.WriteLine(
                        $"HTTPS sertifikası: {yeni.Subject} | bitiş: {yeni.NotAfter:dd.MM.yyyy} | parmak izi: {yeni.Thumbprint}");
                    // For example, a certificate ending 12 days from now logs a warning with 12.
                    if (yeni.NotAfter < DateTime.Now.AddDays(30))
                        Console.WriteLine($"UYARI: Sertifikanın bitmesine {(yeni.NotAfter - DateTime.Now).Days} gün kaldı.");
                    _sonParmakIzi = yeni.Thumbprint;
                }

                // A null search result leaves _gecerli unchanged. Once that certificate has
                // expired, the critical message repeats on each refresh.
                if (yeni is not null)
                    _gecerli = yeni; // sona ermemiş, daha yeni sertifika (yenileme sonrası)
                else if (_gecerli is not null && _gecerli.NotAfter < DateTime.Now)
                {
                    Console.WriteLine(
                        $"KRİTİK: HTTPS sertifikasının süresi doldu ({_gecerli.NotAfter:dd.MM.yyyy}) "
                        + "ve yerine geçecek geçerli sertifika bulunamadı. Ajanlar bağlanamaz. Yeni sertifikayı LocalMachine deposuna kurun.");
                }
                return _gecerli;
            }
        }
    }

    public X509Certificate2? Bul()
    {
        var subject = _config["Https:CertificateSubject"];
        // Separators are removed before comparing. For example, "AB:CD EF" becomes "ABCDEF".
        var thumb = _config["Https:CertificateThumbprint"]?.Replace(" ", "").Replace(":", "").Trim();
        var path = _config["Https:CertificatePath"];
        var password = _config["Https:CertificatePassword"];

        try
        {
            // The store is opened only when a subject or thumbprint is configured. Otherwise
            // control goes straight to the file path.
            if (!string.IsNullOrWhiteSpace(subject) || !string.IsNullOrWhiteSpace(thumb))
            {
                using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // Only certificates with a private key and inside their validity window at this
                // moment are candidates.
                var gecerli = store.Certificates
                    .Where(c => c.HasPrivateKey
                                && c.NotAfter > DateTime.Now
                                && c.NotBefore <= DateTime.Now)
                    .ToList();

                // Önce parmak izi: en kesin eşleşme, yanlış sertifika riski yok.
                if (!string.IsNullOrWhiteSpace(thumb))
                {
                    // The comparison ignores case, so lowercase hex in configuration still matches
                    // the store's value.
                    var ip = gecerli.FirstOrDefault(c =>
                        string.Equals(c.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase));
                    if (ip != null) return ip;
                    // A thumbprint miss does not return. The subject search and then the file path
                    // are still tried.
                    Console.WriteLine("UYARI: Parmak izi eşleşen geçerli sertifika yok: " + thumb);
                }

                if (!string.IsNullOrWhiteSpace(subject))
                {
                    var eslesen = gecerli.Where(c => AdEslesiyorMu(c, subject)).ToList();
                    if (eslesen.Count > 0)
                        return eslesen.OrderByDescending(c => c.NotAfter).First(); // en uzun süresi olanı al
                    Console.WriteLine("UYARI: '" + subject + "' adına uygun geçerli sertifika bulunamadı.");
                }
            }

            // Also reached when the store search found nothing. This branch loads the file without
            // checking dates or private key, and the password may be null.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return new X509Certificate2(path, password,
                    X509KeyStorageFlags.MachineKeySet);
        }
        catch (Exception ex)
        {
            // Errors are printed and the method returns null, which Current treats as not found.
            Console.WriteLine("UYARI: Sertifika aranırken hata: " + ex.Message);
        }

        return null;
    }

    /// <summary>Depoyu teşhis etmek için kısa özet.</summary>
    public static string DepoOzeti()
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            if (store.Certificates.Count == 0)
                return "LocalMachine\\My deposu BOŞ (sertifika kurulmamış).";

            // Lists up to 15 certificates, latest expiry first. Expired and keyless ones are
            // included so the listing shows why nothing matched.
            var satirlar = store.Certificates
                .OrderByDescending(c => c.NotAfter)
                .Take(15)
                .Select(c =>
                {
                    var adlar = string.Join(", ", AdlariTopla(c));
                    var ozel = c.HasPrivateKey ? "özel anahtar VAR" : "özel anahtar YOK";
                    var gecerlilik = c.NotAfter < DateTime.Now ? "SÜRESİ DOLMUŞ" : $"bitiş {c.NotAfter:dd.MM.yyyy}";
                    return $"  - {c.Subject} | adlar: {adlar} | {gecerlilik} | {ozel}";
                });
            return "LocalMachine\\My deposundaki sertifikalar:" + Environment.NewLine + string.Join(Environment.NewLine, satirlar);
        }
        catch (Exception ex)
        {
            return "Sertifika deposu okunamadı: " + HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// HTTPS açılamadı. İstenen adreslerden https:// olanlar elenir; geriye kalan
    /// varsa onlarla devam edilir, yoksa servis DURUR.
    /// </summary>
    public static void HttpsSizDevamEt(WebApplicationBuilder builder, string neden, string aranan)
    {
        // Reads the configured server URLs, which are separated by ';', and drops blank entries.
        var adresler = (builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .ToArray();
        var httpsiz = adresler.Where(a => !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToArray();

        Console.WriteLine();
        Console.WriteLine("=======================================================================");
        Console.WriteLine("KRİTİK: HTTPS açılamadı. " + neden);
        if (!string.IsNullOrWhiteSpace(aranan))
            Console.WriteLine("Aranan sertifika adı (Https:CertificateSubject): " + aranan);
        Console.WriteLine(DepoOzeti());
        Console.WriteLine("Olası nedenler: ad birebir tutmuyor, sertifika CurrentUser deposunda,");
        Console.WriteLine("özel anahtarı yok (.cer olarak kurulmuş) ya da süresi dolmuş.");
        Console.WriteLine("=======================================================================");

        if (httpsiz.Length > 0)
        {
            Console.WriteLine("HTTPS adresleri devre dışı bırakıldı, şu adres(ler)le devam ediliyor: " + string.Join(", ", httpsiz));
            Console.WriteLine("Sertifika kurulduktan sonra servisi yeniden başlatın.");
            Console.WriteLine("=======================================================================");
            // Replaces the host's URL list with only the non-HTTPS addresses, then returns so
            // startup continues.
            Microsoft.AspNetCore.Hosting.HostingAbstractionsWebHostBuilderExtensions.UseUrls(builder.WebHost, httpsiz);
            return;
        }

        Console.WriteLine("Dinlenecek HTTPS dışı adres yok; sunucu BAŞLATILMIYOR.");
        Console.WriteLine("Çözüm: sertifikayı LocalMachine\\My deposuna özel anahtarıyla kurun,");
        Console.WriteLine("ya da appsettings.json'da Https:Enabled'i false yapıp servisin");
        Console.WriteLine("--urls değerini http:// olarak düzeltin (nssm set <servis> AppParameters).");
        Console.WriteLine("=======================================================================");
        // With nothing left to listen on, the process ends with exit code 2 instead of throwing.
        Environment.Exit(2);
    }

    private static IEnumerable<string> AdlariTopla(X509Certificate2 cert)
    {
        var sonuc = new List<string>();
        // Takes the certificate's DNS name, which is empty or null when it has none.
        var dnsTum = cert.GetNameInfo(X509NameType.DnsName, false);
        if (!string.IsNullOrWhiteSpace(dnsTum)) sonuc.Add(dnsTum);

        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue; // Subject Alternative Name
            // Format(true): satırlara böler; ',' ile virgüllü tek satıra da bakıyoruz
            foreach (var parca in ext.Format(true).Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Keeps the text after the first '='. For example, "DNS Name=srv.local" gives
                // "srv.local", and a part without '=' is used whole.
                var ad = parca.Contains('=') ? parca[(parca.IndexOf('=') + 1)..] : parca;
                ad = ad.Trim();
                // Names already collected, including the DNS name above, are not added twice.
                if (ad.Length > 0 && !sonuc.Contains(ad)) sonuc.Add(ad);
            }
        }
        // The placeholder keeps the names column readable when the certificate carries no names.
        return sonuc.Count > 0 ? sonuc : new List<string> { "(ad yok)" };
    }

    /// <summary>
    /// Sertifika adını (subject DNS adı + SAN girdileri) istenen adla karşılaştırır.
    /// Destek: tam eşleşme ve "*.alanadı" joker (çok katlı joker YOK,
    /// "a.b.alanadı" için "*.alanadı" eşleşmez).
    /// </summary>
    private static bool AdEslesiyorMu(X509Certificate2 cert, string ad)
    {
        // Both sides are lowercased with the invariant culture, so the ordinal comparisons in
        // JokerEslesme become case-insensitive.
        ad = ad.Trim().ToLowerInvariant();

        // The subject DNS name is tried first, and the first match in any source returns true.
        var dnsTum = cert.GetNameInfo(X509NameType.DnsName, false)?.ToLowerInvariant();
        if (JokerEslesme(dnsTum, ad)) return true;

        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue;
            // The whole SAN text is lowercased, including labels such as "dns name=", before being
            // split the same way as in AdlariTopla.
            var satir = ext.Format(true).ToLowerInvariant();
            foreach (var parca in satir.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var deger = parca.Contains('=') ? parca[(parca.IndexOf('=') + 1)..] : parca;
                if (JokerEslesme(deger.Trim(), ad)) return true;
            }
        }
        return false;
    }

    /// <summary>Tam eşleşme veya "*.alanadı"→"x.alanadı" joker.</summary>
    private static bool JokerEslesme(string? sertifikaAdi, string istenen)
    {
        // A null or empty certificate name never matches, even an empty requested name.
        if (string.IsNullOrEmpty(sertifikaAdi)) return false;
        if (sertifikaAdi == istenen) return true;
        if (sertifikaAdi.StartsWith("*.", StringComparison.Ordinal))
        {
            // joker tek etiket için: istenen "x.alanadı", sertifika "*.alanadı"
            var taban = sertifikaAdi[1..]; // ".alanadı"
            // Worked example with "*.corp.local": the base is ".corp.local". "corp.local" fails
            // here because it lacks the leading dot.
            if (!istenen.EndsWith(taban, StringComparison.Ordinal)) return false;
            var onTaraf = istenen[..^taban.Length];
            // "srv.corp.local" leaves "srv", which matches. "a.srv.corp.local" leaves "a.srv",
            // which contains a dot and fails. ".corp.local" leaves an empty string and fails.
            return onTaraf.Length > 0 && !onTaraf.Contains('.'); // yalnız TEK ek etiket ("a.b" değil)
        }
        return false;
    }
}
