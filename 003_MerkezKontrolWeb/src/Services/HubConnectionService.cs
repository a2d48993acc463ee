using System.Net.Http.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Sunucunun SignalR hub'ına ({ServerApi:BaseUrl}/hubs/meshbridge) devre başına tek bağlantı.
/// Oturum çerezi bağlantıyla gönderilir (hub panel kullanıcısını çerezden tanır); çerez
/// değişirse (giriş) bağlantı yeniden kurulur. Hub çağrıları ve geri çağrılar sunucudaki adlarıyla.
/// </summary>
public sealed class HubConnectionService : IAsyncDisposable
{
    private readonly IConfiguration _config;
    private readonly AuthStateService _auth;
    private readonly ServerApiClient _api;
    private readonly IHttpMessageHandlerFactory _isleyiciler;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private HubConnection? _baglanti;
    private string? _baglantiCerezi;

    public HubConnectionService(IConfiguration config, AuthStateService auth, ServerApiClient api,
        IHttpMessageHandlerFactory isleyiciler)
    {
        _config = config;
        _auth = auth;
        _api = api;
        _isleyiciler = isleyiciler;
    }

    public bool Bagli => _baglanti?.State == HubConnectionState.Connected && _baglantiCerezi == _auth.AuthCookie;
    public string? SonHata { get; private set; }
    public List<AgentHeartbeat> CachedAgents { get; private set; } = new();

    public event Action<List<AgentHeartbeat>>? OnAgentListReceived;
    public event Action<AgentHeartbeat>? OnAgentStatusChanged;
    public event Action<string>? OnAgentRemoved;
    public event Action<List<string>>? OnRemoteSessionChanged;
    public event Action<string, string, string>? OnScanCompleted;
    public event Action<string, bool>? OnUserConsentResponse;
    public event Action<AgentDeployProgressEvent>? OnAgentDeployProgress;
    public event Action<string, int, string, int, string>? OnDeploymentProgress;
    public event Action<string, string, string, int, string>? OnUninstallProgress;
    public event Action<string, bool, string>? OnCleanChromeResult;
    public event Action<string, bool, string>? OnClearEventLogResult;
    public event Action<string, bool, string>? OnComputerDescriptionResult;
    public event Action<string, bool, string>? OnDeleteUserProfileResult;
    public event Action<string, string, bool, string>? OnDefenderResult;
    public event Action<string, string, bool, int, int, int, bool, string>? OnWindowsUpdateResult;
    public event Action<string, string>? OnEventLogReceived;
    public event Action<string, string>? OnInstalledAppsReceived;
    public event Action<string, string>? OnProcessListReceived;
    public event Action<string, string>? OnServiceListReceived;
    public event Action<string, string>? OnStartupItemsReceived;
    public event Action<string, string>? OnScheduledTasksReceived;
    public event Action<string, HardwareInventory>? OnInventoryReceived;
    public event Action<string, string, bool, string>? OnKillProcessResult;
    public event Action<string, string, string>? OnRemoteCommandResult;
    public event Action<string, string, string>? OnScheduledTaskCommandResult;
    public event Action<string, string, string, string>? OnServiceCommandResult;
    public event Action<string, string, bool, string>? OnSetStartupItemResult;
    public event Action<string, List<FileSystemEntry>>? OnFileListReceived;
    public event Action<FileChunkPayload>? OnFileChunkReceived;
    public event Action<string, string>? OnFileTransferComplete;
    public event Action<string, string, string, string>? OnIndirmeDurumu;
    public event Action<string, string, string, bool, string>? OnUploadFileResult;
    public event Action<ScreenFrame>? OnScreenFrame;
    public event Action<string, string>? OnBaglantiKesildi;
    public event Action<int, string>? OnMessageRead;
    public event Action<string, string, string, string, string>? YaziciAyariSonucu;
    public event Action<string, string, bool, string>? YaziciUygulamaSonucu;

