/*
 * Maps one row of usb_device_logs: a USB device event on an agent's machine, with the device's
 * identifiers, the active user and the time it was logged. Id is 64-bit and generated by the
 * database, and every text column starts empty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("usb_device_logs")]
public sealed class UsbDeviceLogEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public long Id { get; set; }

    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = "";

    [Column("machine_name")]
    [MaxLength(128)]
    public string MachineName { get; set; } = "";

    [Column("device_id")]
    [MaxLength(500)]
    public string DeviceId { get; set; } = "";

    [Column("device_name")]
    [MaxLength(300)]
    public string DeviceName { get; set; } = "";

    [Column("manufacturer")]
    [MaxLength(200)]
    public string Manufacturer { get; set; } = "";

    [Column("device_type")]
    [MaxLength(100)]
    public string DeviceType { get; set; } = "";

    [Column("serial_number")]
    [MaxLength(200)]
    public string SerialNumber { get; set; } = "";

    /// <summary>
    /// A new entry defaults to "Connected" unless the caller sets another event type.
    /// </summary>
    [Column("event_type")]
    [MaxLength(20)]
    public string EventType { get; set; } = "Connected";

    [Column("active_user")]
    [MaxLength(100)]
    public string ActiveUser { get; set; } = "";

    /// <summary>
    /// This is a DateTime taken from DateTime.UtcNow when the object is built, unlike the
    /// DateTimeOffset timestamps in the other entities.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
