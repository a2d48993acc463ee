/*
 * Defines a named group of subnets with a display color and an active flag, plus network discovery
 * settings such as group type, location, SNMP community and scan interval.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("ip_groups")]
public sealed class IpGroupEntity
{
    [Key, Column("id"), DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [MaxLength(128), Column("name")]               public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Subnets is a single string of up to 1024 characters, and this class neither parses nor
    /// validates it.
    /// </summary>
    [MaxLength(1024), Column("subnets")]           public string Subnets { get; set; } = string.Empty;
    [MaxLength(512), Column("description")]        public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Color defaults to the hex string #3b82f6.
    /// </summary>
    [MaxLength(32), Column("color")]               public string Color { get; set; } = "#3b82f6";
    [Column("is_active")]                          public bool IsActive { get; set; } = true;

    // SNMP / Ağ keşfi alanları
    [MaxLength(32), Column("group_type")]          public string GroupType { get; set; } = "mixed";
    [MaxLength(256), Column("location")]           public string Location { get; set; } = string.Empty;
    /// <summary>
    /// SnmpCommunity defaults to public, the common SNMP read community.
    /// </summary>
    [MaxLength(512), Column("snmp_community")]     public string SnmpCommunity { get; set; } = "public";
    /// <summary>
    /// ScanIntervalHours defaults to 24, and LastScanAt stays null until set, so a group that was
    /// never scanned has no timestamp.
    /// </summary>
    [Column("scan_interval_hours")]                public int ScanIntervalHours { get; set; } = 24;
    [Column("last_scan_at")]                       public DateTimeOffset? LastScanAt { get; set; }
    [Column("created_at")]                         public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
