/*
 * Caches one directory user per row of ad_user_cache, keyed by account name. Text fields start as
 * empty strings, so they are never null. Logon and password-change times stay null when unknown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// AD kullanici cache'i. LDAP'tan okunan kullanicilar burada
/// tutulur; endpoint'ler DB cache'ini okuyup serve eder — DC'ye yuk binmez.
/// </summary>
[Table("ad_user_cache")]
public sealed class AdUserCacheEntity
{
    /// <summary>
    /// Username is the primary key, so it must be filled before saving; two unsaved rows left at
    /// the empty default would share a key.
    /// </summary>
    [Key]
    [Column("username")]
    [MaxLength(100)]
    public string Username { get; set; } = "";

    [Column("display_name")]
    [MaxLength(200)]
    public string DisplayName { get; set; } = "";

    [Column("department")]
    [MaxLength(200)]
    public string Department { get; set; } = "";

    [Column("title")]
    [MaxLength(200)]
    public string Title { get; set; } = "";

    [Column("email")]
    [MaxLength(200)]
    public string Email { get; set; } = "";

    [Column("distinguished_name")]
    [MaxLength(500)]
    public string DistinguishedName { get; set; } = "";

    [Column("last_logon")]
    public DateTimeOffset? LastLogon { get; set; }

    [Column("password_last_set")]
    public DateTimeOffset? PasswordLastSet { get; set; }

    [Column("is_enabled")]
    public bool IsEnabled { get; set; } = true;

    /// <summary>Son cache yenilenme zamani.</summary>
    [Column("last_synced_at")]
    public DateTime LastSyncedAt { get; set; }
}
