namespace MerkezKontrol.Web.Services;

/// <summary>
/// Sunucu API istemcisi: her çağrıda "ServerApi" adlı istemciden yeni bir HttpClient
/// (çağıran Timeout verebilir, dispose edebilir); oturum çerezi başlığa eklenir.
/// </summary>
public sealed class ServerApiClient
{
    private readonly IHttpClientFactory _fabrika;
    private readonly AuthStateService _auth;

    public ServerApiClient(IHttpClientFactory fabrika, AuthStateService auth)
    {
        _fabrika = fabrika;
        _auth = auth;
    }

    public HttpClient Create()
    {
        var c = _fabrika.CreateClient("ServerApi");
        if (!string.IsNullOrEmpty(_auth.AuthCookie))
            c.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", _auth.AuthCookie);
        if (!string.IsNullOrEmpty(_auth.IstemciAdresi))
            c.DefaultRequestHeaders.TryAddWithoutValidation("X-Istemci-Adresi", _auth.IstemciAdresi);
        return c;
    }
}
