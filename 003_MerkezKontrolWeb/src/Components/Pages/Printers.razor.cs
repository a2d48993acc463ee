/*
 * Renders an interactive server-side page that lists network printers fetched from the server API
 * and lets permitted users trigger SNMP scans of a single IP, a subnet or a stored IP group. Data
 * flows in through GetFromJsonAsync calls made after the first render, lands in private fields,
 * and every render reads only those fields. Subnet and group scans return immediately, and their
 * completion arrives later through the hub service's OnScanCompleted event, which reloads the
 * list. The same fields also drive three optional panels: a period consumption report, a low-toner
 * list and a per-printer detail modal. A further popup frames a künye lookup page for a printer's
 * stored number.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Routable at /printers; the nested attribute below fixes the render mode to interactive server,
/// so handlers run on the server and every UI change travels over the circuit.
/// </summary>
[Route("/printers")]
[Printers.InteractiveServerModeAttribute]
public class Printers : ComponentBase, IDisposable
{
    /// <summary>
    /// Used to surface errors from delete, künye save, toner and consumption loads as notifications
    /// rather than in the inline message line.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    /// <summary>
    /// Queried on every render for the "printers.view" and "printers.scan" permissions, so
    /// permission changes take effect on the next render.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Supplies the scan-completed event that ends the radar for subnet and group scans; subscribed
    /// in OnAfterRenderAsync and released in Dispose.
    /// </summary>
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    /// <summary>
    /// Provides whether künye features are enabled, whether lookups are possible, the lookup source
    /// name and the URL builder used for both the new-tab link and the iframe.
    /// </summary>
    [Inject] private KunyeSorguAyari KunyeSorgu { get; set; } = default!;
    /// <summary>
    /// Each API call asks this for a fresh client via Create() instead of holding one in a field.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    /// <summary>
    /// Passed to SilmeOnayi.SorAsync so the delete confirmation can run in the browser.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Full printer list from the server; the table, the summary tiles and the scan radar all read
    /// from it, and searching never removes entries from it.
    /// </summary>
    private List<PrinterDto> _printers = [];
    /// <summary>
    /// Non-null means the detail modal is open; set by a row click and cleared by the close button
    /// or by deleting that printer.
    /// </summary>
    private PrinterDto? _selectedPrinter;
    /// <summary>
    /// Toner entries parsed from the selected printer's TonerInfoJson when it is selected, kept
    /// separately so the modal does not reparse JSON on every render.
    /// </summary>
    private List<TonerInfoDto> _selectedTonerInfo = [];
    /// <summary>
    /// True while a scan started from this page is in progress; disables both scan buttons and
    /// shows the radar, and for subnet or group scans it is only cleared by the hub completion
    /// event or an error.
    /// </summary>
    private bool _scanning;
    private string _scanIp = "";
    private string _scanSubnet = "";
    private string _searchTerm = "";
    private string _message = "";
    private List<IpGroupDto> _ipGroups = [];
    /// <summary>
    /// 0 is the "Manuel Subnet" option: it shows the free-text subnet box and makes ScanSubnet post
    /// the typed subnet instead of a group id.
    /// </summary>
    private int _selectedGroupId = 0;
    /// <summary>
    /// Starts true so the künye column is present until LoadKunyeEnabled replaces it with the
    /// configured value.
    /// </summary>
    private bool _kunyeEnabled = true;
    private bool _showKunyePopup;
    private string _kunyePopupNo = "";
    /// <summary>
    /// Id of the row whose künye cell is in edit mode; 0 means no row is being edited.
    /// </summary>
    private int _editingKunyeId;
    private string _editingKunyeValue = "";

    /// <summary>
    /// Recomputed each time it is enumerated; a printer passes when the search box is empty or when
    /// Icerir matches the name, IP, manufacturer or model, with null manufacturer or model turned
    /// into an empty string first.
    /// </summary>
    private IEnumerable<PrinterDto> FilteredPrinters =>
        _printers.Where(p =>
            string.IsNullOrEmpty(_searchTerm) ||
            p.Name.Icerir(_searchTerm) ||
            p.IpAddress.Icerir(_searchTerm) ||
            (p.Manufacturer ?? "").Icerir(_searchTerm) ||
            (p.Model ?? "").Icerir(_searchTerm));

    /// <summary>
    /// Sequence numbers passed to each builder call must stay fixed per source position so the
    /// renderer can diff successive renders; when inserting markup, use new unique numbers instead
    /// of renumbering in a way that shifts existing positions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddMarkupContent(2, "Yazıcılar - ");
            titleBuilder.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // The page title is emitted before this check, so users without view permission still get
        // a titled page, just with a notice in place of the content.
        if (!Auth.HasPermission("printers.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // ── Başlık ve tarama araçları ──────────────────
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"6 9 6 2 18 2 18 9\"></polyline><path d=\"M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2\"></path><rect x=\"6\" y=\"14\" width=\"12\" height=\"8\"></rect></svg>\n            Yazıcılar\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(noteBuilder =>
        {
            noteBuilder.AddMarkupContent(13, "\n                Ağdaki yazıcılar SNMP ile taranır: model, sayfa sayacı, toner ve sarf durumu.<br>\n                ");
            noteBuilder.AddMarkupContent(14, "<b>Sayfa tüketimi</b> günlük sayaç farkından hesaplanır; sayaç sıfırlanmış ya da cihaz değişmişse \"ölçülemedi\" yazar.\n                Toneri azalan yazıcılar ayrıca listelenir. Yazıcının tesisi IP aralığı kuralından belirlenir.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Scan controls, and later the per-row delete button, are emitted only for users holding
        // "printers.scan"; other viewers get a read-only page.
        if (Auth.HasPermission("printers.scan"))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "display:flex; gap:8px; align-items:center;");

            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "text");
            builder.AddAttribute(19, "class", "form-input");
            builder.AddAttribute(20, "placeholder", "IP adresi (ör: 10.119.13.33)");
            builder.AddAttribute(21, "style", "width:200px; padding:6px 10px; font-size:.85rem;");
            builder.AddAttribute(22, "value", BindConverter.FormatValue(_scanIp));
            // Uses onchange rather than oninput, so _scanIp updates when the field loses focus or
            // Enter is pressed, not on every keystroke.
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => _scanIp = value, _scanIp));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n            ");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanSingle));
            // Both scan buttons share _scanning, so starting one scan blocks the other until this
            // page sees the scan end.
            builder.AddAttribute(28, "disabled", _scanning);
            builder.AddMarkupContent(29, "Yazıcı Tara");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");
            builder.AddMarkupContent(31, "<span style=\"color:var(--text-muted); font-size:.8rem;\">veya</span>");

            // The group picker appears only after LoadIpGroups has returned at least one group;
            // with none, _selectedGroupId stays 0 and the manual subnet box is the only option.
            if (_ipGroups.Any())
            {
                builder.OpenElement(32, "select");
                builder.AddAttribute(33, "class", "form-input");
                builder.AddAttribute(34, "style", "width:160px; padding:6px 10px; font-size:.85rem;");
                builder.AddAttribute(35, "value", BindConverter.FormatValue(_selectedGroupId));
                // The binder converts the option's string value back to int; choosing "Manuel
                // Subnet" yields 0 and re-shows the subnet input on the next render.
                builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => _selectedGroupId = value, _selectedGroupId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", "0");
                builder.AddContent(39, "Manuel Subnet");
                builder.CloseElement();
                // The pattern binds as IsActive && (GroupType is "mixed" or "printer"), so
                // inactive groups and groups of any other type are left out of the picker.
                foreach (var group in _ipGroups.Where(g => g.IsActive && g.GroupType is "mixed" or "printer"))
                {
                    builder.OpenElement(40, "option");
                    builder.AddAttribute(41, "value", group.Id);
                    builder.AddContent(42, group.Name);
                    builder.AddContent(43, string.IsNullOrEmpty(group.Location) ? "" : " (" + group.Location + ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Hidden when a group is chosen, since ScanSubnet then ignores _scanSubnet and scans
            // the group by id.
            if (_selectedGroupId == 0)
            {
                builder.OpenElement(44, "input");
                builder.AddAttribute(45, "type", "text");
                builder.AddAttribute(46, "class", "form-input");
                builder.AddAttribute(47, "placeholder", "Alt ağ (ör: 10.119.13.0/24)");
                builder.AddAttribute(48, "style", "width:200px; padding:6px 10px; font-size:.85rem;");
                builder.AddAttribute(49, "value", BindConverter.FormatValue(_scanSubnet));
                builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => _scanSubnet = value, _scanSubnet));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanSubnet));
            builder.AddAttribute(54, "disabled", _scanning);
            builder.AddMarkupContent(55, "Alt Ağ Tara");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_scanning)
        {
            builder.OpenComponent<TaramaRadari>(56);
            builder.AddComponentParameter(57, "Baslik", "Yazıcılar taranıyor");
            builder.AddComponentParameter(58, "Aciklama", "Adresler SNMP ile yoklanıyor; yanıt veren yazıcıların modeli, sayaçları ve toner düzeyi okunur.");
            // The radar is fed the currently known printers as (IP, online) pairs, so on an empty
            // list it has no points to draw.
            builder.AddComponentParameter(59, "Noktalar", _printers.Select(p => (p.IpAddress, p.IsOnline)).ToList());
            builder.AddComponentParameter(60, "NoktaAdi", "bilinen yazıcı");
            builder.CloseComponent();
        }

        builder.OpenComponent<AkisMesaji>(61);
        // Shows _message, which the scan methods and the hub handler set and ClearMessage empties
        // four seconds later.
        builder.AddComponentParameter(62, "Metin", _message);
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\n\n");

        // ── Özet kutucukları ───────────────────────────
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "me-mini-stats");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "me-mini-stat");
        builder.AddMarkupContent(68, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(139,92,246,.1); color:var(--purple-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"6 9 6 2 18 2 18 9\"></polyline><path d=\"M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2\"></path><rect x=\"6\" y=\"14\" width=\"12\" height=\"8\"></rect></svg></div>\n        ");
        builder.OpenElement(69, "div");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "me-mini-stat-value");
        builder.AddContent(72, _printers.Count);
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n            ");
        builder.AddMarkupContent(74, "<div class=\"me-mini-stat-label\">Toplam Yazıcı</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n    ");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "me-mini-stat");
        builder.AddMarkupContent(78, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(34,197,94,.1); color:var(--success-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path><polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div>\n        ");
        builder.OpenElement(79, "div");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "me-mini-stat-value");
        // Counts printers whose IsOnline flag came back true in the last load, not a live probe.
        builder.AddContent(82, _printers.Count(p => p.IsOnline));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n            ");
        builder.AddMarkupContent(84, "<div class=\"me-mini-stat-label\">Çevrimiçi</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n    ");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "me-mini-stat");
        builder.AddAttribute(88, "style", "cursor:pointer;");
        // The whole tile is the toggle; TuketimAcKapat fetches the report only on the first open,
        // and later refreshes go through the card's Yenile button.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TuketimAcKapat));
        builder.AddAttribute(90, "title", "Dönemsel tüketim raporu");
        builder.AddMarkupContent(91, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(59,130,246,.1); color:var(--accent-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline></svg></div>\n        ");
        builder.OpenElement(92, "div");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "me-mini-stat-value");
        // Sum of each printer's lifetime TotalPages counter formatted with thousand separators,
        // e.g. 12000 and 3500 show as 15,500 (separator per current culture); it is not the period
        // consumption.
        builder.AddContent(95, _printers.Sum(p => p.TotalPages).ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(96, "\n            ");
        builder.AddMarkupContent(97, "<div class=\"me-mini-stat-label\">Toplam Sayfa ▾</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n    ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "me-mini-stat");
        builder.AddAttribute(101, "style", "cursor:pointer;");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TonerListesiniAcKapa));
        builder.AddMarkupContent(103, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(245,158,11,.12); color:var(--warning-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path><line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line></svg></div>\n        ");
        builder.OpenElement(104, "div");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "me-mini-stat-value");
        // Highlights the count in warning color only when at least one low supply exists, using
        // the list preloaded in OnAfterRenderAsync.
        builder.AddAttribute(107, "style", _tonerDusukler.Count > 0 ? "color:var(--warning-text);" : "");
        builder.AddContent(108, _tonerDusukler.Count);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");
        builder.AddMarkupContent(110, "<div class=\"me-mini-stat-label\">Toneri Azalan Sarf</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ── Tüketim raporu kartı ───────────────────────
        if (_tuketimAcik)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "card");
            builder.AddAttribute(113, "style", "margin-bottom:16px;");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "card-header");
            builder.AddAttribute(116, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(117, "h3");
            builder.AddAttribute(118, "class", "card-title");
            builder.AddMarkupContent(119, "Sayfa tüketimi ");
            // The total appears only once a report has loaded, e.g. "— 4,210 sayfa" for
            // ToplamSayfa 4210.
            builder.AddContent(120, _tuketim == null ? "" : $"— {_tuketim.ToplamSayfa:N0} sayfa");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n            ");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "style", "display:flex; gap:8px;");
            builder.OpenElement(124, "select");
            builder.AddAttribute(125, "class", "form-input");
            builder.AddAttribute(126, "style", "width:150px; padding:6px 10px; font-size:.85rem;");
            // One-way value plus a ChangeEventArgs handler instead of a binder, because a change
            // must also trigger a reload through TuketimGunDegisti.
            builder.AddAttribute(127, "value", _tuketimGun);
            builder.AddAttribute(128, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TuketimGunDegisti));
            builder.OpenElement(129, "option");
            builder.AddAttribute(130, "value", "30");
            builder.AddMarkupContent(131, "Son 30 gün");
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n                    ");
            builder.OpenElement(133, "option");
            builder.AddAttribute(134, "value", "90");
            builder.AddMarkupContent(135, "Son 90 gün");
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n                    ");
            builder.OpenElement(137, "option");
            builder.AddAttribute(138, "value", "365");
            builder.AddMarkupContent(139, "Son 1 yıl");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                ");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TuketimYukle));
            // Disabled while a consumption request is in flight so repeated clicks do not start
            // overlapping loads.
            builder.AddAttribute(144, "disabled", _tuketimYukleniyor);
            builder.AddContent(145, _tuketimYukleniyor ? "Yükleniyor..." : "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n        ");

            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "style", "padding:0 16px 14px;");
            builder.AddMarkupContent(149, "<div style=\"font-size:.8rem; color:var(--text-secondary); line-height:1.6; margin-bottom:10px;\">\n                Tüketim, yazıcının sayfa sayacının <b>dönem başı ile sonu arasındaki farkıdır</b>.\n                Sayaç günde bir kaydedilir; bu yüzden rapor, ölçüm geçmişi biriktikçe anlam kazanır\n                (yeni kurulumda ilk gün boş görünür). Sayacı sıfırlanan ya da değiştirilen\n                yazıcılarda fark negatif çıkar ve <b>ölçülemedi</b> yazılır — uydurma sayı üretilmez.\n            </div>");
            // A null report, which is also what remains after a failed first load, gets the same
            // empty-state message as a report with no rows.
            if (_tuketim == null || _tuketim.Yazicilar.Count == 0)
            {
                builder.AddMarkupContent(150, "<div style=\"color:var(--text-muted); font-size:.85rem;\">\n                    Bu dönem için sayaç ölçümü yok. Yazıcı taraması çalıştıkça birikir.\n                </div>");
            }
            else
            {
                builder.OpenElement(151, "table");
                builder.AddAttribute(152, "class", "data-table");
                builder.AddMarkupContent(153, "<thead><tr><th>YAZICI</th><th>TESİS</th><th>KONUM</th>\n                        <th style=\"text-align:right;\">TÜKETİM</th>\n                        <th style=\"text-align:right;\">GÜNLÜK ORT.</th>\n                        <th style=\"text-align:right;\">SAYAÇ</th>\n                        <th>ÖLÇÜM</th></tr></thead>\n                    ");
                builder.OpenElement(154, "tbody");
                foreach (var satir in _tuketim.Yazicilar)
                {
                    builder.OpenElement(155, "tr");
                    builder.OpenElement(156, "td");
                    builder.OpenElement(157, "b");
                    builder.AddContent(158, satir.Name);
                    builder.CloseElement();
                    builder.OpenElement(159, "div");
                    builder.AddAttribute(160, "style", "font-size:.74rem; color:var(--text-muted);");
                    builder.AddContent(161, satir.IpAddress);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(162, "\n                                ");
                    builder.OpenElement(163, "td");
                    builder.AddAttribute(164, "style", "font-size:.78rem;");
                    builder.AddContent(165, satir.TesisAdi);
                    builder.CloseElement();
                    builder.AddMarkupContent(166, "\n                                ");
                    builder.OpenElement(167, "td");
                    builder.AddAttribute(168, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(169, satir.Location);
                    builder.CloseElement();
                    builder.AddMarkupContent(170, "\n                                ");
                    builder.OpenElement(171, "td");
                    builder.AddAttribute(172, "style", "text-align:right;");
                    // A null Tuketim renders as the "ölçülemedi" placeholder; only a present value
                    // is printed, in bold with thousand separators.
                    if (!satir.Tuketim.HasValue)
                    {
                        builder.AddMarkupContent(173, "<span style=\"color:var(--text-muted);\" title=\"Sayaç sıfırlanmış olabilir\">ölçülemedi</span>");
                    }
                    else
                    {
                        builder.OpenElement(174, "b");
                        builder.AddContent(175, satir.Tuketim.Value.ToString("N0"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\n                                ");
                    builder.OpenElement(177, "td");
                    builder.AddAttribute(178, "style", "text-align:right; font-size:.8rem;");
                    // Daily average is optional per row and shows a dash when absent.
                    builder.AddContent(179, satir.GunlukOrtalama?.ToString("N0") ?? "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\n                                ");
                    builder.OpenElement(181, "td");
                    builder.AddAttribute(182, "style", "text-align:right; font-size:.78rem; color:var(--text-muted);");
                    // The counter column shows Bitis, the end-of-period counter value, not the
                    // consumption.
                    builder.AddContent(183, satir.Bitis.ToString("N0"));
                    builder.CloseElement();
                    builder.AddMarkupContent(184, "\n                                ");
                    builder.OpenElement(185, "td");
                    builder.AddAttribute(186, "style", "font-size:.74rem; color:var(--text-muted);");
                    // OlcumGunu is printed followed by " gün", e.g. 12 renders as "12 gün".
                    builder.AddContent(187, satir.OlcumGunu);
                    builder.AddMarkupContent(188, " gün");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // ── Toneri azalan sarflar kartı ────────────────
        if (_tonerListesiAcik)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "card");
            builder.AddAttribute(191, "style", "margin-bottom:16px;");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "card-header");
            builder.AddAttribute(194, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(195, "h3");
            builder.AddAttribute(196, "class", "card-title");
            builder.AddContent(197, "Toneri azalan sarflar (");
            builder.AddContent(198, _tonerDusukler.Count);
            builder.AddContent(199, ")");
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n            ");
            builder.OpenElement(201, "button");
            builder.AddAttribute(202, "class", "btn btn-sm btn-secondary");
            // Refresh reloads from the server and replaces the list; while loading the button is
            // disabled and relabelled.
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TonerleriYukle));
            builder.AddAttribute(204, "disabled", _tonerYukleniyor);
            builder.AddContent(205, _tonerYukleniyor ? "Yükleniyor..." : "Yenile");
            builder.CloseElement();
            builder.CloseElement();

            // An empty list here can mean nothing is below the threshold, or that the last load
            // failed and left the previous empty list in place.
            if (_tonerDusukler.Count == 0)
            {
                builder.AddMarkupContent(206, "<div style=\"padding:20px; color:var(--text-muted); font-size:.85rem;\">\n                Eşiğin altında sarf yok. Eşik ve e-posta uyarısı\n                <a href=\"settings\">Ayarlar → Toner Uyarısı</a> bölümünden yönetilir.\n                Seviyeyi SNMP ile bildirmeyen yazıcılar bu listeye girmez.\n            </div>");
            }
            else
            {
                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "style", "overflow-x:auto;");
                builder.OpenElement(209, "table");
                builder.AddAttribute(210, "class", "data-table");
                builder.AddMarkupContent(211, "<thead><tr><th>Yazıcı</th><th>IP</th><th>Tesis</th><th>Konum</th><th>Sarf</th>\n                            <th style=\"text-align:right;\">Seviye</th><th style=\"width:140px;\"></th></tr></thead>\n                    ");
                builder.OpenElement(212, "tbody");
                foreach (var sarf in _tonerDusukler)
                {
                    builder.OpenElement(213, "tr");
                    builder.OpenElement(214, "td");
                    builder.OpenElement(215, "b");
                    builder.AddContent(216, sarf.YaziciAdi);
                    builder.CloseElement();
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "style", "font-size:.72rem; color:var(--text-muted);");
                    builder.AddContent(219, sarf.Model);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(220, "\n                                ");
                    builder.OpenElement(221, "td");
                    builder.AddAttribute(222, "style", "font-family:var(--font-mono); font-size:.78rem;");
                    builder.AddContent(223, sarf.Ip);
                    builder.CloseElement();
                    builder.AddMarkupContent(224, "\n                                ");
                    builder.OpenElement(225, "td");
                    builder.AddAttribute(226, "style", "font-size:.78rem;");
                    builder.AddContent(227, sarf.TesisAdi);
                    builder.CloseElement();
                    builder.AddMarkupContent(228, "\n                                ");
                    builder.OpenElement(229, "td");
                    builder.AddAttribute(230, "style", "font-size:.78rem;");
                    builder.AddContent(231, sarf.Konum);
                    builder.CloseElement();
                    builder.AddMarkupContent(232, "\n                                ");
                    builder.OpenElement(233, "td");
                    builder.AddAttribute(234, "style", "font-size:.8rem;");
                    builder.AddContent(235, sarf.SarfAdi);
                    builder.CloseElement();
                    builder.AddMarkupContent(236, "\n                                ");
                    builder.OpenElement(237, "td");
                    // Levels of 5 or below get the danger color, anything higher the warning
                    // color; e.g. Yuzde 5 is danger, 6 is warning.
                    builder.AddAttribute(238, "style", "text-align:right; font-weight:700; " + (sarf.Yuzde <= 5 ? "color:var(--danger-text);" : "color:var(--warning-text);"));
                    builder.AddContent(239, "%");
                    builder.AddContent(240, sarf.Yuzde);
                    builder.CloseElement();
                    builder.AddMarkupContent(241, "\n                                ");
                    builder.OpenElement(242, "td");
                    builder.OpenElement(243, "div");
                    builder.AddAttribute(244, "style", "background:var(--bg-tertiary,#1f2937); border-radius:4px; height:8px; overflow:hidden;");
                    builder.OpenElement(245, "div");
                    // The bar's inner width is the percentage itself, so Yuzde 12 yields
                    // "width:12%", with the same 5-or-below color split as the text.
                    builder.AddAttribute(246, "style", "width:" + sarf.Yuzde + "%; height:100%; background:" + (sarf.Yuzde <= 5 ? "#dc2626" : "#f59e0b") + ";");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ── Yazıcı detay penceresi ─────────────────────
        if (_selectedPrinter != null)
        {
            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "printer-modal-overlay");
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "printer-modal");
            // Stops clicks inside the modal from bubbling to the overlay element.
            builder.AddEventStopPropagationAttribute(251, "onclick", true);

            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "printer-modal-header");
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "style", "display:flex; align-items:center; gap:12px; min-width:0;");
            builder.AddMarkupContent(256, "<div class=\"printer-modal-icon\"><svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"6 9 6 2 18 2 18 9\"></polyline><path d=\"M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2\"></path><rect x=\"6\" y=\"14\" width=\"12\" height=\"8\"></rect></svg></div>\n                    ");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "style", "min-width:0;");
            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "style", "font-weight:600; font-size:1.05rem; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;");
            builder.AddContent(261, _selectedPrinter.Name);
            builder.CloseElement();
            builder.AddMarkupContent(262, "\n                        ");
            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "style", "font-size:.78rem; color:var(--text-muted); font-family:var(--font-mono);");
            builder.AddContent(265, _selectedPrinter.IpAddress);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(266, "\n                    ");
            builder.OpenElement(267, "span");
            // Online printers show their reported Status text in the badge; offline ones show
            // "Çevrimdışı" whatever Status holds.
            builder.AddAttribute(268, "class", "badge " + (_selectedPrinter.IsOnline ? "badge-success" : "badge-danger"));
            builder.AddAttribute(269, "style", "font-size:.72rem; flex-shrink:0;");
            builder.AddContent(270, _selectedPrinter.IsOnline ? _selectedPrinter.Status : "Çevrimdışı");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(271, "\n                ");
            builder.OpenElement(272, "button");
            builder.AddAttribute(273, "class", "printer-modal-close");
            // Closing only clears the selection; _selectedTonerInfo keeps its value until the next
            // SelectPrinter replaces it.
            builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedPrinter = null; }));
            builder.AddContent(275, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n\n            ");

            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "printer-modal-body");

            builder.OpenElement(279, "div");
            builder.AddAttribute(280, "class", "printer-info-cards");
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "printer-info-card");
            builder.AddMarkupContent(283, "<div class=\"printer-info-card-label\">Üretici</div>\n                        ");
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "printer-info-card-value");
            builder.AddContent(286, string.IsNullOrEmpty(_selectedPrinter.Manufacturer) ? "—" : _selectedPrinter.Manufacturer);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(287, "\n                    ");
            builder.OpenElement(288, "div");
            builder.AddAttribute(289, "class", "printer-info-card");
            builder.AddMarkupContent(290, "<div class=\"printer-info-card-label\">Model</div>\n                        ");
            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "printer-info-card-value");
            builder.AddContent(293, string.IsNullOrEmpty(_selectedPrinter.Model) ? "—" : _selectedPrinter.Model);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(294, "\n                    ");
            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "printer-info-card");
            builder.AddMarkupContent(297, "<div class=\"printer-info-card-label\">Toplam Sayfa</div>\n                        ");
            builder.OpenElement(298, "div");
            builder.AddAttribute(299, "class", "printer-info-card-value");
            builder.AddAttribute(300, "style", "font-size:1.1rem; color:var(--primary);");
            builder.AddContent(301, _selectedPrinter.TotalPages.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(302, "\n                    ");
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "printer-info-card");
            builder.AddMarkupContent(305, "<div class=\"printer-info-card-label\">Seri No</div>\n                        ");
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "printer-info-card-value");
            builder.AddAttribute(308, "style", "font-family:var(--font-mono); font-size:.78rem;");
            builder.AddContent(309, string.IsNullOrEmpty(_selectedPrinter.SerialNumber) ? "—" : _selectedPrinter.SerialNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(310, "\n\n                ");

            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "printer-section");
            builder.AddMarkupContent(313, "<div class=\"printer-section-title\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><path d=\"M3 9h18\"></path><path d=\"M9 21V9\"></path></svg>\n                        Toner / Sarf Malzeme\n                    </div>");
            // An empty list here covers both a printer that reported no supplies and one whose
            // TonerInfoJson failed to parse in SelectPrinter.
            if (_selectedTonerInfo.Any())
            {
                builder.OpenElement(314, "div");
                builder.AddAttribute(315, "class", "toner-grid");
                foreach (var toner in _selectedTonerInfo)
                {
                    var color = GetTonerColor(toner);
                    // A negative Percentage is treated as unknown: the bar is drawn full and the
                    // label reads "OK" instead of a number; e.g. -2 gives width 100% and "OK", 35
                    // gives width 35% and "%35".
                    var width = toner.Percentage >= 0 ? toner.Percentage : 100;
                    builder.OpenElement(316, "div");
                    builder.AddAttribute(317, "class", "toner-item");
                    builder.OpenElement(318, "div");
                    builder.AddAttribute(319, "class", "toner-header");
                    builder.OpenElement(320, "div");
                    builder.AddAttribute(321, "class", "toner-color-dot");
                    builder.AddAttribute(322, "style", "background:" + color + ";");
                    builder.CloseElement();
                    builder.AddMarkupContent(323, "\n                                        ");
                    builder.OpenElement(324, "span");
                    builder.AddAttribute(325, "class", "toner-name");
                    builder.AddContent(326, toner.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(327, "\n                                        ");
                    builder.OpenElement(328, "span");
                    builder.AddAttribute(329, "class", "toner-pct");
                    builder.AddAttribute(330, "style", "color:" + color + ";");
                    builder.AddContent(331, toner.Percentage >= 0 ? $"%{toner.Percentage}" : "OK");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(332, "\n                                    ");
                    builder.OpenElement(333, "div");
                    builder.AddAttribute(334, "class", "toner-bar-bg");
                    builder.OpenElement(335, "div");
                    builder.AddAttribute(336, "class", "toner-bar-fill");
                    builder.AddAttribute(337, "style", "width:" + width + "%; background:" + color + ";");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(338, "\n                                    ");
                    builder.OpenElement(339, "div");
                    builder.AddAttribute(340, "class", "toner-detail");
                    builder.AddContent(341, toner.Type);
                    builder.AddMarkupContent(342, " — ");
                    builder.AddContent(343, toner.CurrentLevel);
                    builder.AddContent(344, " / ");
                    builder.AddContent(345, toner.MaxLevel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(346, "<div style=\"color:var(--text-muted); font-size:.85rem; padding:8px 0;\">Toner bilgisi alınamadı.</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(347, "\n\n                ");

            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "class", "printer-section");
            builder.AddMarkupContent(350, "<div class=\"printer-section-title\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><path d=\"M12 16v-4\"></path><path d=\"M12 8h.01\"></path></svg>\n                        Detay Bilgileri\n                    </div>\n                    ");
            builder.OpenElement(351, "div");
            builder.AddAttribute(352, "class", "printer-detail-grid");
            // Each optional detail tile is emitted only when its field is non-empty, so the grid
            // shrinks for printers that reported less over SNMP.
            if (!string.IsNullOrEmpty(_selectedPrinter.Location))
            {
                builder.OpenElement(353, "div");
                builder.AddAttribute(354, "class", "printer-detail-item");
                builder.AddMarkupContent(355, "<span class=\"printer-detail-label\">Konum</span>\n                                ");
                builder.OpenElement(356, "span");
                builder.AddAttribute(357, "class", "printer-detail-value");
                builder.AddContent(358, _selectedPrinter.Location);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(_selectedPrinter.MacAddress))
            {
                builder.OpenElement(359, "div");
                builder.AddAttribute(360, "class", "printer-detail-item");
                builder.AddMarkupContent(361, "<span class=\"printer-detail-label\">MAC Adresi</span>\n                                ");
                builder.OpenElement(362, "span");
                builder.AddAttribute(363, "class", "printer-detail-value");
                builder.AddAttribute(364, "style", "font-family:var(--font-mono);");
                // FormatMac inserts colons only for exactly 12-character values; other lengths are
                // shown as stored.
                builder.AddContent(365, FormatMac(_selectedPrinter.MacAddress));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(_selectedPrinter.FirmwareVersion))
            {
                builder.OpenElement(366, "div");
                builder.AddAttribute(367, "class", "printer-detail-item");
                builder.AddMarkupContent(368, "<span class=\"printer-detail-label\">Firmware</span>\n                                ");
                builder.OpenElement(369, "span");
                builder.AddAttribute(370, "class", "printer-detail-value");
                builder.AddAttribute(371, "style", "font-family:var(--font-mono); font-size:.78rem;");
                builder.AddContent(372, _selectedPrinter.FirmwareVersion);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(_selectedPrinter.SysObjectId))
            {
                builder.OpenElement(373, "div");
                builder.AddAttribute(374, "class", "printer-detail-item");
                builder.AddMarkupContent(375, "<span class=\"printer-detail-label\">OID</span>\n                                ");
                builder.OpenElement(376, "span");
                builder.AddAttribute(377, "class", "printer-detail-value");
                builder.AddAttribute(378, "style", "font-family:var(--font-mono); font-size:.76rem;");
                builder.AddContent(379, _selectedPrinter.SysObjectId);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "printer-detail-item");
            builder.AddMarkupContent(382, "<span class=\"printer-detail-label\">Son Görülme</span>\n                            ");
            builder.OpenElement(383, "span");
            builder.AddAttribute(384, "class", "printer-detail-value");
            // With interactive server rendering ToLocalTime converts to the server's time zone,
            // not the browser's.
            builder.AddContent(385, _selectedPrinter.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(386, "\n                        ");
            builder.OpenElement(387, "div");
            builder.AddAttribute(388, "class", "printer-detail-item");
            builder.AddMarkupContent(389, "<span class=\"printer-detail-label\">İlk Keşif</span>\n                            ");
            builder.OpenElement(390, "span");
            builder.AddAttribute(391, "class", "printer-detail-value");
            builder.AddContent(392, _selectedPrinter.FirstDiscovered.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The network-connection section is keyed on the switch name alone; IP and port tiles
            // appear inside it even if those fields are empty.
            if (!string.IsNullOrEmpty(_selectedPrinter.ConnectedSwitchName))
            {
                builder.OpenElement(393, "div");
                builder.AddAttribute(394, "class", "printer-section");
                builder.AddMarkupContent(395, "<div class=\"printer-section-title\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"1\" y=\"6\" width=\"22\" height=\"12\" rx=\"2\"></rect><path d=\"M6 12h.01M10 12h.01M14 12h.01M18 12h.01\"></path></svg>\n                            Ağ Bağlantısı\n                        </div>\n                        ");
                builder.OpenElement(396, "div");
                builder.AddAttribute(397, "class", "printer-detail-grid");
                builder.OpenElement(398, "div");
                builder.AddAttribute(399, "class", "printer-detail-item");
                builder.AddMarkupContent(400, "<span class=\"printer-detail-label\">Switch</span>\n                                ");
                builder.OpenElement(401, "span");
                builder.AddAttribute(402, "class", "printer-detail-value");
                builder.AddContent(403, _selectedPrinter.ConnectedSwitchName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(404, "\n                            ");
                builder.OpenElement(405, "div");
                builder.AddAttribute(406, "class", "printer-detail-item");
                builder.AddMarkupContent(407, "<span class=\"printer-detail-label\">Switch IP</span>\n                                ");
                builder.OpenElement(408, "span");
                builder.AddAttribute(409, "class", "printer-detail-value");
                builder.AddAttribute(410, "style", "font-family:var(--font-mono);");
                builder.AddContent(411, _selectedPrinter.ConnectedSwitchIp);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(412, "\n                            ");
                builder.OpenElement(413, "div");
                builder.AddAttribute(414, "class", "printer-detail-item");
                builder.AddMarkupContent(415, "<span class=\"printer-detail-label\">Port</span>\n                                ");
                builder.OpenElement(416, "span");
                builder.AddAttribute(417, "class", "printer-detail-value");
                builder.AddContent(418, _selectedPrinter.ConnectedSwitchPort);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ── Künye penceresi ────────────────────────────
        if (_showKunyePopup && !string.IsNullOrEmpty(_kunyePopupNo))
        {
            builder.OpenElement(419, "div");
            builder.AddAttribute(420, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1100; display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(421, "div");
            builder.AddAttribute(422, "class", "card");
            builder.AddAttribute(423, "style", "width:900px; max-width:95vw; max-height:85vh; display:flex; flex-direction:column;");
            // Keeps clicks inside the künye card from bubbling to the full-screen backdrop.
            builder.AddEventStopPropagationAttribute(424, "onclick", true);
            builder.OpenElement(425, "div");
            builder.AddAttribute(426, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:12px;");
            builder.OpenElement(427, "h3");
            builder.AddAttribute(428, "class", "card-title");
            builder.AddAttribute(429, "style", "margin:0;");
            builder.AddContent(430, KunyeSorgu.KaynakAdi);
            builder.AddMarkupContent(431, " Künye Bilgisi — ");
            builder.AddContent(432, _kunyePopupNo);
            builder.AddContent(433, " ");
            builder.OpenElement(434, "a");
            // The same URL from AdresUret is used for the new-tab link and the iframe below, so
            // both always point at the same lookup.
            builder.AddAttribute(435, "href", KunyeSorgu.AdresUret(_kunyePopupNo));
            builder.AddAttribute(436, "target", "_blank");
            builder.AddAttribute(437, "rel", "noopener");
            builder.AddAttribute(438, "style", "font-size:.72rem; font-weight:400; margin-left:10px;");
            builder.AddMarkupContent(439, "Yeni sekmede aç");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(440, "\n                ");
            builder.OpenElement(441, "button");
            builder.AddAttribute(442, "style", "background:none; border:none; font-size:1.2rem; cursor:pointer; color:var(--text-secondary);");
            builder.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showKunyePopup = false; }));
            builder.AddMarkupContent(444, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(445, "\n            ");
            builder.OpenElement(446, "div");
            builder.AddAttribute(447, "style", "flex:1; overflow:hidden; border-radius:6px; border:1px solid var(--border-color);");
            builder.OpenElement(448, "iframe");
            builder.AddAttribute(449, "src", KunyeSorgu.AdresUret(_kunyePopupNo));
            builder.AddAttribute(450, "style", "width:100%; height:70vh; border:none;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The modal and toner styles are emitted as a style element on every render, not loaded
        // from a stylesheet file.
        builder.AddMarkupContent(451, "<style>\n    .printer-modal-overlay {\n        position:fixed; inset: 0; background: rgba(0,0,0,.5); z-index: 1000;\n        display: flex; align-items: center; justify-content: center;\n    }\n    .printer-modal {\n        background: var(--bg-primary); border-radius: 14px; width: 680px; max-width: 92vw;\n        max-height: 88vh; box-shadow: 0 24px 80px rgba(0,0,0,.35); border: 1px solid var(--border-color);\n        display: flex; flex-direction: column;\n    }\n    .printer-modal-header {\n        display: flex; align-items: center; justify-content: space-between;\n        padding: 16px 20px; border-bottom: 1px solid var(--border-color); flex-shrink: 0;\n    }\n    .printer-modal-icon {\n        width: 40px; height: 40px; border-radius: 10px; display: flex; align-items: center; justify-content: center;\n        background: rgba(139,92,246,.1); color: var(--purple-text); flex-shrink: 0;\n    }\n    .printer-modal-close {\n        background: none; border: none; cursor: pointer; color: var(--text-muted);\n        font-size: 1.4rem; padding: 4px 10px; border-radius: 6px; line-height: 1;\n    }\n    .printer-modal-close:hover { background: var(--bg-hover); color: var(--text-primary); }\n    .printer-modal-body { padding: 20px; overflow-y: auto; display: flex; flex-direction: column; gap: 20px; }\n\n    .printer-info-cards { display: grid; grid-template-columns: repeat(4, 1fr); gap: 10px; }\n    .printer-info-card {\n        background: var(--bg-secondary); border-radius: 10px; padding: 12px 14px;\n        border: 1px solid var(--border-color);\n    }\n    .printer-info-card-label { font-size: .72rem; color: var(--text-muted); margin-bottom: 4px; text-transform: uppercase; letter-spacing: .3px; }\n    .printer-info-card-value { font-size: .88rem; font-weight: 600; color: var(--text-primary); word-break: break-all; }\n\n    .printer-section { }\n    .printer-section-title {\n        display: flex; align-items: center; gap: 8px; font-size: .82rem; font-weight: 600;\n        color: var(--text-secondary); margin-bottom: 12px; text-transform: uppercase; letter-spacing: .3px;\n    }\n\n    .toner-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 10px; }\n    .toner-item {\n        background: var(--bg-secondary); border-radius: 10px; padding: 12px 14px;\n        border: 1px solid var(--border-color);\n    }\n    .toner-header { display: flex; align-items: center; gap: 8px; margin-bottom: 8px; }\n    .toner-color-dot { width: 10px; height: 10px; border-radius: 50%; flex-shrink: 0; }\n    .toner-name { font-size: .82rem; font-weight: 500; flex: 1; min-width: 0; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }\n    .toner-pct { font-size: .88rem; font-weight: 700; flex-shrink: 0; }\n    .toner-bar-bg { height: 6px; background: var(--bg-tertiary); border-radius: 3px; overflow: hidden; }\n    .toner-bar-fill { height: 100%; border-radius: 3px; transition: width .3s; }\n    .toner-detail { font-size: .7rem; color: var(--text-muted); margin-top: 6px; }\n\n    .printer-detail-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 8px 16px; }\n    .printer-detail-item {\n        display: flex; flex-direction: column; gap: 2px; padding: 8px 12px;\n        background: var(--bg-secondary); border-radius: 8px; border: 1px solid var(--border-color);\n    }\n    .printer-detail-label { font-size: .7rem; color: var(--text-muted); text-transform: uppercase; letter-spacing: .3px; }\n    .printer-detail-value { font-size: .84rem; font-weight: 500; color: var(--text-primary); }\n</style>\n\n");

        // ── Yazıcı listesi ─────────────────────────────
        builder.OpenElement(452, "div");
        builder.AddAttribute(453, "class", "me-section");
        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "me-section-header");
        builder.AddMarkupContent(456, "<span>Yazıcı Listesi</span>\n        ");
        builder.OpenElement(457, "input");
        builder.AddAttribute(458, "type", "text");
        builder.AddAttribute(459, "class", "form-input liste-arama");
        builder.AddAttribute(460, "placeholder", "Ara...");
        builder.AddAttribute(461, "value", BindConverter.FormatValue(_searchTerm));
        // Uses oninput, unlike the other text boxes, so the table filters on each keystroke
        // through FilteredPrinters.
        builder.AddAttribute(462, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchTerm = value, _searchTerm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(463, "\n    ");

        builder.OpenElement(464, "div");
        builder.AddAttribute(465, "class", "me-section-body");
        builder.AddAttribute(466, "style", "max-height:600px; overflow-y:auto;");
        builder.OpenElement(467, "table");
        builder.AddAttribute(468, "class", "data-table");
        builder.OpenElement(469, "thead");
        builder.OpenElement(470, "tr");
        builder.AddMarkupContent(471, "<th>Ad</th>\n                    ");
        builder.AddMarkupContent(472, "<th>IP Adresi</th>\n                    ");
        builder.AddMarkupContent(473, "<th>Üretici</th>\n                    ");
        builder.AddMarkupContent(474, "<th>Model</th>\n                    ");
        builder.AddMarkupContent(475, "<th>Toplam Sayfa</th>\n                    ");
        builder.AddMarkupContent(476, "<th>Konum</th>");
        // The header cell and the per-row cell for the facility column are both gated on
        // _tesisVar, so they appear or vanish together once facilities have loaded; the same
        // pairing holds for the künye column.
        if (_tesisVar)
        {
            builder.AddMarkupContent(477, "<th>Tesis</th>");
        }
        builder.AddMarkupContent(478, "<th>Durum</th>\n                    ");
        builder.AddMarkupContent(479, "<th>Toner</th>");
        if (_kunyeEnabled)
        {
            builder.AddMarkupContent(480, "<th>Künye No</th>");
        }
        builder.AddMarkupContent(481, "<th>Son Görülme</th>\n                    <th style=\"width:80px;\"></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(482, "\n            ");

        builder.OpenElement(483, "tbody");
        // FilteredPrinters is evaluated here and again by the loop below, each time rerunning the
        // filter over the full list.
        if (!FilteredPrinters.Any())
        {
            builder.AddMarkupContent(484, "<tr><td colspan=\"11\" style=\"text-align:center; padding:40px; color:var(--text-muted);\">Henüz yazıcı bulunamadı. Tarama başlatın.</td></tr>");
        }
        foreach (var p in FilteredPrinters)
        {
            builder.OpenElement(485, "tr");
            builder.AddAttribute(486, "style", "cursor:pointer;");
            // Each iteration's p is a fresh variable, so each row's lambda opens the detail modal
            // for its own printer.
            builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectPrinter(p); }));
            builder.OpenElement(488, "td");
            builder.AddAttribute(489, "style", "font-weight:500;");
            builder.AddContent(490, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(491, "\n                    ");
            builder.OpenElement(492, "td");
            builder.AddAttribute(493, "style", "font-family:var(--font-mono); font-size:.82rem;");
            builder.AddContent(494, p.IpAddress);
            builder.CloseElement();
            builder.AddMarkupContent(495, "\n                    ");
            builder.OpenElement(496, "td");
            builder.AddContent(497, p.Manufacturer);
            builder.CloseElement();
            builder.AddMarkupContent(498, "\n                    ");
            builder.OpenElement(499, "td");
            builder.AddAttribute(500, "style", "font-size:.82rem;");
            builder.AddContent(501, p.Model);
            builder.CloseElement();
            builder.AddMarkupContent(502, "\n                    ");
            builder.OpenElement(503, "td");
            builder.AddAttribute(504, "style", "font-weight:600;");
            builder.AddContent(505, p.TotalPages.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(506, "\n                    ");
            builder.OpenElement(507, "td");
            builder.AddAttribute(508, "style", "font-size:.8rem;");
            builder.AddContent(509, string.IsNullOrEmpty(p.Location) ? "—" : p.Location);
            builder.CloseElement();
            if (_tesisVar)
            {
                builder.OpenElement(510, "td");
                builder.AddAttribute(511, "style", "font-size:.78rem; color:var(--text-secondary);");
                // TesisAdi maps the printer's FacilityId to a facility name from _tesisler,
                // falling back to a dash for a null or unmatched id.
                builder.AddContent(512, TesisAdi(p.FacilityId));
                builder.CloseElement();
            }
            builder.OpenElement(513, "td");
            builder.OpenElement(514, "span");
            builder.AddAttribute(515, "class", "badge " + (p.IsOnline ? "badge-success" : "badge-danger"));
            builder.AddContent(516, p.IsOnline ? p.Status : "Çevrimdışı");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(517, "\n                    ");
            builder.OpenElement(518, "td");
            // GetTonerSummary reparses the printer's TonerInfoJson on each render to show the
            // lowest known level.
            builder.AddContent(519, GetTonerSummary(p));
            builder.CloseElement();
            if (_kunyeEnabled)
            {
                builder.OpenElement(520, "td");
                builder.AddAttribute(521, "style", "min-width:120px;");
                // The künye cell swallows clicks so editing, saving or opening the lookup does not
                // also trigger the row's click and open the detail modal.
                builder.AddEventStopPropagationAttribute(522, "onclick", true);
                // Only the row whose Id equals _editingKunyeId shows the input with save and
                // cancel buttons; clicking another row's pencil moves edit mode there and drops
                // unsaved text.
                if (_editingKunyeId == p.Id)
                {
                    builder.OpenElement(523, "div");
                    builder.AddAttribute(524, "style", "display:flex; gap:4px;");
                    builder.OpenElement(525, "input");
                    builder.AddAttribute(526, "type", "text");
                    builder.AddAttribute(527, "class", "form-input");
                    builder.AddAttribute(528, "style", "width:80px; font-size:.75rem; padding:2px 6px;");
                    builder.AddAttribute(529, "value", BindConverter.FormatValue(_editingKunyeValue));
                    builder.AddAttribute(530, "onchange", EventCallback.Factory.CreateBinder(this, value => _editingKunyeValue = value, _editingKunyeValue));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(531, "\n                                    ");
                    builder.OpenElement(532, "button");
                    builder.AddAttribute(533, "class", "btn btn-sm");
                    builder.AddAttribute(534, "style", "padding:1px 6px; font-size:.7rem; background:var(--success-fill); color:white;");
                    builder.AddAttribute(535, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SavePrinterKunye(p.Id)));
                    builder.AddMarkupContent(536, "✓");
                    builder.CloseElement();
                    builder.AddMarkupContent(537, "\n                                    ");
                    builder.OpenElement(538, "button");
                    builder.AddAttribute(539, "class", "btn btn-sm");
                    builder.AddAttribute(540, "style", "padding:1px 6px; font-size:.7rem;");
                    builder.AddAttribute(541, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editingKunyeId = 0; }));
                    builder.AddMarkupContent(542, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(543, "span");
                    builder.AddAttribute(544, "style", "cursor:pointer; font-size:.78rem;");
                    builder.AddAttribute(545, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        _editingKunyeId = p.Id;
                        // The input starts from the printer's current number; changes stay in
                        // _editingKunyeValue until the check button calls SavePrinterKunye.
                        _editingKunyeValue = p.KunyeNo;
                    }));
                    builder.AddContent(546, string.IsNullOrEmpty(p.KunyeNo) ? "—" : p.KunyeNo);
                    builder.AddMarkupContent(547, " ✏\uFE0F\n                                ");
                    builder.CloseElement();
                    // The lookup button needs a stored number and KunyeSorgu.SorguVar; with either
                    // missing only the number and pencil are shown.
                    if (!string.IsNullOrEmpty(p.KunyeNo) && KunyeSorgu.SorguVar)
                    {
                        builder.OpenElement(548, "button");
                        builder.AddAttribute(549, "class", "btn btn-sm");
                        builder.AddAttribute(550, "style", "padding:0 4px; font-size:.7rem; background:none; border:none; cursor:pointer;");
                        builder.AddAttribute(551, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            _kunyePopupNo = p.KunyeNo;
                            _showKunyePopup = true;
                        }));
                        builder.AddMarkupContent(552, "🔍");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.OpenElement(553, "td");
            builder.AddAttribute(554, "style", "font-size:.78rem; color:var(--text-secondary);");
            builder.AddContent(555, p.LastSeen.ToLocalTime().ToString("dd.MM HH:mm"));
            builder.CloseElement();
            if (Auth.HasPermission("printers.scan"))
            {
                builder.OpenElement(556, "td");
                builder.OpenElement(557, "button");
                builder.AddAttribute(558, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(559, "style", "font-size:.7rem; padding:2px 6px;");
                // Stop-propagation is set on the delete button so the confirmation and delete do
                // not also open the detail modal through the row's click.
                builder.AddEventStopPropagationAttribute(560, "onclick", true);
                builder.AddAttribute(561, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePrinter(p.Id)));
                builder.AddMarkupContent(562, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // All setup runs once after the first interactive render; later renders skip it.
        if (!firstRender) return;

        // Subscribing before ConnectAsync means a completion raised as soon as the connection
        // opens is still handled by this page.
        HubService.OnScanCompleted += OnScanCompleted;
        await HubService.ConnectAsync();

        // The four loads run in parallel and each handles its own errors, so one failing
        // endpoint does not block the others from filling in.
        await Task.WhenAll(LoadPrinters(), LoadIpGroups(), LoadKunyeEnabled(), TonerleriYukle());
        // Rendering does not follow OnAfterRenderAsync on its own, so this explicit call is what
        // shows the freshly loaded data.
        StateHasChanged();
    }

    /// <summary>
    /// Raised by the hub service for every scan type; non-printer completions are ignored, so this
    /// page's radar only stops for printer scans.
    /// </summary>
    private void OnScanCompleted(string jobId, string scanType, string message)
    {
        if (scanType != "printer") return;

        // The event arrives outside the component's synchronization context, so state changes and
        // rendering are marshalled through InvokeAsync; the returned task is discarded and not
        // awaited.
        _ = InvokeAsync(async () =>
        {
            _scanning = false;
            // The list is reloaded before the message is set, so the completion text appears
            // alongside the refreshed rows.
            await LoadPrinters();
            _message = message;
            StateHasChanged();
            _ = ClearMessage();
        });
    }

    /// <summary>
    /// Removing the handler keeps the hub service from calling into this component, and from
    /// holding a reference to it, after the user leaves the page.
    /// </summary>
    public void Dispose()
    {
        HubService.OnScanCompleted -= OnScanCompleted;
    }

    /// <summary>
    /// Any failure is swallowed and leaves _ipGroups as it was, which on first load means empty and
    /// hides the group picker.
    /// </summary>
    private async Task LoadIpGroups()
    {
        try
        {
            var client = ApiClient.Create();
            var data = await client.GetFromJsonAsync<List<IpGroupDto>>("api/IpGroup");
            _ipGroups = data ?? [];
        }
        catch { }
    }

    private async Task LoadPrinters()
    {
        try
        {
            var client = ApiClient.Create();
            // Facilities load lazily before the first printer fetch; because a failed facility
            // load leaves the list empty, the next LoadPrinters call tries again.
            if (_tesisler.Count == 0) await TesisleriYukle();
            var data = await client.GetFromJsonAsync<List<PrinterDto>>("api/NetworkScan/printers");
            // Errors are swallowed, so a failed reload keeps the previous list on screen rather
            // than blanking the table.
            _printers = data ?? [];
        }
        catch { }
    }

    private async Task ScanSingle()
    {
        // A blank or whitespace IP returns before any state changes, so nothing is posted and no
        // message is shown.
        if (string.IsNullOrWhiteSpace(_scanIp)) return;
        _scanning = true;
        _message = "Yazıcı taranıyor...";
        // Rendering here shows the disabled buttons and radar before the long request is awaited.
        StateHasChanged();

        try
        {
            var client = ApiClient.Create();
            // The single-IP scan is awaited until the server answers, so the client timeout is
            // raised to two minutes to leave room for the SNMP probe.
            client.Timeout = TimeSpan.FromMinutes(2);
            var resp = await client.PostAsJsonAsync("api/NetworkScan/printers/scan",
                new { IpAddress = _scanIp });

            if (resp.IsSuccessStatusCode)
            {
                await LoadPrinters();
                _message = "Yazıcı tarandı.";
            }
            else
            {
                var msg = await resp.Content.ReadAsStringAsync();
                // A failing status shows the response body as the message, or a fixed fallback
                // when the body is empty.
                _message = !string.IsNullOrEmpty(msg) ? msg : "Yazıcı bulunamadı veya SNMP yanıt vermedi.";
            }
        }
        catch (Exception ex)
        {
            _message = "Hata: " + ex.Turkce();
        }
        finally
        {
            // Unlike subnet scans, a single-IP scan finishes within this call, so the spinner is
            // cleared here whether it succeeded, failed or threw.
            _scanning = false;
        }

        // Fire-and-forget: the message stays for four seconds and is then cleared.
        _ = ClearMessage();
    }

    /// <summary>
    /// Subnet and group scans only start the job; _scanning stays true after a successful post and
    /// is cleared by OnScanCompleted when the server reports the printer scan finished.
    /// </summary>
    private async Task ScanSubnet()
    {
        _scanning = true;
        _message = "Yazıcı taraması yapılıyor... (Başka sayfalara geçebilirsiniz)";
        StateHasChanged();

        try
        {
            var client = ApiClient.Create();

            if (_selectedGroupId > 0)
            {
                // A positive group id takes precedence over the subnet box and returns right after
                // posting, leaving the radar running until the hub event.
                await ApiYanit.Dogrula(client.PostAsync($"api/NetworkScan/printers/scan-group/{_selectedGroupId}", null));
                return;
            }

            // With no group and an empty subnet nothing is posted; the flag is reset here because
            // the catch below would not run.
            if (string.IsNullOrWhiteSpace(_scanSubnet)) { _scanning = false; return; }
            await ApiYanit.Dogrula(client.PostAsJsonAsync("api/NetworkScan/printers/scan-subnet", new { Subnet = _scanSubnet }));
        }
        catch (Exception ex)
        {
            // Any exception from the post or ApiYanit.Dogrula stops the radar at once, since no
            // completion event is expected for a scan that never started.
            _scanning = false;
            _message = "Hata: " + ex.Turkce();
        }
    }

    private void SelectPrinter(PrinterDto p)
    {
        _selectedPrinter = p;
        try
        {
            // A null TonerInfoJson is treated as an empty array, and malformed JSON is caught so
            // opening the modal never fails; both end with an empty toner list.
            _selectedTonerInfo = JsonSerializer.Deserialize<List<TonerInfoDto>>(p.TonerInfoJson ?? "[]") ?? [];
        }
        catch
        {
            _selectedTonerInfo = [];
        }
    }

    private async Task DeletePrinter(int id)
    {
        // The browser confirmation must return true before any request is made; cancelling leaves
        // everything untouched.
        if (!await SilmeOnayi.SorAsync(JS, "Yazıcı silinsin mi?", null, "Evet, sil")) return;
        try
        {
            var client = ApiClient.Create();
            await ApiYanit.Dogrula(client.DeleteAsync($"api/NetworkScan/printers/{id}"));
            // The printer is removed locally instead of reloading the whole list, and the modal
            // closes if it was showing the deleted printer.
            _printers.RemoveAll(p => p.Id == id);
            if (_selectedPrinter?.Id == id) _selectedPrinter = null;
        }
        catch (Exception ex)
        {
            Bildirim.Hata(ex.Turkce());
        }
    }

    /// <summary>
    /// Color names in the supply name win over level, so a "Black" cartridge at 3% still gets the
    /// dark color; only supplies with no recognised color word are colored by level: above 50
    /// green, above 20 amber, else red, e.g. 60 green, 21 amber, 20 red.
    /// </summary>
    private static string GetTonerColor(TonerInfoDto t)
    {
        var name = t.Name.ToLowerInvariant();
        if (name.Contains("cyan")) return "#06b6d4";
        if (name.Contains("magenta")) return "#ec4899";
        if (name.Contains("yellow")) return "#eab308";
        if (name.Contains("black") || name.Contains("siyah")) return "#374151";
        if (t.Percentage > 50) return "#22c55e";
        if (t.Percentage > 20) return "#f59e0b";
        return "#ef4444";
    }

    /// <summary>
    /// Returns a dash for an empty list or unparsable JSON; otherwise the lowest non-negative
    /// percentage, and "OK" when every level is negative; e.g. levels 40, -2 and 15 give "Min:
    /// %15", while only -2 gives "OK".
    /// </summary>
    private string GetTonerSummary(PrinterDto p)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<TonerInfoDto>>(p.TonerInfoJson ?? "[]") ?? [];
            if (!list.Any()) return "—";
            var low = list.Where(t => t.Percentage >= 0).MinBy(t => t.Percentage);
            return low != null ? $"Min: %{low.Percentage}" : "OK";
        }
        catch
        {
            return "—";
        }
    }

    /// <summary>
    /// Only a 12-character value is split into six two-character pairs joined by colons, e.g.
    /// "001122AABBCC" becomes "00:11:22:AA:BB:CC"; any other length is returned unchanged and null
    /// becomes an empty string.
    /// </summary>
    private static string FormatMac(string mac)
    {
        if (string.IsNullOrEmpty(mac) || mac.Length != 12) return mac ?? "";
        return string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
    }

    // ── Künye ──────────────────────────────────────────

    private async Task LoadKunyeEnabled()
    {
        // HazirlaAsync is awaited before reading Etkin so the column flag reflects the prepared
        // settings rather than the field's initial true.
        await KunyeSorgu.HazirlaAsync();
        _kunyeEnabled = KunyeSorgu.Etkin;
    }

    private async Task SavePrinterKunye(int printerId)
    {
        try
        {
            var client = ApiClient.Create();
            // The trimmed number is sent as a JSON string body; a null editing value becomes an
            // empty string, which stores no number.
            await ApiYanit.Dogrula(client.PutAsJsonAsync($"api/NetworkScan/printers/{printerId}/kunye", _editingKunyeValue?.Trim() ?? ""));
            var printer = _printers.FirstOrDefault(x => x.Id == printerId);
            // The local row is updated only after the awaited request completes without throwing,
            // so a failed save keeps the old number on screen.
            if (printer != null) printer.KunyeNo = _editingKunyeValue?.Trim() ?? "";
        }
        catch (Exception ex)
        {
            Bildirim.Hata(ex.Turkce());
        }
        // Edit mode ends after every attempt, successful or not, so a failed save also discards
        // the typed text.
        _editingKunyeId = 0;
    }

    // ── Mesaj temizleme ────────────────────────────────

    private async Task ClearMessage()
    {
        // Waits four seconds and then clears whatever message is current at that point.
        await Task.Delay(4000);
        _message = "";
        StateHasChanged();
    }

    // ── Tesis ──────────────────────────────────────────

    private List<TesisKisaDto> _tesisler = [];
    /// <summary>
    /// True once at least one facility has loaded; it gates the facility column in both the header
    /// and the rows.
    /// </summary>
    private bool _tesisVar => _tesisler.Count > 0;

    /// <summary>
    /// A null id or an id with no matching facility both yield a dash, e.g. FacilityId 7 with no
    /// facility 7 loaded shows "—".
    /// </summary>
    private string TesisAdi(int? id) =>
        id.HasValue ? (_tesisler.FirstOrDefault(t => t.Id == id)?.Name ?? "—") : "—";

    private async Task TesisleriYukle()
    {
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<TesisKisaDto>>("api/Facility");
            _tesisler = liste ?? [];
        }
        catch { _tesisler = []; }
    }

    /// <summary>
    /// Minimal facility shape for the name lookup; GetFromJsonAsync reads JSON with web defaults,
    /// so property names match case-insensitively.
    /// </summary>
    private sealed class TesisKisaDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    // ── Toner uyarıları ────────────────────────────────

    private List<TonerDusukDto> _tonerDusukler = [];
    /// <summary>
    /// Toggled by the low-toner tile; independent of whether the list has loaded.
    /// </summary>
    private bool _tonerListesiAcik;
    private bool _tonerYukleniyor;

    // ── Sayfa tüketim raporu ───────────────────────────

    private bool _tuketimAcik;
    private bool _tuketimYukleniyor;
    /// <summary>
    /// Days sent as the gun query parameter; 30 is both the initial value and the fallback when the
    /// select's value does not parse.
    /// </summary>
    private int _tuketimGun = 30;
    /// <summary>
    /// Null until the first successful load, and kept as the last good report if a later load
    /// fails.
    /// </summary>
    private TuketimDto? _tuketim;

    /// <summary>
    /// Opening fetches data only when no report is held yet; closing and reopening shows the cached
    /// report without a request.
    /// </summary>
    private async Task TuketimAcKapat()
    {
        _tuketimAcik = !_tuketimAcik;
        if (_tuketimAcik && _tuketim == null) await TuketimYukle();
    }

    private async Task TuketimGunDegisti(ChangeEventArgs e)
    {
        // A non-numeric value falls back to 30 days, e.g. "90" yields 90 and an empty value yields
        // 30, and the report is reloaded at once.
        _tuketimGun = int.TryParse(e.Value?.ToString(), out var g) ? g : 30;
        await TuketimYukle();
    }

    /// <summary>
    /// The flag disables the Yenile button while the request runs; finally clears it even when the
    /// request throws.
    /// </summary>
    private async Task TuketimYukle()
    {
        _tuketimYukleniyor = true;
        try
        {
            var veri = await ApiClient.Create()
                .GetFromJsonAsync<TuketimDto>($"api/NetworkScan/printers/tuketim?gun={_tuketimGun}");
            _tuketim = veri;
        }
        catch (Exception ex)
        {
            // On failure the error is shown as a notification and _tuketim keeps its previous
            // value.
            Bildirim.Hata("Tüketim raporu alınamadı: " + ex.Turkce());
        }
        finally { _tuketimYukleniyor = false; }
    }

    /// <summary>
    /// The list is usually already filled by OnAfterRenderAsync, so opening fetches again only when
    /// it is still empty.
    /// </summary>
    private async Task TonerListesiniAcKapa()
    {
        _tonerListesiAcik = !_tonerListesiAcik;
        if (_tonerListesiAcik && _tonerDusukler.Count == 0)
            await TonerleriYukle();
    }

    private async Task TonerleriYukle()
    {
        _tonerYukleniyor = true;
        try
        {
            var liste = await ApiClient.Create()
                .GetFromJsonAsync<List<TonerDusukDto>>("api/NetworkScan/printers/toner-dusuk");
            _tonerDusukler = liste ?? [];
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous list and reports the error as a notification
            // instead of in the inline message line.
            Bildirim.Hata("Toner listesi alınamadı: " + ex.Turkce());
        }
        finally { _tonerYukleniyor = false; }
    }

    /// <summary>
    /// One row of the low-toner report; Yuzde is the remaining level percent that drives both the
    /// text color and the bar width in the card.
    /// </summary>
    private sealed class TonerDusukDto
    {
        public int YaziciId { get; set; }
        public string YaziciAdi { get; set; } = "";
        public string Ip { get; set; } = "";
        public string Model { get; set; } = "";
        public string Konum { get; set; } = "";
        public int? TesisId { get; set; }
        public string TesisAdi { get; set; } = "";
        public string SarfAdi { get; set; } = "";
        public string SarfTuru { get; set; } = "";
        public int Yuzde { get; set; }
        public DateTimeOffset SonGorulme { get; set; }
    }

    /// <summary>
    /// Consumption report for the chosen window; ToplamSayfa feeds the card title and Yazicilar the
    /// table rows.
    /// </summary>
    private sealed class TuketimDto
    {
        public int Gun { get; set; }
        public int YaziciSayisi { get; set; }
        public long ToplamSayfa { get; set; }
        public List<TuketimSatirDto> Yazicilar { get; set; } = [];
    }

    /// <summary>
    /// One printer's consumption row; Tuketim and GunlukOrtalama are nullable so the table can show
    /// a placeholder instead of a number.
    /// </summary>
    private sealed class TuketimSatirDto
    {
        public int PrinterId { get; set; }
        public string Name { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string Model { get; set; } = "";
        public string Location { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public long Baslangic { get; set; }
        public long Bitis { get; set; }
        public int OlcumGunu { get; set; }
        public long? Tuketim { get; set; }
        public long? GunlukOrtalama { get; set; }
    }

    /// <summary>
    /// Printer record as returned by the list endpoint; TonerInfoJson is kept as a raw JSON string
    /// and parsed on demand by SelectPrinter and GetTonerSummary, with "[]" as the default.
    /// </summary>
    private sealed class PrinterDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public long TotalPages { get; set; }
        public string TonerInfoJson { get; set; } = "[]";
        public string Location { get; set; } = "";
        public int? FacilityId { get; set; }
        public bool IsOnline { get; set; }
        public string FirmwareVersion { get; set; } = "";
        public string SysObjectId { get; set; } = "";
        public DateTimeOffset FirstDiscovered { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public string ConnectedSwitchIp { get; set; } = "";
        public string ConnectedSwitchPort { get; set; } = "";
        public string ConnectedSwitchName { get; set; } = "";
        public string KunyeNo { get; set; } = "";
    }

    /// <summary>
    /// One supply entry inside TonerInfoJson; a negative Percentage is rendered as an unknown
    /// level, and Name drives the color choice in GetTonerColor.
    /// </summary>
    private sealed class TonerInfoDto
    {
        public string Index { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public int MaxLevel { get; set; }
        public int CurrentLevel { get; set; }
        public int Percentage { get; set; }
    }

    /// <summary>
    /// IP group as returned by api/IpGroup; when the JSON omits them, IsActive defaults to true and
    /// GroupType to "mixed", which keeps such groups in the scan picker.
    /// </summary>
    private sealed class IpGroupDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Subnets { get; set; } = "";
        public string Description { get; set; } = "";
        public string Color { get; set; } = "#3b82f6";
        public bool IsActive { get; set; } = true;
        public string GroupType { get; set; } = "mixed";
        public string Location { get; set; } = "";
    }

    /// <summary>
    /// Render-mode attribute applied to the page class above, pinning this component to interactive
    /// server rendering.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
