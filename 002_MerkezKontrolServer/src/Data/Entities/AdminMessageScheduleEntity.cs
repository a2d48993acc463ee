using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Zamanlanmış mesaj şablonu (tek seferlik / tekrarlayan
/// + tarih aralığı + saat penceresi + gönderici/öncelik/ajan).
/// </summary>
[Table("admin_message_schedules")]
public sealed class AdminMessageScheduleEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>Başlık/mesaj. Kısa, tek cümle anons seviyesi.</summary>
    [Column("title")]
    [MaxLength(128)]
    public string Title { get; set; } = string.Empty;

    [Column("body")]
    public string Body { get; set; } = string.Empty;

    /// <summary>"info" | "warn" | "critical" — AdminMessageEntity ile aynı format.</summary>
    [Column("priority")]
    [MaxLength(16)]
    public string Priority { get; set; } = "info";

    /// <summary>Hedef ajanlar, virgülle birleşik — "a,b,c".</summary>
    [Column("target_agents")]
    public string TargetAgents { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "{}", so an empty value still holds a valid JSON object.
    /// </summary>
    [Column("machine_names_json")]
    public string MachineNamesJson { get; set; } = "{}";

    /// <summary>Tekrar tipi; varsayılan "once" (tek seferlik).</summary>
    [Column("schedule_type")]
    [MaxLength(16)]
    public string ScheduleType { get; set; } = "once";

    /// <summary>Gönderim saati, HH:mm (yerel saat).</summary>
    [Column("time_of_day")]
    [MaxLength(5)]
    public string TimeOfDay { get; set; } = "09:00";

    /// <summary>Haftalık tipte gönderilecek günler, virgülle ayrılmış.</summary>
    [Column("days_of_week")]
    [MaxLength(32)]
    public string DaysOfWeek { get; set; } = string.Empty;

    /// <summary>
    /// Zero by default; only a repeating schedule type would have a use for it.
    /// </summary>
    [Column("interval_minutes")]
    public int IntervalMinutes { get; set; }

    /// <summary>Mesajı gönderen kişi (metadata — giden mesajda "X tarafından" yazsın diye).</summary>
    [Column("sender")]
    [MaxLength(64)]
    public string Sender { get; set; } = "Admin";

    /// <summary>Günlük pencere başlangıcı — "HH:mm". Boş = pencere yok.</summary>
    [Column("window_start")]
    [MaxLength(5)]
    public string WindowStart { get; set; } = string.Empty;

    /// <summary>Günlük pencere bitişi — "HH:mm".</summary>
    [Column("window_end")]
    [MaxLength(5)]
    public string WindowEnd { get; set; } = string.Empty;

    /// <summary>Planın başlayacağı tarih/saat.</summary>
    [Column("start_at")]
    public DateTime StartAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A disabled schedule stays stored with its history fields kept.
    /// </summary>
    [Column("is_enabled")]
    public bool IsEnabled { get; set; } = true;

    [Column("end_at")]
    public DateTime? EndAt { get; set; }

    /// <summary>
    /// The schedule's times use DateTime rather than DateTimeOffset, so values carry no offset and
    /// CreatedAt and StartAt default to local server time.
    /// </summary>
    [Column("next_run_at")]
    public DateTime? NextRunAt { get; set; }

    [Column("last_run_at")]
    public DateTime? LastRunAt { get; set; }

    /// <summary>
    /// Counts completed sends; starts at zero for a new schedule.
    /// </summary>
    [Column("run_count")]
    public int RunCount { get; set; }

    /// <summary>
    /// Local clock, unlike the UTC defaults on the message tables.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [Column("created_by")]
    [MaxLength(64)]
    public string CreatedBy { get; set; } = string.Empty;
}
