namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Yazıcılar modülünün saklanan profil kaydı. Win32 DEVMODE ve sürücü alanları
/// ham olarak metin kolonlarında tutulur; düz meta (ad, sürücü adı) ayrı kolonlarda.
/// </summary>
[Table("yazici_profilleri")]
public sealed class YaziciProfilEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Profile name and driver name are length-limited columns; the bulky DEVMODE and driver data
    /// go into LONGTEXT below.
    /// </summary>
    [Column("ad")]   [MaxLength(160)] public string Ad { get; set; } = "";
    [Column("surucu")] [MaxLength(200)] public string Surucu { get; set; } = "";
    [Column("kaynak_yazici")] [MaxLength(200)] public string KaynakYazici { get; set; } = "";
    [Column("kaynak_makine")] [MaxLength(128)] public string KaynakMakine { get; set; } = "";

    // Ham win32 DEVMODE
    [Column("devmode", TypeName = "LONGTEXT")] public string DevMode { get; set; } = "";

    // Sürücü alanları
    [Column("alanlar", TypeName = "LONGTEXT")] public string Alanlar { get; set; } = "";

    // Okunabilir özet
    [Column("komut", TypeName = "LONGTEXT")] public string Komut { get; set; } = "";

    [Column("aciklama")]  [MaxLength(500)] public string Aciklama { get; set; } = "";
    /// <summary>
    /// Set in UTC when the profile is created, with no update timestamp alongside it.
    /// </summary>
    [Column("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    [Column("created_by")][MaxLength(128)] public string CreatedBy { get; set; } = "";
}
