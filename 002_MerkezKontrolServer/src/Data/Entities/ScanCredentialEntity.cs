/*
 * Maps one row of scan_credentials, a labelled login for scans whose kind is given by the type
 * column. One shape serves every kind: WMI and SSH rows use Username, PasswordEncrypted and
 * Domain, SNMP rows use SnmpCommunity, and fields a kind does not use stay empty strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace MerkezKontrol.Server.Data.Entities
{
    [Table("scan_credentials")]
    public sealed class ScanCredentialEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }
        [MaxLength(128)]
        [Column("label")]
        public string Label { get; set; } = string.Empty;      // "Domain Admin", "Local Admin", "ESXi Root"
        [MaxLength(32)]
        [Column("credential_type")]
        public string CredentialType { get; set; } = "WMI";
        // WMI, SNMP_v1, SNMP_v2c, SNMP_v3, SSH

        // WMI / SSH fields
        [MaxLength(128)]
        [Column("username")]
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Holds up to 512 characters of stored text; the entity keeps the value as given and does
        /// no encryption itself.
        /// </summary>
        [MaxLength(512)]
        [Column("password_encrypted")]
        public string PasswordEncrypted { get; set; } = string.Empty;

        [MaxLength(128)]
        [Column("domain")]
        public string Domain { get; set; } = string.Empty;     // WMI: LAB.LOCAL

        // SNMP fields
        [MaxLength(512)]
        [Column("snmp_community")]
        public string SnmpCommunity { get; set; } = string.Empty; // "public", "private"

        /// <summary>
        /// New rows start active, with the UTC time of object creation as CreatedAt.
        /// </summary>
        [Column("is_active")]
        public bool IsActive { get; set; } = true;
        [Column("created_at")]
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
