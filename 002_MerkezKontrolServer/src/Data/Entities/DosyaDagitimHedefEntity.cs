/*
 * Holds one per-agent target row of a distribution job, with its own Status, Message and machine
 * name, and the job's id kept in DagitimId as a plain int with no navigation property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("dosya_dagitim_hedefleri")]
public sealed class DosyaDagitimHedefEntity
{
    [Key, Column("id")] public int Id { get; set; }
    [Column("dagitim_id")] public int DagitimId { get; set; }
    [Column("agent_id"), MaxLength(64)] public string AgentId { get; set; } = "";
    [Column("machine_name"), MaxLength(128)] public string MachineName { get; set; } = "";
    [Column("status"), MaxLength(20)] public string Status { get; set; } = "Bekliyor";
    [Column("message"), MaxLength(500)] public string Message { get; set; } = "";
    /// <summary>
    /// UpdatedAt is nullable with no default, so it stays null until something sets it.
    /// </summary>
    [Column("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}
