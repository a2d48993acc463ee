/*
 * Serves one agent-facing settings read that carries RequireAgentSecret instead of needing a user
 * login, and it assembles three AppSettings rows into enabled, interval and force values. The
 * enabled and force flags are true only when the stored value is exactly "true".
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class BakimController : ControllerBase
{
    public const string AcikAnahtar = "GpupdateEnabled";
    public const string SaatAnahtar = "GpupdateIntervalHours";
    public const string ZorlaAnahtar = "GpupdateForce";
    private readonly MerkezKontrolDbContext _db;

    public BakimController(MerkezKontrolDbContext db) => _db = db;

    // Agent buradan okur.
    [AllowAnonymous, RequireAgentSecret]
    [HttpGet("gpupdate-ayari")]
    public async Task<IActionResult> GpupdateAyari()
    {
        var acik = await AyarAsync(AcikAnahtar) == "true";
        var saatMetin = await AyarAsync(SaatAnahtar);
        var zorla = await AyarAsync(ZorlaAnahtar) == "true";
        // Missing or non-numeric values fall back to 12 hours, and numbers are clamped to 1–168,
        // e.g. "0" gives 1 and "500" gives 168.
        var saat = int.TryParse(saatMetin, out var d) ? Math.Clamp(d, 1, 168) : 12;
        return Ok(new { enabled = acik, intervalHours = saat, forceRun = zorla });
    }

    /// <summary>
    /// A missing row or a null Value yields an empty string, never null.
    /// </summary>
    private async Task<string?> AyarAsync(string anahtar) =>
        (await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == anahtar, HttpContext.RequestAborted))?.Value ?? "";
}
