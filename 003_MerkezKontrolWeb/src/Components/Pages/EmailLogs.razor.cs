/*
 * Code-behind for a component page that lists sent email log entries from a server API, with
 * filtering and paging. On the first render it loads the current page of logs and then the list of
 * mail types. LoadLogs builds a query string from the filter fields, parses the JSON response by
 * hand into EmailLogDto rows, and stores the total count that the page count is derived from.
 * ClearFilter resets every filter and the page before reloading. Two static helpers map a mail
 * type to a display label and to an inline badge style.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class EmailLogs
{
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    private List<EmailLogDto> _logs = new();
    private List<string> _mailTypes = new();
    private bool _loading;

    // Filters
    private string _searchRecipient = "";
    private string _typeFilter = "";
    private string _statusFilter = "";
    private DateTime? _dateFrom;
    private DateTime? _dateTo;
    private int _page = 1;
    private int _pageSize = 50;
    private int _totalCount;
    /// <summary>
    /// Rounds up and never drops below 1, so an empty result still reports one page; for example,
    /// 101 entries at 50 per page gives ceiling(2.02) = 3.
    /// </summary>
    private int _totalPages => Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadLogs();
            await LoadMailTypes();
            // LoadMailTypes does not re-render by itself, so this call is what makes the loaded
            // types appear.
            StateHasChanged();
        }
    }

    private async Task LoadLogs()
    {
        // The flag is set and the page re-rendered before the request, so the loading state is
        // visible while the call is awaited.
        _loading = true;
        StateHasChanged();

        try
        {
            var http = ApiClient.Create();
            var parts = new List<string>
            {
                $"page={_page}",
                $"pageSize={_pageSize}"
            };
            if (!string.IsNullOrWhiteSpace(_searchRecipient))
                parts.Add($"recipient={Uri.EscapeDataString(_searchRecipient)}");
            if (!string.IsNullOrWhiteSpace(_typeFilter))
                parts.Add($"mailType={Uri.EscapeDataString(_typeFilter)}");
            if (!string.IsNullOrWhiteSpace(_statusFilter))
                parts.Add($"isSuccess={_statusFilter}");
            // Dates are sent as date only in yyyy-MM-dd form, and any time part is dropped.
            if (_dateFrom.HasValue)
                parts.Add($"from={_dateFrom.Value:yyyy-MM-dd}");
            if (_dateTo.HasValue)
                parts.Add($"to={_dateTo.Value:yyyy-MM-dd}");

            // Example: page 2 with recipient "a b" and no other filters gives
            // api/EmailLog?page=2&pageSize=50&recipient=a%20b.
            var query = "api/EmailLog?" + string.Join("&", parts);
            var json = await http.GetStringAsync(query);
            // The response must be an object with totalCount and a logs array, and each item must
            // have all seven properties. Otherwise GetProperty throws and the catch empties the
            // list. Null strings become "".
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _totalCount = root.GetProperty("totalCount").GetInt32();
            _logs.Clear();
            foreach (var item in root.GetProperty("logs").EnumerateArray())
            {
                _logs.Add(new EmailLogDto
                {
                    Id = item.GetProperty("id").GetInt64(),
                    Recipient = item.GetProperty("recipient").GetString() ?? "",
                    Subject = item.GetProperty("subject").GetString() ?? "",
                    MailType = item.GetProperty("mailType").GetString() ?? "",
                    IsSuccess = item.GetProperty("isSuccess").GetBoolean(),
                    ErrorMessage = item.GetProperty("errorMessage").GetString() ?? "",
                    SentAt = item.GetProperty("sentAt").GetDateTime()
                });
            }
        }
        catch
        {
            // Any failure leaves an empty list, while _totalCount keeps whatever value it held
            // before.
            _logs = new();
        }
        finally
        {
            // Runs after both success and failure, so the loading flag is always cleared and the
            // page re-rendered.
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task LoadMailTypes()
    {
        try
        {
            var http = ApiClient.Create();
            var json = await http.GetStringAsync("api/EmailLog/types");
            // A JSON null yields an empty list, and so does any exception, so _mailTypes is never
            // null.
            _mailTypes = JsonSerializer.Deserialize<List<string>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch
        {
            _mailTypes = new();
        }
    }

    private async Task ClearFilter()
    {
        _searchRecipient = "";
        _typeFilter = "";
        _statusFilter = "";
        _dateFrom = null;
        _dateTo = null;
        // Resetting the page to 1 makes the reload start at the first page of the unfiltered
        // results.
        _page = 1;
        await LoadLogs();
    }

    /// <summary>
    /// Known types get fixed labels. Any "Event:" text is replaced with "Olay: ", so "Event:Login"
    /// becomes "Olay: Login". An empty type becomes "Genel", and anything else is shown unchanged.
    /// </summary>
    private static string GetTypeLabel(string mailType) => mailType switch
    {
        "PasswordExpiry" => "Şifre Uyarısı",
        "PasswordExpiryReport" => "Şifre Raporu",
        "Test" => "Test",
        _ when mailType.StartsWith("Event:") => mailType.Replace("Event:", "Olay: "),
        _ => string.IsNullOrEmpty(mailType) ? "Genel" : mailType
    };

    /// <summary>Rozet: modern temaya uyumlu soft tint + metin rengi.</summary>
    private static string GetTypeBadgeStyle(string mailType) => mailType switch
    {
        "PasswordExpiry"       => "background:rgba(245,158,11,.15); color:var(--warning-text); border:1px solid rgba(245,158,11,.3);",
        "PasswordExpiryReport" => "background:rgba(59,130,246,.15); color:var(--accent-text); border:1px solid rgba(59,130,246,.3);",
        "Test"                 => "background:rgba(148,163,184,.15); color:var(--text-secondary); border:1px solid var(--border-color);",
        _ when mailType.StartsWith("Event:") =>
            "background:rgba(168,85,247,.15); color:var(--purple-text); border:1px solid rgba(168,85,247,.3);",
        _ => "background:var(--bg-subtle); color:var(--text-secondary); border:1px solid var(--border-color);"
    };

    /// <summary>
    /// Filled field by field in LoadLogs. Its string properties default to "" so they are never
    /// null.
    /// </summary>
    private sealed class EmailLogDto
    {
        public long Id { get; set; }
        public string Recipient { get; set; } = "";
        public string Subject { get; set; } = "";
        public string MailType { get; set; } = "";
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; } = "";
        public DateTime SentAt { get; set; }
    }
}
