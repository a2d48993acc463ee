/*
 * Entity Framework mapping for one guest link row in misafir_baglantilari. It records the token,
 * target machine, guest name and permissions, who created or cancelled it and from which IP, and
 * its usage and closing times. New rows default to single use with the permission list "ekran".
 * The nullable usage and closing times stay null until set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>Misafir bağlantı kaydı.</summary>
[Table("misafir_baglantilari")]
public class MisafirBaglantiEntity
{
    /// <summary>
    /// No DatabaseGenerated attribute is given, but Entity Framework treats a single int key as
    /// store-generated by convention.
    /// </summary>
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>Üretilen token.</summary>
    [Column("token")]
    [MaxLength(64)]
    public string Token { get; set; } = "";

    [Column("agent_id")]
    [MaxLength(64)]
    public string AgentId { get; set; } = "";

    [Column("makine_adi")]
    [MaxLength(128)]
    public string MakineAdi { get; set; } = "";

    [Column("misafir_adi")]
    [MaxLength(150)]
    public string MisafirAdi { get; set; } = "";

    /// <summary>İzinler, virgülle ayrılmış.</summary>
    [Column("izinler")]
    [MaxLength(200)]
    public string Izinler { get; set; } = "ekran";

    [Column("olusturma")]
    public DateTime Olusturma { get; set; }

    /// <summary>
    /// Bitis has no initializer, so it stays DateTime.MinValue unless it is set explicitly.
    /// </summary>
    [Column("bitis")]
    public DateTime Bitis { get; set; }

    /// <summary>İptal edildiyse true.</summary>
    [Column("iptal")]
    public bool Iptal { get; set; }

    [Column("olusturan")]
    [MaxLength(128)]
    public string Olusturan { get; set; } = "";

    [Column("olusturan_ip")]
    [MaxLength(64)]
    public string OlusturanIp { get; set; } = "";

    [Column("iptal_eden")]
    [MaxLength(128)]
    public string IptalEden { get; set; } = "";

    /// <summary>İlk kullanım zamanı.</summary>
    [Column("ilk_kullanim")]
    public DateTime? IlkKullanim { get; set; }

    [Column("kullanan_ip")]
    [MaxLength(64)]
    public string KullananIp { get; set; } = "";

    /// <summary>Son kullanım zamanı.</summary>
    [Column("son_kullanim")]
    public DateTime? SonKullanim { get; set; }

    [Column("kullanim_sayisi")]
    public int KullanimSayisi { get; set; }

    [Column("tek_kullanim")]
    public bool TekKullanim { get; set; } = true;

    [Column("kapanma")]
    public DateTime? Kapanma { get; set; }

    [Column("kapanma_sebebi")]
    [MaxLength(32)]
    public string KapanmaSebebi { get; set; } = "";
}
