/*
 * Blazor page that lists scan log records from the server API, built by hand in BuildRenderTree
 * instead of Razor markup. After the first interactive render, both date filters are set to today
 * and LoadLogs runs. LoadLogs reads the filter fields and _page, requests one page as JSON, and
 * refills _logs and _totalCount. The Filter, Clear and pager buttons change those fields and call
 * LoadLogs again. _loading lets the render tree show a spinner and disable the Filter button while
 * a request is running. Users without the scanlogs.view permission see only a message.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The route is paired with the nested ServerRenderModeAttribute below, so the page runs in
/// interactive server mode and its onclick and onchange handlers reach this instance.
/// </summary>
[Route("/scan-logs")]
[ScanLogs.ServerRenderMode]
public class ScanLogs : ComponentBase
{
    /// <summary>
    /// Supplies the permission check used before rendering and the auth cookie that LoadLogs
    /// forwards to the API.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = null!;
    /// <summary>
    /// Creates the HttpClient that LoadLogs uses for each request.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    private List<ScanLogDto> _logs = new();
    private bool _loading;
    private string _typeFilter = "";
    /// <summary>
    /// The page number is 1-based and sent as is in the query string; the pager buttons keep it
    /// between 1 and _totalPages.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Both dates stay null until OnAfterRenderAsync or ClearFilter sets them to today; a null date
    /// leaves its from or to parameter out of the request.
    /// </summary>
    private DateTime? _dateFrom;
    private DateTime? _dateTo;

    private int _totalCount;
    /// <summary>
    /// Rounds up and never drops below 1. For example, 120 records at 50 per page give 2.4, so 3
    /// pages; 0 records give 0, raised to 1.
    /// </summary>
    private int _totalPages => Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));

    /// <summary>
    /// Value is sent as the type query parameter and Text is what the user sees; the extra empty
    /// "Tümü" option maps to no type filter.
    /// </summary>
    private static readonly (string Value, string Text)[] TypeOptions =
    {
        ("Ping", "Ping"),
        ("SNMP", "SNMP"),
        ("AD Sync", "AD Sync"),
        ("Grup (printer)", "Grup (Yazıcı)"),
        ("Grup (switch)", "Grup (Switch)"),
        ("Grup (computer)", "Grup (Bilgisayar)"),
        ("Grup (domain)", "Grup (Domain)"),
        ("Grup (mixed)", "Grup (Karma)"),
    };

    private const string FieldStyle = "display:flex; flex-direction:column; gap:3px;";
    private const string LabelStyle = "font-size:.72rem; color:var(--text-muted); font-weight:500;";
    private const string DateInputStyle = "width:150px; font-size:.82rem; padding:5px 8px;";
    private const string PagerButtonStyle = "padding:3px 10px; font-size:.75rem;";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders.
    /// Inside the loops each iteration reuses the same numbers, which Blazor allows for repeated
    /// siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Tarama Logları - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // The title is emitted before this check, so the tab title is set even when access is
        // denied; returning here skips all filters and data.
        if (!Auth.HasPermission("scanlogs.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:16px;");
        builder.OpenElement(7, "h2");
        builder.AddAttribute(8, "style", "font-size:1.2rem; font-weight:600; margin:0;");
        builder.AddMarkupContent(9, "Tarama Logları ");
        builder.OpenComponent<SayfaNotu>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(12, "Ağ, yazıcı ve SNMP taramalarının kaydı: ne zaman, hangi aralık, kaç cihaz bulundu, hata oldu mu.<br> Bir cihazın neden listede olmadığını anlamak için önce buraya bakın.");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "style", "font-size:.75rem; color:var(--text-muted);");
        builder.AddContent(16, "Toplam: ");
        builder.AddContent(17, _totalCount);
        builder.AddMarkupContent(18, " kayıt");
        builder.CloseElement();
        builder.CloseElement();

        // Filters
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card");
        builder.AddAttribute(22, "style", "margin-bottom:16px;");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style", "display:flex; flex-wrap:wrap; gap:10px; align-items:end;");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", FieldStyle);
        builder.AddMarkupContent(27, $"<label style=\"{LabelStyle}\">Tarama Türü</label>");
        builder.OpenElement(28, "select");
        builder.AddAttribute(29, "class", "form-input");
        builder.AddAttribute(30, "style", "width:180px; font-size:.82rem; padding:5px 8px;");
        // The select shows _typeFilter, and the binder writes the chosen value back on change. It
        // only updates the field; a reload happens only through the Filter button.
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_typeFilter));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _typeFilter = value!, _typeFilter));
        // Tells the renderer that the onchange event updates the value attribute, so a re-render
        // does not overwrite what the browser already shows.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        // The first option has an empty value, which matches the empty _typeFilter and therefore
        // requests all types.
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "Tümü");
        builder.CloseElement();
        foreach (var option in TypeOptions)
        {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", option.Value);
            builder.AddContent(38, option.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "style", FieldStyle);
        builder.AddMarkupContent(42, $"<label style=\"{LabelStyle}\">Başlangıç</label>");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "type", "date");
        builder.AddAttribute(45, "class", "form-input");
        builder.AddAttribute(46, "style", DateInputStyle);
        // Date inputs exchange values as yyyy-MM-dd, so formatting and parsing use that pattern
        // with the invariant culture.
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _dateFrom = value, _dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "style", FieldStyle);
        builder.AddMarkupContent(52, $"<label style=\"{LabelStyle}\">Bitiş</label>");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "type", "date");
        builder.AddAttribute(55, "class", "form-input");
        builder.AddAttribute(56, "style", DateInputStyle);
        builder.AddAttribute(57, "value", BindConverter.FormatValue(_dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _dateTo = value, _dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(62, "style", "padding:5px 16px;");
        // The page resets to 1 before loading, because the previous page number may exceed the
        // page count of the new filter.
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page = 1; LoadLogs(); }));
        // The button is disabled while a request is running, and its text changes to a loading
        // label.
        builder.AddAttribute(64, "disabled", _loading);
        builder.AddContent(65, _loading ? "Yükleniyor..." : "Filtrele");
        builder.CloseElement();

        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(68, "style", "padding:5px 16px;");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddContent(70, "Temizle");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Results
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "card");
        builder.AddAttribute(82, "style", "padding:0; overflow:auto;");
        // One of three states is shown: a spinner while loading, an empty message when no rows
        // exist, or the table with an optional pager.
        if (_loading)
        {
            builder.AddMarkupContent(83, "<div style=\"text-align:center; padding:40px;\"><div class=\"spinner\" style=\"margin:0 auto 12px;\"></div><div style=\"color:var(--text-secondary); font-size:.85rem;\">Loglar yükleniyor...</div></div>");
        }
        else if (_logs.Count == 0)
        {
            builder.AddMarkupContent(84, "<div style=\"text-align:center; padding:40px; color:var(--text-muted);\">Tarama logu bulunamadı.</div>");
        }
        else
        {
            builder.OpenElement(85, "table");
            builder.AddAttribute(86, "class", "data-table");
            builder.AddAttribute(87, "data-sayfalama", "kapali");
            builder.AddMarkupContent(88, "<thead><tr><th>Tarih</th><th>Tür</th><th>Grup/Hedef</th><th>Durum</th><th>Mesaj</th><th style=\"text-align:center;\">Süre</th></tr></thead>");
            builder.OpenElement(89, "tbody");
            foreach (var log in _logs)
            {
                builder.OpenElement(90, "tr");

                builder.OpenElement(91, "td");
                builder.AddAttribute(92, "style", "font-size:.8rem; white-space:nowrap;");
                // StartedAt is converted to the local time of the machine running the component,
                // which is the server in this render mode.
                builder.AddContent(93, log.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                builder.CloseElement();

                builder.OpenElement(94, "td");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "badge " + GetTypeBadge(log.ScanType));
                builder.AddAttribute(97, "style", "font-size:.72rem;");
                builder.AddContent(98, log.ScanType);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(99, "td");
                builder.AddAttribute(100, "style", "font-weight:500; font-size:.83rem;");
                builder.AddContent(101, log.GroupName);
                builder.CloseElement();

                builder.OpenElement(102, "td");
                builder.OpenElement(103, "span");
                // Only the exact status "OK" gets the success badge; any other text, including an
                // empty string, gets the danger badge.
                builder.AddAttribute(104, "class", "badge " + (log.Status == "OK" ? "badge-success" : "badge-danger"));
                builder.AddAttribute(105, "style", "font-size:.72rem;");
                builder.AddContent(106, log.Status);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "style", "font-size:.8rem; max-width:350px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                // The cell cuts long messages off with an ellipsis, so the full text is also put
                // in the title tooltip.
                builder.AddAttribute(109, "title", log.Message);
                builder.AddContent(110, log.Message);
                builder.CloseElement();

                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "style", "text-align:center; font-size:.8rem;");
                builder.AddContent(113, FormatDuration(log.DurationMs));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The pager appears only when there is more than one page. With 50 records or fewer,
            // _totalPages is 1 and no pager is shown.
            if (_totalPages > 1)
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "style", "display:flex; justify-content:center; align-items:center; padding:12px; gap:6px; border-top:1px solid var(--border-color);");

                builder.OpenElement(122, "button");
                builder.AddAttribute(123, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(124, "style", PagerButtonStyle);
                // First and previous are disabled on page 1, so _page cannot go below 1 from these
                // buttons.
                builder.AddAttribute(125, "disabled", _page <= 1);
                builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page = 1; LoadLogs(); }));
                builder.AddContent(127, "İlk");
                builder.CloseElement();

                builder.OpenElement(128, "button");
                builder.AddAttribute(129, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(130, "style", PagerButtonStyle);
                builder.AddAttribute(131, "disabled", _page <= 1);
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page--; LoadLogs(); }));
                builder.AddContent(133, "◀");
                builder.CloseElement();

                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "style", "font-size:.8rem; color:var(--text-secondary); padding:0 8px;");
                builder.AddContent(136, _page);
                builder.AddContent(137, " / ");
                builder.AddContent(138, _totalPages);
                builder.CloseElement();

                builder.OpenElement(139, "button");
                builder.AddAttribute(140, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(141, "style", PagerButtonStyle);
                // Next and last are disabled on the final page, so _page cannot exceed _totalPages
                // from these buttons.
                builder.AddAttribute(142, "disabled", _page >= _totalPages);
                builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page++; LoadLogs(); }));
                builder.AddContent(144, "▶");
                builder.CloseElement();

                builder.OpenElement(145, "button");
                builder.AddAttribute(146, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(147, "style", PagerButtonStyle);
                builder.AddAttribute(148, "disabled", _page >= _totalPages);
                // The jump target comes from the _totalCount of the last successful load.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page = _totalPages; LoadLogs(); }));
                builder.AddContent(150, "Son");
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Until this runs, the page renders with null dates and no rows, so the empty message appears
    /// briefly before the first load starts.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        _dateFrom = DateTime.Today;
        _dateTo = DateTime.Today;
        await LoadLogs();
        // This re-render shows the dates set above in the inputs once the load has finished.
        StateHasChanged();
    }

    private async Task LoadLogs()
    {
        // Setting the flag and re-rendering before the request shows the spinner and disables the
        // Filter button for the whole wait.
        _loading = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // When a cookie is known, any Cookie header already on the client is removed and
            // replaced with the user's cookie; otherwise the headers are left as created.
            if (!string.IsNullOrEmpty(Auth.AuthCookie))
                http.DefaultRequestHeaders.Remove("Cookie");
            if (!string.IsNullOrEmpty(Auth.AuthCookie))
                http.DefaultRequestHeaders.Add("Cookie", Auth.AuthCookie);

            // Example: page 2 with type "AD Sync" and both dates set gives
            // api/ScanLog?page=2&pageSize=50&type=AD%20Sync&from=…&to=…, with dates in yyyy-MM-dd.
            var url = $"api/ScanLog?page={_page}&pageSize={_pageSize}";
            if (!string.IsNullOrEmpty(_typeFilter)) url += $"&type={Uri.EscapeDataString(_typeFilter)}";
            if (_dateFrom.HasValue) url += $"&from={_dateFrom.Value:yyyy-MM-dd}";
            if (_dateTo.HasValue) url += $"&to={_dateTo.Value:yyyy-MM-dd}";

            // GetStringAsync throws on a non-success status, and GetProperty throws if totalCount
            // or logs is missing. Both cases end in the catch below.
            var json = await http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _totalCount = root.GetProperty("totalCount").GetInt32();
            // The list is cleared only after the response has parsed, so a failed request before
            // this point never leaves a half-filled list.
            _logs.Clear();
            foreach (var l in root.GetProperty("logs").EnumerateArray())
            {
                // Every field except completedAt must be present. A JSON null string becomes "",
                // but a missing property or a null number throws. completedAt may be absent or
                // null and then maps to null.
                _logs.Add(new ScanLogDto
                {
                    Id = l.GetProperty("id").GetInt32(),
                    ScanType = l.GetProperty("scanType").GetString() ?? "",
                    GroupName = l.GetProperty("groupName").GetString() ?? "",
                    Status = l.GetProperty("status").GetString() ?? "",
                    Message = l.GetProperty("message").GetString() ?? "",
                    DevicesFound = l.GetProperty("devicesFound").GetInt32(),
                    DurationMs = l.GetProperty("durationMs").GetInt64(),
                    StartedAt = l.GetProperty("startedAt").GetDateTimeOffset(),
                    CompletedAt = l.TryGetProperty("completedAt", out var c) && c.ValueKind != JsonValueKind.Null
                        ? c.GetDateTimeOffset() : null,
                });
            }
        }
        catch { _logs = new(); }
        // This runs after both success and failure, so the spinner always clears. After a failure
        // _logs is empty, but _totalCount keeps its earlier value.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// The filters are reset to the same state as the first load: all types, today's dates and page
    /// 1.
    /// </summary>
    private void ClearFilter()
    {
        _typeFilter = "";
        _dateFrom = DateTime.Today;
        _dateTo = DateTime.Today;
        _page = 1;
        LoadLogs();
    }

    /// <summary>
    /// Only Ping, SNMP and AD Sync have their own badge classes; every group type and any unknown
    /// value falls back to badge-secondary.
    /// </summary>
    private static string GetTypeBadge(string type) => type switch
    {
        "Ping" => "badge-info",
        "SNMP" => "badge-warning",
        "AD Sync" => "badge-primary",
        _ => "badge-secondary",
    };

    /// <summary>
    /// Durations are shown in ms, seconds or minutes. For example, 850 gives "850ms", 1500 gives
    /// "1.5sn" and 90000 gives "1.5dk". F1 uses the current culture's decimal separator.
    /// </summary>
    private static string FormatDuration(long ms) => ms < 1000 ? $"{ms}ms" : ms < 60000 ? $"{ms / 1000.0:F1}sn" : $"{ms / 60000.0:F1}dk";

    /// <summary>
    /// Holds the fields LoadLogs reads from each element of the logs array, with strings defaulting
    /// to "" so rendering never gets null.
    /// </summary>
    private sealed class ScanLogDto
    {
        public int Id { get; set; }
        public string ScanType { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public int DevicesFound { get; set; }
        public long DurationMs { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
    }

    /// <summary>
    /// Applied to ScanLogs at class level, this sets InteractiveServer, so events are handled on
    /// the server over a live connection.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
