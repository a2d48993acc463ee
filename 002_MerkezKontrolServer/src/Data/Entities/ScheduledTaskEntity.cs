/*
 * Maps one row of scheduled_tasks: a command of a given type sent to a list of agents, either once
 * at ScheduledAt or repeatedly per ScheduleType and CronExpression, with last and next run times
 * and an enable flag. These times are plain DateTime values with no offset, so the time zone is
 * left to the callers. CreatedAt defaults to UTC, while ScheduledAt is commented as Istanbul local
 * time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("scheduled_tasks")]
    public sealed class ScheduledTaskEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        [Column("name")]
        [MaxLength(200)]
        public string Name { get; set; } = "";

        [Column("command")]
        [MaxLength(2000)]
        public string Command { get; set; } = "";

        [Column("command_type")]
        [MaxLength(20)]
        public string CommandType { get; set; } = "cmd"; // cmd | powershell | message | open_url

        /// <summary>
        /// MySQL mediumtext holds up to 16 MB, so the list has no practical length cap; "a1,a2,a3"
        /// names three agents.
        /// </summary>
        [Column("target_agents", TypeName = "mediumtext")]
        public string TargetAgents { get; set; } = ""; // comma-separated agentIds

        [Column("cron_expression")]
        [MaxLength(100)]
        public string CronExpression { get; set; } = ""; // empty = one-time

        [Column("schedule_type")]
        [MaxLength(20)]
        public string ScheduleType { get; set; } = "once"; // once | daily | weekly | cron

        [Column("scheduled_at")]
        public DateTime? ScheduledAt { get; set; } // Europe/Istanbul — one-time only

        [Column("last_run_at")]
        public DateTime? LastRunAt { get; set; }

        [Column("next_run_at")]
        public DateTime? NextRunAt { get; set; }

        [Column("is_enabled")]
        public bool IsEnabled { get; set; } = true;

        [Column("created_by")]
        [MaxLength(100)]
        public string CreatedBy { get; set; } = "";

        [Column("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
