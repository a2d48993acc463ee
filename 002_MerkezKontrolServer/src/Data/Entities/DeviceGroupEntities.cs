/*
 * Maps device groups to device_groups and their members to device_group_members. A member row
 * points at its group only through the GroupId integer and names its device by a free-form
 * DeviceIdentifier string. Neither class declares a navigation property, so a group's members are
 * found by querying member rows on GroupId. Consent is recorded per member, next to the group's
 * RequiresConsent flag.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("device_groups")]
public sealed class DeviceGroupEntity
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
    public int Id { get; set; }

    [MaxLength(128), Column("name")]           public string Name           { get; set; } = string.Empty;
    [MaxLength(512), Column("description")]    public string Description    { get; set; } = string.Empty;
    [MaxLength(32),  Column("group_type")]     public string GroupType      { get; set; } = "Default";  // Default | Laboratory | Conference
    [MaxLength(64),  Column("icon_color")]     public string IconColor      { get; set; } = "#3b82f6";
    [Column("is_active")]                      public bool   IsActive       { get; set; } = true;
    [Column("requires_consent")]               public bool   RequiresConsent { get; set; } = false;
    [Column("created_at")]                     public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

[Table("device_group_members")]
public sealed class DeviceGroupMemberEntity
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
    public int Id { get; set; }

    [Column("group_id")]                       public int    GroupId         { get; set; }
    /// <summary>
    /// The identifier is limited to 64 characters; the kind of device it names is kept separately
    /// in DeviceType, which defaults to Computer.
    /// </summary>
    [MaxLength(64),  Column("device_identifier")] public string DeviceIdentifier { get; set; } = string.Empty;
    [MaxLength(32),  Column("device_type")]   public string DeviceType      { get; set; } = "Computer"; // Computer | Laptop | Projector | NetworkDevice | Other
    [Column("consent_given")]                  public bool   ConsentGiven   { get; set; } = false;
    /// <summary>
    /// ConsentDate stays null until consent is recorded, while ConsentGivenBy defaults to an empty
    /// string rather than null.
    /// </summary>
    [Column("consent_date")]                   public DateTimeOffset? ConsentDate { get; set; }
    [MaxLength(128), Column("consent_given_by")] public string ConsentGivenBy { get; set; } = string.Empty;
    [Column("added_at")]                       public DateTimeOffset AddedAt  { get; set; } = DateTimeOffset.UtcNow;
}
