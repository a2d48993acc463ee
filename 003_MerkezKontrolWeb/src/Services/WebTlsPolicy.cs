using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Panelin sunucu API'sine (https) bağlanırken sertifika doğrulaması: geçerli zincir, ya da
/// zinciri ürünün kendi kök sertifikasına varan sertifika kabul edilir. Sunucu aynı makinede
/// (loopback) ise sertifikadaki alan adı ile adresin tutmaması yok sayılır.
/// </summary>
public static class WebTlsPolicy
{
    private static bool _yerel;

    public static void Configure(IConfiguration config)
    {
        _yerel = Uri.TryCreate(config["ServerApi:BaseUrl"], UriKind.Absolute, out var adres)
            && (adres.IsLoopback || (IPAddress.TryParse(adres.Host, out var ip) && IPAddress.IsLoopback(ip)));
    }

    public static void Apply(HttpClientHandler handler) =>
        handler.ServerCertificateCustomValidationCallback = (_, sertifika, zincir, hatalar) => Gecerli(sertifika, zincir, hatalar);

    public static void Apply(ClientWebSocketOptions secenek) =>
        secenek.RemoteCertificateValidationCallback = (_, sertifika, zincir, hatalar) =>
            Gecerli(sertifika as X509Certificate2 ?? (sertifika is null ? null : new X509Certificate2(sertifika)), zincir, hatalar);

    private static bool Gecerli(X509Certificate2? sertifika, X509Chain? zincir, SslPolicyErrors hatalar)
    {
        if (hatalar == SslPolicyErrors.None) return true;
        if (sertifika is null || hatalar.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)) return false;
        if (hatalar.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) && !_yerel) return false;
        if (!hatalar.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors)) return true;
        var kok = zincir?.ChainElements.Count > 1 ? zincir.ChainElements[^1].Certificate : null;
        return kok is not null && KokSertifikaServisi.BizimKokMu(kok);
    }
}
