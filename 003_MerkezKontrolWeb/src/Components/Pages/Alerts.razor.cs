/*
 * Renders an alert page that lists threshold rules, lets users with manage rights add, pause or
 * delete them, and shows a searchable, paged history of alert records. BuildRenderTree checks view
 * rights first and then calls RenderHeader, RenderNewRuleForm, RenderRules and RenderLogs in turn.
 * These helpers read the page's fields and wire inputs and buttons to the async handlers. Data
 * arrives only after the first interactive render: OnAfterRenderAsync calls LoadRules and then
 * LoadLogs, which fetch JSON from the api/Alert endpoints through ApiClient. Every write (create,
 * toggle, delete, clear) goes through ApiYanit.Dogrula and reports any exception through Bildirim.
 * On success each write reloads the affected list rather than patching it locally.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Web.Services;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Served at /alerts; the nested InteractiveServerModeAttribute below makes it run interactively on
/// the server, so input and button events reach these handlers.
/// </summary>
[Route("/alerts")]
[Alerts.InteractiveServerMode]
public class Alerts : ComponentBase
{
    /// <summary>
    /// Used only by the write handlers, to show a translated error through Hata.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    /// <summary>
    /// Supplies HasPermission, which is checked on every render to decide which parts are drawn.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Each handler calls Create on it before a request; the relative api/Alert paths below depend
    /// on the client it returns.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    /// <summary>
    /// Passed to SilmeOnayi.SorAsync for the delete confirmation.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Rules as last loaded; LoadRules replaces the whole list rather than editing entries, and
    /// empties it on any load failure.
    /// </summary>
    private List<RuleDto> _rules = new();
    /// <summary>
    /// Current page of history rows as returned by the last log load.
    /// </summary>
    private List<LogDto> _logs = new();
    /// <summary>
    /// Form state for a new rule, bound two-way to the inputs; part of it is reset after a
    /// successful create.
    /// </summary>
    private string _newName = "";
    /// <summary>
    /// Must match one of the option values DiskUsage, CpuUsage or RamUsage so the select shows a
    /// matching entry on first render.
    /// </summary>
    private string _newMetric = "DiskUsage";
    /// <summary>
    /// Default threshold of 90; the input declares min 1 and max 100 for the browser.
    /// </summary>
    private int _newThreshold = 90;
    /// <summary>
    /// One of log, email or command; the value command also reveals the command input.
    /// </summary>
    private string _newActionType = "log";
    private string _newActionCommand = "";

    /// <summary>
    /// Updated on every keystroke through oninput, but only sent to the server when a log load
    /// runs.
    /// </summary>
    private string _logSearch = "";
    /// <summary>
    /// One-based page number sent with each log request; Ara, Enter and a successful clear set it
    /// back to 1.
    /// </summary>
    private int _logPage = 1;
    /// <summary>
    /// Drive the pager and the record count; they stay at 1 and 0 until the first load completes.
    /// </summary>
    private int _logTotalPages = 1;
    private int _logTotalCount = 0;
    /// <summary>
    /// True while LoadLogs is running; the history card shows a spinner instead of rows meanwhile.
    /// </summary>
    private bool _logLoading = false;

    /// <summary>
    /// Either right is enough; it gates the new-rule form and the per-row toggle and delete
    /// buttons, while clearing history needs settings.manage alone.
    /// </summary>
    private bool CanManage => Auth.HasPermission("alerts.manage") || Auth.HasPermission("settings.manage");

    /// <summary>
    /// The title is emitted before the permission check, so users without view rights still get a
    /// page title along with the refusal message and nothing else.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // ChildContent is supplied as a RenderFragment lambda; its inner builder b continues the
        // same sequence numbering.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(2, "Alarm Yönetimi - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Viewing needs alerts.view or settings.view; with neither, the method returns after the
        // message and none of the render helpers run.
        if (!Auth.HasPermission("alerts.view") && !Auth.HasPermission("settings.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        RenderHeader(builder);

        if (CanManage)
        {
            RenderNewRuleForm(builder);
        }

        RenderRules(builder);
        // Sequence numbers rise across the helpers in the order they are called: header 5–16, form
        // 17–101, rules 102–149, this 150, logs 151–256. The diff relies on that order to tell
        // inserted content from removed content.
        builder.AddMarkupContent(150, "\n\n");
        RenderLogs(builder);
    }

    /// <summary>
    /// Static header with an icon, the title and a SayfaNotu whose child content is fixed markup;
    /// it reads no page state.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path><line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line></svg>\n            Alarm Yönetimi\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(13, "\n                Disk, RAM ve CPU için eşik kuralları. Bilgisayarlar her durum bildiriminde bu eşiklere göre denetlenir;\n                eşik aşılınca kayıt ");
            b.AddMarkupContent(14, "<b>Alarm Geçmişi</b>'ne düşer ve menüde son 24 saatin alarm sayısı görünür.\n                CPU ve RAM için eşiğin ");
            b.AddMarkupContent(15, "<b>en az 2 dakika kesintisiz</b> aşılması gerekir: program açılışı ya da tarama\n                başlangıcı gibi birkaç saniyelik zirveler alarm üretmez. Disk eşiği hemen alarm verir.<br>\n                Kurallar varsayılan olarak ");
            b.AddMarkupContent(16, "<b>e-posta göndermez</b>; gerekirse kural bazında açılabilir. Aynı bilgisayar ve ölçüm için\n                tekrarlayan alarm 6 saat boyunca yeniden e-postalanmaz. Kurala komut eklenirse eşik aşıldığında o komut bilgisayarda çalıştırılır.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Drawn only when CanManage holds. Each input pairs a value attribute with a binder on the
    /// same _new* field, so edits land in those fields and CreateRule reads them on click.
    /// </summary>
    private void RenderNewRuleForm(RenderTreeBuilder builder)
    {
        // Shared by the four fixed fields; the command field builds its own wider style.
        const string fieldStyle = "display:flex; flex-direction:column; gap:3px;";

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card");
        builder.AddAttribute(19, "style", "margin-bottom:16px;");
        builder.AddMarkupContent(20, "<div class=\"card-header\"><h3 class=\"card-title\">Yeni Alarm Kuralı</h3></div>\n    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "display:flex; gap:10px; align-items:end; flex-wrap:wrap; padding:0 16px 16px;");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style", fieldStyle);
        builder.AddMarkupContent(25, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Kural Adı</label>\n            ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "text");
        builder.AddAttribute(28, "class", "form-input");
        builder.AddAttribute(29, "style", "width:200px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(30, "placeholder", "Ör: Disk Kritik");
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_newName));
        // onchange binds when the value is committed, such as on blur, rather than per keystroke.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
        // Marks the preceding handler as the one that updates value, which Blazor's two-way
        // binding needs in order to track the browser's current value.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "style", fieldStyle);
        builder.AddMarkupContent(36, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Metrik</label>\n            ");
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "class", "form-input");
        builder.AddAttribute(39, "style", "width:150px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_newMetric));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => _newMetric = value, _newMetric));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "DiskUsage");
        builder.AddMarkupContent(44, "Disk Kullanımı");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", "CpuUsage");
        builder.AddMarkupContent(48, "CPU Kullanımı");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenElement(50, "option");
        builder.AddAttribute(51, "value", "RamUsage");
        builder.AddMarkupContent(52, "RAM Kullanımı");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "style", fieldStyle);
        builder.AddMarkupContent(56, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Eşik (%)</label>\n            ");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "type", "number");
        builder.AddAttribute(59, "class", "form-input");
        builder.AddAttribute(60, "style", "width:80px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(61, "min", "1");
        builder.AddAttribute(62, "max", "100");
        // Invariant culture on both the format and the binder keeps the number in the plain digit
        // form a number input expects, whatever the server culture; 90 is always rendered as "90".
        builder.AddAttribute(63, "value", BindConverter.FormatValue(_newThreshold, CultureInfo.InvariantCulture));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => _newThreshold = value, _newThreshold, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n        ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "style", fieldStyle);
        builder.AddMarkupContent(68, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Aksiyon</label>\n            ");
        builder.OpenElement(69, "select");
        builder.AddAttribute(70, "class", "form-input");
        builder.AddAttribute(71, "style", "width:160px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(72, "value", BindConverter.FormatValue(_newActionType));
        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, value => _newActionType = value, _newActionType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(74, "option");
        builder.AddAttribute(75, "value", "log");
        builder.AddMarkupContent(76, "Sadece Kayıt");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n                ");
        builder.OpenElement(78, "option");
        builder.AddAttribute(79, "value", "email");
        builder.AddMarkupContent(80, "E-posta Gönder");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n                ");
        builder.OpenElement(82, "option");
        builder.AddAttribute(83, "value", "command");
        builder.AddMarkupContent(84, "Komut Çalıştır");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The command input and its note exist only while the action is command. Switching away
        // hides them but keeps _newActionCommand, which CreateRule still posts.
        if (_newActionType == "command")
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "style", "display:flex; flex-direction:column; gap:3px; flex:1; min-width:200px;");
            builder.AddMarkupContent(87, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Komut (PS)</label>\n                ");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "type", "text");
            builder.AddAttribute(90, "class", "form-input");
            builder.AddAttribute(91, "style", "font-size:.82rem; padding:5px 8px; font-family:monospace;");
            builder.AddAttribute(92, "placeholder", "Ör: Restart-Service Spooler");
            builder.AddAttribute(93, "value", BindConverter.FormatValue(_newActionCommand));
            builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, value => _newActionCommand = value, _newActionCommand));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n                ");
            builder.AddMarkupContent(96, "<div style=\"font-size:.72rem; color:var(--text-muted); line-height:1.4;\">\n                    Eşik aşıldığında bu PowerShell komutu makinede <strong>SYSTEM yetkisiyle</strong>\n                    çalışır; her çalıştırma işlem loguna yazılır ve sonucu aşağıdaki geçmişte görünür.\n                    Aynı makine için en fazla 6 saatte bir, saatte en çok 20 makinede denenir.\n                </div>");
            builder.CloseElement();
        }

        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(99, "style", "padding:5px 16px;");
        // An EventCallback created with this as receiver re-renders the page after CreateRule
        // finishes, on top of the render that LoadRules requests.
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateRule));
        builder.AddContent(101, "Ekle");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows an empty-state message when _rules is empty; otherwise it renders one table row per
    /// rule, in the order the API returned them.
    /// </summary>
    private void RenderRules(RenderTreeBuilder builder)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card");
        builder.AddAttribute(104, "style", "margin-bottom:16px; padding:0;");
        builder.AddMarkupContent(105, "<div class=\"card-header\"><h3 class=\"card-title\">Alarm Kuralları</h3></div>");

        if (_rules.Count == 0)
        {
            builder.AddMarkupContent(106, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Henüz alarm kuralı tanımlanmamış.</div>");
        }
        else
        {
            builder.OpenElement(107, "table");
            builder.AddAttribute(108, "class", "data-table");
            builder.AddMarkupContent(109, "<thead><tr><th>Kural</th>\n                    <th>Metrik</th>\n                    <th style=\"text-align:center;\">Eşik</th>\n                    <th>Aksiyon</th>\n                    <th style=\"text-align:center;\">Durum</th>\n                    <th style=\"width:100px;\"></th></tr></thead>\n            ");
            builder.OpenElement(110, "tbody");
            foreach (var rule in _rules)
            {
                builder.OpenElement(111, "tr");

                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "style", "font-weight:500;");
                builder.AddContent(114, rule.Name);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                        ");

                builder.OpenElement(116, "td");
                builder.OpenElement(117, "span");
                builder.AddAttribute(118, "class", "badge");
                // Badge style and label come from the metric helpers; an unknown metric shows its
                // raw name on the neutral style.
                builder.AddAttribute(119, "style", GetMetricStyle(rule.Metric));
                builder.AddContent(120, GetMetricLabel(rule.Metric));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n                        ");

                builder.OpenElement(122, "td");
                builder.AddAttribute(123, "style", "text-align:center; font-weight:600;");
                // The percent sign and the number are separate content frames, so a threshold of
                // 90 displays as %90.
                builder.AddContent(124, "%");
                builder.AddContent(125, rule.Threshold);
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n                        ");

                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "font-size:.78rem;");
                builder.AddContent(129, GetActionLabel(rule.ActionType));
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n                        ");

                builder.OpenElement(131, "td");
                builder.AddAttribute(132, "style", "text-align:center;");
                // The badge reflects IsEnabled as last loaded; a toggle only shows here after the
                // list is reloaded.
                if (rule.IsEnabled)
                    builder.AddMarkupContent(133, "<span class=\"badge badge-success\">Aktif</span>");
                else
                    builder.AddMarkupContent(134, "<span class=\"badge\" style=\"background:var(--bg-subtle); color:var(--text-muted);\">Pasif</span>");
                builder.CloseElement();
                builder.AddMarkupContent(135, "\n                        ");

                builder.OpenElement(136, "td");
                // Without manage rights the cell is still emitted, but empty, so every row keeps
                // the same column count as the header.
                if (CanManage)
                {
                    builder.OpenElement(137, "div");
                    builder.AddAttribute(138, "style", "display:flex; gap:4px;");
                    builder.OpenElement(139, "button");
                    builder.AddAttribute(140, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(141, "style", "font-size:.72rem; padding:2px 8px;");
                    // Each foreach iteration has its own rule variable, so this lambda captures
                    // the rule of its own row; the label flips with IsEnabled.
                    builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRule(rule)));
                    builder.AddContent(143, rule.IsEnabled ? "Durdur" : "Aktifle");
                    builder.CloseElement();
                    builder.AddMarkupContent(144, "\n                                    ");
                    builder.OpenElement(145, "button");
                    builder.AddAttribute(146, "class", "btn btn-sm");
                    builder.AddAttribute(147, "style", "font-size:.72rem; padding:2px 8px; background:var(--danger-fill); color:white;");
                    // Passes only the Id; DeleteRule asks for confirmation before sending
                    // anything.
                    builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRule(rule.Id)));
                    builder.AddContent(149, "Sil");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the search bar with Ara, Yenile and the optional clear button, then a spinner, an
    /// empty message or the table, and finally either pager controls or a plain record count.
    /// </summary>
    private void RenderLogs(RenderTreeBuilder builder)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "card");
        builder.AddAttribute(153, "style", "padding:0;");

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "card-header");
        builder.AddAttribute(156, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
        builder.AddMarkupContent(157, "<h3 class=\"card-title\">Alarm Geçmişi</h3>\n        ");
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "style", "display:flex; gap:8px; align-items:center;");
        builder.OpenElement(160, "input");
        builder.AddAttribute(161, "class", "form-input liste-arama");
        builder.AddAttribute(162, "placeholder", "Bilgisayar, IP veya mesaj ara...");
        // Keydown catches Enter for searching, while the oninput binder below keeps _logSearch
        // current, so Yenile and the pager also use the typed text.
        builder.AddAttribute(163, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, LogSearchKeyDown));
        builder.AddAttribute(164, "value", BindConverter.FormatValue(_logSearch));
        builder.AddAttribute(165, "oninput", EventCallback.Factory.CreateBinder(this, value => _logSearch = value, _logSearch));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n            ");
        builder.OpenElement(167, "button");
        builder.AddAttribute(168, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(169, "style", "font-size:.78rem;");
        // Ara starts a new search from page 1; Yenile below reloads the current page.
        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _logPage = 1; LoadLogs(); }));
        builder.AddContent(171, "Ara");
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n            ");
        builder.OpenElement(173, "button");
        builder.AddAttribute(174, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(175, "style", "font-size:.78rem;");
        builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogs));
        builder.AddContent(177, "Yenile");
        builder.CloseElement();
        // Clearing needs settings.manage specifically and is hidden when the last load reported
        // zero records. The button label changes while a confirmation is armed.
        if (Auth.HasPermission("settings.manage") && _logTotalCount > 0)
        {
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "btn btn-sm");
            builder.AddAttribute(180, "style", "font-size:.78rem; background:var(--danger-fill); color:white;");
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLogs));
            builder.AddContent(182, _confirmClear ? "Emin misin?" : "Temizle");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The spinner takes precedence over the other states, so rows from the previous page are
        // hidden during a load.
        if (_logLoading)
        {
            builder.AddMarkupContent(183, "<div style=\"padding:30px; text-align:center;\"><span class=\"spinner\" style=\"width:24px; height:24px;\"></span></div>");
        }
        else if (_logs.Count == 0)
        {
            builder.AddMarkupContent(184, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Alarm kaydı yok.</div>");
        }
        else
        {
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "style", "overflow:auto;");
            builder.OpenElement(187, "table");
            builder.AddAttribute(188, "class", "data-table");
            builder.AddAttribute(189, "data-sayfalama", "kapali");
            builder.AddMarkupContent(190, "<thead><tr><th>Tarih</th>\n                    <th>Bilgisayar</th>\n                    <th>Metrik</th>\n                    <th style=\"text-align:center;\">Değer</th>\n                    <th style=\"text-align:center;\">Eşik</th>\n                    <th>Mesaj</th>\n                    <th>Otomatik Düzeltme</th></tr></thead>\n            ");
            builder.OpenElement(191, "tbody");
            foreach (var d in _logs)
            {
                // StartsWith matches both cevrimdisi and cevrimici, whose value and threshold are
                // shown in minutes. izleme rows are event counts without a threshold, and every
                // other metric is a percentage.
                bool offline = d.Metric.StartsWith("cevrim");
                bool watch = d.Metric == "izleme";

                builder.OpenElement(192, "tr");

                builder.OpenElement(193, "td");
                builder.AddAttribute(194, "style", "font-size:.8rem; white-space:nowrap;");
                // ToLocalTime uses the time zone of the server process, since this component
                // renders on the server; a DateTime with unspecified kind is treated as UTC.
                builder.AddContent(195, d.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n                        ");

                builder.OpenElement(197, "td");
                builder.AddAttribute(198, "style", "font-weight:500;");
                // MakineAdi receives both the machine name and the agent id of the row.
                builder.OpenComponent<MakineAdi>(199);
                builder.AddComponentParameter(200, "Ad", d.MachineName);
                builder.AddComponentParameter(201, "AgentId", d.AgentId);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(202, "\n                        ");

                builder.OpenElement(203, "td");
                builder.OpenElement(204, "span");
                builder.AddAttribute(205, "class", "badge");
                builder.AddAttribute(206, "style", GetMetricStyle(d.Metric));
                builder.AddContent(207, GetMetricLabel(d.Metric));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(208, "\n                        ");

                builder.OpenElement(209, "td");
                builder.AddAttribute(210, "style", "text-align:center; font-weight:600; color:var(--danger-text);");
                // F0 rounds to a whole number: 93.6 on a disk row shows %94, and 12.4 on an
                // offline row shows 12 dk.
                builder.AddContent(211, offline ? $"{d.Value:F0} dk" : watch ? $"{d.Value:F0} olay" : $"%{d.Value:F0}");
                builder.CloseElement();
                builder.AddMarkupContent(212, "\n                        ");

                builder.OpenElement(213, "td");
                builder.AddAttribute(214, "style", "text-align:center;");
                // Threshold is an int and is printed as is; izleme rows show a dash instead.
                builder.AddContent(215, offline ? $"{d.Threshold} dk" : watch ? "—" : $"%{d.Threshold}");
                builder.CloseElement();
                builder.AddMarkupContent(216, "\n                        ");

                builder.OpenElement(217, "td");
                builder.AddAttribute(218, "style", "font-size:.82rem;");
                builder.AddContent(219, d.Message);
                builder.CloseElement();
                builder.AddMarkupContent(220, "\n                        ");

                builder.OpenElement(221, "td");
                builder.AddAttribute(222, "style", "font-size:.78rem;");
                // EylemZamani alone decides whether this column has content; without it a dash is
                // shown even if other Eylem fields are set.
                if (!d.EylemZamani.HasValue)
                {
                    builder.AddMarkupContent(223, "<span style=\"color:var(--text-muted);\">—</span>");
                }
                else
                {
                    // KomutSonucu.BasariliMi decides the badge from EylemSonuc. The full text goes
                    // into the title tooltip, and LogaOzet, given 60, produces the visible line.
                    bool ok = KomutSonucu.BasariliMi(d.EylemSonuc);
                    builder.OpenElement(224, "span");
                    builder.AddAttribute(225, "class", "badge " + (ok ? "badge-success" : "badge-danger"));
                    builder.AddContent(226, ok ? "Çalıştı" : "Başarısız");
                    builder.CloseElement();
                    builder.AddMarkupContent(227, "\n                                ");
                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "style", "color:var(--text-muted); font-family:monospace; font-size:.72rem; margin-top:2px;");
                    builder.AddAttribute(230, "title", d.EylemSonuc);
                    builder.AddContent(231, KomutSonucu.LogaOzet(d.EylemSonuc, 60));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The pager appears only when there is more than one page; otherwise just the total
            // count is printed.
            if (_logTotalPages > 1)
            {
                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "style", "display:flex; justify-content:center; align-items:center; gap:8px; padding:12px; font-size:.85rem;");
                builder.OpenElement(234, "button");
                builder.AddAttribute(235, "class", "btn btn-sm");
                // When disabled is false, Blazor omits the attribute; on page 1 of 3 only this
                // previous button is disabled.
                builder.AddAttribute(236, "disabled", _logPage <= 1);
                // The page field changes before the load starts, so the request carries the new
                // number.
                builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _logPage--; LoadLogs(); }));
                builder.AddMarkupContent(238, "Önceki");
                builder.CloseElement();
                builder.AddMarkupContent(239, "\n                ");
                builder.OpenElement(240, "span");
                builder.AddContent(241, _logPage);
                builder.AddContent(242, " / ");
                builder.AddContent(243, _logTotalPages);
                builder.AddContent(244, " (");
                builder.AddContent(245, _logTotalCount);
                builder.AddMarkupContent(246, " kayıt)");
                builder.CloseElement();
                builder.AddMarkupContent(247, "\n                ");
                builder.OpenElement(248, "button");
                builder.AddAttribute(249, "class", "btn btn-sm");
                builder.AddAttribute(250, "disabled", _logPage >= _logTotalPages);
                builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _logPage++; LoadLogs(); }));
                builder.AddContent(252, "Sonraki");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(253, "div");
                builder.AddAttribute(254, "style", "text-align:center; padding:8px; font-size:.8rem; color:var(--text-muted);");
                builder.AddContent(255, _logTotalCount);
                builder.AddMarkupContent(256, " kayıt");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// OnAfterRenderAsync does not run during prerendering, so the HTTP calls run once per
    /// interactive instance. The first paint shows the empty states until LoadRules and then
    /// LoadLogs finish. This method does not re-render by itself, so both loaders call
    /// StateHasChanged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadRules();
            await LoadLogs();
        }
    }

    private void LogSearchKeyDown(KeyboardEventArgs e)
    {
        // Other keys are ignored; Enter resets to page 1, as Ara does.
        if (e.Key == "Enter") { _logPage = 1; LoadLogs(); }
    }

    /// <summary>
    /// Fetches the raw JSON and deserializes it case-insensitively. A JSON null becomes an empty
    /// list, and any failure also yields an empty list without showing an error.
    /// </summary>
    private async Task LoadRules()
    {
        try
        {
            var http = ApiClient.Create();
            string json = await http.GetStringAsync("api/Alert/rules");
            _rules = JsonSerializer.Deserialize<List<RuleDto>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch
        {
            _rules = new();
        }
        // Required because callers such as OnAfterRenderAsync do not trigger a render on their
        // own.
        StateHasChanged();
    }

    private async Task LoadLogs()
    {
        // An explicit render here shows the spinner before the request starts.
        _logLoading = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // The trimmed search text is escaped for the query string, so "  pc 01 " becomes
            // &search=pc%2001; blank or whitespace-only text adds nothing.
            string q = string.IsNullOrWhiteSpace(_logSearch)
                ? ""
                : "&search=" + Uri.EscapeDataString(_logSearch.Trim());
            // Page size is fixed at 20 in the request. GetFromJsonAsync uses the web serializer
            // defaults, so camelCase property names map onto LogPagedDto.
            var res = await http.GetFromJsonAsync<LogPagedDto>($"api/Alert/logs?page={_logPage}&pageSize=20{q}");
            _logs = res?.Items ?? new();
            _logTotalCount = res?.TotalCount ?? 0;
            // The page count uses the server's PageSize: TotalCount 45 with PageSize 20 gives
            // ceil(2.25) = 3. Zero records still give 1 page, and a null response or a PageSize of
            // 0 also falls back to 1.
            _logTotalPages = res != null && res.PageSize > 0 ? Math.Max(1, (int)Math.Ceiling((double)res.TotalCount / res.PageSize)) : 1;
        }
        catch
        {
            // On failure only the rows are cleared; the totals and the page number keep their last
            // values.
            _logs = new();
        }
        finally
        {
            // finally clears the spinner and renders again on both success and failure.
            _logLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Armed by the first click on the clear button; reset after three seconds or after a
    /// successful clear.
    /// </summary>
    private bool _confirmClear;

    private async Task ClearLogs()
    {
        // Two-step confirmation: the first click only arms _confirmClear, renders the changed
        // label, waits 3000 ms and disarms. A second click while armed performs the delete.
        if (!_confirmClear)
        {
            _confirmClear = true;
            StateHasChanged();
            await Task.Delay(3000);
            _confirmClear = false;
            StateHasChanged();
            return;
        }
        try
        {
            var http = ApiClient.Create();
            // On success the flag is reset and page 1 is reloaded, which also refreshes the total
            // that decides whether this button is shown.
            await ApiYanit.Dogrula(http.DeleteAsync("api/Alert/logs"));
            _confirmClear = false;
            _logPage = 1;
            await LoadLogs();
        }
        catch (Exception ex)
        {
            // On failure _confirmClear keeps its value and the translated exception is shown.
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    private async Task CreateRule()
    {
        // A blank or whitespace-only name aborts silently: no request is sent and no message is
        // shown.
        if (string.IsNullOrWhiteSpace(_newName)) return;
        try
        {
            var http = ApiClient.Create();
            // A new rule is always created enabled. NotifyEmail is true only for the email action,
            // and ActionCommand is sent as held, whatever ActionType is.
            await ApiYanit.Dogrula(http.PostAsJsonAsync("api/Alert/rules", new { Name = _newName, Metric = _newMetric, Threshold = _newThreshold, IsEnabled = true, NotifyEmail = _newActionType == "email", ActionType = _newActionType, ActionCommand = _newActionCommand }));
            // Fields are reset only after the post succeeds, so a failure keeps the form filled.
            // Metric and threshold are not reset and carry over to the next rule.
            _newName = "";
            _newActionType = "log";
            _newActionCommand = "";
            await LoadRules();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Sends every field of the row as loaded, with only IsEnabled inverted. It then reloads the
    /// list instead of changing rule locally, so the displayed state changes only after a
    /// successful reload.
    /// </summary>
    private async Task ToggleRule(RuleDto rule)
    {
        try
        {
            var http = ApiClient.Create();
            await ApiYanit.Dogrula(http.PutAsJsonAsync($"api/Alert/rules/{rule.Id}",
                new { rule.Name, rule.Metric, rule.Threshold, IsEnabled = !rule.IsEnabled, rule.NotifyEmail, rule.ActionType, rule.ActionCommand }));
            await LoadRules();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    private async Task DeleteRule(int id)
    {
        // Nothing is sent unless SorAsync returns true.
        bool onay = await SilmeOnayi.SorAsync(JS, "Alarm kuralı silinsin mi?", null, "Evet, sil");
        if (!onay) return;
        try
        {
            var http = ApiClient.Create();
            await ApiYanit.Dogrula(http.DeleteAsync($"api/Alert/rules/{id}"));
            await LoadRules();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    // log → yalnız kayıt, email → e-posta, command → PowerShell komutu.
    private sealed class RuleDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Metric { get; set; } = "";
        public int Threshold { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Set at creation from ActionType == email, and sent back unchanged by ToggleRule.
        /// </summary>
        public bool NotifyEmail { get; set; }
        public string ActionType { get; set; } = "log";
        public string ActionCommand { get; set; } = "";
    }

    /// <summary>
    /// Items and TotalCount fill the table and the counter, and PageSize drives the page count in
    /// LoadLogs.
    /// </summary>
    private sealed class LogPagedDto
    {
        public List<LogDto> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// One history row. Besides the rule metrics, the page handles the Metric values cevrimdisi,
    /// cevrimici and izleme, which change how Value and Threshold are shown.
    /// </summary>
    private sealed class LogDto
    {
        public long Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Metric { get; set; } = "";
        /// <summary>
        /// Shown as a percentage, minutes or an event count depending on Metric.
        /// </summary>
        public double Value { get; set; }
        public int Threshold { get; set; }
        public string Message { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string? EylemKomut { get; set; }
        public string? EylemSonuc { get; set; }
        /// <summary>
        /// Its presence alone decides whether the command-result column shows a badge.
        /// </summary>
        public DateTime? EylemZamani { get; set; }
    }

    /// <summary>
    /// Any value other than email or command, including log, gets the record label.
    /// </summary>
    private static string GetActionLabel(string a) => a switch
    {
        "email" => "📧 E-posta",
        "command" => "⚡ Komut",
        _ => "📝 Kayıt"
    };

    /// <summary>
    /// Covers both the rule metrics and the history-only ones; an unknown value is shown unchanged.
    /// </summary>
    private static string GetMetricLabel(string m) => m switch
    {
        "CpuUsage" => "CPU",
        "RamUsage" => "RAM",
        "DiskUsage" => "Disk",
        "cevrimdisi" => "Çevrimdışı",
        "cevrimici" => "Geri geldi",
        "izleme" => "İzleme kuralı",
        _ => m
    };

    /// <summary>
    /// Only the three rule metrics get coloured badges; cevrimdisi, cevrimici, izleme and unknown
    /// values share the neutral style.
    /// </summary>
    private static string GetMetricStyle(string m) => m switch
    {
        "CpuUsage" => "background:rgba(239,68,68,.15); color:var(--danger-text); border:1px solid rgba(239,68,68,.3);",
        "RamUsage" => "background:rgba(245,158,11,.15); color:var(--warning-text); border:1px solid rgba(245,158,11,.3);",
        "DiskUsage" => "background:rgba(59,130,246,.15); color:var(--accent-text); border:1px solid rgba(59,130,246,.3);",
        _ => "background:var(--bg-subtle); color:var(--text-secondary);"
    };

    /// <summary>
    /// Nested so the class can be marked with [Alerts.InteractiveServerMode]; it supplies
    /// RenderMode.InteractiveServer as the component's render mode.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
