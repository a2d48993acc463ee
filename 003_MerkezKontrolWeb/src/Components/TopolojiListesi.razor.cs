/*
 * Loads the switch panels for one facility from the server and shows them as a collapsible list of
 * switches with a port table under each open one. A search box and an "only occupied ports"
 * checkbox narrow the list through Gorunen. The on-screen tree, the auto-expand rule, and the CSV
 * and print exports all read that same method, so exports match what is on screen. Open switches
 * are kept in a set of switch IPs that survives re-renders. Data is fetched again only when the
 * TesisId parameter changes.
 */
using System.Net;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Ağ haritasının liste karşılığı: aynı switch'ler ve portlar, ağaç olarak.
/// </summary>
public class TopolojiListesi : ComponentBase
{
    /// <summary>
    /// A positive value adds a tesisId query to the request; zero or a negative value requests the
    /// list without it. Only a change in this value triggers a new fetch.
    /// </summary>
    [Parameter] public int TesisId { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole on each successful load, and a null response becomes an empty list. Its
    /// count, not the filtered count, decides the empty-state message and whether the CSV and print
    /// buttons are enabled.
    /// </summary>
    private List<AgSwitchPanelDto> _paneller = new();
    // Kullanıcının açtığı switch'lerin IP'leri.
    private readonly HashSet<string> _acik = new();
    /// <summary>
    /// Holds the raw search text; every use trims it first, so a value made only of spaces filters
    /// nothing.
    /// </summary>
    private string _ara = "";
    private bool _yalnizDolu;
    private string _hata = "";
    private bool _yukleniyor = true;
    /// <summary>
    /// Starts at -1 so the first parameter set loads data for any TesisId other than -1.
    /// </summary>
    private int _yuklenenTesis = -1;

    /// <summary>
    /// Sequence numbers are constants tied to source positions, and the loops reuse the same
    /// numbers on every iteration (67–109 per switch, 110–151 per port row), which Blazor's diffing
    /// expects. The status branches are checked in order: error, then loading, then no data, then
    /// the list.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "liste-serit");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "liste-serit-filtre");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "form-input liste-arama");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "placeholder", "Switch, port, makine, IP, MAC ya da VLAN ara...");
        builder.AddAttribute(8, "aria-label", "Port listesinde ara");
        builder.AddAttribute(9, "value", _ara);
        // Each keystroke updates _ara, and the event callback re-renders the component, so
        // filtering is live rather than applied on submit.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _ara = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "topo-onay");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "checkbox");
        builder.AddAttribute(16, "checked", BindConverter.FormatValue(_yalnizDolu));
        // CreateBinder converts the checkbox value to bool. SetUpdatesAttributeName marks
        // "checked" as the attribute this event changes, so the renderer keeps the DOM state in
        // step.
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, (bool deger) => _yalnizDolu = deger, _yalnizDolu));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(18, " Yalnızca dolu portlar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "liste-serit-islem");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HepsiniAc(true)));
        builder.AddMarkupContent(25, "Tümünü aç");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HepsiniAc(false)));
        builder.AddMarkupContent(30, "Tümünü kapat");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn btn-sm btn-secondary");
        // Enabled whenever any panel is loaded, even when a search hides every switch. In that
        // case the export has only its header row, or only the title when printing.
        builder.AddAttribute(34, "disabled", _paneller.Count == 0);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CsvIndir));
        builder.AddContent(36, "CSV");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(40, "disabled", _paneller.Count == 0);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yazdir));
        builder.AddMarkupContent(42, "Yazdır");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // _hata is reset only after a successful load, so an earlier error keeps showing during a
        // later reload instead of the loading text.
        if (_hata.Length > 0)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "topo-uyari");
            builder.AddContent(45, _hata);
            builder.CloseElement();
        }
        else if (_yukleniyor)
        {
            builder.AddMarkupContent(46, "<div class=\"topo-bos\">Port listesi yükleniyor...</div>");
        }
        else if (_paneller.Count == 0)
        {
            builder.AddMarkupContent(47, "<div class=\"topo-bos\"><b>Taranmış switch yok.</b><br>Switch Yönetimi sekmesinden switch'leri SNMP ile tarayın; portları burada listelenir.</div>");
        }
        else
        {
            // Computed once here for the summary and the loop. Acik may still call Gorunen again
            // for each switch while a search is active.
            var gorunen = Gorunen();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "topo-ozet");
            builder.OpenElement(50, "span");
            builder.OpenElement(51, "b");
            builder.AddContent(52, gorunen.Count);
            builder.CloseElement();
            builder.AddContent(53, " switch");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n        ");
            builder.OpenElement(55, "span");
            builder.OpenElement(56, "b");
            // Both totals come from the filtered port lists. Devices are counted only on ports
            // that survived the search and the occupied-port filter.
            builder.AddContent(57, gorunen.Sum(g => g.Portlar.Count));
            builder.CloseElement();
            builder.AddContent(58, " port");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n        ");
            builder.OpenElement(60, "span");
            builder.OpenElement(61, "b");
            builder.AddContent(62, gorunen.Sum(g => g.Portlar.Sum(p => p.Cihazlar.Count)));
            builder.CloseElement();
            builder.AddMarkupContent(63, " takılı cihaz");
            builder.CloseElement();
            builder.CloseElement();

            // Only a search can empty this list, because the occupied-port filter never drops a
            // switch. A switch whose ports are all down is still listed, with an empty table.
            if (gorunen.Count == 0)
                builder.AddMarkupContent(64, "<div class=\"topo-bos\">Aramayla eşleşen switch ya da port yok.</div>");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "tl-liste");
            foreach (var (sw, portlar) in gorunen)
            {
                // Evaluated once per switch and reused for the arrow glyph, aria-expanded, and
                // whether the body is rendered.
                var acik = Acik(sw);
                builder.OpenElement(67, "section");
                builder.AddAttribute(68, "class", "tl-switch");

                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "tl-bas");
                builder.AddAttribute(72, "aria-expanded", acik ? "true" : "false");
                // The lambda captures this iteration's sw, so each header toggles its own switch.
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Degistir(sw)));
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "tl-ok");
                builder.AddAttribute(76, "aria-hidden", "true");
                builder.AddContent(77, acik ? "▾" : "▸");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                    ");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "tl-ad");
                builder.AddContent(81, sw.Ad);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                    ");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "tl-soluk");
                builder.AddContent(85, sw.SwitchIp);
                builder.CloseElement();
                if (sw.Konum.Length > 0)
                {
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "tl-konum");
                    builder.AddContent(88, sw.Konum);
                    builder.CloseElement();
                }
                // Only a false value shows the offline badge.
                if (sw.Cevrimici == false)
                    builder.AddMarkupContent(89, "<span class=\"tl-kotu\">ÇEVRİMDIŞI</span>");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "tl-sayi");
                // These counts use every port of the switch, not the filtered list. A switch with
                // 24 ports, 3 of them Up, shows "3/24 dolu" even when a search keeps a single
                // port.
                builder.AddContent(92, sw.Portlar.Count(p => p.Durum == "Up"));
                builder.AddContent(93, "/");
                builder.AddContent(94, sw.Portlar.Count);
                builder.AddContent(95, " dolu");
                var hatali = sw.Portlar.Count(p => p.Hata > 0);
                builder.AddContent(96, hatali > 0 ? $" · {hatali} hatalı" : "");
                builder.CloseElement();
                builder.CloseElement();

                if (acik)
                {
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "tl-govde");
                    // The child panel gets the already-loaded DTO as Hazir along with the switch
                    // IP.
                    builder.OpenComponent<SwitchOnPaneli>(99);
                    builder.AddComponentParameter(100, "Hazir", sw);
                    builder.AddComponentParameter(101, "Ip", sw.SwitchIp);
                    builder.CloseComponent();
                    builder.AddMarkupContent(102, "\n                        ");
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "table-container");
                    builder.OpenElement(105, "table");
                    builder.AddAttribute(106, "class", "data-table tl-tablo");
                    builder.AddAttribute(107, "data-sayfalama", "kapali");
                    builder.AddMarkupContent(108, "<thead><tr><th>Port</th><th>Durum</th><th>Hız</th><th>VLAN</th><th>Takılı cihaz</th><th>IP</th><th>MAC</th><th>Hata</th></tr></thead>\n                                ");
                    builder.OpenElement(109, "tbody");
                    // Rows come from the filtered port list, so the table can be shorter than the
                    // header counts suggest.
                    foreach (var p in portlar)
                        PortSatiri(builder, p);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Component-scoped styles are emitted on every render, after all branches, so they apply
        // in the loading, error and list states alike.
        builder.AddMarkupContent(152, "<style>\n    .tl-liste { display: grid; gap: 8px; }\n    .tl-switch { border: 1px solid var(--border-color); border-radius: 10px; background: var(--bg-card); min-width: 0; }\n    .tl-bas { display: flex; flex-wrap: wrap; align-items: baseline; gap: 4px 12px; width: 100%; text-align: left; padding: 10px 14px; background: none; border: 0; color: var(--text-primary); cursor: pointer; font-size: .86rem; }\n    .tl-bas:hover { background: var(--bg-hover); border-radius: 10px; }\n    .tl-ok { width: 12px; color: var(--text-secondary); }\n    .tl-ad { font-weight: 700; overflow-wrap: anywhere; }\n    .tl-soluk { color: var(--text-secondary); }\n    .tl-iyi { color: var(--success-text); font-weight: 600; }\n    .tl-kotu { color: var(--danger-text); font-weight: 700; font-size: .72rem; }\n    .tl-konum { font-size: .74rem; border: 1px solid var(--border-color); border-radius: 999px; padding: 0 8px; color: var(--text-secondary); }\n    .tl-sayi { margin-left: auto; color: var(--text-secondary); font-size: .8rem; white-space: nowrap; }\n    .tl-govde { padding: 4px 14px 14px; display: grid; gap: 12px; min-width: 0; }\n    .tl-tablo td { vertical-align: top; font-size: .8rem; }\n    .tl-mono { font-family: var(--font-mono, monospace); font-size: .76rem; white-space: nowrap; }\n</style>");
    }

    /// <summary>Açık bir switch'in tablosundaki tek port satırı.</summary>
    private static void PortSatiri(RenderTreeBuilder builder, AgPortDto p)
    {
        // Static and driven only by the port DTO. It is called once per port inside the tbody
        // loop, and its sequence numbers 110–151 repeat on every call.
        builder.OpenElement(110, "tr");

        builder.OpenElement(111, "td");
        builder.AddAttribute(112, "class", "tl-mono");
        // An empty port name falls back to "Port " plus the port number, for example "Port 7".
        builder.AddContent(113, p.Ad.Length > 0 ? p.Ad : "Port " + p.No);
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                                            ");

        builder.OpenElement(115, "td");
        builder.OpenElement(116, "span");
        // Highlighted only when the port is Up and not administratively closed. A closed port that
        // is Up still gets the muted class.
        builder.AddAttribute(117, "class", !p.Kapatilmis && p.Durum == "Up" ? "tl-iyi" : "tl-soluk");
        builder.AddContent(118, DurumYaz(p));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                                            ");

        builder.OpenElement(120, "td");
        builder.AddContent(121, p.Hiz);
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                                            ");

        builder.OpenElement(123, "td");
        // A VLAN of zero or below is left blank.
        builder.AddContent(124, p.Vlan > 0 ? p.Vlan.ToString() : "");
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                                            ");

        builder.OpenElement(126, "td");
        // The neighbor arrow shows on uplink ports, or on ports that have a neighbor name but no
        // devices. An uplink without a neighbor name shows the "unknown far end" text, and a
        // non-uplink port that has devices hides its neighbor.
        if (p.Uplink || (p.KomsuAd.Length > 0 && p.Cihazlar.Count == 0))
        {
            builder.OpenElement(127, "span");
            builder.AddMarkupContent(128, "→ ");
            builder.AddContent(129, p.KomsuAd.Length > 0 ? p.KomsuAd : "karşı ucu bilinmiyor");
            builder.AddContent(130, p.KomsuPort.Length > 0 ? " [" + p.KomsuPort + "]" : "");
            builder.CloseElement();
        }
        foreach (var c in p.Cihazlar)
        {
            builder.OpenElement(131, "div");
            // Devices with an AgentId render through MakineAdi. Others show their name, or a fixed
            // "unregistered device" label when the name is empty.
            if (c.AgentId.Length > 0)
            {
                builder.OpenComponent<MakineAdi>(132);
                builder.AddComponentParameter(133, "Ad", c.Ad);
                builder.AddComponentParameter(134, "AgentId", c.AgentId);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(135, c.Ad.Length > 0 ? c.Ad : "Kayıtlı olmayan cihaz");
            }
            if (c.Kullanici.Length > 0)
            {
                builder.OpenElement(136, "span");
                builder.AddAttribute(137, "class", "tl-soluk");
                builder.AddMarkupContent(138, " · ");
                builder.AddContent(139, c.Kullanici);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(140, "\n                                            ");

        builder.OpenElement(141, "td");
        // Only devices without an AgentId get an IP line, while the MAC column lists every device,
        // so the lines in these two cells need not pair up one to one.
        foreach (var c in p.Cihazlar.Where(c => c.AgentId.Length == 0))
        {
            builder.OpenElement(142, "div");
            builder.AddContent(143, c.Ip);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n                                            ");

        builder.OpenElement(145, "td");
        builder.AddAttribute(146, "class", "tl-mono");
        foreach (var c in p.Cihazlar)
        {
            builder.OpenElement(147, "div");
            builder.AddContent(148, c.Mac);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n                                            ");

        builder.OpenElement(150, "td");
        // "N0" adds culture-specific group separators, so 12345 errors can show as "12,345" or
        // "12.345".
        builder.AddContent(151, p.Hata > 0 ? p.Hata.ToString("N0") : "");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// An unchanged TesisId returns at once, so parent re-renders do not refetch. _yuklenenTesis is
    /// set before the await, so a repeated parameter set for the same facility during a load also
    /// returns early.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (TesisId == _yuklenenTesis) return;
        _yuklenenTesis = TesisId;
        _yukleniyor = true;
        try
        {
            var yol = TesisId > 0 ? $"api/AgHarita/liste?tesisId={TesisId}" : "api/AgHarita/liste";
            // A client is created for each load. A JSON null response becomes an empty list rather
            // than leaving the old data in place.
            _paneller = await ApiClient.Create().GetFromJsonAsync<List<AgSwitchPanelDto>>(yol) ?? new();
            _hata = "";
        }
        catch (Exception ex)
        {
            // On failure _paneller keeps its previous contents, but the render shows only the
            // translated error message because the error branch comes first.
            _hata = "Port listesi yüklenemedi: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally
        {
            _yukleniyor = false;
        }
    }

    /// <summary>
    /// True only for text that is not blank after trimming; it gates the auto-expand rule.
    /// </summary>
    private bool Arama => _ara.Trim().Length > 0;

    /// <summary>Bir port araştırılan metinle uyuyor mu — port, takılı cihaz ya da VLAN üzerinden.</summary>
    private static bool PortUyar(string ara, AgPortDto p)
    {
        // VLAN is matched as the text "vlan " plus the number, so a query such as "vlan 20" can
        // hit a port. A VLAN of zero adds an empty string instead.
        if (AramaMetni.Eslesir(ara, p.Ad, p.KomsuAd, p.VlanAdi, p.Vlan > 0 ? "vlan " + p.Vlan : "")) return true;
        return p.Cihazlar.Any(c => AramaMetni.Eslesir(ara, c.Ad, c.Ip, c.Mac, c.Kullanici));
    }

    private List<(AgSwitchPanelDto Sw, List<AgPortDto> Portlar)> Gorunen()
    {
        var ara = _ara.Trim();
        var sonuc = new List<(AgSwitchPanelDto, List<AgPortDto>)>();
        foreach (var sw in _paneller)
        {
            var portlar = sw.Portlar.AsEnumerable();
            if (_yalnizDolu) portlar = portlar.Where(p => p.Durum == "Up");
            if (ara.Length > 0 && !AramaMetni.Eslesir(ara, sw.Ad, sw.SwitchIp, sw.Konum, sw.Model))
            {
                // Switch aramayla eşleşmiyorsa yalnız uyan portlarını tut; switch'in kendisi
                // eşleşiyorsa tüm portları kalır, o dalda daraltma yok.
                portlar = portlar.Where(p => PortUyar(ara, p));
                // A switch is skipped only here, in the search branch. Without a search, every
                // loaded switch appears even with zero ports.
                if (!portlar.Any()) continue;
            }
            sonuc.Add((sw, portlar.ToList()));
        }
        return sonuc;
    }

    /// <summary>Kullanıcının açtığı switch'ler açıktır; arama yapılırken en çok 8 switch
    /// görünüyorsa hepsi açılır.</summary>
    private bool Acik(AgSwitchPanelDto sw) => _acik.Contains(sw.SwitchIp) || (Arama && Gorunen().Count <= 8);

    /// <summary>
    /// Remove returns false when the IP is absent, and the IP is then added, so one call toggles.
    /// While a search shows at most 8 switches, Acik reports each one open regardless of this set,
    /// so toggling only changes what remains open after the search is cleared.
    /// </summary>
    private void Degistir(AgSwitchPanelDto sw)
    {
        if (!_acik.Remove(sw.SwitchIp)) _acik.Add(sw.SwitchIp);
    }

    /// <summary>
    /// Clears first so "close all" empties the set. "Open all" adds every loaded switch, including
    /// ones the current filter hides.
    /// </summary>
    private void HepsiniAc(bool ac)
    {
        _acik.Clear();
        if (ac) foreach (var sw in _paneller) _acik.Add(sw.SwitchIp);
    }

    /// <summary>
    /// Precedence is closed, then not Up ("Boş"), then Uplink versus Açık. A closed port that is Up
    /// therefore reads "Kapatılmış".
    /// </summary>
    private static string DurumYaz(AgPortDto p)
    {
        if (p.Kapatilmis) return "Kapatılmış";
        if (p.Durum != "Up") return "Boş";
        return p.Uplink ? "Uplink" : "Açık";
    }

    // ---------------- Sunum çıktıları ----------------

    /// <summary>Listede görülen haliyle (arama, yalnız dolu) switch başına bir tablo olarak yazdırır.</summary>
    private async Task Yazdir()
    {
        // The print HTML is built as text, and every data value passes through Enc before it is
        // inserted.
        var parcalar = new System.Text.StringBuilder();
        parcalar.Append("<h1>Ağ port listesi</h1><p>").Append(Enc(Saat.Bicim(Saat.Simdi))).Append("</p>");
        // Rows are grouped by switch name, IP and location. GroupBy keeps first-appearance order,
        // so switches print in list order, and two panels with identical values for all three fall
        // into one group.
        foreach (var grup in Satirlar().GroupBy(s => (s[0], s[1], s[2])))
        {
            parcalar.Append("<h2>").Append(Enc(grup.Key.Item1)).Append(" <small>").Append(Enc(grup.Key.Item2));
            if (grup.Key.Item3.Length > 0) parcalar.Append(" · ").Append(Enc(grup.Key.Item3));
            parcalar.Append("</small></h2><table><thead><tr>");
            // The first three columns move into the group heading, so both the header and the
            // cells skip them.
            foreach (var b in Basliklar.Skip(3)) parcalar.Append("<th>").Append(Enc(b)).Append("</th>");
            parcalar.Append("</tr></thead><tbody>");
            foreach (var s in grup)
            {
                parcalar.Append("<tr>");
                foreach (var hucre in s.Skip(3)) parcalar.Append("<td>").Append(Enc(hucre)).Append("</td>");
                parcalar.Append("</tr>");
            }
            parcalar.Append("</tbody></table>");
        }
        try
        {
            // Any exception from the JS call, including a missing mkYazdir function, is reduced to
            // a single notification.
            await JS.InvokeVoidAsync("mkYazdir", "Ağ port listesi", parcalar.ToString());
        }
        catch
        {
            Bildirim.Hata("Yazdırma penceresi açılamadı.");
        }
    }

    private async Task CsvIndir()
    {
        // The file name carries the current time as year-month-day and hour-minute from
        // Saat.Simdi.
        var ad = $"ag-port-listesi-{Saat.Simdi:yyyyMMdd-HHmm}.csv";
        // Cells are separated by semicolons, and each one is quoted by Csv, including the header
        // row.
        var satirlar = new List<string> { string.Join(";", Basliklar.Select(Csv)) };
        satirlar.AddRange(Satirlar().Select(s => string.Join(";", s.Select(Csv))));
        // The assembled lines and file name are handed to DosyaIndirme with the JS runtime, which
        // does the actual download.
        await Services.DosyaIndirme.CsvAsync(JS, ad, satirlar);
    }

    /// <summary>Görülen ağaçtaki her port ve her cihaz bir satıra inerek — CSV, Excel'e açılınca düz bir
    /// tablo olur. Cihazsız portlar da atlanmaz; boş port raporun bir parçasıdır.</summary>
    private IEnumerable<string[]> Satirlar()
    {
        // Evaluated lazily, and each enumeration reruns Gorunen, so the print and CSV paths each
        // filter independently. A port with N devices yields N rows, and a port with no devices
        // yields one row.
        foreach (var (sw, portlar) in Gorunen())
        {
            foreach (var p in portlar)
            {
                var port = p.Ad.Length > 0 ? p.Ad : "Port " + p.No;
                var komsu = p.KomsuAd.Length > 0 ? "→ " + p.KomsuAd + (p.KomsuPort.Length > 0 ? " [" + p.KomsuPort + "]" : "") : "";
                if (p.Cihazlar.Count == 0)
                    yield return new[] { sw.Ad, sw.SwitchIp, sw.Konum, port, DurumYaz(p), p.Hiz, p.Vlan > 0 ? p.Vlan.ToString() : "", komsu, "", "", "", p.Hata > 0 ? p.Hata.ToString() : "" };
                foreach (var c in p.Cihazlar)
                    yield return new[]
                    {
                        sw.Ad, sw.SwitchIp, sw.Konum, port, DurumYaz(p),
                        p.Hiz, p.Vlan > 0 ? p.Vlan.ToString() : "",
                        c.Ad.Length > 0 ? c.Ad : "Kayıtlı olmayan cihaz", c.Ip, c.Mac, c.Kullanici,
                        p.Hata > 0 ? p.Hata.ToString() : "",
                    };
            }
        }
    }

    /// <summary>
    /// Twelve columns that must stay in step with the arrays built in Satirlar. The first three
    /// also form the print group heading.
    /// </summary>
    private static readonly string[] Basliklar =
        { "Switch", "Switch IP", "Konum", "Port", "Durum", "Hız", "VLAN", "Takılı cihaz", "IP", "MAC", "Kullanıcı", "Hata" };

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so a value of 5" becomes
    /// "5""". Null becomes an empty quoted cell.
    /// </summary>
    private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Treats null as an empty string before HTML-encoding, so the print builder can pass DTO
    /// fields directly.
    /// </summary>
    internal static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
}
