/*
 * Records one online or offline change for an agent per row of agent_status_log, with a short
 * reason and a UTC timestamp set when the object is built.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("agent_status_log")]
public sealed class AgentStatusLogEntity
{
    /// <summary>
    /// Database-generated long key.
    /// </summary>
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long Id { get; set; }

    [MaxLength(64)]
    [Column("agent_id")]
    public string AgentId { get; set; } = "";

    [Column("is_online")]
    public bool IsOnline { get; set; }

    [MaxLength(16)]
    [Column("reason")]
    public string Reason { get; set; } = "";

    [Column("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
