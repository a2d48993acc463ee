using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// L4.14: ajanlara gonderilen toplu mesaj/bildirim.
/// Konsol/operatörden acilir, kayit olarak tutulur.
/// </summary>
[Table("admin_messages")]
public sealed class AdminMessageEntity
{
    /// <summary>
    /// Primary key; recipient rows point back to it through admin_message_recipients.message_id.
    /// </summary>
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>Kim attigini bilmek icin. Login label veya "Admin".</summary>
    [Column("sender")]
    [MaxLength(64)]
    public string Sender { get; set; } = "Admin";

    /// <summary>
    /// Capped at 128 characters; the body has no length attribute, so it takes the provider's
    /// default column type.
    /// </summary>
    [Column("title")]
    [MaxLength(128)]
    public string Title { get; set; } = string.Empty;

    [Column("body")]
    public string Body { get; set; } = string.Empty;

    /// <summary>"info" | "warn" | "critical".</summary>
    [Column("priority")]
    [MaxLength(16)]
    public string Priority { get; set; } = "info";

    /// <summary>
    /// Defaults to the UTC instant the object is built, so a sender that does not set it records
    /// construction time, not save time.
    /// </summary>
    [Column("sent_at")]
    public DateTimeOffset SentAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>admin_message_schedules.Id — zamanlanmış gönderimden üretilmişse dolar, ayrı gönderimlerde null.</summary>
    [Column("schedule_id")]
    public int? ScheduleId { get; set; }
}
