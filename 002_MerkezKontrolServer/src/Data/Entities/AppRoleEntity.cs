/*
 * Maps roles to app_roles and the permission strings granted to each role to app_role_permissions.
 * A role reaches its users through AppUserRoleEntity join rows, so the RolePermissions and
 * UserRoles lists cover both sides of these links.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

[Table("app_roles")]
public sealed class AppRoleEntity
{
    /// <summary>
    /// There is no [Key] attribute here: EF Core treats a property named Id as the primary key by
    /// convention.
    /// </summary>
    [Column("id")] public int Id { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("description")] public string Description { get; set; } = "";
    [Column("is_system")] public bool IsSystem { get; set; }
    [Column("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    // Navigation
    public List<AppRolePermissionEntity> RolePermissions { get; set; } = new();
    public List<AppUserRoleEntity> UserRoles { get; set; } = new();
}

[Table("app_role_permissions")]
public sealed class AppRolePermissionEntity
{
    [Column("id")] public int Id { get; set; }
    [Column("role_id")] public int RoleId { get; set; }
    [Column("permission")] public string Permission { get; set; } = ""; // e.g. "dashboard", "asset_register", "system_settings"

    // Navigation
    public AppRoleEntity? Role { get; set; }
}
