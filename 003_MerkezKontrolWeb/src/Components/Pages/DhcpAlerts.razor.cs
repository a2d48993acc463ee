/*
 * Shows DHCP alerts fetched page by page from the server API, with an optional search filter.
 * Initialization checks a permission before loading, and pressing Enter in the search box returns
 * to page 1 and reloads. LoadAlerts raises a loading flag around the HTTP call and derives page
 * totals from the response's paging fields. The nested DTOs mirror that JSON response.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

[Route("/dhcp-alerts")]
public partial class DhcpAlerts
{
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject]
    private ServerApiClient ApiClient { get; set; } = default!;

    private List<AlertDto> _alerts = new();
    private bool _loading = true;
    private int _page = 1;
    private int _totalPages = 1;
    private int _totalCount;
    private string _search = "";

    protected override async Task OnInitializedAsync()
    {
        // Without the "dhcp.alerts" permission nothing is fetched, so _loading stays true.
        if (!Auth.HasPermission("dhcp.alerts")) return;
        await LoadAlerts();
    }

    private void SearchKeyDown(KeyboardEventArgs e)
    {
        // Going back to page 1 keeps a new search from requesting a page beyond its results;
        // LoadAlerts re-renders by itself.
        if (e.Key == "Enter") { _page = 1; LoadAlerts(); }
    }

    private async Task LoadAlerts()
    {
        _loading = true;
        // Renders the loading state before the request starts.
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // Blank search adds no parameter; otherwise the trimmed text is URL-escaped.
            string arama = string.IsNullOrWhiteSpace(_search) ? "" : "&search=" + Uri.EscapeDataString(_search.Trim());
            var sonuc = await http.GetFromJsonAsync<PagedDto>($"api/Settings/dhcp-alerts?page={_page}&pageSize=20{arama}");
            _alerts = sonuc?.Items ?? new();
            _totalCount = sonuc?.TotalCount ?? 0;
            // For example, 41 alerts at page size 20 give ceil(2.05) = 3 pages; 0 alerts, a null
            // result or page size 0 give 1.
            _totalPages = sonuc is { PageSize: > 0 } ? Math.Max(1, (int)Math.Ceiling(sonuc.TotalCount / (double)sonuc.PageSize)) : 1;
        }
        catch
        {
            // Any failure empties the list; the totals keep their earlier values.
            _alerts = new List<AlertDto>();
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private sealed class PagedDto
    {
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public List<AlertDto> Items { get; set; } = new();
    }

    private sealed class AlertDto
    {
        public int Id { get; set; }
        public DateTimeOffset DetectedAt { get; set; }
        public string ServerIp { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string SwitchName { get; set; } = "";
        public string SwitchPort { get; set; } = "";
        public string Message { get; set; } = "";
        public bool SmsSent { get; set; }
    }
}
