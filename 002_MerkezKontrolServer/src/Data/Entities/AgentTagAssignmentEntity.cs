/*
 * Links a tag to an agent, one pair per row of agent_tag_assignments, with a database-generated Id
 * as the key rather than the pair itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("agent_tag_assignments")]
public sealed class AgentTagAssignmentEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("tag_id")]
    public int TagId { get; set; }

    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = "";
}
