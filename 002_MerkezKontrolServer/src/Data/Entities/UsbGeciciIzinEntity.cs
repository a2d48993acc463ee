/*
 * Maps a row of usb_gecici_izinler for one agent and machine, with its reason, its creator, its
 * creation time and the time it ends. FacilityId may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Belirli bir süre için USB erişimi açan geçici izin.
/// </summary>
[Table("usb_gecici_izinler")]
public sealed class UsbGeciciIzinEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = "";

    [Column("reason")]
    [MaxLength(300)]
    public string Reason { get; set; } = "";

    /// <summary>
    /// ExpiresAt has no default. A permission saved without it keeps DateTimeOffset.MinValue, which
    /// is a time already in the past.
    /// </summary>
    [Column("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";
}
