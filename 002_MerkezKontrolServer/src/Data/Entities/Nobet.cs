/*
 * Entity Framework mappings for duty scheduling and directory group mapping. NobetEntity stores
 * one user's duty interval, with an optional facility, in nobet_kayitlari. AdGrupRolEntity maps an
 * AD group name to a role id and a facility id list in ad_grup_rolleri.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>Nöbet kaydı: belirli kullanıcı, belirli tesis (opsiyonel — boşsa tüm tesisler), zaman aralığı, not.</summary>
[Table("nobet_kayitlari")]
public sealed class NobetEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("username")]
    [MaxLength(128)]
    public string Username { get; set; } = "";

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    /// <summary>
    /// StartAt and EndAt have no initializers, so both are default(DateTimeOffset) until assigned.
    /// </summary>
    [Column("start_at")]
    public DateTimeOffset StartAt { get; set; }

    [Column("end_at")]
    public DateTimeOffset EndAt { get; set; }

    [Column("note")]
    [MaxLength(300)]
    public string Note { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";
}

/// <summary>AD grubunu bir role ve tesislere eşleyen kayıt.</summary>
[Table("ad_grup_rolleri")]
public sealed class AdGrupRolEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("group_name")]
    [MaxLength(200)]
    public string GroupName { get; set; } = "";

    /// <summary>
    /// A plain int column with no navigation property or foreign key attribute in this class.
    /// </summary>
    [Column("role_id")]
    public int RoleId { get; set; }

    /// <summary>
    /// Facility ids are kept as one string of up to 200 characters rather than as a related table.
    /// </summary>
    [Column("facility_ids")]
    [MaxLength(200)]
    public string FacilityIds { get; set; } = "";

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("auto_create")]
    public bool AutoCreate { get; set; }

    [Column("note")]
    [MaxLength(300)]
    public string Note { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";
}
