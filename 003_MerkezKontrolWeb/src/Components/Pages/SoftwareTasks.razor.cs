/*
 * Renders an interactive server page that lists software deployment tasks, shows the per-machine
 * results of one selected task, and lets a permitted user create a new task for a set of agents.
 * On initialization it loads packages, agents, tasks and domain configs from the server API one
 * after another, builds the computer-picker items from the agents, and then subscribes to
 * deployment progress events from the hub. The render tree is built by hand from the private
 * fields, and event handlers change those fields so that Blazor re-renders. Creating a task posts
 * it to the API. In Immediate mode it then sends a deploy command per selected agent over the hub
 * before reloading the data. Progress events update the open task's rows and counters in place.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested attribute at the bottom of the class supplies the interactive server render mode, so
/// clicks and bindings are handled over the live circuit rather than on a static page.
/// </summary>
[SoftwareTasks.InteractiveServerRenderModeAttribute]
[Route("/software-tasks")]
public class SoftwareTasks : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Permission checks gate what this page shows: "tasks.view" gates the whole page, and
    /// "tasks.manage" gates the new-task button.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private IConfiguration Config { get; set; } = default!;
    /// <summary>
    /// The same hub connection both raises the deployment progress events handled here and carries
    /// the deploy commands sent after a task is created.
    /// </summary>
    [Inject] private HubConnectionService Hub { get; set; } = default!;
    /// <summary>
    /// A fresh HttpClient is taken from this service for every API call through CreateClient.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    private List<TaskDto> _tasks = [];
    private List<PackageDto> _packages = [];
    private List<AgentDto> _agents = [];
    private List<DomainConfigDto> _domainConfigs = [];
    /// <summary>
    /// Holds rows only for the task in _selectedTask. It is replaced by SelectTask, and its entries
    /// are mutated in place by OnDeploymentProgress.
    /// </summary>
    private List<DeploymentDto> _taskDeployments = [];
    /// <summary>
    /// A null value hides the detail card and makes OnDeploymentProgress skip its row and counter
    /// updates.
    /// </summary>
    private TaskDto? _selectedTask;
    private bool _showCreateModal = false;
    private string _newTaskName = "";
    /// <summary>
    /// Zero means no package is chosen. It matches the placeholder option, disables the start
    /// button, and makes CreateTask return early.
    /// </summary>
    private int _newTaskPackageId = 0;
    /// <summary>
    /// Holds either "Immediate" or "OnBoot", the two option values of the mode select. Only
    /// "Immediate" triggers direct hub deploy commands after creation.
    /// </summary>
    private string _newTaskMode = "Immediate";
    /// <summary>
    /// Holds the agent IDs chosen in the picker. OnAgentPickerConfirm replaces it with the picker's
    /// set, and ShowCreateModal clears it.
    /// </summary>
    private HashSet<string> _selectedAgentIds = new();
    /// <summary>
    /// Zero means no stored credential, so empty username and password strings are sent with the
    /// task.
    /// </summary>
    private int _selectedDomainConfigId = 0;
    /// <summary>
    /// Set while the create request runs. It disables the start button and switches its label.
    /// </summary>
    private bool _creating = false;
    private bool _showAgentPicker = false;
    /// <summary>
    /// Both picker lists are rebuilt from _agents at the end of every LoadData.
    /// </summary>
    private List<ComputerPicker.PickerItem> _agentPickerItems = new();
    private List<string> _agentPickerDomains = new();

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match frames between
    /// renders. Frames emitted inside loops reuse the same numbers on every iteration, which is how
    /// Blazor expects repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Yazılım Dağıtım Görevleri - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without "tasks.view", only the page title and a refusal message render.
        // OnInitializedAsync also skips loading for this case, so the lists stay empty.
        if (!Auth.HasPermission("tasks.view"))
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
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M9 11l3 3L22 4\"></path><path d=\"M21 12v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11\"></path></svg>\n            Yazılım Dağıtım Görevleri\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
            note.AddMarkupContent(13, "\n                Bir paketi birden çok bilgisayara kuran görevler. Görev, bilgisayarlar çevrimiçi oldukça\n                çalışmaya devam eder.<br>\n                İlerlemeyi ve bilgisayar bazında sonucu görevin detayından izleyin.\n            ")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, "<div style=\"font-size:.85rem; color:var(--text-secondary); margin-top:4px;\">\n            Toplu yazılım dağıtım görevleri oluşturun ve takip edin.\n        </div>");
        builder.CloseElement();
        // The create button appears only for users who also hold "tasks.manage".
        if (Auth.HasPermission("tasks.manage"))
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn-primary");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateModal));
            builder.AddMarkupContent(19, "+ Yeni Görev");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Görev listesi
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "card");
        builder.AddAttribute(23, "style", "padding:0; overflow:hidden;");
        // An empty task list, including one left empty after a failed or skipped load, shows a
        // placeholder instead of the table.
        if (_tasks.Count == 0)
        {
            builder.AddMarkupContent(24, "<div style=\"text-align:center; padding:60px; color:var(--text-secondary);\">\n            Henüz bir dağıtım görevi oluşturulmamış.\n        </div>");
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "overflow-x:auto;");
            builder.OpenElement(27, "table");
            builder.AddAttribute(28, "style", "width:100%; border-collapse:collapse; font-size:.85rem;");
            builder.AddMarkupContent(29, "<thead><tr style=\"background:var(--bg-hover); border-bottom:1px solid var(--border-color);\"><th style=\"padding:10px 12px; text-align:left;\">Görev Adı</th><th style=\"padding:10px 12px; text-align:left;\">Paket</th><th style=\"padding:10px 12px; text-align:center;\">Mod</th><th style=\"padding:10px 12px; text-align:center;\">İlerleme</th><th style=\"padding:10px 12px; text-align:center;\">Durum</th><th style=\"padding:10px 12px; text-align:left;\">Oluşturulma</th><th style=\"padding:10px 12px; text-align:center;\">İşlem</th></tr></thead>");
            builder.OpenElement(30, "tbody");
            foreach (var t in _tasks)
            {
                // Falls back to the bare ID when the package is not in the loaded list. For
                // example, PackageId 7 with no match shows "#7".
                var packageName = _packages.FirstOrDefault(p => p.Id == t.PackageId)?.Name ?? $"#{t.PackageId}";
                // Counts both successes and failures as progress. With 8 targets, 3 completed and
                // 1 failed, the result is 4 * 100 / 8 = 50. With 1 of 3 done, the cast truncates
                // 33.3 to 33. Zero targets give 0 instead of dividing by zero.
                var percent = t.TotalTargets > 0 ? (int)((t.CompletedCount + t.FailedCount) * 100d / t.TotalTargets) : 0;

                builder.OpenElement(31, "tr");
                builder.AddAttribute(32, "style", "border-bottom:1px solid var(--border-color); cursor:pointer;");
                // Each foreach iteration has its own t, so every row's handler selects its own
                // task.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTask(t)));

                builder.OpenElement(34, "td");
                builder.AddAttribute(35, "style", "padding:8px 12px; font-weight:500;");
                builder.AddContent(36, t.Name);
                builder.CloseElement();

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "style", "padding:8px 12px;");
                builder.AddContent(40, packageName);
                builder.CloseElement();

                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "style", "padding:8px 12px; text-align:center;");
                builder.OpenElement(44, "span");
                // Any mode other than "Immediate" is shown with the warning badge and the on-boot
                // label.
                builder.AddAttribute(45, "class", "badge " + (t.DeployMode == "Immediate" ? "badge-primary" : "badge-warning"));
                builder.AddContent(46, t.DeployMode == "Immediate" ? "Hemen" : "Açılışta");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(48, "td");
                builder.AddAttribute(49, "style", "padding:8px 12px; text-align:center;");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "style", "display:flex; align-items:center; gap:6px; justify-content:center;");
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "style", "width:80px; height:6px; background:var(--bg-secondary); border-radius:4px; overflow:hidden;");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "style", "height:100%; width:" + percent + "%; background:var(--accent); transition:width .3s;");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "style", "font-size:.75rem;");
                // The counter shows only completed targets out of the total. Failures appear in
                // the extra span below, while the bar above includes them.
                builder.AddContent(59, t.CompletedCount);
                builder.AddContent(60, "/");
                builder.AddContent(61, t.TotalTargets);
                builder.CloseElement();
                if (t.FailedCount > 0)
                {
                    builder.OpenElement(62, "span");
                    builder.AddAttribute(63, "style", "font-size:.7rem; color:var(--danger-text);");
                    builder.AddContent(64, "(");
                    builder.AddContent(65, t.FailedCount);
                    builder.AddContent(66, " hata)");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(68, "td");
                builder.AddAttribute(69, "style", "padding:8px 12px; text-align:center;");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "badge " + TaskStatusBadge(t.Status));
                // Any status other than "Active" or "Completed" gets the cancelled label, while
                // TaskStatusBadge gives unknown values the secondary colour.
                builder.AddContent(72, t.Status == "Active" ? "Aktif" : t.Status == "Completed" ? "Tamamlandı" : "İptal");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(74, "td");
                builder.AddAttribute(75, "style", "padding:8px 12px; font-size:.8rem;");
                // CreatedAt is converted to the server process's local time zone before
                // formatting.
                builder.AddContent(76, t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();

                builder.OpenElement(78, "td");
                builder.AddAttribute(79, "style", "padding:8px 12px; text-align:center;");
                // Only active tasks offer a cancel button.
                if (t.Status == "Active")
                {
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(82, "style", "font-size:.7rem; padding:2px 8px;");
                    // Stopping propagation keeps the cancel click from also reaching the row's
                    // onclick and opening the task's details.
                    builder.AddEventStopPropagationAttribute(83, "onclick", true);
                    builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelTask(t.Id)));
                    builder.AddMarkupContent(85, "İptal");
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

        // Seçili görevin hedef makineleri
        if (_selectedTask != null)
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "card");
            builder.AddAttribute(88, "style", "margin-top:16px;");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "card-header");
            builder.AddAttribute(91, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(92, "h3");
            builder.AddAttribute(93, "class", "card-title");
            builder.AddContent(94, _selectedTask.Name);
            builder.AddMarkupContent(95, " — Hedef Makineler");
            builder.CloseElement();
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "btn btn-secondary btn-sm");
            // Closing clears only the selection. _taskDeployments keeps its rows but is not
            // rendered until another task is selected.
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTask = null; }));
            builder.AddContent(100, "Kapat");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "style", "overflow-x:auto; max-height:400px; overflow-y:auto;");
            builder.OpenElement(104, "table");
            builder.AddAttribute(105, "style", "width:100%; border-collapse:collapse; font-size:.85rem;");
            builder.AddMarkupContent(106, "<thead><tr style=\"background:var(--bg-hover); border-bottom:1px solid var(--border-color);\"><th style=\"padding:8px 12px; text-align:left;\">Makine</th><th style=\"padding:8px 12px; text-align:center;\">Durum</th><th style=\"padding:8px 12px; text-align:center;\">İlerleme</th><th style=\"padding:8px 12px; text-align:left;\">Mesaj</th><th style=\"padding:8px 12px; text-align:left;\">Tarih</th></tr></thead>");
            builder.OpenElement(107, "tbody");
            foreach (var dep in _taskDeployments)
            {
                // A result message starting with "QUEUED|" marks a deployment waiting for its
                // machine. Such Pending rows show the waiting label, and their message column
                // shows the "will be installed when it starts" text instead of the raw message.
                var queued = dep.ResultMessage.StartsWith("QUEUED|");

                builder.OpenElement(108, "tr");
                builder.AddAttribute(109, "style", "border-bottom:1px solid var(--border-color);");

                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "style", "padding:6px 12px; font-weight:500;");
                // The machine cell is delegated to MakineAdi with the name and agent ID.
                builder.OpenComponent<MakineAdi>(112);
                builder.AddComponentParameter(113, "Ad", dep.MachineName);
                builder.AddComponentParameter(114, "AgentId", dep.AgentId);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "style", "padding:6px 12px; text-align:center;");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "badge " + DepStatusBadge(dep.Status));
                // Pending rows show the same label whether or not they are queued. Other statuses
                // go through TurkishStatus.
                builder.AddContent(120, dep.Status == "Pending" && queued ? "Beklemede" : TurkishStatus(dep.Status));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(122, "td");
                builder.AddAttribute(123, "style", "padding:6px 12px; text-align:center;");
                builder.AddContent(124, dep.Progress);
                builder.AddContent(125, "%");
                builder.CloseElement();

                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "padding:6px 12px; font-size:.8rem; color:var(--text-secondary);");
                builder.AddContent(129, queued ? "Açılınca kurulacak" : dep.ResultMessage);
                builder.CloseElement();

                builder.OpenElement(131, "td");
                builder.AddAttribute(132, "style", "padding:6px 12px; font-size:.8rem;");
                // Rows without a completion time show a dash.
                builder.AddContent(133, dep.CompletedAt?.ToLocalTime().ToString("dd.MM HH:mm") ?? "—");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Yeni görev penceresi
        if (_showCreateModal)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "style", "background:var(--bg-primary); border-radius:12px; width:800px; max-width:95vw; max-height:90vh; box-shadow:0 20px 60px rgba(0,0,0,.3); display:flex; flex-direction:column;");
            // Clicks inside the dialog body do not bubble to the full-screen overlay element.
            builder.AddEventStopPropagationAttribute(138, "onclick", true);
            builder.AddMarkupContent(139, "<div style=\"padding:16px 20px; border-bottom:1px solid var(--border-color); font-weight:600; font-size:1.05rem;\">\n                Yeni Dağıtım Görevi\n            </div>");

            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "style", "padding:20px; overflow-y:auto; flex:1; display:flex; flex-direction:column; gap:16px;");

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "style", "display:grid; grid-template-columns:1fr 1fr 1fr; gap:12px;");

            builder.OpenElement(144, "div");
            builder.AddMarkupContent(145, "<label style=\"font-size:.8rem; font-weight:500; display:block; margin-bottom:4px;\">Görev Adı</label>");
            builder.OpenElement(146, "input");
            builder.AddAttribute(147, "type", "text");
            builder.AddAttribute(148, "class", "form-input");
            builder.AddAttribute(149, "style", "width:100%;");
            builder.AddAttribute(150, "placeholder", "Ör: Chrome Güncellemesi");
            // This input and the following selects use the expanded form of two-way binding. The
            // value is formatted from the field, the onchange binder writes back, and
            // SetUpdatesAttributeName tells the renderer that the DOM updates "value" itself.
            builder.AddAttribute(151, "value", BindConverter.FormatValue(_newTaskName));
            // A null value from the browser is stored as an empty string, so the field never holds
            // null.
            builder.AddAttribute(152, "onchange", EventCallback.Factory.CreateBinder(this, value => _newTaskName = value ?? "", _newTaskName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(154, "div");
            builder.AddMarkupContent(155, "<label style=\"font-size:.8rem; font-weight:500; display:block; margin-bottom:4px;\">Yazılım Paketi</label>");
            builder.OpenElement(156, "select");
            builder.AddAttribute(157, "class", "form-input");
            builder.AddAttribute(158, "style", "width:100%;");
            builder.AddAttribute(159, "value", BindConverter.FormatValue(_newTaskPackageId));
            // The int binder parses the chosen option value. The "0" placeholder maps back to 0,
            // meaning no package.
            builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _newTaskPackageId = value, _newTaskPackageId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(161, "option");
            builder.AddAttribute(162, "value", "0");
            builder.AddMarkupContent(163, "Seçiniz...");
            builder.CloseElement();
            foreach (var pkg in _packages)
            {
                builder.OpenElement(164, "option");
                // Each option's value is the package ID, which the int binder above parses into
                // _newTaskPackageId.
                builder.AddAttribute(165, "value", pkg.Id);
                builder.AddContent(166, pkg.Name);
                builder.AddContent(167, " (v");
                builder.AddContent(168, pkg.Version);
                builder.AddContent(169, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(171, "div");
            builder.AddMarkupContent(172, "<label style=\"font-size:.8rem; font-weight:500; display:block; margin-bottom:4px;\">Dağıtım Modu</label>");
            builder.OpenElement(173, "select");
            builder.AddAttribute(174, "class", "form-input");
            builder.AddAttribute(175, "style", "width:100%;");
            builder.AddAttribute(176, "value", BindConverter.FormatValue(_newTaskMode));
            builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, value => _newTaskMode = value ?? "", _newTaskMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(178, "option");
            builder.AddAttribute(179, "value", "Immediate");
            builder.AddContent(180, "Hemen Kur");
            builder.CloseElement();
            builder.OpenElement(182, "option");
            builder.AddAttribute(183, "value", "OnBoot");
            builder.AddMarkupContent(184, "Açılışta Kur");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The credential picker appears only when at least one domain config has Type
            // "Workgroup", and only those configs are listed.
            if (_domainConfigs.Any(d => d.Type == "Workgroup"))
            {
                builder.OpenElement(185, "div");
                builder.AddAttribute(186, "style", "border:1px solid var(--border-color); border-radius:8px; padding:14px; background:var(--bg-hover);");
                builder.AddMarkupContent(187, "<div style=\"font-weight:600; margin-bottom:8px; font-size:.9rem;\">Workgroup Kimlik Bilgisi</div>");
                builder.AddMarkupContent(188, "<div style=\"font-size:.8rem; color:var(--text-secondary); margin-bottom:8px;\">\n                            Workgroup bilgisayarlara ağ paylaşımından kurulum yapılacaksa kayıtlı kimlik bilgisi seçin.\n                        </div>");
                builder.OpenElement(189, "select");
                builder.AddAttribute(190, "class", "form-input");
                builder.AddAttribute(191, "style", "width:100%; max-width:400px;");
                builder.AddAttribute(192, "value", BindConverter.FormatValue(_selectedDomainConfigId));
                builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _selectedDomainConfigId = value, _selectedDomainConfigId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(194, "option");
                builder.AddAttribute(195, "value", "0");
                // Option 0 sends no credential. The visible text says the agent then installs with
                // its own rights.
                builder.AddContent(196, "Kimlik bilgisi kullanma (ajan kendi yetkisiyle kursun)");
                builder.CloseElement();
                foreach (var cfg in _domainConfigs.Where(d => d.Type == "Workgroup"))
                {
                    builder.OpenElement(197, "option");
                    builder.AddAttribute(198, "value", cfg.Id);
                    builder.AddContent(199, cfg.Name);
                    builder.AddMarkupContent(200, " — ");
                    builder.AddContent(201, cfg.Username);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "style", "border:1px solid var(--border-color); border-radius:8px; padding:14px;");
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "style", "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(206, "div");
            builder.AddMarkupContent(207, "<div style=\"font-weight:600; font-size:.9rem;\">Hedef Bilgisayarlar</div>");
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "style", "font-size:.8rem; color:var(--text-secondary); margin-top:2px;");
            builder.AddContent(210, _selectedAgentIds.Count);
            builder.AddContent(211, " bilgisayar secili");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(213, "button");
            builder.AddAttribute(214, "class", "btn btn-secondary btn-sm");
            // Opens the ComputerPicker rendered at the bottom of the tree. It closes through
            // OnAgentPickerConfirm or OnCancel.
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAgentPicker = true; }));
            builder.AddContent(216, "Bilgisayar Sec");
            builder.CloseElement();
            builder.CloseElement();
            if (_selectedAgentIds.Any())
            {
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "style", "display:flex; gap:6px; flex-wrap:wrap; margin-top:10px;");
                // Chips come from _agents filtered by the selection. An ID that is no longer among
                // the loaded agents counts in the total but gets no chip.
                foreach (var agent in _agents.Where(a => _selectedAgentIds.Contains(a.AgentId)))
                {
                    builder.OpenElement(219, "span");
                    // Agent status 0 is treated as offline, with a grey chip. Any other value
                    // counts as online, with a green chip.
                    builder.AddAttribute(220, "class", "badge " + (agent.Status != 0 ? "badge-success" : ""));
                    builder.AddAttribute(221, "style", (agent.Status == 0 ? "background:rgba(100,116,139,.15); color:var(--text-muted);" : "") + " font-size:.72rem; padding:3px 8px;");
                    builder.AddContent(222, agent.MachineName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "style", "padding:14px 20px; border-top:1px solid var(--border-color); display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(226, "span");
            builder.AddAttribute(227, "style", "font-size:.82rem; color:var(--text-secondary);");
            builder.AddContent(228, _selectedAgentIds.Count);
            builder.AddMarkupContent(229, " bilgisayar seçili\n");
            // The extra note about offline machines is shown only for on-boot mode.
            if (_newTaskMode == "OnBoot")
            {
                builder.AddMarkupContent(230, " — çevrimdışı olanlar açılınca kurulacak");
            }
            builder.CloseElement();
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "style", "display:flex; gap:8px;");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "class", "btn btn-secondary");
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showCreateModal = false; }));
            builder.AddMarkupContent(237, "Vazgeç");
            builder.CloseElement();
            builder.OpenElement(239, "button");
            builder.AddAttribute(240, "class", "btn btn-primary");
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateTask));
            // The button stays disabled until a package and at least one target are chosen, and
            // while a create request is in flight.
            builder.AddAttribute(242, "disabled", _newTaskPackageId == 0 || _selectedAgentIds.Count == 0 || _creating);
            if (_creating)
            {
                builder.AddMarkupContent(243, "Oluşturuluyor...");
            }
            else
            {
                builder.AddMarkupContent(244, "Görevi Başlat (");
                builder.AddContent(245, _selectedAgentIds.Count);
                builder.AddContent(246, " PC)");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Bilgisayar seçici
        if (_showAgentPicker)
        {
            builder.OpenComponent<ComputerPicker>(247);
            builder.AddComponentParameter(248, "Title", "Hedef Bilgisayarlar");
            builder.AddComponentParameter(249, "Items", _agentPickerItems);
            builder.AddComponentParameter(250, "Domains", _agentPickerDomains);
            builder.AddComponentParameter(251, "PreSelected", _selectedAgentIds);
            builder.AddComponentParameter(252, "ShowStatusFilter", true);
            // Passes the largest AgentVersion by default string comparison, which orders the
            // values as text rather than by numeric version parts. With no agents, it passes null.
            builder.AddComponentParameter(253, "CurrentVersion", _agents.MaxBy(a => a.AgentVersion)?.AgentVersion);
            // PickerTesisler recomputes the facility list from the current picker items on every
            // render while the picker is open.
            builder.AddComponentParameter(254, "Tesisler", PickerTesisler());
            // Confirming hands back the picker's selected ID set, which then replaces
            // _selectedAgentIds.
            builder.AddComponentParameter(255, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, OnAgentPickerConfirm));
            builder.AddComponentParameter(256, "OnCancel", EventCallback.Factory.Create(this, () => { _showAgentPicker = false; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Data is loaded before the hub handler is attached. The handler is removed again in
    /// DisposeAsync. Users without "tasks.view" trigger neither loading nor the subscription.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("tasks.view")) return;
        await LoadData();
        await Hub.ConnectAsync();
        Hub.OnDeploymentProgress += OnDeploymentProgress;
    }

    /// <summary>
    /// Runs four GETs one after another and replaces each list. A null JSON body becomes an empty
    /// list. A failing request throws out of this method to its caller. The picker items are
    /// rebuilt last so that they match the freshly loaded agents.
    /// </summary>
    private async Task LoadData()
    {
        var http = CreateClient();
        _packages = await http.GetFromJsonAsync<List<PackageDto>>("api/SoftwarePackage") ?? [];
        _agents = await http.GetFromJsonAsync<List<AgentDto>>("api/Agents") ?? [];
        _tasks = await http.GetFromJsonAsync<List<TaskDto>>("api/SoftwarePackage/tasks") ?? [];
        _domainConfigs = await http.GetFromJsonAsync<List<DomainConfigDto>>("api/AdDiscovery/domains") ?? [];
        BuildAgentPickerItems();
    }

    /// <summary>
    /// Hub events are raised outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync. Rows are matched by agent and package, not by task. Counters change only when a
    /// row moves from an unfinished state to Completed or Failed. For example, Installing followed
    /// by a Completed event adds one to CompletedCount, but a repeated Completed event finds
    /// wasFinished true and adds nothing. Events for rows not in the list change nothing but still
    /// trigger a re-render.
    /// </summary>
    private void OnDeploymentProgress(string agentId, int packageId, string status, int progress, string message)
    {
        if (_selectedTask != null)
        {
            var dep = _taskDeployments.FirstOrDefault(d => d.AgentId == agentId && d.PackageId == packageId);
            var wasFinished = dep != null && (dep.Status == "Completed" || dep.Status == "Failed");
            if (dep != null) { dep.Status = status; dep.Progress = progress; dep.ResultMessage = message; }

            var task = _tasks.FirstOrDefault(t => t.Id == _selectedTask.Id);
            if (task != null && dep != null && !wasFinished && (status == "Completed" || status == "Failed"))
            {
                // Updates the task object in _tasks, so the list's progress bar and counts follow
                // live events without a reload.
                if (status == "Completed") task.CompletedCount++; else task.FailedCount++;
            }
        }
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Resets every form field to its default whenever the dialog opens, so values from a previous
    /// attempt do not carry over. The agent set is cleared in place rather than replaced.
    /// </summary>
    private void ShowCreateModal()
    {
        _showCreateModal = true; _newTaskName = ""; _newTaskPackageId = 0; _newTaskMode = "Immediate";
        _selectedDomainConfigId = 0;
        _selectedAgentIds.Clear();
    }

    /// <summary>
    /// Drops empty facility names, merges names that differ only in letter case, keeping the first
    /// one seen, and sorts by the current culture. For example, "Merkez" and "MERKEZ" become a
    /// single entry.
    /// </summary>
    private List<string> PickerTesisler() =>
        _agentPickerItems.Select(i => i.Facility)
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// The domain list keeps non-empty, distinct names in default sort order. Each agent becomes
    /// one picker item marked as having an agent, with online state, badge text and badge class all
    /// derived from Status != 0.
    /// </summary>
    private void BuildAgentPickerItems()
    {
        _agentPickerDomains = _agents.Select(a => a.DomainName).Where(d => !string.IsNullOrEmpty(d))
            .Distinct().OrderBy(d => d).ToList()!;
        _agentPickerItems = _agents.Select(a => new ComputerPicker.PickerItem {
            Facility = a.TesisAdi ?? "",
            Id = a.AgentId, Name = a.MachineName,
            Subtitle = $"{a.IpAddress} · {SimplifyOs(a.OsVersion)}",
            Group = a.DomainName ?? "", HasAgent = true,
            IsOnline = a.Status != 0,
            Badge = a.Status != 0 ? "Cevrimici" : "Cevrimdisi",
            BadgeClass = a.Status != 0 ? "badge-success" : "",
            Version = a.AgentVersion
        }).ToList();
    }

    /// <summary>
    /// Stores the picker's set by reference instead of copying it, then hides the picker.
    /// </summary>
    private async Task OnAgentPickerConfirm(HashSet<string> selected)
    {
        _selectedAgentIds = selected;
        _showAgentPicker = false;
    }

    /// <summary>
    /// The guard repeats the button's disabled rule. StateHasChanged is called before the first
    /// await so that the in-progress label appears while the request is running.
    /// </summary>
    private async Task CreateTask()
    {
        if (_newTaskPackageId == 0 || _selectedAgentIds.Count == 0) return;
        _creating = true; StateHasChanged();
        try
        {
            // The base URL loses any trailing slash so that the download path built below has
            // exactly one separator. If the config key is absent, a localhost default is used.
            var serverUrl = Config["ServerApi:BaseUrl"]?.TrimEnd('/') ?? "https://localhost:5001";
            var http = CreateClient();
            // Credentials are used only when a positive ID matches a loaded config. Otherwise both
            // fields are sent as empty strings.
            var domain = _selectedDomainConfigId > 0 ? _domainConfigs.FirstOrDefault(d => d.Id == _selectedDomainConfigId) : null;
            var response = await http.PostAsJsonAsync("api/SoftwarePackage/tasks", new {
                name = string.IsNullOrWhiteSpace(_newTaskName) ? _packages.FirstOrDefault(p => p.Id == _newTaskPackageId)?.Name + " Dağıtımı" : _newTaskName,
                packageId = _newTaskPackageId,
                deployMode = _newTaskMode,
                agentIds = _selectedAgentIds.ToList(),
                serverUrl,
                domainUsername = domain?.Username ?? "",
                domainPassword = domain?.Password ?? ""
            });

            // On a non-success status, the dialog stays open with its inputs unchanged. Exceptions
            // are caught by the outer catch, and in both cases _creating is reset in finally.
            if (response.IsSuccessStatusCode)
            {
                _showCreateModal = false;

                // Hemen modu: agent'lara deploy komutu gönder
                if (_newTaskMode == "Immediate")
                {
                    var pkg = _packages.FirstOrDefault(p => p.Id == _newTaskPackageId);
                    if (pkg != null)
                    {
                        // A package with a network path is installed from that path. Otherwise
                        // agents download it from the server. For example, package 12 gives
                        // "{serverUrl}/api/SoftwarePackage/download/12".
                        var source = !string.IsNullOrEmpty(pkg.NetworkPath)
                            ? pkg.NetworkPath
                            : $"{serverUrl}/api/SoftwarePackage/download/{pkg.Id}";

                        // Each hub send has its own try, so a failure for one agent does not stop
                        // commands to the remaining agents.
                        foreach (var agentId in _selectedAgentIds)
                        {
                            try
                            {
                                await Hub.DeploySoftware(agentId, pkg.Id, source, pkg.FileName, pkg.SilentInstallArgs, pkg.InstallerType);
                            }
                            catch { }
                        }
                    }
                }

                // Reloads everything so the new task appears with its target counts from the
                // server.
                await LoadData();
            }
        }
        catch { }
        finally { _creating = false; }
    }

    /// <summary>
    /// The detail card can render at the handler's first await with whatever rows _taskDeployments
    /// already holds. Those rows are then replaced when the fetch completes.
    /// </summary>
    private async Task SelectTask(TaskDto task)
    {
        _selectedTask = task;
        var http = CreateClient();
        _taskDeployments = await http.GetFromJsonAsync<List<DeploymentDto>>($"api/SoftwarePackage/tasks/{task.Id}/deployments") ?? [];
    }

    private async Task CancelTask(int taskId)
    {
        var http = CreateClient();
        // The POST is passed to ApiYanit.Dogrula. The reload runs only if that call completes
        // without throwing.
        await Services.ApiYanit.Dogrula(http.PostAsync($"api/SoftwarePackage/tasks/{taskId}/cancel", null));
        await LoadData();
        // LoadData replaces _tasks with new objects, so the detail card is closed if it showed the
        // task just cancelled.
        if (_selectedTask?.Id == taskId) _selectedTask = null;
    }

    private HttpClient CreateClient() => ApiClient.Create();

    // OS versiyonunu sadeleştir
    private static string SimplifyOs(string? os)
    {
        // Null or empty input yields an empty string, so the picker subtitle then ends after the
        // separator.
        if (string.IsNullOrEmpty(os)) return "";
        // The checks run in this order and the first match wins. A string containing both "Windows
        // 11" and "Server 2022" would report Windows 11.
        if (os.Contains("Windows 11", StringComparison.OrdinalIgnoreCase)) return "Windows 11";
        if (os.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)) return "Windows 10";
        if (os.Contains("Server 2022", StringComparison.OrdinalIgnoreCase)) return "Server 2022";
        if (os.Contains("Server 2019", StringComparison.OrdinalIgnoreCase)) return "Server 2019";
        if (os.Contains("Server 2016", StringComparison.OrdinalIgnoreCase)) return "Server 2016";
        // Unrecognized strings are cut to their first 20 characters. A 35-character value keeps
        // characters 0 to 19.
        return os.Length > 20 ? os[..20] : os;
    }

    /// <summary>
    /// Status values not listed here fall back to the secondary badge colour.
    /// </summary>
    private static string TaskStatusBadge(string status) => status switch { "Active" => "badge-primary", "Completed" => "badge-success", "Cancelled" => "badge-danger", _ => "badge-secondary" };
    /// <summary>
    /// Groups deployment states by colour: success, failure or cancellation, already installed,
    /// in-progress steps, and everything else, which includes Pending.
    /// </summary>
    private static string DepStatusBadge(string status) => status switch { "Completed" => "badge-success", "Cancelled" or "Failed" => "badge-danger", "AlreadyInstalled" => "badge-info", "Downloading" or "Installing" or "Checking" => "badge-warning", _ => "badge-secondary" };
    /// <summary>
    /// Unknown statuses are shown as the raw server value.
    /// </summary>
    private static string TurkishStatus(string s) => s switch {
        "Pending" => "Beklemede", "Downloading" => "İndiriliyor", "Installing" => "Kuruluyor",
        "Completed" => "Tamamlandı", "Failed" => "Başarısız", "Cancelled" => "İptal",
        "AlreadyInstalled" => "Zaten Kurulu", "Checking" => "Kontrol Ediliyor", _ => s
    };

    /// <summary>
    /// Detaching the handler stops further progress events from reaching this component after it is
    /// removed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Hub.OnDeploymentProgress -= OnDeploymentProgress;
        await Task.CompletedTask;
    }

    /// <summary>
    /// These nested types mirror the API's JSON. System.Net.Http.Json uses web defaults, so the
    /// camel-case JSON names map onto these Pascal-case properties.
    /// </summary>
    private sealed class TaskDto { public int Id { get; set; } public string Name { get; set; } = ""; public int PackageId { get; set; } public string DeployMode { get; set; } = ""; public int TotalTargets { get; set; } public int CompletedCount { get; set; } public int FailedCount { get; set; } public string Status { get; set; } = ""; public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? CompletedAt { get; set; } }
    /// <summary>
    /// The "/S" and "EXE" defaults apply only when the JSON omits those fields. They are passed
    /// unchanged to the hub's deploy command.
    /// </summary>
    private sealed class PackageDto { public int Id { get; set; } public string Name { get; set; } = ""; public string Version { get; set; } = ""; public string FileName { get; set; } = ""; public string NetworkPath { get; set; } = ""; public string SilentInstallArgs { get; set; } = "/S"; public string InstallerType { get; set; } = "EXE"; }
    private sealed class DeploymentDto { public int Id { get; set; } public string AgentId { get; set; } = ""; public string MachineName { get; set; } = ""; public int PackageId { get; set; } public string Status { get; set; } = ""; public string ResultMessage { get; set; } = ""; public int Progress { get; set; } public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? CompletedAt { get; set; } }
    /// <summary>
    /// The int Status is read only as zero or non-zero, which this page treats as offline and
    /// online.
    /// </summary>
    private sealed class AgentDto { public string AgentId { get; set; } = ""; public string MachineName { get; set; } = ""; public string TesisAdi { get; set; } = ""; public string DomainName { get; set; } = ""; public string IpAddress { get; set; } = ""; public string OsVersion { get; set; } = ""; public int Status { get; set; } public string AgentVersion { get; set; } = ""; }
    /// <summary>
    /// Username and Password are copied into the task creation request when a Workgroup config is
    /// selected.
    /// </summary>
    private sealed class DomainConfigDto { public int Id { get; set; } public string Name { get; set; } = ""; public string Type { get; set; } = ""; public string Username { get; set; } = ""; public string Password { get; set; } = ""; }

    /// <summary>
    /// Supplies the render mode used by the attribute on the class, making the page run as an
    /// interactive server component.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
