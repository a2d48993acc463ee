/*
 * Describes one file distribution job in dosya_dagitimlari: the file's name, where it is stored,
 * the path it targets, its size, an Overwrite switch, running counters and an overall Status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("dosya_dagitimlari")]
public sealed class DosyaDagitimEntity
{
    [Key, Column("id")] public int Id { get; set; }

    [Column("name"), MaxLength(200)] public string Name { get; set; } = "";
    [Column("file_name"), MaxLength(200)] public string FileName { get; set; } = "";
    [Column("stored_path"), MaxLength(400)] public string StoredPath { get; set; } = "";
    [Column("target_path"), MaxLength(400)] public string TargetPath { get; set; } = "";
    [Column("size_bytes")] public long SizeBytes { get; set; }
    /// <summary>
    /// Overwrite starts true unless the creator sets it false.
    /// </summary>
    [Column("overwrite")] public bool Overwrite { get; set; } = true;

    /// <summary>
    /// TotalTargets, SuccessCount and FailCount are plain ints with no constraint between them, so
    /// this class does not enforce SuccessCount + FailCount ≤ TotalTargets.
    /// </summary>
    [Column("total_targets")] public int TotalTargets { get; set; }
    [Column("success_count")] public int SuccessCount { get; set; }
    [Column("fail_count")] public int FailCount { get; set; }

    /// <summary>
    /// Status is free text that defaults to Bekliyor and is capped at 20 characters.
    /// </summary>
    [Column("status"), MaxLength(20)] public string Status { get; set; } = "Bekliyor";
    [Column("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    [Column("created_by"), MaxLength(128)] public string CreatedBy { get; set; } = "";
}
