/*
 * Maps one row of software_deployments, the install of one package on one agent machine. It tracks
 * a status that starts as Pending, a result message, a progress value, and creation and completion
 * times. TaskId links a row to a task when set, and because it is nullable a row can also exist
 * without one.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("software_deployments")]
    public sealed class SoftwareDeploymentEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        [Column("package_id")]
        public int PackageId { get; set; }

        [MaxLength(128)] [Column("agent_id")]
        public string AgentId { get; set; } = "";

        [MaxLength(128)] [Column("machine_name")]
        public string MachineName { get; set; } = "";

        [MaxLength(32)]
        [Column("status")]
        public string Status { get; set; } = "Pending";

        /// <summary>
        /// Mapped to a TEXT column, so the message is not limited by a MaxLength.
        /// </summary>
        [Column("result_message", TypeName = "TEXT")]
        public string ResultMessage { get; set; } = "";

        [Column("created_at")]
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

        [Column("completed_at")]
        public DateTimeOffset? CompletedAt { get; set; }

        [Column("task_id")]
        public int? TaskId { get; set; }

        /// <summary>Ilerleme yüzdesi: 0-100.</summary>
        [Column("progress")]
        public int Progress { get; set; }

        /// <summary>Bu dagitimi baslatan admin kullanici.</summary>
        [MaxLength(100)] [Column("deployed_by")]
        public string DeployedBy { get; set; } = "";
    }
}
