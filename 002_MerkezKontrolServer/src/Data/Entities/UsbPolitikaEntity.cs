/*
 * Maps a row of usb_politikalari for a facility and agent: its mode, whether phones and CD drives
 * fall under it, a note, and creation and update stamps.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// USB cihaz politikası kaydı.
/// </summary>
[Table("usb_politikalari")]
public sealed class UsbPolitikaEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("facility_id")]
    public int FacilityId { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    /// <summary>
    /// Mod starts as UsbPolitikaModlari.Serbest. The property accepts any string;
    /// UsbPolitikaModlari.Gecerli tells whether a value is one of the three modes.
    /// </summary>
    [Column("mod")]
    [MaxLength(16)]
    public string Mod { get; set; } = UsbPolitikaModlari.Serbest;

    /// <summary>
    /// On a new policy, phones default to included and CD drives default to excluded.
    /// </summary>
    [Column("telefon_dahil")]
    public bool TelefonDahil { get; set; } = true;

    [Column("cd_dahil")]
    public bool CdDahil { get; set; }

    [Column("note")]
    [MaxLength(300)]
    public string Note { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// UpdatedAt is null on a new object, while UpdatedBy starts as an empty string.
    /// </summary>
    [Column("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [Column("updated_by")]
    [MaxLength(128)]
    public string UpdatedBy { get; set; } = "";
}
