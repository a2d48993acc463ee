/*
 * Saves one dragged node position per row of ag_harita_konumlari, keyed by a string Anahtar, with
 * X and Y coordinates, who moved it and when.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Ag haritasinda dugumlerin surukle-birak sonrasi
/// kaydedilen koordinat yerlesimi.
/// </summary>
[Table("ag_harita_konumlari")]
public sealed class AgHaritaKonumuEntity
{
    /// <summary>
    /// Because Anahtar is the primary key, each value can have only one saved position.
    /// </summary>
    [Key]
    [MaxLength(190)]
    [Column("anahtar")]
    public string Anahtar { get; set; } = "";

    [Column("x")]
    public double X { get; set; }

    [Column("y")]
    public double Y { get; set; }

    [MaxLength(128)]
    [Column("guncelleyen")]
    public string Guncelleyen { get; set; } = "";

    [Column("guncelleme")]
    public DateTimeOffset Guncelleme { get; set; } = DateTimeOffset.UtcNow;
}
