/*
 * VMware inventory is stored in two shapes: VmwareTargetEntity holds one scan source's connection
 * settings, schedule and last outcome, and VmwareVmEntity holds one reported virtual machine. Both
 * map to snake_case columns through data-annotation attributes. Every string property starts as a
 * non-null value, so new rows never carry null text.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// ---------- VMware entegrasyonu: hedef + görülen VM listesi ----------
[Table("vmware_targets")]
public sealed class VmwareTargetEntity
{
    [Key, Column("id")]
    public int Id { get; set; }

    // Görünen ad
    [MaxLength(128), Column("source")]
    public string Source { get; set; } = "";

    // "rest" (vCenter / ESXi REST) veya "snmp"
    [MaxLength(16), Column("method")]
    public string Method { get; set; } = "rest";

    [MaxLength(128), Column("username")]
    public string Username { get; set; } = "";

    [MaxLength(512), Column("password")]
    public string Password { get; set; } = "";

    // SNMP v2c community dizgisi (REST'te kullanılmaz)
    [MaxLength(512), Column("snmp_community")]
    public string SnmpCommunity { get; set; } = "public";

    [Column("is_enabled")]
    public bool IsEnabled { get; set; } = true;

    // Tarama aralığı (saat)
    [Column("interval_hours")]
    public int IntervalHours { get; set; } = 12;

    // Son taramanın sonucu
    [MaxLength(512), Column("last_result")]
    public string LastResult { get; set; } = "";

    /// <summary>
    /// Null until a scan time is written, and unlike the other fields it has no default value.
    /// </summary>
    [Column("last_scan_at")]
    public DateTimeOffset? LastScanAt { get; set; }
}

// Tarayan agent'ların en son rapor ettiği VM kaydı — kaynak başına sunucuda saklanır.
[Table("vmware_vms")]
public sealed class VmwareVmEntity
{
    [Key, Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// This is a text copy of a target's Source value. No foreign key or navigation property links
    /// this table to vmware_targets, so the link rests only on the two strings matching.
    /// </summary>
    [MaxLength(128), Column("source")]
    public string Source { get; set; } = "";

    [MaxLength(128), Column("moref")]
    public string MoRef { get; set; } = "";

    [MaxLength(256), Column("name")]
    public string Name { get; set; } = "";

    [MaxLength(128), Column("host_name")]
    public string HostName { get; set; } = "";

    [MaxLength(32), Column("power_state")]
    public string PowerState { get; set; } = "";

    [MaxLength(256), Column("guest_os")]
    public string GuestOs { get; set; } = "";

    [Column("cpu_count")]
    public int CpuCount { get; set; }

    /// <summary>
    /// Sizes use long, so values beyond the int range still fit, such as memory in MB above
    /// 2,147,483,647.
    /// </summary>
    [Column("memory_mb")]
    public long MemoryMB { get; set; }

    [Column("disk_gb")]
    public long DiskGB { get; set; }

    [MaxLength(64), Column("ip_address")]
    public string IpAddress { get; set; } = "";

    [MaxLength(64), Column("tools_status")]
    public string ToolsStatus { get; set; } = "";

    [MaxLength(128), Column("uuid")]
    public string Uuid { get; set; } = "";

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed, not the time it is saved.
    /// </summary>
    [Column("last_seen")]
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}
