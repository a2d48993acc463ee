/*
 * A Blazor page at /usb-devices, rendered interactively on the server, that shows a per-machine
 * summary of USB events fetched from the server API. The render first sets the page title, then
 * stops with a message if the user lacks both usb.view and agents.view. After the first render,
 * LoadSummary fetches the list into _summaries and calls StateHasChanged, so the table appears on
 * a second render. The Yenile button repeats that fetch, and clicking a row opens a detail view
 * through the remote session service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages
{
    [Route("/usb-devices")]
    [UsbDevices.InteractiveServerRenderModeAttribute]
    public class UsbDevices : ComponentBase
    {
        [Inject] private MerkezKontrol.Web.Services.RemoteSessionService Oturumlar { get; set; } = default!;
        [Inject] private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = default!;
        [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = default!;
        [Inject] private MerkezKontrol.Web.Services.ServerApiClient ApiClient { get; set; } = default!;

        /// <summary>
        /// Shape of each item in the api/UsbDevice/summary JSON array; properties are matched
        /// case-insensitively when it is deserialized.
        /// </summary>
        private sealed class SummaryDto
        {
            public string AgentId { get; set; } = "";
            public string MachineName { get; set; } = "";
            public int TotalEvents { get; set; }
            public DateTime LastEvent { get; set; }
            public int UniqueDevices { get; set; }
        }

        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Starts empty, so the first render shows the "no events" message until the fetch
        /// completes; LoadSummary replaces the whole list rather than changing it.
        /// </summary>
        private List<SummaryDto> _summaries = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, "USB Cihaz Takip - ");
                title.AddContent(3, "Contoso");
            }));
            builder.CloseComponent();

            // Either permission is enough. Without both, only the title and this message render,
            // and the early return also leaves out the refresh button and the table.
            if (!Auth.HasPermission("usb.view") && !Auth.HasPermission("agents.view"))
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.AddMarkupContent(7,
                "<div><div class=\"me-page-title\">" +
                "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
                "<path d=\"M12 18v-6\"></path><path d=\"M8 18v-1\"></path><path d=\"M16 18v-3\"></path>" +
                "<rect x=\"6\" y=\"18\" width=\"12\" height=\"4\" rx=\"1\"></rect><circle cx=\"12\" cy=\"8\" r=\"4\"></circle></svg>\n" +
                "            USB Cihaz Takip\n        </div></div>\n    ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn btn-sm btn-secondary");
            // Reruns the same fetch as the first load, replacing the list and re-rendering.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSummary));
            builder.AddContent(13, "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n\n");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "card");
            builder.AddAttribute(17, "style", "padding:0;");
            builder.AddMarkupContent(18, "<div class=\"card-header\"><h3 class=\"card-title\">Özet</h3></div>");
            // The list is also empty after a failed fetch, so an error and having no recorded
            // events look the same here.
            if (_summaries.Count == 0)
            {
                builder.AddMarkupContent(19, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Henüz USB olayı kaydedilmemiş.</div>");
            }
            else
            {
                builder.OpenElement(20, "table");
                builder.AddAttribute(21, "class", "data-table");
                builder.AddMarkupContent(22,
                    "<thead><tr><th>Bilgisayar</th>\n" +
                    "                    <th style=\"text-align:center;\">Toplam Olay</th>\n" +
                    "                    <th style=\"text-align:center;\">Benzersiz Cihaz</th>\n" +
                    "                    <th>Son Olay</th></tr></thead>\n            ");
                builder.OpenElement(23, "tbody");
                foreach (var s in _summaries)
                {
                    builder.OpenElement(24, "tr");
                    builder.AddAttribute(25, "style", "cursor:pointer;");
                    // Each foreach iteration gets its own s, so every row's handler opens its own
                    // agent. A blank MachineName falls back to AgentId for the title, e.g. name ""
                    // and id "a1" gives "a1".
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Oturumlar.DetayAc(s.AgentId, string.IsNullOrWhiteSpace(s.MachineName) ? s.AgentId : s.MachineName)));

                    builder.OpenElement(27, "td");
                    builder.AddAttribute(28, "style", "font-weight:500;");
                    builder.OpenComponent<MakineAdi>(29);
                    builder.AddComponentParameter(30, "Ad", s.MachineName);
                    builder.AddComponentParameter(31, "AgentId", s.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(32, "\n                        ");

                    builder.OpenElement(33, "td");
                    builder.AddAttribute(34, "style", "text-align:center;");
                    builder.AddContent(35, s.TotalEvents);
                    builder.CloseElement();
                    builder.AddMarkupContent(36, "\n                        ");

                    builder.OpenElement(37, "td");
                    builder.AddAttribute(38, "style", "text-align:center;");
                    builder.AddContent(39, s.UniqueDevices);
                    builder.CloseElement();
                    builder.AddMarkupContent(40, "\n                        ");

                    builder.OpenElement(41, "td");
                    builder.AddAttribute(42, "style", "font-size:.8rem;");
                    // The conversion runs in server code, so the shown time uses the server's time
                    // zone; a value with unspecified kind is treated as UTC. The format is
                    // day.month.year and 24-hour time.
                    builder.AddContent(43, s.LastEvent.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Loading after the first render lets the page paint at once; firstRender limits this
        /// automatic load to one run per component instance.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender) await LoadSummary();
        }

        private async Task LoadSummary()
        {
            try
            {
                var http = ApiClient.Create();
                var json = await http.GetStringAsync("api/UsbDevice/summary");
                // A JSON null body deserializes to null, which becomes an empty list. Any network
                // or parse failure is caught and also yields an empty list.
                _summaries = System.Text.Json.JsonSerializer.Deserialize<List<SummaryDto>>(json,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new List<SummaryDto>();
            }
            catch { _summaries = new List<SummaryDto>(); }
            // Placed outside the try so the page re-renders after success and after failure. It is
            // needed because the first load runs after rendering, and nothing else would show the
            // new data.
            StateHasChanged();
        }
    }
}
