/*
 * Drives a server-interactive admin page for facilities. It lists the facilities, edits them in an
 * inline form, manages each facility's enrollment key, maintains assignment rules and moves
 * unassigned computers to a facility. All data comes from REST calls under api/Facility, made
 * through a client that each handler creates afresh. Every handler that changes server data calls
 * Yukle on success, which re-fetches facilities, rules (managers only) and unassigned computers
 * and clears the selection. The render tree is written by hand and reads only fields: _formAcik
 * shows the form, a non-null _anahtarTesis shows the key dialog and a non-null _onayBaslik shows
 * the confirm dialog. Exceptions from API calls are caught in each handler and passed through
 * HataCevirici.Turkce to Bildirim.Hata.
 */
using System.Globalization;
using System.Net.Http.Json;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Maps the page to /tesisler and applies the nested InteractiveServerModeAttribute. Event handlers
/// therefore run on the server, and all the fields below live as long as the user's interactive
/// circuit.
/// </summary>
[Route("/tesisler")]
[Tesisler.InteractiveServerModeAttribute]
public class Tesisler : ComponentBase
{
    /// <summary>
    /// Receives the success messages and every caught exception, the latter after
    /// HataCevirici.Turkce has converted it.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    /// <summary>
    /// Checked on every render and in Yukle. Viewing needs facilities.view or agents.view, and each
    /// management control needs facilities.manage or settings.manage.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Create() is called once at the start of each handler, and that one client serves all the
    /// requests of the handler.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    /// <summary>
    /// Passed to SilmeOnayi.SorAsync for the rule and key removal prompts. Facility deletion uses
    /// the in-page modal instead.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by Yukle. A null JSON body falls back to an empty list, so the render
    /// code never has to handle null.
    /// </summary>
    private List<TesisDto> _tesisler = new();
    /// <summary>
    /// Filled only for users with a manage permission. Otherwise it keeps its initial empty list,
    /// and the rules card is not rendered anyway.
    /// </summary>
    private List<KuralDto> _kurallar = new();
    /// <summary>
    /// Computers the server reports as belonging to no facility. When this list is empty the whole
    /// unassigned card is left out.
    /// </summary>
    private List<AtanmamisDto> _atanmamislar = new();
    /// <summary>
    /// Agent ids ticked in the unassigned table. Because it is a set, ticking the same row twice or
    /// pressing Tümünü seç after manual ticks adds no duplicates. Each successful reload empties
    /// it.
    /// </summary>
    private readonly HashSet<string> _secilenler = new();
    /// <summary>
    /// Starts as true so the first render, which happens before OnInitializedAsync finishes its
    /// awaits, shows the spinner rather than empty tables.
    /// </summary>
    private bool _yukleniyor = true;

    // Yeni / düzenlenen tesis formu
    private int _formId;                       // 0 = yeni
    /// <summary>
    /// These hold copies of the DTO values, so typing changes nothing in _tesisler. Only a
    /// successful Kaydet followed by the reload replaces the listed data.
    /// </summary>
    private string _formKod = "", _formAd = "", _formNot = "",
                   _formSorumlu = "", _formTelefon = "", _formEposta = "", _formIlce = "";
    /// <summary>
    /// _formKayit is sent as recordingEnabled and _formTarayici as tarayiciGecmisi. Both start off
    /// for a new facility, while _formEtkin starts on.
    /// </summary>
    private bool _formEtkin = true, _formKayit = false, _formTarayici = false;

    // Onay diyaloğu (window.confirm yerine modal — siteyle aynı dil)
    private string? _onayBaslik;
    /// <summary>
    /// Body text of the confirmation modal. It is read only while _onayBaslik is non-null.
    /// </summary>
    private string _onayMetin = "";
    /// <summary>
    /// Action run by the Onayla button. Sil sets it, and Vazgeç leaves it in place, but it cannot
    /// run again until a new title reopens the modal.
    /// </summary>
    private Func<Task>? _onayIslem;
    /// <summary>
    /// Sent as talepAcik and talepGeriBildirim. They default to on, matching the TesisDto defaults,
    /// and YeniTesis resets them to on.
    /// </summary>
    private bool _formTalep = true, _formGeriBildirim = true;

    // Yeni kural formu
    private int _kuralTesisId;
    /// <summary>
    /// Rule type code 0 to 3, matching the select options and TurAdi. It also chooses the
    /// placeholder through KuralOrnek.
    /// </summary>
    private int _kuralTur;
    /// <summary>
    /// The only rule field KuralEkle clears after success. Facility, type and priority carry over
    /// to the next rule entered.
    /// </summary>
    private string _kuralDeger = "";
    /// <summary>
    /// Edited through a number input with invariant-culture binding. It starts at 100 and persists
    /// across added rules.
    /// </summary>
    private int _kuralOncelik = 100;

    // Atanmamış bilgisayarların taşınacağı tesis
    private int _tasiTesisId;

