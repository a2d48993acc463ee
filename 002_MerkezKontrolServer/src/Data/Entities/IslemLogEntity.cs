/*
 * Audit row in islem_loglari recording who did what from which IP, on which agent or target, with
 * a category, detail text, a result and optional before and after values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("islem_loglari")]
public sealed class IslemLogEntity
{
    /// <summary>
    /// Id is a long, which allows more rows than an int key would.
    /// </summary>
    [Key, Column("id")] public long Id { get; set; }

    [MaxLength(128), Column("username")]        public string Username { get; set; } = "";
    [MaxLength(64),  Column("ip")]              public string Ip { get; set; } = "";
    [MaxLength(64),  Column("action")]          public string Action { get; set; } = "";
    [MaxLength(32),  Column("category")]        public string Category { get; set; } = "";
    [MaxLength(64),  Column("target_agent_id")] public string TargetAgentId { get; set; } = "";
    [MaxLength(190), Column("target_name")]     public string TargetName { get; set; } = "";
    [MaxLength(1000),Column("detail")]          public string Detail { get; set; } = "";
    /// <summary>
    /// Result defaults to ok.
    /// </summary>
    [MaxLength(32),  Column("result")]          public string Result { get; set; } = "ok";
    /// <summary>
    /// FacilityId is nullable, so entries not tied to a facility store null.
    /// </summary>
    [Column("facility_id")]                     public int? FacilityId { get; set; }
    /// <summary>
    /// BeforeValue and AfterValue are nullable text columns with no length cap, unlike the capped
    /// string fields above.
    /// </summary>
    [Column("before_value", TypeName = "text")] public string? BeforeValue { get; set; }
    [Column("after_value", TypeName = "text")]  public string? AfterValue { get; set; }
    [Column("created_at")]                      public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
