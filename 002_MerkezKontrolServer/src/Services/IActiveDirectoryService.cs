/*
 * Contract for Active Directory work: authenticating with a username and password, reading groups
 * and role membership, searching and reading users, and changing passwords, profile fields and
 * enabled state.
 */
using System.Security.Claims;

namespace MerkezKontrol.Server.Services;

public interface IActiveDirectoryService
{
    Task<AdAuthResult> AuthenticateAsync(string username, string password);
    Task<List<string>> GetUserGroupsAsync(string username);
    /// <summary>
    /// The only synchronous member, it works from an existing ClaimsPrincipal instead of a
    /// username.
    /// </summary>
    bool IsInRole(ClaimsPrincipal user, string role);
    Task<List<AdUserInfo>> SearchUsersAsync(string searchTerm);
    Task<AdUserInfo?> GetUserDetailAsync(string username);
    Task<(bool success, string message)> ResetPasswordAsync(string username, string newPassword);
    Task<(bool success, string message)> UpdateUserAsync(string username, string? displayName, string? email, string? department, string? title, string? phone);
    Task<(bool success, string message)> EnableDisableUserAsync(string username, bool enable);
    Task<List<string>> GetAllGroupsAsync();
    Task<List<string>> GetAllOUsAsync();
}
