/*
 * Renders the dashboard page that lists managed computers (agents) as cards or as a table, with
 * status counters, a free-text search, status, facility and tag filters, a recent-connections
 * strip, per-agent action popups, bulk operations and confirmation modals. Agent data arrives
 * through HubConnectionService events: the handlers replace or patch the _agents list and
 * re-render through InvokeAsync, and every render and filter reads a ToList snapshot of that list.
 * Tags, the latest agent version, user display names, künye numbers and facility names come from
 * REST calls started once after the first render, while the view mode and recent connections are
 * kept in browser local storage. Commands go either through the hub (restart, shutdown, WOL, live
 * messages) or to REST endpoints (updates, record deletion, uninstall, service restart), and the
 * busy flags set around each call decide button states and labels in the next render.
 */
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Routable page at the site root that keeps all dashboard state in private fields; it implements
/// IAsyncDisposable so it can detach the hub event handlers it attaches on its first render.
/// </summary>
[Route("/")]
[Home.InteractiveServerRenderMode]
public class Home : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only by ViewAgentDetail, to open an agent's detail view in its own tab.
    /// </summary>
    [Inject] private RemoteSessionService Oturumlar { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private LocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private IConfiguration Configuration { get; set; } = default!;
    /// <summary>
    /// Supplies the künye lookup: whether the feature is enabled, whether querying is available,
    /// the source name shown in the popup title and the URL built for a number.
    /// </summary>
    [Inject] private KunyeSorguAyari KunyeSorgu { get; set; } = default!;
    /// <summary>
    /// Each REST call in this page asks it for a client with Create and uses that client for all
    /// requests of that call.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Source of the agent list, status, removal, remote-session and deploy-progress events, and
    /// the object through which connection attempts and hub commands (remote command, WOL, admin
    /// message) are sent.
    /// </summary>
    [Inject] private HubConnectionService HubService { get; set; } = default!;

    // volatile: _agents hub thread'inde atanıyor (OnAgentList/OnAgentStatus); render thread'i FilteredAgents ile okur
    private volatile List<AgentHeartbeat> _agents = new();
    /// <summary>
    /// Ids of agents that currently have a remote session; the hub handler assigns a new set
    /// instead of editing this one, so a render never reads a half-filled set.
    /// </summary>
    private HashSet<string> _remoteAgents = new();
    /// <summary>
    /// Newest first, at most 10 entries after SaveRecentConnection trims it; loaded from local
    /// storage on first render and cleared by the Temizle button.
    /// </summary>
    private List<RecentConnection> _recentConnections = new();
    /// <summary>
    /// Agent id to künye number; filled from the server and updated after a save. Only non-empty
    /// numbers are stored, and a blank save removes the entry.
    /// </summary>
    private Dictionary<string, string> _kunyeMap = new();
    /// <summary>
    /// Starts true so künye numbers already in the map are shown until LoadKunyeEnabled reads the
    /// real setting.
    /// </summary>
    private bool _kunyeEnabled = true;
    /// <summary>
    /// Free-text search term; empty means no text filtering in FilteredAgents.
    /// </summary>
    private string _searchTerm = string.Empty;
    /// <summary>
    /// Empty for all statuses, an AgentStatus name such as "Online" compared against the enum's
    /// string form, or one of the special values "LongOffline" and "Outdated" that FilteredAgents
    /// handles separately.
    /// </summary>
    private string _statusFilter = string.Empty;
    /// <summary>
    /// Empty for all facilities, the sentinel "(atanmamış)" for agents without a facility, or a
    /// facility name compared ignoring case; OnInitialized may preset it from the query string.
    /// </summary>
    private string _tesisFilter = string.Empty;
    /// <summary>
    /// Sorted, distinct facility names offered in the filter, rebuilt by TesisleriTazele; while it
    /// is empty, both the facility select and the table's Tesis column are hidden.
    /// </summary>
    private List<string> _tesisler = new();
    // Ajanların bildirdiği tesisler; liste yenilense de filtrede ve tabloda kalır.
    private readonly Dictionary<string, string> _tesisHarita = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All tags from the server, used to fill the tag select; the card chips use _agentTagMap
    /// instead.
    /// </summary>
    private List<TagDto> _tags = new();
    /// <summary>
    /// Agent id to the tags assigned to it, used for the chips on cards and for the tag filter;
    /// LoadTags replaces the whole dictionary at once.
    /// </summary>
    private Dictionary<string, List<TagDto>> _agentTagMap = new();
    private HashSet<string> _tagFilteredAgentIds = new();
    /// <summary>
    /// Selected tag id; 0 is the "all tags" option and turns tag filtering off.
    /// </summary>
    private int _tagFilter;
    private string _viewMode = "card"; // "card" or "list"
    /// <summary>
    /// Set by the connection attempt and set true by any agent list arriving; while false the page
    /// shows the spinner or the connection error panel instead of the empty-state message.
    /// </summary>
    private bool _connected;
    // Bağlantı hiç kurulamadıysa (ör. sunucu servisi çalışmıyor) sonsuz spinner yerine hata + yeniden dene.
    private bool _baglantiHatasi;
    /// <summary>
    /// True while HubaYenidenBaglan runs; it disables the retry button and changes its label so
    /// attempts do not overlap.
    /// </summary>
    private bool _baglaniyor;
    /// <summary>
    /// Agent whose card popup is open, empty string for none; the toggle methods keep it and
    /// _recentPopupAgentId from both being set.
    /// </summary>
    private string _actionPopupAgentId = "";
    /// <summary>
    /// Latest deployable agent version from the server; while it is empty no agent counts as
    /// outdated, and the Outdated filter option, warning icons and update controls stay hidden.
    /// </summary>
    private string _latestVersion = "";
    /// <summary>
    /// Agents with an update request in flight; membership disables their update buttons and makes
    /// UpdateAgent ignore a repeated click for the same agent.
    /// </summary>
    private readonly HashSet<string> _updatingAgents = new();
    private readonly Dictionary<string, string> _updateStatus = new(); // "queued", "sent" or "failed"
    /// <summary>
    /// True from the start of a bulk update until every target went out directly, the request
    /// failed, or a BatchCompleted progress event arrived; OnAgentDeployProgress ignores events
    /// while it is false.
    /// </summary>
    private bool _updatingAll;
    /// <summary>
    /// Whether the bulk update dropdown under the Güncelle button is open.
    /// </summary>
    private bool _showUpdateMenu;
    /// <summary>
    /// Agent whose künye number the edit modal is changing; SaveKunye builds its request path from
    /// it.
    /// </summary>
    private string _kunyeEditAgentId = "";
    private string _kunyeEditValue = "";
    private bool _showKunyeModal;
    /// <summary>
    /// Whether the künye lookup popup with the embedded page is shown; QueryKunye sets it only when
    /// a number exists.
    /// </summary>
    private bool _showKunyePopup;
    private string _kunyePopupNo = "";
    // Agent bazlı state
    private HashSet<string> _selectedAgents = new();
    private bool _selectMode;
    private bool _showBulkConfirm;
    /// <summary>
    /// Either "restart" or "shutdown"; it is passed unchanged as the hub command name and also
    /// picks the modal's icon, title, colour and label.
    /// </summary>
    private string _bulkAction = "";
    private string _bulkConfirmMessage = "";
    /// <summary>
    /// Agents the restart/shutdown modal acts on: the connected part of the selection, or a single
    /// agent chosen from an action popup.
    /// </summary>
    private List<string> _bulkTargetIds = new();
    private bool _executingBulk;
    private bool _showMessageModal;
    /// <summary>
    /// One agent id, or several ids joined with commas for a bulk message; SendSingleMessage splits
    /// it back into a list.
    /// </summary>
    private string _msgTargetAgentId = "";
    private string _msgTargetName = "";
    private string _msgTitle = "";
    private string _msgBody = "";
    /// <summary>
    /// Priority value sent with the message; the select offers info, success, warning and urgent.
    /// </summary>
    private string _msgPriority = "info";
    private bool _sendingMsg;
    /// <summary>
    /// Total number of agents in the running bulk update; set from the batch response and then
    /// overwritten by each deploy-progress event.
    /// </summary>
    private int _updateTotal;
    private int _updateCompleted;
    private int _updateSuccessCount;
    private int _updateFailCount;
    /// <summary>
    /// Facility names fetched from the server; TesisleriTazele merges them with the names agents
    /// report.
    /// </summary>
    private List<string> _tesisUctan = new();
    /// <summary>
    /// Account name without domain mapped to a human display name, keys compared ignoring case;
    /// used for card labels, tooltips, the table's user column and the search.
    /// </summary>
    private Dictionary<string, string> _userDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Job id returned by the batch update request; while set, deploy-progress events from other
    /// jobs are ignored.
    /// </summary>
    private string _updateJobId = "";
    /// <summary>
    /// True while BulkRemoteServiceRestart waits for the server; it disables the service restart
    /// button and changes its label.
    /// </summary>
    private bool _serviceRestarting;
    /// <summary>
    /// Agent whose popup is open in the recent-connections strip, empty string for none.
    /// </summary>
    private string _recentPopupAgentId = "";
    private bool _showDeleteConfirm;
    private bool _executingDelete;
    /// <summary>
    /// Offline selected agents captured when the delete modal opens; ExecuteDeleteAgents acts on
    /// this list, so changes to the selection after opening do not change what is deleted.
    /// </summary>
    private List<string> _deleteTargetIds = new();
    private bool _showUninstallConfirm;
    private bool _executingUninstall;
    /// <summary>
    /// Connected selected agents captured when the uninstall modal opens; ExecuteUninstallAgents
    /// sends exactly this list.
    /// </summary>
    private List<string> _uninstallTargetIds = new();

    /// <summary>
    /// Builds the whole page from top to bottom: title, header strip, recent connections, bulk
    /// toolbar, card or table view, status messages and modals, then the scroll-to-top button. The
    /// first argument of each builder call is a sequence number Blazor's diff uses to match output
    /// between renders, so each call site keeps its own fixed value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        // The page title content is given as a child fragment of PageTitle and is built from two
        // literal parts.
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, "Dashboard - ");
            baslik.AddContent(3, "Talvirio");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");

        // One copy of the list is taken so the counters and the recent-connections strip see the
        // same agents even if a hub handler assigns a new _agents list during this render.
        var tumAjanlar = _agents.ToList();
        UstSeritCiz(__builder, tumAjanlar);
        SonBaglantilarCiz(__builder, tumAjanlar);
        // The bulk toolbar needs both select mode and the restart permission; the select mode
        // button itself is only shown to users with that permission.
        if (_selectMode && Auth.HasPermission("agents.restart"))
            TopluIslemCubuguCiz(__builder);
        // Any value other than "card", including an unexpected one restored from local storage,
        // falls back to the table view.
        if (_viewMode == "card")
            KartGorunumuCiz(__builder);
        else
            ListeGorunumuCiz(__builder);
        // Status messages and modals are emitted after the agent views so the fixed overlays come
        // last; each helper decides on its own whether it outputs anything.
        DurumMesajlariCiz(__builder);
        KunyePencereleriCiz(__builder);
        MesajPenceresiCiz(__builder);
        OnayPencereleriCiz(__builder);

        // Scroll-to-top button; ScrollToTop calls a page script function through JS interop and
        // ignores any failure.
        __builder.OpenElement(830, "button");
        __builder.AddAttribute(831, "class", "scroll-to-top");
        __builder.AddAttribute(832, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollToTop));
        __builder.AddAttribute(833, "title", "Yukarı Çık");
        __builder.AddMarkupContent(834, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\"><polyline points=\"18 15 12 9 6 15\"></polyline></svg>");
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws the header card: four counters, the help note, the view toggle, then search and filter
    /// controls and the action buttons for updates, select mode and deployment. Counters use the
    /// full snapshot, not FilteredAgents, so search and filters never change them. Toplam counts
    /// every agent whatever its status, while the other three chips count only Online, Offline and
    /// Busy respectively.
    /// </summary>
    private void UstSeritCiz(RenderTreeBuilder __builder, List<AgentHeartbeat> tumAjanlar)
    {
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "card");
        __builder.AddAttribute(7, "style", "margin-bottom:16px;");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "liste-serit liste-serit-sayilar");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "stats-grid");

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "stat-chip");
        __builder.AddMarkupContent(14, "<span class=\"stat-chip-dot\" style=\"background:#3b82f6;\"></span>\n");
        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "stat-chip-value");
        __builder.AddContent(17, tumAjanlar.Count);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n");
        __builder.AddMarkupContent(19, "<span class=\"stat-chip-label\">Toplam</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n");

        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "stat-chip");
        __builder.AddMarkupContent(23, "<span class=\"stat-chip-dot\" style=\"background:#22c55e;\"></span>\n");
        __builder.OpenElement(24, "span");
        __builder.AddAttribute(25, "class", "stat-chip-value");
        __builder.AddAttribute(26, "style", "color:var(--success-text);");
        __builder.AddContent(27, tumAjanlar.Count(a => a.Status == AgentStatus.Online));
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n");
        __builder.AddMarkupContent(29, "<span class=\"stat-chip-label\">Çevrimiçi</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n");

        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "stat-chip");
        __builder.AddMarkupContent(33, "<span class=\"stat-chip-dot\" style=\"background:#ef4444;\"></span>\n");
        __builder.OpenElement(34, "span");
        __builder.AddAttribute(35, "class", "stat-chip-value");
        __builder.AddAttribute(36, "style", "color:var(--danger-text);");
        __builder.AddContent(37, tumAjanlar.Count(a => a.Status == AgentStatus.Offline));
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\n");
        __builder.AddMarkupContent(39, "<span class=\"stat-chip-label\">Çevrimdışı</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n");

        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "stat-chip");
        __builder.AddMarkupContent(43, "<span class=\"stat-chip-dot\" style=\"background:#f59e0b;\"></span>\n");
        __builder.OpenElement(44, "span");
        __builder.AddAttribute(45, "class", "stat-chip-value");
        __builder.AddAttribute(46, "style", "color:var(--warning-text);");
        __builder.AddContent(47, tumAjanlar.Count(a => a.Status == AgentStatus.Busy));
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\n");
        __builder.AddMarkupContent(49, "<span class=\"stat-chip-label\">Meşgul</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n");

        // SayfaNotu receives the help text as child content; the text describes behaviour found
        // elsewhere on this page, such as the search fields and the Eski Versiyon filter.
        __builder.OpenComponent<SayfaNotu>(51);
        __builder.AddAttribute(52, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(53, "\nYönettiğiniz bilgisayarlar ve anlık durumları. Kartın solundaki renk bandı durumu gösterir;\narama kutusu makine adı, IP, açıklama ve kullanıcıda arar.<br>\nBilgisayarın adına tıklayınca ayrıntısı yeni bir sekmede açılır ve bu ekran yerinde kalır.\nBirden çok bilgisayar seçerek toplu işlem yapabilirsiniz; çevrimdışı bilgisayarlara komut gönderilmez.\n");
            not.AddMarkupContent(54, "<b>Eski Versiyon</b> süzgeci, ajanı dağıtılan sürümden eski olan bilgisayarları gösterir.\n");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(55, "\n");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "liste-serit-islem");
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "class", "view-toggle");
        __builder.OpenElement(60, "button");
        // The active class marks the button of the current view mode.
        __builder.AddAttribute(61, "class", "view-toggle-btn " + (_viewMode == "card" ? "active" : ""));
        // SetViewMode changes the field and stores the choice in local storage, so the next visit
        // opens in the same mode.
        __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode("card")));
        __builder.AddAttribute(63, "title", "Kart görünümü");
        __builder.AddMarkupContent(64, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"3\" y=\"3\" width=\"7\" height=\"7\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\"></rect><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\"></rect><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\"></rect></svg>");
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\n");
        __builder.OpenElement(66, "button");
        __builder.AddAttribute(67, "class", "view-toggle-btn " + (_viewMode == "list" ? "active" : ""));
        __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode("list")));
        __builder.AddAttribute(69, "title", "Liste görünümü");
        __builder.AddMarkupContent(70, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"></path></svg>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(71, "\n");
        __builder.OpenElement(72, "div");
        __builder.AddAttribute(73, "class", "liste-serit");
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "liste-serit-filtre");
        __builder.OpenElement(76, "input");
        __builder.AddAttribute(77, "type", "text");
        __builder.AddAttribute(78, "placeholder", "Makine adı, açıklama, IP, kullanıcı ara...");
        __builder.AddAttribute(79, "class", "form-input liste-arama");
        __builder.AddAttribute(80, "value", BindConverter.FormatValue(_searchTerm));
        // Bound on input, so each keystroke updates _searchTerm and the next render filters again;
        // the selects below bind on change instead.
        __builder.AddAttribute(81, "oninput", EventCallback.Factory.CreateBinder(this, deger => _searchTerm = deger, _searchTerm));
        // Tells the renderer which attribute the binding writes, so the element's value and the
        // field stay in step when the user types.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(82, "\n");

        __builder.OpenElement(83, "select");
        __builder.AddAttribute(84, "class", "form-input liste-filtre");
        __builder.AddAttribute(85, "value", BindConverter.FormatValue(_statusFilter));
        __builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, deger => _statusFilter = deger, _statusFilter));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(87, "option");
        __builder.AddAttribute(88, "value");
        __builder.AddMarkupContent(89, "Tüm Durumlar");
        __builder.CloseElement();
        __builder.AddMarkupContent(90, "\n");
        __builder.OpenElement(91, "option");
        __builder.AddAttribute(92, "value", "Online");
        __builder.AddMarkupContent(93, "Çevrimiçi");
        __builder.CloseElement();
        __builder.AddMarkupContent(94, "\n");
        __builder.OpenElement(95, "option");
        __builder.AddAttribute(96, "value", "Offline");
        __builder.AddMarkupContent(97, "Çevrimdışı");
        __builder.CloseElement();
        __builder.AddMarkupContent(98, "\n");
        __builder.OpenElement(99, "option");
        __builder.AddAttribute(100, "value", "Busy");
        __builder.AddMarkupContent(101, "Meşgul");
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\n");
        __builder.OpenElement(103, "option");
        // LongOffline is not an AgentStatus name; FilteredAgents treats it as Offline agents last
        // seen at least 15 days ago.
        __builder.AddAttribute(104, "value", "LongOffline");
        __builder.AddMarkupContent(105, "15+ Gün Çevrimdışı");
        __builder.CloseElement();
        // The Outdated option appears only once the latest version is known, because IsOutdated
        // has nothing to compare against before that.
        if (!string.IsNullOrEmpty(_latestVersion))
        {
            __builder.OpenElement(106, "option");
            __builder.AddAttribute(107, "value", "Outdated");
            __builder.AddContent(108, "Eski Versiyon");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The facility select is hidden while no facility names are known; the table hides its
        // Tesis column under the same condition.
        if (_tesisler.Count > 0)
        {
            __builder.OpenElement(109, "select");
            __builder.AddAttribute(110, "class", "form-input liste-filtre");
            __builder.AddAttribute(111, "value", BindConverter.FormatValue(_tesisFilter));
            __builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, deger => _tesisFilter = deger, _tesisFilter));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(113, "option");
            __builder.AddAttribute(114, "value");
            __builder.AddMarkupContent(115, "Tüm Tesisler");
            __builder.CloseElement();
            foreach (var tesis in _tesisler)
            {
                __builder.OpenElement(116, "option");
                __builder.AddAttribute(117, "value", tesis);
                __builder.AddContent(118, tesis);
                __builder.CloseElement();
            }
            // The sentinel value "(atanmamış)" is recognised by FilteredAgents and selects agents
            // whose facility name resolves to empty in TesisAdi.
            __builder.OpenElement(119, "option");
            __builder.AddAttribute(120, "value", "(atanmamış)");
            __builder.AddMarkupContent(121, "— Atanmamış —");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(122, "select");
        __builder.AddAttribute(123, "class", "form-input liste-filtre");
        __builder.AddAttribute(124, "value", BindConverter.FormatValue(_tagFilter));
        // The binder converts the chosen option's value to int; the first option's value 0 means
        // all tags.
        __builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, deger => _tagFilter = deger, _tagFilter));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(126, "option");
        __builder.AddAttribute(127, "value", "0");
        __builder.AddMarkupContent(128, "Tüm Etiketler");
        __builder.CloseElement();
        foreach (var tag in _tags)
        {
            __builder.OpenElement(129, "option");
            __builder.AddAttribute(130, "value", tag.Id);
            __builder.AddMarkupContent(131, "&#9679; ");
            __builder.AddContent(132, tag.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(133, "\n");
        __builder.OpenElement(134, "div");
        __builder.AddAttribute(135, "class", "liste-serit-islem");
        // Update controls appear only with the update permission and at least one outdated agent;
        // OutdatedAgents is recomputed from a fresh snapshot on every access, several times per
        // render.
        if (Auth.HasPermission("agents.update") && OutdatedAgents.Any())
        {
            // While a bulk update runs, a disabled button shows completed/total in place of the
            // dropdown, so a second bulk update cannot be started from here.
            if (_updatingAll)
            {
                __builder.OpenElement(136, "button");
                __builder.AddAttribute(137, "class", "btn btn-warning btn-sm");
                __builder.AddAttribute(138, "disabled");
                __builder.AddAttribute(139, "style", "white-space:nowrap; font-size:.78rem;");
                __builder.AddMarkupContent(140, "\nGüncelleniyor (");
                __builder.AddContent(141, _updateCompleted);
                __builder.AddContent(142, "/");
                __builder.AddContent(143, _updateTotal);
                __builder.AddMarkupContent(144, ")...\n");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(145, "div");
                __builder.AddAttribute(146, "style", "position:relative; display:inline-block;");
                __builder.OpenElement(147, "button");
                __builder.AddAttribute(148, "class", "btn btn-warning btn-sm");
                // The button only opens or closes the dropdown; the update itself starts from one
                // of its menu items.
                __builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showUpdateMenu = !_showUpdateMenu; }));
                __builder.AddAttribute(150, "style", "white-space:nowrap; font-size:.78rem;");
                __builder.AddMarkupContent(151, "\nGüncelle (");
                __builder.AddContent(152, OutdatedAgents.Count);
                __builder.AddMarkupContent(153, ") ▾\n");
                __builder.CloseElement();
                if (_showUpdateMenu)
                {
                    const string menuStil = "display:block; width:100%; text-align:left; padding:8px 14px; font-size:.82rem; color:#1a1a1a; background:transparent; border:none; cursor:pointer;";
                    __builder.OpenElement(154, "div");
                    __builder.AddAttribute(155, "style", "position:absolute; top:100%; left:0; z-index:1050; min-width:220px; background:#fff; border:1px solid #d1d5db; border-radius:6px; box-shadow:0 4px 12px rgba(0,0,0,.2); margin-top:2px; padding:4px 0;");
                    // Menu counts split outdated agents by Bagli(), the same test
                    // UpdateFilteredAgents uses to pick online and offline targets, so the shown
                    // counts match what each item sends.
                    var cevrimiciSayi = OutdatedAgents.Count(a => a.Status.Bagli());
                    var cevrimdisiSayi = OutdatedAgents.Count(a => !a.Status.Bagli());

                    __builder.OpenElement(156, "button");
                    __builder.AddAttribute(157, "style", menuStil);
                    __builder.AddAttribute(158, "onmouseover", "this.style.background='#f3f4f6'");
                    __builder.AddAttribute(159, "onmouseout", "this.style.background='transparent'");
                    // Each menu item passes its filter key to UpdateFilteredAgents, which closes
                    // the menu before doing anything else.
                    __builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateFilteredAgents("online")));
                    __builder.AddMarkupContent(161, "\n🟢 Sadece Online ");
                    __builder.OpenElement(162, "strong");
                    __builder.AddContent(163, "(");
                    __builder.AddContent(164, cevrimiciSayi);
                    __builder.AddContent(165, ")");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(166, "\n");

                    __builder.OpenElement(167, "button");
                    __builder.AddAttribute(168, "style", menuStil);
                    __builder.AddAttribute(169, "onmouseover", "this.style.background='#f3f4f6'");
                    __builder.AddAttribute(170, "onmouseout", "this.style.background='transparent'");
                    __builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateFilteredAgents("offline")));
                    __builder.AddMarkupContent(172, "\n🔴 Sadece Offline ");
                    __builder.OpenElement(173, "strong");
                    __builder.AddContent(174, "(");
                    __builder.AddContent(175, cevrimdisiSayi);
                    __builder.AddContent(176, ")");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(177, "\n<div style=\"border-top:1px solid #e5e7eb; margin:4px 0;\"></div>\n");

                    __builder.OpenElement(178, "button");
                    __builder.AddAttribute(179, "style", menuStil);
                    __builder.AddAttribute(180, "onmouseover", "this.style.background='#f3f4f6'");
                    __builder.AddAttribute(181, "onmouseout", "this.style.background='transparent'");
                    __builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateFilteredAgents("all")));
                    __builder.AddMarkupContent(183, "\n🔄 Tümünü Güncelle ");
                    __builder.OpenElement(184, "strong");
                    __builder.AddContent(185, "(");
                    __builder.AddContent(186, OutdatedAgents.Count);
                    __builder.AddContent(187, ")");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Progress block: successes, failures only when there are any, and a bar whose fill
            // width is the completed share as a whole percentage.
            if (_updatingAll && _updateTotal > 0)
            {
                __builder.OpenElement(188, "div");
                __builder.AddAttribute(189, "style", "min-width:160px;");
                __builder.OpenElement(190, "div");
                __builder.AddAttribute(191, "style", "display:flex; justify-content:space-between; font-size:.65rem; color:var(--text-muted); margin-bottom:2px;");
                __builder.OpenElement(192, "span");
                __builder.AddContent(193, _updateSuccessCount);
                __builder.AddContent(194, " OK");
                __builder.CloseElement();
                if (_updateFailCount > 0)
                {
                    __builder.OpenElement(195, "span");
                    __builder.AddAttribute(196, "style", "color:var(--danger-text);");
                    __builder.AddContent(197, _updateFailCount);
                    __builder.AddContent(198, " hata");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(199, "\n");
                __builder.OpenElement(200, "div");
                __builder.AddAttribute(201, "style", "height:4px; background:var(--bg-secondary); border-radius:2px; overflow:hidden;");
                __builder.OpenElement(202, "div");
                // Integer division truncates: 3 of 8 done gives 300 / 8 = 37, so the bar reads
                // 37%; a zero total gives 0.
                var yuzde = _updateTotal > 0 ? _updateCompleted * 100 / _updateTotal : 0;
                __builder.AddAttribute(203, "style", "height:100%; width:" + yuzde.ToString() + "%; background:#f59e0b; border-radius:2px; transition:width .3s;");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        // The select mode button needs the same permission that gates the bulk toolbar, so a user
        // without it never enters select mode.
        if (Auth.HasPermission("agents.restart"))
        {
            __builder.OpenElement(204, "button");
            __builder.AddAttribute(205, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelectMode));
            __builder.AddAttribute(207, "style", "white-space:nowrap; font-size:.78rem;");
            __builder.AddContent(208, _selectMode ? "Seçimi Kapat" : "Toplu İşlem");
            __builder.CloseElement();
        }
        // Shown only with the deploy permission; GoToDeploy navigates to the deploy page.
        if (Auth.HasPermission("deploy.execute"))
        {
            __builder.OpenElement(209, "button");
            __builder.AddAttribute(210, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToDeploy));
            __builder.AddAttribute(212, "style", "white-space:nowrap;");
            __builder.AddMarkupContent(213, "+ Ajan Dağıt");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws the recent-connections strip from a copy of the stored list. Entries whose agent is
    /// not in the current snapshot are skipped, so when every stored entry is stale the label and
    /// the Temizle button still appear with nothing between them. Each entry shows a green or red
    /// dot from Bagli(), the machine name, the IP and a relative time from FormatTimeAgo.
    /// </summary>
    private void SonBaglantilarCiz(RenderTreeBuilder __builder, List<AgentHeartbeat> tumAjanlar)
    {
        var sonBaglantilar = _recentConnections.ToList();
        if (sonBaglantilar.Count == 0) return;

        __builder.OpenElement(214, "div");
        __builder.AddAttribute(215, "class", "son-baglantilar-satir");
        __builder.AddMarkupContent(216, "<span class=\"son-baglantilar-etiket\">Son Bağlantılar:</span>\n");
        __builder.OpenElement(217, "div");
        __builder.AddAttribute(218, "class", "son-baglantilar");
        foreach (var rc in sonBaglantilar)
        {
            var ajan = tumAjanlar.FirstOrDefault(a => a.AgentId == rc.AgentId);
            if (ajan == null) continue;
            var bagli = ajan.Status.Bagli();
            __builder.OpenElement(219, "div");
            __builder.AddAttribute(220, "style", "position:relative; display:inline-block;");
            __builder.OpenElement(221, "button");
            __builder.AddAttribute(222, "class", "recent-conn-btn");
            // Clicking an entry opens or closes its own popup and closes any open card popup.
            __builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRecentPopup(rc.AgentId)));
            __builder.OpenElement(224, "span");
            __builder.AddAttribute(225, "class", "recent-conn-dot");
            __builder.AddAttribute(226, "style", "background:" + (bagli ? "#22c55e" : "#ef4444") + ";");
            __builder.CloseElement();
            __builder.AddMarkupContent(227, "\n");
            __builder.OpenElement(228, "div");
            __builder.AddAttribute(229, "style", "display:flex; flex-direction:column; align-items:flex-start; line-height:1.2;");
            __builder.OpenElement(230, "span");
            __builder.AddAttribute(231, "style", "font-weight:600;");
            __builder.AddContent(232, ajan.MachineName);
            __builder.CloseElement();
            __builder.AddMarkupContent(233, "\n");
            __builder.OpenElement(234, "span");
            __builder.AddAttribute(235, "style", "font-size:.6rem; color:var(--text-muted);");
            __builder.AddContent(236, ajan.IpAddress ?? "—");
            __builder.AddMarkupContent(237, " · ");
            __builder.AddContent(238, FormatTimeAgo(rc.ConnectedAt));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The popup reuses AgentActionButtons and stops click propagation, so clicks on its
            // buttons reach no handler on the enclosing elements.
            if (_recentPopupAgentId == rc.AgentId)
            {
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "class", "agent-action-popup");
                __builder.AddAttribute(241, "style", "top:100%; left:0; margin-top:4px;");
                __builder.AddEventStopPropagationAttribute(242, "onclick", true);
                __builder.AddContent(243, AgentActionButtons(ajan));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(244, "\n");
        __builder.OpenElement(245, "button");
        __builder.AddAttribute(246, "class", "son-baglantilar-temizle");
        // Clears both the in-memory list and the stored key; the strip disappears at the next
        // render because the list is empty.
        __builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearRecentConnections));
        __builder.AddContent(248, "Temizle");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws the bulk toolbar. Each button is enabled only when the selection holds at least one
    /// agent the action can use: restart, shutdown, message and uninstall need a connected one
    /// (Bagli), WOL, service restart and record deletion need an Offline one, and task cleanup
    /// needs any selection. The handlers filter the selection again by the same rule, WOL also
    /// requiring a MAC address, so mixed selections act only on the eligible agents.
    /// </summary>
    private void TopluIslemCubuguCiz(RenderTreeBuilder __builder)
    {
        // The {0} placeholder is filled with each button's background colour through
        // string.Format.
        const string dugmeStil = "font-size:.75rem; padding:4px 10px; background:{0}; color:white;";
        const string svgBas = "<svg width=\"12\" height=\"12\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" style=\"vertical-align:-1px;\">";

        __builder.OpenElement(249, "div");
        __builder.AddAttribute(250, "class", "card");
        __builder.AddAttribute(251, "style", "margin-bottom:10px; display:flex; align-items:center; gap:8px; flex-wrap:wrap; padding:10px 16px; background:var(--bg-secondary); border:1px solid var(--primary); border-radius:8px;");
        __builder.OpenElement(252, "label");
        __builder.AddAttribute(253, "style", "font-size:.82rem; display:flex; align-items:center; gap:6px; cursor:pointer; user-select:none;");
        __builder.OpenElement(254, "input");
        __builder.AddAttribute(255, "type", "checkbox");
        // Checked when the number of selected ids equals the number of filtered agents; it
        // compares counts, not membership.
        __builder.AddAttribute(256, "checked", _selectedAgents.Count == FilteredAgents.Count);
        __builder.AddAttribute(257, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
        __builder.AddAttribute(258, "style", "accent-color:var(--primary);");
        __builder.CloseElement();
        __builder.AddMarkupContent(259, "\nTümünü Seç\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(260, "\n");
        __builder.OpenElement(261, "span");
        __builder.AddAttribute(262, "style", "font-size:.82rem; color:var(--text-secondary);");
        __builder.AddContent(263, _selectedAgents.Count);
        __builder.AddMarkupContent(264, " seçili");
        __builder.CloseElement();
        __builder.AddMarkupContent(265, "\n<div style=\"width:1px; height:20px; background:var(--border-color);\"></div>\n");

        __builder.OpenElement(266, "button");
        __builder.AddAttribute(267, "class", "btn btn-sm");
        __builder.AddAttribute(268, "style", string.Format(dugmeStil, "var(--warning-fill)"));
        __builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowBulkConfirm("restart")));
        // GetAgent returns null for ids no longer in the list, and the == true comparison treats
        // those as not connected.
        __builder.AddAttribute(270, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status.Bagli() == true));
        __builder.AddMarkupContent(271, svgBas + "<path d=\"M23 4v6h-6\"></path><path d=\"M1 20v-6h6\"></path><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>\nYeniden Başlat\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(272, "\n");

        __builder.OpenElement(273, "button");
        __builder.AddAttribute(274, "class", "btn btn-sm");
        __builder.AddAttribute(275, "style", string.Format(dugmeStil, "var(--danger-fill)"));
        __builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowBulkConfirm("shutdown")));
        __builder.AddAttribute(277, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status.Bagli() == true));
        __builder.AddMarkupContent(278, svgBas + "<path d=\"M18.36 6.64a9 9 0 1 1-12.73 0\"></path><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line></svg>\nKapat\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(279, "\n");

        __builder.OpenElement(280, "button");
        __builder.AddAttribute(281, "class", "btn btn-sm");
        __builder.AddAttribute(282, "style", string.Format(dugmeStil, "var(--success-fill)"));
        __builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkWakeOnLan));
        // WOL is enabled by any selected Offline agent; BulkWakeOnLan then returns without doing
        // anything if none of them has a MAC address.
        __builder.AddAttribute(284, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status == AgentStatus.Offline));
        __builder.AddMarkupContent(285, svgBas + "<path d=\"M13 2L3 14h9l-1 8 10-12h-9l1-8z\"></path></svg>\nWOL Uyandır\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(286, "\n");

        __builder.OpenElement(287, "button");
        __builder.AddAttribute(288, "class", "btn btn-sm");
        __builder.AddAttribute(289, "style", string.Format(dugmeStil, "var(--warning-fill)"));
        __builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkRemoteServiceRestart));
        // Also disabled while a service restart request is running, so only one such request is in
        // flight from this page.
        __builder.AddAttribute(291, "disabled", _serviceRestarting || !_selectedAgents.Any(id => GetAgent(id)?.Status == AgentStatus.Offline));
        __builder.AddMarkupContent(292, svgBas + "<path d=\"M23 4v6h-6\"></path><path d=\"M1 20v-6h6\"></path><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>");
        if (_serviceRestarting)
            __builder.AddContent(293, "Restart ediliyor...");
        else
            __builder.AddContent(294, "Servis Restart");
        __builder.CloseElement();
        __builder.AddMarkupContent(295, "\n");

        __builder.OpenElement(296, "button");
        __builder.AddAttribute(297, "class", "btn btn-sm");
        __builder.AddAttribute(298, "style", string.Format(dugmeStil, "var(--accent-fill)"));
        __builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBulkMessage));
        __builder.AddAttribute(300, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status.Bagli() == true));
        __builder.AddMarkupContent(301, svgBas + "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path></svg>\nToplu Mesaj\n");
        __builder.CloseElement();

        if (Auth.HasPermission("agents.manage"))
        {
            __builder.OpenElement(302, "button");
            __builder.AddAttribute(303, "class", "btn btn-sm");
            __builder.AddAttribute(304, "style", string.Format(dugmeStil, "var(--info-fill)"));
            __builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GorevTemizligineGit));
            // Task cleanup needs only a non-empty selection; status plays no part here.
            __builder.AddAttribute(306, "disabled", _selectedAgents.Count == 0);
            __builder.AddMarkupContent(307, svgBas + "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle><polyline points=\"12 6 12 12 16 14\"></polyline></svg>\nGörev Temizle\n");
            __builder.CloseElement();
        }
        if (Auth.HasPermission("deploy.execute"))
        {
            __builder.OpenElement(308, "button");
            __builder.AddAttribute(309, "class", "btn btn-sm");
            __builder.AddAttribute(310, "style", string.Format(dugmeStil, "var(--danger-fill)"));
            __builder.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteConfirm));
            __builder.AddAttribute(312, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status == AgentStatus.Offline));
            __builder.AddMarkupContent(313, svgBas + "<polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\"></path></svg>\nSil (Yeniden Kur İçin)\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(314, "\n");
            __builder.OpenElement(315, "button");
            __builder.AddAttribute(316, "class", "btn btn-sm");
            __builder.AddAttribute(317, "style", string.Format(dugmeStil, "#7c2d12"));
            __builder.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowUninstallConfirm));
            __builder.AddAttribute(319, "disabled", !_selectedAgents.Any(id => GetAgent(id)?.Status.Bagli() == true));
            __builder.AddMarkupContent(320, svgBas + "<path d=\"M3 6h18\"></path><path d=\"M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\"></path><path d=\"M10 11v6\"></path><path d=\"M14 11v6\"></path><path d=\"M5 6l1 14a2 2 0 0 0 2 2h8a2 2 0 0 0 2-2l1-14\"></path></svg>\nMakineden Kaldır\n");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws one card per agent in FilteredAgents order. A card click toggles the agent's selection
    /// in select mode and its action popup otherwise. Each card shows a status band, a remote
    /// badge, the name with a previous-name tooltip, description, user, a CPU bar, IP and RAM,
    /// tags, the version with its update control, the künye number and the last-seen time.
    /// </summary>
    private void KartGorunumuCiz(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(321, "div");
        __builder.AddAttribute(322, "class", "agent-grid");
        // Each lambda below captures this iteration's agent, so every card's handlers act on their
        // own agent.
        foreach (var agent in FilteredAgents)
        {
            __builder.OpenElement(323, "div");
            __builder.AddAttribute(324, "class", "agent-card " + DurumSinifi(agent.Status));
            __builder.AddAttribute(325, "aria-label", agent.MachineName + " — " + DurumMetni(agent.Status));
            __builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (_selectMode) ToggleAgentSelection(agent.AgentId);
                else ToggleActionPopup(agent.AgentId);
            }));
            // The popup sits inside the card and stops click propagation, so pressing one of its
            // buttons does not also run the card's handler and toggle the popup.
            if (_actionPopupAgentId == agent.AgentId)
            {
                __builder.OpenElement(327, "div");
                __builder.AddAttribute(328, "class", "agent-action-popup");
                __builder.AddAttribute(329, "style", "bottom:8px; right:8px;");
                __builder.AddEventStopPropagationAttribute(330, "onclick", true);
                __builder.AddContent(331, AgentActionButtons(agent));
                __builder.CloseElement();
            }
            __builder.OpenElement(332, "div");
            __builder.AddAttribute(333, "class", "agent-status " + DurumSinifi(agent.Status));
            __builder.AddAttribute(334, "title", DurumMetni(agent.Status));
            __builder.CloseElement();
            // Badge shown while the hub reports a remote session for this agent.
            if (_remoteAgents.Contains(agent.AgentId))
            {
                __builder.AddMarkupContent(335, "<div style=\"position:absolute; top:8px; right:8px; display:flex; align-items:center; gap:4px; padding:2px 8px; background:rgba(239,68,68,.15); border-radius:12px; font-size:.65rem; color:var(--danger-text); font-weight:600;\"><span style=\"width:5px; height:5px; border-radius:50%; background:#ef4444; display:inline-block; animation:pulse 1.5s infinite;\"></span>\nUzak\n</div>");
            }
            __builder.OpenElement(336, "div");
            __builder.AddAttribute(337, "class", "agent-name");
            __builder.AddAttribute(338, "title", AdIpucu(agent));
            __builder.AddContent(339, agent.MachineName ?? "—");
            __builder.CloseElement();

            // Control characters are removed and whitespace-only descriptions yield an empty
            // string, which skips the description row.
            var aciklama = AciklamaGorunen(agent.ComputerDescription);
            if (!string.IsNullOrEmpty(aciklama))
            {
                __builder.OpenElement(340, "div");
                __builder.AddAttribute(341, "class", "agent-aciklama");
                __builder.AddAttribute(342, "title", aciklama);
                __builder.AddContent(343, aciklama);
                __builder.CloseElement();
            }

            __builder.OpenElement(344, "div");
            __builder.AddAttribute(345, "class", "agent-kullanici");
            __builder.AddAttribute(346, "title", KullaniciIpucu(agent.ActiveUser));
            // Without an active user a placeholder is shown; otherwise the display name if one is
            // known, with the raw account name beside it only when a display name replaced it.
            if (string.IsNullOrEmpty(agent.ActiveUser))
            {
                __builder.AddMarkupContent(347, "<span class=\"agent-kullanici-yok\">oturum açık değil</span>");
            }
            else
            {
                __builder.OpenElement(348, "span");
                __builder.AddAttribute(349, "class", "agent-kullanici-ad");
                __builder.AddContent(350, KullaniciGorunen(agent.ActiveUser));
                __builder.CloseElement();
                var hesap = KullaniciHesap(agent.ActiveUser);
                if (!string.IsNullOrEmpty(hesap))
                {
                    __builder.OpenElement(351, "span");
                    __builder.AddAttribute(352, "class", "agent-kullanici-hesap");
                    __builder.AddContent(353, hesap);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(354, "\n\n");

            __builder.OpenElement(355, "div");
            __builder.AddAttribute(356, "class", "agent-info");
            // Tooltip only for statuses other than Online and Busy, marking CPU and RAM as the
            // last reported values with the last-seen time; a null title leaves the block without
            // one.
            string? bilgiIpucu = agent.Status != AgentStatus.Online && agent.Status != AgentStatus.Busy
                ? $"Çevrimdışı — son bilinen değerler ({agent.LastSeen.ToLocalTime():dd.MM.yyyy HH:mm})"
                : null;
            __builder.AddAttribute(357, "title", bilgiIpucu);
            __builder.OpenElement(358, "div");
            __builder.AddAttribute(359, "class", "agent-olcu");
            __builder.AddMarkupContent(360, "<span class=\"agent-info-label\">CPU</span>\n");
            __builder.OpenElement(361, "span");
            __builder.AddAttribute(362, "class", "agent-olcu-yol");
            __builder.OpenElement(363, "span");
            __builder.AddAttribute(364, "class", "agent-olcu-dolu " + CpuSinif(agent.CpuUsage));
            // The bar width is clamped to 0–100 while the number beside it shows the raw value: a
            // reading of 130 gives a full bar labelled 130%, and CpuSinif picks the fill colour
            // class.
            __builder.AddAttribute(365, "style", "width:" + Math.Clamp(agent.CpuUsage, 0d, 100d).ToString("F0") + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(366, "\n");
            __builder.OpenElement(367, "span");
            __builder.AddAttribute(368, "class", "agent-olcu-deger");
            __builder.AddContent(369, agent.CpuUsage.ToString("F0"));
            __builder.AddContent(370, "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(371, "\n\n");
            __builder.OpenElement(372, "div");
            __builder.AddAttribute(373, "class", "agent-ikili");
            __builder.OpenElement(374, "div");
            __builder.AddAttribute(375, "class", "agent-info-row");
            __builder.AddMarkupContent(376, "<span class=\"agent-info-label\">IP</span>\n");
            __builder.OpenElement(377, "span");
            __builder.AddContent(378, agent.IpAddress ?? "—");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(379, "\n");
            __builder.OpenElement(380, "div");
            __builder.AddAttribute(381, "class", "agent-info-row");
            __builder.AddMarkupContent(382, "<span class=\"agent-info-label\">RAM</span>\n");
            __builder.OpenElement(383, "span");
            __builder.AddContent(384, agent.MemoryUsageMb.ToString("F0"));
            __builder.AddContent(385, " MB");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // Agents without an entry in the tag map get null, which shows no chips.
            var etiketler = _agentTagMap.TryGetValue(agent.AgentId, out var bulunan) ? bulunan : null;
            // The strip is drawn when there are tags to show or when select mode needs the
            // checkbox.
            if (_selectMode || (etiketler != null && etiketler.Count > 0))
            {
                __builder.OpenElement(386, "div");
                __builder.AddAttribute(387, "class", "agent-serit");
                __builder.OpenElement(388, "div");
                __builder.AddAttribute(389, "style", "display:flex; gap:4px; align-items:center; flex-wrap:wrap;");
                if (etiketler != null)
                {
                    foreach (var etiket in etiketler)
                    {
                        __builder.OpenElement(390, "span");
                        // The tag colour is used as given and two hex digits are appended for the
                        // background and border, so a six-digit colour such as #3b82f6 becomes
                        // #3b82f622, a faint version of the same colour.
                        __builder.AddAttribute(391, "style", "display:inline-flex; align-items:center; gap:3px; padding:1px 6px; border-radius:9px; font-size:.6rem; font-weight:600; background:" + etiket.Color + "22; color:" + etiket.Color + "; border:1px solid " + etiket.Color + "44;");
                        __builder.OpenElement(392, "span");
                        __builder.AddAttribute(393, "style", "width:5px; height:5px; border-radius:50%; background:" + etiket.Color + "; display:inline-block;");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(394, "\n");
                        __builder.AddContent(395, etiket.Name);
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
                if (_selectMode)
                {
                    __builder.OpenElement(396, "div");
                    // The wrapper stops propagation so ticking the checkbox is not followed by the
                    // card's click handler, which would toggle the same agent back and leave the
                    // selection unchanged.
                    __builder.AddEventStopPropagationAttribute(397, "onclick", true);
                    __builder.OpenElement(398, "input");
                    __builder.AddAttribute(399, "type", "checkbox");
                    __builder.AddAttribute(400, "checked", _selectedAgents.Contains(agent.AgentId));
                    __builder.AddAttribute(401, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAgentSelection(agent.AgentId)));
                    __builder.AddAttribute(402, "style", "width:15px; height:15px; accent-color:var(--primary); cursor:pointer;");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.OpenElement(403, "div");
            __builder.AddAttribute(404, "class", "agent-alt");
            __builder.OpenElement(405, "span");
            __builder.AddAttribute(406, "class", "agent-alt-sol");
            __builder.OpenElement(407, "span");
            __builder.AddAttribute(408, "title", "Ajan sürümü");
            __builder.AddContent(409, "v");
            __builder.AddContent(410, agent.AgentVersion);
            __builder.CloseElement();
            // The warning icon and update button appear only when the latest version is known and
            // IsOutdated reports this agent's version as older.
            if (!string.IsNullOrEmpty(_latestVersion) && IsOutdated(agent.AgentVersion, _latestVersion))
            {
                __builder.OpenElement(411, "span");
                __builder.AddAttribute(412, "style", "color:var(--warning-text);");
                __builder.AddAttribute(413, "title", "Güncel: v" + _latestVersion);
                __builder.AddMarkupContent(414, "⚠\uFE0F");
                __builder.CloseElement();
                if (Auth.HasPermission("agents.update"))
                {
                    __builder.OpenElement(415, "button");
                    __builder.AddAttribute(416, "class", "btn btn-warning btn-sm agent-alt-dugme");
                    // Stops propagation so pressing update does not also open the card popup.
                    __builder.AddEventStopPropagationAttribute(417, "onclick", true);
                    __builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateAgent(agent.AgentId)));
                    __builder.AddAttribute(419, "disabled", _updatingAgents.Contains(agent.AgentId));
                    // Label: Kuyrukta while a bulk update has the agent queued, "..." while a
                    // single update is in flight, and Güncelle otherwise.
                    if (_updateStatus.TryGetValue(agent.AgentId, out var durum) && durum == "queued")
                        __builder.AddContent(420, "Kuyrukta");
                    else if (_updatingAgents.Contains(agent.AgentId))
                        __builder.AddContent(421, "...");
                    else
                        __builder.AddMarkupContent(422, "Güncelle");
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(423, "\n");
            __builder.OpenElement(424, "span");
            __builder.AddAttribute(425, "class", "agent-alt-sag");
            // The künye number is shown only when the feature is enabled and the map holds a
            // non-empty number for this agent.
            if (_kunyeEnabled && !string.IsNullOrEmpty(_kunyeMap.GetValueOrDefault(agent.AgentId)))
            {
                __builder.OpenElement(426, "span");
                __builder.AddAttribute(427, "title", "Künye numarası");
                __builder.AddContent(428, _kunyeMap[agent.AgentId]);
                __builder.CloseElement();
                // The lookup button appears only when KunyeSorgu says querying is available;
                // QueryKunye opens the popup.
                if (KunyeSorgu.SorguVar)
                {
                    __builder.OpenElement(429, "button");
                    __builder.AddAttribute(430, "class", "agent-alt-kunye");
                    __builder.AddAttribute(431, "title", "Künye sorgula");
                    __builder.AddEventStopPropagationAttribute(432, "onclick", true);
                    __builder.AddAttribute(433, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QueryKunye(agent.AgentId)));
                    __builder.AddMarkupContent(434, "🔍");
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(435, "<span class=\"agent-alt-ayrac\">·</span>");
            }
            __builder.OpenElement(436, "span");
            __builder.AddAttribute(437, "title", "Son görülme");
            // LastSeen is converted to local time and shown as day.month.year hour:minute.
            __builder.AddContent(438, agent.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws the same filtered agents as a table. Row clicks behave like card clicks, and every
    /// button in the last columns stops propagation so it does not also run the row handler. The
    /// Tesis header and cell are both conditional on _tesisler.Count, so they appear or disappear
    /// together and the columns stay aligned.
    /// </summary>
    private void ListeGorunumuCiz(RenderTreeBuilder __builder)
    {
        const string kucukDugme = "font-size:.7rem; padding:2px 8px;";

        __builder.OpenElement(439, "div");
        __builder.AddAttribute(440, "class", "card");
        __builder.AddAttribute(441, "style", "padding:0; overflow:auto;");
        __builder.OpenElement(442, "table");
        __builder.AddAttribute(443, "class", "agent-list-table");
        __builder.OpenElement(444, "thead");
        __builder.OpenElement(445, "tr");
        if (_selectMode)
        {
            __builder.OpenElement(446, "th");
            __builder.AddAttribute(447, "style", "width:30px;");
            __builder.OpenElement(448, "input");
            __builder.AddAttribute(449, "type", "checkbox");
            // The header checkbox exists only in select mode, matching the per-row checkbox column
            // below.
            __builder.AddAttribute(450, "checked", _selectedAgents.Count == FilteredAgents.Count);
            __builder.AddAttribute(451, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
            __builder.AddAttribute(452, "style", "accent-color:var(--primary);");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(453, "<th style=\"width:30px;\"></th>\n");
        __builder.AddMarkupContent(454, "<th>Bilgisayar</th>");
        if (_tesisler.Count > 0)
            __builder.AddMarkupContent(455, "<th>Tesis</th>");
        __builder.AddMarkupContent(456, "<th>IP Adresi</th>\n");
        __builder.AddMarkupContent(457, "<th>Kullanıcı</th>\n");
        __builder.AddMarkupContent(458, "<th>CPU</th>\n");
        __builder.AddMarkupContent(459, "<th>RAM</th>\n");
        __builder.AddMarkupContent(460, "<th>Versiyon</th>\n");
        __builder.AddMarkupContent(461, "<th>Son Görülme</th>\n<th style=\"width:120px;\"></th>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(462, "\n");

        __builder.OpenElement(463, "tbody");
        foreach (var agent in FilteredAgents)
        {
            __builder.OpenElement(464, "tr");
            __builder.AddAttribute(465, "style", "cursor:pointer;");
            __builder.AddAttribute(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (_selectMode) ToggleAgentSelection(agent.AgentId);
                else ToggleActionPopup(agent.AgentId);
            }));
            if (_selectMode)
            {
                __builder.OpenElement(467, "td");
                __builder.AddEventStopPropagationAttribute(468, "onclick", true);
                __builder.OpenElement(469, "input");
                __builder.AddAttribute(470, "type", "checkbox");
                __builder.AddAttribute(471, "checked", _selectedAgents.Contains(agent.AgentId));
                __builder.AddAttribute(472, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAgentSelection(agent.AgentId)));
                __builder.AddAttribute(473, "style", "accent-color:var(--primary);");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(474, "td");
            __builder.OpenElement(475, "span");
            // The dot is two-state here: Bagli() gives online and everything else offline, while
            // the cards also tell Busy apart.
            __builder.AddAttribute(476, "class", "agent-list-status " + (agent.Status.Bagli() ? "online" : "offline"));
            __builder.CloseElement();
            if (_remoteAgents.Contains(agent.AgentId))
                __builder.AddMarkupContent(477, "<span style=\"color:var(--danger-text); font-size:.6rem;\" title=\"Uzak Bağlantı Aktif\">●</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(478, "\n");
            __builder.OpenElement(479, "td");
            __builder.AddAttribute(480, "style", "font-weight:600;");
            __builder.AddAttribute(481, "title", AdIpucu(agent));
            __builder.AddContent(482, agent.MachineName ?? "—");
            __builder.CloseElement();
            if (_tesisler.Count > 0)
            {
                __builder.OpenElement(483, "td");
                // An empty facility name is shown as Atanmamış in the warning colour, otherwise
                // the name in the secondary text colour.
                __builder.AddAttribute(484, "style", "font-size:.78rem; " + (string.IsNullOrEmpty(TesisAdi(agent)) ? "color:var(--warning-text);" : "color:var(--text-secondary);"));
                __builder.AddContent(485, string.IsNullOrEmpty(TesisAdi(agent)) ? "Atanmamış" : TesisAdi(agent));
                __builder.CloseElement();
            }
            __builder.OpenElement(486, "td");
            __builder.AddContent(487, agent.IpAddress ?? "—");
            __builder.CloseElement();
            __builder.AddMarkupContent(488, "\n");
            __builder.OpenElement(489, "td");
            // FormatUser shows the account without domain, followed by the display name in
            // parentheses when one is known.
            __builder.AddContent(490, FormatUser(agent.ActiveUser));
            __builder.CloseElement();
            __builder.AddMarkupContent(491, "\n");
            __builder.OpenElement(492, "td");
            __builder.AddContent(493, agent.CpuUsage.ToString("F0"));
            __builder.AddContent(494, "%");
            __builder.CloseElement();
            __builder.AddMarkupContent(495, "\n");
            __builder.OpenElement(496, "td");
            __builder.AddContent(497, agent.MemoryUsageMb.ToString("F0"));
            __builder.AddContent(498, " / ");
            // RAM is shown as used over total, both rounded to whole megabytes.
            __builder.AddContent(499, agent.TotalMemoryMb.ToString("F0"));
            __builder.AddContent(500, " MB");
            __builder.CloseElement();
            __builder.AddMarkupContent(501, "\n");
            __builder.OpenElement(502, "td");
            __builder.AddAttribute(503, "style", "display:flex; align-items:center; gap:4px;");
            __builder.AddMarkupContent(504, "\nv");
            __builder.AddContent(505, agent.AgentVersion);
            // The compact update button needs the same three conditions as the card's version
            // block, including the update permission.
            if (!string.IsNullOrEmpty(_latestVersion) && IsOutdated(agent.AgentVersion, _latestVersion) && Auth.HasPermission("agents.update"))
            {
                __builder.OpenElement(506, "button");
                __builder.AddAttribute(507, "class", "btn btn-warning btn-sm");
                __builder.AddAttribute(508, "style", "font-size:.55rem; padding:1px 5px;");
                __builder.AddEventStopPropagationAttribute(509, "onclick", true);
                __builder.AddAttribute(510, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateAgent(agent.AgentId)));
                __builder.AddAttribute(511, "disabled", _updatingAgents.Contains(agent.AgentId));
                __builder.AddMarkupContent(512, "⚠\uFE0F");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(513, "\n");
            __builder.OpenElement(514, "td");
            __builder.AddContent(515, agent.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            __builder.CloseElement();
            __builder.AddMarkupContent(516, "\n");
            __builder.OpenElement(517, "td");
            __builder.AddAttribute(518, "style", "position:relative;");
            __builder.OpenElement(519, "div");
            __builder.AddAttribute(520, "style", "display:flex; gap:4px;");
            if (Auth.HasPermission("agents.remote"))
            {
                __builder.OpenElement(521, "button");
                __builder.AddAttribute(522, "class", "btn btn-primary btn-sm");
                __builder.AddAttribute(523, "style", kucukDugme);
                __builder.AddEventStopPropagationAttribute(524, "onclick", true);
                // Bağlan opens full remote control; the İzle button below passes true to open a
                // watch-only session.
                __builder.AddAttribute(525, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRemoteControl(agent.AgentId, false)));
                __builder.AddContent(526, "Baglan");
                __builder.CloseElement();
                __builder.AddMarkupContent(527, "\n");
                __builder.OpenElement(528, "button");
                __builder.AddAttribute(529, "class", "btn btn-secondary btn-sm");
                __builder.AddAttribute(530, "style", kucukDugme);
                __builder.AddEventStopPropagationAttribute(531, "onclick", true);
                __builder.AddAttribute(532, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRemoteControl(agent.AgentId, true)));
                __builder.AddAttribute(533, "title", "Yalnızca izlemek için bağlanır: fare ve klavye gönderilmez.");
                __builder.AddMarkupContent(534, "İzle");
                __builder.CloseElement();
            }
            __builder.OpenElement(535, "button");
            __builder.AddAttribute(536, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(537, "style", kucukDugme);
            __builder.AddEventStopPropagationAttribute(538, "onclick", true);
            // Opens the agent's detail tab through ViewAgentDetail and records it as a recent
            // connection.
            __builder.AddAttribute(539, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewAgentDetail(agent.AgentId)));
            __builder.AddContent(540, "Detay");
            __builder.CloseElement();
            if (Auth.HasPermission("messages.send"))
            {
                __builder.OpenElement(541, "button");
                __builder.AddAttribute(542, "class", "btn btn-secondary btn-sm");
                __builder.AddAttribute(543, "style", "font-size:.7rem; padding:2px 6px;");
                __builder.AddEventStopPropagationAttribute(544, "onclick", true);
                __builder.AddAttribute(545, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSingleMessage(agent.AgentId, agent.MachineName)));
                __builder.AddMarkupContent(546, "💬");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Shows a centred message below the agent views: the empty-state text when connected with
    /// nothing passing the filters, and while disconnected either a spinner or, after a failed
    /// attempt, the error with a retry button.
    /// </summary>
    private void DurumMesajlariCiz(RenderTreeBuilder __builder)
    {
        // Because this tests the filtered list, the empty-state text also appears when filters or
        // the search hide every agent.
        if (!FilteredAgents.Any() && _connected)
        {
            __builder.AddMarkupContent(547, "<div style=\"text-align:center; padding:60px 20px; color:var(--text-muted);\"><div style=\"font-size:3rem; margin-bottom:12px;\">📡</div>\n<div style=\"font-size:1rem; margin-bottom:8px;\">Henüz bağlı ajan bulunmuyor</div>\n<div style=\"font-size:.85rem;\">Yeni bir ajan dağıtmak için \"Ajan Dağıtım\" sayfasını kullanın.</div></div>");
        }
        if (!_connected)
        {
            __builder.OpenElement(548, "div");
            __builder.AddAttribute(549, "style", "text-align:center; padding:60px 20px;");
            // _baglantiHatasi is set after the first attempt or a retry fails; until then the
            // spinner shows.
            if (_baglantiHatasi)
            {
                __builder.AddMarkupContent(550, "<div style=\"font-size:2rem; line-height:1; margin-bottom:12px;\">⚠\uFE0F</div>\n");
                __builder.AddMarkupContent(551, "<div style=\"color:var(--danger-text); font-weight:600; margin-bottom:6px;\">Sunucuya bağlanılamadı</div>\n");
                __builder.OpenElement(552, "div");
                __builder.AddAttribute(553, "style", "color:var(--text-secondary); font-size:.85rem; max-width:520px; margin:0 auto 16px;");
                // The hub service's last error text is shown when present, otherwise a generic
                // hint that the server service may not be running.
                __builder.AddContent(554, string.IsNullOrWhiteSpace(HubService.SonHata) ? "Sunucu servisi çalışmıyor olabilir." : HubService.SonHata);
                __builder.CloseElement();
                __builder.AddMarkupContent(555, "\n");
                __builder.OpenElement(556, "button");
                __builder.AddAttribute(557, "class", "btn btn-sm btn-primary");
                __builder.AddAttribute(558, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HubaYenidenBaglan));
                __builder.AddAttribute(559, "disabled", _baglaniyor);
                __builder.AddContent(560, _baglaniyor ? "Bağlanılıyor..." : "Yeniden dene");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(561, "<div class=\"spinner\" style=\"margin:0 auto 16px;\"></div>\n");
                __builder.AddMarkupContent(562, "<div style=\"color:var(--text-muted);\">Sunucuya bağlanılıyor...</div>");
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Shared full-screen backdrop style for every modal on this page; the backdrop has no click
    /// handler, so modals close only through their own buttons.
    /// </summary>
    private const string ModalZemin = "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;";

    /// <summary>
    /// Draws the künye edit modal and the künye lookup popup. The edit modal also checks the
    /// agents.kunye permission at render time; the popup needs a non-empty number, which QueryKunye
    /// ensures before opening it. Each inner card stops click propagation.
    /// </summary>
    private void KunyePencereleriCiz(RenderTreeBuilder __builder)
    {
        if (_showKunyeModal && Auth.HasPermission("agents.kunye"))
        {
            __builder.OpenElement(563, "div");
            __builder.AddAttribute(564, "style", ModalZemin);
            __builder.OpenElement(565, "div");
            __builder.AddAttribute(566, "class", "card");
            __builder.AddAttribute(567, "style", "width:400px; max-width:90vw;");
            __builder.AddEventStopPropagationAttribute(568, "onclick", true);
            __builder.AddMarkupContent(569, "<div class=\"card-header\"><h3 class=\"card-title\">Künye Numarası Düzenle</h3></div>\n");
            __builder.OpenElement(570, "div");
            __builder.AddAttribute(571, "class", "form-group");
            __builder.AddMarkupContent(572, "<label class=\"form-label\">Künye No</label>\n");
            __builder.OpenElement(573, "input");
            __builder.AddAttribute(574, "type", "text");
            __builder.AddAttribute(575, "class", "form-input");
            __builder.AddAttribute(576, "placeholder", "Örn: 1002887214");
            __builder.AddAttribute(577, "value", BindConverter.FormatValue(_kunyeEditValue));
            // Bound on change, so _kunyeEditValue is written when the input loses focus, which
            // happens before the Kaydet click is handled; SaveKunye reads the field.
            __builder.AddAttribute(578, "onchange", EventCallback.Factory.CreateBinder(this, deger => _kunyeEditValue = deger, _kunyeEditValue));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(579, "\n");
            __builder.OpenElement(580, "div");
            __builder.AddAttribute(581, "style", "display:flex; gap:8px; justify-content:flex-end; margin-top:12px;");
            __builder.OpenElement(582, "button");
            __builder.AddAttribute(583, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(584, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showKunyeModal = false; }));
            __builder.AddMarkupContent(585, "İptal");
            __builder.CloseElement();
            __builder.AddMarkupContent(586, "\n");
            __builder.OpenElement(587, "button");
            __builder.AddAttribute(588, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(589, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveKunye));
            __builder.AddContent(590, "Kaydet");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (_showKunyePopup && !string.IsNullOrEmpty(_kunyePopupNo))
        {
            __builder.OpenElement(591, "div");
            __builder.AddAttribute(592, "style", ModalZemin);
            __builder.OpenElement(593, "div");
            __builder.AddAttribute(594, "class", "card");
            __builder.AddAttribute(595, "style", "width:900px; max-width:95vw; max-height:85vh; display:flex; flex-direction:column;");
            __builder.AddEventStopPropagationAttribute(596, "onclick", true);
            __builder.OpenElement(597, "div");
            __builder.AddAttribute(598, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:12px;");
            __builder.OpenElement(599, "h3");
            __builder.AddAttribute(600, "class", "card-title");
            __builder.AddAttribute(601, "style", "margin:0;");
            __builder.AddContent(602, KunyeSorgu.KaynakAdi);
            __builder.AddMarkupContent(603, " Künye Bilgisi — ");
            __builder.AddContent(604, _kunyePopupNo);
            __builder.AddContent(605, " ");
            __builder.OpenElement(606, "a");
            // The link and the iframe use the same URL built by KunyeSorgu for the number; the
            // link opens it in a new tab with noopener.
            __builder.AddAttribute(607, "href", KunyeSorgu.AdresUret(_kunyePopupNo));
            __builder.AddAttribute(608, "target", "_blank");
            __builder.AddAttribute(609, "rel", "noopener");
            __builder.AddAttribute(610, "style", "font-size:.72rem; font-weight:400; margin-left:10px;");
            __builder.AddMarkupContent(611, "Yeni sekmede aç");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(612, "\n");
            __builder.OpenElement(613, "button");
            __builder.AddAttribute(614, "style", "background:none; border:none; font-size:1.2rem; cursor:pointer; color:var(--text-secondary);");
            __builder.AddAttribute(615, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showKunyePopup = false; }));
            __builder.AddMarkupContent(616, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(617, "\n");
            __builder.OpenElement(618, "div");
            __builder.AddAttribute(619, "style", "flex:1; overflow:hidden; border-radius:6px; border:1px solid var(--border-color);");
            __builder.OpenElement(620, "iframe");
            __builder.AddAttribute(621, "src", KunyeSorgu.AdresUret(_kunyePopupNo));
            __builder.AddAttribute(622, "style", "width:100%; height:70vh; border:none;");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Draws the message modal for one agent or a selection, and returns early unless the modal is
    /// open and the user may send messages. Title, body and priority bind on change, and the send
    /// button stays disabled while sending or while the title is blank, matching the early return
    /// in SendSingleMessage.
    /// </summary>
    private void MesajPenceresiCiz(RenderTreeBuilder __builder)
    {
        if (!_showMessageModal || !Auth.HasPermission("messages.send")) return;

        const string etiketStil = "font-size:.8rem; font-weight:500; display:block; margin-bottom:4px;";
        __builder.OpenElement(623, "div");
        __builder.AddAttribute(624, "style", ModalZemin);
        __builder.OpenElement(625, "div");
        __builder.AddAttribute(626, "class", "card");
        __builder.AddAttribute(627, "style", "width:480px; max-width:90vw;");
        __builder.AddEventStopPropagationAttribute(628, "onclick", true);
        __builder.OpenElement(629, "div");
        __builder.AddAttribute(630, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:12px;");
        __builder.OpenElement(631, "h3");
        __builder.AddAttribute(632, "class", "card-title");
        __builder.AddAttribute(633, "style", "margin:0;");
        // The heading shows the machine name for a single target, or "N bilgisayar" when opened
        // from the bulk toolbar.
        __builder.AddContent(634, _msgTargetName);
        __builder.AddMarkupContent(635, " — Mesaj Gonder");
        __builder.CloseElement();
        __builder.AddMarkupContent(636, "\n");
        __builder.OpenElement(637, "button");
        __builder.AddAttribute(638, "style", "background:none; border:none; font-size:1.2rem; cursor:pointer; color:var(--text-secondary);");
        __builder.AddAttribute(639, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showMessageModal = false; }));
        __builder.AddMarkupContent(640, "✕");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(641, "\n");

        __builder.OpenElement(642, "div");
        __builder.AddAttribute(643, "style", "display:flex; flex-direction:column; gap:10px;");
        __builder.OpenElement(644, "div");
        __builder.AddMarkupContent(645, "<label style=\"" + etiketStil + "\">Baslik</label>\n");
        __builder.OpenElement(646, "input");
        __builder.AddAttribute(647, "type", "text");
        __builder.AddAttribute(648, "class", "form-input");
        __builder.AddAttribute(649, "placeholder", "Mesaj basligi...");
        __builder.AddAttribute(650, "style", "width:100%;");
        __builder.AddAttribute(651, "value", BindConverter.FormatValue(_msgTitle));
        __builder.AddAttribute(652, "onchange", EventCallback.Factory.CreateBinder(this, deger => _msgTitle = deger, _msgTitle));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(653, "\n");
        __builder.OpenElement(654, "div");
        __builder.AddMarkupContent(655, "<label style=\"" + etiketStil + "\">Mesaj</label>\n");
        __builder.OpenElement(656, "textarea");
        __builder.AddAttribute(657, "class", "form-input");
        __builder.AddAttribute(658, "rows", "3");
        __builder.AddAttribute(659, "placeholder", "Mesajınızı yazın...");
        __builder.AddAttribute(660, "style", "width:100%; resize:vertical;");
        __builder.AddAttribute(661, "value", BindConverter.FormatValue(_msgBody));
        __builder.AddAttribute(662, "onchange", EventCallback.Factory.CreateBinder(this, deger => _msgBody = deger, _msgBody));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(663, "\n");
        __builder.OpenElement(664, "div");
        __builder.AddMarkupContent(665, "<label style=\"" + etiketStil + "\">Oncelik</label>\n");
        __builder.OpenElement(666, "select");
        __builder.AddAttribute(667, "class", "form-input");
        __builder.AddAttribute(668, "style", "width:100%;");
        __builder.AddAttribute(669, "value", BindConverter.FormatValue(_msgPriority));
        __builder.AddAttribute(670, "onchange", EventCallback.Factory.CreateBinder(this, deger => _msgPriority = deger, _msgPriority));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(671, "option");
        __builder.AddAttribute(672, "value", "info");
        __builder.AddContent(673, "Bilgi");
        __builder.CloseElement();
        __builder.AddMarkupContent(674, "\n");
        __builder.OpenElement(675, "option");
        __builder.AddAttribute(676, "value", "success");
        __builder.AddMarkupContent(677, "Başarı");
        __builder.CloseElement();
        __builder.AddMarkupContent(678, "\n");
        __builder.OpenElement(679, "option");
        __builder.AddAttribute(680, "value", "warning");
        __builder.AddMarkupContent(681, "Uyarı");
        __builder.CloseElement();
        __builder.AddMarkupContent(682, "\n");
        __builder.OpenElement(683, "option");
        __builder.AddAttribute(684, "value", "urgent");
        __builder.AddContent(685, "Acil");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(686, "\n");

        __builder.OpenElement(687, "div");
        __builder.AddAttribute(688, "style", "display:flex; gap:8px; justify-content:flex-end; margin-top:14px;");
        __builder.OpenElement(689, "button");
        __builder.AddAttribute(690, "class", "btn btn-secondary btn-sm");
        __builder.AddAttribute(691, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showMessageModal = false; }));
        __builder.AddContent(692, "Vazgec");
        __builder.CloseElement();
        __builder.AddMarkupContent(693, "\n");
        __builder.OpenElement(694, "button");
        __builder.AddAttribute(695, "class", "btn btn-primary btn-sm");
        __builder.AddAttribute(696, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendSingleMessage));
        // Blocks a second send while one is running and blocks sending without a title.
        __builder.AddAttribute(697, "disabled", _sendingMsg || string.IsNullOrWhiteSpace(_msgTitle));
        if (_sendingMsg)
            __builder.AddContent(698, "Gonderiliyor...");
        else
            __builder.AddContent(699, "Gonder");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws the three confirmation modals: restart/shutdown, record deletion and uninstall. Each
    /// lists its targets by looking them up again with GetAgent, skipping ids that vanished since
    /// the modal opened, and disables its confirm button while its execute flag is set.
    /// </summary>
    private void OnayPencereleriCiz(RenderTreeBuilder __builder)
    {
        const string listeStil = "max-height:200px; overflow-y:auto; margin-bottom:12px; padding:8px; background:var(--bg-secondary); border-radius:6px; font-size:.8rem;";

        if (_showBulkConfirm)
        {
            __builder.OpenElement(700, "div");
            __builder.AddAttribute(701, "style", ModalZemin);
            __builder.OpenElement(702, "div");
            __builder.AddAttribute(703, "class", "card");
            __builder.AddAttribute(704, "style", "width:440px; max-width:90vw;");
            __builder.AddEventStopPropagationAttribute(705, "onclick", true);
            __builder.OpenElement(706, "div");
            __builder.AddAttribute(707, "style", "text-align:center; margin-bottom:16px;");
            __builder.OpenElement(708, "div");
            __builder.AddAttribute(709, "style", "font-size:2.5rem;");
            // Anything other than "shutdown" is shown as restart: icon, title, confirm colour and
            // label all branch on this one value.
            __builder.AddContent(710, _bulkAction == "shutdown" ? "⚠\uFE0F" : "🔄");
            __builder.CloseElement();
            __builder.AddMarkupContent(711, "\n");
            __builder.OpenElement(712, "h3");
            __builder.AddAttribute(713, "style", "margin:8px 0 4px;");
            __builder.AddContent(714, _bulkAction == "shutdown" ? "Toplu Kapatma" : "Toplu Yeniden Başlatma");
            __builder.CloseElement();
            __builder.AddMarkupContent(715, "\n");
            __builder.OpenElement(716, "p");
            __builder.AddAttribute(717, "style", "font-size:.85rem; color:var(--text-secondary);");
            __builder.AddContent(718, _bulkConfirmMessage);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(719, "\n");
            __builder.OpenElement(720, "div");
            __builder.AddAttribute(721, "style", listeStil);
            foreach (var id in _bulkTargetIds)
            {
                // Ids whose agent is gone are skipped here, while ExecuteBulkAction still sends to
                // every id in the list.
                var hedef = GetAgent(id);
                if (hedef == null) continue;
                __builder.OpenElement(722, "div");
                __builder.AddAttribute(723, "style", "padding:2px 0;");
                __builder.AddContent(724, hedef.MachineName);
                __builder.AddContent(725, " ");
                __builder.OpenElement(726, "span");
                __builder.AddAttribute(727, "style", "color:var(--text-muted);");
                __builder.AddContent(728, "(");
                __builder.AddContent(729, hedef.IpAddress);
                __builder.AddContent(730, ")");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(731, "\n");
            __builder.OpenElement(732, "div");
            __builder.AddAttribute(733, "style", "display:flex; gap:8px; justify-content:flex-end;");
            __builder.OpenElement(734, "button");
            __builder.AddAttribute(735, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(736, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showBulkConfirm = false; }));
            __builder.AddMarkupContent(737, "İptal");
            __builder.CloseElement();
            __builder.AddMarkupContent(738, "\n");
            __builder.OpenElement(739, "button");
            __builder.AddAttribute(740, "class", "btn btn-sm");
            __builder.AddAttribute(741, "style", "background:" + (_bulkAction == "shutdown" ? "#ef4444" : "#f59e0b") + "; color:white;");
            __builder.AddAttribute(742, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteBulkAction));
            __builder.AddAttribute(743, "disabled", _executingBulk);
            __builder.AddContent(744, _executingBulk ? "İşleniyor..." : _bulkAction == "shutdown" ? "Kapat" : "Yeniden Başlat");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_showDeleteConfirm)
        {
            __builder.OpenElement(745, "div");
            __builder.AddAttribute(746, "style", ModalZemin);
            __builder.OpenElement(747, "div");
            __builder.AddAttribute(748, "class", "card");
            __builder.AddAttribute(749, "style", "width:440px; max-width:90vw;");
            __builder.AddEventStopPropagationAttribute(750, "onclick", true);
            __builder.OpenElement(751, "div");
            __builder.AddAttribute(752, "style", "text-align:center; margin-bottom:16px;");
            __builder.AddMarkupContent(753, "<div style=\"font-size:2.5rem;\">🗑\uFE0F</div>\n");
            __builder.AddMarkupContent(754, "<h3 style=\"margin:8px 0 4px;\">Agent Silme</h3>\n");
            __builder.OpenElement(755, "p");
            __builder.AddAttribute(756, "style", "font-size:.85rem; color:var(--text-secondary);");
            // The count is of the captured ids, so it can be larger than the number of listed
            // names if some agents disappeared meanwhile.
            __builder.AddContent(757, _deleteTargetIds.Count);
            __builder.AddMarkupContent(758, " agent silinecek. Silinen agentlar \"Ajan Dağıtım\" sayfasından yeniden kurulabilir.\n");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(759, "\n");
            __builder.OpenElement(760, "div");
            __builder.AddAttribute(761, "style", listeStil);
            foreach (var id in _deleteTargetIds)
            {
                var hedef = GetAgent(id);
                if (hedef == null) continue;
                __builder.OpenElement(762, "div");
                __builder.AddAttribute(763, "style", "padding:2px 0;");
                __builder.AddContent(764, hedef.MachineName);
                __builder.AddContent(765, " ");
                __builder.OpenElement(766, "span");
                __builder.AddAttribute(767, "style", "color:var(--text-muted);");
                __builder.AddContent(768, "(");
                __builder.AddContent(769, hedef.IpAddress);
                __builder.AddMarkupContent(770, ") — Son: ");
                __builder.AddContent(771, hedef.LastSeen.ToLocalTime().ToString("dd.MM.yyyy"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(772, "\n");
            __builder.OpenElement(773, "div");
            __builder.AddAttribute(774, "style", "display:flex; gap:8px; justify-content:flex-end;");
            __builder.OpenElement(775, "button");
            __builder.AddAttribute(776, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(777, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showDeleteConfirm = false; }));
            __builder.AddMarkupContent(778, "İptal");
            __builder.CloseElement();
            __builder.AddMarkupContent(779, "\n");
            __builder.OpenElement(780, "button");
            __builder.AddAttribute(781, "class", "btn btn-sm");
            __builder.AddAttribute(782, "style", "background:var(--danger-fill); color:white;");
            __builder.AddAttribute(783, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteDeleteAgents));
            __builder.AddAttribute(784, "disabled", _executingDelete);
            __builder.AddContent(785, _executingDelete ? "Siliniyor..." : "Sil");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_showUninstallConfirm)
        {
            __builder.OpenElement(786, "div");
            __builder.AddAttribute(787, "style", ModalZemin);
            __builder.OpenElement(788, "div");
            __builder.AddAttribute(789, "class", "card");
            __builder.AddAttribute(790, "style", "width:460px; max-width:90vw;");
            __builder.AddEventStopPropagationAttribute(791, "onclick", true);
            __builder.OpenElement(792, "div");
            __builder.AddAttribute(793, "style", "text-align:center; margin-bottom:16px;");
            __builder.AddMarkupContent(794, "<div style=\"font-size:2.5rem;\">🧹</div>\n");
            __builder.AddMarkupContent(795, "<h3 style=\"margin:8px 0 4px;\">Ajanı Makineden Kaldır</h3>\n");
            __builder.OpenElement(796, "p");
            __builder.AddAttribute(797, "style", "font-size:.85rem; color:var(--text-secondary);");
            __builder.AddContent(798, _uninstallTargetIds.Count);
            __builder.AddMarkupContent(799, " ajana kaldırma komutu gönderilecek. Ajan servisini ve\n");
            __builder.AddMarkupContent(800, "<strong>C:\\MerkezKontrol</strong> dosyalarını siler. Sadece ");
            __builder.AddMarkupContent(801, "<strong>çevrimiçi</strong> ajanlarda çalışır;\nkaldırma ");
            __builder.AddMarkupContent(802, "<strong>başarılı olursa</strong> kayıt da silinir, aksi halde kayıt korunur.\n");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(803, "\n");
            __builder.OpenElement(804, "div");
            __builder.AddAttribute(805, "style", listeStil);
            foreach (var id in _uninstallTargetIds)
            {
                var hedef = GetAgent(id);
                if (hedef == null) continue;
                __builder.OpenElement(806, "div");
                __builder.AddAttribute(807, "style", "padding:2px 0;");
                __builder.AddContent(808, hedef.MachineName);
                __builder.AddContent(809, " ");
                __builder.OpenElement(810, "span");
                __builder.AddAttribute(811, "style", "color:var(--text-muted);");
                __builder.AddContent(812, "(");
                __builder.AddContent(813, hedef.IpAddress);
                __builder.AddContent(814, ")");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(815, "\n");
            __builder.OpenElement(816, "div");
            __builder.AddAttribute(817, "style", "display:flex; gap:8px; justify-content:flex-end;");
            __builder.OpenElement(818, "button");
            __builder.AddAttribute(819, "class", "btn btn-secondary btn-sm");
            __builder.AddAttribute(820, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showUninstallConfirm = false; }));
            // Unlike the other two modals, İptal is disabled during uninstall, so the modal stays
            // until the request ends.
            __builder.AddAttribute(821, "disabled", _executingUninstall);
            __builder.AddMarkupContent(822, "İptal");
            __builder.CloseElement();
            __builder.AddMarkupContent(823, "\n");
            __builder.OpenElement(824, "button");
            __builder.AddAttribute(825, "class", "btn btn-sm");
            __builder.AddAttribute(826, "style", "background:#7c2d12; color:white;");
            __builder.AddAttribute(827, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteUninstallAgents));
            __builder.AddAttribute(828, "disabled", _executingUninstall);
            __builder.AddContent(829, _executingUninstall ? "Kaldırılıyor... (bekleyin)" : "Kaldır");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Maps CPU percent to a colour class: 95 or more gives "kritik", from 85 up to below 95 gives
    /// "uyari", and lower values get none; e.g. 90 gives "uyari" and 84.9 gives an empty class.
    /// </summary>
    private static string CpuSinif(double yuzde)
    {
        if (yuzde >= 95) return "kritik";
        if (yuzde >= 85) return "uyari";
        return "";
    }


    /// <summary>
    /// Tooltip for the machine name; empty when the agent reports no previous name.
    /// </summary>
    private static string AdIpucu(AgentHeartbeat agent)
    {
        if (!string.IsNullOrEmpty(agent.PreviousMachineName))
            return $"Önceki ad: {agent.PreviousMachineName}";
        return "";
    }

    // Öncelik: ajanın kendi bildirdiği tesis (ajan ayarında seçilen, kalıcı). Bildirmiyorsa ama ajan az önce
    // bağlandıysa elindeki tablo cache'inden (liste geldiğinde haritaya işlendi). İkisi de yoksa boş kalır,
    // listede "Atanmamış" uyarısı çıkar.
    private string TesisAdi(AgentHeartbeat a)
    {
        // The agent's own report wins even if _tesisHarita holds a different name for it.
        if (!string.IsNullOrEmpty(a.TesisAdi)) return a.TesisAdi!;
        return _tesisHarita.GetValueOrDefault(a.AgentId, "");
    }

    /// <summary>
    /// Retry handler: shows the busy label, then runs the same connect-and-refresh sequence as the
    /// first render. Any exception counts as not connected, and the error flag is set from the
    /// final state, so a successful retry hides the error panel.
    /// </summary>
    private async Task HubaYenidenBaglan()
    {
        _baglaniyor = true;
        StateHasChanged();
        try
        {
            // The agent list and remote sessions are requested only after a successful connect.
            _connected = await HubService.ConnectAsync();
            if (_connected)
            {
                await HubService.RefreshAgentListAsync();
                await HubService.GetRemoteSessions();
            }
        }
        catch { _connected = false; }
        // Set after the attempt either way, so a failed retry keeps the error panel and a
        // successful one removes it.
        _baglantiHatasi = !_connected;
        _baglaniyor = false;
        StateHasChanged();
    }
    /// <summary>
    /// Agents whose version IsOutdated reports as older than _latestVersion, taken from a fresh
    /// snapshot on every access; empty while the latest version is unknown or if the computation
    /// throws.
    /// </summary>
    private List<AgentHeartbeat> OutdatedAgents
    {
        get
        {
            try
            {
                var snapshot = _agents.ToList();
                return snapshot.Where(a => !string.IsNullOrEmpty(_latestVersion) &&
                    IsOutdated(a.AgentVersion, _latestVersion)).ToList();
            }
            catch { return new List<AgentHeartbeat>(); }
        }
    }

    // Seçili bilgisayarlar için toplu görev temizliği. Seçimi tarayıcı hafızasına bırakıyoruz:
    // toplu görev temizliği ayrı bir sayfaya geçiyor, Blazor'ün bileşen durumu bu geçişte kayboluyordu.
    private async Task GorevTemizligineGit()
    {
        // Nothing is stored and no navigation happens when the selection is empty.
        if (_selectedAgents.Count == 0) return;
        // The ids are stored joined with commas, in set enumeration order.
        await LocalStorage.SetAsync("mk_gorev_temizlik_secim", string.Join(",", _selectedAgents));
        Navigation.NavigateTo("toplu-gorev-temizligi");
    }

    /// <summary>
    /// The list both views draw. It applies the status filter, then the tag filter, facility filter
    /// and search to a snapshot, and sorts Busy first, Online next and every other status last,
    /// each group by machine name. It is recomputed on every access and returns an empty list if
    /// anything throws.
    /// </summary>
    private List<AgentHeartbeat> FilteredAgents
    {
        get
        {
            try
            {
                var snapshot = _agents.ToList(); // Thread-safe copy
                return snapshot
                    .Where(a =>
                    {
                        // With Outdated, agents pass only when a latest version is known and
                        // IsOutdated reports theirs as older.
                        if (_statusFilter == "Outdated")
                        {
                            if (string.IsNullOrEmpty(_latestVersion) || !IsOutdated(a.AgentVersion, _latestVersion))
                                return false;
                        }
                        else if (_statusFilter == "LongOffline")
                        {
                            // LongOffline keeps Offline agents last seen at least 15 days ago: one
                            // last seen 20 days ago passes, one seen 10 days ago is rejected.
                            if (a.Status != AgentStatus.Offline) return false;
                            if (a.LastSeen > DateTimeOffset.UtcNow.AddDays(-15)) return false;
                        }
                        else if (!string.IsNullOrEmpty(_statusFilter) && a.Status.ToString() != _statusFilter)
                        {
                            // Reached for any other non-empty value: the agent is rejected unless
                            // its status name matches, e.g. "Busy" for AgentStatus.Busy.
                            return false;
                        }
                        // With a tag chosen, agents without any tag entry or without that tag id
                        // are excluded.
                        if (_tagFilter > 0)
                        {
                            if (!_agentTagMap.TryGetValue(a.AgentId, out var tags) ||
                                !tags.Any(t => t.Id == _tagFilter))
                                return false;
                        }
                        if (!string.IsNullOrEmpty(_tesisFilter))
                        {
                            var ad = TesisAdi(a);
                            // The sentinel keeps only agents whose facility name resolves to
                            // empty; any other value must equal the name ignoring case.
                            if (_tesisFilter == "(atanmamış)")
                            {
                                if (!string.IsNullOrEmpty(ad)) return false;
                            }
                            else if (!string.Equals(ad, _tesisFilter, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                        // An empty search accepts every agent that passed the filters above.
                        if (string.IsNullOrEmpty(_searchTerm)) return true;
                        // AramaMetni.Icerir is applied to each text field in turn, null fields
                        // treated as empty strings; the first match accepts the agent.
                        if (AramaMetni.Icerir(a.MachineName ?? "", _searchTerm) ||
                            AramaMetni.Icerir(a.IpAddress ?? "", _searchTerm) ||
                            AramaMetni.Icerir(a.ActiveUser ?? "", _searchTerm) ||
                            AramaMetni.Icerir(a.PreviousMachineName ?? "", _searchTerm) ||
                            AramaMetni.Icerir(a.ComputerDescription ?? "", _searchTerm))
                            return true;
                        // Hesap adı yerine kişinin görünen adıyla aranmışsa onu da yakala.
                        var user = a.ActiveUser;
                        if (!string.IsNullOrEmpty(user))
                        {
                            var hesap = user.Contains('\\') ? user[(user.IndexOf('\\') + 1)..] : user;
                            if (_userDisplayNames.TryGetValue(hesap, out var gercekAd)
                                && !string.IsNullOrEmpty(gercekAd)
                                && AramaMetni.Icerir(gercekAd, _searchTerm))
                                return true;
                        }
                        // No field and no display name matched the search term.
                        return false;
                    })
                    .OrderBy(a => a.Status switch { AgentStatus.Online => 1, AgentStatus.Busy => 0, _ => 2 })
                    .ThenBy(a => a.MachineName)
                    .ToList();
            }
            catch
            {
                return new List<AgentHeartbeat>();
            }
        }
    }

    /// <summary>
    /// Reads the tesis query parameter before the first render: e.g. a URL ending in ?tesis=X
    /// presets the facility filter to X. A missing or blank value leaves the filter empty, and
    /// parsing errors are ignored.
    /// </summary>
    protected override void OnInitialized()
    {
        // ?tesis=... — Tesisler sayfasından gelen filtre talebini ilk render'da uygula.
        try
        {
            var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
            var q = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
            if (q.TryGetValue("tesis", out var tesis) && !string.IsNullOrWhiteSpace(tesis))
                _tesisFilter = tesis.ToString();
        }
        catch { }
    }

    /// <summary>
    /// Runs its body only after the first render. It attaches the hub handlers, restores the auth
    /// cookie and view mode, loads recent connections, starts the version and tag loads in parallel
    /// and the künye and display-name loads without waiting, draws any cached agents at once, then
    /// connects and re-renders twice: after the connection attempt and after version and tags
    /// finish.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        // Handlers are attached before connecting, so events caused by the connection and list
        // refresh below reach this page; DisposeAsync detaches the same five.
        HubService.OnAgentListReceived += OnAgentList;
        HubService.OnAgentStatusChanged += OnAgentStatus;
        HubService.OnAgentRemoved += OnAgentRemoved;
        HubService.OnRemoteSessionChanged += OnRemoteSessionChanged;
        HubService.OnAgentDeployProgress += OnAgentDeployProgress;

        // Auth cookie restore if not set yet — localStorage may not be available during SSR prerender
        if (string.IsNullOrEmpty(Auth.AuthCookie))
        {
            try
            {
                // A stored cookie is handed to the auth service and the session restore is
                // attempted; errors are swallowed and the page continues without it.
                var cookie = await LocalStorage.GetAsync("auth_cookie");
                if (!string.IsNullOrEmpty(cookie))
                {
                    Auth.SetCookie(cookie);
                    await Auth.TryRestoreSessionAsync();
                }
            }
            catch { }
        }

        // Load dashboard view mode from localStorage
        try
        {
            // A stored view mode replaces the default "card"; a missing value keeps it.
            var savedViewMode = await LocalStorage.GetAsync("dashboard_view");
            if (!string.IsNullOrEmpty(savedViewMode))
                _viewMode = savedViewMode;
        }
        catch { }

        // Recent connections are loaded before the agent list so the strip can match entries
        // against the first list that arrives.
        await LoadRecentConnections();
        // Version and tag requests start here and are awaited together at the end, so they overlap
        // with the connection attempt.
        var versionTask = LoadLatestVersion();
        var tagTask = LoadTags();
        // Not awaited: the künye setting takes effect at whichever render follows its completion.
        _ = LoadKunyeEnabled();
        // Kart ve listede kaba hesap adı yerine insanın okuyabildiği ad göstermek için
        // bir kez çekip yerel sözlük olarak tutuyoruz; render başına istek değil.
        _ = LoadDisplayNamesAndKunye();

        // Önbellekteki listeyi hemen çiziyoruz; yine de her başlangıçta sunucudan taze liste istiyoruz.
        var cachedAgents = HubService.CachedAgents;
        // OnAgentList also sets _connected, so cached agents replace the spinner even before the
        // hub connection is made.
        if (cachedAgents is { Count: > 0 })
        {
            OnAgentList(cachedAgents);
        }

        // The connection runs on a thread-pool task; it writes _connected and _baglantiHatasi
        // there, and the StateHasChanged after the await shows the result.
        var bootstrapTask = Task.Run(async () =>
        {
            try
            {
                _connected = await HubService.ConnectAsync();
                if (_connected)
                {
                    await HubService.RefreshAgentListAsync();
                    await HubService.GetRemoteSessions();
                }
            }
            catch { _connected = false; }
            finally { _baglantiHatasi = !_connected; }
        });
        // The page waits for the connection attempt, whatever its outcome, before the first
        // re-render.
        await bootstrapTask;
        StateHasChanged();

        // A second render shows the outdated markers and tag chips once both loads have finished.
        await Task.WhenAll(versionTask, tagTask);
        StateHasChanged();
    }

    /// <summary>
    /// Waits for KunyeSorgu to prepare, then copies its enabled flag; there is no re-render of its
    /// own.
    /// </summary>
    private async Task LoadKunyeEnabled()
    {
        await KunyeSorgu.HazirlaAsync();
        _kunyeEnabled = KunyeSorgu.Etkin;
    }

    /// <summary>
    /// Fetches all tags and all tag assignments, then builds agent id to tags, skipping assignments
    /// whose tag id is not in the tag list. The map is swapped in at the end, so any failure leaves
    /// the previous map in place, although _tags may already hold the new list.
    /// </summary>
    private async Task LoadTags()
    {
        try
        {
            var client = ApiClient.Create();
            var tags = await client.GetFromJsonAsync<List<TagDto>>("api/AgentTag") ?? new();
            _tags = tags;
            var assignments = await client.GetFromJsonAsync<List<TagAssignmentDto>>("api/AgentTag/all-assignments") ?? new();
            // ToDictionary throws on a duplicate tag id; the catch below then leaves the previous
            // map unchanged.
            var tagsById = tags.ToDictionary(t => t.Id);
            var map = new Dictionary<string, List<TagDto>>();
            foreach (var a in assignments)
            {
                // Example: assignments (tag 1, agent A), (tag 2, agent A), (tag 9, agent B) with
                // tags 1 and 2 known give A → [1, 2] and no entry for B.
                if (tagsById.TryGetValue(a.TagId, out var tag))
                {
                    if (!map.TryGetValue(a.AgentId, out var list))
                        map[a.AgentId] = list = new List<TagDto>();
                    list.Add(tag);
                }
            }
            // Assigning a new dictionary means a render never sees it half built.
            _agentTagMap = map;
        }
        catch { }
    }

    /// <summary>
    /// Runs three independent lookups, each in its own try so a failing endpoint does not stop the
    /// others: display names, künye numbers and facility names. Its result shows at the next
    /// render, because it triggers none itself except through TesisleriTazele.
    /// </summary>
    private async Task LoadDisplayNamesAndKunye()
    {
        try
        {
            var client = ApiClient.Create();
            try
            {
                var map = await client.GetFromJsonAsync<Dictionary<string, string>>("api/Agents/user-display-names");
                if (map != null)
                    _userDisplayNames = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            try
            {
                // Only non-empty numbers are merged; existing entries are overwritten by id but
                // never removed here.
                var kunyeler = await client.GetFromJsonAsync<List<KunyeDto>>("api/Agents/kunye-map");
                if (kunyeler != null)
                    foreach (var k in kunyeler)
                        if (!string.IsNullOrEmpty(k.KunyeNo))
                            _kunyeMap[k.AgentId] = k.KunyeNo;
            }
            catch { }
            try
            {
                var tesisler = await client.GetFromJsonAsync<List<TesisAdDto>>("api/Facility");
                if (tesisler != null)
                {
                    // Blank facility names are dropped; the list replaces the previous server list
                    // completely.
                    _tesisUctan = tesisler.Where(t => !string.IsNullOrWhiteSpace(t.Name)).Select(t => t.Name!).ToList();
                }
                // Rebuilds the options even when the response was null, merging whatever server
                // and agent names are known.
                TesisleriTazele();
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the facility options from server names plus agent-reported names: blanks are
    /// dropped, duplicates removed ignoring case with the first spelling kept, server names coming
    /// first, then sorted with the current culture. Example: server ["B"] and agents ["a", "b"]
    /// give ["a", "B"].
    /// </summary>
    private void TesisleriTazele()
    {
        _tesisler = _tesisUctan
            .Concat(_tesisHarita.Values)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCulture)
            .ToList();
        // The re-render is queued through InvokeAsync so this can be called from any context; the
        // returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hub handler for a full agent list. On the renderer's context it replaces _agents with a copy
    /// (null becomes empty), marks the page connected, records each reported facility into
    /// _tesisHarita, rebuilds the facility options and re-renders.
    /// </summary>
    private void OnAgentList(List<AgentHeartbeat> agents)
    {
        _ = InvokeAsync(() =>
        {
            // A new list is assigned rather than the old one edited, so snapshots already taken by
            // a render stay consistent.
            _agents = new List<AgentHeartbeat>(agents ?? new List<AgentHeartbeat>());
            _connected = true;

            // Only agents that report a facility update the map; entries for agents that stop
            // reporting are kept.
            foreach (var a in _agents)
                if (!string.IsNullOrEmpty(a.TesisAdi)) _tesisHarita[a.AgentId] = a.TesisAdi!;
            TesisleriTazele();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Hub handler for a removed agent: drops it from the list and the selection, and re-renders
    /// only when it was actually in the list.
    /// </summary>
    private void OnAgentRemoved(string agentId)
    {
        _ = InvokeAsync(() =>
        {
            // RemoveAll returns the number removed; more than zero means the agent was present.
            var removed = _agents.RemoveAll(a => a.AgentId == agentId) > 0;
            _selectedAgents.Remove(agentId);
            if (removed)
                StateHasChanged();
        });
    }

    /// <summary>
    /// Hub handler for one agent's update: on the renderer's context it replaces the entry with the
    /// same id, or appends it if the id is new, then re-renders.
    /// </summary>
    private void OnAgentStatus(AgentHeartbeat? agent)
    {
        // Hub'dan boş mesaj gelebilir; yok say.
        if (agent == null) return;
        // The list is edited in place on the renderer's context, unlike OnAgentList which assigns
        // a new one.
        _ = InvokeAsync(() =>
        {
            var idx = _agents.FindIndex(a => a.AgentId == agent.AgentId);
            if (idx >= 0) _agents[idx] = agent;
            else _agents.Add(agent);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Hub handler for the set of agents with remote sessions; a null list becomes an empty set.
    /// </summary>
    private void OnRemoteSessionChanged(List<string> agentIds)
    {
        // The new set is assigned outside InvokeAsync, and only the re-render is queued on the
        // renderer's context.
        _remoteAgents = new HashSet<string>(agentIds ?? new());
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Opens the lookup popup for an agent's künye number; with no number for the agent nothing
    /// happens.
    /// </summary>
    private void QueryKunye(string agentId)
    {
        var kunye = _kunyeMap.GetValueOrDefault(agentId);
        if (!string.IsNullOrEmpty(kunye))
        {
            _kunyePopupNo = kunye;
            _showKunyePopup = true;
        }
    }

    /// <summary>
    /// Prepares the edit modal with the agent's current number, or an empty string when it has
    /// none.
    /// </summary>
    private void OpenKunyeEdit(string agentId)
    {
        _kunyeEditAgentId = agentId;
        _kunyeEditValue = _kunyeMap.GetValueOrDefault(agentId) ?? "";
        _showKunyeModal = true;
    }

    /// <summary>
    /// Sends the edited number, trimmed, to the server, then updates the local map. If
    /// ApiYanit.Dogrula throws, the map is left as it was and the error is shown as a notification.
    /// </summary>
    private async Task SaveKunye()
    {
        try
        {
            var client = ApiClient.Create();
            await ApiYanit.Dogrula(client.PutAsJsonAsync($"api/Agents/{_kunyeEditAgentId}/kunye", new { kunyeNo = _kunyeEditValue?.Trim() }));
            // A blank value removes the agent's entry; otherwise the trimmed number is stored,
            // matching what was sent.
            if (!string.IsNullOrWhiteSpace(_kunyeEditValue))
                _kunyeMap[_kunyeEditAgentId] = _kunyeEditValue.Trim();
            else
                _kunyeMap.Remove(_kunyeEditAgentId);
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        // The modal closes after both success and failure.
        _showKunyeModal = false;
    }

    /// <summary>
    /// Fetches the latest deployable agent version; a failure or null result leaves _latestVersion
    /// empty, which turns off all outdated handling.
    /// </summary>
    private async Task LoadLatestVersion()
    {
        try
        {
            var client = ApiClient.Create();
            var result = await client.GetFromJsonAsync<VersionDto>("api/Agents/latest-version");
            if (result != null) _latestVersion = result.Version;
        }
        catch { }
    }

    /// <summary>
    /// CSS class for a status: anything other than Online or Busy gets "offline".
    /// </summary>
    private static string DurumSinifi(AgentStatus durum) => durum switch
    {
        AgentStatus.Online => "online",
        AgentStatus.Busy => "busy",
        _ => "offline"
    };

    /// <summary>
    /// Display text for a status; a status without its own text shows the enum name.
    /// </summary>
    private static string DurumMetni(AgentStatus durum) => durum switch
    {
        AgentStatus.Online => "Çevrimiçi",
        AgentStatus.Busy => "Meşgul",
        AgentStatus.Offline => "Çevrimdışı",
        _ => durum.ToString()
    };

    private string KullaniciGorunen(string? user)
    {
        var hesap = HesapAdi(user);
        if (hesap.Length == 0) return "—";
        return _userDisplayNames.TryGetValue(hesap, out var ad) && !string.IsNullOrEmpty(ad) ? ad : hesap;
    }

    /// <summary>
    /// Second line under the name: the account name only when KullaniciGorunen replaced it with a
    /// display name, otherwise empty so nothing is repeated.
    /// </summary>
    private string KullaniciHesap(string? user)
    {
        var hesap = HesapAdi(user);
        if (hesap.Length == 0) return "";
        return _userDisplayNames.TryGetValue(hesap, out var ad) && !string.IsNullOrEmpty(ad) ? hesap : "";
    }

    /// <summary>Başlık özelliği için; haritada ad varsa kullanıcının arkasına ekler.</summary>
    private string KullaniciIpucu(string? user)
    {
        if (string.IsNullOrEmpty(user)) return "Makinede açık oturum yok";
        var temiz = new string(user.Where(h => !char.IsControl(h)).ToArray());
        var hesap = HesapAdi(user);
        return _userDisplayNames.TryGetValue(hesap, out var ad) && !string.IsNullOrEmpty(ad) ? $"{temiz} — {ad}" : temiz;
    }

    // Denetim karakterleri ayıklanır.
    private static string AciklamaGorunen(string? aciklama)
    {
        // Null or whitespace-only input gives an empty string, which hides the description row on
        // the card.
        if (string.IsNullOrWhiteSpace(aciklama)) return "";
        return new string(aciklama.Where(h => !char.IsControl(h)).ToArray()).Trim();
    }

    private static string HesapAdi(string? user)
    {
        if (string.IsNullOrEmpty(user)) return "";
        var temiz = new string(user.Where(h => !char.IsControl(h)).ToArray());
        // Only the first backslash is used, so "A\B\c" gives "B\c".
        return temiz.Contains('\\') ? temiz[(temiz.IndexOf('\\') + 1)..] : temiz;
    }

    /// <summary>
    /// Table user cell: account name without domain, plus the display name in parentheses when one
    /// is known, e.g. "user1 (display name)"; a dash when no user is logged on.
    /// </summary>
    private string FormatUser(string? user)
    {
        if (string.IsNullOrEmpty(user)) return "—";
        var username = user.Contains('\\') ? user[(user.IndexOf('\\') + 1)..] : user;
        return _userDisplayNames.TryGetValue(username, out var displayName) && !string.IsNullOrEmpty(displayName) ? $"{username} ({displayName})" : username;
    }

    /// <summary>
    /// Returns the part after the first backslash, the whole string when there is none, and a dash
    /// for null or empty.
    /// </summary>
    private static string StripDomain(string? user)
    {
        if (string.IsNullOrEmpty(user)) return "—";
        var idx = user.IndexOf('\\');
        return idx >= 0 ? user[(idx + 1)..] : user;
    }

    private static bool IsOutdated(string agentVersion, string latest)
    {
        if (!Version.TryParse(latest, out var needed)) return false;
        // An unparsable latest version marks nothing as outdated, while an unparsable agent
        // version counts as outdated.
        if (!Version.TryParse(agentVersion, out var current)) return true;
        // Version.Build is -1 when a version has only two parts, hence the Math.Max to 0.
        var currentMin = new Version(current.Major, current.Minor, Math.Max(current.Build, 0));
        var neededMin = new Version(needed.Major, needed.Minor, Math.Max(needed.Build, 0));
        return currentMin < neededMin;
    }

    private static string NormalizeVersion(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        var parts = v.Split('.');
        while (parts.Length > 0 && parts[^1] == "0") parts = parts[..^1];
        return string.Join(".", parts);
    }

    /// <summary>
    /// Requests an update for one agent. It shows the in-flight state, posts to the deployment
    /// endpoint, and reports success or the server's error text as a notification. The agent stays
    /// in _updatingAgents for 15 seconds after the request ends, whatever the outcome.
    /// </summary>
    private async Task UpdateAgent(string agentId)
    {
        // HashSet.Add returns false when the agent is already in flight, so a repeated click
        // returns at once.
        if (!_updatingAgents.Add(agentId)) return;
        // Beklemede olduğunu göster (eski kuyrukta kalma hissi gidiyor).
        _updateStatus.Remove(agentId);
        StateHasChanged();
        try
        {
            var client = ApiClient.Create();
            // The request carries no body; the agent id travels in the path.
            var response = await client.PostAsync($"api/deployment/update-agent/{agentId}", null);
            if (response.IsSuccessStatusCode)
            {
                _updateStatus[agentId] = "sent";
                _ = ShowToast("Güncelleme başarılı. Agent yeniden başlatılacak.", "success");
            }
            else
            {
                // Sunucu bir mesaj döndürdüyse onu, yoksa durum kodunu göster.
                var body = await response.Content.ReadAsStringAsync();
                // Error text choice: a JSON body's "message" or "Message" property, the raw body
                // when it is not JSON or has neither property, and the status code name such as
                // NotFound when the body is blank.
                var kodMetni = response.StatusCode.ToString();
                var hata = kodMetni;
                // A JSON property whose value is null falls back to the status code name.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        using var json = System.Text.Json.JsonDocument.Parse(body);
                        if (json.RootElement.TryGetProperty("message", out var message))
                            hata = message.GetString() ?? kodMetni;
                        else if (json.RootElement.TryGetProperty("Message", out var message2))
                            hata = message2.GetString() ?? kodMetni;
                        else
                            hata = body;
                    }
                    catch
                    {
                        hata = body;
                    }
                }
                _ = ShowToast($"Güncelleme hatası: {hata}", "error");
            }
        }
        catch (Exception ex)
        {
            _ = ShowToast($"Güncelleme hatası: {HataCevirici.Turkce(ex)}", "error");
        }
        finally
        {
            // 15 sn bekledikten sonra _updatingAgents'ten sil
            _ = Task.Run(async () =>
            {
                // The removal happens even after a success, so the button becomes clickable again
                // 15 seconds later; the re-render is queued through InvokeAsync because this runs
                // on a thread-pool task.
                await Task.Delay(15_000);
                _updatingAgents.Remove(agentId);
                await InvokeAsync(StateHasChanged);
            });
        }
    }

    /// <summary>
    /// Starts a bulk update for the outdated agents picked by the filter key: "online", "offline",
    /// or anything else for all. It marks targets as queued, posts their ids in one request, and
    /// then either finishes at once or waits for OnAgentDeployProgress to report the rest.
    /// </summary>
    private async Task UpdateFilteredAgents(string filter)
    {
        _showUpdateMenu = false;
        _updatingAll = true;
        _updateCompleted = 0;
        _updateSuccessCount = 0;
        _updateFailCount = 0;
        StateHasChanged();

        // Both splits use Bagli(), the same test the dropdown used for its counts.
        var targetAgents = filter switch
        {
            "online" => OutdatedAgents.Where(a => a.Status.Bagli()).ToList(),
            "offline" => OutdatedAgents.Where(a => !a.Status.Bagli()).ToList(),
            _ => OutdatedAgents.ToList()
        };

        // Provisional total; it is replaced by the server's counts once the batch response
        // arrives.
        _updateTotal = targetAgents.Count;

        foreach (var a in targetAgents)
        {
            _updatingAgents.Add(a.AgentId);
            _updateStatus[a.AgentId] = "queued";
        }
        StateHasChanged();

        try
        {
            var client = ApiClient.Create();
            var agentIds = targetAgents.Select(a => a.AgentId).ToList();
            // All target ids go in one request; the server reports how many were sent directly,
            // queued or skipped.
            var response = await client.PostAsJsonAsync("api/deployment/update-agents-batch", agentIds);

            if (response.IsSuccessStatusCode)
            {
                // Property names are matched ignoring case, so camelCase and PascalCase JSON both
                // fill the response type.
                var result = await response.Content.ReadFromJsonAsync<BatchUpdateResp>(new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A null result leaves the job id empty, and then progress events from any job are
                // accepted.
                _updateJobId = result?.JobId ?? "";

                var queuedCount = result?.QueuedCount ?? 0;
                var signalRCount = result?.SignalRCount ?? 0;
                var skippedCount = result?.SkippedCount ?? 0;

                // SignalR ile gönderilenleri hemen tamamlanmış say.
                // Ama WMI kuyruğa atılanlara dokunma — OnAgentDeployProgress kendisi gerçek ilerleme bildiriyor.
                _updateTotal = signalRCount + queuedCount; // WMI+SignalR
                _updateCompleted = signalRCount;
                _updateSuccessCount = signalRCount;

                if (signalRCount > 0)
                {
                    // Marks as many "queued" entries as signalRCount as "sent", taken in the
                    // dictionary's enumeration order; e.g. with 9 queued entries and a count of 4,
                    // four entries flip.
                    var signalRAgents = _updateStatus.Where(kv => kv.Value == "queued").Select(kv => kv.Key).ToList();
                    foreach (var id in signalRAgents.Take(signalRCount))
                    {
                        _updateStatus[id] = "sent";
                    }
                }

                // Three message forms: both channels used, only direct sends, or only queued;
                // skipped agents are appended as a count in parentheses.
                var msg = signalRCount > 0 && queuedCount > 0
                    ? $"Güncelleme başlatıldı: {signalRCount} agent SignalR, {queuedCount} agent WMI ile güncelleniyor."
                    : signalRCount > 0
                        ? $"Güncelleme gönderildi: {signalRCount} online agent'a SignalR ile gönderildi."
                        : $"Güncelleme başlatıldı: {queuedCount} agent WMI ile kuyruğa alındı.";
                // Skipped agents count neither in the total nor in the completed number.
                if (skippedCount > 0)
                    msg += $" ({skippedCount} atlandı)";
                _ = ShowToast(msg, "success");

                // Eğer WMI kuyruğa atım yapılmadıysa (hepsi SignalR'dan geçtiyse)
                if (queuedCount == 0)
                {
                    _updatingAll = false;
                    HedefleriSerbestBirak(targetAgents);
                }
            }
            else
            {
                // A failed request ends the bulk run at once and clears the in-flight and queued
                // markers of every target.
                _updatingAll = false;
                HedefleriSerbestBirak(targetAgents);
                _ = ShowToast("Toplu güncelleme başlatılamadı.", "error");
            }
        }
        catch (Exception ex)
        {
            // Exceptions clean up the same way as a failed status code, with the translated error
            // text in the notification.
            _updatingAll = false;
            HedefleriSerbestBirak(targetAgents);
            _ = ShowToast($"Hata: {HataCevirici.Turkce(ex)}", "error");
        }
        StateHasChanged();
    }

    /// <summary>
    /// Removes the targets from the in-flight set and clears only their "queued" status, leaving
    /// "sent" and "failed" labels in place.
    /// </summary>
    private void HedefleriSerbestBirak(List<AgentHeartbeat> hedefler)
    {
        foreach (var a in hedefler)
        {
            _updatingAgents.Remove(a.AgentId);
            // Example: an agent marked "sent" keeps that label, one still "queued" loses its entry
            // and shows the plain Güncelle label again.
            if (_updateStatus.TryGetValue(a.AgentId, out var durum) && durum == "queued")
                _updateStatus.Remove(a.AgentId);
        }
    }

    /// <summary>
    /// Hub handler for bulk update progress. It filters by job id and by a running bulk update,
    /// then on the renderer's context copies the counters, settles the named host's status, and
    /// ends the run on BatchCompleted.
    /// </summary>
    private void OnAgentDeployProgress(AgentDeployProgressEvent evt)
    {
        // Once a job id is known, events from other jobs are dropped; with no job id any event
        // passes this check.
        if (!string.IsNullOrEmpty(_updateJobId) && evt.JobId != _updateJobId)
            return;

        // Events arriving when no bulk update runs are ignored.
        if (!_updatingAll)
            return;

        _ = InvokeAsync(() =>
        {
            // The event's counters overwrite the local ones, including the total set from the
            // batch response.
            _updateCompleted = evt.CompletedCount;
            _updateSuccessCount = evt.SuccessCount;
            _updateFailCount = evt.FailCount;
            _updateTotal = evt.TotalCount;

            // A per-host event other than Installing settles that agent: Installed gives "sent",
            // any other state "failed".
            if (!string.IsNullOrEmpty(evt.Hostname) && evt.State != "Installing")
            {
                // The agent is found by machine name ignoring case, on a snapshot of the list; an
                // unknown host changes no per-agent status.
                var agent = _agents.ToList().FirstOrDefault(a => a.MachineName.Equals(evt.Hostname, StringComparison.OrdinalIgnoreCase));
                if (agent != null)
                {
                    _updateStatus[agent.AgentId] = evt.State == "Installed" ? "sent" : "failed";
                    _updatingAgents.Remove(agent.AgentId);
                }
            }

            // BatchCompleted ends the run and empties _updatingAgents entirely, so every update
            // button is enabled again.
            if (evt.State == "BatchCompleted")
            {
                _updatingAll = false;
                foreach (var id in _updatingAgents.ToList())
                    _updatingAgents.Remove(id);
                _ = ShowToast($"Toplu güncelleme tamamlandı: {evt.SuccessCount}/{evt.TotalCount} başarılı.", "success");
            }

            StateHasChanged();
        });
    }

    // Bildirimleri ortak bildirim servisine yönlendirir.
    private Task ShowToast(string message, string type = "success")
    {
        // Routes a message to the shared notification service by type: "error", "info" and
        // "warning" map to their own calls, any other value to success. It completes
        // synchronously.
        switch (type)
        {
            case "error": Bildirim.Hata(message); break;
            case "info": Bildirim.Bilgi(message); break;
            case "warning": Bildirim.Uyari(message); break;
            default: Bildirim.Basari(message); break;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the message modal for one agent with empty fields and info priority; a missing machine
    /// name shows the id in the heading.
    /// </summary>
    private void OpenSingleMessage(string agentId, string? machineName)
    {
        _msgTargetAgentId = agentId;
        // The heading falls back to the agent id when the machine name is null.
        _msgTargetName = machineName ?? agentId;
        _msgTitle = "";
        _msgBody = "";
        _msgPriority = "info";
        _showMessageModal = true;
    }

    /// <summary>
    /// Saves the message on the server, then pushes it live over the hub using the id the server
    /// returned. Targets come from _msgTargetAgentId, one id or a comma-joined list. On success the
    /// modal closes and a notification tells how many devices got it; sending stays blocked until
    /// the finally block clears the flag.
    /// </summary>
    private async Task SendSingleMessage()
    {
        // Matches the disabled send button: a blank title sends nothing.
        if (string.IsNullOrWhiteSpace(_msgTitle)) return;

        _sendingMsg = true;
        StateHasChanged();

        try
        {
            // Splitting "a1,a2" gives two ids; empty segments are dropped, so a trailing comma
            // adds nothing.
            var agentIds = _msgTargetAgentId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Each id maps to its machine name, or to the id itself when the agent is no longer in
            // the list.
            var nameMap = agentIds.ToDictionary(id => id, id => GetAgent(id)?.MachineName ?? id);
            var client = ApiClient.Create();
            // The request body carries title, body, priority, a fixed sender label, the ids and
            // the id-to-name map.
            var response = await client.PostAsJsonAsync("api/Messages/send", new
            {
                title = _msgTitle,
                body = _msgBody,
                priority = _msgPriority,
                sender = "IT Yönetimi",
                agentIds,
                machineNames = nameMap
            });

            if (response.IsSuccessStatusCode)
            {
                // Kaydedilen mesaj hub üzerinden ajanlara canlı gönderilir.
                var result = await response.Content.ReadFromJsonAsync<SendMsgResult>();
                // The hub push runs only when the response body parses to a result; without it the
                // modal still closes and the success notification still shows.
                if (result != null)
                    await HubService.SendAdminMessage(result.MessageId, _msgTitle, _msgBody, _msgPriority, agentIds);
                // The modal closes only after a successful response, so on failure the typed text
                // stays for another try.
                _showMessageModal = false;
                _ = ShowToast(agentIds.Count > 1 ? $"{agentIds.Count} cihaza mesaj gönderildi!" : "Mesaj gönderildi!", "success");
            }
            else _ = ShowToast("Mesaj gönderilemedi.", "error");
        }
        catch (Exception ex) { _ = ShowToast($"Hata: {HataCevirici.Turkce(ex)}", "error"); }
        finally { _sendingMsg = false; StateHasChanged(); }
    }

    /// <summary>
    /// Opens the card popup for the agent, or closes it when it is already open, and always closes
    /// the recent-strip popup.
    /// </summary>
    private void ToggleActionPopup(string agentId)
    {
        _actionPopupAgentId = _actionPopupAgentId == agentId ? "" : agentId;
        _recentPopupAgentId = "";
    }

    /// <summary>
    /// Same toggle for the recent-connections strip, closing any card popup.
    /// </summary>
    private void ToggleRecentPopup(string agentId)
    {
        _recentPopupAgentId = _recentPopupAgentId == agentId ? "" : agentId;
        _actionPopupAgentId = "";
    }

    /// <summary>
    /// Returns the popup buttons for one agent, used by both the card popup and the recent-strip
    /// popup. Remote control and watch need agents.remote, Detay is always there, file management
    /// needs a connected agent and agents.files, messaging needs messages.send, and under
    /// agents.restart connected agents get restart and shutdown while Offline agents with a MAC
    /// address get WOL.
    /// </summary>
    private RenderFragment AgentActionButtons(AgentHeartbeat agent) => __builder =>
    {
        const string svgBas = "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">";

        if (Auth.HasPermission("agents.remote"))
        {
            __builder.OpenElement(835, "button");
            __builder.AddAttribute(836, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRemoteControl(agent.AgentId)));
            __builder.AddMarkupContent(837, svgBas + "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\nBaglan\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(838, "\n");
            __builder.OpenElement(839, "button");
            __builder.AddAttribute(840, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRemoteControl(agent.AgentId, izle: true)));
            __builder.AddAttribute(841, "title", "Yalnızca izlemek için bağlanır: fare ve klavye gönderilmez. Denetime geçmek için üst çubuktaki düğmeyi kullanın.");
            __builder.AddMarkupContent(842, svgBas + "<path d=\"M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z\"></path><circle cx=\"12\" cy=\"12\" r=\"3\"></circle></svg>\nİzle\n");
            __builder.CloseElement();
        }
        __builder.OpenElement(843, "button");
        __builder.AddAttribute(844, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewAgentDetail(agent.AgentId)));
        __builder.AddMarkupContent(845, svgBas + "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle><path d=\"M12 16v-4M12 8h.01\"></path></svg>\nDetay\n");
        __builder.CloseElement();
        // File management is offered only to connected agents with the file permission.
        if (agent.Status.Bagli() && Auth.HasPermission("agents.files"))
        {
            __builder.OpenElement(846, "button");
            __builder.AddAttribute(847, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFileManager(agent.AgentId)));
            __builder.AddMarkupContent(848, svgBas + "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"></path></svg>\nDosya Yonetimi\n");
            __builder.CloseElement();
        }
        if (Auth.HasPermission("messages.send"))
        {
            __builder.OpenElement(849, "button");
            __builder.AddAttribute(850, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSingleMessage(agent.AgentId, agent.MachineName)));
            __builder.AddMarkupContent(851, svgBas + "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path></svg>\nMesaj Gonder\n");
            __builder.CloseElement();
        }
        if (Auth.HasPermission("agents.restart"))
        {
            if (agent.Status.Bagli())
            {
                __builder.OpenElement(852, "button");
                // The machine name is passed for the confirmation text; the modal lists the target
                // again from the id.
                __builder.AddAttribute(853, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSingleConfirm(agent.AgentId, agent.MachineName!, "restart")));
                __builder.AddAttribute(854, "style", "color:var(--warning-text);");
                __builder.AddMarkupContent(855, svgBas + "<path d=\"M23 4v6h-6\"></path><path d=\"M1 20v-6h6\"></path><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>\nYeniden Başlat\n");
                __builder.CloseElement();
                __builder.AddMarkupContent(856, "\n");
                __builder.OpenElement(857, "button");
                __builder.AddAttribute(858, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSingleConfirm(agent.AgentId, agent.MachineName!, "shutdown")));
                __builder.AddAttribute(859, "style", "color:var(--danger-text);");
                __builder.AddMarkupContent(860, svgBas + "<path d=\"M18.36 6.64a9 9 0 1 1-12.73 0\"></path><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line></svg>\nKapat\n");
                __builder.CloseElement();
            }
            // WOL needs the agent to be exactly Offline and to have a MAC address, because the
            // packet is addressed by MAC.
            if (agent.Status == AgentStatus.Offline && !string.IsNullOrEmpty(agent.MacAddress))
            {
                __builder.OpenElement(861, "button");
                __builder.AddAttribute(862, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SingleWakeOnLan(agent)));
                __builder.AddAttribute(863, "style", "color:var(--success-text);");
                __builder.AddMarkupContent(864, svgBas + "<path d=\"M13 2L3 14h9l-1 8 10-12h-9l1-8z\"></path></svg>\nWOL Uyandır\n");
                __builder.CloseElement();
            }
        }
    };
    /// <summary>
    /// Closes both popups, records the agent as a recent connection, then navigates to the remote
    /// page; izle adds a query flag for a watch-only session.
    /// </summary>
    private async Task OpenRemoteControl(string agentId, bool izle = false)
    {
        _actionPopupAgentId = "";
        _recentPopupAgentId = "";
        // Saved before navigation, so the entry is already in local storage when the page changes.
        await SaveRecentConnection(agentId);
        Navigation.NavigateTo(izle ? $"remote/{agentId}?izle=true" : $"remote/{agentId}");
    }
    /// <summary>
    /// Same as OpenRemoteControl but navigates with a query flag that asks the remote page for file
    /// management only.
    /// </summary>
    private async Task OpenFileManager(string agentId)
    {
        _actionPopupAgentId = "";
        _recentPopupAgentId = "";
        await SaveRecentConnection(agentId);
        Navigation.NavigateTo($"remote/{agentId}?fileonly=true");
    }
    /// <summary>
    /// Navigates to the deploy page within the app.
    /// </summary>
    private void GoToDeploy()
    {
        Navigation.NavigateTo("deploy");
    }

    /// <summary>
    /// Switches between "card" and "list"; the field changes first so the view updates even if
    /// saving to local storage fails.
    /// </summary>
    private async Task SetViewMode(string mode)
    {
        _viewMode = mode;
        // Storage failures are ignored; the mode then applies only to this page visit.
        try { await LocalStorage.SetAsync("dashboard_view", mode); } catch { }
    }

    /// <summary>
    /// Records the agent as a recent connection, then asks the session service to open its detail
    /// view, titled with the machine name or with the id when the name is blank.
    /// </summary>
    private async Task ViewAgentDetail(string agentId)
    {
        await SaveRecentConnection(agentId);
        // Her bilgisayar ayrı bir sekmede açılıyor, pano bu konumda kalıyor.
        // Aynı bilgisayar için zaten sekme varsa yalnızca ona geçiliyor.
        var ad = GetAgent(agentId)?.MachineName;
        Oturumlar.DetayAc(agentId, string.IsNullOrWhiteSpace(ad) ? agentId : ad);
    }

    /// <summary>
    /// Linear search on a fresh snapshot; returns null when the id is not in the current list.
    /// </summary>
    private AgentHeartbeat? GetAgent(string id) => _agents.ToList().FirstOrDefault(a => a.AgentId == id);

    /// <summary>
    /// Switching select mode off also clears the selection, so re-entering starts empty.
    /// </summary>
    private void ToggleSelectMode()
    {
        _selectMode = !_selectMode;
        if (!_selectMode) _selectedAgents.Clear();
    }


    /// <summary>
    /// Remove returns false when the id was not selected, and then it is added: a toggle in one
    /// lookup.
    /// </summary>
    private void ToggleAgentSelection(string agentId)
    {
        if (!_selectedAgents.Remove(agentId))
            _selectedAgents.Add(agentId);
    }

    /// <summary>
    /// Header checkbox handler: checking selects every currently filtered agent, unchecking clears
    /// the whole selection, including ids hidden by the filter.
    /// </summary>
    private void ToggleSelectAll(ChangeEventArgs e)
    {
        // The change value is unboxed to bool; a null value counts as unchecked.
        var val = (bool)(e.Value ?? false);
        if (val)
        {
            // A new set replaces the old one, so previously selected agents outside the current
            // filter are dropped.
            _selectedAgents = FilteredAgents.Select(a => a.AgentId).ToHashSet();
        }
        else
        {
            _selectedAgents.Clear();
        }
    }

    /// <summary>
    /// Opens the restart/shutdown modal for the connected part of the selection; with no connected
    /// agent selected nothing happens. The message text carries the count, and shutdown warns that
    /// it cannot be undone.
    /// </summary>
    private void ShowBulkConfirm(string action)
    {
        // Only agents GetAgent finds with Bagli() true become targets; ids missing from the list
        // are left out.
        var selected = _selectedAgents.Where(id => GetAgent(id)?.Status.Bagli() == true).ToList();
        if (!selected.Any()) return;
        _bulkAction = action;
        _bulkTargetIds = selected;
        _bulkConfirmMessage = action == "shutdown"
            ? $"{selected.Count} bilgisayar kapatılacak. Bu işlem geri alınamaz."
            : $"{selected.Count} bilgisayar yeniden başlatılacak.";
        _showBulkConfirm = true;
    }

    /// <summary>
    /// Reuses the bulk modal for one agent from its popup, and closes both popups so they do not
    /// stay open behind the modal.
    /// </summary>
    private void ShowSingleConfirm(string agentId, string name, string action)
    {
        _bulkAction = action;
        _bulkTargetIds = [agentId];
        _bulkConfirmMessage = action == "shutdown"
            ? $"\"{name}\" bilgisayarı kapatılacak."
            : $"\"{name}\" bilgisayarı yeniden başlatılacak.";
        _showBulkConfirm = true;
        _actionPopupAgentId = "";
        _recentPopupAgentId = "";
    }

    /// <summary>
    /// Sends the chosen command to each target one after another over the hub, counting successes
    /// and failures and keeping only the last error text. It stops at once with an error
    /// notification when the hub is not connected. All sent gives an info notification, none sent
    /// an error, and a mix a warning with both counts, e.g. 3 sent and 1 failed.
    /// </summary>
    private async Task ExecuteBulkAction()
    {
        var label = _bulkAction == "shutdown" ? "kapatma" : "yeniden başlatma";
        // The connection is checked before any flag is set, so the modal simply closes without
        // entering the busy state.
        if (!HubService.Bagli)
        {
            _showBulkConfirm = false;
            Bildirim.Hata("Sunucuya bağlı değil; " + label + " komutu gönderilmedi.");
            return;
        }
        _executingBulk = true;
        StateHasChanged();
        int ok = 0, fail = 0;
        string? sonHata = null;
        // Commands go out sequentially; one failing target does not stop the rest.
        foreach (var id in _bulkTargetIds)
        {
            try
            {
                await HubService.RemoteCommand(id, _bulkAction, null);
                ok++;
            }
            catch (Exception ex)
            {
                fail++;
                sonHata = HataCevirici.Turkce(ex);
            }
        }
        // Both flags are cleared before the notification, so the modal closes whatever the
        // outcome.
        _executingBulk = false;
        _showBulkConfirm = false;
        // Tek bilgisayar seçildiyse bildirimde kimlik yerine adı geçsin
        var tekAd = _bulkTargetIds.Count == 1 ? GetAgent(_bulkTargetIds[0])?.MachineName : null;
        // With one target the notification names the machine; with several it gives counts.
        if (fail == 0)
            Bildirim.Bilgi(tekAd != null
                ? $"{tekAd}: {label} komutu gönderildi."
                : $"{ok} bilgisayara {label} komutu gönderildi.");
        else if (ok == 0)
            Bildirim.Hata(tekAd != null
                ? $"{tekAd}: {label} komutu gönderilemedi. {sonHata}"
                : $"{label} komutu hiçbir bilgisayara gönderilemedi. {sonHata}");
        else
            Bildirim.Uyari($"{ok} bilgisayara {label} komutu gönderildi, {fail} bilgisayara gönderilemedi. {sonHata}");
    }

    /// <summary>
    /// Sends a WOL packet for one Offline agent from its popup, after closing both popups; it
    /// refuses with an error notification when the hub is not connected.
    /// </summary>
    private async Task SingleWakeOnLan(AgentHeartbeat agent)
    {
        _actionPopupAgentId = "";
        _recentPopupAgentId = "";
        if (!HubService.Bagli)
        {
            Bildirim.Hata("Sunucuya bağlı değil; WOL paketi gönderilmedi.");
            return;
        }
        try { await HubService.WakeOnLan(agent.MacAddress); Bildirim.Bilgi($"{agent.MachineName}: uyandırma (WOL) paketi gönderildi. Açılması bir-iki dakika sürebilir."); }
        catch (Exception ex) { _ = ShowToast($"WOL hatası: {HataCevirici.Turkce(ex)}", "error"); }
    }

    /// <summary>
    /// Sends WOL packets for the selected Offline agents that have a MAC address, in one hub call;
    /// returns quietly if there are none and refuses when the hub is not connected.
    /// </summary>
    private async Task BulkWakeOnLan()
    {
        // Ids missing from the list, agents not Offline and agents without a MAC address are all
        // dropped before the call.
        var offlineMacs = _selectedAgents.Select(id => GetAgent(id)).Where(a => a != null && a.Status == AgentStatus.Offline && !string.IsNullOrEmpty(a.MacAddress)).Select(a => a!.MacAddress).ToList();
        if (!offlineMacs.Any()) return;
        if (!HubService.Bagli)
        {
            Bildirim.Hata("Sunucuya bağlı değil; WOL paketi gönderilmedi.");
            return;
        }
        try { await HubService.WakeOnLanBulk(offlineMacs); Bildirim.Bilgi($"{offlineMacs.Count} bilgisayara uyandırma (WOL) paketi gönderildi. Açılmaları bir-iki dakika sürebilir."); }
        catch (Exception ex) { _ = ShowToast($"WOL hatası: {HataCevirici.Turkce(ex)}", "error"); }
    }

    /// <summary>
    /// Asks the server to restart the agent service on the selected Offline machines, addressed by
    /// machine name, and reports how many succeeded from the returned per-host results. The busy
    /// flag is cleared in finally, so the button is enabled again even after an error.
    /// </summary>
    private async Task BulkRemoteServiceRestart()
    {
        // Only Offline agents with a machine name are sent, since the request addresses hosts by
        // name.
        var machineNames = _selectedAgents.Select(id => GetAgent(id)).Where(a => a != null && a.Status == AgentStatus.Offline && !string.IsNullOrEmpty(a.MachineName)).Select(a => a!.MachineName!).ToList();
        if (!machineNames.Any()) return;

        _serviceRestarting = true;
        StateHasChanged();
        try
        {
            var client = ApiClient.Create();
            var response = await client.PostAsJsonAsync("api/Agents/remote-restart-service", new { hostNames = machineNames });
            if (response.IsSuccessStatusCode)
            {
                var results = await response.Content.ReadFromJsonAsync<List<RemoteRestartResult>>();
                var success = results?.Count(r => r.Success) ?? 0;
                // Failures are the remaining results: 5 results with 3 successes give "3 … , 2
                // başarısız".
                var failed = (results?.Count ?? 0) - success;
                _ = ShowToast($"{success} bilgisayarda servis yeniden başlatıldı{(failed > 0 ? $", {failed} başarısız" : "")}", "success");
            }
            else
                _ = ShowToast("Servis restart isteği başarısız", "error");
        }
        catch (Exception ex) { _ = ShowToast($"Hata: {HataCevirici.Turkce(ex)}", "error"); }
        finally { _serviceRestarting = false; StateHasChanged(); }
    }

    /// <summary>
    /// Opens the delete modal for the selected Offline agents; with none selected nothing happens.
    /// </summary>
    private void ShowDeleteConfirm()
    {
        // Yalnızca çevrimdışı ajanların kaydı silinir; çevrimiçi olanlar için "Makineden Kaldır" kullanılır.
        var selected = _selectedAgents.Where(id => GetAgent(id)?.Status == AgentStatus.Offline).ToList();
        // No modal opens when no Offline agent is selected.
        if (!selected.Any()) return;
        _deleteTargetIds = selected;
        _showDeleteConfirm = true;
    }

    /// <summary>
    /// Deletes the record of each captured Offline agent one request at a time, removing each
    /// success from the local list and the selection, then reports counts: 5 targets with 4
    /// successes give "4 agent silindi, 1 hata".
    /// </summary>
    private async Task ExecuteDeleteAgents()
    {
        _executingDelete = true;
        StateHasChanged();
        int ok = 0, fail = 0;
        try
        {
            var client = ApiClient.Create();
            foreach (var id in _deleteTargetIds)
            {
                try
                {
                    // A failed status code or an exception counts as a failure for that agent
                    // only; the loop continues.
                    var response = await client.DeleteAsync($"api/Agents/{id}/record");
                    if (response.IsSuccessStatusCode)
                    {
                        // The list is edited in place here rather than replaced.
                        _agents.RemoveAll(a => a.AgentId == id);
                        _selectedAgents.Remove(id);
                        ok++;
                    }
                    else fail++;
                }
                catch { fail++; }
            }
        }
        catch { }
        // The flags are cleared after the loop, closing the modal whatever the outcome.
        _executingDelete = false;
        _showDeleteConfirm = false;
        // The default type of ShowToast is success, so the notification is a success even when
        // some deletions failed.
        _ = ShowToast($"{ok} agent silindi{(fail > 0 ? $", {fail} hata" : "")}. Ajan Dağıtım sayfasından yeniden kurabilirsiniz.");
    }

    /// <summary>
    /// Seçili, ÇEVRİMİÇİ ajanlara kaldırma komutu gönderir: ajan servisi ve C:\MerkezKontrol silinir.
    /// Kaldırma başarılı olursa kayıt da silinir, aksi halde kayıt korunur.
    /// </summary>
    private void ShowUninstallConfirm()
    {
        // Only connected selected agents are captured, since the uninstall command is delivered to
        // a running agent; with none selected the modal does not open.
        var selected = _selectedAgents.Where(id => GetAgent(id)?.Status.Bagli() == true).ToList();
        if (!selected.Any()) return;
        _uninstallTargetIds = selected;
        _showUninstallConfirm = true;
    }

    /// <summary>
    /// Sends one uninstall request for all captured agents and removes from the local list and
    /// selection only the ids the server reports as removed. Agents not in that list keep their
    /// record and stay on the page.
    /// </summary>
    private async Task ExecuteUninstallAgents()
    {
        _executingUninstall = true;
        StateHasChanged();
        try
        {
            // The client is configured before its first request below, which HttpClient requires
            // for the timeout setting.
            var client = ApiClient.Create();
            // Kaldırma uzun sürebilir; istek 30 sn ile sınırlı.
            client.Timeout = TimeSpan.FromSeconds(30);
            // A timeout surfaces as an exception and falls into the catch below with the generic
            // error text.
            var response = await client.PostAsJsonAsync("api/Agents/bulk-remove", new { agentIds = _uninstallTargetIds });
            if (response.IsSuccessStatusCode)
            {
                // A null body gives no notification and removes nothing.
                var result = await response.Content.ReadFromJsonAsync<BulkRemoveResult>();
                if (result != null)
                {
                    // Only ids the server confirms are dropped from the page.
                    foreach (var id in result.RemovedIds)
                    {
                        _agents.RemoveAll(a => a.AgentId == id);
                        _selectedAgents.Remove(id);
                    }
                    _ = ShowToast(result.Message, "success");
                }
            }
            else
                _ = ShowToast("Toplu kaldırma başarısız oldu.", "error");
        }
        catch { _ = ShowToast("Toplu kaldırma sırasında hata oluştu.", "error"); }
        // The flags are cleared after success and failure alike, closing the modal.
        _executingUninstall = false;
        _showUninstallConfirm = false;
    }

    /// <summary>
    /// Opens the message modal for the connected part of the selection, storing their ids
    /// comma-joined; with no connected agent selected nothing happens.
    /// </summary>
    private void OpenBulkMessage()
    {
        var selected = _selectedAgents.Where(id => GetAgent(id)?.Status.Bagli() == true).ToList();
        if (!selected.Any()) return;
        // Joined with commas so SendSingleMessage can handle one or many targets with the same
        // code.
        _msgTargetAgentId = string.Join(",", selected);
        _msgTargetName = $"{selected.Count} bilgisayar";
        _msgTitle = "";
        _msgBody = "";
        _msgPriority = "info";
        _showMessageModal = true;
    }

    /// <summary>
    /// Detaches the five handlers attached in OnAfterRenderAsync; each subscription holds a
    /// delegate bound to this component, so leaving them would keep the service calling into the
    /// page after it is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        HubService.OnAgentListReceived -= OnAgentList;
        HubService.OnAgentStatusChanged -= OnAgentStatus;
        HubService.OnAgentRemoved -= OnAgentRemoved;
        HubService.OnRemoteSessionChanged -= OnRemoteSessionChanged;
        HubService.OnAgentDeployProgress -= OnAgentDeployProgress;
    }

    /// <summary>
    /// Recent connections storage
    /// </summary>
    private async Task LoadRecentConnections()
    {
        // Restores the list from local storage; a missing key keeps the current list, and
        // unreadable JSON or a storage error resets it to empty.
        try
        {
            // The stored value is the JSON written by SaveRecentConnection.
            var json = await LocalStorage.GetAsync("recent_connections");
            if (!string.IsNullOrEmpty(json))
            {
                _recentConnections = System.Text.Json.JsonSerializer.Deserialize<List<RecentConnection>>(json) ?? new();
            }
        }
        catch { _recentConnections = new(); }
    }

    /// <summary>
    /// Moves the agent to the front with the current local time, keeps at most 10 entries and
    /// writes the list back to local storage; a storage failure keeps only the in-memory change.
    /// Example: [A, B, C] and opening B gives [B, A, C].
    /// </summary>
    private async Task SaveRecentConnection(string agentId)
    {
        // Removing first means an agent appears only once, at the front.
        _recentConnections.RemoveAll(r => r.AgentId == agentId);
        _recentConnections.Insert(0, new RecentConnection { AgentId = agentId, ConnectedAt = DateTime.Now });

        // After inserting, an eleventh entry drops the oldest one at the end.
        if (_recentConnections.Count > 10)
            _recentConnections = _recentConnections.Take(10).ToList();

        try
        {
            // Serialized with the default options, the same used by LoadRecentConnections for
            // reading.
            var json = System.Text.Json.JsonSerializer.Serialize(_recentConnections);
            await LocalStorage.SetAsync("recent_connections", json);
        }
        catch { }
    }

    /// <summary>
    /// Empties the list in memory first, so the strip disappears even if removing the stored key
    /// fails.
    /// </summary>
    private async Task ClearRecentConnections()
    {
        _recentConnections.Clear();
        try { await LocalStorage.RemoveAsync("recent_connections"); } catch { }
    }

    /// <summary>
    /// Calls a script function on the page; any JS interop failure is ignored.
    /// </summary>
    private async Task ScrollToTop()
    {
        try { await JS.InvokeVoidAsync("mkYukariCik"); } catch { }
    }

    /// <summary>
    /// Short relative time from a local timestamp: under a minute gives "az önce", 45 minutes
    /// "45dk", 90 minutes "1sa", 30 hours "1g", each value truncated.
    /// </summary>
    private static string FormatTimeAgo(DateTime dt)
    {
        // Both sides are local times, because SaveRecentConnection stores DateTime.Now.
        var diff = DateTime.Now - dt;
        if (diff.TotalMinutes < 1) return "az önce";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}dk";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}sa";
        return $"{(int)diff.TotalDays}g";
    }

    /// <summary>
    /// Shape stored as JSON in local storage for each recent connection; ConnectedAt is a local
    /// time.
    /// </summary>
    private sealed class RecentConnection
    {
        public string AgentId { get; set; } = "";
        public DateTime ConnectedAt { get; set; }
    }

    /// <summary>
    /// One entry of the künye-map response; entries with a null or empty number are skipped when
    /// merging.
    /// </summary>
    private sealed class KunyeDto
    {
        public string AgentId { get; set; } = "";
        public string? KunyeNo { get; set; }
    }

    /// <summary>
    /// Response of the latest-version endpoint; an empty Version behaves like no known version.
    /// </summary>
    private sealed class VersionDto { public string Version { get; set; } = ""; }
    /// <summary>
    /// Result shape with a success flag and a message text.
    /// </summary>
    private sealed class UpdateResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Uninstall response: RemovedIds decides which agents leave the page and Message is shown as
    /// the notification.
    /// </summary>
    private sealed class BulkRemoveResult
    {
        public List<string> RemovedIds { get; set; } = new();
        public int RemovedCount { get; set; }
        public int FailedCount { get; set; }
        public int OfflineSkippedCount { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Per-host result of the service restart request; only Success is counted for the
    /// notification.
    /// </summary>
    private sealed class RemoteRestartResult
    {
        public bool Success { get; set; }
        public string Host { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Id of the saved message, passed on to the hub push so agents receive the same id.
    /// </summary>
    private sealed class SendMsgResult
    {
        public int MessageId { get; set; }
    }

    /// <summary>
    /// Batch update response read with case-insensitive names; the counts set the progress total
    /// and JobId filters progress events.
    /// </summary>
    private sealed class BatchUpdateResp
    {
        public int QueuedCount { get; set; }
        public int SignalRCount { get; set; }
        public int SkippedCount { get; set; }
        public string JobId { get; set; } = "";
    }

    /// <summary>
    /// Tag as returned by the server; Id fills the filter option values and the tag map, Name and
    /// Color the chips.
    /// </summary>
    private sealed class TagDto { public int Id { get; set; } public string Name { get; set; } = ""; public string Color { get; set; } = ""; public int AgentCount { get; set; } }
    /// <summary>
    /// Facility entry; only its Name is read, and blank names are dropped.
    /// </summary>
    private sealed class TesisAdDto { public string Name { get; set; } = ""; }

    /// <summary>
    /// Links one tag id to one agent id; LoadTags groups these by agent.
    /// </summary>
    private sealed class TagAssignmentDto
    {
        public int TagId { get; set; }
        public string AgentId { get; set; } = "";
    }

    /// <summary>
    /// Attribute applied to the page so it renders in Blazor's interactive server mode; it only
    /// returns RenderMode.InteractiveServer.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
