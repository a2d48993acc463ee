/*
 * Drives an agent detail page's remote actions: power and logoff commands, custom cmd or
 * PowerShell scripts, WMI repair, process listing and killing, profile deletion, device-group
 * membership, auto-shutdown mode and uptime loading. Outgoing actions go through HubService calls,
 * and their outcomes arrive later through hub event handlers that drop events for other agents and
 * re-render through InvokeAsync. Many actions prepend a timestamped line to _remoteResult, so the
 * newest entry is shown first. REST data comes from ApiClient, and most load failures are
 * swallowed into empty or unchanged state. DisposeAsync detaches the hub handlers when the page
 * goes away.
 */
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail : System.IAsyncDisposable
{
    /// <summary>
    /// Receives every agent's command results from the hub. A "run" result ends a pending WinSAT
    /// run, and a WMI repair or reset result ends the repair flag; both then schedule an inventory
    /// refresh on the component dispatcher after a delay.
    /// </summary>
    private void OnRemoteCommandResult(string agentId, string command, string result)
    {
        // Hub events are broadcast for all agents, so results for other agents are ignored here.
        if (agentId != AgentId) return;
        // The new line is prepended: if the log holds "A\n", a "lock" result gives "[10:15:02]
        // lock: ok\nA\n".
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] {command}: {result}\n{_remoteResult}";
        if (command == "run" && _winSatRunning)
        {
            _winSatRunning = false;
            _ = InvokeAsync(async () => { await System.Threading.Tasks.Task.Delay(2000); await RefreshInventory(); });
        }
        if (command == "repair-wmi" || command == "reset-wmi")
        {
            _wmiRepairing = false;
            _ = InvokeAsync(async () => { await System.Threading.Tasks.Task.Delay(3000); await RefreshInventory(); });
        }
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Maps command keys to Turkish button labels for the confirmation dialog; unknown keys are
    /// shown as they are.
    /// </summary>
    private static string RemoteCommandLabel(string cmd) => cmd switch
    {
        "restart" => "Yeniden Başlat",
        "shutdown" => "Kapat",
        "lock" => "Ekranı Kilitle",
        "logoff" => "Oturumu Kapat",
        "cancel-shutdown" => "Kapanma İptal",
        _ => cmd
    };

    /// <summary>
    /// Only stages the command and opens the dialog; nothing is sent until ExecuteRemoteCommand
    /// runs with the staged value.
    /// </summary>
    private void ConfirmRemoteCommand(string command)
    {
        _pendingRemoteCmd = command;
        _pendingRemoteCmdLabel = RemoteCommandLabel(command);
        _showRemoteConfirm = true;
    }

    /// <summary>
    /// Sends the staged command. The outcome arrives later through OnRemoteCommandResult, not from
    /// this await.
    /// </summary>
    private async Task ExecuteRemoteCommand()
    {
        _showRemoteConfirm = false;
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] {_pendingRemoteCmd} komutu gönderiliyor...\n{_remoteResult}";
        await HubService.RemoteCommand(AgentId, _pendingRemoteCmd);
    }

    private void ConfirmSessionLogoff(UserSessionInfo s) => _pendingLogoffSession = s;

    /// <summary>
    /// The pending session is read and cleared before the await, so a repeated click finds null and
    /// returns without sending twice.
    /// </summary>
    private async Task ExecuteSessionLogoff()
    {
        var s = _pendingLogoffSession;
        _pendingLogoffSession = null;
        if (s == null) return;
        // A positive session id targets that session, e.g. SessionId 2 gives "logoffsid:2";
        // otherwise the user name is used, as in "logoff:<username>".
        var cmd = s.SessionId > 0 ? $"logoffsid:{s.SessionId}" : $"logoff:{s.Username}";
        string msg = await HubService.SendSystemCommand(AgentId, cmd);
        // SendSystemCommand returns error text, and a null or empty string is taken as success.
        if (!string.IsNullOrEmpty(msg)) Bildirim.Hata($"{s.Username} oturumu kapatılamadı: {msg}");
        else
        {
            Bildirim.Bilgi($"{s.Username} oturumunu kapatma komutu gönderildi.");
            _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] {s.Username} oturumu kapatma komutu gönderildi ({cmd}).\n{_remoteResult}";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Skips the call without the autoshutdown.view permission; any request failure leaves the
    /// previous state untouched.
    /// </summary>
    private async Task LoadAutoShutdownState()
    {
        if (!Auth.HasPermission("autoshutdown.view")) return;
        try {
            var http = ApiClient.Create();
            var resp = await http.GetFromJsonAsync<AutoShutdownStateResponse>($"api/AutoShutdown/agent-state/{AgentId}");
            // A null response counts as the feature being off.
            _autoShutdownFeatureOn = resp?.FeatureEnabled ?? false;
            _autoShutdownState = resp?.State;
        } catch { }
    }

    /// <summary>
    /// Posts the mode for this one agent, then reloads the state so the view shows what the server
    /// now holds; errors are shown as translated messages.
    /// </summary>
    private async Task SetAutoShutdownMode(string mode)
    {
        try {
            var http = ApiClient.Create();
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PostAsJsonAsync("api/AutoShutdown/set-mode",
                new { agentIds = new List<string> { AgentId }, mode }));
            await LoadAutoShutdownState();
            StateHasChanged();
        } catch (System.Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Clears the repair flag 3 seconds after sending, even if no result has arrived;
    /// OnRemoteCommandResult also clears it when the result comes.
    /// </summary>
    private async Task RepairWmi()
    {
        _wmiRepairing = true;
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] WMI onarımı başlatılıyor...\n{_remoteResult}";
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "repair-wmi");
        await Task.Delay(3000);
        _wmiRepairing = false;
    }

    /// <summary>
    /// Same flow as RepairWmi but sends "reset-wmi", which OnRemoteCommandResult also recognises.
    /// </summary>
    private async Task ResetWmi()
    {
        _wmiRepairing = true;
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] WMI sıfırlanıyor (resetrepository)...\n{_remoteResult}";
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "reset-wmi");
        await Task.Delay(3000);
        _wmiRepairing = false;
    }

    /// <summary>
    /// Logs locally and sends the command; any reply appears through OnRemoteCommandResult.
    /// </summary>
    private async Task CleanupOldFiles()
    {
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] Eski dosyalar temizleniyor...\n{_remoteResult}";
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "cleanup-old-files");
    }

    /// <summary>
    /// Logs first, then sends "restart-agent"; its reply, if any, arrives through
    /// OnRemoteCommandResult.
    /// </summary>
    private async Task RestartAgent()
    {
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] Agent servisi yeniden başlatılıyor...\n{_remoteResult}";
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "restart-agent");
    }

    /// <summary>
    /// Any script type other than "cmd" is treated as PowerShell.
    /// </summary>
    private void BetikSecildi(BetikKutuphanesi.BetikSecimi b)
    {
        _cmdType = b.Tur == "cmd" ? "cmd" : "powershell";
        _cmdText = b.Icerik;
    }

    /// <summary>
    /// Loads the chosen script into the editor fields, then runs it at once through the same path
    /// as a typed command.
    /// </summary>
    private async Task BetikCalistir(BetikKutuphanesi.BetikSecimi b) { BetikSecildi(b); await RunCustomCommand(); }

    /// <summary>
    /// Blank text is ignored. PowerShell text is wrapped by UzakKomut.PowerShell, while cmd text
    /// gets a "cmd.exe /c " prefix, and the result is sent as the "run" command's argument.
    /// </summary>
    private async Task RunCustomCommand()
    {
        if (string.IsNullOrWhiteSpace(_cmdText)) return;
        _cmdRunning = true;
        StateHasChanged();
        string psCmd = _cmdType == "powershell"
            ? Web.Services.UzakKomut.PowerShell(_cmdText)
            : "cmd.exe /c " + _cmdText;
        _remoteResult = $"[{Saat.Simdi:HH:mm:ss}] > {_cmdText}\n{_remoteResult}";
        StateHasChanged();
        await HubService.RemoteCommand(AgentId, "run", psCmd);
        // The running flag ends when the send completes, not when the agent's output arrives.
        _cmdRunning = false;
    }

    /// <summary>
    /// Uses binary units: 1,610,612,736 bytes is at least 1,073,741,824, giving "1.5 GB". Anything
    /// under 1 MiB, zero included, is shown in KB.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1099511627776 ? $"{bytes / 1099511627776.0:F1} TB" :
        bytes >= 1073741824 ? $"{bytes / 1073741824.0:F1} GB" :
        bytes >= 1048576 ? $"{bytes / 1048576.0:F1} MB" : $"{bytes / 1024.0:F1} KB";

    /// <summary>
    /// Uses decimal units with no fraction digits, so 100,000,000 bps gives "100 Mbps".
    /// </summary>
    private static string FormatSpeed(long bps) =>
        bps >= 1000000000 ? $"{bps / 1000000000.0:F0} Gbps" :
        bps >= 1000000 ? $"{bps / 1000000.0:F0} Mbps" : $"{bps / 1000.0:F0} Kbps";

    /// <summary>
    /// Only a bare 12-character MAC is split into pairs, e.g. "001A2B3C4D5E" becomes
    /// "00:1A:2B:3C:4D:5E"; other inputs are returned unchanged.
    /// </summary>
    private static string FormatMac(string? mac) =>
        string.IsNullOrEmpty(mac) || mac.Length != 12 ? mac! :
        string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));

    /// <summary>
    /// Copies the map with a case-insensitive comparer so FormatUserWithName matches names
    /// regardless of case; on failure the previous map stays.
    /// </summary>
    private async Task LoadUserDisplayNames()
    {
        try
        {
            var http = ApiClient.Create();
            var result = await http.GetFromJsonAsync<Dictionary<string, string>>("api/Agents/user-display-names");
            if (result != null) _userDisplayNames = new Dictionary<string, string>(result, StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    private string FormatUserWithName(string? user)
    {
        if (string.IsNullOrEmpty(user)) return "—";
        // Extract username (case-insensitive match)
        var username = user.Contains('\\') ? user[(user.IndexOf('\\') + 1)..] : user;
        // A domain prefix is stripped for the lookup, so "CORP\\ayse" looks up "ayse" but keeps
        // the full form in the output.
        if (_userDisplayNames.TryGetValue(username, out var displayName) && !string.IsNullOrEmpty(displayName))
            return $"{user} ({displayName})";
        return user;
    }

    /// <summary>
    /// Tries a general DateTime parse first. Otherwise it reads a WMI-style yyyyMMddHHmm prefix
    /// from strings of at least 14 characters. Shorter, unparsable or out-of-range values are
    /// returned unchanged.
    /// </summary>
    private static string FormatWmiDate(string? wmiDate)
    {
        if (string.IsNullOrEmpty(wmiDate)) return "";
        // Already a DateTime string (e.g., "2026-02-01 10:30")
        if (DateTime.TryParse(wmiDate, out var parsed)) return parsed.ToString("dd.MM.yyyy HH:mm");
        if (wmiDate.Length < 14) return wmiDate;
        try
        {
            var year = int.Parse(wmiDate[..4]);
            var month = int.Parse(wmiDate[4..6]);
            var day = int.Parse(wmiDate[6..8]);
            var hour = int.Parse(wmiDate[8..10]);
            var min = int.Parse(wmiDate[10..12]);
            var dt = new DateTime(year, month, day, hour, min, 0);
            return dt.ToString("dd.MM.yyyy HH:mm");
        }
        catch { return wmiDate; }
    }

    /// <summary>
    /// Loads all groups, then the ids of groups this device already belongs to; any failure empties
    /// both.
    /// </summary>
    private async Task LoadDeviceGroups()
    {
        try
        {
            var http = ApiClient.Create();
            _deviceGroups = await http.GetFromJsonAsync<List<GroupListDto>>("api/DeviceGroup") ?? new();
            // Load existing group memberships for this device
            var existing = await http.GetFromJsonAsync<List<int>>($"api/DeviceGroup/device-groups/{AgentId}");
            _existingGroupIds = existing != null ? new HashSet<int>(existing) : new();
        }
        catch { _deviceGroups = new(); _existingGroupIds = new(); }
    }

    /// <summary>
    /// A selected id of 0 means no group is chosen. The member is identified by machine name,
    /// falling back to AgentId.
    /// </summary>
    private async Task AddToGroup()
    {
        if (_selectedGroupIdForAdd == 0) return;
        _addingToGroup = true; _groupAddMsg = ""; StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            var identifier = _agent?.MachineName ?? AgentId;
            var resp = await http.PostAsJsonAsync($"api/DeviceGroup/{_selectedGroupIdForAdd}/members",
                new { identifier, displayName = identifier, memberType = "Computer" });
            if (resp.IsSuccessStatusCode)
            {
                _groupAddMsg = $"{identifier} gruba eklendi.";
                _groupAddOk = true;
                // Updates the local membership set and resets the picker so the view reflects the
                // add without reloading groups.
                _existingGroupIds.Add(_selectedGroupIdForAdd);
                _selectedGroupIdForAdd = 0;
            }
            else
            {
                _groupAddMsg = "Eklenemedi — zaten ekli.";
                _groupAddOk = false;
            }
        }
        catch (Exception ex) { _groupAddMsg = "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex); _groupAddOk = false; }
        _addingToGroup = false;
    }

    /// <summary>
    /// Detaches each hub handler so a disposed page no longer receives or renders events; each line
    /// must pair with a matching subscription.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        HubService.YaziciAyariSonucu -= YaziciAyariGeldi;
        HubService.YaziciUygulamaSonucu -= YaziciUygulamaSonucuGeldi;
        HubService.OnAgentListReceived -= OnAgentList;
        HubService.OnAgentStatusChanged -= OnAgentChanged;
        HubService.OnInventoryReceived -= OnInventory;
        HubService.OnServiceListReceived -= OnServiceList;
        HubService.OnServiceCommandResult -= OnServiceCommandResult;
        HubService.OnStartupItemsReceived -= OnStartupItemsList;
        HubService.OnSetStartupItemResult -= OnStartupItemToggleResult;
        HubService.OnScheduledTasksReceived -= OnScheduledTasksList;
        HubService.OnScheduledTaskCommandResult -= OnScheduledTaskResult;
        HubService.OnRemoteCommandResult -= OnRemoteCommandResult;
        HubService.OnEventLogReceived -= OnEventLog;
        HubService.OnClearEventLogResult -= OnClearEventLogResult;
        HubService.OnInstalledAppsReceived -= OnInstalledApps;
        HubService.OnUninstallProgress -= OnUninstallProgress;
        HubService.OnComputerDescriptionResult -= OnDescriptionResult;
        HubService.OnDeleteUserProfileResult -= OnDeleteProfileResult;
        HubService.OnProcessListReceived -= OnProcessList;
        HubService.OnKillProcessResult -= OnKillResult;
    }

    /// <summary>
    /// Recomputed on every read: optionally keeps windowed processes, filters by name or title,
    /// then sorts, with memory as the default field. For "yuzde", a missing CPU percent sorts as
    /// -1, and ties are broken by memory.
    /// </summary>
    private IEnumerable<ProcessItem> FilteredProcesses
    {
        get
        {
            var list = _processes.AsEnumerable();
            if (_showOnlyWindowed) list = list.Where(p => p.HasWindow);
            if (!string.IsNullOrWhiteSpace(_processSearch))
                list = list.Where(p => MerkezKontrol.Shared.AramaMetni.Icerir(p.Name, _processSearch)
                    || MerkezKontrol.Shared.AramaMetni.Icerir(p.Title, _processSearch));
            list = _procSortField switch
            {
                "name" => _procSortAsc ? list.OrderBy(p => p.Name) : list.OrderByDescending(p => p.Name),
                "cpu" => _procSortAsc ? list.OrderBy(p => p.CpuSeconds) : list.OrderByDescending(p => p.CpuSeconds),
                "yuzde" => _procSortAsc ? list.OrderBy(p => p.CpuYuzde ?? -1).ThenBy(p => p.MemoryMb) : list.OrderByDescending(p => p.CpuYuzde ?? -1).ThenByDescending(p => p.MemoryMb),
                _ => _procSortAsc ? list.OrderBy(p => p.MemoryMb) : list.OrderByDescending(p => p.MemoryMb)
            };
            return list;
        }
    }

    /// <summary>
    /// Clicking the current field flips direction. A new field starts ascending only for "name", so
    /// numeric columns begin with the largest values.
    /// </summary>
    private void SortProcesses(string field)
    {
        if (_procSortField == field) _procSortAsc = !_procSortAsc;
        else { _procSortField = field; _procSortAsc = field == "name"; }
    }
    private string ProcSortIcon(string field) => _procSortField == field ? (_procSortAsc ? "▲" : "▼") : "";

    /// <summary>
    /// Under one second gives "0 sn". 3725 seconds gives "1 sa 02 dk", and 75 seconds gives "1 dk
    /// 15 sn".
    /// </summary>
    private static string FormatCpuTime(double seconds)
    {
        if (seconds < 1) return "0 sn";
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours} sa {ts.Minutes:D2} dk";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes} dk {ts.Seconds:D2} sn";
        return $"{ts.Seconds} sn";
    }

    /// <summary>
    /// Loads only when the list is empty, so switching tabs again keeps the cached list.
    /// </summary>
    private async Task ActivateProcessTab()
    {
        _activeTab = "processes";
        if (_processes.Count == 0) await LoadProcesses();
    }

    /// <summary>
    /// After requesting the list, a background timer clears the loading flag after 30 seconds if
    /// OnProcessList has not already done so.
    /// </summary>
    private async Task LoadProcesses()
    {
        _processesLoading = true; StateHasChanged();
        await HubService.RequestProcessList(AgentId);
        // Timeout fallback
        _ = Task.Run(async () => { await Task.Delay(30000); if (_processesLoading) { _processesLoading = false; await InvokeAsync(StateHasChanged); } });
    }

    /// <summary>
    /// Deserializes case-insensitively; malformed JSON yields an empty list rather than an error.
    /// </summary>
    private void OnProcessList(string agentId, string json)
    {
        if (agentId != AgentId) return;
        try { _processes = System.Text.Json.JsonSerializer.Deserialize<List<ProcessItem>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new(); }
        catch { _processes = new(); }
        _processesLoading = false;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Captures name, id and memory for the confirmation dialog, which ExecuteKillProcess later
    /// sends.
    /// </summary>
    private void ConfirmKillProcess(ProcessItem proc)
    {
        _pendingKillName = proc.Name;
        _pendingKillPid = proc.Id;
        _pendingKillMem = proc.MemoryMb;
        _showKillConfirm = true;
    }

    /// <summary>
    /// _killingPid marks the row as in progress until OnKillResult resets it to 0.
    /// </summary>
    private async Task ExecuteKillProcess()
    {
        _showKillConfirm = false;
        _killingPid = _pendingKillPid;
        _killMessage = "";
        await HubService.KillProcess(AgentId, _pendingKillPid, _pendingKillName);
    }

    /// <summary>
    /// Shows the result. On success it waits 1.5 seconds and reloads processes, and the message is
    /// cleared 5 seconds after that, or 5 seconds after a failure.
    /// </summary>
    private void OnKillResult(string agentId, string processName, bool success, string message)
    {
        if (agentId != AgentId) return;
        _ = InvokeAsync(async () => { _killingPid = 0; _killMessage = message; _killSuccess = success; StateHasChanged();
            if (success) { await Task.Delay(1500); await LoadProcesses(); }
            await Task.Delay(5000); _killMessage = ""; StateHasChanged(); });
    }

    /// <summary>
    /// Zero or negative sizes show "—"; 1536 MB shows "1.5 GB".
    /// </summary>
    private static string FormatSize(long mb) => mb <= 0 ? "—" : mb >= 1024 ? $"{mb / 1024.0:F1} GB" : $"{mb} MB";

    /// <summary>
    /// The flag is normally cleared by OnDeleteProfileResult, and here only when sending throws.
    /// </summary>
    private async Task DeleteSingleProfile(UserProfileDto profile)
    {
        _profileDeleting = true; StateHasChanged();
        try
        {
            await HubService.DeleteUserProfile(AgentId, profile.Sid, profile.ProfilePath);
        }
        catch { _profileDeleting = false; }
    }

    /// <summary>
    /// Sends deletions one at a time, ignoring each failure. The busy flag is cleared by the first
    /// result event that arrives.
    /// </summary>
    private async Task CleanStaleProfiles(List<UserProfileDto> profiles)
    {
        _profileDeleting = true; StateHasChanged();
        foreach (var p in profiles)
        {
            try { await HubService.DeleteUserProfile(AgentId, p.Sid, p.ProfilePath); }
            catch { }
        }
    }

    private void OnDeleteProfileResult(string agentId, bool success, string message)
    {
        if (agentId != AgentId) return;
        _profileDeleting = false;
        // A successful delete removes every history entry whose user name appears in the result
        // message.
        if (success) _userHistory.RemoveAll(u => message.Contains(u.UserName));
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task LoadSwitchPorts()
    {
        try
        {
            var http = ApiClient.Create();
            _switchPorts = await http.GetFromJsonAsync<List<SwitchPortDto>>($"api/NetworkScan/switch-ports-by-agent/{AgentId}") ?? new();
        }
        catch { _switchPorts = new(); }
    }

    /// <summary>
    /// Drops ":", "-" and "." and uppercases both sides, so "00-1a-2b-3c-4d-5e" matches
    /// "001A.2B3C.4D5E".
    /// </summary>
    private SwitchPortDto? GetSwitchPortInfo(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return null;
        var normalized = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        return _switchPorts.FirstOrDefault(s =>
            s.MacAddress.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant() == normalized);
    }

    /// <summary>
    /// Loads profile history only the first time, when the list is empty.
    /// </summary>
    private async Task ActivateUsersTab()
    {
        _activeTab = "users";
        if (_userHistory.Count == 0) await LoadUserHistory();
    }

    private async Task LoadUserHistory()
    {
        try
        {
            var http = ApiClient.Create();
            _userHistory = await http.GetFromJsonAsync<List<UserProfileDto>>($"api/Agents/{AgentId}/user-profiles") ?? new();
        }
        catch { _userHistory = new(); }
    }

    /// <summary>
    /// Loads uptime only while no day rows exist.
    /// </summary>
    private async Task ActivateUptimeTab()
    {
        _activeTab = "uptime";
        if (_uptimeDayRows.Count == 0) await LoadUptimeData();
    }

    /// <summary>
    /// Requests _uptimeDays of events. Each event's type is its Reason, or "boot" or "shutdown"
    /// from IsOnline, and the events are passed to BuildUptimeRows; a missing list or any failure
    /// clears the rows.
    /// </summary>
    private async Task LoadUptimeData()
    {
        _uptimeLoading = true; StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            var result = await http.GetFromJsonAsync<UptimeApiResponse>($"api/Agents/{AgentId}/uptime?days={_uptimeDays}",
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (result?.Events != null)
            {
                var events = result.Events.Select(e => new PowerEventDto
                {
                    Timestamp = e.Timestamp,
                    Type = e.Reason ?? (e.IsOnline ? "boot" : "shutdown")
                }).ToList();
                BuildUptimeRows(events);
            }
            else _uptimeDayRows = new();
        }
        catch { _uptimeDayRows = new(); }
        _uptimeLoading = false; StateHasChanged();
    }
}
