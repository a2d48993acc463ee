/*
 * Entity Framework mapping for one remote session row in oturum_kayitlari. StartedAt defaults to
 * construction time, EndedAt stays null until set, and the frame and byte totals start at zero.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>Uzak oturum kaydı — kim, hangi makine, ne zaman, ne kadar sürdü, kaç frame/byte.</summary>
[Table("oturum_kayitlari")]
public sealed class OturumKaydiEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = "";

    /// <summary>
    /// Nullable, so a session can be stored without a facility.
    /// </summary>
    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [Column("started_by")]
    [MaxLength(128)]
    public string StartedBy { get; set; } = "";

    [Column("remote_user")]
    [MaxLength(128)]
    public string RemoteUser { get; set; } = "";

    [Column("started_at")]
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("ended_at")]
    public DateTimeOffset? EndedAt { get; set; }

    [Column("frame_count")]
    public int FrameCount { get; set; }

    /// <summary>
    /// long because a byte total can pass int's 2,147,483,647 limit, about 2 GiB, within one
    /// session.
    /// </summary>
    [Column("size_bytes")]
    public long SizeBytes { get; set; }

    [Column("folder")]
    [MaxLength(200)]
    public string Folder { get; set; } = "";

    [Column("note")]
    [MaxLength(300)]
    public string Note { get; set; } = "";
}
