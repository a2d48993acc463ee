/*
 * Runs the /auto-shutdown page, which shows the computers currently on, lets managers exclude or
 * include machines, edit the scheduled-shutdown settings, send an immediate shutdown to chosen
 * machines, and read the shutdown log. Private fields hold the state: the report rows, the agent
 * list, the config, the log rows and two separate selection sets. Load methods fill these fields
 * through a client from ApiClient and then ask for a re-render. BuildRenderTree draws only the
 * section named by _tab, and each action button calls an async handler that posts to the API and
 * then reloads the lists the change affects. Auth permission checks decide which tabs, columns and
 * buttons appear, the query string can switch tabs from outside, and result messages show in a
 * banner that clears itself after four seconds.
 */
using System.Globalization;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested ServerRenderModeAttribute at the bottom of the class supplies the render mode named
/// on the next line, so handlers, StateHasChanged calls and the four-second status timer all run on
/// the server for a live interactive circuit.
/// </summary>
[Route("/auto-shutdown")]
[AutoShutdown.ServerRenderMode]
public class AutoShutdown : ComponentBase
{
    /// <summary>
    /// Mode strings exchanged with the server. They are posted to api/AutoShutdown/set-mode and
    /// compared with the Mode field of report rows and agents to pick each row's button. ModeNone
    /// is the target of every undo button, ModeExclude is the target of "Hariç Tut" and of bulk
    /// exclusion, and ModeInclude is the target of "Dahil Et" on excluded servers.
    /// </summary>
    private const string ModeNone = "none";
    private const string ModeExclude = "exclude";
    private const string ModeInclude = "include";

    /// <summary>
    /// Auth gates the page with the "autoshutdown.view" and "autoshutdown.manage" keys. Adresler is
    /// used only by the address match inside the two search filters. ApiClient.Create is called
    /// once per request, and every caller wraps the client in a using block.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private MakineAdresleri Adresler { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Key of the visible section: "report", "excluded", "add", "settings" or "logs".
    /// BuildRenderTree draws only the block whose key matches, so changing this field followed by a
    /// render is all it takes to switch tabs.
    /// </summary>
    private string _tab = "report";
    /// <summary>
    /// Starts true, so the first render shows "Yükleniyor..." in the report card until LoadReport
    /// in OnInitializedAsync resets it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Search text for the report tab only. The excluded and add tabs use _fSearch instead, so
    /// typing in one box never filters the other list.
    /// </summary>
    private string _search = "";


    /// <summary>
    /// Filled by LoadReport from api/AutoShutdown/report. A failed request leaves the previous rows
    /// in place, and a null body becomes an empty list.
    /// </summary>
    private List<ReportItem> _report = new();
    private List<LogDto> _logs = new();
    /// <summary>
    /// Begins with the ConfigDto defaults and is replaced by LoadConfig. The settings inputs bind
    /// straight to this object, and SaveConfig posts it as a whole.
    /// </summary>
    private ConfigDto _cfg = new();
    /// <summary>
    /// Set only after a config read succeeds. SaveConfig refuses to post while it is false, so the
    /// defaults never overwrite the server's settings by accident.
    /// </summary>
    private bool _cfgLoaded;
    /// <summary>
    /// Agent IDs picked for an immediate shutdown. The case-insensitive comparer makes "PC01" and
    /// "pc01" one entry. The set persists across report reloads and searches, and only a successful
    /// ShutdownSelected clears it.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled by LoadAgents. The excluded tab, the add tab and the three filter dropdown option
    /// lists all read from it.
    /// </summary>
    private List<AgentStateDto> _agents = new();
    /// <summary>
    /// Agent IDs picked on the add tab for bulk exclusion. It is kept apart from _selected, so
    /// picking machines to exclude never changes which machines would be shut down.
    /// </summary>
    private readonly HashSet<string> _excludeSelected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filters shared by the excluded and add tabs. An empty string means "no filter", and
    /// ApplyFilters combines all four with AND. A filter set on one tab is still active after
    /// switching to the other.
    /// </summary>
    private string _fSearch = "";
    private string _fTag = "";
    private string _fOs = "";
    private string _fOu = "";

    // Sol menü linkleri ?tab=... ile gelir; aynı sayfada ?tab değişince sekmeye atla.
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    // Sol menü aynı sayfayı tekrar seçince intent artar; sekme tekrar açılır.
    [SupplyParameterFromQuery(Name = "t")]
    public string? TabNonce { get; set; }

    /// <summary>
    /// Last tab|nonce pair acted on. OnParametersSetAsync compares against it, so re-rendering with
    /// unchanged query parameters does not reload data again.
    /// </summary>
    private string? _appliedTabKey;

