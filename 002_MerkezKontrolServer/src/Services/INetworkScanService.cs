/*
 * Finds network devices by subnet or by a start–end IP range with cancellation, lists all devices,
 * and saves, lists or deletes per-IP switch community settings.
 */
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

public interface INetworkScanService
{
    Task<List<NetworkDeviceEntity>> ScanSubnetAsync(string subnet, CancellationToken ct = default);
    Task<List<NetworkDeviceEntity>> ScanRangeAsync(string startIp, string endIp, CancellationToken ct = default);
    Task<List<NetworkDeviceEntity>> GetAllDevicesAsync();
    Task SaveSwitchConfigAsync(string ip, string community);
    Task<List<NetworkDeviceEntity>> GetSwitchConfigsAsync();
    Task DeleteSwitchConfigAsync(string ip);
}
