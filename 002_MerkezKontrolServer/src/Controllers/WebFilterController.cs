/*
 * Serves the web-filter HTTP API. One anonymous endpoint is guarded by the agent secret: agents
 * report their filter status there and receive their policy in the same response. The
 * authenticated endpoints let administrators manage rules, groups and group membership. Management
 * actions check a permission through PermissionService, then narrow what they read or change by
 * the caller's facility scope from KapsamServisi, where null means unrestricted. Writes to rules
 * or membership save through the shared DbContext, call the policy service's Invalidate, usually
 * write an audit entry, and signal either the affected agents or all agents. Rules keep group ids
 * as comma-separated text and patterns as newline-separated text, which WebFilterPolicyService
 * helpers parse back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Models;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Web filtresi:
/// - yönetici kuralları ve grupları ekrandan yönetir
/// - agent'lar kendi politikalarını çeker (DNS + Browser katmanı)
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class WebFilterController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly PermissionService _permissions;
    private readonly WebFilterPolicyService _policy;
    private readonly AgentSessionManager _sessions;
    private readonly ILogger<WebFilterController> _logger;
    /// <summary>
    /// Resolved from the request's service provider on every access rather than injected, so it is
    /// only usable while an HttpContext exists.
    /// </summary>
    private KapsamServisi Kapsam => HttpContext.RequestServices.GetRequiredService<KapsamServisi>();

    /// <summary>Tesis kapsamıyla sınırlı izinli agent AgentId'leri (null = sınırsız).</summary>
    private Task<HashSet<string>?> IzinliAjanlarAsync()
        => Kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);

    /// <summary>İşlem günlüğü — her müdahale denetlenebilir kayıt bırakır.</summary>
    private IslemLogServisi IslemLog => HttpContext.RequestServices.GetRequiredService<IslemLogServisi>();

    public WebFilterController(
        MerkezKontrolDbContext db,
        PermissionService permissions,
        WebFilterPolicyService policy,
        AgentSessionManager sessions,
        ILogger<WebFilterController> logger)
    {
        _db = db;
        _permissions = permissions;
        _policy = policy;
        _sessions = sessions;
        _logger = logger;
    }

    // --- Agent akışı (AllowAnonymous) -------------------------------------

    /// <summary>Agent politikasını çeker ve aynı anda durum bildirir (ek HTTP turu yok).</summary>
    [HttpGet("agent-policy")]
    [AllowAnonymous]
    [RequireAgentSecret]
    public async Task<IActionResult> GetAgentPolicy(
        [FromQuery] string? agentId,
        [FromQuery] string? applied,
        [FromQuery] string? dns,
        [FromQuery] string? browser,
        [FromQuery] string? error)
    {
        // The agent id must be non-blank and at most 128 characters; anything else is rejected
        // before any status is recorded or policy built.
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128) return BadRequest();

        // The status is recorded before the policy is fetched, so one GET both reports and pulls.
        // A reported error longer than 300 characters is cut to its first 300; a null error passes
        // through unchanged.
        _policy.ReportStatus(agentId, applied, dns, browser,
            error?.Length > 300 ? error[..300] : error);

        // The policy is built for this agent id from the current database contents and returned
        // as-is in the 200 response.
        var policy = await _policy.GetPolicyAsync(_db, agentId);
        return Ok(policy);
    }

    // --- Yönetim arayüzü --------------------------------------------------

    [HttpGet("rules")]
    public async Task<IActionResult> GetRules()
    {
        // The stopwatch spans the permission check and the queries, so LogIfSlow can split elapsed
        // time into permission time and database time.
        var sw = Stopwatch.StartNew();
        if (!await HasPerm("webfilter.view"))
            return Forbid();
        // Milliseconds spent on the permission check alone, used later to separate it from the
        // database part of the timing.
        var tPerm = sw.ElapsedMilliseconds;

        var rules = await _db.WebFilterRules.AsNoTracking()
            .OrderBy(r => r.Name).ToListAsync();
        // Maps each agent id to the set of group ids it belongs to; it is used below to estimate
        // how many agents each rule reaches.
        var agentGroups = await WebFilterPolicyService.GetAgentGroupMapAsync(_db);
        // Total agent count, needed for ApplyToAll rules, whose reach is every agent minus those
        // in excluded groups.
        var agentCount = await _db.Agents.AsNoTracking().CountAsync();

        // Tesis kapsamıyla sınırlı yöneticiler için görünüm: yalnızca kendi tesislerine veya
        // sınırsız kuralları görür. Sınırsız görenler (null) her şeyi görür.
        var kendiTesisler = await Kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // A null facility list means the caller is unrestricted and sees every rule. Otherwise
        // only rules with no facility, or with a facility in the caller's list, stay visible.
        if (kendiTesisler != null)
        {
            rules = rules
                .Where(r => !r.FacilityId.HasValue || kendiTesisler.Contains(r.FacilityId.Value))
                .ToList();
        }

        // All facility names are loaded into one dictionary, so the name lookup per rule below
        // needs no extra query.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        // Cumulative elapsed time after all queries; subtracting tPerm gives the database share
        // reported to LogIfSlow.
        var tDb = sw.ElapsedMilliseconds;
        var result = rules.Select(r =>
        {
            // Stored comma-separated ids are parsed back into sets, so membership tests and Remove
            // work on them.
            var targets = WebFilterPolicyService.ParseIds(r.TargetGroupIds);
            var excludes = WebFilterPolicyService.ParseIds(r.ExcludeGroupIds);
            // Counts agents whose groups overlap the rule's excluded groups; any overlap counts,
            // even if the agent is also in a target group.
            var excludedCount = agentGroups.Count(kv => kv.Value.Overlaps(excludes));
            // Example: 10 agents, 3 of them in an excluded group. An ApplyToAll rule then reports
            // 7. Math.Max keeps the figure from going below zero. A targeted rule counts agents
            // that share a group with the targets and none with the excludes.
            var agents = r.ApplyToAll
                ? Math.Max(0, agentCount - excludedCount)
                : agentGroups.Count(kv => kv.Value.Overlaps(targets) && !kv.Value.Overlaps(excludes));
            // TesisAdi is empty for rules without a facility and "?" when the facility id no
            // longer has a matching name.
            return new
            {
                r.Id, r.Name, r.IsEnabled, r.Action, r.Patterns,
                r.ApplyToAll,
                TargetGroupIds = targets,
                ExcludeGroupIds = excludes,
                r.CreatedBy, r.UpdatedAt, r.FacilityId,
                TesisAdi = r.FacilityId.HasValue
                    ? tesisAdlari.GetValueOrDefault(r.FacilityId.Value, "?") : "",
                AffectedAgents = agents,
            };
        }).ToList();
        // Reports permission time and database time separately; the warning fires only when the
        // whole request took over 300 ms.
        LogIfSlow("rules", sw, $"yetki={tPerm}ms db={tDb - tPerm}ms");
        return Ok(result);
    }

    /// <summary>
    /// Logs a warning only for slow requests. Example: 420 ms total with detail "yetki=40ms
    /// db=350ms" is logged, while 300 ms exactly is not.
    /// </summary>
    private void LogIfSlow(string endpoint, Stopwatch sw, string detail)
    {
        if (sw.ElapsedMilliseconds <= 300) return;
        _logger.LogWarning("[WEBFILTER] Yavaş istek api/WebFilter/{Endpoint}: {Ms}ms ({Detail})",
            endpoint, sw.ElapsedMilliseconds, detail);
    }

    [HttpGet("groups")]
    public async Task<IActionResult> GetGroups()
    {
        // Same timing scheme as GetRules: permission time first, then the total time for the
        // slow-request check.
        var sw = Stopwatch.StartNew();
        if (!await HasPerm("webfilter.view"))
            return Forbid();
        var tPerm = sw.ElapsedMilliseconds;

        // Groups and all memberships are loaded in two queries and joined in memory below, instead
        // of running one query per group.
        var groups = await _db.WebFilterGroups.AsNoTracking().OrderBy(g => g.Name).ToListAsync();
        var members = await _db.WebFilterGroupMembers.AsNoTracking().ToListAsync();

        // Tesis kapsamı: yönetici yalnızca kendi ajanlarını görüp/atayabilir
        var izinli = await IzinliAjanlarAsync();
        // For scoped callers, members outside their allowed agents are dropped, so AgentCount and
        // Members reflect only the agents they may see.
        if (izinli != null)
            members = members.Where(m => izinli.Contains(m.AgentId)).ToList();

        // Only the agents that still appear as members are looked up, to add machine name and IP
        // address.
        var memberIds = members.Select(m => m.AgentId).Distinct().ToList();
        var agentInfo = await _db.Agents.AsNoTracking()
            .Where(a => memberIds.Contains(a.AgentId))
            .Select(a => new { a.AgentId, a.MachineName, a.IpAddress })
            .ToListAsync();
        // Grouped case-insensitively so ids differing only in case resolve to one entry; the first
        // record of each id wins.
        var agentMap = agentInfo
            .GroupBy(a => a.AgentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        LogIfSlow("groups", sw, $"yetki={tPerm}ms toplam üye={members.Count}");

        var result = groups.Select(g =>
        {
            // Filters the in-memory member list for each group; cost grows with groups times
            // members.
            var groupMembers = members.Where(m => m.GroupId == g.Id).ToList();
            return new
            {
                g.Id, g.Name, g.Color, g.Description, g.CreatedBy,
                AgentCount = groupMembers.Count,
                Members = groupMembers
                    .Select(m =>
                    {
                        // A member with no matching agent record shows its AgentId as the machine
                        // name and an empty IP address.
                        var info = agentMap.GetValueOrDefault(m.AgentId);
                        // Online is true when the session manager returns a connection id for the
                        // agent at the moment of the request.
                        return new MemberDto(
                            m.AgentId,
                            info?.MachineName ?? m.AgentId,
                            info?.IpAddress ?? "",
                            _sessions.GetConnectionId(m.AgentId) != null);
                    })
                    .OrderBy(m => m.MachineName, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
        }).ToList();

        return Ok(result);
    }

    /// <summary>Grup üyeleri için anlık çevrimiçi/çevrimdışı durumu ve bilgisayar adı.</summary>
    public sealed record MemberDto(string AgentId, string MachineName, string IpAddress, bool Online);

    /// <summary>Ajan araması (bilgisayar adı veya IP adresi ile).</summary>
    [HttpGet("agents/search")]
    public async Task<IActionResult> SearchAgents([FromQuery] string q)
    {
        // Either the view or the manage permission is enough; the second check runs only if the
        // first fails.
        if (!await HasPerm("webfilter.view") && !await HasPerm("webfilter.manage"))
            return Forbid();

        // Scoped callers see only agents whose FacilityId is in their list; agents with no
        // facility are hidden from them. A null list lifts this filter.
        var tesisler = await Kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Matches the query text as a substring of the machine name or the IP address. The filter
        // is part of the database query, so matching follows the database's string comparison.
        var sorgu = _db.Agents.AsNoTracking()
            .Where(a => (tesisler == null || (a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)))
                        && (a.MachineName.Contains(q) || a.IpAddress.Contains(q)))
            .Select(a => new { a.AgentId, a.MachineName, a.IpAddress });

        // At most 30 matches are returned; the online flag is added per result from the live
        // session list.
        var sonuc = await sorgu.Take(30).ToListAsync();
        return Ok(sonuc.Select(a => new MemberDto(
            a.AgentId, a.MachineName, a.IpAddress,
            _sessions.GetConnectionId(a.AgentId) != null)));
    }

    /// <summary>AgentId veya bilgisayar adı/IP listesiyle üye ekler. Eşleşmeyenleri geri döndürür.</summary>
    [HttpPost("groups/{id}/members/add")]
    public async Task<IActionResult> AddGroupMembers(int id, [FromBody] AddMembersRequest req)
    {
        // Requires manage permission and an existing group; a missing group id gives 404 before
        // any input is parsed.
        if (!await HasPerm("webfilter.manage"))
            return Forbid();
        if (!await _db.WebFilterGroups.AnyAsync(g => g.Id == id))
            return NotFound();

        // Doğrudan verilen AgentId'ler + ad/IP ile çözümlenenler
        var eklenecekAgentIds = new HashSet<string>(
            req.AgentIds.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Collects name or IP tokens that matched no agent; they go back to the caller as
        // NotFound.
        var eslesmeyen = new List<string>();

        var names = req.Names
            .SelectMany(n => n.Split([',', ';', ' ', '\t', '\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count > 0)
        {
            // One query fetches every agent whose machine name or IP equals any token. The loop
            // below then decides per token, ignoring case, which agents it matched.
            var byName = await _db.Agents.AsNoTracking()
                .Where(a => names.Contains(a.MachineName) || names.Contains(a.IpAddress))
                .Select(a => new { a.AgentId, a.MachineName, a.IpAddress })
                .ToListAsync();
            foreach (var n in names)
            {
                var eslesen = byName.Where(a =>
                    string.Equals(a.MachineName, n, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a.IpAddress, n, StringComparison.OrdinalIgnoreCase)).ToList();
                // A token that matches several agents, such as a shared IP, adds all of them. A
                // token with no match is reported and adds nothing.
                if (eslesen.Count == 0) eslesmeyen.Add(n);
                foreach (var a in eslesen) eklenecekAgentIds.Add(a.AgentId);
            }
        }

        // Tesis kapsamı — başka tesise ait ajan eklenemez
        var izinli = await IzinliAjanlarAsync();
        // Stays empty for unrestricted callers, so OutOfScope in the response is 0 for them.
        var kapsamDisi = new List<string>();
        if (izinli != null)
        {
            // Agents outside the caller's scope are counted first and then removed from the set to
            // add, so they are reported but never inserted.
            kapsamDisi = eklenecekAgentIds.Where(a => !izinli.Contains(a)).ToList();
            eklenecekAgentIds = eklenecekAgentIds.Where(izinli.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // The group's current members are compared ignoring case, so an id differing only in case
        // from an existing member is counted as unchanged.
        var existing = await _db.WebFilterGroupMembers.Where(m => m.GroupId == id)
            .Select(m => m.AgentId).ToListAsync();
        var existingSet = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = eklenecekAgentIds.Where(a => !existingSet.Contains(a)).ToList();
        foreach (var a in added)
        {
            _db.WebFilterGroupMembers.Add(new WebFilterGroupMemberEntity { GroupId = id, AgentId = a });
        }

        // Saves even when nothing was added; the invalidate call, log and response still follow.
        await _db.SaveChangesAsync();
        _policy.Invalidate();
        _logger.LogInformation("[WEBFILTER] Grup #{Id}: {Count} bilgisayar eklendi ({User})",
            id, added.Count, User.Identity?.Name);

        // The audit entry is written only when at least one agent was actually added, listing
        // those agent ids.
        if (added.Count > 0)
            await IslemLog.TopluYazAsync("web-filtresi.gruba-ekle", "Kural", added,
                $"İnternet kuralı grubuna eklendi (grup #{id})", "ok", null, HttpContext.RequestAborted);

        foreach (var a in added)
        {
            // Each newly added agent is notified separately. Errors are swallowed so one failing
            // notification cannot turn the saved change into an error response.
            try { await _policy.NotifyAgentAsync(a); } catch { }
        }

        // Unchanged counts in-scope agents that were already members. NotFound lists the tokens
        // themselves, while OutOfScope gives only a count.
        return Ok(new { Added = added.Count, Unchanged = eklenecekAgentIds.Count - added.Count, NotFound = eslesmeyen, OutOfScope = kapsamDisi.Count });
    }

    /// <summary>Gruptan tek bir ajanı çıkarır.</summary>
    [HttpDelete("groups/{id}/members/{agentId}")]
    public async Task<IActionResult> RemoveGroupMember(int id, string agentId)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        // All rows for this group and agent id are fetched, so duplicates, if any exist, are
        // removed together.
        var kayitlar = await _db.WebFilterGroupMembers
            .Where(m => m.GroupId == id && m.AgentId == agentId).ToListAsync();

        // Tesis kapsamı — başka tesise ait ajan gruptan çıkarılamaz
        var izinli = await IzinliAjanlarAsync();
        // Scoped callers cannot remove agents outside their scope. Those rows are filtered out,
        // and if none remain the result is 404, the same as a missing membership.
        if (izinli != null)
            kayitlar = kayitlar.Where(m => izinli.Contains(m.AgentId)).ToList();
        if (kayitlar.Count == 0)
            return NotFound();

        _db.WebFilterGroupMembers.RemoveRange(kayitlar);
        await _db.SaveChangesAsync();
        _policy.Invalidate();
        _logger.LogInformation("[WEBFILTER] Grup #{Id}: {Agent} çıkarıldı ({User})", id, agentId, User.Identity?.Name);

        // The audit entry is written before the agent is notified. The notify that follows
        // swallows its own errors, and the response is 200 either way.
        await IslemLog.YazAsync("web-filtresi.gruptan-cikar", "Kural", agentId, null,
            $"İnternet kuralı grubundan çıkarıldı (grup #{id})", null, null, "ok", null, null,
            HttpContext.RequestAborted);

        // Çıkarılan ajanın politikasını hemen güncelle
        try { await _policy.NotifyAgentAsync(agentId); } catch { }
        return Ok();
    }

    [HttpPost("groups")]
    public async Task<IActionResult> CreateGroup([FromBody] GroupRequest req)
    {
        // Group creation does not depend on facility scope; any caller with manage permission can
        // create a group.
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Grup adı boş olamaz." });

        // The name is trimmed before the duplicate check and the save, so " Lab " and "Lab"
        // collide.
        var name = req.Name.Trim();
        // Equality here runs in the database query, so whether case is ignored depends on the
        // database collation.
        if (await _db.WebFilterGroups.AnyAsync(g => g.Name == name))
            return BadRequest(new { error = "Bu adda bir grup zaten var." });

        // A blank color falls back to a fixed default, and a null description is stored as an
        // empty string.
        var group = new WebFilterGroupEntity
        {
            Name = name,
            Color = string.IsNullOrWhiteSpace(req.Color) ? "#3b82f6" : req.Color,
            Description = req.Description ?? "",
            CreatedBy = User.Identity?.Name ?? "",
            CreatedAt = DateTime.Now,
        };
        _db.WebFilterGroups.Add(group);
        await _db.SaveChangesAsync();

        // Only the new id is returned. No invalidate or notify happens because an empty group
        // affects no policy.
        return Ok(new { group.Id });
    }

    [HttpPut("groups/{id}")]
    public async Task<IActionResult> UpdateGroup(int id, [FromBody] GroupRequest req)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        // The group is checked for existence before the name is validated, so an unknown id gives
        // 404 even with a blank name.
        var group = await _db.WebFilterGroups.FindAsync(id);
        if (group is null) return NotFound();

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Grup adı boş olamaz." });

        var name = req.Name.Trim();
        // The duplicate check excludes the group itself, so saving a group under its own name is
        // allowed.
        if (await _db.WebFilterGroups.AnyAsync(g => g.Name == name && g.Id != id))
            return BadRequest(new { error = "Bu adda bir grup zaten var." });

        group.Name = name;
        // A blank color keeps the current one, and a null description keeps the current
        // description; an empty string clears it.
        if (!string.IsNullOrWhiteSpace(req.Color)) group.Color = req.Color;
        group.Description = req.Description ?? group.Description;
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("groups/{id}")]
    public async Task<IActionResult> DeleteGroup(int id)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        // Ortak grubu silmek yıkıcı bir eylem: yalnızca sınırsız yetkili silebilir.
        if (await Kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) != null)
            return StatusCode(403, new { error = "Ortak grupları yalnızca sınırsız yetkili bir yönetici silebilir." });

        // Reached only by unrestricted callers, because any non-null facility list was already
        // refused with 403 above.
        var group = await _db.WebFilterGroups.FindAsync(id);
        if (group is null) return NotFound();

        // Every rule is loaded, because group ids sit inside comma-separated text and cannot be
        // filtered by a query.
        var kurallar = await _db.WebFilterRules.ToListAsync();
        foreach (var kural in kurallar)
        {
            var targets = WebFilterPolicyService.ParseIds(kural.TargetGroupIds);
            var excludes = WebFilterPolicyService.ParseIds(kural.ExcludeGroupIds);
            // The single | runs both Remove calls. With || a rule that lists the group as a target
            // would keep it in its excludes. Example: targets "3,7" and excludes "7", deleting
            // group 7, become "3" and "".
            if (targets.Remove(id) | excludes.Remove(id))
            {
                // Only rules that actually referenced the group are rewritten and get a new
                // UpdatedAt.
                kural.TargetGroupIds = string.Join(",", targets);
                kural.ExcludeGroupIds = string.Join(",", excludes);
                kural.UpdatedAt = DateTime.Now;
            }
        }

        // Memberships, the group and the rule edits are all saved by one SaveChangesAsync call
        // below.
        var members = _db.WebFilterGroupMembers.Where(m => m.GroupId == id);
        _db.WebFilterGroupMembers.RemoveRange(members);
        _db.WebFilterGroups.Remove(group);

        await _db.SaveChangesAsync();
        _logger.LogInformation("[WEBFILTER] Grup silindi: {Name} ({User})", group.Name, User.Identity?.Name);
        // Every agent is signalled, because the rules that were edited may reach any of them.
        await NotifyAgentsSafe();
        return Ok();
    }

    [HttpPut("groups/{id}/members")]
    public async Task<IActionResult> SetGroupMembers(int id, [FromBody] List<string> agentIds)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();
        // Replaces the group's membership with the given list instead of adding to it; an unknown
        // group gives 404.
        if (!await _db.WebFilterGroups.AnyAsync(g => g.Id == id))
            return NotFound();

        // Aynı (büyük/küçük harf farklı) AgentId DB PK'sını ihlal eder → önce normalize/distinct
        var wanted = agentIds
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Loaded tracked (no AsNoTracking) because the removed entities are deleted directly from
        // this list.
        var existing = await _db.WebFilterGroupMembers.Where(m => m.GroupId == id).ToListAsync();
        var izinli = await IzinliAjanlarAsync();
        // For scoped callers, both lists are cut to their agents. Members from other facilities
        // are left out of the diff and so are neither removed nor re-added.
        if (izinli != null)
        {
            // Tesis kapsamı — başka tesise ait ajan listeye eklenemez,
            // mevcut listede onlara ait ajanlara da dokunulmaz
            wanted = wanted.Where(izinli.Contains).ToList();
            existing = existing.Where(m => izinli.Contains(m.AgentId)).ToList();
        }
        // Example: existing {A, B}, wanted {b, C}. A is removed, C is added, and B stays, because
        // the comparison ignores case.
        var removed = existing.Where(m => !wanted.Contains(m.AgentId, StringComparer.OrdinalIgnoreCase)).ToList();
        var added = wanted.Where(a => !existing.Any(m =>
            string.Equals(m.AgentId, a, StringComparison.OrdinalIgnoreCase))).ToList();

        // Removals and additions are saved together in one SaveChangesAsync call.
        _db.WebFilterGroupMembers.RemoveRange(removed);
        foreach (var a in added) _db.WebFilterGroupMembers.Add(new WebFilterGroupMemberEntity { GroupId = id, AgentId = a });

        await _db.SaveChangesAsync();
        _policy.Invalidate();
        _logger.LogInformation("[WEBFILTER] Grup #{Id} üyeleri güncellendi: +{Added} -{Removed} ({User})",
            id, added.Count, removed.Count, User.Identity?.Name);

        // An audit entry is written only if the membership actually changed.
        if (added.Count > 0 || removed.Count > 0)
            await IslemLog.YazAsync("web-filtresi.grup-uyeleri", "Kural", null, $"Grup #{id}",
                $"+{added.Count} eklendi, -{removed.Count} çıkarıldı", null, null, "ok", null, null,
                HttpContext.RequestAborted);

        // Both added and removed agents are notified, since each one's policy changes. A failure
        // for one agent is swallowed and does not stop the rest.
        foreach (var a in added.Concat(removed.Select(r => r.AgentId)))
        {
            try { await _policy.NotifyAgentAsync(a); } catch { }
        }
        return Ok(new { Added = added.Count, Removed = removed.Count });
    }

    /// <summary>
    /// Checks patterns without saving anything. Access is governed by the RequirePermission
    /// attribute instead of HasPerm.
    /// </summary>
    [HttpPost("validate")]
    [RequirePermission("webfilter.manage", "webfilter.view")]
    public IActionResult Validate([FromBody] ValidateRequest req)
    {
        // Uses the same splitting as Apply, so this endpoint reports per pattern exactly what a
        // rule save would check.
        var splits = WebFilterPolicyService.SplitPatterns(req.Patterns);
        return Ok(splits.Select(p =>
        {
            // Each entry gives the parse result, its error and, when parsing succeeded, the
            // pattern kind and whether it applies to the DNS layer, the browser layer or both;
            // failures report false and an empty kind.
            var ok = WebFilterPattern.TryParse(p, out var parsed, out var error);
            return new
            {
                pattern = p, valid = ok, error, kind = parsed?.Kind.ToString() ?? "",
                Dns = parsed?.AppliesToDns ?? false,
                Browser = parsed?.AppliesToBrowser ?? false,
            };
        }).ToList());
    }

    /// <summary>
    /// Tesis kapsamlı yöneticinin web filtresi kuralı oluştururken tesisi seçmesi ZORUNLU.
    /// Aksi hâlde ajanlar Bölüm/OU ya da doğrudan bilgisayar adı ile eşleştiğinden,
    /// tesis dışındaki bilgisayarları da etkileyebilirdi. Sınırsız yetkili (null) serbest.
    /// Düzenlemede kuralın MEVCUT tesisi de kontrol edilir (kapsam dışı kural değiştirilemesin diye).
    /// Döndürülen metin null değilse hata mesajıdır.
    /// </summary>
    private async Task<string?> KuralTesisEngeliAsync(int? istenenTesis, int? mevcutTesis = null)
    {
        // Returns null when the action is allowed and an error message when it is blocked; callers
        // send the message back as 403.
        var izinli = await Kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinli == null) return null; // sınırsız → istediğini yazabilir

        // The current facility is checked on edits (mevcutTesis set) and on creates without a
        // facility. A create with a facility goes straight to the checks below.
        if (mevcutTesis.HasValue || !istenenTesis.HasValue)
        {
            // Example: editing a rule in facility 5 with scope {5} passes here. A rule with no
            // facility gives onceki null, so scoped callers cannot edit rules that apply to every
            // facility.
            var onceki = mevcutTesis ?? istenenTesis; // düzenleme: mevcut VEYA istenen tesisi kontrol et
            if (onceki == null)
                return "Tesis seçmeden kural yazamazsınız: tesis seçilmeyen kural bütün tesisleri etkiler.";
            if (!izinli.Contains(onceki.Value))
                return "Bu kural başka bir tesise ait.";
        }
        // For creates and edits alike, the requested facility must be set and inside the caller's
        // scope. Example: scope {5} and request 8 gives the own-facility message.
        if (istenenTesis == null)
            return "Tesis seçmeden kural yazamazsınız: tesis seçilmeyen kural bütün tesisleri etkiler.";
        if (!izinli.Contains(istenenTesis.Value))
            return "Yalnızca kendi tesisiniz için kural yazabilirsiniz.";
        return null;
    }

    [HttpPost("rules")]
    public async Task<IActionResult> CreateRule([FromBody] RuleRequest req)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        // On create there is no current facility, so only the requested one is checked.
        var engel = await KuralTesisEngeliAsync(req.FacilityId);
        if (engel != null)
            return StatusCode(403, new { error = engel });

        // Only the creator and creation time are set here; Apply fills in and validates everything
        // else.
        var entity = new WebFilterRuleEntity
        {
            CreatedBy = User.Identity?.Name ?? "",
            CreatedAt = DateTime.Now,
        };
        // Validation runs before anything is added to the context, so a rejected request writes
        // nothing.
        var error = Apply(entity, req);
        if (error != null) return BadRequest(new { error });

        _db.WebFilterRules.Add(entity);
        await _db.SaveChangesAsync();
        _logger.LogInformation("[WEBFILTER] Kural oluşturuldu: {Name} ({User})", entity.Name, entity.CreatedBy);

        await IslemLog.YazAsync("web-filtresi.kural-ekle", "Kural", null, entity.Name,
            $"{entity.Action} — {entity.Patterns}",
            null, KuralOzeti(entity), "ok", null, null, HttpContext.RequestAborted);

        // Invalidates the policy and signals all agents after the save; a failed signal is logged
        // and the response is still 200.
        await NotifyAgentsSafe();
        return Ok(new { entity.Id });
    }

    [HttpPut("rules/{id}")]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] RuleRequest req)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        var entity = await _db.WebFilterRules.FindAsync(id);
        if (entity is null) return NotFound();

        // Two checks run in order. The first confirms the existing rule belongs to the caller's
        // scope, and the second checks the requested facility. ?? stops at the first error.
        var engel = await KuralTesisEngeliAsync(entity.FacilityId, entity.FacilityId)
            ?? await KuralTesisEngeliAsync(req.FacilityId, entity.FacilityId);
        if (engel != null)
            return StatusCode(403, new { error = engel });

        // The summary before the change is taken before Apply changes the tracked entity, so the
        // audit entry holds the old and new values.
        var oncesi = KuralOzeti(entity);
        // Apply checks all input before changing any field, so a BadRequest leaves the loaded
        // entity as it was; it is not saved in either case.
        var error = Apply(entity, req);
        if (error != null) return BadRequest(new { error });
        entity.UpdatedAt = DateTime.Now;
        await _db.SaveChangesAsync();
        _logger.LogInformation("[WEBFILTER] Kural güncellendi: {Name} ({User})", entity.Name, User.Identity?.Name);

        await IslemLog.YazAsync("web-filtresi.kural-guncelle", "Kural", null, entity.Name,
            "İnternet erişim kuralı güncellendi", oncesi, KuralOzeti(entity), "ok", null, null,
            HttpContext.RequestAborted);

        await NotifyAgentsSafe();
        return Ok();
    }

    [HttpPost("rules/{id}/toggle")]
    public async Task<IActionResult> ToggleRule(int id)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        var entity = await _db.WebFilterRules.FindAsync(id);
        if (entity is null) return NotFound();

        // Toggle and delete check only the rule's current facility, because neither action moves
        // the rule to another facility.
        var engel = await KuralTesisEngeliAsync(entity.FacilityId, entity.FacilityId);
        if (engel != null)
            return StatusCode(403, new { error = engel });

        // Flips IsEnabled; the audit entry records the previous value as the negation of the new
        // one.
        entity.IsEnabled = !entity.IsEnabled;
        entity.UpdatedAt = DateTime.Now;
        await _db.SaveChangesAsync();
        _logger.LogInformation("[WEBFILTER] Kural {State}: {Name} ({User})",
            entity.IsEnabled ? "açıldı" : "kapatıldı", entity.Name, User.Identity?.Name);

        await IslemLog.YazAsync("web-filtresi.kural-ac-kapa", "Kural", null, entity.Name,
            entity.IsEnabled ? "Kural açıldı" : "Kural kapatıldı",
            (!entity.IsEnabled).ToString(), entity.IsEnabled.ToString(), "ok", null, null,
            HttpContext.RequestAborted);

        await NotifyAgentsSafe();
        return Ok(new { entity.IsEnabled });
    }

    [HttpDelete("rules/{id}")]
    public async Task<IActionResult> DeleteRule(int id)
    {
        if (!await HasPerm("webfilter.manage"))
            return Forbid();

        var entity = await _db.WebFilterRules.FindAsync(id);
        if (entity is null) return NotFound();

        // The audit summary is built from the entity after it is removed; its property values are
        // still readable in memory.
        var engel = await KuralTesisEngeliAsync(entity.FacilityId, entity.FacilityId);
        if (engel != null)
            return StatusCode(403, new { error = engel });

        _db.WebFilterRules.Remove(entity);
        await _db.SaveChangesAsync();
        _logger.LogInformation("[WEBFILTER] Kural silindi: {Name} ({User})", entity.Name, User.Identity?.Name);

        await IslemLog.YazAsync("web-filtresi.kural-sil", "Kural", null, entity.Name,
            "İnternet erişim kuralı silindi", KuralOzeti(entity), null, "ok", null, null,
            HttpContext.RequestAborted);

        await NotifyAgentsSafe();
        return Ok();
    }

    /// <summary>İşlem günlüğü için kuralın denetlenebilir özeti.</summary>
    private static string KuralOzeti(WebFilterRuleEntity r)
        => $"Ad={r.Name} Etkin={r.IsEnabled} Eylem={r.Action} Desenler={r.Patterns} " +
           $"HerkeseUygula={r.ApplyToAll} Gruplar={r.TargetGroupIds}";

    /// <summary>Anlık filtre durumu: hangi bilgisayar hangi katmanı uyguladı.</summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetStatus()
    {
        if (!await HasPerm("webfilter.view"))
            return Forbid();

        // The scope lists agent ids here, unlike the facility ids used for rules, and filters both
        // the name map and the status list.
        var izinli = await IzinliAjanlarAsync();
        var agentList = await _db.Agents.AsNoTracking()
            .Select(a => new { a.AgentId, a.MachineName })
            .ToListAsync();
        // The name map groups by AgentId with default, case-sensitive comparison and keeps the
        // first machine name for each id.
        var agents = agentList
            .Where(a => izinli == null || izinli.Contains(a.AgentId))
            .GroupBy(a => a.AgentId)
            .ToDictionary(g => g.Key, g => g.First().MachineName);

        // Only enabled rules are loaded, so the policy rebuilt here follows the same rule set
        // agents are expected to apply.
        var rules = await _db.WebFilterRules.AsNoTracking().Where(r => r.IsEnabled).ToListAsync();
        var agentGroups = await WebFilterPolicyService.GetAgentGroupMapAsync(_db);
        var agentFacilities = await WebFilterPolicyService.GetAgentFacilityMapAsync(_db);

        var list = new List<object>();
        // Goes through the statuses that agents have reported, not the agent table, so agents that
        // never reported do not appear.
        foreach (var st in _policy.GetStatuses())
        {
            if (izinli != null && !izinli.Contains(st.AgentId)) continue;
            // The policy is rebuilt per agent from its groups and facility. An agent with no
            // groups uses an empty set, and one with no facility uses null.
            var policy = WebFilterPolicyService.BuildPolicy(
                rules, agentGroups.GetValueOrDefault(st.AgentId) ?? [], agentFacilities.TryGetValue(st.AgentId, out var f) ? f : null);
            // An empty policy with DNS status empty or "off" and no error is skipped, so idle
            // agents do not fill the list.
            var boş = policy.Block.Count == 0 && policy.Allow.Count == 0;

            // Politika yoksa, DNS katmanı kapalıysa ve hata yoksa listeyi şişirmemek için gösterme
            if (boş && (st.DnsStatus is "" or "off") && st.Error == "") continue;

            // The machine name comes from the agent table, then the live session, then the agent
            // id. UpToDate compares the reported applied version with the rebuilt policy's
            // version.
            list.Add(new
            {
                st.AgentId,
                MachineName = agents.GetValueOrDefault(st.AgentId) ?? _sessions.GetMachineName(st.AgentId) ?? st.AgentId,
                st.DnsStatus,
                st.BrowserStatus,
                st.Error,
                st.ReportedAt,
                UpToDate = st.AppliedVersion == policy.Version,
                BlockCount = policy.Block.Count,
            });
        }
        return Ok(list);
    }

    /// <summary>
    /// Invalidate runs before notifying so that signalled agents are not served the old policy.
    /// Notify errors are logged, not thrown, because the change is already saved.
    /// </summary>
    private async Task NotifyAgentsSafe()
    {
        _policy.Invalidate();
        try { await _policy.NotifyAllAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "[WEBFILTER] Agent'lara yenileme sinyali gönderilemedi"); }
    }

    /// <summary>
    /// Returns an error message or null. All checks come before the first assignment, so on any
    /// error the entity is untouched.
    /// </summary>
    private static string? Apply(WebFilterRuleEntity e, RuleRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return "Kural adı boş olamaz.";
        // Only the exact lowercase strings "block" and "allow" are accepted.
        if (req.Action is not ("block" or "allow"))
            return "Geçersiz eylem.";

        // Patterns are split with the same helper used by Validate and the policy service; an
        // input with no patterns after splitting is rejected.
        var patterns = WebFilterPolicyService.SplitPatterns(req.Patterns).ToList();
        if (patterns.Count == 0)
            return "En az bir adres girin.";

        // Every pattern is parsed, but the message lists at most the first five invalid ones, each
        // with its parse error.
        var invalid = patterns.Select(p => new
        {
            Pattern = p,
            Ok = WebFilterPattern.TryParse(p, out _, out var err),
            Error = err
        }).Where(x => !x.Ok).ToList();
        if (invalid.Count > 0)
            return "Geçersiz adres: " + string.Join("; ", invalid.Take(5).Select(x => $"{x.Pattern} ({x.Error})"));

        // Group ids of zero or below are dropped and duplicates removed. A targeted rule needs at
        // least one target left; ApplyToAll rules need none.
        var targets = req.TargetGroupIds.Where(i => i > 0).Distinct().ToList();
        var excludes = req.ExcludeGroupIds.Where(i => i > 0).Distinct().ToList();
        if (!req.ApplyToAll && targets.Count == 0)
            return "Hedef grup seçin veya 'Tüm bilgisayarlar'ı işaretleyin.";

        // The name is stored trimmed and the patterns are stored joined by newlines, in the same
        // form that SplitPatterns splits.
        e.Name = req.Name.Trim();
        e.Action = req.Action;
        e.IsEnabled = req.IsEnabled;
        e.Patterns = string.Join("\n", patterns);
        e.ApplyToAll = req.ApplyToAll;
        e.FacilityId = req.FacilityId;
        // ApplyToAll clears the stored targets, while excludes are kept in both modes because they
        // also reduce an ApplyToAll rule's reach.
        e.TargetGroupIds = req.ApplyToAll ? "" : string.Join(",", targets);
        e.ExcludeGroupIds = string.Join(",", excludes);
        return null;
    }

    /// <summary>Oturumdaki kullanıcının yetkisini null-safe kontrol eder.</summary>
    private async Task<bool> HasPerm(string permission)
    {
        // A request without a user name always fails the permission check without calling
        // PermissionService.
        var username = User.Identity?.Name;
        return username != null && await _permissions.HasPermissionAsync(username, permission);
    }

    /// <summary>
    /// Request body for creating and updating rules. Without values it means an enabled "block"
    /// rule with no patterns and no targets, which Apply rejects.
    /// </summary>
    public sealed class RuleRequest
    {
        public string Name { get; set; } = "";
        public string Action { get; set; } = "block";
        public bool IsEnabled { get; set; } = true;
        public string Patterns { get; set; } = "";
        public bool ApplyToAll { get; set; }
        public List<int> TargetGroupIds { get; set; } = [];
        public List<int> ExcludeGroupIds { get; set; } = [];
        /// <summary>Kuralın ait olduğu tesis (null = tüm tesisler).</summary>
        public int? FacilityId { get; set; }
    }

    /// <summary>Eklenecek ajanlar: AgentId listesi ve/veya bilgisayar adı/IP listesi.</summary>
    public sealed class AddMembersRequest
    {
        /// <summary>
        /// Either list may be empty. Names entries may each hold several tokens, split as in
        /// AddGroupMembers.
        /// </summary>
        public List<string> AgentIds { get; set; } = [];
        public List<string> Names { get; set; } = [];
    }

    /// <summary>
    /// A null Color or Description means keep the current value on update and use the default on
    /// create.
    /// </summary>
    public sealed class GroupRequest
    {
        public string Name { get; set; } = "";
        public string? Color { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Raw pattern text, split in the same way as a rule's patterns before each part is checked.
    /// </summary>
    public sealed class ValidateRequest
    {
        public string Patterns { get; set; } = "";
    }
}
