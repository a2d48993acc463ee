/*
 * Provides list, create, update and delete endpoints for scan credentials. Listing needs either
 * the view or manage permission, and every write needs manage. Responses never echo the stored
 * password or SNMP community: they return empty strings, and list and create also report whether a
 * password exists. Delete removes group links together with the credential in a single save. The
 * DTO classes at the end define request and response shapes with their default values.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class ScanCredentialController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    public ScanCredentialController(MerkezKontrolDbContext db) => _db = db;

    [HttpGet]
    [RequirePermission("credentials.view", "credentials.manage")]
    public async Task<IActionResult> GetAll()
    {
        // Secret fields are blanked inside the query projection, and HasPassword is computed from
        // the stored value so clients can tell whether a password exists without seeing it.
        var c = await _db.ScanCredentials.OrderBy(c => c.Label).Select(c => new ScanCredentialDto
        {
            Id = c.Id, Label = c.Label, CredentialType = c.CredentialType, Username = c.Username,
            Password = "", HasPassword = !string.IsNullOrEmpty(c.PasswordEncrypted),
            Domain = c.Domain, SnmpCommunity = "", IsActive = c.IsActive
        }).ToListAsync();
        return Ok(c);
    }

    [HttpPost]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> Create([FromBody] ScanCredentialDto dto)
    {
        // A new credential is always stored as active, whatever IsActive the request carries.
        var entity = new ScanCredentialEntity
        {
            Label = dto.Label,
            CredentialType = dto.CredentialType,
            Username = dto.Username,
            PasswordEncrypted = dto.Password,
            Domain = dto.Domain,
            SnmpCommunity = dto.SnmpCommunity,
            IsActive = true
        };
        _db.ScanCredentials.Add(entity);
        // SaveChangesAsync fills in the generated Id, so the response carries the new key.
        await _db.SaveChangesAsync();
        return Ok(new ScanCredentialDto
        {
            Id = entity.Id, Label = entity.Label, CredentialType = entity.CredentialType,
            Username = entity.Username, Domain = entity.Domain, SnmpCommunity = "",
            HasPassword = !string.IsNullOrEmpty(entity.PasswordEncrypted), IsActive = entity.IsActive
        });
    }

    [HttpPut("{id}")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] ScanCredentialDto dto)
    {
        var entity = await _db.ScanCredentials.FindAsync(id);
        // An unknown id returns 404 without touching the database.
        if (entity == null) return NotFound();
        entity.Label = dto.Label;
        entity.CredentialType = dto.CredentialType;
        entity.Username = dto.Username;
        entity.Domain = dto.Domain;
        entity.IsActive = dto.IsActive;
        // An empty community or password keeps the stored value. A client can therefore send
        // blanks to change the other fields without resending secrets.
        if (!string.IsNullOrEmpty(dto.SnmpCommunity)) entity.SnmpCommunity = dto.SnmpCommunity;
        if (!string.IsNullOrEmpty(dto.Password)) entity.PasswordEncrypted = dto.Password;
        await _db.SaveChangesAsync();
        return Ok(new ScanCredentialDto
        {
            Id = entity.Id, Label = entity.Label, CredentialType = entity.CredentialType,
            Username = entity.Username, Domain = entity.Domain, SnmpCommunity = "",
            IsActive = entity.IsActive
        });
    }

    [HttpDelete("{id}")]
    [RequirePermission("credentials.manage")]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _db.ScanCredentials.FindAsync(id);
        if (entity == null) return NotFound();

        // Rows in GroupCredentials that point at this credential are removed first. Both removals
        // are saved in one SaveChangesAsync call, so no group keeps a link to a deleted id.
        var links = await _db.GroupCredentials.Where(gc => gc.CredentialId == id).ToListAsync();
        _db.GroupCredentials.RemoveRange(links);
        _db.ScanCredentials.Remove(entity);
        await _db.SaveChangesAsync();
        return Ok();
    }
}

/// <summary>
/// Defaults apply when a request leaves fields out: group type "mixed", community "public" and a
/// 24-hour scan interval.
/// </summary>
public sealed class IpGroupDto
{
    public string Name { get; set; } = "";
    public string Subnets { get; set; } = "";
    public string Description { get; set; } = "";
    public string Color { get; set; } = "#3b82f6";
    public bool IsActive { get; set; } = true;
    public string GroupType { get; set; } = "mixed";
    public string Location { get; set; } = "";
    public string SnmpCommunity { get; set; } = "public";
    public int ScanIntervalHours { get; set; } = 24;
}

/// <summary>
/// Used both as request body and response. Password carries input only, since every response sends
/// it empty.
/// </summary>
public sealed class ScanCredentialDto
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public string CredentialType { get; set; } = "WMI";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool HasPassword { get; set; }
    public string Domain { get; set; } = "";
    public string SnmpCommunity { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Represents a group-to-credential link joined with the credential's non-secret fields and the
/// link's Priority.
/// </summary>
public sealed class GroupCredentialDto
{
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int CredentialId { get; set; }
    public string Label { get; set; } = "";
    public string CredentialType { get; set; } = "";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    public string SnmpCommunity { get; set; } = "";
    public int Priority { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Request body for linking an existing credential to a group at a given priority.
/// </summary>
public sealed class GroupCredentialLinkDto
{
    public int CredentialId { get; set; }
    public int Priority { get; set; }
}
