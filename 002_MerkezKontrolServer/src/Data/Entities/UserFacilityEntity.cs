/*
 * Maps a row of user_facilities that links one UserId to one FacilityId, with the creation time
 * and the creator. CreatedBy allows up to 100 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Kullanıcı ⇄ tesis çoktan-çoğa bağı — bir kullanıcı birden çok tesise atanabilir.
/// </summary>
[Table("user_facilities")]
public class UserFacilityEntity
{
    /// <summary>
    /// Unlike the other properties, Id has no Column attribute naming its column and no
    /// DatabaseGenerated attribute.
    /// </summary>
    [Key]
    public int Id { get; set; }

    [Column("user_id")]
    public int UserId { get; set; }

    [Column("facility_id")]
    public int FacilityId { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(100)]
    public string CreatedBy { get; set; } = string.Empty;
}
