using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services.WebFilter;

/// <summary>
/// Web filter koruması açıkken her aktif fiziksel ağ kartının (Ethernet/Wi-Fi) DNS
/// sunucusunu DNS proxy'sine (127.0.0.1) çevirir; asıl DNS'ler yedek olarak arkasına
/// eklenir. Kaldırma/iptal olunca asıl ayar (DHCP'den geldiyse tekrar DHCP'ye, statikse
/// eski listeye) netsh ile geri yüklenir.
///
/// Kurallar:
/// - Takip edilmeyen bir NIC'te 127.0.0.1 okunduysa ve marker dosyası yoksa bu başka
///   bir yazılımın ayarıdır, dokunulmaz.
/// - DHCP NIC'lerde yedek liste her turda güncel kira DNS'leriyle tazelenir.
/// - Restore sırasında marker varsa, takipte olmayan ama DNS'i 127.0.0.1 olan fiziksel
///   NIC'ler de onarılır.
/// - Durum dosyası atomik yazılır, okuma/yazma hataları loglanır.
/// </summary>
public sealed class NicDnsConfigurator
{
    private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string Loopback = "127.0.0.1";

    // Adı/açıklaması şunlardan birini içeren adaptörler sanal/VPN sayılır — Windows bunları
    // NetworkInterfaceType olarak Ethernet raporlayabiliyor.
    private static readonly string[] VirtualAdapterHints =
    [
        "vpn", "virtual", "tap-", "tap ", "tun", "wireguard", "anyconnect", "cisco", "fortinet",
        "forticlient", "juniper", "pulse", "globalprotect", "palo alto", "openvpn", "tailscale",
        "zerotier", "hyper-v", "vmware", "virtualbox", "npcap", "wan miniport", "sonicwall",
        "checkpoint", "check point", "hamachi"
    ];

    private readonly ILogger _logger;
    private readonly string _statePath;
    private readonly string _markerPath;
    private readonly bool _isServerOs;
    private readonly Dictionary<string, NicState> _state;

    public NicDnsConfigurator(ILogger logger, string statePath, bool isServerOs)
    {
        _logger = logger;
        _statePath = statePath;
        _markerPath = statePath + ".applied";
        _isServerOs = isServerOs;
        _state = LoadState();
    }

    /// <summary>
    /// Aday NIC'lerin asıl (DHCP kira DNS'leri dahil) DNS sunucuları; loopback adresler
    /// ve tekrarlar hariç.
    /// </summary>
    public List<IPAddress> GetUpstreams()
    {
        var ips = new List<IPAddress>();
        foreach (var nic in GetCandidateInterfaces())
        {
            // Untracked adapters are worked out fresh on every call, and nothing is saved here.
            var servers = _state.TryGetValue(nic.Id, out var st) ? CurrentOriginals(nic.Id, st) : DeriveOriginals(nic.Id, out _);
            foreach (var s in servers)
            {
                // Duplicates and loopback addresses are dropped, so the proxy never lists itself
                // as an upstream.
                if (IPAddress.TryParse(s, out var ip) && !IPAddress.IsLoopback(ip) && !ips.Contains(ip))
                    ips.Add(ip);
            }
        }
        return ips;
    }

