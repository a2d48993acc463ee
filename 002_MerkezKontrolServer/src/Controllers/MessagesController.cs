/*
 * Serves an authenticated API that sends admin messages to agents, tracks when each recipient's
 * copy is delivered and read, and manages recurring message schedules. When a KapsamServisi is
 * supplied, message listing, message detail and schedule listing are narrowed to agents whose
 * facility is in the set it returns; a null set means no narrowing. Sending saves the message
 * first to get its Id, then adds one recipient row per agent id. Schedule create and update share
 * Apply for validation and field copying, then ask MessageScheduleCalculator for the first run and
 * reject the request if there is none.
 */
using System.Linq.Expressions;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Every action needs authentication and messages.view; the actions that change data also carry
/// messages.send.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("messages.view")]
public sealed class MessagesController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;

    public MessagesController(MerkezKontrolDbContext db) => _db = db;

    [HttpGet]
    public async Task<IActionResult> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromServices] KapsamServisi? kapsam = null)
    {
        // If no KapsamServisi is supplied, tesisler stays null and every message is listed; a
        // non-null set limits what is visible.
        var tesisler = kapsam == null ? null : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        var query = _db.AdminMessages.AsQueryable();
        // A message is kept only if at least one of its recipients is an agent whose FacilityId is
        // in the allowed set; agents with no facility never match.
        if (tesisler != null)
            query = query.Where(m => _db.AdminMessageRecipients.Any(r =>
                r.MessageId == m.Id &&
                _db.Agents.Any(a => a.AgentId == r.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value))));

        var ordered = query.OrderByDescending(m => m.SentAt);
        // The total is counted before paging, so it covers every visible message, not just this
        // page.
        var total = await ordered.CountAsync();
        // Page is one-based: page 3 with pageSize 50 skips 100 rows and takes the next 50.
        var items = await ordered.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        var ids = items.Select(m => m.Id).ToList();
        // One query fetches recipients for all messages on the page; in scoped mode the same
        // facility filter applies, so counts reflect only visible recipients.
        var recipients = tesisler == null
            ? await _db.AdminMessageRecipients.Where(r => ids.Contains(r.MessageId)).ToListAsync()
            : await _db.AdminMessageRecipients
                .Where(r => ids.Contains(r.MessageId) &&
                    _db.Agents.Any(a => a.AgentId == r.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)))
                .ToListAsync();

        var data = items.Select(m =>
        {
            // Recipients are grouped per message in memory; a message with no matching recipients
            // reports zero counts and an empty list.
            var r = recipients.Where(r => r.MessageId == m.Id).ToList();
            return new
            {
                m.Id, m.Sender, m.Title, m.Body, m.Priority, m.SentAt, m.ScheduleId,
                RecipientCount = r.Count,
                DeliveredCount = r.Count(x => x.DeliveredAt != null),
                ReadCount = r.Count(x => x.ReadAt != null),
                Recipients = r.Select(x => new { x.AgentId, x.MachineName, x.DeliveredAt, x.ReadAt })
            };
        });

        return Ok(new { Total = total, Page = page, PageSize = pageSize, Items = data });
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, [FromServices] KapsamServisi? kapsam = null)
    {
        // The message is loaded before the scope check, so an unknown id returns NotFound in both
        // modes.
        var m = await _db.AdminMessages.FindAsync(id);
        if (m == null) return NotFound();

        var tesisler = kapsam == null ? null : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.AdminMessageRecipients.Where(r => r.MessageId == id);
        if (tesisler != null)
            q = q.Where(r => _db.Agents.Any(a => a.AgentId == r.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        var recipients = await q.ToListAsync();
        // In scoped mode, a message with no visible recipients is reported as NotFound; unscoped,
        // it is returned even with zero recipients.
        if (tesisler != null && recipients.Count == 0) return NotFound();

        return Ok(new
        {
            m.Id, m.Sender, m.Title, m.Body, m.Priority, m.SentAt,
            Recipients = recipients.Select(r => new { r.AgentId, r.MachineName, r.DeliveredAt, r.ReadAt })
        });
    }

    [HttpPost("send")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> Send([FromBody] SendMessageRequest req)
    {
        var msg = new AdminMessageEntity
        {
            Sender = req.Sender,
            Title = req.Title,
            Body = req.Body,
            Priority = req.Priority,
            SentAt = DateTimeOffset.UtcNow
        };
        _db.AdminMessages.Add(msg);
        // This first save assigns msg.Id, which the recipient rows below need as their MessageId.
        await _db.SaveChangesAsync();

        // AgentIds is not de-duplicated here, so a repeated id adds a second recipient row.
        foreach (var agentId in req.AgentIds)
        {
            _db.AdminMessageRecipients.Add(new AdminMessageRecipientEntity
            {
                MessageId = msg.Id,
                AgentId = agentId,
                MachineName = req.MachineNames.GetValueOrDefault(agentId, agentId)
            });
        }
        await _db.SaveChangesAsync();
        return Ok(new { MessageId = msg.Id });
    }

    public sealed class SendMessageRequest
    {
        public string Sender { get; set; } = "Admin";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string Priority { get; set; } = "info";
        public List<string> AgentIds { get; set; } = new();
        public Dictionary<string, string> MachineNames { get; set; } = new();
    }

    /// <summary>
    /// Used as the body for both mark-delivered and mark-read.
    /// </summary>
    public sealed class MarkDeliveredRequest
    {
        public int MessageId { get; set; }
        public string AgentId { get; set; } = "";
    }

    [HttpPost("mark-delivered")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> MarkDelivered([FromBody] MarkDeliveredRequest req)
    {
        var rec = await _db.AdminMessageRecipients
            .FirstOrDefaultAsync(r => r.MessageId == req.MessageId && r.AgentId == req.AgentId);
        if (rec == null) return NotFound();

        // The ??= keeps the first delivery time, so repeated calls do not move it.
        rec.DeliveredAt ??= DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Alıcı kaydını okundu olarak işaretler; teslim zamanı boşsa onu da doldurur.
    /// </summary>
    [HttpPost("mark-read")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> MarkRead([FromBody] MarkDeliveredRequest req)
    {
        var rec = await _db.AdminMessageRecipients
            .FirstOrDefaultAsync(r => r.MessageId == req.MessageId && r.AgentId == req.AgentId);
        if (rec == null) return NotFound();

        // A read also counts as a delivery, so a missing delivery time is filled; both fields keep
        // any earlier value.
        rec.DeliveredAt ??= DateTimeOffset.UtcNow;
        rec.ReadAt ??= DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync();

        await NotifyAdmins(req.MessageId);
        return Ok();
    }

    private async Task NotifyAdmins(int messageId)
    {
    }

    // ── Mesaj Zamanlayıcı (AdminMessageSchedules) ─────────────────────────

    public sealed class ScheduleRequest
    {
        public string Sender { get; set; } = "Admin";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string Priority { get; set; } = "info";
        public List<string> AgentIds { get; set; } = new();
        public Dictionary<string, string> MachineNames { get; set; } = new();
        /// <summary>
        /// Only "once", "interval", "daily" and "weekly" pass Apply.
        /// </summary>
        public string ScheduleType { get; set; } = "once";
        /// <summary>
        /// Defaults to server local time at binding when the client omits it.
        /// </summary>
        public DateTime StartAt { get; set; } = DateTime.Now;
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Used only for "interval", where Apply requires at least 5; other types store 0.
        /// </summary>
        public int IntervalMinutes { get; set; }
        public string? TimeOfDay { get; set; } // HH:mm
        public string? DaysOfWeek { get; set; } // "1,3,5" (DayOfWeek: Pazar=0 ... Cumartesi=6)
        public string? WindowStart { get; set; } // HH:mm (opsiyonel)
        public string? WindowEnd { get; set; } // HH:mm (opsiyonel)
    }

    [HttpGet("schedules")]
    public async Task<IActionResult> GetSchedules([FromServices] KapsamServisi? kapsam = null)
    {
        var tesisler = kapsam == null ? null : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Enabled schedules come first, then the soonest next run.
        var items = await _db.AdminMessageSchedules
            .OrderByDescending(s => s.IsEnabled).ThenBy(s => s.NextRunAt)
            .ToListAsync();
        if (tesisler != null)
        {
            // Filtering happens in memory because TargetAgents is a comma-separated string, not a
            // relation; a schedule is shown if any one target agent is allowed.
            var izinliAjanlar = (await _db.Agents
                .Where(a => a.FacilityId != null && tesisler.Contains(a.FacilityId.Value))
                .Select(a => a.AgentId)
                .ToListAsync()).ToHashSet();
            items = items.Where(s => s.TargetAgents.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Any(t => izinliAjanlar.Contains(t))).ToList();
        }
        return Ok(items.Select(ToDto));
    }

    [HttpPost("schedules")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> CreateSchedule([FromBody] ScheduleRequest req)
    {
        var entity = new AdminMessageScheduleEntity { CreatedAt = DateTime.Now, CreatedBy = req.Sender };
        var hata = Apply(entity, req);
        if (hata != null) return BadRequest(new { message = hata });

        // Called after Apply because the calculation reads the fields Apply has just set.
        entity.NextRunAt = MessageScheduleCalculator.GetFirstRun(entity, DateTime.Now);
        // A schedule with no run before its end date is rejected and not saved.
        if (entity.NextRunAt == null)
            return BadRequest(new { message = "Bitiş tarihine kadar gönderim yapılacak bir zaman bulunamadı." });

        _db.AdminMessageSchedules.Add(entity);
        await _db.SaveChangesAsync();
        return Ok(ToDto(entity));
    }

    [HttpPut("schedules/{id}")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> UpdateSchedule(int id, [FromBody] ScheduleRequest req)
    {
        var entity = await _db.AdminMessageSchedules.FindAsync(id);
        if (entity == null) return NotFound();

        var hata = Apply(entity, req);
        // Apply returns before changing any field, so on a validation error the entity is
        // untouched.
        if (hata != null) return BadRequest(new { message = hata });

        // Editing always re-enables the schedule and recomputes its next run from now, so a
        // disabled schedule becomes active again.
        entity.IsEnabled = true;
        entity.NextRunAt = MessageScheduleCalculator.GetFirstRun(entity, DateTime.Now);
        // SaveChanges is not reached here, so this request does not persist the edits.
        if (entity.NextRunAt == null)
            return BadRequest(new { message = "Bitiş tarihine kadar gönderim yapılacak bir zaman bulunamadı." });

        await _db.SaveChangesAsync();
        return Ok(ToDto(entity));
    }

    [HttpPost("schedules/{id}/toggle")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> ToggleSchedule(int id)
    {
        var entity = await _db.AdminMessageSchedules.FindAsync(id);
        if (entity == null) return NotFound();

        // Disabling clears NextRunAt; enabling recomputes it from now and is refused once no run
        // remains before the end date.
        if (entity.IsEnabled)
        {
            entity.IsEnabled = false;
            entity.NextRunAt = null;
        }
        else
        {
            var next = MessageScheduleCalculator.GetFirstRun(entity, DateTime.Now);
            if (next == null)
                return BadRequest(new { message = "Bitiş tarihi geçmiş, zamanlama yeniden başlatılamaz. Düzenleyip bitiş tarihini uzatın." });
            entity.IsEnabled = true;
            entity.NextRunAt = next;
        }
        await _db.SaveChangesAsync();
        return Ok(ToDto(entity));
    }

    [HttpDelete("schedules/{id}")]
    [RequirePermission("messages.send")]
    public async Task<IActionResult> DeleteSchedule(int id)
    {
        var entity = await _db.AdminMessageSchedules.FindAsync(id);
        if (entity == null) return NotFound();
        _db.AdminMessageSchedules.Remove(entity);
        await _db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>Aynı validasyonu create ve update de kullanır; hata varsa mesaj döner.</summary>
    private static string? Apply(AdminMessageScheduleEntity e, ScheduleRequest req)
    {
        // Checks run in order and the first failure's message is returned; fields are copied only
        // after all checks pass.
        if (string.IsNullOrWhiteSpace(req.Title)) return "Başlık boş olamaz.";
        if (req.AgentIds.Count == 0) return "En az bir alıcı seçin.";
        if (req.ScheduleType is not ("once" or "interval" or "daily" or "weekly"))
            return "Geçersiz zamanlama tipi.";
        if (req.ScheduleType == "interval" && req.IntervalMinutes < 5)
            return "Tekrar aralığı en az 5 dakika olmalı.";
        // The pattern binds before &&, so this reads as (daily or weekly) and an unparseable
        // TimeOfDay.
        if (req.ScheduleType is "daily" or "weekly" && MessageScheduleCalculator.ParseTime(req.TimeOfDay) == null)
            return "Gönderim saati geçersiz.";
        if (req.ScheduleType == "weekly" && MessageScheduleCalculator.ParseDays(req.DaysOfWeek).Count == 0)
            return "Haftalık gönderim için en az bir gün seçin.";

        // A window counts as present if either end is given; then both must parse and the end must
        // be later, so "22:00" to "06:00" is rejected.
        var hasWindow = !string.IsNullOrWhiteSpace(req.WindowStart) || !string.IsNullOrWhiteSpace(req.WindowEnd);
        if (req.ScheduleType == "interval" && hasWindow)
        {
            var wStart = MessageScheduleCalculator.ParseTime(req.WindowStart);
            var wEnd = MessageScheduleCalculator.ParseTime(req.WindowEnd);
            if (wStart == null || wEnd == null || wEnd <= wStart)
                return "Saat aralığı geçersiz (bitiş başlangıçtan sonra olmalı).";
        }

        // Kullanıcı genelde sadece tarih seçer; yanlışlıkla o günün başlangıcına
        // (00:00:00) kilitlenmesin diye bitiş tarihini günün SONUNA tamamla.
        var endAt = req.EndDate?.Date.AddDays(1).AddTicks(-1);
        // A date-only EndDate becomes the last tick of that day, and the comparison uses StartAt's
        // full time.
        if (endAt != null && endAt < req.StartAt) return "Bitiş tarihi başlangıçtan önce olamaz.";

        e.Title = req.Title.Trim();
        e.Body = req.Body ?? "";
        e.Priority = req.Priority;
        e.Sender = req.Sender;
        // Duplicate agent ids are removed before joining, so each target appears once.
        e.TargetAgents = string.Join(",", req.AgentIds.Distinct());
        e.MachineNamesJson = JsonSerializer.Serialize(req.MachineNames);
        e.ScheduleType = req.ScheduleType;
        e.IntervalMinutes = req.ScheduleType == "interval" ? req.IntervalMinutes : 0;
        // Missing TimeOfDay is stored as "09:00" even for once and interval schedules.
        e.TimeOfDay = req.TimeOfDay ?? "09:00";
        // Days are stored as sorted numbers, so days parsed as Friday, Monday and Wednesday are
        // saved as "1,3,5".
        e.DaysOfWeek = string.Join(",", MessageScheduleCalculator.ParseDays(req.DaysOfWeek).Select(d => (int)d).OrderBy(d => d));
        // Window fields are kept only for interval schedules; any other type stores empty strings.
        e.WindowStart = req.ScheduleType == "interval" && hasWindow ? req.WindowStart!.Trim() : "";
        e.WindowEnd = req.ScheduleType == "interval" && hasWindow ? req.WindowEnd!.Trim() : "";
        e.StartAt = req.StartAt;
        // A once schedule never stores an end date, even if one was sent.
        e.EndAt = req.ScheduleType == "once" ? null : endAt;
        return null;
    }

    /// <summary>
    /// TargetAgents is split back into an array, skipping empty entries, so an empty string gives
    /// an empty array.
    /// </summary>
    private static object ToDto(AdminMessageScheduleEntity s) => new
    {
        s.Id, s.Sender, s.Title, s.Body, s.Priority,
        TargetAgents = s.TargetAgents.Split(',', StringSplitOptions.RemoveEmptyEntries),
        s.ScheduleType, s.IntervalMinutes, s.TimeOfDay, s.DaysOfWeek, s.WindowStart, s.WindowEnd,
        s.StartAt, s.EndAt, s.IsEnabled, s.NextRunAt, s.LastRunAt, s.RunCount, s.CreatedBy, s.CreatedAt
    };
}
