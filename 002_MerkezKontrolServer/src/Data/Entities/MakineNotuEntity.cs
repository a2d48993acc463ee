/*
 * Entity Framework mapping for one short note attached to an agent in makine_notlari, with the
 * text stored as unbounded TEXT and the note public by default.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>Makineye kısa not. HerkeseAcik notun herkese açık olup olmadığını belirtir.</summary>
[Table("makine_notlari")]
public sealed class MakineNotuEntity
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    [Column("not_metni", TypeName = "TEXT")]
    public string NotMetni { get; set; } = "";

    [Column("herkese_acik")]
    public bool HerkeseAcik { get; set; } = true;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Uses DateTime rather than the DateTimeOffset stamps found in most of these entities;
    /// DateTime.UtcNow gives a value whose Kind is Utc.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
