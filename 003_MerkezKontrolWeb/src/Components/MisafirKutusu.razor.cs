/*
 * Shows a modal for one machine that creates time-limited guest links, lists the ones already
 * opened and revokes them. The parent opens it by setting Acik; OnParametersSetAsync then loads
 * the list once per opening, and Kapat sends false back through AcikChanged. Olustur posts the
 * form choices, builds the shareable address from the returned token and reloads the list, and
 * Iptal posts a revoke and reloads the same way. Handlers and BuildRenderTree share the private
 * fields: the form inputs, the error text, the generated address and note, and the list. The
 * render reads these fields to decide which sections appear.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Bir makine için misafir (timeboxed share) bağlantıları.
/// Oluşturur, listeler, iptal eder. Link üretimi Server'da: bu kutu yalnız kullanıcının
/// seçtiğini POST'lar ve dönen bağlantının adresini kopyalar.
/// </summary>
public class MisafirKutusu : ComponentBase
{
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Each request method gets its own client from Create and disposes it through the using
    /// declaration when the method ends.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// The same id goes escaped into the list query string and unchanged into the create body.
    /// </summary>
    [Parameter, EditorRequired] public string AgentId { get; set; } = "";

    /// <summary>Kutuda görünecek makine adı — verilmezse <see cref="AgentId"/>.</summary>
    [Parameter] public string? MakineAdi { get; set; }


    /// <summary>
    /// Falls back to AgentId when MakineAdi is null, empty or only whitespace, so a value of "  "
    /// shows the agent id.
    /// </summary>
    private string Ad => string.IsNullOrWhiteSpace(MakineAdi) ? AgentId : MakineAdi;

    // — Modal durumu ——————————————————————————————

    [Parameter]
    public bool Acik { get; set; }

    /// <summary>
    /// Paired with Acik so a parent can two-way bind the open state; Kapat sets the local value
    /// first, so the modal hides on this component's next render.
    /// </summary>
    [Parameter]
    public EventCallback<bool> AcikChanged { get; set; }

    private string _misafirAdi = "";
    /// <summary>
    /// Duration in minutes sent as SureDakika; the default of 120 matches the "2 saat" option, and
    /// the select offers only 30, 60, 120, 480 and 1440.
    /// </summary>
    private int _sure = 120;
    /// <summary>
    /// Default permissions: keyboard and mouse on, file transfer and clipboard off, single use on.
    /// Only the error, address and note are reset on each opening, so these choices carry over from
    /// the previous opening.
    /// </summary>
    private bool _izinKontrol = true;
    private bool _izinDosya;
    private bool _izinPano;
    private bool _tekKullanim = true;
    /// <summary>
    /// When not empty, a red error box is drawn; it holds either translated exception text or the
    /// raw body of a failed response.
    /// </summary>
    private string _hata = "";
    /// <summary>
    /// When not empty, the result panel appears and the copy button has something to copy.
    /// </summary>
    private string _uretilenAdres = "";
    private string _uretilenNot = "";
    private List<MisafirBaglanti> _liste = new();
    /// <summary>
    /// Set once the list has been requested for the current opening; cleared whenever the modal is
    /// closed.
    /// </summary>
    private bool _yuklendi;

    /// <summary>
    /// Runs on every parameter update. If the modal is closed, it clears the flag so the next
    /// opening loads fresh data. If the list is already loaded, a parent re-render with Acik still
    /// true does not fetch again. The flag is set before the await, so another parameter update
    /// during the load also returns early.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!Acik) { _yuklendi = false; return; }
        if (_yuklendi) return;
        _yuklendi = true;
        _hata = "";
        _uretilenAdres = "";
        _uretilenNot = "";
        // The previous error, address and note are cleared before the fetch, so a reopened modal
        // starts without the last result.
        await ListeYukle();
    }

    private async Task Kapat()
    {
        Acik = false;
        await AcikChanged.InvokeAsync(false);
    }

    // — Liste ———————————————————————————————————————

    private async Task ListeYukle()
    {
        try
        {
            using var http = ApiClient.Create();
            // Case-insensitive matching lets JSON property names bind to the model regardless of
            // casing, for example "token" to Token.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // EscapeDataString keeps characters such as spaces or & in the id from breaking the
            // query string.
            var liste = await http.GetFromJsonAsync<List<MisafirBaglanti>>(
                "api/Misafir?agentId=" + Uri.EscapeDataString(AgentId), opts);
            // A null body becomes an empty list, so the render's Count check never sees null.
            _liste = liste ?? new List<MisafirBaglanti>();
        }
        catch (Exception ex)
        {
            // On failure the earlier list stays in place and only the error text changes.
            _hata = HataCevirici.Turkce(ex);
        }
        // Requests a render after the load, because the loaded list or error must appear whichever
        // caller started the load.
        StateHasChanged();
    }

    // — Oluştur —————————————————————————————————————

    private async Task Olustur()
    {
        // The note is not cleared here; it is drawn only next to a non-empty address, so clearing
        // the address hides it.
        _hata = "";
        _uretilenAdres = "";

        // The order is fixed, with ekran always first: control plus clipboard gives
        // ["ekran","kontrol","pano"].
        var izinler = new List<string> { "ekran" }; // ekranı görmeden kullanamaz
        if (_izinKontrol) izinler.Add("kontrol");
        if (_izinDosya)   izinler.Add("dosya");
        if (_izinPano)    izinler.Add("pano");

        try
        {
            using var http = ApiClient.Create();
            // The anonymous object is serialized with these property names. The input binder can
            // store null in _misafirAdi, and the ?? turns that into an empty string.
            var yanit = await http.PostAsJsonAsync("api/Misafir",
                new { AgentId, MisafirAdi = _misafirAdi ?? "", Izinler = izinler,
                      SureDakika = _sure, TekKullanim = _tekKullanim });
            // A non-success status puts the response body text in the error box as it is, and the
            // list is not reloaded.
            if (!yanit.IsSuccessStatusCode)
            {
                _hata = await yanit.Content.ReadAsStringAsync();
                return;
            }

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var olusan = await yanit.Content.ReadFromJsonAsync<MisafirBaglanti>(opts);
            // An empty or "null" body deserializes to null and is reported instead of being
            // dereferenced.
            if (olusan is null) { _hata = "Sunucu yanıtı okunamadı."; return; }

            // The app's base URI loses its trailing slash before "/m/" and the token are added. A
            // base ending in "/panel/" gives ".../panel/m/" followed by the token, with no double
            // slash.
            _uretilenAdres = Navigation.BaseUri.TrimEnd('/') + "/m/" + olusan.Token;
            // The expiry is formatted as day.month.year hour:minute. The Izinler value is shown as
            // the server sent it, followed by the reuse mode.
            _uretilenNot = olusan.Bitis.ToString("dd.MM.yyyy HH:mm") + " tarihine kadar geçerli · yetkiler: "
                         + olusan.Izinler
                         + (olusan.TekKullanim ? " · tek kullanımlık" : " · yeniden kullanılabilir");

            // The list is reloaded so the new link appears in the table under the result panel.
            await ListeYukle();
        }
        catch (Exception ex)
        {
            _hata = HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// Revokes one link by its database id and, on success, reloads the list so that row's status
    /// and button update.
    /// </summary>
    private async Task Iptal(int id)
    {
        try
        {
            using var http = ApiClient.Create();
            // A POST with no body; the id in the route is the only input.
            var yanit = await http.PostAsync($"api/Misafir/{id}/iptal", null);
            if (!yanit.IsSuccessStatusCode)
            {
                _hata = await yanit.Content.ReadAsStringAsync();
                return;
            }
            await ListeYukle();
        }
        catch (Exception ex)
        {
            _hata = HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// Copies through the page-level JavaScript function clipboardHelper.writeText, which must
    /// exist on the page.
    /// </summary>
    private async Task AdresiKopyala()
    {
        // Nothing to copy until a link has been created in this opening.
        if (_uretilenAdres.Length == 0) return;
        // Clipboard erişimi https gerektirir; http/IP'den açıldığında başarısız olabilir.
        // Hata sayfayı öldürmesin diye yutulur.
        try { await JS.InvokeVoidAsync("clipboardHelper.writeText", _uretilenAdres); }
        catch { }
        // This runs after the try block whether or not the JavaScript call succeeded.
        Bildirim.Basari("Bağlantı panoya kopyalandı.");
    }

    // — Görünüm ——————————————————————————————————————

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed, the component renders nothing at all, so no hidden markup stays in the
        // page.
        if (!Acik) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1200; display:flex; align-items:center; justify-content:center;");
        // Clicking the dimmed backdrop closes the modal the same way the Kapat button does.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card");
        builder.AddAttribute(5, "style", "width:min(640px, 94vw); max-height:88vh; overflow:auto; padding:18px;");
        // Stops clicks inside the card from bubbling to the backdrop's close handler.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddMarkupContent(7, "<div style=\"font-weight:700; margin-bottom:4px;\">Misafir bağlantısı</div>\n            ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "font-size:.82rem; color:var(--text-muted); margin-bottom:14px;");
        // AddContent HTML-encodes the machine name, while the AddMarkupContent calls around it
        // insert fixed markup as raw HTML.
        builder.AddContent(10, Ad);
        builder.AddMarkupContent(11, " &mdash; panel hesabı olmayan birine, ");
        builder.AddMarkupContent(12, "<b>yalnızca bu makine için</b>,\n                ");
        builder.AddMarkupContent(13, "<b>süreli</b> bir bağlantı verir. Süre dolunca ya da iptal edince erişim biter.\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n            ");

        // Kime + süre
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "display:flex; flex-wrap:wrap; gap:12px;");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "style", "flex:1 1 220px;");
        builder.AddMarkupContent(19, "<label class=\"form-label\">Kime (not)</label>\n                    ");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "text");
        builder.AddAttribute(22, "class", "form-input");
        builder.AddAttribute(23, "placeholder", "Destek Birimi - Deniz Hanım");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_misafirAdi));
        // The binder updates _misafirAdi on change, that is when the field is committed, not on
        // every keystroke.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (string? deger) => _misafirAdi = deger!, _misafirAdi));
        // Tells the renderer the browser changes the value attribute itself, so diffing keeps the
        // DOM and field in sync.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "style", "flex:1 1 160px;");
        builder.AddMarkupContent(29, "<label class=\"form-label\">Süre</label>\n                    ");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "form-input");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_sure));
        // The binder converts the chosen option's string into an int: picking "480" sets _sure to
        // 480.
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (int deger) => _sure = deger, _sure));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(34, "option");
        builder.AddAttribute(35, "value", "30");
        builder.AddContent(36, "30 dakika");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n                        ");
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", "60");
        builder.AddContent(40, "1 saat");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n                        ");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "120");
        builder.AddContent(44, "2 saat");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                        ");
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", "480");
        builder.AddContent(48, "8 saat");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                        ");
        builder.OpenElement(50, "option");
        builder.AddAttribute(51, "value", "1440");
        builder.AddContent(52, "24 saat");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n\n            ");

        // Yetkiler
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "style", "margin-top:14px;");
        builder.AddMarkupContent(56, "<label class=\"form-label\">Misafir ne yapabilsin?</label>\n                ");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "style", "display:flex; flex-wrap:wrap; gap:14px; font-size:.86rem;");
        // A static, checked, disabled box that mirrors the "ekran" permission Olustur always adds.
        builder.AddMarkupContent(59, "<label style=\"display:flex; align-items:center; gap:6px; color:var(--text-muted);\"><input type=\"checkbox\" checked disabled style=\"width:16px; height:16px;\"> Ekranı görsün\n                    </label>\n                    ");

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "checkbox");
        builder.AddAttribute(64, "checked", _izinKontrol);
        // For a checkbox, Blazor delivers the checked state as a bool in e.Value, so the cast
        // reads the new state directly.
        builder.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _izinKontrol = (bool)e.Value!));
        builder.AddAttribute(66, "style", "width:16px; height:16px;");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                        Klavye / fare kullansın\n                    ");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                    ");

        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "checkbox");
        builder.AddAttribute(73, "checked", _izinDosya);
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _izinDosya = (bool)e.Value!));
        builder.AddAttribute(75, "style", "width:16px; height:16px;");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n                        Dosya aktarsın\n                    ");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n                    ");

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "checkbox");
        builder.AddAttribute(82, "checked", _izinPano);
        builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _izinPano = (bool)e.Value!));
        builder.AddAttribute(84, "style", "width:16px; height:16px;");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n                        Panoyu kullansın\n                    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n                ");
        builder.AddMarkupContent(87, "<div style=\"font-size:.78rem; color:var(--text-muted); margin-top:6px;\">\n                    Makineyi yeniden başlatma, kapatma ve diğer panel işlemleri misafire <b>hiçbir durumda</b> açılmaz.\n                </div>");
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n\n            ");

        // Tek kullanım
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "style", "margin-top:14px;");
        builder.OpenElement(91, "label");
        builder.AddAttribute(92, "style", "display:flex; align-items:flex-start; gap:8px; cursor:pointer; font-size:.86rem;");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "type", "checkbox");
        builder.AddAttribute(95, "checked", _tekKullanim);
        builder.AddAttribute(96, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _tekKullanim = (bool)e.Value!));
        builder.AddAttribute(97, "style", "width:16px; height:16px; margin-top:2px;");
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                    ");
        builder.AddMarkupContent(99, "<span><b>Tek kullanımlık</b> &mdash; misafir bağlantıyı kapattığında (ya da tarayıcısını\n                        kapattığında) adres geçersiz olur.\n                        <span style=\"color:var(--text-muted);\">\n                            İşaretlemezseniz aynı adres süresi dolana kadar yeniden açılabilir.\n                        </span></span>");
        builder.CloseElement();
        builder.CloseElement();

        // Error text is rendered through AddContent, so server-supplied text is encoded, not
        // interpreted as HTML.
        if (_hata.Length > 0)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "style", "margin-top:12px; padding:8px 12px; border-radius:8px; background:var(--danger-fill); color:#fff; font-size:.82rem;");
            builder.AddContent(102, _hata);
            builder.CloseElement();
        }

        // The result panel is drawn only after a successful create in this opening.
        if (_uretilenAdres.Length > 0)
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "style", "margin-top:14px; padding:12px; border-radius:10px; background:var(--bg-hover); border:1px solid var(--border-color);");
            builder.AddMarkupContent(105, "<div style=\"font-size:.8rem; color:var(--text-muted); margin-bottom:6px;\">Bağlantı hazır &mdash; kopyalayıp gönderin:</div>\n                    ");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "class", "form-input");
            // A value-less attribute renders as a bare readonly, so the user can select and copy
            // the address but not edit it.
            builder.AddAttribute(110, "readonly");
            builder.AddAttribute(111, "value", _uretilenAdres);
            builder.AddAttribute(112, "style", "font-family:var(--font-mono); font-size:.8rem;");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n                        ");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdresiKopyala));
            builder.AddContent(117, "Kopyala");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n                    ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "style", "font-size:.78rem; color:var(--text-muted); margin-top:6px;");
            builder.AddContent(121, _uretilenNot);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The table section is left out entirely when there are no links for this machine.
        if (_liste.Count > 0)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "style", "margin-top:16px;");
            builder.AddMarkupContent(124, "<div style=\"font-weight:600; font-size:.88rem; margin-bottom:6px;\">Bu makine için açılmış bağlantılar</div>\n                    ");
            builder.OpenElement(125, "table");
            builder.AddAttribute(126, "class", "data-table");
            builder.AddAttribute(127, "data-sayfalama", "kapali");
            builder.AddMarkupContent(128, "<thead><tr><th>Kime</th><th>Yetkiler</th><th>Bitiş</th><th>Kullanım</th><th>Durum</th><th></th></tr></thead>\n                        ");
            builder.OpenElement(129, "tbody");

            // Rows use the same sequence numbers on every pass and have no key, so the renderer
            // matches rows by position.
            foreach (var baglanti in _liste)
            {
                builder.OpenElement(130, "tr");

                builder.OpenElement(131, "td");
                builder.AddAttribute(132, "style", "font-size:.8rem;");
                // An empty guest name is shown as a dash.
                builder.AddContent(133, baglanti.MisafirAdi.Length > 0 ? baglanti.MisafirAdi : "—");
                builder.CloseElement();
                builder.AddMarkupContent(134, "\n                                    ");

                builder.OpenElement(135, "td");
                builder.AddAttribute(136, "style", "font-size:.78rem;");
                builder.AddContent(137, baglanti.Izinler);
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n                                    ");

                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "style", "font-size:.78rem;");
                // The table drops the year from the expiry to keep the column short.
                builder.AddContent(141, baglanti.Bitis.ToString("dd.MM HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(142, "\n                                    ");

                builder.OpenElement(143, "td");
                builder.AddAttribute(144, "style", "font-size:.78rem;");
                // A count of 0 reads "hiç", and 3 reads "3 kez".
                builder.AddContent(145, baglanti.KullanimSayisi == 0 ? "hiç" : baglanti.KullanimSayisi + " kez");
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n                                    ");

                builder.OpenElement(147, "td");
                builder.AddAttribute(148, "style", "font-size:.76rem;");
                // Status checks run in order: revoked, then spent, then not active, then reopened
                // (Kapanma set), and otherwise open. A link that is both revoked and past its time
                // shows only "iptal edildi".
                if (baglanti.Iptal)
                    builder.AddMarkupContent(149, "<span style=\"color:var(--text-muted);\">iptal edildi</span>");
                else if (baglanti.Harcanmis)
                    builder.AddMarkupContent(150, "<span style=\"color:var(--text-muted);\">kullanıldı ve kapandı</span>");
                else if (!baglanti.Aktif)
                    builder.AddMarkupContent(151, "<span style=\"color:var(--text-muted);\">süresi doldu</span>");
                else if (baglanti.Kapanma.HasValue)
                    builder.AddMarkupContent(152, "<span style=\"color:var(--warning-text, var(--text-secondary));\">açık &middot; yeniden kullanılabilir</span>");
                else
                {
                    builder.OpenElement(153, "span");
                    builder.AddAttribute(154, "style", "color:var(--success-text, var(--text-secondary));");
                    builder.AddContent(155, baglanti.TekKullanim ? "açık · tek kullanımlık" : "açık");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n                                    ");

                builder.OpenElement(157, "td");
                builder.AddAttribute(158, "style", "text-align:right;");
                // A revoke button appears only for active rows. The foreach variable is new on
                // each iteration, so each lambda sends its own row's Id.
                if (baglanti.Aktif)
                {
                    builder.OpenElement(159, "button");
                    builder.AddAttribute(160, "class", "btn btn-secondary btn-sm");
                    builder.AddAttribute(161, "style", "font-size:.72rem; padding:2px 8px;");
                    builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Iptal(baglanti.Id)));
                    builder.AddMarkupContent(163, "İptal et");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Alt çubuk
        builder.OpenElement(164, "div");
        // The negative margins cancel the card's 18px padding, and the sticky bottom keeps the
        // footer visible while the card scrolls.
        builder.AddAttribute(165, "style", "display:flex; justify-content:flex-end; gap:8px; margin:18px -18px -18px; padding:12px 18px;\n                        position:sticky; bottom:-18px; background:var(--bg-card); border-top:1px solid var(--border-color);");
        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
        builder.AddContent(169, "Kapat");
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n                ");
        builder.OpenElement(171, "button");
        builder.AddAttribute(172, "class", "btn btn-primary btn-sm");
        // Creates with whatever the form holds at click time; each click posts a new request.
        builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Olustur));
        builder.AddMarkupContent(174, "Bağlantı oluştur");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the card and then the backdrop opened at the top of the render.
        builder.CloseElement();
        builder.CloseElement();
    }
}
