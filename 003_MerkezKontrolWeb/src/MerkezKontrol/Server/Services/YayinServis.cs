/*
 * Sets up and maintains HTTPS when hosting on HTTP.sys. YayinAyari turns the Yayin settings into a
 * normalized host name, ports and a mode flag, and builds the URL prefixes. HttpSysSertifika
 * registers a certificate for a hostname:port pair through netsh and leaves bindings owned by
 * another application id untouched. HttpSysSertifikaYenileyici runs in the background and passes
 * ServerCertificateResolver.Current to HttpSysSertifika.Bagla every ten minutes.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.HttpSys;

namespace MerkezKontrol.Server.Services;

/// <summary>Yayın ayarı. Yayin:Mod = HttpSys ve bir alan adı verilmişse HTTP.sys moduna alınır;
/// AlanAdi verilmemişse (IP hedefi) Kestrel kalıyor.</summary>
public sealed class YayinAyari
{
    public bool HttpSys { get; private init; }
    public string AlanAdi { get; private init; } = "";
    public int HttpPort { get; private init; } = 80;
    public int HttpsPort { get; private init; } = 443;

    public static YayinAyari Oku(IConfiguration c)
    {
        var alan = (c["Yayin:AlanAdi"] ?? "").Trim().ToLowerInvariant();
        alan = alan.Replace("https://", "").Replace("http://", "").TrimEnd('/');
        if (alan.Contains(':')) alan = alan[..alan.IndexOf(':')];
        // HTTP.sys mode needs both Mod = HttpSys (case ignored) and a non-empty host name, so a
        // missing AlanAdi keeps Kestrel.
        return new YayinAyari
        {
            HttpSys = string.Equals(c["Yayin:Mod"], "HttpSys", StringComparison.OrdinalIgnoreCase) && alan.Length > 0,
            AlanAdi = alan,
            HttpPort = c.GetValue("Yayin:HttpPort", 80),
            HttpsPort = c.GetValue("Yayin:HttpsPort", 443)
        };
    }

    public IEnumerable<string> UrlOnekleri(bool https)
    {
        yield return $"http://{AlanAdi}:{HttpPort}/";
        if (https) yield return $"https://{AlanAdi}:{HttpsPort}/";
    }
}

/// <summary>
/// HTTP.sys modunda HTTPS sertifikasını netsh ile alan adı:port bağlamasına bağlar.
/// Yetki yoksa log'a yazıp devam eder. Sertifika değişince (yenileme) parmak izinden
/// anlayıp bağlamayı günceller.
/// </summary>
public static class HttpSysSertifika
{
    // Sabit uygulama kimlikleri — mevcut bir bağlamanın bize mi yoksa başka bir uygulamaya mı ait olduğu bunlarla anlaşılır.
    public const string PanelKimligi = "{B7F3C2A1-9E44-4D58-8C06-2F5A1D7E3B90}";
    public const string SunucuKimligi = "{C4D2E8B6-1A77-4F93-B5E0-9D3814A6C275}";

    /// <summary>
    /// The first 40-hex-digit token in netsh output is read as the bound thumbprint, and the first
    /// braced GUID is read as the owning application id.
    /// </summary>
    private static readonly Regex ParmakIziDeseni = new(@"\b[0-9a-fA-F]{40}\b", RegexOptions.Compiled);
    private static readonly Regex KimlikDeseni = new(@"\{[0-9a-fA-F-]{36}\}", RegexOptions.Compiled);

    public static void Bagla(string alanAdi, int port, X509Certificate2 sertifika, string uygulamaKimligi)
    {
        try
        {
            // CheckHostName returns Unknown for strings that are neither a host name nor an IP
            // address, so no netsh command is built from them.
            if (Uri.CheckHostName(alanAdi) == UriHostNameType.Unknown)
            {
                Console.WriteLine($"UYARI: http.sys sertifika bağlaması yapılamadı: geçersiz alan adı '{alanAdi}'.");
                return;
            }

            var adres = $"{alanAdi}:{port}";
            // The exit code of the query is ignored. When no binding exists, the output has no
            // thumbprint, which leads to "add" below.
            var (_, mevcut) = Netsh($"http show sslcert hostnameport={adres}");
            var mevcutHash = ParmakIziDeseni.Match(mevcut).Value;
            if (!string.IsNullOrWhiteSpace(mevcutHash) && string.Equals(mevcutHash, sertifika.Thumbprint, StringComparison.OrdinalIgnoreCase))
                return; // zaten bu sertifikaya bağlı

            var appid = KimlikDeseni.Match(mevcut).Value;
            if (appid.Length > 0 && !appid.Equals(uygulamaKimligi, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"UYARI: {adres} için http.sys bağlaması BAŞKA bir uygulamaya ait " +
                                   $"(uygulama kimliği {appid}); dokunulmadı. Panel için farklı bir alan adı ya da " +
                                   "port verin, ya da o bağlamayı kaldırın.");
                return;
            }

            // "update" replaces an existing binding that carries this application id; "add"
            // creates a new one.
            var eylem = string.IsNullOrWhiteSpace(mevcutHash) ? "add" : "update";
            var (kod, cikti) = Netsh($"http {eylem} sslcert hostnameport={adres} " +
                                      $"certhash={sertifika.Thumbprint} appid={uygulamaKimligi} certstorename=MY");
            if (kod == 0)
            {
                Console.WriteLine($"HTTPS sertifikası http.sys'e bağlandı: {adres} | " +
                                   $"bitiş {sertifika.NotAfter:dd.MM.yyyy} | parmak izi {sertifika.Thumbprint}" +
                                   (string.IsNullOrWhiteSpace(mevcutHash) ? "" : " (öncekinin yerine)"));
            }
            // Yetki yoksa netsh başarısız olur; hata atılmaz, log'a yazılır.
            else Console.WriteLine($"UYARI: HTTPS sertifikası http.sys'e bağlanamadı ({adres}). " +
                                    $"Servis SYSTEM/yönetici yetkisiyle çalışmalı. netsh: {cikti.Trim()}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"UYARI: http.sys sertifika bağlaması yapılamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts netsh without a shell and waits for it to exit. Returns the exit code and the output,
    /// with stderr appended after stdout.
    /// </summary>
    private static (int kod, string cikti) Netsh(string arg)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("netsh", arg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        var cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, cikti);
    }
}

/// <summary>HTTP.sys modunda her 10 dakikada bir güncel sertifikayı alıp http.sys bağlamasını tazeler;
/// sertifika yenilendiğinde yeniden başlatma gerekmez.</summary>
public sealed class HttpSysSertifikaYenileyici : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly YayinAyari _ayar;
    private readonly ServerCertificateResolver _sertifika;

    public HttpSysSertifikaYenileyici(YayinAyari ayar, ServerCertificateResolver sertifika)
    {
        _ayar = ayar;
        _sertifika = sertifika;
    }

    /// <summary>
    /// Static, so one value applies to every instance. Assigning it replaces the default
    /// PanelKimligi for all later binding attempts.
    /// </summary>
    public static string UygulamaKimligi { get; set; } = HttpSysSertifika.PanelKimligi;
    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        // The first tick comes after ten minutes, so this loop does its first binding only then.
        // Current keeps its own ten-minute cache, so a renewed certificate can take close to two
        // intervals to reach HTTP.sys.
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromMinutes(10));
        try
        {
            while (!durdur.IsCancellationRequested && await zamanlayici.WaitForNextTickAsync(durdur))
            {
                var sertifika = _sertifika.Current;
                // A null certificate skips the tick. Bagla returns early when the binding already
                // has this thumbprint, so an unchanged certificate costs only one netsh query.
                if (sertifika != null) HttpSysSertifika.Bagla(_ayar.AlanAdi, _ayar.HttpsPort, sertifika, UygulamaKimligi);
            }
        }
        catch (OperationCanceledException) { }
    }
}