    /// <summary>Bağlıysa hemen true; değilse bağlanır. Hata metni <see cref="SonHata"/>'da.</summary>
    public async Task<bool> ConnectAsync()
    {
        if (Bagli) return true;
        await _kilit.WaitAsync();
        try
        {
            if (Bagli) return true;
            if (_baglanti is not null)
            {
                await _baglanti.DisposeAsync();
                _baglanti = null;
            }
            var cerez = _auth.AuthCookie;
            var taban = (_config["ServerApi:BaseUrl"] ?? "https://localhost:5001").TrimEnd('/');
            var b = new HubConnectionBuilder()
                .WithUrl(taban + "/hubs/meshbridge", o =>
                {
                    // Sunucuda uzun yoklama kapalı.
                    o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents;
                    if (!string.IsNullOrEmpty(cerez)) o.Headers["Cookie"] = cerez;
                    o.HttpMessageHandlerFactory = _ => _isleyiciler.CreateHandler("ServerApi");
                    o.WebSocketConfiguration = ws => WebTlsPolicy.Apply(ws);
                })
                .WithAutomaticReconnect()
                .Build();
            Dinle(b);
            await b.StartAsync();
            _baglanti = b;
            _baglantiCerezi = cerez;
            SonHata = null;
            return true;
        }
        catch (Exception ex)
        {
            SonHata = HataCevirici.Turkce(ex);
            return false;
        }
        finally
        {
            _kilit.Release();
        }
    }

    /// <summary>Çevrimdışılar dahil ajan listesi (GET api/Agents); önbelleğe yazılır ve yayınlanır.</summary>
    public async Task RefreshAgentListAsync()
    {
        using var http = _api.Create();
        var liste = await http.GetFromJsonAsync<List<AgentHeartbeat>>("api/Agents") ?? new();
        CachedAgents = liste;
        OnAgentListReceived?.Invoke(liste);
    }

    public Task GetRemoteSessions() => Cagir(nameof(GetRemoteSessions));

