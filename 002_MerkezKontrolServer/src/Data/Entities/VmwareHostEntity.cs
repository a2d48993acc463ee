/*
 * Maps a row of vmware_hosts for one host. It records the source it was read from, its MoRef and
 * name, and its connection and power state. It also holds the model and version, CPU count and
 * speed, memory in megabytes and VM count. LastSeen starts at the time the object is built.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// VMware (ESXi/vCenter) konaklarının donanım özeti.
/// </summary>
[Table("vmware_hosts")]
public sealed class VmwareHostEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [MaxLength(128)]
    [Column("source")]
    public string Source { get; set; } = "";

    [MaxLength(128)]
    [Column("moref")]
    public string MoRef { get; set; } = "";

    [MaxLength(256)]
    [Column("name")]
    public string Name { get; set; } = "";

    [MaxLength(32)]
    [Column("connection_state")]
    public string ConnectionState { get; set; } = "";

    [MaxLength(32)]
    [Column("power_state")]
    public string PowerState { get; set; } = "";

    [MaxLength(128)]
    [Column("model")]
    public string Model { get; set; } = "";

    [MaxLength(64)]
    [Column("version")]
    public string Version { get; set; } = "";

    [Column("cpu_count")]
    public int CpuCount { get; set; }

    /// <summary>
    /// CpuMhz and MemoryMB are 64-bit, so large totals fit where a 32-bit int would overflow.
    /// </summary>
    [Column("cpu_mhz")]
    public long CpuMhz { get; set; }

    [Column("memory_mb")]
    public long MemoryMB { get; set; }

    [Column("vm_count")]
    public int VmCount { get; set; }

    [Column("last_seen")]
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}
