/*
 * Serves the REST API for IP and domain groups: group CRUD, the credential links attached to each
 * group, listing and ping-discovering a group's computers, and starting background group scans.
 * Every action works through the single request-scoped MerkezKontrolDbContext, loading rows,
 * changing them in memory and committing with one SaveChangesAsync call. Computer listing joins
 * discovered computers with registered agents in memory and, for users whose facility scope is
 * limited, keeps only computers that resolve to an allowed facility. Discovery pings every address
 * of the group's subnets in parallel, updates or adds DiscoveredComputer rows, then saves once
 * after all probes finish.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using System.Net;
using System.Net.NetworkInformation;

namespace MerkezKontrol.Server.Controllers;



[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("groups.view")]
public sealed class IpGroupController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    /// <summary>
    /// Maximum number of ping probes DiscoverGroupComputers keeps in flight at once; it sizes the
    /// SemaphoreSlim there.
    /// </summary>
    private const int EsZamanliPingSiniri = 64;
    public IpGroupController(MerkezKontrolDbContext db) { _db = db; }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Entities are returned as stored, sorted by Name, with no facility filtering.
        var groups = await _db.IpGroups.OrderBy(g => g.Name).ToListAsync();
        return Ok(groups);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(int id)
    {
        // FindAsync looks up by primary key; a missing id yields 404.
        var group = await _db.IpGroups.FindAsync(id);
        return group is null ? NotFound() : Ok(group);
    }

    [HttpPost]
    [RequirePermission("groups.manage", "credentials.manage")]
    public async Task<IActionResult> Create([FromBody] IpGroupDto dto)
    {
        // IP grubu ise ağ adresi doğrulaması (domain grupları için ad yeterli)
        if (dto.GroupType != "domain")
        {
            // Subnet validation runs for any GroupType other than "domain", including null or
            // unknown types; Dogrula returns an error message, or null when the input passes.
            var hata = MerkezKontrol.Shared.AgAraligi.Dogrula(dto.Subnets, false);
            if (hata is not null) return BadRequest(new { message = hata });
        }

        // A new group always starts active; dto.IsActive is ignored here, unlike in Update.
        var entity = new IpGroupEntity
        {
            Name = dto.Name,
            Subnets = dto.Subnets,
            Description = dto.Description,
            Color = dto.Color,
            GroupType = dto.GroupType,
            Location = dto.Location,
            SnmpCommunity = dto.SnmpCommunity,
            ScanIntervalHours = dto.ScanIntervalHours,
            IsActive = true
        };
        _db.IpGroups.Add(entity);
        await _db.SaveChangesAsync();
        return Ok(entity);
    }

    [HttpPut("{id}")]
    [RequirePermission("groups.manage", "credentials.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] IpGroupDto dto)
    {
        var entity = await _db.IpGroups.FindAsync(id);
        if (entity is null) return NotFound();
        // IP grubunun ağ adresi doğrulaması
        if (dto.GroupType != "domain")
        {
            var hata = MerkezKontrol.Shared.AgAraligi.Dogrula(dto.Subnets, false);
            if (hata is not null) return BadRequest(new { message = hata });
        }

        // Every field is overwritten from the DTO, so a client must send the full group; omitted
        // values replace the stored ones with the DTO defaults.
        entity.Name = dto.Name;
        entity.Subnets = dto.Subnets;
        entity.Description = dto.Description;
        entity.Color = dto.Color;
        entity.IsActive = dto.IsActive;
        entity.GroupType = dto.GroupType;
        entity.Location = dto.Location;
        entity.SnmpCommunity = dto.SnmpCommunity;
        entity.ScanIntervalHours = dto.ScanIntervalHours;
        await _db.SaveChangesAsync();
        return Ok(entity);
    }

    [HttpDelete("{id}")]
    [RequirePermission("groups.manage", "credentials.manage")]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _db.IpGroups.FindAsync(id);
        if (entity is null) return NotFound();

        // Grup kimlik bağlantılarını temizle
        var links = await _db.GroupCredentials.Where(gc => gc.GroupId == id).ToListAsync();
        // The group's credential links are marked for removal alongside the group, so the single
        // SaveChangesAsync below commits both together.
        _db.GroupCredentials.RemoveRange(links);
        _db.IpGroups.Remove(entity);
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("group-computers")]
    public async Task<IActionResult> GetGroupComputers(
        [FromServices] KapsamServisi kapsam)
    {
        // A null result means the user is unrestricted; otherwise it is the set of facility ids
        // the user may see, used to filter below.
        var izinliTesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        // All agents and all IpGroup-sourced computers are loaded, and matching is then done in
        // memory.
        var agents = await _db.Agents.ToListAsync();
        var groupComputers = await _db.DiscoveredComputers
            .Where(c => c.SourceType == "IpGroup")
            .OrderBy(c => c.Name)
            .ToListAsync();

        var result = groupComputers.Select(c =>
        {
            // An agent matches on exact IP string or case-insensitive machine name; the first
            // match in the list wins.
            var agent = agents.FirstOrDefault(a =>
                a.IpAddress == c.IpAddress ||
                a.MachineName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));

            // The Connected status comes only from this flag, meaning a matching agent row or a
            // stored HasAgent, not from any live connection state.
            bool hasAgent = agent != null || c.HasAgent;

            return new AdComputer
            {
                Name = c.Name,
                DnsHostName = c.DnsHostName,
                IpAddress = c.IpAddress,
                Domain = c.Domain,
                SourceType = "IpGroup",
                IsEnabled = c.IsEnabled,
                HasAgent = hasAgent,
                AgentId = agent?.AgentId ?? c.AgentId,
                AgentStatus = hasAgent ? AgentInstallStatus.Connected : AgentInstallStatus.NotInstalled
            };
        }).ToList();

        if (izinliTesisler is not null)
        {
            // Makine adına göre bilinen bir agent'ın tesisi
            var agentTesisleri = agents
                .Where(a => a.FacilityId.HasValue)
                .GroupBy(a => a.MachineName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().FacilityId!.Value, StringComparer.OrdinalIgnoreCase);

            var suzulmus = new List<AdComputer>();
            foreach (var c in result)
            {
                // This lookup uses only the computer name, while the agent match above also
                // accepted an IP match.
                if (agentTesisleri.TryGetValue(c.Name, out var tid))
                {
                    if (izinliTesisler.Contains(tid)) suzulmus.Add(c);
                }
                else
                {
                    // Agent yok — hedef tesisi çöz
                    var hedef = await TesisAtamaServisi.HedefTesisiAsync(_db, c.Name, c.IpAddress, c.Domain, HttpContext.RequestAborted);
                    // A computer is kept only if the resolved facility is in the allowed set; for
                    // example, with allowed {3, 5} a resolution to 5 keeps it and a null result
                    // drops it. Resolution is awaited once per computer, one at a time.
                    if (hedef is { } id && izinliTesisler.Contains(id)) suzulmus.Add(c);
                }
            }
            result = suzulmus;
        }

        return Ok(result);
    }

    [HttpGet("{id}/discover-computers")]
    [RequirePermission("groups.manage", "credentials.manage")]
    public async Task<IActionResult> DiscoverGroupComputers(
        int id, [FromServices] KapsamServisi kapsam)
    {
        // Any user with a limited facility scope gets 403; only callers whose scope resolves to
        // null may run discovery.
        if (await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) is not null)
            return StatusCode(403, new { message = "Bu işlem yalnızca sınırsız yetkili bir yönetici tarafından yapılabilir." });

        var group = await _db.IpGroups.FindAsync(id);
        if (group is null) return NotFound();

        var subnets = group.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every address of every entry is expanded into one list up front, so the task count below
        // equals the total address count.
        var allIps = subnets.SelectMany(NetworkScanController.ExpandSubnetToIpsPublic).ToList();

        var agents = await _db.Agents.ToListAsync();
        // All discovered computers are loaded, not only IpGroup rows, so a probe can update a row
        // that came from another source.
        var existingComputers = await _db.DiscoveredComputers.ToListAsync();

        // The semaphore is disposed only after Task.WhenAll below has awaited every task.
        using var esZamanli = new SemaphoreSlim(EsZamanliPingSiniri);
        var tasks = allIps.Select(async ip =>
        {
            var ipStr = ip.ToString();
            // The slot is acquired before the try, so the finally releases only a slot this task
            // actually holds.
            await esZamanli.WaitAsync();
            // Any exception for one address returns null for that address only, leaving the other
            // probes unaffected.
            try
            {
                using var ping = new Ping();
                // 500 ms timeout; an address that does not answer with Success produces null and
                // is filtered out of the response.
                var reply = await ping.SendPingAsync(ip, 500);
                if (reply.Status != IPStatus.Success) return null;

                var hostname = ipStr;
                try
                {
                    // Reverse DNS failures are swallowed, leaving the hostname as the IP string.
                    var hostEntry = await Dns.GetHostEntryAsync(ip);
                    if (!string.IsNullOrEmpty(hostEntry.HostName)) hostname = hostEntry.HostName;
                }
                catch { }

                var shortName = hostname.Contains('.') && !IPAddress.TryParse(hostname, out _) ? hostname[..hostname.IndexOf('.')] : hostname;

                var agent = agents.FirstOrDefault(a =>
                    a.IpAddress == ipStr ||
                    a.MachineName.Equals(shortName, StringComparison.OrdinalIgnoreCase));

                // An existing row matches on IP or case-insensitive name; the first match wins.
                var existing = existingComputers.FirstOrDefault(c =>
                    c.IpAddress == ipStr ||
                    c.Name.Equals(shortName, StringComparison.OrdinalIgnoreCase));

                var hasAgent = agent != null || (existing?.HasAgent ?? false);

                // Existing rows are tracked entities, so these in-memory changes are persisted by
                // the SaveChangesAsync after all probes finish.
                if (existing != null)
                {
                    existing.DnsHostName = hostname;
                    existing.IpAddress = ipStr;
                    // For rows already owned by a group, the group name is stored in Domain, which
                    // later feeds site resolution for agentless computers.
                    if (existing.SourceType == "IpGroup") existing.Domain = group.Name;
                    existing.HasAgent = hasAgent;
                    existing.AgentId = agent?.AgentId ?? existing.AgentId;
                    existing.LastSeenInDirectory = DateTimeOffset.UtcNow;
                    existing.IsEnabled = true;
                }
                else
                {
                    // New rows get an upper-cased short name; existing rows keep their stored
                    // Name.
                    var entity = new DiscoveredComputerEntity
                    {
                        Name = shortName.ToUpperInvariant(),
                        DnsHostName = hostname,
                        IpAddress = ipStr,
                        Domain = group.Name,
                        SourceType = "IpGroup",
                        IsEnabled = true,
                        HasAgent = hasAgent,
                        AgentId = agent?.AgentId,
                        FirstDiscovered = DateTimeOffset.UtcNow,
                        LastSeenInDirectory = DateTimeOffset.UtcNow
                    };
                    // Adds from concurrent probe tasks are serialized by locking on the context.
                    lock (_db)
                    {
                        _db.DiscoveredComputers.Add(entity);
                    }
                }

                // UI'a hemen yansıtmak için
                var computer = new AdComputer
                {
                    Name = existing?.Name ?? shortName.ToUpperInvariant(),
                    DnsHostName = hostname,
                    IpAddress = ipStr,
                    Domain = group.Name,
                    SourceType = "IpGroup",
                    IsEnabled = true,
                    HasAgent = hasAgent,
                    AgentId = agent?.AgentId ?? existing?.AgentId,
                    AgentStatus = hasAgent ? AgentInstallStatus.Connected : AgentInstallStatus.NotInstalled
                };
                // The returned Domain is always the group name, even for an existing row from
                // another source whose stored Domain was left unchanged.
                return computer;
            }
            catch { return null; }
            finally { esZamanli.Release(); }
        });

        // One Ping per address in every subnet, with the number of concurrent probes capped by
        // the semaphore.
        var allResults = await Task.WhenAll(tasks);
        // A single save commits all inserts and updates from every probe at once.
        await _db.SaveChangesAsync();

        // Null results from silent or failing addresses are removed and the rest sorted by Name.
        return Ok(allResults.Where(r => r is not null).OrderBy(r => r!.Name).ToList());
    }

    [HttpPost("{id}/scan")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> ScanGroup(int id)
    {
        var group = await _db.IpGroups.FindAsync(id);
        if (group is null) return NotFound();

        var scanService = HttpContext.RequestServices.GetRequiredService<BackgroundScanService>();
        // StartGroupScan returns an id right away; the action does not wait for the scan to run.
        var scanId = scanService.StartGroupScan(id);
        return Ok(new { scanId, message = $"{group.Name} taraması başlatıldı" });
    }

    /// <summary>Bir gruba atanmış kimlikleri getirir.</summary>
    [HttpGet("{groupId}/credentials")]
    public async Task<IActionResult> GetGroupCredentials(int groupId)
    {
        // Links come back in ascending Priority order, projected in the query, so no credential
        // entity is returned.
        var links = await _db.GroupCredentials
            .Include(gc => gc.Credential)
            .Where(gc => gc.GroupId == groupId)
            .OrderBy(gc => gc.Priority)
            .Select(gc => new GroupCredentialDto
            {
                Id = gc.Id,
                GroupId = gc.GroupId,
                CredentialId = gc.CredentialId,
                Priority = gc.Priority,
                Label = gc.Credential.Label,
                CredentialType = gc.Credential.CredentialType,
                Username = gc.Credential.Username,
                Domain = gc.Credential.Domain,
                SnmpCommunity = "", // Güvenlik: Hassas veriler listede dönülmez
                IsActive = gc.Credential.IsActive
            })
            .ToListAsync();
        return Ok(links);
    }

    /// <summary>Gruba kimlik atar.</summary>
    [HttpPost("{groupId}/credentials")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> AddGroupCredential(
        int groupId, [FromBody] GroupCredentialLinkDto dto)
    {
        // Zaten atanmış mı kontrol et
        var mevcut = await _db.GroupCredentials
            .AnyAsync(gc => gc.GroupId == groupId && gc.CredentialId == dto.CredentialId);
        // Duplicate links of one credential to one group are refused with 409; whether the group
        // itself exists is not checked.
        if (mevcut) return Conflict("Bu kimlik zaten gruba eklenmiş.");

        // With no links the max is null, so the fallback is 0; existing priorities 1, 2 and 5 give
        // 6 when dto.Priority is zero or negative.
        var maxPriority = await _db.GroupCredentials
            .Where(gc => gc.GroupId == groupId)
            .MaxAsync(gc => (int?)gc.Priority) ?? 0;

        var entity = new GroupCredentialEntity
        {
            GroupId = groupId,
            CredentialId = dto.CredentialId,
            Priority = dto.Priority > 0 ? dto.Priority : maxPriority + 1
        };
        _db.GroupCredentials.Add(entity);
        await _db.SaveChangesAsync();
        return Ok(entity);
    }

    /// <summary>Gruptaki kimliğin önceliğini değiştirir.</summary>
    [HttpPut("{groupId}/credentials/{linkId}")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> UpdateGroupCredentialPriority(
        int groupId, int linkId, [FromBody] GroupCredentialLinkDto dto)
    {
        // Matching on both ids means a link that belongs to another group returns 404.
        var entity = await _db.GroupCredentials
            .FirstOrDefaultAsync(gc => gc.Id == linkId && gc.GroupId == groupId);
        if (entity is null) return NotFound();

        // The priority is written as sent; other links in the group are not renumbered.
        entity.Priority = dto.Priority;
        await _db.SaveChangesAsync();
        return Ok(entity);
    }

    /// <summary>Gruptan kimliği çıkarır.</summary>
    [HttpDelete("{groupId}/credentials/{linkId}")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> RemoveGroupCredential(int groupId, int linkId)
    {
        var entity = await _db.GroupCredentials
            .FirstOrDefaultAsync(gc => gc.Id == linkId && gc.GroupId == groupId);
        if (entity is null) return NotFound();

        // Only the link row is deleted; the credential itself remains.
        _db.GroupCredentials.Remove(entity);
        await _db.SaveChangesAsync();
        return Ok();
    }
}
