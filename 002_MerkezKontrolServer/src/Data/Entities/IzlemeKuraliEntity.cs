/*
 * Defines a rule in izleme_kurallari made of a Tur, a Deger and a Kosul, optionally scoped by
 * FacilityId and AgentId, with Bildirim and Aktif switches and creator details.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("izleme_kurallari")]
public sealed class IzlemeKuraliEntity
{
    [Key, Column("id"), DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>
    /// FacilityId is nullable, so a rule may have no facility.
    /// </summary>
    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(16), Column("tur")]   public string Tur   { get; set; } = "";
    [MaxLength(200), Column("deger")] public string Deger { get; set; } = "";
    [MaxLength(16), Column("kosul")] public string Kosul { get; set; } = "";
    /// <summary>
    /// AgentId defaults to an empty string rather than null.
    /// </summary>
    [MaxLength(64), Column("agent_id")] public string AgentId { get; set; } = "";
    /// <summary>
    /// Bildirim and Aktif both start true.
    /// </summary>
    [Column("bildirim")] public bool Bildirim { get; set; } = true;
    [Column("aktif")]    public bool Aktif    { get; set; } = true;
    [MaxLength(200), Column("aciklama")] public string Aciklama { get; set; } = "";
    [MaxLength(128), Column("olusturan")] public string Olusturan { get; set; } = "";
    [Column("olusturma")] public DateTimeOffset Olusturma { get; set; } = DateTimeOffset.UtcNow;
}
