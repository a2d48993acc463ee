/*
 * Each row records a license: how many seats are owned for a product matched by keyword, with
 * supplier, purchase and expiry dates and audit fields.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// Yazılım Lisansları sayfasındaki lisans envanteri — sahip olunan lisans adedi
// ve geçerlilik bilgisi.
[Table("yazilim_lisanslari")]
public sealed class YazilimLisansEntity
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Display name of up to 150 characters, separate from MatchKeyword, which holds the matching
    /// text.
    /// </summary>
    [MaxLength(150), Column("name")]
    public string Name { get; set; } = "";

    // Eşleme anahtarı — "Microsoft Office Professional Plus 2019" gibi.
    [MaxLength(200), Column("match_keyword")]
    public string MatchKeyword { get; set; } = "";

    // Sahip olunan adet
    [Column("owned_count")]
    public int OwnedCount { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [MaxLength(150), Column("supplier")]
    public string Supplier { get; set; } = "";

    [Column("purchase_date")]
    public DateTime? PurchaseDate { get; set; }

    /// <summary>
    /// PurchaseDate and ExpiryDate are nullable date-times, so a license may have neither.
    /// </summary>
    [Column("expiry_date")]
    public DateTime? ExpiryDate { get; set; }

    [MaxLength(500), Column("note")]
    public string Note { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [MaxLength(128), Column("created_by")]
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Null until the first update, while CreatedAt is set at construction and UpdatedBy starts
    /// empty.
    /// </summary>
    [Column("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [MaxLength(128), Column("updated_by")]
    public string UpdatedBy { get; set; } = "";
}