    /// <summary>
    /// Each numeric first argument is a sequence number tied to its place in the code. Blazor diffs
    /// successive renders by these numbers, so they must stay constant per call site and rise in
    /// source order. Loop bodies reuse the same numbers for every item. Rendering only reads fields
    /// and calls the pure helpers at the bottom, never the API.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle receives two content pieces that together form the browser tab title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(2, "Tesisler - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // A user with neither view permission gets only this notice. The early return also skips
        // both dialogs at the bottom. Yukle has still run at initialization, because
        // OnInitializedAsync does no permission check.
        if (!Auth.HasPermission("facilities.view") && !Auth.HasPermission("agents.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M3 21h18\"></path><path d=\"M5 21V7l8-4v18\"></path><path d=\"M19 21V11l-6-4\"></path></svg>\n            Tesisler\n        \n            ");
        // SayfaNotu receives static explanatory markup as child content. Nothing in it depends on
        // component state.
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(13, "\n                Her bilgisayar bir tesise aittir ve kullanıcı yetkilendirmesi tesis üzerinden yapılır:\n\n                bir kullanıcıya tesis verildiğinde yalnızca o tesisin bilgisayarlarını görür.<br>\n\n                Bilgisayarın yerleşme sırası: ");
            b.AddMarkupContent(14, "<b>1)</b> kurulumda verilen tesis kodu\n\n                (");
            b.AddMarkupContent(15, "<code>/TESIS=</code>, GPO scripti, kurulum sihirbazı) &rarr; ");
            b.AddMarkupContent(16, "<b>2)</b> aşağıdaki atama\n\n                kuralları (IP aralığı, bilgisayar adı, etki alanı) &rarr; ");
            b.AddMarkupContent(17, "<b>3)</b> hiçbiri uymazsa\n\n                ");
            b.AddMarkupContent(18, "<b>Atanmamış</b> kalır ve bu sayfanın altında listelenir.<br>\n\n                Bilgisayar grupları ve etiketler yetkilendirmede kullanılmaz; internet erişim kuralları,\n\n                KVKK onayı ve toplu işlem hedeflemesi içindir.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // While a load is running, the spinner replaces all three cards. The key and confirm
        // dialogs sit outside this branch and keep rendering through a reload.
        if (_yukleniyor)
        {
            builder.AddMarkupContent(19, "<div class=\"spinner\"></div>");
        }
        else
        {
            // Tanımlı tesisler
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "card");
            builder.AddAttribute(22, "style", "margin-bottom:16px;");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card-header");
            builder.AddAttribute(25, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(26, "h3");
            builder.AddAttribute(27, "class", "card-title");
            builder.AddMarkupContent(28, "Tanımlı tesisler (");
            // The count reflects the last successful Yukle, not the rows of a failed request.
            builder.AddContent(29, _tesisler.Count);
            builder.AddContent(30, ")");
            builder.CloseElement();
            // This same manage check gates the add button, the row buttons and the rules card. The
            // unassigned card below has no such check.
            if (Auth.HasPermission("facilities.manage") || Auth.HasPermission("settings.manage"))
            {
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn btn-sm btn-primary");
                // Opens the shared form in create mode with defaults; no request is made until
                // Kaydet.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniTesis));
                builder.AddContent(34, "+ Yeni tesis");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Shown only after a successful or null-bodied load returns no facilities. The rules
            // card is then also hidden, because it needs at least one facility.
            if (_tesisler.Count == 0)
            {
                builder.AddMarkupContent(35, "<div style=\"padding:20px; color:var(--text-muted); font-size:.85rem;\">\n                Henüz tesis tanımlı değil. Tek tesisli kurulumda gerek yoktur: tesis tanımlanmadığı sürece\n                bütün kullanıcılar bütün bilgisayarları görür.\n            </div>");
            }
            else
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "style", "overflow-x:auto;");
                builder.OpenElement(38, "table");
                builder.AddAttribute(39, "class", "data-table");
                builder.AddMarkupContent(40, "<thead><tr><th>Kod</th><th>Tesis</th><th>İlçe</th><th>Sorumlu</th><th>Bilgisayar</th>\n                            <th>Kural</th><th>Kayıt anahtarı</th><th>Durum</th><th></th></tr></thead>\n                    ");
                builder.OpenElement(41, "tbody");
                // Each iteration declares a fresh t, so each row's button lambdas act on their own
                // row's facility.
                foreach (var t in _tesisler)
                {
                    builder.OpenElement(42, "tr");
                    builder.OpenElement(43, "td");
                    builder.OpenElement(44, "code");
                    builder.AddContent(45, t.Code);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\n                                ");
                    builder.OpenElement(47, "td");
                    builder.AddContent(48, t.Name);
                    // The note is appended to the name only when it has visible characters, so a
                    // whitespace-only note shows nothing.
                    if (!string.IsNullOrWhiteSpace(t.Note))
                    {
                        builder.OpenElement(49, "span");
                        builder.AddAttribute(50, "style", "color:var(--text-muted); font-size:.78rem;");
                        builder.AddMarkupContent(51, " — ");
                        builder.AddContent(52, t.Note);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\n                                ");
                    builder.OpenElement(54, "td");
                    builder.AddContent(55, t.District);
                    builder.CloseElement();
                    builder.AddMarkupContent(56, "\n                                ");
                    builder.OpenElement(57, "td");
                    // The warning label appears only when both the responsible person and the
                    // email are blank. With an email but no name, the row shows an empty name span
                    // followed by the email line.
                    if (string.IsNullOrWhiteSpace(t.Responsible) && string.IsNullOrWhiteSpace(t.Email))
                    {
                        builder.AddMarkupContent(58, "<span style=\"color:var(--warning-text); font-size:.78rem;\" title=\"Alarm ve haftalık rapor bu tesis için merkeze gider\">Tanımsız</span>");
                    }
                    else
                    {
                        builder.OpenElement(59, "span");
                        builder.AddContent(60, t.Responsible);
                        builder.CloseElement();
                        if (!string.IsNullOrWhiteSpace(t.Phone))
                        {
                            builder.OpenElement(61, "span");
                            builder.AddAttribute(62, "style", "color:var(--text-muted); font-size:.76rem;");
                            builder.AddMarkupContent(63, " · ");
                            builder.AddContent(64, t.Phone);
                            builder.CloseElement();
                        }
                        if (!string.IsNullOrWhiteSpace(t.Email))
                        {
                            builder.OpenElement(65, "div");
                            builder.AddAttribute(66, "style", "color:var(--text-muted); font-size:.74rem;");
                            builder.AddContent(67, t.Email);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\n                                ");
                    builder.OpenElement(69, "td");
                    builder.AddContent(70, t.AgentCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\n                                ");
                    builder.OpenElement(72, "td");
                    builder.AddContent(73, t.RuleCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\n                                ");
                    builder.OpenElement(75, "td");
                    // Only the presence flag comes with the list. The key text itself is fetched
                    // separately by AnahtarAc when the dialog opens.
                    if (t.HasEnrollmentKey)
                        builder.AddMarkupContent(76, "<span class=\"badge\" style=\"background:#16a34a22; color:var(--success-text);\">Var</span>");
                    else
                        builder.AddMarkupContent(77, "<span style=\"color:var(--text-muted); font-size:.76rem;\">Ortak</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(78, "\n                                ");
                    builder.OpenElement(79, "td");
                    if (t.IsActive)
                        builder.AddMarkupContent(80, "<span class=\"badge\" style=\"background:#16a34a22; color:var(--success-text);\">Etkin</span>");
                    else
                        builder.AddMarkupContent(81, "<span class=\"badge\" style=\"background:#64748b22; color:var(--text-muted);\">Pasif</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "\n                                ");
                    builder.OpenElement(83, "td");
                    builder.AddAttribute(84, "style", "text-align:right; white-space:nowrap;");
                    // Edit, key and delete buttons render only for managers. Viewers get an empty
                    // last cell.
                    if (Auth.HasPermission("facilities.manage") || Auth.HasPermission("settings.manage"))
                    {
                        builder.OpenElement(85, "button");
                        builder.AddAttribute(86, "class", "btn btn-sm btn-secondary");
                        // Copies this row's values into the form and opens it in edit mode; the
                        // list is untouched.
                        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duzenle(t)));
                        builder.AddMarkupContent(88, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(89, "\n                                        ");
                        builder.OpenElement(90, "button");
                        builder.AddAttribute(91, "class", "btn btn-sm btn-secondary");
                        // AnahtarAc sets the dialog target before its first await, so the dialog
                        // appears at once and fills in the key when the GET returns.
                        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnahtarAc(t)));
                        builder.AddContent(93, "Anahtar");
                        builder.CloseElement();
                        builder.AddMarkupContent(94, "\n                                        ");
                        builder.OpenElement(95, "button");
                        builder.AddAttribute(96, "class", "btn btn-sm btn-secondary");
                        // Sil only fills the confirmation modal. The actual DELETE waits for
                        // Onayla.
                        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sil(t)));
                        builder.AddContent(98, "Sil");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The form is shared by create and edit, and _formId decides between POST and PUT in
            // Kaydet. It is rendered inside the facilities card after the table, so it shows up
            // below the list.
            if (_formAcik)
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "style", "padding:14px 16px; border-top:1px solid var(--border-color); display:flex; gap:10px; align-items:end; flex-wrap:wrap;");

                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(103, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Tesis kodu (kurulumda kullanılır)</label>\n                    ");
                builder.OpenElement(104, "input");
                builder.AddAttribute(105, "class", "form-input");
                builder.AddAttribute(106, "style", "width:160px;");
                builder.AddAttribute(107, "placeholder", "01-ORNK");
                // This value, onchange and SetUpdatesAttributeName sequence is the expanded form
                // of @bind. The field is written when the browser raises change, which for text
                // inputs means on commit or blur, not on each keystroke.
                builder.AddAttribute(108, "value", BindConverter.FormatValue(_formKod));
                builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, v => _formKod = v, _formKod));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                ");

                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(113, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Tesis adı</label>\n                    ");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "class", "form-input");
                builder.AddAttribute(116, "placeholder", "Örnek Şehir Hastanesi");
                builder.AddAttribute(117, "value", BindConverter.FormatValue(_formAd));
                builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, v => _formAd = v, _formAd));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                ");

                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(122, "<label style=\"font-size:.72rem; color:var(--text-muted);\">İlçe / yerleşke</label>\n                    ");
                builder.OpenElement(123, "input");
                builder.AddAttribute(124, "class", "form-input");
                builder.AddAttribute(125, "style", "width:150px;");
                builder.AddAttribute(126, "placeholder", "Merkez");
                builder.AddAttribute(127, "value", BindConverter.FormatValue(_formIlce));
                builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, v => _formIlce = v, _formIlce));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n                ");

                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(132, "<label style=\"font-size:.72rem; color:var(--text-muted);\">BT sorumlusu</label>\n                    ");
                builder.OpenElement(133, "input");
                builder.AddAttribute(134, "class", "form-input");
                builder.AddAttribute(135, "style", "width:180px;");
                builder.AddAttribute(136, "placeholder", "Ad Soyad");
                builder.AddAttribute(137, "value", BindConverter.FormatValue(_formSorumlu));
                builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, v => _formSorumlu = v, _formSorumlu));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(139, "\n                ");

                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(142, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Telefon</label>\n                    ");
                builder.OpenElement(143, "input");
                builder.AddAttribute(144, "class", "form-input");
                builder.AddAttribute(145, "style", "width:130px;");
                builder.AddAttribute(146, "placeholder", "0364 ...");
                builder.AddAttribute(147, "value", BindConverter.FormatValue(_formTelefon));
                builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, v => _formTelefon = v, _formTelefon));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(149, "\n                ");

                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(152, "<label style=\"font-size:.72rem; color:var(--text-muted);\">\n                        Bildirim e-postası <span title=\"Bu tesisin alarmları ve haftalık raporu buraya gider. Birden fazlaysa virgülle ayırın.\">(?)</span></label>\n                    ");
                builder.OpenElement(153, "input");
                builder.AddAttribute(154, "class", "form-input");
                builder.AddAttribute(155, "style", "width:240px;");
                builder.AddAttribute(156, "placeholder", "bt@hastane.example");
                builder.AddAttribute(157, "value", BindConverter.FormatValue(_formEposta));
                builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, v => _formEposta = v, _formEposta));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(159, "\n                ");

                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "style", "display:flex; flex-direction:column; gap:3px;");
                builder.AddMarkupContent(162, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Not</label>\n                    ");
                builder.OpenElement(163, "input");
                builder.AddAttribute(164, "class", "form-input");
                builder.AddAttribute(165, "style", "width:200px;");
                builder.AddAttribute(166, "value", BindConverter.FormatValue(_formNot));
                builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, v => _formNot = v, _formNot));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(168, "\n                ");

                builder.OpenElement(169, "label");
                builder.AddAttribute(170, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
                builder.OpenElement(171, "input");
                builder.AddAttribute(172, "type", "checkbox");
                // Checkboxes bind the checked attribute instead of value. The binder converts the
                // change event's value to bool.
                builder.AddAttribute(173, "checked", BindConverter.FormatValue(_formEtkin));
                builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(this, v => _formEtkin = v, _formEtkin));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(175, " Etkin\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(176, "\n                ");

                builder.OpenElement(177, "label");
                builder.AddAttribute(178, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
                builder.AddAttribute(179, "title", "Açıksa teknisyen uzak bağlantıda ekran kaydı başlatabilir");
                builder.OpenElement(180, "input");
                builder.AddAttribute(181, "type", "checkbox");
                builder.AddAttribute(182, "checked", BindConverter.FormatValue(_formKayit));
                builder.AddAttribute(183, "onchange", EventCallback.Factory.CreateBinder(this, v => _formKayit = v, _formKayit));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(184, " Ekran kaydına izin ver\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(185, "\n                ");

                builder.OpenElement(186, "label");
                builder.AddAttribute(187, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
                builder.AddAttribute(188, "title", "Açıksa, 'Tarayıcı geçmişini görüntüleme' yetkisi olan kullanıcılar bu tesisin bilgisayarlarında ziyaret edilen sayfaları görebilir. Kişisel veri içerir: çalışanların bilgilendirilmiş olması kurumun sorumluluğundadır. Her görüntüleme işlem kaydına yazılır.");
                builder.OpenElement(189, "input");
                builder.AddAttribute(190, "type", "checkbox");
                builder.AddAttribute(191, "checked", BindConverter.FormatValue(_formTarayici));
                builder.AddAttribute(192, "onchange", EventCallback.Factory.CreateBinder(this, v => _formTarayici = v, _formTarayici));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(193, " Tarayıcı geçmişi görüntülemeye izin ver\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(194, "\n                ");

                builder.OpenElement(195, "label");
                builder.AddAttribute(196, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
                builder.AddAttribute(197, "title", "Kapalıysa bu tesiste hiçbir yoldan destek talebi açılamaz");
                builder.OpenElement(198, "input");
                builder.AddAttribute(199, "type", "checkbox");
                builder.AddAttribute(200, "checked", BindConverter.FormatValue(_formTalep));
                builder.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, v => _formTalep = v, _formTalep));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(202, " Destek talebi açılabilsin\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                ");

                builder.OpenElement(204, "label");
                builder.AddAttribute(205, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
                builder.AddAttribute(206, "title", "Talep işleme alınınca/çözülünce talebi açana bilgi postası gider");
                builder.OpenElement(207, "input");
                builder.AddAttribute(208, "type", "checkbox");
                builder.AddAttribute(209, "checked", BindConverter.FormatValue(_formGeriBildirim));
                builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, v => _formGeriBildirim = v, _formGeriBildirim));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(211, " Talep sahibine geri bildirim\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(212, "\n                ");

                builder.OpenElement(213, "button");
                builder.AddAttribute(214, "class", "btn btn-sm btn-primary");
                // Saves the form fields as they stand after the last change event. Kaydet reads
                // only fields, not the DOM.
                builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
                builder.AddContent(216, "Kaydet");
                builder.CloseElement();
                builder.AddMarkupContent(217, "\n                ");
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "class", "btn btn-sm btn-secondary");
                // Only hides the form. The field values remain, but YeniTesis or Duzenle overwrite
                // every one of them on the next open.
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _formAcik = false; }));
                builder.AddMarkupContent(221, "Vazgeç");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the facilities card, which wraps both the table and the form.
            builder.CloseElement();

            // Atama kuralları
            if (Auth.HasPermission("facilities.manage") || Auth.HasPermission("settings.manage"))
            {
                // The rule form's facility select can only offer existing facilities, so the card
                // is left out when there are none.
                if (_tesisler.Count > 0)
                {
                    builder.OpenElement(222, "div");
                    builder.AddAttribute(223, "class", "card");
                    builder.AddAttribute(224, "style", "margin-bottom:16px;");
                    builder.OpenElement(225, "div");
                    builder.AddAttribute(226, "class", "card-header");
                    builder.AddAttribute(227, "style", "display:flex; justify-content:space-between; align-items:center;");
                    builder.AddMarkupContent(228, "<h3 class=\"card-title\">Atama kuralları</h3>\n                ");
                    builder.OpenElement(229, "button");
                    builder.AddAttribute(230, "class", "btn btn-sm btn-secondary");
                    // Asks the server to run the rules again over existing computers and reports
                    // how many changed.
                    builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KurallariUygula));
                    builder.AddMarkupContent(232, "Kuralları yeniden uygula");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(233, "\n            ");
                    builder.AddMarkupContent(234, "<div style=\"padding:0 16px 10px; font-size:.8rem; color:var(--text-muted);\">\n                Kurulumda tesis kodu verilmeyen bilgisayarlar bu kurallarla yerleşir. Küçük öncelik önce bakılır.\n                <b>Elle atanmış bilgisayarlara dokunulmaz.</b></div>\n\n            ");

                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "style", "padding:0 16px 14px; display:flex; gap:10px; align-items:end; flex-wrap:wrap;");

                    builder.OpenElement(237, "div");
                    builder.AddAttribute(238, "style", "display:flex; flex-direction:column; gap:3px;");
                    builder.AddMarkupContent(239, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Tesis</label>\n                    ");
                    builder.OpenElement(240, "select");
                    builder.AddAttribute(241, "class", "form-input");
                    builder.AddAttribute(242, "style", "width:200px;");
                    // Yukle sets _kuralTesisId to the first facility when it is still 0, so the
                    // bound value matches the first option on first render.
                    builder.AddAttribute(243, "value", BindConverter.FormatValue(_kuralTesisId));
                    builder.AddAttribute(244, "onchange", EventCallback.Factory.CreateBinder(this, v => _kuralTesisId = v, _kuralTesisId));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var d in _tesisler)
                    {
                        builder.OpenElement(245, "option");
                        // The int Id is written as the option value. On change the binder parses
                        // the selected string back to int.
                        builder.AddAttribute(246, "value", d.Id);
                        builder.AddContent(247, d.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(248, "\n                ");

                    builder.OpenElement(249, "div");
                    builder.AddAttribute(250, "style", "display:flex; flex-direction:column; gap:3px;");
                    builder.AddMarkupContent(251, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Kural türü</label>\n                    ");
                    builder.OpenElement(252, "select");
                    builder.AddAttribute(253, "class", "form-input");
                    builder.AddAttribute(254, "style", "width:180px;");
                    // The option values are the strings "0" to "3", parsed to int by the binder.
                    // Their labels match TurAdi.
                    builder.AddAttribute(255, "value", BindConverter.FormatValue(_kuralTur));
                    builder.AddAttribute(256, "onchange", EventCallback.Factory.CreateBinder(this, v => _kuralTur = v, _kuralTur));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(257, "option");
                    builder.AddAttribute(258, "value", "0");
                    builder.AddMarkupContent(259, "IP aralığı (CIDR)");
                    builder.CloseElement();
                    builder.AddMarkupContent(260, "\n                        ");
                    builder.OpenElement(261, "option");
                    builder.AddAttribute(262, "value", "1");
                    builder.AddMarkupContent(263, "Bilgisayar adı");
                    builder.CloseElement();
                    builder.AddMarkupContent(264, "\n                        ");
                    builder.OpenElement(265, "option");
                    builder.AddAttribute(266, "value", "2");
                    builder.AddContent(267, "AD yolu (OU)");
                    builder.CloseElement();
                    builder.AddMarkupContent(268, "\n                        ");
                    builder.OpenElement(269, "option");
                    builder.AddAttribute(270, "value", "3");
                    builder.AddMarkupContent(271, "Etki alanı");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(272, "\n                ");

                    builder.OpenElement(273, "div");
                    builder.AddAttribute(274, "style", "display:flex; flex-direction:column; gap:3px;");
                    builder.AddMarkupContent(275, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Değer</label>\n                    ");
                    builder.OpenElement(276, "input");
                    builder.AddAttribute(277, "class", "form-input");
                    builder.AddAttribute(278, "style", "width:220px;");
                    // Recomputed on every render, so picking another rule type switches the
                    // example placeholder on the next render.
                    builder.AddAttribute(279, "placeholder", KuralOrnek());
                    builder.AddAttribute(280, "value", BindConverter.FormatValue(_kuralDeger));
                    builder.AddAttribute(281, "onchange", EventCallback.Factory.CreateBinder(this, v => _kuralDeger = v, _kuralDeger));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(282, "\n                ");

                    builder.OpenElement(283, "div");
                    builder.AddAttribute(284, "style", "display:flex; flex-direction:column; gap:3px;");
                    builder.AddMarkupContent(285, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Öncelik</label>\n                    ");
                    builder.OpenElement(286, "input");
                    builder.AddAttribute(287, "class", "form-input");
                    builder.AddAttribute(288, "style", "width:90px;");
                    builder.AddAttribute(289, "type", "number");
                    // A number input exchanges values in invariant form. Formatting and parsing
                    // therefore use InvariantCulture rather than the server's current culture.
                    builder.AddAttribute(290, "value", BindConverter.FormatValue(_kuralOncelik, CultureInfo.InvariantCulture));
                    builder.AddAttribute(291, "onchange", EventCallback.Factory.CreateBinder(this, v => _kuralOncelik = v, _kuralOncelik, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(292, "\n                ");

                    builder.OpenElement(293, "button");
                    builder.AddAttribute(294, "class", "btn btn-sm btn-primary");
                    builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KuralEkle));
                    builder.AddContent(296, "Kural ekle");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Rows appear in the order the API returns them; no sorting happens here.
                    if (_kurallar.Count > 0)
                    {
                        builder.OpenElement(297, "div");
                        builder.AddAttribute(298, "style", "overflow-x:auto;");
                        builder.OpenElement(299, "table");
                        builder.AddAttribute(300, "class", "data-table");
                        builder.AddMarkupContent(301, "<thead><tr><th>Öncelik</th><th>Tür</th><th>Değer</th><th>Tesis</th><th></th></tr></thead>\n                        ");
                        builder.OpenElement(302, "tbody");
                        foreach (var k in _kurallar)
                        {
                            builder.OpenElement(303, "tr");
                            builder.OpenElement(304, "td");
                            builder.AddContent(305, k.Priority);
                            builder.CloseElement();
                            builder.AddMarkupContent(306, "\n                                    ");
                            builder.OpenElement(307, "td");
                            // TurAdi maps the stored code to a label and shows "?" for a code
                            // outside 0 to 3.
                            builder.AddContent(308, TurAdi(k.RuleType));
                            builder.CloseElement();
                            builder.AddMarkupContent(309, "\n                                    ");
                            builder.OpenElement(310, "td");
                            builder.OpenElement(311, "code");
                            builder.AddContent(312, k.Value);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(313, "\n                                    ");
                            builder.OpenElement(314, "td");
                            // The facility name is looked up in the loaded list. A rule pointing
                            // at a facility that is not in the list shows "?".
                            builder.AddContent(315, TesisAdi(k.FacilityId));
                            builder.CloseElement();
                            builder.AddMarkupContent(316, "\n                                    ");
                            builder.OpenElement(317, "td");
                            builder.AddAttribute(318, "style", "text-align:right;");
                            builder.OpenElement(319, "button");
                            builder.AddAttribute(320, "class", "btn btn-sm btn-secondary");
                            // Each lambda captures its own rule's Id, so the button deletes that
                            // row's rule after the prompt.
                            builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KuralSil(k.Id)));
                            builder.AddContent(322, "Sil");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // Atanmamış bilgisayarlar
            if (_atanmamislar.Count > 0)
            {
                builder.OpenElement(323, "div");
                builder.AddAttribute(324, "class", "card");
                builder.OpenElement(325, "div");
                builder.AddAttribute(326, "class", "card-header");
                builder.OpenElement(327, "h3");
                builder.AddAttribute(328, "class", "card-title");
                builder.AddAttribute(329, "style", "color:var(--warning-text);");
                builder.AddMarkupContent(330, "Atanmamış bilgisayarlar (");
                builder.AddContent(331, _atanmamislar.Count);
                builder.AddContent(332, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(333, "\n            ");
                builder.AddMarkupContent(334, "<div style=\"padding:0 16px 10px; font-size:.8rem; color:var(--text-muted);\">\n                Bu bilgisayarlar hiçbir tesise düşmedi; tesis yetkilisi kullanıcılara <b>görünmezler</b>.\n                Seçip bir tesise taşıyın ya da uygun bir atama kuralı ekleyin.\n            </div>\n\n            ");

                builder.OpenElement(335, "div");
                builder.AddAttribute(336, "style", "padding:0 16px 14px; display:flex; gap:10px; align-items:center; flex-wrap:wrap;");
                builder.OpenElement(337, "select");
                builder.AddAttribute(338, "class", "form-input");
                builder.AddAttribute(339, "style", "width:220px;");
                // 0 is the placeholder option and means no target yet. The move button stays
                // disabled while it is selected.
                builder.AddAttribute(340, "value", BindConverter.FormatValue(_tasiTesisId));
                builder.AddAttribute(341, "onchange", EventCallback.Factory.CreateBinder(this, v => _tasiTesisId = v, _tasiTesisId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(342, "option");
                builder.AddAttribute(343, "value", "0");
                builder.AddMarkupContent(344, "Tesis seçin...");
                builder.CloseElement();
                // Only active facilities can be chosen as the move target. Inactive ones still
                // appear in the table above.
                foreach (var h in _tesisler.Where(x => x.IsActive))
                {
                    builder.OpenElement(345, "option");
                    builder.AddAttribute(346, "value", h.Id);
                    builder.AddContent(347, h.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(348, "\n                ");
                builder.OpenElement(349, "button");
                builder.AddAttribute(350, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(351, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SecilenleriTasi));
                // Both conditions are evaluated on each render, so the button enables after the
                // first tick and a target choice trigger their re-render.
                builder.AddAttribute(352, "disabled", _secilenler.Count == 0 || _tasiTesisId == 0);
                builder.AddMarkupContent(353, "\n                    Seçilenleri taşı (");
                builder.AddContent(354, _secilenler.Count);
                builder.AddMarkupContent(355, ")\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(356, "\n                ");
                builder.OpenElement(357, "button");
                builder.AddAttribute(358, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TumunuSec));
                builder.AddMarkupContent(360, "Tümünü seç");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(361, "\n\n            ");

                builder.OpenElement(362, "div");
                builder.AddAttribute(363, "style", "overflow-x:auto; max-height:420px;");
                builder.OpenElement(364, "table");
                builder.AddAttribute(365, "class", "data-table");
                builder.AddMarkupContent(366, "<thead><tr><th style=\"width:36px;\"></th><th>Bilgisayar</th><th>IP</th><th>Etki alanı</th><th>Neden atanmadı?</th><th>Son görülme</th></tr></thead>\n                    ");
                builder.OpenElement(367, "tbody");
                foreach (var j in _atanmamislar)
                {
                    // The agent id keys both the checked state and the selection change for this
                    // row.
                    var id = j.AgentId;
                    builder.OpenElement(368, "tr");
                    builder.OpenElement(369, "td");
                    builder.OpenElement(370, "input");
                    builder.AddAttribute(371, "type", "checkbox");
                    // The checked state is recomputed from set membership on every render. Tümünü
                    // seç and the clearing after a reload therefore show up without per-row state.
                    builder.AddAttribute(372, "checked", _secilenler.Contains(id));
                    // For a checkbox, Blazor puts a bool in ChangeEventArgs.Value. A null value
                    // counts as unticked through GetValueOrDefault.
                    builder.AddAttribute(373, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SecimDegis(id, ((bool?)e.Value).GetValueOrDefault())));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(374, "\n                                ");
                    builder.OpenElement(375, "td");
                    // MakineAdi is given the machine name and agent id as parameters.
                    builder.OpenComponent<MakineAdi>(376);
                    builder.AddComponentParameter(377, "Ad", j.MachineName);
                    builder.AddComponentParameter(378, "AgentId", j.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(379, "\n                                ");
                    builder.OpenElement(380, "td");
                    builder.AddContent(381, j.IpAddress);
                    builder.CloseElement();
                    builder.AddMarkupContent(382, "\n                                ");
                    builder.OpenElement(383, "td");
                    builder.AddContent(384, j.DomainName);
                    builder.CloseElement();
                    builder.AddMarkupContent(385, "\n                                ");
                    builder.OpenElement(386, "td");
                    // The reason text uses a highlight colour instead of the muted one when the
                    // agent reported a facility code, and muted otherwise.
                    builder.AddAttribute(387, "style", "font-size:.78rem; color:" + (string.IsNullOrWhiteSpace(j.ReportedFacilityCode) ? "var(--text-muted)" : "#f59e0b") + ";");
                    builder.AddContent(388, j.Neden);
                    builder.CloseElement();
                    builder.AddMarkupContent(389, "\n                                ");
                    builder.OpenElement(390, "td");
                    // ToLocalTime uses the time zone of the process running the component, which
                    // in interactive server mode is the server. The result is shown as
                    // day.month.year with 24-hour time.
                    builder.AddContent(391, j.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Tesis anahtarı diyaloğu
        if (_anahtarTesis != null)
        {
            // The overlay covers the whole viewport above the page. It has no click-outside
            // handler, so only its buttons close it.
            builder.OpenElement(392, "div");
            builder.AddAttribute(393, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
            builder.OpenElement(394, "div");
            builder.AddAttribute(395, "class", "card");
            builder.AddAttribute(396, "style", "max-width:560px; padding:20px;");
            builder.OpenElement(397, "h3");
            builder.AddAttribute(398, "style", "margin:0 0 10px; font-size:.95rem;");
            // The name comes from the DTO captured when the dialog opened. Reloads replace
            // _tesisler but not this reference, whose Id the key handlers keep using.
            builder.AddContent(399, _anahtarTesis.Name);
            builder.AddMarkupContent(400, " — ajan kayıt anahtarı");
            builder.CloseElement();
            builder.AddMarkupContent(401, "\n            ");
            builder.AddMarkupContent(402, "<p style=\"color:var(--text-secondary); font-size:.82rem; line-height:1.6;\">\n                Tesise özel kayıt anahtarı, o tesisin kurulum scriptine gömülür. Script sızarsa\n                <b>yalnızca bu tesisin</b> anahtarını yenilersiniz; diğer tesislerin ajanları etkilenmez.\n                Anahtar tanımlı değilse tesis <b>ortak ajan anahtarını</b> kullanır (eski davranış).\n            </p>");
            // An empty value means the facility uses the shared key. It also means the GET has not
            // returned yet or failed, because AnahtarAc clears the value before fetching.
            if (!string.IsNullOrEmpty(_anahtarDeger))
            {
                builder.OpenElement(403, "div");
                builder.AddAttribute(404, "style", "background:var(--bg-secondary); padding:10px; border-radius:6px; word-break:break-all;\n                            font-family:monospace; font-size:.8rem; margin-bottom:12px;");
                builder.AddContent(405, _anahtarDeger);
                builder.CloseElement();
                builder.AddMarkupContent(406, "\n                ");
                builder.AddMarkupContent(407, "<p style=\"color:var(--text-muted); font-size:.78rem;\">\n                    Bu anahtarı taşıyan scripti <b>Manuel Dağıtım &rarr; Seçenek 4</b>'ten bu tesisi seçerek indirin;\n                    anahtar scripte kendiliğinden gömülür.\n                </p>");
            }
            else
            {
                builder.AddMarkupContent(408, "<p style=\"color:var(--text-muted); font-size:.82rem;\">Bu tesis ortak ajan anahtarını kullanıyor.</p>");
            }
            builder.OpenElement(409, "div");
            builder.AddAttribute(410, "style", "display:flex; gap:8px; justify-content:flex-end; margin-top:16px;");
            builder.OpenElement(411, "button");
            builder.AddAttribute(412, "class", "btn btn-sm btn-secondary");
            // Kapat only drops the target. _anahtarDeger stays until AnahtarAc clears it on the
            // next open.
            builder.AddAttribute(413, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _anahtarTesis = null; }));
            builder.AddContent(414, "Kapat");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_anahtarDeger))
            {
                builder.OpenElement(415, "button");
                builder.AddAttribute(416, "class", "btn btn-sm btn-secondary");
                // Removal is offered only when a key is shown. AnahtarSil asks for confirmation
                // first.
                builder.AddAttribute(417, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AnahtarSil));
                builder.AddMarkupContent(418, "Anahtarı kaldır");
                builder.CloseElement();
            }
            builder.OpenElement(419, "button");
            builder.AddAttribute(420, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AnahtarUret));
            // Both labels run AnahtarUret, which creates a key when none exists or replaces the
            // current one.
            builder.AddContent(422, string.IsNullOrEmpty(_anahtarDeger) ? "Anahtar üret" : "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Onay diyaloğu
        if (_onayBaslik != null)
        {
            // The in-page confirmation modal used by facility deletion. The title, text and action
            // are all set together by Sil.
            builder.OpenElement(423, "div");
            builder.AddAttribute(424, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
            builder.OpenElement(425, "div");
            builder.AddAttribute(426, "class", "card");
            builder.AddAttribute(427, "style", "max-width:460px; padding:20px;");
            builder.OpenElement(428, "h3");
            builder.AddAttribute(429, "style", "margin:0 0 12px; font-size:.95rem;");
            builder.AddContent(430, _onayBaslik);
            builder.CloseElement();
            builder.AddMarkupContent(431, "\n            ");
            builder.OpenElement(432, "p");
            builder.AddAttribute(433, "style", "color:var(--text-secondary); font-size:.85rem; margin-bottom:20px;");
            builder.AddContent(434, _onayMetin);
            builder.CloseElement();
            builder.AddMarkupContent(435, "\n            ");
            builder.OpenElement(436, "div");
            builder.AddAttribute(437, "style", "display:flex; gap:8px; justify-content:flex-end;");
            builder.OpenElement(438, "button");
            builder.AddAttribute(439, "class", "btn btn-sm btn-secondary");
            // Vazgeç only clears the title, which hides the modal. The pending action is not run.
            builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _onayBaslik = null; }));
            builder.AddMarkupContent(441, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(442, "\n                ");
            builder.OpenElement(443, "button");
            builder.AddAttribute(444, "class", "btn btn-sm");
            builder.AddAttribute(445, "style", "background:var(--danger-fill); color:#fff;");
            // The action clears _onayBaslik itself before its first await, so the modal disappears
            // on the render at that await, while the delete is still in progress.
            builder.AddAttribute(446, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                if (_onayIslem != null) await _onayIslem();
            }));
            builder.AddContent(447, "Onayla");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loads once when the component initializes. Later refreshes happen only through the handlers
    /// that call Yukle.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Yukle();
    }

    /// <summary>
    /// Runs three GETs in sequence on one client: facilities, rules (managers only), then
    /// unassigned computers. If any call throws, the later ones are skipped and the lists not yet
    /// replaced keep their old contents. The finally block always turns the spinner off, even after
    /// an error.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            // GetFromJsonAsync yields null for a JSON null body. The fallback keeps the list
            // non-null for rendering.
            var t = await http.GetFromJsonAsync<List<TesisDto>>("api/Facility");
            _tesisler = t ?? new();
            // Points the rule form at the first facility only while nothing is chosen yet. A later
            // reload keeps an earlier choice.
            if (_kuralTesisId == 0 && _tesisler.Count > 0) _kuralTesisId = _tesisler[0].Id;

            // Kurallar facilities.manage ya da settings.manage gerektirir
            if (Auth.HasPermission("facilities.manage") || Auth.HasPermission("settings.manage"))
            {
                // Requested only with a manage permission. Without one, _kurallar is not touched.
                var k = await http.GetFromJsonAsync<List<KuralDto>>("api/Facility/rules");
                _kurallar = k ?? new();
            }
            // Fetched for every viewer, matching the unassigned card's lack of a manage check.
            var a = await http.GetFromJsonAsync<List<AtanmamisDto>>("api/Facility/unassigned");
            _atanmamislar = a ?? new();
            // Reached only when every request succeeded. The selected ids may no longer be
            // unassigned, so the set is emptied.
            _secilenler.Clear();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Puts the form in create mode. _formId 0 makes Kaydet POST instead of PUT.
    /// </summary>
    private void YeniTesis()
    {
        _formAcik = true; _formId = 0;
        // The chained assignment empties code, name and note at once. The remaining text fields
        // are cleared one by one.
        _formKod = _formAd = _formNot = ""; _formSorumlu = ""; _formTelefon = ""; _formEposta = ""; _formIlce = ""; _formEtkin = true;
        _formKayit = false; _formTarayici = false;
        _formTalep = true; _formGeriBildirim = true;
    }

    /// <summary>
    /// Read by BuildRenderTree. YeniTesis and Duzenle set it, while Vazgeç and a successful Kaydet
    /// clear it.
    /// </summary>
    private bool _formAcik;

    /// <summary>
    /// Copies every editable DTO value into the form fields and records the Id, so Kaydet later
    /// PUTs to that facility.
    /// </summary>
    private void Duzenle(TesisDto t)
    {
        _formAcik = true; _formId = t.Id;
        _formKod = t.Code; _formAd = t.Name; _formNot = t.Note;
        _formSorumlu = t.Responsible; _formTelefon = t.Phone; _formEposta = t.Email; _formIlce = t.District;
        _formEtkin = t.IsActive;
        _formKayit = t.RecordingEnabled;
        _formTarayici = t.TarayiciGecmisi;
        _formTalep = t.TalepAcik;
        _formGeriBildirim = t.TalepGeriBildirim;
    }

    /// <summary>
    /// Builds the request body from the form fields and sends it. For example, _formId 0 posts to
    /// api/Facility, while _formId 7 puts to api/Facility/7. Only if ApiYanit.Dogrula completes
    /// without throwing are the form closed, the success shown and the data reloaded. On an
    /// exception the form stays open with the input intact.
    /// </summary>
    private async Task Kaydet()
    {
        try
        {
            var http = ApiClient.Create();
            var body = new
            {
                code = _formKod, name = _formAd, isActive = _formEtkin, note = _formNot,
                responsible = _formSorumlu, phone = _formTelefon, email = _formEposta, district = _formIlce,
                recordingEnabled = _formKayit,
                tarayiciGecmisi = _formTarayici,
                talepAcik = _formTalep, talepGeriBildirim = _formGeriBildirim
            };
            // Dogrula receives the pending request task itself, not its completed response.
            if (_formId == 0) await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PostAsJsonAsync("api/Facility", body));
            else await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PutAsJsonAsync($"api/Facility/{_formId}", body));
            _formAcik = false;
            Bildirim.Basari("Tesis kaydedildi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Only prepares the confirmation modal. The closure captures t, so its Id names the facility
    /// to delete when Onayla runs.
    /// </summary>
    private void Sil(TesisDto t)
    {
        _onayBaslik = $"'{t.Name}' tesisi silinsin mi?";
        _onayMetin = "Tesise bağlı bilgisayar ya da bu tesisi kapsamında taşıyan kullanıcı varsa silinmez; önce onları taşımanız istenir.";
        _onayIslem = async () =>
        {
            // Hides the modal before the request, so the result appears as a notification rather
            // than inside the dialog.
            _onayBaslik = null;
            try
            {
                await MerkezKontrol.Web.Services.ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Facility/{t.Id}"));
                Bildirim.Basari("Tesis silindi.");
                await Yukle();
            }
            catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        };
    }

    /// <summary>
    /// Posts facility, type, value and priority as a new rule. After success only the value is
    /// cleared, and the reload refreshes the rule table and the facility rule counts.
    /// </summary>
    private async Task KuralEkle()
    {
        try
        {
            var http = ApiClient.Create();
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PostAsJsonAsync("api/Facility/rules", new
            {
                facilityId = _kuralTesisId, ruleType = _kuralTur, value = _kuralDeger, priority = _kuralOncelik
            }));
            _kuralDeger = "";
            Bildirim.Basari("Kural eklendi. Mevcut bilgisayarlara uygulamak için \"Kuralları yeniden uygula\".");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Asks through SilmeOnayi.SorAsync first. A false answer returns without sending any request.
    /// </summary>
    private async Task KuralSil(int id)
    {
        var onay = await MerkezKontrol.Web.Services.SilmeOnayi.SorAsync(JS, "Atama kuralı silinsin mi?", null, "Evet, sil");
        if (!onay) return;
        try
        {
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Facility/rules/{id}"));
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// The response is awaited here and wrapped in Task.FromResult for Dogrula, so the same
    /// response body can still be read afterwards for the count.
    /// </summary>
    private async Task KurallariUygula()
    {
        try
        {
            var yanit = await ApiClient.Create().PostAsJsonAsync("api/Facility/reapply-rules", new { });
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(Task.FromResult(yanit));
            var r = await yanit.Content.ReadFromJsonAsync<Dictionary<string, int>>();
            // A null body or a missing "changed" key reports 0. For example, {"changed":3} yields
            // the message with 3.
            var n = r != null && r.TryGetValue("changed", out var c) ? c : 0;
            Bildirim.Basari($"{n} bilgisayarın tesisi güncellendi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Adding an id already in the set, or removing one not in it, leaves the set unchanged.
    /// </summary>
    private void SecimDegis(string agentId, bool secili)
    {
        if (secili) _secilenler.Add(agentId); else _secilenler.Remove(agentId);
    }

    /// <summary>
    /// Selects every listed unassigned computer. There is no matching clear-all; unticking rows or
    /// a reload empties the set.
    /// </summary>
    private void TumunuSec()
    {
        foreach (var a in _atanmamislar) _secilenler.Add(a.AgentId);
    }

    /// <summary>
    /// Sends a snapshot of the selected ids and the target facility. The disabled button is the
    /// only place that keeps an empty selection or a target of 0 from reaching this request.
    /// </summary>
    private async Task SecilenleriTasi()
    {
        try
        {
            var http = ApiClient.Create();
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PostAsJsonAsync("api/Facility/assign", new
            {
                agentIds = _secilenler.ToList(),
                facilityId = _tasiTesisId
            }));
            // The count is read before Yukle, which clears the set. Swapping these two lines would
            // always report 0.
            Bildirim.Basari($"{_secilenler.Count} bilgisayar taşındı.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    // --- Tesis anahtarı ----------------------------------------------------

    private TesisDto? _anahtarTesis;
    /// <summary>
    /// Key text shown in the dialog. An empty string is treated as no facility key.
    /// </summary>
    private string _anahtarDeger = "";

    /// <summary>
    /// Sets the dialog target and clears the previous facility's key before the first await, then
    /// reads the "key" entry from the GET. A missing or null entry leaves the value empty. On
    /// failure the dialog stays open with the shared-key text.
    /// </summary>
    private async Task AnahtarAc(TesisDto t)
    {
        _anahtarTesis = t;
        _anahtarDeger = "";
        try
        {
            var r = await ApiClient.Create().GetFromJsonAsync<Dictionary<string, string>>($"api/Facility/{t.Id}/enrollment-key");
            if (r != null && r.TryGetValue("key", out var k)) _anahtarDeger = k ?? "";
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Returns early if the dialog was closed in the meantime. Otherwise it posts for a new key,
    /// checks the response and reads the body as Dictionary&lt;string, object&gt;. With
    /// System.Text.Json each value arrives as a JsonElement, whose ToString yields the raw text of
    /// a string value. The reload then updates the key column badge.
    /// </summary>
    private async Task AnahtarUret()
    {
        if (_anahtarTesis == null) return;
        try
        {
            var yanit = await ApiClient.Create().PostAsJsonAsync($"api/Facility/{_anahtarTesis.Id}/enrollment-key", new { });
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(Task.FromResult(yanit));
            var r = await yanit.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            _anahtarDeger = r != null && r.TryGetValue("key", out var k) ? k?.ToString() ?? "" : "";
            Bildirim.Basari("Anahtar üretildi. Kurulum scriptini bu tesis için yeniden indirin.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Confirms first and checks the target afterwards. On success it clears the local key so the
    /// dialog switches to the shared-key text, then reloads to update the badge.
    /// </summary>
    private async Task AnahtarSil()
    {
        var onay = await MerkezKontrol.Web.Services.SilmeOnayi.SorAsync(JS,
            "Tesis anahtarı kaldırılsın mı?",
            "Bu tesisin kayıt anahtarı silinecek. Bu işlem geri alınamaz.",
            "Evet, kaldır");
        if (!onay) return;
        if (_anahtarTesis == null) return;
        try
        {
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Facility/{_anahtarTesis.Id}/enrollment-key"));
            _anahtarDeger = "";
            Bildirim.Basari("Anahtar kaldırıldı; tesis ortak anahtarı kullanacak.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Linear lookup over the loaded facilities. An id not present returns "?".
    /// </summary>
    private string TesisAdi(int id) =>
        _tesisler.FirstOrDefault(t => t.Id == id)?.Name ?? "?";

    /// <summary>
    /// Labels for the rule type codes. Any other code shows "?".
    /// </summary>
    private static string TurAdi(int tur) => tur switch
    {
        0 => "IP aralığı", 1 => "Bilgisayar adı", 2 => "AD yolu", 3 => "Etki alanı", _ => "?"
    };

    /// <summary>
    /// Example values used as the rule value placeholder. An unknown type gives an empty
    /// placeholder.
    /// </summary>
    private string KuralOrnek() => _kuralTur switch
    {
        0 => "10.119.7.0/24",
        1 => "ORNK*",
        2 => "OU=Ornek",
        3 => "talvirio.example",
        _ => ""
    };

    // --- DTO'lar ---

    private sealed class TesisDto
    {
        /// <summary>
        /// Used in the api/Facility/{Id} URLs, as the option value in both selects, and matched
        /// against KuralDto.FacilityId. The JSON helpers use web defaults, so camelCase property
        /// names from the server bind to these PascalCase properties.
        /// </summary>
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Defaults to true when the JSON omits it. Inactive facilities are listed but left out of
        /// the move target select.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string Note { get; set; } = "";
        public string Responsible { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string District { get; set; } = "";
        /// <summary>
        /// Both support-request flags default to true when absent from the JSON, matching the form
        /// defaults in YeniTesis.
        /// </summary>
        public bool TalepAcik { get; set; } = true;
        public bool TalepGeriBildirim { get; set; } = true;
        /// <summary>
        /// Counts computed by the server. This page only displays them.
        /// </summary>
        public int AgentCount { get; set; }
        public int RuleCount { get; set; }
        /// <summary>
        /// Drives the key column badge. The key text itself is fetched only by AnahtarAc.
        /// </summary>
        public bool HasEnrollmentKey { get; set; }
        public bool RecordingEnabled { get; set; }
        public bool TarayiciGecmisi { get; set; }
    }

    /// <summary>
    /// Assignment rule as listed by api/Facility/rules. The page shows priority, type, value and
    /// facility name, and deletes by Id.
    /// </summary>
    private sealed class KuralDto
    {
        public int Id { get; set; }
        public int FacilityId { get; set; }
        /// <summary>
        /// Code 0 to 3, rendered through TurAdi.
        /// </summary>
        public int RuleType { get; set; }
        public string Value { get; set; } = "";
        /// <summary>
        /// Shown as it stands. The page text says smaller values are checked first.
        /// </summary>
        public int Priority { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Computer without a facility, as returned by api/Facility/unassigned. AgentId is the key for
    /// selection and for the assign request.
    /// </summary>
    private sealed class AtanmamisDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string DomainName { get; set; } = "";
        /// <summary>
        /// When non-blank, the reason column switches to its highlight colour.
        /// </summary>
        public string ReportedFacilityCode { get; set; } = "";
        /// <summary>
        /// Reason text shown as received.
        /// </summary>
        public string Neden { get; set; } = "";
        /// <summary>
        /// Converted to the server's local time for display.
        /// </summary>
        public DateTimeOffset LastSeen { get; set; }
    }

    /// <summary>
    /// A RenderModeAttribute subclass that the page applies to itself, so it renders with the
    /// InteractiveServer mode. This has the same effect as declaring that render mode in markup.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
