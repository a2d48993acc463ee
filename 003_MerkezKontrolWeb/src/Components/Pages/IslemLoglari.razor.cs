/*
 * A Blazor page, run in interactive server mode, that shows the panel's operation log fetched from
 * the server API. It can be filtered by group, user, action, day range and free text, exported to
 * CSV, and each row's before and after values can be opened in a dialog. On start,
 * OnInitializedAsync checks the audit.view permission. It then loads the dropdown options
 * (Suzgecler) and then the records (Yukle). Every filter change writes its field and calls Yukle
 * again, and BuildRenderTree draws the whole page by hand from those fields. The shared _ayrinti
 * field decides whether the before/after dialog is shown.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// İşlem logu sayfası: panelde yapılan işlemlerin kaydı. Yönetici tüm tesisleri
/// görür; tesis yetkilisi yalnızca kendi tesisindeki bilgisayarlara ait olanları.
/// Süzgeç seçenekleri de sunucudan geliyor.
/// </summary>
[Route("/islem-loglari")]
[IslemLoglari.SunucuEtkilesim]
public class IslemLoglari : ComponentBase
{
    /// <summary>
    /// One log row as deserialized from the server JSON. Result defaults to "ok", and any other
    /// value makes the row tinted red and adds a badge with that value in the detail cell.
    /// </summary>
    private sealed class SatirDto
    {
        public long Id { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string Username { get; set; } = "";
        public string Ip { get; set; } = "";
        public string Action { get; set; } = "";
        public string Category { get; set; } = "";
        public string TargetAgentId { get; set; } = "";
        public string TargetName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string Detail { get; set; } = "";
        public string? BeforeValue { get; set; }
        public string? AfterValue { get; set; }
        public string Result { get; set; } = "ok";
    }

    /// <summary>
    /// Response of the list call. TotalCount is the server-side match count and can exceed
    /// Items.Count, because Yukle always asks for at most 300 rows.
    /// </summary>
    private sealed class YanitDto
    {
        public int TotalCount { get; set; }
        public List<SatirDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Dropdown options sent by the server. Each list feeds one select rendered through
    /// SuzgecSecimi, after a leading "Tümü" entry.
    /// </summary>
    private sealed class SuzgecDto
    {
        public List<string> Kumeler { get; set; } = new();
        public List<string> Eylemler { get; set; } = new();
        public List<string> Kullanicilar { get; set; } = new();
    }

    /// <summary>
    /// Applied to the page class so it renders with InteractiveServer. The onclick, onchange and
    /// oninput callbacks below then run on the server over the live circuit.
    /// </summary>
    private sealed class SunucuEtkilesimAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Options for the "Son" select. Deger is the option's value string, which the binder turns
    /// into the int _gun. The default 30 matches an entry, so the select starts on "30 gün".
    /// </summary>
    private static readonly (string Deger, string Yazi)[] GunSecenekleri =
    {
        ("1", "1 gün"), ("7", "7 gün"), ("30", "30 gün"), ("90", "90 gün"), ("365", "1 yıl")
    };

    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Rows currently shown; replaced as a whole by each successful Yukle and left as they were
    /// when a load fails.
    /// </summary>
    private List<SatirDto> _kayitlar = new();
    private List<string> _kumeler = new();
    private List<string> _eylemler = new();
    private List<string> _kullanicilar = new();

    /// <summary>
    /// An empty string means no filter, matching the "Tümü" option; Yukle leaves empty filters out
    /// of the query.
    /// </summary>
    private string _kume = "";
    private string _kullanici = "";
    private string _eylem = "";
    private string _ara = "";
    /// <summary>
    /// Days of history to request; always one of the GunSecenekleri values because it is only set
    /// from that select.
    /// </summary>
    private int _gun = 30;
    /// <summary>
    /// Starts true so the first render shows the spinner and a disabled "Yenile" until the initial
    /// load finishes.
    /// </summary>
    private bool _yukleniyor = true;
    private int _toplam;
    /// <summary>
    /// Row whose before/after dialog is open; null means the dialog is closed.
    /// </summary>
    private SatirDto? _ayrinti;

    /// <summary>
    /// Builds the markup imperatively. Every call site uses a fixed sequence number so the diff can
    /// match elements between renders. Loops reuse the same numbers for every iteration, as Blazor
    /// expects for repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik => baslik.AddContent(2, "İşlem Logu - Talvirio")));
        builder.CloseComponent();

        // Without audit.view only the page title and a message are rendered; OnInitializedAsync
        // makes the same check and then loads nothing.
        if (!Auth.HasPermission("audit.view"))
        {
            builder.AddMarkupContent(3, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa başlığı, açıklama ve üst düğmeler
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "me-page-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "me-page-title");
        builder.AddMarkupContent(9, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><line x1=\"9\" y1=\"15\" x2=\"15\" y2=\"15\"></line><line x1=\"9\" y1=\"11\" x2=\"15\" y2=\"11\"></line></svg>\n İşlem Logu\n ");
        builder.OpenComponent<SayfaNotu>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(not => not.AddMarkupContent(12,
            "Panelde yapılan işlemlerin kaydı: <b>kim, ne zaman, hangi IP'den, hangi bilgisayarda, ne yaptı.</b> " +
            "Yeniden başlatma, komut çalıştırma, servis ve görev işlemleri, yazılım dağıtımı, oturum düşürme, " +
            "kural ve kullanıcı değişiklikleri bu listeye düşer; değişen ayarların önceki ve yeni değeri de saklanır.<br>" +
            "Tesis yetkilisi yalnızca kendi tesisindeki bilgisayarlara ait işlemleri ve kendi yaptıklarını görür.")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display:flex; gap:8px;");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CsvIndir));
        // Export is disabled when no rows are loaded; the CSV holds only the loaded rows, not the
        // full server total.
        builder.AddAttribute(18, "disabled", _kayitlar.Count == 0);
        builder.AddContent(19, "CSV");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        // Refresh stays disabled while a load is in progress.
        builder.AddAttribute(23, "disabled", _yukleniyor);
        builder.AddContent(24, "Yenile");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Süzgeç kartı
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "card");
        builder.AddAttribute(27, "style", "margin-bottom:16px;");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "style", "padding:12px 16px; display:flex; gap:10px; flex-wrap:wrap; align-items:end;");

        // Each dropdown stores its value, turning null into an empty string, and reloads at once.
        // The sequence numbers 30–32 open separate regions, so the inner numbering in SuzgecSecimi
        // does not collide.
        SuzgecSecimi(builder, 30, "Küme", "width:140px;", _kume,
            async v => { _kume = v ?? ""; await Yukle(); }, _kumeler);
        SuzgecSecimi(builder, 31, "Kullanıcı", "width:160px;", _kullanici,
            async v => { _kullanici = v ?? ""; await Yukle(); }, _kullanicilar);
        SuzgecSecimi(builder, 32, "Eylem", "width:200px;", _eylem,
            async v => { _eylem = v ?? ""; await Yukle(); }, _eylemler);

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "style", "display:flex; flex-direction:column; gap:3px;");
        builder.AddMarkupContent(35, Etiket("Son"));
        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "class", "form-input");
        builder.AddAttribute(38, "style", "width:110px;");
        // Two-way binding on _gun: the value is formatted for the select, and CreateBinder parses
        // the chosen option string back to int before the reload. SetUpdatesAttributeName lets the
        // renderer keep the value attribute in sync with the browser.
        builder.AddAttribute(39, "value", BindConverter.FormatValue(_gun));
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, async (int v) => { _gun = v; await Yukle(); }, _gun));
        builder.SetUpdatesAttributeName("value");
        foreach (var (deger, yazi) in GunSecenekleri)
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", deger);
            builder.AddContent(43, yazi);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "style", "display:flex; flex-direction:column; gap:3px; flex:1; min-width:180px;");
        builder.AddMarkupContent(46, Etiket("Ara (bilgisayar / ayrıntı)"));
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "class", "form-input");
        builder.AddAttribute(49, "placeholder", "EAH-PC-12 ya da OneDrive...");
        // Typing only stores the text through oninput; a search is sent when Enter triggers
        // AramaTus or when "Listele" is pressed.
        builder.AddAttribute(50, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, AramaTus));
        builder.AddAttribute(51, "value", BindConverter.FormatValue(_ara));
        builder.AddAttribute(52, "oninput", EventCallback.Factory.CreateBinder(this, v => _ara = v ?? "", _ara));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddContent(56, "Listele");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Kayıt listesi
        if (_yukleniyor)
        {
            builder.AddMarkupContent(57, "<div class=\"spinner\"></div>");
        }
        else
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "card");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "card-header");
            builder.OpenElement(62, "h3");
            builder.AddAttribute(63, "class", "card-title");
            builder.AddContent(64, _toplam);
            builder.AddMarkupContent(65, " kayıt\n");
            // Shown when the server matched more rows than it returned. For example, TotalCount
            // 1250 with 300 items reads "1250 kayıt — ilk 300 gösteriliyor".
            if (_kayitlar.Count < _toplam)
            {
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "style", "color:var(--text-muted); font-size:.8rem; font-weight:400;");
                builder.AddContent(68, $" — ilk {_kayitlar.Count} gösteriliyor");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Shown both when nothing matches and when the first load failed and left the list
            // empty.
            if (_kayitlar.Count == 0)
            {
                builder.AddMarkupContent(69, "<div style=\"padding:24px; color:var(--text-muted); font-size:.85rem;\">Bu süzgeçlere uyan kayıt yok. İşlem logu 2.14.0 ile başladı; daha eski işlemler burada görünmez.</div>");
            }
            else
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "style", "overflow-x:auto;");
                builder.OpenElement(72, "table");
                builder.AddAttribute(73, "class", "data-table");
                builder.AddMarkupContent(74, "<thead><tr><th style=\"width:135px;\">Tarih</th><th>Kullanıcı</th><th>Eylem</th><th>Hedef</th><th>Tesis</th><th>Ayrıntı</th><th style=\"width:60px;\"></th></tr></thead>");
                builder.OpenElement(75, "tbody");
                foreach (var l in _kayitlar)
                {
                    builder.OpenElement(76, "tr");
                    // Any row whose Result is not exactly "ok" gets a faint red background.
                    builder.AddAttribute(77, "style", l.Result == "ok" ? "" : "background:#dc262610;");

                    builder.OpenElement(78, "td");
                    builder.AddAttribute(79, "style", "white-space:nowrap; font-size:.78rem;");
                    // ToLocalTime runs on the server in this render mode, so the time shown is in
                    // the server's time zone; the CSV uses the same conversion and format.
                    builder.AddContent(80, l.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                    builder.CloseElement();

                    builder.OpenElement(81, "td");
                    builder.AddAttribute(82, "style", "font-size:.8rem;");
                    builder.AddContent(83, l.Username);
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "style", "color:var(--text-muted); font-size:.72rem;");
                    builder.AddContent(86, l.Ip);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(87, "td");
                    builder.AddAttribute(88, "style", "font-size:.8rem;");
                    builder.OpenElement(89, "span");
                    builder.AddAttribute(90, "class", "badge");
                    builder.AddAttribute(91, "style", "background:var(--bg-secondary); color:var(--text-secondary);");
                    builder.AddContent(92, l.Category);
                    builder.CloseElement();
                    builder.OpenElement(93, "div");
                    builder.OpenElement(94, "code");
                    builder.AddAttribute(95, "style", "font-size:.74rem;");
                    builder.AddContent(96, l.Action);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(97, "td");
                    builder.AddAttribute(98, "style", "font-size:.8rem;");
                    builder.AddContent(99, l.TargetName);
                    builder.CloseElement();

                    builder.OpenElement(100, "td");
                    builder.AddAttribute(101, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(102, l.TesisAdi);
                    builder.CloseElement();

                    builder.OpenElement(103, "td");
                    builder.AddAttribute(104, "style", "font-size:.78rem; max-width:340px; word-break:break-word;");
                    builder.AddContent(105, l.Detail);
                    if (l.Result != "ok")
                    {
                        builder.OpenElement(106, "span");
                        builder.AddAttribute(107, "class", "badge");
                        builder.AddAttribute(108, "style", "background:#dc262622; color:var(--danger-text);");
                        builder.AddContent(109, l.Result);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(110, "td");
                    builder.AddAttribute(111, "style", "text-align:right;");
                    // The button appears only when at least one of the two values is non-empty, so
                    // rows without stored values offer nothing to open.
                    if (!string.IsNullOrEmpty(l.BeforeValue) || !string.IsNullOrEmpty(l.AfterValue))
                    {
                        builder.OpenElement(112, "button");
                        builder.AddAttribute(113, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(114, "style", "font-size:.7rem; padding:2px 8px;");
                        // The lambda captures the foreach variable l, which is a fresh variable
                        // each iteration, so each button opens its own row.
                        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ayrinti = l; }));
                        builder.AddContent(116, "Önce/Sonra");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Önce/sonra penceresi
        if (_ayrinti != null)
        {
            // Full-screen overlay with the dialog centred. It closes only through the "Kapat"
            // button, which sets _ayrinti back to null.
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "card");
            builder.AddAttribute(121, "style", "max-width:720px; width:92%; padding:20px; max-height:80vh; overflow:auto;");

            builder.OpenElement(122, "h3");
            builder.AddAttribute(123, "style", "margin:0 0 6px; font-size:.95rem;");
            builder.AddContent(124, $"{_ayrinti.Action} — {_ayrinti.TargetName}");
            builder.CloseElement();

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "style", "color:var(--text-muted); font-size:.78rem; margin-bottom:14px;");
            builder.AddContent(127, $"{_ayrinti.Username} · {_ayrinti.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")} · {_ayrinti.Ip}");
            builder.CloseElement();

            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "style", "display:grid; grid-template-columns:1fr 1fr; gap:12px;");
            // The two boxes use regions 130 and 131; a null value shows "—", while an empty string
            // shows an empty box.
            DegerKutusu(builder, 130, "ÖNCE", _ayrinti.BeforeValue);
            DegerKutusu(builder, 131, "SONRA", _ayrinti.AfterValue);
            builder.CloseElement();

            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "style", "display:flex; justify-content:flex-end; margin-top:16px;");
            builder.OpenElement(134, "button");
            builder.AddAttribute(135, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ayrinti = null; }));
            builder.AddContent(137, "Kapat");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Returns a label as raw markup. The text is inserted without escaping, and every caller here
    /// passes a literal label.
    /// </summary>
    private static string Etiket(string yazi) =>
        $"<label style=\"font-size:.72rem; color:var(--text-muted);\">{yazi}</label>";

    /// <summary>
    /// Renders one labelled filter select inside its own region, so the local sequence numbers 0–13
    /// can be reused by each call. The first option has a bare value attribute, so choosing "Tümü"
    /// hands an empty value to degistir. The other options use the server strings as both value and
    /// text.
    /// </summary>
    private void SuzgecSecimi(RenderTreeBuilder builder, int sira, string etiket, string genislik, string secili,
        Func<string?, Task> degistir, List<string> secenekler)
    {
        builder.OpenRegion(sira);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; flex-direction:column; gap:3px;");
        builder.AddMarkupContent(2, Etiket(etiket));
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "form-input");
        builder.AddAttribute(5, "style", genislik);
        builder.AddAttribute(6, "value", BindConverter.FormatValue(secili));
        // The binder passes the selected string to degistir and awaits it, so the reload finishes
        // inside the same change event.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, degistir, secili));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value");
        builder.AddContent(10, "Tümü");
        builder.CloseElement();
        foreach (var secenek in secenekler)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", secenek);
            builder.AddContent(13, secenek);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one labelled pre block inside a region numbered by sira. pre-wrap and break-word
    /// keep long single-line values inside the half-width column.
    /// </summary>
    private static void DegerKutusu(RenderTreeBuilder builder, int sira, string baslik, string? deger)
    {
        builder.OpenRegion(sira);
        builder.OpenElement(0, "div");
        builder.AddMarkupContent(1, $"<div style=\"font-size:.76rem; color:var(--text-muted); margin-bottom:4px;\">{baslik}</div>");
        builder.OpenElement(2, "pre");
        builder.AddAttribute(3, "style", "background:var(--bg-secondary); padding:10px; border-radius:6px; font-size:.76rem; white-space:pre-wrap; word-break:break-word;");
        builder.AddContent(4, deger ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The filter options are loaded first and the records second, one after the other. A failure
    /// in Suzgecler does not stop the record load, because Suzgecler catches its own errors.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("audit.view")) return;
        await Suzgecler();
        await Yukle();
    }

    /// <summary>
    /// Fetches the dropdown options. A null response or any exception leaves the lists empty, and
    /// the selects then offer only "Tümü".
    /// </summary>
    private async Task Suzgecler()
    {
        try
        {
            var s = await ApiClient.Create().GetFromJsonAsync<SuzgecDto>("api/IslemLog/filters");
            _kumeler = s?.Kumeler ?? new();
            _eylemler = s?.Eylemler ?? new();
            _kullanicilar = s?.Kullanicilar ?? new();
        }
        catch { /* süzgeç listeleri olmadan da yükleme yapılır */ }
    }

    /// <summary>
    /// Reloads only on Enter; other keys do nothing.
    /// </summary>
    private async Task AramaTus(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Yukle();
    }

    /// <summary>
    /// Builds the query from the current fields and replaces the shown rows. gun and pageSize=300
    /// are always sent. Group, user and action are added only when non-empty, and the search is
    /// trimmed and skipped when blank. Every value is escaped. For example, _gun 7 and _kume "A B"
    /// give "api/IslemLog?gun=7&amp;pageSize=300&amp;kume=A%20B".
    /// </summary>
    private async Task Yukle()
    {
        // Set before the first await so the render that happens while the request runs shows the
        // spinner.
        _yukleniyor = true;
        try
        {
            var url = $"api/IslemLog?gun={_gun}&pageSize=300";
            if (!string.IsNullOrEmpty(_kume)) url += "&kume=" + Uri.EscapeDataString(_kume);
            if (!string.IsNullOrEmpty(_kullanici)) url += "&kullanici=" + Uri.EscapeDataString(_kullanici);
            if (!string.IsNullOrEmpty(_eylem)) url += "&eylem=" + Uri.EscapeDataString(_eylem);
            if (!string.IsNullOrWhiteSpace(_ara)) url += "&ara=" + Uri.EscapeDataString(_ara.Trim());

            var c = ApiClient.Create();
            var yanit = await c.GetFromJsonAsync<YanitDto>(url);
            // A null body clears the list and zeroes the total instead of throwing.
            _kayitlar = yanit?.Items ?? new();
            _toplam = yanit?.TotalCount ?? 0;
        }
        catch (Exception ex)
        {
            // On failure the earlier rows and total stay on screen and the error is shown as a
            // notification; finally always clears the loading flag.
            Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
        finally { _yukleniyor = false; }
    }

    private async Task CsvIndir()
    {
        // Header and rows use semicolons as separators. Every text field goes through Ctk so a
        // value cannot add columns or lines.
        var satirlar = new List<string> { "Tarih;Kullanici;IP;Kume;Eylem;Hedef;Tesis;Ayrinti;Onceki;Yeni;Sonuc" };
        satirlar.AddRange(_kayitlar.Select(l =>
            string.Join(';',
                l.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                Ctk(l.Username), Ctk(l.Ip), Ctk(l.Category), Ctk(l.Action),
                Ctk(l.TargetName), Ctk(l.TesisAdi), Ctk(l.Detail),
                Ctk(l.BeforeValue), Ctk(l.AfterValue), Ctk(l.Result))));

        // The file name carries a yyyyMMdd-HHmm stamp from the server's local clock.
        var dosya = $"islem-logu-{DateTime.Now:yyyyMMdd-HHmm}.csv";
        await DosyaIndirme.CsvAsync(JS, dosya, satirlar);
    }

    /// <summary>
    /// Makes a CSV cell from a text: null becomes empty, semicolons become commas, and CR and LF
    /// become spaces. Each record therefore stays on one line with eleven columns; for example,
    /// "a;b\nc" becomes "a,b c".
    /// </summary>
    internal static string Ctk(string? m) => (m ?? "").Replace(';', ',').Replace("\r", " ").Replace("\n", " ");
}