    /// <returns>Bu turda en az bir NIC'in DNS'i değiştirildiyse true</returns>
    public bool Apply(Func<bool> shouldStop)
    {
        var changedAny = false;
        foreach (var nic in GetCandidateInterfaces())
        {
            // shouldStop is checked before each adapter, never in the middle of one, so a stop
            // never leaves an adapter half processed.
            if (shouldStop()) break;
            try
            {
                var current = ReadStaticNameServers(nic.Id);

                var wasTracked = _state.TryGetValue(nic.Id, out var st);
                if (!wasTracked)
                {
                    // Takip edilmeyen NIC: 127.0.0.1 okunduysa ve marker yoksa başkasının
                    // ayarıdır (dokunma); marker varsa biz yazmışızdır — asıl değeri
                    // aşağıda statik/DHCP ayarından türetiriz.
                    if (current.Count > 0 && current[0] == Loopback && !File.Exists(_markerPath))
                    {
                        _logger.LogInformation("[WEBFILTER-DNS] {Nic}: DNS zaten 127.0.0.1 (başka bir yazılım), atlandı", nic.Name);
                        continue;
                    }
                    var orig = DeriveOriginals(nic.Id, out var wasDhcp);
                    if (orig.Count == 0) continue; // derive edilemedi — sonraki turda dene
                    st = new NicState { WasDhcp = wasDhcp, OriginalServers = orig, Name = nic.Name };
                    _state[nic.Id] = st;
                    // Kaydedilemeyen orijinal geri alınamaz — bu NIC'e dokunmadan atla.
                    if (!SaveState()) { _state.Remove(nic.Id); continue; }
                    // The marker is written only after a successful save. Its contents are a
                    // timestamp, and only its existence is checked.
                    try { if (!File.Exists(_markerPath)) File.WriteAllText(_markerPath, DateTime.Now.ToString("o")); } catch { /* ignore */ }
                }
                else if (current.Count > 0 && current[0] != Loopback && !st!.WasDhcp && IsStrictPrefix(current, st.OriginalServers))
                {
                    // Kullanıcı yalnız sondaki DNS'leri çıkarmış: asıl liste olduğu gibi korunur.
                }
                else if (current.Count > 0 && current[0] != Loopback)
                {
                    // Handoff veya kullanıcı değiştirmiş — dışarıdan asıl kabul et
                    _logger.LogInformation("[WEBFILTER-DNS] {Nic}: DNS dışarıdan değiştirilmiş ({Servers}), yeni asıl ayar olarak alındı",
                        nic.Name, string.Join(", ", current));
                    st!.WasDhcp = false;
                    st.OriginalServers = current;
                    SaveState();
                }
                else if (current.Count == 0)
                {
                    // DHCP ayarı netsh ile boşaltılmış — DHCP ise gerçek kira DNS'ini geri al
                    var dhcp = IsDhcpEnabled(nic.Id) ? ReadDhcpNameServers(nic.Id) : [];
                    // Skipping leaves the adapter with no DNS at all, which is exactly how it
                    // already is.
                    if (dhcp.Count == 0) continue; // ne statik ne DHCP — atlasak hiçbir şeyi "bozmayız"
                    st!.WasDhcp = true;
                    st.OriginalServers = dhcp;
                    SaveState();
                }

                // DHCP NIC'lerde asıl liste her turda güncel kira DNS'leriyle tazelenir.
                var originals = CurrentOriginals(nic.Id, st!);
                if (originals.Count == 0) continue;
                // For DHCP adapters the saved list follows the current lease, so Restore and
                // GetUpstreams see the newest servers. Static originals are never rewritten here.
                if (st.WasDhcp && !originals.SequenceEqual(st.OriginalServers))
                {
                    st.OriginalServers = originals;
                    SaveState();
                }

                var target = new List<string> { Loopback };
                target.AddRange(originals.Take(2));
                // Already in place, so no netsh call is made and changedAny stays false for this
                // NIC.
                if (current.SequenceEqual(target)) continue;

                var idx = GetIpv4Index(nic);
                if (idx < 0) continue;
                if (SetStatic(idx, target))
                {
                    _logger.LogInformation("[WEBFILTER-DNS] {Nic}: DNS → {Servers} (asıl: {Mode} {Orig})",
                        nic.Name, string.Join(", ", target), st.WasDhcp ? "DHCP" : "statik",
                        string.Join(", ", st.OriginalServers));
                    changedAny = true;
                }
                else
                {
                    _logger.LogWarning("[WEBFILTER-DNS] {Nic}: DNS ayarlanamadı, eski haline döndürülüyor", nic.Name);
                    RestoreOne(nic.Id, st, nic);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[WEBFILTER-DNS] {Nic} DNS ayarlanamadı", nic.Name);
            }
        }
        return changedAny;
    }

    /// <returns>Geri yükleme yapıldıysa true</returns>
    public bool Restore()
    {
        var changed = false;
        // GetAllNetworkInterfaces can return the same Id twice, and ToDictionary would throw on a
        // duplicate key. Only the first of each Id is kept, and Ids are compared
        // case-insensitively like the state keys.
        var all = NetworkInterface.GetAllNetworkInterfaces().GroupBy(n => n.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase); // aynı Id bazen iki kez dönebiliyor

        // RestoreOne removes entries from _state, so the loop runs over a snapshot.
        foreach (var (id, st) in _state.ToList())
        {
            // An adapter that is absent now gives a null nic, and RestoreOne then falls back to
            // writing the registry.
            all.TryGetValue(id, out var nic);
            changed |= RestoreOne(id, st, nic);
        }

        // Marker varsa, durum dosyasında olmayan ama DNS'i hâlâ 127.0.0.1 olan fiziksel
        // NIC'lerin ayarını biz yazmışızdır — bunlar da onarılır.
        if (!_isServerOs && File.Exists(_markerPath))
        {
            var allOk = true;
            foreach (var nic in all.Values)
            {
                // Entries still in _state after the loop above failed their restore and are not
                // touched again here.
                if (_state.ContainsKey(nic.Id)) continue;
                if (!IsPhysical(nic)) continue;
                var current = ReadStaticNameServers(nic.Id);
                if (current.Count == 0 || current[0] != Loopback) continue;
                var origServers = DeriveOriginals(nic.Id, out var wasDhcpOrphan);
                // Nothing derivable and DHCP is off, so there is nothing to restore to. The
                // adapter keeps 127.0.0.1.
                if (origServers.Count == 0 && !wasDhcpOrphan && !IsDhcpEnabled(nic.Id)) continue;
                _logger.LogWarning("[WEBFILTER-DNS] {Nic}: sahipsiz 127.0.0.1 DNS bulundu, onarılıyor", nic.Name);
                // An empty list with WasDhcp false still ends in source=dhcp inside RestoreOne.
                var ok = RestoreOne(nic.Id, new NicState { Name = nic.Name, WasDhcp = wasDhcpOrphan, OriginalServers = origServers }, nic);
                changed |= ok;
                allOk &= ok;
            }
            // Sadece tüm sahipsizler başarılıysa marker'ı sil; hata olursa sonraki
            // Restore çağrısında tekrar denenir.
            if (allOk && _state.Count == 0)
                try { File.Delete(_markerPath); } catch { /* ignore */ }
        }
        // On servers orphans are not repaired, but the marker is still cleared once nothing is
        // tracked.
        else if (_isServerOs && _state.Count == 0)
            try { File.Delete(_markerPath); } catch { /* ignore */ }
        return changed;
    }

    private static bool IsStrictPrefix(List<string> shorter, List<string> longer)
    {
        // Strict means equal lists return false. For example, [a] against [a, b] is true, while
        // [a, b] against [a, b] is false.
        return shorter.Count < longer.Count && shorter.SequenceEqual(longer.Take(shorter.Count));
    }

    private bool RestoreOne(string id, NicState st, NetworkInterface? nic = null)
    {
        try
        {
            var idx = nic is not null ? GetIpv4Index(nic) : -1;
            bool ok;
            if (idx >= 0)
            {
                // Both DHCP and an empty original go back to DHCP, since a static set needs at
                // least one server.
                ok = st.WasDhcp || st.OriginalServers.Count == 0
                    ? RunNetsh($"interface ipv4 set dnsservers name={idx} source=dhcp") // DHCP NIC → kira'dan gelen DNS'ler aynen geri
                    : SetStatic(idx, st.OriginalServers);
            }
            else
            {
                // Fiziksel bağlantı şu an yok — registry'ye DNS'i direkt yaz,
                // bağlantı gelince Windows yeniden uygular. DHCP ise boş bırak.
                using var key = Registry.LocalMachine.OpenSubKey($@"{InterfacesKey}\{id}", true);
                // An empty NameServer value makes Windows use the DHCP-supplied servers once the
                // adapter comes back.
                key?.SetValue("NameServer", st.WasDhcp ? "" : string.Join(",", st.OriginalServers), RegistryValueKind.String);
                ok = true;
            }

            if (!ok)
            {
                _logger.LogWarning("[WEBFILTER-DNS] {Nic}: DNS geri yüklenemedi, sonraki döngüde tekrar denenecek", st.Name);
                return false;
            }
            _logger.LogInformation("[WEBFILTER-DNS] {Nic}: DNS geri yüklendi ({Mode} {Orig})",
                st.Name, st.WasDhcp ? "DHCP" : "statik", string.Join(", ", st.OriginalServers));
            // Orphan states passed in from Restore are not in _state, so nothing is saved for
            // them.
            if (_state.Remove(id)) SaveState();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER-DNS] {Nic} DNS geri yüklenemedi", st.Name);
            return false;
        }
    }

