/*
 * Stores one collected hardware inventory for an agent as a JSON document, with the time it was
 * collected and the time it was last updated.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("hardware_inventory")]
public sealed class HardwareInventoryEntity
{
    [Key, Column("id"), DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [MaxLength(64), Column("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// longtext is a MySQL column type, and InventoryJson defaults to "{}", an empty JSON object.
    /// </summary>
    [Column("inventory_json", TypeName = "longtext")]
    public string InventoryJson { get; set; } = "{}";

    [Column("collected_at")] public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.UtcNow;
    [Column("updated_at")]   public DateTimeOffset UpdatedAt   { get; set; } = DateTimeOffset.UtcNow;
}