    /// <summary>
    /// Runs after OnInitializedAsync on first load and again whenever the query parameters change.
    /// A ?tab link on first load therefore switches tabs only after the report and config have
    /// loaded. Tabs that need "autoshutdown.manage" are silently ignored without it, and _tab keeps
    /// its current value.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Example: ?tab=logs&t=3 gives "logs|3". Following the same menu link again with t=4 gives
        // "logs|4", which differs from the stored key, so the logs are fetched again even though
        // the tab is unchanged.
        var key = TabQuery + "|" + TabNonce;
        // Without a tab parameter nothing happens and the key is not recorded, so the page keeps
        // whatever tab the user clicked.
        if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey) return;
        // The key is stored before the switch. An unknown tab value, or a tab blocked by a missing
        // permission, still counts as applied and is not retried until the nonce changes.
        _appliedTabKey = key;
        switch (TabQuery)
        {
            case "report":
                _tab = "report";
                break;
            case "excluded":
                // The permission check skips both the tab change and the agent fetch, so a user
                // without manage rights makes no agents request.
                if (!Auth.HasPermission("autoshutdown.manage")) break;
                await LoadExcludedTab();
                break;
            case "add":
                if (!Auth.HasPermission("autoshutdown.manage")) break;
                await LoadAddTab();
                break;
            case "settings":
                if (!Auth.HasPermission("autoshutdown.manage")) break;
                // The settings tab needs no fetch because _cfg was loaded once in
                // OnInitializedAsync for users with manage rights.
                _tab = "settings";
                break;
            case "logs":
                // Logs need only the view permission that guards the whole page, which matches the
                // logs tab button being shown to every viewer.
                await LoadLogsTab();
                break;
        }
    }
    /// <summary>
    /// Recomputed on every access. BuildRenderTree, AllSelected and ToggleSelectAll each evaluate
    /// it separately. A blank search returns _report itself rather than a copy. Otherwise a row is
    /// kept when AramaMetni.Icerir matches its machine name or active user, or when
    /// Adresler.Eslesir matches it by agent ID and machine name.
    /// </summary>
    private List<ReportItem> FilteredReport
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_search)) return _report;
            return _report.Where(r =>
                AramaMetni.Icerir(r.MachineName, _search) ||
                AramaMetni.Icerir(r.ActiveUser, _search) ||
                // IP ile arama: 10.1.1 yazınca o subnet'teki PC'ler (alt ağlar ayrı)
                Adresler.Eslesir(r.AgentId, r.MachineName, _search)).ToList();
        }
    }
    /// <summary>
    /// _saving and _shuttingDown stay true while their request is in flight. They disable the
    /// Kaydet and shutdown buttons and swap in the "Kaydediliyor..." and "Gönderiliyor..." labels.
    /// </summary>
    private bool _saving;
    private bool _shuttingDown;
    /// <summary>
    /// The banner is rendered while this is non-null. _statusIsError picks alert-danger or
    /// alert-success, and ShowStatus sets both fields together.
    /// </summary>
    private string? _statusMessage;
    private bool _statusIsError;

    // Kullanıcı detay modalı (AD'den)
    private string? _modalUser;
    /// <summary>
    /// While _modalUser is non-null the modal is shown. _modalLoading covers the time the request
    /// is out, and _modalDetail stays null when the request fails.
    /// </summary>
    private bool _modalLoading;
    private UserDetailDto? _modalDetail;

    /// <summary>
    /// Shape of the user-detail response, read with case-insensitive property names. Found alone
    /// decides between the detail grid and the not-found message. Text fields pass through Dash and
    /// dates through FormatDt, so blank values render as a dash.
    /// </summary>
    private sealed class UserDetailDto
    {
        public bool Found { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
        public string Email { get; set; } = "";
        public DateTimeOffset? LastLogon { get; set; }
        public DateTimeOffset? PasswordLastSet { get; set; }
        public bool IsEnabled { get; set; }
        public string DistinguishedName { get; set; } = "";
    }

    /// <summary>
    /// Drives the header checkbox. It is false for an empty visible list, so an empty table never
    /// shows a checked box. Example: with 3 visible rows of which 2 are selected it is false, and
    /// when all 3 are selected it is true even if other hidden rows are selected too.
    /// </summary>
    private bool AllSelected => FilteredReport.Count > 0 && FilteredReport.All(r => _selected.Contains(r.AgentId));

    /// <summary>
    /// Hand-written render tree. Each call site has a fixed sequence number, which lets the diff
    /// match elements between renders. The page title is always emitted first, followed by the
    /// permission gate, header, status banner, tab bar, the active tab's section, the user modal
    /// and the inline style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Otomatik Kapatma - Talvirio")));
        builder.CloseComponent();

        // Without view permission the render stops after the title and the message, so no tab,
        // banner or modal markup is produced.
        if (!Auth.HasPermission("autoshutdown.view"))
        {
            builder.AddMarkupContent(3, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Başlık
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "me-page-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "me-page-title");
        builder.AddMarkupContent(9, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M18.36 6.64a9 9 0 1 1-12.73 0\"></path><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line></svg>\n            Otomatik Kapatma\n            ");
        builder.OpenComponent<SayfaNotu>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(note => note.AddMarkupContent(12,
            "<b>Rapor</b> şu an açık olan bilgisayarları, <b>Hariç Tutulanlar</b> hiç kapatılmayacakları, " +
            "<b>Kayıtlar</b> yapılan kapatmaları gösterir. Kapatma saatini ve günleri <b>Ayarlar</b> sekmesinden belirleyin.<br>\n" +
            "Sunucular ve hariç tutulan bilgisayarlar hiçbir zaman kapatılmaz. Çevrimdışı bir bilgisayarı önceden hariç tutmak için " +
            "<b>Makine Ekle</b>'yi kullanın.")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "<div style=\"font-size:.82rem; color:var(--text-muted);\">Mesai sonu kapatılmayan bilgisayarların raporu ve belirlenen saatte otomatik kapatma. Sunucular ve hariç tutulanlar kapatılmaz.</div>");
        builder.CloseElement();
        builder.CloseElement();

        // Only one banner exists. A new ShowStatus call replaces the text and colour of any
        // message still showing.
        if (_statusMessage != null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "alert " + (_statusIsError ? "alert-danger" : "alert-success"));
            builder.AddAttribute(16, "style", "margin-bottom:12px;");
            builder.AddContent(17, _statusMessage);
            builder.CloseElement();
        }

        // Sekmeler
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "me-tabs");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "me-tab " + (_tab == "report" ? "active" : ""));
        // The report tab button only switches tabs, because the report is loaded at start-up and
        // refreshed by its own Yenile button. The excluded, add and logs buttons call loaders that
        // fetch fresh data on every click.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "report"; }));
        builder.AddContent(23, "Rapor");
        builder.CloseElement();
        // Manage-only tab buttons are hidden here, and each matching section below checks the
        // permission again. A _tab value reached some other way still cannot render those sections
        // without the permission.
        if (Auth.HasPermission("autoshutdown.manage"))
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "me-tab " + (_tab == "excluded" ? "active" : ""));
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadExcludedTab));
            builder.AddContent(27, "Hariç Tutulanlar");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n        ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "me-tab " + (_tab == "add" ? "active" : ""));
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAddTab));
            builder.AddContent(32, "Makine Ekle");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n        ");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "me-tab " + (_tab == "settings" ? "active" : ""));
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "settings"; }));
            builder.AddContent(37, "Ayarlar");
            builder.CloseElement();
        }
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "me-tab " + (_tab == "logs" ? "active" : ""));
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogsTab));
        builder.AddContent(41, "Kayıtlar");
        builder.CloseElement();
        builder.CloseElement();

        // ---------- Rapor ----------
        if (_tab == "report")
        {
            // The counters come from the whole _report, not from the filtered rows, so searching
            // does not change them. Example: 10 rows with 3 excluded show "7 kapatılacak" and "3
            // hariç" even when the search leaves 2 rows visible.
            var rows = FilteredReport;
            var toShutdown = _report.Count(r => !r.IsExcluded);
            var excludedCount = _report.Count(r => r.IsExcluded);
            var canManage = Auth.HasPermission("autoshutdown.manage");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "card");
            builder.AddAttribute(44, "style", "margin-bottom:16px; padding:0;");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "card-header");
            builder.AddAttribute(47, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
            builder.OpenElement(48, "h3");
            builder.AddAttribute(49, "class", "card-title");
            builder.AddContent(50, $"Açık Bilgisayarlar ({_report.Count})");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n            ");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "style", "display:flex; gap:8px; align-items:center; flex-wrap:wrap;");
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "text");
            builder.AddAttribute(56, "class", "form-input liste-arama");
            builder.AddAttribute(57, "placeholder", "Bilgisayar, IP veya kullanıcı ara...");
            builder.AddAttribute(58, "value", BindConverter.FormatValue(_search));
            // Binding on oninput updates _search on every keystroke and triggers a re-render, so
            // the table narrows while the user types.
            builder.AddAttribute(59, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                ");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "badge badge-danger");
            builder.AddAttribute(63, "style", "font-size:.72rem;");
            builder.AddContent(64, $"{toShutdown} kapatılacak");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "badge badge-secondary");
            builder.AddAttribute(68, "style", "font-size:.72rem;");
            builder.AddContent(69, $"{excludedCount} hariç");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                ");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
            builder.AddAttribute(74, "disabled", _loading);
            builder.AddContent(75, "Yenile");
            builder.CloseElement();
            if (canManage)
            {
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShutdownSelected));
                // The count in the label is the full _selected set, which can include machines
                // hidden by the current search or rows gone after a reload. All of them are sent
                // by ShutdownSelected.
                builder.AddAttribute(79, "disabled", _shuttingDown || _selected.Count == 0);
                builder.AddContent(80, _shuttingDown ? "Gönderiliyor..." : $"Seçilenleri Kapat ({_selected.Count})");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The loading state wins over the empty message, so a table that is reloading never
            // briefly shows "Kayıt bulunamadı.".
            if (_loading)
            {
                builder.AddMarkupContent(81, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Yükleniyor...</div>");
            }
            else if (rows.Count == 0)
            {
                builder.AddMarkupContent(82, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Kayıt bulunamadı.</div>");
            }
            else
            {
                builder.OpenElement(83, "table");
                builder.AddAttribute(84, "class", "data-table");
                builder.OpenElement(85, "thead");
                builder.OpenElement(86, "tr");
                if (canManage)
                {
                    builder.OpenElement(87, "th");
                    builder.AddAttribute(88, "style", "width:34px;");
                    builder.OpenElement(89, "input");
                    builder.AddAttribute(90, "type", "checkbox");
                    // Checking or unchecking the header box changes only the visible rows (see
                    // ToggleSelectAll), and its checked state follows AllSelected on the next
                    // render.
                    builder.AddAttribute(91, "checked", AllSelected);
                    builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(93, "<th>Bilgisayar</th>\n                        <th>Kullanıcı</th>\n                        <th>İşletim Sistemi</th>\n                        <th>Durum</th>");
                if (canManage)
                {
                    builder.AddMarkupContent(94, "<th style=\"width:110px;\"></th>");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                ");
                builder.OpenElement(96, "tbody");
                foreach (var r in rows)
                {
                    builder.OpenElement(97, "tr");
                    builder.AddAttribute(98, "style", r.IsExcluded ? "opacity:.65;" : "");
                    if (canManage)
                    {
                        builder.OpenElement(99, "td");
                        builder.OpenElement(100, "input");
                        builder.AddAttribute(101, "type", "checkbox");
                        builder.AddAttribute(102, "checked", _selected.Contains(r.AgentId));
                        // The foreach variable is fresh for each iteration, so each row's handler
                        // toggles its own agent ID. The checkbox change event delivers a bool in
                        // e.Value.
                        builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSelect(r.AgentId, (bool)e.Value!)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(104, "td");
                    builder.OpenComponent<MakineAdi>(105);
                    builder.AddComponentParameter(106, "Ad", r.MachineName);
                    builder.AddComponentParameter(107, "AgentId", r.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(108, "\n                            ");
                    builder.OpenElement(109, "td");
                    // An empty user shows a dash with no click target. Otherwise the cell shows
                    // the name without its domain but passes the full value to OpenUserModal, so
                    // the lookup keeps the domain part.
                    if (string.IsNullOrEmpty(r.ActiveUser))
                    {
                        builder.AddMarkupContent(110, "—");
                    }
                    else
                    {
                        builder.OpenElement(111, "span");
                        builder.AddAttribute(112, "style", "cursor:pointer; text-decoration:underline dotted;");
                        builder.AddAttribute(113, "title", "Detayları göster");
                        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUserModal(r.ActiveUser)));
                        builder.AddContent(115, StripDomain(r.ActiveUser));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(116, "\n                            ");
                    builder.OpenElement(117, "td");
                    builder.AddAttribute(118, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(119, ShortOs(r.OsVersion));
                    builder.CloseElement();
                    builder.AddMarkupContent(120, "\n                            ");
                    builder.OpenElement(121, "td");
                    // Exclusion takes priority. A row with a user is marked "Uyarılıp
                    // kapatılacak", and a row without a user is marked "Direkt kapatılacak".
                    if (r.IsExcluded)
                    {
                        builder.OpenElement(122, "span");
                        builder.AddAttribute(123, "class", "badge badge-secondary");
                        builder.AddAttribute(124, "style", "font-size:.7rem;");
                        builder.AddContent(125, "Hariç: " + r.ExcludeReason);
                        builder.CloseElement();
                    }
                    else if (r.HasUser)
                    {
                        builder.AddMarkupContent(126, "<span class=\"badge badge-warning\" style=\"font-size:.7rem;\">Uyarılıp kapatılacak</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(127, "<span class=\"badge badge-danger\" style=\"font-size:.7rem;\">Direkt kapatılacak</span>");
                    }
                    builder.CloseElement();
                    if (canManage)
                    {
                        // One action per row. Mode "exclude" offers "Hariçten Çıkar" back to none,
                        // and Mode "include" offers "Geri Al" back to none. An excluded server
                        // with no override offers "Dahil Et", and a non-excluded row offers "Hariç
                        // Tut". An excluded non-server row with no override gets an empty cell.
                        string? label = null;
                        string targetMode = ModeNone;
                        if (r.Mode == ModeExclude) { label = "Hariçten Çıkar"; targetMode = ModeNone; }
                        else if (r.Mode == ModeInclude) { label = "Geri Al"; targetMode = ModeNone; }
                        else if (r.IsExcluded && r.IsServer) { label = "Dahil Et"; targetMode = ModeInclude; }
                        else if (!r.IsExcluded) { label = "Hariç Tut"; targetMode = ModeExclude; }

                        builder.OpenElement(128, "td");
                        if (label != null)
                        {
                            builder.OpenElement(129, "button");
                            builder.AddAttribute(130, "class", "btn btn-secondary btn-sm");
                            builder.AddAttribute(131, "style", "font-size:.7rem; padding:3px 8px;");
                            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRowMode(r.AgentId, targetMode)));
                            builder.AddContent(133, label);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---------- Ayarlar ----------
        if (_tab == "settings" && Auth.HasPermission("autoshutdown.manage"))
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "card");
            builder.AddAttribute(136, "style", "margin-bottom:16px;");
            builder.AddMarkupContent(137, "<div class=\"card-header\"><h3 class=\"card-title\">Otomatik Kapatma Ayarları</h3></div>\n        ");
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "style", "padding:16px; display:flex; flex-direction:column; gap:16px; max-width:640px;");

            builder.OpenElement(140, "label");
            builder.AddAttribute(141, "style", "display:flex; align-items:center; gap:8px; cursor:pointer;");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "type", "checkbox");
            builder.AddAttribute(144, "checked", BindConverter.FormatValue(_cfg.Enabled));
            // Each settings input writes straight into _cfg on change. Nothing reaches the server
            // until Kaydet runs SaveConfig, and switching tabs keeps the unsaved edits in memory.
            builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.Enabled = value, _cfg.Enabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n                <span style=\"font-weight:600;\">Zamanlanmış otomatik kapatma aktif</span>");
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n            <div style=\"font-size:.8rem; color:var(--text-muted); margin-top:-8px;\">\n                Bu kapalıyken menü/ayarlar kullanılabilir ama <b>zamanlanmış kapatma çalışmaz</b>. Hariç ayarlarını bitirince açın.\n                (Manuel \"Seçilenleri Kapat\" bu anahtardan bağımsız çalışır.)\n            </div>\n\n            ");

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "style", "display:flex; gap:20px; flex-wrap:wrap;");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "style", "display:flex; flex-direction:column; gap:3px;");
            builder.AddMarkupContent(152, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Kapatma Saati (SS:DD)</label>\n                    ");
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "type", "text");
            builder.AddAttribute(155, "class", "form-input");
            builder.AddAttribute(156, "style", "width:140px;");
            builder.AddAttribute(157, "placeholder", "20:00");
            builder.AddAttribute(158, "value", BindConverter.FormatValue(_cfg.Time));
            // The time is kept as raw text, updated on change, and posted exactly as typed. This
            // page does not check that it is a valid SS:DD value.
            builder.AddAttribute(159, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.Time = value, _cfg.Time));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                ");
            builder.OpenElement(161, "label");
            builder.AddAttribute(162, "style", "display:flex; align-items:center; gap:8px; cursor:pointer; align-self:end; padding-bottom:6px;");
            builder.OpenElement(163, "input");
            builder.AddAttribute(164, "type", "checkbox");
            builder.AddAttribute(165, "checked", BindConverter.FormatValue(_cfg.WeekdaysOnly));
            builder.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.WeekdaysOnly = value, _cfg.WeekdaysOnly));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n                    <span>Sadece hafta içi (Pzt-Cuma)</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\n\n            ");

            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "style", "display:flex; gap:20px; flex-wrap:wrap;");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "style", "display:flex; flex-direction:column; gap:3px;");
            builder.AddMarkupContent(173, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Uyarı Süresi (dk)</label>\n                    ");
            builder.OpenElement(174, "input");
            builder.AddAttribute(175, "type", "number");
            builder.AddAttribute(176, "min", "1");
            builder.AddAttribute(177, "max", "60");
            builder.AddAttribute(178, "class", "form-input");
            builder.AddAttribute(179, "style", "width:120px;");
            // The numeric inputs format and parse with the invariant culture. Their min and max
            // attributes only guide the browser, and the bound int values are not clamped by this
            // code before posting.
            builder.AddAttribute(180, "value", BindConverter.FormatValue(_cfg.WarningMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(181, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.WarningMinutes = value, _cfg.WarningMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(182, "\n                ");
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "style", "display:flex; flex-direction:column; gap:3px;");
            builder.AddMarkupContent(185, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Erteleme Süresi (dk)</label>\n                    ");
            builder.OpenElement(186, "input");
            builder.AddAttribute(187, "type", "number");
            builder.AddAttribute(188, "min", "1");
            builder.AddAttribute(189, "max", "120");
            builder.AddAttribute(190, "class", "form-input");
            builder.AddAttribute(191, "style", "width:120px;");
            builder.AddAttribute(192, "value", BindConverter.FormatValue(_cfg.PostponeMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.PostponeMinutes = value, _cfg.PostponeMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n                ");
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "style", "display:flex; flex-direction:column; gap:3px;");
            builder.AddMarkupContent(197, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Max Erteleme Sayısı</label>\n                    ");
            builder.OpenElement(198, "input");
            builder.AddAttribute(199, "type", "number");
            builder.AddAttribute(200, "min", "0");
            builder.AddAttribute(201, "max", "10");
            builder.AddAttribute(202, "class", "form-input");
            builder.AddAttribute(203, "style", "width:120px;");
            builder.AddAttribute(204, "value", BindConverter.FormatValue(_cfg.MaxPostpones, CultureInfo.InvariantCulture));
            builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.MaxPostpones = value, _cfg.MaxPostpones, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(206, "\n\n            ");

            builder.OpenElement(207, "label");
            builder.AddAttribute(208, "style", "display:flex; align-items:center; gap:8px; cursor:pointer;");
            builder.OpenElement(209, "input");
            builder.AddAttribute(210, "type", "checkbox");
            builder.AddAttribute(211, "checked", BindConverter.FormatValue(_cfg.ExcludeServers));
            builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, value => _cfg.ExcludeServers = value, _cfg.ExcludeServers));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n                <span>Sunucuları otomatik hariç tut (işletim sistemi 'Server' olanlar)</span>");
            builder.CloseElement();
            builder.AddMarkupContent(214, "\n\n            <div style=\"font-size:.8rem; color:var(--text-muted); border-left:3px solid var(--border); padding-left:10px;\">\n                Belirli bilgisayarları hariç tutmak için <b>Rapor</b> sekmesinden ilgili satırda <b>\"Hariç Tut\"</b> butonunu kullanın.\n                Bakım modundaki bilgisayarlar da otomatik hariç tutulur.\n            </div>\n\n            ");

            builder.OpenElement(215, "div");
            builder.OpenElement(216, "button");
            builder.AddAttribute(217, "class", "btn btn-primary");
            builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfig));
            builder.AddAttribute(219, "disabled", _saving);
            builder.AddContent(220, _saving ? "Kaydediliyor..." : "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---------- Hariç Tutulanlar ----------
        if (_tab == "excluded" && Auth.HasPermission("autoshutdown.manage"))
        {
            // Only agents already excluded are listed, with the shared filters applied, and the
            // heading count is the number left after filtering.
            var excluded = ApplyFilters(_agents.Where(a => a.IsExcluded)).ToList();

            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "card");
            builder.AddAttribute(223, "style", "padding:0;");
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "card-header");
            builder.AddAttribute(226, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
            builder.OpenElement(227, "h3");
            builder.AddAttribute(228, "class", "card-title");
            builder.AddContent(229, $"Hariç Tutulanlar ({excluded.Count})");
            builder.CloseElement();
            builder.AddMarkupContent(230, "\n            ");
            builder.OpenElement(231, "button");
            builder.AddAttribute(232, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAgents));
            builder.AddContent(234, "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(235, "\n        ");
            // The same FilterBar fragment appears on the add tab, and both tabs read and write the
            // same four filter fields.
            builder.AddContent(236, FilterBar());
            if (excluded.Count == 0)
            {
                builder.AddMarkupContent(237, "<div style=\"text-align:center; padding:20px; color:var(--text-muted);\">Filtreye uyan hariç makine yok.</div>");
            }
            else
            {
                builder.OpenElement(238, "table");
                builder.AddAttribute(239, "class", "data-table");
                builder.AddMarkupContent(240, "<thead><tr><th>Bilgisayar</th><th>İşletim Sistemi</th><th>OU</th><th>Etiketler</th><th>Durum</th><th>Sebep</th><th style=\"width:120px;\"></th></tr></thead>\n                ");
                builder.OpenElement(241, "tbody");
                foreach (var a in excluded)
                {
                    builder.OpenElement(242, "tr");
                    builder.OpenElement(243, "td");
                    builder.OpenComponent<MakineAdi>(244);
                    builder.AddComponentParameter(245, "Ad", a.MachineName);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(246, "\n                            ");
                    builder.OpenElement(247, "td");
                    builder.AddAttribute(248, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(249, ShortOs(a.OsVersion));
                    builder.CloseElement();
                    builder.AddMarkupContent(250, "\n                            ");
                    builder.OpenElement(251, "td");
                    builder.AddAttribute(252, "style", "font-size:.75rem; color:var(--text-muted);");
                    builder.AddContent(253, ShortOu(a.Ou));
                    builder.CloseElement();
                    builder.AddMarkupContent(254, "\n                            ");
                    builder.OpenElement(255, "td");
                    builder.AddContent(256, TagBadges(a.Tags));
                    builder.CloseElement();
                    builder.AddMarkupContent(257, "\n                            ");
                    builder.OpenElement(258, "td");
                    builder.AddAttribute(259, "style", "font-size:.8rem;");
                    builder.AddContent(260, a.IsOnline ? "Çevrimiçi" : "Çevrimdışı");
                    builder.CloseElement();
                    builder.AddMarkupContent(261, "\n                            ");
                    builder.OpenElement(262, "td");
                    builder.OpenElement(263, "span");
                    builder.AddAttribute(264, "class", "badge badge-secondary");
                    builder.AddAttribute(265, "style", "font-size:.7rem;");
                    builder.AddContent(266, a.ExcludeReason);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(267, "\n                            ");

                    // "Kaldır" removes a manual exclusion by setting the mode to none, and servers
                    // with no such override get "Dahil Et". Rows excluded for any other reason
                    // have no button here.
                    string? label = null;
                    string targetMode = ModeNone;
                    if (a.Mode == ModeExclude) { label = "Kaldır"; targetMode = ModeNone; }
                    else if (a.IsServer) { label = "Dahil Et"; targetMode = ModeInclude; }

                    builder.OpenElement(268, "td");
                    if (label != null)
                    {
                        builder.OpenElement(269, "button");
                        builder.AddAttribute(270, "class", "btn btn-secondary btn-sm");
                        builder.AddAttribute(271, "style", "font-size:.7rem; padding:3px 8px;");
                        builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRowMode(a.AgentId, targetMode)));
                        builder.AddContent(273, label);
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

        // ---------- Makine Ekle ----------
        if (_tab == "add" && Auth.HasPermission("autoshutdown.manage"))
        {
            // Every agent matching the filters is a candidate, including offline and already
            // excluded ones. The last column shows the reason for machines already excluded.
            var candidates = ApplyFilters(_agents).ToList();

            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "card");
            builder.AddAttribute(276, "style", "padding:0;");
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "card-header");
            builder.AddAttribute(279, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
            builder.OpenElement(280, "h3");
            builder.AddAttribute(281, "class", "card-title");
            builder.AddContent(282, $"Makine Ekle — offline dahil ({candidates.Count})");
            builder.CloseElement();
            builder.AddMarkupContent(283, "\n            ");
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "style", "display:flex; gap:8px; align-items:center; flex-wrap:wrap;");
            builder.OpenElement(286, "button");
            builder.AddAttribute(287, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllFiltered));
            // Disabled when the filters match nothing, so the button never adds an empty set.
            builder.AddAttribute(289, "disabled", candidates.Count == 0);
            builder.AddContent(290, "Filtrelenenleri Seç");
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n                ");
            builder.OpenElement(292, "button");
            builder.AddAttribute(293, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExcludeSelected));
            builder.AddAttribute(295, "disabled", _excludeSelected.Count == 0);
            builder.AddContent(296, $"Seçilenleri Hariç Tut ({_excludeSelected.Count})");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(297, "\n        ");
            builder.AddContent(298, FilterBar());
            builder.AddMarkupContent(299, "\n        ");
            builder.OpenElement(300, "table");
            builder.AddAttribute(301, "class", "data-table");
            builder.AddMarkupContent(302, "<thead><tr><th style=\"width:34px;\"></th>\n                    <th>Bilgisayar</th>\n                    <th>Açıklama</th>\n                    <th>İşletim Sistemi</th>\n                    <th>OU</th>\n                    <th>Etiketler</th>\n                    <th>Durum</th>\n                    <th>Hariç?</th></tr></thead>\n            ");
            builder.OpenElement(303, "tbody");
            foreach (var a in candidates)
            {
                builder.OpenElement(304, "tr");
                builder.OpenElement(305, "td");
                builder.OpenElement(306, "input");
                builder.AddAttribute(307, "type", "checkbox");
                builder.AddAttribute(308, "checked", _excludeSelected.Contains(a.AgentId));
                // Writes to _excludeSelected, never to _selected, so this checkbox does not affect
                // the shutdown button on the report tab.
                builder.AddAttribute(309, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleExcludeSelect(a.AgentId, (bool)e.Value!)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(310, "\n                        ");
                builder.OpenElement(311, "td");
                builder.OpenComponent<MakineAdi>(312);
                builder.AddComponentParameter(313, "Ad", a.MachineName);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(314, "\n                        ");
                builder.OpenElement(315, "td");
                builder.AddAttribute(316, "style", "font-size:.78rem; color:var(--text-muted);");
                builder.AddContent(317, string.IsNullOrEmpty(a.Description) ? "—" : a.Description);
                builder.CloseElement();
                builder.AddMarkupContent(318, "\n                        ");
                builder.OpenElement(319, "td");
                builder.AddAttribute(320, "style", "font-size:.78rem; color:var(--text-muted);");
                builder.AddContent(321, ShortOs(a.OsVersion));
                builder.CloseElement();
                builder.AddMarkupContent(322, "\n                        ");
                builder.OpenElement(323, "td");
                builder.AddAttribute(324, "style", "font-size:.75rem; color:var(--text-muted);");
                builder.AddContent(325, ShortOu(a.Ou));
                builder.CloseElement();
                builder.AddMarkupContent(326, "\n                        ");
                builder.OpenElement(327, "td");
                builder.AddContent(328, TagBadges(a.Tags));
                builder.CloseElement();
                builder.AddMarkupContent(329, "\n                        ");
                builder.OpenElement(330, "td");
                builder.AddAttribute(331, "style", "font-size:.8rem;");
                builder.AddContent(332, a.IsOnline ? "Çevrimiçi" : "Çevrimdışı");
                builder.CloseElement();
                builder.AddMarkupContent(333, "\n                        ");
                builder.OpenElement(334, "td");
                if (a.IsExcluded)
                {
                    builder.OpenElement(335, "span");
                    builder.AddAttribute(336, "class", "badge badge-secondary");
                    builder.AddAttribute(337, "style", "font-size:.68rem;");
                    builder.AddContent(338, a.ExcludeReason);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---------- Kayıtlar ----------
        if (_tab == "logs")
        {
            builder.OpenElement(339, "div");
            builder.AddAttribute(340, "class", "card");
            builder.AddAttribute(341, "style", "padding:0;");
            builder.OpenElement(342, "div");
            builder.AddAttribute(343, "class", "card-header");
            builder.AddAttribute(344, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.AddMarkupContent(345, "<h3 class=\"card-title\">Kapatma Kayıtları</h3>\n            ");
            builder.OpenElement(346, "button");
            builder.AddAttribute(347, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogsTab));
            builder.AddContent(349, "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            // The logs are rendered in the order the server returns them, and this code does no
            // sorting.
            if (_logs.Count == 0)
            {
                builder.AddMarkupContent(350, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Kayıt yok.</div>");
            }
            else
            {
                builder.OpenElement(351, "table");
                builder.AddAttribute(352, "class", "data-table");
                builder.AddMarkupContent(353, "<thead><tr><th>Tarih</th><th>Bilgisayar</th><th>Kullanıcı</th><th>Sonuç</th><th>Tetik</th></tr></thead>\n                ");
                builder.OpenElement(354, "tbody");
                foreach (var log in _logs)
                {
                    builder.OpenElement(355, "tr");
                    builder.OpenElement(356, "td");
                    builder.AddAttribute(357, "style", "font-size:.78rem;");
                    // ToLocalTime runs on the server in interactive server mode, so the time shown
                    // is in the web server's time zone. A value read without an offset has Kind
                    // Unspecified and is treated as UTC by ToLocalTime.
                    builder.AddContent(358, log.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                    builder.CloseElement();
                    builder.AddMarkupContent(359, "\n                            ");
                    builder.OpenElement(360, "td");
                    builder.OpenComponent<MakineAdi>(361);
                    builder.AddComponentParameter(362, "Ad", log.MachineName);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(363, "\n                            ");
                    builder.OpenElement(364, "td");
                    builder.AddContent(365, string.IsNullOrEmpty(log.ActiveUser) ? "—" : StripDomain(log.ActiveUser));
                    builder.CloseElement();
                    builder.AddMarkupContent(366, "\n                            ");
                    builder.OpenElement(367, "td");
                    builder.AddContent(368, ResultLabel(log.Result));
                    builder.CloseElement();
                    builder.AddMarkupContent(369, "\n                            ");
                    builder.OpenElement(370, "td");
                    builder.AddAttribute(371, "style", "font-size:.78rem; color:var(--text-muted);");
                    // Only the exact value "manual" is labelled Manuel. Every other value, empty
                    // included, is shown as Zamanlı.
                    builder.AddContent(372, log.Trigger == "manual" ? "Manuel" : "Zamanlı");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---------- Kullanıcı detay modalı ----------
        if (_modalUser != null)
        {
            // The overlay has no click handler of its own, so the × button is the only way to
            // close the modal.
            builder.OpenElement(373, "div");
            builder.AddAttribute(374, "class", "as-modal-overlay");
            builder.OpenElement(375, "div");
            builder.AddAttribute(376, "class", "as-modal-content");
            // Stops click events inside the dialog from bubbling up to the overlay element.
            builder.AddEventStopPropagationAttribute(377, "onclick", true);
            builder.OpenElement(378, "div");
            builder.AddAttribute(379, "class", "as-modal-header");
            builder.OpenElement(380, "span");
            builder.AddContent(381, "👤 " + _modalUser + " Detayları");
            builder.CloseElement();
            builder.AddMarkupContent(382, "\n                ");
            builder.OpenElement(383, "button");
            builder.AddAttribute(384, "class", "as-modal-close");
            builder.AddAttribute(385, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUserModal));
            builder.AddContent(386, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(387, "\n            ");
            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "style", "padding:18px 20px; overflow-y:auto;");
            if (_modalLoading)
            {
                builder.AddMarkupContent(390, "<div style=\"text-align:center; padding:20px; color:var(--text-muted);\">Yükleniyor...</div>");
            }
            else if (_modalDetail is { Found: true } detail)
            {
                builder.OpenElement(391, "div");
                builder.AddAttribute(392, "class", "as-detail-grid");
                builder.AddMarkupContent(393, "<div class=\"as-dl\">Ad Soyad</div>");
                builder.OpenElement(394, "div");
                builder.AddAttribute(395, "class", "as-dv");
                builder.AddContent(396, Dash(detail.DisplayName));
                builder.CloseElement();
                builder.AddMarkupContent(397, "\n                        <div class=\"as-dl\">Departman</div>");
                builder.OpenElement(398, "div");
                builder.AddAttribute(399, "class", "as-dv");
                builder.AddContent(400, Dash(detail.Department));
                builder.CloseElement();
                builder.AddMarkupContent(401, "\n                        <div class=\"as-dl\">Ünvan</div>");
                builder.OpenElement(402, "div");
                builder.AddAttribute(403, "class", "as-dv");
                builder.AddContent(404, Dash(detail.Title));
                builder.CloseElement();
                builder.AddMarkupContent(405, "\n                        <div class=\"as-dl\">E-posta</div>");
                builder.OpenElement(406, "div");
                builder.AddAttribute(407, "class", "as-dv");
                builder.AddContent(408, Dash(detail.Email));
                builder.CloseElement();
                builder.AddMarkupContent(409, "\n                        <div class=\"as-dl\">Hesap</div>");
                builder.OpenElement(410, "div");
                builder.AddAttribute(411, "class", "as-dv");
                builder.AddContent(412, detail.IsEnabled ? "Aktif" : "Devre dışı");
                builder.CloseElement();
                builder.AddMarkupContent(413, "\n                        <div class=\"as-dl\">Son Oturum</div>");
                builder.OpenElement(414, "div");
                builder.AddAttribute(415, "class", "as-dv");
                builder.AddContent(416, FormatDt(detail.LastLogon));
                builder.CloseElement();
                builder.AddMarkupContent(417, "\n                        <div class=\"as-dl\">Şifre Değişimi</div>");
                builder.OpenElement(418, "div");
                builder.AddAttribute(419, "class", "as-dv");
                builder.AddContent(420, FormatDt(detail.PasswordLastSet));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(421, "<div style=\"font-size:.85rem; color:var(--text-muted);\">Bu kullanıcı AD önbelleğinde bulunamadı (yerel hesap olabilir veya AD senkronu yapılmamış).</div>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The style block is emitted on every render at a fixed sequence, and it defines the modal
        // and detail-grid classes used above.
        builder.AddMarkupContent(422, "<style>\n    .as-modal-overlay { position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1100; display:flex; align-items:center; justify-content:center; backdrop-filter:blur(2px); }\n    .as-modal-content { background:var(--bg-secondary, #1e293b); border:1px solid var(--border, #334155); border-radius:12px; box-shadow:0 20px 60px rgba(0,0,0,.35); width:520px; max-width:94vw; max-height:88vh; display:flex; flex-direction:column; }\n    .as-modal-header { padding:14px 20px; border-bottom:1px solid var(--border, #334155); font-weight:600; font-size:.95rem; display:flex; justify-content:space-between; align-items:center; }\n    .as-modal-close { background:none; border:none; font-size:1.4rem; cursor:pointer; color:var(--text-muted); line-height:1; padding:0 4px; }\n    .as-detail-grid { display:grid; grid-template-columns:130px 1fr; gap:6px 12px; font-size:.85rem; }\n    .as-dl { color:var(--text-muted); }\n    .as-dv { color:var(--text-primary, #f1f5f9); }\n</style>");
    }

    /// <summary>
    /// Runs once per component instance. The report loads first, and the config is fetched only for
    /// managers. Because of this, _cfgLoaded stays false for other users, and they never see the
    /// settings tab anyway.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadReport();
        // Ayarlar sadece yönetenlere — izinsiz kişinin gereksiz isteği atılmaz
        if (Auth.HasPermission("autoshutdown.manage"))
            await LoadConfig();
    }

    /// <summary>
    /// Adding an ID already in the set or removing one that is absent does nothing. The re-render
    /// comes from the EventCallback that invoked the handler.
    /// </summary>
    private void ToggleSelect(string agentId, bool on)
    {
        if (on) _selected.Add(agentId); else _selected.Remove(agentId);
    }

    /// <summary>
    /// Shared by every read in this class. Case-insensitive names let camelCase JSON map onto the
    /// PascalCase DTO properties. The PostAsJsonAsync calls do not pass these options and use the
    /// library's web defaults.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    private async Task OpenUserModal(string username)
    {
        _modalUser = StripDomain(username);
        _modalLoading = true;
        _modalDetail = null;
        // This render must happen before the await so the modal and its loading text appear while
        // the request is still pending.
        StateHasChanged();

        try
        {
            using var client = ApiClient.Create();
            // SVC API: kullanıcı AD detayı
            var d = await client.GetFromJsonAsync<UserDetailDto>("api/SessionRule/user-detail/" + Uri.EscapeDataString(username), _json);
            // A null body stores null, which renders the same as a failed request. Exceptions are
            // swallowed and also leave _modalDetail null.
            _modalDetail = d;
        }
        catch { }

        _modalLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Clearing both fields hides the modal and drops the old detail, so the next user opened
    /// cannot flash stale data. The re-render comes from the EventCallback.
    /// </summary>
    private void CloseUserModal()
    {
        _modalUser = null;
        _modalDetail = null;
    }

    /// <summary>
    /// Dash turns null, empty or whitespace into "—". FormatDt turns a null date into "—" and any
    /// other value into server-local "dd.MM.yyyy HH:mm", for example a value shown as "03.02.2025
    /// 17:45".
    /// </summary>
    private static string Dash(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v!;
    private static string FormatDt(DateTimeOffset? dt) => dt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";

    /// <summary>
    /// Only the rows visible under the current search are added or removed. Unchecking the header
    /// box while searching leaves hidden selections in place, and they are still sent by
    /// ShutdownSelected.
    /// </summary>
    private void ToggleSelectAll(ChangeEventArgs e)
    {
        var on = (bool)e.Value!;
        foreach (var r in FilteredReport)
        {
            if (on) _selected.Add(r.AgentId); else _selected.Remove(r.AgentId);
        }
    }

    // ---------- Filtre seçenekleri / uygulama ----------
    private IEnumerable<string> TagOptions => _agents.SelectMany(a => a.Tags).Distinct().OrderBy(x => x);
    /// <summary>
    /// These lists, like TagOptions above, are rebuilt from _agents on every render of FilterBar.
    /// Empty OS and OU values are skipped, duplicates are merged with exact string equality, and
    /// the results are sorted with the default string comparer.
    /// </summary>
    private IEnumerable<string> OsOptions => _agents.Where(a => !string.IsNullOrEmpty(a.OsVersion)).Select(a => a.OsVersion!).Distinct().OrderBy(x => x);
    private IEnumerable<string> OuOptions => _agents.Where(a => !string.IsNullOrEmpty(a.Ou)).Select(a => a.Ou!).Distinct().OrderBy(x => x);

    /// <summary>
    /// The filter is lazy and combined with AND, and each clause is skipped while its field is
    /// empty. Tag, OS and OU use exact, case-sensitive equality against the full stored values.
    /// Search matches machine name or description through AramaMetni.Icerir, or an address through
    /// Adresler.Eslesir called with a null agent ID.
    /// </summary>
    private IEnumerable<AgentStateDto> ApplyFilters(IEnumerable<AgentStateDto> src) =>
        src.Where(a => string.IsNullOrEmpty(_fTag) || a.Tags.Contains(_fTag))
           .Where(a => string.IsNullOrEmpty(_fOs) || a.OsVersion == _fOs)
           .Where(a => string.IsNullOrEmpty(_fOu) || a.Ou == _fOu)
           .Where(a => string.IsNullOrWhiteSpace(_fSearch) ||
                       AramaMetni.Icerir(a.MachineName, _fSearch) || AramaMetni.Icerir(a.Description, _fSearch)
                       || Adresler.Eslesir(null, a.MachineName, _fSearch));

    /// <summary>
    /// Each call returns a closure that reads the filter fields when it renders. Its sequence
    /// numbers restart at 0 because they belong to this fragment, not to the page's own numbering.
    /// </summary>
    private RenderFragment FilterBar() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; gap:8px; flex-wrap:wrap; padding:10px 16px; border-bottom:1px solid var(--border); align-items:end;");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex; flex-direction:column; gap:2px;");
        builder.AddMarkupContent(4, "<label style=\"font-size:.68rem; color:var(--text-muted);\">Ara</label>\n                ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "class", "form-input");
        builder.AddAttribute(8, "style", "width:170px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(9, "placeholder", "Bilgisayar / açıklama...");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(_fSearch));
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, value => _fSearch = value, _fSearch));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display:flex; flex-direction:column; gap:2px;");
        builder.AddMarkupContent(15, "<label style=\"font-size:.68rem; color:var(--text-muted);\">Etiket</label>\n                ");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "class", "form-input");
        builder.AddAttribute(18, "style", "width:150px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_fTag));
        // Choosing "Tümü" sets the filter to an empty string, which ApplyFilters treats as no
        // filter.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, value => _fTag = value, _fTag));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "");
        builder.AddContent(23, "Tümü");
        builder.CloseElement();
        foreach (var t in TagOptions)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", t);
            builder.AddContent(26, t);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "style", "display:flex; flex-direction:column; gap:2px;");
        builder.AddMarkupContent(30, "<label style=\"font-size:.68rem; color:var(--text-muted);\">İşletim Sistemi</label>\n                ");
        builder.OpenElement(31, "select");
        builder.AddAttribute(32, "class", "form-input");
        builder.AddAttribute(33, "style", "width:200px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_fOs));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => _fOs = value, _fOs));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(36, "option");
        builder.AddAttribute(37, "value", "");
        builder.AddContent(38, "Tümü");
        builder.CloseElement();
        foreach (var o in OsOptions)
        {
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", o);
            // The option text is shortened by ShortOs, but its value stays the full OS string.
            // This keeps the exact equality in ApplyFilters working, and ShortOu does the same for
            // the OU options.
            builder.AddContent(41, ShortOs(o));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n            ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "style", "display:flex; flex-direction:column; gap:2px;");
        builder.AddMarkupContent(45, "<label style=\"font-size:.68rem; color:var(--text-muted);\">OU</label>\n                ");
        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "class", "form-input");
        builder.AddAttribute(48, "style", "width:220px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(49, "value", BindConverter.FormatValue(_fOu));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => _fOu = value, _fOu));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", "");
        builder.AddContent(53, "Tümü");
        builder.CloseElement();
        foreach (var o in OuOptions)
        {
            builder.OpenElement(54, "option");
            builder.AddAttribute(55, "value", o);
            builder.AddContent(56, ShortOu(o));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The Temizle button appears only while at least one of the four filters is non-empty.
        if (_fSearch.Length > 0 || _fTag.Length > 0 || _fOs.Length > 0 || _fOu.Length > 0)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(59, "style", "font-size:.75rem;");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            builder.AddContent(61, "Temizle");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Resets all four filters to empty, which turns every clause in ApplyFilters off. The
    /// EventCallback re-renders both the list and the dropdowns.
    /// </summary>
    private void ClearFilters()
    {
        _fSearch = "";
        _fTag = "";
        _fOs = "";
        _fOu = "";
    }

    /// <summary>
    /// Emits one span per tag in list order, and an empty list produces nothing in the cell.
    /// </summary>
    private RenderFragment TagBadges(List<string> tags) => builder =>
    {
        foreach (var t in tags)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "badge");
            builder.AddAttribute(2, "style", "font-size:.62rem; background:var(--bg-tertiary,#334155); margin-right:3px;");
            builder.AddContent(3, t);
            builder.CloseElement();
        }
    };

    /// <summary>OU mesafesi: "OU=MAL,OU=GENEL MERKEZ,DC=dc1,DC=merkez,DC=local" → "MAL / GENEL MERKEZ" (önde en derin).</summary>
    private static string ShortOu(string? ou)
    {
        // A null or empty value shows as a dash. The "OU=" prefix match ignores case, so
        // "ou=Sales" yields "Sales". If no OU parts exist, for example "CN=PC1,DC=x,DC=y", the
        // original string is returned unchanged.
        if (string.IsNullOrEmpty(ou)) return "—";
        var parts = ou.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[3..]);
        var path = string.Join(" / ", parts);
        return path.Length > 0 ? path : ou;
    }

    private async Task LoadExcludedTab()
    {
        // The tab changes before the fetch, so the tab first renders with the agent list already
        // in memory and updates when LoadAgents completes.
        _tab = "excluded";
        await LoadAgents();
    }

    private async Task LoadAddTab()
    {
        _tab = "add";
        await LoadAgents();
    }

    /// <summary>Filtrelenmiş (görünen) tüm makineleri seçimde topla.</summary>
    private void SelectAllFiltered()
    {
        // Only adds IDs and never removes any. Machines picked earlier under a different filter
        // stay selected.
        foreach (var a in ApplyFilters(_agents)) _excludeSelected.Add(a.AgentId);
    }

    /// <summary>
    /// On failure the previous _agents list stays in place. A null body becomes an empty list.
    /// StateHasChanged is needed because this also runs from OnParametersSetAsync and at the end of
    /// chained handlers.
    /// </summary>
    private async Task LoadAgents()
    {
        try
        {
            using var client = ApiClient.Create();
            var list = await client.GetFromJsonAsync<List<AgentStateDto>>("api/AutoShutdown/agents", _json);
            _agents = list ?? new();
        }
        catch { }
        StateHasChanged();
    }

    private void ToggleExcludeSelect(string agentId, bool on)
    {
        if (on) _excludeSelected.Add(agentId); else _excludeSelected.Remove(agentId);
    }

    private async Task ExcludeSelected()
    {
        // An empty selection sends no request and does not reload the agent list.
        if (_excludeSelected.Count == 0) return;
        // A copy of the set is sent, and the set is cleared after the call whatever its outcome,
        // because SetMode reports failures only through the status banner. The agent list is then
        // reloaded to show the new reasons.
        await SetMode(_excludeSelected.ToList(), ModeExclude);
        _excludeSelected.Clear();
        await LoadAgents();
    }

    /// <summary>
    /// Both the report rows and the excluded tab call this. The report is always reloaded, while
    /// agents are refetched only when an agent-based tab is open.
    /// </summary>
    private async Task SetRowMode(string agentId, string mode)
    {
        await SetMode(new List<string> { agentId }, mode);
        await LoadReport();
        if (_tab is "excluded" or "add") await LoadAgents();
    }

    /// <summary>
    /// Posts an object with agentIds and mode. A non-success status shows "İşlem başarısız." and an
    /// exception shows "Bağlantı hatası.". Success shows nothing, and the caller's reload is what
    /// makes the change visible.
    /// </summary>
    private async Task SetMode(List<string> agentIds, string mode)
    {
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.PostAsJsonAsync("api/AutoShutdown/set-mode", new { agentIds, mode });
            if (!resp.IsSuccessStatusCode) await ShowStatus("İşlem başarısız.", true);
        }
        catch { await ShowStatus("Bağlantı hatası.", true); }
    }

    /// <summary>
    /// The loading state is rendered before the request so the table shows "Yükleniyor..." and
    /// Yenile is disabled. _loading is reset after the call whether it succeeded or not.
    /// </summary>
    private async Task LoadReport()
    {
        _loading = true;
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            var list = await client.GetFromJsonAsync<List<ReportItem>>("api/AutoShutdown/report", _json);
            _report = list ?? new();
        }
        catch { }
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// A failure leaves the defaults of ConfigDto in the form. Saving is refused until the settings
    /// have been read from the server.
    /// </summary>
    private async Task LoadConfig()
    {
        try
        {
            using var client = ApiClient.Create();
            var cfg = await client.GetFromJsonAsync<ConfigDto>("api/AutoShutdown/config", _json);
            // A null body also counts as loaded and leaves a fresh ConfigDto with its defaults in
            // the form.
            _cfg = cfg ?? new();
            _cfgLoaded = true;
        }
        catch { }
    }

    /// <summary>
    /// The query caps the request at 200 rows. On failure the previous rows stay in place, and a
    /// null body becomes an empty list.
    /// </summary>
    private async Task LoadLogsTab()
    {
        _tab = "logs";
        try
        {
            using var client = ApiClient.Create();
            var list = await client.GetFromJsonAsync<List<LogDto>>("api/AutoShutdown/logs?limit=200", _json);
            _logs = list ?? new();
        }
        catch { }
        StateHasChanged();
    }

    private async Task SaveConfig()
    {
        // Stops the post while the config has not been read, so users never overwrite the server's
        // settings with the form defaults.
        if (!_cfgLoaded)
        {
            await ShowStatus("Ayarlar sunucudan alınamadı; kaydedilmedi.", true);
            return;
        }
        _saving = true;
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.PostAsJsonAsync("api/AutoShutdown/config", _cfg);
            // The error flag is the reverse of the HTTP success flag. After a successful save the
            // report is reloaded so row statuses match the saved settings.
            await ShowStatus(resp.IsSuccessStatusCode ? "Ayarlar kaydedildi." : "Kaydedilemedi.", !resp.IsSuccessStatusCode);
            if (resp.IsSuccessStatusCode) await LoadReport();
        }
        catch { await ShowStatus("Bağlantı hatası.", true); }
        _saving = false;
        StateHasChanged();
    }

    /// <summary>
    /// Sends every ID in _selected, including any hidden by the current search. On success the
    /// selection is cleared and the report reloaded. On failure the selection stays so the user can
    /// retry.
    /// </summary>
    private async Task ShutdownSelected()
    {
        if (_selected.Count == 0) return;
        _shuttingDown = true;
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.PostAsJsonAsync("api/AutoShutdown/shutdown-now", new { agentIds = _selected.ToList() });
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                // The response body is read as ShutdownResult. Its Message is shown when present,
                // and a null result falls back to the fixed "Kapatma komutu gönderildi." text.
                var result = System.Text.Json.JsonSerializer.Deserialize<ShutdownResult>(body, _json);
                await ShowStatus(result?.Message ?? "Kapatma komutu gönderildi.", false);
                _selected.Clear();
                await LoadReport();
            }
            else await ShowStatus("Kapatma gönderilemedi.", true);
        }
        catch { await ShowStatus("Bağlantı hatası.", true); }
        _shuttingDown = false;
        StateHasChanged();
    }

    /// <summary>
    /// The method returns without waiting. The clear is scheduled 4000 ms later on a background
    /// continuation, and InvokeAsync moves it back onto the component's dispatcher before fields
    /// change and StateHasChanged runs.
    /// </summary>
    private async Task ShowStatus(string msg, bool isError)
    {
        _statusMessage = msg;
        _statusIsError = isError;
        StateHasChanged();
        _ = Task.Delay(4000).ContinueWith(_ => InvokeAsync(() => { _statusMessage = null; StateHasChanged(); }));
    }

    private static string StripDomain(string u) => u.Contains('\\') ? u.Split('\\').Last() : u;
    /// <summary>
    /// Empty input gives a dash. "Microsoft Windows 10 Pro" becomes "Win 10 Pro" and "Microsoft
    /// Windows Server 2019" becomes "Win Server 2019".
    /// </summary>
    private static string ShortOs(string? os) => string.IsNullOrEmpty(os) ? "—" : os.Replace("Microsoft ", "").Replace("Windows ", "Win ");
    /// <summary>
    /// Maps known result codes from the log to display text, and any unknown code is shown as it
    /// was received.
    /// </summary>
    private static string ResultLabel(string r) => r switch
    {
        "ShutdownSent" => "Uyarı gönderildi",
        "ImmediateShutdown" => "Direkt kapatıldı",
        "Server" => "Sunucu (atlandı)",
        "Excluded" => "Hariç (atlandı)",
        "Offline" => "Çevrimdışı",
        "Error" => "Hata",
        _ => r
    };

    /// <summary>
    /// One row of the report endpoint. IsExcluded, HasUser, IsServer and Mode together choose the
    /// status badge and the row's action button.
    /// </summary>
    private sealed class ReportItem
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string ActiveUser { get; set; } = "";
        public bool HasUser { get; set; }
        public bool IsServer { get; set; }
        public bool IsExcluded { get; set; }
        public string OsVersion { get; set; } = "";
        public string Mode { get; set; } = "";
        public string ExcludeReason { get; set; } = "";
    }

    /// <summary>
    /// One agent from the agents endpoint. It is used by both the excluded and add tabs, the filter
    /// option lists and the filters themselves.
    /// </summary>
    private sealed class AgentStateDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string OsVersion { get; set; } = "";
        public List<string> Tags { get; set; } = new();
        public string Ou { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsServer { get; set; }
        public bool IsOnline { get; set; }
        public bool IsExcluded { get; set; }
        public string ExcludeReason { get; set; } = "";
        public string Mode { get; set; } = "";
    }

    /// <summary>
    /// These defaults fill the form until LoadConfig succeeds. Scheduling is off, with 20:00 on
    /// weekdays only, a 5-minute warning, a 15-minute postpone, at most 3 postpones, and servers
    /// excluded.
    /// </summary>
    private sealed class ConfigDto
    {
        public bool Enabled { get; set; }
        public string Time { get; set; } = "20:00";
        public bool WeekdaysOnly { get; set; } = true;
        public int WarningMinutes { get; set; } = 5;
        public int PostponeMinutes { get; set; } = 15;
        public int MaxPostpones { get; set; } = 3;
        public bool ExcludeServers { get; set; } = true;
    }

    /// <summary>
    /// One shutdown log entry. CreatedAt is shown through ToLocalTime, Result goes through
    /// ResultLabel, and Trigger picks the Manuel or Zamanlı label.
    /// </summary>
    private sealed class LogDto
    {
        public DateTime CreatedAt { get; set; }
        public string MachineName { get; set; } = "";
        public string ActiveUser { get; set; } = "";
        public string Result { get; set; } = "";
        public string Trigger { get; set; } = "";
    }

    /// <summary>
    /// Reply to shutdown-now. Only Message is read, and it is shown in the status banner.
    /// </summary>
    private sealed class ShutdownResult
    {
        public int Sent { get; set; }
        public string Message { get; set; } = "";
    }

    // Sayfa etkileşimli sunucu modunda çalışır.
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Used as [AutoShutdown.ServerRenderMode] on the page class, it returns InteractiveServer
        /// as the render mode for the component.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