    /// <summary>Sanal/VPN adaptörlerini eler — sadece gerçek fiziksel kartlara dokunulsun.</summary>
    private static bool IsPhysical(NetworkInterface n)
    {
        if (n.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or
            NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or
            NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.Wireless80211))
            return false;
        var desc = (n.Description + " " + n.Name).ToLowerInvariant();
        // Matching is on the lowercased description plus name, because Windows can report virtual
        // adapters as Ethernet.
        return !VirtualAdapterHints.Any(h => desc.Contains(h));
    }

    private static IEnumerable<NetworkInterface> GetCandidateInterfaces()
    {
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            if (!IsPhysical(n)) continue;
            if (!n.Supports(NetworkInterfaceComponent.IPv4)) continue;
            IPInterfaceProperties props;
            try { props = n.GetIPProperties(); }
            catch { continue; }
            // Only adapters with a real IPv4 default gateway count, which leaves out host-only and
            // isolated links.
            if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
            // An adapter holding only a 169.254.x.x address has no DHCP lease and is skipped.
            if (!props.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))) continue;
            yield return n;
        }
    }

    private static int GetIpv4Index(NetworkInterface nic)
    {
        // Returns -1 when IPv4 properties are missing or unreadable, and callers take -1 to mean
        // no live index.
        try { return nic.GetIPProperties().GetIPv4Properties()?.Index ?? -1; }
        catch { return -1; }
    }

    /// <summary>
    /// Bu NIC'in şu anki asıl (DNS proxy'siz) DNS'leri: DHCP ise güncel kira DNS'leri
    /// (yoksa kayıtlı liste), statikse kayıtlı orijinal liste.
    /// </summary>
    private static List<string> CurrentOriginals(string id, NicState st)
    {
        // For a static NIC the saved list instance itself is returned.
        if (!st.WasDhcp) return st.OriginalServers;
        var dhcp = ReadDhcpNameServers(id);
        return dhcp.Count > 0 ? dhcp : st.OriginalServers;
    }

    /// <summary>
    /// Takip edilmeyen NIC'in asıl DNS'ini türetir: loopback ile başlamayan statik liste,
    /// yoksa DHCP kira DNS'leri, yoksa 127.0.0.1 çıkarılmış statik liste.
    /// </summary>
    private static List<string> DeriveOriginals(string id, out bool wasDhcp)
    {
        var registry = ReadStaticNameServers(id);
        if (registry.Count > 0 && registry[0] != Loopback) { wasDhcp = false; return registry; }
        var dhcpEnabled = IsDhcpEnabled(id);
        if (dhcpEnabled)
        {
            var dhcp = ReadDhcpNameServers(id);
            if (dhcp.Count > 0) { wasDhcp = true; return dhcp; }
        }
        wasDhcp = false;
        return registry.Where(s => s != Loopback).ToList();
    }

    private static bool IsDhcpEnabled(string id)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{InterfacesKey}\{id}");
            // EnableDHCP is a DWORD, and only the value 1 counts as enabled. A missing key or
            // value counts as not enabled.
            return key?.GetValue("EnableDHCP") is int v && v == 1;
        }
        catch { return false; }
    }

    private static List<string> ReadStaticNameServers(string id) => ReadServers(id, "NameServer");

    /// <summary>
    /// The lease list is filtered so the proxy address never ends up stored as an original.
    /// </summary>
    private static List<string> ReadDhcpNameServers(string id) => ReadServers(id, "DhcpNameServer").Where(s => s != Loopback).ToList();

    private static List<string> ReadServers(string id, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{InterfacesKey}\{id}");
            var raw = key?.GetValue(valueName) as string ?? "";
            // Comma, space and semicolon separators are all accepted. Only IPv4 entries are kept,
            // so IPv6 servers are dropped.
            return raw.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                .Where(s => IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                .ToList();
        }
        catch { return []; }
    }

    private bool SetStatic(int index, List<string> servers)
    {
        // An empty list is reported as failure so that no adapter is left with no DNS servers.
        if (servers.Count == 0) return false;
        // "set" replaces the whole list with the first server. The others are appended at 1-based
        // positions starting from 2.
        if (!RunNetsh($"interface ipv4 set dnsservers name={index} source=static address={servers[0]} register=primary validate=no"))
            return false;
        for (int i = 1; i < servers.Count; i++)
        {
            if (!RunNetsh($"interface ipv4 add dnsservers name={index} address={servers[i]} index={i + 1} validate=no"))
                return false;
        }
        return true;
    }

    private bool RunNetsh(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", args)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Both pipes are drained at the same time, so a full output buffer cannot block netsh
            // before it exits.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // netsh is given 5 seconds, after which it is killed and the call counts as failed.
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(); } catch { /* ignore */ }
                _logger.LogWarning("[WEBFILTER-DNS] netsh zaman aşımı: {Args}", args);
                return false;
            }
            if (p.ExitCode != 0)
            {
                _logger.LogWarning("[WEBFILTER-DNS] netsh {Args} → {Code}: {Out} {Err}",
                    args, p.ExitCode, stdout.Wait(1000) ? stdout.Result.Trim() : "", stderr.Wait(1000) ? stderr.Result.Trim() : "");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER-DNS] netsh çalıştırılamadı: {Args}", args);
            return false;
        }
    }

    private Dictionary<string, NicState> LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string, NicState>>(File.ReadAllText(_statePath));
                // Deserialization produces an ordinal dictionary. It is rebuilt with the
                // case-insensitive comparer so adapter Ids in different case still match.
                if (raw is not null) return new Dictionary<string, NicState>(raw, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            // If the state file cannot be read, tracking starts empty, and the marker lets Restore
            // still repair adapters left on 127.0.0.1.
            _logger.LogWarning(ex, "[WEBFILTER-DNS] Durum dosyası okunamadı (sahipsiz ayarlar Restore ile onarılır)");
        }
        return new Dictionary<string, NicState>(StringComparer.OrdinalIgnoreCase);
    }

    private bool SaveState()
    {
        try
        {
            // An empty state deletes the file rather than writing "{}".
            if (_state.Count == 0) { if (File.Exists(_statePath)) File.Delete(_statePath); return true; }
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
            // Writing to a temp file and then renaming it means a reader never sees a half-written
            // state file.
            File.Move(tmp, _statePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER-DNS] Durum dosyası yazılamadı");
            return false;
        }
    }

    public sealed class NicState
    {
        public bool WasDhcp { get; set; }
        public string Name { get; set; } = "";
        public List<string> OriginalServers { get; set; } = [];
    }
}
