namespace MerkezKontrol.Server.Controllers;

public sealed class CreateUserRequest
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool IsAdUser { get; set; }
    public string Password { get; set; } = "";
    public List<int>? RoleIds { get; set; }
}

public sealed class UpdateUserRequest
{
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string? NewPassword { get; set; }
    public List<int>? RoleIds { get; set; }
}

public sealed class CreateRoleRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string>? Permissions { get; set; }
}
