/*
 * Stores the settings for automatic switch configuration backups in ag_yedek_ayarlari. These are
 * the target device, SSH user, password, port and command. It also keeps the last success, the
 * last attempt, a failure counter, and the last command and error text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Otomatik switch yapilandirma yedegi ayari.
/// SSH bilgileri ve zamanlama DB'de tutulur; gercek IP/sifre koda girmez.
/// </summary>
[Table("ag_yedek_ayarlari")]
public sealed class AgYedekAyariEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("otomatik")]
    public bool Otomatik { get; set; }

    /// <summary>Yedegi alinacak cihazin IP/hostu.</summary>
    [MaxLength(64)]
    [Column("device_ip")]
    public string DeviceIp { get; set; } = "";

    /// <summary>SSH kullanicisi.</summary>
    [MaxLength(128)]
    [Column("kullanici")]
    public string Kullanici { get; set; } = "";

    /// <summary>SSH parolasi.</summary>
    [MaxLength(1024)]
    [Column("sifre")]
    public string Sifre { get; set; } = "";

    /// <summary>
    /// Port defaults to 22, the standard SSH port.
    /// </summary>
    [Column("port")]
    public int Port { get; set; } = 22;

    [MaxLength(200)]
    [Column("komut")]
    public string Komut { get; set; } = "";

    /// <summary>
    /// SonBasarili and SonDeneme are null on a new object until they are set.
    /// </summary>
    [Column("son_basarili")]
    public DateTimeOffset? SonBasarili { get; set; }

    [Column("son_deneme")]
    public DateTimeOffset? SonDeneme { get; set; }

    [Column("ardisik_hata")]
    public int ArdisikHata { get; set; }

    [MaxLength(200)]
    [Column("son_komut")]
    public string SonKomut { get; set; } = "";

    /// <summary>
    /// SonHata holds at most 500 characters, so longer error text exceeds the column limit.
    /// </summary>
    [MaxLength(500)]
    [Column("son_hata")]
    public string SonHata { get; set; } = "";
}
