/*
 * Maps a row of uygulama_engel_gruplari: a named group with a description, an optional FacilityId,
 * and creation and update stamps. CreatedAt is set when the object is built. On a new object,
 * UpdatedAt is null and UpdatedBy is empty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("uygulama_engel_gruplari")]
public sealed class UygulamaEngelGrupEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("ad")]
    [MaxLength(128)]
    public string Ad { get; set; } = "";

    [Column("aciklama")]
    [MaxLength(512)]
    public string Aciklama { get; set; } = "";

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";

    [Column("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [Column("updated_by")]
    [MaxLength(128)]
    public string UpdatedBy { get; set; } = "";
}
