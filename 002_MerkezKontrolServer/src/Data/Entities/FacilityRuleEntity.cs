/*
 * Maps a facility_rules row that attaches a rule of a given FacilityRuleType, with a string Value
 * and a Priority, to the facility whose id is in FacilityId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("facility_rules")]
public class FacilityRuleEntity
{
    [Key] public int Id { get; set; }

    [Column("facility_id")]
    public int FacilityId { get; set; }

    /// <summary>
    /// RuleType is the FacilityRuleType enum, and this class does not choose how its values are
    /// written to rule_type.
    /// </summary>
    [Column("rule_type")]
    public FacilityRuleType RuleType { get; set; }

    [Column("value"), MaxLength(200)]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Priority starts at 100 when not given.
    /// </summary>
    [Column("priority")]
    public int Priority { get; set; } = 100;

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by"), MaxLength(100)]
    public string CreatedBy { get; set; } = string.Empty;
}
