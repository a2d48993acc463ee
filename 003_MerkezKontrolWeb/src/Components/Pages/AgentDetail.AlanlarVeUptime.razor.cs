/*
 * Backs the uptime, session log, USB log, AD user, note and tag parts of the agent detail page.
 * The tab methods set `_activeTab` and load their data only the first time, while the list is
 * still empty. Each loader builds an HTTP client from `ApiClient`, fills the page's fields from
 * JSON and calls `StateHasChanged` so the spinners and results render. `BuildUptimeRows` turns raw
 * power events into per-day, per-hour online percentages and tooltips. Tag and note edits first
 * send the change to the server and then reload the list, so the page shows what the server holds
 * rather than a local guess.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private KvkkOnayAkisi KvkkOnay { get; set; } = default!;
    [Inject] private RemoteSessionService Oturumlar { get; set; } = default!;
    [Inject] private GeziGecmisi Gezi { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private LocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private KunyeSorguAyari KunyeSorgu { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    List<MakineDagitimDto> _dagitimlar = new();

    [Parameter] public string AgentId { get; set; } = "";
    [Parameter] public bool IsVisible { get; set; } = true;

    // Tesis adı / tedarikçi / canlı talepler / son aktivite (Genel sekmesi)
    private string _tesisAdi = "";
    private string _tedarikci = "";
    private List<TalepSatiri> _talepler = new();
    private List<GecmisSatiri> _gecmis = new();

    /// <summary>
    /// Holds the key of the visible tab; `ActivateSessionsTab` and `ActivateUsbTab` switch it to
    /// "sessions" and "usb".
    /// </summary>
    private string _activeTab = "overview";

    // Yazıcı profili (Yazıcılar sekmesi) durumu
    private string _profilHedefYazici = "";
    private string _profilHedefSurucu = "";
    private List<YaziciProfilOzeti> _uygunProfiller = new();
    private List<YaziciProfilOzeti> _ayniSurucuProfilleri = new();
    private string _yaziciSurucu = "";
    private string _profilAd = "";
    private string _profilAciklama = "";

    // Yazıcı kurma (Yazıcılar sekmesi) durumu
    private string _yaziciAdi = "";
    private string _yaziciDevMode = "";
    private List<ComputerPicker.PickerItem> _yaziciPickerItems = new();
    private readonly Dictionary<string, string> _yaziciSonuclar = new();
    private readonly Dictionary<string, string> _yaziciMakineAdlari = new();

    // Software
    private string _softwareSearch = "";

    // Hardware
    private List<TagInfo> _agentTags = new();
    private List<TagInfo> _availableTags = new();
    private string _computerDescription = "";
    private string _previousMachineName = "";
    private string _descriptionMessage = "";

    // Scheduled Tasks
    private List<ScheduledTaskItem> _scheduledTasks = new();
    private string _schtaskSearch = "";
    private readonly HashSet<string> _selectedTasks = new();
    private string _newTaskName = "";
    private string _newTaskCommand = "";
    private string _newTaskSchedule = "daily";
    private string _newTaskTime = "00:00";
    private string _newTaskDate = "";
    private string _newTaskDays = "";
    private int _newTaskInterval = 1;
    private bool _newTaskRunAsSystem = true;

    // Uptime
    private int _uptimeDays = 7;
    /// <summary>
    /// -1 means no hour in the range had data, so no percentage can be shown; otherwise an
    /// unrounded 0–100 value.
    /// </summary>
    private double _uptimePercent = -1;
    private List<UptimeDayRow> _uptimeDayRows = new();

    // Session Logs
    private List<SessionLogDto> _sessionLogs = new();
    private string _sessionFilterUser = "";
    private List<string> _sessionUsers = new();

    // Switch / Grup
    private List<SwitchPortDto> _switchPorts = new();
    private List<UserProfileDto> _userHistory = new();
    private Dictionary<string, string> _profileResults = new();
    private bool _kunyeEnabled = true;
    private string _kunyeNo = "";
    private string _kunyeEditValue = "";
    private Dictionary<string, string> _componentKunyes = new();
    private string _editingComponentKey = "";
    private string _editingComponentKunye = "";
    private List<ServiceInfoItem> _services = new();
    private string _serviceSearch = "";
    private string _serviceStatusFilter = "all";
    private string _serviceCommandResult = "";
    private List<StartupItemInfo> _startupItems = new();
    private string _startupSearch = "";
    private string _startupCommandResult = "";
    private List<EventLogItem> _eventLogs = new();
    private string _eventLogName = "Application";
    private string _eventLogLevel = "Error";
    private List<InstalledAppItem> _installedApps = new();
    private string _appSearch = "";
    private string _uninstallingApp = "";
    private string _uninstallMessage = "";
    private int _appPageSize = 50;
    private string _pendingUninstallName = "";
    private string _pendingUninstallString = "";
    private List<ProcessItem> _processes = new();
    private string _processSearch = "";
    private bool _showOnlyWindowed = true;
    private string _procSortField = "yuzde";
    private string _killMessage = "";
    private string _pendingKillName = "";
    private List<GroupListDto> _deviceGroups = new();
    private string _groupAddMsg = "";
    private string _remoteResult = "";
    private string _pendingRemoteCmd = "";
    private string _pendingRemoteCmdLabel = "";
    private string _cmdText = "";
    private string _cmdType = "powershell"; // "powershell" veya "cmd"
    private HashSet<int> _existingGroupIds = new();
    private string _envanterUyari = "";
    private string _onayMetni = "";
    /// <summary>
    /// Keys compare without regard to case, so differently cased spellings of the same user name
    /// find one entry.
    /// </summary>
    private Dictionary<string, string> _userDisplayNames = new(StringComparer.OrdinalIgnoreCase);

    private List<UsbLogDto> _usbLogs = new();
    private int _usbPage = 1;
    private int _usbPageSize = 50;
    /// <summary>
    /// Never below 1, even with no records. For example, 120 records at 50 per page gives ceil(2.4)
    /// = 3 pages, and 0 records gives Max(1, 0) = 1.
    /// </summary>
    private int _usbTotalPages => Math.Max(1, (int)Math.Ceiling(_usbTotalCount / (double)_usbPageSize));
    private string _deleteConfirmText = "";
    private string _deleteError = "";

    // Makine notları
    private List<NotDto> _notlar = new();
    private string _yeniNot = "";
    /// <summary>
    /// Sent as `herkeseAcik` by `NotEkle`; the checkbox starts ticked.
    /// </summary>
    private bool _notHerkeseAcik = true; // varsayılan herkese açık

    /// <summary>
    /// Turns the power events into one row per day with 24 hourly cells. Each hour starts in the
    /// state of the last event at or before its start. Every event inside the hour closes the
    /// running segment and switches the state. Minutes go to online, sleep or off, and the daily
    /// and period totals add them up.
    /// </summary>
    private void BuildUptimeRows(List<PowerEventDto> powerEvents)
    {
        // Olay listesi
        var events = new List<UptimeEvent>();
        // Event types not listed in the switch are dropped and do not affect any hour.
        foreach (var evt in powerEvents)
        {
            switch (evt.Type)
            {
                case "boot":
                case "wake":
                    events.Add(new UptimeEvent { Timestamp = evt.Timestamp, IsOnline = true, Reason = evt.Type });
                    break;
                case "shutdown":
                case "crash":
                case "disconnect":
                    events.Add(new UptimeEvent { Timestamp = evt.Timestamp, IsOnline = false, Reason = evt.Type });
                    break;
                // Sleep stays a separate reason so its minutes count as sleep, not off, and the
                // cell can be drawn as sleep.
                case "sleep":
                    events.Add(new UptimeEvent { Timestamp = evt.Timestamp, IsOnline = false, Reason = "sleep" });
                    break;
            }
        }
        // The events must be in time order, because `lastBefore` takes the last match and segment
        // lengths are measured from the previous event.
        events.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

        var rows = new List<UptimeDayRow>();
        var now = DateTimeOffset.Now;
        // `.Date` gives midnight of the first day, so every row starts at a whole day even though
        // `now` has a time of day.
        var start = now.AddDays(-_uptimeDays + 1).Date;
        double totalOn = 0, periodTotal = 0;
        double totalSleep = 0, totalOff = 0;

        // Yerel timezone offset (UTC'den ne kadar)
        var tzOffset = TimeZoneInfo.Local.GetUtcOffset(now);

        for (var d = start; d <= now.Date; d = d.AddDays(1))
        {
            var row = new UptimeDayRow {
                Date = d,
                HourPercents = new double[24],
                HourReasons = new string[24],
                HourTooltips = new string[24],
            };

            // Gün başlangıcı ve sonu — yerel timezone'da
            var dayStart = new DateTimeOffset(d, tzOffset);
            var dayEnd = dayStart.AddDays(1);
            // Today's row stops at the current moment, so a partly elapsed hour counts only the
            // minutes that have passed.
            if (dayEnd > now) dayEnd = now;

            for (int h = 0; h < 24; h++)
            {
                var hourStart = dayStart.AddHours(h);
                var hourEnd = hourStart.AddHours(1);

                // Gelecek saat → boş göster
                if (hourStart >= dayEnd)
                {
                    row.HourPercents[h] = -1;
                    row.HourReasons[h] = "";
                    row.HourTooltips[h] = "";
                    continue;
                }

                if (hourEnd > dayEnd) hourEnd = dayEnd;

                // Bu saat içindeki olaylar ve saatten önceki son olay
                var hourEvents = events.Where(e => e.Timestamp > hourStart && e.Timestamp < hourEnd).ToList();
                var lastBefore = events.Where(e => e.Timestamp <= hourStart).LastOrDefault();

                // Bu saatte hiçbir şekilde veri yoksa → boş göster
                bool hasAnyData = lastBefore != null || hourEvents.Count > 0;
                if (!hasAnyData)
                {
                    row.HourPercents[h] = -1;
                    row.HourReasons[h] = "";
                    row.HourTooltips[h] = "Veri yok";
                    continue;
                }

                // A day counts as having data once any of its hours does.
                row.HasData = true;

                double onlineMins = 0;
                double sleepMins = 0;
                double offMins = 0;
                var segStart = hourStart;
                bool isOnline;
                string reason;

                if (lastBefore != null)
                {
                    isOnline = lastBefore.IsOnline;
                    reason = lastBefore.Reason ?? "";
                }
                else
                {
                    // With no earlier event but events inside this hour, the time up to the first
                    // event counts as off.
                    isOnline = false; reason = "";
                }

                var tips = new List<string>();
                if (lastBefore != null && hourEvents.Count == 0)
                {
                    var stateText = GetReasonText(reason, isOnline);
                    // When the hour ends at midnight, `hourEnd.Hour` is 0, so 24 is shown instead,
                    // giving "23:00 - 24:00".
                    tips.Add($"{stateText} {h:00}:00 - {(hourEnd.Hour == 0 && hourEnd > hourStart ? 24 : hourEnd.Hour):00}:{hourEnd.Minute:00}");
                }

                foreach (var evt in hourEvents)
                {
                    // Worked example for 14:00–15:00 starting online, with a shutdown at 14:20 and
                    // a boot at 14:50: 20 online minutes, then 30 off, then the remaining 10
                    // online. That gives 30/60 = 50%.
                    double mins = (evt.Timestamp - segStart).TotalMinutes;
                    if (isOnline) onlineMins += mins;
                    else if (reason == "sleep") sleepMins += mins;
                    else offMins += mins;
                    var evtText = GetReasonText(evt.Reason, evt.IsOnline);
                    tips.Add($"{evtText} {evt.Timestamp.ToLocalTime():HH:mm}");
                    isOnline = evt.IsOnline;
                    reason = evt.Reason;
                    segStart = evt.Timestamp;
                }

                // The last segment runs from the final event, or the hour start, to the clipped
                // hour end, in whatever state is current.
                double remainMins = (hourEnd - segStart).TotalMinutes;
                if (isOnline) onlineMins += remainMins;
                else if (reason == "sleep") sleepMins += remainMins;
                else offMins += remainMins;

                // Only a partial current hour is shorter than 60 minutes; the percentage is taken
                // against the clipped length.
                var periodForHour = (hourEnd - hourStart).TotalMinutes;
                row.HourPercents[h] = periodForHour > 0 ? Math.Round(onlineMins / periodForHour * 100, 0) : -1;
                // "sleep" is chosen only when sleep minutes strictly exceed off minutes; a tie or
                // a fully online hour gives "off".
                row.HourReasons[h] = sleepMins > offMins ? "sleep" : "off";
                if (tips.Count == 0)
                {
                    var stateText = isOnline ? "Açık" : reason == "sleep" ? "Uyku" : "Kapalı";
                    tips.Add($"{stateText} {h:00}:00 - {(hourEnd.Hour == 0 && hourEnd > hourStart ? 24 : hourEnd.Hour):00}:{hourEnd.Minute:00}");
                }
                row.HourTooltips[h] = string.Join("\n", tips);

                row.TotalOnlineMinutes += onlineMins;
                row.TotalSleepMinutes += sleepMins;
                row.TotalOffMinutes += offMins;
                totalOn += onlineMins;
                totalSleep += sleepMins;
                totalOff += offMins;
                periodTotal += periodForHour;
            }

            rows.Add(row);
        }

        _uptimeDayRows = rows;
        // Only hours with data add to `periodTotal`, so hours without data do not pull the overall
        // percentage down.
        _uptimePercent = periodTotal > 0 ? (totalOn / periodTotal * 100) : -1;
    }

    /// <summary>
    /// Known reasons get a labelled icon text; any other reason falls back to plain on/off by the
    /// given state.
    /// </summary>
    private static string GetReasonText(string reason, bool isOnline) => reason switch
    {
        "boot" => "⬆ Açılış",
        "wake" => "⬆ Uyanma",
        "shutdown" => "⬇ Kapanış",
        "crash" => "⚠ Beklenmeyen kapanış",
        "sleep" => "💤 Uyku",
        "disconnect" => "⬇ Bağlantı kesildi",
        _ => isOnline ? "Açık" : "Kapalı"
    };

    /// <summary>
    /// Anything under one minute shows a dash. Otherwise minutes are split into hours and leftover
    /// minutes, both truncated: 125.7 gives "2s 5dk", and 45 gives "45dk".
    /// </summary>
    private static string FormatDuration(double minutes)
    {
        if (minutes < 1) return "—";
        int h = (int)(minutes / 60), m = (int)(minutes % 60);
        return h > 0 ? $"{h}s {m}dk" : $"{m}dk";
    }

    private async Task ActivateSessionsTab()
    {
        _activeTab = "sessions";
        // On the first load the date filter is also reset to today; later visits keep the loaded
        // logs and the filter as they were.
        if (_sessionLogs.Count == 0) { _sessionFilterStart = DateTime.Today; _sessionFilterEnd = DateTime.Today; await LoadSessionLogs(); }
    }

    private async Task LoadSessionLogs()
    {
        _sessionsLoading = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // Asks for up to 500 session records and keeps only this agent's records on the client
            // side.
            var all = await http.GetFromJsonAsync<List<SessionLogDto>>("api/Agents/remote-sessions?count=500") ?? new();
            _sessionLogs = all.Where(s => s.AgentId == AgentId).ToList();
            // Builds the user filter choices: distinct, non-empty admin names, sorted.
            _sessionUsers = _sessionLogs.Select(s => s.AdminUser).Where(u => !string.IsNullOrEmpty(u)).Distinct().OrderBy(u => u).ToList();
        }
        catch { _sessionLogs = new(); }
        _sessionsLoading = false;
        StateHasChanged();
    }

    private async Task ActivateUsbTab()
    {
        _activeTab = "usb";
        if (_usbLogs.Count == 0) await LoadUsbLogs();
    }

    private async Task LoadUsbLogs()
    {
        // The loading flag is set and rendered before the request so the spinner shows during the
        // wait.
        _usbLoading = true; StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            var url = $"api/UsbDevice/logs?agentId={AgentId}&page={_usbPage}&pageSize={_usbPageSize}";
            var content = await http.GetStringAsync(url);
            // Parsed by hand, expecting "total" and "items" with camelCase fields. A missing
            // property throws `KeyNotFoundException`, which the catch turns into an empty list.
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            _usbTotalCount = root.GetProperty("total").GetInt32();
            // The current page's entries replace the previous page's rather than adding to them.
            _usbLogs.Clear();
            foreach (var item in root.GetProperty("items").EnumerateArray())
            {
                _usbLogs.Add(new UsbLogDto
                {
                    DeviceName = item.GetProperty("deviceName").GetString() ?? "",
                    Manufacturer = item.GetProperty("manufacturer").GetString() ?? "",
                    DeviceType = item.GetProperty("deviceType").GetString() ?? "",
                    SerialNumber = item.GetProperty("serialNumber").GetString() ?? "",
                    EventType = item.GetProperty("eventType").GetString() ?? "",
                    ActiveUser = item.GetProperty("activeUser").GetString() ?? "",
                    CreatedAt = item.GetProperty("createdAt").GetDateTime()
                });
            }
        } catch { _usbLogs = new(); }
        _usbLoading = false; StateHasChanged();
    }

    private async Task ShowAdUserDetail(string username)
    {
        // DOMAIN\user → user
        string lookupName = username;
        int slashIdx = lookupName.IndexOf('\\');
        if (slashIdx >= 0) lookupName = lookupName[(slashIdx + 1)..];

        // The popup opens with a spinner and no old details before the request starts, so a
        // previous user's data is never shown while loading.
        _adUserLoading = true;
        _showAdUserPopup = true;
        _adUserDetail = null;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // The name is escaped so characters such as spaces or '#' survive in the URL path.
            _adUserDetail = await http.GetFromJsonAsync<AdUserInfoDto>($"api/AdUser/{Uri.EscapeDataString(lookupName)}");
        }
        catch { _adUserDetail = null; }
        _adUserLoading = false;
        StateHasChanged();
    }

    private void ShowDeleteConfirm()
    {
        // Clears the typed confirmation text, error and in-progress state so a new dialog does not
        // reuse a previous attempt.
        _deleteConfirmText = "";
        _deleteError = "";
        _deleteInProgress = false;
        _showDeleteConfirm = true;
    }

    private async Task NotlariYukle()
    {
        // The server response also decides whether this user may write notes; any failure hides
        // writing by setting it to false. Callers re-render after it returns.
        try
        {
            var http = ApiClient.Create();
            var yanit = await http.GetFromJsonAsync<NotYanit>($"api/MakineNotu/{AgentId}");
            _notlar = yanit?.Notlar ?? new();
            _notYazabilir = yanit?.YazabilirMi ?? false;
        }
        catch
        {
            _notlar = new();
            _notYazabilir = false;
        }
    }

    private async Task NotEkle()
    {
        // Empty or whitespace-only text is ignored without a request.
        if (string.IsNullOrWhiteSpace(_yeniNot)) return;
        _notEkleniyor = true;
        try
        {
            var http = ApiClient.Create();
            await ApiYanit.Dogrula(
                http.PostAsJsonAsync($"api/MakineNotu/{AgentId}", new { notMetni = _yeniNot, herkeseAcik = _notHerkeseAcik }));
            // The input is cleared only after the server has accepted the note, so a failed post
            // keeps the typed text.
            _yeniNot = "";
            await NotlariYukle();
        }
        catch (Exception ex) { Bildirim.Hata("Not eklenemedi: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        finally
        {
            // Runs on both success and failure, so the add button is enabled again and the page
            // re-renders through the dispatcher.
            _notEkleniyor = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task NotSil(int id)
    {
        // The user must confirm in a browser dialog first; cancelling returns before any request
        // is sent.
        var onay = await SilmeOnayi.SorAsync(
            JS,
            "Not silinsin mi?",
            onayYazisi: "Evet, sil");
        if (!onay) return;
        try
        {
            var http = ApiClient.Create();
            await ApiYanit.Dogrula(http.DeleteAsync($"api/MakineNotu/{AgentId}/{id}"));
            await NotlariYukle();
        }
        catch (Exception ex) { Bildirim.Hata("Not silinemedi: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        await InvokeAsync(StateHasChanged);
    }

    // ─── Tag Management ───

    private async Task LoadAgentTags()
    {
        try
        {
            var http = ApiClient.Create();
            // Property names match without regard to case, so server-side camelCase maps onto the
            // `TagInfo` properties.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var allTagsJson = await http.GetStringAsync("api/AgentTag");
            _availableTags = JsonSerializer.Deserialize<List<TagInfo>>(allTagsJson, opts) ?? new();
            var agentTagsJson = await http.GetStringAsync("api/AgentTag/agent/" + AgentId);
            var tagIds = JsonSerializer.Deserialize<List<int>>(agentTagsJson, opts) ?? new();
            // The agent's tag ids are matched against the full tag list, so an id that is not in
            // that list does not appear.
            _agentTags = _availableTags.Where(t => tagIds.Contains(t.Id)).ToList();
        }
        catch
        {
            _agentTags = new();
            _availableTags = new();
        }
    }

    private async Task AddTag()
    {
        // An id of 0 means no tag is chosen in the picker.
        if (_selectedTagId == 0) return;
        try
        {
            var http = ApiClient.Create();
            var currentIds = _agentTags.Select(t => t.Id).ToList();
            // The endpoint receives the agent's complete tag id list, not a single addition, so
            // the new id is added to the current ones without duplicating it.
            if (!currentIds.Contains(_selectedTagId)) currentIds.Add(_selectedTagId);
            await ApiYanit.Dogrula(http.PostAsJsonAsync<List<int>>("api/AgentTag/agent/" + AgentId, currentIds));
            // The picker is reset and the lists reloaded only after the server accepts the list;
            // on failure the selection stays for another try.
            _selectedTagId = 0;
            await LoadAgentTags();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    private async Task RemoveTag(int tagId)
    {
        try
        {
            var http = ApiClient.Create();
            // Removal sends the current list minus the given id, using the same full-list endpoint
            // as `AddTag`.
            var currentIds = _agentTags.Select(t => t.Id).Where(id => id != tagId).ToList();
            await ApiYanit.Dogrula(http.PostAsJsonAsync<List<int>>("api/AgentTag/agent/" + AgentId, currentIds));
            await LoadAgentTags();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) { Bildirim.Hata(MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// A null input gives an empty string; control characters such as newlines and tabs are removed
    /// before trimming, so "  a\tb\n" becomes "ab".
    /// </summary>
    private static string Sanitize(string s) =>
        s == null ? "" : new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
}
