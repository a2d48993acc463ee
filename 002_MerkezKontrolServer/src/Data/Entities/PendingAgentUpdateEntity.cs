/*
 * Entity Framework mapping for an update download URL queued for one agent in
 * pending_agent_updates, with a delivered flag and time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("pending_agent_updates")]
public sealed class PendingAgentUpdateEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Required makes the column non-nullable, and the empty-string default lets a new row satisfy
    /// that before a value is assigned.
    /// </summary>
    [Required]
    [MaxLength(64)]
    [Column("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    [Required]
    [MaxLength(512)]
    [Column("download_url")]
    public string DownloadUrl { get; set; } = string.Empty;

    [Column("is_delivered")]
    public bool IsDelivered { get; set; }

    [Column("delivered_at")]
    public DateTimeOffset? DeliveredAt { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
