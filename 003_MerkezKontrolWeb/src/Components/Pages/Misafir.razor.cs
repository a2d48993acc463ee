/*
 * Serves the guest link page for /m/{Token}, which shows one agent's remote screen to a guest
 * holding that link. After the first render, the token is checked through Auth, the session is
 * marked ready and the page falls back to watch-only unless the "kontrol" permission is granted.
 * The KVKK approval from the person at the machine is then requested through KvkkOnay, and
 * RemoteTab is shown only once that succeeds. A one-minute timer updates the remaining minutes and
 * closes the link when time runs out. Both the user's close and the time-out close go through
 * KapatIcAsync, which stops remote control, reports the close to Auth and switches the page to a
 * closed card.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components.Layout;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Misafir bağlantı sayfası: /m/{token}
/// Token sunucuda doğrulanır; sayfa kendi token'ıyla uzak ekranı açar.
/// Kontrol izni yoksa salt izleme modunda çalışır.
/// </summary>
[Layout(typeof(MisafirLayout))]
[Route("/m/{Token}")]
[Misafir.EtkilesimliSunucuModu]
public class Misafir : ComponentBase, IDisposable
{
    [Inject] private HubConnectionService Hub { get; set; } = default!;
    [Inject] private KvkkOnayAkisi KvkkOnay { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;

    [Parameter] public string Token { get; set; } = "";

    private MisafirDurumu? _durum;
    private System.Threading.Timer? _sayac;
    private bool _yukleniyor = true;
    /// <summary>
    /// Stays true whenever the status is null or lacks the "kontrol" permission (see
    /// OnAfterRenderAsync), so RemoteTab gets SaltIzleme = true unless control is explicitly
    /// granted.
    /// </summary>
    private bool _saltIzleme = true; // güvenli varsayılan
    private int _kalanDakika;
    private bool _onayBekleniyor;
    private string _onayHatasi = "";
    private bool _kapandi;
    private string _tekKullanim = "";
    /// <summary>
    /// Set by Dispose so OnAfterRenderAsync does not start the timer if the component is torn down
    /// while it is still awaiting validation or approval.
    /// </summary>
    private bool _atildi;

    private const string SeritStili = """
        <style>
            .misafir-serit {
                display: flex; align-items: center; gap: 10px;
                padding: 10px 16px;
                background: var(--menu-zemin, var(--bg-secondary));
                border-bottom: 1px solid var(--border-color);
                font-size: .9rem;
            }
            @media (max-width: 820px), (pointer: coarse) and (max-height: 500px) {
                .misafir-serit { flex-wrap: wrap; row-gap: 6px; }
                .misafir-serit > div:last-child { margin-left: 0 !important; }
            }
        </style>
        """;

    /// <summary>
    /// Branch order matters: loading beats closed, and closed beats invalid. After a time-out,
    /// KapatIcAsync marks the status invalid but also sets _kapandi, so the "closed" card wins over
    /// the "cannot be used" card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, _durum?.MakineAdi ?? "Misafir Bağlantısı");
            t.AddContent(3, " - ");
            t.AddContent(4, "Talvirio");
        }));
        b.CloseComponent();

        if (_yukleniyor)
        {
            b.AddMarkupContent(5,
                "<div style=\"display:flex; align-items:center; justify-content:center; height:100vh;\">" +
                "<div class=\"spinner\" style=\"width:32px; height:32px; border:3px solid rgba(255,255,255,.2); " +
                "border-top-color:var(--accent); border-radius:50%; animation:spin 1s linear infinite;\"></div></div>");
        }
        else if (_kapandi)
        {
            // BilgiKarti wraps its content in a region, so its inner sequence numbers 0–16 cannot
            // clash with this method's. The two calls use distinct outer numbers, 6 and 18.
            BilgiKarti(b, 6, "✔", "Bağlantı kapatıldı", _tekKullanim,
                "Bu pencereyi kapatabilirsiniz.");
        }
        else if (_durum is not { Gecerli: true })
        {
            // Covers both a failed lookup (null status) and a status the server marked not valid;
            // the server's message is preferred when present.
            BilgiKarti(b, 18, "⏱", "Bağlantı kullanılamıyor", _durum?.Mesaj ?? "Bağlantı doğrulanamadı.",
                "Size bu bağlantıyı gönderen kişiden yeni bir bağlantı isteyin.");
        }
        else
        {
            // Üst şerit: makine adı, izin rozeti, misafir adı ve kalan süre
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "misafir-serit");

            b.OpenElement(32, "div");
            b.AddAttribute(33, "style", "display:flex; align-items:center; gap:10px; min-width:0;");
            b.AddMarkupContent(34,
                "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
                "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>");
            b.OpenElement(35, "b");
            b.AddAttribute(36, "style", "white-space:nowrap; overflow:hidden; text-overflow:ellipsis;");
            b.AddContent(37, _durum.MakineAdi);
            b.CloseElement();
            b.OpenElement(39, "span");
            b.AddAttribute(40, "class", "badge " + (_saltIzleme ? "badge-secondary" : "badge-success"));
            b.AddAttribute(41, "style", "font-size:.72rem;");
            b.AddContent(42, _saltIzleme ? "yalnızca izleme" : "kontrol açık");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(44, "div");
            b.AddAttribute(45, "style", "margin-left:auto; display:flex; align-items:center; gap:12px; font-size:.82rem;");
            b.OpenElement(46, "span");
            b.AddAttribute(47, "style", "color:var(--text-muted);");
            b.AddContent(48, "Misafir: ");
            b.AddContent(49, _durum.MisafirAdi.Length > 0 ? _durum.MisafirAdi : "—");
            b.CloseElement();
            b.OpenElement(51, "span");
            // The time turns to the danger colour at five minutes or less, including the 0 shown
            // after expiry.
            b.AddAttribute(52, "style", "color:" + (_kalanDakika <= 5 ? "var(--danger-text)" : "var(--text-secondary)") + ";");
            b.AddContent(53, KalanMetni);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();

            // İçerik: onay bekleme, onay hatası ya da uzak ekran
            b.OpenElement(54, "div");
            b.AddAttribute(55, "style", "flex:1; overflow:hidden;");
            // Content priority is waiting for approval, then the approval error with a retry, then
            // the remote screen.
            if (_onayBekleniyor)
            {
                b.OpenElement(56, "div");
                b.AddAttribute(57, "style", "display:flex; align-items:center; justify-content:center; height:100%; padding:20px;");
                b.OpenElement(58, "div");
                b.AddAttribute(59, "class", "card");
                b.AddAttribute(60, "style", "max-width:460px; text-align:center; padding:28px;");
                b.AddMarkupContent(61,
                    "<div class=\"spinner\" style=\"width:30px; height:30px; margin:0 auto 14px; border:3px solid rgba(255,255,255,.2); " +
                    "border-top-color:var(--accent); border-radius:50%; animation:spin 1s linear infinite;\"></div>");
                b.AddMarkupContent(62, "<div style=\"font-weight:700; margin-bottom:8px;\">Kullanıcı onayı bekleniyor</div>");
                b.OpenElement(63, "div");
                b.AddAttribute(64, "style", "color:var(--text-secondary); font-size:.9rem;");
                b.OpenElement(65, "b");
                b.AddContent(66, _durum.MakineAdi);
                b.CloseElement();
                b.AddContent(67, " KVKK kapsamında korunuyor. Bağlantının başlaması için " +
                                 "makinenin başındaki kişinin onaylaması gerekiyor.");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            else if (_onayHatasi.Length > 0)
            {
                b.OpenElement(68, "div");
                b.AddAttribute(69, "style", "display:flex; align-items:center; justify-content:center; height:100%; padding:20px;");
                b.OpenElement(70, "div");
                b.AddAttribute(71, "class", "card");
                b.AddAttribute(72, "style", "max-width:460px; text-align:center; padding:28px;");
                b.AddMarkupContent(73, "<div style=\"font-size:2rem; margin-bottom:10px;\">🔒</div>");
                b.AddMarkupContent(74, "<div style=\"font-weight:700; margin-bottom:8px;\">Bağlantı başlatılamadı</div>");
                b.OpenElement(75, "div");
                b.AddAttribute(76, "style", "color:var(--text-secondary); font-size:.9rem; margin-bottom:16px;");
                b.AddContent(77, _onayHatasi);
                b.CloseElement();
                b.OpenElement(79, "button");
                b.AddAttribute(80, "class", "btn btn-primary btn-sm");
                // Retry reruns the same approval request; OnayIste clears the previous error
                // before waiting again.
                b.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnayIste));
                b.AddContent(82, "Tekrar dene");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenComponent<RemoteTab>(83);
                b.AddComponentParameter(84, "AgentId", _durum.AgentId);
                b.AddComponentParameter(85, "IsVisible", true);
                b.AddComponentParameter(86, "SaltIzleme", _saltIzleme);
                // The remote tab's close request uses the "kullanici" reason; the timer uses
                // "sure". Both reach the same one-time close path.
                b.AddComponentParameter(87, "OnKapat", EventCallback.Factory.Create(this, Kapat));
                b.CloseComponent();
            }
            b.CloseElement();
        }

        // The strip styles are emitted on every branch, after the rest of the markup.
        b.AddMarkupContent(88, SeritStili);
    }

    /// <summary>
    /// Ortalanmış bilgi kartı: simge, başlık, ileti ve alt not.
    /// </summary>
    private static void BilgiKarti(RenderTreeBuilder b, int sira, string simge, string baslik, string mesaj, string not)
    {
        // The region gives the card its own sequence-number space, starting again at 0.
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex; align-items:center; justify-content:center; height:100vh; padding:20px;");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card");
        b.AddAttribute(4, "style", "max-width:460px; text-align:center; padding:28px;");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "style", "font-size:2rem; margin-bottom:10px;");
        b.AddContent(7, simge);
        b.CloseElement();
        b.OpenElement(8, "div");
        b.AddAttribute(9, "style", "font-weight:700; font-size:1.05rem; margin-bottom:8px;");
        b.AddContent(10, baslik);
        b.CloseElement();
        b.OpenElement(11, "div");
        b.AddAttribute(12, "style", "color:var(--text-secondary); font-size:.9rem; margin-bottom:16px;");
        b.AddContent(13, mesaj);
        b.CloseElement();
        b.OpenElement(14, "div");
        b.AddAttribute(15, "style", "color:var(--text-muted); font-size:.82rem;");
        b.AddContent(16, not);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Validation, approval and timer setup run once per component instance, on the first
        // render only.
        if (!firstRender) return;

        _durum = await Auth.MisafirGirisAsync(Token);
        // Called whatever the validation result, before the flags are derived.
        Auth.OturumHazirIsaretle();
        // A null status gives null != true, i.e. watch-only; only an explicit true from IzniVar
        // enables control.
        _saltIzleme = _durum?.IzniVar("kontrol") != true;
        _yukleniyor = false;
        // Computes the remaining minutes before the first real render, so the strip shows the time
        // at once instead of waiting a minute for the first timer tick.
        Kalani();
        StateHasChanged();

        // Uzak erişim ancak makinenin başındaki kişinin KVKK onayı
        // alındıktan sonra gösterilir.
        if (_durum?.Gecerli == true) await OnayIste();

        // Süre sayacı onay adımından sonra başlar.
        if (_durum?.Gecerli == true && !_atildi)
            _sayac = new System.Threading.Timer(_ => InvokeAsync(() =>
            {
                // The timer fires on a thread-pool thread, so the work is marshalled through
                // InvokeAsync onto the component's dispatcher before state is touched. The first
                // tick comes one minute after start, then one every minute.
                Kalani();
                // The close is fire-and-forget. Once _kapandi is set, later ticks skip it, and
                // KapatIcAsync also disposes this timer.
                if (_kalanDakika <= 0 && _durum != null && !_kapandi)
                    _ = KapatIcAsync("sure");
                StateHasChanged();
            }), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// KVKK onayı: makinenin başındaki kişinin kararı beklenir. Olumlu karar
    /// gelmezse hata metni gösterilir ve uzak bağlantı açılmaz.
    /// </summary>
    private async Task OnayIste()
    {
        // Only a valid status can request approval, so the retry button cannot start a request for
        // an invalid link.
        if (_durum is not { Gecerli: true }) return;
        _onayHatasi = "";
        _onayBekleniyor = true;
        StateHasChanged();
        try
        {
            // A blank guest name falls back to "Misafir"; either way " (misafir)" is appended,
            // e.g. an empty name gives "Misafir (misafir)".
            var erisen = string.IsNullOrWhiteSpace(_durum.MisafirAdi) ? "Misafir" : _durum.MisafirAdi;
            var onay = await KvkkOnay.OnayAlAsync(_durum.AgentId, erisen + " (misafir)");
            // A negative result only sets the error text, which hides RemoteTab. An exception from
            // OnayAlAsync propagates, but the finally block still clears the waiting state.
            if (!onay.Ok) _onayHatasi = onay.Mesaj;
        }
        finally
        {
            _onayBekleniyor = false;
            StateHasChanged();
        }
    }

    private Task Kapat() => KapatIcAsync("kullanici");

    /// <summary>
    /// İki tetik tek yoldan: kullanıcı ve süre sonu.
    /// Bir bağlantı yalnız BİR KEZ kapanır (kullanıcı + süre sonu yarışına ve
    /// çift tıklamaya karşı).
    /// </summary>
    private async Task KapatIcAsync(string sebep)
    {
        // Once the page is closed, later calls return immediately, so a user close followed by a
        // time-out tick does not repeat the stop and report.
        if (_kapandi) return;

        var id = _durum?.AgentId;
        if (!string.IsNullOrWhiteSpace(id))
        {
            // Failures here are swallowed so the page still reaches the closed state even if the
            // hub call fails.
            try { await Hub.StopRemoteControl(id); } catch { }
        }

        // Read before the close is reported. With no status it counts as one-time, so the stricter
        // message is shown.
        var tek = _durum?.TekKullanim ?? true;
        try { await Auth.MisafirKapatAsync(sebep); } catch { }

        // Only a time-out rewrites the status. A user close leaves _durum valid, but the closed
        // card still shows because _kapandi is checked first in rendering.
        if (sebep == "sure" && _durum is not null)
        {
            _durum.Gecerli = false;
            _durum.Mesaj = "Bu bağlantının süresi doldu.";
        }

        // Tek kullanımlık ve çok kullanımlık bağlantı için ayrı metin.
        _tekKullanim = tek
            ? "Bu bağlantı tek kullanımlıktı; adres artık geçerli değil. " +
              "Yeniden bakmanız gerekirse size bağlantıyı gönderen kişiden yeni bir bağlantı isteyin."
            : "Aynı bağlantıyı süresi dolana kadar yeniden açabilirsiniz.";

        // Stops further ticks; nulling the field keeps Dispose from acting on a timer that is
        // already disposed.
        _sayac?.Dispose();
        _sayac = null;
        _kapandi = true;
        StateHasChanged();
    }

    private void Kalani()
    {
        if (_durum is not { Gecerli: true }) { _kalanDakika = 0; return; }
        // Rounds up partial minutes: 90 seconds left gives 1.5, shown as 2; 10 seconds gives 1. A
        // past end time gives zero or a negative value, clamped to 0 below.
        _kalanDakika = (int)Math.Ceiling((_durum.Bitis - MerkezKontrol.Shared.Saat.Simdi).TotalMinutes);
        if (_kalanDakika < 0) _kalanDakika = 0;
    }

    /// <summary>
    /// 135 minutes gives "kalan süre 2 sa 15 dk", 45 gives "kalan süre 45 dk", and 0 gives "süre
    /// doldu".
    /// </summary>
    private string KalanMetni => _kalanDakika >= 60
        ? $"kalan süre {_kalanDakika / 60} sa {_kalanDakika % 60} dk"
        : _kalanDakika > 0 ? $"kalan süre {_kalanDakika} dk" : "süre doldu";

    public void Dispose()
    {
        // Flagged before disposing, so an OnAfterRenderAsync still awaiting approval will skip
        // creating a timer afterwards.
        _atildi = true;
        _sayac?.Dispose();
    }

    private sealed class EtkilesimliSunucuModuAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Applied to the page through the attribute above, this runs it as an interactive server
        /// component so the timer callbacks and click handlers reach it.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
