/*
 * Maps one row of the deployment_tasks table: a named rollout of a single package id to a set of
 * targets, with counters for successes and failures and a lifecycle status. A new instance
 * defaults to Immediate mode, Active status, the UTC time of its creation and a default creator
 * label. The database assigns Id on insert, and CompletedAt stays null until someone sets it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities
{
    [Table("deployment_tasks")]
    public sealed class DeploymentTaskEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        [MaxLength(256)]
        [Column("name")]
        public string Name { get; set; } = "";

        [Column("package_id")]
        public int PackageId { get; set; }

        /// <summary>Immediate | Every30Min | Every1Hour | Every3Hours | Every6Hours | Daily</summary>
        [MaxLength(16)]
        [Column("deploy_mode")]
        public string DeployMode { get; set; } = "Immediate";

        /// <summary>
        /// TotalTargets, CompletedCount and FailedCount are independent ints, and nothing here
        /// keeps the two counters within the total.
        /// </summary>
        [Column("total_targets")]
        public int TotalTargets { get; set; }

        [Column("completed_count")]
        public int CompletedCount { get; set; }

        [Column("failed_count")]
        public int FailedCount { get; set; }

        /// <summary>Active | Completed | Cancelled</summary>
        [MaxLength(16)]
        [Column("status")]
        public string Status { get; set; } = "Active";

        [Column("created_at")]
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

        [Column("completed_at")]
        public DateTimeOffset? CompletedAt { get; set; }

        [MaxLength(128)]
        [Column("created_by")]
        public string CreatedBy { get; set; } = "IT Admin";
    }
}
