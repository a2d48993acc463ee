/*
 * Holds the small handlers that a Razor page's markup binds to, plus the nested data classes the
 * page keeps its loaded rows in. Most handlers either copy one bound value into a page field or
 * close a dialog by clearing a flag, and the page's rendering reads those fields. A few handlers
 * chain into other page methods: USB paging reloads the log, changing the uptime range reloads
 * uptime data, and the remote-command and auto-shutdown buttons each forward a fixed string to one
 * shared method. The nested classes give their string and list properties non-null defaults, so an
 * instance whose values are never set still holds empty text or an empty list rather than null.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail
{
    void SetYeniNot(string __value)
    {
        _yeniNot = __value;
    }
    
    void SetNotHerkeseAcik(bool __value)
    {
        _notHerkeseAcik = __value;
    }
    
    void SetAlimTarihi(DateTime? __value)
    {
        _alimTarihi = __value;
    }
    
    void SetGarantiBitis(DateTime? __value)
    {
        _garantiBitis = __value;
    }
    
    void SetTedarikci(string __value)
    {
        _tedarikci = __value;
    }
    
    void GarantiDuzenleKapat()
    {
        _garantiDuzenle = false;
    }
    
    void SetComputerDescriptionText(string __value)
    {
        _computerDescription = __value;
    }
    
    void CancelDescriptionEdit()
    {
        _editingDescription = false;
    }
    
    /// <summary>
    /// The component-specific setters below, and SetEditingComponentKunye, all write the same
    /// _editingComponentKunye field. Only one edit value is held at a time, and it is whatever the
    /// last setter wrote, whatever the component type.
    /// </summary>
    void SetCpuKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetAnakartKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetRamKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetDiskKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetMonitorKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetGpuKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void SetSoftwareSearch(string __value)
    {
        _softwareSearch = __value;
    }
    
    void SetNicKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    void ProfilSeciminiKapat()
    {
        _profilSecim = false;
    }
    
    void SetProfilAd(string __value)
    {
        _profilAd = __value;
    }
    
    void SetProfilAciklama(string __value)
    {
        _profilAciklama = __value;
    }
    
    void SetTazelenecekProfil(int __value)
    {
        _tazelenecekProfil = __value;
    }
    
    void YaziciKarariniKapat()
    {
        _yaziciKarar = false;
    }
    
    void YaziciSeciciyiKapat()
    {
        _yaziciSecici = false;
    }
    
    void YaziciSonuclariniTemizle()
    {
        _yaziciSonuclar.Clear();
    }
    
    void SetEditingComponentKunye(string __value)
    {
        _editingComponentKunye = __value;
    }
    
    /// <summary>
    /// Resets _appPage to 0 as well as storing the search text, so a new filter always starts on
    /// the first page. Without the reset, a page index left over from a longer unfiltered list
    /// could point past the filtered results. It returns Task.CompletedTask so it fits a
    /// Task-returning callback even though it does no asynchronous work.
    /// </summary>
    Task SetAppSearch(string __value)
    {
        _appSearch = __value;
        _appPage = 0;
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// App pages are zero-based, since SetAppSearch resets to 0, while USB pages start at 1. These
    /// two handlers only move the index and call no loader.
    /// </summary>
    void PrevAppPage()
    {
        _appPage--;
    }
    
    void NextAppPage()
    {
        _appPage++;
    }
    
    /// <summary>
    /// The overlay click and CancelUninstall clear the same flag, so clicking the backdrop has the
    /// same effect as pressing cancel.
    /// </summary>
    void UninstallOverlayClick()
    {
        _showUninstallConfirm = false;
    }
    
    void CancelUninstall()
    {
        _showUninstallConfirm = false;
    }
    
    void SetProcessSearch(string __value)
    {
        _processSearch = __value;
    }
    
    void SetShowOnlyWindowed(bool __value)
    {
        _showOnlyWindowed = __value;
    }
    
    /// <summary>
    /// Each wrapper passes a fixed key ("name", "yuzde", "cpu" or "mem") to SortProcesses. This
    /// lets the markup bind one parameterless handler per sort choice.
    /// </summary>
    void SortProcessesByName()
    {
        SortProcesses("name");
    }
    
    void SortProcessesByYuzde()
    {
        SortProcesses("yuzde");
    }
    
    void SortProcessesByCpu()
    {
        SortProcesses("cpu");
    }
    
    void SortProcessesByMem()
    {
        SortProcesses("mem");
    }
    
    /// <summary>
    /// Both the kill overlay and the remote overlay follow the same pattern as uninstall: the
    /// backdrop click and the cancel handler clear the same confirm flag.
    /// </summary>
    void KillOverlayClick()
    {
        _showKillConfirm = false;
    }
    
    void CancelKill()
    {
        _showKillConfirm = false;
    }
    
    void RemoteOverlayClick()
    {
        _showRemoteConfirm = false;
    }
    
    void CancelRemoteCommand()
    {
        _showRemoteConfirm = false;
    }
    
    /// <summary>
    /// For logoff, nulling _pendingLogoffSession takes the place of a bool flag. The overlay click
    /// and CancelSessionLogoff both do this and nothing else.
    /// </summary>
    void LogoffOverlayClick()
    {
        _pendingLogoffSession = null;
    }
    
    void CancelSessionLogoff()
    {
        _pendingLogoffSession = null;
    }
    
    void SetServiceStatusFilter(string __value)
    {
        _serviceStatusFilter = __value;
    }
    
    void SetServiceSearch(string __value)
    {
        _serviceSearch = __value;
    }
    
    void SetStartupSearch(string __value)
    {
        _startupSearch = __value;
    }
    
    void SetEventLogName(string __value)
    {
        _eventLogName = __value;
    }
    
    void SetEventLogLevel(string __value)
    {
        _eventLogLevel = __value;
    }
    
    /// <summary>
    /// Unlike the USB paging handlers, these change _eventPage only and start no reload.
    /// </summary>
    void PrevEventPage()
    {
        _eventPage--;
    }
    
    void NextEventPage()
    {
        _eventPage++;
    }
    
    void OpenCreateTask()
    {
        _showCreateTask = true;
    }
    
    void SetSchtaskSearch(string __value)
    {
        _schtaskSearch = __value;
    }
    
    /// <summary>
    /// StateHasChanged queues a re-render, so the emptied selection is shown even when this method
    /// runs outside a UI event callback.
    /// </summary>
    void ClearTaskSelection()
    {
        _selectedTasks.Clear();
        StateHasChanged();
    }
    
    /// <summary>
    /// CancelCreateTask and CloseCreateTask are identical; each only clears _showCreateTask. The
    /// form fields set below keep their values.
    /// </summary>
    void CancelCreateTask()
    {
        _showCreateTask = false;
    }
    
    void SetNewTaskName(string __value)
    {
        _newTaskName = __value;
    }
    
    void SetNewTaskCommand(string __value)
    {
        _newTaskCommand = __value;
    }
    
    void SetNewTaskSchedule(string __value)
    {
        _newTaskSchedule = __value;
    }
    
    void SetNewTaskTime(string __value)
    {
        _newTaskTime = __value;
    }
    
    void SetNewTaskDate(string __value)
    {
        _newTaskDate = __value;
    }
    
    void SetNewTaskDays(string __value)
    {
        _newTaskDays = __value;
    }
    
    /// <summary>
    /// The interval is stored as a plain int with no range check here.
    /// </summary>
    void SetNewTaskInterval(int __value)
    {
        _newTaskInterval = __value;
    }
    
    void SetNewTaskRunAsSystem(bool __value)
    {
        _newTaskRunAsSystem = __value;
    }
    
    void CloseCreateTask()
    {
        _showCreateTask = false;
    }
    
    // Remote commands
    void ConfirmRestart()
    {
        // Restart passes the RestartCmd value, while shutdown, lock, logoff and cancel-shutdown
        // pass string literals. All five go through ConfirmRemoteCommand.
        ConfirmRemoteCommand(RestartCmd);
    }
    
    void ConfirmShutdown()
    {
        ConfirmRemoteCommand("shutdown");
    }
    
    void ConfirmLock()
    {
        ConfirmRemoteCommand("lock");
    }
    
    void ConfirmLogoff()
    {
        ConfirmRemoteCommand("logoff");
    }
    
    void ConfirmCancelShutdown()
    {
        ConfirmRemoteCommand("cancel-shutdown");
    }
    
    /// <summary>
    /// AutoShutdownGenelKural and AutoShutdownNone both pass "none", so these two buttons set the
    /// same mode. Only include and exclude choose different values.
    /// </summary>
    Task AutoShutdownGenelKural() => SetAutoShutdownMode("none");
    Task AutoShutdownNone() => SetAutoShutdownMode("none");
    Task AutoShutdownInclude() => SetAutoShutdownMode("include");
    Task AutoShutdownExclude() => SetAutoShutdownMode("exclude");
    void SetCmdType(string __value)
    {
        _cmdType = __value;
    }
    
    void SetCmdText(string __value)
    {
        _cmdText = __value;
    }
    
    /// <summary>
    /// The result is reset to an empty string rather than null.
    /// </summary>
    void ClearRemoteResult()
    {
        _remoteResult = "";
    }
    
    /// <summary>
    /// The new day count is stored before LoadUptimeData starts. The task returned is that load, so
    /// a caller that awaits this handler waits for the reload to finish.
    /// </summary>
    Task SetUptimeDays(int __value)
    {
        _uptimeDays = __value;
        return LoadUptimeData();
    }
    
    void SetSessionFilterStart(DateTime? __value)
    {
        _sessionFilterStart = __value;
    }
    
    void SetSessionFilterEnd(DateTime? __value)
    {
        _sessionFilterEnd = __value;
    }
    
    void SetSessionFilterUser(string __value)
    {
        _sessionFilterUser = __value;
    }
    
    /// <summary>
    /// USB pages are one-based: First sets 1 and Last sets _usbTotalPages. Each handler sets
    /// _usbPage before calling LoadUsbLogs. For example, on page 3 of 5, NextUsbPage sets 4 and
    /// then loads, and LastUsbPage jumps straight to 5.
    /// </summary>
    void FirstUsbPage()
    {
        _usbPage = 1;
        LoadUsbLogs();
    }
    
    void PrevUsbPage()
    {
        _usbPage--;
        LoadUsbLogs();
    }
    
    void NextUsbPage()
    {
        _usbPage++;
        LoadUsbLogs();
    }
    
    void LastUsbPage()
    {
        _usbPage = _usbTotalPages;
        LoadUsbLogs();
    }
    
    /// <summary>
    /// The group modal overlay click and CloseGroupModal clear the same flag.
    /// _selectedGroupIdForAdd is left as it was.
    /// </summary>
    void GroupModalOverlayClick()
    {
        _showGroupModal = false;
    }
    
    void SetSelectedGroupIdForAdd(int __value)
    {
        _selectedGroupIdForAdd = __value;
    }
    
    void CloseGroupModal()
    {
        _showGroupModal = false;
    }
    
    void SetKunyeEditValue(string __value)
    {
        _kunyeEditValue = __value;
    }
    
    void CloseKunyeEdit()
    {
        _showKunyeEditModal = false;
    }
    
    void CloseKunyePopup()
    {
        _showKunyePopup = false;
    }
    
    void CloseAdUserPopup()
    {
        _showAdUserPopup = false;
    }
    
    void SetDeleteConfirmText(string __value)
    {
        _deleteConfirmText = __value;
    }
    
    /// <summary>
    /// Along with hiding the dialog, this empties the typed confirmation text and the last error.
    /// Reopening the delete confirm therefore starts blank, with no stale message from the previous
    /// attempt.
    /// </summary>
    void CloseDeleteConfirm()
    {
        _showDeleteConfirm = false;
        _deleteConfirmText = string.Empty;
        _deleteError = string.Empty;
    }
    
    void SetMisafirAcik(bool __value)
    {
        _misafirAcik = __value;
    }

    /// <summary>
    /// CreatedAt is always present, while CompletedAt is nullable and can be unset. The string
    /// properties default to empty.
    /// </summary>
    sealed class MakineDagitimDto
    { public int PackageId { get; set; } public string Status { get; set; } = ""; public string ResultMessage { get; set; } = ""; public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? CompletedAt { get; set; } public string DeployedBy { get; set; } = ""; public string PaketAdi { get; set; } = ""; }
    sealed class PaketAdiDto { public int Id { get; set; } public string Name { get; set; } = ""; }
    /// <summary>
    /// ClosedAt is nullable; CreatedAt is not.
    /// </summary>
    sealed class TalepSatiri
    { public int Id { get; set; } public string No { get; set; } = ""; public string Title { get; set; } = ""; public string Category { get; set; } = ""; public string Priority { get; set; } = ""; public string Status { get; set; } = ""; public string AssignedTo { get; set; } = ""; public string Resolution { get; set; } = ""; public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? ClosedAt { get; set; } }
    /// <summary>
    /// Result defaults to "ok", so a row whose result is never set reads as "ok" rather than empty.
    /// Id is a long, unlike the int ids of the other row classes.
    /// </summary>
    sealed class GecmisSatiri
    { public long Id { get; set; } public DateTimeOffset CreatedAt { get; set; } public string Username { get; set; } = ""; public string Action { get; set; } = ""; public string Category { get; set; } = ""; public string Detail { get; set; } = ""; public string Result { get; set; } = "ok"; }
    /// <summary>
    /// DevMode, Alanlar and Komut are nullable, so a profile detail can carry just its id, name and
    /// driver.
    /// </summary>
    sealed class YaziciProfilDetay
    { public int Id { get; set; } public string Ad { get; set; } = ""; public string Surucu { get; set; } = ""; public string? DevMode { get; set; } public YaziciAyarAlanlari? Alanlar { get; set; } public YaziciKomutu? Komut { get; set; } }
    /// <summary>
    /// The summary form of a printer profile, with text fields for description and summary instead
    /// of the nested settings that the detail class carries.
    /// </summary>
    sealed class YaziciProfilOzeti
    { public int Id { get; set; } public string Ad { get; set; } = ""; public string Surucu { get; set; } = ""; public string Aciklama { get; set; } = ""; public string Ozet { get; set; } = ""; public bool Elle { get; set; } }
    /// <summary>
    /// Only AgentId defaults to empty. The machine name, IP, facility and version are nullable.
    /// </summary>
    sealed class AgentListeDto { public string AgentId { get; set; } = ""; public string? MachineName { get; set; } public string? IpAddress { get; set; } public string? TesisAdi { get; set; } public string? AgentVersion { get; set; } }
    /// <summary>
    /// These string fields default to empty.
    /// </summary>
    sealed class ScheduledTaskItem
    {
        public bool Enabled { get; set; }
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string TriggerType { get; set; } = "";
        public string TriggerDetail { get; set; } = "";
        public string RunAs { get; set; } = "";
        public string Description { get; set; } = "";
    }
    /// <summary>
    /// A component is named by its type plus an identifier, paired with a KunyeNo. All three
    /// default to empty strings.
    /// </summary>
    sealed class ComponentKunyeItem
    {
        public string ComponentType { get; set; } = "";
        public string ComponentIdentifier { get; set; } = "";
        public string KunyeNo { get; set; } = "";
    }
    /// <summary>
    /// State is nullable, so FeatureEnabled can be read even when no per-agent state is present.
    /// </summary>
    sealed class AutoShutdownStateResponse { public bool FeatureEnabled { get; set; } public AutoShutdownStateDto? State { get; set; } }
    sealed class AutoShutdownStateDto
    { public bool IsServer { get; set; } public bool IsExcluded { get; set; } public string ExcludeReason { get; set; } = ""; public string Mode { get; set; } = ""; }
    sealed class GroupListDto { public int Id { get; set; } public string Name { get; set; } = ""; public bool RequiresConsent { get; set; } }
    /// <summary>
    /// Most fields here are nullable, including dates, facility id and KunyeNo. Supplier and
    /// ComputerDescription default to empty strings instead.
    /// </summary>
    sealed class KunyeAgentDto { public string? KunyeNo { get; set; } public string? PreviousMachineName { get; set; } public DateTimeOffset? RenamedAt { get; set; } public int? FacilityId { get; set; } public DateTime? PurchaseDate { get; set; } public DateTime? WarrantyEnd { get; set; } public string Supplier { get; set; } = ""; public string ComputerDescription { get; set; } = ""; public bool IsMaintenance { get; set; } }
    sealed class TesisAdDto { public int Id { get; set; } public string Name { get; set; } = ""; }
    /// <summary>
    /// CpuYuzde is nullable next to the non-null CpuSeconds, so a process can have a cumulative CPU
    /// time with no percentage.
    /// </summary>
    sealed class ProcessItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public double MemoryMb { get; set; }
        public double CpuSeconds { get; set; }
        public double? CpuYuzde { get; set; }
        public bool HasWindow { get; set; }
    }
    /// <summary>
    /// CanStop and CanPause are separate flags from the Status text.
    /// </summary>
    sealed class ServiceInfoItem
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Status { get; set; } = "";
        public string StartType { get; set; } = "";
        public bool CanStop { get; set; }
        public bool CanPause { get; set; }
    }
    /// <summary>
    /// EventId is a long, and TimeGenerated is a DateTime rather than a DateTimeOffset.
    /// </summary>
    sealed class EventLogItem
    {
        public DateTime TimeGenerated { get; set; }
        public string Source { get; set; } = "";
        public long EventId { get; set; }
        public string Message { get; set; } = "";
        public string Level { get; set; } = "";
        public string Category { get; set; } = "";
    }
    /// <summary>
    /// InstallDate is kept as a string, and EstimatedSize as an int. Every string property defaults
    /// to empty.
    /// </summary>
    sealed class InstalledAppItem
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public int EstimatedSize { get; set; }
        public string Publisher { get; set; } = "";
        public string InstallDate { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public string UninstallString { get; set; } = "";
        public string RegistryKey { get; set; } = "";
    }
    /// <summary>
    /// VlanId is the only numeric field; port status and speed are strings.
    /// </summary>
    sealed class SwitchPortDto
    { public string SwitchIp { get; set; } = ""; public string SwitchName { get; set; } = ""; public string PortName { get; set; } = ""; public string MacAddress { get; set; } = ""; public int VlanId { get; set; } public string VlanName { get; set; } = ""; public string PortStatus { get; set; } = ""; public string PortSpeed { get; set; } = ""; }
    /// <summary>
    /// LastUseTime is nullable, and SizeMB is a long.
    /// </summary>
    sealed class UserProfileDto { public string UserName { get; set; } = ""; public string ProfilePath { get; set; } = ""; public string Sid { get; set; } = ""; public DateTimeOffset? LastUseTime { get; set; } public long SizeMB { get; set; } public bool IsLocalAdmin { get; set; } }
    /// <summary>
    /// Events starts as an empty list, so the list is non-null even when no events are ever added.
    /// </summary>
    sealed class UptimeApiResponse { public DateTimeOffset Since { get; set; } public string AgentId { get; set; } = ""; public List<UptimeApiEvent> Events { get; set; } = new(); }
    /// <summary>
    /// Reason here is nullable, unlike UptimeEvent.Reason below, which defaults to an empty string.
    /// The two classes otherwise have the same three properties.
    /// </summary>
    sealed class UptimeApiEvent { public bool IsOnline { get; set; } public DateTimeOffset Timestamp { get; set; } public string? Reason { get; set; } }
    sealed class PowerEventDto { public DateTimeOffset Timestamp { get; set; } public string Type { get; set; } = ""; }
    sealed class UptimeEvent { public bool IsOnline { get; set; } public DateTimeOffset Timestamp { get; set; } public string Reason { get; set; } = ""; }
    /// <summary>
    /// Each row gets its own 24-slot arrays, indexed 0 to 23, one slot per hour. The string arrays
    /// start filled with nulls, because new string[24] does not fill in empty strings. HasData
    /// defaults to false, and the three minute totals default to 0.
    /// </summary>
    sealed class UptimeDayRow { public DateTime Date { get; set; } public double[] HourPercents { get; set; } = new double[24]; public string[] HourReasons { get; set; } = new string[24]; public string[] HourTooltips { get; set; } = new string[24];
        public double TotalOnlineMinutes { get; set; } public double TotalSleepMinutes { get; set; } public double TotalOffMinutes { get; set; }
        public bool HasData { get; set; }
    }
    sealed class UsbLogDto { public DateTime CreatedAt { get; set; } public string DeviceName { get; set; } = ""; public string Manufacturer { get; set; } = ""; public string DeviceType { get; set; } = ""; public string SerialNumber { get; set; } = ""; public string EventType { get; set; } = ""; public string ActiveUser { get; set; } = ""; }
    /// <summary>
    /// Groups starts as an empty list. LastLogon is nullable.
    /// </summary>
    sealed class AdUserInfoDto { public string Username { get; set; } = ""; public string DisplayName { get; set; } = ""; public string Email { get; set; } = ""; public string Department { get; set; } = ""; public string Title { get; set; } = ""; public bool IsEnabled { get; set; } public DateTimeOffset? LastLogon { get; set; } public string Phone { get; set; } = ""; public string Description { get; set; } = ""; public List<string> Groups { get; set; } = new(); public string OuPath { get; set; } = ""; }
    /// <summary>
    /// EndedAt is nullable, while DurationSeconds is a plain int that defaults to 0.
    /// </summary>
    sealed class SessionLogDto { public int Id { get; set; } public string AgentId { get; set; } = ""; public string MachineName { get; set; } = ""; public string AdminUser { get; set; } = ""; public string SessionType { get; set; } = ""; public DateTimeOffset StartedAt { get; set; } public DateTimeOffset? EndedAt { get; set; } public int DurationSeconds { get; set; } }
    /// <summary>
    /// Benim and HerkeseAcik are two separate bool flags on each note.
    /// </summary>
    sealed class NotDto
    { public int Id { get; set; } public string NotMetni { get; set; } = ""; public string CreatedBy { get; set; } = ""; public bool HerkeseAcik { get; set; } public DateTime CreatedAt { get; set; } public bool Benim { get; set; } }
    /// <summary>
    /// Notlar starts as an empty list. YazabilirMi defaults to false until it is set.
    /// </summary>
    sealed class NotYanit { public bool YazabilirMi { get; set; } public List<NotDto> Notlar { get; set; } = new(); }
    /// <summary>
    /// Color defaults to a hex colour string, so a tag whose colour is never set still has one to
    /// display.
    /// </summary>
    sealed class TagInfo { public int Id { get; set; } public string Name { get; set; } = ""; public string Color { get; set; } = "#3b82f6"; }
}
