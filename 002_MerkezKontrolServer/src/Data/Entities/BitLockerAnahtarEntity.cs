/*
 * Maps a bitlocker_anahtarlari row keyed by an int Id, tying AgentId, Surucu and AnahtarId to
 * AnahtarSifreli, whose text column type lifts the length cap that the other strings carry.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("bitlocker_anahtarlari")]
public sealed class BitLockerAnahtarEntity
{
    [Key, Column("id")]              public int Id { get; set; }
    [Column("agent_id"), MaxLength(64)]
    public string AgentId { get; set; } = "";
    [Column("surucu"), MaxLength(10)]
    public string Surucu { get; set; } = "";
    [Column("anahtar_id"), MaxLength(64)]
    public string AnahtarId { get; set; } = "";
    [Column("anahtar_sifreli", TypeName = "text")]
    public string AnahtarSifreli { get; set; } = "";
    /// <summary>
    /// UpdatedAt defaults to the UTC time the object is constructed, so an update has to set it
    /// again.
    /// </summary>
    [Column("updated_at")]           public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
