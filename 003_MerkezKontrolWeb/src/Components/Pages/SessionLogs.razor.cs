/*
 * Shows a paged list of session log events from the server API, optionally filtered by username
 * and machine name. After the first render, Refresh returns to page one and calls LoadLogs, which
 * builds the query, reads the JSON total count and log array into LogDto rows, then re-renders.
 * Any fetch or parse failure leaves the list empty.
 */
namespace MerkezKontrol.Web.Components.Pages;

using System.Text.Json;
using MerkezKontrol.Web.Components.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

public partial class SessionLogs : ComponentBase
{
    [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = null!;
    [Inject] private MerkezKontrol.Web.Services.ServerApiClient ApiClient { get; set; } = null!;

    private List<LogDto> _logs = new();
    private string _filterUser = "";
    private string _filterMachine = "";
    private int _page = 1;
    private int _pageSize = 50;
    private int _totalCount = 0;
    /// <summary>
    /// Never below 1, even with no results: 120 logs at 50 per page gives ceil(2.4) = 3 pages, and
    /// 0 logs gives 1.
    /// </summary>
    private int _totalPages => Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));

    private sealed class LogDto
    {
        public long Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Username { get; set; } = "";
        public string EventType { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Loading waits for the first render, so the table first shows empty, and later renders do not
    /// reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Refresh();
    }

    private async Task Refresh()
    {
        // Going back to page one keeps a changed filter from asking for a page past the new result
        // count.
        _page = 1;
        await LoadLogs();
    }

    private async Task LoadLogs()
    {
        try
        {
            var http = ApiClient.Create();
            var url = $"api/SessionLog?page={_page}&pageSize={_pageSize}";
            // Blank or whitespace-only filters are left out of the query, and others are escaped
            // so spaces and reserved characters survive.
            if (!string.IsNullOrWhiteSpace(_filterUser)) url += $"&username={Uri.EscapeDataString(_filterUser)}";
            if (!string.IsNullOrWhiteSpace(_filterMachine)) url += $"&machine={Uri.EscapeDataString(_filterMachine)}";
            var json = await http.GetStringAsync(url);
            _logs.Clear();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _totalCount = root.GetProperty("totalCount").GetInt32();
            foreach (var item in root.GetProperty("logs").EnumerateArray())
            {
                _logs.Add(new LogDto
                {
                    Id = item.GetProperty("id").GetInt64(),
                    AgentId = item.GetProperty("agentId").GetString() ?? "",
                    MachineName = item.GetProperty("machineName").GetString() ?? "",
                    Username = item.GetProperty("username").GetString() ?? "",
                    EventType = item.GetProperty("eventType").GetString() ?? "",
                    CreatedAt = item.GetProperty("createdAt").GetDateTime()
                });
            }
        }
        catch { _logs = new(); }
        // Changes made during OnAfterRenderAsync do not cause another render by themselves, so
        // this call is what shows the loaded rows.
        StateHasChanged();
    }
}
