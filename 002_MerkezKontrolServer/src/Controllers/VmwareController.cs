/*
 * ASP.NET Core API for VMware discovery. It lists stored hosts and VMs, runs ad-hoc scans through
 * VmwareScanService, and manages saved scan targets that can be scanned on demand. Every action
 * first calls HasPerm: "vmware.view" for reads and "vmware.manage" for changes. Each action opens
 * its own short-lived DbContext from the factory and disposes it before returning.
 */
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>VMware keşfi — vmware.view / vmware.manage izinleri.</summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class VmwareController : ControllerBase
{
    private readonly VmwareScanService _scan;
    private readonly PermissionService _permissions;
    private readonly IDbContextFactory<Data.MerkezKontrolDbContext> _dbFactory;

    public VmwareController(VmwareScanService scan, PermissionService permissions, IDbContextFactory<Data.MerkezKontrolDbContext> dbFactory)
    { _scan = scan; _permissions = permissions; _dbFactory = dbFactory; }

    [HttpGet("hosts")]
    public async Task<IActionResult> GetHosts()
    {
        // Returns Forbid both when the permission is missing and when the caller has no identity
        // name.
        if (!await HasPerm("vmware.view")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        return Ok(await db.VmwareHosts.AsNoTracking().OrderBy(h => h.Name).ToListAsync());
    }

    [HttpGet("vms")]
    public async Task<IActionResult> GetVms()
    {
        if (!await HasPerm("vmware.view")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        return Ok(await db.VmwareVms.AsNoTracking().OrderBy(v => v.Name).ToListAsync());
    }

    [HttpPost("scan")]
    public async Task<IActionResult> Scan([FromBody] VmwareScanRequest req)
    {
        if (!await HasPerm("vmware.manage")) return Forbid();
        if (string.IsNullOrWhiteSpace(req.Source) || string.IsNullOrWhiteSpace(req.Username))
            return BadRequest(new { message = "Adres ve kullanıcı gerekli." });
        // A null password is sent to the service as an empty string. Only Source and Username are
        // checked beforehand.
        var (ok, message, hosts, vms) = await _scan.ScanAsync(req.Source, req.Username, req.Password ?? "");
        return Ok(new { ok, message, hosts, vms });
    }

    [HttpDelete("source")]
    public async Task<IActionResult> DeleteSource([FromQuery] string source)
    {
        if (!await HasPerm("vmware.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        // VMs are removed before hosts for the same source. Each ExecuteDeleteAsync runs as its
        // own database statement without loading entities, so an unknown source deletes nothing
        // and still returns ok.
        await db.VmwareVms.Where(v => v.Source == source).ExecuteDeleteAsync();
        await db.VmwareHosts.Where(h => h.Source == source).ExecuteDeleteAsync();
        return Ok(new { ok = true });
    }

    // ----- Planlı hedefler -----

    [HttpGet("targets")]
    public async Task<IActionResult> GetTargets()
    {
        if (!await HasPerm("vmware.view")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.VmwareTargets.AsNoTracking().OrderBy(t => t.Source).ToListAsync();
        // Stored passwords are never returned: Password is always blanked, and HasPassword and
        // HasSnmp only tell the client whether values are stored.
        return Ok(list.Select(t => new
        {
            t.Id, t.Source, t.Method, t.Username,
            IsEnabled = t.IsEnabled, Password = "",
            HasSnmp = !string.IsNullOrEmpty(t.SnmpCommunity),
            t.IntervalHours, t.LastScanAt, t.LastResult,
            HasPassword = !string.IsNullOrEmpty(t.Password)
        }));
    }

    [HttpPost("targets")]
    public async Task<IActionResult> SaveTarget([FromBody] VmwareTargetEntity dto)
    {
        if (!await HasPerm("vmware.manage")) return Forbid();
        if (string.IsNullOrWhiteSpace(dto.Source)) return BadRequest(new { message = "Adres gerekli." });
        await using var db = await _dbFactory.CreateDbContextAsync();
        // With Id > 0 the row is matched by Id, otherwise by Source. Posting a known source
        // without an Id therefore updates that row instead of inserting a second one.
        var e = dto.Id > 0 ? await db.VmwareTargets.FirstOrDefaultAsync(t => t.Id == dto.Id)
                           : await db.VmwareTargets.FirstOrDefaultAsync(t => t.Source == dto.Source);
        if (e == null)
            db.VmwareTargets.Add(dto);
        else
        {
            e.Source = dto.Source; e.Method = dto.Method; e.Username = dto.Username;
            // An empty password keeps the stored one, so a client can resend the blanked value
            // from GetTargets without erasing the saved password.
            if (!string.IsNullOrEmpty(dto.Password)) e.Password = dto.Password;
            e.SnmpCommunity = string.IsNullOrEmpty(dto.SnmpCommunity) ? "public" : dto.SnmpCommunity;
            // A non-positive interval falls back to 12; for example, 0 or -3 becomes 12.
            e.IsEnabled = dto.IsEnabled; e.IntervalHours = dto.IntervalHours <= 0 ? 12 : dto.IntervalHours;
        }
        await db.SaveChangesAsync();
        return Ok(new { ok = true });
    }

    [HttpDelete("targets/{id}")]
    public async Task<IActionResult> DeleteTarget(int id)
    {
        if (!await HasPerm("vmware.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.VmwareTargets.Where(t => t.Id == id).ExecuteDeleteAsync();
        return Ok(new { ok = true });
    }

    [HttpPost("targets/{id}/scan")]
    public async Task<IActionResult> ScanTarget(int id)
    {
        if (!await HasPerm("vmware.manage")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var t = await db.VmwareTargets.FirstOrDefaultAsync(x => x.Id == id);
        if (t == null) return NotFound();
        var (ok, message, hosts, vms) = await _scan.ScanTargetAsync(t);
        t.LastScanAt = DateTimeOffset.UtcNow;
        // The outcome is saved whether or not the scan succeeded. On success it is a summary such
        // as "3 host, 20 VM"; otherwise it is the service's message.
        t.LastResult = ok ? $"{hosts} host, {vms} VM" : message;
        await db.SaveChangesAsync();
        return Ok(new { ok, message, hosts, vms });
    }

    private async Task<bool> HasPerm(string permission)
    {
        var name = User.Identity?.Name;
        // The permission lookup is keyed by the identity name, and a null name short-circuits to
        // false without calling the service.
        return name != null && await _permissions.HasPermissionAsync(name, permission);
    }

    /// <summary>
    /// Body for the ad-hoc scan endpoint. Source and Username default to empty strings, which Scan
    /// rejects.
    /// </summary>
    public sealed class VmwareScanRequest
    {
        public string Source { get; set; } = "";
        public string Username { get; set; } = "";
        public string? Password { get; set; }
    }
}