    public Task CleanChrome(string agentId, List<string> targets) => Cagir(nameof(CleanChrome), agentId, targets);
    public Task ClearEventLog(string agentId, string logName) => Cagir(nameof(ClearEventLog), agentId, logName);
    public Task DefenderAction(string agentId, string eylem) => Cagir(nameof(DefenderAction), agentId, eylem);
    public Task DeleteUserProfile(string agentId, string sid, string profilePath) => Cagir(nameof(DeleteUserProfile), agentId, sid, profilePath);
    public Task<string?> DeploySoftware(string agentId, int packageId, string downloadUrl, string fileName, string silentArgs, string installerType) =>
        CagirSonuclu(nameof(DeploySoftware), agentId, packageId, downloadUrl, fileName, silentArgs, installerType);
    public async Task<string> DosyaIslemi(string agentId, string islem, string yol, string? ad) =>
        await CagirSonuclu(nameof(DosyaIslemi), agentId, islem, yol, ad) ?? "";
    public Task KillProcess(string agentId, int pid, string processName) => Cagir(nameof(KillProcess), agentId, pid, processName);
    public Task RemoteCommand(string agentId, string command, string? arguments = null) => Cagir(nameof(RemoteCommand), agentId, command, arguments);
    public Task RequestEventLogs(string agentId, string logName, string? level, int maxEntries) => Cagir(nameof(RequestEventLogs), agentId, logName, level, maxEntries);
    public Task RequestFileDownload(string agentId, string path) => Cagir(nameof(RequestFileDownload), agentId, path);
    public Task RequestFileList(string agentId, string path) => Cagir(nameof(RequestFileList), agentId, path);
    public Task RequestInstalledApps(string agentId) => Cagir(nameof(RequestInstalledApps), agentId);
    public Task RequestInventory(string agentId, bool forceRefresh = false) => Cagir(nameof(RequestInventory), agentId, forceRefresh);
    public Task RequestProcessList(string agentId) => Cagir(nameof(RequestProcessList), agentId);
    public Task RequestScheduledTasks(string agentId) => Cagir(nameof(RequestScheduledTasks), agentId);
    public Task RequestServices(string agentId) => Cagir(nameof(RequestServices), agentId);
    public Task RequestStartupItems(string agentId) => Cagir(nameof(RequestStartupItems), agentId);
    public Task RequestUserConsent(string agentId, string requesterInfo) => Cagir(nameof(RequestUserConsent), agentId, requesterInfo);
    public Task ScheduledTaskCommand(string agentId, string taskName, string command) => Cagir(nameof(ScheduledTaskCommand), agentId, taskName, command);
    public Task SendAdminMessage(int messageId, string title, string body, string priority, List<string> agentIds) =>
        Cagir(nameof(SendAdminMessage), messageId, title, body, priority, agentIds);
    public Task ServiceCommand(string agentId, string serviceName, string command) => Cagir(nameof(ServiceCommand), agentId, serviceName, command);
    public Task SetComputerDescription(string agentId, string description) => Cagir(nameof(SetComputerDescription), agentId, description);
    public Task SetStartupItemEnabled(string agentId, string registryPath, bool enabled) => Cagir(nameof(SetStartupItemEnabled), agentId, registryPath, enabled);
    public Task StopRemoteControl(string agentId) => Cagir(nameof(StopRemoteControl), agentId);
    public Task StartRemoteControl(string agentId, int quality) => Cagir(nameof(StartRemoteControl), agentId, quality);
    public Task SendInputToAgent(string agentId, string girdi) => Cagir(nameof(SendInputToAgent), agentId, girdi);
    public Task ChangeStreamQuality(string agentId, int quality) => Cagir(nameof(ChangeStreamQuality), agentId, quality);
    public Task KaroDesteginiBildir(bool destek) => Cagir(nameof(KaroDesteginiBildir), destek);
    public async Task<List<MonitorInfo>> RequestMonitorList(string agentId) =>
        await (await Hazir()).InvokeCoreAsync<List<MonitorInfo>>(nameof(RequestMonitorList), [agentId]) ?? new();
    public Task SwitchMonitor(string agentId, int monitorIndex) => Cagir(nameof(SwitchMonitor), agentId, monitorIndex);
    public async Task<string> GetClipboard(string agentId) => await CagirSonuclu(nameof(GetClipboard), agentId) ?? "";
    public Task SetClipboard(string agentId, string text) => Cagir(nameof(SetClipboard), agentId, text);
    public Task SetClipboardFilesBegin(string agentId, int fileCount, long totalSize) => Cagir(nameof(SetClipboardFilesBegin), agentId, fileCount, totalSize);
    public Task SetClipboardFileChunk(string agentId, string fileName, byte[] data, bool isLast) => Cagir(nameof(SetClipboardFileChunk), agentId, fileName, data, isLast);
    public Task SetClipboardFilesCommit(string agentId) => Cagir(nameof(SetClipboardFilesCommit), agentId);
    public async Task<string> OturumuKonsolaAl(string agentId) => await CagirSonuclu(nameof(OturumuKonsolaAl), agentId) ?? "";
    public async Task<string> SanalEkranAyarla(string agentId, bool acik) => await CagirSonuclu(nameof(SanalEkranAyarla), agentId, acik) ?? "";
    public Task UninstallSoftware(string agentId, string uninstallString, string appName) => Cagir(nameof(UninstallSoftware), agentId, uninstallString, appName);
    public Task UploadFileChunk(string agentId, FileChunkPayload chunk) => Cagir(nameof(UploadFileChunk), agentId, chunk);
    public Task WakeOnLan(string macAddress) => Cagir(nameof(WakeOnLan), macAddress);
    public Task WakeOnLanBulk(List<string> macAddresses) => Cagir(nameof(WakeOnLanBulk), macAddresses);
    public Task WindowsUpdateAction(string agentId, string eylem) => Cagir(nameof(WindowsUpdateAction), agentId, eylem);
    public Task YaziciAyariOku(string agentId, string yaziciAdi) => Cagir(nameof(YaziciAyariOku), agentId, yaziciAdi);
    public Task YaziciAyariUygula(string agentId, string yaziciAdi, string devMode, bool uygulaBelgeKimligi) =>
        Cagir(nameof(YaziciAyariUygula), agentId, yaziciAdi, devMode, uygulaBelgeKimligi);
    public Task YaziciProfiliUygula(string agentId, string surucu, string devMode, bool uygulaBelgeKimligi) =>
        Cagir(nameof(YaziciProfiliUygula), agentId, surucu, devMode, uygulaBelgeKimligi);
    public Task YaziciAlanUygula(string agentId, string surucu, string devMode, string alanlarJson, bool uygulaBelgeKimligi) =>
        Cagir(nameof(YaziciAlanUygula), agentId, surucu, devMode, alanlarJson, uygulaBelgeKimligi);
    public Task YaziciProfilGonder(string agentId, string surucu, string devMode, string alanlarJson, string komutMetni, bool uygulaBelgeKimligi) =>
        Cagir(nameof(YaziciProfilGonder), agentId, surucu, devMode, alanlarJson, komutMetni, uygulaBelgeKimligi);

