using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace MerkezKontrol.Server.Services;

/// <summary>HTTP.sys'e (IIS) bağlı SSL sertifikalarının süresini denetler (yalnız Windows; bağlı sertifika yoksa null).</summary>
public static class HazirlikIisSertifika
{
    public static HazirlikServisi.Kontrol? Kontrol()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var ozetler = Regex.Matches(HttpSysSertifika.Netsh("http show sslcert").cikti, @"[0-9a-fA-F]{40}").Select(m => m.Value.ToUpperInvariant()).ToHashSet();
            if (ozetler.Count == 0) return null;
            var sertifikalar = new List<X509Certificate2>();
            foreach (var depo in new[] { "My", "WebHosting" })
            {
                using var d = new X509Store(depo, StoreLocation.LocalMachine);
                d.Open(OpenFlags.ReadOnly);
                sertifikalar.AddRange(d.Certificates.Where(c => ozetler.Contains(c.Thumbprint.ToUpperInvariant())));
            }
            if (sertifikalar.Count == 0) return null;
            var enYakin = sertifikalar.OrderBy(c => c.NotAfter).First();
            var kalan = (enYakin.NotAfter - DateTime.Now).TotalDays;
            var ad = enYakin.GetNameInfo(X509NameType.SimpleName, false);
            return kalan < 0
                ? new HazirlikServisi.Kontrol("IIS SSL sertifikası", "kritik", $"{ad} sertifikasının süresi {enYakin.NotAfter:dd.MM.yyyy} tarihinde doldu.", "Sertifikayı yenileyip IIS bağlamasını güncelleyin.")
                : kalan < 30
                    ? new HazirlikServisi.Kontrol("IIS SSL sertifikası", "uyari", $"{ad} sertifikası {enYakin.NotAfter:dd.MM.yyyy} tarihinde doluyor ({(int)kalan} gün).", "Sertifikayı süresi dolmadan yenileyin.")
                    : new HazirlikServisi.Kontrol("IIS SSL sertifikası", "tamam", $"{sertifikalar.Count} bağlı sertifika; en yakın bitiş {enYakin.NotAfter:dd.MM.yyyy}.", "");
        }
        catch (Exception ex)
        {
            return new HazirlikServisi.Kontrol("IIS SSL sertifikası", "uyari", "Sertifika bağlamaları okunamadı: " + Shared.HataCevirici.Turkce(ex), "");
        }
    }
}
