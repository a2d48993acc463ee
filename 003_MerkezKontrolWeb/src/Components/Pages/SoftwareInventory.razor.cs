/*
 * Renders the software inventory page with three views (a per-software summary, a per-machine
 * detail list and recent install/remove changes), all built by hand through a RenderTreeBuilder.
 * After the first render, Refresh pulls the summary and detail lists once, strips control
 * characters from their text and hands them to ApplyFilter. ApplyFilter narrows them by the search
 * text in memory and asks for a re-render. The change list is instead fetched from its own
 * endpoint, with the search passed to the server, each time the change view is chosen or the
 * search changes while it is open (GorunumDegisti) or the day range changes
 * (DegisiklikGunDegisti). The view select and the search box both go through GorunumDegisti, which
 * picks between those two paths. Expanded summary rows list machines taken from the unfiltered
 * detail list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages
{
    /// <summary>
    /// The route and render mode together make this a routable page whose click and change handlers
    /// run over an interactive server connection; the render mode comes from the nested attribute
    /// class at the end of the class.
    /// </summary>
    [Route("/software-inventory")]
    [SoftwareInventory.InteractiveServerRenderModeAttribute]
    public class SoftwareInventory : ComponentBase
    {
        /// <summary>
        /// Auth gates everything below the page title, Adresler is consulted only by the detail
        /// search, and ApiClient creates the HttpClient for every request.
        /// </summary>
        [Inject] private AuthStateService Auth { get; set; } = null!;
        [Inject] private MerkezKontrol.Web.Services.MakineAdresleri Adresler { get; set; } = null!;
        [Inject] private ServerApiClient ApiClient { get; set; } = null!;

        // Son envanter-arası yazılım değişiklikleri
        private List<DegisiklikDto> _degisiklikler = new();
        /// <summary>
        /// Day window sent as gun to the changes endpoint; the default of 30 matches one of the
        /// three options (7, 30, 90) offered in the change view.
        /// </summary>
        private int _degisiklikGun = 30;

        /// <summary>
        /// The unfiltered lists as last loaded by Refresh; each refresh replaces them rather than
        /// merging, and a failed request leaves its list empty.
        /// </summary>
        private List<SummaryDto> _summary = new();
        private List<DetailDto> _details = new();
        /// <summary>
        /// What the tables show; with an empty search these point at the same list instances as
        /// _summary and _details rather than copies.
        /// </summary>
        private List<SummaryDto> _filteredSummary = new();
        private List<DetailDto> _filteredDetails = new();

        /// <summary>
        /// Chooses which builder runs below the toolbar; anything other than "degisiklik" or
        /// "summary" renders the detail view.
        /// </summary>
        private string _viewMode = "summary"; // "summary" | "detail" | "degisiklik"
        /// <summary>
        /// One search text shared by all three views: matched in memory for summary and detail,
        /// sent to the server for changes.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Empty means no summary row is expanded; since it holds a single key, at most one row is
        /// open at a time.
        /// </summary>
        private string _expandedSw = ""; // "Name||Version"

        /// <summary>
        /// Sequence numbers passed to the builder are what Blazor's diffing uses to match frames
        /// between renders, so each must stay a fixed literal for its call site.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "Yazılım Envanteri - ");
                title.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Without the permission only the title and this message render; the return skips the
            // toolbar and every view.
            if (!Auth.HasPermission("agents.view"))
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            // Sayfa başlığı ve araç çubuğu
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "me-page-title");
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"2\"></rect><path d=\"M9 9h6v6H9z\"></path><path d=\"M9 1v3M15 1v3M9 20v3M15 20v3M1 9h3M1 15h3M20 9h3M20 15h3\"></path></svg>\n            Yazılım Envanteri\n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
            {
                not.AddMarkupContent(13,
                    "\n                Bilgisayarlarda kurulu yazılımların özeti ve ayrıntılı listesi.<br>\n                " +
                    "<b>Son değişiklikler</b>, iki envanter arasında kurulan ve kaldırılan yazılımları gösterir. İzleme listesindeki bir\n                yazılım kurulursa e-posta ile bildirilir; liste " +
                    "<b>Ayarlar</b>'daki Yazılım Değişiklik Takibi kartından yönetilir.\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "display:flex; gap:8px; flex-wrap:wrap;");

            builder.OpenElement(16, "select");
            builder.AddAttribute(17, "class", "form-input");
            builder.AddAttribute(18, "style", "width:160px; font-size:.82rem; padding:5px 8px;");
            builder.AddAttribute(19, "value", BindConverter.FormatValue(_viewMode));
            // CreateBinder converts the chosen option to a string; _viewMode is set before
            // GorunumDegisti runs because that method reads it to pick the load path.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this,
                new Func<string, Task>(async deger =>
                {
                    _viewMode = deger;
                    await GorunumDegisti();
                }), _viewMode));
            // Tells the renderer that this onchange updates the element's value attribute, so the
            // select stays in sync with _viewMode across re-renders.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", "summary");
            builder.AddContent(23, "Özet");
            builder.CloseElement();
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", "detail");
            builder.AddContent(26, "Detay");
            builder.CloseElement();
            builder.OpenElement(27, "option");
            builder.AddAttribute(28, "value", "degisiklik");
            builder.AddContent(29, "Son Değişiklikler");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "type", "text");
            builder.AddAttribute(32, "class", "form-input liste-arama");
            builder.AddAttribute(33, "placeholder", "Yazılım, bilgisayar veya IP ara...");
            builder.AddAttribute(34, "value", BindConverter.FormatValue(_search));
            // A text input fires onchange on blur or Enter, not per keystroke; the handler re-runs
            // whichever load path the current view uses.
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this,
                new Func<string, Task>(async deger =>
                {
                    _search = deger;
                    await GorunumDegisti();
                }), _search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "btn btn-sm btn-secondary");
            // Refresh reloads summary and detail only; the EventCallback re-renders the component
            // once it completes.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddContent(39, "Yenile");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Each branch returns, so exactly one view builder runs.
            if (_viewMode == "degisiklik")
            {
                BuildDegisiklikler(builder);
                return;
            }

            if (_viewMode == "summary")
            {
                BuildSummary(builder);
                return;
            }

            BuildDetails(builder);
        }

        private void BuildDegisiklikler(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:0;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-header");
            builder.AddAttribute(5, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(6, "h3");
            builder.AddAttribute(7, "class", "card-title");
            builder.AddContent(8, "Son değişiklikler (");
            // Number of rows the server returned for the current day window and search; this list
            // is not filtered again on the client.
            builder.AddContent(9, _degisiklikler.Count);
            builder.AddContent(10, " kayıt)");
            builder.CloseElement();

            builder.OpenElement(11, "select");
            builder.AddAttribute(12, "class", "form-input");
            builder.AddAttribute(13, "style", "width:150px; font-size:.82rem; padding:5px 8px;");
            // Shows the current day count as selected; DegisiklikGunDegisti parses the chosen
            // option text back into _degisiklikGun.
            builder.AddAttribute(14, "value", _degisiklikGun);
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DegisiklikGunDegisti));
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", "7");
            builder.AddContent(18, "Son 7 gün");
            builder.CloseElement();
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", "30");
            builder.AddContent(21, "Son 30 gün");
            builder.CloseElement();
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", "90");
            builder.AddContent(24, "Son 90 gün");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Both an empty result and a failed request leave the list empty, so both end up
            // showing this message.
            if (_degisiklikler.Count == 0)
            {
                builder.AddMarkupContent(25, "<div style=\"text-align:center; padding:30px; color:var(--text-muted); font-size:.85rem;\">\n                Bu dönemde kayıtlı değişiklik yok. Takip Ayarlar → Yazılım Değişiklik Takibi\n                bölümünden açılır; kayıtlar ajanlar envanter gönderdikçe birikir.\n            </div>");
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "style", "overflow:auto; max-height:70vh;");
                builder.OpenElement(28, "table");
                builder.AddAttribute(29, "class", "data-table");
                builder.AddAttribute(30, "style", "font-size:.8rem;");
                builder.AddMarkupContent(31, "<thead style=\"position:sticky; top:0; background:var(--bg-primary); z-index:1;\"><tr><th>TARİH</th><th>BİLGİSAYAR</th><th>YAZILIM</th><th>SÜRÜM</th><th>İŞLEM</th></tr></thead>");
                builder.OpenElement(32, "tbody");
                foreach (var kayit in _degisiklikler)
                {
                    builder.OpenElement(33, "tr");

                    builder.OpenElement(34, "td");
                    builder.AddAttribute(35, "style", "white-space:nowrap;");
                    builder.AddContent(36, Saat.Bicim(kayit.CreatedAt));
                    builder.CloseElement();

                    builder.OpenElement(37, "td");
                    builder.OpenComponent<MakineAdi>(38);
                    builder.AddComponentParameter(39, "Ad", kayit.MachineName);
                    builder.AddComponentParameter(40, "AgentId", kayit.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(41, "td");
                    builder.AddContent(42, kayit.YazilimAdi);
                    builder.CloseElement();

                    builder.OpenElement(43, "td");
                    builder.AddAttribute(44, "style", "color:var(--text-muted);");
                    builder.AddContent(45, kayit.Surum);
                    builder.CloseElement();

                    builder.OpenElement(46, "td");
                    // Only the exact lowercase value "kuruldu" gets the installed badge; every
                    // other value, including empty, is shown as removed.
                    if (kayit.Islem == "kuruldu")
                        builder.AddMarkupContent(47, "<span class=\"badge badge-warning\">Kuruldu</span>");
                    else
                        builder.AddMarkupContent(48, "<span class=\"badge badge-secondary\">Kaldırıldı</span>");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void BuildSummary(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:0;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-header");
            builder.OpenElement(5, "h3");
            builder.AddAttribute(6, "class", "card-title");
            builder.AddContent(7, "Yazılım Özeti (");
            builder.AddContent(8, _filteredSummary.Count);
            builder.AddContent(9, " yazılım)");
            builder.CloseElement();
            builder.CloseElement();

            if (_filteredSummary.Count == 0)
            {
                builder.AddMarkupContent(10, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Envanter verisi yok.</div>");
            }
            else
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "style", "overflow:auto; max-height:70vh;");
                builder.OpenElement(13, "table");
                builder.AddAttribute(14, "class", "data-table");
                builder.AddAttribute(15, "style", "font-size:.8rem;");
                builder.AddMarkupContent(16, "<thead style=\"position:sticky; top:0; background:var(--bg-primary); z-index:1;\"><tr><th style=\"padding:6px 10px;\">Yazılım Adı</th>\n                    <th style=\"padding:6px 10px;\">Versiyon</th>\n                    <th style=\"padding:6px 10px;\">Yayıncı</th>\n                    <th style=\"padding:6px 10px; text-align:center; width:80px;\">Adet</th></tr></thead>");
                builder.OpenElement(17, "tbody");
                foreach (var sw in _filteredSummary)
                {
                    // Compares against the same "Name||Version" key ToggleExpand builds; for Name
                    // "A" and Version "1.0" the key is "A||1.0".
                    bool acik = _expandedSw == sw.Name + "||" + sw.Version;

                    builder.OpenElement(18, "tr");
                    builder.AddAttribute(19, "style", "cursor:pointer; " + (acik ? "background:var(--bg-secondary);" : ""));
                    // The lambda captures this row's sw, so each row toggles its own key, and the
                    // EventCallback re-renders after the click.
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(sw)));

                    builder.OpenElement(21, "td");
                    builder.AddAttribute(22, "style", "padding:4px 10px; font-weight:500;");
                    builder.AddContent(23, sw.Name);
                    builder.CloseElement();

                    builder.OpenElement(24, "td");
                    builder.AddAttribute(25, "style", "padding:4px 10px;");
                    builder.AddContent(26, sw.Version);
                    builder.CloseElement();

                    builder.OpenElement(27, "td");
                    builder.AddAttribute(28, "style", "padding:4px 10px; color:var(--text-muted);");
                    builder.AddContent(29, sw.Publisher);
                    builder.CloseElement();

                    builder.OpenElement(30, "td");
                    builder.AddAttribute(31, "style", "padding:4px 10px; text-align:center;");
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", "badge");
                    builder.AddAttribute(34, "style", "font-size:.72rem; min-width:28px;");
                    builder.AddContent(35, sw.Count);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    // The expanded row is emitted directly after its summary row and spans all
                    // four columns.
                    if (acik)
                    {
                        builder.OpenElement(36, "tr");
                        builder.OpenElement(37, "td");
                        builder.AddAttribute(38, "colspan", "4");
                        builder.AddAttribute(39, "style", "padding:0; border-top:none;");
                        builder.OpenElement(40, "div");
                        builder.AddAttribute(41, "style", "background:var(--bg-secondary); padding:8px 16px 8px 28px; border-top:1px solid var(--border-color);");
                        builder.AddMarkupContent(42, "<div style=\"font-size:.72rem; color:var(--text-muted); margin-bottom:4px; font-weight:600;\">Yüklü Bilgisayarlar:</div>");
                        builder.OpenElement(43, "div");
                        builder.AddAttribute(44, "style", "display:flex; flex-wrap:wrap; gap:4px;");
                        // Machines come from the unfiltered detail list, so a search that hides
                        // detail rows does not shorten this list.
                        foreach (var makine in GetMachinesForSoftware(sw.Name, sw.Version))
                        {
                            builder.OpenElement(45, "span");
                            builder.AddAttribute(46, "style", "font-size:.72rem; padding:2px 8px; background:var(--bg-primary); border:1px solid var(--border-color); border-radius:4px;");
                            builder.AddContent(47, makine);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void BuildDetails(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:0;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-header");
            builder.OpenElement(5, "h3");
            builder.AddAttribute(6, "class", "card-title");
            builder.AddContent(7, "Detaylı Yazılım Listesi (");
            // Counts detail rows that passed the current filter, not distinct software titles.
            builder.AddContent(8, _filteredDetails.Count);
            builder.AddContent(9, " kayıt)");
            builder.CloseElement();
            builder.CloseElement();

            if (_filteredDetails.Count == 0)
            {
                builder.AddMarkupContent(10, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Kayıt yok.</div>");
            }
            else
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "style", "overflow:auto; max-height:70vh;");
                builder.OpenElement(13, "table");
                builder.AddAttribute(14, "class", "data-table");
                builder.AddAttribute(15, "style", "font-size:.8rem;");
                builder.AddMarkupContent(16, "<thead style=\"position:sticky; top:0; background:var(--bg-primary); z-index:1;\"><tr><th style=\"padding:6px 10px;\">Bilgisayar</th>\n                    <th style=\"padding:6px 10px;\">Yazılım Adı</th>\n                    <th style=\"padding:6px 10px;\">Versiyon</th>\n                    <th style=\"padding:6px 10px;\">Yayıncı</th>\n                    <th style=\"padding:6px 10px;\">Kurulum</th></tr></thead>");
                builder.OpenElement(17, "tbody");
                foreach (var d in _filteredDetails)
                {
                    builder.OpenElement(18, "tr");

                    builder.OpenElement(19, "td");
                    builder.AddAttribute(20, "style", "padding:4px 10px; font-weight:500;");
                    // MakineAdi receives both the display name and the agent id, the same pair the
                    // change view passes.
                    builder.OpenComponent<MakineAdi>(21);
                    builder.AddComponentParameter(22, "Ad", d.MachineName);
                    builder.AddComponentParameter(23, "AgentId", d.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(24, "td");
                    builder.AddAttribute(25, "style", "padding:4px 10px;");
                    builder.AddContent(26, d.Name);
                    builder.CloseElement();

                    builder.OpenElement(27, "td");
                    builder.AddAttribute(28, "style", "padding:4px 10px;");
                    builder.AddContent(29, d.Version);
                    builder.CloseElement();

                    builder.OpenElement(30, "td");
                    builder.AddAttribute(31, "style", "padding:4px 10px; color:var(--text-muted);");
                    builder.AddContent(32, d.Publisher);
                    builder.CloseElement();

                    builder.OpenElement(33, "td");
                    builder.AddAttribute(34, "style", "padding:4px 10px;");
                    // InstallDate is shown as the raw string received; no date parsing happens.
                    builder.AddContent(35, d.InstallDate);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Görünüm moduna göre içerik yükler: değişiklikler kendi endpoint'inden,
        // özet/detay zaten toplu yüklenip süzülür.
        private async Task GorunumDegisti()
        {
            // The change view depends on the search and day window on the server side, so it
            // reloads; the other views only re-filter data already in memory, and ApplyFilter
            // re-renders on its own.
            if (_viewMode == "degisiklik") await DegisiklikleriYukle();
            else ApplyFilter();
        }

        private async Task DegisiklikGunDegisti(ChangeEventArgs e)
        {
            // Non-numeric or missing values fall back to 30: "90" gives 90, an empty value gives
            // 30.
            _degisiklikGun = int.TryParse(e.Value?.ToString(), out var g) ? g : 30;
            await DegisiklikleriYukle();
        }

        private async Task DegisiklikleriYukle()
        {
            try
            {
                var http = ApiClient.Create();
                // With _search "a b" and 30 days the request becomes
                // api/Agents/yazilim-degisiklikleri?gun=30&ara=a%20b; a blank or whitespace search
                // omits ara entirely.
                var ara = string.IsNullOrWhiteSpace(_search) ? "" : "&ara=" + Uri.EscapeDataString(_search);
                // GetFromJsonAsync uses web JSON defaults, which match property names
                // case-insensitively, so no options are needed here unlike in Refresh.
                var data = await http.GetFromJsonAsync<List<DegisiklikDto>>($"api/Agents/yazilim-degisiklikleri?gun={_degisiklikGun}{ara}");
                // A JSON null body becomes an empty list so rendering never meets null; any
                // exception from the request or parsing also yields an empty list.
                _degisiklikler = data ?? new();
            }
            catch { _degisiklikler = new(); }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Loading after the first render means the page first shows empty tables; the
            // StateHasChanged in ApplyFilter at the end of Refresh is what then shows the data.
            if (firstRender)
            {
                await Refresh();
            }
        }

        private async Task Refresh()
        {
            var http = ApiClient.Create();
            // Case-insensitive matching lets camelCase keys from the API fill the PascalCase DTO
            // properties.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            try
            {
                // Each request has its own try, so a failing summary call does not prevent the
                // detail call.
                var json1 = await http.GetStringAsync("api/SoftwareInventory/summary");
                _summary = JsonSerializer.Deserialize<List<SummaryDto>>(json1, opts) ?? new();
                // Both lists pass through the same Sanitize, so the name and version equality in
                // GetMachinesForSoftware compares cleaned values on both sides.
                foreach (var s in _summary) { s.Name = Sanitize(s.Name); s.Version = Sanitize(s.Version); s.Publisher = Sanitize(s.Publisher); }
            }
            catch { _summary = new(); }

            try
            {
                var json2 = await http.GetStringAsync("api/SoftwareInventory");
                _details = JsonSerializer.Deserialize<List<DetailDto>>(json2, opts) ?? new();
                foreach (var d in _details) { d.Name = Sanitize(d.Name); d.Version = Sanitize(d.Version); d.Publisher = Sanitize(d.Publisher); }
            }
            catch { _details = new(); }

            // Runs even when both requests failed, so the tables re-render empty rather than
            // keeping earlier data.
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // A blank or whitespace-only search shows everything without copying the lists.
            if (string.IsNullOrWhiteSpace(_search))
            {
                _filteredSummary = _summary;
                _filteredDetails = _details;
            }
            else
            {
                // Summary rows match on name or publisher only, so a machine name finds nothing
                // here but can still match in the detail view.
                _filteredSummary = _summary.Where(s =>
                    AramaMetni.Icerir(s.Name, _search) ||
                    AramaMetni.Icerir(s.Publisher, _search)
                ).ToList();

                // Detail rows also match on machine name, and Adresler.Eslesir receives the agent
                // id, machine name and search text as one more way to match.
                _filteredDetails = _details.Where(d =>
                    AramaMetni.Icerir(d.Name, _search) ||
                    AramaMetni.Icerir(d.Publisher, _search) ||
                    AramaMetni.Icerir(d.MachineName, _search) ||
                    Adresler.Eslesir(d.AgentId, d.MachineName, _search)
                ).ToList();
            }
            // Needed because ApplyFilter is also reached from OnAfterRenderAsync, where nothing
            // else would trigger a re-render.
            StateHasChanged();
        }

        private void ToggleExpand(SummaryDto sw)
        {
            var key = sw.Name + "||" + sw.Version;
            // Clicking the open row collapses it; clicking another row replaces the key, which
            // closes the previous one.
            _expandedSw = _expandedSw == key ? "" : key;
        }

        private List<string> GetMachinesForSoftware(string name, string version)
        {
            // Requires exact, case-sensitive matches on both name and version; duplicate machine
            // names collapse and the rest sort with the default string comparer, so rows B, A, A
            // give A, B.
            return _details
                .Where(d => d.Name == name && d.Version == version)
                .Select(d => d.MachineName)
                .Distinct()
                .OrderBy(m => m)
                .ToList();
        }

        // Windows uninstall registry kayıtlarında kontrol karakterleri görünebilir;
        // raporda gösterilmeden önce metni sadeleştirir.
        private static string Sanitize(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            return new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        }

        /// <summary>
        /// Summary row from api/SoftwareInventory/summary; Count is shown as received in the badge
        /// and is never recomputed from the details.
        /// </summary>
        private sealed class SummaryDto
        {
            public string Name { get; set; } = "";
            public string Version { get; set; } = "";
            public string Publisher { get; set; } = "";
            public int Count { get; set; }
        }

        /// <summary>
        /// One install or removal event from the changes endpoint; Islem selects the badge and
        /// CreatedAt is passed to Saat.Bicim for display.
        /// </summary>
        private sealed class DegisiklikDto
        {
            public string AgentId { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string YazilimAdi { get; set; } = "";
            public string Surum { get; set; } = "";
            public string Islem { get; set; } = "";
            public DateTimeOffset CreatedAt { get; set; }
        }

        /// <summary>
        /// One row from api/SoftwareInventory; Name, Version and Publisher are sanitized on load,
        /// while AgentId, MachineName and InstallDate are used as received.
        /// </summary>
        private sealed class DetailDto
        {
            public string AgentId { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string Name { get; set; } = "";
            public string Version { get; set; } = "";
            public string Publisher { get; set; } = "";
            public string InstallDate { get; set; } = "";
        }

        /// <summary>
        /// Supplies InteractiveServer as the page's render mode through the attribute on the class;
        /// without an interactive mode the select, input and click handlers would not run.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
