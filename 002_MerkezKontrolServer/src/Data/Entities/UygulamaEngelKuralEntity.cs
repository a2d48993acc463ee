/*
 * Maps a row of uygulama_engel_kurallari: a named rule with an on/off flag, package and program
 * lists, target groups, excluded groups, target machines, a message, an optional FacilityId and
 * audit stamps. A new rule starts with Etkin true and Tumu false.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("uygulama_engel_kurallari")]
public sealed class UygulamaEngelKuralEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("ad")]
    [MaxLength(128)]
    public string Ad { get; set; } = "";

    [Column("etkin")]
    public bool Etkin { get; set; } = true;

    /// <summary>
    /// Paketler has no initializer, so it is null on a new object until it is set. Every other
    /// string here starts empty. Paketler also carries no length limit.
    /// </summary>
    [Column("paketler")]
    public string Paketler { get; set; }

    [Column("tumu")]
    public bool Tumu { get; set; }

    [Column("programlar")]
    public string Programlar { get; set; } = "";

    /// <summary>
    /// HedefGruplar and HaricGruplar are capped at 1024 characters, while Programlar and
    /// HedefMakineler have no MaxLength.
    /// </summary>
    [Column("hedef_gruplar")]
    [MaxLength(1024)]
    public string HedefGruplar { get; set; } = "";

    [Column("hedef_makineler")]
    public string HedefMakineler { get; set; } = "";

    [Column("haric_gruplar")]
    [MaxLength(1024)]
    public string HaricGruplar { get; set; } = "";

    [Column("mesaj")]
    [MaxLength(300)]
    public string Mesaj { get; set; } = "";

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
