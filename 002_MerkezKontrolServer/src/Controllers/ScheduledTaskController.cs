/*
 * Exposes HTTP endpoints to list, create, enable or disable and delete scheduled command tasks,
 * and to read their run logs. Each request opens its own database context from the injected
 * factory. Target checks pass a task's comma-separated target string to GorevHedefEngeliAsync,
 * which compares plain agent names and "tesis:<id>" entries with the caller's allowed agents and
 * facilities from KapsamServisi. Endpoints that change data need "tasks.manage" as well as the
 * class-wide "tasks.view", and write an audit entry through IslemLogServisi after a successful
 * save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Zamanlanmış görev — değişiklikler işlem günlüğünde (Fehler 12).</summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[Security.RequirePermission("tasks.view")]
public sealed class ScheduledTaskController(IDbContextFactory<MerkezKontrolDbContext> dbFactory) : ControllerBase
{
    /// <summary>Fehler 12: zamanlanmış görev hedefleri kullanıcının ajan/tesis
    /// kapsamına girmeli — yalnızca kendi tesisini yönetebilen biri, görev
    /// oluşturma veya açıp kapatma üzerinden başka tesisteki (veya bir PC'deki)
    /// bilgisayarlara yetkisiz komut zamanlayamaz. Kısıtlama yoksa (null) hata
    /// yok sayılır; hedef listesi boşsa izin verilmez (her şeyi hedef gösterir).</summary>
    private async Task<string?> GorevHedefEngeliAsync(Services.KapsamServisi kapsam, string hedefler)
    {
        // A null allowed-agent list means the caller is unrestricted, so every target passes
        // without any further lookup.
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinli is null) return null; // tam yetkili oturum — kısıtlama yok

        // A null facility list is treated as empty, so for a restricted caller every "tesis:"
        // target then fails.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) ?? [];
        // Example: " PC1, tesis:4,," yields ["PC1", "tesis:4"]; blank entries and surrounding
        // spaces are dropped.
        var hedefListesi = (hedefler ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (hedefListesi.Length == 0) return "Hedef bilgisayar seçmeden görev oluşturamazsınız.";

        foreach (var hedef in hedefListesi)
        {
            // The prefix match ignores case, so "TESIS:4" is read as facility 4; a non-numeric
            // suffix such as "tesis:x" is rejected.
            if (hedef.StartsWith("tesis:", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(hedef["tesis:".Length..], out var tid) || !tesisler.Contains(tid))
                    return "Yalnızca kendi tesisinizi hedefleyebilirsiniz.";
            }
            else if (!izinli.Contains(hedef))
            {
                // Any entry without the "tesis:" prefix is treated as an agent name and must be in
                // the allowed set; the first failing target ends the check.
                return "Hedeflerden biri erişim kapsamınızda değil.";
            }
        }
        // Null means no objection; callers treat any non-null string as a reason to answer 403.
        return null;
    }
    [HttpGet]
    public async Task<IActionResult> GetAll([FromServices] Services.KapsamServisi kapsam)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // All tasks are loaded newest first and filtered afterwards in memory, so the filtered
        // list keeps that order.
        var tasks = await db.ScheduledTasks.AsNoTracking()
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync();

        // Fehler 12 (codex bulgusu): kapsam dışı tesis/bilgisayar hedefleyen görevler
        // hiçbir şekilde listede görünmesin (ayrıntı da gösterilmesin).
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinli is not null)
        {
            var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) ?? [];
            // Unlike the write check, a task is visible when at least one of its targets is in
            // scope; a task with no targets has nothing to match and stays hidden from restricted
            // callers.
            tasks = tasks.Where(t => (t.TargetAgents ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(h => h.StartsWith("tesis:", StringComparison.OrdinalIgnoreCase)
                    ? int.TryParse(h["tesis:".Length..], out var tid) && tesisler.Contains(tid)
                    : izinli.Contains(h))).ToList();
        }

        return Ok(tasks);
    }

    /// <summary>Fehler 12 (codex bulgusu): zamanlanmış görev oluşturma, toggle veya silme —
    /// salt "tasks.view" kapsamındaki biri (operator/analyst/viewer) de yapabiliyordu.</summary>
    [HttpPost]
    [Security.RequirePermission("tasks.manage")]
    public async Task<IActionResult> Create([FromBody] CreateTaskDto dto, [FromServices] Services.IslemLogServisi islemLog, [FromServices] Services.KapsamServisi kapsam)
    {
        // The scope check runs before any database work, so a rejected request creates nothing and
        // logs nothing.
        if (await GorevHedefEngeliAsync(kapsam, dto.TargetAgents) is { } hedefHata)
            return StatusCode(403, new Models.Api.ApiResponse<string>(hedefHata));

        await using var db = await dbFactory.CreateDbContextAsync();
        // For "once" tasks NextRunAt is ScheduledAt as given, which may be null; other types get
        // it from CalculateFirstRun. CreatedBy comes from the signed-in user, not from the DTO.
        var entity = new ScheduledTaskEntity
        {
            Name = dto.Name,
            Command = dto.Command,
            CommandType = dto.CommandType,
            TargetAgents = dto.TargetAgents,
            ScheduleType = dto.ScheduleType,
            ScheduledAt = dto.ScheduledAt,
            NextRunAt = dto.ScheduleType == "once" ? dto.ScheduledAt : CalculateFirstRun(dto),
            IsEnabled = true,
            CreatedBy = User.Identity?.Name ?? "",
        };
        db.ScheduledTasks.Add(entity);
        await db.SaveChangesAsync();
        // The audit entry is written only after SaveChangesAsync succeeds, and it records the
        // name, command type, command and targets.
        await islemLog.YazAsync("zamanlanmis-gorev.ekle", "Sistem", null, entity.Name, $"{entity.CommandType}: {entity.Command} ({entity.ScheduleType})",
            null, "Hedef=" + entity.TargetAgents + " Komut=" + entity.Command, ct: HttpContext.RequestAborted);
        return Ok(entity);
    }

    [HttpPut("{id}/toggle")]
    [Security.RequirePermission("tasks.manage")]
    public async Task<IActionResult> Toggle(int id, [FromServices] Services.IslemLogServisi islemLog, [FromServices] Services.KapsamServisi kapsam)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var task = await db.ScheduledTasks.FindAsync(id);
        if (task is null) return NotFound();
        // The check uses the stored targets, and the response gives a fixed message instead of the
        // specific reason.
        if (await GorevHedefEngeliAsync(kapsam, task.TargetAgents) is { } hedefHata)
            return StatusCode(403, new Models.Api.ApiResponse<string>("Bu görev erişim kapsamınızda değil."));

        task.IsEnabled = !task.IsEnabled;
        // Re-enabling a recurring task that has no NextRunAt schedules it one minute from now; a
        // "once" task keeps a null NextRunAt.
        if (task.IsEnabled && task.NextRunAt is null && task.ScheduleType != "once")
        {
            task.NextRunAt = DateTime.UtcNow.AddMinutes(1);
        }
        await db.SaveChangesAsync();
        // Old and new states are logged as "True"/"False" strings; the old one is derived by
        // negating the new state.
        await islemLog.YazAsync("zamanlanmis-gorev.ac-kapa", "Sistem", null, task.Name, task.IsEnabled ? "Görev açıldı" : "Görev kapatıldı",
            (!task.IsEnabled).ToString(), task.IsEnabled.ToString(), ct: HttpContext.RequestAborted);
        return Ok(task);
    }

    [HttpDelete("{id}")]
    [Security.RequirePermission("tasks.manage")]
    public async Task<IActionResult> Delete(int id, [FromServices] Services.IslemLogServisi islemLog, [FromServices] Services.KapsamServisi kapsam)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var task = await db.ScheduledTasks.FindAsync(id);
        if (task is null) return NotFound();
        if (await GorevHedefEngeliAsync(kapsam, task.TargetAgents) is { } hedefHata)
            return StatusCode(403, new Models.Api.ApiResponse<string>("Bu görev erişim kapsamınızda değil."));

        db.ScheduledTasks.Remove(task);
        await db.SaveChangesAsync();
        // The deleted task's command details are logged as the previous value, with no new value.
        await islemLog.YazAsync("zamanlanmis-gorev.sil", "Sistem", null, task.Name, "Zamanlanmış görev silindi",
            $"{task.CommandType}: {task.Command} ({task.ScheduleType})", null, ct: HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>Son yürütme günlüklerini getir (Fehler 7).</summary>
    [HttpGet("{id}/logs")]
    public async Task<IActionResult> GetLogs(int id, [FromQuery] int limit = 100, [FromServices] Services.KapsamServisi? kapsam = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // When no KapsamServisi is supplied, the scope check is skipped and logs are returned for
        // any id, even one with no task.
        if (kapsam is not null)
        {
            // Fehler 12 (codex bulgusu): kapsam dışı bir görevin yürütme günlüğü görülmez.
            var task = await db.ScheduledTasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (task is null) return NotFound();
            if (await GorevHedefEngeliAsync(kapsam, task.TargetAgents) is { } hedefHata)
                return StatusCode(403, new Models.Api.ApiResponse<string>("Bu görev erişim kapsamınızda değil."));
        }

        // Returns at most limit entries, newest first; limit defaults to 100.
        var logs = await db.ScheduledTaskLogs.AsNoTracking()
            .Where(l => l.TaskId == id)
            .OrderByDescending(l => l.CreatedAt)
            .Take(limit)
            .ToListAsync();
        return Ok(logs);
    }

    /// <summary>
    /// A supplied ScheduledAt always wins. Otherwise the first run is one interval from now:
    /// "daily" at 10:00 UTC gives 10:00 the next day. Unknown schedule types give null.
    /// </summary>
    private static DateTime? CalculateFirstRun(CreateTaskDto dto)
    {
        if (dto.ScheduledAt.HasValue)
            return dto.ScheduledAt;

        return dto.ScheduleType switch
        {
            "hourly" => DateTime.UtcNow.AddHours(1),
            "daily" => DateTime.UtcNow.AddDays(1),
            "weekly" => DateTime.UtcNow.AddDays(7),
            _ => null
        };
    }

    /// <summary>
    /// Request body for Create. CreatedBy is accepted but not used. An omitted ScheduleType creates
    /// a "once" task, and an omitted CommandType defaults to "cmd".
    /// </summary>
    public sealed class CreateTaskDto
    {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string CommandType { get; set; } = "cmd";
        /// <summary>
        /// Comma-separated agent names and "tesis:&lt;id&gt;" entries, in the form
        /// GorevHedefEngeliAsync parses.
        /// </summary>
        public string TargetAgents { get; set; } = "";
        public string ScheduleType { get; set; } = "once";
        public DateTime? ScheduledAt { get; set; }
        public string CreatedBy { get; set; } = "";
    }
}
