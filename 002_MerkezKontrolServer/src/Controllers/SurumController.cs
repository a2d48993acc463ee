/*
 * Exposes the server's version check and update download over HTTP. It can read the stored check
 * state, run a new check, start a background download of a newer release that has a download, poll
 * its progress and serve the finished installer. Every endpoint requires login plus a permission:
 * settings.view to read the check state and settings.manage for the others. State lives in the
 * Simdiki values of the two injected services. Starting a download therefore depends on an earlier
 * check having filled Yeniler, and serving the file depends on the download reaching stage hazir.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Sunucu SÜRÜM/GÜNCELLEME API'si.
///   GET  /api/surum                Simdiki
///   POST /api/surum/denetle        yeni sürümleri denetler
///   POST /api/surum/indir-baslat   en yeni notun indir'ini arka planda indirir
///   GET  /api/surum/indir-durum    ilerleme
///   GET  /api/surum/indir-dosya    hazir kurulum dosyası
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public sealed class SurumController : ControllerBase
{
    private readonly SurumDenetimServisi _surum;
    private readonly GuncellemeIndirmeServisi _indirme;
    private readonly IslemLogServisi _islemLog;

    public SurumController(SurumDenetimServisi surum, GuncellemeIndirmeServisi indirme, IslemLogServisi islemLog)
    {
        _surum = surum;
        _indirme = indirme;
        _islemLog = islemLog;
    }

    [HttpGet]
    [RequirePermission("settings.view")]
    public IActionResult Durum() => Ok(_surum.Simdiki);

    [HttpPost("denetle")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> Denetle(CancellationToken ct)
    {
        var durum = await _surum.DenetleAsync(ct);
        return Ok(durum);
    }

    [HttpPost("indir-baslat")]
    [RequirePermission("settings.manage")]
    public IActionResult IndirBaslat()
    {
        // Takes the first entry in Yeniler whose Indir is set, in the order the check service
        // stored them; if none has one, the caller gets a 400.
        var not = _surum.Simdiki.Yeniler.FirstOrDefault(s => s.Indir != null);
        if (not?.Indir == null) return BadRequest(new ApiResponse<string>("İndirilebilecek yeni bir sürüm yok."));
        return Ok(_indirme.Baslat(not.Surum, not.Indir));
    }

    [HttpGet("indir-durum")]
    [RequirePermission("settings.manage")]
    public IActionResult IndirDurum() => Ok(_indirme.Simdiki);

    [HttpGet("indir-dosya")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> IndirDosya(CancellationToken ct)
    {
        var d = _indirme.Simdiki;
        // Stage hazir alone doesn't prove the file is still at Yol; without the Exists check
        // PhysicalFile would fail instead of this path returning 404.
        if (d.Asama != "hazir" || !System.IO.File.Exists(d.Yol))
            return NotFound(new ApiResponse<string>("Kurulum programı henüz hazır değil."));

        // The download is logged, with the client address from IstemciAdresi.Coz, before the file
        // is streamed back under its own file name.
        await _islemLog.YazAsync("guncelleme.indir", "Sistem", null, d.Dosya, d.Surum + " kurulum programı indirildi", null, null, "ok", null, IstemciAdresi.Coz(HttpContext), ct);
        return PhysicalFile(d.Yol, "application/octet-stream", d.Dosya);
    }
}
