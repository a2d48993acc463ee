/*
 * Shows and edits duty shifts through a REST API. At startup and after every save or delete it
 * fetches the shift list and the people on duty now, plus the user list for managers and the
 * facility list, then renders a status card, a table and two modal dialogs from hand-written
 * render-tree calls. Page state lives in private fields, and click handlers change those fields so
 * the next render shows or hides the form or the delete confirmation. The form holds local
 * wall-clock times, which the save step turns into offsets before sending POST or PUT. Request
 * errors are shown as notifications.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Page served at /nobet. The nested SunucuModu attribute puts it in interactive server mode, so
/// its click and change handlers run on the server. DateTime.Now and ToLocalTime therefore use the
/// server's time zone, not the browser's.
/// </summary>
[Route("/nobet")]
[Nobet.SunucuModu]
public class Nobet : ComponentBase
{
    /// <summary>
    /// Notification sink. Every load, save and delete failure is reported through Hata and every
    /// success through Basari; no handler rethrows.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    /// <summary>
    /// Permission source queried on every render by both the view gate in BuildRenderTree and the
    /// Yonetebilir property, so a permission change shows at the next render.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Each handler calls Create for a fresh client instead of keeping one in a field.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// All shifts from api/Nobet as last loaded. Each load replaces the list wholesale, and a
    /// failed request leaves the old list in place.
    /// </summary>
    private List<NobetDto> _kayitlar = new();
    /// <summary>
    /// People on duty now, from a separate endpoint. It drives the green card or, when empty after
    /// loading, the warning card.
    /// </summary>
    private List<SuAnDto> _suAn = new();
    /// <summary>
    /// Users for the duty-person dropdown. Yukle fetches it only while it is empty and the viewer
    /// can manage, so later reloads reuse the first non-empty list.
    /// </summary>
    private List<KullaniciDto> _kullanicilar = new();
    /// <summary>
    /// Facilities for the form's facility dropdown. Like the user list, it is fetched only while
    /// still empty.
    /// </summary>
    private List<TesisDto> _tesisler = new();
    /// <summary>
    /// Starts true so the render before OnInitializedAsync completes shows the spinner and a
    /// disabled Yenile button, not an empty table and the "no one on duty" warning.
    /// </summary>
    private bool _yukleniyor = true;
    /// <summary>
    /// Bound to the save button's disabled attribute while Kaydet awaits the server.
    /// </summary>
    private bool _kaydediliyor;

    // Form
    private bool _formAcik;
    /// <summary>
    /// Working copy edited by the modal's bindings. Duzenle replaces it wholesale, so unsaved edits
    /// are dropped the next time the form is opened.
    /// </summary>
    private FormModel _form = new();

    // Silme
    private NobetDto? _silinecek;

    /// <summary>
    /// Display format for the table and the delete dialog: day.month.year with a 24-hour clock. It
    /// is applied after the server's offsets are converted to local time.
    /// </summary>
    private const string TarihBicimi = "dd.MM.yyyy HH:mm";
    /// <summary>
    /// Format of the datetime-local input value. The same constant, with the invariant culture,
    /// formats the bound value and parses the change event, so what the binder writes is what it
    /// reads back.
    /// </summary>
    private const string GirdiTarihBicimi = "yyyy-MM-ddTHH:mm:ss";

    // Kullanıcı listesi ve ekleme/düzenleme/silme düğmeleri yalnız yöneticiye açılır.
    private bool Yonetebilir => Auth.HasPermission("tickets.manage") || Auth.HasPermission("alerts.manage");

    /// <summary>
    /// Builds the whole page by hand. Blazor diffs renders by these sequence numbers, so each call
    /// site keeps one fixed number that increases in source order, and a loop reuses the same
    /// numbers on every pass. New calls need numbers that fit that order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title renders even when the permission check below stops the rest of the page.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddMarkupContent(2, "Nöbet Listesi - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // The body needs at least one of the three view permissions. With none, only the notice is
        // emitted and the method returns before any data-dependent markup.
        if (!Auth.HasPermission("tickets.view") && !Auth.HasPermission("alerts.view") && !Auth.HasPermission("agents.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa başlığı ve araç düğmeleri
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><polyline points=\"12 6 12 12 16 14\"></polyline></svg>\n            Nöbet Listesi\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(13, "\n                Nöbetçi tanımlıysa alarm ve acil/yüksek öncelikli talep bildirimleri ");
            not.AddMarkupContent(14, "<b>önce nöbetçiye</b>\n                gider: e-posta, acil işlerde ayrıca SMS. Tesis ve merkez adresleri kopya almayı sürdürür;\n                nöbet listesi bu adreslerin yerini almaz, önüne geçer.<br>\n                SMS gönderimi için kullanıcının telefon numarası ");
            not.AddMarkupContent(15, "<a href=\"users\">Kullanıcılar</a>\n                sayfasında kayıtlı olmalıdır.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "style", "display:flex; gap:8px;");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn btn-sm btn-secondary");
        // Yenile reruns the same load used at startup and is disabled while _yukleniyor is true.
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddAttribute(22, "disabled", _yukleniyor);
        builder.AddContent(23, "Yenile");
        builder.CloseElement();
        // Only managers see the add button. Duzenle(null) opens a fresh model with Id 0, which
        // Kaydet sends as a POST.
        if (Yonetebilir)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duzenle(null)));
            builder.AddMarkupContent(27, "Nöbet Ekle");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Şu an nöbette olanlar
        if (_suAn.Count > 0)
        {
            // Green card listing each entry of _suAn with name, username, facility and any e-mail
            // or phone.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "card");
            builder.AddAttribute(30, "style", "margin-bottom:16px; border-left:3px solid #16a34a;");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "style", "padding:14px 16px;");
            builder.AddMarkupContent(33, "<div style=\"font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;\">Şu an nöbette</div>");
            foreach (var b in _suAn)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "style", "margin-top:6px; font-size:.9rem;");
                builder.OpenElement(36, "b");
                builder.AddContent(37, b.AdSoyad);
                builder.CloseElement();
                builder.AddContent(38, " ");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "style", "color:var(--text-muted);");
                builder.AddContent(41, "(");
                builder.AddContent(42, b.Username);
                builder.AddContent(43, ")");
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n                    — ");
                builder.AddContent(45, b.TesisAdi);
                builder.AddMarkupContent(46, "\n                    ");
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "style", "color:var(--text-secondary); font-size:.8rem;");
                // A blank e-mail or phone adds nothing; otherwise a bullet separator is prefixed.
                // A person with only a phone shows just " • " and the number.
                builder.AddContent(49, string.IsNullOrWhiteSpace(b.Email) ? "" : " • " + b.Email);
                builder.AddMarkupContent(50, "\n                        ");
                builder.AddContent(51, string.IsNullOrWhiteSpace(b.Telefon) ? "" : " • " + b.Telefon);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!_yukleniyor)
        {
            // Shown only when loading has finished and the current list is empty. While loading,
            // neither card appears.
            builder.AddMarkupContent(52, "<div class=\"card\" style=\"margin-bottom:16px; border-left:3px solid #f59e0b;\"><div style=\"padding:14px 16px; font-size:.85rem; color:var(--warning-text);\">\n            Şu an nöbetçi tanımlı değil — bildirimler yalnızca tesis/merkez adreslerine gidiyor.\n        </div></div>");
        }

        // Nöbet tablosu
        if (_yukleniyor)
        {
            builder.AddMarkupContent(53, "<div class=\"spinner\"></div>");
        }
        else
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "card");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "card-header");
            builder.OpenElement(58, "h3");
            builder.AddAttribute(59, "class", "card-title");
            builder.AddMarkupContent(60, "Nöbetler (");
            builder.AddContent(61, _kayitlar.Count);
            builder.AddContent(62, ")");
            builder.CloseElement();
            builder.CloseElement();
            if (_kayitlar.Count == 0)
            {
                builder.AddMarkupContent(63, "<div style=\"padding:24px; color:var(--text-muted); font-size:.85rem;\">Nöbet kaydı yok.</div>");
            }
            else
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "style", "overflow-x:auto;");
                builder.OpenElement(66, "table");
                builder.AddAttribute(67, "class", "data-table");
                builder.AddMarkupContent(68, "<thead><tr><th>Nöbetçi</th><th>Tesis</th><th>Başlangıç</th><th>Bitiş</th><th>İletişim</th><th>Not</th><th></th></tr></thead>\n                    ");
                builder.OpenElement(69, "tbody");
                // One row per shift. Each row's Düzenle and Sil lambdas capture that row's own
                // record n.
                foreach (var n in _kayitlar)
                {
                    builder.OpenElement(70, "tr");
                    // Rows the server marks SuAn get a light green background and the "şu an"
                    // badge.
                    builder.AddAttribute(71, "style", n.SuAn ? "background:rgba(22,163,74,.08);" : "");

                    builder.OpenElement(72, "td");
                    builder.OpenElement(73, "b");
                    builder.AddContent(74, n.AdSoyad);
                    builder.CloseElement();
                    if (n.SuAn)
                    {
                        builder.AddMarkupContent(75, "<span class=\"badge badge-success\" style=\"margin-left:6px;\">şu an</span>");
                    }
                    builder.OpenElement(76, "div");
                    builder.AddAttribute(77, "style", "font-size:.74rem; color:var(--text-muted);");
                    builder.AddContent(78, n.Username);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(79, "\n                                ");

                    builder.OpenElement(80, "td");
                    builder.AddAttribute(81, "style", "font-size:.8rem;");
                    // A blank facility name shows as Merkez, the same label the form uses for a
                    // null FacilityId.
                    builder.AddContent(82, string.IsNullOrWhiteSpace(n.TesisAdi) ? "Merkez" : n.TesisAdi);
                    builder.CloseElement();
                    builder.AddMarkupContent(83, "\n                                ");

                    builder.OpenElement(84, "td");
                    builder.AddAttribute(85, "style", "font-size:.8rem;");
                    // StartAt and EndAt are DateTimeOffset values; ToLocalTime shifts them into
                    // the server process's zone before formatting.
                    builder.AddContent(86, n.StartAt.ToLocalTime().ToString(TarihBicimi));
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n                                ");

                    builder.OpenElement(88, "td");
                    builder.AddAttribute(89, "style", "font-size:.8rem;");
                    builder.AddContent(90, n.EndAt.ToLocalTime().ToString(TarihBicimi));
                    builder.CloseElement();
                    builder.AddMarkupContent(91, "\n                                ");

                    builder.OpenElement(92, "td");
                    builder.AddAttribute(93, "style", "font-size:.76rem;");
                    // BildirimGidemez comes from the server. When set, the contact cell shows a
                    // red warning instead of e-mail and phone.
                    if (n.BildirimGidemez)
                    {
                        builder.AddMarkupContent(94, "<span style=\"color:var(--danger-text);\">e-posta/telefon yok</span>");
                    }
                    else
                    {
                        builder.AddContent(95, n.Eposta);
                        if (!string.IsNullOrWhiteSpace(n.Telefon))
                        {
                            builder.OpenElement(96, "div");
                            builder.AddAttribute(97, "style", "color:var(--text-muted);");
                            builder.AddContent(98, n.Telefon);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(99, "\n                                ");

                    builder.OpenElement(100, "td");
                    builder.AddAttribute(101, "style", "font-size:.78rem;");
                    builder.AddContent(102, n.Note);
                    builder.CloseElement();
                    builder.AddMarkupContent(103, "\n                                ");

                    builder.OpenElement(104, "td");
                    builder.AddAttribute(105, "style", "text-align:right; white-space:nowrap;");
                    // Edit and delete appear only for managers. Sil only stores the row in
                    // _silinecek, which opens the confirmation dialog at the next render.
                    if (Yonetebilir)
                    {
                        builder.OpenElement(106, "button");
                        builder.AddAttribute(107, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duzenle(n)));
                        builder.AddMarkupContent(109, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(110, "\n                                        ");
                        builder.OpenElement(111, "button");
                        builder.AddAttribute(112, "class", "btn btn-sm btn-danger");
                        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = n; }));
                        builder.AddContent(114, "Sil");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Ekleme/düzenleme penceresi
        if (_formAcik)
        {
            // Add/edit modal. The title switches on _form.Id, where 0 means a new shift.
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "modal-overlay");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "modal-content");
            builder.AddAttribute(119, "style", "max-width:520px;");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "modal-title");
            builder.AddContent(122, _form.Id == 0 ? "Nöbet Ekle" : "Nöbet Düzenle");
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n\n            ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "form-group");
            builder.AddMarkupContent(126, "<label class=\"form-label\">Nöbetçi *</label>\n                ");
            builder.OpenElement(127, "select");
            builder.AddAttribute(128, "class", "form-input");
            builder.AddAttribute(129, "style", "width:100%;");
            // These three calls reproduce @bind. The value comes from FormModel, onchange writes
            // it back, and SetUpdatesAttributeName marks value as changed by user input.
            builder.AddAttribute(130, "value", BindConverter.FormatValue(_form.Username));
            builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, deger => _form.Username = deger, _form.Username));
            builder.SetUpdatesAttributeName("value");
            // The placeholder option keeps Username blank when left selected, which Kaydet rejects
            // before any request.
            builder.OpenElement(132, "option");
            builder.AddAttribute(133, "value");
            builder.AddMarkupContent(134, "Seçin...");
            builder.CloseElement();
            // Users without a phone are labelled in the option text, since the page note says SMS
            // needs a stored number.
            foreach (var k in _kullanicilar)
            {
                builder.OpenElement(135, "option");
                builder.AddAttribute(136, "value", k.Username);
                builder.AddContent(137, k.DisplayName);
                builder.AddContent(138, " (");
                builder.AddContent(139, k.Username);
                builder.AddContent(140, ")");
                builder.AddContent(141, string.IsNullOrWhiteSpace(k.Phone) ? " — telefon yok" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n\n            ");

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "style", "display:grid; grid-template-columns:1fr 1fr; gap:12px;");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "form-group");
            builder.AddMarkupContent(147, "<label class=\"form-label\">Başlangıç *</label>\n                    ");
            builder.OpenElement(148, "input");
            builder.AddAttribute(149, "class", "form-input");
            builder.AddAttribute(150, "style", "width:100%;");
            // Bound to StartAt. A new shift starts at DateTime's default (year 1, midnight) until
            // the user or a quick button sets it.
            builder.AddAttribute(151, "type", "datetime-local");
            builder.AddAttribute(152, "value", BindConverter.FormatValue(_form.StartAt, GirdiTarihBicimi, CultureInfo.InvariantCulture));
            builder.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, deger => _form.StartAt = deger, _form.StartAt, GirdiTarihBicimi, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                ");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "form-group");
            builder.AddMarkupContent(157, "<label class=\"form-label\">Bitiş *</label>\n                    ");
            builder.OpenElement(158, "input");
            builder.AddAttribute(159, "class", "form-input");
            builder.AddAttribute(160, "style", "width:100%;");
            builder.AddAttribute(161, "type", "datetime-local");
            builder.AddAttribute(162, "value", BindConverter.FormatValue(_form.EndAt, GirdiTarihBicimi, CultureInfo.InvariantCulture));
            builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, deger => _form.EndAt = deger, _form.EndAt, GirdiTarihBicimi, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n\n            ");

            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "form-group");
            builder.AddMarkupContent(167, "<label class=\"form-label\">Tesis</label>\n                ");
            builder.OpenElement(168, "select");
            builder.AddAttribute(169, "class", "form-input");
            builder.AddAttribute(170, "style", "width:100%;");
            // The facility id is bound as a string. The empty Merkez option gives an empty string,
            // which Kaydet maps to a null FacilityId.
            builder.AddAttribute(171, "value", BindConverter.FormatValue(_form.FacilityIdStr));
            builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, deger => _form.FacilityIdStr = deger, _form.FacilityIdStr));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(173, "option");
            builder.AddAttribute(174, "value");
            builder.AddMarkupContent(175, "Merkez (tüm tesisler)");
            builder.CloseElement();
            foreach (var t in _tesisler)
            {
                builder.OpenElement(176, "option");
                // The option value is the numeric Id as text; Kaydet turns it back with int.Parse.
                builder.AddAttribute(177, "value", t.Id);
                builder.AddContent(178, t.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(179, "\n                ");
            builder.AddMarkupContent(180, "<div style=\"font-size:.74rem; color:var(--text-muted); margin-top:4px;\">\n                    Tesis seçilirse yalnızca o tesisin makinelerinden gelen bildirimler yönlendirilir.\n                </div>");
            builder.CloseElement();
            builder.AddMarkupContent(181, "\n\n            ");

            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "form-group");
            builder.AddMarkupContent(184, "<label class=\"form-label\">Not</label>\n                ");
            builder.OpenElement(185, "input");
            builder.AddAttribute(186, "class", "form-input");
            builder.AddAttribute(187, "style", "width:100%;");
            builder.AddAttribute(188, "placeholder", "Hafta sonu nöbeti");
            builder.AddAttribute(189, "value", BindConverter.FormatValue(_form.Note));
            builder.AddAttribute(190, "onchange", EventCallback.Factory.CreateBinder(this, deger => _form.Note = deger, _form.Note));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n\n            ");

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "style", "display:flex; gap:8px; flex-wrap:wrap; margin-bottom:8px;");
            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "class", "btn btn-sm btn-secondary");
            // The quick buttons overwrite both times through HizliAyarla and leave the other
            // fields untouched.
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HizliAyarla(1)));
            builder.AddMarkupContent(197, "Bu akşam (17:00-08:00)");
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n                ");
            builder.OpenElement(199, "button");
            builder.AddAttribute(200, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HizliAyarla(7)));
            builder.AddContent(202, "Bu hafta");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n\n            ");

            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "modal-actions");
            builder.OpenElement(206, "button");
            builder.AddAttribute(207, "class", "btn btn-secondary");
            // Vazgeç only hides the modal; _form keeps the edits until Duzenle replaces it.
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _formAcik = false; }));
            builder.AddMarkupContent(209, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(210, "\n                ");
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "btn btn-primary");
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
            builder.AddAttribute(214, "disabled", _kaydediliyor);
            builder.AddContent(215, "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Silme onayı
        if (_silinecek != null)
        {
            // Shown whenever _silinecek is set. It names the person and the shift's local start
            // time.
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "modal-overlay");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "modal-content");
            builder.AddAttribute(220, "style", "max-width:420px;");
            builder.AddMarkupContent(221, "<div class=\"modal-title\">Nöbeti sil</div>\n            ");
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "style", "font-size:.85rem; color:var(--text-secondary);");
            builder.OpenElement(224, "b");
            builder.AddContent(225, _silinecek.AdSoyad);
            builder.CloseElement();
            builder.AddMarkupContent(226, " — ");
            builder.AddContent(227, _silinecek.StartAt.ToLocalTime().ToString(TarihBicimi));
            builder.AddMarkupContent(228, "\n                nöbeti silinecek.\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(229, "\n            ");
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "modal-actions");
            builder.OpenElement(232, "button");
            builder.AddAttribute(233, "class", "btn btn-secondary");
            // Cancel clears _silinecek, closing the dialog without a request.
            builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = null; }));
            builder.AddMarkupContent(235, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(236, "\n                ");
            builder.OpenElement(237, "button");
            builder.AddAttribute(238, "class", "btn btn-danger");
            builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sil));
            builder.AddContent(240, "Sil");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs once at initialization. Blazor renders when the awaited requests yield, so the first
    /// screen shows the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// Awaits all shifts, then the current duty list, then (if still empty) the users for managers
    /// and the facilities. The first two share the outer try: a failure there skips the rest and
    /// shows a translated error. Failures of the last two are swallowed and only leave their
    /// dropdowns empty. A null JSON body becomes an empty list, and the finally block always clears
    /// the loading flag.
    /// </summary>
    private async Task Yukle()
    {
        // Set first so a Yenile-triggered render shows the spinner and disables the button while
        // requests run.
        _yukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            _kayitlar = await http.GetFromJsonAsync<List<NobetDto>>("api/Nobet") ?? new();
            _suAn     = await http.GetFromJsonAsync<List<SuAnDto>>("api/Nobet/su-an") ?? new();
            // For non-managers the user list stays empty. Only managers can open the form that
            // uses it.
            if (_kullanicilar.Count == 0 && Yonetebilir)
            {
                try { _kullanicilar = await http.GetFromJsonAsync<List<KullaniciDto>>("api/Users") ?? new(); }
                catch { /* liste yoksa yalnız form boşalır */ }
            }
            if (_tesisler.Count == 0)
            {
                try { _tesisler = await http.GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? new(); }
                catch { /* tesis listesi yoksa form yalnız merkez seçeneğini gösterir */ }
            }
        }
        catch (Exception ex)
        {
            // HataCevirici.Turkce builds the message from the exception. Lists not yet replaced
            // keep their previous contents.
            Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
        finally
        {
            _yukleniyor = false;
        }
    }

    /// <summary>
    /// Opens the modal. null gives a blank model (Id 0, default times, no facility); a row is
    /// copied instead. Stored offsets go to the local zone and .DateTime drops the offset, leaving
    /// wall-clock time for the inputs. For example, 14:00+00:00 on a +03:00 server shows 17:00. A
    /// null FacilityId becomes the empty string that selects Merkez.
    /// </summary>
    private void Duzenle(NobetDto? n)
    {
        _form = n is null
            ? new FormModel()
            : new FormModel
            {
                Id = n.Id,
                Username = n.Username,
                StartAt = n.StartAt.ToLocalTime().DateTime,
                EndAt = n.EndAt.ToLocalTime().DateTime,
                FacilityIdStr = n.FacilityId?.ToString() ?? "",
                Note = n.Note
            };
        _formAcik = true;
    }

    // gün == 1: bu akşam 17:00'den yarın 08:00'e; diğer değerler: bugün 08:00'den
    // gün kadar sonraki 08:00'e.
    private void HizliAyarla(int gun)
    {
        // gun == 1 gives a 15-hour span, from 17:00 today to 08:00 tomorrow. Both bounds come from
        // today's date, even if the current time is later than 17:00.
        if (gun == 1)
        {
            _form.StartAt = DateTime.Now.Date.AddHours(17);
            _form.EndAt = DateTime.Now.Date.AddDays(1).AddHours(8);
            return;
        }
        // Any gun other than 1 takes this path. For 7 the span runs from 08:00 today to 08:00
        // seven days later, 168 hours. A value of 0 gives start equal to end.
        _form.StartAt = DateTime.Now.Date.AddHours(8);
        _form.EndAt = DateTime.Now.Date.AddDays(gun).AddHours(8);
    }

    /// <summary>
    /// Checks only that a duty person is chosen, then sends a POST for Id 0 or a PUT to
    /// api/Nobet/{Id} otherwise. On success it closes the modal and reloads. On any exception the
    /// modal stays open with the input and the error is shown. The finally block re-enables the
    /// save button in both cases.
    /// </summary>
    private async Task Kaydet()
    {
        // This return comes before _kaydediliyor is set, so the save button never changes state
        // here.
        if (string.IsNullOrWhiteSpace(_form.Username))
        {
            Bildirim.Hata("Nöbetçi seçin.");
            return;
        }

        _kaydediliyor = true;
        try
        {
            // An anonymous object whose property names form the JSON body. Each wall-clock time
            // gets the offset the local zone has at that instant, so a daylight-saving change
            // between start and end gives the two bounds different offsets. For example, 17:00
            // entered at +03:00 is sent as 17:00+03:00. A non-numeric facility string makes
            // int.Parse throw into the catch below.
            var istek = new
            {
                Username     = _form.Username,
                StartAt      = new DateTimeOffset(_form.StartAt, TimeZoneInfo.Local.GetUtcOffset(_form.StartAt)),
                EndAt        = new DateTimeOffset(_form.EndAt,   TimeZoneInfo.Local.GetUtcOffset(_form.EndAt)),
                FacilityId   = string.IsNullOrEmpty(_form.FacilityIdStr) ? (int?)null : int.Parse(_form.FacilityIdStr),
                Note         = _form.Note
            };

            var http = ApiClient.Create();
            // Id 0 marks a form opened with Duzenle(null); an edited row keeps its server Id.
            if (_form.Id == 0)
                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/Nobet", istek));
            else
                await ApiYanit.Dogrula(http.PutAsJsonAsync($"api/Nobet/{_form.Id}", istek));

            Bildirim.Basari("Nöbet kaydedildi.");
            _formAcik = false;
            // The reload also refreshes the current-duty card, since the saved shift may cover the
            // present moment.
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
        finally
        {
            _kaydediliyor = false;
        }
    }

    /// <summary>
    /// Takes the pending row and clears _silinecek before awaiting, so the dialog is gone at the
    /// next render and a repeated click finds null and returns. It deletes by Id, then reloads. On
    /// failure the error is shown and the row stays in the list, because no reload happens.
    /// </summary>
    private async Task Sil()
    {
        var hedef = _silinecek;
        _silinecek = null;
        if (hedef is null) return;

        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Nobet/{hedef.Id}"));
            Bildirim.Basari("Nöbet silindi.");
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// One item from api/Nobet. GetFromJsonAsync without options uses web defaults, so JSON names
    /// match these properties case-insensitively. SuAn and BildirimGidemez come from the server and
    /// drive the row highlight and the contact warning.
    /// </summary>
    private sealed class NobetDto
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string AdSoyad { get; set; } = "";
        public string Eposta { get; set; } = "";
        public string Telefon { get; set; } = "";
        public DateTimeOffset StartAt { get; set; }
        public DateTimeOffset EndAt { get; set; }
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public string Note { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public bool SuAn { get; set; }
        public bool BildirimGidemez { get; set; }
    }

    /// <summary>
    /// One item from api/Nobet/su-an. Its e-mail field is Email while NobetDto uses Eposta, so each
    /// must match its own endpoint's JSON.
    /// </summary>
    private sealed class SuAnDto
    {
        public string Username { get; set; } = "";
        public string AdSoyad { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string TesisAdi { get; set; } = "";
    }

    /// <summary>
    /// One item from api/Users. The dropdown reads Username, DisplayName and Phone.
    /// </summary>
    private sealed class KullaniciDto
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Phone { get; set; } = "";
    }

    /// <summary>
    /// One item from api/Facility. Id becomes the option value and Name its label.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Editable modal state. Id 0 means a new shift, the times are zone-less wall-clock values, and
    /// the facility is text so the empty string can stand for Merkez.
    /// </summary>
    private sealed class FormModel
    {
        public int Id { get; set; }
        public string? Username { get; set; }
        public DateTime StartAt { get; set; }
        public DateTime EndAt { get; set; }
        public string? FacilityIdStr { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Applied to the page as [Nobet.SunucuModu]. It reports InteractiveServer, which keeps the
    /// page on a server circuit so its event handlers run.
    /// </summary>
    private sealed class SunucuModuAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
