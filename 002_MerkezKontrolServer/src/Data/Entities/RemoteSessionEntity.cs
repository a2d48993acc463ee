/*
 * Maps one row of remote_sessions, recording which admin opened a session of a given type to which
 * agent and machine, when it started and when it ended. A new instance defaults to the
 * RemoteDesktop type and starts at the UTC time it was created.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("remote_sessions")]
    public sealed class RemoteSessionEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [MaxLength(64)]
        [Column("agent_id")]
        public string AgentId { get; set; } = string.Empty;

        [MaxLength(128)]
        [Column("machine_name")]
        public string MachineName { get; set; } = string.Empty;

        [MaxLength(128)]
        [Column("admin_user")]
        public string AdminUser { get; set; } = string.Empty;

        [Column("started_at")]
        public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

        [Column("ended_at")]
        public DateTimeOffset? EndedAt { get; set; }

        /// <summary>
        /// Stored on its own; nothing here derives it from StartedAt and EndedAt, so it stays 0
        /// until set.
        /// </summary>
        [Column("duration_seconds")]
        public int DurationSeconds { get; set; }

        [MaxLength(32)]
        [Column("session_type")]
        public string SessionType { get; set; } = "RemoteDesktop";
    }
}
