/*
 * Stores a daily page-count snapshot for each printer, keyed by a long identity.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// Yazıcı sayaç geçmişi — yazıcı ve gün başına bir satır.
[Table("yazici_sayac_gecmisi")]
public sealed class YaziciSayacEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public long Id { get; set; }

    [Column("printer_id")]
    public int PrinterId { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    /// <summary>
    /// This class does not enforce the one-row-per-printer-and-day rule, because no unique key on
    /// PrinterId and Gun is declared here.
    /// </summary>
    [Column("gun")]
    public DateTime Gun { get; set; }

    [Column("total_pages")]
    public long TotalPages { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
