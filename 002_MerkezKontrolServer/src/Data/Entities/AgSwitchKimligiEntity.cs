/*
 * Keeps one record per scanned switch in ag_switch_kimlikleri: its IP, SNMP system name, a MAC
 * list, its neighbour count and the scan time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Switch kimligi (L5 ag-intel): SNMP sysName, switchten elde edilen
/// MAC listesi ve komsu sayisi.
/// </summary>
[Table("ag_switch_kimlikleri")]
public sealed class AgSwitchKimligiEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [MaxLength(45)]
    [Column("switch_ip")]
    public string SwitchIp { get; set; } = "";

    [MaxLength(128)]
    [Column("sistem_adi")]
    public string SistemAdi { get; set; } = "";

    /// <summary>
    /// MacListesi is nullable and stored in a text column with no length limit, unlike the
    /// length-limited strings.
    /// </summary>
    [Column("mac_listesi", TypeName = "text")]
    public string? MacListesi { get; set; }

    [Column("komsu_sayisi")]
    public int KomsuSayisi { get; set; }

    [Column("son_tarama")]
    public DateTimeOffset SonTarama { get; set; } = DateTimeOffset.UtcNow;
}
