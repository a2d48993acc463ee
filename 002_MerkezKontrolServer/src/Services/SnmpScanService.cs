/*
 * Polls network switches over SNMP v2 on UDP port 161 and turns their interface, forwarding, VLAN,
 * ARP and neighbor tables into per-port mapping rows and topology rows stored through the database
 * context. ScanSwitchAsync drives one switch end to end. It reads identity scalars and walks the
 * interface tables. It picks a MAC-table strategy from a vendor test on sysDescr, marks uplink
 * ports from neighbor data and heuristics, then replaces that switch's stored mappings and
 * topology. Most walks and gets go through helpers that swallow SNMP errors and return empty
 * results, so a missing table thins the output instead of failing the scan. ResolveMappingsAsync
 * runs separately over stored mappings to name the connected devices, and the other public methods
 * offer single lookups, diagnostics and deletion.
 */
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Keeps no SNMP state between calls. Every public method builds its own endpoint and community
/// from its arguments, and database work runs in a fresh scope per call, so calls for different
/// switches share no mutable fields.
/// </summary>
public sealed class SnmpScanService : ISnmpScanService
{
    /// <summary>
    /// Creates a short-lived scope for each database operation. The context is resolved from that
    /// scope and disposed with it, so no context outlives the method that created it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SnmpScanService> _logger;

    // BRIDGE-MIB OIDs
    private const string OID_DOT1D_TP_FDB_ADDRESS       = "1.3.6.1.2.1.17.4.3.1.1";
    private const string OID_DOT1D_TP_FDB_PORT          = "1.3.6.1.2.1.17.4.3.1.2";
    private const string OID_DOT1D_TP_FDB_STATUS        = "1.3.6.1.2.1.17.4.3.1.3";
    private const string OID_DOT1D_BASE_PORT_IF_INDEX   = "1.3.6.1.2.1.17.1.4.1.2";

    // Q-Bridge-MIB OIDs
    private const string OID_DOT1Q_TP_FDB_PORT          = "1.3.6.1.2.1.17.7.1.2.2.1.2";
    private const string OID_DOT1Q_TP_FDB_STATUS        = "1.3.6.1.2.1.17.7.1.2.2.1.3";
    private const string OID_DOT1Q_VLAN_STATIC_NAME     = "1.3.6.1.2.1.17.7.1.4.3.1.1";
    private const string OID_DOT1Q_VLAN_CURRENT         = "1.3.6.1.2.1.17.7.1.4.2.1.3";
    private const string OID_DOT1Q_PVID                 = "1.3.6.1.2.1.17.7.1.4.5.1.1";

    // Cisco VLAN
    private const string OID_VLAN_NAME_CISCO            = "1.3.6.1.4.1.9.9.46.1.3.1.1.4";
    private const string OID_VLAN_STATE_CISCO           = "1.3.6.1.4.1.9.9.46.1.3.1.1.2";

    // ARP
    private const string OID_IP_NET_TO_MEDIA_PHYS       = "1.3.6.1.2.1.4.22.1.2";

    // LLDP
    private const string OID_LLDP_REM_SYS_NAME          = "1.0.8802.1.1.2.1.4.1.1.9";
    private const string OID_LLDP_REM_PORT_DESC          = "1.0.8802.1.1.2.1.4.1.1.8";
    private const string OID_LLDP_REM_PORT_ID            = "1.0.8802.1.1.2.1.4.1.1.7";

    // CDP
    private const string OID_CDP_CACHE_DEVICE_ID        = "1.3.6.1.4.1.9.9.23.1.2.1.1.6";
    private const string OID_CDP_CACHE_DEVICE_PORT      = "1.3.6.1.4.1.9.9.23.1.2.1.1.7";
    private const string OID_CDP_CACHE_ADDRESS          = "1.3.6.1.4.1.9.9.23.1.2.1.1.4";
    private const string OID_CDP_CACHE_PLATFORM         = "1.3.6.1.4.1.9.9.23.1.2.1.1.8";
    private const string OID_CDP_CACHE_CAPABILITIES     = "1.3.6.1.4.1.9.9.23.1.2.1.1.9";

    // LLDP — topology detail (agX420-4)
    private const string OID_LLDP_REM_CHASSIS_SUBTYPE   = "1.0.8802.1.1.2.1.4.1.1.4";
    private const string OID_LLDP_REM_CHASSIS_ID        = "1.0.8802.1.1.2.1.4.1.1.5";
    private const string OID_LLDP_REM_PORT_SUBTYPE      = "1.0.8802.1.1.2.1.4.1.1.6";
    private const string OID_LLDP_REM_SYS_DESC          = "1.0.8802.1.1.2.1.4.1.1.10";
    private const string OID_LLDP_REM_CAP_ENABLED       = "1.0.8802.1.1.2.1.4.1.1.12";
    private const string OID_LLDP_REM_MAN_ADDR          = "1.0.8802.1.1.2.1.4.2.1.3";
    private const string OID_LLDP_LOC_PORT_ID           = "1.0.8802.1.1.2.1.3.7.1.3";
    private const string OID_LLDP_LOC_PORT_DESC         = "1.0.8802.1.1.2.1.3.7.1.4";
    private const string OID_DOT1D_BASE_BRIDGE_ADDRESS  = "1.3.6.1.2.1.17.1.1.0";


    // ENTITY-MIB physical (seri no, model, donanim/firmware)
    private const string OID_ENT_PHYSICAL_DESCR    = "1.3.6.1.2.1.47.1.1.1.1.2";
    private const string OID_ENT_PHYSICAL_CLASS    = "1.3.6.1.2.1.47.1.1.1.1.5";
    private const string OID_ENT_PHYSICAL_NAME     = "1.3.6.1.2.1.47.1.1.1.1.7";
    private const string OID_ENT_PHYSICAL_HW_REV   = "1.3.6.1.2.1.47.1.1.1.1.8";
    private const string OID_ENT_PHYSICAL_FW_REV   = "1.3.6.1.2.1.47.1.1.1.1.9";
    private const string OID_ENT_PHYSICAL_SW_REV   = "1.3.6.1.2.1.47.1.1.1.1.10";
    private const string OID_ENT_PHYSICAL_SERIAL    = "1.3.6.1.2.1.47.1.1.1.1.11";
    private const string OID_ENT_PHYSICAL_MFG_NAME = "1.3.6.1.2.1.47.1.1.1.1.12";
    private const string OID_ENT_PHYSICAL_MODEL    = "1.3.6.1.2.1.47.1.1.1.1.13";

// IF-MIB
    private const string OID_SYS_NAME                   = "1.3.6.1.2.1.1.5.0";
    private const string OID_SYS_DESCR                  = "1.3.6.1.2.1.1.1.0";
    private const string OID_SYS_OBJECT_ID              = "1.3.6.1.2.1.1.2.0";
    private const string OID_SYS_UPTIME                 = "1.3.6.1.2.1.1.3.0";
    private const string OID_SYS_CONTACT                = "1.3.6.1.2.1.1.4.0";
    private const string OID_SYS_LOCATION               = "1.3.6.1.2.1.1.6.0";
    private const string OID_IF_NUMBER                  = "1.3.6.1.2.1.2.1.0";
    private const string OID_IF_DESCR                   = "1.3.6.1.2.1.2.2.1.2";
    private const string OID_IF_ALIAS                   = "1.3.6.1.2.1.31.1.1.1.18";
    private const string OID_IF_OPER_STATUS             = "1.3.6.1.2.1.2.2.1.8";
    private const string OID_IF_SPEED                   = "1.3.6.1.2.1.2.2.1.5";
    private const string OID_IF_HIGH_SPEED              = "1.3.6.1.2.1.31.1.1.1.15";
    private const string OID_IF_TYPE                    = "1.3.6.1.2.1.2.2.1.3";
    private const string OID_IF_NAME                    = "1.3.6.1.2.1.31.1.1.1.1";

    // IF-MIB extended
    private const string OID_IF_ADMIN_STATUS            = "1.3.6.1.2.1.2.2.1.7";
    private const string OID_IF_PHYS_ADDRESS            = "1.3.6.1.2.1.2.2.1.6";
    private const string OID_IF_MTU                     = "1.3.6.1.2.1.2.2.1.4";
    private const string OID_IF_LAST_CHANGE             = "1.3.6.1.2.1.2.2.1.9";

    // TRAFFIC & ERRORS
    private const string OID_IF_IN_OCTETS               = "1.3.6.1.2.1.2.2.1.10";
    private const string OID_IF_OUT_OCTETS              = "1.3.6.1.2.1.2.2.1.16";
    private const string OID_IF_IN_UCAST_PKTS           = "1.3.6.1.2.1.2.2.1.11";
    private const string OID_IF_OUT_UCAST_PKTS          = "1.3.6.1.2.1.2.2.1.17";
    private const string OID_IF_IN_ERRORS               = "1.3.6.1.2.1.2.2.1.14";
    private const string OID_IF_OUT_ERRORS              = "1.3.6.1.2.1.2.2.1.20";
    private const string OID_IF_IN_DISCARDS             = "1.3.6.1.2.1.2.2.1.13";
    private const string OID_IF_OUT_DISCARDS            = "1.3.6.1.2.1.2.2.1.19";

