/*
 * Logs one agent version update per row of agent_update_logs. Each row holds the agent and machine
 * name, old and new version, a status, a message of up to 1024 characters and a UTC time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("agent_update_logs")]
public sealed class AgentUpdateLogEntity
{
    /// <summary>
    /// The long Id key has no explicit attribute; EF Core treats numeric keys as generated on
    /// insert by convention.
    /// </summary>
    [Key]
    [Column("id")] public long Id { get; set; }
    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = "";
    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = "";
    [Column("old_version")]
    [MaxLength(32)]
    public string OldVersion { get; set; } = "";
    [Column("new_version")]
    [MaxLength(32)]
    public string NewVersion { get; set; } = "";
    [Column("status")]
    [MaxLength(32)]
    public string Status { get; set; } = "";
    [Column("message")]
    [MaxLength(1024)]
    public string Message { get; set; } = "";
    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