    /// <summary>Boş yanıt komutun kabul edildiğini, başka her metin hatayı bildirir.</summary>
    public async Task<string> SendSystemCommand(string agentId, string command)
    {
        try { return await CagirSonuclu(nameof(SendSystemCommand), agentId, command) ?? ""; }
        catch (Exception ex) { return HataCevirici.Turkce(ex); }
    }

    private async Task<HubConnection> Hazir()
    {
        if (!await ConnectAsync() || _baglanti is null)
            throw new InvalidOperationException("Sunucuya bağlanılamadı" + (string.IsNullOrEmpty(SonHata) ? "." : ": " + SonHata));
        return _baglanti;
    }

    private async Task Cagir(string metot, params object?[] argumanlar) =>
        await (await Hazir()).InvokeCoreAsync(metot, argumanlar);

    private async Task<string?> CagirSonuclu(string metot, params object?[] argumanlar) =>
        await (await Hazir()).InvokeCoreAsync<string?>(metot, argumanlar);

    private void Dinle(HubConnection b)
    {
        b.On<List<AgentHeartbeat>>("ReceiveAgentList", l =>
        {
            CachedAgents = l ?? new();
            OnAgentListReceived?.Invoke(CachedAgents);
        });
        b.On<AgentHeartbeat>("AgentStatusChanged", a =>
        {
            var liste = CachedAgents.Where(x => x.AgentId != a.AgentId).ToList();
            liste.Add(a);
            CachedAgents = liste;
            OnAgentStatusChanged?.Invoke(a);
        });
        b.On<string>("AgentRemoved", id =>
        {
            CachedAgents = CachedAgents.Where(x => x.AgentId != id).ToList();
            OnAgentRemoved?.Invoke(id);
        });
        b.On<List<string>>("RemoteSessionChanged", l => OnRemoteSessionChanged?.Invoke(l ?? new()));
        b.On<string, string, string>("ScanCompleted", (a, b2, c) => OnScanCompleted?.Invoke(a, b2, c));
        b.On<string, bool>("UserConsentResponse", (a, o) => OnUserConsentResponse?.Invoke(a, o));
        b.On<AgentDeployProgressEvent>("AgentDeployProgress", e => OnAgentDeployProgress?.Invoke(e));
        b.On<string, int, string, int, string>("DeploymentProgress", (a, p, s, i, m) => OnDeploymentProgress?.Invoke(a, p, s, i, m));
        b.On<string, string, string, int, string>("UninstallProgress", (a, u, s, i, m) => OnUninstallProgress?.Invoke(a, u, s, i, m));
        b.On<string, bool, string>("CleanChromeResult", (a, o, m) => OnCleanChromeResult?.Invoke(a, o, m));
        b.On<string, bool, string>("ClearEventLogResult", (a, o, m) => OnClearEventLogResult?.Invoke(a, o, m));
        b.On<string, bool, string>("ComputerDescriptionResult", (a, o, m) => OnComputerDescriptionResult?.Invoke(a, o, m));
        b.On<string, bool, string>("DeleteUserProfileResult", (a, o, m) => OnDeleteUserProfileResult?.Invoke(a, o, m));
        b.On<string, string, bool, string>("DefenderActionResult", (a, e, o, m) => OnDefenderResult?.Invoke(a, e, o, m));
        b.On<string, string, bool, int, int, int, bool, string>("WindowsUpdateActionResult",
            (a, e, o, be, k, ku, r, m) => OnWindowsUpdateResult?.Invoke(a, e, o, be, k, ku, r, m));
        b.On<string, string>("EventLogResponse", (a, j) => OnEventLogReceived?.Invoke(a, j));
        b.On<string, string>("InstalledAppsResponse", (a, j) => OnInstalledAppsReceived?.Invoke(a, j));
        b.On<string, string>("ProcessListResponse", (a, j) => OnProcessListReceived?.Invoke(a, j));
        b.On<string, string>("ServiceListResponse", (a, j) => OnServiceListReceived?.Invoke(a, j));
        b.On<string, string>("StartupItemsResponse", (a, j) => OnStartupItemsReceived?.Invoke(a, j));
        b.On<string, string>("ScheduledTasksResponse", (a, j) => OnScheduledTasksReceived?.Invoke(a, j));
        b.On<string, HardwareInventory>("InventoryResponse", (a, e) => OnInventoryReceived?.Invoke(a, e));
        b.On<string, string, bool, string>("KillProcessResult", (a, p, o, m) => OnKillProcessResult?.Invoke(a, p, o, m));
        b.On<string, string, string>("RemoteCommandResult", (a, k, s) => OnRemoteCommandResult?.Invoke(a, k, s));
        b.On<string, string, string>("ScheduledTaskCommandResult", (a, k, s) => OnScheduledTaskCommandResult?.Invoke(a, k, s));
        b.On<string, string, string, string>("ServiceCommandResult", (a, sv, k, s) => OnServiceCommandResult?.Invoke(a, sv, k, s));
        b.On<string, string, bool, string>("SetStartupItemResult", (a, y, e, s) => OnSetStartupItemResult?.Invoke(a, y, e, s));
        b.On<string, List<FileSystemEntry>>("ReceiveFileList", (a, l) => OnFileListReceived?.Invoke(a, l ?? new()));
        b.On<FileChunkPayload>("ReceiveFileChunk", p => OnFileChunkReceived?.Invoke(p));
        b.On<string, string>("FileTransferComplete", (t, f) => OnFileTransferComplete?.Invoke(t, f));
        b.On<string, string, string, string>("IndirmeDurumu", (a, y, d, m) => OnIndirmeDurumu?.Invoke(a, y, d, m));
        b.On<string, string, string, bool, string>("UploadFileResult", (a, t, f, o, m) => OnUploadFileResult?.Invoke(a, t, f, o, m));
        b.On<ScreenFrame>("ReceiveScreenFrame", k => OnScreenFrame?.Invoke(k));
        b.On<string, string>("BaglantiKesildi", (a, m) => OnBaglantiKesildi?.Invoke(a, m));
        b.On<int, string>("MessageReadNotification", (id, a) => OnMessageRead?.Invoke(id, a));
        b.On<string, string, string, string, string>("YaziciAyariSonucu", (a, y, d, s, h) => YaziciAyariSonucu?.Invoke(a, y, d, s, h));
        b.On<string, string, bool, string>("YaziciUygulamaSonucu", (a, y, o, m) => YaziciUygulamaSonucu?.Invoke(a, y, o, m));
    }

    public async ValueTask DisposeAsync()
    {
        if (_baglanti is not null) await _baglanti.DisposeAsync();
    }
}
