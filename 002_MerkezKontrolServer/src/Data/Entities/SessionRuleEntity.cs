/*
 * Maps one row of session_rules, a limit on concurrent sessions for a named user or PC, together
 * with a description, an active flag and the creator's name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("session_rules")]
    public sealed class SessionRuleEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        [Column("rule_type")]
        [MaxLength(16)]
        public string RuleType { get; set; } = "user"; // "user" or "pc"

        [Column("target_name")]
        [MaxLength(200)]
        public string TargetName { get; set; } = "";

        /// <summary>
        /// A new rule is a user rule that allows one session; the int is not range-checked here, so
        /// zero or negative values are stored as given.
        /// </summary>
        [Column("max_sessions")]
        public int MaxSessions { get; set; } = 1;

        [Column("description")]
        [MaxLength(512)]
        public string Description { get; set; } = "";

        [Column("is_active")]
        public bool IsActive { get; set; } = true;

        [Column("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        [Column("created_by")]
        [MaxLength(64)]
        public string CreatedBy { get; set; } = "";
    }
}
