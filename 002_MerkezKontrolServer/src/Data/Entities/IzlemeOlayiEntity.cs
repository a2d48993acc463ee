/*
 * Records one event for a rule in izleme_olaylari, storing the agent, the machine name, Tur and
 * Deger alongside the Olay text, details and time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("izleme_olaylari")]
public sealed class IzlemeOlayiEntity
{
    /// <summary>
    /// Id is a long generated by the database.
    /// </summary>
    [Key, Column("id"), DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long Id { get; set; }

    /// <summary>
    /// KuralId holds the rule's id as a plain int with no navigation property, and Sorun is a bool
    /// flag stored with each event.
    /// </summary>
    [Column("kural_id")] public int KuralId { get; set; }
    [Column("sorun")]    public bool Sorun  { get; set; }

    [MaxLength(64), Column("agent_id")]      public string AgentId     { get; set; } = "";
    [MaxLength(128), Column("machine_name")] public string MachineName { get; set; } = "";
    [MaxLength(16), Column("tur")]           public string Tur         { get; set; } = "";
    [MaxLength(200), Column("deger")]        public string Deger       { get; set; } = "";
    [MaxLength(16), Column("olay")]          public string Olay        { get; set; } = "";
    [MaxLength(500), Column("ayrinti")]      public string Ayrinti     { get; set; } = "";
    [Column("zaman")] public DateTimeOffset Zaman { get; set; } = DateTimeOffset.UtcNow;
}
