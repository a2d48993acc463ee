/*
 * Stores one configuration value per string key in app_settings, with the key itself as the
 * primary key.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>DB entity for application configuration (key-value store).</summary>
[Table("app_settings")]
public sealed class AppSettingEntity
{
    [Key]
    [MaxLength(64)]
    [Column("setting_key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// This is mapped to a text column, so unlike the 64-character key it has no length cap.
    /// </summary>
    [Column("setting_value", TypeName = "text")]
    public string Value { get; set; } = string.Empty;

    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
