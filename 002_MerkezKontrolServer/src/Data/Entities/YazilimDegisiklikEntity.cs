/*
 * Records one history row for each software install or removal on a machine, keeping the agent,
 * machine, product name, version and action as text.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// Yazılım değişiklik geçmişi — bir uygulamanın bir makineye kurulması,
// kaldırılması veya sürüm değişikliği kaydı.
[Table("yazilim_degisiklikleri")]
public sealed class YazilimDegisiklikEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public long Id { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(64), Column("agent_id")]
    public string AgentId { get; set; } = "";

    [MaxLength(128), Column("machine_name")]
    public string MachineName { get; set; } = "";

    [MaxLength(250), Column("yazilim_adi")]
    public string YazilimAdi { get; set; } = "";

    /// <summary>
    /// Version text is capped at 40 characters, shorter than the 250 allowed for the name.
    /// </summary>
    [MaxLength(40), Column("surum")]
    public string Surum { get; set; } = "";

    // "kurulum" | "kaldirma"
    [MaxLength(16), Column("islem")]
    public string Islem { get; set; } = "";

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
