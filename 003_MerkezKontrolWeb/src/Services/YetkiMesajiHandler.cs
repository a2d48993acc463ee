using System.Net;
using System.Text.Json;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// "ServerApi" zincirindeki ara katman: istekte çerez yoksa devrenin oturum çerezini ekler;
/// 403 yanıtındaki gereken yetkileri devrenin <see cref="YetkiEksikleri"/> listesine yazar.
/// </summary>
public sealed class YetkiMesajiHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct)
    {
        var servisler = DevreIzleyici.Gecerli;
        if (!istek.Headers.Contains("Cookie")
            && servisler?.GetService<AuthStateService>()?.AuthCookie is { Length: > 0 } cerez)
            istek.Headers.TryAddWithoutValidation("Cookie", cerez);

        var yanit = await base.SendAsync(istek, ct);
        if (yanit.StatusCode == HttpStatusCode.Forbidden && servisler?.GetService<YetkiEksikleri>() is { } eksikler)
        {
            try
            {
                // Tampona alınır; çağıran gövdeyi yine okuyabilir.
                await yanit.Content.LoadIntoBufferAsync(ct);
                using var belge = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
                if (belge.RootElement.ValueKind == JsonValueKind.Object
                    && belge.RootElement.TryGetProperty("requiredPermissions", out var liste)
                    && liste.ValueKind == JsonValueKind.Array)
                    eksikler.Ekle(liste.EnumerateArray().Select(e => e.GetString() ?? ""));
            }
            catch { }
        }
        return yanit;
    }
}
