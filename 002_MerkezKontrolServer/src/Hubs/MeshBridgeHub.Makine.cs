using System.Collections.Concurrent;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Hubs;

/// <summary>Makine detay sayfasının istekleri (envanter, hizmetler, süreçler, başlangıç, zamanlanmış görevler, uzak komut) ve ajanın yanıtlarının isteyene iletilmesi.</summary>
public sealed partial class MeshBridgeHub : Hub
{
    // Envanter isteyen (panel bağlantısı, ajan) çiftleri: ajan envanteri ReportInventory ile gönderince iletilir.
    private static readonly ConcurrentDictionary<(string Baglanti, string Ajan), byte> _envanterIsteyenler = new();
    private static readonly string[] GucKomutlari = { "restart", "shutdown", "lock", "logoff", "cancel-shutdown", "sleep" };
    private const string Cevrimdisi = "Hata: Makine çevrimdışı.";

    public async Task RemoteCommand(string agentId, string command, string? arguments)
    {
        Require(GucKomutlari.Contains(command) ? "agents.restart" : "agents.command");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId == null) { await Clients.Caller.SendAsync("RemoteCommandResult", agentId, command, Cevrimdisi); return; }
        // Geri çağrı "komut|istekBağlantısı": sonuç RemoteCommandResult ile isteyene döner.
        await Clients.Client(connId).SendAsync("RemoteCommand", command, arguments ?? "", command + "|" + Context.ConnectionId);
    }

    /// <summary>Boş yanıt komutun ajana iletildiğini bildirir.</summary>
    public async Task<string> SendSystemCommand(string agentId, string command)
    {
        Require("agents.restart");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId == null) return "Makine çevrimdışı.";
        await Clients.Client(connId).SendAsync("SystemCommand", command);
        return "";
    }

    /// <summary>RemoteCommandResult'ta bekleyen iş yoksa sonuç, geri çağrıdaki isteyene (komut adıyla) gider.</summary>
    private Task KomutSonucunuIlet(string agentId, string callbackId, string sonuc)
    {
        var i = callbackId.LastIndexOf('|');
        var (komut, istek) = i < 0 ? ("", callbackId) : (callbackId[..i], callbackId[(i + 1)..]);
        return Clients.Client(istek).SendAsync("RemoteCommandResult", agentId, komut, sonuc);
    }

    public async Task RequestInventory(string agentId, bool forceRefresh)
    {
        Require("agents.view");
        var connId = _sessions.GetConnectionId(agentId);
        if (connId == null) return;
        _envanterIsteyenler[(Context.ConnectionId, agentId)] = 0;
        await Clients.Client(connId).SendAsync("RequestInventory");
    }

    private async Task EnvanteriIsteyenlereGonder(string agentId, HardwareInventory envanter)
    {
        foreach (var istek in _envanterIsteyenler.Keys)
            if (istek.Ajan == agentId && _envanterIsteyenler.TryRemove(istek, out _))
                await Clients.Client(istek.Baglanti).SendAsync("InventoryResponse", agentId, envanter);
    }

    public Task RequestServices(string agentId) => Ilet("agents.view", agentId, "RequestServices");

    public async Task ServiceCommand(string agentId, string serviceName, string command)
    {
        if (!await Ilet("agents.command", agentId, "ServiceCommand", serviceName, command))
            await Clients.Caller.SendAsync("ServiceCommandResult", agentId, serviceName, command, Cevrimdisi);
    }

    public Task RequestProcessList(string agentId) => Ilet("agents.view", agentId, "RequestProcessList");

    public async Task KillProcess(string agentId, int pid, string processName)
    {
        if (!await Ilet("agents.command", agentId, "KillProcess", pid, processName))
            await Clients.Caller.SendAsync("KillProcessResult", agentId, processName, false, Cevrimdisi);
    }

    public Task RequestStartupItems(string agentId) => Ilet("agents.view", agentId, "RequestStartupItems");

    public async Task SetStartupItemEnabled(string agentId, string registryPath, bool enabled)
    {
        if (!await Ilet("agents.command", agentId, "SetStartupItemEnabled", registryPath, enabled))
            await Clients.Caller.SendAsync("SetStartupItemResult", agentId, registryPath, enabled, Cevrimdisi);
    }

    public Task RequestScheduledTasks(string agentId) => Ilet("agents.view", agentId, "RequestScheduledTasks");

    /// <summary>"create" için taskName görevin JSON tanımıdır; diğer komutlarda (run, enable, disable, delete) görev adıdır.</summary>
    public async Task ScheduledTaskCommand(string agentId, string taskName, string command)
    {
        if (!await Ilet("agents.command", agentId, "ScheduledTaskCommand", taskName, command))
            await Clients.Caller.SendAsync("ScheduledTaskCommandResult", agentId, command, Cevrimdisi);
    }

    /// <summary>Yetkiyi denetler, isteği (sonuna isteyen bağlantıyı ekleyerek) ajana iletir; ajan bağlı değilse false.</summary>
    private async Task<bool> Ilet(string yetki, string agentId, string metot, params object?[] argumanlar)
    {
        Require(yetki);
        var connId = _sessions.GetConnectionId(agentId);
        if (connId == null) return false;
        await Clients.Client(connId).SendCoreAsync(metot, argumanlar.Append(Context.ConnectionId).ToArray());
        return true;
    }

    // Ajandan gelen yanıtlar yalnız isteyen panele gider.
    public Task ServiceListResponse(string agentId, string servicesJson, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "ServiceListResponse", agentId, servicesJson);
    public Task ServiceCommandResult(string agentId, string serviceName, string command, string result, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "ServiceCommandResult", agentId, serviceName, command, result);
    public Task ProcessListResponse(string agentId, string processesJson, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "ProcessListResponse", agentId, processesJson);
    public Task KillProcessResult(string agentId, string processName, bool success, string message, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "KillProcessResult", agentId, processName, success, message);
    public Task StartupItemsResponse(string agentId, string itemsJson, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "StartupItemsResponse", agentId, itemsJson);
    public Task SetStartupItemResult(string agentId, string registryPath, bool enabled, string result, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "SetStartupItemResult", agentId, registryPath, enabled, result);
    public Task ScheduledTasksResponse(string agentId, string tasksJson, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "ScheduledTasksResponse", agentId, tasksJson);
    public Task ScheduledTaskCommandResult(string agentId, string command, string result, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "ScheduledTaskCommandResult", agentId, command, result);

    private Task Yanitla(string agentId, string requestingClientId, string metot, params object?[] argumanlar)
    {
        RequireAgent(agentId);
        return Clients.Client(requestingClientId).SendCoreAsync(metot, argumanlar);
    }
}
