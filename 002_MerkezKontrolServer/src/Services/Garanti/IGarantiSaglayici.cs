/*
 * Provider contract: name, manufacturer match, cancellable readiness check, and lookup by serial
 * number and SKU.
 */
namespace MerkezKontrol.Server.Services.Garanti;

public interface IGarantiSaglayici
{
    string Ad { get; }
    bool Taniyor(string uretici);
    Task<bool> HazirMiAsync(CancellationToken ct);
    Task<GarantiSonuc> SorgulaAsync(string seriNo, string sku, CancellationToken ct);
}
