/*
 * Renders a page for defining scheduled commands, listing the existing ones and showing each one's
 * run logs, backed by HTTP calls made through ServerApiClient. After the first render, three
 * loaders fetch agents, tasks and the tesis list one after another; each replaces a private list
 * and re-renders. The form inputs are bound to private fields, and targets come from two places:
 * the ComputerPicker dialog fills _selectedAgents with agent ids, and the tesis toggle buttons
 * fill _secilenTesisler with numeric ids. CreateTask merges both into one comma-separated string.
 * Create, toggle and delete each call the API and then reload the task list, while the log panel
 * is opened and closed through _showLogTaskId.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The page answers at this path, and the nested attribute below gives it interactive server
/// rendering, so click and change handlers run on the server.
/// </summary>
[Route("/scheduled-tasks")]
[ScheduledTasks.InteractiveServerRenderMode]
public class ScheduledTasks : ComponentBase
{
    /// <summary>
    /// Filled by LoadAgents and sorted by machine name; it is used both to build picker items and
    /// to look up names and online dots for the selected-agent chips.
    /// </summary>
    private List<AgentInfo> _agents = new();
    /// <summary>
    /// Agent ids chosen in the picker. OnPickerConfirm replaces the whole set, and a successful
    /// CreateTask clears it.
    /// </summary>
    private HashSet<string> _selectedAgents = new();
    /// <summary>
    /// Rows of the task table, replaced wholesale by every LoadTasks call.
    /// </summary>
    private List<TaskDto> _tasks = new();
    /// <summary>
    /// Log entries for the task whose id is in _showLogTaskId; closing the panel hides them but
    /// does not clear this list.
    /// </summary>
    private List<LogDto> _taskLogs = new();
    /// <summary>
    /// Any value above zero shows the log panel; the Kapat button sets it back to 0 to hide it.
    /// </summary>
    private int _showLogTaskId;
    private string _newName = "";
    private string _newCommand = "";
    /// <summary>
    /// Starts as "cmd" and _newSchedule starts as "once", so both selects show their first option.
    /// Neither is reset after a task is created.
    /// </summary>
    private string _newCmdType = "cmd";
    private string _newSchedule = "once";
    /// <summary>
    /// Evaluated once when the component is constructed, as a Local-kind time one hour ahead;
    /// CreateTask converts it to UTC before sending.
    /// </summary>
    private DateTime _newScheduleAt = DateTime.Now.AddHours(1);
    /// <summary>
    /// When true, the ComputerPicker dialog is rendered at the end of the page.
    /// </summary>
    private bool _showAgentPicker;
    /// <summary>
    /// Built from _agents by BuildPickerItems, so the list only changes when agents load
    /// successfully.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    /// <summary>
    /// Distinct, non-empty domain names of the loaded agents, sorted, passed to the picker as its
    /// Domains.
    /// </summary>
    private List<string> _pickerDomains = new();

    /// <summary>
    /// Tesis list from "api/Facility"; when it is empty, the tesis buttons are not rendered at all.
    /// </summary>
    private List<TesisDto> _tesisler = new();
    /// <summary>
    /// Ids of tesis entries chosen as whole targets. Each one becomes a "tesis:N" token in the
    /// target string built by CreateTask.
    /// </summary>
    private readonly HashSet<int> _secilenTesisler = new();

    /// <summary>
    /// Toggles membership of one id. For example, with {2} selected, clicking 5 gives {2,5}, and
    /// clicking 2 again gives {5}.
    /// </summary>
    private void TesisSecimi(int id)
    {
        if (_secilenTesisler.Contains(id))
            _secilenTesisler.Remove(id);
        else
            _secilenTesisler.Add(id);
    }

    /// <summary>
    /// Shape of one item from "api/Facility". Only Id and Name are read, and other JSON properties
    /// are ignored on deserialization.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }
    /// <summary>
    /// Injected services: Bildirim shows errors from the action handlers, Auth provides permission
    /// checks and the current username, and ApiClient.Create() supplies a fresh HttpClient for each
    /// call.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Shape of one item from "api/Agents", deserialized case-insensitively.
    /// </summary>
    private sealed class AgentInfo
    {
        public string TesisAdi { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public int Status { get; set; }
        /// <summary>
        /// Any non-zero Status counts as online, so a status of 2 is treated the same as 1;
        /// BuildPickerItems repeats the same rule.
        /// </summary>
        public bool IsOnline => Status != 0;
        public string IpAddress { get; set; } = "";
        public string OsVersion { get; set; } = "";
        public string DomainName { get; set; } = "";
        public string AgentVersion { get; set; } = "";
    }

    /// <summary>
    /// Shape of one item from "api/ScheduledTask". A null NextRunAt or LastRunAt renders as "-" in
    /// the table.
    /// </summary>
    private sealed class TaskDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string CommandType { get; set; } = "";
        public string ScheduleType { get; set; } = "";
        public DateTime? ScheduledAt { get; set; }
        public DateTime? LastRunAt { get; set; }
        public DateTime? NextRunAt { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// One run result for a task. Status is compared with exactly "OK" (case-sensitive) to pick the
    /// green badge, and any other value shows red.
    /// </summary>
    private sealed class LogDto
    {
        public long Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Output { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Render-mode attribute that makes this component interactive on the server; it is applied to
    /// the class through the ScheduledTasks.InteractiveServerRenderMode attribute above.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Builds the whole page: title, permission gate, creation form, task table, optional log panel
    /// and optional picker dialog. The integer passed to each builder call is a fixed sequence
    /// number that Blazor's diffing uses to match frames across renders, so the same number
    /// repeating inside a loop is expected.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "Zamanlanmış Görevler - ");
            __builder2.AddContent(3, "Talvirio");
        }
        ));
        __builder.CloseComponent();
        // Either permission alone is enough. Without both, only the page title and a message are
        // produced, and the early return skips the rest of the tree.
        if (!Auth.HasPermission("agents.manage") && !Auth.HasPermission("tasks.manage"))
        {
            __builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "me-page-header");
        __builder.OpenElement(7, "div");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "me-page-title");
        __builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><polyline points=\"12 6 12 12 16 14\"></polyline></svg>\n            Zamanlanmış Görevler\n            ");
        __builder.OpenComponent<SayfaNotu>(11);
        __builder.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(13, "\n                Belirlenen zamanda bilgisayarlarda çalışan görevler.<br>\n                Hedef olarak bilgisayar seçebileceğiniz gibi bir ");
            __builder2.AddMarkupContent(14, "<b>tesisin tamamını</b> da seçebilirsiniz; tesis hedefi görev her\n                çalıştığında yeniden çözülür, yani sonradan kurulan bilgisayarlar da dahil olur. Her çalışmanın sonucu ");
            __builder2.AddMarkupContent(15, "<b>Log</b>\'da\n                görünür.\n            ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n\n");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "card");
        __builder.AddAttribute(19, "style", "margin-bottom:16px;");
        __builder.AddMarkupContent(20, "<div class=\"card-header\"><h3 class=\"card-title\">Yeni Görev</h3></div>\n    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "style", "padding:0 16px 16px; display:flex; flex-direction:column; gap:10px;");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "style", "display:flex; gap:10px; flex-wrap:wrap;");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "style", "display:flex; flex-direction:column; gap:3px;");
        __builder.AddMarkupContent(27, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Görev Adı</label>\n                ");
        __builder.OpenElement(28, "input");
        __builder.AddAttribute(29, "type", "text");
        __builder.AddAttribute(30, "class", "form-input");
        __builder.AddAttribute(31, "style", "width:200px; font-size:.82rem; padding:5px 8px;");
        __builder.AddAttribute(32, "placeholder", "Ör: Disk Temizliği");
        __builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newName));
        // Two-way binding: the value attribute reflects _newName, and the onchange binder writes
        // it back. Because it fires on change rather than on every keystroke, the create button's
        // disabled state updates only after the field loses focus.
        __builder.AddAttribute(34, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newName = __value, _newName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n            ");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "style", "display:flex; flex-direction:column; gap:3px;");
        __builder.AddMarkupContent(38, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Komut Türü</label>\n                ");
        __builder.OpenElement(39, "select");
        __builder.AddAttribute(40, "class", "form-input");
        __builder.AddAttribute(41, "style", "width:130px; font-size:.82rem; padding:5px 8px;");
        __builder.AddAttribute(42, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newCmdType));
        __builder.AddAttribute(43, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newCmdType = __value, _newCmdType));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(44, "option");
        __builder.AddAttribute(45, "value", "cmd");
        __builder.AddContent(46, "CMD");
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n                    ");
        __builder.OpenElement(48, "option");
        __builder.AddAttribute(49, "value", "powershell");
        __builder.AddContent(50, "PowerShell");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\n            ");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "style", "display:flex; flex-direction:column; gap:3px;");
        __builder.AddMarkupContent(54, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Zamanlama</label>\n                ");
        __builder.OpenElement(55, "select");
        __builder.AddAttribute(56, "class", "form-input");
        __builder.AddAttribute(57, "style", "width:130px; font-size:.82rem; padding:5px 8px;");
        __builder.AddAttribute(58, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newSchedule));
        __builder.AddAttribute(59, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newSchedule = __value, _newSchedule));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(60, "option");
        __builder.AddAttribute(61, "value", "once");
        __builder.AddContent(62, "Tek Seferlik");
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\n                    ");
        __builder.OpenElement(64, "option");
        __builder.AddAttribute(65, "value", "hourly");
        __builder.AddContent(66, "Saatlik");
        __builder.CloseElement();
        __builder.AddMarkupContent(67, "\n                    ");
        __builder.OpenElement(68, "option");
        __builder.AddAttribute(69, "value", "daily");
        __builder.AddContent(70, "Günlük");
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\n                    ");
        __builder.OpenElement(72, "option");
        __builder.AddAttribute(73, "value", "weekly");
        __builder.AddContent(74, "Haftalık");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\n            ");
        __builder.OpenElement(76, "div");
        __builder.AddAttribute(77, "style", "display:flex; flex-direction:column; gap:3px;");
        __builder.AddMarkupContent(78, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Çalışma Zamanı</label>\n                ");
        __builder.OpenElement(79, "input");
        __builder.AddAttribute(80, "type", "datetime-local");
        __builder.AddAttribute(81, "class", "form-input");
        __builder.AddAttribute(82, "style", "width:200px; font-size:.82rem; padding:5px 8px;");
        // The datetime-local input is formatted and parsed with this fixed invariant pattern, so
        // _newScheduleAt round-trips independently of the server culture.
        __builder.AddAttribute(83, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newScheduleAt, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(84, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newScheduleAt = __value, _newScheduleAt, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(85, "\n        ");
        __builder.OpenElement(86, "div");
        __builder.AddAttribute(87, "style", "display:flex; flex-direction:column; gap:3px;");
        __builder.AddMarkupContent(88, "<label style=\"font-size:.72rem; color:var(--text-muted); font-weight:500;\">Komut</label>\n            ");
        __builder.OpenElement(89, "input");
        __builder.AddAttribute(90, "type", "text");
        __builder.AddAttribute(91, "class", "form-input");
        __builder.AddAttribute(92, "style", "font-size:.82rem; padding:5px 8px; font-family:monospace;");
        __builder.AddAttribute(93, "placeholder", "Ör: cleanmgr /d C /sagerun:1");
        __builder.AddAttribute(94, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newCommand));
        __builder.AddAttribute(95, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newCommand = __value, _newCommand));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(96, "\n        ");
        __builder.OpenElement(97, "div");
        __builder.OpenElement(98, "div");
        __builder.AddAttribute(99, "style", "border:1px solid var(--border-color); border-radius:8px; padding:14px;");
        __builder.OpenElement(100, "div");
        __builder.AddAttribute(101, "style", "display:flex; justify-content:space-between; align-items:center;");
        __builder.OpenElement(102, "div");
        __builder.AddMarkupContent(103, "<div style=\"font-weight:600; font-size:.9rem;\">Hedef Bilgisayarlar</div>\n                        ");
        __builder.OpenElement(104, "div");
        __builder.AddAttribute(105, "style", "font-size:.8rem; color:var(--text-secondary); margin-top:2px;");
        // Shows only the count of individually picked agents; selected tesis entries are not
        // included in this number.
        __builder.AddContent(106, _selectedAgents.Count);
        __builder.AddMarkupContent(107, " bilgisayar seçili");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(108, "\n                    ");
        __builder.OpenElement(109, "button");
        __builder.AddAttribute(110, "class", "btn btn-secondary btn-sm");
        // Only sets the flag; the next render then emits the ComputerPicker at the end of the
        // tree.
        __builder.AddAttribute(111, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _showAgentPicker = true));
        __builder.AddMarkupContent(112, "Bilgisayar Seç");
        __builder.CloseElement();
        __builder.CloseElement();
        // The tesis row appears only when the "api/Facility" load returned at least one entry; on
        // a failed load, only individual computers can be chosen.
        if (_tesisler.Count > 0)
        {
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "style", "margin-top:10px; display:flex; gap:8px; align-items:center; flex-wrap:wrap;");
            __builder.AddMarkupContent(115, "<span style=\"font-size:.8rem; color:var(--text-secondary);\">ya da tesisin tümü:</span>");
            foreach (var t in _tesisler)
            {
                // Looked up once per button so that the class and the check mark agree for the
                // same render.
                var secili = _secilenTesisler.Contains(t.Id);
                __builder.OpenElement(116, "button");
                __builder.AddAttribute(117, "class", "btn btn-sm " + (secili ? "btn-primary" : "btn-secondary"));
                __builder.AddAttribute(118, "style", "font-size:.75rem; padding:3px 10px;");
                // Each foreach iteration has its own t, so every button's lambda toggles its own
                // tesis id, not the last one in the loop.
                __builder.AddAttribute(119, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => TesisSecimi(t.Id)));
                __builder.AddContent(120, t.Name);
                __builder.AddContent(121, " ");
                __builder.AddContent(122, secili ? "✓" : "");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The note about later-added computers is shown only while at least one tesis is
            // selected.
            if (_secilenTesisler.Count > 0)
            {
                __builder.AddMarkupContent(123, "<div style=\"font-size:.76rem; color:var(--text-muted); margin-top:6px;\">\n                            Seçili tesislerin bilgisayarları görev her çalıştığında yeniden belirlenir;\n                            o tesise sonradan kurulan bilgisayarlar da kapsama girer.\n                        </div>");
            }
        }
        // One chip per selected agent id, in set enumeration order.
        if (_selectedAgents.Count > 0)
        {
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "style", "display:flex; flex-wrap:wrap; gap:6px; margin-top:10px;");
            foreach (var id in _selectedAgents)
            {
                // An id that is missing from _agents (for example when the agent load failed)
                // gives null, so the chip falls back to the raw id and a grey dot.
                var agent = _agents.FirstOrDefault(a => a.AgentId == id);
                __builder.OpenElement(126, "span");
                __builder.AddAttribute(127, "style", "font-size:.75rem; padding:3px 8px; background:var(--bg-secondary); border:1px solid var(--border-color); border-radius:4px; display:inline-flex; align-items:center; gap:4px;");
                __builder.OpenElement(128, "span");
                // "agent?.IsOnline == true" turns a null agent into false, which selects the grey
                // colour instead of green.
                __builder.AddAttribute(129, "style", "width:6px; height:6px; border-radius:50%; background:" + (agent?.IsOnline == true ? "#22c55e" : "#64748b") + ";");
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\n                                ");
                __builder.AddContent(131, agent?.MachineName ?? id);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(132, "\n        ");
        __builder.OpenElement(133, "button");
        __builder.AddAttribute(134, "class", "btn btn-primary");
        __builder.AddAttribute(135, "style", "align-self:flex-start; padding:6px 24px;");
        // The button is enabled only when both name and command have non-whitespace text and at
        // least one target exists. For example, name "Temizlik" with command "x", no agents and
        // one tesis is enabled, while a name of only spaces keeps it disabled.
        __builder.AddAttribute(136, "disabled", string.IsNullOrWhiteSpace(_newName) || string.IsNullOrWhiteSpace(_newCommand) || (_selectedAgents.Count == 0 && _secilenTesisler.Count == 0));
        // CreateTask runs as an async event callback, and the component re-renders when it
        // completes.
        __builder.AddAttribute(137, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateTask));
        __builder.AddMarkupContent(138, "Görev Oluştur");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(139, "\n\n");
        __builder.OpenElement(140, "div");
        __builder.AddAttribute(141, "class", "card");
        __builder.AddAttribute(142, "style", "padding:0; margin-bottom:16px;");
        __builder.AddMarkupContent(143, "<div class=\"card-header\"><h3 class=\"card-title\">Görevler</h3></div>");
        // Empty when there are no tasks, and also after a failed LoadTasks, because that path also
        // leaves an empty list.
        if (_tasks.Count == 0)
        {
            __builder.AddMarkupContent(144, "<div style=\"text-align:center; padding:30px; color:var(--text-muted);\">Henüz zamanlanmış görev yok.</div>");
        }
        else
        {
            __builder.OpenElement(145, "table");
            __builder.AddAttribute(146, "class", "data-table");
            __builder.AddMarkupContent(147, "<thead><tr><th>Görev</th>\n                    <th>Komut</th>\n                    <th>Zamanlama</th>\n                    <th>Sonraki Çalışma</th>\n                    <th>Son Çalışma</th>\n                    <th style=\"text-align:center;\">Durum</th>\n                    <th style=\"width:140px;\"></th></tr></thead>\n            ");
            __builder.OpenElement(148, "tbody");
            foreach (var t in _tasks)
            {
                __builder.OpenElement(149, "tr");
                __builder.OpenElement(150, "td");
                __builder.AddAttribute(151, "style", "font-weight:500;");
                __builder.AddContent(152, t.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(153, "\n                        ");
                __builder.OpenElement(154, "td");
                __builder.AddAttribute(155, "style", "font-size:.78rem; font-family:monospace; max-width:200px; overflow:hidden; text-overflow:ellipsis;");
                __builder.AddContent(156, t.Command);
                __builder.CloseElement();
                __builder.AddMarkupContent(157, "\n                        ");
                __builder.OpenElement(158, "td");
                __builder.AddAttribute(159, "style", "font-size:.82rem;");
                // Known schedule codes are shown with their labels, and unknown codes are shown
                // verbatim by GetScheduleLabel.
                __builder.AddContent(160, GetScheduleLabel(t.ScheduleType));
                __builder.CloseElement();
                __builder.AddMarkupContent(161, "\n                        ");
                __builder.OpenElement(162, "td");
                __builder.AddAttribute(163, "style", "font-size:.8rem;");
                // ToLocalTime uses the server process's time zone; a value deserialized without an
                // offset has Unspecified kind and is treated as UTC by this call.
                __builder.AddContent(164, t.NextRunAt.HasValue ? t.NextRunAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "-");
                __builder.CloseElement();
                __builder.AddMarkupContent(165, "\n                        ");
                __builder.OpenElement(166, "td");
                __builder.AddAttribute(167, "style", "font-size:.8rem;");
                __builder.AddContent(168, t.LastRunAt.HasValue ? t.LastRunAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "-");
                __builder.CloseElement();
                __builder.AddMarkupContent(169, "\n                        ");
                __builder.OpenElement(170, "td");
                __builder.AddAttribute(171, "style", "text-align:center;");
                __builder.OpenElement(172, "span");
                // Disabled tasks get no success class, and the inline style greys them out
                // instead.
                __builder.AddAttribute(173, "class", "badge " + (t.IsEnabled ? "badge-success" : ""));
                __builder.AddAttribute(174, "style", "font-size:.72rem; " + (t.IsEnabled ? "" : "background:var(--bg-subtle); color:var(--text-muted);"));
                __builder.AddContent(175, t.IsEnabled ? "Aktif" : "Pasif");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(176, "\n                        ");
                __builder.OpenElement(177, "td");
                __builder.OpenElement(178, "div");
                __builder.AddAttribute(179, "style", "display:flex; gap:4px;");
                __builder.OpenElement(180, "button");
                __builder.AddAttribute(181, "class", "btn btn-sm btn-secondary");
                __builder.AddAttribute(182, "style", "font-size:.72rem; padding:2px 8px;");
                // Captures this row's t.Id. After the toggle call, LoadTasks refreshes the row so
                // the badge and button text reflect the new state.
                __builder.AddAttribute(183, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleTask(t.Id)));
                __builder.AddContent(184, t.IsEnabled ? "Durdur" : "Aktifle");
                __builder.CloseElement();
                __builder.AddMarkupContent(185, "\n                                ");
                __builder.OpenElement(186, "button");
                __builder.AddAttribute(187, "class", "btn btn-sm btn-secondary");
                __builder.AddAttribute(188, "style", "font-size:.72rem; padding:2px 8px;");
                // Opens the log panel for this task and fetches its entries.
                __builder.AddAttribute(189, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowLogs(t.Id)));
                __builder.AddContent(190, "Log");
                __builder.CloseElement();
                __builder.AddMarkupContent(191, "\n                                ");
                __builder.OpenElement(192, "button");
                __builder.AddAttribute(193, "class", "btn btn-sm");
                __builder.AddAttribute(194, "style", "font-size:.72rem; padding:2px 8px; background:var(--danger-fill); color:white;");
                // DeleteTask asks for confirmation through JS before any request is sent.
                __builder.AddAttribute(195, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteTask(t.Id)));
                __builder.AddContent(196, "Sil");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        // The log panel is shown only while a task id above zero is set.
        if (_showLogTaskId > 0)
        {
            __builder.OpenElement(197, "div");
            __builder.AddAttribute(198, "class", "card");
            __builder.AddAttribute(199, "style", "padding:0;");
            __builder.OpenElement(200, "div");
            __builder.AddAttribute(201, "class", "card-header");
            __builder.AddAttribute(202, "style", "display:flex; justify-content:space-between;");
            __builder.AddMarkupContent(203, "<h3 class=\"card-title\">Görev Logları</h3>\n        ");
            __builder.OpenElement(204, "button");
            __builder.AddAttribute(205, "class", "btn btn-sm btn-secondary");
            __builder.AddAttribute(206, "style", "font-size:.75rem;");
            // Hides the panel by resetting the id; the loaded entries stay in _taskLogs until the
            // next ShowLogs call.
            __builder.AddAttribute(207, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _showLogTaskId = 0));
            __builder.AddContent(208, "Kapat");
            __builder.CloseElement();
            __builder.CloseElement();
            // An empty list, whether from no runs or from a failed request, shows the same
            // message.
            if (_taskLogs.Count == 0)
            {
                __builder.AddMarkupContent(209, "<div style=\"text-align:center; padding:20px; color:var(--text-muted);\">Log kaydı yok.</div>");
            }
            else
            {
                __builder.OpenElement(210, "div");
                __builder.AddAttribute(211, "style", "overflow:auto; max-height:400px;");
                __builder.OpenElement(212, "table");
                __builder.AddAttribute(213, "class", "data-table");
                __builder.AddMarkupContent(214, "<thead><tr><th>Tarih</th>\n                    <th>Bilgisayar</th>\n                    <th>Durum</th>\n                    <th>Çıktı</th></tr></thead>\n            ");
                __builder.OpenElement(215, "tbody");
                foreach (var l in _taskLogs)
                {
                    __builder.OpenElement(216, "tr");
                    __builder.OpenElement(217, "td");
                    __builder.AddAttribute(218, "style", "font-size:.8rem; white-space:nowrap;");
                    // Same local-time conversion as the task table, so an Unspecified-kind
                    // CreatedAt is treated as UTC.
                    __builder.AddContent(219, l.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(220, "\n                        ");
                    __builder.OpenElement(221, "td");
                    __builder.AddAttribute(222, "style", "font-weight:500;");
                    // Each log row passes both the stored machine name and the agent id to
                    // MakineAdi.
                    __builder.OpenComponent<MakineAdi>(223);
                    __builder.AddComponentParameter(224, "Ad", (object)l.MachineName);
                    __builder.AddComponentParameter(225, "AgentId", (object)l.AgentId);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(226, "\n                        ");
                    __builder.OpenElement(227, "td");
                    __builder.OpenElement(228, "span");
                    __builder.AddAttribute(229, "class", "badge " + (l.Status == "OK" ? "badge-success" : "badge-danger"));
                    __builder.AddAttribute(230, "style", "font-size:.72rem;");
                    __builder.AddContent(231, l.Status);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(232, "\n                        ");
                    __builder.OpenElement(233, "td");
                    __builder.OpenElement(234, "pre");
                    __builder.AddAttribute(235, "style", "font-size:.75rem; margin:0; max-height:80px; overflow:auto; white-space:pre-wrap;");
                    // Output goes into a pre element with wrapping and an 80px scroll limit, so
                    // long command output does not stretch the table.
                    __builder.AddContent(236, l.Output);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // The picker lives only while _showAgentPicker is true; confirm and cancel both set it
        // back to false.
        if (_showAgentPicker)
        {
            __builder.OpenComponent<ComputerPicker>(237);
            __builder.AddComponentParameter(238, "Title", "Hedef Bilgisayarlar");
            __builder.AddComponentParameter(239, "Items", (object)_pickerItems);
            __builder.AddComponentParameter(240, "Domains", (object)_pickerDomains);
            // The current selection is handed to the picker so it opens with those agents already
            // ticked.
            __builder.AddComponentParameter(241, "PreSelected", (object)_selectedAgents);
            __builder.AddComponentParameter(242, "ShowStatusFilter", true);
            // The picker's tesis filter is derived from the agents' TesisAdi values through
            // PickerTesisler, not from the "api/Facility" list used for the tesis buttons.
            __builder.AddComponentParameter(243, "Tesisler", (object)PickerTesisler());
            // The confirmed set replaces _selectedAgents in OnPickerConfirm.
            __builder.AddComponentParameter(244, "OnConfirm", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<HashSet<string>>(this, OnPickerConfirm));
            __builder.AddComponentParameter(245, "OnCancel", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => _showAgentPicker = false));
            __builder.CloseComponent();
        }
    }
    /// <summary>
    /// Data is loaded only after the first render, so that render shows empty lists and the "no
    /// tasks" message. Each loader then calls StateHasChanged, so the page fills in as each request
    /// finishes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The loads run one after another; agents come first so chip names and picker items
            // exist before the tasks and tesis list arrive.
            await LoadAgents();
            await LoadTasks();
            await TesisleriYukle();
        }
    }

    /// <summary>
    /// Loads the tesis list. Any exception, including a null body, leaves an empty list, which
    /// hides the tesis buttons.
    /// </summary>
    private async Task TesisleriYukle()
    {
        try
        {
            // GetFromJsonAsync uses the web JSON defaults, so property names match
            // case-insensitively, and a null body is turned into an empty list.
            _tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? new();
        }
        catch { _tesisler = new(); }
        // Needed because this runs outside an event handler, where Blazor does not re-render on
        // its own.
        StateHasChanged();
    }

    /// <summary>
    /// Fetches the agent list as text and deserializes it case-insensitively. On any exception,
    /// _agents becomes empty but the picker lists keep what they held before, which is initially
    /// empty.
    /// </summary>
    private async Task LoadAgents()
    {
        try
        {
            var json = await ApiClient.Create().GetStringAsync("api/Agents");
            _agents = System.Text.Json.JsonSerializer.Deserialize<List<AgentInfo>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            // OrderBy on strings uses the default comparer, which is culture-sensitive, to sort by
            // machine name.
            _agents = _agents.OrderBy(a => a.MachineName).ToList();
            // The picker data is rebuilt only after a successful load, and it must follow the sort
            // so that picker items come out in name order.
            BuildPickerItems();
        }
        catch { _agents = new(); }
        // Re-renders so the picker data and chip names appear after the async load.
        StateHasChanged();
    }

    /// <summary>
    /// Projects _agents into the picker's item list and distinct domain list, keeping _agents order
    /// for the items.
    /// </summary>
    private void BuildPickerItems()
    {
        // Empty or null domain names are dropped before Distinct, so agents without a domain add
        // no blank entry to the picker's domain list.
        _pickerDomains = _agents
            .Select(a => a.DomainName)
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Each agent becomes one item. Subtitle joins IP address and OS version with a middle dot,
        // so an empty IP leaves the subtitle starting with the separator, and the online flags and
        // badge all follow the same Status != 0 rule.
        _pickerItems = _agents.Select(a => new ComputerPicker.PickerItem
        {
            Facility = a.TesisAdi ?? "",
            Id = a.AgentId,
            Name = a.MachineName,
            Subtitle = a.IpAddress + " · " + a.OsVersion,
            Group = a.DomainName ?? "",
            HasAgent = true,
            IsOnline = a.Status != 0,
            IsAgentOnline = a.Status != 0,
            Version = a.AgentVersion,
            Badge = a.Status != 0 ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI",
            BadgeClass = a.Status != 0 ? "badge-success" : "badge-danger"
        }).ToList();
    }

    /// <summary>
    /// Takes the set passed back by the picker as the new selection and closes the dialog.
    /// </summary>
    private void OnPickerConfirm(HashSet<string> selected)
    {
        _selectedAgents = selected;
        _showAgentPicker = false;
    }

    /// <summary>
    /// Reloads the task table. It is called after the first render and after every create, toggle
    /// and delete.
    /// </summary>
    private async Task LoadTasks()
    {
        try
        {
            // Any failure, whether from the request or from deserializing, leaves an empty table
            // instead of surfacing an error.
            var json = await ApiClient.Create().GetStringAsync("api/ScheduledTask");
            _tasks = System.Text.Json.JsonSerializer.Deserialize<List<TaskDto>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _tasks = new(); }
        StateHasChanged();
    }

    /// <summary>
    /// Builds the request from the form fields and both target sets, posts it, resets part of the
    /// form and reloads the table. When any step throws, the error is shown through Bildirim and
    /// the form keeps its values so it can be submitted again.
    /// </summary>
    private async Task CreateTask()
    {
        try
        {
            // For agents {"A1","B2"} and tesis ids {3,7}, the target string is
            // "A1,B2,tesis:3,tesis:7"; the order follows each HashSet's enumeration, and an empty
            // set contributes no tokens.
            var client = ApiClient.Create();
            // Hedefler: seçili bilgisayarlar + seçili tesisler ("tesis:N").
            var hedefler = string.Join(",", _selectedAgents
                .Concat(_secilenTesisler.Select(t => $"tesis:{t}")));
            // The anonymous object is serialized as JSON with these lowercase property names.
            // ApiYanit.Dogrula receives the pending post task and is awaited before the form is
            // reset.
            await Services.ApiYanit.Dogrula(client.PostAsJsonAsync("api/ScheduledTask", new
            {
                name = _newName,
                command = _newCommand,
                commandType = _newCmdType,
                targetAgents = hedefler,
                scheduleType = _newSchedule,
                scheduledAt = _newScheduleAt.ToUniversalTime(),
                createdBy = Auth.CurrentUser?.Username ?? ""
            }));
            // Name, command and both target sets are cleared, while command type, schedule and
            // time stay as they were for the next task.
            _newName = "";
            _newCommand = "";
            _selectedAgents.Clear();
            _secilenTesisler.Clear();
            // Reloads so the new task appears with the server-computed next run time.
            await LoadTasks();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Sends a bodiless PUT to the task's toggle endpoint and then reloads, so the Aktif/Pasif
    /// badge reflects the server's result.
    /// </summary>
    private async Task ToggleTask(int id)
    {
        try
        {
            var client = ApiClient.Create();
            // PutAsync is given a null content, so only the path identifies the operation.
            await Services.ApiYanit.Dogrula(client.PutAsync($"api/ScheduledTask/{id}/toggle", null));
            await LoadTasks();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Deletes one task after user confirmation and reloads the table.
    /// </summary>
    private async Task DeleteTask(int id)
    {
        // When SilmeOnayi.SorAsync returns false, the method returns before any request is made.
        if (!await Services.SilmeOnayi.SorAsync(JS, "Zamanlanmış görev silinsin mi?", null, "Evet, sil")) return;
        try
        {
            var client = ApiClient.Create();
            await Services.ApiYanit.Dogrula(client.DeleteAsync($"api/ScheduledTask/{id}"));
            await LoadTasks();
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// JS runtime used only by the delete confirmation.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Opens the log panel for one task and loads its entries, replacing the previous task's list.
    /// </summary>
    private async Task ShowLogs(int taskId)
    {
        // The id is set before the request, so the panel stays open even when the fetch fails; in
        // that case it shows the empty-log message.
        _showLogTaskId = taskId;
        try
        {
            var json = await ApiClient.Create().GetStringAsync($"api/ScheduledTask/{taskId}/logs");
            // Deserialized case-insensitively like the other lists, and a null result becomes an
            // empty list.
            _taskLogs = System.Text.Json.JsonSerializer.Deserialize<List<LogDto>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _taskLogs = new(); }
        // Re-renders so the fetched entries, or the empty message, are shown.
        StateHasChanged();
    }

    /// <summary>
    /// Maps the four schedule codes used by the form's select to their labels; any other value, for
    /// example "monthly", is returned unchanged.
    /// </summary>
    private static string GetScheduleLabel(string t) => t switch
    {
        "once" => "Tek Seferlik",
        "hourly" => "Saatlik",
        "daily" => "Günlük",
        "weekly" => "Haftalık",
        _ => t
    };

    /// <summary>
    /// Collects the agents' non-empty Facility values, removes duplicates ignoring case and sorts
    /// them with the current culture. For "Merkez", "merkez" and "", the result is a single entry,
    /// the first spelling seen.
    /// </summary>
    private List<string> PickerTesisler() =>
        _pickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();
}
