/*
 * Maps one agent machine per row of the agents table, keyed by AgentId. A row holds the machine's
 * identity and network address, a snapshot of CPU, memory and disk use, and the signed-in user. It
 * also holds status and seen times plus facility, rename, maintenance and purchase details. Most
 * string fields default to empty; KunyeNo and PreviousMachineName may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("agents")]
public sealed class AgentEntity
{
    /// <summary>
    /// AgentId is the primary key, up to 64 characters; an unset AgentId is empty, so it must be
    /// assigned before saving.
    /// </summary>
    [Key]
    [MaxLength(64)]
    [Column("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("machine_name")]
    public string MachineName { get; set; } = string.Empty;

    [MaxLength(128)]
    [Column("domain_name")]
    public string DomainName { get; set; } = string.Empty;

    [MaxLength(45)]
    [Column("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    [MaxLength(20)]
    [Column("mac_address")]
    public string MacAddress { get; set; } = string.Empty;

    [MaxLength(256)]
    [Column("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    [Column("cpu_usage")]
    public double CpuUsage { get; set; }

    /// <summary>
    /// Memory figures are doubles in megabytes, while disk figures are longs in bytes, so the units
    /// differ between them.
    /// </summary>
    [Column("memory_usage_mb")]
    public double MemoryUsageMb { get; set; }

    [Column("total_memory_mb")]
    public double TotalMemoryMb { get; set; }

    [Column("disk_free_bytes")]
    public long DiskFreeBytes { get; set; }

    [Column("disk_total_bytes")]
    public long DiskTotalBytes { get; set; }

    [MaxLength(128)]
    [Column("active_user")]
    public string ActiveUser { get; set; } = string.Empty;

    /// <summary>
    /// MonitorCount starts at 1 and AgentVersion at "1.0.0" on a new object.
    /// </summary>
    [Column("monitor_count")]
    public int MonitorCount { get; set; } = 1;

    [MaxLength(16)]
    [Column("agent_version")]
    public string AgentVersion { get; set; } = "1.0.0";

    [Column("status")]
    public int Status { get; set; }

    /// <summary>
    /// FirstSeen and LastSeen both default to the UTC time the object is built.
    /// </summary>
    [Column("first_seen")]
    public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;

    [Column("last_seen")]
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

    [Column("acilis_zamani")]
    public DateTimeOffset? AcilisZamani { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [MaxLength(256)]
    [Column("computer_description")]
    public string ComputerDescription { get; set; } = "";

    [MaxLength(64)]
    [Column("machine_key")]
    public string MachineKey { get; set; } = "";

    [MaxLength(20)]
    [Column("kunye_no")]
    public string? KunyeNo { get; set; } = null;

    [Column("is_maintenance")]
    public bool IsMaintenance { get; set; }

    [Column("kritik_izleme")]
    public bool KritikIzleme { get; set; }

    [Column("kritik_dusme_bildirimi")]
    public DateTimeOffset? KritikDusmeBildirimi { get; set; }

    [MaxLength(128)]
    [Column("previous_machine_name")]
    public string? PreviousMachineName { get; set; }

    [Column("renamed_at")]
    public DateTimeOffset? RenamedAt { get; set; }

    [MaxLength(32)]
    [Column("reported_facility_code")]
    public string ReportedFacilityCode { get; set; } = "";

    /// <summary>
    /// FacilityId is nullable, so an agent can exist with no facility linked.
    /// </summary>
    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(16)]
    [Column("facility_source")]
    public string FacilitySource { get; set; } = "";

    /// <summary>
    /// Purchase and warranty dates use DateTime rather than DateTimeOffset and are null when
    /// unknown.
    /// </summary>
    [Column("purchase_date")]
    public DateTime? PurchaseDate { get; set; }

    [Column("warranty_end")]
    public DateTime? WarrantyEnd { get; set; }

    [MaxLength(150)]
    [Column("supplier")]
    public string Supplier { get; set; } = "";
}
