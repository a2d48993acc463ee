/*
 * Queries Active Directory over LDAP for computer objects and turns each into an AdComputer with
 * its IPv4 address, organizational unit path, enabled flag, last logon and agent install status.
 * The install status is taken from live agent sessions and from agents stored in the database. The
 * persistence step merges these results into the DiscoveredComputers table under a key of
 * upper-cased name plus canonical domain, folding several rows for the same machine into one. When
 * that run adds enabled computers without an agent, it starts an unawaited background auto-deploy.
 * The merge relies on the query having already written the canonical domain into
 * AdComputer.Domain.
 */
using System.DirectoryServices;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Models;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Server.Services;

public sealed class AdComputerDiscoveryService : IAdComputerDiscoveryService
{
    private readonly AgentSessionManager _agentSessions;
    private readonly IAgentRepository _agentRepository;
    /// <summary>
    /// Each persistence or deploy run resolves its own DbContext from a new scope, because the
    /// auto-deploy task is not awaited and keeps running after PersistDiscoveredComputersAsync
    /// returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AdComputerDiscoveryService> _logger;

    public AdComputerDiscoveryService(
        AgentSessionManager agentSessions,
        IAgentRepository agentRepository,
        IServiceScopeFactory scopeFactory,
        ILogger<AdComputerDiscoveryService> logger)
    {
        _agentSessions = agentSessions;
        _agentRepository = agentRepository;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Loads the stored agents asynchronously first, then runs the blocking directory query on a
    /// thread-pool thread with no search term, so every computer object is returned.
    /// </summary>
    public async Task<List<AdComputer>> DiscoverComputersAsync(string domain, string username, string password)
    {
        var dbAgents = await _agentRepository.GetAllAgentsAsync();

        return await Task.Run(() => QueryAdComputers(domain, username, password, null, dbAgents));
    }

    /// <summary>
    /// Same flow as discovery, but the query keeps only computers whose cn or dNSHostName contains
    /// the term.
    /// </summary>
    public async Task<List<AdComputer>> SearchComputersAsync(string domain, string username, string password, string searchTerm)
    {
        var dbAgents = await _agentRepository.GetAllAgentsAsync();

        return await Task.Run(() => QueryAdComputers(domain, username, password, searchTerm, dbAgents));
    }

    /// <summary>
    /// Any exception during the search or the loop is logged and swallowed, so the caller gets the
    /// entries collected up to that point (often an empty list) rather than an error.
    /// </summary>
    private List<AdComputer> QueryAdComputers(string domain, string username, string password, string? searchTerm, List<AgentEntity> dbAgents)
    {
        var result = new List<AdComputer>();

        try
        {
            var ldapPath = $"LDAP://{domain}";
            var fullUser = username.Contains('\\') || username.Contains('@') ? username : $"{domain}\\{username}";

            using var entry = new DirectoryEntry(ldapPath, fullUser, password);
            using var searcher = new DirectorySearcher(entry);

            if (string.IsNullOrEmpty(searchTerm))
            {
                searcher.Filter = "(objectClass=computer)";
            }
            else
            {
                // The term is escaped so that *, parentheses and backslashes in the input match
                // literally; the term "PC" yields
                // (&(objectClass=computer)(|(cn=*PC*)(dNSHostName=*PC*))).
                searcher.Filter = $"(&(objectClass=computer)(|(cn=*{EscapeLdap(searchTerm)}*)(dNSHostName=*{EscapeLdap(searchTerm)}*)))";
            }

            searcher.PropertiesToLoad.AddRange(new[]
            {
                "cn", "dNSHostName", "operatingSystem", "distinguishedName",
                "userAccountControl", "lastLogonTimestamp", "whenCreated",
            });
            // A nonzero PageSize makes the searcher fetch results in pages of 1000, and SizeLimit
            // caps the total at 5000 entries.
            searcher.PageSize = 1000;
            searcher.SizeLimit = 5000;

            using var results = searcher.FindAll();

            var connectedMachines = _agentSessions.GetAll();
            // Names are upper-cased on both sides so that matching against cn ignores case.
            var connectedSet = connectedMachines.Select(a => a.MachineName.ToUpperInvariant()).ToHashSet();

            // Veritabanından gelen ajanları da kontrol et
            var dbAgentSet = dbAgents.Select(a => a.MachineName.ToUpperInvariant()).ToHashSet();

            foreach (SearchResult sr in results)
            {
                var props = sr.Properties;
                var name = GetProperty(props, "cn");
                var dnsHostName = GetProperty(props, "dNSHostName");
                var uac = GetPropertyInt(props, "userAccountControl");
                // Bit 0x02 of userAccountControl is the account-disabled flag: 4098 (0x1002) gives
                // false and 4096 gives true.
                var isEnabled = (uac & 0x02) == 0;

                var dn = GetProperty(props, "distinguishedName");
                var ou = ExtractOu(dn);

                // Ajan durumunu belirle
                var agentStatus = AgentInstallStatus.NotInstalled;
                // A live session or a stored agent record both count as installed; the match uses
                // cn only, never the DNS name.
                if (connectedSet.Contains(name.ToUpperInvariant()))
                {
                    agentStatus = AgentInstallStatus.Installed;
                }
                else if (dbAgentSet.Contains(name.ToUpperInvariant()))
                {
                    agentStatus = AgentInstallStatus.Installed;
                }

                // IP çözümle
                var ip = string.Empty;
                if (!string.IsNullOrEmpty(dnsHostName))
                {
                    try
                    {
                        // Lookups run one by one for each computer inside the loop; a failed
                        // lookup leaves the IP empty, and a host with only IPv6 addresses also
                        // ends up empty.
                        var hostEntry = System.Net.Dns.GetHostEntry(dnsHostName);
                        ip = hostEntry.AddressList.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? string.Empty;
                    }
                    catch { }
                }

                // Son giriş
                DateTimeOffset? lastLogon = null;
                if (props.Contains("lastLogonTimestamp") && props["lastLogonTimestamp"].Count > 0)
                {
                    // lastLogonTimestamp is a Windows FILETIME (100 ns ticks since 1601 UTC);
                    // FromFileTime returns it in the server's local offset.
                    var ft = (long)props["lastLogonTimestamp"][0];
                    lastLogon = DateTimeOffset.FromFileTime(ft);
                }

                result.Add(new AdComputer
                {
                    Name = name,
                    DnsHostName = dnsHostName,
                    OperatingSystem = GetProperty(props, "operatingSystem"),
                    DistinguishedName = GetProperty(props, "distinguishedName"),
                    OrganizationalUnit = ou,
                    IpAddress = ip,
                    Domain = KanonikEtkiAlani(GetProperty(props, "distinguishedName"), domain),
                    SourceType = "AD",
                    IsEnabled = isEnabled,
                    LastLogon = lastLogon,
                    AgentStatus = agentStatus,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AD bilgisayar keşfi hatası: {Domain}", domain);
        }

        return [.. result.OrderBy(c => c.Name)];
    }

    /// <summary>
    /// Loads every stored row and groups the rows by name plus the canonical domain derived from
    /// each row's own DN. Rows saved under different spellings of one domain therefore land in a
    /// single group.
    /// </summary>
    public async Task PersistDiscoveredComputersAsync(string domain, List<AdComputer> computers)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var mevcutlar = await db.DiscoveredComputers.ToListAsync();
        // Kanonik etki alanı bazlı gruplama
        var gruplar = mevcutlar.GroupBy(c => BilgisayarAnahtari(c.Name, KanonikEtkiAlani(c.DistinguishedName, c.Domain))).ToDictionary(g => g.Key, g => g.ToList());

        // If no incoming computer matches an existing group, the run counts as a first sync and
        // collects no auto-deploy candidates, so a first import never triggers mass installs.
        var ilkSenkron = !computers.Any(c => gruplar.ContainsKey(BilgisayarAnahtari(c.Name, c.Domain)));
        var newComputers = new List<AdComputer>();
        var islenen = new HashSet<string>();
        int birlesen = 0;

        foreach (var comp in computers)
        {
            // comp.Domain is used as-is, which matches the group keys only because
            // QueryAdComputers already stored the lower-case canonical domain.
            var key = BilgisayarAnahtari(comp.Name, comp.Domain);
            // When a name repeats in one batch, the first occurrence wins and later ones are
            // skipped.
            if (!islenen.Add(key)) continue; // aynı senkronizasyonda çift isimleri atla

            DiscoveredComputerEntity? entity = null;

            if (gruplar.TryGetValue(key, out var grup) && grup.Count > 0)
            {
                // Kanonik tutma: grupta bu etki alanı adıyla bir kayıt varsa onu kullan;
                // yoksa grubun en eski kaydı üzerinden birleştir (aynı ad, aynı etki alanı = aynı makine)
                var ayniAd = grup.FirstOrDefault(s => string.Equals(s.Domain, comp.Domain, StringComparison.OrdinalIgnoreCase));
                // A row whose Domain equals the incoming one (ignoring case) is preferred;
                // otherwise the row with the earliest FirstDiscovered is kept.
                entity = ayniAd ?? grup.OrderBy(s => s.FirstDiscovered).First();

                // Every other row in the group is deleted. Before that, its AgentId and MAC are
                // copied only where the kept row lacks them, and the earlier FirstDiscovered is
                // kept; birlesen counts the deletions.
                foreach (var s in grup.Where(s => !ReferenceEquals(s, entity)))
                {
                    // Yinelenen kaydı at, ilgili özellikleri kanoniğe taşı
                    if (string.IsNullOrEmpty(entity.AgentId)) entity.AgentId = s.AgentId;
                    if (string.IsNullOrEmpty(entity.MacAddress)) entity.MacAddress = s.MacAddress;
                    if (s.FirstDiscovered < entity.FirstDiscovered) entity.FirstDiscovered = s.FirstDiscovered;
                    db.DiscoveredComputers.Remove(s);
                    birlesen++;
                }

                // Overwriting Domain lets the next run find this row through the same-domain
                // branch.
                entity.Domain = comp.Domain; // kanonik etki alanını girilen isimle eşitle
            }

            // Existing rows get their directory fields and LastSeenInDirectory refreshed, while
            // FirstDiscovered is kept.
            if (entity != null)
            {
                entity.DnsHostName = comp.DnsHostName;
                entity.IpAddress = comp.IpAddress;
                entity.OperatingSystem = comp.OperatingSystem;
                entity.OuPath = comp.OrganizationalUnit;
                entity.DistinguishedName = comp.DistinguishedName;
                entity.IsEnabled = comp.IsEnabled;
                entity.LastLogon = comp.LastLogon;
                entity.LastSeenInDirectory = DateTimeOffset.UtcNow;
                entity.HasAgent = comp.AgentStatus == AgentInstallStatus.Installed;
            }
            else
            {
                db.DiscoveredComputers.Add(new DiscoveredComputerEntity
                {
                    Name = comp.Name,
                    DnsHostName = comp.DnsHostName,
                    Domain = comp.Domain,
                    IpAddress = comp.IpAddress,
                    OperatingSystem = comp.OperatingSystem,
                    OuPath = comp.OrganizationalUnit,
                    DistinguishedName = comp.DistinguishedName,
                    IsEnabled = comp.IsEnabled,
                    LastLogon = comp.LastLogon,
                    HasAgent = comp.AgentStatus == AgentInstallStatus.Installed,
                    SourceType = "AD",
                    FirstDiscovered = DateTimeOffset.UtcNow,
                    LastSeenInDirectory = DateTimeOffset.UtcNow,
                });
                // Only rows inserted in this run can become deploy candidates, and only when this
                // is not a first sync, the account is enabled and no agent is known.
                if (!ilkSenkron && comp.IsEnabled && comp.AgentStatus != AgentInstallStatus.Installed)
                    newComputers.Add(comp);
            }
        }

        // A single SaveChanges commits the deletions, updates and inserts together.
        await db.SaveChangesAsync();
        _logger.LogInformation("{Domain} için {Count} bilgisayar DB'ye kaydedildi ({New} yeni)", domain, computers.Count, newComputers.Count);
        if (birlesen > 0)
            _logger.LogInformation("{Domain}: ayni makinenin farkli etki alani adiyla acilmis {Adet} cift kaydi birlestirildi", domain, birlesen);

        // Fire-and-forget: AutoDeployNewComputersAsync catches its own exceptions, so nothing goes
        // unobserved.
        if (newComputers.Count > 0)
            _ = Task.Run(() => AutoDeployNewComputersAsync(newComputers));
    }

    /// <summary>
    /// DN'deki DC= bölümlerinden etki alanı adını türetir
    /// </summary>
    internal static string EtkiAlaniDnden(string dn)
    {
        // "CN=PC1,OU=Sales,DC=Corp,DC=Local" gives "corp.local"; a null, blank or DC-free DN gives
        // "".
        if (string.IsNullOrWhiteSpace(dn)) return "";
        var bolumler = dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..].Trim()).Where(p => p.Length > 0);
        return string.Join('.', bolumler).ToLowerInvariant();
    }

    internal static string KanonikEtkiAlani(string? dn, string? girilen)
    {
        var turetilen = EtkiAlaniDnden(dn ?? "");
        // Falls back to the typed domain, trimmed and lower-cased; when both inputs are null the
        // result is "".
        return turetilen.Length > 0 ? turetilen : (girilen ?? "").Trim().ToLowerInvariant();
    }

    private async Task AutoDeployNewComputersAsync(List<AdComputer> computers)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<MerkezKontrolDbContext>();

            var settings = await db.AppSettings.AsNoTracking()
                .Where(s => s.Key == "AutoDeployNewComputers" || s.Key == "ServerUrl")
                .ToDictionaryAsync(s => s.Key, s => s.Value);

            // Auto-deploy runs only when the setting is exactly "true" (ignoring case); a missing
            // setting counts as "false".
            if (!string.Equals(settings.GetValueOrDefault("AutoDeployNewComputers", "false"), "true", StringComparison.OrdinalIgnoreCase)) return;

            var kimlik = await DagitimKimligi.CozAsync(db);
            // With no resolved deploy credentials, the whole batch is skipped after a warning.
            if (!kimlik.Var)
            {
                _logger.LogWarning("[AUTO-DEPLOY] Aktif ama dağıtım kimlik bilgisi (DeployUsername/Password) tanımlı değil, atlanıyor");
                return;
            }
            var user = kimlik.Kullanici;
            var pass = kimlik.Sifre;
            var deployDomain = kimlik.EtkiAlani;
            var serverUrl = settings.GetValueOrDefault("ServerUrl", "");
            // The installer is expected in an AgentInstaller folder under the application's base
            // directory.
            var exePath = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
            var deployer = sp.GetRequiredService<IAgentDeploymentService>();

            foreach (var comp in computers)
            {
                // Picks the IP address first, then the DNS name, then cn; a computer with none of
                // them is skipped.
                var host = !string.IsNullOrEmpty(comp.IpAddress) ? comp.IpAddress : !string.IsNullOrEmpty(comp.DnsHostName) ? comp.DnsHostName : comp.Name;
                if (string.IsNullOrEmpty(host)) continue;
                _logger.LogInformation("[AUTO-DEPLOY] Yeni bilgisayara ajan kuruluyor: {Host}", host);
                try
                {
                    // Deployments run one after another; a failing host is logged and the loop
                    // moves on to the next.
                    var result = await deployer.DeployAsync(new DeploymentRequest
                    {
                        TargetHost = host, Username = user, Password = pass, Domain = deployDomain,
                        AgentInstallerPath = exePath,
                        ServerUrl = serverUrl
                    }, null, "(otomatik dağıtım)");
                    _logger.LogInformation("[AUTO-DEPLOY] {Host}: {Success} - {Msg}", host, result.Success, result.Message);
                }
                catch (Exception ex) { _logger.LogWarning(ex, "[AUTO-DEPLOY] {Host} dağıtım hatası", host); }
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[AUTO-DEPLOY] Otomatik dağıtım hatası"); }
    }

    /// <summary>
    /// Returns the first value of the attribute as a string, or empty when the attribute is absent
    /// or has no values.
    /// </summary>
    private static string GetProperty(ResultPropertyCollection props, string name) =>
        props.Contains(name) && props[name].Count > 0 ? props[name][0]?.ToString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns 0 when the attribute is missing, so a computer without userAccountControl counts as
    /// enabled.
    /// </summary>
    private static int GetPropertyInt(ResultPropertyCollection props, string name) =>
        props.Contains(name) && props[name].Count > 0 ? Convert.ToInt32(props[name][0]) : 0;

    private static string ExtractOu(string distinguishedName)
    {
        if (string.IsNullOrEmpty(distinguishedName))
            return string.Empty;

        var parts = distinguishedName.Split(',');
        var ous = parts.Where(p => p.TrimStart().StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Split('=')[1]);
        // OUs are listed from the root inward: "CN=PC1,OU=Desk,OU=Sales,DC=corp" gives "Sales /
        // Desk".
        return string.Join(" / ", ous.Reverse());
    }

    private static string EscapeLdap(string input)
    {
        // Backslash is replaced first; otherwise the backslashes added by the later replacements
        // would be escaped a second time.
        return input
            .Replace("\\", "\\5c")
            .Replace("*", "\\2a")
            .Replace("(", "\\28")
            .Replace(")", "\\29")
            .Replace("\0", "\\00");
    }

    /// <summary>
    /// Bilgisayarlar için etki alanı bağımlı tam anahtar - aynı isim, farklı domain = birbirine karışmaz
    /// </summary>
    internal static string BilgisayarAnahtari(string ad, string etkiAlani) => ad.ToUpperInvariant() + "|" + etkiAlani;
}
