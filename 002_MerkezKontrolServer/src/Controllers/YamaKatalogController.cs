using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Yama kataloğu: YamaKatalogServisi'nin panele açılan yüzü.</summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("software.view")]
public sealed class YamaKatalogController(IDbContextFactory<MerkezKontrolDbContext> dbFactory, YamaKatalogServisi servis) : ControllerBase
{
    public sealed record AyarIstek(bool Etkin, bool Otomatik);
    public sealed record AcikIstek(bool Acik);
    public sealed record EkleIstek(string? WingetId, string? OrnekAd);
    public sealed record DepoyaEkleIstek(string? Id);

    private string Kim => User.Identity?.Name ?? "";
    private CancellationToken Ct => HttpContext.RequestAborted;

    [HttpGet]
    public async Task<IActionResult> Durum()
    {
        await servis.KayitlariHazirlaAsync(Ct);
        await using var db = await dbFactory.CreateDbContextAsync(Ct);
        var satirlar = await db.YamaKatalogu.AsNoTracking().OrderBy(k => k.Id).ToListAsync(Ct);
        return Ok(new
        {
            Acik = await servis.AcikAsync(Ct),
            servis.DenetimSuruyor,
            servis.SonTur,
            servis.SonTurHatasi,
            Girdiler = satirlar.Select(k => (K: k, G: YamaKatalogServisi.GirdiOlustur(k))).Select(x => new
            {
                x.K.Id, x.K.WingetId, Ad = x.G?.Ad ?? x.K.Ad, Kategori = x.G?.Kategori ?? x.K.Kategori,
                Aciklama = x.G?.Aciklama ?? x.K.Aciklama, x.K.Etkin, x.K.Otomatik, x.K.SonSurum, x.K.PaketId,
                x.K.DepodakiSurum, YeniVar = YamaKatalogServisi.YeniMi(x.K), x.K.KurulumTuru, x.K.KurulumUrl,
                x.K.DenetimHatasi, x.K.SonDenetim, x.K.IndirmeDurumu, x.K.IndirmeHatasi, x.K.IndirmeZamani,
                x.K.Guncelleyen, x.K.Kaynak, x.K.UygunlukSebebi,
            }),
        });
    }

    [HttpPut("{id:int}")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> AyarYaz(int id, [FromBody] AyarIstek istek)
    {
        await using var db = await dbFactory.CreateDbContextAsync(Ct);
        var k = await db.YamaKatalogu.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (k == null) return NotFound(new { hata = "Katalog girdisi bulunamadı." });
        k.Etkin = istek.Etkin;
        k.Otomatik = istek.Etkin && istek.Otomatik;
        k.Guncelleyen = Kim;
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> Cikar(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync(Ct);
        var k = await db.YamaKatalogu.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (k == null) return NotFound(new { hata = "Katalog girdisi bulunamadı." });
        db.YamaKatalogu.Remove(k);
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    [HttpPost("{id:int}/depoya-al")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> DepoyaAl(int id)
    {
        var hata = await servis.DepoyaAlBaslatAsync(id, Kim, Ct);
        return hata == null ? Ok() : BadRequest(new { hata });
    }

    [HttpPut("acik")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> AcikYaz([FromBody] AcikIstek istek)
    {
        await using var db = await dbFactory.CreateDbContextAsync(Ct);
        var ayar = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == YamaKatalogServisi.AyarAcik, Ct);
        if (ayar == null) db.AppSettings.Add(ayar = new AppSettingEntity { Key = YamaKatalogServisi.AyarAcik });
        ayar.Value = istek.Acik ? "true" : "false";
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    [HttpPost("denetle")]
    [RequirePermission("software.manage")]
    public IActionResult Denetle()
    {
        var kim = Kim;
        // Denetim istek bitince de sürer; durum GET ile izlenir.
        _ = Task.Run(() => servis.DenetleAsync(CancellationToken.None, kim));
        return Accepted();
    }

    [HttpPost("ekle")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> Ekle([FromBody] EkleIstek istek)
    {
        // Keşiften gelen eklemede ad bilgisayarlardaki kurulumlarla sınanır.
        var yazilimlar = string.IsNullOrWhiteSpace(istek.OrnekAd) ? [] : await YazilimlarAsync();
        return Ok(await servis.DenetleVeEkleAsync(istek.WingetId ?? "", istek.OrnekAd, yazilimlar, Kim, Ct));
    }

    [HttpGet("kesif")]
    public async Task<IActionResult> Kesif() => Ok(await servis.KesfetAsync(await YazilimlarAsync(), Ct));

    [HttpGet("ara")]
    public async Task<IActionResult> Ara([FromQuery] string? q) => Ok(await servis.AraAsync(q ?? "", Ct));

    [HttpGet("bilgi")]
    public async Task<IActionResult> Bilgi([FromQuery] string? id) => Ok(await servis.PaketBilgisiAsync(id ?? "", Ct));

    [HttpPost("depoya-ekle")]
    [RequirePermission("software.manage")]
    public async Task<IActionResult> DepoyaEkle([FromBody] DepoyaEkleIstek istek) =>
        Ok(await servis.DepoyaEkleAsync(istek.Id ?? "", Kim, Ct));

    /// <summary>Her bilgisayarın son envanterindeki kurulu yazılım listesi.</summary>
    private async Task<List<(string Fp, List<InstalledSoftwareInfo> Liste)>> YazilimlarAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync(Ct);
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var sonuc = new List<(string, List<InstalledSoftwareInfo>)>();
        foreach (var inv in await db.HardwareInventories.AsNoTracking().ToListAsync(Ct))
        {
            try
            {
                if (JsonSerializer.Deserialize<YazilimEnvanteri>(inv.InventoryJson, opts)?.InstalledSoftware is { Count: > 0 } l)
                    sonuc.Add((inv.AgentId, l));
            }
            catch (JsonException) { }
        }
        return sonuc;
    }
}
