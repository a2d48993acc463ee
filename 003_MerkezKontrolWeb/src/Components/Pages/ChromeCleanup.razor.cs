/*
 * Lets a user with the "maintenance.chrome" permission pick agent machines and Chrome data
 * categories, then sends one clean command per agent through the hub service and shows each reply.
 * On init the page subscribes to the hub's result event and loads the agent list over HTTP, and
 * that list feeds the picker items, the domain list and the facility list. StartCleanup marks a
 * run as active and sends the commands one by one. HandleResult records replies on the renderer's
 * context and ends the run once replies cover the selection; a 30 second timer also ends it. The
 * markup is built directly with RenderTreeBuilder.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

[Route("/chrome-cleanup")]
public class ChromeCleanup : ComponentBase, IDisposable
{
    /// <summary>
    /// Services come from dependency injection: the hub carries commands and result events, Auth
    /// gates the page and ApiClient builds the HttpClient used to load agents.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private HubConnectionService Hub { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    // Agent listesi
    private List<AgentDto> _agents = new();
    /// <summary>
    /// Agent ids chosen in the picker. OnPickerConfirm replaces the whole set, and its Count drives
    /// both the start button's disabled state and the "waiting" figure.
    /// </summary>
    private HashSet<string> _selectedAgents = new();
    /// <summary>
    /// Replies per agent id, cleared at the start of each run. A second reply for the same agent
    /// overwrites the first rather than adding a row.
    /// </summary>
    private Dictionary<string, (bool success, string message)> _results = new();
    /// <summary>
    /// The picker component is rendered only while this is true; the select button sets it, and
    /// confirm or cancel clears it.
    /// </summary>
    private bool _showAgentPicker;
    /// <summary>
    /// Both lists are rebuilt from _agents by BuildPickerItems after each successful load.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<string> _domains = new();

    // Temizlik hedefleri
    private bool _selHistory = true;
    /// <summary>
    /// History, cookies and cache start checked; the other four categories start unchecked.
    /// </summary>
    private bool _selCookies = true;
    private bool _selCache = true;
    private bool _selSiteSettings;
    private bool _selAutofill;
    private bool _selPasswords;
    private bool _selSessions;

    /// <summary>
    /// Set by StartCleanup and cleared either when replies cover the selection or by the 30 second
    /// timer; while true the start button is disabled and shows a spinner.
    /// </summary>
    private bool _running;
    /// <summary>
    /// With every box unchecked this is false, so the start button stays disabled even when
    /// machines are selected.
    /// </summary>
    private bool HasAnyTarget => _selHistory || _selCookies || _selCache || _selSiteSettings || _selAutofill || _selPasswords || _selSessions;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Chrome Temizlik - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without the permission only the title and a message are rendered. OnInitializedAsync
        // makes the same check, so the hub subscription and agent load are skipped too.
        if (!Auth.HasPermission("maintenance.chrome"))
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
        builder.AddMarkupContent(10, "\n            Chrome Temizlik\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
            note.AddMarkupContent(13, "\n                Seçtiğiniz bilgisayarlarda Google Chrome verilerini temizler: tarama geçmişi, çerezler, önbellek,\n                site ayarları, otomatik doldurma.<br>\n                Chrome açıksa kapatılır ve temizlikten sonra yeniden açılmaz; kullanıcı açık sekmelerini kaybedebilir.\n                Çerezler silinince kullanıcıların web sitelerinde yeniden oturum açması gerekir.\n            ")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "display:flex; gap:20px; flex-wrap:wrap;");

        // Hedef seçimi
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card");
        builder.AddAttribute(19, "style", "flex:0 0 340px;");
        builder.AddMarkupContent(20, "<h3 style=\"margin:0 0 16px; font-size:1rem; font-weight:600;\">Temizlenecek Veriler</h3>\n\n        ");
        // Each checkbox gets its current value and a setter lambda. The helper consumes nine
        // sequence numbers, so the blocks start at 21, 30, 39 … 75.
        AddTargetCheckbox(builder, 21, _selHistory, v => _selHistory = v,
            "<div><div style=\"font-weight:500;\">Tarama geçmişi</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Ziyaret edilen siteler, indirme geçmişi</div></div>");
        AddTargetCheckbox(builder, 30, _selCookies, v => _selCookies = v,
            "<div><div style=\"font-weight:500;\">Çerezler ve site verileri</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Oturumlar kapanır, sitelerden çıkış yapılır</div></div>");
        AddTargetCheckbox(builder, 39, _selCache, v => _selCache = v,
            "<div><div style=\"font-weight:500;\">Önbellek (Cache)</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Önbelleğe alınan resimler ve dosyalar</div></div>");
        AddTargetCheckbox(builder, 48, _selSiteSettings, v => _selSiteSettings = v,
            "<div><div style=\"font-weight:500;\">Site ayarları</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Site izinleri, güvenlik verileri</div></div>");
        AddTargetCheckbox(builder, 57, _selAutofill, v => _selAutofill = v,
            "<div><div style=\"font-weight:500;\">Otomatik doldurma verileri</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Form verileri, adresler</div></div>");
        AddTargetCheckbox(builder, 66, _selPasswords, v => _selPasswords = v,
            "<div><div style=\"font-weight:500;\">Kayıtlı şifreler</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Chrome'a kaydedilmiş parolalar</div></div>");
        AddTargetCheckbox(builder, 75, _selSessions, v => _selSessions = v,
            "<div><div style=\"font-weight:500;\">Oturum verileri</div>\n                <div style=\"font-size:.78rem; color:var(--text-secondary);\">Açık sekmeler, son oturum bilgisi</div></div>");
        // Sequence 84 follows the last checkbox block, which uses 75 through 83.
        builder.AddMarkupContent(84, "<div style=\"margin-top:16px; padding-top:12px; border-top:1px solid var(--border-color); font-size:.8rem; color:var(--text-secondary);\"><svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:4px;\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"12\" y1=\"8\" x2=\"12\" y2=\"12\"></line><line x1=\"12\" y1=\"16\" x2=\"12.01\" y2=\"16\"></line></svg>\n            Chrome açıksa otomatik kapatılır, temizlik sonrası yeniden açılmaz.\n        </div>");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n\n    \n    ");

        // İşlem ve sonuçlar
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "style", "flex:1; min-width:400px;");
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "card");
        builder.AddAttribute(90, "style", "margin-bottom:16px;");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "style", "display:flex; gap:12px; align-items:center; flex-wrap:wrap;");

        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "btn btn-secondary");
        // Only the flag is set here; Blazor re-renders after the event callback, and that render
        // opens the picker.
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAgentPicker = true; }));
        builder.AddMarkupContent(96, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:4px;\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n                    Bilgisayar Seç (");
        builder.AddContent(97, _selectedAgents.Count);
        builder.AddContent(98, " / ");
        builder.AddContent(99, _agents.Count);
        builder.AddMarkupContent(100, ")\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n\n                ");

        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "btn btn-primary");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCleanup));
        // Disabled while a run is active, when no machine is selected, or when no category is
        // checked. For example, 4 machines selected but all boxes cleared keeps it disabled.
        builder.AddAttribute(105, "disabled", _running || _selectedAgents.Count == 0 || !HasAnyTarget);
        if (_running)
        {
            builder.AddMarkupContent(106, "<span class=\"spinner\" style=\"width:14px; height:14px; border-width:2px; margin-right:6px;\"></span>");
        }
        builder.AddMarkupContent(107, "                    Temizliği Başlat\n                ");
        builder.CloseElement();

        // The summary appears only once at least one reply, or send failure, is recorded.
        if (_results.Count > 0)
        {
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "style", "font-size:.82rem; color:var(--text-secondary);");
            builder.AddContent(110, _results.Count(r => r.Value.success));
            builder.AddMarkupContent(111, " başarılı / ");
            builder.AddContent(112, _results.Count(r => !r.Value.success));
            builder.AddContent(113, " hata / ");
            // Waiting is selected minus recorded. With 5 selected and 3 results it shows 2.
            builder.AddContent(114, _selectedAgents.Count - _results.Count);
            builder.AddMarkupContent(115, " bekliyor\n                    ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_results.Count > 0)
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "card");
            builder.AddMarkupContent(118, "<h3 style=\"margin:0 0 12px; font-size:.95rem; font-weight:600;\">Sonuçlar</h3>\n                ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "style", "max-height:500px; overflow-y:auto;");
            builder.OpenElement(121, "table");
            builder.AddAttribute(122, "style", "width:100%; border-collapse:collapse; font-size:.82rem;");
            builder.AddMarkupContent(123, "<thead><tr style=\"text-align:left; border-bottom:1px solid var(--border-color);\"><th style=\"padding:6px 8px;\">Bilgisayar</th>\n                                <th style=\"padding:6px 8px;\">Durum</th>\n                                <th style=\"padding:6px 8px;\">Mesaj</th></tr></thead>\n                        ");
            builder.OpenElement(124, "tbody");
            // Rows are sorted by agent id, not by the machine name shown in the first column.
            foreach (var result in _results.OrderBy(x => x.Key))
            {
                builder.OpenElement(125, "tr");
                builder.AddAttribute(126, "style", "border-bottom:1px solid var(--border-color-light, rgba(128,128,128,.15));");
                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "padding:5px 8px; font-weight:500;");
                // Falls back to the raw agent id when the agent is not in the loaded list.
                builder.AddContent(129, GetMachineName(result.Key));
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n                                    ");
                builder.OpenElement(131, "td");
                builder.AddAttribute(132, "style", "padding:5px 8px;");
                if (result.Value.success)
                    builder.AddMarkupContent(133, "<span style=\"color:var(--success-text); font-weight:500;\">Başarılı</span>");
                else
                    builder.AddMarkupContent(134, "<span style=\"color:var(--danger-text); font-weight:500;\">Hata</span>");
                builder.CloseElement();
                builder.AddMarkupContent(135, "\n                                    ");
                builder.OpenElement(136, "td");
                builder.AddAttribute(137, "style", "padding:5px 8px; color:var(--text-secondary);");
                builder.AddContent(138, result.Value.message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The picker receives the current selection as PreSelected. Confirm replaces the selection
        // through OnPickerConfirm, while cancel only hides it and keeps the old selection.
        if (_showAgentPicker)
        {
            builder.OpenComponent<ComputerPicker>(139);
            builder.AddComponentParameter(140, "Title", "Bilgisayar Seç");
            builder.AddComponentParameter(141, "Items", _pickerItems);
            builder.AddComponentParameter(142, "Domains", _domains);
            builder.AddComponentParameter(143, "PreSelected", _selectedAgents);
            builder.AddComponentParameter(144, "ShowStatusFilter", true);
            // The highest agent version, presumably so the picker can compare each machine's
            // version against it.
            builder.AddComponentParameter(145, "CurrentVersion", CurrentVersion);
            builder.AddComponentParameter(146, "Tesisler", PickerTesisler());
            builder.AddComponentParameter(147, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, OnPickerConfirm));
            builder.AddComponentParameter(148, "OnCancel", EventCallback.Factory.Create(this, () => { _showAgentPicker = false; }));
            builder.CloseComponent();
        }

        // Styles the chrome-check class that AddTargetCheckbox puts on each label.
        builder.AddMarkupContent(149, "<style>\n    .chrome-check {\n        display: flex;\n        align-items: flex-start;\n        gap: 10px;\n        padding: 10px 12px;\n        border-radius: var(--radius-sm);\n        cursor: pointer;\n        transition: background .15s;\n    }\n    .chrome-check:hover {\n        background: var(--bg-secondary);\n    }\n    .chrome-check input[type=\"checkbox\"] {\n        margin-top: 3px;\n        width: 16px;\n        height: 16px;\n        cursor: pointer;\n    }\n</style>");
    }

    /// <summary>
    /// Emits a label wrapping a two-way bound checkbox, using sequence numbers seq through seq+8.
    /// Callers must space their starting numbers at least nine apart so no two elements share a
    /// number.
    /// </summary>
    private void AddTargetCheckbox(RenderTreeBuilder builder, int seq, bool value, Action<bool> setter, string labelMarkup)
    {
        builder.OpenElement(seq, "label");
        builder.AddAttribute(seq + 1, "class", "chrome-check");
        builder.OpenElement(seq + 2, "input");
        builder.AddAttribute(seq + 3, "type", "checkbox");
        // FormatValue and CreateBinder pair the way @bind does: the binder converts the change
        // event value to bool and passes it to setter.
        builder.AddAttribute(seq + 4, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(seq + 5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        // Marks "checked" as changed by the browser itself, so the renderer keeps the attribute in
        // step after user clicks.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(seq + 6, "\n            ");
        builder.AddMarkupContent(seq + 7, labelMarkup);
        builder.CloseElement();
        builder.AddMarkupContent(seq + 8, "\n\n        ");
    }

    /// <summary>
    /// Runs once per page instance. Because Dispose removes the handler, removing it without a
    /// prior subscription is harmless for a C# event.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("maintenance.chrome")) return;
        Hub.OnCleanChromeResult += HandleResult;
        await LoadAgents();
    }

    /// <summary>
    /// Any exception while fetching or parsing is swallowed. In that case _agents and the picker
    /// data keep their previous contents, which are empty on first load, so the page shows 0
    /// machines.
    /// </summary>
    private async Task LoadAgents()
    {
        try
        {
            var http = ApiClient.Create();
            var agents = await http.GetFromJsonAsync<List<AgentDto>>("api/Agents");
            // A null JSON body becomes an empty list instead of null.
            _agents = agents ?? new();
            BuildPickerItems();
        }
        catch { }
    }

    private void BuildPickerItems()
    {
        // Domains are distinct, sorted, and skip null or empty names. The trailing ! only silences
        // the nullable warning on the resulting list.
        _domains = _agents.Select(a => a.DomainName).Where(d => !string.IsNullOrEmpty(d)).Distinct().OrderBy(d => d).ToList()!;
        // One picker item per agent. Status 0 gives IsOnline false and the danger badge; any other
        // value is treated as online with the success badge.
        _pickerItems = _agents.Select(a => new ComputerPicker.PickerItem
        {
            Facility = a.TesisAdi ?? "",
            Id = a.AgentId,
            Name = a.MachineName,
            Subtitle = a.IpAddress,
            Group = a.DomainName ?? "",
            HasAgent = true,
            IsOnline = a.Status != 0,
            IsAgentOnline = a.Status != 0,
            Version = a.AgentVersion,
            Badge = a.Status != 0 ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI",
            BadgeClass = a.Status != 0 ? "badge-success" : "badge-danger",
        }).ToList();
    }

    /// <summary>
    /// Keeps the picker's set instance as the new selection and closes the picker.
    /// </summary>
    private void OnPickerConfirm(HashSet<string> selected)
    {
        _selectedAgents = selected;
        _showAgentPicker = false;
    }

    /// <summary>
    /// Maps each checked box to its command key in a fixed order. With the defaults the result is
    /// ["history", "cookies", "cache"].
    /// </summary>
    private List<string> BuildTargets()
    {
        var t = new List<string>();
        if (_selHistory) t.Add("history");
        if (_selCookies) t.Add("cookies");
        if (_selCache) t.Add("cache");
        if (_selSiteSettings) t.Add("site_settings");
        if (_selAutofill) t.Add("autofill");
        if (_selPasswords) t.Add("passwords");
        if (_selSessions) t.Add("sessions");
        return t;
    }

    /// <summary>
    /// The first render happens before any await so the spinner and cleared results show at once.
    /// Commands are sent one after another, each awaited. ToList snapshots the selection so that a
    /// selection change during the awaits cannot break the loop.
    /// </summary>
    private async Task StartCleanup()
    {
        _running = true;
        _results.Clear();
        StateHasChanged();

        var targets = BuildTargets();
        foreach (var agentId in _selectedAgents.ToList())
        {
            // A failed send records an error row for that agent and continues with the next agent.
            // The other agents still get their commands.
            try { await Hub.CleanChrome(agentId, targets); }
            catch { await InvokeAsync(() => { _results[agentId] = (false, "Komut gönderilemedi"); StateHasChanged(); }); }
        }

        // 30 saniye timeout
        _ = Task.Delay(30000).ContinueWith(_ =>
        {
            _running = false;
            InvokeAsync(StateHasChanged);
        });
    }

    /// <summary>
    /// The hub raises this event outside the component's context, so all state changes go through
    /// InvokeAsync. For example, with 3 agents selected, the third distinct reply brings Count to 3
    /// and ends the run.
    /// </summary>
    private void HandleResult(string agentId, bool success, string message)
    {
        InvokeAsync(() =>
        {
            _results[agentId] = (success, message);
            if (_results.Count >= _selectedAgents.Count) _running = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Picks the maximum by default string comparison, not numeric version order, so "9.0" sorts
    /// above "10.0". With no agents loaded, it yields an empty string.
    /// </summary>
    private string CurrentVersion => _agents.MaxBy(a => a.AgentVersion)?.AgentVersion ?? "";
    private string GetMachineName(string agentId) => _agents.FirstOrDefault(a => a.AgentId == agentId)?.MachineName ?? agentId;
    /// <summary>
    /// Facility names are deduplicated ignoring case and sorted with the current culture's rules;
    /// empty names are dropped.
    /// </summary>
    private List<string> PickerTesisler() => _pickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Removes the hub handler so the hub no longer calls into this component after the page is
    /// gone.
    /// </summary>
    public void Dispose()
    {
        Hub.OnCleanChromeResult -= HandleResult;
    }

    /// <summary>
    /// Shape of each item returned by api/Agents; string properties default to empty when absent
    /// from the JSON.
    /// </summary>
    private record AgentDto
    {
        public string TesisAdi { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string? IpAddress { get; set; } = "";
        public string? DomainName { get; set; } = "";
        public string? AgentVersion { get; set; } = "";
        /// <summary>
        /// Compared only against 0: 0 is shown as offline and any other value as online.
        /// </summary>
        public int Status { get; set; }
    }
}
