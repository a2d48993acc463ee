/*
 * Maps one row of scan_logs, recording a scan run by type and group with its status, message,
 * device count and duration in milliseconds. Of the two timestamps, only CompletedAt is nullable.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("scan_logs")]
    public sealed class ScanLogEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [Column("scan_type")]
        [MaxLength(64)]
        public string ScanType { get; set; } = "";

        [Column("group_name")]
        [MaxLength(256)]
        public string GroupName { get; set; } = "";

        [Column("status")]
        [MaxLength(32)]
        public string Status { get; set; } = "";

        [Column("message")]
        [MaxLength(2048)]
        public string Message { get; set; } = "";

        [Column("devices_found")]
        public int DevicesFound { get; set; }

        [Column("duration_ms")]
        public long DurationMs { get; set; }

        /// <summary>
        /// Has no initializer, so unless set it stays default(DateTimeOffset): year 1 at offset
        /// zero.
        /// </summary>
        [Column("started_at")]
        public DateTimeOffset StartedAt { get; set; }

        [Column("completed_at")]
        public DateTimeOffset? CompletedAt { get; set; }
    }
}
