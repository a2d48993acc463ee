/*
 * Maps a facilities row holding a facility's code, name, contact fields, district, enrollment key
 * and a set of bool switches, plus created and updated audit fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("facilities")]
public class FacilityEntity
{
    /// <summary>
    /// Id has [Key] but no Column attribute, so its column name comes from the property name rather
    /// than the snake_case used for the other columns.
    /// </summary>
    [Key] public int Id { get; set; }

    [Column("code"), MaxLength(32)]
    public string Code { get; set; } = string.Empty;

    [Column("name"), MaxLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The switch defaults differ: IsActive, TalepAcik and TalepGeriBildirim start true, while
    /// RecordingEnabled and TarayiciGecmisi start false.
    /// </summary>
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("recording_enabled")]
    public bool RecordingEnabled { get; set; } = false;

    [Column("note"), MaxLength(500)]
    public string Note { get; set; } = string.Empty;

    [Column("responsible"), MaxLength(150)]
    public string Responsible { get; set; } = string.Empty;

    [Column("phone"), MaxLength(50)]
    public string Phone { get; set; } = string.Empty;

    [Column("email"), MaxLength(300)]
    public string Email { get; set; } = string.Empty;

    [Column("talep_acik")]
    public bool TalepAcik { get; set; } = true;

    [Column("talep_geri_bildirim")]
    public bool TalepGeriBildirim { get; set; } = true;

    [Column("district"), MaxLength(100)]
    public string District { get; set; } = string.Empty;

    [Column("tarayici_gecmisi")]
    public bool TarayiciGecmisi { get; set; } = false;

    [Column("enrollment_key"), MaxLength(300)]
    public string EnrollmentKey { get; set; } = string.Empty;

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by"), MaxLength(100)]
    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>
    /// UpdatedAt is nullable with no default, so a row that has never been edited keeps null here
    /// while UpdatedBy stays an empty string.
    /// </summary>
    [Column("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [Column("updated_by"), MaxLength(100)]
    public string UpdatedBy { get; set; } = string.Empty;
}
