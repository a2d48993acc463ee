using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// L4.14: Bir mesaj bir veya birden fazla ajana gonderilebilir.
/// Teslim DeliveredAt, agent gosterdiginde ReadAt ile tutulur.
/// </summary>
[Table("admin_message_recipients")]
public sealed class AdminMessageRecipientEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Holds an admin_messages id; one message fans out into one row per target agent.
    /// </summary>
    [Column("message_id")]
    public int MessageId { get; set; }

    /// <summary>
    /// Up to 128 characters, while agents.agent_id is capped at 64.
    /// </summary>
    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>Display cache — agent yeniden adlandirilirsa
    /// gecmis hatirlansin diye MachineName da dusuluyor.</summary>
    [Column("machine_name")]
    [MaxLength(256)]
    public string MachineName { get; set; } = string.Empty;

    /// <summary>Teslim zamani. Null = henuz teslim edilmedi.</summary>
    [Column("delivered_at")]
    public DateTimeOffset? DeliveredAt { get; set; }

    /// <summary>Agent popup'u acildigi an. Null = okunmadi.</summary>
    [Column("read_at")]
    public DateTimeOffset? ReadAt { get; set; }
}
