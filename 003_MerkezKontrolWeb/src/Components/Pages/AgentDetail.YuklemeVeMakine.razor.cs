using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using System.Net.Http.Json;
using MerkezKontrol.Shared.Models;
using System.Text.Json;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Components.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail
{
    /// <summary>
    /// Runs once, on the first render only: restores the session, subscribes every hub event this
    /// page handles, then loads all data sources in parallel. Subscribing before ConnectAsync means
    /// results pushed right after connecting reach these handlers.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        // Component yeni oluştuğunda AuthService.AuthCookie null olabilir
        if (string.IsNullOrEmpty(Auth.AuthCookie))
        {
            // A failed storage read or session restore is swallowed, so the page still loads; the
            // API calls below then run with whatever cookie Auth already holds.
            try
            {
                var key = "auth_cookie";
                var cookie = await LocalStorage.GetAsync(key);
                if (!string.IsNullOrEmpty(cookie))
                {
                    Auth.SetCookie(cookie);
                    await Auth.TryRestoreSessionAsync();
                }
            }
            catch { }
        }

        // Each handler filters by AgentId, because the hub raises these events for every agent and
        // this page shows only one.
        HubService.YaziciAyariSonucu += YaziciAyariGeldi;
        HubService.YaziciUygulamaSonucu += YaziciUygulamaSonucuGeldi;
        HubService.OnAgentListReceived += OnAgentList;
        HubService.OnAgentStatusChanged += OnAgentChanged;
        HubService.OnInventoryReceived += OnInventory;
        HubService.OnServiceListReceived += OnServiceList;
        HubService.OnServiceCommandResult += OnServiceCommandResult;
        HubService.OnStartupItemsReceived += OnStartupItemsList;
        HubService.OnSetStartupItemResult += OnStartupItemToggleResult;
        HubService.OnScheduledTasksReceived += OnScheduledTasksList;
        HubService.OnScheduledTaskCommandResult += OnScheduledTaskResult;
        HubService.OnRemoteCommandResult += OnRemoteCommandResult;
        HubService.OnEventLogReceived += OnEventLog;
        HubService.OnClearEventLogResult += OnClearEventLogResult;
        HubService.OnInstalledAppsReceived += OnInstalledApps;
        HubService.OnUninstallProgress += OnUninstallProgress;
        HubService.OnComputerDescriptionResult += OnDescriptionResult;
        HubService.OnDeleteUserProfileResult += OnDeleteProfileResult;
        HubService.OnProcessListReceived += OnProcessList;
        HubService.OnKillProcessResult += OnKillResult;
        // Her kaynak kendi HTTP bağlantısını kullanır (ApiClient) — sırayla beklemek (son bekleyen)
        // yerine paralel yüklenir; ekran daha hızlı dolar.
        await Task.WhenAll(
            LoadAgentFromDb(),
            LoadInventoryFromDb(),
            LoadKunye(),
            LoadKunyeEnabled(),
            LoadComponentKunyes(),
            LoadSwitchPorts(),
            LoadDeviceGroups(),
            LoadUserDisplayNames(),
            LoadAgentTags(),
            NotlariYukle(),
            LoadAutoShutdownState(),
            Task.Run(async () => { try { await HubService.ConnectAsync(); } catch { } }));
        // InvokeAsync is used because the hub connect ran inside Task.Run and the loads may resume
        // off the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    async Task LoadAgentFromDb()
    {
        try
        {
            var client = ApiClient.Create();
            // Case-insensitive options are passed so that JSON property casing does not decide
            // whether fields bind.
            var agent = await client.GetFromJsonAsync<AgentHeartbeat>($"api/Agents/{AgentId}/heartbeat", new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (agent != null)
            {
                _agent = agent;
                // Called only when a heartbeat came back, so the tab keeps its previous name if
                // the request fails or returns null.
                SekmeAdiniTazele();
            }
        }
        catch { }
    }

    void OpenDescriptionEdit()
    {
        _descriptionMessage = "";
        _editingDescription = true;
    }

    /// <summary>
    /// _savingDescription is cleared here only on a send failure; on success it stays true until
    /// OnDescriptionResult arrives for this agent.
    /// </summary>
    async Task SaveDescription()
    {
        _savingDescription = true;
        _descriptionMessage = "";
        StateHasChanged();
        try
        {
            await HubService.SetComputerDescription(AgentId, _computerDescription);
        }
        catch (Exception ex)
        {
            _descriptionMessage = "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            _descriptionSuccess = false;
            _savingDescription = false;
        }
    }

    void OnDescriptionResult(string agentId, bool success, string message)
    {
        if (agentId != AgentId) return;
        // The hub callback does not run on the renderer's context, so the state change and
        // re-render are marshalled through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            _descriptionMessage = message;
            _descriptionSuccess = success;
            _savingDescription = false;
            // The editor closes only on success, so a rejected description stays open for
            // correction alongside the message.
            if (success) _editingDescription = false;
            StateHasChanged();
        });
    }

    async Task LoadKunye()
    {
        try
        {
            var client = ApiClient.Create();
            var agent = await client.GetFromJsonAsync<KunyeAgentDto>($"api/Agents/{AgentId}");
            _kunyeNo = agent?.KunyeNo ?? "";
            _computerDescription = agent?.ComputerDescription ?? "";
            _previousMachineName = agent?.PreviousMachineName ?? "";
            _renamedAt = agent?.RenamedAt;
            _alimTarihi = agent?.PurchaseDate;
            _garantiBitis = agent?.WarrantyEnd;
            _tedarikci = agent?.Supplier ?? "";
            _bakimda = agent?.IsMaintenance ?? false;
            // The facility name is looked up from the full facility list; if the list call fails
            // or has no matching Id, the name is left empty instead of failing the whole header
            // load.
            if (agent?.FacilityId != null)
            {
                try
                {
                    var tesisler = await client.GetFromJsonAsync<List<TesisAdDto>>("api/Facility");
                    _tesisAdi = tesisler?.FirstOrDefault(t => t.Id == agent.FacilityId)?.Name ?? "";
                }
                catch { _tesisAdi = ""; }
            }
        }
        catch { }
    }
    async Task LoadKunyeEnabled()
    {
        await KunyeSorgu.HazirlaAsync();
        _kunyeEnabled = KunyeSorgu.Etkin;
    }

    async Task LoadComponentKunyes()
    {
        try
        {
            var client = ApiClient.Create();
            var items = await client.GetFromJsonAsync<List<ComponentKunyeItem>>($"api/ComponentKunye/{AgentId}");
            // Keys are "type:identifier", for example "Disk:ABC123". ToDictionary throws on a
            // duplicate key, and the catch then leaves the map empty, so one duplicate hides every
            // component tag.
            _componentKunyes = items?.ToDictionary(c => $"{c.ComponentType}:{c.ComponentIdentifier}", c => c.KunyeNo) ?? new();
        }
        catch { _componentKunyes = new(); }
    }

    string GetComponentKunye(string type, string identifier)
    {
        var key = $"{type}:{identifier}";
        return _componentKunyes.GetValueOrDefault(key, "");
    }

    void StartEditComponentKunye(string type, string identifier)
    {
        _editingComponentKey = $"{type}:{identifier}";
        _editingComponentKunye = GetComponentKunye(type, identifier);
    }

    async Task SaveComponentKunye(string type, string identifier)
    {
        try
        {
            var client = ApiClient.Create();
            // Dogrula is awaited before the local map is updated, so a failed save leaves the shown
            // tag unchanged and the editor open.
            await ApiYanit.Dogrula(client.PostAsJsonAsync("api/ComponentKunye", new { agentId = AgentId, componentType = type, componentIdentifier = identifier, kunyeNo = _editingComponentKunye?.Trim() ?? "" }));
            _componentKunyes[$"{type}:{identifier}"] = _editingComponentKunye?.Trim() ?? "";
            _editingComponentKey = "";
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        StateHasChanged();
    }

    void CancelEditComponentKunye()
    {
        _editingComponentKey = "";
    }

    void OpenKunyeEdit()
    {
        _kunyeEditValue = _kunyeNo;
        _showKunyeEditModal = true;
    }

    async Task SaveKunye()
    {
        try
        {
            var client = ApiClient.Create();
            // Whether or not the save succeeds, the modal closes below; on failure only a
            // notification shows and _kunyeNo keeps its old value.
            await ApiYanit.Dogrula(client.PutAsJsonAsync($"api/Agents/{AgentId}/kunye", new { KunyeNo = _kunyeEditValue?.Trim() }));
            _kunyeNo = _kunyeEditValue?.Trim() ?? "";
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        _showKunyeEditModal = false;
    }

    void QueryKunye()
    {
        if (!string.IsNullOrEmpty(_kunyeNo))
            _showKunyePopup = true;
    }

    void OnAgentList(List<AgentHeartbeat> agents)
    {
        // A list without this agent sets _agent to null, which SekmeAdiniTazele then ignores.
        _agent = agents.FirstOrDefault(a => a.AgentId == AgentId);
        SekmeAdiniTazele();
        InvokeAsync(StateHasChanged);
    }

    void OnAgentChanged(AgentHeartbeat agent)
    {
        if (agent.AgentId == AgentId)
        {
            _agent = agent;
            SekmeAdiniTazele();
            InvokeAsync(StateHasChanged);
        }
    }

    // Sekmede makinenin bilgisayar adını göster (bilgisayar AgentId'si değil)
    void SekmeAdiniTazele()
    {
        var ad = _agent?.MachineName;
        if (!string.IsNullOrWhiteSpace(ad))
            Oturumlar.AdiGuncelle(AgentId, "detay", ad);
    }

    void OnInventory(string agentId, HardwareInventory inv)
    {
        if (agentId == AgentId)
        {
            _inventory = inv;
            _loading = false;
            InvokeAsync(StateHasChanged);
        }
    }

    async Task LoadInventoryFromDb()
    {
        try
        {
            var client = ApiClient.Create();
            var inv = await client.GetFromJsonAsync<HardwareInventory>($"api/Agents/{AgentId}/inventory", new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (inv != null)
            {
                _inventory = inv;
                _loading = false;
            }
        }
        catch { }
    }

    async Task RefreshInventory()
    {
        _loading = true;
        _envanterUyari = "";
        StateHasChanged();
        // forceRefresh asks the agent for a fresh inventory; OnInventory clears _loading when it
        // arrives for this agent.
        await HubService.RequestInventory(AgentId, forceRefresh: true);
        // Geri bilgi: 30 sn içinde gelmezse kullanıcıyı takılı bırakma.
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            // If OnInventory already cleared _loading, the timeout does nothing. A second refresh
            // within 30 s shares the flag, so an earlier timer can end the later wait early.
            if (!_loading) return;
            _loading = false;
            _envanterUyari = "Makine 30 saniyede envanter göndermedi. Makine kapanmış olabilir; açıksa sebep ajanın kendi günlüğünde yazar (kurulum klasöründe agent-oturum.log).";
            await InvokeAsync(StateHasChanged);
        });
    }

    void MisafirAc() => _misafirAcik = true;

    void PaneleDon() => Oturumlar.ActivatePage();

    void GoBack()
    {
        // Session keys have the form "<AgentId>:detay"; when this page is open as a session it is
        // closed, otherwise the browser navigates back to the root.
        var key = AgentId + ":detay";
        if (Oturumlar.Bul(key) != null)
            Oturumlar.RemoveSession(key);
        else
            Gezi.Geri("/");
    }

    // Oturum açmadan önce makinedeki kullanıcıdan KVKK onayı alır.
    async Task OturumAc(string tur, bool? izle = null)
    {
        // Blocks a second consent request while one is pending; the finally block always clears
        // the flag, whether consent is refused or an exception is thrown.
        if (_onayBekleniyor) return;
        var ad = _agent?.MachineName ?? AgentId;
        _onayBekleniyor = true;
        _onayMetni = "Onay durumu soruluyor...";
        StateHasChanged();
        try
        {
            var sonuc = await KvkkOnay.OnayAlAsync(AgentId, Auth.CurrentUser?.DisplayName ?? "IT Admin",
                bekleniyorBildir: () => InvokeAsync(() => { _onayMetni = $"{ad} ekranında onay bekleniyor..."; StateHasChanged(); }));
            if (!sonuc.Ok)
            {
                Bildirim.Hata(sonuc.Mesaj);
                return;
            }
            // A session opens only after the remote user has consented; on refusal the message is
            // shown and nothing opens.
            Oturumlar.Ac(AgentId, ad, tur, izle);
        }
        finally
        {
            _onayBekleniyor = false;
            _onayMetni = "";
            StateHasChanged();
        }
    }

    Task GoToRemote() => OturumAc("uzak");
    Task GoToRemoteIzle() => OturumAc("uzak", izle: true);
    Task GoToFileManager() => OturumAc("dosya");

    void OnServiceList(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try
        {
            // Malformed JSON or a null result yields an empty list, so the tab shows no rows
            // instead of throwing inside the hub callback.
            _services = JsonSerializer.Deserialize<List<ServiceInfoItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _services = new(); }
        _servicesLoading = false;
        InvokeAsync(StateHasChanged);
    }

    void OnServiceCommandResult(string agentId, string serviceName, string command, string result)
    {
        if (agentId != AgentId) return;
        _ = InvokeAsync(async () =>
        {
            _serviceCommandResult = $"{serviceName}: {command} → {result}";
            StateHasChanged();
            // Servis komutu sonrası servis listesini yenile
            await Task.Delay(1000);
            await LoadServices();
        });
    }

    async Task ActivateServicesTab()
    {
        _activeTab = "services";
        // Loads only while the cached list is empty, so switching back to the tab reuses the
        // earlier result.
        if (_services.Count == 0) await LoadServices();
    }

    async Task LoadServices()
    {
        _servicesLoading = true;
        await HubService.RequestServices(AgentId);
        // Timeout — 30 saniyede cevap gelmezse yükleme durumunu kapat
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            // This only clears the spinner if no reply has arrived; the late list, if it ever
            // comes, still replaces _services.
            if (_servicesLoading)
            {
                _servicesLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    /// <summary>Filtrelenmiş başlangıç öğeleri — arama terimine göre ad/komut bazlı filtreleme.</summary>
    IEnumerable<StartupItemInfo> FilteredStartupItems
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_startupSearch))
            {
                return _startupItems.Where(s =>
                    MerkezKontrol.Shared.AramaMetni.Icerir(s.Name, _startupSearch) ||
                    MerkezKontrol.Shared.AramaMetni.Icerir(s.Command, _startupSearch));
            }
            return _startupItems;
        }
    }

    async Task DoServiceCommand(string serviceName, string command)
    {
        await HubService.ServiceCommand(AgentId, serviceName, command);
    }

    async Task RunWinSat()
    {
        _winSatRunning = true;
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "run", "winsat formal");
    }

    // ── Startup Items ──

    void OnStartupItemsList(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try
        {
            _startupItems = JsonSerializer.Deserialize<List<StartupItemInfo>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _startupItems = new(); }
        _startupLoading = false;
        InvokeAsync(StateHasChanged);
    }

    void OnStartupItemToggleResult(string agentId, string registryPath, bool enabled, string result)
    {
        if (agentId != AgentId) return;
        _ = InvokeAsync(async () =>
        {
            _startupCommandResult = (enabled ? "Etkinleştir" : "Devre Dışı") + " → " + result;
            StateHasChanged();
            await Task.Delay(1000);
            await LoadStartupItems();
        });
    }

    async Task ActivateStartupTab()
    {
        _activeTab = "startup";
        if (_startupItems.Count == 0) await LoadStartupItems();
    }

    async Task LoadStartupItems()
    {
        _startupLoading = true;
        await HubService.RequestStartupItems(AgentId);
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            if (_startupLoading)
            {
                _startupLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    // ── Scheduled Tasks ──

    async Task ActivateScheduledTasksTab()
    {
        _activeTab = "schtasks";
        if (_scheduledTasks.Count == 0) await LoadScheduledTasks();
    }

    async Task LoadScheduledTasks()
    {
        _schtaskLoading = true;
        StateHasChanged();
        await HubService.RequestScheduledTasks(AgentId);
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            if (_schtaskLoading)
            {
                _schtaskLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    void OnScheduledTasksList(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try
        {
            _scheduledTasks = JsonSerializer.Deserialize<List<ScheduledTaskItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _scheduledTasks = new(); }
        _schtaskLoading = false;
        InvokeAsync(StateHasChanged);
    }

    void OnScheduledTaskResult(string agentId, string command, string result)
    {
        if (agentId != AgentId) return;
        // _schtaskBusy is cleared here, off the renderer's context, and drawn by the
        // StateHasChanged inside InvokeAsync below.
        _schtaskBusy = false;
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            await Task.Delay(1000);
            await LoadScheduledTasks();
        });
    }

    async Task CreateScheduledTask()
    {
        var dto = new
        {
            Name = _newTaskName,
            Command = _newTaskCommand,
            Schedule = _newTaskSchedule,
            Time = _newTaskTime,
            Date = _newTaskDate,
            Days = _newTaskDays,
            Interval = _newTaskInterval,
            RunAsSystem = _newTaskRunAsSystem
        };
        var json = JsonSerializer.Serialize(dto);
        // For "create" the second argument carries the serialized task JSON; for the other
        // commands it is the task name.
        await HubService.ScheduledTaskCommand(AgentId, json, "create");
        _showCreateTask = false;
        _newTaskName = "";
        _newTaskCommand = "";
        _newTaskSchedule = "once";
        _newTaskTime = "12:00";
        _newTaskDate = null;
        _newTaskDays = null;
        _newTaskInterval = 1;
        _newTaskRunAsSystem = true;
        // The spinner stays on until OnScheduledTaskResult triggers a reload, which sets a fresh
        // 30 s timeout.
        _schtaskLoading = true;
        StateHasChanged();
    }

    async Task DeleteScheduledTask(string name)
    {
        _schtaskBusy = true;
        await HubService.ScheduledTaskCommand(AgentId, name, "delete");
        _schtaskLoading = true;
        StateHasChanged();
    }

    async Task RunScheduledTask(string name)
    {
        _schtaskBusy = true;
        StateHasChanged();
        // Busy is cleared as soon as the command is sent, without waiting for the result event.
        await HubService.ScheduledTaskCommand(AgentId, name, "run");
        _schtaskBusy = false;
        StateHasChanged();
    }

    async Task ToggleScheduledTask(string name, bool enable)
    {
        _schtaskBusy = true;
        await HubService.ScheduledTaskCommand(AgentId, name, enable ? "enable" : "disable");
        _schtaskLoading = true;
        StateHasChanged();
    }

    // ── Bulk Schtasks selection ──

    void ToggleTaskSelection(string name)
    {
        if (!_selectedTasks.Remove(name))
            _selectedTasks.Add(name);
        StateHasChanged();
    }

    void ToggleSelectAllTasks()
    {
        var allNames = FilteredScheduledTasks.Select(t => t.Name).ToList();
        // Comparing counts treats the set as "all selected" when sizes match, even if the selected
        // names came from another filter.
        if (_selectedTasks.Count == allNames.Count)
        {
            _selectedTasks.Clear();
        }
        else
        {
            _selectedTasks.Clear();
            foreach (var name in allNames) _selectedTasks.Add(name);
        }
        StateHasChanged();
    }

    async Task DeleteSelectedTasks()
    {
        if (_selectedTasks.Count == 0) return;
        _schtaskBusy = true;
        StateHasChanged();
        // A snapshot is iterated so the selection set can change during the awaits without
        // breaking the loop.
        var toDelete = _selectedTasks.ToList();
        foreach (var name in toDelete)
        {
            await HubService.ScheduledTaskCommand(AgentId, name, "delete");
            // Deletes are sent one at a time, 500 ms apart; with N tasks the loop takes about N ×
            // 0.5 s before the final reload.
            await Task.Delay(500);
        }
        _selectedTasks.Clear();
        _schtaskBusy = false;
        _schtaskLoading = true;
        StateHasChanged();
        await Task.Delay(2000);
        await LoadScheduledTasks();
    }

    async Task ToggleStartupItem(string registryPath, bool enabled)
    {
        await HubService.SetStartupItemEnabled(AgentId, registryPath, enabled);
    }

    // ── Event Log ──

    void OnEventLog(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try
        {
            _eventLogs = JsonSerializer.Deserialize<List<EventLogItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _eventLogs = new(); }
        _eventLogsLoading = false;
        InvokeAsync(StateHasChanged);
    }

    async Task ActivateEventLogTab()
    {
        _activeTab = "eventlog";
        if (_eventLogs.Count == 0) await LoadEventLogs();
    }

    async Task LoadEventLogs()
    {
        _eventLogsLoading = true;
        _eventPage = 0;
        // Requests at most 300 entries; an empty level filter is sent as null. _eventPage resets
        // so paging starts from the first page of the new result.
        await HubService.RequestEventLogs(AgentId, _eventLogName, string.IsNullOrEmpty(_eventLogLevel) ? null : _eventLogLevel, 300);
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            if (_eventLogsLoading)
            {
                _eventLogsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    async Task ClearEventLog()
    {
        _eventLogClearing = true;
        StateHasChanged();
        await HubService.ClearEventLog(AgentId, _eventLogName);
    }

    void OnClearEventLogResult(string agentId, bool success, string message)
    {
        if (agentId != AgentId) return;
        _eventLogClearing = false;
        // On success the local list is emptied without a reload; on failure the current entries
        // stay.
        if (success) _eventLogs.Clear();
        InvokeAsync(StateHasChanged);
    }

    // ── Installed Apps ──

    void OnInstalledApps(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try
        {
            _installedApps = JsonSerializer.Deserialize<List<InstalledAppItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { _installedApps = new(); }
        _appsLoading = false;
        InvokeAsync(StateHasChanged);
    }

    void OnUninstallProgress(string agentId, string appName, string status, int progress, string message)
    {
        if (agentId != AgentId) return;
        // Only the terminal statuses "Completed" and "Failed" clear the in-progress marker;
        // intermediate progress events just re-render.
        if (status == "Completed" || status == "Failed")
        {
            _uninstallingApp = "";
            _uninstallMessage = status == "Completed"
                ? $"✓ {appName} başarıyla kaldırıldı."
                : $"✗ {appName} kaldırılamadı: {message}";
            _ = InvokeAsync(async () =>
            {
                StateHasChanged();
                // Kaldırma sonrası listeyi yenile
                await Task.Delay(1500);
                // After 1.5 s the list is reloaded, and the result message is cleared 5 s after
                // that.
                await LoadInstalledApps();
                // 5 saniye sonra mesajı temizle
                await Task.Delay(5000);
                _uninstallMessage = "";
                StateHasChanged();
            });
        }
        InvokeAsync(StateHasChanged);
    }

    async Task ActivateInstalledAppsTab()
    {
        _activeTab = "installed-apps";
        if (_installedApps.Count == 0) await LoadInstalledApps();
    }

    async Task LoadInstalledApps()
    {
        _appsLoading = true;
        await HubService.RequestInstalledApps(AgentId);
        _ = Task.Run(async () =>
        {
            await Task.Delay(30000);
            if (_appsLoading)
            {
                _appsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    void ConfirmUninstall(string appName, string uninstallString)
    {
        _pendingUninstallName = appName;
        _pendingUninstallString = uninstallString;
        _showUninstallConfirm = true;
    }

    async Task UninstallApp()
    {
        _showUninstallConfirm = false;
        // The pending name and string set by ConfirmUninstall are used, so this must follow a
        // confirmation.
        _uninstallingApp = _pendingUninstallName;
        _uninstallMessage = "";
        await HubService.UninstallSoftware(AgentId, _pendingUninstallString, _pendingUninstallName);
    }
}
