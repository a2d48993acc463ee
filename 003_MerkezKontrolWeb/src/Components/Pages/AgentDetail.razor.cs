/*
 * Declares the private state of the AgentDetail Blazor component, grouped by page section with
 * short headings. Most fields are bool flags for loading, busy and dialog visibility. Nullable
 * fields hold the loaded heartbeat, the inventory, the dates and the selected records, and ints
 * hold ids, counts and page indexes. Nullable fields start as null, and every bool except _loading
 * starts false, so each section begins idle. The three string constants fix the command words for
 * service actions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using MerkezKontrol.Shared.Models;
using System.Collections.Concurrent;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail : ComponentBase, IAsyncDisposable
{
    // Associated Deployments state
    private bool _dagitimlarYukleniyor;

    /// <summary>
    /// Null until a heartbeat is assigned, so any code that reads it must handle the null case.
    /// </summary>
    private AgentHeartbeat? _agent;
    private HardwareInventory? _inventory;
    private DateTime? _alimTarihi;
    private DateTime? _garantiBitis;
    private bool _garantiDuzenle;
    /// <summary>
    /// This is the only flag that starts true, so the page opens in its loading state.
    /// </summary>
    private bool _loading = true;

    // Yazıcı yönetimi
    private bool _yaziciSecici;
    private bool _yaziciKarar;
    private bool _profilSecim;
    private bool _profilUygulaniyor;
    private int _tazelenecekProfil;

    // Etiket atama
    private bool _showTagPanel = false;
    private int _selectedTagId = 0;

    // Hostname (yeniden adlandırma)
    private DateTimeOffset? _renamedAt = null;

    // Hostname açıklaması (DNS kaydı olmadan hostname'e not)
    private bool _savingDescription = false;
    private bool _editingDescription = false;
    private bool _descriptionSuccess = false;

    // Zamanlanmış görevler
    private bool _schtaskLoading = false;
    private bool _schtaskBusy = false;
    private bool _showCreateTask = false;

    // Uptime
    private bool _uptimeLoading = false;

    // Oturumlar
    private DateTime? _sessionFilterStart;
    private DateTime? _sessionFilterEnd;
    private bool _sessionsLoading = false;
    private bool _profileDeleting = false;

    private bool _showKunyeEditModal    = false;
    private bool _showKunyePopup        = false;

    // Servisler
    private bool _servicesLoading = false;
    private bool _startupLoading = false;
    private bool _winSatRunning   = false;

    // Olaylar
    private bool _eventLogsLoading = false;
    private int _eventPage = 0;
    /// <summary>
    /// Fixed page size for the event list. Because it is a const, every instance shares the value
    /// and it cannot change at run time.
    /// </summary>
    private const int EventPageSize = 50;
    private bool _eventLogClearing = false;

    // Uygulamalar
    private bool _appsLoading = false;
    private int _appPage = 0;
    private bool _showUninstallConfirm = false;

    // Süreçler + help-desk uzak komut
    private bool _processesLoading = false;
    private bool _procSortAsc = false;
    private int _killingPid = 0;
    private bool _killSuccess = false;
    private bool _showKillConfirm = false;
    private int _pendingKillPid = 0;
    /// <summary>
    /// Declared as a double rather than an int, so it can keep a fractional memory figure. It
    /// starts at 0.
    /// </summary>
    private double _pendingKillMem = 0;

    private bool _showGroupModal = false;
    private int _selectedGroupIdForAdd = 0;
    private bool _addingToGroup = false;
    private bool _groupAddOk = false;

    // Uzak komut onayı
    private bool _showRemoteConfirm = false;

    // Uzak komut / WMI onarımı
    private bool _cmdRunning = false;
    private bool _wmiRepairing = false;

    // Servis başlat/durdur/yeniden başlat sabitleri
    private const string StartCmd = "start";
    /// <summary>
    /// The extra spaces in this line only align the declarations. The values are exactly "start",
    /// "stop" and "restart", with no padding.
    /// </summary>
    private const string StopCmd  = "stop";
    private const string RestartCmd = "restart";

    // Misafir Kullanıcı
    private bool _misafirAcik = false;
    private bool _onayBekleniyor = false;
    /// <summary>
    /// Null means that no session is held here.
    /// </summary>
    private UserSessionInfo? _pendingLogoffSession = null;

    // Otomatik kapama
    private bool _autoShutdownFeatureOn = false;
    private AutoShutdownStateDto? _autoShutdownState;

    // USB uzak düzenleme (aktif/pasif toggle)
    private bool _usbLoading = false;
    private int _usbTotalCount = 0;

    // AD kullanıcı popup
    private bool _showAdUserPopup = false;
    /// <summary>
    /// Starts null, while _adUserLoading and _showAdUserPopup start false.
    /// </summary>
    private AdUserInfoDto? _adUserDetail = null;
    private bool _adUserLoading = false;

    // Cihazı Sil
    private bool _showDeleteConfirm = false;
    private bool _deleteInProgress = false;

    // Admin not
    private bool _notYazabilir = false;
    private bool _notEkleniyor = false;
}
