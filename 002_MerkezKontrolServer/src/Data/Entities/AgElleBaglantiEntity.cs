/*
 * Stores links that an operator added by hand to the network map, in ag_elle_baglantilari. Each
 * row joins node and port A to node and port B and keeps a note, the creator and a UTC creation
 * time set when the object is built.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Ag haritasinda sahada tespit edilmemis bir linki
/// (hub/kablo/ardisik bagli cihaz) elle ekleyen operator kaydi.
/// </summary>
[Table("ag_elle_baglantilari")]
public sealed class AgElleBaglantiEntity
{
    /// <summary>
    /// Id is generated by the database on insert.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")] public int Id { get; set; }

    /// <summary>Kayit turu; varsayilan "ekle".</summary>
    [Column("tur")]
    [MaxLength(8)]
    public string Tur { get; set; } = "ekle";

    /// <summary>
    /// Node names allow 160 characters and port names 64; longer values exceed the column limits.
    /// </summary>
    [Column("a_dugum")]
    [MaxLength(160)]
    public string ADugum { get; set; } = "";

    [Column("a_port")]
    [MaxLength(64)]
    public string APort { get; set; } = "";

    [Column("b_dugum")]
    [MaxLength(160)]
    public string BDugum { get; set; } = "";

    [Column("b_port")]
    [MaxLength(64)]
    public string BPort { get; set; } = "";

    [Column("aciklama")]
    [MaxLength(255)]
    public string Aciklama { get; set; } = "";

    [Column("olusturan")]
    [MaxLength(128)]
    public string Olusturan { get; set; } = "";

    [Column("olusturma")]
    public DateTimeOffset Olusturma { get; set; } = DateTimeOffset.UtcNow;
}
