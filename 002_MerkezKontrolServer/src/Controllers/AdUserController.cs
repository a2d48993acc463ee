/*
 * Exposes an authenticated HTTP API for looking up and managing Active Directory users and for
 * storing which AD groups and OUs the user-management screen shows. Each action first checks a
 * named permission for the caller through HasPerm and stops with Forbid if it is missing. Live
 * reads and changes go to IActiveDirectoryService, while the paged listing reads a database cache
 * of users that AdUserSyncService fills. The saved OU list feeds back into that listing: GetCache
 * reads the same AppSettings row that SaveVisibleOUs writes, so the saved OUs narrow which cached
 * users are returned.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// The class-level Authorize rejects anonymous callers before any action runs. The per-action
/// HasPerm check then applies "view" or "manage" rights, so a signed-in user without the right
/// permission still gets Forbid.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class AdUserController : ControllerBase
{
    private readonly IActiveDirectoryService _adService;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Used for two things: the AppSettings rows that hold the visible group and OU lists, and the
    /// AdUserCache table; live directory calls go through _adService instead.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    private readonly AdUserSyncService _syncService;

    public AdUserController(IActiveDirectoryService adService, PermissionService permissions, MerkezKontrolDbContext db, AdUserSyncService syncService)
    {
        _adService = adService;
        _permissions = permissions;
        _db = db;
        _syncService = syncService;
    }

    /// <summary>AD'de kullanici ara (AVM: user directory).</summary>
    [HttpGet("search")]
    public async Task<IActionResult> Search([FromQuery] string q)
    {
        // The permission check comes before input validation, so a caller without the permission
        // gets Forbid even when q is empty.
        if (!await HasPerm("adusers.view")) return Forbid();
        if (string.IsNullOrWhiteSpace(q)) return BadRequest(new { error = "Arama terimi bos olamaz." });

        // Queries the directory directly rather than the cache, so results reflect AD at request
        // time and ignore the visible-OU setting.
        List<AdUserInfo> results = await _adService.SearchUsersAsync(q);
        return Ok(results);
    }

    /// <summary>Kullanici detayi (AVM: Preferences).</summary>
    [HttpGet("{username}")]
    public async Task<IActionResult> GetDetail(string username)
    {
        if (!await HasPerm("adusers.view")) return Forbid();

        AdUserInfo? user = await _adService.GetUserDetailAsync(username);
        // A null from the service is mapped to 404 with an error body.
        if (user is null) return NotFound(new { error = "Kullanici bulunamadi." });

        return Ok(user);
    }

    /// <summary>Sifre sifirla (AVM: Reset Password).</summary>
    [HttpPost("{username}/reset-password")]
    public async Task<IActionResult> ResetPassword(string username, [FromBody] ResetPasswordRequest request)
    {
        if (!await HasPerm("adusers.manage")) return Forbid();

        (bool success, string message) = await _adService.ResetPasswordAsync(username, request.NewPassword);
        // The service's message is returned under "message" on success and under "error" on
        // failure.
        return success ? Ok(new { message }) : BadRequest(new { error = message });
    }

    /// <summary>Kullanici bilgilerini guncelle (AVM: Preferences).</summary>
    [HttpPut("{username}")]
    public async Task<IActionResult> UpdateUser(string username, [FromBody] AdUserUpdateRequest request)
    {
        if (!await HasPerm("adusers.manage")) return Forbid();

        (bool success, string message) = await _adService.UpdateUserAsync(
            username, request.DisplayName, request.Email, request.Department, request.Title, request.Phone);
        return success ? Ok(new { message }) : BadRequest(new { error = message });
    }

    /// <summary>Kullaniciyi etkinlestir/devre disi birak (AVM: Enable/Disable).</summary>
    [HttpPost("{username}/toggle")]
    public async Task<IActionResult> Toggle(string username, [FromBody] ToggleUserRequest request)
    {
        if (!await HasPerm("adusers.manage")) return Forbid();

        (bool success, string message) = await _adService.EnableDisableUserAsync(username, request.Enabled);
        return success ? Ok(new { message }) : BadRequest(new { error = message });
    }

    /// <summary>DB cache'deki kullanıcıları getir.</summary>
    [HttpGet("cache")]
    public async Task<IActionResult> GetCache([FromQuery] string? q = null, [FromQuery] string? status = null, [FromQuery] string? loginFilter = null, [FromQuery] string? pwdFilter = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        if (!await HasPerm("adusers.view")) return Forbid();

        // The OU list is stored '|'-separated because each entry is a distinguished name that
        // itself contains commas, such as "OU=Sales,DC=corp"; a missing or blank setting leaves
        // adVisibleOUs null and disables OU filtering.
        AppSettingEntity? visOUSetting = await _db.AppSettings.FindAsync("AdVisibleOUs");
        List<string>? adVisibleOUs = string.IsNullOrWhiteSpace(visOUSetting?.Value) ? null : visOUSetting.Value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        IQueryable<AdUserCacheEntity> query = _db.AdUserCache.AsQueryable();

        if (adVisibleOUs?.Any() == true)
        {
            // A cached user passes if its DN contains any listed OU as a substring, so
            // "OU=Sales,DC=corp" also matches users in nested OUs below it. Users with a null DN
            // are dropped whenever a list is set.
            query = query.Where(u => adVisibleOUs.Any(ou => u.DistinguishedName != null && u.DistinguishedName.Contains(ou)));
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Both the term and each column are lowercased so the match ignores case; a row passes
            // if any one of the four fields contains the term.
            string search = q.ToLower();
            query = query.Where(u =>
                u.Username.ToLower().Contains(search) ||
                (u.DisplayName != null && u.DisplayName.ToLower().Contains(search)) ||
                (u.Email != null && u.Email.ToLower().Contains(search)) ||
                (u.Department != null && u.Department.ToLower().Contains(search)));
        }

        if (!string.IsNullOrWhiteSpace(status) && status != "all")
        {
            // "active" and "enabled" are synonyms, as are "blocked" and "disabled". Any other
            // value, including "ALL" in another case, leaves the query unfiltered.
            query = status.ToLower() switch
            {
                "active" => query.Where(u => u.IsEnabled),
                "blocked" => query.Where(u => !u.IsEnabled),
                "disabled" => query.Where(u => !u.IsEnabled),
                "enabled" => query.Where(u => u.IsEnabled),
                _ => query
            };
        }

        if (!string.IsNullOrWhiteSpace(pwdFilter) && pwdFilter != "all")
        {
            // Any value containing "never" (in any case) selects accounts with no password-set time
            // in the cache. Every other value except "all" selects the opposite set.
            bool mustNotExpire = pwdFilter.Contains("never", StringComparison.OrdinalIgnoreCase);
            query = mustNotExpire
                ? query.Where(u => u.PasswordLastSet == null)
                : query.Where(u => u.PasswordLastSet != null);
        }

        if (!string.IsNullOrWhiteSpace(loginFilter) && loginFilter != "all")
        {
            // Labels are matched exactly, including case and Turkish characters; an unknown label
            // maps to -1 and the block below skips filtering.
            int maxDays = loginFilter switch
            {
                "Günlük" => 3,
                "Haftalık" => 10,
                "Aylık" => 40,
                "Üç Aylık" => 100,
                "Altı Aylık" => 200,
                "Bir Yıldan Fazla" => 365,
                _ => -1
            };
            if (maxDays >= 0)
            {
                // For "Bir Yıldan Fazla" the threshold is one calendar year back, so a password
                // set 400 days ago passes and one set 300 days ago does not.
                var expiryThreshold = loginFilter == "Bir Yıldan Fazla"
                    ? DateTimeOffset.UtcNow.AddYears(-1)
                    : DateTimeOffset.UtcNow.AddDays(-maxDays);
                // The filter works on the password-set time, not on LastLogon. A row passes if it
                // has no password-set time or one older than the threshold. For "Haftalık", a
                // password set 12 days ago passes and one set 5 days ago does not.
                query = query.Where(u =>
                    u.PasswordLastSet == null || u.PasswordLastSet < expiryThreshold);
            }
        }

        // Counted after all filters but before paging, so totalCount is the size of the filtered
        // set, not the whole cache.
        int total = await query.CountAsync();
        // Ordering by Username keeps pages stable between requests. With page 3 and pageSize 50,
        // the query skips 100 rows and returns rows 101 to 150. Only the listed columns are
        // projected into the response.
        var result = await query
            .OrderBy(u => u.Username)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(u => new
            {
                username = u.Username,
                displayName = u.DisplayName,
                email = u.Email,
                department = u.Department,
                title = u.Title,
                passwordLastSet = u.PasswordLastSet,
                lastLogon = u.LastLogon,
                isEnabled = u.IsEnabled,
                lastSyncedAt = u.LastSyncedAt
            })
            .ToListAsync();

        // page and pageSize are echoed so the client can compute the page count from totalCount.
        return Ok(new { users = result, totalCount = total, page, pageSize });
    }

    /// <summary>Manuel AD sync tetikle.</summary>
    [HttpPost("sync")]
    public async Task<IActionResult> TriggerSync()
    {
        if (!await HasPerm("adusers.manage")) return Forbid();

        // The sync runs in the background and its task is discarded, so the response returns at
        // once and does not report whether the sync later succeeds.
        _ = Task.Run(() => _syncService.TriggerManualSync());

        return Ok(new { message = "AD senkronizasyonu başlatıldı" });
    }

    /// <summary>Cache istatistikleri.</summary>
    [HttpGet("cache/stats")]
    public async Task<IActionResult> GetCacheStats()
    {
        if (!await HasPerm("adusers.view")) return Forbid();

        int total = await _db.AdUserCache.CountAsync();
        // Casting to a nullable DateTime makes MaxAsync return null on an empty cache instead of
        // throwing, so lastSync is null when no users are cached.
        DateTime? lastSynced = await _db.AdUserCache.MaxAsync(u => (DateTime?)u.LastSyncedAt);

        return Ok(new { total, lastSync = lastSynced });
    }

    /// <summary>Active Directory'deki tüm grupları listele.</summary>
    [HttpGet("ad-groups")]
    public async Task<IActionResult> GetAdGroups()
    {
        // Listing all directory groups and OUs requires settings.view rather than adusers.view,
        // since these lists are used to configure visibility.
        if (!await HasPerm("settings.view")) return Forbid();
        List<string> groups = await _adService.GetAllGroupsAsync();
        return Ok(groups);
    }

    /// <summary>Active Directory'deki tüm Organizational Unit'leri listele.</summary>
    [HttpGet("ad-ous")]
    public async Task<IActionResult> GetAdOUs()
    {
        if (!await HasPerm("settings.view")) return Forbid();
        List<string> ous = await _adService.GetAllOUsAsync();
        return Ok(ous);
    }

    /// <summary>Kullanıcı Yönetimi'nde gösterilmesine izin verilen Active Directory grupları.</summary>
    [HttpGet("visible-groups")]
    public async Task<IActionResult> GetVisibleGroups()
    {
        if (!await HasPerm("adusers.view")) return Forbid();
        AppSettingEntity? setting = await _db.AppSettings.FindAsync("AdVisibleGroups");
        // Groups are stored comma-separated; a missing or blank setting yields an empty list
        // rather than 404.
        List<string> groups = string.IsNullOrWhiteSpace(setting?.Value)
            ? new List<string>()
            : setting.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return Ok(groups);
    }

    /// <summary>Kullanıcı Yönetimi'nde gösterilmesine izin verilen Active Directory grupları.</summary>
    [HttpPost("visible-groups")]
    public async Task<IActionResult> SaveVisibleGroups([FromBody] List<string> groups)
    {
        if (!await HasPerm("settings.manage")) return Forbid();
        AppSettingEntity? setting = await _db.AppSettings.FindAsync("AdVisibleGroups");
        // Works as an upsert: the existing row is updated or a new one is added, and one
        // SaveChangesAsync persists either case. An empty list stores an empty string, which reads
        // back as an empty list.
        string newVal = string.Join(",", groups);
        if (setting != null)
        {
            setting.Value = newVal;
        }
        else
        {
            _db.AppSettings.Add(new AppSettingEntity { Key = "AdVisibleGroups", Value = newVal });
        }
        await _db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>Kullanıcı Yönetimi'nde görünür OU'lar.</summary>
    [HttpGet("visible-ous")]
    public async Task<IActionResult> GetVisibleOUs()
    {
        if (!await HasPerm("adusers.view")) return Forbid();
        // Reads the same '|'-separated row that GetCache uses for OU filtering.
        AppSettingEntity? setting = await _db.AppSettings.FindAsync("AdVisibleOUs");
        List<string> ous = string.IsNullOrWhiteSpace(setting?.Value)
            ? new List<string>()
            : setting.Value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return Ok(ous);
    }

    /// <summary>Kullanıcı Yönetimi'nde görünür OU'lar.</summary>
    [HttpPost("visible-ous")]
    public async Task<IActionResult> SaveVisibleOUs([FromBody] List<string> ous)
    {
        if (!await HasPerm("settings.manage")) return Forbid();
        AppSettingEntity? setting = await _db.AppSettings.FindAsync("AdVisibleOUs");
        // Saving an empty list stores an empty string, which GetCache treats as no OU filter, so
        // every cached user becomes visible again.
        string newVal = string.Join("|", ous);
        if (setting != null)
            setting.Value = newVal;
        else
            _db.AppSettings.Add(new() { Key = "AdVisibleOUs", Value = newVal });
        await _db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Returns false without calling PermissionService when the request has no identity name, so
    /// such callers always get Forbid.
    /// </summary>
    private async Task<bool> HasPerm(string permission)
    {
        string? username = User.Identity?.Name;
        return username is not null && await _permissions.HasPermissionAsync(username, permission);
    }
}

public sealed class AdDiscoveryRequest
{
    public string? SearchTerm { get; set; }
    public string Domain { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; } = string.Empty;
}

/// <summary>
/// NewPassword defaults to an empty string when omitted and is passed to the directory service
/// unchanged.
/// </summary>
public sealed class ResetPasswordRequest
{
    public string NewPassword { get; set; } = "";
}

/// <summary>
/// Every field is nullable and all five are forwarded to UpdateUserAsync as they arrive.
/// </summary>
public sealed class AdUserUpdateRequest
{
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Phone { get; set; }
}

/// <summary>
/// If Enabled is omitted from the JSON body, it binds as false, and Toggle then asks the service to
/// disable the account.
/// </summary>
public sealed class ToggleUserRequest
{
    public bool Enabled { get; set; }
}
