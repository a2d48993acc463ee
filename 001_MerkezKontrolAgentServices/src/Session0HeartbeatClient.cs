/*
 * Sends a heartbeat to the server over a SignalR hub every 30 seconds while, as its log messages
 * put it, no user is present and until the interactive agent takes over. StartAsync and StopAsync
 * share a semaphore and a _running flag, so repeated calls do nothing. StartAsync launches
 * RunLoopAsync in the background under a token source linked to the caller's token. The loop
 * creates the hub lazily, starts it when disconnected, and discards it after any failure so the
 * next pass builds a fresh one. Each heartbeat carries identity, OS caption and total memory,
 * while CPU, used memory and active user are left zero or empty.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Agent.Services;

public sealed class Session0HeartbeatClient
{
    private readonly ILogger _logger;
    private readonly string _serverUrl, _agentId;
    private readonly string? _agentSecret;
    /// <summary>
    /// Serialises StartAsync and StopAsync so the flag, token source and hub field change together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Both the loop and StopAsync take the current value into a local and clear the field before
    /// disposing it.
    /// </summary>
    private HubConnection? _hub;
    private CancellationTokenSource? _loopCts;
    private bool _running;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    public Session0HeartbeatClient(ILogger logger, string serverUrl, string agentId, string? agentSecret = null)
    {
        _logger = logger; _agentSecret = agentSecret;
        // An empty server URL falls back to a local default address.
        _serverUrl = string.IsNullOrEmpty(serverUrl) ? "https://localhost:5001" : serverUrl;
        _agentId = agentId;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_running) return;
            _running = true;
            // Linked, so cancelling either the caller's token or calling StopAsync ends the loop.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Not awaited, so StartAsync returns once the loop is scheduled, and the loop handles
            // its own exceptions.
            _ = Task.Run(() => RunLoopAsync(_loopCts.Token));
            _logger.LogInformation("[S0-HB] Session 0 heartbeat başlatıldı (kullanıcı yok)");
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!_running) return;
            _running = false;
            try { _loopCts?.Cancel(); } catch { }
            var hub = _hub;
            _hub = null;
            if (hub != null) { try { await hub.DisposeAsync(); } catch { } }
            _logger.LogInformation("[S0-HB] Session 0 heartbeat durduruldu (interaktif agent devraldı)");
        }
        finally { _gate.Release(); }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_hub == null)
                {
                    // Built once per connection. WithAutomaticReconnect handles drops between
                    // passes, while the Disconnected check below covers the first start and a
                    // connection whose reconnects gave up.
                    _hub = new HubConnectionBuilder()
                        .WithUrl($"{_serverUrl}/hubs/meshbridge", options =>
                        {
                            if (!string.IsNullOrEmpty(_agentSecret)) options.Headers["X-Agent-Secret"] = _agentSecret;
                            AgentTlsPolicy.HubTls(options);
                        }).AddMessagePackProtocol().WithAutomaticReconnect().Build();
                    // A WebFilterRefresh message only writes the current local time into
                    // WebFilterService.RefreshFlagPath, and acting on it is left to the code that
                    // reads that file.
                    _hub.On("WebFilterRefresh", () =>
                    {
                        try { File.WriteAllText(WebFilter.WebFilterService.RefreshFlagPath, DateTime.Now.ToString("o")); } catch { }
                    });
                }
                if (_hub.State == HubConnectionState.Disconnected) await _hub.StartAsync(ct);
                // A hub still Connecting or Reconnecting skips this pass without error.
                if (_hub.State == HubConnectionState.Connected)
                    await _hub.InvokeAsync("AgentHeartbeat", BuildHeartbeat(), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure throws the hub away, so the next pass rebuilds it after the
                // delay.
                _logger.LogWarning(ex, "[S0-HB] Heartbeat gönderilemedi, tekrar denenecek");
                try { var h = _hub; _hub = null; if (h != null) await h.DisposeAsync(); } catch { }
            }
            // The delay also follows failures, so retries happen at most every 30 seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private AgentHeartbeat BuildHeartbeat()
    {
        var ip = AgKartiSecici.Ip();
        var mac = AgKartiSecici.Mac();
        var v = typeof(Session0HeartbeatClient).Assembly.GetName().Version;
        return new AgentHeartbeat
        {
            AgentId = _agentId,
            MachineName = Environment.MachineName,
            AgentVersion = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0",
            DomainName = Environment.UserDomainName,
            IpAddress = ip,
            MacAddress = mac,
            OsVersion = GetOsCaption(),
            ActiveUser = "",
            CpuUsage = 0, MemoryUsageMb = 0,
            TotalMemoryMb = GetTotalPhysicalMemory(),
            Status = AgentStatus.Online,
            LastSeen = DateTimeOffset.UtcNow,
            Sessions = new List<UserSessionInfo>()
        };
    }

    private static string GetOsCaption()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            using var col = searcher.Get();
            foreach (System.Management.ManagementObject o in col)
            {
                using (o)
                {
                    var caption = o["Caption"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(caption)) return caption.Trim();
                }
            }
        }
        catch { }
        // Used when WMI throws or returns no non-blank Caption.
        return Environment.OSVersion.VersionString;
    }

    private static double GetTotalPhysicalMemory()
    {
        try
        {
            // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
            var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // ullTotalPhys is in bytes, so dividing by 1048576 gives megabytes, e.g. 8589934592
            // bytes becomes 8192. A failed call yields 0.
            if (GlobalMemoryStatusEx(ref mem)) return mem.ullTotalPhys / 1048576.0;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Sequential layout keeps the field order and types matching the Win32 MEMORYSTATUSEX
    /// structure for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}
