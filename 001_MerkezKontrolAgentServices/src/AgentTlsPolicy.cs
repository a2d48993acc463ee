using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.Extensions.Configuration;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Agent→sunucu HTTPS/WSS baglantisi icin sertifika doğrulama politikası.
///
/// Varsayilan (config bos) = standart zincir doğrulama. Sadece `Agent:CertificateThumbprint`
/// ya da `Agent:AllowInvalidCertificate` ayarlanirsa devreye girer:
/// - thumbprint(ler) verilirse: sertifika zincirindeki (self-signed kok dahil) herhangi biri
///   eslesirse kabul (pinning).
/// - aksi: AllowInvalidCertificate=true ise her sertifika kabul.
/// </summary>
public static class AgentTlsPolicy
{
    static private string[] _pinnedThumbprints = Array.Empty<string>();
    static private bool _allowInvalid;
    // `Agent:Secret` ayarından okunur; HTTP isteklerine X-Agent-Secret başlığı olarak eklenir.
    static private string _agentSecret = "";

    static public void Configure(IConfiguration config)
    {
        _pinnedThumbprints = (config["Agent:CertificateThumbprint"] ?? "")
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Replace(" ", "").Replace(":", "").Trim().ToUpperInvariant())
            .Where(t => t.Length > 0)
            .ToArray();
        _allowInvalid = config.GetValue<bool>("Agent:AllowInvalidCertificate");
        _agentSecret = (config["Agent:Secret"] ?? "").Trim();
    }

    static public Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool>? Callback
    {
        get
        {
            if (_pinnedThumbprints.Length > 0)
                return (_, cert, chain, _) => ZincirdeEslesmeVarMi(cert, chain);

            if (_allowInvalid)
                return (_, _, _, _) => true;

            return null;
        }
    }

    static private bool ZincirdeEslesmeVarMi(X509Certificate2? cert, X509Chain? chain)
    {
        if (cert is null) return false;
        if (_pinnedThumbprints.Contains(cert.Thumbprint?.ToUpperInvariant())) return true;

        try
        {
            // CustomValidation'da Chain zaten build edilmis gelir; thumbprint eslesmesi icin
            // tum elemanlari tara (self-signed kokte pinleniyorsa leaf eslesmeyecek).
            if (chain is not null)
            {
                foreach (var element in chain.ChainElements)
                {
                    if (_pinnedThumbprints.Contains(element.Certificate.Thumbprint?.ToUpperInvariant()))
                        return true;
                }
            }
            else
            {
                using var built = new X509Chain();
                built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                built.Build(cert);
                foreach (var element in built.ChainElements)
                {
                    if (_pinnedThumbprints.Contains(element.Certificate.Thumbprint?.ToUpperInvariant()))
                        return true;
                }
            }
        }
        catch
        {
            // Zincir kurulamadiysa pin eslesmedi say.
        }

        return false;
    }

    /// <summary>HTTP handler — aktif politikanın sertifika doğrulamasını uygular.</summary>
    static public HttpClientHandler CreateHandler()
    {
        var handler = new HttpClientHandler();
        var cb = Callback;
        if (cb is not null)
        {
            handler.ServerCertificateCustomValidationCallback =
                (request, cert, chain, errors) => cb(request, cert, chain, errors);
        }
        return handler;
    }

    /// <summary>Aktif policy'e uygun HttpClient üretir (timeout + secret başlığı + sertifika doğrulama).</summary>
    static public HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var client = new HttpClient(CreateHandler());
        if (timeout is not null)
            client.Timeout = timeout.Value;
        if (_agentSecret.Length > 0)
            client.DefaultRequestHeaders.Add("X-Agent-Secret", _agentSecret);
        return client;
    }

    static public void HubTls(Microsoft.AspNetCore.Http.Connections.Client.HttpConnectionOptions options)
    {
        options.HttpMessageHandlerFactory = handler => Apply(handler);

        var callback = Callback;
        if (callback is null) return;

        // SignalR WebSocket baglantisi RemoteCertificateValidationCallback kullanır
#if NETCOREAPP
        options.WebSocketConfiguration = ws =>
        {
            ws.RemoteCertificateValidationCallback =
                (_, cert, chain, errors) =>
                    callback(null, cert as X509Certificate2 ?? (cert is not null ? new X509Certificate2(cert) : null), chain, errors);
        };
#else
        // .NET Framework'te WebSocket bu ayarı yalnız süreç geneli ServicePointManager'dan alır.
        System.Net.ServicePointManager.ServerCertificateValidationCallback =
            (_, cert, chain, errors) =>
                callback(null, cert as X509Certificate2 ?? (cert is not null ? new X509Certificate2(cert) : null), chain, errors);
#endif
    }

    static public HttpMessageHandler Apply(System.Net.Http.HttpMessageHandler handler)
    {
        if (handler is HttpClientHandler httpHandler)
        {
            var callback = Callback;
            httpHandler.ServerCertificateCustomValidationCallback =
                callback is null ? null
                : (request, cert, chain, errors) => callback(request, cert, chain, errors);
        }
        return handler;
    }
}
