/*
 * Holds one row per scanned switch port in ag_baglantilari: the port name and bridge number, a
 * neighbour seen through LLDP or CDP, link speed and state, MAC and error counts, and a JSON list
 * of devices seen on the port. Every string column defaults to empty except GorulenCihazlar, the
 * only one that can be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Switch port baglantisi — LLDP/CDP/MAC bilgisi (L5). switch_ip+port_index
/// ile eslesir, tarama ile doldurulur.
/// </summary>
[Table("ag_baglantilari")]
public sealed class AgBaglantisiEntity
{
    /// <summary>
    /// The database assigns Id on insert, so new objects leave it at zero.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// 45 characters fits the longest textual IPv6 address, so both IPv4 and IPv6 addresses fit.
    /// </summary>
    [MaxLength(45)]
    [Column("switch_ip")]
    public string SwitchIp { get; set; } = "";

    [Column("port_index")]
    public int PortIndex { get; set; }

    [MaxLength(128)]
    [Column("port_adi")]
    public string PortAdi { get; set; } = "";

    /// <summary>Bridge portu (BRIDGE-MIB / dot1dBasePortIfIndex).</summary>
    [Column("kopru_portu")]
    public int KopruPortu { get; set; }

    /// <summary>Topoloji kaynagi: "lldp" | "cdp".</summary>
    [MaxLength(8)]
    [Column("kaynak")]
    public string Kaynak { get; set; } = "";

    [MaxLength(128)]
    [Column("komsu_ad")]
    public string KomsuAd { get; set; } = "";

    [MaxLength(128)]
    [Column("komsu_port")]
    public string KomsuPort { get; set; } = "";

    [MaxLength(64)]
    [Column("komsu_kimlik")]
    public string KomsuKimlik { get; set; } = "";

    [MaxLength(45)]
    [Column("komsu_ip")]
    public string KomsuIp { get; set; } = "";

    [MaxLength(255)]
    [Column("komsu_tanim")]
    public string KomsuTanim { get; set; } = "";

    [MaxLength(16)]
    [Column("komsu_turu")]
    public string KomsuTuru { get; set; } = "";

    [MaxLength(16)]
    [Column("port_hizi")]
    public string PortHizi { get; set; } = "";

    [MaxLength(16)]
    [Column("port_durumu")]
    public string PortDurumu { get; set; } = "";

    /// <summary>Portta gorulen cihazlar (JSON).</summary>
    [Column("gorulen_cihazlar", TypeName = "text")]
    public string? GorulenCihazlar { get; set; }

    [Column("uplink")]
    public bool Uplink { get; set; }

    [Column("mac_sayisi")]
    public int MacSayisi { get; set; }

    /// <summary>
    /// The error count uses long, unlike the int MAC count, so large port counters fit.
    /// </summary>
    [Column("hata_sayisi")]
    public long HataSayisi { get; set; }

    /// <summary>
    /// Defaults to the UTC time the object is built, not the time the row is saved.
    /// </summary>
    [Column("son_tarama")]
    public DateTimeOffset SonTarama { get; set; } = DateTimeOffset.UtcNow;
}
