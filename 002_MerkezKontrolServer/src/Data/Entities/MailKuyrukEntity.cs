/*
 * Entity Framework mapping for one queued e-mail row in mail_kuyrugu, holding recipients, content,
 * a retry counter with its next attempt time, and a status that starts as bekliyor.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>E-posta kuyrugu kaydi.</summary>
[Table("mail_kuyrugu")]
public sealed class MailKuyrukEntity
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long Id { get; set; }

    /// <summary>Virgulle ayrilmis alicilar.</summary>
    [Column("alicilar", TypeName = "text")]
    public string Alicilar { get; set; } = "";

    [Column("konu")]
    [MaxLength(300)]
    public string Konu { get; set; } = "";

    /// <summary>
    /// The mediumtext column type holds longer bodies than the text type used for Alicilar.
    /// </summary>
    [Column("govde", TypeName = "mediumtext")]
    public string Govde { get; set; } = "";

    [Column("tur")]
    [MaxLength(40)]
    public string Tur { get; set; } = "";

    [Column("deneme")]
    public int Deneme { get; set; }

    /// <summary>
    /// Without an explicit value this is default(DateTimeOffset), the minimum value, which compares
    /// earlier than any real time.
    /// </summary>
    [Column("sonraki_deneme")]
    public DateTimeOffset SonrakiDeneme { get; set; }

    [Column("gonderildi_at")]
    public DateTimeOffset? GonderildiAt { get; set; }

    [Column("son_hata")]
    [MaxLength(500)]
    public string SonHata { get; set; } = "";

    [Column("durum")]
    [MaxLength(16)]
    public string Durum { get; set; } = "bekliyor";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
