using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace MerkezKontrol.Server.Data.Entities
{
    /// <summary>
    /// Maps to software_packages; a package's installer file plus the settings used to install it
    /// and detect whether it is present.
    /// </summary>
    [Table("software_packages")]
    public sealed class SoftwarePackageEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }
        [MaxLength(256)] [Column("name")]
        public string Name { get; set; } = "";
        [MaxLength(64)] [Column("version")]
        public string Version { get; set; } = "";
        [MaxLength(512)] [Column("description")]
        public string Description { get; set; } = "";
        [MaxLength(64)] [Column("category")]
        public string Category { get; set; } = "Genel";
        [MaxLength(512)] [Column("file_name")]
        public string FileName { get; set; } = "";
        /// <summary>
        /// Long so installers over 2 GB fit.
        /// </summary>
        [Column("file_size")]
        public long FileSize { get; set; }
        /// <summary>Silent install parametreleri. Farklı EXE'ler farklı parametre alır: /S, /qn, /silent, /VERYSILENT</summary>
        [Column("silent_install_args", TypeName = "TEXT")]
        public string SilentInstallArgs { get; set; } = "/S";
        /// <summary>Installer tipi: EXE, MSI, ZIP, PS1, BAT</summary>
        [MaxLength(16)] [Column("installer_type")]
        public string InstallerType { get; set; } = "EXE";
        /// <summary>UNC network yolu: \\sunucu\security\setup.exe (opsiyonel, yerel depo tercih edilir)</summary>
        [MaxLength(1024)] [Column("network_path")]
        public string NetworkPath { get; set; } = "";
        /// <summary>Otomatik tespit: "Name" veya "Path" — hangi yöntemle kurulu olup olmadığı tespit edilir</summary>
        [MaxLength(16)] [Column("detection_type")]
        public string DetectionType { get; set; } = "Name";
        /// <summary>Tespit değeri: uygulama adı alt-dizesi veya exe tam yolu</summary>
        [MaxLength(512)] [Column("detection_value")]
        public string DetectionValue { get; set; } = "";
        /// <summary>Tespit versiyonu karşılaştırma: "^8.0" (sembolik aralık), "4.7.*" (glob), "15.0" (tam eşleşme), boş = her versiyon</summary>
        [MaxLength(64)] [Column("detection_version")]
        public string DetectionVersion { get; set; } = "";
        /// <summary>true = havuz uygulaması (self-service), false = görev bazlı dağıtım</summary>
        [Column("is_self_service")]
        public bool IsSelfService { get; set; } = true;
        /// <summary>Yeniden başlatma gerekli mi?</summary>
        [Column("requires_restart")]
        public bool RequiresRestart { get; set; }
        /// <summary>
        /// Defaults to true, so an uploaded package is available immediately.
        /// </summary>
        [Column("is_active")]
        public bool IsActive { get; set; } = true;
        [MaxLength(128)] [Column("uploaded_by")]
        public string UploadedBy { get; set; } = "IT Admin";
        [Column("created_at")]
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
