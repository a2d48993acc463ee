/*
 * Reads and writes a per-user preference string stored in the Tercihler column of the signed-in
 * user's AppUsers row. Each request opens its own DbContext from the factory and disposes it.
 * Reads return an empty string when there is no user name, no row or no stored value. Writes are
 * limited to EnFazlaUzunluk characters and change nothing when the user row is missing.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class TercihController : ControllerBase
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<TercihController> _logger;

    /// <summary>
    /// Maximum length in characters accepted by Yaz.
    /// </summary>
    private const int EnFazlaUzunluk = 2048;

    public TercihController(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<TercihController> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    private string? Kullanici => User.Identity?.Name;

    [HttpGet]
    public async Task<IActionResult> Oku(CancellationToken ct)
    {
        // A request without a user name gets an empty preference string instead of an error.
        if (string.IsNullOrWhiteSpace(Kullanici)) return Ok(new { tercihler = "" });
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var tercihler = await db.AppUsers.AsNoTracking()
            .Where(u => u.Username == Kullanici).Select(u => u.Tercihler).FirstOrDefaultAsync(ct);
        return Ok(new { tercihler = tercihler ?? "" });
    }

    public sealed class TercihIstek { public string Tercihler { get; set; } = ""; }

    [HttpPut]
    public async Task<IActionResult> Yaz([FromBody] TercihIstek? istek, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Kullanici)) return BadRequest(new { hata = "Oturum bulunamadı." });
        // A missing body or a null field is treated as "", so such a PUT clears the stored
        // preferences.
        var deger = istek?.Tercihler ?? "";
        if (deger.Length > EnFazlaUzunluk) return BadRequest(new { hata = "Tercih verisi çok uzun." });

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The row is loaded tracked, so setting Tercihler and calling SaveChangesAsync updates it.
        var kullanici = await db.AppUsers.FirstOrDefaultAsync(u => u.Username == Kullanici, ct);
        // A signed-in user with no AppUsers row gets 200 with basarili false, and the write is
        // skipped and logged.
        if (kullanici is null)
        {
            _logger.LogInformation("[TERCIH] Kullanici kaydi yok, tercih yazilmadi: {Kullanici}", Kullanici);
            return Ok(new { basarili = false });
        }
        kullanici.Tercihler = deger;
        await db.SaveChangesAsync(ct);
        return Ok(new { basarili = true });
    }
}
