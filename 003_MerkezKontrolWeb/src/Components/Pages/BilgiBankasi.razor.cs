/*
 * Renders a searchable page of resolution notes from closed tickets, and each note can open the
 * ticket behind it. When the component initializes, when the user presses Enter in the search box,
 * clicks Ara or changes the category, Yukle sends the current search text and category to the
 * server API and replaces the result list. BuildRenderTree then draws the page from that shared
 * state. The _yukleniyor flag links the two: it is raised while a request is in flight, which
 * disables the Ara button and shows a spinner in place of the results. Users without the
 * tickets.view permission see only a notice.
 */
namespace MerkezKontrol.Web.Components.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using MerkezKontrol.Shared;
    using Microsoft.JSInterop;
    using MerkezKontrol.Web.Services;

    [Route("/bilgi-bankasi")]
    [BilgiBankasi.InteractiveServerRenderModeAttribute]
    public class BilgiBankasi : ComponentBase
    {
        /// <summary>
        /// Shape of one item in the JSON array from the solutions endpoint; string properties start
        /// as empty, so a property absent from the JSON renders as blank text, while an explicit
        /// JSON null still sets the nullable ones to null.
        /// </summary>
        private sealed class CozumDto
        {
            public int Id { get; set; }
            public string No { get; set; } = "";
            public string Title { get; set; } = "";
            public string Category { get; set; } = "";
            public string Priority { get; set; } = "";
            public string? MachineName { get; set; } = "";
            public string Resolution { get; set; } = "";
            public string? AssignedTo { get; set; } = "";
            /// <summary>
            /// Optional close time; when it has no value, the date segment is left out of the meta
            /// line.
            /// </summary>
            public DateTimeOffset? ClosedAt { get; set; }
            public string? TesisAdi { get; set; } = "";
        }

        /// <summary>
        /// Applied to the page class so it runs in the interactive server render mode, where the
        /// input, select and button callbacks are handled over the live server connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Fixed filter choices; each string is both the option label and the exact value sent,
        /// URL-escaped, as the kategori parameter.
        /// </summary>
        private static readonly string[] Kategoriler =
            ["Donanım", "Yazılım", "Ağ", "Yazıcı", "Kullanıcı/Yetki", "Diğer"];

        /// <summary>
        /// Current results, replaced as a whole by each successful load and left as they were when
        /// a load throws.
        /// </summary>
        private List<CozumDto> _kayitlar = new();
        /// <summary>
        /// Search text, updated on every keystroke by the input binder but sent to the server only
        /// when a load runs.
        /// </summary>
        private string _ara = "";
        private string _kategori = "";
        /// <summary>
        /// Starts true so the first render, before the initial load finishes, shows the spinner and
        /// a disabled Ara button.
        /// </summary>
        private bool _yukleniyor = true;

        [Inject] private BildirimService Bildirim { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private AuthStateService Auth { get; set; } = default!;

        [Inject] private ServerApiClient ApiClient { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed per source position, and the numbers inside the loops repeat
        /// for every item, which the renderer's diffing relies on; when editing, keep each call's
        /// number unique within this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "Bilgi Bankası - ");
                title.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Permission gate: users lacking tickets.view get only the page title and this notice,
            // and the filters and list below are not rendered.
            if (!Auth.HasPermission("tickets.view"))
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "me-page-title");
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M4 19.5A2.5 2.5 0 0 1 6.5 17H20\"></path><path d=\"M6.5 2H20v20H6.5A2.5 2.5 0 0 1 4 19.5v-15A2.5 2.5 0 0 1 6.5 2z\"></path></svg>\n            Bilgi Bankası\n        \n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
            {
                note.AddMarkupContent(13, "\n                Kapatılan taleplerin ");
                note.AddMarkupContent(14, "<b>çözüm açıklamaları</b>. Aynı arıza ikinci kez geldiğinde önce\n\n                buradan arayın.<br>\n\n                Talebi kapatırken çözüm alanını yapılan işlemi anlatacak kadar doldurun; \"düzeltildi\"\n\n                gibi tek kelimelik açıklamalar sonraki teknisyene bilgi vermez.\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n    ");
            builder.AddMarkupContent(16, "<a class=\"btn btn-sm btn-secondary\" href=\"talepler\">Talepler</a>");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n\n");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "card");
            builder.AddAttribute(20, "style", "margin-bottom:16px;");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "style", "padding:14px 16px; display:flex; gap:10px; flex-wrap:wrap; align-items:center;");

            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "form-input liste-arama");
            builder.AddAttribute(25, "placeholder", "Arama: yazıcı, kağıt, imza, ekran...");
            builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, AramaKeyDown));
            builder.AddAttribute(27, "value", BindConverter.FormatValue(_ara));
            // The binder stores each input event in _ara without starting a search;
            // SetUpdatesAttributeName tells the renderer that this handler changes the value
            // attribute so the two stay in sync.
            builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _ara = value, _ara));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n        ");

            builder.OpenElement(30, "select");
            builder.AddAttribute(31, "class", "form-input");
            builder.AddAttribute(32, "style", "width:170px;");
            builder.AddAttribute(33, "value", BindConverter.FormatValue(_kategori));
            // Unlike the text box, changing the category reloads at once, and the new value is
            // stored first so Yukle reads it.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                _kategori = value;
                await Yukle();
            }, _kategori));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value");
            builder.AddMarkupContent(37, "Tüm kategoriler");
            builder.CloseElement();
            foreach (string kategori in Kategoriler)
            {
                builder.OpenElement(38, "option");
                builder.AddAttribute(39, "value", kategori);
                builder.AddContent(40, kategori);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n        ");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
            // Disabled while a load is running, so the button cannot start overlapping requests.
            builder.AddAttribute(45, "disabled", _yukleniyor);
            builder.AddContent(46, "Ara");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // While loading, the spinner replaces both the empty-state message and the list.
            if (_yukleniyor)
            {
                builder.AddMarkupContent(47, "<div class=\"spinner\"></div>");
                return;
            }

            if (_kayitlar.Count == 0)
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "card");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "style", "padding:24px; color:var(--text-muted); font-size:.85rem;");
                // Chooses the message from the search text alone: an empty box gives the
                // knowledge-base-is-empty text even when a category filter is set, and any text
                // gives the no-match text.
                builder.AddContent(52, string.IsNullOrWhiteSpace(_ara)
                    ? "Çözüm açıklaması yazılmış kapalı talep yok. Talepleri kapatırken çözüm alanını doldurun; burası kendiliğinden dolar."
                    : "Aramaya uyan çözüm bulunamadı.");
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "card");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "card-header");
            builder.OpenElement(57, "h3");
            builder.AddAttribute(58, "class", "card-title");
            builder.AddMarkupContent(59, "Çözümler (");
            builder.AddContent(60, _kayitlar.Count);
            builder.AddContent(61, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n        ");
            builder.OpenElement(63, "div");
            foreach (CozumDto c in _kayitlar)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "style", "padding:14px 16px; border-bottom:1px solid var(--border-color);");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "style", "display:flex; justify-content:space-between; gap:12px; flex-wrap:wrap;");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "style", "font-weight:600;");
                builder.AddContent(70, c.Title);
                builder.AddMarkupContent(71, "\n                            ");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "badge badge-secondary");
                builder.AddAttribute(74, "style", "margin-left:6px;");
                builder.AddContent(75, c.Category);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                        ");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "style", "font-size:.76rem; color:var(--text-muted); white-space:nowrap;");
                builder.OpenElement(79, "code");
                builder.AddContent(80, c.No);
                builder.CloseElement();
                if (c.ClosedAt.HasValue)
                {
                    builder.OpenElement(81, "span");
                    builder.AddMarkupContent(82, " • ");
                    // Formatted as day.month.year after conversion to the time zone of the process
                    // running the component.
                    builder.AddContent(83, c.ClosedAt.Value.ToLocalTime().ToString("dd.MM.yyyy"));
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(c.AssignedTo))
                {
                    builder.OpenElement(84, "span");
                    builder.AddMarkupContent(85, " • ");
                    builder.AddContent(86, c.AssignedTo);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n                    ");
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "style", "margin-top:6px; font-size:.86rem; color:var(--text-secondary); white-space:pre-wrap;");
                // The pre-wrap style above keeps the line breaks and spacing typed into the
                // resolution.
                builder.AddContent(90, c.Resolution);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n                    ");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "style", "margin-top:6px; font-size:.74rem; color:var(--text-muted);");
                // A null or blank machine name renders as nothing here.
                builder.AddContent(94, c.MachineName);
                builder.AddContent(95, " ");
                // The facility name is prefixed with a bullet only when it is present.
                builder.AddContent(96, string.IsNullOrWhiteSpace(c.TesisAdi) ? "" : " • " + c.TesisAdi);
                builder.AddMarkupContent(97, "\n                        ");
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(100, "style", "margin-left:10px;");
                // Each iteration's c is a fresh variable, so every button captures its own ticket
                // Id.
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TalebiAc(c.Id)));
                builder.AddMarkupContent(102, "Talebi aç");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Starts the first load at initialization; the spinner stays until it completes.
        /// </summary>
        protected override async Task OnInitializedAsync() => await Yukle();

        private async Task AramaKeyDown(KeyboardEventArgs e)
        {
            // Only Enter triggers a search; other keys just edit the text through the binder.
            if (e.Key == "Enter") await Yukle();
        }

        private async Task Yukle()
        {
            // Set before the first await so that the re-render Blazor performs when the handler
            // yields shows the spinner and disables Ara.
            _yukleniyor = true;
            try
            {
                // Both values are URL-escaped and always sent, even when empty; for example, _ara
                // "kağıt" with _kategori "Yazıcı" gives
                // ara=ka%C4%9F%C4%B1t&kategori=Yaz%C4%B1c%C4%B1, while no input gives
                // ara=&kategori=.
                string query = $"api/Talep/cozumler?ara={Uri.EscapeDataString(_ara ?? "")}&kategori={Uri.EscapeDataString(_kategori ?? "")}";
                // A new client is created for every load; a null JSON body becomes an empty list,
                // which leads to the empty-state message.
                _kayitlar = await ApiClient.Create().GetFromJsonAsync<List<CozumDto>>(query) ?? new();
            }
            catch (Exception ex)
            {
                // Any failure, whether network, non-success HTTP status or unreadable JSON,
                // becomes a translated notification, and _kayitlar keeps the previous results.
                Bildirim.Hata(HataCevirici.Turkce(ex));
            }
            finally
            {
                // Cleared in finally so the spinner and the disabled button end whether the
                // request succeeded or threw.
                _yukleniyor = false;
            }
        }

        private void TalebiAc(int id)
        {
            // Opens the tickets page with the chosen ticket's id in the talep query parameter.
            Navigation.NavigateTo($"/talepler?talep={id}");
        }
    }
}
