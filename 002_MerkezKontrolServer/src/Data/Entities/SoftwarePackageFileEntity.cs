/*
 * Maps one row of software_package_files, an extra file attached to a package through PackageId.
 * Each row records the file's original and stored names, size, target path, copy phase and
 * overwrite flag, with creator and UTC creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace MerkezKontrol.Server.Data.Entities
{
    [Table("software_package_files")]
    public sealed class SoftwarePackageFileEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }
        [Column("package_id")]
        public int PackageId { get; set; }
        [Column("file_size")]
        public long FileSize { get; set; }

        [MaxLength(200)]
        [Column("file_name")]
        public string FileName { get; set; } = "";

        /// <summary>
        /// StoredName is kept apart from FileName and allows 220 characters against 200.
        /// </summary>
        [MaxLength(220)]
        [Column("stored_name")]
        public string StoredName { get; set; } = "";

        [MaxLength(300)]
        [Column("target_path")]
        public string TargetPath { get; set; } = "";

        /// <summary>
        /// Defaults to "sonra", and any other phase value must fit in ten characters; Overwrite
        /// below defaults to true.
        /// </summary>
        [MaxLength(10)]
        [Column("copy_phase")]
        public string CopyPhase { get; set; } = "sonra";

        [Column("overwrite")]
        public bool Overwrite { get; set; } = true;

        [Column("created_at")]
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

        [MaxLength(128)]
        [Column("created_by")]
        public string CreatedBy { get; set; } = "";
    }
}
