/*
 * Exposes HTTP endpoints that run Active Directory computer discovery through
 * IAdComputerDiscoveryService and manage the domain records that discovery needs. A domain is
 * stored as an IpGroups row with GroupType "domain", and its Subnets column holds the domain name.
 * Credentials are attached to it through GroupCredentials rows, ordered by Priority. The sync
 * endpoints read those links to pick a credential, run discovery, and pass the results back to the
 * service to persist. The read endpoint joins persisted DiscoveredComputers with Agents in memory
 * and can narrow the list through KapsamServisi. A bulk endpoint probes hosts concurrently over
 * TCP 445 and ICMP.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Net.NetworkInformation;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("discovery.view")]
public sealed class AdDiscoveryController : ControllerBase
{
    /// <summary>
    /// Used for both the LDAP lookups and the persistence of their results.
    /// </summary>
    private readonly IAdComputerDiscoveryService _discovery;
    /// <summary>
    /// Each action opens its own scope to resolve MerkezKontrolDbContext, so a context lives only
    /// as long as that action's using block.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public AdDiscoveryController(IAdComputerDiscoveryService discovery, IServiceScopeFactory scopeFactory)
    {
        _discovery = discovery;
        _scopeFactory = scopeFactory;
    }

    [HttpPost("computers")]
    [RequirePermission("discovery.execute")]
    public async Task<IActionResult> DiscoverComputers([FromBody] AdDiscoveryRequest request)
    {
        // A null or empty SearchTerm lists the whole domain; any other value goes to
        // SearchComputersAsync. Nothing is saved here, unlike the sync endpoint.
        var computers = string.IsNullOrEmpty(request.SearchTerm)
            ? await _discovery.DiscoverComputersAsync(
                request.Domain, request.Username, request.Password)
            : await _discovery.SearchComputersAsync(
                request.Domain, request.Username, request.Password, request.SearchTerm);

        return Ok(computers);
    }

    [HttpPost("sync")]
    [RequirePermission("discovery.execute")]
    public async Task<IActionResult> SyncAndPersist([FromBody] AdDiscoveryRequest request)
    {
        // The credential lookup matches Subnets against request.Domain exactly, with no trimming.
        // It takes the active link with the lowest Priority number.
        if (string.IsNullOrEmpty(request.Password))
        {
            // Panel parolayı bilmez (GET domains boş verir): sync-all gibi etki alanının kayıtlı kimlik bilgisi kullanılır.
            using var scope = _scopeFactory.CreateScope();
            var cred = await scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().GroupCredentials
                .Where(gc => gc.Group!.GroupType == "domain" && gc.Group.Subnets == request.Domain && gc.Credential!.IsActive)
                .OrderBy(gc => gc.Priority).Select(gc => gc.Credential!).FirstOrDefaultAsync();
            // Both username and password are replaced together. If no credential is found, the
            // caller's username is kept and an empty password is sent.
            if (cred is not null) (request.Username, request.Password) = (cred.Username, cred.PasswordEncrypted);
        }
        var computers = await _discovery.DiscoverComputersAsync(
            request.Domain, request.Username, request.Password ?? "");

        // The returned count is the number of computers discovered and handed to the service.
        await _discovery.PersistDiscoveredComputersAsync(request.Domain, computers);
        return Ok(new { count = computers.Count, domain = request.Domain });
    }

    [HttpGet("persisted")]
    public async Task<IActionResult> GetPersistedComputers(
        [FromQuery] string? domain = null,
        [FromQuery] bool includeDisabled = false,
        [FromServices] KapsamServisi? kapsam = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var query = db.DiscoveredComputers.AsQueryable();

        // A null or empty domain skips the filter, and disabled computers are left out unless
        // includeDisabled is true.
        if (!string.IsNullOrEmpty(domain))
            query = query.Where(c => c.Domain == domain);

        if (!includeDisabled)
            query = query.Where(c => c.IsEnabled);

        var entities = await query.OrderBy(c => c.Name).ToListAsync();

        // All agents are loaded once, and each computer is then matched against this list in
        // memory by a linear scan.
        var agents = await db.Agents.ToListAsync();

        var result = entities.Select(e =>
        {
            // Matches on the same non-empty IP or on a case-insensitive name. The first agent in
            // list order wins. For example, computer "PC01" with no IP matches agent "pc01".
            var agent = agents.FirstOrDefault(a =>
                (!string.IsNullOrEmpty(e.IpAddress) && a.IpAddress == e.IpAddress) ||
                a.MachineName.Equals(e.Name, StringComparison.OrdinalIgnoreCase));

            // HasAgent is true if an agent matches now or the stored row already says so. AgentId
            // prefers the matched agent, and AgentStatus is Installed or Pending accordingly.
            var hasAgent = agent is not null || e.HasAgent;
            return new MerkezKontrol.Shared.Models.AdComputer
            {
                Name = e.Name,
                DnsHostName = e.DnsHostName,
                OperatingSystem = e.OperatingSystem,
                DistinguishedName = e.DistinguishedName,
                OrganizationalUnit = e.OuPath,
                IpAddress = e.IpAddress,
                MacAddress = e.MacAddress,
                Domain = e.Domain,
                SourceType = e.SourceType,
                IsEnabled = e.IsEnabled,
                LastLogon = e.LastLogon,
                HasAgent = hasAgent,
                AgentId = agent?.AgentId ?? e.AgentId,
                AgentStatus = hasAgent
                    ? MerkezKontrol.Shared.Models.AgentInstallStatus.Installed
                    : MerkezKontrol.Shared.Models.AgentInstallStatus.Pending
            };
        }).ToList();

        // No scoping happens when KapsamServisi is not registered or when IzinliTesislerAsync
        // returns null; the full list is returned in both cases.
        if (kapsam != null)
        {
            var kendi = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
            if (kendi != null)
            {
                // Maps each machine name to the FacilityId of its agents that have one. When
                // several agents share a name, ignoring case, the first one's value is kept.
                var ajanTesisleri = agents.Where(a => a.FacilityId.HasValue)
                    .GroupBy(a => a.MachineName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().FacilityId!.Value, StringComparer.OrdinalIgnoreCase);

                var suzulmus = new List<MerkezKontrol.Shared.Models.AdComputer>();
                foreach (var c in result)
                {
                    // The lookup uses the computer's Name only, so a computer linked to an agent
                    // only by IP falls through to HedefTesisiAsync.
                    if (ajanTesisleri.TryGetValue(c.Name, out var tesisId))
                    {
                        if (kendi.Contains(tesisId)) suzulmus.Add(c);
                    }
                    else
                    {
                        // Awaited once per unmatched computer, one after another. A computer is
                        // dropped when there is no result or the result is not in the allowed set.
                        var hedef = await TesisAtamaServisi.HedefTesisiAsync(
                            db, c.Name, c.IpAddress, c.Domain, HttpContext.RequestAborted);
                        if (hedef.HasValue && kendi.Contains(hedef.Value)) suzulmus.Add(c);
                    }
                }
                result = suzulmus;
            }
        }

        return Ok(result);
    }

    [HttpGet("persisted-domains")]
    public async Task<IActionResult> GetPersistedDomains()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // Rows whose Domain is the empty string are excluded. The remaining names are deduplicated
        // and sorted in the database.
        var domains = await db.DiscoveredComputers
            .Where(c => c.Domain != "")
            .Select(c => c.Domain!)
            .Distinct()
            .OrderBy(d => d)
            .ToListAsync();

        return Ok(domains);
    }

    [HttpGet("domains")]
    public async Task<IActionResult> GetDomains()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var groups = await db.IpGroups
            .Where(g => g.GroupType == "domain")
            .OrderBy(g => g.Name)
            .ToListAsync();

        var groupIds = groups.Select(g => g.Id).ToList();
        // Links for all domain groups are fetched in one query, ordered by Priority, so the
        // per-group FirstOrDefault picks the lowest number. IsActive is not checked here.
        var groupCreds = await db.GroupCredentials
            .Where(gc => groupIds.Contains(gc.GroupId))
            .Include(gc => gc.Credential)
            .OrderBy(gc => gc.Priority)
            .ToListAsync();

        var result = groups.Select(g =>
        {
            var primaryCred = groupCreds
                .FirstOrDefault(gc => gc.GroupId == g.Id)?.Credential;

            return new DomainConfig
            {
                Id = g.Id,
                Name = g.Name,
                Type = "AD",
                LdapPath = "LDAP://" + g.Subnets.Trim(),
                Username = primaryCred?.Username ?? "",
                Password = "",
                IpRange = "",
                IsActive = g.IsActive,
                LastSyncAt = g.LastScanAt,
                ComputerCount = 0
            };
        }).ToList();

        return Ok(result);
    }

    [HttpPost("domains")]
    [RequirePermission("discovery.domains", "discovery.execute")]
    public async Task<IActionResult> AddDomain([FromBody] DomainConfig config)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // Subnets is set to the domain name, and that value is what sync-all later uses as the
        // discovery target.
        var group = new IpGroupEntity
        {
            Name = config.Name,
            GroupType = "domain",
            Subnets = config.Name,
            Description = $"AD Domain: {config.Name}",
            IsActive = config.IsActive,
            ScanIntervalHours = 24
        };
        db.IpGroups.Add(group);
        // Saved first so that group.Id is generated before a credential link can reference it.
        await db.SaveChangesAsync();

        // A credential is created only when both username and password are given; otherwise the
        // domain is stored with no credential.
        if (!string.IsNullOrEmpty(config.Username) && !string.IsNullOrEmpty(config.Password))
        {
            var cred = new ScanCredentialEntity
            {
                Label = $"AD - {config.Name}",
                CredentialType = "AD",
                Username = config.Username,
                PasswordEncrypted = config.Password,
                Domain = config.Name,
                IsActive = true
            };
            db.ScanCredentials.Add(cred);
            // Saved separately so that cred.Id exists for the link row.
            await db.SaveChangesAsync();

            db.GroupCredentials.Add(new GroupCredentialEntity
            {
                GroupId = group.Id,
                CredentialId = cred.Id,
                Priority = 1
            });
            await db.SaveChangesAsync();
        }

        return Ok(new { Id = group.Id });
    }

    [HttpPut("domains/{id}")]
    [RequirePermission("discovery.domains", "discovery.execute")]
    public async Task<IActionResult> UpdateDomain(int id, [FromBody] DomainConfig config)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var group = await db.IpGroups.FindAsync(id);
        // Ids of non-domain groups are answered with 404, just like missing ones.
        if (group is null || group.GroupType != "domain") return NotFound();

        group.Name = config.Name;
        group.Subnets = config.Name;
        group.IsActive = config.IsActive;

        // Takes the first link for the group without ordering by Priority, so that row's
        // credential is the one edited.
        var groupCred = await db.GroupCredentials
            .Where(x => x.GroupId == id)
            .Include(x => x.Credential)
            .FirstOrDefaultAsync();

        if (groupCred?.Credential is not null)
        {
            // The username is always overwritten, even with an empty value. The password changes
            // only when a non-empty one is sent, so a blank field keeps the stored value.
            groupCred.Credential.Username = config.Username;
            if (!string.IsNullOrEmpty(config.Password))
                groupCred.Credential.PasswordEncrypted = config.Password;
            groupCred.Credential.Domain = config.Name;
        }
        else if (!string.IsNullOrEmpty(config.Username) && !string.IsNullOrEmpty(config.Password))
        {
            var cred = new ScanCredentialEntity
            {
                Label = $"AD - {config.Name}",
                CredentialType = "AD",
                Username = config.Username,
                PasswordEncrypted = config.Password,
                Domain = config.Name,
                IsActive = true
            };
            db.ScanCredentials.Add(cred);
            // Saved early to obtain cred.Id; the group edits and the new link are committed by the
            // final save.
            await db.SaveChangesAsync();

            db.GroupCredentials.Add(new GroupCredentialEntity
            {
                GroupId = id,
                CredentialId = cred.Id,
                Priority = 1
            });
        }

        await db.SaveChangesAsync();

        return Ok();
    }

    [HttpDelete("domains/{id}")]
    [RequirePermission("discovery.domains", "discovery.execute")]
    public async Task<IActionResult> DeleteDomain(int id)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var group = await db.IpGroups.FindAsync(id);
        if (group is null || group.GroupType != "domain") return NotFound();

        // The links are only marked for removal here; nothing is deleted until the single
        // SaveChangesAsync below.
        var groupCreds = await db.GroupCredentials
            .Where(x => x.GroupId == id)
            .ToListAsync();
        var credIds = groupCreds
            .Select(x => x.CredentialId)
            .ToList();
        db.GroupCredentials.RemoveRange(groupCreds);

        // This query runs against the database, where this group's links still exist. The
        // gc.GroupId != id condition therefore ignores them, and a credential is deleted only if
        // no other group uses it.
        var orphanedCreds = await db.ScanCredentials
            .Where(c => credIds.Contains(c.Id) && !db.GroupCredentials.Any(gc => gc.CredentialId == c.Id && gc.GroupId != id))
            .ToListAsync();
        db.ScanCredentials.RemoveRange(orphanedCreds);

        db.IpGroups.Remove(group);

        await db.SaveChangesAsync();

        return Ok();
    }

    [HttpGet("domains/{id}/credential")]
    [RequirePermission("discovery.domains", "credentials.view", "credentials.manage")]
    public async Task<IActionResult> GetDomainCredential(int id)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var group = await db.IpGroups.FindAsync(id);
        if (group is null || group.GroupType != "domain") return NotFound();

        // Selects the lowest-Priority active credential linked to the domain.
        var cred = await db.GroupCredentials
            .Where(gc => gc.GroupId == id)
            .Include(gc => gc.Credential)
            .OrderBy(gc => gc.Priority)
            .Where(gc => gc.Credential.IsActive)
            .Select(gc => gc.Credential)
            .FirstOrDefaultAsync();

        // The two responses differ in shape: with no credential, Username and Password are empty;
        // otherwise only a HasPassword flag is returned and the password itself is not.
        if (cred is null) return Ok(new { Username = "", Password = "" });
        return Ok(new { Username = cred.Username, HasPassword = !string.IsNullOrEmpty(cred.PasswordEncrypted) });
    }

    [HttpPost("sync-all")]
    [RequirePermission("discovery.execute")]
    public async Task<IActionResult> SyncAllDomains()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // Only active domain groups are synced, and each uses its trimmed Subnets value as the
        // domain name.
        var groups = await db.IpGroups.Where(g => g.GroupType == "domain" && g.IsActive).ToListAsync();
        var results = new List<object>();

        foreach (var group in groups)
        {
            var domainName = group.Subnets.Trim();
            var creds = await db.GroupCredentials
                .Where(gc => gc.GroupId == group.Id)
                .Include(gc => gc.Credential)
                .OrderBy(gc => gc.Priority)
                .Where(gc => gc.Credential.IsActive)
                .ToListAsync();

            bool synced = false;
            // Credentials are tried in Priority order, and the first success stops the loop. Every
            // failure adds its own entry, so two failures followed by a success produce three
            // entries for one domain.
            foreach (var gc in creds)
            {
                try
                {
                    var cred = gc.Credential;
                    var computers = await _discovery.DiscoverComputersAsync(
                        domainName, cred.Username, cred.PasswordEncrypted);
                    await _discovery.PersistDiscoveredComputersAsync(domainName, computers);
                    // LastScanAt is set on the tracked entity and written by the single save after
                    // all domains are done.
                    group.LastScanAt = DateTimeOffset.UtcNow;
                    results.Add(new { Domain = domainName, Count = computers.Count, Status = "OK" });
                    synced = true;
                    break;
                }
                catch (Exception ex)
                {
                    results.Add(new { Domain = domainName, Count = 0, Status = MerkezKontrol.Shared.HataCevirici.Turkce(ex) });
                }
            }
            // This entry appears only when the domain has no active credential; if all credentials
            // failed, their failure entries are already in the list.
            if (!synced && creds.Count == 0)
                results.Add(new { Domain = domainName, Count = 0, Status = "Kimlik bilgisi tanımlı değil" });
        }

        await db.SaveChangesAsync();
        return Ok(results);
    }

    [HttpPost("bulk-ping")]
    [RequirePermission("discovery.execute")]
    public async Task<IActionResult> BulkPing([FromBody] List<string> hosts)
    {
        var results = new Dictionary<string, bool>();
        // Empty entries are dropped. Distinct uses ordinal case-sensitive comparison, so "PC1" and
        // "pc1" are both probed.
        var uniqueHosts = hosts.Where(h => !string.IsNullOrEmpty(h)).Distinct().ToList();

        // Allows at most 200 hosts to be probed at the same time.
        using var semaphore = new SemaphoreSlim(200);

        var tasks = uniqueHosts.Select(async (host) =>
        {
            await semaphore.WaitAsync();
            try
            {
                var resolvedIp = host;
                // A host name is resolved through DNS and its first IPv4 address is probed. A
                // failed lookup or a name with no IPv4 address counts as unreachable.
                if (!IPAddress.TryParse(host, out _))
                {
                    try
                    {
                        var entry = await System.Net.Dns.GetHostEntryAsync(host);
                        var first = entry.AddressList.FirstOrDefault(a =>
                            a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        if (first is null) return (host, false);
                        resolvedIp = first.ToString();
                    }
                    catch { return (host, false); }
                }

                // The token only bounds the TCP connect, at 1500 ms; ICMP has its own 1000 ms
                // timeout.
                using var cts = new CancellationTokenSource(1500);
                var tcpTask = TcpProbe(resolvedIp, 445, cts.Token);
                var pingTask = IcmpProbe(resolvedIp, 1000);

                // A true result from whichever probe finishes first returns at once. Otherwise the
                // other probe is awaited. For example, a ping that fails at 1000 ms leaves TCP up
                // to 1500 ms to succeed.
                var completed = await Task.WhenAny(tcpTask, pingTask);
                if (await completed)
                    return (host, true);

                var other = completed == tcpTask ? pingTask : tcpTask;
                try { return (host, await other); }
                catch { return (host, false); }
            }
            catch { return (host, false); }
            finally { semaphore.Release(); }
        });

        // Results are keyed by the original host string rather than by the resolved IP.
        var taskResults = await Task.WhenAll(tasks);
        foreach (var (host, found) in taskResults)
            results[host] = found;

        return Ok(results);
    }

    /// <summary>
    /// Reports true only when a connection on the given port completes. A refusal, DNS error, or
    /// cancellation throws and becomes false.
    /// </summary>
    private static async Task<bool> TcpProbe(string ip, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(ip, port, ct);
            return tcp.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only an IPStatus.Success reply counts. A timeout gives a non-success status, and any
    /// exception becomes false.
    /// </summary>
    private static async Task<bool> IcmpProbe(string ip, int timeoutMs)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, timeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }
}
