/*
 * Shows a permission-gated VMware inventory page with three tabs: virtual machines, hosts, and
 * saved scan targets. The render tree is built by hand from private state, and each button or
 * input handler changes that state and calls StateHasChanged. Data comes from the server API:
 * LoadAsync fills the VM and host lists, and LoadTargets fills the target list. An ad-hoc scan
 * (Scan) or a per-target scan (ScanTarget) posts to the API, shows the returned message through
 * ShowStatus, and then reloads the affected lists. Users with only the view permission see the
 * inventory, while the manage permission adds the scan form, the targets tab and its editor.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Components.Pages
{
    /// <summary>
    /// Route plus the nested render-mode attribute below make the component interactive on the
    /// server, so the onclick and onchange callbacks built in the render methods run over the live
    /// circuit.
    /// </summary>
    [Route("/vmware")]
    [VmwareDevices.InteractiveServerMode]
    public class VmwareDevices : ComponentBase
    {
        /// <summary>
        /// Permission checks ("vmware.view", "vmware.manage") decide both what renders and what
        /// loads on startup or from the query string.
        /// </summary>
        [Inject] private AuthStateService Auth { get; set; } = null!;
        /// <summary>
        /// Every API call builds a fresh client from this service and disposes it with a using
        /// statement after the call.
        /// </summary>
        [Inject] private ServerApiClient ApiClient { get; set; } = null!;
        /// <summary>
        /// Passed only to SilmeOnayi.SorAsync for the delete confirmation.
        /// </summary>
        [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Shared by every JSON read so server property names match the DTOs regardless of casing;
        /// writes through PostAsJsonAsync do not use it.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Active tab key, which is one of "vms", "hosts" or "targets"; it starts on the VM list.
        /// </summary>
        private string _tab = "vms";
        /// <summary>
        /// _source, _username and _password hold the ad-hoc scan form and are sent as-is by Scan;
        /// they are not cleared afterwards.
        /// </summary>
        private string _source = "";
        private string _username = "";
        private string _password = "";
        private string _search = "";
        /// <summary>
        /// The three lists are replaced wholesale on each successful load and never mutated in
        /// place, so a failed load leaves the previous contents visible.
        /// </summary>
        private List<VmDto> _vms = new();
        private List<HostDto> _hosts = new();
        private List<TargetDto> _targets = new();
        /// <summary>
        /// Buffer behind the target editor; Id greater than 0 switches the form into edit mode,
        /// while a fresh instance means a new target with TargetDto's defaults.
        /// </summary>
        private TargetDto _editTarget = new();
        /// <summary>
        /// TabQuery selects an initial tab from the URL, and TabNonce lets a link force the same
        /// tab to be re-applied.
        /// </summary>
        [SupplyParameterFromQuery(Name = "tab")] public string? TabQuery { get; set; }
        [SupplyParameterFromQuery(Name = "t")]   public string? TabNonce { get; set; }
        /// <summary>
        /// Remembers the last tab/nonce pair already applied, so parameter re-sets with an
        /// unchanged URL don't override a tab the user picked by clicking.
        /// </summary>
        private string? _appliedTabKey;

        /// <summary>
        /// Runs after OnInitializedAsync on first load and again on every parameter change, and
        /// applies the query-string tab only once per distinct tab/nonce pair.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // For example, "?tab=hosts&t=1" gives "hosts|1"; following a link with t=2 gives a new
            // key and switches back to hosts even if the user had moved away.
            var key = TabQuery + "|" + TabNonce;
            // No tab in the query means nothing to apply, and a repeated key means it was already
            // applied.
            if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey) return;
            // The key is recorded before the switch, so an unknown tab value or a denied "targets"
            // request is also consumed and not retried until the URL changes.
            _appliedTabKey = key;
            switch (TabQuery)
            {
                case "vms":
                case "hosts":
                    _tab = TabQuery; break;
                // The targets tab needs manage permission; without it the request is ignored and
                // _tab stays where it was. LoadTargetsTab both switches the tab and refreshes the
                // list.
                case "targets":
                    if (Auth.HasPermission("vmware.manage"))
                        await LoadTargetsTab();
                    break;
            }
        }
        /// <summary>
        /// True while an ad-hoc scan is in flight; it disables the scan button and changes its
        /// caption.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// The banner text, which is null when no banner is shown; _statusIsError picks the red or
        /// green alert style.
        /// </summary>
        private string? _statusMessage;
        private bool _statusIsError;
        /// <summary>
        /// Id of the saved target whose scan is running, with 0 meaning none; only that row's
        /// button is disabled.
        /// </summary>
        private int _scanningId;

        /// <summary>
        /// Recomputed on every render; a blank search returns _vms itself, otherwise a VM is kept
        /// when AramaMetni.Icerir matches the search against its name, guest OS or IP address.
        /// </summary>
        private List<VmDto> FilteredVms =>
            string.IsNullOrWhiteSpace(_search) ? _vms :
            _vms.Where(v => AramaMetni.Icerir(v.Name, _search) || AramaMetni.Icerir(v.GuestOs, _search) || AramaMetni.Icerir(v.IpAddress, _search)).ToList();

        /// <summary>
        /// Sequence numbers here are fixed per source position so Blazor's diff can match frames
        /// between renders. Each helper runs inside its own region, which gives it a separate
        /// sequence space and lets it number from 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "VMware - Talvirio")));
            builder.CloseComponent();

            // Without view permission only the page title and a notice render; no other markup is
            // produced, although the data loads in OnInitializedAsync still run.
            if (!Auth.HasPermission("vmware.view"))
            {
                builder.AddMarkupContent(2, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
                return;
            }

            builder.OpenRegion(3);
            RenderHeader(builder);
            builder.CloseRegion();

            // The status banner sits above everything else and stays until ShowStatus replaces it
            // or its timer clears a success message.
            if (_statusMessage != null)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "alert " + (_statusIsError ? "alert-danger" : "alert-success"));
                builder.AddAttribute(6, "style", "margin-bottom:12px;");
                builder.AddContent(7, _statusMessage);
                builder.CloseElement();
            }

            // Computed once per render and reused, so the scan form, the targets tab button and
            // the targets tab content agree.
            bool canManage = Auth.HasPermission("vmware.manage");
            if (canManage)
            {
                builder.OpenRegion(8);
                RenderScanForm(builder);
                builder.CloseRegion();
            }

            builder.OpenRegion(9);
            RenderTabs(builder, canManage);
            builder.CloseRegion();

            if (_tab == "vms")
            {
                builder.OpenRegion(10);
                RenderVms(builder);
                builder.CloseRegion();
            }
            if (_tab == "hosts")
            {
                builder.OpenRegion(11);
                RenderHosts(builder);
                builder.CloseRegion();
            }
            // The targets content also requires manage permission, so if _tab is "targets" without
            // it, nothing renders below the tab bar.
            if (_tab == "targets" && canManage)
            {
                builder.OpenRegion(12);
                RenderTargetForm(builder);
                builder.CloseRegion();
                builder.OpenRegion(13);
                RenderTargetList(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Static header: title, icon, a SayfaNotu note given as child content, and a subtitle
        /// line; it reads no state.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "me-page-header");
            b.OpenElement(2, "div");
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "me-page-title");
            b.AddMarkupContent(5, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n            VMware Envanteri\n            ");
            b.OpenComponent<SayfaNotu>(6);
            b.AddAttribute(7, "ChildContent", (RenderFragment)(note => note.AddMarkupContent(0,
                "\n                vCenter ya da ESXi hedefi ekleyin; tarama sanal makineleri ve host'ları listeler.<br>\n                Hedefin parolası şifreli saklanır. Tarama yalnızca okur; sanal makinelere müdahale etmez.\n            ")));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(8, "<div style=\"font-size:.82rem; color:var(--text-muted);\">vCenter / ESXi üzerindeki sanal makineler ve host'lar. vSphere REST API ile taranır.</div>");
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Ad-hoc scan form shown only to managers. Its fields update on change (blur), not per
        /// keystroke, so typed text reaches the state before the button click.
        /// </summary>
        private void RenderScanForm(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card");
            b.AddAttribute(2, "style", "margin-bottom:16px;");
            b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Tarama</h3></div>");
            b.OpenElement(4, "div");
            b.AddAttribute(5, "style", "display:flex; gap:10px; align-items:end; flex-wrap:wrap; padding:0 16px 16px;");
            Field(b, 6, "vCenter / ESXi Adresi", "text", "200px", "10.0.0.10 veya vcenter.local", _source, v => _source = v);
            Field(b, 7, "Kullanıcı", "text", "180px", "administrator@vsphere.local", _username, v => _username = v);
            Field(b, 8, "Şifre", "password", "160px", null, _password, v => _password = v);
            b.OpenElement(9, "button");
            b.AddAttribute(10, "class", "btn btn-primary btn-sm");
            b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Scan));
            // Disabling the button while a scan runs stops a second concurrent Scan call from the
            // UI.
            b.AddAttribute(12, "disabled", _scanning);
            b.AddContent(13, _scanning ? "Taranıyor..." : "Tara");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Each tab shows its list count, e.g. "(3)" after three VMs load; the VM count is the full
        /// list, not the filtered one. The targets tab reloads its list from the API on every
        /// click.
        /// </summary>
        private void RenderTabs(RenderTreeBuilder b, bool canManage)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "me-tabs");
            Tab(b, 2, "vms", "Sanal Makineler", _vms.Count, EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "vms"; }));
            Tab(b, 3, "hosts", "Host'lar", _hosts.Count, EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "hosts"; }));
            if (canManage)
                Tab(b, 4, "targets", "Kayıtlı Hedefler", _targets.Count, EventCallback.Factory.Create<MouseEventArgs>(this, LoadTargetsTab));
            b.CloseElement();
        }

        /// <summary>
        /// VM table with a live search box; the empty message appears both when nothing is loaded
        /// and when the search matches nothing.
        /// </summary>
        private void RenderVms(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card");
            b.AddAttribute(2, "style", "padding:0;");
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "card-header");
            b.AddAttribute(5, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
            b.AddMarkupContent(6, "<h3 class=\"card-title\">Sanal Makineler</h3>");
            b.OpenElement(7, "input");
            b.AddAttribute(8, "type", "text");
            b.AddAttribute(9, "class", "form-input liste-arama");
            b.AddAttribute(10, "placeholder", "Ara (ad / OS / IP)...");
            b.AddAttribute(11, "value", BindConverter.FormatValue(_search));
            // oninput rather than onchange, so the filter re-runs on every keystroke;
            // SetUpdatesAttributeName tells the renderer the browser already changes "value"
            // itself.
            b.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => { _search = v; }, _search));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            var vms = FilteredVms;
            if (vms.Count == 0)
            {
                b.AddMarkupContent(13, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Kayıt yok. Bir vCenter/ESXi tarayın.</div>");
            }
            else
            {
                b.OpenElement(14, "table");
                b.AddAttribute(15, "class", "data-table");
                b.AddMarkupContent(16, "<thead><tr><th>Ad</th><th>Durum</th><th>Guest OS</th><th>IP</th><th>CPU</th><th>RAM</th><th>Host</th><th>Tools</th></tr></thead>");
                b.OpenElement(17, "tbody");
                foreach (var vm in vms)
                {
                    b.OpenElement(18, "tr");
                    Cell(b, 19, "font-weight:500;", vm.Name);
                    // Only "POWERED_ON" gets the success badge; any other or unknown state uses
                    // the neutral one, labelled through PowerText.
                    BadgeCell(b, 20, vm.PowerState == "POWERED_ON" ? "badge-success" : "badge-secondary", PowerText(vm.PowerState));
                    Cell(b, 21, "font-size:.8rem;", OrDash(vm.GuestOs));
                    Cell(b, 22, "font-family:monospace; font-size:.78rem;", OrDash(vm.IpAddress));
                    Cell(b, 23, null, vm.CpuCount.ToString());
                    // Megabytes converted to gigabytes with one decimal in the current culture;
                    // 8192 gives 8.0 GB and 1536 gives 1.5 GB, while 0 or a negative value shows a
                    // dash.
                    Cell(b, 24, null, vm.MemoryMB > 0L ? $"{vm.MemoryMB / 1024d:F1} GB" : "—");
                    Cell(b, 25, "font-size:.78rem; color:var(--text-muted);", OrDash(vm.HostName));
                    Cell(b, 26, "font-size:.72rem; color:var(--text-muted);", vm.ToolsStatus);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        /// <summary>
        /// Host table that lists _hosts unfiltered; the search box does not apply here.
        /// </summary>
        private void RenderHosts(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card");
            b.AddAttribute(2, "style", "padding:0;");
            b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Host'lar</h3></div>");
            if (_hosts.Count == 0)
            {
                b.AddMarkupContent(4, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Kayıt yok.</div>");
            }
            else
            {
                b.OpenElement(5, "table");
                b.AddAttribute(6, "class", "data-table");
                b.AddMarkupContent(7, "<thead><tr><th>Ad</th><th>Bağlantı</th><th>Güç</th><th>VM Sayısı</th><th>Kaynak (vCenter/ESXi)</th></tr></thead>");
                b.OpenElement(8, "tbody");
                foreach (var host in _hosts)
                {
                    b.OpenElement(9, "tr");
                    Cell(b, 10, "font-weight:500;", host.Name);
                    // Only "CONNECTED" counts as healthy; any other connection state gets a
                    // warning badge showing the raw state text.
                    BadgeCell(b, 11, host.ConnectionState == "CONNECTED" ? "badge-success" : "badge-warning", host.ConnectionState);
                    Cell(b, 12, null, host.PowerState);
                    Cell(b, 13, null, host.VmCount.ToString());
                    Cell(b, 14, "font-size:.78rem; color:var(--text-muted);", host.Source);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        /// <summary>
        /// Create/edit form for a saved target, bound to _editTarget. The title and the save button
        /// caption switch on whether Id is above 0.
        /// </summary>
        private void RenderTargetForm(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card");
            b.AddAttribute(2, "style", "margin-bottom:16px;");
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "card-header");
            b.OpenElement(5, "h3");
            b.AddAttribute(6, "class", "card-title");
            b.AddContent(7, _editTarget.Id > 0 ? "Hedefi Düzenle" : "Yeni Hedef Ekle");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(8, "div");
            b.AddAttribute(9, "style", "display:flex; gap:10px; align-items:end; flex-wrap:wrap; padding:0 16px 16px;");
            Field(b, 10, "Adres", "text", "180px", "10.0.0.10", _editTarget.Source, v => _editTarget.Source = v);

            b.OpenElement(11, "div");
            b.AddAttribute(12, "style", "display:flex; flex-direction:column; gap:3px;");
            b.AddMarkupContent(13, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Yöntem</label>");
            b.OpenElement(14, "select");
            b.AddAttribute(15, "class", "form-input");
            b.AddAttribute(16, "style", "width:190px; font-size:.82rem; padding:5px 8px;");
            b.AddAttribute(17, "value", BindConverter.FormatValue(_editTarget.Method));
            // Changing the method re-renders the form and swaps the credential fields below,
            // because the snmp branch reads _editTarget.Method.
            b.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => { _editTarget.Method = v; }, _editTarget.Method));
            b.SetUpdatesAttributeName("value");
            Option(b, 19, "soap", "vSphere SOAP (tüm ESXi/vCenter)");
            Option(b, 20, "rest", "vSphere REST (vCenter/ESXi7+)");
            Option(b, 21, "snmp", "ESXi SNMP");
            b.CloseElement();
            b.CloseElement();

            // SNMP shows only the community string; the other methods show username and password.
            // Values typed into the hidden branch stay in _editTarget and are still posted.
            if (_editTarget.Method == "snmp")
            {
                Field(b, 22, "SNMP Community", "text", "130px", null, _editTarget.SnmpCommunity, v => _editTarget.SnmpCommunity = v);
            }
            else
            {
                Field(b, 23, "Kullanıcı", "text", "170px", "administrator@vsphere.local", _editTarget.Username, v => _editTarget.Username = v);
                // When editing, the password field starts empty because EditTarget never copies
                // the password, and the label tells the user that leaving it blank keeps the
                // stored one.
                Field(b, 24, "Şifre " + (_editTarget.Id > 0 ? "(boş=değişmez)" : ""), "password", "140px", null, _editTarget.Password, v => _editTarget.Password = v);
            }

            b.OpenElement(25, "div");
            b.AddAttribute(26, "style", "display:flex; flex-direction:column; gap:3px;");
            b.AddMarkupContent(27, "<label style=\"font-size:.72rem; color:var(--text-muted);\">Periyot (saat)</label>");
            b.OpenElement(28, "input");
            b.AddAttribute(29, "type", "number");
            b.AddAttribute(30, "min", "1");
            b.AddAttribute(31, "class", "form-input");
            b.AddAttribute(32, "style", "width:90px; font-size:.82rem; padding:5px 8px;");
            // Parsed and formatted with the invariant culture so the number input's value matches
            // what the browser sends; min="1" is only a browser hint and is not checked in code.
            b.AddAttribute(33, "value", BindConverter.FormatValue(_editTarget.IntervalHours, CultureInfo.InvariantCulture));
            b.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => { _editTarget.IntervalHours = v; }, _editTarget.IntervalHours, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(35, "label");
            b.AddAttribute(36, "style", "display:flex; align-items:center; gap:6px; cursor:pointer; padding-bottom:6px;");
            b.OpenElement(37, "input");
            b.AddAttribute(38, "type", "checkbox");
            // A checkbox binds to "checked", not "value", hence the different attribute name
            // passed to SetUpdatesAttributeName.
            b.AddAttribute(39, "checked", BindConverter.FormatValue(_editTarget.IsEnabled));
            b.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => { _editTarget.IsEnabled = v; }, _editTarget.IsEnabled));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(41, " Otomatik");
            b.CloseElement();

            b.OpenElement(42, "button");
            b.AddAttribute(43, "class", "btn btn-primary btn-sm");
            b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTarget));
            b.AddContent(45, _editTarget.Id > 0 ? "Güncelle" : "Ekle");
            b.CloseElement();
            // Cancel appears only in edit mode and replaces the buffer with a fresh target,
            // returning the form to add mode.
            if (_editTarget.Id > 0)
            {
                b.OpenElement(46, "button");
                b.AddAttribute(47, "class", "btn btn-secondary btn-sm");
                b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetTargetForm));
                b.AddContent(49, "İptal");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Table of saved targets with per-row scan, edit and delete actions; each lambda captures
        /// its own loop variable, so a button acts on its row's target.
        /// </summary>
        private void RenderTargetList(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card");
            b.AddAttribute(2, "style", "padding:0;");
            b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Kayıtlı Hedefler</h3></div>");
            if (_targets.Count == 0)
            {
                b.AddMarkupContent(4, "<div style=\"text-align:center; padding:20px; color:var(--text-muted);\">Kayıtlı hedef yok.</div>");
            }
            else
            {
                b.OpenElement(5, "table");
                b.AddAttribute(6, "class", "data-table");
                b.AddMarkupContent(7, "<thead><tr><th>Adres</th><th>Yöntem</th><th>Otomatik</th><th>Periyot</th><th>Son Tarama</th><th>Sonuç</th><th style=\"width:170px;\"></th></tr></thead>");
                b.OpenElement(8, "tbody");
                foreach (var t in _targets)
                {
                    b.OpenElement(9, "tr");
                    Cell(b, 10, "font-weight:500;", t.Source);
                    BadgeCell(b, 11, "badge-secondary", MethodText(t.Method));
                    Cell(b, 12, null, t.IsEnabled ? "Evet" : "Hayır");
                    Cell(b, 13, null, t.IntervalHours + " sa");
                    // ToLocalTime uses the time zone of the machine running the component, which
                    // in server mode is the server. The format is day.month hour:minute with no
                    // year, and never-scanned targets show a dash.
                    Cell(b, 14, "font-size:.78rem;", t.LastScanAt.HasValue ? t.LastScanAt.Value.ToLocalTime().ToString("dd.MM HH:mm") : "—");
                    Cell(b, 15, "font-size:.78rem; color:var(--text-muted);", t.LastResult);

                    b.OpenElement(16, "td");
                    b.AddAttribute(17, "style", "display:flex; gap:4px;");
                    b.OpenElement(18, "button");
                    b.AddAttribute(19, "class", "btn btn-primary btn-sm");
                    b.AddAttribute(20, "style", "font-size:.7rem; padding:2px 8px;");
                    b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanTarget(t.Id)));
                    // Only the row being scanned is disabled, so another row's scan can start
                    // meanwhile and overwrite _scanningId.
                    b.AddAttribute(22, "disabled", _scanningId == t.Id);
                    b.AddContent(23, _scanningId == t.Id ? "..." : "Tara");
                    b.CloseElement();
                    b.OpenElement(24, "button");
                    b.AddAttribute(25, "class", "btn btn-secondary btn-sm");
                    b.AddAttribute(26, "style", "font-size:.7rem; padding:2px 8px;");
                    b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditTarget(t); }));
                    b.AddContent(28, "Düzenle");
                    b.CloseElement();
                    b.OpenElement(29, "button");
                    b.AddAttribute(30, "class", "btn btn-danger btn-sm");
                    b.AddAttribute(31, "style", "font-size:.7rem; padding:2px 8px;");
                    b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTarget(t.Id)));
                    b.AddContent(33, "Sil");
                    b.CloseElement();
                    b.CloseElement();

                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        /// <summary>
        /// Labelled text input shared by both forms. The region lets its inner sequence numbers
        /// repeat across calls, and the binder passes the new string to the setter on change.
        /// </summary>
        private void Field(RenderTreeBuilder b, int seq, string label, string type, string width, string? placeholder, string value, Action<string> set)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "style", "display:flex; flex-direction:column; gap:3px;");
            b.OpenElement(2, "label");
            b.AddAttribute(3, "style", "font-size:.72rem; color:var(--text-muted);");
            b.AddContent(4, label);
            b.CloseElement();
            b.OpenElement(5, "input");
            b.AddAttribute(6, "type", type);
            b.AddAttribute(7, "class", "form-input");
            b.AddAttribute(8, "style", $"width:{width}; font-size:.82rem; padding:5px 8px;");
            // Skipping the attribute when null leaves the input without a placeholder instead of
            // an empty one.
            if (placeholder != null) b.AddAttribute(9, "placeholder", placeholder);
            b.AddAttribute(10, "value", BindConverter.FormatValue(value));
            b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Tab button whose "active" class comes from comparing its key to _tab; the click handler
        /// is supplied by the caller.
        /// </summary>
        private void Tab(RenderTreeBuilder b, int seq, string key, string text, int count, EventCallback<MouseEventArgs> onClick)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "button");
            b.AddAttribute(1, "class", "me-tab " + (_tab == key ? "active" : ""));
            b.AddAttribute(2, "onclick", onClick);
            b.AddContent(3, $"{text} ({count})");
            b.CloseElement();
            b.CloseRegion();
        }

        private static void Option(RenderTreeBuilder b, int seq, string value, string text)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "option");
            b.AddAttribute(1, "value", value);
            b.AddContent(2, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// A null text renders an empty cell, and a null style omits the attribute.
        /// </summary>
        private static void Cell(RenderTreeBuilder b, int seq, string? style, string? text)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "td");
            if (style != null) b.AddAttribute(1, "style", style);
            b.AddContent(2, text);
            b.CloseElement();
            b.CloseRegion();
        }

        private static void BadgeCell(RenderTreeBuilder b, int seq, string badgeClass, string? text)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "td");
            b.OpenElement(1, "span");
            b.AddAttribute(2, "class", "badge " + badgeClass);
            b.AddAttribute(3, "style", "font-size:.68rem;");
            b.AddContent(4, text);
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Null or empty becomes an em dash so blank table cells stay visibly empty.
        /// </summary>
        private static string OrDash(string? s) => string.IsNullOrEmpty(s) ? "—" : s;

        /// <summary>
        /// Maps the three known vSphere power states to display text; any other value, including an
        /// empty string, passes through unchanged.
        /// </summary>
        private static string PowerText(string s) => s switch
        {
            "POWERED_ON" => "Açık",
            "POWERED_OFF" => "Kapalı",
            "SUSPENDED" => "Askıda",
            _ => s
        };

        /// <summary>
        /// Anything other than "snmp" or "soap" displays as REST, including "rest" itself and any
        /// unknown value.
        /// </summary>
        private static string MethodText(string method) => method switch
        {
            "snmp" => "SNMP",
            "soap" => "SOAP",
            _ => "REST"
        };

        /// <summary>
        /// Loads VMs and hosts for every viewer; targets load only for managers, which is why the
        /// targets tab count is 0 for others.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
            if (Auth.HasPermission("vmware.manage"))
                await LoadTargets();
        }

        /// <summary>
        /// Used both by the tab button and by the query-string handler, so either route switches
        /// the tab and then refreshes the list.
        /// </summary>
        private async Task LoadTargetsTab() { _tab = "targets"; await LoadTargets(); }

        /// <summary>
        /// A null JSON body becomes an empty list. Any failure is swallowed and the previous list
        /// kept, and the page re-renders either way.
        /// </summary>
        private async Task LoadTargets()
        {
            try
            {
                using var client = ApiClient.Create();
                var list = await client.GetFromJsonAsync<List<TargetDto>>("api/Vmware/targets", _json);
                _targets = list ?? new();
            }
            catch { }
            StateHasChanged();
        }

        /// <summary>
        /// Copies fields into a new object so form edits don't alter the listed row until saved;
        /// the password, last-scan time and last result are left at their defaults.
        /// </summary>
        private void EditTarget(TargetDto t) { _editTarget = new() { Id = t.Id, Source = t.Source, Method = t.Method, Username = t.Username, SnmpCommunity = t.SnmpCommunity, IsEnabled = t.IsEnabled, IntervalHours = t.IntervalHours }; }
        private void ResetTargetForm() { _editTarget = new(); }

        /// <summary>
        /// A blank address returns without a message. On success the form resets and the list
        /// reloads; on failure the typed values stay for another attempt.
        /// </summary>
        private async Task SaveTarget()
        {
            if (string.IsNullOrWhiteSpace(_editTarget.Source)) return;
            try
            {
                using var client = ApiClient.Create();
                // The whole buffer is posted, including Id, so the same request serves create and
                // update.
                var resp = await client.PostAsJsonAsync("api/Vmware/targets", _editTarget);
                await ShowStatus(resp.IsSuccessStatusCode ? "Kaydedildi." : "Kaydedilemedi.", !resp.IsSuccessStatusCode);
                if (resp.IsSuccessStatusCode) { ResetTargetForm(); await LoadTargets(); }
            }
            catch { await ShowStatus("Bağlantı hatası.", true); }
        }

        /// <summary>
        /// Asks for confirmation first, and a declined dialog does nothing. A non-null
        /// ApiYanit.HataMesaji result is shown as the error and stops before the reload.
        /// </summary>
        private async Task DeleteTarget(int id)
        {
            var onay = await Services.SilmeOnayi.SorAsync(JS, "Hedef silinsin mi?", null, "Evet, sil");
            if (!onay) return;
            try
            {
                using var client = ApiClient.Create();
                var resp = await client.DeleteAsync($"api/Vmware/targets/{id}");
                var hata = await Services.ApiYanit.HataMesaji(resp);
                if (hata != null) { await ShowStatus(hata, true); return; }
                await ShowStatus("Hedef silindi.", false);
                await LoadTargets();
            }
            catch (Exception ex) { await ShowStatus("Silinemedi: " + HataCevirici.Turkce(ex), true); }
        }

        /// <summary>
        /// Marks the row as scanning and renders at once so its button shows progress before the
        /// request is awaited.
        /// </summary>
        private async Task ScanTarget(int id)
        {
            _scanningId = id;
            StateHasChanged();
            try
            {
                using var client = ApiClient.Create();
                var resp = await client.PostAsync($"api/Vmware/targets/{id}/scan", null);
                var hata = await Services.ApiYanit.HataMesaji(resp);
                // This early return skips the trailing reset, so it clears _scanningId and
                // re-renders itself.
                if (hata != null) { await ShowStatus(hata, true); _scanningId = 0; StateHasChanged(); return; }
                var raw = await resp.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ScanResult>(raw, _json);
                // A missing result or a false Ok is shown as an error; a null message falls back
                // to a default text.
                await ShowStatus(result?.Message ?? "Tamam.", !(result?.Ok ?? false));
                // Reloads VMs and hosts for the new inventory, then the targets so their last-scan
                // time and result update.
                await LoadAsync();
                await LoadTargets();
            }
            catch (Exception ex) { await ShowStatus("Tarama başlatılamadı: " + HataCevirici.Turkce(ex), true); }
            // Runs after success and after a caught exception, releasing the row's button in both
            // cases.
            _scanningId = 0; StateHasChanged();
        }

        /// <summary>
        /// Both requests share one client. If the VM request throws, hosts are not fetched and both
        /// lists keep their old values; if only the host request fails, the new VMs stay.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                using var client = ApiClient.Create();
                var vms = await client.GetFromJsonAsync<List<VmDto>>("api/Vmware/vms", _json);
                _vms = vms ?? new();
                var hosts = await client.GetFromJsonAsync<List<HostDto>>("api/Vmware/hosts", _json);
                _hosts = hosts ?? new();
            }
            catch { }
            StateHasChanged();
        }

        /// <summary>
        /// Requires an address and a username and silently ignores the click otherwise; an empty
        /// password is still sent.
        /// </summary>
        private async Task Scan()
        {
            if (string.IsNullOrWhiteSpace(_source) || string.IsNullOrWhiteSpace(_username)) return;
            _scanning = true;
            StateHasChanged();
            try
            {
                using var client = ApiClient.Create();
                // The anonymous object's property names form the JSON body field names.
                var resp = await client.PostAsJsonAsync("api/Vmware/scan", new { source = _source, username = _username, password = _password });
                var hata = await Services.ApiYanit.HataMesaji(resp);
                // Same early-exit pattern as ScanTarget: the scanning flag must be cleared here
                // because return bypasses the final reset.
                if (hata != null) { await ShowStatus(hata, true); _scanning = false; StateHasChanged(); return; }
                var raw = await resp.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ScanResult>(raw, _json);
                await ShowStatus(result?.Message ?? "Tamamlandı.", !(result?.Ok ?? false));
                await LoadAsync();
            }
            catch (Exception ex) { await ShowStatus("Tarama yapılamadı: " + HataCevirici.Turkce(ex), true); }
            _scanning = false;
            StateHasChanged();
        }

        /// <summary>
        /// Completes synchronously; callers await it only for a uniform call shape.
        /// </summary>
        private Task ShowStatus(string msg, bool err)
        {
            _statusMessage = msg;
            _statusIsError = err;
            StateHasChanged();
            // Only success messages auto-clear, and errors stay until the next message replaces
            // them.
            if (!err)
            {
                // Runs off the render context after 5000 ms, so InvokeAsync is needed before
                // touching component state or calling StateHasChanged.
                _ = Task.Delay(5000).ContinueWith(_ => InvokeAsync(() =>
                {
                    // If another message arrived in the meantime, for example an error two seconds
                    // later, the check fails and the newer banner is left in place.
                    if (_statusMessage == msg && !_statusIsError)
                    {
                        _statusMessage = null;
                        StateHasChanged();
                    }
                }));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Read-only VM row deserialized from the API with the shared case-insensitive options;
        /// string defaults avoid nulls in display code when a field is absent.
        /// </summary>
        private sealed class VmDto
        {
            public string Name { get; set; } = "";
            public string HostName { get; set; } = "";
            public string PowerState { get; set; } = "";
            public string GuestOs { get; set; } = "";
            public string IpAddress { get; set; } = "";
            public int CpuCount { get; set; }
            public long MemoryMB { get; set; }
            public string ToolsStatus { get; set; } = "";
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Host row for the hosts table; ConnectionState drives the badge colour and Source names
        /// the vCenter or ESXi it came from.
        /// </summary>
        private sealed class HostDto
        {
            public string Name { get; set; } = "";
            public string ConnectionState { get; set; } = "";
            public string PowerState { get; set; } = "";
            public int VmCount { get; set; }
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Response body of both scan endpoints; only Ok and Message are read on this page.
        /// </summary>
        private sealed class ScanResult
        {
            public bool Ok { get; set; }
            public int Hosts { get; set; }
            public int Vms { get; set; }
            public string Message { get; set; } = "";
        }

        /// <summary>
        /// Used both to read the target list and as the editor buffer posted back. Its defaults
        /// (SOAP, community "public", enabled, every 12 hours) are what a new target form starts
        /// with.
        /// </summary>
        private sealed class TargetDto
        {
            public int Id { get; set; }
            public string Source { get; set; } = "";
            public string Method { get; set; } = "soap";
            public string Username { get; set; } = "";
            public string Password { get; set; } = "";
            public string SnmpCommunity { get; set; } = "public";
            public bool IsEnabled { get; set; } = true;
            public int IntervalHours { get; set; } = 12;
            public DateTimeOffset? LastScanAt { get; set; }
            public string LastResult { get; set; } = "";
        }

        /// <summary>
        /// Nested so the class-level attribute can select the server-interactive render mode.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
