/*
 * Shows screen recordings of remote sessions, fetched from the server API, as a searchable table,
 * and lets the user play a recording back frame by frame or delete it. BuildRenderTree draws the
 * header and then a spinner, an empty-state card or the table, and adds the player and
 * delete-confirmation modals whenever _oynatilan or _silinecek is set. The event handlers change
 * these fields and the framework re-renders afterwards. Playback fetches the recording's
 * frame-name list once in Ac, then downloads each frame on demand in KareYukleAsync and turns it
 * into a JPEG data URL. Auto-play advances _kareIndex on a background task that stepping, sliding,
 * pausing or closing stops through _oynatmaCts.
 */
using System.Net.Http.Json;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested attribute on the next line makes the page run in InteractiveServer mode. The
/// oninput/onclick handlers and the background playback loop need a live interactive circuit to
/// have any effect.
/// </summary>
[Route("/oturum-kayitlari")]
[OturumKayitlari.SunucuEtkilesimAttribute]
public class OturumKayitlari : ComponentBase
{
    /// <summary>
    /// One row of the api/OturumKaydi response, read with GetFromJsonAsync, which matches JSON
    /// property names case-insensitively by default. Boyut is shown exactly as received, Devam adds
    /// the "sürüyor" badge, and a FrameCount of 0 disables the İzle button for that row.
    /// </summary>
    private sealed class KayitDto
    {
        public int Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string StartedBy { get; set; } = "";
        public string RemoteUser { get; set; } = "";
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? EndedAt { get; set; }
        public int FrameCount { get; set; }
        public string Boyut { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// When this is null the duration cell shows "—"; a value of 12 shows "12 dk".
        /// </summary>
        public int? Dakika { get; set; }
        public bool Devam { get; set; }
        public string Folder { get; set; } = "";
    }

    /// <summary>
    /// Response of the kareler endpoint. Ac reads only Kareler, and each entry is later used as the
    /// last path segment of a single-frame URL.
    /// </summary>
    private sealed class KareYanitDto
    {
        public int Id { get; set; }
        public string MachineName { get; set; } = "";
        public DateTimeOffset StartedAt { get; set; }
        public string StartedBy { get; set; } = "";
        public string RemoteUser { get; set; } = "";
        public List<string> Kareler { get; set; } = new();
    }

    /// <summary>
    /// Returns InteractiveServer as the render mode for the page this attribute is applied to.
    /// </summary>
    private sealed class SunucuEtkilesimAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private MakineAdresleri Adresler { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// The full result of the last successful Yukle. It is replaced as a whole on each load, and
    /// Filtreli derives the visible rows from it.
    /// </summary>
    private List<KayitDto> _kayitlar = new();
    /// <summary>
    /// Starts as true so the first render, before any data arrives, shows the spinner instead of an
    /// empty-state card. While true it also disables the Yenile button.
    /// </summary>
    private bool _yukleniyor = true;
    private string _ara = "";
    /// <summary>
    /// Day window sent to the API as ?gun=. The header select offers 7, 30 and 90.
    /// </summary>
    private int _gun = 30;
    /// <summary>
    /// Retention period shown in the header note. It stays at 30 unless the settings endpoint
    /// returns a positive integer.
    /// </summary>
    private int _saklamaGun = 30;

    /// <summary>
    /// Non-null means the player modal is open. Ac sets it only after the frame list has been
    /// fetched successfully.
    /// </summary>
    private KayitDto? _oynatilan;
    /// <summary>
    /// Frame names of the open recording. _kareIndex is a zero-based index into this list, and
    /// _kareVeri holds the current frame as a data URL, where an empty string makes the player show
    /// "Kare yükleniyor...".
    /// </summary>
    private List<string> _kareler = new();
    private int _kareIndex;
    private string _kareVeri = "";
    /// <summary>
    /// _oynuyor is the play/pause state shown on the button. _oynatmaCts cancels the running
    /// playback loop, and _hiz is the speed multiplier (1, 2, 4 or 8) that the loop reads on every
    /// iteration.
    /// </summary>
    private bool _oynuyor;
    private CancellationTokenSource? _oynatmaCts;
    private int _hiz = 1;
    /// <summary>
    /// Non-null opens the delete confirmation for this record; nothing is deleted until Sil runs.
    /// </summary>
    private KayitDto? _silinecek;

