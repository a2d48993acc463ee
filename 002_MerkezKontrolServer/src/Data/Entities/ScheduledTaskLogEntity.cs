/*
 * Maps one row of scheduled_task_logs, one result from one agent for a scheduled task, linked by
 * TaskId and keyed by a long identity id. A new entry defaults to status OK and a UTC timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("scheduled_task_logs")]
    public sealed class ScheduledTaskLogEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public long Id { get; set; }

        [Column("task_id")]
        public int TaskId { get; set; }

        [Column("agent_id")]
        [MaxLength(128)]
        public string AgentId { get; set; } = "";

        [Column("machine_name")]
        [MaxLength(128)]
        public string MachineName { get; set; } = "";

        /// <summary>
        /// A MySQL text column with no MaxLength on the property, holding the command output.
        /// </summary>
        [Column("output", TypeName = "text")]
        public string Output { get; set; } = "";

        [Column("status")]
        [MaxLength(20)]
        public string Status { get; set; } = "OK"; // OK | ERROR | SENT

        [Column("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
