/*
 * Maps one row of the switch_port_mappings table, which describes a single switch port. A row
 * holds the switch, the device and VLAN seen behind the port, the port's state and speed text, and
 * its traffic and error counters. Every string starts empty rather than null, so a row saved
 * without setting one still fills each column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Switch portu → cihaz/VLAN eşlemesi.
/// </summary>
[Table("switch_port_mappings")]
public sealed class SwitchPortMappingEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// 45 characters fit the longest text form of an IPv6 address, so this column can hold IPv4 or
    /// IPv6 addresses. ConnectedIp uses the same limit.
    /// </summary>
    [MaxLength(45)]
    [Column("switch_ip")]
    public string SwitchIp { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("switch_name")]
    public string SwitchName { get; set; } = string.Empty;

    [Column("port_index")]
    public int PortIndex { get; set; }

    [MaxLength(64)]
    [Column("port_name")]
    public string PortName { get; set; } = string.Empty;

    /// <summary>
    /// 20 characters leave room for the 17-character colon-separated form of a MAC address. PortMac
    /// has the same limit.
    /// </summary>
    [MaxLength(20)]
    [Column("mac_address")]
    public string MacAddress { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("connected_device")]
    public string ConnectedDevice { get; set; } = string.Empty;

    [MaxLength(45)]
    [Column("connected_ip")]
    public string ConnectedIp { get; set; } = string.Empty;

    [Column("vlan_id")]
    public int VlanId { get; set; }

    [MaxLength(64)]
    [Column("vlan_name")]
    public string VlanName { get; set; } = string.Empty;

    [MaxLength(16)]
    [Column("port_status")]
    public string PortStatus { get; set; } = string.Empty;

    [MaxLength(16)]
    [Column("port_speed")]
    public string PortSpeed { get; set; } = string.Empty;

    // Arayüzün yönetici (açık/kapalı) durumu.
    [MaxLength(16)]
    [Column("admin_status")]
    public string AdminStatus { get; set; } = string.Empty;

    // Yerel arayüzün donanım adresi.
    [MaxLength(20)]
    [Column("port_mac")]
    public string PortMac { get; set; } = string.Empty;

    // Arayüz türü adı.
    [MaxLength(32)]
    [Column("if_type_name")]
    public string IfTypeName { get; set; } = string.Empty;

    [Column("mtu")]
    public int Mtu { get; set; }

    /// <summary>
    /// The traffic and error counters from here down are 64-bit. Totals past 4,294,967,295, which
    /// would overflow a 32-bit column, still fit.
    /// </summary>
    [Column("in_octets")]
    public long InOctets { get; set; }

    [Column("out_octets")]
    public long OutOctets { get; set; }

    [Column("in_ucast_pkts")]
    public long InUcastPkts { get; set; }

    [Column("out_ucast_pkts")]
    public long OutUcastPkts { get; set; }

    [Column("in_errors")]
    public long InErrors { get; set; }

    [Column("out_errors")]
    public long OutErrors { get; set; }

    [Column("in_discards")]
    public long InDiscards { get; set; }

    [Column("out_discards")]
    public long OutDiscards { get; set; }

    // Son oper-durum değişimi.
    [Column("if_last_change")]
    public long IfLastChange { get; set; }

    /// <summary>
    /// UtcNow is read when the object is constructed, not when it is saved. Set LastScan explicitly
    /// when the scan time differs from the construction time.
    /// </summary>
    [Column("last_scan")]
    public DateTimeOffset LastScan { get; set; } = DateTimeOffset.UtcNow;
}
