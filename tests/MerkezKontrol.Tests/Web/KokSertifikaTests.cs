using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Panelin kök sertifika ucu: panel kendi Program'ıyla (HTTPS ayarı test kurulumundan).</summary>
public class KokSertifikaTests
{
    private static WebApplicationFactory<KokSertifikaServisi> Panel(params (string, string)[] ayarlar) =>
        new WebApplicationFactory<KokSertifikaServisi>().WithWebHostBuilder(b =>
        {
            foreach (var (k, v) in ayarlar) b.UseSetting(k, v);
        });

    [Fact]
    public async Task J140_KokSertifika_HttpsYokken404TalvirioKokuPkixCertOlarakVerilir()
    {
        await using (var duz = Panel(("Https:Enabled", "false")))
            Assert.Equal(HttpStatusCode.NotFound, (await duz.CreateClient().GetAsync("/kok-sertifika.cer")).StatusCode);

        // Test kökü ve onun imzaladığı sunucu sertifikası (PFX); kök zincir için kullanıcının kök deposunda.
        using var kokAnahtari = RSA.Create(2048);
        var kokIstegi = new CertificateRequest("CN=Talvirio Kok CA", kokAnahtari, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        kokIstegi.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var kok = kokIstegi.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var yaprakAnahtari = RSA.Create(2048);
        var yaprakIstegi = new CertificateRequest("CN=127.0.0.1", yaprakAnahtari, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var yaprak = yaprakIstegi.Create(kok, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
        using var anahtarli = yaprak.CopyWithPrivateKey(yaprakAnahtari);
        var pfx = Path.Combine(Directory.CreateTempSubdirectory("mk-j140-").FullName, "panel.pfx");
        await File.WriteAllBytesAsync(pfx, anahtarli.Export(X509ContentType.Pfx, "p"));

        using var depo = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        depo.Open(OpenFlags.ReadWrite);
        using var kokKopya = X509CertificateLoader.LoadCertificate(kok.RawData);
        depo.Add(kokKopya);
        try
        {
            await using var https = Panel(("Https:Enabled", "true"), ("Https:CertificatePath", pfx), ("Https:CertificatePassword", "p"));
            var yanit = await https.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") })
                .GetAsync("/kok-sertifika.cer");
            Assert.Equal("application/pkix-cert", yanit.Content.Headers.ContentType?.MediaType);
            Assert.Equal(kok.RawData, await yanit.Content.ReadAsByteArrayAsync());
        }
        finally { depo.Remove(kokKopya); }
    }
}
