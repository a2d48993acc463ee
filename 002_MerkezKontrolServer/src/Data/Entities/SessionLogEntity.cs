/*
 * Maps one row of session_logs, a single login or logout event for a user on an agent's machine.
 * The database assigns Id, a long, on insert. A new row defaults to a Login event stamped with the
 * UTC time of object creation, stored as a DateTime without offset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("session_logs")]
    public sealed class SessionLogEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public long Id { get; set; }

        [Column("agent_id")]
        [MaxLength(128)]
        public string AgentId { get; set; } = "";

        [Column("machine_name")]
        [MaxLength(128)]
        public string MachineName { get; set; } = "";

        [Column("username")]
        [MaxLength(200)]
        public string Username { get; set; } = "";

        [Column("event_type")]
        [MaxLength(20)]
        public string EventType { get; set; } = "Login";  // Login / Logout

        [Column("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
