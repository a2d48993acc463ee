/*
 * Maps a row of uygulama_engel_olaylari: one event for an agent and machine, with the user, the
 * program and the method. CreatedAt is set when the object is built, and Id is 64-bit and
 * generated by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("uygulama_engel_olaylari")]
public sealed class UygulamaEngelOlayEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public long Id { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = "";

    [Column("kullanici")]
    [MaxLength(128)]
    public string Kullanici { get; set; } = "";

    [Column("program")]
    [MaxLength(200)]
    public string Program { get; set; } = "";

    /// <summary>
    /// When not set, Yontem defaults to "engellendi", within a 16-character limit.
    /// </summary>
    [Column("yontem")]
    [MaxLength(16)]
    public string Yontem { get; set; } = "engellendi";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
