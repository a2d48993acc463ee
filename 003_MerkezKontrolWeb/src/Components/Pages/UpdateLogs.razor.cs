/*
 * Renders an admin page that lists agent update log records fetched from the server API, with a
 * status filter, a machine search box, per-status count cards and paging. BuildRenderTree checks
 * the deploy.view permission and then draws the header, filters, stats and table from the
 * component's fields. LoadLogs fills those fields by requesting one page of logs and then calling
 * LoadStats, which fetches a separate total for each of five statuses. The first load runs after
 * the first render, and later loads are started by the refresh, filter, clear and pager buttons.
 * Each load sets _loading and calls StateHasChanged before and after the requests, so the spinner
 * shows and the table updates without a page reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested InteractiveServerModeAttribute on the next line gives this page the interactive
/// server render mode, which the click and input handlers need in order to run.
/// </summary>
[Route("/update-logs")]
[UpdateLogs.InteractiveServerMode]
public class UpdateLogs : ComponentBase
{
    /// <summary>
    /// Supplies the permission check used both when rendering and before the first data load.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Provides the HttpClient for every API request this page makes; a new one is requested for
    /// each load.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Holds only the current page of rows as returned by the server, replaced on each successful
    /// load.
    /// </summary>
    private List<UpdateLogItem> _logs = new();
    private bool _loading;
    /// <summary>
    /// An empty string means no status filter, which matches the "Tümü" option's empty value and
    /// leaves the status parameter out of the URL.
    /// </summary>
    private string _statusFilter = "";
    private string _searchTerm = "";
    /// <summary>
    /// One-based page index sent to the API; the pager keeps it between 1 and _totalPages.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    private string? _errorMessage;
    /// <summary>
    /// Total matching records reported by the server for the current filters, not the number of
    /// rows on this page.
    /// </summary>
    private int _totalCount;
    private UpdateStats _stats = new();

    /// <summary>
    /// Never below 1, so the pager math always has a valid last page. For example, 120 records at
    /// 50 per page give ceil(2.4) = 3 pages, and 0 records give 1.
    /// </summary>
    private int _totalPages => Math.Max(1, (int)Math.Ceiling(_totalCount / (double)_pageSize));
    private IEnumerable<UpdateLogItem> _filteredLogs => _logs;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is rendered before the permission check, so users without permission
        // still get a title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Güncelleme Logları - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without deploy.view only the message below is rendered, and the early return skips all
        // other sections.
        if (!Auth.HasPermission("deploy.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        BuildHeader(builder);
        BuildFilters(builder);
        BuildStats(builder);
        BuildLogTable(builder);
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:16px;");

        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "style", "font-size:1.2rem; font-weight:600; margin:0;");
        builder.AddMarkupContent(14, "Agent Güncelleme Logları ");
        builder.OpenComponent<SayfaNotu>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(note =>
            note.AddMarkupContent(17, "Ajan sürüm güncellemelerinin kaydı: hangi bilgisayar hangi sürümden hangisine, ne zaman ve hangi yolla güncellendi, sonucu ne oldu.<br> Aynı sürüm için üç kez gönderilip uygulanmayan güncelleme bir daha denenmez; bu bilgisayarlar burada görünür.")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style", "display:flex; gap:8px; align-items:center;");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "style", "font-size:.75rem; color:var(--text-muted);");
        builder.AddContent(22, "Toplam: ");
        builder.AddContent(23, _totalCount);
        builder.AddMarkupContent(24, " kayıt");
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(27, "style", "padding:5px 16px;");
        // Passing LoadLogs as a method group lets the EventCallback await the whole load,
        // including the stats requests.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogs));
        // Disabling the button while loading keeps a second refresh from starting until the
        // current load has finished.
        builder.AddAttribute(29, "disabled", _loading);
        builder.AddMarkupContent(30, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:4px;\"><path d=\"M21 12a9 9 0 1 1-9-9c2.52 0 4.93 1 6.74 2.74L21 8\"></path><path d=\"M21 3v5h-5\"></path></svg>\n            Yenile\n        ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card");
        builder.AddAttribute(42, "style", "margin-bottom:16px;");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "style", "display:flex; flex-wrap:wrap; gap:10px; align-items:end;");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "style", "display:flex; flex-direction:column; gap:3px;");
        builder.AddMarkupContent(47, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Durum</label>");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "class", "form-input");
        builder.AddAttribute(50, "style", "width:160px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(_statusFilter));
        // The binder writes the selected option's value into _statusFilter on change; no data is
        // fetched until Filtrele or a pager button is clicked.
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => _statusFilter = value, _statusFilter));
        // Tells the renderer that the onchange handler updates the value attribute, so the
        // select's displayed value stays in sync with _statusFilter.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(53, "option");
        builder.AddAttribute(54, "value");
        builder.AddContent(55, "Tümü");
        builder.CloseElement();
        // The value strings here must match the status names the API filters on and the cases in
        // StatusBadge and LoadStats.
        foreach (var (value, label) in new[]
                 {
                     ("Sent", "Gönderildi"),
                     ("Downloading", "İndiriliyor"),
                     ("Success", "Başarılı"),
                     ("Failed", "Başarısız"),
                     ("Blocked", "Bloklandı")
                 })
        {
            // Every option in the loop reuses sequence numbers 56 to 58. This is allowed because
            // each pass emits the same structure.
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", value);
            builder.AddContent(58, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "style", "display:flex; flex-direction:column; gap:3px;");
        builder.AddMarkupContent(62, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Bilgisayar Ara</label>");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "type", "text");
        builder.AddAttribute(65, "class", "form-input");
        builder.AddAttribute(66, "style", "width:200px; font-size:.82rem; padding:5px 8px;");
        builder.AddAttribute(67, "placeholder", "Makine adı, IP veya Agent ID...");
        builder.AddAttribute(68, "value", BindConverter.FormatValue(_searchTerm));
        // Uses oninput so _searchTerm follows each keystroke, but the search is only sent when a
        // load runs.
        builder.AddAttribute(69, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchTerm = value, _searchTerm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(72, "style", "padding:5px 16px;");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Resets to the first page because the new filter may match fewer pages than the
            // current page number.
            _page = 1;
            // The task is discarded, so this handler returns before the load finishes. LoadLogs
            // calls StateHasChanged itself, so the results still render.
            _ = LoadLogs();
        }));
        builder.AddContent(74, "Filtrele");
        builder.CloseElement();

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(77, "style", "padding:5px 16px;");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddContent(79, "Temizle");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildStats(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "style", "display:grid; grid-template-columns:repeat(auto-fit, minmax(140px, 1fr)); gap:10px; margin-bottom:16px;");
        // Each card gets its own outer sequence number, and AddStatCard wraps its content in a
        // region so the card's inner sequence numbers stay distinct.
        AddStatCard(builder, 92, _stats.Sent, "var(--accent-color)", "Gönderildi");
        AddStatCard(builder, 93, _stats.Downloading, "var(--warning-text)", "İndiriliyor");
        AddStatCard(builder, 94, _stats.Success, "var(--success-text)", "Başarılı");
        AddStatCard(builder, 95, _stats.Failed, "var(--danger-text)", "Başarısız");
        AddStatCard(builder, 96, _stats.Blocked, "var(--purple-text)", "Bloklandı");
        builder.CloseElement();
    }

    private static void AddStatCard(RenderTreeBuilder builder, int sequence, int value, string color, string label)
    {
        // A region gives the card's children a separate sequence scope, so every card can use the
        // same inner numbers 0 to 8.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "padding:12px; text-align:center;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", $"font-size:1.4rem; font-weight:700; color:{color};");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "font-size:.72rem; color:var(--text-muted);");
        builder.AddContent(8, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildLogTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "card");
        builder.AddAttribute(102, "style", "padding:0; overflow:auto;");

        // An error message takes priority over the loading spinner and the empty state, and the
        // table and pager are hidden while it is shown.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "style", "padding:16px; color:var(--danger-text); background:rgba(239,68,68,0.08); border-radius:8px; margin:12px; font-size:.85rem;");
            builder.AddContent(105, _errorMessage);
            builder.CloseElement();
        }
        else if (_loading)
        {
            builder.AddMarkupContent(106, "<div style=\"text-align:center; padding:40px;\"><div class=\"spinner\" style=\"margin:0 auto 12px;\"></div>\n            <div style=\"color:var(--text-secondary); font-size:.85rem;\">Loglar yükleniyor...</div></div>");
        }
        else if (_logs.Count == 0)
        {
            builder.AddMarkupContent(107, "<div style=\"text-align:center; padding:40px; color:var(--text-muted);\">Güncelleme logu bulunamadı.</div>");
        }
        else
        {
            builder.OpenElement(108, "table");
            builder.AddAttribute(109, "class", "data-table");
            // The data-sayfalama attribute is set to "kapali" on this table; paging for this page
            // is done with the server request and the pager below.
            builder.AddAttribute(110, "data-sayfalama", "kapali");
            builder.AddMarkupContent(111, "<thead><tr><th>Tarih</th><th>Bilgisayar</th><th>Eski Versiyon</th><th>Yeni Versiyon</th><th>Durum</th><th>Mesaj</th></tr></thead>");
            builder.OpenElement(112, "tbody");
            // Each row reuses sequence numbers 113 to 138, which is allowed because every
            // iteration emits the same element structure.
            foreach (var log in _filteredLogs)
            {
                builder.OpenElement(113, "tr");

                builder.OpenElement(114, "td");
                builder.AddAttribute(115, "style", "font-size:.8rem; white-space:nowrap;");
                builder.AddContent(116, FormatDate(log.CreatedAt));
                builder.CloseElement();

                builder.OpenElement(117, "td");
                builder.AddAttribute(118, "style", "font-size:.8rem;");
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "style", "font-weight:500;");
                builder.OpenComponent<MakineAdi>(121);
                // Both the machine name and the agent id are passed to the MakineAdi component,
                // and the agent id is also shown as a smaller line below it.
                builder.AddComponentParameter(122, "Ad", log.MachineName);
                builder.AddComponentParameter(123, "AgentId", log.AgentId);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "style", "font-size:.7rem; color:var(--text-muted);");
                builder.AddContent(126, log.AgentId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "font-size:.8rem; font-family:monospace;");
                builder.AddContent(129, log.OldVersion);
                builder.CloseElement();

                builder.OpenElement(130, "td");
                builder.AddAttribute(131, "style", "font-size:.8rem; font-family:monospace;");
                builder.AddContent(132, log.NewVersion);
                builder.CloseElement();

                builder.OpenElement(133, "td");
                builder.AddContent(134, StatusBadge(log.Status));
                builder.CloseElement();

                builder.OpenElement(135, "td");
                builder.AddAttribute(136, "style", "font-size:.78rem; max-width:300px; overflow:hidden; text-overflow:ellipsis;");
                // The title attribute shows the full message on hover, because the cell's CSS cuts
                // long text to 300px with an ellipsis.
                builder.AddAttribute(137, "title", log.Message);
                builder.AddContent(138, log.Message);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The pager is shown only when there is more than one page, and only when rows are
            // present and there is no error or loading state.
            if (_totalPages > 1)
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "style", "display:flex; justify-content:center; align-items:center; gap:6px; padding:12px; border-top:1px solid var(--border-color);");
                // Each pager button is disabled at the matching edge, so the previous and next
                // buttons cannot move _page below 1 or past _totalPages.
                AddPagerButton(builder, 142, _page <= 1, "İlk", () =>
                {
                    _page = 1;
                    _ = LoadLogs();
                });
                AddPagerButton(builder, 143, _page <= 1, "◀", () =>
                {
                    _page--;
                    _ = LoadLogs();
                });
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "style", "font-size:.8rem; color:var(--text-secondary); padding:0 8px;");
                builder.AddContent(146, _page);
                builder.AddContent(147, " / ");
                builder.AddContent(148, _totalPages);
                builder.CloseElement();
                AddPagerButton(builder, 149, _page >= _totalPages, "▶", () =>
                {
                    _page++;
                    _ = LoadLogs();
                });
                AddPagerButton(builder, 150, _page >= _totalPages, "Son", () =>
                {
                    // Jumps to the page count computed from the last reported _totalCount.
                    _page = _totalPages;
                    _ = LoadLogs();
                });
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void AddPagerButton(RenderTreeBuilder builder, int sequence, bool disabled, string text, Action onClick)
    {
        // Wraps the button in a region for the same reason as AddStatCard, so the four pager
        // buttons can share inner sequence numbers 0 to 5.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(2, "style", "padding:3px 10px; font-size:.75rem;");
        builder.AddAttribute(3, "disabled", disabled);
        // The Action is wrapped with this component as the receiver, so the component re-renders
        // after the click.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Data is loaded after the first render rather than during initialization, so the page
        // first shows its layout and then fills in once the requests complete.
        if (firstRender)
        {
            // Deploy view yetkisi kontrolü
            if (Auth.HasPermission("deploy.view"))
                await LoadLogs();
        }
    }

    /// <summary>
    /// Runs the whole load sequence: show the spinner, request one page of logs, rebuild _logs and
    /// _totalCount, fetch the status counts, then hide the spinner and re-render. Because it awaits
    /// LoadStats, the spinner stays on until all six requests have finished.
    /// </summary>
    private async Task LoadLogs()
    {
        _loading = true;
        _errorMessage = null;
        // This render happens before the first await, so the spinner and the disabled refresh
        // button appear right away.
        StateHasChanged();

        try
        {
            var http = ApiClient.Create();
            // Sends page and pageSize every time, and adds status and search only when they are
            // non-empty. For example, page 2 with status Failed and search "pc 1" gives
            // "...?page=2&pageSize=50&status=Failed&search=pc%201".
            var url = $"api/Agents/update-logs?page={_page}&pageSize={_pageSize}";
            if (!string.IsNullOrEmpty(_statusFilter)) url += $"&status={Uri.EscapeDataString(_statusFilter)}";
            if (!string.IsNullOrEmpty(_searchTerm)) url += $"&search={Uri.EscapeDataString(_searchTerm)}";

            var response = await http.GetStringAsync(url);
            // GetProperty throws if a field is missing, and any such exception, like an HTTP
            // failure, is caught below and turned into the error message.
            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            _totalCount = root.GetProperty("totalCount").GetInt32();
            // The list is cleared only after totalCount has been read, so a response missing
            // totalCount leaves the previous rows in place.
            _logs.Clear();

            foreach (var item in root.GetProperty("logs").EnumerateArray())
            {
                _logs.Add(new UpdateLogItem
                {
                    Id = item.GetProperty("id").GetInt64(),
                    AgentId = item.GetProperty("agentId").GetString() ?? "",
                    MachineName = item.GetProperty("machineName").GetString() ?? "",
                    OldVersion = item.GetProperty("oldVersion").GetString() ?? "",
                    NewVersion = item.GetProperty("newVersion").GetString() ?? "",
                    Status = item.GetProperty("status").GetString() ?? "",
                    Message = item.GetProperty("message").GetString() ?? "",
                    CreatedAt = item.GetProperty("createdAt").GetDateTimeOffset()
                });
            }

            // İstatistikleri hesapla
            await LoadStats();
        }
        catch (Exception ex)
        {
            // The exception is passed to HataCevirici.Turkce, and its result is placed after the
            // "Yükleme hatası" prefix.
            _errorMessage = $"Yükleme hatası: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}";
        }

        // Reached both after success and after a caught exception, so the spinner is always turned
        // off.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Fetches the count for each of the five statuses with one request per status, run one after
    /// another. pageSize=1 keeps each response small because only totalCount is read. The current
    /// search term is applied, but the status filter and page are not, so the cards show totals
    /// across all statuses for that search.
    /// </summary>
    private async Task LoadStats()
    {
        try
        {
            var http = ApiClient.Create();
            var searchParam = !string.IsNullOrEmpty(_searchTerm) ? $"&search={Uri.EscapeDataString(_searchTerm)}" : "";
            var statuses = new[] { "Sent", "Downloading", "Success", "Failed", "Blocked" };
            // The counts start again from a fresh object, so counts from an earlier load are not
            // kept. If a request fails partway, the statuses already counted keep their values and
            // the rest stay zero.
            _stats = new UpdateStats();

            foreach (var status in statuses)
            {
                var response = await http.GetStringAsync($"api/Agents/update-logs?status={status}&pageSize=1{searchParam}");
                using var doc = JsonDocument.Parse(response);
                var count = doc.RootElement.GetProperty("totalCount").GetInt32();
                
                switch (status)
                {
                    case "Sent": _stats.Sent = count; break;
                    case "Downloading": _stats.Downloading = count; break;
                    case "Success": _stats.Success = count; break;
                    case "Failed": _stats.Failed = count; break;
                    case "Blocked": _stats.Blocked = count; break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Resets both filters and the page, then reloads. The returned task is not awaited, so the
    /// handler returns before the load finishes, and LoadLogs' own StateHasChanged calls update the
    /// view.
    /// </summary>
    private void ClearFilter()
    {
        _statusFilter = "";
        _searchTerm = "";
        _page = 1;
        LoadLogs();
    }

    /// <summary>
    /// ToLocalTime uses the time zone of the process running the component, which in interactive
    /// server mode is the server.
    /// </summary>
    private static string FormatDate(DateTimeOffset dt) =>
        dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// Returns a fragment rather than markup, so the badge can be passed to AddContent inside a
    /// table cell. A status not in the switch is shown as its raw text with muted colors.
    /// </summary>
    private static RenderFragment StatusBadge(string status)
    {
        return builder =>
        {
            var (color, bg, label) = status switch
            {
                "Sent" => ("var(--accent-color)", "rgba(59,130,246,0.12)", "Gönderildi"),
                "Downloading" => ("#d97706", "rgba(245,158,11,0.12)", "İndiriliyor"),
                "Success" => ("#059669", "rgba(16,185,129,0.12)", "Başarılı"),
                "Failed" => ("#dc2626", "rgba(239,68,68,0.12)", "Başarısız"),
                "Blocked" => ("#7c3aed", "rgba(139,92,246,0.12)", "Bloklandı"),
                _ => ("var(--text-muted)", "var(--bg-hover)", status)
            };
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "style", $"display:inline-block; padding:2px 10px; border-radius:10px; font-size:.72rem; font-weight:600; color:{color}; background:{bg};");
            builder.AddContent(2, label);
            builder.CloseElement();
        };
    }

    /// <summary>
    /// One row of the table, built field by field from the JSON in LoadLogs. Null strings from the
    /// response are stored as empty strings.
    /// </summary>
    private class UpdateLogItem
    {
        public long Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string OldVersion { get; set; } = "";
        public string NewVersion { get; set; } = "";
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
    }

    /// <summary>
    /// Per-status totals shown in the stat cards, refilled by LoadStats on every load.
    /// </summary>
    private class UpdateStats
    {
        public int Sent { get; set; }
        public int Downloading { get; set; }
        public int Success { get; set; }
        public int Failed { get; set; }
        public int Blocked { get; set; }
    }

    /// <summary>
    /// Applied to the page above, this attribute gives the page the interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
