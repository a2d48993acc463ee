/*
 * Exposes HTTP endpoints for creating, editing and soft-deleting device groups and for managing
 * their members and consent flags, all stored through the EF Core context. Members of type
 * "Computer" are filtered by the caller's access scope, which comes as a set of allowed AgentIds.
 * A member may be stored under either an AgentId or a MachineName, so the lookups use the Agents
 * table to translate between the two. All six write actions call the consent service's Unut(null)
 * after a successful save; requests that fail a check return before that call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;

namespace MerkezKontrol.Server.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user and the groups.view permission; actions that change
    /// data also carry groups.manage.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Microsoft.AspNetCore.Authorization.Authorize]
    [MerkezKontrol.Server.Security.RequirePermission("groups.view")]
    public sealed class DeviceGroupController : ControllerBase
    {
        private readonly MerkezKontrolDbContext _db;
        /// <summary>
        /// Supplies the caller's allowed AgentIds; a null result is treated as unrestricted access.
        /// </summary>
        private readonly MerkezKontrol.Server.Services.KapsamServisi _kapsam;
        /// <summary>
        /// Only its Unut(null) is used, always called right after SaveChangesAsync succeeds.
        /// </summary>
        private readonly MerkezKontrol.Server.Services.KvkkOnayServisi _kvkk;

        public DeviceGroupController(MerkezKontrolDbContext db,
            MerkezKontrol.Server.Services.KapsamServisi kapsam,
            MerkezKontrol.Server.Services.KvkkOnayServisi kvkk)
        { _db = db; _kapsam = kapsam; _kvkk = kvkk; }

        /// <summary>
        /// Scope gate for a single member. It returns true when the caller is unrestricted, the
        /// type is not Computer, or the identifier is blank. Otherwise the identifier must be an
        /// allowed AgentId, or the MachineName of an agent whose AgentId is allowed. For example,
        /// with allowed {"a7"} and an agent with AgentId "a7" and MachineName "PC-01", the
        /// identifier "PC-01" passes.
        /// </summary>
        private async Task<bool> UyeKapsamdaMiAsync(string deviceIdentifier, string deviceType)
        {
            var izinli = await _kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
            if (izinli == null) return true;
            if (!string.Equals(deviceType, "Computer", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(deviceIdentifier)) return true;
            if (izinli.Contains(deviceIdentifier)) return true;
            // Only the first agent row returned with this machine name is checked, so a name
            // shared by several agents is resolved to one AgentId.
            var mn = await _db.Agents.AsNoTracking()
                .Where(a => a.MachineName == deviceIdentifier).Select(a => a.AgentId)
                .FirstOrDefaultAsync(HttpContext.RequestAborted);
            return mn != null && izinli.Contains(mn);
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            // Groups removed by Delete are hidden here because Delete only clears IsActive.
            var groups = await _db.DeviceGroups
                .Where(g => g.IsActive)
                .OrderBy(g => g.Name)
                .ToListAsync();
            return Ok(groups);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> Get(int id)
        {
            // FindAsync does not filter on IsActive, so soft-deleted groups are still returned by
            // id.
            var group = await _db.DeviceGroups.FindAsync(id);
            return group == null ? NotFound() : Ok(group);
        }

        [HttpPost]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> Create([FromBody] DeviceGroupEntity group)
        {
            // Resetting the Id lets the database assign the key regardless of what the client
            // sent; the creation time is set by the server.
            group.Id = 0;
            group.CreatedAt = DateTimeOffset.UtcNow;
            _db.DeviceGroups.Add(group);
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok(group);
        }

        [HttpPut("{id}")]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> Update(int id, [FromBody] DeviceGroupEntity group)
        {
            var existing = await _db.DeviceGroups.FindAsync(id);
            if (existing == null) return NotFound();

            // Only these six fields are copied from the body, so Id and CreatedAt cannot be
            // changed through this endpoint.
            existing.Name = group.Name;
            existing.Description = group.Description;
            existing.GroupType = group.GroupType;
            existing.RequiresConsent = group.RequiresConsent;
            existing.IconColor = group.IconColor;
            existing.IsActive = group.IsActive;
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok(existing);
        }

        [HttpDelete("{id}")]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> Delete(int id)
        {
            var group = await _db.DeviceGroups.FindAsync(id);
            if (group == null) return NotFound();

            // This is a soft delete: the group's member rows are left in place.
            group.IsActive = false;
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok();
        }

        [HttpGet("{groupId}/members")]
        public async Task<IActionResult> GetMembers(int groupId)
        {
            var members = await _db.DeviceGroupMembers
                .Where(m => m.GroupId == groupId)
                .OrderBy(m => m.DeviceIdentifier)
                .ToListAsync();
            // Members are loaded first and then filtered in memory. Non-Computer members are
            // always kept, and Computer members are kept only if their identifier is in the
            // accepted set.
            var izinli = await _kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
            if (izinli != null)
            {
                var kapsamAjanAdlari = await _db.Agents.AsNoTracking()
                    .Where(a => izinli.Contains(a.AgentId)).Select(a => a.MachineName)
                    .ToListAsync(HttpContext.RequestAborted);
                // The accepted set holds the machine names of in-scope agents plus the allowed
                // AgentIds themselves, compared case-insensitively. This lets a member stored
                // under either form pass the filter.
                var kabul = new System.Collections.Generic.HashSet<string>(kapsamAjanAdlari, StringComparer.OrdinalIgnoreCase);
                foreach (var x in izinli) kabul.Add(x);
                members = members.Where(m => !string.Equals(m.DeviceType, "Computer", StringComparison.OrdinalIgnoreCase)
                                              || kabul.Contains(m.DeviceIdentifier)).ToList();
            }
            return Ok(members);
        }

        [HttpPost("{groupId}/members")]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> AddMember(int groupId, [FromBody] DeviceGroupMemberEntity member)
        {
            // FindAsync also accepts an inactive group, so members can still be added to a
            // soft-deleted group.
            var group = await _db.DeviceGroups.FindAsync(groupId);
            if (group == null) return NotFound();

            if (!await UyeKapsamdaMiAsync(member.DeviceIdentifier, member.DeviceType))
                return StatusCode(403, new { error = "Bu bilgisayar erişim kapsamınızda değil." });

            // Duplicates are detected only on the exact identifier. The same machine can therefore
            // be added once by AgentId and once by MachineName.
            var exists = await _db.DeviceGroupMembers
                .AnyAsync(m => m.GroupId == groupId && m.DeviceIdentifier == member.DeviceIdentifier);
            if (exists) return Conflict("Cihaz zaten bu grupta");

            // The route's groupId overrides any GroupId in the body, and the Id is reset so the
            // database generates it.
            member.Id = 0;
            member.GroupId = groupId;
            member.AddedAt = DateTimeOffset.UtcNow;
            _db.DeviceGroupMembers.Add(member);
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok(member);
        }

        [HttpDelete("{groupId}/members/{memberId}")]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> RemoveMember(int groupId, int memberId)
        {
            // Matching on both ids makes a member id that belongs to another group return 404
            // rather than affect it.
            var member = await _db.DeviceGroupMembers.FirstOrDefaultAsync(m => m.Id == memberId && m.GroupId == groupId);
            if (member == null) return NotFound();
            if (!await UyeKapsamdaMiAsync(member.DeviceIdentifier, member.DeviceType))
                return StatusCode(403, new { error = "Bu bilgisayar erişim kapsamınızda değil." });
            _db.DeviceGroupMembers.Remove(member);
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok();
        }

        [HttpPut("{groupId}/members/{memberId}/consent")]
        [MerkezKontrol.Server.Security.RequirePermission("groups.manage")]
        public async Task<IActionResult> UpdateConsent(int groupId, int memberId, [FromBody] ConsentUpdateDto dto)
        {
            var member = await _db.DeviceGroupMembers.FirstOrDefaultAsync(m => m.Id == memberId && m.GroupId == groupId);
            if (member == null) return NotFound();
            if (!await UyeKapsamdaMiAsync(member.DeviceIdentifier, member.DeviceType))
                return StatusCode(403, new { error = "Bu bilgisayar erişim kapsamınızda değil." });

            member.ConsentGiven = dto.ConsentGiven;
            // A null name is stored as an empty string. The consent date is stamped when consent
            // is granted and cleared to null when it is withdrawn.
            member.ConsentGivenBy = dto.ConsentGivenBy ?? "";
            member.ConsentDate = dto.ConsentGiven ? DateTimeOffset.UtcNow : null;
            await _db.SaveChangesAsync();
            _kvkk.Unut(null);
            return Ok(member);
        }

        [HttpGet("device-groups/{deviceIdentifier}")]
        public async Task<IActionResult> GetDeviceGroupIds(string deviceIdentifier)
        {
            // If the given identifier is an AgentId with a known machine name, memberships stored
            // under that name are included too. Inactive groups are not filtered out, and Distinct
            // removes a group matched under both names.
            var identifiers = new List<string> { deviceIdentifier };
            
            // Bulunan cihaz bir AgentId ise, MachineName'i de arama listesine ekle
            var agent = await _db.Agents.FirstOrDefaultAsync(a => a.AgentId == deviceIdentifier);
            if (agent != null && !string.IsNullOrEmpty(agent.MachineName)) {
                identifiers.Add(agent.MachineName);
            }

            var groupIds = await _db.DeviceGroupMembers
                .Where(m => identifiers.Contains(m.DeviceIdentifier))
                .Select(m => m.GroupId)
                .Distinct()
                .ToListAsync();
            return Ok(groupIds);
        }

        /// <summary>
        /// This attribute is added on top of the class-level permission attribute.
        /// </summary>
        [MerkezKontrol.Server.Security.RequirePermission("agents.remote")]
        [HttpGet("check-consent/{deviceIdentifier}")]
        public async Task<IActionResult> CheckConsent(string deviceIdentifier)
        {
            // The lookup works in both directions. An AgentId is expanded to its MachineName;
            // otherwise the identifier is tried as a MachineName and expanded to its AgentId.
            var identifiers = new List<string> { deviceIdentifier };
            
            // Bulunan cihaz bir AgentId ise, MachineName'i de arama listesine ekle
            var agent = await _db.Agents.FirstOrDefaultAsync(a => a.AgentId == deviceIdentifier);
            if (agent != null && !string.IsNullOrEmpty(agent.MachineName)) {
                identifiers.Add(agent.MachineName);
            } else {
                // Bulunan cihaz bir MachineName ise, AgentId'yi de arama listesine ekle
                var agentByMachine = await _db.Agents.FirstOrDefaultAsync(a => a.MachineName == deviceIdentifier);
                // This else branch is also reached when an agent matches by AgentId but has an
                // empty MachineName.
                if (agentByMachine != null) {
                    identifiers.Add(agentByMachine.AgentId);
                }
            }

            var memberships = await _db.DeviceGroupMembers
                .Where(m => identifiers.Contains(m.DeviceIdentifier))
                .ToListAsync();

            var groupIds = memberships.Select(m => m.GroupId).ToList();
            // Only active groups that require consent are counted, so memberships in other groups
            // do not affect the result.
            var groups = await _db.DeviceGroups
                .Where(g => groupIds.Contains(g.Id) && g.RequiresConsent && g.IsActive)
                .ToListAsync();

            // NeedsConsent is true when at least one such group exists, and Groups lists the names
            // of those groups.
            bool requiresConsent = groups.Any();
            bool consentGiven = false;

            return Ok(new
            {
                NeedsConsent = requiresConsent,
                HasConsent = consentGiven,
                Groups = groups.Select(g => g.Name)
            });
        }
    }

    /// <summary>
    /// Request body for UpdateConsent.
    /// </summary>
    public sealed class ConsentUpdateDto
    {
        public bool ConsentGiven { get; set; }
        /// <summary>
        /// Optional; a missing value is stored as an empty string.
        /// </summary>
        public string? ConsentGivenBy { get; set; }
    }
}
