/*
 * Binds the panel's HTTPS certificate to a hostname:port in Windows http.sys by running netsh.
 * Bagla first validates its inputs and reads the existing binding. It returns early when the same
 * thumbprint is already bound or when the binding carries another app id; otherwise it adds or
 * updates the binding. Every outcome is written to the console, and exceptions are caught inside
 * Bagla. Netsh runs the tool and returns its exit code with stdout and stderr joined.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Panelin HTTPS sertifikasını netsh ile http.sys'e bağlar.
/// </summary>
public static class HttpSysSertifika
{
    /// <summary>Panel uygulamasının KİMLİĞİ (GUID, SABİT — değişirse eski bağlama sahipsiz kalır)</summary>
    public const string PanelKimligi = "{B7F3C2A1-9E44-4D58-8C06-2F5A1D7E3B90}";

    /// <summary>
    /// A second fixed app id that callers can pass as uygulamaKimligi. It is compared against the
    /// appid of an existing binding, so it has to stay the same for the same reason as
    /// PanelKimligi.
    /// </summary>
    public const string SunucuKimligi = "{C4D2E8B6-1A77-4F93-B5E0-9D3814A6C275}";

    public static void Bagla(string alanAdi, int port,
        X509Certificate2 sertifika, string uygulamaKimligi)
    {
        try
        {
            // Both values are placed into a netsh argument string, so anything outside the
            // patterns below is refused first. A null value becomes "" and fails the match.
            if (!AlanAdiDeseni.IsMatch(alanAdi ?? "") || !KimlikDeseni.IsMatch(uygulamaKimligi ?? ""))
            {
                Console.WriteLine("UYARI: http.sys sertifika bağlaması yapılamadı: geçersiz alan adı ya da uygulama kimliği.");
                return;
            }

            var adres = $"{alanAdi}:{port}";
            var mevcut = Netsh("http show sslcert hostnameport=" + adres).cikti;
            // The first run of 40 hex digits in the show output is taken as the bound thumbprint.
            // It is empty when no binding exists.
            var digerParmak = ParmakIziDeseni.Match(mevcut).Value;

            if (string.Equals(digerParmak, sertifika.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return; // sertifika zaten doğru bağlı
            }

            // Başka uygulamaya aitse BOZMA.
            var digerKimlik = KimlikDeseni.Match(mevcut).Value;
            // An empty id means no binding was found, so the add goes ahead.
            if (digerKimlik.Length > 0 && !digerKimlik.Equals(uygulamaKimligi, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"UYARI: {adres} için http.sys bağlaması BAŞKA bir uygulamaya ait " +
                    $"(uygulama kimliği {digerKimlik}); dokunulmadı. Panel için farklı bir alan adı ya da " +
                    "port verin, ya da o bağlamayı kaldırın.");
                return;
            }

            // "add" when nothing was bound, "update" when replacing an older thumbprint. For
            // example: http update sslcert hostnameport=panel:443 certhash=… appid={…}
            // certstorename=MY.
            var islem = digerParmak.Length == 0 ? "add" : "update";
            var (cikis, ciktiMetni) = Netsh(
                $"http {islem} sslcert hostnameport={adres} " +
                $"certhash={sertifika.Thumbprint} appid={uygulamaKimligi} certstorename=MY");

            if (cikis == 0)
            {
                Console.WriteLine(
                    $"HTTPS sertifikası http.sys'e bağlandı: {adres} | " +
                    $"bitiş {sertifika.NotAfter:dd.MM.yyyy} | parmak izi {sertifika.Thumbprint}" +
                    (digerParmak.Length > 0 ? " (öncekinin yerine)" : ""));
            }
            else
            {
                Console.WriteLine($"UYARI: HTTPS sertifikası http.sys'e bağlanamadı ({adres}). " +
                    $"Servis SYSTEM/yönetici yetkisiyle çalışmalı. netsh: {ciktiMetni.Trim()}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("UYARI: http.sys sertifika bağlaması yapılamadı: " + ex.Message);
        }
    }

    internal static (int cikis, string cikti) Netsh(string arg)
    {
        var psi = new ProcessStartInfo("netsh", arg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi)!;
        // Both streams are read to the end before WaitForExit, and the returned text is stdout
        // followed by stderr.
        var cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, cikti);
    }

    /// <summary>
    /// 40 hex digits is the length of a SHA-1 thumbprint as printed by netsh.
    /// </summary>
    private static readonly Regex ParmakIziDeseni = new(@"\b[0-9a-fA-F]{40}\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches the braced GUID form used by the constants above: 36 hex or hyphen characters inside
    /// braces.
    /// </summary>
    private static readonly Regex KimlikDeseni = new(@"\{[0-9a-fA-F-]{36}\}", RegexOptions.Compiled);
    /// <summary>
    /// Anchored, so the whole name may contain only letters, digits, dot, underscore and hyphen.
    /// </summary>
    private static readonly Regex AlanAdiDeseni = new(@"^[A-Za-z0-9._-]+$", RegexOptions.Compiled);
}