    public SnmpScanService(IServiceScopeFactory scopeFactory, ILogger<SnmpScanService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>Tek MAC için switch portunu canlı bulur: bilinen port + uplink değerlendirmesi.</summary>
    public async Task<(string PortName, bool IsUplink)?> FindMacPortRawAsync(string switchIp, string community, string targetMac, CancellationToken ct = default)
    {
        // Performs a one-off live lookup without touching the database. Any failure, including an
        // unparsable IP address, collapses to null, which is the same result as a MAC that is not
        // in the forwarding table.
        try
        {
            switchIp = switchIp.Trim();
            // Strips colon, dash and dot separators and uppercases, so 00-1a-2b-3c-4d-5e and
            // 001a.2b3c.4d5e both become 001A2B3C4D5E, the form the MAC-table readers produce.
            // Anything that is not 12 characters afterwards is rejected.
            string target = targetMac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
            if (target.Length != 12) return null;
            var endpoint = new IPEndPoint(IPAddress.Parse(switchIp), 161);
            var communityStr = new OctetString(community);
            var sysDescr = await GetScalarAsync(endpoint, communityStr, OID_SYS_DESCR);
            // The sysDescr substring test picks the MAC-table strategy: per-VLAN community
            // indexing when it matches, the bridge and Q-Bridge tables otherwise. An empty
            // sysDescr, as returned when the GET fails, takes the standard path.
            bool isCisco = sysDescr.Contains("Cisco", StringComparison.OrdinalIgnoreCase);

            List<MacEntry> macEntries;
            if (isCisco)
            {
                var vlanNames = await GetVlanNamesAsync(endpoint, communityStr, isCisco);
                // The per-VLAN reader takes the plain community string because it appends @vlanId
                // to it for every VLAN found in the name table.
                macEntries = await GetMacTableCiscoPerVlanAsync(endpoint, community, vlanNames.Keys.ToList());
            }
            else
            {
                macEntries = await GetMacTableStandardAsync(endpoint, communityStr);
            }

            // Takes the first match only. With per-VLAN scanning the same MAC can appear under
            // several VLANs, and the entry collected first wins.
            var hit = macEntries.FirstOrDefault(e => e.Mac == target);
            if (hit == null) return null;

            var ifName = await WalkAsync(endpoint, communityStr, OID_IF_NAME);
            var ifDescr = await WalkAsync(endpoint, communityStr, OID_IF_DESCR);
            var bridgePortToIfIndex = await WalkAsync(endpoint, communityStr, OID_DOT1D_BASE_PORT_IF_INDEX);
            // Bridge port numbers from the forwarding table are translated to ifIndex before names
            // are read, because the interface tables are keyed by ifIndex. ResolveIfIndex falls
            // back to the bridge port number when no mapping exists.
            int ifIdx = ResolveIfIndex(hit.BridgePort, bridgePortToIfIndex);
            string ifIdxStr = ifIdx.ToString();
            string name = ifName.GetValueOrDefault(ifIdxStr, "");
            // ifName is preferred, then ifDescr, then a synthetic label such as Port 7 built from
            // the bridge port.
            string portName = name.Length > 0 ? name : ifDescr.GetValueOrDefault(ifIdxStr, $"Port {hit.BridgePort}");

            var lldpNeighbors = await GetLldpNeighborsAsync(endpoint, communityStr);
            Dictionary<int, string> cdpNeighbors = isCisco ? await GetCdpNeighborsAsync(endpoint, communityStr) : new();
            // A port counts as uplink if an LLDP or CDP neighbor key equals the bridge port, or if
            // more than five MACs were learned on it. For example, six entries on bridge port 24
            // mark it uplink with no neighbor data. Here a neighbor alone is enough, unlike
            // ScanSwitchAsync, which also requires more than five MACs for its neighbor rule.
            bool uplink = lldpNeighbors.ContainsKey(hit.BridgePort)
                       || cdpNeighbors.ContainsKey(hit.BridgePort)
                       || macEntries.Count(e => e.BridgePort == hit.BridgePort) > 5;

            return (portName, uplink);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs a full scan of one switch and returns the rows it just stored. The IP is parsed before
    /// the try block, so a malformed address throws without the error log; later exceptions are
    /// logged and rethrown. The steps run strictly in order because later ones consume earlier
    /// results. Interface walks feed the labels and the uplink rules, VLAN names feed the per-VLAN
    /// MAC reader, and the uplink set decides which MAC rows are kept and which topology rows are
    /// written.
    /// </summary>
    public async Task<List<SwitchPortMappingEntity>> ScanSwitchAsync(string switchIp, string community, CancellationToken ct = default)
    {
        switchIp = switchIp.Trim();
        _logger.LogInformation("SNMP taraması başlatılıyor: {SwitchIp}", switchIp);

        var endpoint = new IPEndPoint(IPAddress.Parse(switchIp), 161);
        var communityStr = new OctetString(community);

        try
        {
            // 1. Read switch identification
            var switchName = await GetScalarAsync(endpoint, communityStr, OID_SYS_NAME);
            var sysDescr = await GetScalarAsync(endpoint, communityStr, OID_SYS_DESCR);
            var sysObjectId = await GetScalarAsync(endpoint, communityStr, OID_SYS_OBJECT_ID);
            var sysUpTimeRaw = await GetScalarAsync(endpoint, communityStr, OID_SYS_UPTIME);
            var sysContact = await GetScalarAsync(endpoint, communityStr, OID_SYS_CONTACT);
            var sysLocation = await GetScalarAsync(endpoint, communityStr, OID_SYS_LOCATION);
            var ifNumberRaw = await GetScalarAsync(endpoint, communityStr, OID_IF_NUMBER);
            // sysUpTime arrives as text and ParseTimeTicks normalises it to hundredths of a
            // second. An unparsable ifNumber leaves zero, which UpdateSwitchDeviceInfoAsync treats
            // as unknown and does not store.
            var sysUpTime = ParseTimeTicks(sysUpTimeRaw);
            int.TryParse(ifNumberRaw, out var ifNumber);
            // Uses the same sysDescr vendor test as the single-MAC lookup. The flag gates the CDP
            // reads and the per-VLAN MAC strategy below.
            bool isCisco = sysDescr.Contains("Cisco", StringComparison.OrdinalIgnoreCase);
            _logger.LogInformation("Switch: {Name} | Cisco: {IsCisco} | Ports: {Ports} | {Descr}", switchName, isCisco, ifNumber,
                sysDescr.Length > 80 ? sysDescr[..80] : sysDescr);

            // 1b. Deep device info via ENTITY-MIB
            string entSerial = "", entModel = "", entMfgName = "", entHwRev = "", entFwRev = "";
            // Entity MIB data is optional. Failures are logged at debug level and the five fields
            // stay empty, which later lets UpdateSwitchDeviceInfoAsync fall back to parsing
            // sysDescr.
            try
            {
                var entClasses = await WalkAsync(endpoint, communityStr, OID_ENT_PHYSICAL_CLASS);
                // class 3 = chassis
                var chassisEntry = entClasses.FirstOrDefault(kv => kv.Value == "3");
                if (!string.IsNullOrEmpty(chassisEntry.Key))
                {
                    var idx = chassisEntry.Key;
                    entSerial  = await GetScalarAsync(endpoint, communityStr, OID_ENT_PHYSICAL_SERIAL + "." + idx);
                    entModel   = await GetScalarAsync(endpoint, communityStr, OID_ENT_PHYSICAL_MODEL + "." + idx);
                    entMfgName = await GetScalarAsync(endpoint, communityStr, OID_ENT_PHYSICAL_MFG_NAME + "." + idx);
                    entHwRev   = await GetScalarAsync(endpoint, communityStr, OID_ENT_PHYSICAL_HW_REV + "." + idx);
                    entFwRev   = await GetScalarAsync(endpoint, communityStr, OID_ENT_PHYSICAL_FW_REV + "." + idx);
                }
                _logger.LogInformation("Entity MIB: Serial={Serial} Model={Model} Mfg={Mfg}", entSerial, entModel, entMfgName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Entity MIB okunamadı (cihaz desteklemiyor olabilir): {Ip}", switchIp);
            }

            // 2. Update NetworkDeviceEntity with device identity
            await UpdateSwitchDeviceInfoAsync(switchIp, switchName, sysDescr, sysObjectId,
                sysUpTime, sysContact, sysLocation, ifNumber, entSerial, entModel, entMfgName, entHwRev, entFwRev);

            // 3. Walk interface table (IF-MIB — standard for ALL vendors)
            var ifDescr = await WalkAsync(endpoint, communityStr, OID_IF_DESCR);
            var ifName = await WalkAsync(endpoint, communityStr, OID_IF_NAME);
            var ifAlias = await WalkAsync(endpoint, communityStr, OID_IF_ALIAS);
            var ifStatus = await WalkAsync(endpoint, communityStr, OID_IF_OPER_STATUS);
            var ifAdminStatus = await WalkAsync(endpoint, communityStr, OID_IF_ADMIN_STATUS);
            var ifSpeed = await WalkAsync(endpoint, communityStr, OID_IF_SPEED);
            var ifHighSpeed = await WalkAsync(endpoint, communityStr, OID_IF_HIGH_SPEED);
            var ifType = await WalkAsync(endpoint, communityStr, OID_IF_TYPE);
            // Physical addresses are read as raw bytes and hex-encoded here. A 6-byte address
            // becomes 12 uppercase hex characters, and a value that is not an octet string becomes
            // an empty string.
            var ifPhysAddr = (await WalkHamAsync(endpoint, communityStr, OID_IF_PHYS_ADDRESS))
                .ToDictionary(kv => kv.Key, kv => Convert.ToHexString(kv.Value));
            var ifMtu = await WalkAsync(endpoint, communityStr, OID_IF_MTU);
            var ifLastChange = await WalkAsync(endpoint, communityStr, OID_IF_LAST_CHANGE);

            // Walk bridge port to ifIndex mapping
            var bridgePortToIfIndex = await WalkAsync(endpoint, communityStr, OID_DOT1D_BASE_PORT_IF_INDEX);
            var ifInOctets = await WalkAsync(endpoint, communityStr, OID_IF_IN_OCTETS);
            var ifOutOctets = await WalkAsync(endpoint, communityStr, OID_IF_OUT_OCTETS);
            var ifInUcastPkts = await WalkAsync(endpoint, communityStr, OID_IF_IN_UCAST_PKTS);
            var ifOutUcastPkts = await WalkAsync(endpoint, communityStr, OID_IF_OUT_UCAST_PKTS);
            var ifInErrors = await WalkAsync(endpoint, communityStr, OID_IF_IN_ERRORS);
            var ifOutErrors = await WalkAsync(endpoint, communityStr, OID_IF_OUT_ERRORS);
            var ifInDiscards = await WalkAsync(endpoint, communityStr, OID_IF_IN_DISCARDS);
            var ifOutDiscards = await WalkAsync(endpoint, communityStr, OID_IF_OUT_DISCARDS);
            _logger.LogInformation("Switch {Ip}: {IfCount} interface, {BridgeCount} bridge port",
                switchIp, ifDescr.Count, bridgePortToIfIndex.Count);

            // 4. Detect uplink ports (LLDP/CDP neighbors)
            var lldpNeighbors = await GetLldpNeighborsAsync(endpoint, communityStr);
            // CDP is queried only when the vendor test passed. Other switches get an empty map, so
            // only LLDP contributes to the simple neighbor maps.
            var cdpNeighbors = isCisco ? await GetCdpNeighborsAsync(endpoint, communityStr) : new();
            // The set mixes numbering schemes. LLDP keys are local port numbers, CDP keys are
            // ifIndex values, and the detailed neighbor list adds its own IfIndex values. The loop
            // in step 8 resolves each entry toward a bridge port.
            var neighborPorts = new HashSet<int>(lldpNeighbors.Keys.Concat(cdpNeighbors.Keys));

            // Detayli komsu verisi (agX420-4): cihaz kimligi + port, yerel port, yetenek, yonetim adresi
            var komsular = await KomsulariOkuAsync(endpoint, communityStr, isCisco, ifName, ifDescr);
            foreach (var k in komsular) neighborPorts.Add(k.IfIndex);
            _logger.LogInformation("Switch {Ip}: {Lldp} LLDP + {Cdp} CDP komşu (uplink portları)",
                switchIp, lldpNeighbors.Count, cdpNeighbors.Count);

            // 5. VLAN isimlerini oku (Cisco + standart)
            var vlanNames = await GetVlanNamesAsync(endpoint, communityStr, isCisco);
            _logger.LogInformation("Switch {Ip}: {Count} VLAN adı bulundu", switchIp, vlanNames.Count);

            // 5. ARP tablosu (SNMP ipNetToMediaTable veya local 'arp -a' fallback)
            var arpTable = await GetArpTableAsync(endpoint, communityStr);
            // The local arp output is consulted only when the switch returned no ARP rows at all,
            // so the two sources are never mixed for one switch.
            if (arpTable.Count == 0)
            {
                // Fallback: read local ARP (works when running on same network/device)
                var local = GetLocalArpTable();
                foreach (var kv in local)
                    arpTable.TryAdd(kv.Key, kv.Value);
            }
            _logger.LogInformation("Switch {Ip}: {Count} ARP girişi", switchIp, arpTable.Count);

            // 6. Read MAC forwarding table (Cisco: per-VLAN, Standard: Q-Bridge)
            var macEntries = isCisco
                ? await GetMacTableCiscoPerVlanAsync(endpoint, community, vlanNames.Keys.ToList())
                : await GetMacTableStandardAsync(endpoint, communityStr);
            _logger.LogInformation("Switch {Ip}: {Count} toplam MAC girişi", switchIp, macEntries.Count);

            // 7. Build bridge port → ifIndex mapping
            var ifIndexToBridgePort = new Dictionary<int, int>();
            foreach (var kv in bridgePortToIfIndex)
            {
                if (int.TryParse(kv.Key, out int bp) && int.TryParse(kv.Value, out int ifIdx))
                    ifIndexToBridgePort[ifIdx] = bp;
            }

            // 8. Detect uplink ports (LLDP/CDP + high MAC count + ifType + name heuristics)
            var uplinkPorts = new HashSet<int>();
            var uplinkReasons = new Dictionary<int, string>(); // debug: why each port was marked
            // LLDP/CDP may report ifIndex as either bridgePort or ifIndex depending on switch type
            // Resolve both directions to catch all cases
            var macCountPerPort = macEntries.GroupBy(e => e.BridgePort).ToDictionary(g => g.Key, g => g.Count());

            // A neighbor number absent from the reverse map is taken as already being a bridge
            // port. If it is really an ifIndex that has no bridge port, it matches no MAC count
            // and is only logged.
            foreach (var neighborPort in neighborPorts)
            {
                // neighborPort could be ifIndex or bridgePort — resolve to bridgePort
                if (!ifIndexToBridgePort.TryGetValue(neighborPort, out var bp))
                    bp = neighborPort; // already a bridgePort

                var macs = macCountPerPort.GetValueOrDefault(bp);
                // Only trust LLDP/CDP if the port carries more than a handful of MACs
                if (macs > 5)
                {
                    uplinkPorts.Add(bp);
                    uplinkReasons[bp] = $"LLDP/CDP neighbor (ifIndex={neighborPort}) + MAC count={macs}";
                }
                else
                {
                    _logger.LogInformation("Switch {Ip}: bridgePort {Port} LLDP komşusu ama MAC={Count}, endpoint olarak bırakıldı", switchIp, bp, macs);
                }
            }

            // High MAC count = uplink/trunk
            foreach (var macCount in macCountPerPort.Where(kv => kv.Value > 20))
            {
                // Any port with more than 20 learned MACs is an uplink even without a neighbor.
                // TryAdd keeps an earlier reason, so the logged reason reflects the first rule
                // that matched.
                uplinkPorts.Add(macCount.Key);
                uplinkReasons.TryAdd(macCount.Key, $"MAC count={macCount.Value}");
            }

            // ifType heuristic (ifType 53=propVirtual, 161=ieee8023adLag/PortChannel, 54=propMultiplexor)
            foreach (var kv in bridgePortToIfIndex)
            {
                // This loop iterates bridge ports, so only interfaces that are bridge ports can be
                // flagged by type or by name.
                if (!int.TryParse(kv.Key, out var bp2) || !int.TryParse(kv.Value, out var ifIdx2)) continue;
                var ifIdxStr = ifIdx2.ToString();
                var typeVal = ifType.GetValueOrDefault(ifIdxStr, "");
                if (typeVal == "53" || typeVal == "161" || typeVal == "54")
                {
                    uplinkPorts.Add(bp2);
                    uplinkReasons.TryAdd(bp2, $"ifType={typeVal}");
                }

                // Port name/alias heuristic
                var portDesc = $"{ifName.GetValueOrDefault(ifIdxStr, "")} {ifAlias.GetValueOrDefault(ifIdxStr, "")}".ToLowerInvariant();
                if (portDesc.Contains("uplink") || portDesc.Contains("trunk") || portDesc.Contains("port-channel")
                    || (portDesc.Contains("po") && portDesc.Length < 6) || portDesc.Contains("stack")
                    || portDesc.Contains("mgmt"))
                {
                    uplinkPorts.Add(bp2);
                    uplinkReasons.TryAdd(bp2, $"portName={portDesc.Trim()}");
                }
            }

            // Logs every uplink with the first reason it was recorded under and its MAC count. A
            // count of 0 means no MACs were learned there.
            foreach (var r in uplinkReasons)
                _logger.LogInformation("Switch {Ip}: bridgePort {Port} → UPLINK ({Reason}), MAC sayısı: {Count}",
                    switchIp, r.Key, r.Value, macCountPerPort.GetValueOrDefault(r.Key));

            // Top 10 port by MAC count (help diagnosing)
            var top10 = macCountPerPort.OrderByDescending(kv => kv.Value).Take(10);
            _logger.LogInformation("Switch {Ip}: MAC dağılımı (top10): {Dist}",
                switchIp, string.Join(", ", top10.Select(kv => $"port{kv.Key}={kv.Value}")));

            // 7. Process each MAC entry and build mappings
            var filtered = macEntries.Where(e => !uplinkPorts.Contains(e.BridgePort)).ToList();
            _logger.LogInformation("Switch {Ip}: {Total} toplam MAC, {UplinkCount} uplink port, {Filtered} MAC filtrelendi, {Remain} kaldı",
                switchIp, macEntries.Count, uplinkPorts.Count, macEntries.Count - filtered.Count, filtered.Count);
            var mappings = new List<SwitchPortMappingEntity>();
            // Tracks bridge ports that received at least one MAC row, so step 9 does not add an
            // extra empty row for them.
            var portsWithMac = new HashSet<int>();

            // Read PVID (Port VLAN ID) from bridge ports as fallback for Cisco native VLAN
            var bridgePortToVlan = await WalkAsync(endpoint, communityStr, OID_DOT1Q_PVID);

            foreach (var entry in filtered)
            {
                // PortIndex holds the bridge port, but the interface data comes from the resolved
                // ifIndex. Several MACs on one port produce several rows that share the same
                // interface counters.
                var ifIdx = ResolveIfIndex(entry.BridgePort, bridgePortToIfIndex);
                var ifIdxStr = ifIdx.ToString();

                var name = ifName.GetValueOrDefault(ifIdxStr, "");
                var portName = name.Length > 0 ? name : ifDescr.GetValueOrDefault(ifIdxStr, $"Port {entry.BridgePort}");
                var alias = ifAlias.GetValueOrDefault(ifIdxStr, "");
                var status = ifStatus.GetValueOrDefault(ifIdxStr, "");
                var speed = GetSpeed(ifIdx, ifSpeed, ifHighSpeed);

                // VLAN: prefer MAC table VLAN, fallback to PVID if 0
                int vlanId = entry.VlanId;
                // Entries from the plain bridge table carry VLAN 0, while per-VLAN and Q-Bridge
                // entries carry their VLAN. For a value of 0 or less, the port's PVID replaces it
                // when it parses. For example, a bridge-table entry on port 3 with PVID 20 is
                // stored as VLAN 20. A missing PVID leaves 0 and an empty VLAN name.
                if (vlanId <= 0)
                {
                    var pvidStr = bridgePortToVlan.GetValueOrDefault(entry.BridgePort.ToString(), "");
                    if (int.TryParse(pvidStr, out var pvid)) vlanId = pvid;
                }
                var vlanName = vlanId > 0 ? vlanNames.GetValueOrDefault(vlanId, "") : "";
                // ConnectedIp stays empty when neither the switch ARP table nor the local fallback
                // knows the MAC. ResolveMappingsAsync can fill it later from agents, computers or
                // devices.
                var connectedIp = arpTable.GetValueOrDefault(entry.Mac, "");

                // The alias is appended in parentheses, for example Gi1/0/5 (desk 12), and the
                // combined label is stored as PortName.
                var portLabel = !string.IsNullOrEmpty(alias)
                    ? $"{portName} ({alias})"
                    : portName;

                portsWithMac.Add(entry.BridgePort);

                // Counters are parsed as long, and any missing or unparsable value becomes 0, so
                // zero cannot be told apart from unknown. PortStatus maps 1 and 2 to Up and Down
                // and keeps any other code as raw text.
                mappings.Add(new SwitchPortMappingEntity
                {
                    SwitchIp = switchIp,
                    SwitchName = switchName,
                    PortIndex = entry.BridgePort,
                    PortName = portLabel,
                    MacAddress = entry.Mac,
                    ConnectedIp = connectedIp,
                    VlanId = vlanId,
                    VlanName = vlanName,
                    PortStatus = status == "1" ? "Up" : status == "2" ? "Down" : status,
                    AdminStatus = GetAdminStatus(ifAdminStatus.GetValueOrDefault(ifIdxStr, "")),
                    PortSpeed = speed,
                    PortMac = FormatSnmpMac(ifPhysAddr.GetValueOrDefault(ifIdxStr, "")),
                    Mtu = int.TryParse(ifMtu.GetValueOrDefault(ifIdxStr, ""), out var mtu) ? mtu : 0,
                    InOctets = long.TryParse(ifInOctets.GetValueOrDefault(ifIdxStr, ""), out var inOct) ? inOct : 0,
                    OutOctets = long.TryParse(ifOutOctets.GetValueOrDefault(ifIdxStr, ""), out var outOct) ? outOct : 0,
                    InUcastPkts = long.TryParse(ifInUcastPkts.GetValueOrDefault(ifIdxStr, ""), out var inPk) ? inPk : 0,
                    OutUcastPkts = long.TryParse(ifOutUcastPkts.GetValueOrDefault(ifIdxStr, ""), out var outPk) ? outPk : 0,
                    InErrors = long.TryParse(ifInErrors.GetValueOrDefault(ifIdxStr, ""), out var inErr) ? inErr : 0,
                    OutErrors = long.TryParse(ifOutErrors.GetValueOrDefault(ifIdxStr, ""), out var outErr) ? outErr : 0,
                    InDiscards = long.TryParse(ifInDiscards.GetValueOrDefault(ifIdxStr, ""), out var inDisc) ? inDisc : 0,
                    OutDiscards = long.TryParse(ifOutDiscards.GetValueOrDefault(ifIdxStr, ""), out var outDisc) ? outDisc : 0,
                    IfTypeName = GetIfTypeName(ifType.GetValueOrDefault(ifIdxStr, "")),
                    IfLastChange = ParseTimeTicks(ifLastChange.GetValueOrDefault(ifIdxStr, "")),
                    LastScan = DateTimeOffset.UtcNow
                });
            }

            // 9. Add physical non-uplink ports with no MAC (SFP/unused) — interfaces with ifType 6, 62 or 117
            foreach (var kv in bridgePortToIfIndex)
            {
                // Adds one MAC-less row for each remaining bridge port, so the stored list also
                // shows idle ports. Ports that already have MAC rows, uplinks, and interfaces
                // whose type is not one of the three Ethernet codes are skipped.
                if (!int.TryParse(kv.Key, out var bp) || !int.TryParse(kv.Value, out var ifIdx)) continue;
                if (portsWithMac.Contains(bp) || uplinkPorts.Contains(bp)) continue;
                var ifIdxStr = ifIdx.ToString();
                var ifTypeVal = ifType.GetValueOrDefault(ifIdxStr, "");
                // ifType: 6=Ethernet, 62=FastEthernet, 117=GigabitEthernet — all physical Ethernet
                if (ifTypeVal != "6" && ifTypeVal != "62" && ifTypeVal != "117") continue;
                var status = ifStatus.GetValueOrDefault(ifIdxStr, "");
                var name2 = ifName.GetValueOrDefault(ifIdxStr, "");
                var portName = name2.Length > 0 ? name2 : ifDescr.GetValueOrDefault(ifIdxStr, $"Port {bp}");
                var alias = ifAlias.GetValueOrDefault(ifIdxStr, "");
                var speed = GetSpeed(ifIdx, ifSpeed, ifHighSpeed);
                // Empty ports have no forwarding entry, so their VLAN comes only from the PVID
                // table and defaults to 0.
                int vlanIdStr = int.TryParse(bridgePortToVlan.GetValueOrDefault(bp.ToString(), ""), out var vs) ? vs : 0;
                var vlanNameStr = vlanIdStr > 0 ? vlanNames.GetValueOrDefault(vlanIdStr, "") : "";
                var portLabel2 = !string.IsNullOrEmpty(alias) ? $"{portName} ({alias})" : portName;
                var ifIdxStrPhys = ifIdx.ToString();
                var adminStatus2 = GetAdminStatus(ifAdminStatus.GetValueOrDefault(ifIdxStrPhys, ""));
                mappings.Add(new SwitchPortMappingEntity
                {
                    SwitchIp = switchIp,
                    SwitchName = switchName,
                    PortIndex = bp,
                    PortName = portLabel2,
                    MacAddress = "",
                    ConnectedIp = "",
                    VlanId = vlanIdStr,
                    VlanName = vlanNameStr,
                    PortStatus = status == "1" ? "Up" : status == "2" ? "Down" : status,
                    AdminStatus = adminStatus2,
                    PortSpeed = speed,
                    PortMac = FormatSnmpMac(ifPhysAddr.GetValueOrDefault(ifIdxStrPhys, "")),
                    Mtu = int.TryParse(ifMtu.GetValueOrDefault(ifIdxStrPhys, ""), out var mtuP) ? mtuP : 0,
                    InOctets = long.TryParse(ifInOctets.GetValueOrDefault(ifIdxStrPhys, ""), out var inOctP) ? inOctP : 0,
                    OutOctets = long.TryParse(ifOutOctets.GetValueOrDefault(ifIdxStrPhys, ""), out var outOctP) ? outOctP : 0,
                    InUcastPkts = long.TryParse(ifInUcastPkts.GetValueOrDefault(ifIdxStrPhys, ""), out var inPkP) ? inPkP : 0,
                    OutUcastPkts = long.TryParse(ifOutUcastPkts.GetValueOrDefault(ifIdxStrPhys, ""), out var outPkP) ? outPkP : 0,
                    InErrors = long.TryParse(ifInErrors.GetValueOrDefault(ifIdxStrPhys, ""), out var inErrP) ? inErrP : 0,
                    OutErrors = long.TryParse(ifOutErrors.GetValueOrDefault(ifIdxStrPhys, ""), out var outErrP) ? outErrP : 0,
                    InDiscards = long.TryParse(ifInDiscards.GetValueOrDefault(ifIdxStrPhys, ""), out var inDiscP) ? inDiscP : 0,
                    OutDiscards = long.TryParse(ifOutDiscards.GetValueOrDefault(ifIdxStrPhys, ""), out var outDiscP) ? outDiscP : 0,
                    IfTypeName = GetIfTypeName(ifTypeVal),
                    IfLastChange = ParseTimeTicks(ifLastChange.GetValueOrDefault(ifIdxStrPhys, "")),
                    LastScan = DateTimeOffset.UtcNow
                });
            }

            // 10. Sort by port index
            mappings = mappings.OrderBy(m => m.PortIndex).ToList();

            // 11. Persist scan of THIS switch only (mapping + topoloji) — one
            // switch's congested SNMP must not erase/block the whole fleet.
            await PersistMappingsAsync(switchIp, mappings);

            // Port etiketi, durum ve hata sayisi yardimcilari (topoloji satirlari icin)
            string PortAdiCoz(int portIfIdx, int kopruPortuNo)
            {
                // These local helpers capture the interface dictionaries walked above, keyed by
                // ifIndex. PortAdiCoz follows the mapping label rule: name, then descr, then Port
                // n from the bridge port, plus any alias. It passes the result with a limit of 128
                // to AgTopolojisi.Temiz.
                var anahtar = portIfIdx.ToString();
                var ad = ifName.GetValueOrDefault(anahtar, "");
                var portAdi = ad.Length > 0 ? ad : ifDescr.GetValueOrDefault(anahtar, $"Port {kopruPortuNo}");
                var takmaAd = ifAlias.GetValueOrDefault(anahtar, "");
                return AgTopolojisi.Temiz(!string.IsNullOrEmpty(takmaAd) ? $"{portAdi} ({takmaAd})" : portAdi, 128);
            }

            // Unlike the mapping rows, unknown oper-status codes become an empty string here
            // rather than the raw value.
            string PortDurumuCoz(int portIfIdx) => ifStatus.GetValueOrDefault(portIfIdx.ToString(), "") switch
            {
                "1" => "Up",
                "2" => "Down",
                _ => ""
            };

            // Sums the in and out error counters for one ifIndex, treating missing values as 0.
            // For example, 12 in-errors and 3 out-errors give 15.
            long HataSayisiCoz(int portIfIdx) =>
                (long.TryParse(ifInErrors.GetValueOrDefault(portIfIdx.ToString(), ""), out var girisHata) ? girisHata : 0)
                + (long.TryParse(ifOutErrors.GetValueOrDefault(portIfIdx.ToString(), ""), out var cikisHata) ? cikisHata : 0);

            // Returns true only for entries learned on uplink ports. The per-port MAC sets built
            // in step 12 therefore cover uplinks alone, and TopolojiKaydetAsync reads them only
            // for uplink rows.
            bool AkillilikFiltresiGecerli(MacEntry e) => uplinkPorts.Contains(e.BridgePort);

            // 12. Topoloji: komsu kartlari (LLDP/CDP) + MAC turlerini Aginda Kimiz icin kaydet
            try
            {
                // Topology work has its own try, so a failure here is logged as a warning and the
                // mappings already persisted stay. When cancellation was requested, the exception
                // reaches the outer handler instead and is rethrown.
                var satirlar = new List<AgBaglantisiEntity>();
                // Neighbors are grouped by local IfIndex plus an identity key: the IP when
                // present, else the AdAnahtari of the name when that is non-empty, else Kimlik.
                // Within a group the LLDP entry is preferred over CDP, so one neighbor reported by
                // both protocols on one port yields a single row.
                var komsuluPortlar = new HashSet<int>();

                // Ayni komsuyu ayni IfIndex uzerinde tekrarlanan satirlarda toplar
                // (cdpCacheTable cihaz basina indexlenir; ayni komsu baska yerel portta da gorulebilir)
                foreach (var k in komsular
                    .GroupBy(k => (k.IfIndex, Kimlik: k.Ip.Length > 0 ? k.Ip : (AgTopolojisi.AdAnahtari(k.Ad) is { Length: > 0 } na ? na : k.Kimlik)))
                    .Select(g => g.OrderBy(x => x.Kaynak == "lldp" ? 0 : 1).First()))
                {
                    // The neighbor IfIndex is mapped to a bridge port when possible and used as is
                    // otherwise. The bridge port ties the row to the uplink set and the MAC
                    // counts, while PortIndex keeps the IfIndex for interface lookups.
                    var kopruPortu = ifIndexToBridgePort.TryGetValue(k.IfIndex, out var bpk) ? bpk : k.IfIndex;
                    komsuluPortlar.Add(kopruPortu);
                    // KomsuKimlik is cut directly to 64 characters, while the port label and
                    // description go through Temiz with their limits.
                    satirlar.Add(new AgBaglantisiEntity
                    {
                        SwitchIp = switchIp,
                        PortIndex = k.IfIndex,
                        KopruPortu = kopruPortu,
                        PortAdi = PortAdiCoz(k.IfIndex, kopruPortu),
                        Kaynak = k.Kaynak,
                        KomsuAd = k.Ad,
                        KomsuPort = k.Port,
                        KomsuKimlik = k.Kimlik.Length > 64 ? k.Kimlik[..64] : k.Kimlik,
                        KomsuIp = k.Ip,
                        KomsuTanim = AgTopolojisi.Temiz(k.Tanim, 255),
                        KomsuTuru = k.Tur,
                        Uplink = uplinkPorts.Contains(kopruPortu),
                        MacSayisi = macCountPerPort.GetValueOrDefault(kopruPortu),
                        PortHizi = GetSpeed(k.IfIndex, ifSpeed, ifHighSpeed),
                        PortDurumu = PortDurumuCoz(k.IfIndex),
                        HataSayisi = HataSayisiCoz(k.IfIndex),
                    });
                }

                // Komsu beyani olmayan uplink portlar (LLDP/CDP kapali) — biraz guvenilirlik dusuk
                foreach (var bp in uplinkPorts.Where(u => !komsuluPortlar.Contains(u)))
                {
                    // Uplinks found only by MAC count, type or name still get a row with source
                    // mac and no neighbor fields. This way every uplink port appears in the
                    // topology, either here or in the neighbor rows above.
                    var ifIdx = ResolveIfIndex(bp, bridgePortToIfIndex);
                    satirlar.Add(new AgBaglantisiEntity
                    {
                        SwitchIp = switchIp,
                        PortIndex = ifIdx,
                        KopruPortu = bp,
                        PortAdi = PortAdiCoz(ifIdx, bp),
                        Kaynak = "mac",
                        Uplink = true,
                        MacSayisi = macCountPerPort.GetValueOrDefault(bp),
                        PortHizi = GetSpeed(ifIdx, ifSpeed, ifHighSpeed),
                        PortDurumu = PortDurumuCoz(ifIdx),
                        HataSayisi = HataSayisiCoz(ifIdx),
                    });
                }

                // Kendi MAC'leri: tum yerel (tasinmaz) fiziksel port adresleri + bridge (kopru) MAC'i
                var kendiMaclari = new HashSet<string>((await WalkHamAsync(endpoint, communityStr, OID_IF_PHYS_ADDRESS))
                    .Values.Where(b => b.Length == 6).Select(Convert.ToHexString));
                // The own-MAC set holds this switch's interface addresses of exactly 6 bytes in
                // hex, plus the bridge address read by GET. It is stored on the switch identity,
                // where scans of other switches pick it up and resolve these MACs to this switch's
                // IP.
                var bridgeBytes = await GetScalarHamAsync(endpoint, communityStr, OID_DOT1D_BASE_BRIDGE_ADDRESS);
                var bridgeMac = bridgeBytes.Length == 6 ? Convert.ToHexString(bridgeBytes) : "";
                if (bridgeMac.Length > 0) kendiMaclari.Add(bridgeMac);
                kendiMaclari.Remove("000000000000");

                // Port basina MAC seti (cihaz gorebilme kalitesi icin)
                var portMaclari = macEntries.Where(AkillilikFiltresiGecerli).GroupBy(e => e.BridgePort)
                    .ToDictionary(g => g.Key, g => g.Select(e => AgTopolojisi.MacSade(e.Mac))
                        .Where(m => m.Length > 0).ToHashSet());
                // Writes topology for this switch only. It uses the own-MAC set and the per-uplink
                // MAC sets built just above, whose MACs have passed through MacSade with empty
                // results dropped.
                await TopolojiKaydetAsync(switchIp, switchName, kendiMaclari, satirlar, portMaclari);
                _logger.LogInformation("Switch {Ip}: topoloji - {Komsu} komsu, {Uplink} komsu beyani olmayan uplink",
                    switchIp, satirlar.Count(x => x.Kaynak != "mac"), satirlar.Count(x => x.Kaynak == "mac"));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Topoloji datasi icin basarisiz olmasi port eslestirme kaydini etkilemesin
                _logger.LogWarning(ex, "Switch {Ip}: topoloji bilgisi kaydedilemedi (port esleştirme etkilenmedi)", switchIp);
            }

            _logger.LogInformation("Switch {Ip}: Tarama tamamlandı, {Count} port mapping kaydedildi ({MacCount} MAC + {EmptyCount} boş port)",
                switchIp, mappings.Count, portsWithMac.Count, mappings.Count - portsWithMac.Count);
            return mappings;
        }
        catch (Exception ex)
        {
            // Logs and rethrows so callers see the failure. By this point the device record may
            // already be updated and the mappings persisted.
            _logger.LogError(ex, "SNMP tarama hatası: {SwitchIp}", switchIp);
            throw;
        }
    }

    /// <summary>
    /// Read VLAN ID → Name mapping.
    /// Strategy: try Q-Bridge VLAN Static Name, then Cisco ciscoVlanName.
    /// </summary>
    private async Task<Dictionary<int, string>> GetVlanNamesAsync(IPEndPoint endpoint, OctetString community, bool isCisco)
    {
        // Keys are VLAN IDs parsed from the walk suffix. Entries whose suffix is not a plain
        // integer, or whose name is empty, are ignored.
        var result = new Dictionary<int, string>();

        // Try Q-Bridge VLAN static name table
        var vlanStatic = await WalkAsync(endpoint, community, OID_DOT1Q_VLAN_STATIC_NAME);
        foreach (var kv in vlanStatic)
        {
            if (int.TryParse(kv.Key, out var vlanId) && !string.IsNullOrEmpty(kv.Value))
                result[vlanId] = kv.Value;
        }
        // The vendor table is consulted only when the standard table yielded nothing, so the two
        // sources are never merged.
        if (result.Count > 0) return result;

        // Cisco proprietary VLAN table
        if (isCisco)
        {
            var ciscoVlans = await WalkAsync(endpoint, community, OID_VLAN_NAME_CISCO);
            foreach (var kv in ciscoVlans)
            {
                if (int.TryParse(kv.Key, out var vlanId) && !string.IsNullOrEmpty(kv.Value))
                    result[vlanId] = kv.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Read ARP table via SNMP ipNetToMediaPhysAddress (1.3.6.1.2.1.4.22.1.2) — standard IP-MIB.
    /// Returns MAC->IP mapping.
    /// </summary>
    private async Task<Dictionary<string, string>> GetArpTableAsync(IPEndPoint endpoint, OctetString community)
    {
        // Keyed case-insensitively by 12-character MAC. TryAdd keeps the first IP seen, so a MAC
        // with several IPs maps to whichever row the walk returned first.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var variables = new List<Variable>();
            // The walk runs synchronously on a pool thread with a 10-second timeout. Any failure
            // leaves the result empty, which triggers the local fallback in ScanSwitchAsync.
            await Task.Run(() =>
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(OID_IP_NET_TO_MEDIA_PHYS), variables, 10000, WalkMode.WithinSubtree));

            foreach (var v in variables)
            {
                // OID suffix format: .ifIndex.ip1.ip2.ip3.ip4
                var oidStr = v.Id.ToString().Replace("1.3.6.1.2.1.4.22.1.2.", "");
                var parts = oidStr.Split('.');
                if (parts.Length >= 5)
                {
                    // Takes the four parts after the ifIndex. For a suffix of 3.10.0.0.5, that
                    // gives 10.0.0.5.
                    var ip = string.Join(".", parts.Skip(1).Take(4)); // last 4 = IP
                    var rawBytes = v.Data.ToBytes();
                    // Extract the last 6 bytes as MAC address
                    if (rawBytes.Length >= 6)
                    {
                        // ToBytes returns the encoded value including its type and length header,
                        // so the address is the trailing 6 bytes. A value carrying 11 22 33 44 55
                        // 66 becomes 112233445566.
                        var offset = rawBytes.Length - 6;
                        var mac = BitConverter.ToString(rawBytes, offset, 6).Replace("-", "").ToUpperInvariant();
                        if (!string.IsNullOrEmpty(mac) && mac.Length == 12)
                        {
                            result.TryAdd(mac, ip);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // ARP table is helpful but optional — graceful fallback
            _logger.LogDebug(ex, "SNMP ARP tablosu alınamadı, local fallback kullanılacak");
        }

        return result;
    }

    /// <summary>
    /// Read local machine's ARP table via 'arp -a' command.
    /// This is a fallback when the switch doesn't provide ARP table over SNMP.
    /// It maps MAC → IP for devices that recently communicated with this server.
    /// </summary>
    private static Dictionary<string, string> GetLocalArpTable()
    {
        // Parses the output of the local arp command, so the result depends on the host and on its
        // recent traffic. Any failure to run or parse yields an empty map.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "arp",
                Arguments = "-a",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var proc = new System.Diagnostics.Process { StartInfo = psi };
            proc.Start();
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            // The 5-second wait applies only after the output stream has ended.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            // arp -a output format (Windows):
            // Interface: 172.18.10.1 --- 0xf
            //   Internet Address      Physical Address      Type
            //   172.18.10.45          00-50-56-12-34-56     dynamic
            foreach (var line in output.Split('\n'))
            {
                // Lines whose first token is not an IP address, such as interface headers and
                // column titles, are skipped. The MAC token must contain a dash and be at least 17
                // characters long, so colon-separated formats produce no entries.
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var ip = parts[0].Trim();
                    if (System.Net.IPAddress.TryParse(ip, out _))
                    {
                        var macHex = parts.FirstOrDefault(p => p.Contains('-') && p.Length >= 17);
                        if (macHex != null)
                        {
                            var cleanMac = macHex.Replace("-", "").ToUpperInvariant();
                            // The broadcast address is excluded. TryAdd keeps the first IP for a
                            // MAC that appears under several interfaces.
                            if (cleanMac.Length == 12 && cleanMac != "FFFFFFFFFFFF")
                            {
                                result.TryAdd(cleanMac, ip);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // arp command not available or failed — silent fallback
        }
        return result;
    }

    /// <summary>
    /// Read LLDP neighbors: ifIndex → RemoteSystemName
    /// If any device at a port has LLDP, that port is likely an uplink.
    /// </summary>
    private async Task<Dictionary<int, string>> GetLldpNeighborsAsync(IPEndPoint endpoint, OctetString community)
    {
        // Keyed by the local port number taken from the index. A suffix of 0.12.3 yields key 12,
        // and TryAdd keeps only the first remote name per port.
        var result = new Dictionary<int, string>();

        try
        {
            // LLDP-MIB: lldpRemSysName — index format: .timeMark.lldpRemLocalPortNum.lldpRemIndex
            // We use second element (lldpRemLocalPortNum) = local port number
            var lldpData = await WalkAsync(endpoint, community, OID_LLDP_REM_SYS_NAME);
            foreach (var kv in lldpData)
            {
                var parts = kv.Key.Split('.');
                if (parts.Length >= 2 && int.TryParse(parts[1], out int localPortNum))
                {
                    result.TryAdd(localPortNum, kv.Value);
                }
            }
        }
        catch { /* LLDP not supported = not an error */ }

        return result;
    }

    /// <summary>
    /// Read CDP neighbors: cdpCacheTable gives cdpCacheDeviceId indexed by ifIndex.
    /// </summary>
    private async Task<Dictionary<int, string>> GetCdpNeighborsAsync(IPEndPoint endpoint, OctetString community)
    {
        // The first dotted part of the suffix becomes the key, so 10101.4 yields 10101. Later
        // entries for the same interface are ignored.
        var result = new Dictionary<int, string>();

        try
        {
            // CDP-MIB: cdpCacheDeviceId — index: .ifIndex
            var cdpData = await WalkAsync(endpoint, community, OID_CDP_CACHE_DEVICE_ID);
            foreach (var kv in cdpData)
            {
                var parts = kv.Key.Split('.');
                if (parts.Length >= 1 && int.TryParse(parts[0], out int ifIdx))
                {
                    result.TryAdd(ifIdx, kv.Value);
                }
            }
        }
        catch { /* CDP not supported */ }

        return result;
    }

    /// <summary>Detayli LLDP+CDP komsu tablosu: her port icin cihaz kimligi, kendi port adi, yetenek.</summary>
    private async Task<List<AgTopolojisi.Komsu>> KomsulariOkuAsync(
        IPEndPoint endpoint, OctetString community, bool isCisco,
        Dictionary<string, string> ifName, Dictionary<string, string> ifDescr)
    {
        // Builds neighbor records from two independent sources, each in its own try: the LLDP
        // remote tables for any switch, then the CDP tables only when isCisco is set. A failure in
        // one source leaves the records from the other.
        var komsular = new List<AgTopolojisi.Komsu>();

        try
        {
            var sysNames = await WalkAsync(endpoint, community, OID_LLDP_REM_SYS_NAME);
            var sasiDegerleri = await WalkHamAsync(endpoint, community, OID_LLDP_REM_CHASSIS_ID);
            // The remaining LLDP columns are walked only when names or chassis IDs exist, so a
            // switch without LLDP data costs two walks instead of eleven.
            if (sysNames.Count > 0 || sasiDegerleri.Count > 0)
            {
                var sasiAltTur = await WalkAsync(endpoint, community, OID_LLDP_REM_CHASSIS_SUBTYPE);
                var portAltTur = await WalkAsync(endpoint, community, OID_LLDP_REM_PORT_SUBTYPE);
                // Chassis IDs, port IDs and capabilities are read as raw bytes, because these
                // columns can hold binary values such as addresses rather than text.
                var portIdleri = await WalkHamAsync(endpoint, community, OID_LLDP_REM_PORT_ID);
                var portTanimlari = await WalkAsync(endpoint, community, OID_LLDP_REM_PORT_DESC);
                var sistemTanimlari = await WalkAsync(endpoint, community, OID_LLDP_REM_SYS_DESC);
                var yetenekler = await WalkHamAsync(endpoint, community, OID_LLDP_REM_CAP_ENABLED);
                var yonetimAdresleri = await WalkAsync(endpoint, community, OID_LLDP_REM_MAN_ADDR);
                var yerelPortIdleri = await WalkAsync(endpoint, community, OID_LLDP_LOC_PORT_ID);
                var yerelPortTanimlari = await WalkAsync(endpoint, community, OID_LLDP_LOC_PORT_DESC);

                // Only the keys of the management address walk, which are its index suffixes, are
                // passed on. Its values are not used.
                komsular.AddRange(AgTopolojisi.LldpKomsulari(new AgTopolojisi.LldpVerisi
                {
                    SistemAdi = sysNames,
                    SasiId = sasiDegerleri,
                    SasiAltTur = sasiAltTur,
                    PortAltTur = portAltTur,
                    PortId = portIdleri,
                    PortTanim = portTanimlari,
                    SistemTanim = sistemTanimlari,
                    Yetenek = yetenekler,
                    YonetimAdresleri = yonetimAdresleri.Keys.ToList(),
                    YerelPortId = yerelPortIdleri,
                    YerelPortTanim = yerelPortTanimlari,
                }, ifName, ifDescr));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "LLDP ayrintisi okunamadi");
        }

        if (!isCisco)
            return komsular;

        try
        {
            var cihazId = await WalkAsync(endpoint, community, OID_CDP_CACHE_DEVICE_ID);
            // CDP columns are walked only when device IDs exist. Addresses and capabilities are
            // kept as raw bytes, like the LLDP binary columns.
            if (cihazId.Count > 0)
            {
                komsular.AddRange(AgTopolojisi.CdpKomsulari(new AgTopolojisi.CdpVerisi
                {
                    CihazId = cihazId,
                    CihazPort = await WalkAsync(endpoint, community, OID_CDP_CACHE_DEVICE_PORT),
                    Platform = await WalkAsync(endpoint, community, OID_CDP_CACHE_PLATFORM),
                    Adres = await WalkHamAsync(endpoint, community, OID_CDP_CACHE_ADDRESS),
                    Yetenek = await WalkHamAsync(endpoint, community, OID_CDP_CACHE_CAPABILITIES),
                }));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "CDP ayrintisi okunamadi");
        }

        return komsular;
    }

    /// <summary>SNMP walk ham OctetString baytlari (MAC adresi burada BPDU kimligi karismadan).</summary>
    private static async Task<Dictionary<string, byte[]>> WalkHamAsync(IPEndPoint endpoint, OctetString community, string oid)
    {
        // Maps each row's index suffix to its raw octet-string bytes, with a 20-second timeout. A
        // value of another SNMP type maps to an empty array, and any walk error returns an empty
        // map.
        var result = new Dictionary<string, byte[]>();
        try
        {
            var variables = new List<Variable>();
            await Task.Run(() =>
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(oid), variables, 20000, WalkMode.WithinSubtree));
            foreach (var v in variables)
                result[v.Id.ToString().Replace(oid + ".", "")] = (v.Data as OctetString)?.GetRaw() ?? Array.Empty<byte>();
        }
        catch { }
        return result;
    }

    /// <summary>SNMP get ham OctetString baytlari (bridge MAC'i gibi).</summary>
    private static async Task<byte[]> GetScalarHamAsync(IPEndPoint endpoint, OctetString community, string oid)
    {
        try
        {
            // Returns an empty array on error or when the value is not an octet string. Callers
            // check the length, as the bridge-address step does by requiring 6 bytes.
            var result = await Task.Run(() => Messenger.Get(VersionCode.V2, endpoint, community,
                new List<Variable> { new(new ObjectIdentifier(oid)) }, 10000));
            return result.Count > 0 && result[0].Data is OctetString os ? os.GetRaw() : Array.Empty<byte>();
        }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>Topoloji satirlarini ve port/komsu MAC setlerini SNMP taramasi birlesimine goller.</summary>
    private async Task TopolojiKaydetAsync(
        string switchIp, string sistemAdi, HashSet<string> kendiMaclari,
        List<AgBaglantisiEntity> satirlar, Dictionary<int, HashSet<string>> portMaclari)
    {
        // Runs in its own scope and commits once. Replacing this switch's topology rows and
        // updating its identity therefore succeed or fail together.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // MAC -> cihaz IP haritasi: bulunan portlarda komsu cihaz ADI olarak gosterilir
        var macIp = new Dictionary<string, string>();
        // The MAC-to-IP map first takes network device addresses normalised by MacSade, excluding
        // this switch's own IP. TryAdd keeps the first device for each MAC.
        foreach (var n in await db.NetworkDevices.AsNoTracking().Select(d => new { d.IpAddress, d.MacAddress }).ToListAsync())
        {
            var mac = AgTopolojisi.MacSade(n.MacAddress);
            if (mac.Length > 0 && n.IpAddress != switchIp)
                macIp.TryAdd(mac, n.IpAddress);
        }
        // Other switches' stored MAC lists are then written with the indexer, overriding any
        // device entry for the same MAC, so a MAC listed by a switch resolves to that switch's IP.
        foreach (var s in await db.AgSwitchKimlikleri.AsNoTracking().Where(k => k.SwitchIp != switchIp).ToListAsync())
            foreach (var mac in (s.MacListesi ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                macIp[mac] = s.SwitchIp;

        var simdi = DateTimeOffset.UtcNow;
        foreach (var s in satirlar)
        {
            s.SonTarama = simdi;
            // Only uplink rows with a non-empty MAC set get GorulenCihazlar. It holds the distinct
            // IPs whose MAC appears in the map, capped at 300 and comma-joined, or null when none
            // match.
            if (s.Uplink && portMaclari.TryGetValue(s.KopruPortu, out var pm) && pm.Count > 0)
                s.GorulenCihazlar = pm.Where(macIp.ContainsKey).Select(m => macIp[m]).Distinct().Take(300).ToList() is { Count: > 0 } g
                    ? string.Join(',', g) : null;
        }

        // This switch's existing topology rows are deleted and the new ones added in the same
        // save. Rows belonging to other switches are untouched.
        var eski = await db.AgBaglantilari.Where(b => b.SwitchIp == switchIp).ToListAsync();
        db.AgBaglantilari.RemoveRange(eski);
        db.AgBaglantilari.AddRange(satirlar);

        var kimlik = await db.AgSwitchKimlikleri.FirstOrDefaultAsync(k => k.SwitchIp == switchIp);
        // Creates the identity row on the first scan. MacListesi keeps at most 600 MACs,
        // comma-separated, and KomsuSayisi counts only rows that came from neighbor protocols, not
        // the mac-only uplink rows.
        if (kimlik == null) db.AgSwitchKimlikleri.Add(kimlik = new AgSwitchKimligiEntity { SwitchIp = switchIp });
        kimlik.SistemAdi = AgTopolojisi.Temiz(sistemAdi, 128);
        kimlik.MacListesi = string.Join(',', kendiMaclari.Take(600));
        kimlik.KomsuSayisi = satirlar.Count(x => x.Kaynak != "mac");
        kimlik.SonTarama = simdi;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Chooses between two forwarding tables. The bridge table is used only when it has entries on
    /// more than one port. Otherwise the Q-Bridge result is returned even if empty, so a bridge
    /// table with all its MACs on one port is discarded.
    /// </summary>
    private async Task<List<MacEntry>> GetMacTableStandardAsync(IPEndPoint endpoint, OctetString community)
    {
        // Strategy: prefer Dot1d (BRIDGE-MIB).
        // Fall back to Q-Bridge if no entries found.
        var dot1dEntries = await GetDot1dMacTableAsync(endpoint, community);
        var dot1dPorts = dot1dEntries.Select(e => e.BridgePort).Distinct().Count();
        if (dot1dEntries.Count > 0 && dot1dPorts > 1)
        {
            _logger.LogInformation("MAC tablo: dot1d kullanıldı ({Count} MAC, {Ports} port)",
                dot1dEntries.Count, dot1dPorts);
            return dot1dEntries;
        }

        // Fallback: Q-Bridge (IEEE 802.1Q VLAN-aware bridge)
        // OID format: dot1qTpFdbPort.<VlanId>.<6 MAC bytes>
        var qEntries = new List<MacEntry>();
        try
        {
            var qBridgeVars = new List<Variable>();
            await Task.Run(() =>
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(OID_DOT1Q_TP_FDB_PORT), qBridgeVars, 15000, WalkMode.WithinSubtree));

            foreach (var v in qBridgeVars)
            {
                // The suffix is the VLAN ID followed by the six address bytes in decimal. For
                // 20.0.26.43.60.77.94, that is VLAN 20 and MAC 001A2B3C4D5E.
                var oidStr = v.Id.ToString().Replace("1.3.6.1.2.1.17.7.1.2.2.1.2.", "");
                var parts = oidStr.Split('.');
                if (parts.Length < 7) continue;

                // An unparsable VLAN part leaves 0, and each unparsable byte part becomes 0.
                int.TryParse(parts[0], out var vlanId);
                var macBytes = parts.Skip(1).Take(6)
                    .Select(p => { byte.TryParse(p, out var b); return b; })
                    .ToArray();
                var mac = BitConverter.ToString(macBytes).Replace("-", "").ToUpperInvariant();
                // The value is the bridge port. Rows with port 0 or an unreadable port are
                // dropped.
                int.TryParse(v.Data.ToString(), out var port);
                if (port > 0 && mac.Length == 12)
                    qEntries.Add(new MacEntry { Mac = mac, BridgePort = port, VlanId = vlanId });
            }
        }
        catch { }

        _logger.LogInformation("MAC tablo: Q-Bridge fallback ({Count} MAC, {Ports} port)",
            qEntries.Count, qEntries.Select(e => e.BridgePort).Distinct().Count());
        return qEntries;
    }

    /// <summary>
    /// Cisco switches expose BRIDGE-MIB dot1d forwarding table PER VLAN.
    /// We must query each VLAN individually using community@vlanId.
    /// </summary>
    private async Task<List<MacEntry>> GetMacTableCiscoPerVlanAsync(IPEndPoint endpoint, string community, List<int> vlanIds)
    {
        // Each VLAN's table is read with the community suffixed by @ and the VLAN ID, for example
        // <community>@20, and every entry is tagged with that VLAN.
        var entries = new List<MacEntry>();

        // If VLAN list is empty or failed, fall back to scanning VLAN 1
        var scanVlans = vlanIds.Count > 0
            ? vlanIds.Where(v => v >= 1 && v <= 4094 && v != 1002 && v != 1003 && v != 1004 && v != 1005).ToList()
            : new List<int> { 1 };

        // Only IDs from 1 to 4094 are scanned, skipping 1002 to 1005. An empty ID list scans VLAN
        // 1 alone, and a MAC present in several VLANs yields one entry per VLAN.
        foreach (var vlanId in scanVlans)
        {
            try
            {
                var vlanCommunity = new OctetString($"{community}@{vlanId}");
                var vlanEntries = await GetDot1dMacTableAsync(endpoint, vlanCommunity);
                foreach (var e in vlanEntries)
                    e.VlanId = vlanId;
                entries.AddRange(vlanEntries);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Cisco VLAN {VlanId} MAC tablosu alınamadı", vlanId);
            }
        }

        // If per-VLAN failed, try Q-Bridge global
        if (entries.Count == 0)
        {
            // When every VLAN returned nothing, the standard reader runs with the plain community.
            // It tries the bridge table once more and then Q-Bridge.
            _logger.LogInformation("Cisco per-VLAN tarama boş, Q-Bridge deneniyor");
            entries = await GetMacTableStandardAsync(endpoint, new OctetString(community));
        }

        return entries;
    }

    /// <summary>
    /// Joins three bridge-table columns, address, port and status, by their shared index suffix.
    /// The three walks run one after another inside a single pool-thread task, so an error in any
    /// of them discards everything and returns an empty list. VLAN is left at 0 for the caller to
    /// fill.
    /// </summary>
    private async Task<List<MacEntry>> GetDot1dMacTableAsync(IPEndPoint endpoint, OctetString community)
    {
        var entries = new List<MacEntry>();

        try
        {
            // Get MAC addresses first
            var macVars = new List<Variable>();
            var portVars = new List<Variable>();
            var statusVars = new List<Variable>();

            await Task.Run(() =>
            {
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(OID_DOT1D_TP_FDB_ADDRESS), macVars, 20000, WalkMode.WithinSubtree);
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(OID_DOT1D_TP_FDB_PORT), portVars, 20000, WalkMode.WithinSubtree);
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(OID_DOT1D_TP_FDB_STATUS), statusVars, 20000, WalkMode.WithinSubtree);
            });

            // Build lookup: MAC OID suffix → bridge port
            var portLookup = new Dictionary<string, int>();
            foreach (var pv in portVars)
            {
                var oid = pv.Id.ToString();
                // The suffix is the row index shared by all three columns, so it links a port and
                // a status to the matching address row.
                var suffix = oid.Replace("1.3.6.1.2.1.17.4.3.1.2.", "");
                int.TryParse(pv.Data.ToString(), out var port);
                portLookup[suffix] = port;
            }

            // Build status lookup
            var statusLookup = new Dictionary<string, string>();
            foreach (var sv in statusVars)
            {
                var oid = sv.Id.ToString();
                var suffix = oid.Replace("1.3.6.1.2.1.17.4.3.1.3.", "");
                statusLookup[suffix] = sv.Data.ToString();
            }

            // Process MAC addresses
            foreach (var mv in macVars)
            {
                var oid = mv.Id.ToString();
                var suffix = oid.Replace("1.3.6.1.2.1.17.4.3.1.1.", "");

                // Keep entries without status, or with status learned(3) / other(1)
                if (statusLookup.TryGetValue(suffix, out var status) && status != "3" && status != "1")
                    continue;

                // MAC is the last 6 bytes of the encoded data
                var rawData = mv.Data.ToBytes();
                if (rawData.Length < 6) continue;
                var mac = BitConverter.ToString(rawData, rawData.Length - 6, 6).Replace("-", "").ToUpperInvariant();

                // Rows with no port entry or port 0 are dropped, as are rows whose status is
                // present but is neither 1 nor 3.
                portLookup.TryGetValue(suffix, out var bridgePort);
                if (bridgePort > 0 && mac.Length == 12)
                {
                    entries.Add(new MacEntry { Mac = mac, BridgePort = bridgePort, VlanId = 0 });
                }
            }
        }
        catch
        {
            // Dot1d table not available — not an error, may be Cisco, Array, etc.
        }

        return entries;
    }

    /// <summary>
    /// Issues a single GET with a 10-second timeout and returns the value's text form. Any error,
    /// including a timeout, yields an empty string, so callers cannot tell a failure from an empty
    /// value.
    /// </summary>
    private async Task<string> GetScalarAsync(IPEndPoint endpoint, OctetString community, string oid)
    {
        try
        {
            var result = await Task.Run(() => Messenger.Get(VersionCode.V2, endpoint, community,
                new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, 10000));
            return result.Count > 0 ? result[0].Data.ToString() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Hızlı switch doğrulama: switch mi kontrol eder (sysObjectId [1.3.6.1.2.1.1.2.0] objesi döner mi?).</summary>
    public async Task<bool> SnmpYanitVeriyorMu(string ip, string community, int zamanAsimiMs = 2000, CancellationToken ct = default)
    {
        // Answers whether the agent replies to a sysObjectID GET within the timeout, 2000 ms by
        // default. A parse error, a timeout and no reply all give false. The token can cancel the
        // task only before it starts.
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ip.Trim()), 161);
            var result = await Task.Run(() => Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), new List<Variable> { new Variable(new ObjectIdentifier(OID_SYS_OBJECT_ID)) }, zamanAsimiMs), ct);
            return result.Count > 0;
        }
        catch { return false; }
    }

    public async Task<Dictionary<string, string>> SnmpWalkAsync(string ip, string community, string oid)
    {
        // These public wrappers trim the IP and return an empty result on any failure, including
        // an invalid address.
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ip.Trim()), 161);
            return await WalkAsync(endpoint, new OctetString(community), oid);
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    public async Task<string> SnmpGetAsync(string ip, string community, string oid)
    {
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ip.Trim()), 161);
            return await GetScalarAsync(endpoint, new OctetString(community), oid);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Walks one subtree with a 20-second timeout and maps each row's index suffix to the value's
    /// text form. For the ifDescr column, row 1.3.6.1.2.1.2.2.1.2.5 gets key 5. A repeated suffix
    /// overwrites the earlier value, and any error returns an empty map.
    /// </summary>
    private static async Task<Dictionary<string, string>> WalkAsync(IPEndPoint endpoint, OctetString community, string oid)
    {
        var result = new Dictionary<string, string>();
        try
        {
            var variables = new List<Variable>();
            await Task.Run(() =>
                Messenger.Walk(VersionCode.V2, endpoint, community,
                    new ObjectIdentifier(oid), variables, 20000, WalkMode.WithinSubtree));

            foreach (var v in variables)
            {
                var oidStr = v.Id.ToString();
                // Strip base OID, keep index suffix (the row index, not the column)
                var suffix = oidStr.Replace(oid + ".", "");
                result[suffix] = v.Data.ToString();
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Looks the bridge port up in the bridge-port-to-ifIndex walk. With an entry 5 → 10105 it
    /// returns 10105. When the port is missing or its value does not parse, the bridge port number
    /// itself is returned and then used as an ifIndex.
    /// </summary>
    private static int ResolveIfIndex(int bridgePort, Dictionary<string, string> bridgePortToIfIndex)
    {
        if (bridgePortToIfIndex.TryGetValue(bridgePort.ToString(), out var ifIdx) && int.TryParse(ifIdx, out var idx))
            return idx;
        return bridgePort; // fallback: same number
    }

    /// <summary>
    /// Prefers ifHighSpeed, in Mbit/s, when it is positive: 10000 gives 10G, 2500 gives 2G, and 100
    /// gives 100M. Otherwise it uses ifSpeed in bit/s: 1000000000 gives 1G, 10000000 gives 10M, and
    /// 64000 gives 64K. Integer division truncates, and missing or zero values give an empty
    /// string.
    /// </summary>
    private static string GetSpeed(int ifIndex, Dictionary<string, string> ifSpeed, Dictionary<string, string> ifHighSpeed)
    {
        var key = ifIndex.ToString();
        if (ifHighSpeed.TryGetValue(key, out var highSpeed) && long.TryParse(highSpeed, out var high) && high > 0)
        {
            if (high >= 1000) return $"{high / 1000}G";
            return $"{high}M";
        }
        if (ifSpeed.TryGetValue(key, out var speed) && long.TryParse(speed, out var s) && s > 0)
        {
            if (s >= 1000000000) return $"{s / 1000000000}G";
            if (s >= 1000000) return $"{s / 1000000}M";
            return $"{s / 1000}K";
        }
        return "";
    }

    /// <summary>
    /// Replaces this switch's stored mappings in one save, removing the old rows and adding the new
    /// list together. A failed save therefore leaves the previous rows in place, and other switches
    /// are never touched.
    /// </summary>
    private async Task PersistMappingsAsync(string switchIp, List<SwitchPortMappingEntity> mappings)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Delete old entries for the same switch only
        var old = await db.SwitchPortMappings.Where(m => m.SwitchIp == switchIp).ToListAsync();
        db.SwitchPortMappings.RemoveRange(old);

        // Add new entries
        db.SwitchPortMappings.AddRange(mappings);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Fills ConnectedDevice, and sometimes ConnectedIp, on every stored mapping that has a MAC,
    /// then saves once; the entities are tracked by this scope's context. The lookup order per MAC
    /// is: agent by MAC, discovered computer by MAC then by current IP, agent name by IP, then
    /// network device by MAC then by IP. The first hit wins, and rows with no hit are left
    /// unchanged.
    /// </summary>
    public async Task ResolveMappingsAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var mappings = await db.SwitchPortMappings.ToListAsync(ct);
        var computers = await db.DiscoveredComputers.ToListAsync(ct);
        var agents = await db.Agents.ToListAsync(ct);

        var networkDevices = await db.NetworkDevices.ToListAsync(ct);

        var macToIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ipToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ipToName maps each agent IP to its machine name. When two agents share an IP, the last
        // one read wins.
        foreach (var a in agents)
        {
            if (!string.IsNullOrEmpty(a.MacAddress) && !string.IsNullOrEmpty(a.IpAddress))
                macToIp[NormalizeMac(a.MacAddress)] = a.IpAddress;
            if (!string.IsNullOrEmpty(a.IpAddress))
                ipToName[a.IpAddress] = a.MachineName;
        }

        foreach (var m in mappings)
        {
            // === 1) BAĞLI CİHAZ: MAC'ten kim bu portta (agent/cihaz) ===
            if (!string.IsNullOrEmpty(m.MacAddress))
            {
                var normalizedMac = NormalizeMac(m.MacAddress);
                if (string.IsNullOrEmpty(normalizedMac)) continue;

                var agent = agents.FirstOrDefault(a =>
                    !string.IsNullOrEmpty(a.MacAddress) && NormalizeMac(a.MacAddress) == normalizedMac);
                if (agent != null)
                {
                    m.ConnectedDevice = agent.MachineName;
                    // An agent with a null IP leaves the IP that came from the ARP data.
                    m.ConnectedIp = agent.IpAddress ?? m.ConnectedIp;
                }
                else
                {
                    var pc = computers.FirstOrDefault(c =>
                        !string.IsNullOrEmpty(c.MacAddress) && NormalizeMac(c.MacAddress) == normalizedMac);
                    // The IP fallback relies on the ConnectedIp taken from ARP during the scan, so
                    // it helps only when that IP was found.
                    if (pc == null && !string.IsNullOrEmpty(m.ConnectedIp))
                        pc = computers.FirstOrDefault(c =>
                            !string.IsNullOrEmpty(c.IpAddress) && c.IpAddress == m.ConnectedIp);
                    if (pc != null)
                    {
                        m.ConnectedDevice = pc.Name;
                        if (!string.IsNullOrEmpty(pc.IpAddress)) m.ConnectedIp = pc.IpAddress;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(m.ConnectedIp) && ipToName.TryGetValue(m.ConnectedIp, out var byIp))
                        {
                            m.ConnectedDevice = byIp;
                        }
                        else
                        {
                            var dev = networkDevices.FirstOrDefault(d =>
                                !string.IsNullOrEmpty(d.MacAddress) && NormalizeMac(d.MacAddress) == normalizedMac);
                            if (dev == null && !string.IsNullOrEmpty(m.ConnectedIp))
                                dev = networkDevices.FirstOrDefault(d =>
                                    !string.IsNullOrEmpty(d.IpAddress) && d.IpAddress == m.ConnectedIp);
                            if (dev != null)
                            {
                                m.ConnectedDevice = dev.Name;
                                if (!string.IsNullOrEmpty(dev.IpAddress)) m.ConnectedIp = dev.IpAddress;
                            }
                        }
                    }
                }
            }
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removes colons, dashes and dots and uppercases, so aa:bb:cc:dd:ee:ff and aabb.ccdd.eeff both
    /// give AABBCCDDEEFF. Other characters are kept and the length is not checked.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        return mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
    }

    /// <summary>
    /// Deletes one mapping by key. A missing ID is a no-op and skips the save.
    /// </summary>
    public async Task DeleteMappingAsync(int id)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var entity = await db.SwitchPortMappings.FindAsync(id);
        if (entity != null)
        {
            db.SwitchPortMappings.Remove(entity);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Removes the switch's mappings, topology rows and identity row in a single save. With the
    /// identity gone, later scans of other switches no longer resolve its MACs to its IP.
    /// </summary>
    public async Task DeleteMappingsForSwitchAsync(string switchIp)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var old = await db.SwitchPortMappings.Where(m => m.SwitchIp == switchIp).ToListAsync();
        db.SwitchPortMappings.RemoveRange(old);
        // Aginda Kimiz kayitlari da silinsin: dialog acikken elle silinen switch ghost kal-maz
        db.AgBaglantilari.RemoveRange(await db.AgBaglantilari.Where(b => b.SwitchIp == switchIp).ToListAsync());
        db.AgSwitchKimlikleri.RemoveRange(await db.AgSwitchKimlikleri.Where(k => k.SwitchIp == switchIp).ToListAsync());
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns every stored mapping ordered by the switch IP string, then by port index, which is
    /// the bridge port number.
    /// </summary>
    public async Task<List<SwitchPortMappingEntity>> GetAllMappingsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        return await db.SwitchPortMappings
            .OrderBy(m => m.SwitchIp).ThenBy(m => m.PortIndex)
            .ToListAsync();
    }

    public async Task<List<SwitchPortMappingEntity>> GetMappingsForSwitchAsync(string switchIp)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        return await db.SwitchPortMappings
            .Where(m => m.SwitchIp == switchIp)
            .OrderBy(m => m.PortIndex)
            .ToListAsync();
    }

    // ── Test Connection ──

    public async Task<object> TestConnectionAsync(string switchIp, string community)
    {
        // Builds a diagnostic dictionary of counts and samples without writing anything. Connected
        // is true only when sysName is non-empty. Only the Q-Bridge walks have their own try, so
        // an exception from another direct walk ends the sequence, sets Connected to false and
        // puts the text from HataCevirici.Turkce in Status.
        switchIp = switchIp.Trim();
        var endpoint = new IPEndPoint(IPAddress.Parse(switchIp), 161);
        var comm = new OctetString(community);
        var result = new Dictionary<string, object>();

        try
        {
            // 1. System name
            var name = await GetScalarAsync(endpoint, comm, OID_SYS_NAME);
            result["SysName"] = name;
            result["Connected"] = !string.IsNullOrEmpty(name);

            // 2. sys descr
            var descr = await GetScalarAsync(endpoint, comm, OID_SYS_DESCR);
            result["SysDescr"] = descr.Length > 120 ? descr[..120] : descr;
            result["IsCisco"] = descr.Contains("Cisco", StringComparison.OrdinalIgnoreCase);

            // 3. Bridge port count
            var bridgePorts = await WalkAsync(endpoint, comm, "1.3.6.1.2.1.17.1.4.1.2");
            result["BridgePorts"] = bridgePorts.Count;

            // 4. Standard MAC table (dot1d)
            var macTest = new List<Variable>();
            await Task.Run(() =>
                Messenger.Walk(VersionCode.V2, endpoint, comm,
                    new ObjectIdentifier("1.3.6.1.2.1.17.4.3.1.1"), macTest, 10000, WalkMode.WithinSubtree));
            // Counts raw variables, while Dot1dParsed below counts the entries that survived
            // status and port filtering, so the two can differ.
            result["Dot1dMacCount"] = macTest.Count;

            // 5. Q-Bridge MAC table
            var qBridge = new List<Variable>();
            try
            {
                await Task.Run(() =>
                    Messenger.Walk(VersionCode.V2, endpoint, comm,
                        new ObjectIdentifier("1.3.6.1.2.1.17.7.1.2.2.1.2"), qBridge, 10000, WalkMode.WithinSubtree));
            }
            catch { }
            result["QBridgeMacCount"] = qBridge.Count;

            // 6. LLDP neighbors
            var lldp = await GetLldpNeighborsAsync(endpoint, comm);
            result["LldpNeighbors"] = lldp.Count;
            result["LldpDetail"] = string.Join(", ", lldp.Select(kv => $"ifIdx{kv.Key}={kv.Value}"));

            // 7. Dot1d parsed entries detail
            var dot1dEntries = await GetDot1dMacTableAsync(endpoint, comm);
            var dot1dByPort = dot1dEntries.GroupBy(e => e.BridgePort).ToDictionary(g => g.Key, g => g.Count());
            result["Dot1dParsed"] = dot1dEntries.Count;
            result["Dot1dUniquePorts"] = dot1dByPort.Count;
            // The distributions list the 15 busiest bridge ports as bp<port>=<count>, most MACs
            // first.
            result["Dot1dDistribution"] = string.Join(", ", dot1dByPort.OrderByDescending(kv => kv.Value).Take(15).Select(kv => $"bp{kv.Key}={kv.Value}"));

            // 8. Q-Bridge parsed entries detail
            var qEntries = new List<MacEntry>();
            try
            {
                var qVars = new List<Variable>();
                await Task.Run(() =>
                    Messenger.Walk(VersionCode.V2, endpoint, comm,
                        new ObjectIdentifier(OID_DOT1Q_TP_FDB_PORT), qVars, 15000, WalkMode.WithinSubtree));
                // Parses the Q-Bridge rows the same way GetMacTableStandardAsync does. Here it
                // runs every time, whatever the bridge table returned.
                foreach (var v in qVars)
                {
                    var oidStr = v.Id.ToString().Replace("1.3.6.1.2.1.17.7.1.2.2.1.2.", "");
                    var parts = oidStr.Split('.');
                    if (parts.Length < 7) continue;
                    int.TryParse(parts[0], out var vlanId);
                    var macBytes = parts.Skip(1).Take(6).Select(p => { byte.TryParse(p, out var b); return b; }).ToArray();
                    var mac = BitConverter.ToString(macBytes).Replace("-", "").ToUpperInvariant();
                    int.TryParse(v.Data.ToString(), out var port);
                    if (port > 0 && mac.Length == 12)
                        qEntries.Add(new MacEntry { Mac = mac, BridgePort = port, VlanId = vlanId });
                }
            }
            catch { }
            var qByPort = qEntries.GroupBy(e => e.BridgePort).ToDictionary(g => g.Key, g => g.Count());
            result["QBridgeParsed"] = qEntries.Count;
            result["QBridgeUniquePorts"] = qByPort.Count;
            result["QBridgeDistribution"] = string.Join(", ", qByPort.OrderByDescending(kv => kv.Value).Take(15).Select(kv => $"bp{kv.Key}={kv.Value}"));

            // 9. VLAN names
            var vlanNames = await GetVlanNamesAsync(endpoint, comm, (bool)result["IsCisco"]);
            result["VlanNames"] = vlanNames.Count;
            result["VlanList"] = string.Join(", ", vlanNames.Select(v => $"{v.Key}:{v.Value}").Take(10));

            result["Status"] = "OK";
        }
        catch (Exception ex)
        {
            result["Connected"] = false;
            result["Status"] = HataCevirici.Turkce(ex);
        }

        return result;
    }

    private async Task UpdateSwitchDeviceInfoAsync(string switchIp, string name, string sysDescr, string sysObjectId,
        long sysUpTime, string sysContact, string sysLocation, int ifNumber,
        string entSerial = "", string entModel = "", string entMfgName = "", string entHwRev = "", string entFwRev = "")
    {
        // Only enriches an existing device row matched by IP; when none exists, nothing is
        // created. All errors are logged as warnings so the scan can continue.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

            var device = await db.NetworkDevices.FirstOrDefaultAsync(d => d.IpAddress == switchIp);
            if (device == null) return;

            // Update existing network device with scan data
            if (!string.IsNullOrEmpty(name) && string.IsNullOrEmpty(device.Name))
                device.Name = name;

            // A name from sysName is used only when the device has none, but the type, online flag
            // and last-seen time are set on every scan.
            device.DeviceType = "Switch";
            device.IsOnline = true;
            device.LastSeen = DateTimeOffset.UtcNow;

            // Store SNMP enrichment
            device.SysObjectId = sysObjectId;
            // SysObjectId and SysUpTime are always overwritten, even with the empty or zero values
            // of failed GETs. The other fields are written only when non-empty, and ifNumber only
            // when positive.
            device.SysUpTime = sysUpTime;
            if (!string.IsNullOrEmpty(sysContact)) device.SysContact = sysContact;
            if (!string.IsNullOrEmpty(sysLocation)) device.Location = sysLocation;
            if (ifNumber > 0) device.PortCount = ifNumber;
            if (!string.IsNullOrEmpty(sysDescr)) device.SysDescr = sysDescr.Length > 512 ? sysDescr[..512] : sysDescr;

            // Overwrite vendor/model/serial/firmware with freshly scanned values so IP changes are reflected
            if (!string.IsNullOrEmpty(entSerial)) device.SerialNumber = entSerial.Length > 128 ? entSerial[..128] : entSerial;
            if (!string.IsNullOrEmpty(entHwRev))  device.HardwareRevision = entHwRev.Length > 128  ? entHwRev[..128]  : entHwRev;
            if (!string.IsNullOrEmpty(entMfgName)) device.Manufacturer = entMfgName.Length > 128 ? entMfgName[..128] : entMfgName;
            if (!string.IsNullOrEmpty(entModel))   device.Model        = entModel.Length   > 128 ? entModel[..128]   : entModel;
            if (!string.IsNullOrEmpty(entFwRev))   device.FirmwareVersion = entFwRev.Length > 128 ? entFwRev[..128] : entFwRev;

            // Fallback: parse from sysDescr if Entity MIB gave nothing
            if (!string.IsNullOrEmpty(sysDescr))
            {
                // The fallbacks fill only fields still empty after the Entity MIB step.
                // Manufacturer comes from the first listed vendor name found in the lowercased
                // sysDescr, model from its first line, and firmware from the whole text. Model and
                // firmware are each cut to 128 characters.
                if (string.IsNullOrEmpty(device.Manufacturer))
                {
                    var dl = sysDescr.ToLowerInvariant();
                    foreach (var vendor in new[]{"Cisco","HP","Huawei","MikroTik","D-Link","TP-Link","Zyxel","Netgear","Aruba","Juniper","Dell","Fortinet","Allied Telesis","Lenovo","IBM"})
                    {
                        if (dl.Contains(vendor.ToLowerInvariant())) { device.Manufacturer = vendor; break; }
                    }
                }
                if (string.IsNullOrEmpty(device.Model))
                {
                    // Splitting on either CR or LF means a CRLF sysDescr still yields only its
                    // first line as the model.
                    var first = sysDescr.Split(new[]{'\n','\r'})[0];
                    device.Model = first.Length > 128 ? first[..128] : first;
                }
                if (string.IsNullOrEmpty(device.FirmwareVersion))
                    device.FirmwareVersion = sysDescr.Length > 128 ? sysDescr[..128] : sysDescr;
            }

            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Switch cihaz bilgisi güncelleme hatası: {Ip}", switchIp);
        }
    }

    private static long ParseTimeTicks(string raw)
    {
        // TimeTicks are hundredths of a second; the text form may be a number or a time span.
        if (long.TryParse(raw, out var ticks)) return ticks;
        // A time-span text such as 1:00:00 holds 36,000,000,000 .NET ticks, and dividing by
        // 100,000 ticks per hundredth gives 360000. Anything else, including an empty string,
        // gives 0.
        return TimeSpan.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var ts)
            ? ts.Ticks / (TimeSpan.TicksPerMillisecond * 10)
            : 0;
    }

    /// <summary>
    /// Maps 1, 2 and 3 to Up, Down and Testing. Any other text, including empty, is returned
    /// unchanged.
    /// </summary>
    private static string GetAdminStatus(string val)
    {
        return val switch { "1" => "Up", "2" => "Down", "3" => "Testing", _ => val };
    }

    /// <summary>
    /// Names a fixed set of ifType codes and returns the code text unchanged otherwise, so unknown
    /// types still show their number.
    /// </summary>
    private static string GetIfTypeName(string val)
    {
        return val switch
        {
            "6" => "Ethernet", "62" => "FastEthernet", "117" => "GigabitEthernet",
            "53" => "propVirtual", "161" => "ieee8023adLag", "54" => "propMultiplexor",
            "131" => "Tunnel", "135" => "L2VLAN", "136" => "L3VLAN", "1" => "Other",
            "24" => "Loopback", _ => val
        };
    }

    /// <summary>
    /// Normalises a physical address. Inputs shorter than 6 characters give an empty string. A
    /// string that is 12 characters after removing colon, dash, space and dot is uppercased and
    /// returned, which covers the hex text ScanSwitchAsync passes in. A 6-character string is
    /// otherwise treated as raw bytes through Latin-1 and hex-encoded, and anything else comes back
    /// unchanged.
    /// </summary>
    private static string FormatSnmpMac(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length < 6) return "";
        var clean = raw.Replace(":", "").Replace("-", "").Replace(" ", "").Replace(".", "");
        if (clean.Length == 12) return clean.ToUpperInvariant();
        try
        {
            var bytes = System.Text.Encoding.Latin1.GetBytes(raw);
            if (bytes.Length == 6)
                return BitConverter.ToString(bytes).Replace("-", "").ToUpperInvariant();
        }
        catch { }
        return raw;
    }

    /// <summary>
    /// Represents one forwarding-table row. Mac is 12 uppercase hex characters without separators,
    /// and BridgePort is positive in every entry the readers add. VlanId is 0 when the source table
    /// carried no VLAN.
    /// </summary>
    private sealed class MacEntry
    {
        public string Mac { get; set; } = "";
        public int BridgePort { get; set; }
        public int VlanId { get; set; }
    }
}
