namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Server-side log of every auto-shutdown command dispatched or ended up being a skip reason (v2.30.36).
/// </summary>
[Table("auto_shutdown_log")]
public sealed class AutoShutdownLogEntity
{
    /// <summary>
    /// A long key, since a row can be written for every dispatch and every skip.
    /// </summary>
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = string.Empty;

    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = string.Empty;

    [Column("active_user")]
    [MaxLength(128)]
    public string ActiveUser { get; set; } = string.Empty;

    /// <summary>
    /// Capped at 32 characters. The longest listed value, "skip-but-not-dry-run", fits within that
    /// limit.
    /// </summary>
    [Column("result")]
    [MaxLength(32)]
    public string Result { get; set; } = string.Empty; // queued | skip-node-down | skip-rule-match | skip-non-active-hour | skip-but-not-dry-run

    /// <summary>
    /// Defaults to "scheduled", so a manual run must set "manual" explicitly.
    /// </summary>
    [Column("trigger")]
    [MaxLength(16)]
    public string Trigger { get; set; } = "scheduled"; // "scheduled" | "manual"

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
