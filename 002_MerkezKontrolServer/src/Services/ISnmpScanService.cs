using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

public interface ISnmpScanService
{
    Task<List<SwitchPortMappingEntity>> ScanSwitchAsync(string switchIp, string community, CancellationToken ct = default);

    /// <summary>
    /// Cihazın verilen süre içinde SNMP yanıtı verip vermediğini döner.
    /// </summary>
    Task<bool> SnmpYanitVeriyorMu(string ip, string community, int zamanAsimiMs = 2000, CancellationToken ct = default);
    Task<List<SwitchPortMappingEntity>> GetAllMappingsAsync();
    Task<List<SwitchPortMappingEntity>> GetMappingsForSwitchAsync(string switchIp);
    Task ResolveMappingsAsync(CancellationToken ct = default);
    Task DeleteMappingAsync(int id);
    Task DeleteMappingsForSwitchAsync(string switchIp);
    Task<object> TestConnectionAsync(string switchIp, string community);

    /// <summary>
    /// Hedef MAC'in switch üzerindeki portunu ve uygun olup olmadığını döner; bulunamazsa null.
    /// </summary>
    Task<(string PortName, bool IsUplink)?> FindMacPortRawAsync(string switchIp, string community, string targetMac, CancellationToken ct = default);

    /// <summary>
    /// Verilen IP'de verilen base OID altında SNMP walk yapar ve sonuçları dictionary olarak döner.
    /// </summary>
    Task<Dictionary<string, string>> SnmpWalkAsync(string ip, string community, string oid);

    /// <summary>
    /// Verilen IP'de tek bir OID'in değerini string olarak döner.
    /// </summary>
    Task<string?> SnmpGetAsync(string ip, string community, string oid);
}
