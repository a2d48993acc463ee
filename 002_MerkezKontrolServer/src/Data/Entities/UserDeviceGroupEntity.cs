/*
 * Maps a row of user_device_groups that links one UserId to one GroupId. The row has its own
 * database-generated Id and records when and by whom the link was made.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Kullanıcı ⇄ Bilgisayar Grubu çoktan-çoğa bağı.
/// </summary>
[Table("user_device_groups")]
public sealed class UserDeviceGroupEntity
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("user_id")]
    public int UserId { get; set; }

    [Column("group_id")]
    public int GroupId { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(100)]
    public string CreatedBy { get; set; } = "";
}
