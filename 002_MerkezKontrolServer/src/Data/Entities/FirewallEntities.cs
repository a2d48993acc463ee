/*
 * Web filter data covers rules that allow or block host patterns, named client groups, and rows
 * that place an agent in a group. A rule keeps its group references in text columns, and
 * membership rows use plain ids, so no relationships between the three tables are declared here.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// ---------- Web filtresi: host kuralları + istemci grupları + üyelik ----------
[Table("web_filter_rules")]
public sealed class WebFilterRuleEntity
{
    [Key, Column("id")]
    public int Id { get; set; }

    [MaxLength(128), Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("is_enabled")]
    public bool IsEnabled { get; set; } = true;           // False = kural askıda

    /// <summary>
    /// Stored as free text of up to 16 characters, and nothing in the entity restricts it to allow
    /// or block.
    /// </summary>
    [MaxLength(16), Column("action")]
    public string Action { get; set; } = "block";        // "allow" (beyaz) veya "block" (kara)

    [Column("apply_to_all")]
    public bool ApplyToAll { get; set; }

    [Column("facility_id")]
    public int? FacilityId { get; set; }

    // Host desenleri ("*.example.com", "ads.*")
    [Column("patterns")]
    public string Patterns { get; set; } = string.Empty;

    /// <summary>
    /// Group ids are held in one text column of up to 1024 characters rather than in a join table.
    /// </summary>
    [MaxLength(1024), Column("target_group_ids")]
    public string TargetGroupIds { get; set; } = string.Empty;

    [MaxLength(1024), Column("exclude_group_ids")]
    public string ExcludeGroupIds { get; set; } = string.Empty;

    [MaxLength(100), Column("created_by")]
    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>
    /// Uses local DateTime.Now, unlike the UTC DateTimeOffset stamps in the other entities.
    /// UpdatedAt gets the same value at construction and changes only when it is assigned.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

[Table("web_filter_groups")]
public sealed class WebFilterGroupEntity
{
    [Key, Column("id")]
    public int Id { get; set; }

    [MaxLength(128), Column("name")]
    public string Name { get; set; } = string.Empty;

    [MaxLength(20), Column("color")]
    public string Color { get; set; } = "#3b82f6";

    [MaxLength(512), Column("description")]
    public string Description { get; set; } = string.Empty;

    [MaxLength(100), Column("created_by")]
    public string CreatedBy { get; set; } = string.Empty;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

[Table("web_filter_group_members")]
public sealed class WebFilterGroupMemberEntity
{
    [Key, Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Plain int pointing at a group's Id, and nothing in the entity stops the same agent from
    /// being added twice to one group.
    /// </summary>
    [Column("group_id")]
    public int GroupId { get; set; }

    [MaxLength(128), Column("agent_id")]
    public string AgentId { get; set; } = string.Empty;
}
