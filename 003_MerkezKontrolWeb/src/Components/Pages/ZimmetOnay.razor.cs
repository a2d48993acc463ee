/*
 * Shows the approval state for the `Token` in the route and lets the recipient approve or reject
 * it. On init it fetches the state with a GET to the named "ServerApi" client and leaves `_d` null
 * if the call fails. `Yanitla` posts the decision with the reason, then reloads so the page shows
 * the server's new state.
 */
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Components.Layout;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class ZimmetOnay : ComponentBase
{
    [Inject] IHttpClientFactory HttpFabrikasi { get; set; } = null!;

    [Parameter] public string Token { get; set; } = "";

    private bool _yukleniyor = true;
    private OnayDurumu? _d;
    private string _gerekce = "";
    private string _hata = "";
    /// <summary>
    /// `_redAcik` tracks whether the rejection form is open; `_gonderiliyor` is true only while a
    /// post is in flight.
    /// </summary>
    private bool _redAcik, _gonderiliyor;

    // Sunucunun /api/Zimmet/onay yanıtının istemcideki aynası.
    private sealed class OnayDurumu
    {
        public bool Gecerli { get; set; }
        public string Mesaj { get; set; } = "";
        public string Kurum { get; set; } = "";
        public string VarlikAdi { get; set; } = "";
        public string VarlikTuru { get; set; } = "";
        public string MarkaModel { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public string KunyeNo { get; set; } = "";
        public string KisiAd { get; set; } = "";
        public string KisiBirim { get; set; } = "";
        public DateTimeOffset? TeslimTarihi { get; set; }
        public string Durum { get; set; } = "";
        public DateTimeOffset? OnayZamani { get; set; }
        public string Aciklama { get; set; } = "";
    }

    private HttpClient Istemci() => HttpFabrikasi.CreateClient("ServerApi");

    protected override async Task OnInitializedAsync() => await Yukle();

    private async Task Yukle()
    {
        try
        {
            // The token is escaped so characters such as "/" or "?" stay inside one path segment.
            _d = await Istemci().GetFromJsonAsync<OnayDurumu>("api/Zimmet/onay/" + Uri.EscapeDataString(Token));
        }
        catch
        {
            _d = null; // geçersiz / süresi dolmuş / bağlantı yok
        }
        _yukleniyor = false;
    }

    private async Task Yanitla(bool onay)
    {
        _hata = "";
        // Only rejections need a reason, counted after trimming; "  abc  " has 3 characters and is
        // refused before any request is made.
        if (!onay && _gerekce.Trim().Length < 5)
        {
            _hata = "Reddetme gerekçesini yazın (en az 5 karakter).";
            return;
        }
        _gonderiliyor = true;
        try
        {
            var r = await Istemci()
                .PostAsJsonAsync("api/Zimmet/onay/" + Uri.EscapeDataString(Token),
                                 new { onay, gerekce = _gerekce });
            var hata = await ApiYanit.HataMesaji(r);
            if (hata != null) { _hata = hata; }
            // This reload also runs when the server returned an error, so the page shows the
            // stored state, not an assumed one.
            await Yukle();
            _redAcik = false;
        }
        catch (Exception ex)
        {
            _hata = HataCevirici.Turkce(ex);
        }
        finally
        {
            _gonderiliyor = false;
        }
    }
}
