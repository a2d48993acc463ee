/*
 * Serves an authenticated HTTP API for alert rules and alert logs. Rule writes pass a permission
 * check, then the KomutEngeliAsync gate, then save and invalidate the AlertCheckService rule
 * cache, so new rules take effect without waiting. Log reads, counts and deletes are narrowed to
 * the facility list that KapsamServisi returns for the current user. A null list from
 * KapsamServisi means the user is unscoped, and no facility filter is applied.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class AlertController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly PermissionService _permissions;
    private readonly KapsamServisi _kapsam;
    /// <summary>
    /// Alert checking service whose cached rule set is invalidated after every successful rule
    /// create, update or delete.
    /// </summary>
    private readonly AlertCheckService _alarm;

    public AlertController(MerkezKontrolDbContext db, PermissionService permissions, KapsamServisi kapsam, AlertCheckService alarm)
    {
        _db = db;
        _permissions = permissions;
        _kapsam = kapsam;
        _alarm = alarm;
    }

    // Kural ekleme/duzenleme/silmeden sonra kurallari anlik tazeler (her denetimi beklemez).
    private void KurallariTazele() { _alarm.InvalidateCache(); }

    // Makinede komut çalıştıran bir kuralı yönetebilmek (oluşturma/düzenleme/silme) komut çalıştırmakla
    // eş anlamlıdır — bu yüzden yalnızca güvenilen (merkez) kullanıcılara izinlidir.
    private async Task<string?> KomutEngeliAsync(string? istenenTur, AlertRuleEntity? mevcut)
    {
        // ActionType hiç gönderilmezse değişmeyen kurala karşı denetle
        var tur = istenenTur ?? mevcut?.ActionType;
        // A rule counts as a command rule if either the requested or the stored type is "command",
        // case-insensitively. So changing a stored "command" rule to "log" is still gated, and so
        // is changing a "log" rule to "command".
        bool komutKurali = string.Equals(tur, "command", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mevcut?.ActionType, "command", StringComparison.OrdinalIgnoreCase);
        if (!komutKurali) return null;

        var kullanici = User.Identity?.Name;
        // A non-null facility list marks a scoped user, who is refused here whatever permissions
        // they hold. Only unscoped users go on to the agents.command check.
        if (await _kapsam.IzinliTesislerAsync(kullanici, HttpContext.RequestAborted) is not null)
            return "Makinede komut calistiran alarm kurallari yalnizca merkez (kapsami sinirsiz) kullanicilar tarafindan duzenlenebilir.";
        // A missing user name is checked as an empty string.
        if (!await _permissions.HasPermissionAsync(kullanici ?? "", "agents.command"))
            return "Bu kural makinede komut calistiriyor; bunun icin 'agents.command' yetkisi gerekir.";
        return null;
    }

    [HttpGet("rules")]
    public async Task<IActionResult> GetRules()
    {
        // Holding either of the two permissions is enough.
        if (!await HasAnyPerm("alerts.view", "settings.view")) return Forbid();
        var rules = await _db.AlertRules.OrderBy(r => r.Name).ToListAsync();
        return Ok(rules);
    }

    [HttpPost("rules")]
    public async Task<IActionResult> CreateRule([FromBody] AlertRuleRequest req)
    {
        if (!await HasAnyPerm("alerts.manage", "settings.manage")) return Forbid();

        // A new rule has no stored type, so only the requested type matters. A null type is later
        // stored as "log" and is not gated.
        if (await KomutEngeliAsync(req.ActionType, null) is { } onyar)
            return BadRequest(new { error = onyar });

        // Null strings are stored as empty strings, and a missing action type defaults to "log".
        var rule = new AlertRuleEntity
        {
            Name = req.Name ?? "",
            Metric = req.Metric ?? "",
            Threshold = req.Threshold,
            IsEnabled = req.IsEnabled,
            NotifyEmail = req.NotifyEmail,
            ActionType = req.ActionType ?? "log",
            ActionCommand = req.ActionCommand ?? ""
        };
        _db.AlertRules.Add(rule);
        await _db.SaveChangesAsync();
        KurallariTazele();
        return Ok(rule);
    }

    [HttpPut("rules/{id}")]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] AlertRuleRequest req)
    {
        if (!await HasAnyPerm("alerts.manage", "settings.manage")) return Forbid();
        var rule = await _db.AlertRules.FindAsync(id);
        if (rule == null) return NotFound();

        if (await KomutEngeliAsync(req.ActionType, rule) is { } onyar)
            return BadRequest(new { error = onyar });

        if (req.Name != null) rule.Name = req.Name;
        if (req.Metric != null) rule.Metric = req.Metric;
        // Non-nullable fields are always overwritten. An omitted Threshold, IsEnabled or
        // NotifyEmail therefore takes the request defaults of 90, true and true. Strings change
        // only when they are sent.
        rule.Threshold = req.Threshold;
        rule.IsEnabled = req.IsEnabled;
        rule.NotifyEmail = req.NotifyEmail;
        if (req.ActionType != null) rule.ActionType = req.ActionType;
        if (req.ActionCommand != null) rule.ActionCommand = req.ActionCommand;

        await _db.SaveChangesAsync();
        KurallariTazele();
        return Ok();
    }

    [HttpDelete("rules/{id}")]
    public async Task<IActionResult> DeleteRule(int id)
    {
        if (!await HasAnyPerm("alerts.manage", "settings.manage")) return Forbid();
        var rule = await _db.AlertRules.FindAsync(id);
        if (rule == null) return NotFound();

        // Deletion is judged on the stored ActionType alone.
        if (await KomutEngeliAsync(null, rule) is { } onyar)
            return BadRequest(new { error = onyar });

        _db.AlertRules.Remove(rule);
        await _db.SaveChangesAsync();
        KurallariTazele();
        return Ok();
    }

    [HttpGet("son24")]
    public async Task<IActionResult> Son24([FromServices] KapsamServisi kapsam)
    {
        var izinli = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // The window is the last 24 hours, measured from the current UTC time against CreatedAt.
        var baslangic = DateTime.UtcNow.AddHours(-24);
        IQueryable<AlertLogEntity> q = _db.AlertLogs.Where(a => a.CreatedAt >= baslangic);

        // Kapsam yalnızca merkezi olmayan kullanıcıya uygulanır; merkez (kapsamsız) izinli=null ⇒ sınırsız.
        if (izinli is not null)
            q = q.Where(a => _db.Agents.Any(x => x.AgentId == a.AgentId && x.FacilityId != null && izinli!.Contains(x.FacilityId.Value)));

        // Returns only the number of matching log rows, not the rows themselves.
        return Ok(new { count = await q.CountAsync() });
    }

    [HttpGet("logs")]
    public async Task<IActionResult> GetLogs([FromQuery] int page = 1, [FromQuery] int pageSize = 20, [FromQuery] string? search = null, [FromQuery] string? metric = null, [FromQuery] string? agentId = null, [FromServices] KapsamServisi? kapsam = null)
    {
        if (!await HasAnyPerm("alerts.view", "settings.view")) return Forbid();

        // An out-of-range pageSize is reset to 20 rather than clamped. For example, 1000 becomes
        // 20 and 0 becomes 20.
        if (pageSize is < 1 or > 500) pageSize = 20;
        if (page < 1) page = 1;

        // If KapsamServisi is not resolved, izinli stays null and no facility filter is added.
        var izinli = kapsam is not null ? await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) : null;
        IQueryable<AlertLogEntity> q = _db.AlertLogs.AsQueryable();

        if (agentId is not null)
            q = q.Where(l => l.AgentId == agentId);
        if (izinli is not null)
            q = q.Where(l => _db.Agents.Any(a => a.AgentId == l.AgentId && a.FacilityId != null && izinli.Contains(a.FacilityId.Value)));
        // Newest entries come first. The ordering is applied before paging so that Skip and Take
        // cut a stable, newest-first sequence.
        q = q.OrderByDescending(l => l.CreatedAt);
        IQueryable<AlertLogEntity> filtreli = q;

        // "critical" and "warning" match Metric exactly, and "action" applies a LIKE pattern to
        // Message. Any other value matches the exact metric or that metric followed by a colon.
        // For example, "cpu" matches "cpu" and "cpu:core1" but not "cpux".
        if (!string.IsNullOrEmpty(metric))
            filtreli = metric is "critical" or "warning"
                ? filtreli.Where(l => l.Metric == metric)
                : metric == "action"
                    ? filtreli.Where(l => EF.Functions.Like(l.Message, "[Komut:%"))
                    : filtreli.Where(l => l.Metric == metric || l.Metric.StartsWith(metric + ":"));

        if (!string.IsNullOrEmpty(search))
            filtreli = filtreli.Where(l => l.Message.Contains(search) || l.MachineName.Contains(search));

        // The total is counted before paging. With page 3 and pageSize 20, the query skips 40 rows
        // and returns up to 20.
        var toplam = await filtreli.CountAsync();
        var logs = await filtreli.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

        return Ok(new { Items = logs, TotalCount = toplam, Page = page, PageSize = pageSize });
    }

    [HttpDelete("logs")]
    public async Task<IActionResult> ClearLogs([FromServices] KapsamServisi kapsam)
    {
        if (!await HasAnyPerm("alerts.manage", "settings.manage")) return Forbid();

        // Yalnızca tesisi izinli makinelerin kayıtları silinir; toplu silme salt kapsamsız kullanıcıya.
        var izinli = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // An unscoped user deletes every log row in one statement, and the deleted row count is
        // returned.
        if (izinli is null)
            return Ok(new { count = await _db.AlertLogs.ExecuteDeleteAsync() });

        // A scoped user deletes only rows whose agent belongs to an allowed facility, using the
        // same predicate as the reads.
        var silinen = await _db.AlertLogs
            .Where(l => _db.Agents.Any(a => a.AgentId == l.AgentId && a.FacilityId != null && izinli.Contains(a.FacilityId.Value)))
            .ExecuteDeleteAsync();
        return Ok(new { count = silinen });
    }

    /// <summary>
    /// Returns false when there is no user name. Otherwise it checks the permissions in order and
    /// stops at the first one granted.
    /// </summary>
    private async Task<bool> HasAnyPerm(params string[] permissions)
    {
        var username = User.Identity?.Name;
        if (username == null) return false;
        foreach (var perm in permissions)
        {
            if (await _permissions.HasPermissionAsync(username, perm)) return true;
        }
        return false;
    }
}

/// <summary>
/// Request body for creating and updating rules. Defaults apply to the value fields when they are
/// omitted from the JSON.
/// </summary>
public sealed class AlertRuleRequest
{
    public string? Name { get; set; }
    public string? Metric { get; set; }
    public int Threshold { get; set; } = 90;
    public bool IsEnabled { get; set; } = true;
    public bool NotifyEmail { get; set; } = true;
    public string? ActionType { get; set; }
    public string? ActionCommand { get; set; }
}
