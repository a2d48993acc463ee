/*
 * Every 10 minutes, re-applies the http.sys binding with whatever certificate the resolver
 * currently holds, so a renewed certificate replaces the old binding. When nothing has changed,
 * Bagla returns early. The first attempt runs at the first tick, not at startup.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// http.sys HTTPS sertifika bağlamasını periyodik olarak yeniler.
/// </summary>
public sealed class HttpSysSertifikaYenileyici(YayinAyari ayar, ServerCertificateResolver sertifika)
    : BackgroundService
{
    /// <summary>
    /// Static and settable, so changing it, for example to SunucuKimligi, affects the next tick.
    /// </summary>
    public static string UygulamaKimligi { get; set; } = HttpSysSertifika.PanelKimligi;

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromMinutes(10));
        try
        {
            while (await zamanlayici.WaitForNextTickAsync(durdur))
            {
                var guncel = sertifika.Current;
                // If no certificate is loaded yet, that tick is skipped.
                if (guncel is not null)
                    HttpSysSertifika.Bagla(ayar.AlanAdi, ayar.HttpsPort, guncel, UygulamaKimligi);
            }
        }
        catch (OperationCanceledException) { }
    }
}
