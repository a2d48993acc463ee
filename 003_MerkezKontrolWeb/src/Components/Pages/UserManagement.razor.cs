/*
 * Renders and drives the /users admin page in interactive server mode. It shows a filterable user
 * table with summary counts, a modal form for creating local users or editing any user's roles,
 * facility scope and contact fields, an Active Directory search-and-import modal, confirmation
 * dialogs for deletion and two-factor reset, and an AD group → role mapping table with its own
 * form. OnInitializedAsync loads users, roles, facilities and the legacy-scope notice through
 * LoadData, then the mappings through AdGruplariniYukle. Handlers mutate private fields that
 * BuildRenderTree reads, and after each server call they reload the affected lists. The
 * users.view, users.manage and roles.manage permissions decide what is drawn and loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Kullanıcı yönetimi sayfası: yerel ve AD kullanıcıları, roller, tesis kapsamı ve
/// AD grubu → rol eşlemeleri.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/users")]
[UserManagement.EtkilesimliSunucuModu]
public class UserManagement : ComponentBase
{
    /// <summary>
    /// Its HasPermission answers gate three things: what BuildRenderTree draws, whether
    /// OnInitializedAsync loads anything, and whether the AD mapping section is fetched at all.
    /// </summary>
    [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// No HttpClient is kept in a field; each handler calls Create before its requests, and every
    /// request here uses relative "api/..." paths.
    /// </summary>
    [Inject] private MerkezKontrol.Web.Services.ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Holds the full list from the last LoadData. The table filters it through FilteredUsers. The
    /// stat cards count the unfiltered list. The AD modal compares usernames against it to mark
    /// results that are already present.
    /// </summary>
    private List<UserDto> _users = new();
    /// <summary>
    /// Feeds two places: the role toggles in the user form and the options of the role select in
    /// the mapping form. It is replaced on every LoadData.
    /// </summary>
    private List<RoleDto> _roles = new();
    /// <summary>
    /// Bound with oninput, so each keystroke updates it and the next render re-filters the table.
    /// </summary>
    private string _searchTerm = "";
    /// <summary>
    /// Cleared when the AD modal opens. It is also bound with oninput, so an Enter keydown sees the
    /// text typed so far. SearchAd ignores it below two characters.
    /// </summary>
    private string _adQuery = "";
    /// <summary>
    /// While true, the AD search modal is rendered. Its × button sets it back to false and does not
    /// clear _adResults.
    /// </summary>
    private bool _showAdModal;

    /// <summary>
    /// Facilities read from api/Facility, stored in the GroupRef shape (Id and Name). They drive
    /// the scope toggles in the user form and the multi-select in the mapping form. If that request
    /// throws, LoadData leaves this list empty and the user form shows the "no facilities" hint.
    /// </summary>
    private List<GroupRef> _facilities = new();

    /// <summary>
    /// Önceki (cihaz grubu) sürümden kalan ve artık UYGULANMAYAN kapsam kaydı sayısı.
    /// 0 ise uyarı çıkmaz.
    /// </summary>
    private int _eskiKapsamSayisi;

    /// <summary>
    /// Sayfa üstündeki tek mesaj kutusu (başarı/hata). Boş ise çıkmaz; kullanıcı "Kapat" ile gizleyebilir.
    /// </summary>
    private string _pageMessage = "";

    /// <summary>
    /// Usernames from the legacy-scope response, joined with ", " inside the warning banner. It is
    /// only shown while _eskiKapsamSayisi is above zero.
    /// </summary>
    private List<string> _eskiKapsamKullanicilari = new();

    // Form
    private bool _showForm;
    /// <summary>
    /// Zero means the form creates a new user; a positive value is the id being edited. It chooses
    /// the modal title, disables the username box, shows the active checkbox and password hint, and
    /// selects PUT versus POST in SaveUser.
    /// </summary>
    private int _editUserId;
    /// <summary>
    /// Sent only in the create POST; the input is disabled while editing because the PUT body
    /// carries no username.
    /// </summary>
    private string _formUsername = "";
    private string _formDisplayName = "";

    /// <summary>Erişim kapsamı: boş ise sınırsız.</summary>
    private HashSet<int> _formGroupIds = new();

    /// <summary>
    /// Sent as-is in both the create and the update body. An empty value is sent as an empty
    /// string, not omitted.
    /// </summary>
    private string _formEmail = "";
    private string _formPhone = "";
    /// <summary>
    /// Sent as Password on create and as NewPassword on update, and always reset to empty when the
    /// form opens. The input is not rendered for AD users, so for them it stays empty.
    /// </summary>
    private string _formPassword = "";
    /// <summary>
    /// Only rendered as a checkbox, and only sent to the server, when editing. A new user's active
    /// state is left to the server.
    /// </summary>
    private bool _formIsActive = true;
    /// <summary>
    /// Copied from the user on edit and forced to false by ShowAddLocal, so the form can only
    /// create local users. When true it hides the password input.
    /// </summary>
    private bool _formIsAd;
    /// <summary>
    /// A set, so toggling the same role twice never yields duplicates. It is converted to a list
    /// for the request body.
    /// </summary>
    private HashSet<int> _formRoleIds = new();
    /// <summary>
    /// Shown in the form footer. It is cleared when the form opens and at the start of each
    /// SaveUser, and it is separate from the page banner.
    /// </summary>
    private string _formError = "";

    /// <summary>
    /// True while the AD contact-fill request runs. It disables that button and swaps its label to
    /// a progress text.
    /// </summary>
    private bool _adTamamlaniyor;

    /// <summary>
    /// Re-evaluated on every access. BuildRenderTree reads it twice per render, once for the rows
    /// and once for the empty-row check, so both see the same term.
    /// </summary>
    private IEnumerable<UserDto> FilteredUsers
    {
        get
        {
            // An empty or whitespace-only term returns the whole list. Otherwise a user is kept
            // when the shared Icerir check passes on any of username, display name or email; one
            // matching field is enough.
            if (!string.IsNullOrWhiteSpace(_searchTerm))
                return _users.Where(u =>
                    (MerkezKontrol.Shared.AramaMetni.Icerir(u.Username, _searchTerm)) ||
                    (MerkezKontrol.Shared.AramaMetni.Icerir(u.DisplayName, _searchTerm)) ||
                    (MerkezKontrol.Shared.AramaMetni.Icerir(u.Email, _searchTerm)));
            return _users;
        }
    }

    /// <summary>
    /// Builds the page directly with RenderTreeBuilder. The sequence numbers are fixed per call
    /// site so the diff can pair frames between renders, and they must stay unique and constant
    /// when code is moved. Section order: title, permission gate, message banner, legacy warning,
    /// header actions, stats, user table, mapping card, then the mapping, delete, 2FA, AD and user
    /// modals, and finally the style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The PageTitle component sets the browser tab title. Its child content is two text parts
        // joined in the tab.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, "Kullanıcı Yönetimi - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without users.view only the title and a notice are drawn. OnInitializedAsync checks the
        // same permission and loads nothing, so the lists stay empty for such users.
        if (!Auth.HasPermission("users.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa mesajı
        if (!string.IsNullOrEmpty(_pageMessage))
        {
            // One banner serves both success and error texts from every handler. It always uses
            // the red styling, whatever the message means.
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "margin:0 0 12px; padding:10px 14px; border-radius:8px; background:rgba(239,68,68,.12); border:1px solid rgba(239,68,68,.35); color:var(--danger-text); font-size:.85rem;");
            builder.AddContent(7, _pageMessage);
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(11, "style", "float:right; font-size:.7rem; padding:2px 8px;");
            // Clearing the field is enough to hide the banner, because an EventCallback re-renders
            // the component after it runs.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pageMessage = string.Empty; }));
            builder.AddContent(13, "Kapat");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Eski kapsam uyarısı
        if (_eskiKapsamSayisi > 0)
        {
            // Appears only when LoadData found legacy records and no facilities (see the condition
            // there). The count and usernames come straight from that response.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "margin:0 0 16px; padding:14px 16px; border-radius:10px; border:1px solid #dc2626; background:rgba(220,38,38,.08); color:var(--text-primary); font-size:.85rem; line-height:1.6;");
            builder.OpenElement(16, "b");
            builder.AddAttribute(17, "style", "color:var(--danger-text);");
            builder.AddContent(18, "Dikkat: ");
            builder.AddContent(19, _eskiKapsamSayisi);
            builder.AddMarkupContent(20, " eski kapsam kaydı artık uygulanmıyor.");
            builder.CloseElement();
            builder.AddMarkupContent(21, "<br> Erişim kapsamı eskiden <i>cihaz grupları</i> ile veriliyordu; artık <b>tesis</b> üzerinden yürüyor. Aşağıdaki kullanıcılar şu anda <b>tüm bilgisayarları görüyor</b>: ");
            builder.OpenElement(22, "b");
            // Lists the affected usernames comma-separated. For example, a list holding "a" and
            // "b" shows as "a, b".
            builder.AddContent(23, string.Join(", ", _eskiKapsamKullanicilari));
            builder.CloseElement();
            builder.AddMarkupContent(24, ".<br> <a href=\"/tesisler\" style=\"color:var(--accent-text);\">Tesisler</a> sayfasından tesisleri tanımlayıp bu kullanıcıların kapsamını yeniden verin. ");
            builder.CloseElement();
        }

        // Başlık ve eylemler
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "me-page-header");
        builder.OpenElement(27, "div");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "me-page-title");
        builder.AddMarkupContent(30, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"></path><circle cx=\"12\" cy=\"7\" r=\"4\"></circle></svg> Kullanıcı Yönetimi ");
        builder.OpenComponent<SayfaNotu>(31);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(33, " Panel kullanıcıları. Yerel kullanıcı ekleyebilir ya da etki alanından kullanıcı alabilirsiniz; etki alanı kullanıcıları AD parolasıyla girer.<br> Kullanıcının hangi bilgisayarları göreceği atanan <b>tesislerle</b>, ne yapabileceği <b>rollerle</b> belirlenir; tesis atanmamış kullanıcı bütün bilgisayarları görür. <b>AD Grubu → Rol Eşlemesi</b>, bir AD grubundaki kullanıcılara girişte rolü kendiliğinden verir. ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The three action buttons need users.manage. Users who only have users.view see the table
        // but cannot open any form.
        if (Auth.HasPermission("users.manage"))
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "style", "display:flex; gap:8px;");

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "btn btn-secondary btn-sm");
            // Resetting the query and setting results to null makes the modal open on its initial
            // hint rather than on a previous search.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _showAdModal = true;
                _adQuery = string.Empty;
                _adResults = null;
            }));
            builder.AddMarkupContent(39, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle><path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg> Active Directory'den Ekle ");
            builder.CloseElement();
            builder.AddMarkupContent(40, " ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn btn-secondary btn-sm");
            // The method group is wrapped as an EventCallback, and Blazor awaits the returned Task
            // before re-rendering. The disabled flag keeps a second click from starting another
            // fill while one is pending.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdBilgileriniTamamla));
            builder.AddAttribute(44, "disabled", _adTamamlaniyor);
            builder.AddAttribute(45, "title", "AD'den eklenmiş kullanıcıların BOŞ e-posta ve telefon alanlarını dizinden doldurur. Dolu alanlara dokunulmaz.");
            builder.AddContent(46, _adTamamlaniyor ? "Sorgulanıyor..." : "AD'den E-posta/Telefon Tamamla");
            builder.CloseElement();
            builder.AddMarkupContent(47, " ");

            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn btn-primary btn-sm");
            // Opens the empty create form. ShowAddLocal resets every form field, so nothing from
            // an earlier edit leaks in.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddLocal));
            builder.AddMarkupContent(51, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M12 5v14M5 12h14\"></path></svg> Yerel Kullanıcı Ekle ");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");

        // Özet sayılar
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "me-mini-stats");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "me-mini-stat");
        builder.AddMarkupContent(57, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(59,130,246,.1); color:var(--accent-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"></path><circle cx=\"12\" cy=\"7\" r=\"4\"></circle></svg></div> ");
        builder.OpenElement(58, "div");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "me-mini-stat-value");
        // The three stat values count the whole _users list. They ignore the search filter, so
        // typing in the search box does not change them.
        builder.AddContent(61, _users.Count);
        builder.CloseElement();
        builder.AddMarkupContent(62, " <div class=\"me-mini-stat-label\">Toplam Kullanıcı</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, " ");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "me-mini-stat");
        builder.AddMarkupContent(66, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(16,185,129,.1); color:var(--success-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path><polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div> ");
        builder.OpenElement(67, "div");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "me-mini-stat-value");
        // The active count is computed with a LINQ pass on every render.
        builder.AddContent(70, _users.Count(u => u.IsActive));
        builder.CloseElement();
        builder.AddMarkupContent(71, " <div class=\"me-mini-stat-label\">Aktif</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, " ");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "me-mini-stat");
        builder.AddMarkupContent(75, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(139,92,246,.1); color:var(--purple-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle><path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg></div> ");
        builder.OpenElement(76, "div");
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "me-mini-stat-value");
        // Users flagged IsAdUser; local users are the total minus this figure.
        builder.AddContent(79, _users.Count(u => u.IsAdUser));
        builder.CloseElement();
        builder.AddMarkupContent(80, " <div class=\"me-mini-stat-label\">AD Kullanıcısı</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(81, " ");

        // Kullanıcı tablosu
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "me-section");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "me-section-header");
        builder.AddMarkupContent(86, "<span>Kullanıcılar</span> ");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "text");
        builder.AddAttribute(89, "placeholder", "Kullanıcı ara...");
        builder.AddAttribute(90, "class", "form-input liste-arama");
        // Value, oninput binder and SetUpdatesAttributeName together form a two-way binding. The
        // renderer then treats "value" as updated by the browser, so it does not overwrite the
        // text while the user types.
        builder.AddAttribute(91, "value", BindConverter.FormatValue(_searchTerm));
        builder.AddAttribute(92, "oninput", EventCallback.Factory.CreateBinder(this, deger => { _searchTerm = deger; }, _searchTerm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, " ");

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "me-section-body");
        builder.AddAttribute(96, "style", "padding:0;");
        builder.OpenElement(97, "table");
        builder.AddAttribute(98, "class", "data-table");
        builder.OpenElement(99, "thead");
        builder.OpenElement(100, "tr");
        builder.AddMarkupContent(101, "<th style=\"width:40px;\"></th> <th>Kullanıcı Adı</th> <th>Ad Soyad</th> <th>E-posta</th> <th>Telefon</th> <th>Tip</th> <th>Roller</th> <th>Kapsam</th> <th>Durum</th> <th>Son Giriş</th>");
        // The extra action header only appears with users.manage. The empty-state row below picks
        // 11 or 10 columns to match.
        if (Auth.HasPermission("users.manage"))
        {
            builder.AddMarkupContent(102, "<th style=\"width:120px;\">İşlem</th>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(103, " ");

        builder.OpenElement(104, "tbody");
        // Each iteration has its own u, so the Edit, 2FA and Delete lambdas in a row act on that
        // row's user.
        foreach (var u in FilteredUsers)
        {
            builder.OpenElement(105, "tr");

            builder.OpenElement(106, "td");
            builder.OpenElement(107, "div");
            // Active users get a blue circle and inactive ones grey, so status is visible before
            // the status column.
            builder.AddAttribute(108, "style", "width:32px; height:32px; border-radius:50%; background:" + (u.IsActive ? "rgba(59,130,246,.15)" : "rgba(107,114,128,.15)") + "; display:flex; align-items:center; justify-content:center; font-size:.75rem; font-weight:600; color:" + (u.IsActive ? "var(--accent-text)" : "var(--text-muted)") + ";");
            // Shows the first character of the display name, upper-cased; an empty or null name
            // shows "?".
            builder.AddContent(109, string.IsNullOrEmpty(u.DisplayName) ? "?" : u.DisplayName[0].ToString().ToUpper());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(110, " ");

            builder.OpenElement(111, "td");
            builder.AddAttribute(112, "style", "font-weight:500;");
            builder.AddContent(113, u.Username);
            builder.CloseElement();
            builder.AddMarkupContent(114, " ");

            builder.OpenElement(115, "td");
            builder.AddContent(116, u.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(117, " ");

            builder.OpenElement(118, "td");
            builder.AddAttribute(119, "style", "font-size:.8rem; color:var(--text-secondary);");
            // An empty email shows a dash so the cell never looks broken. The phone cell below
            // does the same.
            builder.AddContent(120, string.IsNullOrEmpty(u.Email) ? "—" : u.Email);
            builder.CloseElement();
            builder.AddMarkupContent(121, " ");

            builder.OpenElement(122, "td");
            builder.AddAttribute(123, "style", "font-size:.8rem; color:var(--text-secondary);");
            builder.AddContent(124, string.IsNullOrEmpty(u.Phone) ? "—" : u.Phone);
            builder.CloseElement();
            builder.AddMarkupContent(125, " ");

            builder.OpenElement(126, "td");
            builder.OpenElement(127, "span");
            builder.AddAttribute(128, "class", "badge " + (u.IsAdUser ? "badge-primary" : "badge-secondary"));
            builder.AddAttribute(129, "style", "font-size:.7rem;");
            builder.AddContent(130, u.IsAdUser ? "Active Directory" : "Yerel");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, " ");

            builder.OpenElement(132, "td");
            // One purple badge per role. When the user has none, a dash is drawn instead.
            foreach (var rol in u.Roles)
            {
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "badge");
                builder.AddAttribute(135, "style", "font-size:.7rem; background:rgba(139,92,246,.15); color:var(--purple-text); margin-right:4px;");
                builder.AddContent(136, rol.Name);
                builder.CloseElement();
            }
            if (u.Roles.Count == 0)
            {
                builder.AddMarkupContent(137, "<span style=\"color:var(--text-secondary); font-size:.8rem;\">—</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(138, " ");

            builder.OpenElement(139, "td");
            // An empty facility list is shown as "Sınırsız", matching the form text that a user
            // with no facility sees every computer.
            if (u.Facilities.Count == 0)
            {
                builder.AddMarkupContent(140, "<span class=\"badge badge-secondary\" style=\"font-size:.7rem;\" title=\"Tüm bilgisayarlara erişir\">Sınırsız</span>");
            }
            else
            {
                foreach (var tesis in u.Facilities)
                {
                    builder.OpenElement(141, "span");
                    builder.AddAttribute(142, "class", "badge");
                    builder.AddAttribute(143, "style", "font-size:.7rem; background:rgba(245,158,11,.15); color:var(--warning-text); margin-right:4px;");
                    builder.AddContent(144, tesis.Name);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(145, " ");

            builder.OpenElement(146, "td");
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "badge " + (u.IsActive ? "badge-success" : "badge-danger"));
            builder.AddAttribute(149, "style", "font-size:.7rem;");
            builder.AddContent(150, u.IsActive ? "Aktif" : "Pasif");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(151, " ");

            builder.OpenElement(152, "td");
            builder.AddAttribute(153, "style", "font-size:.8rem; color:var(--text-secondary);");
            // A null LastLoginAt shows a dash. Otherwise it is converted with ToLocalTime, which
            // runs in the server process in this render mode, and printed as day.month.year
            // hours:minutes.
            builder.AddContent(154, u.LastLoginAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—");
            builder.CloseElement();

            if (Auth.HasPermission("users.manage"))
            {
                builder.OpenElement(155, "td");
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "style", "display:flex; gap:4px;");

                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(160, "style", "font-size:.7rem; padding:3px 8px;");
                // EditUser copies the row into the form fields and opens the modal.
                builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditUser(u); }));
                builder.AddContent(162, "Düzenle");
                builder.CloseElement();
                builder.AddMarkupContent(163, " ");

                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(166, "style", "font-size:.7rem; padding:3px 8px;");
                builder.AddAttribute(167, "title", "İki adımlı doğrulamayı sıfırla (telefon kaybı/değişimi)");
                // Only stores the user. The non-null field makes the 2FA confirmation modal
                // render, and the reset request is sent only after confirmation.
                builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ikiAdimliSifirlanacak = u; }));
                builder.AddContent(169, "2FA sıfırla");
                builder.CloseElement();

                // The delete button is hidden only when the username is exactly "admin"; the
                // comparison is ordinal and case-sensitive.
                if (u.Username != "admin")
                {
                    builder.OpenElement(170, "button");
                    builder.AddAttribute(171, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(172, "style", "font-size:.7rem; padding:3px 8px;");
                    // DeleteUser returns a Task, which the EventCallback awaits before
                    // re-rendering.
                    builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUser(u)));
                    builder.AddContent(174, "Sil");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        // FilteredUsers is enumerated again here, so an empty filter result or an empty list
        // yields one full-width message row instead of an empty body.
        if (!FilteredUsers.Any())
        {
            var sutunSayisi = Auth.HasPermission("users.manage") ? 11 : 10;
            builder.AddMarkupContent(175, $"<tr><td colspan=\"{sutunSayisi}\" style=\"text-align:center; padding:30px; color:var(--text-secondary);\">Kullanıcı bulunamadı.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // AD grubu → rol eşlemesi
        if (Auth.HasPermission("users.manage") && Auth.HasPermission("roles.manage"))
        {
            // The mapping card needs both users.manage and roles.manage, the same pair
            // AdGruplariniYukle checks before fetching. Without it _adGruplari stays empty.
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "card");
            builder.AddAttribute(178, "style", "margin-top:16px;");

            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "card-header");
            builder.AddAttribute(181, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.AddMarkupContent(182, "<h3 class=\"card-title\">AD Grubu → Rol Eşlemesi</h3> ");
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "style", "display:flex; gap:8px;");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "class", "btn btn-sm btn-secondary");
            // Reloads the mappings and stays disabled while a load is in progress.
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdGruplariniYukle));
            builder.AddAttribute(188, "disabled", _adGrupYukleniyor);
            builder.AddContent(189, "Yenile");
            builder.CloseElement();
            builder.AddMarkupContent(190, " ");
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "class", "btn btn-sm btn-primary");
            // Passing null makes AdGrupDuzenle start a blank form with Id 0, which the save
            // routine treats as a create.
            builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AdGrupDuzenle(null); }));
            builder.AddContent(194, "Eşleme Ekle");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, " ");

            builder.AddMarkupContent(196, "<div style=\"padding:12px 16px; font-size:.8rem; color:var(--text-secondary); line-height:1.6;\">\n            Eşleme tanımlıysa kullanıcı <b>her girişte</b> AD gruplarına göre rollerini alır; böylece\n            kişi görev değiştirdiğinde ya da ayrıldığında yetkisi AD üzerinden güncellenir,\n            panelde elle düzeltme gerekmez.\n            \"Otomatik aç\" işaretliyse panelde kaydı olmayan grup üyesi ilk girişte kendiliğinden eklenir.\n            <br><b>Not:</b> eşlemeden gelen roller eklenir, elle verdiğiniz roller silinmez.\n        </div>");

            // An empty list shows a single line in place of the table.
            if (_adGruplari.Count == 0)
            {
                builder.AddMarkupContent(197, "<div style=\"padding:16px; color:var(--text-muted); font-size:.85rem;\">Eşleme tanımlı değil.</div>");
            }
            else
            {
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "style", "overflow-x:auto;");
                builder.OpenElement(200, "table");
                builder.AddAttribute(201, "class", "data-table");
                builder.AddMarkupContent(202, "<thead><tr><th>AD Grubu</th><th>Rol</th><th>Tesis kapsamı</th><th>Otomatik aç</th><th>Durum</th><th>Not</th><th></th></tr></thead> ");
                builder.OpenElement(203, "tbody");
                foreach (var g in _adGruplari)
                {
                    builder.OpenElement(204, "tr");
                    // Disabled mappings stay listed but are dimmed, so they can still be edited or
                    // deleted.
                    builder.AddAttribute(205, "style", g.IsActive ? "" : "opacity:.55;");

                    builder.OpenElement(206, "td");
                    builder.OpenElement(207, "b");
                    builder.AddContent(208, g.GroupName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(209, " ");

                    builder.OpenElement(210, "td");
                    builder.AddContent(211, g.RolAdi);
                    builder.CloseElement();
                    builder.AddMarkupContent(212, " ");

                    builder.OpenElement(213, "td");
                    builder.AddAttribute(214, "style", "font-size:.78rem;");
                    // A mapping with no facilities shows "— (dokunulmaz)". This matches the form
                    // hint that an empty selection leaves a user's existing scope untouched.
                    builder.AddContent(215, g.TesisAdlari.Count == 0 ? "— (dokunulmaz)" : string.Join(", ", g.TesisAdlari));
                    builder.CloseElement();
                    builder.AddMarkupContent(216, " ");

                    builder.OpenElement(217, "td");
                    builder.AddContent(218, g.AutoCreate ? "Evet" : "Hayır");
                    builder.CloseElement();
                    builder.AddMarkupContent(219, " ");

                    builder.OpenElement(220, "td");
                    builder.OpenElement(221, "span");
                    builder.AddAttribute(222, "class", "badge " + (g.IsActive ? "badge-success" : "badge-secondary"));
                    builder.AddContent(223, g.IsActive ? "Etkin" : "Kapalı");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(224, " ");

                    builder.OpenElement(225, "td");
                    builder.AddAttribute(226, "style", "font-size:.78rem;");
                    builder.AddContent(227, g.Note);
                    builder.CloseElement();
                    builder.AddMarkupContent(228, " ");

                    builder.OpenElement(229, "td");
                    builder.AddAttribute(230, "style", "text-align:right; white-space:nowrap;");
                    builder.OpenElement(231, "button");
                    builder.AddAttribute(232, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AdGrupDuzenle(g); }));
                    builder.AddContent(234, "Düzenle");
                    builder.CloseElement();
                    builder.AddMarkupContent(235, " ");
                    builder.OpenElement(236, "button");
                    builder.AddAttribute(237, "class", "btn btn-sm btn-danger");
                    // Like the 2FA button, this only stores the mapping to open the confirmation
                    // modal; deletion happens in AdGrupSil.
                    builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adGrupSilinecek = g; }));
                    builder.AddContent(239, "Sil");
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

        // AD grubu eşleme formu
        if (_adGrupFormAcik)
        {
            // The title depends on _adGrupForm.Id: 0 means a new mapping, anything else an edit of
            // that id.
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "modal-overlay");
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "modal-content");
            builder.AddAttribute(244, "style", "max-width:560px;");

            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "modal-title");
            builder.AddContent(247, _adGrupForm.Id == 0 ? "AD Grup Eşlemesi Ekle" : "Eşlemeyi Düzenle");
            builder.CloseElement();
            builder.AddMarkupContent(248, " ");

            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "form-group");
            builder.AddMarkupContent(251, "<label class=\"form-label\">AD grubu *</label> ");
            builder.OpenElement(252, "input");
            builder.AddAttribute(253, "class", "form-input");
            builder.AddAttribute(254, "style", "width:100%;");
            // The list attribute points at the datalist id below. The browser then offers the
            // directory group names as suggestions while still accepting free text.
            builder.AddAttribute(255, "list", "ad-grup-listesi");
            builder.AddAttribute(256, "placeholder", "BT-Ekibi");
            builder.AddAttribute(257, "value", BindConverter.FormatValue(_adGrupForm.GroupName));
            // Bound with onchange rather than oninput, so the field updates when the input loses
            // focus or a suggestion is picked.
            builder.AddAttribute(258, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _adGrupForm.GroupName = deger; }, _adGrupForm.GroupName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(259, " ");
            builder.OpenElement(260, "datalist");
            builder.AddAttribute(261, "id", "ad-grup-listesi");
            // Names from api/Users/ad-groups/dizin. The list is empty when the directory could not
            // be reached, and only manual entry remains.
            foreach (var grupAdi in _dizinGruplari)
            {
                builder.OpenElement(262, "option");
                builder.AddAttribute(263, "value", grupAdi);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(264, " <div style=\"font-size:.74rem; color:var(--text-muted); margin-top:4px;\">\n                    AD'den gelen liste doluysa seçebilirsiniz; grup adını elle de yazabilirsiniz.\n                </div>");
            builder.CloseElement();
            builder.AddMarkupContent(265, " ");

            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "form-group");
            builder.AddMarkupContent(268, "<label class=\"form-label\">Verilecek rol *</label> ");
            builder.OpenElement(269, "select");
            builder.AddAttribute(270, "class", "form-input");
            builder.AddAttribute(271, "style", "width:100%;");
            // The select is bound to the string RoleIdStr. An option value of rol.Id becomes its
            // decimal text, and AdGrupKaydet parses it back with int.Parse.
            builder.AddAttribute(272, "value", BindConverter.FormatValue(_adGrupForm.RoleIdStr));
            builder.AddAttribute(273, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _adGrupForm.RoleIdStr = deger; }, _adGrupForm.RoleIdStr));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(274, "option");
            builder.AddAttribute(275, "value");
            builder.AddContent(276, "Seçin...");
            builder.CloseElement();
            foreach (var rol in _roles)
            {
                builder.OpenElement(277, "option");
                // The int id is written as the option value, so it round-trips through RoleIdStr
                // as text.
                builder.AddAttribute(278, "value", rol.Id);
                builder.AddContent(279, rol.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(280, " <div style=\"font-size:.74rem; color:var(--text-muted); margin-top:4px;\">\n                    Sizde olmayan yetkileri içeren bir rol bağlanamaz.\n                </div>");
            builder.CloseElement();
            builder.AddMarkupContent(281, " ");

            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "form-group");
            builder.AddMarkupContent(284, "<label class=\"form-label\">Tesis kapsamı</label> ");
            builder.OpenElement(285, "select");
            builder.AddAttribute(286, "class", "form-input");
            builder.AddAttribute(287, "style", "width:100%; min-height:90px;");
            // A multiple select bound to a string array. Each selected option value, a facility id
            // as text, becomes one element, and the save routine parses every element to int.
            builder.AddAttribute(288, "multiple");
            builder.AddAttribute(289, "value", BindConverter.FormatValue<string[]>(_adGrupForm.FacilityIdsSec));
            builder.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder<string[]>(this, deger => { _adGrupForm.FacilityIdsSec = deger; }, _adGrupForm.FacilityIdsSec));
            builder.SetUpdatesAttributeName("value");
            foreach (var tesis in _facilities)
            {
                builder.OpenElement(291, "option");
                builder.AddAttribute(292, "value", tesis.Id);
                builder.AddContent(293, tesis.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(294, " <div style=\"font-size:.74rem; color:var(--text-muted); margin-top:4px;\">\n                    Boş bırakılırsa kullanıcının mevcut kapsamına dokunulmaz.\n                    Seçilirse bu tesisler kullanıcının kapsamına eklenir.\n                </div>");
            builder.CloseElement();
            builder.AddMarkupContent(295, " ");

            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "form-group");
            builder.OpenElement(298, "label");
            builder.AddAttribute(299, "style", "display:flex; align-items:center; gap:8px; cursor:pointer;");
            builder.OpenElement(300, "input");
            builder.AddAttribute(301, "type", "checkbox");
            builder.AddAttribute(302, "style", "width:18px; height:18px; accent-color:var(--accent);");
            // Checkbox binding uses "checked" instead of "value", hence the different
            // SetUpdatesAttributeName.
            builder.AddAttribute(303, "checked", BindConverter.FormatValue(_adGrupForm.AutoCreate));
            builder.AddAttribute(304, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _adGrupForm.AutoCreate = deger; }, _adGrupForm.AutoCreate));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(305, " <span>Panelde kaydı olmayan grup üyesi için hesabı otomatik aç</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(306, " ");

            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "form-group");
            builder.OpenElement(309, "label");
            builder.AddAttribute(310, "style", "display:flex; align-items:center; gap:8px; cursor:pointer;");
            builder.OpenElement(311, "input");
            builder.AddAttribute(312, "type", "checkbox");
            builder.AddAttribute(313, "style", "width:18px; height:18px; accent-color:var(--accent);");
            builder.AddAttribute(314, "checked", BindConverter.FormatValue(_adGrupForm.IsActive));
            builder.AddAttribute(315, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _adGrupForm.IsActive = deger; }, _adGrupForm.IsActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(316, " <span>Eşleme etkin</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(317, " ");

            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "form-group");
            builder.AddMarkupContent(320, "<label class=\"form-label\">Not</label> ");
            builder.OpenElement(321, "input");
            builder.AddAttribute(322, "class", "form-input");
            builder.AddAttribute(323, "style", "width:100%;");
            builder.AddAttribute(324, "value", BindConverter.FormatValue(_adGrupForm.Note));
            builder.AddAttribute(325, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _adGrupForm.Note = deger; }, _adGrupForm.Note));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(326, " ");

            builder.OpenElement(327, "div");
            builder.AddAttribute(328, "class", "modal-actions");
            builder.OpenElement(329, "button");
            builder.AddAttribute(330, "class", "btn btn-secondary");
            // Cancelling only hides the modal. _adGrupForm keeps its values until AdGrupDuzenle
            // replaces the object the next time the form opens.
            builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adGrupFormAcik = false; }));
            builder.AddContent(332, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(333, " ");
            builder.OpenElement(334, "button");
            builder.AddAttribute(335, "class", "btn btn-primary");
            builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdGrupKaydet));
            // Disabled while AdGrupKaydet awaits the server, so a second click cannot send a
            // duplicate create.
            builder.AddAttribute(337, "disabled", _adGrupKaydediliyor);
            builder.AddContent(338, "Kaydet");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // AD grubu eşlemesi silme onayı
        if (_adGrupSilinecek != null)
        {
            // Rendered whenever a mapping is stored in _adGrupSilinecek. The text is built with
            // AddContent, so group and role names are shown as plain text.
            builder.OpenElement(339, "div");
            builder.AddAttribute(340, "class", "modal-overlay");
            builder.OpenElement(341, "div");
            builder.AddAttribute(342, "class", "modal-content");
            builder.AddAttribute(343, "style", "max-width:440px;");
            builder.AddMarkupContent(344, "<div class=\"modal-title\">Eşlemeyi sil</div> ");
            builder.OpenElement(345, "div");
            builder.AddAttribute(346, "style", "font-size:.85rem; color:var(--text-secondary);");
            builder.OpenElement(347, "b");
            builder.AddContent(348, _adGrupSilinecek.GroupName);
            builder.AddContent(349, " → ");
            builder.AddContent(350, _adGrupSilinecek.RolAdi);
            builder.CloseElement();
            builder.AddMarkupContent(351, " eşlemesi silinecek.\n                Daha önce bu eşlemeyle verilmiş roller kullanıcılarda <b>kalır</b>;\n                gerekirse tek tek kaldırın.\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(352, " ");
            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "modal-actions");
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "btn btn-secondary");
            // Clearing the field closes the dialog without any request.
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adGrupSilinecek = null; }));
            builder.AddContent(358, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(359, " ");
            builder.OpenElement(360, "button");
            builder.AddAttribute(361, "class", "btn btn-danger");
            // AdGrupSil clears the field first, so the dialog closes whatever the result.
            builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdGrupSil));
            builder.AddContent(363, "Sil");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // İki adımlı doğrulama sıfırlama onayı
        if (_ikiAdimliSifirlanacak != null)
        {
            // Confirmation for the two-factor reset. Name and username are added as text content,
            // which the renderer escapes, unlike the HTML passed to the JavaScript dialog in
            // DeleteUser.
            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "modal-overlay");
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "modal-content");
            builder.AddAttribute(368, "style", "max-width:460px;");
            builder.AddMarkupContent(369, "<div class=\"modal-title\">İki adımlı doğrulamayı sıfırla</div> ");
            builder.OpenElement(370, "div");
            builder.AddAttribute(371, "style", "font-size:.85rem; color:var(--text-secondary); line-height:1.6;");
            builder.OpenElement(372, "b");
            builder.AddContent(373, _ikiAdimliSifirlanacak.DisplayName);
            builder.CloseElement();
            builder.AddContent(374, " (");
            builder.AddContent(375, _ikiAdimliSifirlanacak.Username);
            builder.AddMarkupContent(376, ") kullanıcısının\n                doğrulayıcı uygulaması kaldırılacak. Kullanıcı bir sonraki girişinde\n                <b>yeniden kurar</b>. Telefon kaybı/değişimi dışında yapmayın —\n                parola sıfırlamakla aynı ağırlıkta bir işlemdir ve işlem loguna yazılır.\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(377, " ");
            builder.OpenElement(378, "div");
            builder.AddAttribute(379, "class", "modal-actions");
            builder.OpenElement(380, "button");
            builder.AddAttribute(381, "class", "btn btn-secondary");
            builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ikiAdimliSifirlanacak = null; }));
            builder.AddContent(383, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(384, " ");
            builder.OpenElement(385, "button");
            builder.AddAttribute(386, "class", "btn btn-danger");
            // IkiAdimliSifirla sends the request; the cancel button above only clears the field.
            builder.AddAttribute(387, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IkiAdimliSifirla));
            builder.AddContent(388, "Sıfırla");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Active Directory'den kullanıcı ekleme
        if (_showAdModal)
        {
            // Rendered while _showAdModal is true.
            builder.OpenElement(389, "div");
            builder.AddAttribute(390, "class", "modal-overlay");
            builder.OpenElement(391, "div");
            builder.AddAttribute(392, "class", "modal-content");
            builder.AddAttribute(393, "style", "width:640px; max-height:80vh;");
            // Stops click events inside the dialog from bubbling up to the overlay element.
            builder.AddEventStopPropagationAttribute(394, "onclick", true);

            builder.OpenElement(395, "div");
            builder.AddAttribute(396, "class", "modal-header");
            builder.AddMarkupContent(397, "<div style=\"display:flex; align-items:center; gap:8px;\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle><path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg> Active Directory'den Kullanıcı Ekle </div> ");
            builder.OpenElement(398, "button");
            builder.AddAttribute(399, "class", "modal-close");
            // Closing keeps _adResults. The header button that opens the modal is what resets the
            // results.
            builder.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAdModal = false; }));
            builder.AddContent(401, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(402, " ");

            builder.OpenElement(403, "div");
            builder.AddAttribute(404, "class", "ad-modal-body");

            builder.OpenElement(405, "div");
            builder.AddAttribute(406, "class", "ad-search-row");
            builder.OpenElement(407, "input");
            builder.AddAttribute(408, "class", "form-input liste-arama ad-arama");
            builder.AddAttribute(409, "type", "text");
            builder.AddAttribute(410, "placeholder", "İsim veya kullanıcı adı ile arayın...");
            // Enter in the search box runs SearchAd. Other keys only update _adQuery through the
            // oninput binder.
            builder.AddAttribute(411, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, AdKeyDown));
            builder.AddAttribute(412, "value", BindConverter.FormatValue(_adQuery));
            builder.AddAttribute(413, "oninput", EventCallback.Factory.CreateBinder(this, deger => { _adQuery = deger; }, _adQuery));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(414, " ");
            builder.OpenElement(415, "button");
            builder.AddAttribute(416, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(417, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAd));
            // Disabled during a search, and the label switches to a progress text.
            builder.AddAttribute(418, "disabled", _adSearching);
            if (_adSearching)
                builder.AddMarkupContent(419, "<span>Aranıyor...</span>");
            else
                builder.AddMarkupContent(420, "<span>Ara</span>");
            builder.CloseElement();
            builder.CloseElement();

            // Four states, checked in order: searching shows a spinner; a non-empty list shows
            // results; an empty list shows "no results"; null shows the initial hint.
            if (_adSearching)
            {
                builder.AddMarkupContent(421, "<div class=\"ad-empty-state\"><div class=\"ad-spinner\"></div>\n                        <div>Active Directory sorgulanıyor...</div></div>");
            }
            else if (_adResults is { Count: > 0 })
            {
                // The count line comes before the list.
                builder.OpenElement(422, "div");
                builder.AddAttribute(423, "class", "ad-result-count");
                builder.AddContent(424, _adResults.Count);
                builder.AddContent(425, " sonuç bulundu");
                builder.CloseElement();
                builder.AddMarkupContent(426, " ");

                builder.OpenElement(427, "div");
                builder.AddAttribute(428, "class", "ad-result-list");
                foreach (var u in _adResults)
                {
                    // Compares usernames with OrdinalIgnoreCase, so a directory result "ABC"
                    // counts as already added when a panel user "abc" exists. Such rows get a
                    // badge instead of an add button.
                    var zatenEkli = _users.Any(x => x.Username.Equals(u.Username, StringComparison.OrdinalIgnoreCase));

                    builder.OpenElement(429, "div");
                    builder.AddAttribute(430, "class", "ad-result-item " + (zatenEkli ? "ad-result-disabled" : ""));

                    builder.OpenElement(431, "div");
                    builder.AddAttribute(432, "class", "ad-avatar");
                    // Avatar letter: the first character upper-cased, or "?" for an empty display
                    // name.
                    builder.AddContent(433, u.DisplayName.Length > 0 ? u.DisplayName[0].ToString().ToUpper() : "?");
                    builder.CloseElement();
                    builder.AddMarkupContent(434, " ");

                    builder.OpenElement(435, "div");
                    builder.AddAttribute(436, "class", "ad-result-info");
                    builder.OpenElement(437, "div");
                    builder.AddAttribute(438, "class", "ad-result-name");
                    builder.AddContent(439, u.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(440, " ");
                    builder.OpenElement(441, "div");
                    builder.AddAttribute(442, "class", "ad-result-detail");
                    builder.OpenElement(443, "span");
                    builder.AddContent(444, u.Username);
                    builder.CloseElement();
                    // A separator and a value are added only for a non-empty email or phone, so no
                    // dangling bullets appear.
                    if (!string.IsNullOrEmpty(u.Email))
                    {
                        builder.AddMarkupContent(445, "<span class=\"ad-result-sep\">•</span> ");
                        builder.OpenElement(446, "span");
                        builder.AddContent(447, u.Email);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(u.Phone))
                    {
                        builder.AddMarkupContent(448, "<span class=\"ad-result-sep\">•</span> ");
                        builder.OpenElement(449, "span");
                        builder.AddContent(450, u.Phone);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    if (zatenEkli)
                    {
                        builder.AddMarkupContent(451, "<span class=\"badge badge-secondary\" style=\"font-size:.7rem;\">Zaten Ekli</span>");
                    }
                    else
                    {
                        builder.OpenElement(452, "button");
                        builder.AddAttribute(453, "class", "btn btn-primary btn-sm ad-add-btn");
                        // Each row's lambda captures its own result object and posts it to
                        // AddAdUser.
                        builder.AddAttribute(454, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAdUser(u)));
                        builder.AddMarkupContent(455, "<svg width=\"12\" height=\"12\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\"><path d=\"M12 5v14M5 12h14\"></path></svg> Ekle ");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_adResults != null)
            {
                builder.AddMarkupContent(456, "<div class=\"ad-empty-state\"><svg width=\"44\" height=\"44\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" style=\"opacity:.25;\"><circle cx=\"11\" cy=\"11\" r=\"8\"></circle><path d=\"m21 21-4.35-4.35\"></path></svg>\n                        <div>Sonuç bulunamadı.</div></div>");
            }
            else
            {
                builder.AddMarkupContent(457, "<div class=\"ad-empty-state\"><svg width=\"44\" height=\"44\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" style=\"opacity:.25;\"><path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle><path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg>\n                        <div>Active Directory'de kullanıcı aramak için yukarıdaki arama kutusunu kullanın.</div></div>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Kullanıcı ekleme/düzenleme formu
        if (_showForm)
        {
            // The same modal serves create and edit; _editUserId decides which one.
            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "modal-overlay");
            builder.OpenElement(460, "div");
            builder.AddAttribute(461, "class", "modal-content");
            builder.AddAttribute(462, "style", "width:560px;");
            // Clicks inside the form do not bubble to the overlay.
            builder.AddEventStopPropagationAttribute(463, "onclick", true);

            builder.OpenElement(464, "div");
            builder.AddAttribute(465, "class", "modal-header");
            builder.OpenElement(466, "span");
            builder.AddContent(467, _editUserId > 0 ? "Kullanıcı Düzenle" : "Yeni Yerel Kullanıcı");
            builder.CloseElement();
            builder.AddMarkupContent(468, " ");
            builder.OpenElement(469, "button");
            builder.AddAttribute(470, "class", "modal-close");
            builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showForm = false; }));
            builder.AddContent(472, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(473, " ");

            builder.OpenElement(474, "div");
            builder.AddAttribute(475, "style", "padding:20px; display:flex; flex-direction:column; gap:16px; overflow-y:auto; flex:1;");

            builder.OpenElement(476, "div");
            builder.AddAttribute(477, "style", "display:grid; grid-template-columns:1fr 1fr; gap:14px;");

            builder.OpenElement(478, "div");
            builder.AddMarkupContent(479, "<label class=\"form-label\">Kullanıcı Adı</label> ");
            builder.OpenElement(480, "input");
            builder.AddAttribute(481, "type", "text");
            builder.AddAttribute(482, "class", "form-input");
            // The username is locked when editing because the update request has no field for it.
            builder.AddAttribute(483, "disabled", _editUserId > 0);
            builder.AddAttribute(484, "placeholder", "ornek: ahmet.yilmaz");
            builder.AddAttribute(485, "value", BindConverter.FormatValue(_formUsername));
            // All text inputs in this form bind on change, so values are committed when an input
            // loses focus.
            builder.AddAttribute(486, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formUsername = deger; }, _formUsername));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(487, " ");

            builder.OpenElement(488, "div");
            builder.AddMarkupContent(489, "<label class=\"form-label\">Ad Soyad</label> ");
            builder.OpenElement(490, "input");
            builder.AddAttribute(491, "type", "text");
            builder.AddAttribute(492, "class", "form-input");
            builder.AddAttribute(493, "placeholder", "Ahmet Yılmaz");
            builder.AddAttribute(494, "value", BindConverter.FormatValue(_formDisplayName));
            builder.AddAttribute(495, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formDisplayName = deger; }, _formDisplayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(496, " ");

            builder.OpenElement(497, "div");
            builder.AddMarkupContent(498, "<label class=\"form-label\">E-posta</label> ");
            builder.OpenElement(499, "input");
            builder.AddAttribute(500, "type", "email");
            builder.AddAttribute(501, "class", "form-input");
            builder.AddAttribute(502, "placeholder", "ahmet@sirket.example");
            builder.AddAttribute(503, "value", BindConverter.FormatValue(_formEmail));
            builder.AddAttribute(504, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formEmail = deger; }, _formEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(505, " ");

            builder.OpenElement(506, "div");
            builder.AddMarkupContent(507, "<label class=\"form-label\">Telefon</label> ");
            builder.OpenElement(508, "input");
            builder.AddAttribute(509, "type", "tel");
            builder.AddAttribute(510, "class", "form-input");
            builder.AddAttribute(511, "placeholder", "905551234567");
            builder.AddAttribute(512, "value", BindConverter.FormatValue(_formPhone));
            builder.AddAttribute(513, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formPhone = deger; }, _formPhone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // AD users never get a password input. Their password field stays empty and is sent
            // that way.
            if (!_formIsAd)
            {
                builder.OpenElement(514, "div");
                builder.OpenElement(515, "label");
                builder.AddAttribute(516, "class", "form-label");
                builder.AddContent(517, _editUserId > 0 ? "Yeni Şifre (boş = değiştirme)" : "Şifre");
                builder.CloseElement();
                builder.AddMarkupContent(518, " ");
                builder.OpenElement(519, "input");
                builder.AddAttribute(520, "type", "password");
                builder.AddAttribute(521, "class", "form-input");
                builder.AddAttribute(522, "placeholder", "••••••");
                builder.AddAttribute(523, "value", BindConverter.FormatValue(_formPassword));
                builder.AddAttribute(524, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formPassword = deger; }, _formPassword));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(525, " ");

            // Roller
            builder.OpenElement(526, "div");
            builder.AddMarkupContent(527, "<label class=\"form-label\">Roller</label> ");
            builder.OpenElement(528, "div");
            builder.AddAttribute(529, "style", "display:flex; flex-wrap:wrap; gap:8px; padding:12px; background:var(--bg-primary); border-radius:8px; border:1px solid var(--border-color);");
            // Each role is drawn as a clickable chip instead of a checkbox; its look depends on
            // whether the id is in _formRoleIds.
            foreach (var rol in _roles)
            {
                // rid and isSelected are taken per iteration. The click then toggles to the
                // opposite of the state at the last render, and the re-render after each click
                // refreshes that state.
                var rid = rol.Id;
                var isSelected = _formRoleIds.Contains(rid);
                builder.OpenElement(530, "div");
                // Selected chips get a blue border, tint and text; unselected ones use theme
                // colours.
                builder.AddAttribute(531, "style", "display:flex; align-items:center; gap:6px; padding:6px 12px; border-radius:6px; cursor:pointer; font-size:.82rem; border:1px solid " + (isSelected ? "#3b82f6" : "var(--border-color)") + "; background:" + (isSelected ? "rgba(59,130,246,.1)" : "transparent") + "; color:" + (isSelected ? "#3b82f6" : "var(--text-primary)") + ";");
                builder.AddAttribute(532, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ToggleRole(rid, !isSelected); }));
                builder.OpenElement(533, "svg");
                builder.AddAttribute(534, "width", "14");
                builder.AddAttribute(535, "height", "14");
                builder.AddAttribute(536, "viewBox", "0 0 24 24");
                builder.AddAttribute(537, "fill", isSelected ? "#3b82f6" : "none");
                builder.AddAttribute(538, "stroke", isSelected ? "#3b82f6" : "var(--text-secondary)");
                builder.AddAttribute(539, "stroke-width", "2");
                builder.AddMarkupContent(540, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"></rect>");
                if (isSelected)
                {
                    builder.AddMarkupContent(541, "<polyline points=\"9 11 12 14 22 4\" stroke=\"white\" stroke-width=\"2.5\"></polyline>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(542, " ");
                builder.AddContent(543, rol.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(544, " ");

            // Erişim kapsamı
            builder.OpenElement(545, "div");
            builder.AddMarkupContent(546, "<label class=\"form-label\">Erişim Kapsamı (tesisler)</label>");
            // With no facilities defined, a hint with a link to /tesisler replaces the toggles,
            // and _formGroupIds stays as loaded.
            if (_facilities.Count == 0)
            {
                builder.AddMarkupContent(547, "<div style=\"font-size:.8rem; color:var(--text-muted); padding:12px; background:var(--bg-primary); border-radius:8px; border:1px solid var(--border-color);\">\n                            Henüz tesis tanımlı değil. <a href=\"/tesisler\" style=\"color:var(--accent-text);\">Tesisler</a>\n                            sayfasından tesisleri tanımlayın; bilgisayarlar kurulumdaki tesis kodu ya da\n                            IP/ad kurallarıyla kendiliğinden yerleşir.\n                        </div>");
            }
            else
            {
                builder.OpenElement(548, "div");
                builder.AddAttribute(549, "style", "display:flex; flex-wrap:wrap; gap:8px; padding:12px; background:var(--bg-primary); border-radius:8px; border:1px solid var(--border-color);");
                foreach (var tesis in _facilities)
                {
                    // Same pattern as the role chips, in amber, writing facility ids into
                    // _formGroupIds through KapsamDegistir.
                    var gid = tesis.Id;
                    var secili = _formGroupIds.Contains(gid);
                    builder.OpenElement(550, "div");
                    builder.AddAttribute(551, "style", "display:flex; align-items:center; gap:6px; padding:6px 12px; border-radius:6px; cursor:pointer; font-size:.82rem; border:1px solid " + (secili ? "#f59e0b" : "var(--border-color)") + "; background:" + (secili ? "rgba(245,158,11,.1)" : "transparent") + "; color:" + (secili ? "#f59e0b" : "var(--text-primary)") + ";");
                    builder.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { KapsamDegistir(gid, !secili); }));
                    builder.OpenElement(553, "svg");
                    builder.AddAttribute(554, "width", "14");
                    builder.AddAttribute(555, "height", "14");
                    builder.AddAttribute(556, "viewBox", "0 0 24 24");
                    builder.AddAttribute(557, "fill", secili ? "#f59e0b" : "none");
                    builder.AddAttribute(558, "stroke", secili ? "#f59e0b" : "var(--text-secondary)");
                    builder.AddAttribute(559, "stroke-width", "2");
                    builder.AddMarkupContent(560, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"></rect>");
                    if (secili)
                    {
                        builder.AddMarkupContent(561, "<polyline points=\"9 11 12 14 22 4\" stroke=\"white\" stroke-width=\"2.5\"></polyline>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(562, " ");
                    builder.AddContent(563, tesis.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(564, " ");

                builder.OpenElement(565, "div");
                builder.AddAttribute(566, "style", "font-size:.78rem; color:var(--text-muted); margin-top:4px;");
                // An empty selection means unrestricted access. Otherwise the text states the
                // count, e.g. two selected facilities read "Yalnızca seçili 2 tesisin...".
                if (_formGroupIds.Count == 0)
                {
                    builder.AddMarkupContent(567, "<span><b>Hiçbiri seçili değil: tüm bilgisayarlara erişir.</b>\n                                Kullanıcıyı kendi tesisine kısıtlamak için ilgili tesisi seçin.</span>");
                }
                else
                {
                    builder.OpenElement(568, "span");
                    builder.AddContent(569, "Yalnızca seçili ");
                    builder.AddContent(570, _formGroupIds.Count);
                    builder.AddMarkupContent(571, " tesisin bilgisayarlarını görür ve\n                                yalnızca onlara işlem yapabilir. Hiçbir tesise atanmamış bilgisayarlar da\n                                görünmez. Admin rolü her zaman sınırsızdır.");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The active checkbox only appears when editing, matching the update body, which is
            // the only one that carries IsActive.
            if (_editUserId > 0)
            {
                builder.OpenElement(572, "label");
                builder.AddAttribute(573, "style", "display:flex; align-items:center; gap:8px; font-size:.85rem; cursor:pointer;");
                builder.OpenElement(574, "input");
                builder.AddAttribute(575, "type", "checkbox");
                builder.AddAttribute(576, "style", "width:16px; height:16px;");
                builder.AddAttribute(577, "checked", BindConverter.FormatValue(_formIsActive));
                builder.AddAttribute(578, "onchange", EventCallback.Factory.CreateBinder(this, deger => { _formIsActive = deger; }, _formIsActive));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(579, " Kullanıcı aktif ");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(580, " ");

            builder.OpenElement(581, "div");
            builder.AddAttribute(582, "class", "modal-footer");
            // Server or scope errors appear left of the buttons in the footer.
            if (!string.IsNullOrEmpty(_formError))
            {
                builder.OpenElement(583, "div");
                builder.AddAttribute(584, "style", "color:var(--danger-text); font-size:.82rem; flex:1;");
                builder.AddContent(585, _formError);
                builder.CloseElement();
            }
            builder.OpenElement(586, "button");
            builder.AddAttribute(587, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showForm = false; }));
            builder.AddContent(589, "İptal");
            builder.CloseElement();
            builder.AddMarkupContent(590, " ");
            builder.OpenElement(591, "button");
            builder.AddAttribute(592, "class", "btn btn-primary btn-sm");
            // SaveUser keeps the modal open on failure and closes it only after both the user
            // write and the scope write succeed.
            builder.AddAttribute(593, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUser));
            builder.AddContent(594, "Kaydet");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // The style block is emitted as markup on every render. It defines the modal, form and AD
        // result classes used above.
        builder.AddMarkupContent(595, "<style>\n    .modal-overlay { position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center; backdrop-filter:blur(2px); }\n    .modal-content { background:var(--bg-secondary); border-radius:12px; box-shadow:0 20px 60px rgba(0,0,0,.3); display:flex; flex-direction:column; max-height:90vh; }\n    .modal-header { padding:16px 20px; border-bottom:1px solid var(--border-color); font-weight:600; font-size:.95rem; display:flex; justify-content:space-between; align-items:center; }\n    .modal-close { background:none; border:none; font-size:1.3rem; cursor:pointer; color:var(--text-secondary); padding:0 4px; line-height:1; }\n    .modal-close:hover { color:var(--text-primary); }\n    .modal-footer { padding:14px 20px; border-top:1px solid var(--border-color); display:flex; justify-content:flex-end; gap:8px; align-items:center; }\n    .form-label { display:block; font-size:.8rem; font-weight:500; margin-bottom:5px; color:var(--text-secondary); }\n    .badge-primary { background:rgba(59,130,246,.15); color:var(--accent-text); }\n\n    /* AD Modal */\n    .ad-modal-body { padding:20px; display:flex; flex-direction:column; gap:16px; overflow-y:auto; }\n    .ad-search-row { display:flex; gap:8px; align-items:stretch; }\n    /* Kip icindeki arama kutusu satiri doldurur (ortak olcu .liste-arama'da) */\n    .ad-arama { flex:1; max-width:none; }\n    .ad-result-count { font-size:.78rem; color:var(--text-secondary); }\n    .ad-result-list {\n        border:1px solid var(--border-color); border-radius:10px; overflow:hidden;\n        max-height:380px; overflow-y:auto;\n    }\n    .ad-result-item {\n        display:flex; align-items:center; gap:12px; padding:12px 16px;\n        border-bottom:1px solid var(--border-color); transition: background .1s;\n    }\n    .ad-result-item:last-child { border-bottom:none; }\n    .ad-result-item:not(.ad-result-disabled):hover { background:rgba(59,130,246,.04); }\n    .ad-result-disabled { opacity:.5; }\n    .ad-avatar {\n        width:38px; height:38px; border-radius:50%; flex-shrink:0;\n        background:linear-gradient(135deg, rgba(59,130,246,.15), rgba(139,92,246,.15));\n        display:flex; align-items:center; justify-content:center;\n        font-size:.82rem; font-weight:600; color:var(--accent-text);\n    }\n    .ad-result-info { flex:1; min-width:0; }\n    .ad-result-name { font-weight:500; font-size:.85rem; white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\n    .ad-result-detail { font-size:.75rem; color:var(--text-secondary); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\n    .ad-result-sep { margin:0 4px; }\n    .ad-add-btn { font-size:.75rem !important; padding:5px 14px !important; display:flex; align-items:center; gap:4px; white-space:nowrap; }\n    .ad-empty-state { text-align:center; padding:40px 20px; color:var(--text-secondary); font-size:.85rem; display:flex; flex-direction:column; align-items:center; gap:10px; }\n    .ad-spinner {\n        width:28px; height:28px; border:3px solid var(--border-color); border-top-color:var(--accent);\n        border-radius:50%; animation:ad-spin .7s linear infinite;\n    }\n    @keyframes ad-spin { to { transform:rotate(360deg); } }\n</style>");
    }

    /// <summary>
    /// Loads nothing without users.view. LoadData runs before AdGruplariniYukle, and a failure of
    /// the user or role request propagates out of initialization.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("users.view")) return;
        await LoadData();
        await AdGruplariniYukle();
    }

    /// <summary>
    /// Users and roles are fetched without a try block, so their failures reach the caller. The
    /// facility and legacy-scope requests are wrapped, so trouble there only empties the facility
    /// list and the users still show.
    /// </summary>
    private async Task LoadData()
    {
        var client = ApiClient.Create();

        // A null JSON body becomes an empty list, so later code never sees null here.
        var users = await client.GetFromJsonAsync<List<UserDto>>("api/Users");
        _users = users ?? new List<UserDto>();

        var roles = await client.GetFromJsonAsync<List<RoleDto>>("api/Users/roles");
        _roles = roles ?? new List<RoleDto>();

        // Tesis listesi ve eski kapsam uyarısı; alınamazsa kullanıcılar yine listelenir.
        try
        {
            // The facility endpoint's items are read into GroupRef, which needs only Id and Name.
            var gruplar = await client.GetFromJsonAsync<List<GroupRef>>("api/Facility");
            _facilities = gruplar ?? new List<GroupRef>();

            // Önceki sürümden kalan ama artık uygulanmayan kapsam kayıtları.
            var eski = await client.GetFromJsonAsync<EskiKapsamDto>("api/Users/legacy-scope");
            // The warning shows only when legacy records exist and no facility is defined yet.
            // With LegacyCount 3 and FacilityCount 0 it reads 3; with LegacyCount 3 and
            // FacilityCount 2 it is cleared.
            if (eski != null && eski.LegacyCount > 0 && eski.FacilityCount == 0)
            {
                _eskiKapsamSayisi = eski.LegacyCount;
                _eskiKapsamKullanicilari = eski.Users;
            }
            else
            {
                _eskiKapsamSayisi = 0;
                _eskiKapsamKullanicilari = new List<string>();
            }
        }
        catch
        {
            // Only the facility list is reset here. The legacy warning fields keep whatever the
            // previous load set.
            _facilities = new List<GroupRef>();
        }
    }

    /// <summary>
    /// Resets every form field and assigns new set instances, so nothing from an earlier edit
    /// remains. _formIsAd false makes this a local-user form.
    /// </summary>
    private void ShowAddLocal()
    {
        _editUserId = 0;
        _formUsername = "";
        _formDisplayName = "";
        _formGroupIds = new();
        _formEmail = "";
        _formPhone = "";
        _formPassword = "";
        _formIsAd = false;
        _formIsActive = true;
        _formRoleIds = new();
        _formError = "";
        _showForm = true;
    }

    /// <summary>
    /// Copies the row into the form fields. Role and facility ids go into new HashSets, so toggles
    /// in the form do not alter the row's lists; the table changes only after a save reloads.
    /// </summary>
    private void EditUser(UserDto u)
    {
        _editUserId = u.Id;
        _formUsername = u.Username;
        _formDisplayName = u.DisplayName;
        _formGroupIds = u.Facilities?.Select(g => g.Id).ToHashSet() ?? new();
        _formEmail = u.Email;
        _formPhone = u.Phone;
        _formPassword = "";
        _formIsAd = u.IsAdUser;
        _formIsActive = u.IsActive;
        _formRoleIds = u.Roles.Select(r => r.Id).ToHashSet();
        _formError = "";
        _showForm = true;
    }

    /// <summary>
    /// Saving takes two requests: the user record first, then the facility scope through a separate
    /// PUT. The outcome decides whether the form closes or shows an error.
    /// </summary>
    private async Task SaveUser()
    {
        _formError = "";
        var client = ApiClient.Create();

        HttpResponseMessage response;
        // A positive _editUserId updates that user with PUT; otherwise a new user is created with
        // POST.
        if (_editUserId > 0)
        {
            // The update body has no Username or IsAdUser, so neither can change through this
            // form.
            response = await client.PutAsJsonAsync($"api/Users/{_editUserId}", new
            {
                DisplayName = _formDisplayName,
                Email = _formEmail,
                Phone = _formPhone,
                IsActive = _formIsActive,
                NewPassword = _formPassword,
                RoleIds = _formRoleIds.ToList()
            });
        }
        else
        {
            // The create body carries IsAdUser from _formIsAd, which is always false on this path
            // because ShowAddLocal sets it.
            response = await client.PostAsJsonAsync("api/Users", new
            {
                Username = _formUsername,
                DisplayName = _formDisplayName,
                Email = _formEmail,
                Phone = _formPhone,
                IsAdUser = _formIsAd,
                Password = _formPassword,
                RoleIds = _formRoleIds.ToList()
            });
        }

        // On failure the form stays open, and the scope write below is skipped.
        if (!response.IsSuccessStatusCode)
        {
            // A missing message falls back to a generic text.
            _formError = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(response) ?? "Bir hata oluştu.";
            return;
        }

        // Erişim kapsamını yaz. Yeni kullanıcının id'si oluşturma yanıtının gövdesinden okunur.
        try
        {
            // On update the id is known. On create it is read from the response body.
            var userId = _editUserId;
            if (userId == 0)
            {
                // Only the Id property of the created user is deserialized, through UserIdDto.
                var yeni = await response.Content.ReadFromJsonAsync<UserIdDto>();
                userId = yeni?.Id ?? 0;
            }
            // If the create response carried no usable id, userId stays 0 and the scope write is
            // skipped without any message.
            if (userId > 0)
            {
                // The whole facility set is sent as a list; an empty list gives the user
                // unrestricted scope. Any exception from the request or from Dogrula is handled by
                // the catch below.
                await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.PutAsJsonAsync($"api/Users/{userId}/facilities",
                        _formGroupIds.ToList()));
            }
        }
        catch (Exception ex)
        {
            // The user record is already saved at this point. The form stays open with the reason,
            // and LoadData runs so the table shows what was stored.
            _formError = "Kullanıcı kaydedildi ancak erişim kapsamı yazılamadı: " +
                         MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            await LoadData();
            return;
        }

        // Both writes succeeded. The form closes and the lists reload, so new scope badges and
        // roles appear.
        _showForm = false;
        await LoadData();
    }

    /// <summary>
    /// Asks for confirmation through the JavaScript function mkMesaj.onay, then deletes through the
    /// API and reloads. If the interop call throws, the method returns without deleting.
    /// </summary>
    private async Task DeleteUser(UserDto u)
    {
        // Clears any old banner, so a message shown afterwards belongs to this deletion.
        _pageMessage = "";
        // Onay metni HTML olarak gösterildiği için kullanıcı verisi HTML kodlanır; aksi halde
        // <b>/& gibi karakterler biçim olarak yorumlanırdı.
        var ad = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(u.DisplayName) ? u.Username : u.DisplayName);
        var kullanici = System.Net.WebUtility.HtmlEncode(u.Username);
        bool onay;
        try
        {
            // Four arguments: the title, an HTML body built only from the encoded values above,
            // the confirm button text, and true.
            onay = await JS.InvokeAsync<bool>("mkMesaj.onay",
                "Kullanıcı silinsin mi?",
                $"<b>{ad}</b> ({kullanici}) kullanıcısı ve rolleri kalıcı olarak silinecek. Bu işlem geri alınamaz.<br><br>" +
                "Yalnızca girişini engellemek istiyorsanız, silmek yerine <b>Düzenle</b> ile hesabı pasif yapabilirsiniz.",
                "Evet, sil", true);
        }
        catch { return; }
        // A declined dialog ends the method without any request.
        if (!onay) return;

        // HataMesaji reads the delete response; a null result is treated as success.
        var client = ApiClient.Create();
            // Hata govdesini de iletir; silinemeyen kullanicinin nedeni acik gorunur.
            var hata = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(
                await client.DeleteAsync($"api/Users/{u.Id}"));
            // On error the banner shows the message and the list is not reloaded.
            if (hata != null) { _pageMessage = hata; return; }
        // Reload after success so the deleted row disappears.
        await LoadData();
    }

    /// <summary>
    /// Used only by DeleteUser for the confirmation dialog.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Triggers a search only for Enter. Other keys pass through to the input.
    /// </summary>
    private async Task AdKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await SearchAd();
    }

    /// <summary>
    /// Null means no search has run since the modal was opened. An empty list means a search
    /// returned nothing. BuildRenderTree shows different texts for the two.
    /// </summary>
    private List<AdUserDto>? _adResults;
    /// <summary>
    /// True while SearchAd awaits the server; it drives the spinner and disables the search button.
    /// </summary>
    private bool _adSearching;

    /// <summary>
    /// Queries shorter than two characters return at once: "a" is ignored, "ab" is sent.
    /// StateHasChanged before the await lets the spinner appear while the request runs. The query
    /// is escaped with EscapeDataString before it goes into the URL.
    /// </summary>
    private async Task SearchAd()
    {
        if (_adQuery.Length < 2) return;
        _adSearching = true;
        StateHasChanged();

        try
        {
            var client = ApiClient.Create();
            var results = await client.GetFromJsonAsync<List<AdUserDto>>(
                $"api/Users/search-ad?query={Uri.EscapeDataString(_adQuery)}");
            // A null JSON body sets results back to null, which shows the initial hint rather than
            // "no results".
            _adResults = results;
        }
        catch (Exception ex)
        {
            // Errors go to the page banner, not into the modal, and _adResults keeps its previous
            // value.
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally
        {
            // The flag resets even after an exception. The EventCallback re-renders once the
            // method completes.
            _adSearching = false;
        }
    }

    /// <summary>
    /// Creates a panel user from a directory result. It posts IsAdUser true, no password and an
    /// empty role list; roles come later through the edit form or a group mapping.
    /// </summary>
    private async Task AddAdUser(AdUserDto u)
    {
        _pageMessage = "";
        var client = ApiClient.Create();
        var response = await client.PostAsJsonAsync("api/Users", new
        {
            Username = u.Username,
            DisplayName = u.DisplayName,
            Email = u.Email,
            Phone = u.Phone,
            IsAdUser = true,
            RoleIds = new List<int>()
        });

        // A non-null message means the create failed. It goes to the banner and the list is not
        // reloaded.
        var adEkleHata = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(response);
        if (adEkleHata != null) { _pageMessage = adEkleHata; return; }

        // Reloading puts the new user into _users, so the same result row now shows "Zaten Ekli"
        // instead of an add button.
        await LoadData();
        _adResults = _adResults;
    }

    /// <summary>
    /// Bos e-posta/telefon alanlarini canli dizinden cekip tamamlar. Dolu alanlara
    /// dokunulmaz.
    /// </summary>
    private async Task AdBilgileriniTamamla()
    {
        // The flag is set before the request so the button is disabled during it, and the banner
        // is cleared so only this run's outcome shows.
        _adTamamlaniyor = true;
        _pageMessage = "";
        try
        {
            var client = ApiClient.Create();
            // A POST with no body; all the work happens on the server.
            var resp = await client.PostAsync("api/Users/ad-bilgilerini-tamamla", null);
            var hata = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(resp);
            if (hata != null) { _pageMessage = hata; return; }
            // Only Mesaj is displayed. If the body is null or lacks it, a generic completion text
            // is used.
            var sonuc = await resp.Content.ReadFromJsonAsync<AdTamamlaSonuc>();
            _pageMessage = sonuc?.Mesaj ?? "Tamamlandı.";
            // Reload so the filled email and phone values appear in the table.
            await LoadData();
        }
        catch (Exception ex)
        {
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally
        {
            _adTamamlaniyor = false;
        }
    }

    /// <summary>
    /// v true adds the role id and false removes it. Both calls are no-ops if the id is already in
    /// the requested state.
    /// </summary>
    private void ToggleRole(int id, bool v)
    {
        if (v) _formRoleIds.Add(id);
        else _formRoleIds.Remove(id);
    }

    // -- AD grubu → rol eşlemesi --------------------------------------

    private List<AdGrupDto> _adGruplari = new();
    /// <summary>
    /// Directory group names for the datalist. They are fetched only while this list is empty, so
    /// after a failed or empty fetch the next refresh tries again.
    /// </summary>
    private List<string> _dizinGruplari = new();
    /// <summary>
    /// Set during AdGruplariniYukle; it disables the refresh button.
    /// </summary>
    private bool _adGrupYukleniyor;
    /// <summary>
    /// While true the mapping modal renders; save success or cancel sets it back to false.
    /// </summary>
    private bool _adGrupFormAcik;
    /// <summary>
    /// Set during AdGrupKaydet; it disables the save button.
    /// </summary>
    private bool _adGrupKaydediliyor;
    /// <summary>
    /// Edit buffer for the mapping modal. AdGrupDuzenle replaces it with a new object each time the
    /// form opens.
    /// </summary>
    private AdGrupForm _adGrupForm = new();
    /// <summary>
    /// Non-null while the mapping delete confirmation is open.
    /// </summary>
    private AdGrupDto? _adGrupSilinecek;

    /// <summary>
    /// Iki adimli dogrulamasi sifirlanacak kullanici; onay penceresi acikken doludur.
    /// </summary>
    private UserDto? _ikiAdimliSifirlanacak;

    /// <summary>
    /// Same add/remove rule as ToggleRole, applied to the facility id set behind the user form's
    /// scope chips.
    /// </summary>
    private void KapsamDegistir(int grupId, bool sec)
    {
        if (sec) _formGroupIds.Add(grupId);
        else _formGroupIds.Remove(grupId);
    }

    /// <summary>
    /// Returns silently unless both users.manage and roles.manage are held, which matches the
    /// card's render condition. Init, the refresh button, save and delete all call it.
    /// </summary>
    private async Task AdGruplariniYukle()
    {
        if (!Auth.HasPermission("users.manage") || !Auth.HasPermission("roles.manage")) return;
        _adGrupYukleniyor = true;
        try
        {
            var client = ApiClient.Create();
            // A null response becomes an empty list, which renders the "no mapping" line.
            var liste = await client.GetFromJsonAsync<List<AdGrupDto>>("api/Users/ad-groups");
            _adGruplari = liste ?? new List<AdGrupDto>();

            // Grup adı seçilebilsin diye AD'deki gerçek gruplar. Yalnız liste henüz
            // boşken çekilir.
            if (_dizinGruplari.Count == 0)
            {
                try
                {
                    var dizin = await client.GetFromJsonAsync<List<string>>("api/Users/ad-groups/dizin");
                    _dizinGruplari = dizin ?? new List<string>();
                }
                catch
                {
                    // AD'ye ulasilamiyorsa el ile yazilir; sayfa bunun yuzunden kirilmasin.
                    _dizinGruplari = new List<string>();
                }
            }
        }
        catch (Exception ex)
        {
            // A failed mapping request keeps the previous _adGruplari and reports through the
            // banner.
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally
        {
            _adGrupYukleniyor = false;
        }
    }

    /// <summary>
    /// Builds a new form object so cancelling never touches the table row. Ids become strings for
    /// the select bindings, e.g. RoleId 7 becomes "7" and FacilityIds 2 and 5 become "2" and "5".
    /// </summary>
    private void AdGrupDuzenle(AdGrupDto? g)
    {
        _adGrupForm = g == null
            ? new AdGrupForm()
            : new AdGrupForm
            {
                Id = g.Id,
                GroupName = g.GroupName,
                RoleIdStr = g.RoleId.ToString(),
                FacilityIdsSec = g.FacilityIds.Select(i => i.ToString()).ToArray(),
                AutoCreate = g.AutoCreate,
                IsActive = g.IsActive,
                Note = g.Note
            };
        _adGrupFormAcik = true;
    }

    /// <summary>
    /// Both group name and role are required. The error goes to the page banner while the modal
    /// stays open.
    /// </summary>
    private async Task AdGrupKaydet()
    {
        if (string.IsNullOrWhiteSpace(_adGrupForm.GroupName) || string.IsNullOrEmpty(_adGrupForm.RoleIdStr))
        {
            _pageMessage = "AD grubu ve rol zorunlu.";
            return;
        }

        _adGrupKaydediliyor = true;
        try
        {
            // The name is trimmed and the string ids are parsed back to int; an empty selection
            // becomes an empty facility list. The property names are camelCase as the body is
            // built here.
            var body = new
            {
                groupName = _adGrupForm.GroupName.Trim(),
                roleId = int.Parse(_adGrupForm.RoleIdStr),
                facilityIds = _adGrupForm.FacilityIdsSec.Select(int.Parse).ToList(),
                autoCreate = _adGrupForm.AutoCreate,
                isActive = _adGrupForm.IsActive,
                note = _adGrupForm.Note
            };

            var client = ApiClient.Create();
            // Id 0 creates with POST; any other Id updates that mapping with PUT.
            if (_adGrupForm.Id == 0)
                await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.PostAsJsonAsync("api/Users/ad-groups", body));
            else
                await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.PutAsJsonAsync($"api/Users/ad-groups/{_adGrupForm.Id}", body));

            // Only reached when Dogrula completes without throwing; the modal closes and the table
            // reloads.
            _pageMessage = "Eşleme kaydedildi.";
            _adGrupFormAcik = false;
            await AdGruplariniYukle();
        }
        catch (Exception ex)
        {
            // On failure the modal stays open with the entered values, and the banner shows the
            // reason.
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally
        {
            // The save button becomes enabled again whatever the outcome.
            _adGrupKaydediliyor = false;
        }
    }

    /// <summary>
    /// The selection is captured and cleared first, so the dialog closes before the request and
    /// stays closed even if it fails.
    /// </summary>
    private async Task AdGrupSil()
    {
        var silinecek = _adGrupSilinecek;
        _adGrupSilinecek = null;

        // Guards against a click when nothing is selected.
        if (silinecek == null) return;
        try
        {
            var client = ApiClient.Create();
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.DeleteAsync($"api/Users/ad-groups/{silinecek.Id}"));
            // After success the mappings reload. The user list is not reloaded, because the
            // confirmation text states that granted roles stay.
            _pageMessage = "Eşleme silindi.";
            await AdGruplariniYukle();
        }
        catch (Exception ex)
        {
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// Same capture-then-clear pattern as AdGrupSil. No list reload follows, since the table shows
    /// no two-factor state.
    /// </summary>
    private async Task IkiAdimliSifirla()
    {
        var sifirlanacak = _ikiAdimliSifirlanacak;
        _ikiAdimliSifirlanacak = null;

        if (sifirlanacak == null) return;
        try
        {
            var client = ApiClient.Create();
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.PostAsync($"api/Users/{sifirlanacak.Id}/2fa-sifirla", null));
            // The success message names the user by username so the banner stays readable after
            // the dialog closes.
            _pageMessage = sifirlanacak.Username + ": iki adımlı doğrulama sıfırlandı, kullanıcı yeniden kuracak.";
        }
        catch (Exception ex)
        {
            _pageMessage = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
    }

    // -- Veri sınıfları ------------------------------------------------

    private sealed class UserIdDto
    {
        /// <summary>
        /// The only field SaveUser needs from the create response.
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// Result of the AD contact fill. The three counts are deserialized, but only Mesaj reaches the
    /// page.
    /// </summary>
    private sealed class AdTamamlaSonuc
    {
        public int Bakilan { get; set; }
        public int Guncellenen { get; set; }
        public int Bulunamayan { get; set; }
        public string Mesaj { get; set; } = "";
    }

    /// <summary>
    /// One mapping row from api/Users/ad-groups. RoleId and FacilityIds feed the edit form, while
    /// RolAdi and TesisAdlari are the names shown in the table.
    /// </summary>
    private sealed class AdGrupDto
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public bool AutoCreate { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string GroupName { get; set; } = "";
        public string RolAdi { get; set; } = "";
        public List<int> FacilityIds { get; set; } = new();
        public List<string> TesisAdlari { get; set; } = new();
        public string Note { get; set; } = "";
        public string CreatedBy { get; set; } = "";
    }

    /// <summary>
    /// Form buffer with string-typed role and facility selections, because the select bindings work
    /// on strings. IsActive starts true, so a new mapping is enabled unless unticked.
    /// </summary>
    private sealed class AdGrupForm
    {
        public int Id { get; set; }
        public bool AutoCreate { get; set; }
        public string GroupName { get; set; } = "";
        public string RoleIdStr { get; set; } = "";
        public string[] FacilityIdsSec { get; set; } = Array.Empty<string>();
        public bool IsActive { get; set; } = true;
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Row shape from api/Users. Roles and Facilities default to empty lists, which the table
    /// treats as no roles and unlimited scope.
    /// </summary>
    private sealed class UserDto
    {
        public int Id { get; set; }
        public bool IsAdUser { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset? LastLoginAt { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public List<RoleRef> Roles { get; set; } = new();
        public List<GroupRef> Facilities { get; set; } = new();
    }

    /// <summary>
    /// Legacy-scope response. LoadData shows the warning only when LegacyCount is above zero and
    /// FacilityCount is zero.
    /// </summary>
    private sealed class EskiKapsamDto
    {
        public int LegacyCount { get; set; }
        public int FacilityCount { get; set; }
        public List<string> Users { get; set; } = new();
    }

    /// <summary>
    /// Role id and name as embedded in each user. EditUser takes the ids and the table shows the
    /// names.
    /// </summary>
    private sealed class RoleRef
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Id and name pair used for a user's facilities and for the facility list itself.
    /// </summary>
    private sealed class GroupRef
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Roles from api/Users/roles. Only Id and Name are used on this page.
    /// </summary>
    private sealed class RoleDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// A directory search result. It has no panel id; the username is what AddAdUser posts and what
    /// the "already added" check compares.
    /// </summary>
    private sealed class AdUserDto
    {
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
    }

    /// <summary>Sayfa etkileşimli sunucu kipinde çalışır.</summary>
    private sealed class EtkilesimliSunucuModuAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The class carries this attribute, so the page runs with InteractiveServer: event
        /// handlers and rendering happen on the server over a live connection.
        /// </summary>
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
