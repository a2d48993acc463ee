/*
 * Maps one row of the printers table. A row holds what was read from the device (vendor, model,
 * serial, firmware, SNMP sysObjectID), its address, status and toner data, the switch port it is
 * linked to, and discovery timestamps. Every string column starts as a non-null value, so empty
 * text rather than null marks an unknown field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace MerkezKontrol.Server.Data.Entities
{
    [Table("printers")]
    public sealed class PrinterEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a printer can be stored with no facility link.
        /// </summary>
        [Column("facility_id")]
        public int? FacilityId { get; set; }
        [MaxLength(128), Column("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// 45 characters fits the longest textual IPv6 form, one with an embedded IPv4 tail, while
        /// dotted IPv4 needs at most 15.
        /// </summary>
        [MaxLength(45), Column("ip_address")]
        public string IpAddress { get; set; } = "";
        /// <summary>
        /// A colon-separated MAC such as 00:11:22:33:44:55 is 17 characters, within the 20 allowed.
        /// </summary>
        [MaxLength(20), Column("mac_address")]
        public string MacAddress { get; set; } = "";
        [MaxLength(128), Column("manufacturer")]
        public string Manufacturer { get; set; } = "";
        [MaxLength(128), Column("model")]
        public string Model { get; set; } = "";
        [MaxLength(128), Column("serial_number")]
        public string SerialNumber { get; set; } = "";
        [MaxLength(64), Column("status")]
        public string Status { get; set; } = "";       // Idle / Printing / Error / Offline
        /// <summary>
        /// Defaults to an empty JSON array, so a reader can parse it before any toner data arrives;
        /// the serialized array must fit in 512 characters.
        /// </summary>
        [MaxLength(512), Column("toner_info_json")]
        public string TonerInfoJson { get; set; } = "[]"; // JSON array of TonerInfo
        [MaxLength(256), Column("location")]
        public string Location { get; set; } = "";      // kat/departman
        [MaxLength(128), Column("firmware_version")]
        public string FirmwareVersion { get; set; } = "";
        [MaxLength(256), Column("sys_object_id")]
        public string SysObjectId { get; set; } = "";    // SNMP sysObjectID

        /// <summary>
        /// LLDP üzerinden tespit edilen bağlı switch IP'si (boşsa tespit yapılamamış).
        /// </summary>
        [MaxLength(45), Column("connected_switch_ip")]
        public string ConnectedSwitchIp { get; set; } = "";

        /// <summary>
        /// LLDP üzerinden tespit edilen switch port numarası (ifIndex string'i, ör. "24").
        /// </summary>
        [MaxLength(64), Column("connected_switch_port")]
        public string ConnectedSwitchPort { get; set; } = "";

        /// <summary>
        /// LLDP üzerinden tespit edilen switch yönetim IP'si sahipliğinde bilinen switch adı.
        /// </summary>
        [MaxLength(64), Column("connected_switch_name")]
        public string ConnectedSwitchName { get; set; } = "";

        /// <summary>
        /// FirstDiscovered and LastSeen each take UtcNow when the object is built, through two
        /// separate reads, so a new record starts with them equal or a tick apart.
        /// </summary>
        [Column("first_discovered")]
        public DateTimeOffset FirstDiscovered { get; set; } = DateTimeOffset.UtcNow;

        [Column("last_seen")]
        public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

        [Column("total_pages")]
        public long TotalPages { get; set; }

        [Column("is_online")]
        public bool IsOnline { get; set; }

        [MaxLength(64), Column("kunye_no")]
        public string KunyeNo { get; set; } = "";
    }
}
