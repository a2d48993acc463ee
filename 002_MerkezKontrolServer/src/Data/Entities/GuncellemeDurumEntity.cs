/*
 * Holds per-agent scan counts, a JSON list of titles, and details of the last action, who took it
 * and its result in guncelleme_durumlari.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("guncelleme_durumlari")]
public sealed class GuncellemeDurumEntity
{
    [Key, Column("id")] public int Id { get; set; }

    [Column("agent_id"), MaxLength(64)] public string AgentId { get; set; } = "";
    /// <summary>
    /// ScannedAt and LastActionAt are nullable, so null means no scan or no action has been
    /// recorded yet.
    /// </summary>
    [Column("scanned_at")]      public DateTimeOffset? ScannedAt    { get; set; }
    [Column("pending_count")]   public int PendingCount  { get; set; }
    [Column("critical_count")]  public int CriticalCount { get; set; }
    /// <summary>
    /// TitlesJson defaults to "[]", an empty JSON array, so a fresh row parses as a list with no
    /// entries.
    /// </summary>
    [Column("titles_json", TypeName = "text")] public string TitlesJson { get; set; } = "[]";
    [Column("last_action_at")]  public DateTimeOffset? LastActionAt { get; set; }
    [Column("last_action"), MaxLength(20)]     public string LastAction { get; set; } = "";
    [Column("last_action_by"), MaxLength(128)] public string LastActionBy { get; set; } = "";
    [Column("last_result"), MaxLength(1000)]   public string LastResult { get; set; } = "";
    /// <summary>
    /// InstalledCount starts at 0 and RebootRequired starts false.
    /// </summary>
    [Column("installed_count")] public int InstalledCount { get; set; }
    [Column("reboot_required")] public bool RebootRequired { get; set; }
}
