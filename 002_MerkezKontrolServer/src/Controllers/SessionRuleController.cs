/*
 * Serves a web API, open only to signed-in users, for managing per-target session limit rules,
 * listing live user sessions across connected agents, looking up cached directory details for a
 * user and forcing a logoff. Each action first checks a named permission through HasPerm and
 * returns Forbid when it is missing. Rule and log data go through a fresh database context created
 * per request from the factory. Live session data comes from AgentSessionManager and is narrowed
 * by KapsamServisi to the agents the caller may see. Dropping a session writes a session log and
 * an audit entry, then sends a SystemCommand to the agent over the SignalR hub if it is connected.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public sealed class SessionRuleController : ControllerBase
{
    /// <summary>
    /// The factory yields a new context per action, disposed by `await using` when the action
    /// returns.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly PermissionService _permissions;
    private readonly IHubContext<MeshBridgeHub> _hubContext;
    /// <summary>
    /// Narrows agent lists to the caller's scope; both active-sessions and drop-session pass
    /// through it.
    /// </summary>
    private readonly KapsamServisi _kapsam;

    public SessionRuleController(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        AgentSessionManager sessions,
        PermissionService permissions,
        IHubContext<MeshBridgeHub> hubContext,
        KapsamServisi kapsam)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _permissions = permissions;
        _hubContext = hubContext;
        _kapsam = kapsam;
    }

    // ── Session Rules ────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> GetRules()
    {
        if (!await HasPerm("sessions.rules.view")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Read-only listing, so change tracking is skipped; ordering is by rule type, then target
        // name.
        var rules = await db.SessionRules.AsNoTracking()
            .OrderBy(r => r.RuleType).ThenBy(r => r.TargetName)
            .ToListAsync();
        return Ok(rules);
    }

    [HttpPost]
    public async Task<IActionResult> CreateRule([FromBody] SessionRuleDto dto)
    {
        if (!await HasPerm("sessions.rules.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Aynı tip+hedef zaten varsa reddet
        var mevcut = await db.SessionRules.AnyAsync(r => r.RuleType == dto.RuleType && r.TargetName == dto.TargetName);
        if (mevcut) return BadRequest("Bu kural zaten mevcut.");

        // New rules always start active whatever dto.IsActive says; CreatedBy falls back to an
        // empty string when the identity has no name.
        var entity = new SessionRuleEntity
        {
            RuleType = dto.RuleType, // user, department, ou, group, global
            TargetName = dto.TargetName,
            MaxSessions = dto.MaxSessions,
            Description = dto.Description ?? "",
            IsActive = true,
            CreatedBy = User.Identity?.Name ?? ""
        };
        db.SessionRules.Add(entity);
        await db.SaveChangesAsync();
        return Ok(entity);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] SessionRuleDto dto)
    {
        if (!await HasPerm("sessions.rules.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Lookup by primary key; an unknown id returns 404.
        var rule = await db.SessionRules.FindAsync(id);
        if (rule == null) return NotFound();

        // Only limit, description and active flag change; RuleType and TargetName stay as created,
        // so no duplicate check is needed here.
        rule.MaxSessions = dto.MaxSessions;
        rule.Description = dto.Description ?? "";
        rule.IsActive = dto.IsActive;
        await db.SaveChangesAsync();
        return Ok(rule);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteRule(int id)
    {
        if (!await HasPerm("sessions.rules.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rule = await db.SessionRules.FindAsync(id);
        if (rule == null) return NotFound();
        // Hard delete: the row is removed, not deactivated.
        db.SessionRules.Remove(rule);
        await db.SaveChangesAsync();
        return Ok();
    }

    // ── Kullanıcı AD Detay ──────────────────────────────────

    [HttpGet("user-detail/{username}")]
    public async Task<IActionResult> GetUserDetail(string username)
    {
        // Either permission is enough, so screens holding only the auto-shutdown view can still
        // read user details.
        if (!await HasPerm("sessions.view") && !await HasPerm("autoshutdown.view")) return Forbid();
        var uname = username.Contains('\\') ? username.Split('\\').Last() : username;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entry = await db.Set<AdUserCacheEntity>().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Username == uname);

        // A missing cache entry still answers 200, with found=false, rather than 404.
        if (entry == null)
            return Ok(new { username = uname, found = false });

        return Ok(new
        {
            found = true,
            username = entry.Username,
            displayName = entry.DisplayName,
            department = entry.Department,
            title = entry.Title,
            email = entry.Email,
            lastLogon = entry.LastLogon,
            passwordLastSet = entry.PasswordLastSet,
            isEnabled = entry.IsEnabled,
            distinguishedName = entry.DistinguishedName,
        });
    }

    // ── Aktif Oturumlar (tüm agent'lar) ─────────────────────

    [HttpGet("active-sessions")]
    public async Task<IActionResult> GetActiveSessions()
    {
        if (!await HasPerm("sessions.view")) return Forbid();

        // Offline agents are excluded before the scope filter, which keys on AgentId and honours
        // request cancellation.
        var tum = _sessions.GetAll().Where(a => a.Status != AgentStatus.Offline).ToList();
        // Kapsam filtresi
        tum = await _kapsam.SuzAsync(User.Identity?.Name, tum, a => a.AgentId, HttpContext.RequestAborted);

        var sessions = new List<ActiveSessionRow>();
        foreach (var agent in tum)
        {
            // Agents that report a session list yield one row per qualifying session; otherwise a
            // single row is built from ActiveUser, if that is a real user.
            if (agent.Sessions?.Count > 0)
            {
                // Tüm oturumlar (active + disconnected)
                foreach (var s in agent.Sessions.Where(s => KullaniciOturumu(s.Username)))
                {
                    sessions.Add(new ActiveSessionRow
                    {
                        AgentId = agent.AgentId,
                        MachineName = agent.MachineName,
                        IpAddress = agent.IpAddress,
                        Username = KisaAd(s.Username),
                        Hesap = OturumHesabi.Kimlik(s.Username, agent.MachineName),
                        YerelHesap = OturumHesabi.YerelMi(s.Username, agent.MachineName),
                        SessionId = s.SessionId,
                        SessionState = s.State,
                        LastSeen = agent.LastSeen,
                        IsOnline = true,
                    });
                }
            }
            else if (KullaniciOturumu(agent.ActiveUser))
            {
                // Fallback rows have no session to target, so SessionId is -1 and the state is
                // empty; DropSession then falls back to logoff by username.
                sessions.Add(new ActiveSessionRow
                {
                    AgentId = agent.AgentId,
                    MachineName = agent.MachineName,
                    IpAddress = agent.IpAddress,
                    Username = KisaAd(agent.ActiveUser),
                    Hesap = OturumHesabi.Kimlik(agent.ActiveUser, agent.MachineName),
                    YerelHesap = OturumHesabi.YerelMi(agent.ActiveUser, agent.MachineName),
                    SessionId = -1,
                    SessionState = "",
                    LastSeen = agent.LastSeen,
                    IsOnline = true,
                });
            }
        }

        // Sorted by the shortened username, then machine, so one user's sessions on several
        // machines sit together.
        return Ok(sessions.OrderBy(s => s.Username).ThenBy(s => s.MachineName).ToList());
    }

    // Session bazlı logoff (manuel düşürme)
    [HttpPost("drop-session")]
    public async Task<IActionResult> DropSession([FromBody] DropSessionDto dto)
    {
        if (!await HasPerm("sessions.drop")) return Forbid();

        // Kapsam filtresi
        var kapsamda = await _kapsam.SuzAsync(User.Identity?.Name, new List<string> { dto.AgentId ?? "" }, a => a, HttpContext.RequestAborted);
        if (!kapsamda.Any()) return Forbid();

        // SessionLog'a düşürme kaydı ekle
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The log row is saved before any command is sent, so the drop is recorded even when the
        // agent turns out to be offline.
        db.SessionLogs.Add(new SessionLogEntity
        {
            AgentId = dto.AgentId, MachineName = dto.MachineName ?? "",
            Username = dto.Username ?? "", EventType = "ManualLogout",
            CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync();

        // İşlem kaydı (audit)
        await HttpContext.RequestServices.GetRequiredService<IslemLogServisi>().YazAsync(
            "oturum.dusur", "Oturum",
            dto.AgentId, dto.MachineName,
            "Oturum düşürüldü: " + dto.Username + (dto.SessionId.HasValue && dto.SessionId.Value > 0 ? $" (oturum {dto.SessionId})" : ""),
            null, null, "ok", null, null, HttpContext.RequestAborted);

        // Agent'a logoff komutu gönder
        var connId = _sessions.GetConnectionId(dto.AgentId);
        if (connId is not null)
        {
            // Session ID varsa: logoff sessionId (spesifik oturum kapat)
            // Session ID yoksa: logoff username (eski davranış, fallback)
            var logoffCmd = dto.SessionId.HasValue && dto.SessionId.Value > 0
                ? $"logoffsid:{dto.SessionId}"
                : !string.IsNullOrWhiteSpace(dto.Username)
                    ? $"logoff:{dto.Username}"
                    : "logoff";

            await _hubContext.Clients.Client(connId).SendAsync("SystemCommand", logoffCmd);
            return Ok(new { success = true, message = "Logoff komutu gonderildi." });
        }

        // The offline case still returns 200; callers must read `success` to tell it apart.
        return Ok(new { success = false, message = "Agent cevrimdisi. Oturum DB'den dusuruldu." });
    }

    // Helpers
    private async Task<bool> HasPerm(string permission)
    {
        // An identity without a name is refused without calling the permission service.
        var user = User.Identity?.Name;
        return user is not null && await _permissions.HasPermissionAsync(user, permission);
    }
    /// <summary>
    /// Same split as in GetUserDetail: "A\B\c" yields "c", and a name without a backslash is
    /// returned unchanged.
    /// </summary>
    internal static string KisaAd(string u) => u.Contains('\\') ? u.Split('\\').Last() : u;

    // Oturum kuralına/sayımına dahil edilecek kullanıcı mı?
    // SYSTEM + "-" + boş atılır.
    internal static bool KullaniciOturumu(string user)
    {
        if (string.IsNullOrWhiteSpace(user) || user == "-") return false;
        // The comparison ignores case, so "system" and "System" are excluded as well.
        return !user.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);
    }
}

// DTO
public sealed class SessionRuleDto
{
    /// <summary>
    /// These defaults apply when the request body omits the field.
    /// </summary>
    public string RuleType { get; set; } = "user";    // user, department, ou, group, global
    public string TargetName { get; set; } = "";
    public int MaxSessions { get; set; } = 1;
    public string? Description { get; set; }
    /// <summary>
    /// Read only by UpdateRule; CreateRule always stores new rules as active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public sealed class DropSessionDto
{
    public string AgentId { get; set; } = "";
    public string? MachineName { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Values of zero or below are treated like null and lead to logoff by username.
    /// </summary>
    public int? SessionId { get; set; }
}

public sealed class ActiveSessionRow
{
    public string AgentId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Username { get; set; } = "";
    // Makineye göre çözülmüş insan kimliği (makine etiketi yok)
    public string Hesap { get; set; } = "";
    // Oturum bu makineye ait yerel hesapta mı? (etiket yerine renk için)
    public bool YerelHesap { get; set; }
    /// <summary>
    /// -1 marks a row built from the agent's ActiveUser rather than from its session list.
    /// </summary>
    public int SessionId { get; set; }
    public string SessionState { get; set; } = "";
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>
    /// Always true for rows built by GetActiveSessions, since offline agents are filtered out
    /// first.
    /// </summary>
    public bool IsOnline { get; set; }
}
