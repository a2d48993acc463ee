/*
 * A removal task has per-agent targets. YazilimKaldirmaGoreviEntity describes what to remove and
 * until when, and each YazilimKaldirmaHedefiEntity row links to it through GorevId and records one
 * agent's status and reply. Durum starts at KaldirmaDurumlari.Bekliyor.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// Yazılım kaldırma görevi.
[Table("yazilim_kaldirma_gorevleri")]
public sealed class YazilimKaldirmaGoreviEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    // Tek-makine modunda LisansId boş kalır; Keyword ve AppName serbest metindir.
    [Column("lisans_id")]
    public int? LisansId { get; set; }

    [MaxLength(200), Column("keyword")]
    public string Keyword { get; set; } = "";

    [MaxLength(200), Column("app_name")]
    public string AppName { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [MaxLength(128), Column("created_by")]
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Defaults to seven days after construction, so a task built at 09:00 UTC on the 1st expires
    /// at 09:00 UTC on the 8th.
    /// </summary>
    [Column("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddDays(7);
}

// Görevin hedef listesi + her ajanın bıraktığı sonuç.
[Table("yazilim_kaldirma_hedefleri")]
public sealed class YazilimKaldirmaHedefiEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Plain int matching a task's Id, and no foreign key or navigation property is declared in
    /// this class.
    /// </summary>
    [Column("gorev_id")]
    public int GorevId { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(64), Column("agent_id")]
    public string AgentId { get; set; } = "";

    [MaxLength(128), Column("machine_name")]
    public string MachineName { get; set; } = "";

    // bekliyor | gonderildi | tamam | hata | bulunamadi | zaman_asimi
    [MaxLength(20), Column("durum")]
    public string Durum { get; set; } = KaldirmaDurumlari.Bekliyor;

    // Ajanın dönüş mesajı
    [MaxLength(500), Column("mesaj")]
    public string Mesaj { get; set; } = "";

    /// <summary>
    /// Set at construction and changes only when assigned.
    /// </summary>
    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
