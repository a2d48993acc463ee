/*
 * Maps application users to app_users and their role assignments to app_user_roles. Each
 * AppUserRoleEntity row pairs one UserId with one RoleId, which gives a many-to-many link between
 * users and roles. That link can be walked from either side through the navigation properties.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

[Table("app_users")]
public sealed class AppUserEntity
{
    [Column("id")] public int Id { get; set; }
    [Column("username")] public string Username { get; set; } = "";
    [Column("display_name")] public string DisplayName { get; set; } = "";
    [Column("email")] public string Email { get; set; } = "";
    [Column("phone")] public string Phone { get; set; } = "";
    /// <summary>
    /// PasswordHash is nullable, so a user can exist without a stored hash; IsAdUser below defaults
    /// to true for new objects.
    /// </summary>
    [Column("password_hash")] public string? PasswordHash { get; set; }
    [Column("is_ad_user")] public bool IsAdUser { get; set; } = true;
    [Column("is_active")] public bool IsActive { get; set; } = true;
    [Column("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    [Column("last_login_at")] public DateTimeOffset? LastLoginAt { get; set; }
    /// <summary>
    /// This is declared as DateTime while the other timestamps here use DateTimeOffset, so no
    /// offset is stored with it.
    /// </summary>
    [Column("parola_degisme")] public DateTime? ParolaDegisme { get; set; }
    [Column("parola_gecmisi")] public string? ParolaGecmisi { get; set; } // JSON array string
    [Column("totp_secret")] public string? TotpSecret { get; set; }    // v8.0 G3 — TOTP gizli anahtar
    [Column("totp_enabled")] public bool TotpEnabled { get; set; }      // v8.0 G3
    [Column("totp_recovery")] public string? TotpRecovery { get; set; }  // v8.0 G3 — JSON hex id dizisi
    [Column("tercihler")] public string? Tercihler { get; set; }     // v8.4-P8 — paylaşımlı kullanıcı UI tercihleri (JSON)

    // Navigation
    public List<AppUserRoleEntity> UserRoles { get; set; } = new();
}

[Table("app_user_roles")]
public sealed class AppUserRoleEntity
{
    /// <summary>
    /// Id follows the EF Core key convention; nothing in these classes prevents two rows with the
    /// same UserId and RoleId pair.
    /// </summary>
    [Column("id")] public int Id { get; set; }
    [Column("user_id")] public int UserId { get; set; }
    [Column("role_id")] public int RoleId { get; set; }
    [Column("assigned_at")] public DateTimeOffset AssignedAt { get; set; } = DateTimeOffset.UtcNow;

    // Navigation
    public AppUserEntity? User { get; set; }
    public AppRoleEntity? Role { get; set; }
}
