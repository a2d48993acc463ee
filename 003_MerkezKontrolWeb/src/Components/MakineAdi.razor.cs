using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Makine adı + (adres kaydı varsa) yanına IP. Tıklanabilir bağlamda ve yetki
/// varsa tıklanınca o makinenin detayını açar; aksi halde salt etikettir.
/// </summary>
public class MakineAdi : ComponentBase
{
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private RemoteSessionService Oturumlar { get; set; } = null!;
    [Inject] private MakineAdresleri Adresler { get; set; } = null!;

    [Parameter] public string? Ad { get; set; }

    /// <summary>Varsa etiket tıklanabilir olur ve o makinenin detayını sekmede açar.</summary>
    [Parameter] public string? AgentId { get; set; }

    /// <summary>false iken ad/IP salt metin olarak gösterilir.</summary>
    [Parameter] public bool Tiklanabilir { get; set; } = true;

    /// <summary>
    /// Clickable only when the caller allows it, an id exists and the user has agents.view;
    /// otherwise the label is a plain span.
    /// </summary>
    private bool TiklanabilirMi => Tiklanabilir && !string.IsNullOrWhiteSpace(AgentId) && Auth.HasPermission("agents.view");

    private string _ip = "";
    private string? _sonAd;
    private string? _sonId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (TiklanabilirMi)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "mk-makine mk-makine-link");
            builder.AddAttribute(3, "title", "Makine detayını sekmede aç");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetayAc));
            // Stops the click from reaching a surrounding clickable row or card, so only the
            // detail view opens.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddContent(6, Govde);
            builder.CloseElement();
            return;
        }
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mk-makine");
        builder.AddContent(9, Govde);
        builder.CloseElement();
    }

    private RenderFragment Govde => builder2 =>
    {
        builder2.OpenElement(0, "span");
        builder2.AddAttribute(1, "class", "mk-makine-ad");
        builder2.AddContent(2, string.IsNullOrWhiteSpace(Ad) ? "-" : Ad);
        builder2.CloseElement();
        // The IP span is left out entirely when no address is known, rather than rendering an
        // empty element.
        if (!string.IsNullOrEmpty(_ip))
        {
            builder2.OpenElement(3, "span");
            builder2.AddAttribute(4, "class", "mk-makine-ip");
            builder2.AddContent(5, _ip);
            builder2.CloseElement();
        }
    };

    /// <summary>O makinenin detayını açar. Ad yoksa başlık olarak kimliğin kendisi kullanılır.</summary>
    private void DetayAc() => Oturumlar.DetayAc(AgentId!, string.IsNullOrWhiteSpace(Ad) ? AgentId! : Ad!);

    /// <summary>Ad ya da kimlik değiştiğinde IP'yi günceller: adresler hazırsa senkron, değilse ağ üzerinden çözer.</summary>
    protected override async Task OnParametersSetAsync()
    {
        // Parameters can be reapplied without changes; comparing both values avoids a repeated
        // lookup.
        if (Ad == _sonAd && AgentId == _sonId)
            return;
        _sonAd = Ad;
        _sonId = AgentId;
        if (Adresler.Hazir)
        {
            // Adresler önbellekte: beklemeden senkron doldur.
            _ip = Adresler.IpHazir(AgentId, Ad);
            return;
        }
        // Bekleme sırasında parametreler değiştiyse eski yanıt yazılmaz.
        var ad = Ad;
        var id = AgentId;
        var yanit = await Adresler.CozAsync(id, ad);
        // If Ad or AgentId changed during CozAsync, the newer call owns _ip and this stale reply
        // is discarded.
        if (ad == _sonAd && id == _sonId)
            _ip = yanit;
    }
}