    /// <summary>
    /// A blank search returns _kayitlar itself. Otherwise a record is kept if Adresler.Eslesir
    /// matches it or if AramaMetni.Icerir matches the machine name, StartedBy, RemoteUser or
    /// TesisAdi; Note is not searched. The filter is recomputed on every access.
    /// </summary>
    private List<KayitDto> Filtreli => string.IsNullOrWhiteSpace(_ara) ? _kayitlar
        : _kayitlar.Where(k => Adresler.Eslesir(k.AgentId, k.MachineName, _ara)
                            || MerkezKontrol.Shared.AramaMetni.Icerir(k.MachineName, _ara) || MerkezKontrol.Shared.AramaMetni.Icerir(k.StartedBy, _ara)
                            || MerkezKontrol.Shared.AramaMetni.Icerir(k.RemoteUser, _ara) || MerkezKontrol.Shared.AramaMetni.Icerir(k.TesisAdi, _ara)).ToList();

    /// <summary>
    /// Converts to the local time of the process running the component, which is the server in this
    /// render mode, and formats it as day.month.year with 24-hour hours and minutes.
    /// </summary>
    private static string Tarih(DateTimeOffset zaman) => zaman.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// The sequence numbers are fixed literals that let the renderer diff one render against the
    /// next, so each call site keeps its own number. Numbers inside the foreach in TabloCiz repeat
    /// per row, which is expected. The modals are emitted last so they sit after the page content
    /// in the markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddMarkupContent(2, "Ekran Kayıtları - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without the permission only the page title and this message render. OnInitializedAsync
        // applies the same check and skips every API call.
        if (!Auth.HasPermission("sessions.record.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        UstBolumCiz(builder);

        if (_yukleniyor)
        {
            builder.AddMarkupContent(50, "<div class=\"spinner\"></div>");
        }
        else
        {
            // Read Filtreli once so the filter runs once for both the emptiness check and the
            // table.
            var liste = Filtreli;
            if (liste.Count == 0)
                builder.AddMarkupContent(51, "<div class=\"card\"><div style=\"padding:24px; color:var(--text-muted); font-size:.85rem;\">\n        Kayıt yok. Kayıt almak için tesisin ekran kaydı ayarı açık olmalı\n        (<a href=\"tesisler\">Tesis Tanımları</a>), sonra uzak bağlantıda ⏺ düğmesine basın.\n    </div></div>");
            else
                TabloCiz(builder, liste);
        }

        // Both modals can be present in the same render, because opening one does not clear the
        // other field.
        if (_oynatilan != null)
            OynaticiCiz(builder, _oynatilan);

        if (_silinecek != null)
            SilmeOnayiCiz(builder, _silinecek);
    }

    /// <summary>
    /// Builds the header: the title with an explanatory note that includes the retention days, then
    /// the live search box, the day-window select and the refresh button.
    /// </summary>
    private void UstBolumCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polygon points=\"23 7 16 12 23 17 23 7\"></polygon><rect x=\"1\" y=\"5\" width=\"15\" height=\"14\" rx=\"2\"></rect></svg>\n            Ekran Kayıtları\n        \n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(13, "\n                Kayıt ");
            not.AddMarkupContent(14, "<b>her bağlantıda otomatik alınmaz</b>: önce tesis bazında açılır\n\n                (");
            not.AddMarkupContent(15, "<a href=\"tesisler\">Tesis Tanımları</a>), ardından teknisyen uzak bağlantıda kayıt\n\n                düğmesine bastığında başlar ve bağlantı bitince durur.<br>\n\n                Kayıt sırasında teknisyenin ekranında kırmızı şerit görünür, makinedeki kullanıcıya\n\n                bildirim gider ve ");
            not.AddMarkupContent(16, "<b>her izleme işlem loguna yazılır.</b> Kayıtlar ");
            // Shows 30 until OnInitializedAsync has read the configured value and the component
            // re-renders.
            not.AddContent(17, _saklamaGun);
            not.AddMarkupContent(18, " gün sonra\n\n                kendiliğinden silinir (Ayarlar &rarr; Oturum Kaydı).\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "style", "display:flex; gap:8px; align-items:center;");

        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "form-input liste-arama");
        builder.AddAttribute(24, "placeholder", "Bilgisayar, IP veya kullanıcı ara...");
        // Two-way binding written out by hand. The value is formatted from _ara, and the oninput
        // binder writes back on every keystroke, so the table filters while the user types without
        // calling the server.
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_ara));
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, deger => _ara = deger, _ara));
        // Marks "value" as the attribute the browser updates, so the renderer does not treat the
        // user's typing as a diff against stale markup.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");

        builder.OpenElement(28, "select");
        builder.AddAttribute(29, "class", "form-input");
        builder.AddAttribute(30, "style", "width:120px; font-size:.8rem;");
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_gun));
        // The binder parses the chosen option into an int before this runs. Unlike the search box,
        // a new day window reloads from the server, because the window is applied by the API.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, async (int deger) =>
        {
            _gun = deger;
            await Yukle();
        }, _gun));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", "7");
        builder.AddMarkupContent(35, "Son 7 gün");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n            ");
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "30");
        builder.AddMarkupContent(39, "Son 30 gün");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "90");
        builder.AddContent(43, "Son 3 ay");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n        ");

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-sm btn-secondary");
        // Reloads with the current _gun. The button is disabled while _yukleniyor is true.
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddAttribute(48, "disabled", _yukleniyor);
        builder.AddContent(49, "Yenile");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one table row per filtered record. The header count shows the filtered number, not the
    /// size of _kayitlar.
    /// </summary>
    private void TabloCiz(RenderTreeBuilder builder, List<KayitDto> liste)
    {
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "card");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "card-header");
        builder.OpenElement(56, "h3");
        builder.AddAttribute(57, "class", "card-title");
        builder.AddMarkupContent(58, "Kayıtlar (");
        builder.AddContent(59, liste.Count);
        builder.AddContent(60, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n        ");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "style", "overflow-x:auto;");
        builder.OpenElement(64, "table");
        builder.AddAttribute(65, "class", "data-table");
        builder.AddMarkupContent(66, "<thead><tr><th>Bilgisayar</th><th>Tesis</th><th>Kaydeden</th><th>Makinedeki kullanıcı</th>\n                        <th>Başlangıç</th><th style=\"text-align:right;\">Süre</th>\n                        <th style=\"text-align:right;\">Kare</th><th style=\"text-align:right;\">Boyut</th>\n                        <th>Gerekçe</th><th></th></tr></thead>\n                ");
        builder.OpenElement(67, "tbody");

        foreach (var k in liste)
        {
            builder.OpenElement(68, "tr");

            builder.OpenElement(69, "td");
            builder.OpenElement(70, "b");
            builder.OpenComponent<MakineAdi>(71);
            builder.AddComponentParameter(72, "Ad", k.MachineName);
            builder.AddComponentParameter(73, "AgentId", k.AgentId);
            builder.CloseComponent();
            builder.CloseElement();
            // Devam marks a recording still in progress, shown as a red badge next to the machine
            // name.
            if (k.Devam)
                builder.AddMarkupContent(74, "<span class=\"badge badge-danger\" style=\"margin-left:6px;\">sürüyor</span>");
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n                            ");

            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "style", "font-size:.78rem;");
            builder.AddContent(78, k.TesisAdi);
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                            ");

            builder.OpenElement(80, "td");
            builder.AddAttribute(81, "style", "font-size:.78rem;");
            builder.AddContent(82, k.StartedBy);
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n                            ");

            builder.OpenElement(84, "td");
            builder.AddAttribute(85, "style", "font-size:.78rem;");
            builder.AddContent(86, k.RemoteUser);
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n                            ");

            builder.OpenElement(88, "td");
            builder.AddAttribute(89, "style", "font-size:.78rem;");
            builder.AddContent(90, Tarih(k.StartedAt));
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n                            ");

            builder.OpenElement(92, "td");
            builder.AddAttribute(93, "style", "text-align:right; font-size:.78rem;");
            // An interpolated nullable int prints its value, so 7 becomes "7 dk".
            builder.AddContent(94, k.Dakika.HasValue ? $"{k.Dakika} dk" : "—");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n                            ");

            builder.OpenElement(96, "td");
            builder.AddAttribute(97, "style", "text-align:right;");
            builder.AddContent(98, k.FrameCount);
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                            ");

            builder.OpenElement(100, "td");
            builder.AddAttribute(101, "style", "text-align:right; font-size:.78rem;");
            builder.AddContent(102, k.Boyut);
            builder.CloseElement();
            builder.AddMarkupContent(103, "\n                            ");

            builder.OpenElement(104, "td");
            builder.AddAttribute(105, "style", "font-size:.76rem; color:var(--text-secondary);");
            builder.AddContent(106, k.Note);
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n                            ");

            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "style", "text-align:right; white-space:nowrap;");
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn-sm btn-secondary");
            // Each foreach iteration has its own k, so every İzle button opens its own record.
            // Rows without frames get a disabled button.
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(k)));
            builder.AddAttribute(113, "disabled", k.FrameCount == 0);
            builder.AddMarkupContent(114, "İzle");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n                                ");
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "class", "btn btn-sm btn-danger");
            // Only marks the record; the confirmation modal then decides whether Sil runs.
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = k; }));
            builder.AddContent(119, "Sil");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Player modal with a title line, then either a "no frames" message or the frame area plus the
    /// controls, and always a close button. It reads the current frame from _kareVeri and never
    /// fetches anything while rendering.
    /// </summary>
    private void OynaticiCiz(RenderTreeBuilder builder, KayitDto kayit)
    {
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "modal-overlay");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "modal-content");
        builder.AddAttribute(124, "style", "max-width:1000px; width:94%;");

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "modal-title");
        builder.AddContent(127, kayit.MachineName);
        builder.AddMarkupContent(128, " — ");
        builder.AddContent(129, Tarih(kayit.StartedAt));
        builder.AddMarkupContent(130, "\n                ");
        builder.OpenElement(131, "span");
        builder.AddAttribute(132, "style", "font-size:.78rem; font-weight:400; color:var(--text-muted); margin-left:8px;");
        builder.AddMarkupContent(133, "\n                    kaydeden: ");
        builder.AddContent(134, kayit.StartedBy);
        builder.AddContent(135, " ");
        // The "makinedeki kullanıcı" part appears only when RemoteUser is not blank.
        builder.AddContent(136, string.IsNullOrWhiteSpace(kayit.RemoteUser) ? "" : "• makinedeki kullanıcı: " + kayit.RemoteUser);
        builder.CloseElement();
        builder.CloseElement();

        if (_kareler.Count == 0)
        {
            builder.AddMarkupContent(137, "<div style=\"padding:20px; color:var(--text-muted);\">Bu kayıtta kare yok.</div>");
        }
        else
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "style", "background:#000; border-radius:8px; overflow:hidden; display:flex; align-items:center; justify-content:center; min-height:380px;");
            // An empty string covers both a frame still downloading and one that failed to load,
            // because KareYukleAsync clears the data in both cases.
            if (!string.IsNullOrEmpty(_kareVeri))
            {
                builder.OpenElement(140, "img");
                builder.AddAttribute(141, "src", _kareVeri);
                builder.AddAttribute(142, "style", "max-width:100%; max-height:60vh; display:block;");
                builder.AddAttribute(143, "alt", "kare");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(144, "<div style=\"color:#888; font-size:.85rem; padding:40px;\">Kare yükleniyor...</div>");
            }
            builder.CloseElement();

            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "style", "display:flex; gap:10px; align-items:center; margin-top:10px; flex-wrap:wrap;");

            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Adimla(-1)));
            builder.AddMarkupContent(150, "◀");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                    ");

            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OynatDurdur));
            builder.AddContent(155, _oynuyor ? "Duraklat" : "Oynat");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                    ");

            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Adimla(1)));
            builder.AddMarkupContent(160, "▶");
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n\n                    ");

            builder.OpenElement(162, "input");
            builder.AddAttribute(163, "type", "range");
            builder.AddAttribute(164, "min", "0");
            // The slider covers valid indices only, so 50 frames give 0–49, while the counter
            // below shows the index plus one, for example "1 / 50".
            builder.AddAttribute(165, "max", _kareler.Count - 1);
            builder.AddAttribute(166, "value", _kareIndex);
            // oninput fires repeatedly while dragging, and each event starts a frame fetch.
            // KareYukleAsync discards the responses that are no longer current.
            builder.AddAttribute(167, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, KaydirmaDegisti));
            builder.AddAttribute(168, "style", "flex:1; min-width:200px;");
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n\n                    ");

            builder.OpenElement(170, "span");
            builder.AddAttribute(171, "style", "font-size:.8rem; color:var(--text-secondary); white-space:nowrap;");
            builder.AddContent(172, _kareIndex + 1);
            builder.AddContent(173, " / ");
            builder.AddContent(174, _kareler.Count);
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n\n                    ");

            builder.OpenElement(176, "select");
            builder.AddAttribute(177, "class", "form-input");
            builder.AddAttribute(178, "style", "width:90px; font-size:.78rem;");
            builder.AddAttribute(179, "value", BindConverter.FormatValue(_hiz));
            // Changing the speed only sets _hiz; a loop that is already running uses the new value
            // for its next delay without restarting.
            builder.AddAttribute(180, "onchange", EventCallback.Factory.CreateBinder(this, (int deger) => _hiz = deger, _hiz));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(181, "option");
            builder.AddAttribute(182, "value", "1");
            builder.AddMarkupContent(183, "1×");
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                        ");
            builder.OpenElement(185, "option");
            builder.AddAttribute(186, "value", "2");
            builder.AddMarkupContent(187, "2×");
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n                        ");
            builder.OpenElement(189, "option");
            builder.AddAttribute(190, "value", "4");
            builder.AddMarkupContent(191, "4×");
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n                        ");
            builder.OpenElement(193, "option");
            builder.AddAttribute(194, "value", "8");
            builder.AddMarkupContent(195, "8×");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "modal-actions");
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "class", "btn btn-secondary");
        // Kapat stops playback and clears the player state, which removes this modal on the next
        // render.
        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
        builder.AddContent(201, "Kapat");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Confirmation modal naming the machine, start time and frame count of the record that will be
    /// deleted. The record is passed in from _silinecek.
    /// </summary>
    private void SilmeOnayiCiz(RenderTreeBuilder builder, KayitDto kayit)
    {
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "modal-overlay");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "modal-content");
        builder.AddAttribute(206, "style", "max-width:440px;");
        builder.AddMarkupContent(207, "<div class=\"modal-title\">Kaydı sil</div>\n            ");

        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "style", "font-size:.85rem; color:var(--text-secondary);");
        builder.OpenElement(210, "b");
        builder.AddContent(211, kayit.MachineName);
        builder.CloseElement();
        builder.AddMarkupContent(212, " —\n                ");
        builder.AddContent(213, Tarih(kayit.StartedAt));
        builder.AddMarkupContent(214, " kaydı ve\n                ");
        builder.AddContent(215, kayit.FrameCount);
        builder.AddContent(216, " karesi ");
        builder.AddMarkupContent(217, "<b>kalıcı olarak</b> silinecek. Silme işlem loguna yazılır.\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n            ");

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "modal-actions");
        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "class", "btn btn-secondary");
        // Cancelling only clears the pending record; no request is sent.
        builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = null; }));
        builder.AddMarkupContent(224, "Vazgeç");
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n                ");
        builder.OpenElement(226, "button");
        builder.AddAttribute(227, "class", "btn btn-danger");
        builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sil));
        builder.AddContent(229, "Sil");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads the recordings first and then the retention setting. Failing to read the setting is
    /// swallowed so the default of 30 remains, and Yukle reports its own errors.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("sessions.record.view"))
            return;
        await Yukle();
        try
        {
            var yanit = await ApiClient.Create().GetStringAsync("api/Settings/OturumKaydiSaklamaGun");
            // The endpoint may return the number as a JSON string, so the quotes are trimmed
            // first: "45" with quotes becomes 45. Zero, negative or unparsable values leave the
            // default unchanged.
            if (int.TryParse(yanit?.Trim('"'), out var g) && g > 0)
                _saklamaGun = g;
        }
        catch { /* varsayılan 30 gün */ }
    }

    /// <summary>
    /// Fetches the list for the current day window. A null body becomes an empty list. On failure
    /// the previous list stays on screen and the error is shown through Bildirim after
    /// HataCevirici.Turkce converts it. The finally block ensures the spinner and disabled state
    /// always end.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<KayitDto>>($"api/OturumKaydi?gun={_gun}");
            _kayitlar = liste ?? new();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Fetches the recording's frame names, resets the playback state and opens the player at frame
    /// 0, then loads that first frame. If the frame-list request throws, none of the fields are
    /// changed and the player stays closed.
    /// </summary>
    private async Task Ac(KayitDto k)
    {
        try
        {
            var yanit = await ApiClient.Create().GetFromJsonAsync<KareYanitDto>($"api/OturumKaydi/{k.Id}/kareler");
            _kareler = yanit?.Kareler ?? new();
            _kareIndex = 0;
            _oynuyor = false;
            _oynatilan = k;
            _kareVeri = "";
            await KareYukleAsync();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Downloads the frame at _kareIndex and stores it as a JPEG data URL. Without an open
    /// recording, or with the index out of range, it clears the image and returns.
    /// </summary>
    private async Task KareYukleAsync()
    {
        if (_oynatilan == null || _kareIndex < 0 || _kareIndex >= _kareler.Count)
        {
            _kareVeri = "";
            return;
        }
        // The requested index is captured so the response can be checked against whichever frame
        // is current once it arrives.
        var istenen = _kareIndex;
        try
        {
            var bytes = await ApiClient.Create().GetByteArrayAsync(
                $"api/OturumKaydi/{_oynatilan.Id}/kare/{_kareler[istenen]}");
            // If the user moved from frame 3 to 4 and then to 5, a late response for 4 is dropped
            // here so it cannot replace frame 5.
            if (istenen != _kareIndex) return;  // bu arada başkası seçildi
            _kareVeri = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
        }
        catch
        {
            // A failed download clears the image only if its frame is still the current one.
            if (istenen == _kareIndex) _kareVeri = "";
        }
    }

    /// <summary>
    /// Stepping always pauses playback first. The clamp keeps the index in range: with 10 frames,
    /// +1 at index 9 stays at 9, and -1 at index 0 stays at 0. An empty list clamps to 0, which
    /// KareYukleAsync then treats as out of range.
    /// </summary>
    private async Task Adimla(int yon)
    {
        _oynuyor = false;
        _oynatmaCts?.Cancel();
        _kareIndex = Math.Clamp(_kareIndex + yon, 0, Math.Max(0, _kareler.Count - 1));
        await KareYukleAsync();
    }

    /// <summary>
    /// Dragging the slider pauses playback like stepping does. A non-numeric value leaves the index
    /// unchanged, but the current frame is still reloaded.
    /// </summary>
    private async Task KaydirmaDegisti(ChangeEventArgs e)
    {
        _oynuyor = false;
        _oynatmaCts?.Cancel();
        if (int.TryParse(e.Value?.ToString(), out var idx))
            _kareIndex = Math.Clamp(idx, 0, Math.Max(0, _kareler.Count - 1));
        await KareYukleAsync();
    }

    /// <summary>
    /// Toggles playback. Any existing loop is cancelled in both directions. When starting, a fresh
    /// token source and background loop are created; when pausing, the method only cancels.
    /// </summary>
    private void OynatDurdur()
    {
        _oynuyor = !_oynuyor;
        _oynatmaCts?.Cancel();
        if (!_oynuyor) return;
        _oynatmaCts = new CancellationTokenSource();
        var ct = _oynatmaCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs until cancelled, paused or on the last frame. Starting on the last frame
                // skips the loop and immediately resets the button to "Oynat".
                while (!ct.IsCancellationRequested && _oynuyor && _kareIndex < _kareler.Count - 1)
                {
                    // The base interval of 2000 ms is divided by the speed: 1× waits 2000 ms, 2×
                    // 1000 ms, 4× 500 ms and 8× 250 ms. The 120 ms floor applies only above 16×,
                    // and Math.Max(1, …) guards against division by zero.
                    var aralikMs = Math.Max(120, 2000 / Math.Max(1, _hiz));
                    await Task.Delay(aralikMs, ct);
                    _kareIndex++;
                    await KareYukleAsync();
                    // The loop runs outside the renderer's context, so each re-render is
                    // marshalled through InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }
                // Reached at the last frame or after a pause noticed at the loop check. The button
                // then returns to "Oynat".
                _oynuyor = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (TaskCanceledException) { }
        }, ct);
    }

    /// <summary>
    /// Closes the player. The frame list and image are cleared so the next Ac starts empty, and Ac
    /// resets _kareIndex itself.
    /// </summary>
    private void Kapat()
    {
        _oynuyor = false;
        _oynatmaCts?.Cancel();
        _oynatilan = null;
        _kareler = new();
        _kareVeri = "";
    }

    /// <summary>
    /// The pending record is taken and the field cleared before the request, so the confirmation
    /// closes whatever the outcome. On success a notice is shown and the list reloads with the
    /// current day window. Any exception from the request or from ApiYanit.Dogrula is reported and
    /// leaves the list as it was.
    /// </summary>
    private async Task Sil()
    {
        var k = _silinecek;
        _silinecek = null;
        if (k == null) return;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/OturumKaydi/{k.Id}"));
            Bildirim.Basari("Kayıt silindi.");
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }
}
