/*
 * Renders the roles page: each role appears as a card with user and permission counts and a
 * per-group permission summary, and a modal form creates or edits a role's name, description and
 * permission set. LoadData fills _roles and _allPermissions with two GET calls, on initialization
 * and again after each successful save and each confirmed delete. ShowAdd and EditRole seed the
 * shared form fields, TogglePerm and ToggleGroup change _formPerms while the form is open, and
 * SaveRole sends those fields as a POST or a PUT depending on _editId. Gruplar sets both the order
 * and the display label of permission groups, on the cards and in the form alike.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Components;

namespace MerkezKontrol.Web.Components.Pages
{
    /// <summary>
    /// The page answers at /roles and, through the nested attribute applied below, runs in
    /// interactive server mode, so every click handler here executes on the server and the page
    /// re-renders after it.
    /// </summary>
    [Route("/roles")]
    [RoleManagement.InteractiveServerModeAttribute]
    public class RoleManagement : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Only HasPermission is used, once per render, to decide whether the page body is drawn at
        /// all.
        /// </summary>
        [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = default!;
        /// <summary>
        /// Create() is called afresh in LoadData, SaveRole and DeleteRole, and each call's result
        /// is used for that operation only.
        /// </summary>
        [Inject] private MerkezKontrol.Web.Services.ServerApiClient ApiClient { get; set; } = default!;
        /// <summary>
        /// Passed to the delete confirmation helper, which needs JS interop to ask the user before
        /// a role is removed.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Shape of each element of the roles list returned by api/Users/roles; GetFromJsonAsync
        /// reads it with web JSON defaults, so camelCase property names in the response still bind
        /// to these properties.
        /// </summary>
        private sealed class RoleDto
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// When true, the card shows a label and a badge instead of the edit and delete
            /// buttons, so system roles cannot be opened in this form from the page.
            /// </summary>
            public bool IsSystem { get; set; }
            /// <summary>
            /// Full permission keys such as "agents.view"; the part before the first dot is the
            /// group key used for grouping on the cards and in the form.
            /// </summary>
            public List<string> Permissions { get; set; } = new();
            /// <summary>
            /// Shown on the card and summed into the "assigned users" figure at the top of the
            /// page.
            /// </summary>
            public int UserCount { get; set; }
        }

        // Yetki grupları bu sırayla gösterilir.
        private static readonly (string Key, string Name)[] Gruplar = {
            ("dashboard","Dashboard"), ("agents","Bilgisayarlar"), ("browser","Tarayıcı Geçmişi"),
            ("bitlocker","BitLocker Anahtarları"), ("sessions","Oturumlar, Bağlantılar ve Ekran Kaydı"),
            ("tags","Bilgisayar Etiketleri"),
            ("bulk","Toplu Komut"), ("tasks","Zamanlanmış Görevler"), ("messages","Mesajlar"),
            ("maintenance","Bakım"), ("autoshutdown","Otomatik Kapatma"),
            ("software","Yazılım"), ("licenses","Yazılım Lisansları"), ("files","Dosya Dağıtımı"),
            ("security","Güvenlik Merkezi"), ("usb","USB"), ("appblock","Uygulama Engelleme"),
            ("webfilter","İnternet Erişim Kuralları"), ("masaustu","Masaüstü Bilgi Ekranı"),
            ("alerts","Alarmlar ve İzleme"), ("tickets","Talep ve Destek"),
            ("deploy","Ajan Dağıtımı"), ("discovery","Bilgisayar Keşfi"),
            ("network","Ağ Cihazları ve Ağ Haritası"), ("printers","Yazıcılar"), ("vmware","VMware"),
            ("dhcp","DHCP Alarmları"),
            ("groups","IP Grupları ve KVKK Onay Grupları"), ("credentials","Tarama Kimlik Bilgileri"),
            ("scanlogs","Tarama Kayıtları"), ("adusers","AD Kullanıcıları"),
            ("facilities","Tesisler"), ("audit","İşlem Kaydı"), ("users","Panel Kullanıcıları"),
            ("roles","Roller"), ("settings","Ayarlar"), ("productlicense","Talvirio Lisansı"),
        };
        /// <summary>
        /// Replaced wholesale by LoadData; an empty or null response leaves an empty list, which
        /// renders zero cards and a total of 0.
        /// </summary>
        private List<RoleDto> _roles = new();
        /// <summary>
        /// Maps every known permission key to its display text; it drives the form's checkbox
        /// groups and gives the "of total" figure in RolOzeti.
        /// </summary>
        private Dictionary<string, string> _allPermissions = new();

        // Edit form
        private bool _showForm = false;
        /// <summary>
        /// Zero means the form creates a new role; a positive value is the Id of the role being
        /// edited and selects PUT over POST in SaveRole.
        /// </summary>
        private int _editId = 0;
        private string _formName = "";
        private string _formDesc = "";
        /// <summary>
        /// Cleared when the form opens and at the start of each save; the footer shows it only
        /// while it is non-empty.
        /// </summary>
        private string _formError = "";
        /// <summary>
        /// Always a new set, built in ShowAdd or EditRole, so toggling permissions never alters the
        /// list on a RoleDto and a cancelled edit leaves the card as it was.
        /// </summary>
        private HashSet<string> _formPerms = new();

        /// <summary>
        /// Each builder call carries a fixed sequence number that the renderer uses to match output
        /// between renders; numbers repeat on each pass through a loop and must stay literal
        /// constants in source order, so a new element needs its own unique numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "Rol Yönetimi - ");
                title.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Without roles.manage, only the page title and a message saying the user may not view
            // the page are rendered; no buttons, cards or form are built.
            if (!Auth.HasPermission("roles.manage"))
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            // Sayfa başlığı
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "me-page-title");
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg>\n            Rol & Yetki Yönetimi\n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
            {
                note.AddMarkupContent(13, "\n                Rol bir yetki kümesidir; kullanıcılara rol atanır ve rolü değiştirmek onu taşıyan herkesi etkiler.<br>\n                Hangi bilgisayarların görüleceği rolle değil, kullanıcıya atanan ");
                note.AddMarkupContent(14, "<b>tesislerle</b> belirlenir. Sahip olmadığınız bir\n                yetkiyi içeren rolü düzenleyemez ya da atayamazsınız.\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n    ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn-primary btn-sm");
            // ShowAdd resets every form field before opening, so fields left behind by an earlier
            // edit never carry into a new role.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAdd));
            builder.AddMarkupContent(19, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M12 5v14M5 12h14\"></path></svg>\n        Yeni Rol\n    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n\n");

            // Özet sayılar
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "me-mini-stats");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "me-mini-stat");
            builder.AddMarkupContent(25, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(139,92,246,.1); color:var(--purple-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg></div>\n        ");
            builder.OpenElement(26, "div");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "me-mini-stat-value");
            builder.AddContent(29, _roles.Count);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");
            builder.AddMarkupContent(31, "<div class=\"me-mini-stat-label\">Toplam Rol</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n    ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "me-mini-stat");
            builder.AddMarkupContent(35, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(59,130,246,.1); color:var(--accent-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"></path><circle cx=\"12\" cy=\"7\" r=\"4\"></circle></svg></div>\n        ");
            builder.OpenElement(36, "div");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "me-mini-stat-value");
            // Sums UserCount over all loaded roles; for example, roles with 3, 0 and 5 users show
            // 8.
            builder.AddContent(39, _roles.Sum(r => r.UserCount));
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n            ");
            builder.AddMarkupContent(41, "<div class=\"me-mini-stat-label\">Atanmış Kullanıcı</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n\n\n");

            // Rol kartları
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "display:grid; grid-template-columns:repeat(auto-fill, minmax(360px, 1fr)); gap:16px;");
            // One card per role, in the order the API returned them; there is no client-side
            // sorting.
            foreach (var r in _roles)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "me-section");
                builder.AddAttribute(47, "style", "margin-bottom:0;");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "me-section-header");
                builder.AddAttribute(50, "style", "padding:14px 16px;");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "style", "display:flex; align-items:center; gap:8px;");
                builder.AddMarkupContent(53, "<div style=\"width:32px; height:32px; border-radius:8px; background:rgba(139,92,246,.12); display:flex; align-items:center; justify-content:center;\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#8b5cf6\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg></div>\n                    ");
                builder.OpenElement(54, "div");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "style", "font-weight:600; font-size:.88rem;");
                builder.AddContent(57, r.Name);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                        ");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "style", "font-size:.73rem; color:var(--text-secondary);");
                builder.AddContent(61, r.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "style", "display:flex; gap:4px;");
                // System roles get a read-only label instead of buttons, so neither EditRole nor
                // DeleteRole can be reached for them from the card.
                if (r.IsSystem)
                {
                    builder.AddMarkupContent(65, "<span style=\"font-size:.7rem; color:var(--text-secondary); align-self:center;\" title=\"Sistem rolü değiştirilemez\">Değiştirilemez</span>");
                }
                else
                {
                    builder.OpenElement(66, "button");
                    builder.AddAttribute(67, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(68, "style", "font-size:.7rem; padding:3px 8px;");
                    // The lambda captures this iteration's r, so each card's button edits its own
                    // role.
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRole(r)));
                    builder.AddMarkupContent(70, "Düzenle");
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\n                        ");
                    builder.OpenElement(72, "button");
                    builder.AddAttribute(73, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(74, "style", "font-size:.7rem; padding:3px 8px;");
                    // Only the Id is passed; DeleteRole asks for confirmation before anything is
                    // sent.
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRole(r.Id)));
                    builder.AddContent(76, "Sil");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(77, "\n            ");
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "me-section-body");
                builder.AddAttribute(80, "style", "padding:14px 16px;");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "style", "display:flex; justify-content:space-between; margin-bottom:10px;");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "style", "font-size:.78rem; color:var(--text-secondary);");
                builder.AddMarkupContent(85, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"></path><circle cx=\"12\" cy=\"7\" r=\"4\"></circle></svg>\n                        ");
                builder.AddContent(86, r.UserCount);
                builder.AddMarkupContent(87, " kullanıcı\n                    ");
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n                    ");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "style", "font-size:.78rem; color:var(--text-secondary);");
                builder.AddMarkupContent(91, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M9 11l3 3L22 4\"></path><path d=\"M21 12v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11\"></path></svg>\n                        ");
                builder.AddContent(92, r.Permissions.Count);
                builder.AddMarkupContent(93, " yetki\n                    ");
                builder.CloseElement();
                // The "Sistem" badge sits beside the counts, so a system role is marked both in
                // the header and in the body.
                if (r.IsSystem)
                {
                    builder.AddMarkupContent(94, "<span class=\"badge badge-secondary\" style=\"font-size:.65rem;\">Sistem</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                ");
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "style", "display:flex; flex-wrap:wrap; gap:4px; max-height:80px; overflow-y:auto;");
                // One chip per permission group the role touches, ordered like the form; a role
                // holding "*" gets a single chip with no count.
                foreach (var (ad, sayi, toplam) in RolOzeti(r))
                {
                    builder.OpenElement(98, "span");
                    // When the group has no matching keys in _allPermissions, toplam is 0, and the
                    // tooltip and chip show the name alone with no "n/m" figure.
                    builder.AddAttribute(99, "title", toplam > 0 ? $"{ad}: {toplam} yetkinin {sayi} tanesi verilmiş" : ad);
                    builder.AddAttribute(100, "style", "font-size:.68rem; padding:2px 6px; border-radius:4px; background:var(--bg-primary); border:1px solid var(--border-color); color:var(--text-secondary);");
                    builder.AddContent(101, ad);
                    // For example, 2 of 4 "agents" permissions renders as the group label followed
                    // by " 2/4".
                    builder.AddContent(102, toplam > 0 ? $" {sayi}/{toplam}" : "");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Rol ekleme / düzenleme penceresi
            if (_showForm)
            {
                // The dialog is drawn only while _showForm is true; closing it just clears the
                // flag and keeps the field values until the next ShowAdd or EditRole.
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "modal-overlay");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "modal-content");
                builder.AddAttribute(107, "style", "width:min(680px, 94vw); max-width:94vw; max-height:85vh;");
                // Stops clicks inside the dialog from bubbling out to the overlay behind it.
                builder.AddEventStopPropagationAttribute(108, "onclick", true);
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "modal-header");
                builder.OpenElement(111, "span");
                // The title is chosen from _editId: positive means editing, zero means a new role.
                builder.AddContent(112, _editId > 0 ? "Rol Düzenle" : "Yeni Rol Oluştur");
                builder.CloseElement();
                builder.AddMarkupContent(113, "\n                ");
                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "class", "modal-close");
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showForm = false; }));
                builder.AddContent(117, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n            ");
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "style", "padding:20px; display:flex; flex-direction:column; gap:16px; overflow-y:auto; flex:1;");
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "style", "display:grid; grid-template-columns:repeat(auto-fit, minmax(200px, 1fr)); gap:14px;");
                builder.OpenElement(123, "div");
                builder.AddMarkupContent(124, "<label class=\"form-label\">Rol Adı</label>\n                        ");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "type", "text");
                builder.AddAttribute(127, "class", "form-input");
                builder.AddAttribute(128, "placeholder", "Örn: Helpdesk");
                // Bound on change, not on each keystroke, so _formName updates when the input
                // commits its value.
                builder.AddAttribute(129, "value", BindConverter.FormatValue(_formName));
                builder.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, value => _formName = value, _formName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(131, "\n                    ");
                builder.OpenElement(132, "div");
                builder.AddMarkupContent(133, "<label class=\"form-label\">Açıklama</label>\n                        ");
                builder.OpenElement(134, "input");
                builder.AddAttribute(135, "type", "text");
                builder.AddAttribute(136, "class", "form-input");
                builder.AddAttribute(137, "placeholder", "Bu rolün görevi");
                builder.AddAttribute(138, "value", BindConverter.FormatValue(_formDesc));
                builder.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, value => _formDesc = value, _formDesc));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n\n                ");
                builder.OpenElement(141, "div");
                builder.AddMarkupContent(142, "<label class=\"form-label\" style=\"margin-bottom:8px;\">Yetkiler</label>");

                // Groups every known permission by the text before its first dot and orders the
                // groups by their position in Gruplar, with unknown group keys after all known
                // ones and sorted by key. For example, "dashboard.view" (index 0) comes before
                // "agents.view" (index 1).
                var permGroups = _allPermissions
                    .GroupBy(kv => kv.Key.Split('.')[0])
                    .OrderBy(g => GrupSirasi(g.Key))
                    .ThenBy(g => g.Key);
                foreach (var group in permGroups)
                {
                    // Materialized once so the same list feeds the select-all check, the count and
                    // the toggle closure below.
                    var groupPerms = group.ToList();
                    // All() is true only when every permission in the group is already in
                    // _formPerms; a group is never empty here because GroupBy yields only groups
                    // that have members.
                    var allSelected = groupPerms.All(kv => _formPerms.Contains(kv.Key));

                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "style", "margin-bottom:12px; border:1px solid var(--border-color); border-radius:8px; overflow:hidden;");
                    builder.OpenElement(145, "div");
                    builder.AddAttribute(146, "style", "padding:8px 12px; background:var(--bg-primary); display:flex; align-items:center; gap:8px; cursor:pointer; font-size:.82rem; font-weight:500;");
                    // Captures allSelected as it was at render time: clicking a fully selected
                    // group clears all of it, and clicking a partly or wholly unselected group
                    // selects all of it.
                    builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(groupPerms, !allSelected)));
                    builder.OpenElement(148, "svg");
                    builder.AddAttribute(149, "width", "14");
                    builder.AddAttribute(150, "height", "14");
                    builder.AddAttribute(151, "viewBox", "0 0 24 24");
                    // A filled checkbox icon marks a fully selected group; a partly selected group
                    // shows an empty box, and its "(n/m)" count tells how much is chosen.
                    builder.AddAttribute(152, "fill", allSelected ? "#3b82f6" : "none");
                    builder.AddAttribute(153, "stroke", allSelected ? "#3b82f6" : "var(--text-secondary)");
                    builder.AddAttribute(154, "stroke-width", "2");
                    builder.AddMarkupContent(155, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"></rect>");
                    if (allSelected)
                    {
                        builder.AddMarkupContent(156, "<polyline points=\"9 11 12 14 22 4\" stroke=\"white\" stroke-width=\"2.5\"></polyline>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(157, "\n                                ");
                    // A key with no dot, such as "*", forms its own group, and PermGroupName
                    // labels it separately.
                    builder.AddContent(158, PermGroupName(group.Key));
                    builder.AddMarkupContent(159, "\n                                ");
                    builder.OpenElement(160, "span");
                    builder.AddAttribute(161, "style", "font-size:.7rem; color:var(--text-secondary); font-weight:400;");
                    builder.AddContent(162, "(");
                    // Counts selected keys in this group against its total; for example, 1
                    // selected of 3 renders "(1/3)".
                    builder.AddContent(163, groupPerms.Count(kv => _formPerms.Contains(kv.Key)));
                    builder.AddContent(164, "/");
                    builder.AddContent(165, groupPerms.Count);
                    builder.AddContent(166, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(167, "\n                            ");
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "style", "padding:8px 12px; display:flex; flex-wrap:wrap; gap:6px;");
                    foreach (var kv in groupPerms)
                    {
                        // Copied to a local so the click lambda below uses this permission's key.
                        var key = kv.Key;
                        var selected = _formPerms.Contains(key);
                        builder.OpenElement(170, "div");
                        builder.AddAttribute(171, "style",
                            "display:flex; align-items:center; gap:4px; padding:4px 8px; border-radius:5px; cursor:pointer; font-size:.76rem; border:1px solid "
                            + (selected ? "#3b82f6" : "var(--border-color)")
                            + "; background:" + (selected ? "rgba(59,130,246,.08)" : "transparent")
                            + "; color:" + (selected ? "#3b82f6" : "var(--text-secondary)") + ";");
                        // Like the group toggle, it flips the state captured at render time: a
                        // selected chip is removed and an unselected one is added.
                        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePerm(key, !selected)));
                        builder.AddContent(173, kv.Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(174, "\n            ");
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "modal-footer");
                // The error text sits in the footer beside the buttons and stays until the next
                // open or save clears it.
                if (!string.IsNullOrEmpty(_formError))
                {
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "style", "color:var(--danger-text); font-size:.82rem; flex:1;");
                    builder.AddContent(179, _formError);
                    builder.CloseElement();
                }
                builder.OpenElement(180, "button");
                builder.AddAttribute(181, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showForm = false; }));
                builder.AddMarkupContent(183, "İptal");
                builder.CloseElement();
                builder.AddMarkupContent(184, "\n                ");
                builder.OpenElement(185, "button");
                builder.AddAttribute(186, "class", "btn btn-primary btn-sm");
                // SaveRole is async; the page re-renders after it completes, showing either the
                // refreshed cards or the error text.
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRole));
                builder.AddContent(188, "Kaydet");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // This style block is emitted on every authorized render, after the cards and any open
            // dialog, and defines the modal and label classes used above.
            builder.AddMarkupContent(189, "<style>\n    .modal-overlay { position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center; backdrop-filter:blur(2px); }\n    .modal-content { background:var(--bg-secondary); border-radius:12px; box-shadow:0 20px 60px rgba(0,0,0,.3); display:flex; flex-direction:column; max-height:90vh; }\n    .modal-header { padding:16px 20px; border-bottom:1px solid var(--border-color); font-weight:600; font-size:.95rem; display:flex; justify-content:space-between; align-items:center; }\n    .modal-close { background:none; border:none; font-size:1.3rem; cursor:pointer; color:var(--text-secondary); padding:0 4px; line-height:1; }\n    .modal-close:hover { color:var(--text-primary); }\n    .modal-footer { padding:14px 20px; border-top:1px solid var(--border-color); display:flex; justify-content:flex-end; gap:8px; align-items:center; }\n    .form-label { display:block; font-size:.8rem; font-weight:500; margin-bottom:5px; color:var(--text-secondary); }\n</style>");
        }

        protected override async Task OnInitializedAsync()
        {
            // The first render may run before this completes, showing zero roles until LoadData
            // returns.
            await LoadData();
        }


        /// <summary>
        /// Runs the two GETs one after the other; a null body falls back to an empty collection,
        /// while an error status makes GetFromJsonAsync throw, and nothing here catches it.
        /// </summary>
        private async Task LoadData()
        {
            var client = ApiClient.Create();
            _roles = await client.GetFromJsonAsync<List<RoleDto>>("api/Users/roles") ?? new();
            _allPermissions = await client.GetFromJsonAsync<Dictionary<string, string>>("api/Users/permissions") ?? new();
        }

        private void ShowAdd()
        {
            // Zero in _editId marks the form as a new role for both the title and SaveRole.
            _editId = 0; _formName = ""; _formDesc = ""; _formPerms = new(); _formError = "";
            _showForm = true;
        }

        private void EditRole(RoleDto r)
        {
            _editId = r.Id;
            _formName = r.Name;
            _formDesc = r.Description;
            // Copies the role's permissions into a new set so edits stay local until saved;
            // duplicate keys in the list collapse into one.
            _formPerms = new HashSet<string>(r.Permissions);
            _formError = "";
            _showForm = true;
        }

        /// <summary>
        /// Both the create and update paths send the same body: name, description and the selected
        /// keys as a list, whose order follows the HashSet and is not significant.
        /// </summary>
        private async Task SaveRole()
        {
            _formError = "";
            var client = ApiClient.Create();
            // The inputs are sent as they stand; any check on the name or on permissions the user
            // may not grant comes back from the server as an error response.
            var body = new { Name = _formName, Description = _formDesc, Permissions = _formPerms.ToList() };

            HttpResponseMessage res;
            // Any positive _editId updates that role by Id; zero creates a new one.
            if (_editId > 0)
                res = await client.PutAsJsonAsync($"api/Users/roles/{_editId}", body);
            else
                res = await client.PostAsJsonAsync("api/Users/roles", body);

            if (res.IsSuccessStatusCode)
            {
                _showForm = false;
                // The dialog is closed first and the cards are then reloaded, so counts reflect
                // what the server stored.
                await LoadData();
            }
            else
            {
                // On failure the form stays open with its entries intact. With no message in the
                // body, the generic "Hata" is shown.
                _formError = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(res) ?? "Hata";
            }
        }

        private async Task DeleteRole(int id)
        {
            // Returns at once if the user declines, so no request is sent and the list is not
            // reloaded.
            if (!await MerkezKontrol.Web.Services.SilmeOnayi.SorAsync(JS,
                "Rol silinsin mi?", "Bu rolü taşıyan kullanıcılar rolün yetkilerini kaybeder. Bu işlem geri alınamaz.", "Evet, sil")) return;
            var client = ApiClient.Create();
            // The DELETE response is passed to the shared response helper.
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(client.DeleteAsync($"api/Users/roles/{id}"));
            // The list is reloaded after the helper returns, so the removed card disappears and
            // the totals update.
            await LoadData();
        }

        /// <summary>
        /// Adding a key that is already present or removing one that is absent leaves the set
        /// unchanged, so repeated clicks cannot produce duplicates.
        /// </summary>
        private void TogglePerm(string p, bool v)
        {
            if (v) _formPerms.Add(p); else _formPerms.Remove(p);
        }

        /// <summary>
        /// Applies the same add or remove to every key in the group; the caller chooses the
        /// direction from the group's state at render time.
        /// </summary>
        private void ToggleGroup(List<KeyValuePair<string, string>> perms, bool selectAll)
        {
            foreach (var kv in perms)
            {
                if (selectAll) _formPerms.Add(kv.Key);
                else _formPerms.Remove(kv.Key);
            }
        }

        /// <summary>
        /// Rolün hangi grupları açtığı ve her gruptaki sayı; kart okunabilir kalsın diye uzun listeyi açmıyoruz.
        /// "*" yetkisi tek başına "Tüm yetkiler" olarak gösterilir.
        /// </summary>
        private List<(string Ad, int Sayi, int Toplam)> RolOzeti(RoleDto r)
        {
            // A role holding "*" is shown as a single chip even if it also lists other keys.
            if (r.Permissions.Contains("*"))
                return new() { ("Tüm yetkiler", 0, 0) };
            // Each group chip gets its label, how many of the role's permissions fall in it, and
            // how many keys that group has in _allPermissions. For example, a role with
            // "agents.view", "agents.edit" and "usb.view", where the catalog has four "agents" and
            // two "usb" keys, yields ("Bilgisayarlar", 2, 4) then ("USB", 1, 2).
            return r.Permissions
                .GroupBy(p => p.Split('.')[0])
                .OrderBy(g => GrupSirasi(g.Key))
                .ThenBy(g => g.Key)
                .Select(g => (PermGroupName(g.Key), g.Count(),
                    _allPermissions.Keys.Count(k => k.Split('.')[0] == g.Key)))
                .ToList();
        }

        /// <summary>Modül anahtarı Türkçe ada çevirir; tanımsızsa anahtarın kendisi görünür, yutulmaz.</summary>
        private static string PermGroupName(string key) => key == "*"
            ? "Tüm Yetkiler"
            : Gruplar.FirstOrDefault(g => g.Key == key).Name ?? key;

        /// <summary>Gruplar dizisindeki sıra; tanınmayan modül en sona düşer, yutulmaz.</summary>
        private static int GrupSirasi(string key)
        {
            // A linear search of Gruplar; its index is the sort key, so reordering that array
            // reorders the groups on the cards and in the form.
            var i = Array.FindIndex(Gruplar, g => g.Key == key);
            // Every unknown key ties at int.MaxValue, and callers then sort those by key with
            // ThenBy.
            return i >= 0 ? i : int.MaxValue;
        }

        /// <summary>
        /// Applied to the page class so the component uses interactive server rendering without
        /// relying on any setting outside this file.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
