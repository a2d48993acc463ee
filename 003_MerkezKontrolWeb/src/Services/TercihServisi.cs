/*
 * Loads the signed-in account's font size and theme from the server and applies them in the
 * browser through JS. Saving goes the other way: it reads the values from the browser, serializes
 * them and sends a PUT only when the text differs from the last string known to match the server.
 * _sonYazilan is shared by both methods.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Services;

// Yazi boyutu + tema tercihi, hesap bazinda sunucuda tutulur (api/Tercih).
// Akis: giriste sunucudan oku → tarayiciya uygula (mkTercihUygula);
// kaydederken tarayicidan oku (mkTercihOku) → degistiyse sunucuya yaz.
// Misafir ve giris yapmamis kullanicilar icin hicbir sey yapilmaz.
public sealed class TercihServisi
{
    private readonly ServerApiClient _api;
    private readonly AuthStateService _auth;
    private readonly IJSRuntime _js;
    private readonly ILogger<TercihServisi> _logger;
    /// <summary>
    /// Last preference JSON known to match the server; it is set only after a successful load or a
    /// successful PUT.
    /// </summary>
    private string _sonYazilan = "";

    public TercihServisi(ServerApiClient api, AuthStateService auth, IJSRuntime js,
        ILogger<TercihServisi> logger)
    {
        _api = api;
        _auth = auth;
        _js = js;
        _logger = logger;
    }

    public async Task YukleVeUygulaAsync()
    {
        // Guests and signed-out users return before any HTTP or JS call.
        if (_auth.MisafirMi || !_auth.IsAuthenticated) return;
        try
        {
            var api = _api.Create();
            var dto = await api.GetFromJsonAsync<TercihDto>("api/Tercih");
            var ham = dto?.Tercihler ?? "";
            // An empty stored value leaves both the browser and _sonYazilan unchanged.
            if (string.IsNullOrWhiteSpace(ham)) return;
            var t = JsonSerializer.Deserialize<Tercih>(ham);
            if (t is null) return;
            // This is set before the JS call, so it still holds the server value if applying
            // fails.
            _sonYazilan = ham;
            await _js.InvokeVoidAsync("mkTercihUygula", t.yaziBoyutu, t.tema);
        }
        catch (Exception ex)
        {
            // Any HTTP, JSON or JS failure is logged at debug level and swallowed.
            _logger.LogDebug(ex, "[TERCIH] Okunamadi");
        }
    }

    public async Task<bool> KaydetAsync()
    {
        if (_auth.MisafirMi || !_auth.IsAuthenticated) return false;
        try
        {
            var t = await _js.InvokeAsync<Tercih>("mkTercihOku");
            var ham = JsonSerializer.Serialize(t);
            // The comparison is on exact text, so any difference in formatting counts as a change;
            // equal text returns true without a request.
            if (ham == _sonYazilan) return true;
            var api = _api.Create();
            var yanit = await api.PutAsJsonAsync("api/Tercih", new { Tercihler = ham });
            // On failure _sonYazilan stays unchanged, so the next save tries again.
            if (!yanit.IsSuccessStatusCode) return false;
            _sonYazilan = ham;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[TERCIH] Yazilamadi");
            return false;
        }
    }

    private sealed class TercihDto
    {
        public string Tercihler { get; set; } = "";
    }

    /// <summary>
    /// The lowercase property names have to match the JSON keys, because default System.Text.Json
    /// matching is case-sensitive.
    /// </summary>
    private sealed class Tercih
    {
        public string? yaziBoyutu { get; set; }
        public string? tema { get; set; }
    }
}
