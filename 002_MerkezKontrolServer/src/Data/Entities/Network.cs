/*
 * Entity Framework mappings for the network side. NetworkDeviceEntity holds one discovered device
 * row in network_devices with its addresses, SNMP-style identity fields, status and optional
 * facility. NetworkCredentialEntity holds a named username, password and domain set for an IP
 * range in network_credentials. The two classes share no key or navigation property. A new device
 * row starts with FirstDiscovered and LastSeen both set to its construction time, and its strings
 * default to empty except SnmpCommunity and the nullable SshDetailJson and HaritaGrubu.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>Ag kesfi ile bulunan ag cihazi.</summary>
[Table("network_devices")]
public sealed class NetworkDeviceEntity
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [MaxLength(128)]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 45 characters fits the longest textual IPv6 address, one with an embedded IPv4 tail such as
    /// ffff:ffff:ffff:ffff:ffff:ffff:255.255.255.255.
    /// </summary>
    [MaxLength(45)]
    [Column("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// A colon-separated MAC such as 00:11:22:33:44:55 is 17 characters, within the 20-character
    /// limit.
    /// </summary>
    [MaxLength(20)]
    [Column("mac_address")]
    public string MacAddress { get; set; } = string.Empty;

    [MaxLength(64)]
    [Column("device_type")]
    public string DeviceType { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("model")]
    public string Model { get; set; } = string.Empty;

    [MaxLength(256)]
    [Column("location")]
    public string Location { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("firmware_version")]
    public string FirmwareVersion { get; set; } = string.Empty;

    [MaxLength(64)]
    [Column("sys_object_id")]
    public string SysObjectId { get; set; } = string.Empty;

    [MaxLength(256)]
    [Column("sys_contact")]
    public string SysContact { get; set; } = string.Empty;

    [Column("first_discovered")]
    public DateTimeOffset FirstDiscovered { get; set; } = DateTimeOffset.UtcNow;

    [Column("last_seen")]
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

    [Column("is_managed")]
    public bool IsManaged { get; set; }

    [Column("port_count")]
    public int PortCount { get; set; }

    [Column("sys_uptime")]
    public long SysUpTime { get; set; }

    [Column("is_online")]
    public bool IsOnline { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(64)]
    [Column("snmp_community")]
    public string SnmpCommunity { get; set; } = "public";

    /// <summary>
    /// No MaxLength is set, so the column length is left to the provider's default for a string.
    /// </summary>
    [Column("ssh_detail_json")]
    public string? SshDetailJson { get; set; }

    [MaxLength(64)]
    [Column("kunye_no")]
    public string KunyeNo { get; set; } = "";

    [MaxLength(128)]
    [Column("serial_number")]
    public string SerialNumber { get; set; } = "";

    [MaxLength(128)]
    [Column("hardware_revision")]
    public string HardwareRevision { get; set; } = "";

    [MaxLength(128)]
    [Column("harita_grubu")]
    public string? HaritaGrubu { get; set; }

    [MaxLength(512)]
    [Column("sys_descr")]
    public string SysDescr { get; set; } = "";
}

/// <summary>Ag cihazlarina baglanmak icin kaydedilen ag kimlik bilgileri.</summary>
[Table("network_credentials")]
public sealed class NetworkCredentialEntity
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [MaxLength(128)]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [MaxLength(256)]
    [Column("ip_range")]
    public string IpRange { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("username")]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Holds whatever string is assigned, up to 256 characters; this class applies no conversion to
    /// it.
    /// </summary>
    [MaxLength(256)]
    [Column("password_encrypted")]
    public string PasswordEncrypted { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("domain")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Starts true, so a new credential counts as active unless it is cleared.
    /// </summary>
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
