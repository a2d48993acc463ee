/*
 * A Blazor page that lists device groups from the server API, shows the chosen group's member
 * devices and lets users with the manage permission create, edit and delete groups and add or
 * remove members. The markup is built by hand in BuildRenderTree from the component's fields.
 * Event handlers change those fields, call the API and reload lists, and each EventCallback
 * re-renders the page when its handler finishes. OnInitializedAsync loads the groups and their
 * member counts. Clicking a group runs SelectGroup and then LoadMembers, which also fills the
 * agent name cache once. Every member operation targets _selectedGroup, and _memberCounts is
 * patched after each add or remove.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The page is served at /device-groups and runs in interactive server mode through the nested
/// ServerRenderModeAttribute at the end of the class.
/// </summary>
[Route("/device-groups")]
[DeviceGroups.ServerRenderModeAttribute]
public class DeviceGroups : ComponentBase
{
    /// <summary>
    /// Bildirim.Hata shows the errors that the API handlers catch. Auth gates both the rendering
    /// and the initial load. ApiClient supplies a fresh HttpClient for each operation. JS is handed
    /// to SilmeOnayi for the confirmation dialogs before a delete or remove.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Holds the last list returned by api/DeviceGroup. LoadGroups replaces the whole list rather
    /// than changing it, so older references such as _selectedGroup can still point to objects from
    /// a previous load.
    /// </summary>
    private List<GroupDto> _groups = new();
    /// <summary>
    /// Members of the group in _selectedGroup. LoadMembers fills it, and it becomes empty when that
    /// load fails or after a group is deleted.
    /// </summary>
    private List<MemberDto> _members = new();
    /// <summary>
    /// Maps a group Id to its member count for the list badges. A group whose members request
    /// failed has no entry and shows 0 through GetValueOrDefault.
    /// </summary>
    private Dictionary<int, int> _memberCounts = new();
    private GroupDto? _selectedGroup;
    /// <summary>
    /// Bound to the create dialog. It is replaced only after a successful create, so cancelling the
    /// dialog keeps whatever was typed for the next time it opens.
    /// </summary>
    private GroupDto _newGroup = new();
    /// <summary>
    /// A field-by-field copy of the selected group made by ShowEditGroup. Edits in the dialog
    /// therefore leave the list row unchanged until the save succeeds and the list is reloaded.
    /// </summary>
    private GroupDto _editGroup = new();
    private bool _showCreateModal;
    private bool _showEditModal;
    private bool _showAddMemberModal;
    private List<AgentListItem> _availableAgents = new();
    /// <summary>
    /// A snapshot of member DeviceIdentifier values taken when the picker opens. BuildPickerItems
    /// uses it to hide agents that are already in the group.
    /// </summary>
    private HashSet<string> _existingIdentifiers = new();
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<string> _pickerDomains = new();
    /// <summary>
    /// A cache from AgentId to agent, used only by GetDisplayName. It is fetched only while it is
    /// empty, so an agent that registers after the first fill still shows its raw identifier. A
    /// duplicate AgentId makes ToDictionary throw, and LoadMembers then clears the member list.
    /// </summary>
    private Dictionary<string, AgentListItem> _agentMap = new();

    /// <summary>
    /// Holds only the inner SVG elements, not a full svg tag. The header, the stat box and the
    /// empty-state icon each wrap it in their own svg tag with their own size and extra paths.
    /// </summary>
    private const string UsersIconSvg = "<path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle>";
    private const string LabelStyle = "font-size:.8rem; font-weight:500; margin-bottom:4px; display:block;";
    /// <summary>
    /// The overlay and dialog styles below are shared by the create and edit dialogs, so both
    /// dialogs stay the same look.
    /// </summary>
    private const string OverlayStyle = "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;";
    private const string DialogStyle = "background:var(--bg-primary); border-radius:12px; width:480px; box-shadow:0 20px 60px rgba(0,0,0,.3);";
    private const string DialogHeaderStyle = "padding:16px 20px; border-bottom:1px solid var(--border-color); font-weight:600;";
    private const string DialogBodyStyle = "padding:20px; display:flex; flex-direction:column; gap:14px;";
    private const string DialogFooterStyle = "padding:12px 20px; border-top:1px solid var(--border-color); display:flex; justify-content:flex-end; gap:8px;";
    /// <summary>
    /// The newlines and indentation are kept as part of the label text next to the consent checkbox
    /// in both dialogs.
    /// </summary>
    private const string ConsentCheckboxText = "\n                    KVKK onayı gerekli (tarama öncesi onay alınmalı)\n                ";

    /// <summary>
    /// The sequence numbers are fixed per source position so that Blazor's diff can match frames
    /// between renders. When editing, add new numbers rather than reusing or renumbering existing
    /// ones, including inside loops, where every iteration repeats the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is emitted before the permission check, so it shows even to users who are
        // refused.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "KVKK Onay Grupları - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without the view permission only a refusal message renders, and the early return skips
        // everything below. OnInitializedAsync makes the same check, so no data is loaded either.
        if (!Auth.HasPermission("groups.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa basligi
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" + UsersIconSvg + "<path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg>\n            KVKK Onay Grupları\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(13, "\n                Bu gruplardaki bilgisayarlara uzak ekran ve dosya erişimi için, bilgisayardaki kullanıcının\n                ");
            note.AddMarkupContent(14, "<b>onayı</b> gerekir. Teknisyen bağlanmak istediğinde kullanıcının ekranında onay penceresi çıkar.<br>\n                Onay yalnızca o teknisyenin o bağlantısı için geçerlidir ve en fazla 8 saat sürer. Pencere 90 saniyede yanıtlanmazsa\n                bağlantı kurulmaz.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        // Only users with the manage permission see the create button. The same check hides the
        // edit, delete, add and remove controls further down.
        if (Auth.HasPermission("groups.manage"))
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-primary btn-sm");
            // Setting the flag is enough: the EventCallback re-renders the page afterwards, and
            // the _showCreateModal block then draws the dialog.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showCreateModal = true));
            builder.AddContent(18, "Yeni Grup");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n");

        // Ozet kutulari
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "me-mini-stats");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "me-mini-stat");
        builder.AddMarkupContent(24, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(59,130,246,.1); color:var(--accent-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" + UsersIconSvg + "</svg></div>\n        ");
        builder.OpenElement(25, "div");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "me-mini-stat-value");
        builder.AddContent(28, _groups.Count);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n            ");
        builder.AddMarkupContent(30, "<div class=\"me-mini-stat-label\">Toplam Grup</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "me-mini-stat");
        builder.AddMarkupContent(34, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(239,68,68,.1); color:var(--danger-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg></div>\n        ");
        builder.OpenElement(35, "div");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "me-mini-stat-value");
        // Counts only the groups whose RequiresConsent is true, using the same flag that adds the
        // KVKK badge and column elsewhere.
        builder.AddContent(38, _groups.Count(g => g.RequiresConsent));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n            ");
        builder.AddMarkupContent(40, "<div class=\"me-mini-stat-label\">KVKK Onaylı</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n\n");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "style", "display:grid; grid-template-columns:300px 1fr; gap:16px;");

        // Grup listesi
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "me-section");
        builder.AddMarkupContent(46, "<div class=\"me-section-header\">Gruplar</div>\n        ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "me-section-body");
        builder.AddAttribute(49, "style", "max-height:600px; overflow-y:auto;");
        // Each row's click handler captures that row's own g, because a foreach loop variable is
        // fresh on every iteration.
        foreach (var g in _groups)
        {
            builder.OpenElement(50, "div");
            // The active row is matched by Id rather than by reference, so the highlight still
            // works after LoadGroups has replaced the list objects.
            builder.AddAttribute(51, "class", "nav-item " + (_selectedGroup?.Id == g.Id ? "active" : ""));
            builder.AddAttribute(52, "style", "cursor:pointer; padding:10px 14px; border-bottom:1px solid var(--border-color);");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGroup(g)));
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "style", "display:flex; align-items:center; gap:8px;");
            builder.OpenElement(56, "div");
            // IconColor is placed straight into the inline style as the dot's background, so it
            // must be a CSS colour string such as the one the colour input produces.
            builder.AddAttribute(57, "style", "width:10px; height:10px; border-radius:50%; background:" + g.IconColor + ";");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                        ");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "style", "flex:1;");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "style", "font-weight:500; font-size:.85rem;");
            builder.AddContent(63, g.Name);
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                            ");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "style", "font-size:.75rem; color:var(--text-secondary);");
            builder.AddContent(67, g.GroupType);
            builder.AddContent(68, " ");
            // A group type of KVKK and the RequiresConsent flag are separate. The suffix follows
            // only the flag, whatever the type is.
            builder.AddContent(69, g.RequiresConsent ? " • KVKK" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                        ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "badge badge-secondary");
            builder.AddAttribute(73, "style", "font-size:.7rem;");
            builder.AddContent(74, _memberCounts.GetValueOrDefault(g.Id, 0));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The empty message appears only when no groups were loaded, including the case where the
        // first groups request failed.
        if (_groups.Count == 0)
        {
            builder.AddMarkupContent(75, "<div style=\"padding:30px; text-align:center; color:var(--text-secondary); font-size:.85rem;\">Henüz grup oluşturulmadı.</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n\n    ");

        // Secili grubun ayrintilari
        builder.OpenElement(77, "div");
        // The detail pane needs a selection. Deleting the group sets _selectedGroup back to null,
        // which brings back the placeholder in the else branch.
        if (_selectedGroup != null)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "me-section");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "me-section-header");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "style", "display:flex; align-items:center; gap:8px;");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "style", "width:12px; height:12px; border-radius:50%; background:" + _selectedGroup.IconColor + ";");
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                        ");
            builder.OpenElement(87, "span");
            builder.AddContent(88, _selectedGroup.Name);
            builder.CloseElement();
            if (_selectedGroup.RequiresConsent)
            {
                builder.AddMarkupContent(89, "<span class=\"badge badge-danger\" style=\"font-size:.7rem;\">KVKK Onay Gerekli</span>");
            }
            builder.CloseElement();
            if (Auth.HasPermission("groups.manage"))
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "style", "display:flex; gap:8px;");
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "class", "btn btn-secondary btn-sm");
                // ShowAddMember is async. The picker appears only after it has fetched the agents
                // and built the items.
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddMember));
                builder.AddContent(95, "Cihaz Ekle");
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n                            ");
                builder.OpenElement(97, "button");
                builder.AddAttribute(98, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowEditGroup));
                builder.AddMarkupContent(100, "Düzenle");
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                            ");
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteGroup));
                builder.AddContent(105, "Sil");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n                ");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "me-section-body");
            // An empty or null description renders no strip, so groups without one show the
            // members table directly under the header.
            if (!string.IsNullOrEmpty(_selectedGroup.Description))
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "style", "padding:10px 16px; background:var(--bg-secondary); font-size:.83rem; color:var(--text-secondary); border-bottom:1px solid var(--border-color);");
                builder.AddContent(111, _selectedGroup.Description);
                builder.CloseElement();
            }
            // An empty list also appears when LoadMembers failed, because its catch resets
            // _members.
            if (_members.Count == 0)
            {
                builder.AddMarkupContent(112, "<div style=\"padding:30px; text-align:center; color:var(--text-secondary); font-size:.85rem;\">Bu grupta henüz cihaz yok.</div>");
            }
            else
            {
                builder.OpenElement(113, "table");
                builder.AddAttribute(114, "class", "data-table");
                builder.OpenElement(115, "thead");
                builder.OpenElement(116, "tr");
                builder.AddMarkupContent(117, "<th>Cihaz</th>");
                builder.AddMarkupContent(118, "<th>Tip</th>");
                // The KVKK header and the matching cell in each row must use the same condition,
                // or the columns would no longer line up.
                if (_selectedGroup.RequiresConsent)
                {
                    builder.AddMarkupContent(119, "<th>KVKK</th>");
                }
                builder.AddMarkupContent(120, "<th style=\"width:80px;\"></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n                            ");
                builder.OpenElement(122, "tbody");
                foreach (var m in _members)
                {
                    builder.OpenElement(123, "tr");
                    builder.OpenElement(124, "td");
                    builder.AddAttribute(125, "style", "font-weight:500;");
                    builder.OpenComponent<MakineAdi>(126);
                    // Passes the machine name from the agent cache when one is known and otherwise
                    // the identifier, together with the raw identifier as AgentId.
                    builder.AddComponentParameter(127, "Ad", GetDisplayName(m.DeviceIdentifier));
                    builder.AddComponentParameter(128, "AgentId", m.DeviceIdentifier);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\n                                    ");
                    builder.OpenElement(130, "td");
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "badge badge-secondary");
                    builder.AddContent(133, m.DeviceType);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (_selectedGroup.RequiresConsent)
                    {
                        builder.AddMarkupContent(134, "<td><span class=\"badge badge-warning\" style=\"font-size:.7rem;\">Her bağlantıda kullanıcıya sorulur</span></td>");
                    }
                    builder.OpenElement(135, "td");
                    if (Auth.HasPermission("groups.manage"))
                    {
                        builder.OpenElement(136, "button");
                        builder.AddAttribute(137, "class", "btn btn-danger btn-sm");
                        builder.AddAttribute(138, "style", "font-size:.7rem; padding:2px 6px;");
                        // Each remove button captures its own member m, and RemoveMember uses that
                        // member's Id.
                        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMember(m)));
                        builder.AddMarkupContent(140, "Kaldır");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(141, "<div class=\"me-section\"><div class=\"me-section-body padded\" style=\"text-align:center; padding:60px;\"><div style=\"font-size:2rem; margin-bottom:12px; opacity:.3;\"><svg width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\">" + UsersIconSvg + "</svg></div>\n                    <div style=\"color:var(--text-secondary);\">Detayları görmek için bir grup seçin.</div></div></div>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Yeni grup penceresi
        if (_showCreateModal)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "style", OverlayStyle);
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "style", DialogStyle);
            // Stopping propagation keeps clicks inside the dialog from reaching the overlay. The
            // overlay has no click handler here, so clicking outside the dialog does not close it.
            builder.AddEventStopPropagationAttribute(146, "onclick", true);
            builder.AddMarkupContent(147, "<div style=\"" + DialogHeaderStyle + "\">Yeni Grup Oluştur</div>\n            ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "style", DialogBodyStyle);

            builder.OpenElement(150, "div");
            builder.AddMarkupContent(151, "<label style=\"" + LabelStyle + "\">Grup Adı</label>\n                    ");
            builder.OpenElement(152, "input");
            builder.AddAttribute(153, "type", "text");
            builder.AddAttribute(154, "class", "form-input");
            builder.AddAttribute(155, "placeholder", "Örn: Hukuk Bürosu");
            builder.AddAttribute(156, "style", "width:100%;");
            // The value, onchange binder and SetUpdatesAttributeName trio is the expanded form of
            // two-way binding. _newGroup.Name is updated when the input fires change, typically on
            // blur or Enter, not on each keystroke.
            builder.AddAttribute(157, "value", BindConverter.FormatValue(_newGroup.Name));
            builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newGroup.Name = value, _newGroup.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n                ");

            builder.OpenElement(160, "div");
            builder.AddMarkupContent(161, "<label style=\"" + LabelStyle + "\">Açıklama</label>\n                    ");
            builder.OpenElement(162, "input");
            builder.AddAttribute(163, "type", "text");
            builder.AddAttribute(164, "class", "form-input");
            builder.AddAttribute(165, "placeholder", "Grup açıklaması");
            builder.AddAttribute(166, "style", "width:100%;");
            builder.AddAttribute(167, "value", BindConverter.FormatValue(_newGroup.Description));
            builder.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newGroup.Description = value, _newGroup.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n                ");

            builder.OpenElement(170, "div");
            builder.AddMarkupContent(171, "<label style=\"" + LabelStyle + "\">Grup Tipi</label>\n                    ");
            builder.OpenElement(172, "select");
            builder.AddAttribute(173, "class", "form-input");
            builder.AddAttribute(174, "style", "width:100%;");
            // The option values are the strings stored in GroupType. Default matches GroupDto's
            // initial value, so a new group starts with that option selected.
            builder.AddAttribute(175, "value", BindConverter.FormatValue(_newGroup.GroupType));
            builder.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newGroup.GroupType = value, _newGroup.GroupType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(177, "option");
            builder.AddAttribute(178, "value", "Default");
            builder.AddMarkupContent(179, "Varsayılan");
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                        ");
            builder.OpenElement(181, "option");
            builder.AddAttribute(182, "value", "KVKK");
            builder.AddContent(183, "KVKK");
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                        ");
            builder.OpenElement(185, "option");
            builder.AddAttribute(186, "value", "Department");
            builder.AddContent(187, "Departman");
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n                        ");
            builder.OpenElement(189, "option");
            builder.AddAttribute(190, "value", "Location");
            builder.AddContent(191, "Konum");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n                ");

            builder.OpenElement(193, "div");
            builder.AddMarkupContent(194, "<label style=\"" + LabelStyle + "\">Renk</label>\n                    ");
            builder.OpenElement(195, "input");
            builder.AddAttribute(196, "type", "color");
            builder.AddAttribute(197, "style", "width:60px; height:32px; border:none; cursor:pointer;");
            builder.AddAttribute(198, "value", BindConverter.FormatValue(_newGroup.IconColor));
            builder.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newGroup.IconColor = value, _newGroup.IconColor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n                ");

            builder.OpenElement(201, "label");
            builder.AddAttribute(202, "style", "display:flex; align-items:center; gap:8px; font-size:.85rem; cursor:pointer;");
            builder.OpenElement(203, "input");
            builder.AddAttribute(204, "type", "checkbox");
            // The checkbox binds through the checked attribute and a bool binder rather than
            // value, so the flag takes the box's state directly.
            builder.AddAttribute(205, "checked", BindConverter.FormatValue(_newGroup.RequiresConsent));
            builder.AddAttribute(206, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _newGroup.RequiresConsent = value, _newGroup.RequiresConsent));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(207, ConsentCheckboxText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(208, "\n            ");

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "style", DialogFooterStyle);
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "btn btn-secondary btn-sm");
            // Cancel only hides the dialog and leaves _newGroup as it is, so reopening shows the
            // unsaved entries.
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showCreateModal = false));
            builder.AddMarkupContent(214, "İptal");
            builder.CloseElement();
            builder.AddMarkupContent(215, "\n                ");
            builder.OpenElement(216, "button");
            builder.AddAttribute(217, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateGroup));
            builder.AddMarkupContent(219, "Oluştur");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Grup duzenleme penceresi
        if (_showEditModal)
        {
            // The edit dialog mirrors the create dialog but is bound to _editGroup. A field added
            // to one dialog should be added to the other and to the copy in ShowEditGroup.
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "style", OverlayStyle);
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "style", DialogStyle);
            builder.AddEventStopPropagationAttribute(224, "onclick", true);
            builder.AddMarkupContent(225, "<div style=\"" + DialogHeaderStyle + "\">Grubu Düzenle</div>\n            ");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "style", DialogBodyStyle);

            builder.OpenElement(228, "div");
            builder.AddMarkupContent(229, "<label style=\"" + LabelStyle + "\">Grup Adı</label>\n                    ");
            builder.OpenElement(230, "input");
            builder.AddAttribute(231, "type", "text");
            builder.AddAttribute(232, "class", "form-input");
            builder.AddAttribute(233, "style", "width:100%;");
            builder.AddAttribute(234, "value", BindConverter.FormatValue(_editGroup.Name));
            builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editGroup.Name = value, _editGroup.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(236, "\n                ");

            builder.OpenElement(237, "div");
            builder.AddMarkupContent(238, "<label style=\"" + LabelStyle + "\">Açıklama</label>\n                    ");
            builder.OpenElement(239, "input");
            builder.AddAttribute(240, "type", "text");
            builder.AddAttribute(241, "class", "form-input");
            builder.AddAttribute(242, "style", "width:100%;");
            builder.AddAttribute(243, "value", BindConverter.FormatValue(_editGroup.Description));
            builder.AddAttribute(244, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editGroup.Description = value, _editGroup.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(245, "\n                ");

            builder.OpenElement(246, "div");
            builder.AddMarkupContent(247, "<label style=\"" + LabelStyle + "\">Grup Tipi</label>\n                    ");
            builder.OpenElement(248, "select");
            builder.AddAttribute(249, "class", "form-input");
            builder.AddAttribute(250, "style", "width:100%;");
            builder.AddAttribute(251, "value", BindConverter.FormatValue(_editGroup.GroupType));
            builder.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editGroup.GroupType = value, _editGroup.GroupType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(253, "option");
            builder.AddAttribute(254, "value", "Default");
            builder.AddMarkupContent(255, "Varsayılan");
            builder.CloseElement();
            builder.AddMarkupContent(256, "\n                        ");
            builder.OpenElement(257, "option");
            builder.AddAttribute(258, "value", "KVKK");
            builder.AddContent(259, "KVKK");
            builder.CloseElement();
            builder.AddMarkupContent(260, "\n                        ");
            builder.OpenElement(261, "option");
            builder.AddAttribute(262, "value", "Department");
            builder.AddContent(263, "Departman");
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n                        ");
            builder.OpenElement(265, "option");
            builder.AddAttribute(266, "value", "Location");
            builder.AddContent(267, "Konum");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n                ");

            builder.OpenElement(269, "div");
            builder.AddMarkupContent(270, "<label style=\"" + LabelStyle + "\">Renk</label>\n                    ");
            builder.OpenElement(271, "input");
            builder.AddAttribute(272, "type", "color");
            builder.AddAttribute(273, "style", "width:60px; height:32px; border:none; cursor:pointer;");
            builder.AddAttribute(274, "value", BindConverter.FormatValue(_editGroup.IconColor));
            builder.AddAttribute(275, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editGroup.IconColor = value, _editGroup.IconColor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n                ");

            builder.OpenElement(277, "label");
            builder.AddAttribute(278, "style", "display:flex; align-items:center; gap:8px; font-size:.85rem; cursor:pointer;");
            builder.OpenElement(279, "input");
            builder.AddAttribute(280, "type", "checkbox");
            builder.AddAttribute(281, "checked", BindConverter.FormatValue(_editGroup.RequiresConsent));
            builder.AddAttribute(282, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _editGroup.RequiresConsent = value, _editGroup.RequiresConsent));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(283, ConsentCheckboxText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(284, "\n            ");

            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "style", DialogFooterStyle);
            builder.OpenElement(287, "button");
            builder.AddAttribute(288, "class", "btn btn-secondary btn-sm");
            // Cancel hides the dialog and leaves the copy in _editGroup unused. The next
            // ShowEditGroup overwrites it from the selected group.
            builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showEditModal = false));
            builder.AddMarkupContent(290, "İptal");
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n                ");
            builder.OpenElement(292, "button");
            builder.AddAttribute(293, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateGroup));
            builder.AddContent(295, "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Cihaz ekleme secicisi
        if (_showAddMemberModal)
        {
            // The picker is rebuilt from _pickerItems on each render while _showAddMemberModal is
            // true. Confirm adds the chosen identifiers, cancel hides it, and refresh refetches
            // the agents.
            builder.OpenComponent<ComputerPicker>(296);
            builder.AddComponentParameter(297, "Title", "Gruba Cihaz Ekle");
            builder.AddComponentParameter(298, "Items", _pickerItems);
            builder.AddComponentParameter(299, "Domains", _pickerDomains);
            builder.AddComponentParameter(300, "ShowStatusFilter", true);
            // The highest AgentVersion is chosen by plain string comparison, so "1.9.0" ranks
            // above "1.10.0". With no agents MaxBy returns null, and the parameter is null.
            builder.AddComponentParameter(301, "CurrentVersion", _availableAgents.MaxBy(a => a.AgentVersion)?.AgentVersion);
            builder.AddComponentParameter(302, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, OnPickerConfirm));
            // Cancel only hides the picker. The agents and items stay in their fields until the
            // next ShowAddMember rebuilds them.
            builder.AddComponentParameter(303, "OnCancel", EventCallback.Factory.Create(this, () => _showAddMemberModal = false));
            builder.AddComponentParameter(304, "OnRefresh", EventCallback.Factory.Create(this, RefreshPickerAgents));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Loading is skipped without the view permission, which matches the early return in
    /// BuildRenderTree.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("groups.view")) return;
        await LoadGroups();
    }

    /// <summary>
    /// Each operation asks ApiClient for its own client instead of keeping one on the component.
    /// </summary>
    private HttpClient CreateClient() => ApiClient.Create();

    /// <summary>
    /// Makes one GET for the groups, then one GET per group, one after another, only to count
    /// members. Five groups therefore mean six requests. All failures here are silent: if the first
    /// request fails, _groups and _memberCounts keep their earlier contents, and no notification is
    /// shown.
    /// </summary>
    private async Task LoadGroups()
    {
        try
        {
            var http = CreateClient();
            _groups = await http.GetFromJsonAsync<List<GroupDto>>("api/DeviceGroup") ?? new();
            // Clearing before the refill drops counts for groups that no longer exist, for example
            // right after DeleteGroup.
            _memberCounts.Clear();
            foreach (var g in _groups)
            {
                // A failure for one group only skips its count, so that group's badge shows 0
                // while the others still load.
                try
                {
                    var members = await http.GetFromJsonAsync<List<MemberDto>>($"api/DeviceGroup/{g.Id}/members") ?? new();
                    _memberCounts[g.Id] = members.Count;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// The selection is set before the await. While the request is in flight, a render can show the
    /// new group's header above the previous group's members.
    /// </summary>
    private async Task SelectGroup(GroupDto group)
    {
        _selectedGroup = group;
        await LoadMembers();
    }

    /// <summary>
    /// Reloads the member list of _selectedGroup and fills the agent cache on first use. Any
    /// failure, including in the agent fetch after the members were loaded, leaves _members empty.
    /// </summary>
    private async Task LoadMembers()
    {
        if (_selectedGroup == null) return;
        try
        {
            var http = CreateClient();
            _members = await http.GetFromJsonAsync<List<MemberDto>>($"api/DeviceGroup/{_selectedGroup.Id}/members") ?? new();

            // Ajanlar tek kez cekilip cache'lenir
            if (_agentMap.Count == 0)
            {
                var agents = await http.GetFromJsonAsync<List<AgentListItem>>("api/Agents") ?? new();
                _agentMap = agents.ToDictionary(a => a.AgentId);
            }
        }
        catch { _members = new(); }
    }

    /// <summary>
    /// Falls back to the raw identifier when the cache has no matching agent, for example for a
    /// device that is not a known agent or was added after the cache was filled.
    /// </summary>
    private string GetDisplayName(string deviceIdentifier)
    {
        if (_agentMap.TryGetValue(deviceIdentifier, out var agent))
            return agent.MachineName;
        return deviceIdentifier;
    }

    /// <summary>
    /// Posts _newGroup and then reloads the whole list with counts. If the awaited call throws, the
    /// dialog stays open with the entries kept, and the exception is shown through Bildirim.Hata
    /// after HataCevirici.Turkce converts it.
    /// </summary>
    private async Task CreateGroup()
    {
        try
        {
            var http = CreateClient();
            await ApiYanit.Dogrula(http.PostAsJsonAsync("api/DeviceGroup", _newGroup));
            _showCreateModal = false;
            _newGroup = new();
            await LoadGroups();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Does nothing without a selection. Any property added to GroupDto must also be copied here,
    /// or the PUT in UpdateGroup sends that property's default value.
    /// </summary>
    private void ShowEditGroup()
    {
        if (_selectedGroup == null) return;
        _editGroup = new GroupDto
        {
            Id = _selectedGroup.Id,
            Name = _selectedGroup.Name,
            Description = _selectedGroup.Description,
            GroupType = _selectedGroup.GroupType,
            RequiresConsent = _selectedGroup.RequiresConsent,
            IconColor = _selectedGroup.IconColor,
            IsActive = _selectedGroup.IsActive
        };
        _showEditModal = true;
    }

    /// <summary>
    /// Unlike the other handlers, this checks IsSuccessStatusCode itself. A non-success status
    /// leaves the dialog open, and an exception is swallowed. In both cases no notification
    /// appears.
    /// </summary>
    private async Task UpdateGroup()
    {
        try
        {
            var http = CreateClient();
            var response = await http.PutAsJsonAsync($"api/DeviceGroup/{_editGroup.Id}", _editGroup);
            if (response.IsSuccessStatusCode)
            {
                _showEditModal = false;
                await LoadGroups();
                // Re-resolves the selection from the freshly loaded list so the detail header
                // shows the saved name, colour and consent flag. If the group is missing from the
                // new list, the selection becomes null. Members are not reloaded here.
                _selectedGroup = _groups.FirstOrDefault(g => g.Id == _editGroup.Id);
            }
        }
        catch { }
    }

    /// <summary>
    /// Asks for confirmation through JS first and stops if it is declined. The null check comes
    /// after the dialog, so it also covers a selection that disappeared while the dialog was open.
    /// </summary>
    private async Task DeleteGroup()
    {
        // MD-H1: silmeden onceki onay — geri alinmaz
        var ok = await SilmeOnayi.SorAsync(JS, "Grup silinsin mi?",
            "Grup ve üyelik listesi silinecek. Bu işlem geri alınamaz.", "Evet, sil");
        if (!ok) return;
        if (_selectedGroup == null) return;
        try
        {
            var http = CreateClient();
            await ApiYanit.Dogrula(http.DeleteAsync($"api/DeviceGroup/{_selectedGroup.Id}"));
            // The selection and the members are cleared before the reload so the detail pane falls
            // back to its placeholder.
            _selectedGroup = null;
            _members.Clear();
            await LoadGroups();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Takes the member snapshot and fetches the agent list fresh each time, independently of the
    /// _agentMap cache. If the fetch fails, the picker still opens with no items.
    /// </summary>
    private async Task ShowAddMember()
    {
        _existingIdentifiers = _members.Select(m => m.DeviceIdentifier).ToHashSet();
        try
        {
            var http = CreateClient();
            _availableAgents = await http.GetFromJsonAsync<List<AgentListItem>>("api/Agents") ?? new();
        }
        catch { _availableAgents = new(); }
        BuildPickerItems();
        _showAddMemberModal = true;
    }

    /// <summary>
    /// Keeps only the agents whose AgentId is not already a member. With members A and B and agents
    /// A, B and C, only C is offered. _pickerDomains is always reset to an empty list, so the
    /// picker receives no domains.
    /// </summary>
    private void BuildPickerItems()
    {
        _pickerItems = _availableAgents
            .Where(a => !_existingIdentifiers.Contains(a.AgentId))
            .Select(a => new ComputerPicker.PickerItem
            {
                Id = a.AgentId,
                Name = a.MachineName,
                Subtitle = $"{a.IpAddress} — {a.ActiveUser}",
                HasAgent = true,
                IsOnline = a.IsOnline,
                Badge = a.IsOnline ? "Çevrimiçi" : "Çevrimdışı",
                BadgeClass = a.IsOnline ? "badge-success" : "badge-secondary",
                Version = a.AgentVersion,
            }).ToList();
        _pickerDomains = new();
    }

    /// <summary>
    /// On a failed fetch the previous _availableAgents are kept. The items are rebuilt against the
    /// same _existingIdentifiers snapshot taken when the picker opened.
    /// </summary>
    private async Task RefreshPickerAgents()
    {
        try
        {
            var http = CreateClient();
            _availableAgents = await http.GetFromJsonAsync<List<AgentListItem>>("api/Agents") ?? new();
        }
        catch { }
        BuildPickerItems();
    }

    /// <summary>
    /// Does nothing without a selection or with an empty selection. Each post is awaited in turn,
    /// and the first failure stops the loop. With three devices selected and the second failing,
    /// the first stays added, the third is never sent, the picker stays open and the member list is
    /// not reloaded.
    /// </summary>
    private async Task OnPickerConfirm(HashSet<string> selected)
    {
        if (_selectedGroup == null || selected.Count == 0) return;
        try
        {
            // Sırayla ekle: gerçek sunucu doğrulama hatalarını yakala
            var http = CreateClient();
            foreach (var id in selected)
            {
                // Every added device is posted with DeviceType "Computer", whatever kind of agent
                // it is.
                await ApiYanit.Dogrula(http.PostAsJsonAsync($"api/DeviceGroup/{_selectedGroup.Id}/members",
                    new MemberDto { DeviceIdentifier = id, DeviceType = "Computer" }));
            }
            _showAddMemberModal = false;
            await LoadMembers();
            // The count is patched from the reloaded members so the list badge matches without
            // another LoadGroups round trip.
            _memberCounts[_selectedGroup!.Id] = _members.Count;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// The request uses member.Id, the membership record's Id, not the device identifier. After a
    /// successful remove, the members and the badge count are refreshed.
    /// </summary>
    private async Task RemoveMember(MemberDto member)
    {
        // MD-H1: silmeden onceki onay — gruptan cikarma listeyi etkiler
        var ok = await SilmeOnayi.SorAsync(JS, "Cihaz gruptan çıkarılsın mı?",
            "İşlem hemen uygulanır.", "Evet, çıkar");
        if (!ok) return;
        if (_selectedGroup == null) return;
        try
        {
            var http = CreateClient();
            await ApiYanit.Dogrula(http.DeleteAsync($"api/DeviceGroup/{_selectedGroup.Id}/members/{member.Id}"));
            await LoadMembers();
            _memberCounts[_selectedGroup.Id] = _members.Count;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Marks one membership as consented with a fixed ConsentGivenBy value and then reloads the
    /// members. The anonymous object is serialised with the property names exactly as written.
    /// </summary>
    private async Task GiveConsent(MemberDto member)
    {
        if (_selectedGroup == null) return;
        try
        {
            var http = CreateClient();
            await ApiYanit.Dogrula(http.PutAsJsonAsync($"api/DeviceGroup/{_selectedGroup.Id}/members/{member.Id}/consent",
                new { ConsentGiven = true, ConsentGivenBy = "IT Admin" }));
            await LoadMembers();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// The group shape exchanged with api/DeviceGroup. Its initial values are what a new group is
    /// created with, and GroupType's "Default" matches the first option in both dialogs.
    /// </summary>
    private sealed class GroupDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string GroupType { get; set; } = "Default";
        public bool RequiresConsent { get; set; }
        public string IconColor { get; set; } = "#3b82f6";
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// A membership record. Id appears in the remove and consent URLs, and DeviceIdentifier is
    /// matched against AgentId for names and for picker filtering.
    /// </summary>
    private sealed class MemberDto
    {
        public int Id { get; set; }
        public int GroupId { get; set; }
        public string DeviceIdentifier { get; set; } = "";
        public string DeviceType { get; set; } = "Computer";
        public bool ConsentGiven { get; set; }
        public DateTimeOffset? ConsentDate { get; set; }
        public string ConsentGivenBy { get; set; } = "";
    }

    /// <summary>
    /// The fields this page reads from api/Agents, used both for display names and for the picker
    /// items.
    /// </summary>
    private sealed class AgentListItem
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string ActiveUser { get; set; } = "";
        public string AgentVersion { get; set; } = "";
        public int Status { get; set; }
        /// <summary>
        /// A Status of 0 means offline and any other value means online, so a Status of 2 shows the
        /// online badge.
        /// </summary>
        public bool IsOnline => Status != 0;
    }

    /// <summary>
    /// Applied on the page class to select interactive server rendering for this page.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
