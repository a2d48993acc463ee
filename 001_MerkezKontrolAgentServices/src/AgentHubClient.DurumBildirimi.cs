/*
 * Keeps the agent's liveness and device state in step with the central server over the SignalR
 * hub. HeartbeatGonder stamps a local heartbeat file with the UTC time on every call and sends a
 * heartbeat only while connected. StartUsbMonitoring polls attached USB devices every 30 seconds
 * and reports the differences against a stored set of device ids held in _lastKnownUsbDeviceIds.
 * StartPowerEventSync sends the last 90 days of power events once as a single JSON payload. The
 * nested Win32 structs and enums describe native layouts for interop calls.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Merkez Sunucu'yla SignalR (AgentHub) üzerinden iletişim kuran istemci.
/// </summary>
public sealed partial class AgentHubClient : IAsyncDisposable
{
    /// <summary>
    /// Heartbeat dosyasına son zaman damgasını yazar, bağlantı varsa heartbeat gönderir.
    /// </summary>
    private async Task HeartbeatGonder()
    {
        try
        {
            // The file is written before the connection check, so its "o" (ISO 8601 round-trip)
            // timestamp keeps advancing even while the hub is down.
            await File.WriteAllTextAsync(HeartbeatFilePath, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch
        {
            // Dosya yazılamazsa heartbeat gönderimi yine de denenir.
        }

        if (!IsConnected) return;

        AgentHeartbeat heartbeat = BuildHeartbeat();

        await _hub!.InvokeAsync("AgentHeartbeat", heartbeat);
    }

    private enum WTS_CONNECTSTATE
    {
        WTSActive = 0,
        WTSConnected = 1,
        WTSConnectQuery = 2,
        WTSShadow = 3,
        WTSDisconnected = 4,
        WTSIdle = 5,
        WTSListen = 6,
        WTSReset = 7,
        WTSDown = 8,
        WTSInit = 9,
    }

    /// <summary>
    /// Field order follows the native WTS_SESSION_INFO layout, so reordering it would break
    /// marshalling.
    /// </summary>
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        [MarshalAs(UnmanagedType.LPTStr)] public string pWinStationName;
        public WTS_CONNECTSTATE State;
    }

    /// <summary>
    /// Win32 requires dwLength to be set to the struct size before the native call, and the field
    /// order must match the native struct.
    /// </summary>
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// These values follow the Win32 WTS_INFO_CLASS numbering, so only the listed members can be
    /// passed.
    /// </summary>
    private enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7,
    }

    // ── USB Device Monitoring ─────────────────────────────────────────────

    /// <summary>
    /// USB cihaz bağlantı/çıkarma olaylarını periyodik olarak kontrol eder
    /// ve Merkez Sunucu'ya bildirilir.
    /// </summary>
    private async Task StartUsbMonitoring(CancellationToken ct)
    {
        // Başlangıçta mevcut USB cihazlarını snapshot olarak al
        List<UsbDeviceInfo> initialDevices = GetConnectedUsbDevices();
        // This baseline keeps devices that were already plugged in at startup from being reported
        // as newly connected.
        _lastKnownUsbDeviceIds = initialDevices.Select(d => d.DeviceId).ToHashSet();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);

                // While disconnected the baseline is left unchanged, so changes made during an
                // outage are reported in the first connected round.
                if (_hub?.State != Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected) continue;

                List<UsbDeviceInfo> currentDevices = GetConnectedUsbDevices();
                HashSet<string> currentIds = currentDevices.Select(d => d.DeviceId).ToHashSet();

                // Yeni bağlanan cihazlar
                List<UsbDeviceInfo> newDevices = currentDevices
                    .Where(d => !_lastKnownUsbDeviceIds.Contains(d.DeviceId))
                    .ToList();

                // Çıkarılan cihazlar
                HashSet<string> removedIds = _lastKnownUsbDeviceIds
                    .Except(currentIds)
                    .ToHashSet();

                if (newDevices.Count > 0)
                {
                    _logger.LogInformation("USB bağlandı: {Count} cihaz", newDevices.Count);
                    UsbEngeliniBildir(newDevices);
                    await _hub.InvokeAsync("ReportUsbDevices",
                        _agentId, Environment.MachineName, GetActiveConsoleUser(), newDevices, "Connected");
                }

                if (removedIds.Count > 0)
                {
                    // A removed device no longer appears in the current scan, so only its id can
                    // be reported.
                    List<UsbDeviceInfo> removedDevices = removedIds
                        .Select(id => new UsbDeviceInfo { DeviceId = id })
                        .ToList();

                    _logger.LogInformation("USB çıkarıldı: {Count} cihaz", removedDevices.Count);
                    await _hub.InvokeAsync("ReportUsbDevices",
                        _agentId, Environment.MachineName, GetActiveConsoleUser(), removedDevices, "Disconnected");
                }

                // Example: with baseline {A,B} and current {B,C}, C is reported as Connected and A
                // as Disconnected. The baseline is replaced only after both reports succeed; if an
                // invoke throws, the same difference is computed again next round.
                _lastKnownUsbDeviceIds = currentIds;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "USB izleme hatası");
            }
        }
    }

    /// <summary>
    /// Son 90 günün Windows güç olaylarını sunucuya gönderir.
    /// Bağlantı yoksa ya da gönderilecek olay yoksa bir şey yapmaz.
    /// </summary>
    private async Task StartPowerEventSync()
    {
        try
        {
            // The property pattern also returns when _hub is null.
            if (_hub is not { State: HubConnectionState.Connected }) return;

            List<UptimeService.PowerEvent> events = UptimeService.GetPowerEvents(days: 90);
            if (events.Count == 0) return;

            // JSON serialize edilip tek payload olarak gönderilir.
            string json = System.Text.Json.JsonSerializer.Serialize(events);
            await _hub.InvokeAsync("SyncPowerEvents", _agentId, json);
            _logger.LogInformation("Power events senkronize edildi: {Count} kayıt", events.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Power event sync hatası");
        }
    }
}
