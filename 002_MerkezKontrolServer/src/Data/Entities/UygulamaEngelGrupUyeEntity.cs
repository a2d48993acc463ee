/*
 * Maps a row of uygulama_engel_grup_uyeleri. Each row pairs one AgentId of up to 64 characters
 * with one GrupId, and its own Id is generated by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("uygulama_engel_grup_uyeleri")]
public sealed class UygulamaEngelGrupUyeEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("grup_id")]
    public int GrupId { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";
}
