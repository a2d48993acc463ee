/*
 * Defines a named tag in agent_tags with a colour string, a creator and a UTC creation time;
 * assignment rows point to it by TagId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("agent_tags")]
public sealed class AgentTagEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("name")]
    [MaxLength(100)]
    public string Name { get; set; } = "";

    /// <summary>
    /// New tags get this default colour string.
    /// </summary>
    [Column("color")]
    [MaxLength(20)]
    public string Color { get; set; } = "#3b82f6";

    [Column("created_by")]
    [MaxLength(100)]
    public string CreatedBy { get; set; } = "";

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
