/*
 * Renders the network devices page of a server-interactive Blazor app by hand through
 * RenderTreeBuilder, with four tabs: scanned devices, SNMP switch management, switch port mappings
 * and a topology view, plus detail, backup and Künye lookup overlays. On first render it
 * subscribes to the hub's scan-completed event, connects, loads device, switch, IP group, device
 * group, subnet and Künye settings over HTTP in parallel, picks a default switch and then loads
 * port mappings. Scans are only started here by POST requests; they end when the hub event
 * arrives, which clears the scanning flags and reloads the lists. Filter and selection fields are
 * shared state that the computed Filtered* properties read on every render, so changing a field
 * and re-rendering is all a filter needs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages
{
    [Microsoft.AspNetCore.Components.Route("/network-devices")]
    [NetworkDevices.InteractiveServerRenderMode]
    public class NetworkDevices : ComponentBase, IDisposable
    {
        [Inject] private BildirimService Bildirim { get; set; } = null!;
        [Inject] private AuthStateService Auth { get; set; } = null!;
        /// <summary>
        /// HubService raises OnScanCompleted when a network or switch scan finishes, and that event
        /// is the only place where a scan that was started successfully resets _scanning and
        /// _scanningSwitch.
        /// </summary>
        [Inject] HubConnectionService HubService { get; set; } = null!;
        /// <summary>
        /// KunyeSorgu supplies Etkin (show the Künye column at all), SorguVar (offer the lookup
        /// button), KaynakAdi (popup heading) and AdresUret (the URL used for both the link and the
        /// iframe); HazirlaAsync must run before Etkin is read.
        /// </summary>
        [Inject] KunyeSorguAyari KunyeSorgu { get; set; } = null!;
        /// <summary>
        /// ApiClient.Create is called once per request to get an HttpClient; every server call on
        /// this page goes through it with relative api/ paths.
        /// </summary>
        [Inject] ServerApiClient ApiClient { get; set; } = null!;
        /// <summary>
        /// JS is not called directly; it is handed to SilmeOnayi.SorAsync so delete and remove
        /// actions can ask the browser for confirmation.
        /// </summary>
        [Inject] IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// All devices found by network scans, from api/NetworkScan/devices; switches that are not
        /// yet managed are also taken from here through AdaySwitchler.
        /// </summary>
        private List<DeviceDto> _devices = new();
        /// <summary>
        /// Switches already under SNMP management, from api/NetworkScan/snmp/switches; a device
        /// whose IP is in this list never appears again as a candidate.
        /// </summary>
        private List<DeviceDto> _switches = new();
        /// <summary>
        /// Holds whatever LoadMappings fetched last, which is one switch's ports when
        /// _mapSwitchFilter is set and every switch's ports otherwise; per-switch port counts and
        /// the tab badge read this same list.
        /// </summary>
        private List<MappingDto> _mappings = new();
        /// <summary>
        /// IP groups offered as scan targets; the group selector is only rendered when this list
        /// has entries.
        /// </summary>
        private List<IpGroupDto> _ipGroups = new();
        /// <summary>
        /// Default shown until LoadSubnetSetting replaces it with the stored setting; StartScan
        /// writes the value back to the server before each manual scan.
        /// </summary>
        private string _subnet = "10.119.14.0/24";
        private string _searchTerm = "";
        private string _typeFilter = "";
        private string _statusFilter = "";
        private string _message = "";
        /// <summary>
        /// Current tab: "devices", "switches", "portmap" or "topoloji". Any other value renders the
        /// header, stats and tab bar but no tab body.
        /// </summary>
        private string _tab = "devices";
        private List<SimpleGroupDto> _groups = new();
        private string _groupAddMessage = "";
        private string _newSwitchIp = "";
        /// <summary>
        /// Community used by the Add and Test buttons, and also as the fallback community when an
        /// unmanaged switch is taken under management by YonetimeAl.
        /// </summary>
        private string _newSwitchCommunity = "public";
        private string _snmpTestResult = "";
        /// <summary>
        /// Starts true so the column shows until LoadKunyeEnabled copies KunyeSorgu.Etkin; the
        /// header cell and each row cell check it the same way so column counts stay aligned.
        /// </summary>
        private bool _kunyeEnabled = true;
        /// <summary>
        /// Künye number shown in the lookup popup; the popup renders only when this is non-empty
        /// and _showKunyePopup is true.
        /// </summary>
        private string _kunyePopupNo = "";
        private string _editingKunyeValue = "";
        private string _switchStatusFilter = "";
        private string _switchSearch = "";
        /// <summary>
        /// Empty means all switches. Besides filtering locally, this value is sent as switchIp to
        /// the mappings endpoint, so changing it requires a fresh LoadMappings.
        /// </summary>
        private string _mapSwitchFilter = "";
        private string _mapStatusFilter = "";
        private string _mapSearch = "";

        /// <summary>
        /// When non-null the AgYedekPenceresi window is rendered for this switch; its OnKapat
        /// callback sets it back to null.
        /// </summary>
        private DeviceDto? _yedekSwitch;
        /// <summary>
        /// 0 selects the manual subnet input; any positive value is an IP group Id and makes
        /// StartScan scan that group instead.
        /// </summary>
        private int _selectedGroupId;
        /// <summary>
        /// Set by StartScan and left true after a successful POST; only OnScanCompleted or a failed
        /// request sets it back, and it disables the scan button meanwhile.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Shared by single-switch and scan-all scans, so any running switch scan disables every
        /// Tara and Tümünü Tara button.
        /// </summary>
        private bool _scanningSwitch;
        private bool _testingSnmp;
        /// <summary>
        /// Switch whose detail modal is open; ShowSwitchDetail sets it and the modal's close button
        /// clears it.
        /// </summary>
        private DeviceDto? _detailSwitch;
        private int _selectedDeviceGroupId;
        private bool _addingToGroup;
        private bool _groupAddSuccess;
        private bool _snmpTestOk;
        private bool _showKunyePopup;
        /// <summary>
        /// Id of the switch row whose Künye cell is in edit mode; 0 means no row is being edited.
        /// </summary>
        private int _editingKunyeDeviceId;
        /// <summary>
        /// True while a YonetimeAl request runs; it disables every Yönetime Al button, not only the
        /// clicked one.
        /// </summary>
        private bool _yonetimeAliniyor;
        /// <summary>
        /// Becomes true only after the first-render loads finish; OnParametersSetAsync uses it to
        /// avoid loading mappings before the switch lists exist.
        /// </summary>
        private bool _yuklendi;

        /// <summary>
        /// Tab requested through the query string, e.g. /network-devices?tab=portmap.
        /// </summary>
        [SupplyParameterFromQuery(Name = "tab")]
        public string? TabQuery { get; set; }

        /// <summary>
        /// Extra query value combined with TabQuery so a repeated link to the same tab is still
        /// applied; see OnParametersSetAsync.
        /// </summary>
        [SupplyParameterFromQuery(Name = "t")]
        public string? TabNonce { get; set; }

        /// <summary>
        /// Last TabQuery|TabNonce pair acted on, so re-running parameter setting with the same
        /// query does not override a tab the user has since clicked.
        /// </summary>
        private string? _appliedTabKey;

        /// <summary>
        /// Builds the whole page on each render. Sequence numbers are literal constants unique to
        /// each source position, as the renderer's diff requires; helper methods use their own
        /// ranges (127–275, 276–503, 504–649, 650–810, 811 onward) so elements from different tabs
        /// are never matched as the same node. Every OpenElement or OpenComponent must be matched
        /// by a Close call, including on early returns.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
            {
                title.AddMarkupContent(2, "Ağ Cihazları - ");
                title.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Without network.view only the page title and a refusal message are rendered;
            // returning here skips every section, so no tab, overlay or style block is emitted.
            if (!Auth.HasPermission("network.view"))
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            // Sayfa basligi ve tarama araclari
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "me-page-title");
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"6\" width=\"20\" height=\"12\" rx=\"2\"></rect><path d=\"M6 12h4M14 12h4\"></path></svg>\n            Ağ Cihazları\n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", new RenderFragment(note =>
            {
                note.AddMarkupContent(13, "\n                Taramayla bulunan switch, router ve diğer ağ cihazları.<br>\n                ");
                note.AddMarkupContent(14, "<b>Switch Yönetimi</b> SNMP ile yönetilen switch'leri, ");
                note.AddMarkupContent(15, "<b>Port Eşleştirme</b> hangi bilgisayarın hangi switch portuna\n                bağlı olduğunu, ");
                note.AddMarkupContent(16, "<b>Topoloji</b> switch'lerin birbirine nasıl bağlandığını harita olarak gösterir. Taramanın switch olarak tanıdığı ama henüz yönetime alınmamış cihazlar \"yönetilmiyor\" görünür;\n                SNMP bilgisini girerek yönetime alabilirsiniz.\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n    ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "style", "display:flex; gap:8px; align-items:center;");
            // The group selector only appears once IP groups are loaded; with an empty list only
            // the manual subnet input can be used.
            if (_ipGroups.Any())
            {
                builder.OpenElement(20, "select");
                builder.AddAttribute(21, "class", "form-input");
                builder.AddAttribute(22, "style", "width:180px; padding:6px 10px; font-size:.85rem;");
                builder.AddAttribute(23, "value", BindConverter.FormatValue(_selectedGroupId));
                // CreateBinder converts the option's string value back to an int, so choosing
                // "Manuel Subnet" stores 0 and a group option stores that group's Id.
                builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => _selectedGroupId = value, _selectedGroupId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(25, "option");
                builder.AddAttribute(26, "value", "0");
                builder.AddContent(27, "Manuel Subnet");
                builder.CloseElement();
                // Only active groups of type mixed, computer, switch or server are offered; a
                // group of any other type stays hidden even though it is in _ipGroups.
                var taranabilir = _ipGroups.Where(g => g.IsActive
                    && (g.GroupType == "mixed" || g.GroupType == "computer" || g.GroupType == "switch" || g.GroupType == "server"));
                foreach (var grup in taranabilir)
                {
                    builder.OpenElement(28, "option");
                    builder.AddAttribute(29, "value", grup.Id);
                    builder.AddContent(30, grup.Name);
                    builder.AddContent(31, string.IsNullOrEmpty(grup.Location) ? "" : " (" + grup.Location + ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The subnet box is hidden while a group is selected, since StartScan ignores _subnet
            // in that case.
            if (_selectedGroupId == 0)
            {
                builder.OpenElement(32, "input");
                builder.AddAttribute(33, "type", "text");
                builder.AddAttribute(34, "class", "form-input");
                builder.AddAttribute(35, "placeholder", "Alt ağ (ör: 10.119.14.0/24)");
                builder.AddAttribute(36, "style", "width:220px; padding:6px 10px; font-size:.85rem;");
                builder.AddAttribute(37, "value", BindConverter.FormatValue(_subnet));
                builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => _subnet = value, _subnet));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            // The scan button needs network.scan and is disabled while _scanning is true,
            // preventing a second scan from being started before the hub reports completion.
            if (Auth.HasPermission("network.scan"))
            {
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartScan));
                builder.AddAttribute(42, "disabled", _scanning);
                builder.AddContent(43, _scanning ? "Taranıyor..." : "Ağı Tara");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The radar shows during either scan kind; the network scan takes priority for its
            // title and text when both flags are set.
            if (_scanning || _scanningSwitch)
            {
                builder.OpenComponent<TaramaRadari>(44);
                builder.AddComponentParameter(45, "Baslik", _scanning ? "Ağ taranıyor" : "Switch'ler taranıyor");
                builder.AddComponentParameter(46, "Aciklama", _scanning
                    ? "Alt ağdaki adresler yoklanıyor; yanıt veren cihazlar tanınıp listeye eklenir."
                    : "Switch'lerin portları, MAC tabloları ve komşuları SNMP ile okunuyor.");
                // Points are plotted from _devices during a network scan and from _switches during
                // a switch scan, each as an (IP, online) pair materialized into a list before
                // being passed to TaramaRadari.
                IReadOnlyCollection<(string, bool)> noktalar = (_scanning ? _devices : _switches)
                    .Select(d => (d.IpAddress, d.IsOnline))
                    .ToList();
                builder.AddComponentParameter(47, "Noktalar", noktalar);
                builder.AddComponentParameter(48, "NoktaAdi", _scanning ? "bilinen cihaz" : "switch");
                builder.CloseComponent();
            }

            // Ozet kutulari
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "me-mini-stats");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "me-mini-stat");
            builder.AddMarkupContent(53, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(59,130,246,.1); color:var(--accent-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"6\" width=\"20\" height=\"12\" rx=\"2\"></rect><path d=\"M6 12h4M14 12h4\"></path></svg></div>\n        ");
            builder.OpenElement(54, "div");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "me-mini-stat-value");
            // Total and online/offline boxes count only _devices; managed switches that never
            // appeared in a network scan do not add to these three numbers.
            builder.AddContent(57, _devices.Count);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n            ");
            builder.AddMarkupContent(59, "<div class=\"me-mini-stat-label\">Toplam Cihaz</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n    ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "me-mini-stat");
            builder.AddMarkupContent(63, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(34,197,94,.1); color:var(--success-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path><polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div>\n        ");
            builder.OpenElement(64, "div");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "me-mini-stat-value");
            builder.AddContent(67, _devices.Count(d => d.IsOnline));
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n            ");
            builder.AddMarkupContent(69, "<div class=\"me-mini-stat-label\">Çevrimiçi</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n    ");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "me-mini-stat");
            builder.AddMarkupContent(73, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(245,158,11,.1); color:var(--warning-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M4 15s1-1 4-1 5 2 8 2 4-1 4-1V3s-1 1-4 1-5-2-8-2-4 1-4 1z\"></path><line x1=\"4\" y1=\"22\" x2=\"4\" y2=\"15\"></line></svg></div>\n        ");
            builder.OpenElement(74, "div");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "me-mini-stat-value");
            // The switch box counts TumSwitchler, so managed switches plus scanned switches not
            // yet managed; it matches the Switch Yönetimi tab badge.
            builder.AddContent(77, TumSwitchler.Count());
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n            ");
            builder.AddMarkupContent(79, "<div class=\"me-mini-stat-label\">Switch</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n    ");
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "me-mini-stat");
            builder.AddMarkupContent(83, "<div class=\"me-mini-stat-icon\" style=\"background:rgba(239,68,68,.1); color:var(--danger-text);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"1\"></circle><path d=\"M20.2 20.2c2.04-2.03 .93-7.52-2.49-12.28C14.35 3.16 9.96 1.06 6.7 1.7 3.45 2.34 1.7 5.42 3.8 7.93\"></path></svg></div>\n        ");
            builder.OpenElement(84, "div");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "me-mini-stat-value");
            builder.AddContent(87, _devices.Count(d => !d.IsOnline));
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n            ");
            builder.AddMarkupContent(89, "<div class=\"me-mini-stat-label\">Çevrimdışı</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n\n");

            // Sekmeler
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "nd-tabs");
            builder.OpenElement(93, "button");
            // The active class is derived from _tab on each render, so setting _tab anywhere
            // (query string, ViewSwitchPorts, a tab click) moves the highlight too.
            builder.AddAttribute(94, "class", "nd-tab " + (_tab == "devices" ? "active" : ""));
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = "devices"));
            builder.AddMarkupContent(96, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"6\" width=\"20\" height=\"12\" rx=\"2\"></rect><path d=\"M6 12h4M14 12h4\"></path></svg>\n        Tüm Cihazlar\n        ");
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "nd-tab-count");
            builder.AddContent(99, _devices.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n    ");
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "nd-tab " + (_tab == "switches" ? "active" : ""));
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = "switches"));
            builder.AddMarkupContent(104, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"1\" y=\"6\" width=\"22\" height=\"12\" rx=\"2\"></rect><line x1=\"6\" y1=\"10\" x2=\"6\" y2=\"14\"></line><line x1=\"10\" y1=\"10\" x2=\"10\" y2=\"14\"></line><line x1=\"14\" y1=\"10\" x2=\"14\" y2=\"14\"></line><line x1=\"18\" y1=\"10\" x2=\"18\" y2=\"14\"></line></svg>\n        Switch Yönetimi\n        ");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "nd-tab-count");
            builder.AddContent(107, TumSwitchler.Count());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n    ");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "nd-tab " + (_tab == "portmap" ? "active" : ""));
            // Unlike the other tabs, opening the port tab also refetches mappings so the table
            // reflects the latest switch scan for the current _mapSwitchFilter.
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                _tab = "portmap";
                await LoadMappings();
            }));
            builder.AddMarkupContent(112, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"22 12 18 12 15 21 9 3 6 12 2 12\"></polyline></svg>\n        Port Eşleştirme\n        ");
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "nd-tab-count");
            // This badge shows the count of the last fetched mapping list, not a per-filter count;
            // it changes whenever LoadMappings replaces _mappings.
            builder.AddContent(115, _mappings.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(116, "\n    ");
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "nd-tab " + (_tab == "topoloji" ? "active" : ""));
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = "topoloji"));
            builder.AddMarkupContent(120, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"9\" y=\"2\" width=\"6\" height=\"5\" rx=\"1\"></rect><rect x=\"2\" y=\"17\" width=\"6\" height=\"5\" rx=\"1\"></rect><rect x=\"16\" y=\"17\" width=\"6\" height=\"5\" rx=\"1\"></rect><path d=\"M12 7v5M5 17v-3h14v3\"></path></svg>\n        Topoloji\n    ");
            builder.CloseElement();
            builder.CloseElement();

            // TopolojiSekmesi gets ViewSwitchPorts as its PortlariGoster callback, so choosing a
            // switch in the topology jumps to the port tab filtered to that switch's IP.
            if (_tab == "topoloji")
            {
                builder.OpenComponent<TopolojiSekmesi>(121);
                builder.AddComponentParameter(122, "PortlariGoster", EventCallback.Factory.Create<string>(this, ViewSwitchPorts));
                builder.CloseComponent();
            }

            // The backup window is independent of the active tab; it stays open until its OnKapat
            // callback clears _yedekSwitch. A null Name is passed as an empty string.
            if (_yedekSwitch != null)
            {
                builder.OpenComponent<AgYedekPenceresi>(123);
                builder.AddComponentParameter(124, "Ip", _yedekSwitch.IpAddress);
                builder.AddComponentParameter(125, "Ad", _yedekSwitch.Name ?? "");
                builder.AddComponentParameter(126, "OnKapat", EventCallback.Factory.Create(this, () => _yedekSwitch = null));
                builder.CloseComponent();
            }

            // Exactly one tab body is rendered because _tab holds a single value; each helper
            // writes into the same builder at this point in the tree.
            if (_tab == "devices")
                CihazSekmesi(builder);

            if (_tab == "switches")
                SwitchSekmesi(builder);

            if (_tab == "portmap")
                PortSekmesi(builder);

            // The detail modal renders after the tab body so it overlays the page; it is not tied
            // to any tab.
            if (_detailSwitch != null)
                SwitchDetayi(builder, _detailSwitch);

            // Both conditions are required: the lookup button sets the number and the flag
            // together, while the close button clears only the flag and leaves the number for next
            // time.
            if (_showKunyePopup && !string.IsNullOrEmpty(_kunyePopupNo))
            {
                builder.OpenElement(811, "div");
                builder.AddAttribute(812, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1100; display:flex; align-items:center; justify-content:center;");
                builder.OpenElement(813, "div");
                builder.AddAttribute(814, "class", "card");
                builder.AddAttribute(815, "style", "width:900px; max-width:95vw; max-height:85vh; display:flex; flex-direction:column;");
                // Clicks inside the card do not bubble to outer elements, so interacting with the
                // iframe area does not reach ancestor click handlers.
                builder.AddEventStopPropagationAttribute(816, "onclick", true);
                builder.OpenElement(817, "div");
                builder.AddAttribute(818, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:12px;");
                builder.OpenElement(819, "h3");
                builder.AddAttribute(820, "class", "card-title");
                builder.AddAttribute(821, "style", "margin:0;");
                builder.AddContent(822, KunyeSorgu.KaynakAdi);
                builder.AddMarkupContent(823, " Künye Bilgisi — ");
                builder.AddContent(824, _kunyePopupNo);
                builder.AddContent(825, " ");
                builder.OpenElement(826, "a");
                // The same AdresUret URL is used for the new-tab link and the embedded iframe, so
                // both always show the same page for _kunyePopupNo.
                builder.AddAttribute(827, "href", KunyeSorgu.AdresUret(_kunyePopupNo));
                builder.AddAttribute(828, "target", "_blank");
                builder.AddAttribute(829, "rel", "noopener");
                builder.AddAttribute(830, "style", "font-size:.72rem; font-weight:400; margin-left:10px;");
                builder.AddMarkupContent(831, "Yeni sekmede aç");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(832, "\n                ");
                builder.OpenElement(833, "button");
                builder.AddAttribute(834, "style", "background:none; border:none; font-size:1.2rem; cursor:pointer; color:var(--text-secondary);");
                builder.AddAttribute(835, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showKunyePopup = false));
                builder.AddMarkupContent(836, "✕");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(837, "\n            ");
                builder.OpenElement(838, "div");
                builder.AddAttribute(839, "style", "flex:1; overflow:hidden; border-radius:6px; border:1px solid var(--border-color);");
                builder.OpenElement(840, "iframe");
                builder.AddAttribute(841, "src", KunyeSorgu.AdresUret(_kunyePopupNo));
                builder.AddAttribute(842, "style", "width:100%; height:70vh; border:none;");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // AkisMesaji receives the current _message; callers clear it later through
            // ClearMessage, except in error paths where the text stays until replaced.
            builder.OpenComponent<AkisMesaji>(843);
            builder.AddComponentParameter(844, "Metin", _message);
            builder.CloseComponent();
            builder.AddMarkupContent(845, "\n\n");
            // The style block is emitted as the last node of every render, after the permission
            // check has passed.
            builder.AddMarkupContent(846, SayfaStili);
        }

        /// <summary>
        /// Renders the device list with type, status and text filters above a table fed by
        /// FilteredDevices. FilteredDevices is a lazy query, so it is evaluated twice per render:
        /// once for the empty check and once for the rows.
        /// </summary>
        private void CihazSekmesi(RenderTreeBuilder builder)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "me-section");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "me-section-header");
            builder.AddMarkupContent(131, "<span>Cihaz Listesi</span>\n            ");
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(134, "select");
            builder.AddAttribute(135, "class", "form-input");
            builder.AddAttribute(136, "style", "width:140px; padding:5px 8px; font-size:.8rem;");
            builder.AddAttribute(137, "value", BindConverter.FormatValue(_typeFilter));
            // Option values must equal DeviceType strings exactly, because FilteredDevices
            // compares them with != and no mapping; a type the server returns that is missing here
            // can only be seen with "Tüm Tipler".
            builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, value => _typeFilter = value, _typeFilter));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(139, "option");
            // A value attribute with no value makes the "all" option submit an empty string, which
            // FilteredDevices treats as no type filter; the status select uses the same trick.
            builder.AddAttribute(140, "value");
            builder.AddMarkupContent(141, "Tüm Tipler");
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n                    ");
            builder.OpenElement(143, "option");
            builder.AddAttribute(144, "value", "Computer");
            builder.AddContent(145, "Bilgisayar");
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n                    ");
            builder.OpenElement(147, "option");
            builder.AddAttribute(148, "value", "Switch");
            builder.AddContent(149, "Switch");
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                    ");
            builder.OpenElement(151, "option");
            builder.AddAttribute(152, "value", "Printer");
            builder.AddMarkupContent(153, "Yazıcı");
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                    ");
            builder.OpenElement(155, "option");
            builder.AddAttribute(156, "value", "LinuxServer");
            builder.AddContent(157, "Linux");
            builder.CloseElement();
            builder.AddMarkupContent(158, "\n                    ");
            builder.OpenElement(159, "option");
            builder.AddAttribute(160, "value", "RaspberryPi");
            builder.AddContent(161, "Raspberry Pi");
            builder.CloseElement();
            builder.AddMarkupContent(162, "\n                    ");
            builder.OpenElement(163, "option");
            builder.AddAttribute(164, "value", "VMwareHost");
            builder.AddContent(165, "VMware");
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n                    ");
            builder.OpenElement(167, "option");
            builder.AddAttribute(168, "value", "NAS");
            builder.AddContent(169, "NAS");
            builder.CloseElement();
            builder.AddMarkupContent(170, "\n                    ");
            builder.OpenElement(171, "option");
            builder.AddAttribute(172, "value", "Camera");
            builder.AddContent(173, "Kamera");
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n                    ");
            builder.OpenElement(175, "option");
            builder.AddAttribute(176, "value", "NetworkDevice");
            builder.AddMarkupContent(177, "Ağ Cihazı");
            builder.CloseElement();
            builder.AddMarkupContent(178, "\n                    ");
            builder.OpenElement(179, "option");
            builder.AddAttribute(180, "value", "WebDevice");
            builder.AddContent(181, "Web Cihaz");
            builder.CloseElement();
            builder.AddMarkupContent(182, "\n                    ");
            builder.OpenElement(183, "option");
            builder.AddAttribute(184, "value", "AccessPoint");
            builder.AddMarkupContent(185, "Erişim Noktası");
            builder.CloseElement();
            builder.AddMarkupContent(186, "\n                    ");
            builder.OpenElement(187, "option");
            builder.AddAttribute(188, "value", "Unknown");
            builder.AddContent(189, "Bilinmiyor");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n                ");
            builder.OpenElement(191, "select");
            builder.AddAttribute(192, "class", "form-input");
            builder.AddAttribute(193, "style", "width:120px; padding:5px 8px; font-size:.8rem;");
            builder.AddAttribute(194, "value", BindConverter.FormatValue(_statusFilter));
            builder.AddAttribute(195, "onchange", EventCallback.Factory.CreateBinder(this, value => _statusFilter = value, _statusFilter));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(196, "option");
            builder.AddAttribute(197, "value");
            builder.AddMarkupContent(198, "Tüm Durum");
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n                    ");
            builder.OpenElement(200, "option");
            builder.AddAttribute(201, "value", "online");
            builder.AddMarkupContent(202, "Çevrimiçi");
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n                    ");
            builder.OpenElement(204, "option");
            builder.AddAttribute(205, "value", "offline");
            builder.AddMarkupContent(206, "Çevrimdışı");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(207, "\n                ");
            builder.OpenElement(208, "input");
            builder.AddAttribute(209, "type", "text");
            builder.AddAttribute(210, "class", "form-input liste-arama");
            builder.AddAttribute(211, "placeholder", "IP, isim veya MAC ara...");
            builder.AddAttribute(212, "value", BindConverter.FormatValue(_searchTerm));
            // oninput rather than onchange, so the list refilters on every keystroke instead of
            // waiting for the box to lose focus.
            builder.AddAttribute(213, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchTerm = value, _searchTerm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(214, "\n        ");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "me-section-body");
            builder.AddAttribute(217, "style", "padding:0; max-height:600px; overflow-y:auto;");
            builder.OpenElement(218, "table");
            builder.AddAttribute(219, "class", "data-table");
            builder.AddMarkupContent(220, "<thead><tr><th style=\"width:36px;\"></th>\n                        <th>IP Adresi</th>\n                        <th>Hostname</th>\n                        <th>MAC Adresi</th>\n                        <th>Cihaz Tipi</th>\n                        <th>Üretici / Model</th>\n                        <th>Durum</th>\n                        <th>Son Görülme</th>\n                        <th style=\"width:60px;\"></th></tr></thead>\n                ");
            builder.OpenElement(221, "tbody");
            // The placeholder row spans all nine header columns; it appears when either no devices
            // are loaded or the filters exclude all of them.
            if (!FilteredDevices.Any())
            {
                builder.AddMarkupContent(222, "<tr><td colspan=\"9\" style=\"text-align:center; padding:40px; color:var(--text-muted);\">Cihaz bulunamadı.</td></tr>");
            }
            // Rows come out online first and then by IP as text, as ordered by FilteredDevices.
            foreach (var d in FilteredDevices)
            {
                builder.OpenElement(223, "tr");
                // Offline rows get row-offline, which the page style dims to 60% opacity.
                builder.AddAttribute(224, "class", !d.IsOnline ? "row-offline" : "");
                builder.OpenElement(225, "td");
                builder.OpenElement(226, "span");
                builder.AddAttribute(227, "class", "nd-status-dot " + (d.IsOnline ? "online" : "offline"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(228, "\n                        ");
                builder.OpenElement(229, "td");
                builder.AddAttribute(230, "style", "font-family:var(--font-mono); font-size:.82rem; font-weight:500;");
                builder.AddContent(231, d.IpAddress);
                builder.CloseElement();
                builder.AddMarkupContent(232, "\n                        ");
                builder.OpenElement(233, "td");
                builder.AddAttribute(234, "style", "font-weight:500;");
                builder.AddContent(235, string.IsNullOrEmpty(d.Name) ? "—" : d.Name);
                builder.CloseElement();
                builder.AddMarkupContent(236, "\n                        ");
                builder.OpenElement(237, "td");
                builder.AddAttribute(238, "style", "font-family:var(--font-mono); font-size:.8rem; color:var(--text-secondary);");
                // FormatMac normalizes any of the colon, dash or dot styles into colon pairs, and
                // shows a dash for an empty address.
                builder.AddContent(239, FormatMac(d.MacAddress));
                builder.CloseElement();
                builder.AddMarkupContent(240, "\n                        ");
                builder.OpenElement(241, "td");
                builder.OpenElement(242, "span");
                builder.AddAttribute(243, "class", "badge " + GetTypeBadgeClass(d.DeviceType));
                builder.AddContent(244, GetDeviceIcon(d.DeviceType));
                builder.AddContent(245, " ");
                builder.AddContent(246, GetTypeLabel(d.DeviceType));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(247, "\n                        ");
                builder.OpenElement(248, "td");
                builder.AddAttribute(249, "style", "font-size:.8rem;");
                // When only Model is set, the manufacturer span is still emitted (empty) before
                // the line break; when neither is set a muted dash is shown instead.
                if (!string.IsNullOrEmpty(d.Manufacturer) || !string.IsNullOrEmpty(d.Model))
                {
                    builder.OpenElement(250, "span");
                    builder.AddAttribute(251, "style", "font-weight:500;");
                    builder.AddContent(252, d.Manufacturer);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(d.Model))
                    {
                        builder.AddMarkupContent(253, "<br>");
                        builder.OpenElement(254, "span");
                        builder.AddAttribute(255, "style", "color:var(--text-secondary); font-size:.75rem;");
                        builder.AddAttribute(256, "title", d.Model);
                        // Models longer than 40 characters are cut with an ellipsis, while the
                        // title attribute keeps the full text for hover.
                        builder.AddContent(257, Truncate(d.Model, 40));
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(258, "<span style=\"color:var(--text-muted);\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(259, "\n                        ");
                builder.OpenElement(260, "td");
                builder.OpenElement(261, "span");
                builder.AddAttribute(262, "class", "badge " + (d.IsOnline ? "badge-success" : "badge-danger"));
                builder.AddAttribute(263, "style", "font-size:.72rem;");
                builder.AddContent(264, d.IsOnline ? "Çevrimiçi" : "Çevrimdışı");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(265, "\n                        ");
                builder.OpenElement(266, "td");
                builder.AddAttribute(267, "style", "font-size:.78rem; color:var(--text-secondary);");
                builder.AddContent(268, FormatAgo(d.LastSeen));
                builder.CloseElement();
                builder.AddMarkupContent(269, "\n                        ");
                builder.OpenElement(270, "td");
                // The delete button needs network.manage; without it the last cell is left empty
                // so the column still exists.
                if (Auth.HasPermission("network.manage"))
                {
                    builder.OpenElement(271, "button");
                    builder.AddAttribute(272, "class", "btn-icon");
                    builder.AddAttribute(273, "title", "Sil");
                    // Each lambda captures that iteration's own d, so the button deletes the row
                    // it sits on and not the last one in the loop.
                    builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDevice(d.Id)));
                    builder.AddMarkupContent(275, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\"></path></svg>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the add-switch form and the combined table of managed switches and scanned
        /// candidates, with actions depending on IsManaged and the user's permissions.
        /// </summary>
        private void SwitchSekmesi(RenderTreeBuilder builder)
        {
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "me-section");
            builder.AddAttribute(278, "style", "margin-bottom:16px;");
            builder.AddMarkupContent(279, "<div class=\"me-section-header\"><span>Switch Ekle</span></div>\n        ");
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "me-section-body padded");
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "style", "display:flex; gap:10px; align-items:flex-end; flex-wrap:wrap;");
            builder.OpenElement(284, "div");
            builder.AddMarkupContent(285, "<label class=\"form-label\">Switch IP</label>\n                    ");
            builder.OpenElement(286, "input");
            builder.AddAttribute(287, "type", "text");
            builder.AddAttribute(288, "class", "form-input");
            // The IP and community inputs use onchange, so values are committed when the box loses
            // focus, which happens before a following button click is handled.
            builder.AddAttribute(289, "placeholder", "10.119.14.1");
            builder.AddAttribute(290, "style", "width:180px;");
            builder.AddAttribute(291, "value", BindConverter.FormatValue(_newSwitchIp));
            builder.AddAttribute(292, "onchange", EventCallback.Factory.CreateBinder(this, value => _newSwitchIp = value, _newSwitchIp));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(293, "\n                ");
            builder.OpenElement(294, "div");
            builder.AddMarkupContent(295, "<label class=\"form-label\">SNMP Community</label>\n                    ");
            builder.OpenElement(296, "input");
            builder.AddAttribute(297, "type", "text");
            builder.AddAttribute(298, "class", "form-input");
            builder.AddAttribute(299, "placeholder", "public");
            builder.AddAttribute(300, "style", "width:160px;");
            builder.AddAttribute(301, "value", BindConverter.FormatValue(_newSwitchCommunity));
            builder.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this, value => _newSwitchCommunity = value, _newSwitchCommunity));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // Adding a switch needs network.manage while testing needs network.scan; a user may
            // see either button, both or neither.
            if (Auth.HasPermission("network.manage"))
            {
                builder.OpenElement(303, "button");
                builder.AddAttribute(304, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSwitch));
                builder.AddAttribute(306, "style", "margin-bottom:1px;");
                builder.AddMarkupContent(307, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" style=\"vertical-align:-2px;\"><path d=\"M12 5v14M5 12h14\"></path></svg>\n                        Ekle\n                    ");
                builder.CloseElement();
            }
            if (Auth.HasPermission("network.scan"))
            {
                builder.OpenElement(308, "button");
                builder.AddAttribute(309, "class", "btn btn-secondary btn-sm");
                builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestSnmp));
                builder.AddAttribute(311, "disabled", _testingSnmp);
                builder.AddAttribute(312, "style", "margin-bottom:1px;");
                builder.AddContent(313, _testingSnmp ? "Test..." : "Bağlantı Test");
                builder.CloseElement();
            }
            builder.CloseElement();
            // The test result box appears only after TestSnmp has written a message; its color
            // comes from _snmpTestOk.
            if (!string.IsNullOrEmpty(_snmpTestResult))
            {
                builder.OpenElement(314, "div");
                builder.AddAttribute(315, "class", "nd-test-result " + (_snmpTestOk ? "success" : "error"));
                builder.AddContent(316, _snmpTestResult);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(317, "div");
            builder.AddAttribute(318, "class", "me-section");
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "me-section-header");
            builder.OpenElement(321, "span");
            builder.AddContent(322, "Switch'ler (");
            // The header count is the filtered count, while the tab badge and stat box show all
            // switches.
            builder.AddContent(323, FilteredSwitches.Count());
            builder.AddContent(324, ")");
            builder.CloseElement();
            builder.AddMarkupContent(325, "\n            ");
            builder.OpenElement(326, "div");
            builder.AddAttribute(327, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(328, "select");
            builder.AddAttribute(329, "class", "form-input");
            builder.AddAttribute(330, "style", "width:120px; padding:5px 8px; font-size:.8rem;");
            builder.AddAttribute(331, "value", BindConverter.FormatValue(_switchStatusFilter));
            builder.AddAttribute(332, "onchange", EventCallback.Factory.CreateBinder(this, value => _switchStatusFilter = value, _switchStatusFilter));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(333, "option");
            builder.AddAttribute(334, "value");
            builder.AddMarkupContent(335, "Tüm Durum");
            builder.CloseElement();
            builder.AddMarkupContent(336, "\n                    ");
            builder.OpenElement(337, "option");
            builder.AddAttribute(338, "value", "online");
            builder.AddMarkupContent(339, "Çevrimiçi");
            builder.CloseElement();
            builder.AddMarkupContent(340, "\n                    ");
            builder.OpenElement(341, "option");
            builder.AddAttribute(342, "value", "offline");
            builder.AddMarkupContent(343, "Çevrimdışı");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(344, "\n                ");
            builder.OpenElement(345, "input");
            builder.AddAttribute(346, "type", "text");
            builder.AddAttribute(347, "class", "form-input liste-arama");
            builder.AddAttribute(348, "placeholder", "IP, isim veya üretici ara...");
            builder.AddAttribute(349, "value", BindConverter.FormatValue(_switchSearch));
            builder.AddAttribute(350, "oninput", EventCallback.Factory.CreateBinder(this, value => _switchSearch = value, _switchSearch));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // Tümünü Tara is offered only when managed switches exist, because ScanAllSwitches
            // sends _switches and never the candidates.
            if (_switches.Any() && Auth.HasPermission("network.scan"))
            {
                builder.OpenElement(351, "button");
                builder.AddAttribute(352, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanAllSwitches));
                builder.AddAttribute(354, "disabled", _scanningSwitch);
                builder.AddMarkupContent(355, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:-2px;\"><path d=\"M23 4v6h-6\"></path><path d=\"M1 20v-6h6\"></path><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>\n                            Tümünü Tara\n                        ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(356, "\n        ");
            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "me-section-body");
            builder.AddAttribute(359, "style", "padding:0;");
            // The notice tells the user that Yönetime Al will use the community currently typed in
            // the form above; YonetimeAl applies it only when the device's own community is blank
            // or "public".
            if (AdaySwitchler.Any())
            {
                builder.OpenElement(360, "div");
                builder.AddAttribute(361, "style", "padding:10px 14px; border-bottom:1px solid var(--border-color); font-size:.8rem; color:var(--text-secondary);");
                builder.AddMarkupContent(362, "\n                    Taramada ");
                builder.OpenElement(363, "b");
                builder.AddContent(364, AdaySwitchler.Count());
                builder.CloseElement();
                builder.AddMarkupContent(365, " switch bulundu, henüz yönetime alınmadı.\n                    Port bilgisi yalnızca yönetime alınan switch'lerden SNMP ile okunur;\n                    ");
                builder.AddMarkupContent(366, "<b>Yönetime Al</b> yukarıdaki community değerini (");
                builder.OpenElement(367, "code");
                builder.AddContent(368, _newSwitchCommunity);
                builder.CloseElement();
                builder.AddMarkupContent(369, ") kullanır.\n                ");
                builder.CloseElement();
            }
            // Three states: no switches at all, switches that the filters exclude entirely, or the
            // table; each message tells the user a different next step.
            if (!TumSwitchler.Any())
            {
                builder.AddMarkupContent(370, "<div style=\"text-align:center; padding:40px; color:var(--text-muted); font-size:.85rem;\">\n                    Henüz switch yok. Ağ taraması yapın ya da yukarıdan switch IP adresi ekleyin.\n                </div>");
            }
            else if (!FilteredSwitches.Any())
            {
                builder.AddMarkupContent(371, "<div style=\"text-align:center; padding:40px; color:var(--text-muted); font-size:.85rem;\">\n                    Filtreye uygun switch bulunamadı.\n                </div>");
            }
            else
            {
                builder.OpenElement(372, "table");
                builder.AddAttribute(373, "class", "data-table");
                builder.OpenElement(374, "thead");
                builder.OpenElement(375, "tr");
                builder.AddMarkupContent(376, "<th style=\"width:36px;\"></th>\n                            ");
                builder.AddMarkupContent(377, "<th>IP Adresi</th>\n                            ");
                builder.AddMarkupContent(378, "<th>Hostname</th>\n                            ");
                builder.AddMarkupContent(379, "<th>Üretici / Model</th>\n                            ");
                builder.AddMarkupContent(380, "<th>Seri No</th>\n                            ");
                builder.AddMarkupContent(381, "<th>SNMP Community</th>");
                // The Künye header is added under the same _kunyeEnabled check as the row cell
                // further down, keeping header and body column counts equal.
                if (_kunyeEnabled)
                {
                    builder.AddMarkupContent(382, "<th>Künye No</th>");
                }
                builder.AddMarkupContent(383, "<th>Durum</th>\n                            ");
                builder.AddMarkupContent(384, "<th>Son Görülme</th>\n                            ");
                builder.AddMarkupContent(385, "<th style=\"width:160px;\">İşlem</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(386, "\n                    ");
                builder.OpenElement(387, "tbody");
                foreach (var sw in FilteredSwitches)
                {
                    // Counts ports in _mappings for this IP. Since _mappings may hold only the
                    // filtered switch's rows, other switches can show 0 here until the port tab is
                    // loaded for all switches.
                    int portSayisi = _mappings.Count(m => m.SwitchIp == sw.IpAddress);
                    builder.OpenElement(388, "tr");
                    builder.OpenElement(389, "td");
                    builder.OpenElement(390, "span");
                    builder.AddAttribute(391, "class", "nd-status-dot " + (sw.IsOnline ? "online" : "offline"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(392, "\n                            ");
                    builder.OpenElement(393, "td");
                    builder.AddAttribute(394, "style", "font-family:var(--font-mono); font-size:.82rem; font-weight:500;");
                    builder.AddContent(395, sw.IpAddress);
                    // Candidates taken from the scanned device list carry IsManaged false and get
                    // this badge next to their IP.
                    if (!sw.IsManaged)
                    {
                        builder.AddMarkupContent(396, "<span class=\"badge badge-secondary\" style=\"font-size:.62rem; margin-left:6px; font-family:var(--font);\">yönetilmiyor</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(397, "\n                            ");
                    builder.OpenElement(398, "td");
                    builder.AddAttribute(399, "style", "font-weight:500;");
                    builder.AddContent(400, string.IsNullOrEmpty(sw.Name) ? "—" : sw.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(401, "\n                            ");
                    builder.OpenElement(402, "td");
                    builder.AddAttribute(403, "style", "font-size:.8rem;");
                    if (!string.IsNullOrEmpty(sw.Manufacturer))
                    {
                        builder.OpenElement(404, "span");
                        builder.AddAttribute(405, "style", "font-weight:500;");
                        builder.AddContent(406, sw.Manufacturer);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(sw.Model))
                    {
                        builder.OpenElement(407, "span");
                        builder.AddAttribute(408, "style", "color:var(--text-secondary); font-size:.75rem;");
                        builder.AddAttribute(409, "title", sw.Model);
                        builder.AddContent(410, Truncate(sw.Model, 30));
                        builder.CloseElement();
                    }
                    if (string.IsNullOrEmpty(sw.Manufacturer) && string.IsNullOrEmpty(sw.Model))
                    {
                        builder.AddMarkupContent(411, "<span style=\"color:var(--text-muted);\">—</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(412, "\n                            ");
                    builder.OpenElement(413, "td");
                    builder.AddAttribute(414, "style", "font-family:var(--font-mono); font-size:.78rem;");
                    builder.AddContent(415, string.IsNullOrEmpty(sw.SerialNumber) ? "—" : sw.SerialNumber);
                    builder.CloseElement();
                    builder.AddMarkupContent(416, "\n                            ");
                    builder.OpenElement(417, "td");
                    builder.AddAttribute(418, "style", "font-family:var(--font-mono); font-size:.8rem;");
                    // Unmanaged candidates show a dash instead of a community, because their
                    // SnmpCommunity comes from the scan and is not what the page manages them
                    // with.
                    builder.AddContent(419, sw.IsManaged ? sw.SnmpCommunity : "—");
                    builder.CloseElement();
                    if (_kunyeEnabled)
                    {
                        builder.OpenElement(420, "td");
                        builder.AddAttribute(421, "style", "min-width:120px;");
                        // Editing requires agents.kunye; other users see the number read-only,
                        // with a lookup button when a lookup is available.
                        if (Auth.HasPermission("agents.kunye"))
                        {
                            // Only one row can be in edit mode at a time, since the check compares
                            // against the single _editingKunyeDeviceId.
                            if (_editingKunyeDeviceId == sw.Id)
                            {
                                builder.OpenElement(422, "div");
                                builder.AddAttribute(423, "style", "display:flex; gap:4px;");
                                builder.OpenElement(424, "input");
                                builder.AddAttribute(425, "type", "text");
                                builder.AddAttribute(426, "class", "form-input");
                                builder.AddAttribute(427, "style", "width:80px; font-size:.75rem; padding:2px 6px;");
                                builder.AddAttribute(428, "value", BindConverter.FormatValue(_editingKunyeValue));
                                // onchange writes _editingKunyeValue when the input loses focus;
                                // clicking the ✓ button blurs the input first, so the typed text
                                // is stored before SaveDeviceKunye reads it.
                                builder.AddAttribute(429, "onchange", EventCallback.Factory.CreateBinder(this, value => _editingKunyeValue = value, _editingKunyeValue));
                                builder.SetUpdatesAttributeName("value");
                                builder.CloseElement();
                                builder.AddMarkupContent(430, "\n                                                ");
                                builder.OpenElement(431, "button");
                                builder.AddAttribute(432, "class", "btn btn-sm");
                                builder.AddAttribute(433, "style", "padding:1px 6px; font-size:.7rem; background:var(--success-fill); color:white;");
                                // Saves the row's number through SaveDeviceKunye, which also
                                // leaves edit mode whether or not the request succeeds.
                                builder.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveDeviceKunye(sw.Id)));
                                builder.AddMarkupContent(435, "✓");
                                builder.CloseElement();
                                builder.AddMarkupContent(436, "\n                                                ");
                                builder.OpenElement(437, "button");
                                builder.AddAttribute(438, "class", "btn btn-sm");
                                builder.AddAttribute(439, "style", "padding:1px 6px; font-size:.7rem;");
                                // Cancelling only resets the edit Id; _editingKunyeValue keeps the
                                // abandoned text until the next edit overwrites it.
                                builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editingKunyeDeviceId = 0));
                                builder.AddMarkupContent(441, "✕");
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(442, "span");
                                builder.AddAttribute(443, "style", "cursor:pointer; font-size:.78rem;");
                                // Entering edit mode copies the row's current number into the edit
                                // buffer so the input starts with the stored value.
                                builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                                {
                                    _editingKunyeDeviceId = sw.Id;
                                    _editingKunyeValue = sw.KunyeNo;
                                }));
                                builder.AddContent(445, string.IsNullOrEmpty(sw.KunyeNo) ? "—" : sw.KunyeNo);
                                builder.AddMarkupContent(446, " ✏\uFE0F\n                                            ");
                                builder.CloseElement();
                            }
                        }
                        else
                        {
                            builder.OpenElement(447, "span");
                            builder.AddAttribute(448, "style", "font-size:.78rem;");
                            builder.AddContent(449, string.IsNullOrEmpty(sw.KunyeNo) ? "—" : sw.KunyeNo);
                            builder.CloseElement();
                            // The lookup button appears only for a non-empty number and when
                            // KunyeSorgu.SorguVar is true; it opens the popup rendered at the end
                            // of BuildRenderTree.
                            if (!string.IsNullOrEmpty(sw.KunyeNo) && KunyeSorgu.SorguVar)
                            {
                                builder.OpenElement(450, "button");
                                builder.AddAttribute(451, "class", "btn btn-sm");
                                builder.AddAttribute(452, "style", "padding:0 4px; font-size:.7rem; background:none; border:none; cursor:pointer;");
                                builder.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                                {
                                    _kunyePopupNo = sw.KunyeNo;
                                    _showKunyePopup = true;
                                }));
                                builder.AddMarkupContent(454, "🔍");
                                builder.CloseElement();
                            }
                        }
                        builder.CloseElement();
                    }
                    builder.OpenElement(455, "td");
                    builder.OpenElement(456, "span");
                    builder.AddAttribute(457, "class", "badge " + (sw.IsOnline ? "badge-success" : "badge-danger"));
                    builder.AddAttribute(458, "style", "font-size:.72rem;");
                    builder.AddContent(459, sw.IsOnline ? "Çevrimiçi" : "Çevrimdışı");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(460, "\n                            ");
                    builder.OpenElement(461, "td");
                    builder.AddAttribute(462, "style", "font-size:.78rem; color:var(--text-secondary);");
                    builder.AddContent(463, FormatAgo(sw.LastSeen));
                    builder.CloseElement();
                    builder.AddMarkupContent(464, "\n                            ");
                    builder.OpenElement(465, "td");
                    builder.OpenElement(466, "div");
                    builder.AddAttribute(467, "style", "display:flex; gap:4px;");
                    // Action set per row: unmanaged rows get Yönetime Al (network.manage); managed
                    // rows get Tara (network.scan), Portlar and remove (network.manage); every row
                    // gets Detay and Yedek.
                    if (!sw.IsManaged && Auth.HasPermission("network.manage"))
                    {
                        builder.OpenElement(468, "button");
                        builder.AddAttribute(469, "class", "btn btn-sm btn-primary");
                        builder.AddAttribute(470, "style", "font-size:.7rem; padding:3px 10px;");
                        builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => YonetimeAl(sw)));
                        builder.AddAttribute(472, "disabled", _yonetimeAliniyor);
                        builder.AddMarkupContent(473, "\n                                            Yönetime Al\n                                        ");
                        builder.CloseElement();
                    }
                    if (sw.IsManaged && Auth.HasPermission("network.scan"))
                    {
                        builder.OpenElement(474, "button");
                        builder.AddAttribute(475, "class", "btn btn-sm btn-primary");
                        builder.AddAttribute(476, "style", "font-size:.7rem; padding:3px 10px;");
                        // A single-switch scan uses the community stored on the managed switch,
                        // not the one typed in the add form.
                        builder.AddAttribute(477, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanSwitch(sw.IpAddress, sw.SnmpCommunity)));
                        builder.AddAttribute(478, "disabled", _scanningSwitch);
                        builder.AddMarkupContent(479, "<svg width=\"12\" height=\"12\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" style=\"vertical-align:-1px;\"><path d=\"M23 4v6h-6\"></path><path d=\"M1 20v-6h6\"></path><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>\n                                            Tara\n                                        ");
                        builder.CloseElement();
                    }
                    if (sw.IsManaged)
                    {
                        builder.OpenElement(480, "button");
                        builder.AddAttribute(481, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(482, "style", "font-size:.7rem; padding:3px 10px;");
                        // Portlar switches to the port tab filtered to this switch and reloads
                        // mappings, through the same ViewSwitchPorts path the topology tab uses.
                        builder.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewSwitchPorts(sw.IpAddress)));
                        builder.AddMarkupContent(484, "\n                                            Portlar (");
                        builder.AddContent(485, portSayisi);
                        builder.AddMarkupContent(486, ")\n                                        ");
                        builder.CloseElement();
                    }
                    // Detay and Yedek are rendered for candidates too, so the detail modal and
                    // backup window also accept switches that are not managed yet.
                    builder.OpenElement(487, "button");
                    builder.AddAttribute(488, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(489, "style", "font-size:.7rem; padding:3px 10px;");
                    builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSwitchDetail(sw)));
                    builder.AddMarkupContent(491, "\n                                        Detay\n                                    ");
                    builder.CloseElement();
                    builder.AddMarkupContent(492, "\n                                    ");
                    builder.OpenElement(493, "button");
                    builder.AddAttribute(494, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(495, "style", "font-size:.7rem; padding:3px 10px;");
                    builder.AddAttribute(496, "title", "Cihazın yapılandırmasını SSH ile yedekler ve sürümlerini gösterir");
                    builder.AddAttribute(497, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _yedekSwitch = sw));
                    builder.AddMarkupContent(498, "\n                                        Yedek\n                                    ");
                    builder.CloseElement();
                    // Removal is only offered for managed switches, because RemoveSwitch deletes
                    // from the managed switch list by IP.
                    if (sw.IsManaged && Auth.HasPermission("network.manage"))
                    {
                        builder.OpenElement(499, "button");
                        builder.AddAttribute(500, "class", "btn-icon");
                        builder.AddAttribute(501, "title", "Kaldır");
                        builder.AddAttribute(502, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSwitch(sw.IpAddress)));
                        builder.AddMarkupContent(503, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\"></path></svg>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the port mapping table with a switch selector, a status filter and a text search
        /// over FilteredMappings; the switch selector reloads from the server while the others
        /// filter locally.
        /// </summary>
        private void PortSekmesi(RenderTreeBuilder builder)
        {
            builder.OpenElement(504, "div");
            builder.AddAttribute(505, "class", "me-section");
            builder.OpenElement(506, "div");
            builder.AddAttribute(507, "class", "me-section-header");
            builder.AddMarkupContent(508, "<span>Port Eşleştirmeleri</span>\n            ");
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(511, "select");
            builder.AddAttribute(512, "class", "form-input");
            builder.AddAttribute(513, "style", "width:180px; padding:5px 8px; font-size:.8rem;");
            builder.AddAttribute(514, "value", BindConverter.FormatValue(_mapSwitchFilter));
            // A plain ChangeEventArgs handler is used instead of a binder because changing the
            // switch must also refetch mappings; a null value becomes an empty string, meaning all
            // switches.
            builder.AddAttribute(515, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                _mapSwitchFilter = e.Value?.ToString() ?? "";
                await LoadMappings();
            }));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(516, "option");
            builder.AddAttribute(517, "value");
            builder.AddMarkupContent(518, "Tüm Switch'ler");
            builder.CloseElement();
            // PortSwitchleri lists managed switches first, then candidates marked "yönetilmiyor",
            // so a candidate can be selected and BosEslesmeMetni then explains why it has no
            // ports.
            foreach (var sw in PortSwitchleri)
            {
                builder.OpenElement(519, "option");
                builder.AddAttribute(520, "value", sw.IpAddress);
                builder.AddContent(521, sw.IpAddress);
                builder.AddContent(522, " ");
                builder.AddContent(523, !string.IsNullOrEmpty(sw.Name) ? "(" + sw.Name + ")" : "");
                builder.AddContent(524, " ");
                builder.AddContent(525, sw.IsManaged ? "" : "— yönetilmiyor");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(526, "\n                ");
            builder.OpenElement(527, "select");
            builder.AddAttribute(528, "class", "form-input");
            builder.AddAttribute(529, "style", "width:120px; padding:5px 8px; font-size:.8rem;");
            builder.AddAttribute(530, "value", BindConverter.FormatValue(_mapStatusFilter));
            // Status filtering happens only on the client over the already fetched mappings, so
            // switching between up, down and connected needs no request.
            builder.AddAttribute(531, "onchange", EventCallback.Factory.CreateBinder(this, value => _mapStatusFilter = value, _mapStatusFilter));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(532, "option");
            builder.AddAttribute(533, "value");
            builder.AddMarkupContent(534, "Tüm Portlar");
            builder.CloseElement();
            builder.AddMarkupContent(535, "\n                    ");
            builder.OpenElement(536, "option");
            builder.AddAttribute(537, "value", "up");
            builder.AddContent(538, "Aktif (Up)");
            builder.CloseElement();
            builder.AddMarkupContent(539, "\n                    ");
            builder.OpenElement(540, "option");
            builder.AddAttribute(541, "value", "down");
            builder.AddContent(542, "Pasif (Down)");
            builder.CloseElement();
            builder.AddMarkupContent(543, "\n                    ");
            builder.OpenElement(544, "option");
            builder.AddAttribute(545, "value", "connected");
            builder.AddMarkupContent(546, "Bağlı Cihaz");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(547, "\n                ");
            builder.OpenElement(548, "input");
            builder.AddAttribute(549, "type", "text");
            builder.AddAttribute(550, "class", "form-input liste-arama");
            builder.AddAttribute(551, "placeholder", "Port, MAC veya cihaz ara...");
            builder.AddAttribute(552, "value", BindConverter.FormatValue(_mapSearch));
            builder.AddAttribute(553, "oninput", EventCallback.Factory.CreateBinder(this, value => _mapSearch = value, _mapSearch));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(554, "\n        ");
            builder.OpenElement(555, "div");
            builder.AddAttribute(556, "class", "me-section-body");
            builder.AddAttribute(557, "style", "padding:0; max-height:600px; overflow-y:auto;");
            builder.OpenElement(558, "table");
            builder.AddAttribute(559, "class", "data-table");
            builder.AddAttribute(560, "style", "font-size:.8rem;");
            builder.AddMarkupContent(561, "<thead><tr><th style=\"width:28px;\"></th>\n                        <th>Switch</th>\n                        <th>Port</th>\n                        <th>Tip</th>\n                        <th>MAC</th>\n                        <th>Bağlı Cihaz</th>\n                        <th>IP</th>\n                        <th>VLAN</th>\n                        <th>Hız</th>\n                        <th>MTU</th>\n                        <th>Gelen</th>\n                        <th>Giden</th>\n                        <th>Hatalar</th>\n                        <th>Admin</th>\n                        <th>Oper</th></tr></thead>\n                ");
            builder.OpenElement(562, "tbody");
            // The empty row's text depends on the state: no switches, an unmanaged switch
            // selected, or simply no mappings; see BosEslesmeMetni.
            if (!FilteredMappings.Any())
            {
                builder.OpenElement(563, "tr");
                builder.OpenElement(564, "td");
                // colspan 15 matches the fifteen header cells written just above.
                builder.AddAttribute(565, "colspan", "15");
                builder.AddAttribute(566, "style", "text-align:center; padding:40px; color:var(--text-muted);");
                builder.AddContent(567, BosEslesmeMetni());
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var m in FilteredMappings)
            {
                // Only errors mark a row as faulty; discards are shown in the error badge but do
                // not tint the row.
                bool hatali = m.InErrors > 0 || m.OutErrors > 0;
                builder.OpenElement(568, "tr");
                // Both classes can combine, e.g. a Down port with errors gets "row-offline
                // row-error"; either may be empty, leaving spaces in the class string.
                builder.AddAttribute(569, "class", (m.PortStatus == "Down" ? "row-offline" : "") + " " + (hatali ? "row-error" : ""));
                builder.OpenElement(570, "td");
                builder.OpenElement(571, "span");
                // Up with a learned MAC shows the connected dot, Up with no MAC the empty dot, and
                // any other status (Down or anything else) the down dot.
                builder.AddAttribute(572, "class", "nd-port-dot " + (m.PortStatus == "Up" ? (string.IsNullOrEmpty(m.MacAddress) ? "empty" : "connected") : "down"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(573, "\n                        ");
                builder.OpenElement(574, "td");
                builder.AddAttribute(575, "style", "font-size:.75rem;");
                builder.OpenElement(576, "span");
                builder.AddAttribute(577, "style", "font-weight:500;");
                builder.AddContent(578, m.SwitchName);
                builder.CloseElement();
                builder.AddMarkupContent(579, "\n                            <br>");
                builder.OpenElement(580, "span");
                builder.AddAttribute(581, "style", "color:var(--text-secondary); font-family:var(--font-mono); font-size:.68rem;");
                builder.AddContent(582, m.SwitchIp);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(583, "\n                        ");
                builder.OpenElement(584, "td");
                builder.AddAttribute(585, "style", "font-family:var(--font-mono); font-weight:500;");
                builder.AddContent(586, m.PortName);
                builder.CloseElement();
                builder.AddMarkupContent(587, "\n                        ");
                builder.OpenElement(588, "td");
                builder.AddAttribute(589, "style", "font-size:.7rem; color:var(--text-secondary);");
                builder.AddContent(590, string.IsNullOrEmpty(m.IfTypeName) ? "—" : m.IfTypeName);
                builder.CloseElement();
                builder.AddMarkupContent(591, "\n                        ");
                builder.OpenElement(592, "td");
                builder.AddAttribute(593, "style", "font-family:var(--font-mono); font-size:.72rem; color:var(--text-secondary);");
                builder.AddContent(594, FormatMac(m.MacAddress));
                builder.CloseElement();
                builder.AddMarkupContent(595, "\n                        ");
                builder.OpenElement(596, "td");
                builder.AddAttribute(597, "style", "font-weight:500;");
                builder.AddContent(598, string.IsNullOrEmpty(m.ConnectedDevice) ? "—" : m.ConnectedDevice);
                builder.CloseElement();
                builder.AddMarkupContent(599, "\n                        ");
                builder.OpenElement(600, "td");
                builder.AddAttribute(601, "style", "font-family:var(--font-mono);");
                builder.AddContent(602, string.IsNullOrEmpty(m.ConnectedIp) ? "—" : m.ConnectedIp);
                builder.CloseElement();
                builder.AddMarkupContent(603, "\n                        ");
                builder.OpenElement(604, "td");
                // VLAN 0 or less is treated as no VLAN and shown as a dash; a name, when present,
                // is cut to 12 characters.
                if (m.VlanId > 0)
                {
                    builder.OpenElement(605, "span");
                    builder.AddAttribute(606, "class", "badge badge-secondary");
                    builder.AddAttribute(607, "style", "font-size:.65rem;");
                    builder.AddContent(608, m.VlanId);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(m.VlanName))
                    {
                        builder.OpenElement(609, "span");
                        builder.AddAttribute(610, "style", "color:var(--text-secondary); font-size:.65rem;");
                        builder.AddContent(611, Truncate(m.VlanName, 12));
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(612, "<span style=\"color:var(--text-muted);\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(613, "\n                        ");
                builder.OpenElement(614, "td");
                builder.AddContent(615, string.IsNullOrEmpty(m.PortSpeed) ? "—" : m.PortSpeed);
                builder.CloseElement();
                builder.AddMarkupContent(616, "\n                        ");
                builder.OpenElement(617, "td");
                builder.AddContent(618, m.Mtu > 0 ? m.Mtu.ToString() : "—");
                builder.CloseElement();
                builder.AddMarkupContent(619, "\n                        ");
                builder.OpenElement(620, "td");
                // The tooltip keeps the raw octet and unicast packet counts, while the cell shows
                // FormatBytes's rounded value.
                builder.AddAttribute(621, "title", $"In: {m.InOctets} bytes / {m.InUcastPkts} pkts");
                builder.AddContent(622, FormatBytes(m.InOctets));
                builder.CloseElement();
                builder.AddMarkupContent(623, "\n                        ");
                builder.OpenElement(624, "td");
                builder.AddAttribute(625, "title", $"Out: {m.OutOctets} bytes / {m.OutUcastPkts} pkts");
                builder.AddContent(626, FormatBytes(m.OutOctets));
                builder.CloseElement();
                builder.AddMarkupContent(627, "\n                        ");
                builder.OpenElement(628, "td");
                // The badge appears if any of the four counters is positive and shows error and
                // discard totals, e.g. InErrors 2, OutErrors 1, InDiscards 0, OutDiscards 4 gives
                // "3E / 4D".
                if (m.InErrors > 0 || m.OutErrors > 0 || m.InDiscards > 0 || m.OutDiscards > 0)
                {
                    builder.OpenElement(629, "span");
                    builder.AddAttribute(630, "class", "badge badge-danger");
                    builder.AddAttribute(631, "style", "font-size:.65rem;");
                    builder.AddAttribute(632, "title", $"InErr:{m.InErrors} OutErr:{m.OutErrors} InDisc:{m.InDiscards} OutDisc:{m.OutDiscards}");
                    builder.AddContent(633, m.InErrors + m.OutErrors);
                    builder.AddContent(634, "E / ");
                    builder.AddContent(635, m.InDiscards + m.OutDiscards);
                    builder.AddMarkupContent(636, "D\n                                ");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(637, "<span style=\"color:var(--text-muted);\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(638, "\n                        ");
                builder.OpenElement(639, "td");
                builder.OpenElement(640, "span");
                // Only the exact string "Up" is green for admin and oper status; any other value,
                // including an empty one, uses the neutral or danger badge.
                builder.AddAttribute(641, "class", "badge " + (m.AdminStatus == "Up" ? "badge-success" : "badge-secondary"));
                builder.AddAttribute(642, "style", "font-size:.65rem;");
                builder.AddContent(643, string.IsNullOrEmpty(m.AdminStatus) ? "—" : m.AdminStatus);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(644, "\n                        ");
                builder.OpenElement(645, "td");
                builder.OpenElement(646, "span");
                builder.AddAttribute(647, "class", "badge " + (m.PortStatus == "Up" ? "badge-success" : "badge-danger"));
                builder.AddAttribute(648, "style", "font-size:.65rem;");
                builder.AddContent(649, m.PortStatus);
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
        /// Renders the switch detail modal from the DeviceDto captured in _detailSwitch, plus an
        /// add-to-group form for users with network.manage; it reads the object as it was when
        /// Detay was clicked.
        /// </summary>
        private void SwitchDetayi(RenderTreeBuilder builder, DeviceDto sw)
        {
            builder.OpenElement(650, "div");
            builder.AddAttribute(651, "class", "modal-overlay");
            builder.OpenElement(652, "div");
            builder.AddAttribute(653, "class", "modal-content");
            builder.AddAttribute(654, "style", "max-width:560px;");
            // Clicks inside the modal content do not bubble out of it to the overlay or other
            // ancestors.
            builder.AddEventStopPropagationAttribute(655, "onclick", true);
            builder.OpenElement(656, "div");
            builder.AddAttribute(657, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:16px;");
            builder.OpenElement(658, "h3");
            builder.AddAttribute(659, "style", "margin:0; font-size:1rem; font-weight:600;");
            // Falls back to the IP only when Name is null; an empty Name string is shown as is.
            builder.AddContent(660, sw.Name ?? sw.IpAddress);
            builder.AddMarkupContent(661, " Detayı");
            builder.CloseElement();
            builder.AddMarkupContent(662, "\n                ");
            builder.OpenElement(663, "button");
            builder.AddAttribute(664, "class", "btn-icon");
            builder.AddAttribute(665, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _detailSwitch = null));
            builder.AddAttribute(666, "title", "Kapat");
            builder.AddMarkupContent(667, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(668, "\n            ");
            builder.OpenElement(669, "div");
            builder.AddAttribute(670, "style", "display:grid; grid-template-columns:1fr 1fr; gap:12px;");

            builder.OpenElement(671, "div");
            builder.AddAttribute(672, "class", "nd-detail-card");
            builder.AddMarkupContent(673, "<span class=\"nd-detail-label\">IP Adresi</span>\n                    ");
            builder.OpenElement(674, "span");
            builder.AddAttribute(675, "class", "nd-detail-value");
            builder.AddAttribute(676, "style", "font-family:var(--font-mono);");
            builder.AddContent(677, sw.IpAddress);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(678, "\n                ");

            builder.OpenElement(679, "div");
            builder.AddAttribute(680, "class", "nd-detail-card");
            builder.AddMarkupContent(681, "<span class=\"nd-detail-label\">Durum</span>\n                    ");
            builder.OpenElement(682, "span");
            builder.AddAttribute(683, "class", "nd-detail-value");
            builder.OpenElement(684, "span");
            builder.AddAttribute(685, "class", "badge " + (sw.IsOnline ? "badge-success" : "badge-danger"));
            builder.AddAttribute(686, "style", "font-size:.72rem;");
            builder.AddContent(687, sw.IsOnline ? "Çevrimiçi" : "Çevrimdışı");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(688, "\n                ");

            builder.OpenElement(689, "div");
            builder.AddAttribute(690, "class", "nd-detail-card");
            builder.AddMarkupContent(691, "<span class=\"nd-detail-label\">Çalışma Süresi</span>\n                    ");
            builder.OpenElement(692, "span");
            builder.AddAttribute(693, "class", "nd-detail-value");
            // SysUpTime goes through FormatUptime, which treats it as SNMP TimeTicks in hundredths
            // of a second.
            builder.AddContent(694, FormatUptime(sw.SysUpTime));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(695, "\n                ");

            builder.OpenElement(696, "div");
            builder.AddAttribute(697, "class", "nd-detail-card");
            builder.AddMarkupContent(698, "<span class=\"nd-detail-label\">Port Sayısı</span>\n                    ");
            builder.OpenElement(699, "span");
            builder.AddAttribute(700, "class", "nd-detail-value");
            // A port count of 0 or less shows a dash rather than a zero.
            builder.AddContent(701, sw.PortCount > 0 ? sw.PortCount.ToString() : "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(702, "\n                ");

            builder.OpenElement(703, "div");
            builder.AddAttribute(704, "class", "nd-detail-card");
            builder.AddMarkupContent(705, "<span class=\"nd-detail-label\">Konum</span>\n                    ");
            builder.OpenElement(706, "span");
            builder.AddAttribute(707, "class", "nd-detail-value");
            builder.AddContent(708, string.IsNullOrEmpty(sw.Location) ? "—" : sw.Location);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(709, "\n                ");

            builder.OpenElement(710, "div");
            builder.AddAttribute(711, "class", "nd-detail-card");
            builder.AddMarkupContent(712, "<span class=\"nd-detail-label\">İletişim</span>\n                    ");
            builder.OpenElement(713, "span");
            builder.AddAttribute(714, "class", "nd-detail-value");
            builder.AddContent(715, string.IsNullOrEmpty(sw.SysContact) ? "—" : sw.SysContact);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(716, "\n                ");

            builder.OpenElement(717, "div");
            builder.AddAttribute(718, "class", "nd-detail-card");
            builder.AddMarkupContent(719, "<span class=\"nd-detail-label\">MAC Adresi</span>\n                    ");
            builder.OpenElement(720, "span");
            builder.AddAttribute(721, "class", "nd-detail-value");
            builder.AddAttribute(722, "style", "font-family:var(--font-mono); font-size:.78rem;");
            builder.AddContent(723, FormatMac(sw.MacAddress));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(724, "\n                ");

            builder.OpenElement(725, "div");
            builder.AddAttribute(726, "class", "nd-detail-card");
            builder.AddMarkupContent(727, "<span class=\"nd-detail-label\">Community</span>\n                    ");
            builder.OpenElement(728, "span");
            builder.AddAttribute(729, "class", "nd-detail-value");
            builder.AddAttribute(730, "style", "font-family:var(--font-mono);");
            builder.AddContent(731, sw.SnmpCommunity);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(732, "\n                ");

            builder.OpenElement(733, "div");
            builder.AddAttribute(734, "class", "nd-detail-card");
            builder.AddMarkupContent(735, "<span class=\"nd-detail-label\">Seri No</span>\n                    ");
            builder.OpenElement(736, "span");
            builder.AddAttribute(737, "class", "nd-detail-value");
            builder.AddAttribute(738, "style", "font-family:var(--font-mono);");
            builder.AddContent(739, string.IsNullOrEmpty(sw.SerialNumber) ? "—" : sw.SerialNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(740, "\n                ");

            builder.OpenElement(741, "div");
            builder.AddAttribute(742, "class", "nd-detail-card");
            builder.AddMarkupContent(743, "<span class=\"nd-detail-label\">Donanım Rev.</span>\n                    ");
            builder.OpenElement(744, "span");
            builder.AddAttribute(745, "class", "nd-detail-value");
            builder.AddContent(746, string.IsNullOrEmpty(sw.HardwareRevision) ? "—" : sw.HardwareRevision);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(747, "\n                ");

            builder.OpenElement(748, "div");
            builder.AddAttribute(749, "class", "nd-detail-card");
            builder.AddAttribute(750, "style", "grid-column:span 2;");
            builder.AddMarkupContent(751, "<span class=\"nd-detail-label\">Firmware</span>\n                    ");
            builder.OpenElement(752, "span");
            builder.AddAttribute(753, "class", "nd-detail-value");
            builder.AddContent(754, string.IsNullOrEmpty(sw.FirmwareVersion) ? "—" : sw.FirmwareVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(755, "\n                ");

            builder.OpenElement(756, "div");
            builder.AddAttribute(757, "class", "nd-detail-card");
            builder.AddAttribute(758, "style", "grid-column:span 2;");
            builder.AddMarkupContent(759, "<span class=\"nd-detail-label\">sysObjectID</span>\n                    ");
            builder.OpenElement(760, "span");
            builder.AddAttribute(761, "class", "nd-detail-value");
            builder.AddAttribute(762, "style", "font-family:var(--font-mono); font-size:.74rem;");
            builder.AddContent(763, string.IsNullOrEmpty(sw.SysObjectId) ? "—" : sw.SysObjectId);
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(sw.SysDescr))
            {
                builder.OpenElement(764, "div");
                builder.AddAttribute(765, "class", "nd-detail-card");
                builder.AddAttribute(766, "style", "grid-column:span 2;");
                builder.AddMarkupContent(767, "<span class=\"nd-detail-label\">Sistem Açıklaması</span>\n                        ");
                builder.OpenElement(768, "span");
                builder.AddAttribute(769, "class", "nd-detail-value");
                builder.AddAttribute(770, "style", "font-size:.75rem; word-break:break-word;");
                builder.AddContent(771, sw.SysDescr);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(772, "div");
            builder.AddAttribute(773, "class", "nd-detail-card");
            builder.AddMarkupContent(774, "<span class=\"nd-detail-label\">İlk Keşif</span>\n                    ");
            builder.OpenElement(775, "span");
            builder.AddAttribute(776, "class", "nd-detail-value");
            // Discovery and last-seen times are converted to the server process's local time and
            // formatted day.month.year hour:minute.
            builder.AddContent(777, sw.FirstDiscovered.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(778, "\n                ");

            builder.OpenElement(779, "div");
            builder.AddAttribute(780, "class", "nd-detail-card");
            builder.AddMarkupContent(781, "<span class=\"nd-detail-label\">Son Görülme</span>\n                    ");
            builder.OpenElement(782, "span");
            builder.AddAttribute(783, "class", "nd-detail-value");
            builder.AddContent(784, sw.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The group form lists every loaded device group; _selectedDeviceGroupId and
            // _groupAddMessage are reset whenever ShowSwitchDetail opens a modal.
            if (Auth.HasPermission("network.manage"))
            {
                builder.OpenElement(785, "div");
                builder.AddAttribute(786, "style", "margin-top:16px; padding-top:16px; border-top:1px solid var(--border-color);");
                builder.OpenElement(787, "div");
                builder.AddAttribute(788, "style", "display:flex; align-items:center; gap:8px;");
                builder.AddMarkupContent(789, "<span style=\"font-size:.82rem; color:var(--text-secondary); white-space:nowrap;\">Gruba Ekle:</span>\n                        ");
                builder.OpenElement(790, "select");
                builder.AddAttribute(791, "class", "form-input");
                builder.AddAttribute(792, "style", "flex:1; font-size:.82rem;");
                builder.AddAttribute(793, "value", BindConverter.FormatValue(_selectedDeviceGroupId));
                builder.AddAttribute(794, "onchange", EventCallback.Factory.CreateBinder(this, value => _selectedDeviceGroupId = value, _selectedDeviceGroupId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(795, "option");
                builder.AddAttribute(796, "value", "0");
                builder.AddMarkupContent(797, "— Grup Seçin —");
                builder.CloseElement();
                foreach (var grup in _groups)
                {
                    builder.OpenElement(798, "option");
                    builder.AddAttribute(799, "value", grup.Id);
                    builder.AddContent(800, grup.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(801, "\n                        ");
                builder.OpenElement(802, "button");
                builder.AddAttribute(803, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(804, "style", "font-size:.78rem; padding:5px 14px; white-space:nowrap;");
                // The Ekle button stays disabled until a group other than the placeholder 0 is
                // chosen and while a request is in flight.
                builder.AddAttribute(805, "disabled", _selectedDeviceGroupId == 0 || _addingToGroup);
                builder.AddAttribute(806, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSwitchToGroup));
                builder.AddContent(807, _addingToGroup ? "Ekleniyor..." : "Ekle");
                builder.CloseElement();
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_groupAddMessage))
                {
                    builder.OpenElement(808, "div");
                    // Green or red text is chosen from _groupAddSuccess, which AddSwitchToGroup
                    // sets together with the message.
                    builder.AddAttribute(809, "style", "margin-top:6px; font-size:.78rem; color:" + (_groupAddSuccess ? "#22c55e" : "#ef4444") + ";");
                    builder.AddContent(810, _groupAddMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// CSS for the classes used above (tabs, status and port dots, row tints, icon buttons,
        /// test result, modal and detail cards); it is emitted as raw markup at the end of every
        /// render.
        /// </summary>
        private const string SayfaStili = "<style>\n    .nd-tabs { display:flex; gap:4px; margin-bottom:16px; background:var(--bg-secondary); padding:4px; border-radius:10px; border:1px solid var(--border-color); }\n    .nd-tab {\n        display:flex; align-items:center; gap:6px; padding:8px 16px; border:none; background:transparent;\n        color:var(--text-secondary); font-size:.85rem; font-weight:500; border-radius:8px; cursor:pointer; transition:all .15s;\n    }\n    .nd-tab:hover { color:var(--text-primary); background:rgba(255,255,255,.03); }\n    .nd-tab.active { background:var(--accent-fill); color:white; }\n    .nd-tab-count {\n        font-size:.7rem; padding:1px 6px; border-radius:10px; font-weight:600;\n        /* Etkin sekmede rozet BEYAZ yazi tasiyor ve zemini marka mavisi.\n           Beyaz seffaf bir katman maviyi ACIYOR: olculen kontrast 3,98\n           (kucuk yazi icin 4,5 gerekir). Katman KOYULTUNCA ayni rozet\n           5,9'un uzerine cikiyor. */\n        background:rgba(0,0,0,.22);\n    }\n    /* Sayac rozeti sekmenin solgun rengini MIRAS ALIYORDU: gri zemin\n       uzerinde 3,98 olcuyor (kucuk yazi icin 4,5 gerekir). Etkin\n       sekmenin rozeti beyaz-uzerine-mavi oldugu icin zaten sorunsuz. */\n    .nd-tab:not(.active) .nd-tab-count { background:var(--bg-subtle); color:var(--text-primary); }\n\n    .nd-status-dot {\n        display:inline-block; width:10px; height:10px; border-radius:50%;\n    }\n    .nd-status-dot.online { background:#22c55e; box-shadow:0 0 6px rgba(34,197,94,.4); }\n    .nd-status-dot.offline { background:#6b7280; }\n\n    .nd-port-dot {\n        display:inline-block; width:10px; height:10px; border-radius:50%;\n    }\n    .nd-port-dot.connected { background:#22c55e; box-shadow:0 0 6px rgba(34,197,94,.4); }\n    .nd-port-dot.empty { background:#f59e0b; }\n    .nd-port-dot.down { background:#6b7280; }\n\n    .row-offline td { opacity:.6; }\n    .row-error td { background: rgba(239,68,68,.06); }\n    .row-detail td { border-top: 1px dashed var(--border-color); }\n\n    .btn-icon {\n        background:none; border:none; cursor:pointer; color:var(--text-secondary); padding:4px;\n        border-radius:4px; transition:all .15s; display:flex; align-items:center;\n    }\n    .btn-icon:hover { color:var(--danger-text); background:rgba(239,68,68,.08); }\n\n    .nd-test-result {\n        margin-top:10px; padding:10px 14px; border-radius:8px; font-size:.82rem;\n    }\n    .nd-test-result.success { background:rgba(34,197,94,.08); color:var(--success-text); border:1px solid rgba(34,197,94,.2); }\n    .nd-test-result.error { background:rgba(239,68,68,.08); color:var(--danger-text); border:1px solid rgba(239,68,68,.2); }\n    .modal-overlay { position:fixed; inset:0; background:rgba(0,0,0,.6); z-index:1000; display:flex; align-items:center; justify-content:center; backdrop-filter:blur(4px); }\n    .modal-content { background:var(--bg-secondary,#1e293b); border:1px solid var(--border-color); border-radius:12px; padding:24px; width:90%; box-shadow:0 20px 60px rgba(0,0,0,.5); }\n    .nd-detail-card { background:var(--bg-primary,#0f172a); border:1px solid var(--border-color); border-radius:8px; padding:10px 14px; display:flex; flex-direction:column; gap:4px; }\n    .nd-detail-label { font-size:.72rem; color:var(--text-muted,#64748b); text-transform:uppercase; letter-spacing:.5px; }\n    .nd-detail-value { font-size:.85rem; color:var(--text-primary,#e2e8f0); font-weight:500; }\n</style>";

        /// <summary>
        /// Applies the tab from the query string. The key combines tab and nonce, e.g.
        /// ?tab=portmap&amp;t=1 gives "portmap|1"; after the user clicks another tab, a link with
        /// t=2 gives "portmap|2", which differs and switches back, while re-rendering with the same
        /// key changes nothing.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var key = TabQuery + "|" + TabNonce;
            // With no tab query nothing is applied and nothing is recorded, so the default
            // "devices" tab or the user's choice stands.
            if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey) return;
            _appliedTabKey = key;

            // Unrecognized tab values are recorded in _appliedTabKey but leave _tab unchanged.
            switch (TabQuery)
            {
                case "devices":
                case "switches":
                case "topoloji":
                    _tab = TabQuery;
                    break;
                case "portmap":
                    _tab = "portmap";
                    // Before the first-render loads finish, mappings are skipped here;
                    // OnAfterRenderAsync loads them anyway once the default switch has been
                    // chosen.
                    if (_yuklendi) await LoadMappings();
                    break;
            }
        }

        /// <summary>
        /// Scanned devices typed "Switch" that are not managed and whose IP is not already in
        /// _switches; these are the "yönetilmiyor" rows. The DeviceType check is an exact,
        /// case-sensitive string comparison.
        /// </summary>
        private IEnumerable<DeviceDto> AdaySwitchler =>
            _devices.Where(d => d.DeviceType == "Switch"
                                && !d.IsManaged
                                && !_switches.Any(s => s.IpAddress == d.IpAddress));

        /// <summary>
        /// Managed switches first, then candidates; duplicates by IP cannot occur because
        /// AdaySwitchler excludes IPs present in _switches.
        /// </summary>
        private IEnumerable<DeviceDto> TumSwitchler => _switches.Concat(AdaySwitchler);

        private IEnumerable<DeviceDto> PortSwitchleri =>
            TumSwitchler.OrderByDescending(s => s.IsManaged).ThenBy(s => s.IpAddress);

        /// <summary>
        /// Applies type, status and text filters to _devices, then orders online devices first and
        /// by IP text. A device passes the text search if any of IP, name, MAC or manufacturer
        /// matches.
        /// </summary>
        private IEnumerable<DeviceDto> FilteredDevices => _devices
            .Where(d =>
            {
                if (!string.IsNullOrEmpty(_typeFilter) && d.DeviceType != _typeFilter)
                    return false;
                if (_statusFilter == "online" && !d.IsOnline)
                    return false;
                if (_statusFilter == "offline" && d.IsOnline)
                    return false;
                if (!string.IsNullOrEmpty(_searchTerm))
                {
                    // Separators are stripped from both the term and the stored MAC, so typing
                    // 00-1A compares 001A against e.g. 001A2B3C4D5E and the separator style typed
                    // need not match the stored one; the other fields use the raw term.
                    string cleanSearch = _searchTerm.Replace(":", "").Replace("-", "").Replace(".", "");
                    if (!AramaMetni.Icerir(d.IpAddress, _searchTerm)
                        && !AramaMetni.Icerir(d.Name ?? "", _searchTerm)
                        && !AramaMetni.Icerir((d.MacAddress ?? "").Replace(":", "").Replace("-", "").Replace(".", ""), cleanSearch)
                        && !AramaMetni.Icerir(d.Manufacturer ?? "", _searchTerm))
                        return false;
                }

                return true;
            })
            .OrderByDescending(d => d.IsOnline)
            .ThenBy(d => d.IpAddress);

        /// <summary>
        /// Filters TumSwitchler by status and a search over IP, name, manufacturer, model and
        /// serial number, then orders managed first, online next, then by IP text.
        /// </summary>
        private IEnumerable<DeviceDto> FilteredSwitches => TumSwitchler
            .Where(sw =>
            {
                if (_switchStatusFilter == "online" && !sw.IsOnline) return false;
                if (_switchStatusFilter == "offline" && sw.IsOnline) return false;

                if (!string.IsNullOrEmpty(_switchSearch))
                {
                    if (!AramaMetni.Icerir(sw.IpAddress, _switchSearch)
                        && !AramaMetni.Icerir(sw.Name ?? "", _switchSearch)
                        && !AramaMetni.Icerir(sw.Manufacturer ?? "", _switchSearch)
                        && !AramaMetni.Icerir(sw.Model ?? "", _switchSearch)
                        && !AramaMetni.Icerir(sw.SerialNumber ?? "", _switchSearch))
                    {
                        return false;
                    }
                }

                return true;
            })
            .OrderByDescending(sw => sw.IsManaged)
            .ThenByDescending(sw => sw.IsOnline)
            .ThenBy(sw => sw.IpAddress);

        /// <summary>
        /// Filters the fetched mappings by switch IP, port status and a search over port name, MAC,
        /// connected device and connected IP; the server's order is kept.
        /// </summary>
        private IEnumerable<MappingDto> FilteredMappings => _mappings
            .Where(m =>
            {
                if (!string.IsNullOrEmpty(_mapSwitchFilter) && m.SwitchIp != _mapSwitchFilter) return false;
                if (_mapStatusFilter == "up" && m.PortStatus != "Up") return false;
                if (_mapStatusFilter == "down" && m.PortStatus != "Down") return false;
                // "connected" keeps a port if it has either a connected device name or a learned
                // MAC, even when the port is Down.
                if (_mapStatusFilter == "connected" && string.IsNullOrEmpty(m.ConnectedDevice) && string.IsNullOrEmpty(m.MacAddress)) return false;

                if (!string.IsNullOrEmpty(_mapSearch))
                {
                    string cleanSearch = _mapSearch.Replace(":", "").Replace("-", "").Replace(".", "");
                    if (!AramaMetni.Icerir(m.PortName ?? "", _mapSearch)
                        && !AramaMetni.Icerir((m.MacAddress ?? "").Replace(":", "").Replace("-", "").Replace(".", ""), cleanSearch)
                        && !AramaMetni.Icerir(m.ConnectedDevice ?? "", _mapSearch)
                        && !AramaMetni.Icerir(m.ConnectedIp ?? "", _mapSearch))
                        return false;
                }

                return true;
            });

        /// <summary>
        /// Runs the initial setup only once. The first render therefore shows empty lists and zero
        /// counts; a final StateHasChanged shows the loaded data because OnAfterRenderAsync does
        /// not re-render by itself.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender) return;
            // The handler is attached before connecting, so a completion message arriving as soon
            // as the connection opens is not missed.
            HubService.OnScanCompleted += OnScanCompleted;
            await HubService.ConnectAsync();
            // The six loads run concurrently; each writes only its own field, so they do not
            // depend on one another's results.
            await Task.WhenAll(LoadIpGroups(), LoadSubnetSetting(), LoadDevices(), LoadSwitches(), LoadGroups(), LoadKunyeEnabled());
            // Must follow the loads, since choosing a default switch needs _switches and _devices;
            // calling it earlier would find no switch and leave the filter empty.
            VarsayilanSwitch();
            _yuklendi = true;
            // Mappings load after the default switch is set, so the first fetch is already limited
            // to that switch.
            await LoadMappings();
            StateHasChanged();
        }

        /// <summary>
        /// Called by HubService for any finished scan; jobId and scanType are not read, so both
        /// scanning flags are reset whatever kind of scan finished.
        /// </summary>
        private void OnScanCompleted(string jobId, string scanType, string message)
        {
            // The event may be raised off the renderer's context; InvokeAsync runs the reload and
            // StateHasChanged on the component's dispatcher as Blazor requires.
            InvokeAsync(async () =>
            {
                _scanning = false;
                _scanningSwitch = false;
                await LoadDevices();
                await LoadSwitches();
                // Only fills the switch filter if it is still empty, so a switch the user already
                // chose on the port tab is kept.
                VarsayilanSwitch();

                // Mappings are refetched only when the port tab is open; other tabs reload them
                // when the port tab is opened.
                if (_tab == "portmap")
                    await LoadMappings();

                _message = message;
                StateHasChanged();
                // The message clear runs in the background; the handler does not wait four
                // seconds.
                _ = ClearMessage();
            });
        }

        /// <summary>
        /// Detaches the scan handler so HubService no longer calls into this component after the
        /// user leaves the page.
        /// </summary>
        public void Dispose()
        {
            HubService.OnScanCompleted -= OnScanCompleted;
        }

        /// <summary>
        /// Load methods share one pattern: a null JSON body becomes an empty list, and any
        /// exception is swallowed, leaving the previous list and showing no error.
        /// </summary>
        private async Task LoadIpGroups()
        {
            try
            {
                var http = ApiClient.Create();
                var result = await http.GetFromJsonAsync<List<IpGroupDto>>("api/IpGroup");
                _ipGroups = result ?? [];
            }
            catch { }
        }

        /// <summary>
        /// Reads the saved scan subnet; on a non-success status, a blank body or an exception,
        /// _subnet keeps its current value.
        /// </summary>
        private async Task LoadSubnetSetting()
        {
            try
            {
                var http = ApiClient.Create();
                var response = await http.GetAsync("api/Settings/network_scan_subnet");
                if (response.IsSuccessStatusCode)
                {
                    var val = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(val)) _subnet = val.Trim('"');
                }
            }
            catch { }
        }

        private async Task LoadDevices()
        {
            try
            {
                var http = ApiClient.Create();
                var result = await http.GetFromJsonAsync<List<DeviceDto>>("api/NetworkScan/devices");
                _devices = result ?? [];
            }
            catch { }
        }

        private async Task LoadSwitches()
        {
            try
            {
                var http = ApiClient.Create();
                var result = await http.GetFromJsonAsync<List<DeviceDto>>("api/NetworkScan/snmp/switches");
                _switches = result ?? [];
            }
            catch { }
        }

        /// <summary>
        /// Fetches mappings for the selected switch, or for all switches when _mapSwitchFilter is
        /// empty, and re-renders itself because callers such as ViewSwitchPorts start it without
        /// awaiting.
        /// </summary>
        private async Task LoadMappings()
        {
            try
            {
                var http = ApiClient.Create();
                // The switch IP is appended to the query string as typed into the select's option
                // values, which come from device IP strings.
                var url = string.IsNullOrEmpty(_mapSwitchFilter) ? "api/NetworkScan/snmp/mappings" : $"api/NetworkScan/snmp/mappings?switchIp={_mapSwitchFilter}";
                var result = await http.GetFromJsonAsync<List<MappingDto>>(url);
                _mappings = result ?? [];
                // Needed because a fire-and-forget call finishes after the triggering event's own
                // re-render; without it the table would show old rows until the next render.
                StateHasChanged();
            }
            catch { }
        }

        /// <summary>
        /// Starts a network scan. _scanning stays true after a successful request and is only
        /// cleared by OnScanCompleted, by a blank manual subnet, or by a request failure.
        /// </summary>
        private async Task StartScan()
        {
            _scanning = true;
            _message = "Ağ taranıyor...";

            // Renders immediately so the radar and the disabled button appear before the HTTP
            // calls are awaited.
            StateHasChanged();
            try
            {
                var http = ApiClient.Create();
                // A selected IP group takes precedence over the subnet box; the request carries
                // only the group Id.
                if (_selectedGroupId > 0)
                {
                    // Grup secildiyse tarama grubun subnet'lerine gonderilir.
                    await ApiYanit.Dogrula(http.PostAsync($"api/NetworkScan/scan-group/{_selectedGroupId}", null));
                    // Group scans skip the subnet check and do not save the subnet setting.
                    return;
                }

                // A blank subnet ends without contacting the server and clears the flag so the
                // button is usable again.
                if (string.IsNullOrWhiteSpace(_subnet))
                {
                    _scanning = false;
                    return;
                }

                // The subnet is saved before the scan is requested, so the next page load starts
                // with it; if saving fails, the scan request is never sent and the catch resets
                // the flag.
                await ApiYanit.Dogrula(http.PutAsJsonAsync("api/Settings/network_scan_subnet", _subnet));

                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/NetworkScan/scan", new { Subnet = _subnet }));
            }
            catch (Exception ex)
            {
                // Any failure in either path resets the flag and shows the translated error in the
                // flow message, which is not cleared automatically.
                _scanning = false;
                _message = "Hata: " + HataCevirici.Turkce(ex);
            }
        }

        /// <summary>
        /// Adds a switch to management with the typed IP and community; a blank IP does nothing. On
        /// success the IP box is emptied and the managed list reloaded, but the community is kept
        /// for the next entry.
        /// </summary>
        private async Task AddSwitch()
        {
            if (string.IsNullOrWhiteSpace(_newSwitchIp)) return;
            try
            {
                var http = ApiClient.Create();
                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/NetworkScan/snmp/switches",
                    new { IpAddress = _newSwitchIp, Community = _newSwitchCommunity }));
                _newSwitchIp = "";
                await LoadSwitches();
                _message = "Switch eklendi.";
                _ = ClearMessage();
            }
            catch (Exception ex)
            {
                _message = "Hata: " + HataCevirici.Turkce(ex);
            }
        }

        /// <summary>
        /// Removes a managed switch after browser confirmation; declining returns before any
        /// request. Errors are reported through Bildirim rather than the flow message.
        /// </summary>
        private async Task RemoveSwitch(string ip)
        {
            var onay = await SilmeOnayi.SorAsync(JS,
                "Switch yönetimden çıkarılsın mı?",
                "İşlem hemen uygulanır.",
                "Evet, çıkar");
            if (!onay)
            {
                return;
            }

            try
            {
                var http = ApiClient.Create();
                // The IP is URL-escaped into the ip query parameter; after success the managed
                // list is reloaded, so the same IP may reappear as a candidate if the scan list
                // still types it as Switch.
                await ApiYanit.Dogrula(http.DeleteAsync($"api/NetworkScan/snmp/switches?ip={Uri.EscapeDataString(ip)}"));
                await LoadSwitches();
            }
            catch (Exception ex)
            {
                Bildirim.Hata(HataCevirici.Turkce(ex));
            }
        }

        /// <summary>
        /// Starts an SNMP scan of one managed switch; like StartScan, success leaves
        /// _scanningSwitch true until OnScanCompleted arrives.
        /// </summary>
        private async Task ScanSwitch(string ip, string community)
        {
            _scanningSwitch = true;
            _message = $"Switch taranıyor: {ip}";

            StateHasChanged();
            try
            {
                var http = ApiClient.Create();
                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/NetworkScan/snmp/scan",
                    new { IpAddress = ip, Community = community }));
            }
            catch (Exception ex)
            {
                _scanningSwitch = false;
                _message = "Hata: " + HataCevirici.Turkce(ex);
            }
        }

        /// <summary>
        /// Requests one scan of every managed switch, each with its stored community; candidates
        /// are not included.
        /// </summary>
        private async Task ScanAllSwitches()
        {
            _scanningSwitch = true;
            _message = "Tüm switch'ler taranıyor...";

            StateHasChanged();
            try
            {
                var http = ApiClient.Create();
                var switchList = _switches.Select(s => new { Ip = s.IpAddress, Community = s.SnmpCommunity }).ToList();
                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/NetworkScan/snmp/scan-all", new { switches = switchList }));
            }
            catch (Exception ex)
            {
                _scanningSwitch = false;
                _message = "Hata: " + HataCevirici.Turkce(ex);
            }
        }

        /// <summary>
        /// Tests SNMP access for the typed IP and community without saving anything. The result
        /// text and _snmpTestOk are always set, and the finally block always re-enables the button.
        /// </summary>
        private async Task TestSnmp()
        {
            if (string.IsNullOrWhiteSpace(_newSwitchIp)) return;
            _testingSnmp = true;
            _snmpTestResult = "";

            StateHasChanged();

            try
            {
                var http = ApiClient.Create();
                var response = await http.PostAsJsonAsync("api/NetworkScan/snmp/test",
                    new { IpAddress = _newSwitchIp, Community = _newSwitchCommunity });
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<SnmpTestResult>();
                    // A response counts as successful only when it deserializes and SysName is
                    // non-empty; a 2xx reply without a SysName is reported as SNMP not answering.
                    if (result != null && !string.IsNullOrEmpty(result.SysName))
                    {
                        _snmpTestOk = true;
                        // SysDescr is cut to at most 80 characters with a range slice; a null
                        // SysDescr yields an empty segment. The MAC figure sums both bridge
                        // counts, e.g. 12 plus 30 gives 42.
                        _snmpTestResult = $"✓ Bağlantı başarılı — {result.SysName} | {result.SysDescr?[..Math.Min(result.SysDescr.Length, 80)]} | Bridge Port: {result.BridgePorts} | MAC: {result.Dot1dMacCount + result.QBridgeMacCount}";
                    }
                    else
                    {
                        _snmpTestOk = false;
                        _snmpTestResult = "✗ SNMP yanıt vermiyor. Community string veya IP adresini kontrol edin.";
                    }
                }
                else
                {
                    _snmpTestOk = false;
                    _snmpTestResult = "✗ Bağlantı hatası.";
                }
            }
            catch (Exception ex)
            {
                _snmpTestOk = false;
                _snmpTestResult = "✗ " + HataCevirici.Turkce(ex);
            }
            finally { _testingSnmp = false; }
        }

        /// <summary>
        /// Opens the detail modal and clears the group choice and message so nothing from a
        /// previously opened switch carries over.
        /// </summary>
        private void ShowSwitchDetail(DeviceDto sw)
        {
            _detailSwitch = sw;
            _selectedDeviceGroupId = 0;
            _groupAddMessage = "";
        }

        /// <summary>
        /// Loads the device groups for the detail modal's selector; this load disposes its
        /// HttpClient after the call, and failures leave the previous list.
        /// </summary>
        private async Task LoadGroups()
        {
            try
            {
                using var http = ApiClient.Create();
                var result = await http.GetFromJsonAsync<List<SimpleGroupDto>>("api/DeviceGroup");
                _groups = result ?? [];
            }
            catch { }
        }

        /// <summary>
        /// Adds the open switch to the chosen device group; it returns at once when no modal is
        /// open or no group is chosen, matching the disabled button.
        /// </summary>
        private async Task AddSwitchToGroup()
        {
            if (_detailSwitch == null || _selectedDeviceGroupId == 0) return;
            _addingToGroup = true;
            _groupAddMessage = "";
            try
            {
                using var http = ApiClient.Create();
                // The member is sent by IP with the fixed name "Switch", not the device's own
                // hostname.
                var req = new { deviceIp = _detailSwitch.IpAddress, deviceName = "Switch" };
                var resp = await http.PostAsJsonAsync($"api/DeviceGroup/{_selectedDeviceGroupId}/members", req);
                if (resp.IsSuccessStatusCode)
                {
                    _groupAddMessage = "Gruba eklendi.";
                    _groupAddSuccess = true;
                }
                else
                {
                    var msg = await resp.Content.ReadAsStringAsync();
                    // A body mentioning "zaten" is shown as the already-a-member message;
                    // otherwise ?? binds before ?:, so "Gruba eklenemedi." is used only when
                    // ApiYanit.HataMesaji returns null.
                    _groupAddMessage = msg.Contains("zaten") ? "Bu cihaz zaten bu grupta." : await ApiYanit.HataMesaji(resp) ?? "Gruba eklenemedi.";
                    _groupAddSuccess = false;
                }
            }
            catch (Exception ex)
            {
                _groupAddMessage = "Hata: " + HataCevirici.Turkce(ex);
                _groupAddSuccess = false;
            }
            finally { _addingToGroup = false; }
        }

        /// <summary>
        /// Chooses the first switch of PortSwitchleri as the port filter, but only when no switch
        /// is selected; with no switches at all the filter stays empty, meaning all switches.
        /// </summary>
        private void VarsayilanSwitch()
        {
            if (!string.IsNullOrEmpty(_mapSwitchFilter)) return;
            var first = PortSwitchleri.FirstOrDefault();
            if (first != null) _mapSwitchFilter = first.IpAddress;
        }

        /// <summary>
        /// Picks the empty-table text: no switches anywhere; the selected switch is a candidate
        /// that has never been read over SNMP; or a managed switch with no mappings yet.
        /// </summary>
        private string BosEslesmeMetni()
        {
            if (!TumSwitchler.Any())
                return "Henüz switch yok. Ağ taraması yapın ya da Switch Yönetimi'nden switch ekleyin.";
            var sw = PortSwitchleri.FirstOrDefault(s => s.IpAddress == _mapSwitchFilter);
            if (sw != null && !sw.IsManaged)
                return $"{sw.IpAddress} yönetime alınmamış; port bilgisi SNMP ile okunur. Switch Yönetimi'nden \"Yönetime Al\" deyin.";
            return "Eşleştirme bulunamadı. Switch Yönetimi'nden \"Tara\" deyin.";
        }

        /// <summary>
        /// Takes a scanned candidate under management by posting it to the same endpoint AddSwitch
        /// uses, then reloads both lists so the row moves from the candidate set to the managed
        /// set.
        /// </summary>
        private async Task YonetimeAl(DeviceDto sw)
        {
            _yonetimeAliniyor = true;
            try
            {
                // A blank or "public" community (DeviceDto's default) is replaced by the form's
                // community, falling back to "public" if that is blank; any other stored value is
                // kept. E.g. "public" with the form holding "lab1" sends "lab1".
                var community = string.IsNullOrWhiteSpace(sw.SnmpCommunity) || sw.SnmpCommunity == "public"
                    ? (string.IsNullOrWhiteSpace(_newSwitchCommunity) ? "public" : _newSwitchCommunity)
                    : sw.SnmpCommunity;
                var http = ApiClient.Create();
                await ApiYanit.Dogrula(http.PostAsJsonAsync("api/NetworkScan/snmp/switches",
                    new { IpAddress = sw.IpAddress, Community = community }));
                // Switches reload before devices; AdaySwitchler excludes any IP present in
                // _switches, so the managed entry replaces the candidate as soon as the first
                // reload completes.
                await LoadSwitches();
                await LoadDevices();
                _message = $"{sw.IpAddress} yönetime alındı. Port bilgisi için \"Tara\" deyin.";
                _ = ClearMessage();
            }
            catch (Exception ex)
            {
                Bildirim.Hata(HataCevirici.Turkce(ex));
            }
            finally { _yonetimeAliniyor = false; }
        }

        /// <summary>
        /// Jumps to the port tab for one switch; the mapping load is started without awaiting and
        /// re-renders itself when done.
        /// </summary>
        private void ViewSwitchPorts(string switchIp)
        {
            _tab = "portmap";
            _mapSwitchFilter = switchIp;
            _ = LoadMappings();
        }

        /// <summary>
        /// Deletes a scanned device after confirmation; on success it is removed from the local
        /// list instead of reloading all devices.
        /// </summary>
        private async Task DeleteDevice(int id)
        {
            var onay = await SilmeOnayi.SorAsync(JS, "Cihaz silinsin mi?", null, "Evet, sil");
            if (!onay)
            {
                return;
            }

            try
            {
                var http = ApiClient.Create();
                await ApiYanit.Dogrula(http.DeleteAsync($"api/NetworkScan/devices/{id}"));
                _devices.RemoveAll(d => d.Id == id);
            }
            catch (Exception ex)
            {
                Bildirim.Hata(HataCevirici.Turkce(ex));
            }
        }

        /// <summary>
        /// Prepares the Künye lookup settings and copies whether the feature is enabled into the
        /// field that drives the Künye column.
        /// </summary>
        private async Task LoadKunyeEnabled()
        {
            await KunyeSorgu.HazirlaAsync();
            _kunyeEnabled = KunyeSorgu.Etkin;
        }

        /// <summary>
        /// Sends the trimmed edit buffer as a JSON string body, then updates the matching object in
        /// _devices, or in _switches if not found there, so the table shows the new value without a
        /// reload.
        /// </summary>
        private async Task SaveDeviceKunye(int deviceId)
        {
            try
            {
                var http = ApiClient.Create();
                await ApiYanit.Dogrula(http.PutAsJsonAsync($"api/NetworkScan/devices/{deviceId}/kunye", _editingKunyeValue?.Trim() ?? ""));
                // Update local list
                var d = _devices.FirstOrDefault(x => x.Id == deviceId) ?? _switches.FirstOrDefault(x => x.Id == deviceId);
                // The local object is changed only after the request succeeds; a failure shows an
                // error and leaves the stored number as it was.
                if (d != null) d.KunyeNo = _editingKunyeValue?.Trim() ?? "";
            }
            catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
            // Edit mode closes in every case, including after a failed save.
            _editingKunyeDeviceId = 0;
        }

        /// <summary>
        /// Clears the flow message four seconds after being started; it clears whatever text is
        /// current at that moment and re-renders.
        /// </summary>
        private async Task ClearMessage()
        {
            await Task.Delay(4000);
            _message = "";
            StateHasChanged();
        }

        /// <summary>
        /// Normalizes a MAC for display. Colons, dashes and dots are removed; a 12-character result
        /// is regrouped into six colon-separated pairs, e.g. 0011.2233.4455 becomes
        /// 00:11:22:33:44:55.
        /// </summary>
        private static string FormatMac(string? mac)
        {
            if (string.IsNullOrEmpty(mac)) return "—";
            mac = mac.Replace(":", "").Replace("-", "").Replace(".", "");
            // Inputs that are not 12 characters after stripping are shown stripped but ungrouped,
            // e.g. a 14-character value stays as one run of characters.
            if (mac.Length != 12) return mac;
            return string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
        }

        /// <summary>
        /// Turns a timestamp into relative Turkish text against UtcNow. E.g. 90 minutes ago: 90 is
        /// not under 60, 1.5 hours is under 24, giving "1 saat önce". A future time gives a
        /// negative difference and shows "Az önce".
        /// </summary>
        private static string FormatAgo(DateTimeOffset dt)
        {
            var diff = DateTimeOffset.UtcNow - dt;
            if (diff.TotalMinutes < 1) return "Az önce";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} dk önce";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} saat önce";
            return $"{(int)diff.TotalDays} gün önce";
        }

        /// <summary>
        /// Keeps the first max characters and adds an ellipsis, e.g. a 20-character VLAN name with
        /// max 12 becomes 12 characters plus "…". Callers only pass strings already checked as
        /// non-empty.
        /// </summary>
        private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

        /// <summary>
        /// Uses binary units: 1536 bytes is 1.5 KB, 3145728 is 3.0 MB. Zero or negative shows a
        /// dash; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "—";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F2} GB";
        }

        /// <summary>
        /// SNMP TimeTicks are hundredths of a second, hence times 10 to get milliseconds. E.g.
        /// 8640000 ticks is 86,400,000 ms, one day, giving "1g 0s"; under a day shows hours and
        /// minutes. Zero or less shows a dash.
        /// </summary>
        private static string FormatUptime(long ticks)
        {
            if (ticks <= 0) return "—";
            var ts = TimeSpan.FromMilliseconds(ticks * 10);
            if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}g {ts.Hours}s";
            return $"{ts.Hours}s {ts.Minutes}dk";
        }

        /// <summary>
        /// Badge color per device type; types not listed, such as NetworkDevice or WebDevice, and
        /// null get badge-secondary.
        /// </summary>
        private static string GetTypeBadgeClass(string? type) => type switch
        {
            "Switch" => "badge-warning",
            "Printer" => "badge-info",
            "Computer" => "badge-success",
            "AccessPoint" => "badge-info",
            "LinuxServer" or "RaspberryPi" => "badge-success",
            "VMwareHost" => "badge-primary",
            "Camera" or "NAS" => "badge-info",
            _ => "badge-secondary"
        };

        /// <summary>
        /// Icon per device type; NetworkDevice, Unknown, null and any unlisted type share the
        /// default dot.
        /// </summary>
        private static string GetDeviceIcon(string? type) => type switch
        {
            "Switch" => "⬡",
            "Printer" => "⎙",
            "Computer" => "◻",
            "AccessPoint" => "◉",
            "WebDevice" => "◎",
            "LinuxServer" => "🐧",
            "RaspberryPi" => "🍓",
            "VMwareHost" => "☁",
            "NAS" => "💾",
            "Camera" => "📷",
            _ => "●"
        };

        /// <summary>
        /// Turkish label per device type; anything unlisted, including "Unknown" and null, is
        /// labeled "Bilinmiyor".
        /// </summary>
        private static string GetTypeLabel(string? type) => type switch
        {
            "Switch" => "Switch",
            "Printer" => "Yazıcı",
            "Computer" => "Bilgisayar",
            "NetworkDevice" => "Ağ Cihazı",
            "WebDevice" => "Web Cihaz",
            "AccessPoint" => "AP",
            "LinuxServer" => "Linux",
            "RaspberryPi" => "Raspberry Pi",
            "VMwareHost" => "VMware",
            "NAS" => "NAS",
            "Camera" => "Kamera",
            _ => "Bilinmiyor"
        };

        /// <summary>
        /// Minimal shape of a device group as returned by api/DeviceGroup; only Id and Name are
        /// used, for the detail modal's selector.
        /// </summary>
        private sealed class SimpleGroupDto
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// Shape shared by the scanned device list and the managed switch list; both endpoints
        /// deserialize into it, and property defaults apply when the JSON omits a field.
        /// </summary>
        private sealed class DeviceDto
        {
            public int Id { get; set; }
            public bool IsManaged { get; set; }
            public bool IsOnline { get; set; }
            public DateTimeOffset FirstDiscovered { get; set; }
            public DateTimeOffset LastSeen { get; set; }
            public long SysUpTime { get; set; }
            public int PortCount { get; set; }
            public string Name { get; set; } = "";
            public string IpAddress { get; set; } = "";
            public string MacAddress { get; set; } = "";
            public string DeviceType { get; set; } = "";
            public string Manufacturer { get; set; } = "";
            public string Model { get; set; } = "";
            /// <summary>
            /// Defaults to "public" when the server omits it, which YonetimeAl treats the same as
            /// blank and replaces with the form's community.
            /// </summary>
            public string SnmpCommunity { get; set; } = "public";
            public string SysObjectId { get; set; } = "";
            public string SysContact { get; set; } = "";
            public string Location { get; set; } = "";
            public string FirmwareVersion { get; set; } = "";
            /// <summary>
            /// Settable so SaveDeviceKunye can update the displayed number in place after a
            /// successful save.
            /// </summary>
            public string KunyeNo { get; set; } = "";
            public string SerialNumber { get; set; } = "";
            public string HardwareRevision { get; set; } = "";
            public string SysDescr { get; set; } = "";
        }

        /// <summary>
        /// One switch port as returned by the mappings endpoint, combining interface counters,
        /// status strings, VLAN and the device learned on the port; PortStatus and AdminStatus are
        /// compared against "Up" and "Down" exactly.
        /// </summary>
        private sealed class MappingDto
        {
            public int Id { get; set; }
            public int VlanId { get; set; }
            public int Mtu { get; set; }
            public long InOctets { get; set; }
            public long OutOctets { get; set; }
            public long InUcastPkts { get; set; }
            public long OutUcastPkts { get; set; }
            public long InErrors { get; set; }
            public long OutErrors { get; set; }
            public long InDiscards { get; set; }
            public long OutDiscards { get; set; }
            public long IfLastChange { get; set; }
            public string SwitchIp { get; set; } = "";
            public string SwitchName { get; set; } = "";
            public string PortName { get; set; } = "";
            public string MacAddress { get; set; } = "";
            public string ConnectedDevice { get; set; } = "";
            public string ConnectedIp { get; set; } = "";
            public string VlanName { get; set; } = "";
            public string PortStatus { get; set; } = "";
            public string PortSpeed { get; set; } = "";
            public string AdminStatus { get; set; } = "";
            public string PortMac { get; set; } = "";
            public string IfTypeName { get; set; } = "";
        }

        /// <summary>
        /// IP group as returned by api/IpGroup; only Id, Name, Location, IsActive and GroupType are
        /// read when building the scan target selector.
        /// </summary>
        private sealed class IpGroupDto
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Subnets { get; set; } = "";
            public string Description { get; set; } = "";
            public string Color { get; set; } = "#3b82f6";
            /// <summary>
            /// A group whose JSON omits IsActive or GroupType still counts as active and "mixed",
            /// so it is offered as a scan target.
            /// </summary>
            public bool IsActive { get; set; } = true;
            public string GroupType { get; set; } = "mixed";
            public string Location { get; set; } = "";
        }

        /// <summary>
        /// Result of the SNMP connection test; SysName decides success, and the other values are
        /// only shown in the result text.
        /// </summary>
        private sealed class SnmpTestResult
        {
            public string? SysDescr { get; set; }
            public int BridgePorts { get; set; }
            public int Dot1dMacCount { get; set; }
            public int QBridgeMacCount { get; set; }
            public string SysName { get; set; } = "";
        }

        /// <summary>
        /// Attribute form of the InteractiveServer render mode, applied to this page at its
        /// declaration so the component runs interactively on the server.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
