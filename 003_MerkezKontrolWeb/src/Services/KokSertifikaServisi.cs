/*
 * Finds the root CA of the HTTPS server certificate so its raw bytes and thumbprint can be handed
 * out. The lookup runs lazily once, on first access to any property, and its result, including
 * null, is kept for the lifetime of the service.
 */
using System.Security.Cryptography.X509Certificates;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Web.Services;

public sealed class KokSertifikaServisi
{
    private readonly IConfiguration _config;
    private readonly Lazy<X509Certificate2?> _kok;

    public KokSertifikaServisi(IConfiguration config)
    {
        _config = config;
        _kok = new Lazy<X509Certificate2?>(Bul);
    }

    public bool Var => _kok.Value is not null;
    public byte[]? CerBaytlari => _kok.Value?.RawData;
    public string ParmakIzi => _kok.Value?.Thumbprint ?? "";

    internal static bool BizimKokMu(X509Certificate2 kok) =>
        kok.Subject.Contains("Talvirio Kok CA", StringComparison.OrdinalIgnoreCase)
        || kok.Subject.Contains("MerkezKontrol Kok CA", StringComparison.OrdinalIgnoreCase);

    private X509Certificate2? Bul()
    {
        try
        {
            if (!_config.GetValue<bool>("Https:Enabled")) return null;
            var yanit = new ServerCertificateResolver(_config);
            var yaprak = yanit.Current;
            if (yaprak is null) return null;

            using var zincir = new X509Chain();
            // Revocation is not checked and all verification flags are set to be ignored, so Build
            // still yields the chain for self-issued or untrusted roots.
            zincir.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            zincir.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            zincir.Build(yaprak);
            // With a single element the leaf itself is last, so there is no separate root to
            // return.
            if (zincir.ChainElements.Count < 2) return null;
            var kok = zincir.ChainElements[^1].Certificate;
            // Yalnız aracımızın kendi kökü dağıtılır; başka bir sertifikanın
            // kökü agentlara dağıtılmaz.
            return BizimKokMu(kok) ? new X509Certificate2(kok.RawData) : null;
        }
        catch
        {
            return null;
        }
    }
}
