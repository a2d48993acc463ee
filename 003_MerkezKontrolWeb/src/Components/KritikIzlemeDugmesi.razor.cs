/*
 * Shows a toggle button for critical monitoring of one agent, and the minute threshold after which
 * an offline device triggers a notification. Nothing is rendered until the current state has been
 * fetched with a GET for the given AgentId. A click sends a PUT with the inverted state, and the
 * local state flips only after the response is validated. A success or error notification follows,
 * and _islemde disables the button while the request is in progress.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components;

/// <summary>Cihazı kritik olarak izleme anahtarı (cihaz detayda) + değeri.</summary>
public class KritikIzlemeDugmesi : ComponentBase
{
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    [Parameter, EditorRequired] public string AgentId { get; set; } = "";

    /// <summary>
    /// Stays false until a GET succeeds, so after an unauthorized or failed load the button never
    /// renders.
    /// </summary>
    private bool _yuklendi;
    private bool _acik;
    private int _dakika = 5;
    private bool _islemde;
    /// <summary>
    /// The last AgentId a load was started for; repeated parameter sets with the same id skip the
    /// network call.
    /// </summary>
    private string _yuklenen = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_yuklendi)
            return;
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-sm " + (_acik ? "btn-warning" : "btn-secondary"));
        builder.AddAttribute(2, "disabled", _islemde);
        builder.AddAttribute(3, "aria-pressed", _acik);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Degistir));
        builder.AddAttribute(5, "title", _acik
            ? $"Bu bilgisayar {_dakika} dakikadan uzun çevrimdışı kalırsa nöbetçiye ve tesise bildirim (e-posta / SMS) gider; geri geldiğinde de bildirilir. Kapatmak için tıklayın."
            : $"Açılırsa bu bilgisayar {_dakika} dakikadan uzun çevrimdışı kaldığında hemen bildirim gider. Sunucular ve kesintisiz çalışması gereken bilgisayarlar içindir.");
        builder.AddContent(6, _acik ? "★ Kritik izleme açık" : "☆ Kritik izleme");
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Sunucu canlı bağlantısından her bildirimde parametre yeniden verilebilir: her girdide ağa gitme.
        if (_yuklenen == AgentId || string.IsNullOrEmpty(AgentId))
            return;
        // Recorded before the await, so a failed load is not retried for the same id, and
        // re-entries during the request return early.
        _yuklenen = AgentId;
        try
        {
            var d = await ApiClient.Create().GetFromJsonAsync<Durum>($"api/Agents/{Uri.EscapeDataString(AgentId)}/kritik-izleme");
            if (d is null)
                return;
            _acik = d.Acik;
            _dakika = d.Dakika;
            _yuklendi = true;
        }
        catch
        {
            /* Yetki yoksa ya da istek başarısızsa düğme görünmez kalır */
        }
    }

    private async Task Degistir()
    {
        _islemde = true;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().PutAsJsonAsync($"api/Agents/{Uri.EscapeDataString(AgentId)}/kritik-izleme", new { acik = !_acik }));
            // Flipped only after Dogrula returns without throwing, so a failed PUT leaves the
            // displayed state as it was.
            _acik = !_acik;
            Bildirim.Basari(_acik ? $"Kritik izleme açıldı: bilgisayar {_dakika} dakikadan uzun çevrimdışı kalırsa bildirim gider." : "Kritik izleme kapatıldı.");
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _islemde = false;
        }
    }

    private sealed class Durum
    {
        public bool Acik { get; set; }
        /// <summary>
        /// Keeps 5 when the JSON has no Dakika field, matching _dakika's initial value.
        /// </summary>
        public int Dakika { get; set; } = 5;
    }
}
