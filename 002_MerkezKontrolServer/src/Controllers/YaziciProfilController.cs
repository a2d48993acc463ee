/*
 * Serves the printer setting profiles API: listing, reading the raw DevMode, creating, editing,
 * refreshing the DevMode and deleting, with reads requiring printers.view and writes also
 * printers.manage. A profile can carry a raw DevMode string taken from a machine, a JSON field
 * group (Alanlar) and a JSON printer command (Komut); an empty DevMode marks a hand-made profile.
 * The private helpers convert those JSON columns to and from objects, storing an empty group as an
 * empty string and turning unreadable JSON into null. AyarOzeti builds the one-line summary shown
 * in lists and written into audit entries. Every write saves through the DbContext first and only
 * then records an entry through IslemLogServisi.
 */
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Yazıcı ayar profilleri — makineden alınan ya da elle oluşturulan ayarlar. Sürücü "*" ise profil
/// bütün yazıcılar içindir, doluysa yalnızca o sürücüye aittir.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("printers.view")]
public sealed class YaziciProfilController : ControllerBase
{
    /// <summary>
    /// Shared by every action; the tracked entities loaded by FindAsync are saved through this
    /// context.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    /// <summary>
    /// Audit writer called after each successful save, so a failed save leaves no log entry.
    /// </summary>
    private readonly IslemLogServisi _log;

    public YaziciProfilController(MerkezKontrolDbContext db, IslemLogServisi log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Returns all profiles ordered by driver, then name, with no paging; Elle is true when DevMode
    /// is null or empty.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        var liste = await _db.YaziciProfilleri
            .AsNoTracking()
            .OrderBy(x => x.Surucu).ThenBy(x => x.Ad)
            .ToListAsync(HttpContext.RequestAborted);
        // Every row decodes its JSON and DevMode for the summary, so the cost grows with the
        // number of profiles; Boyut is the string length, 0 when DevMode is null.
        return Ok(liste.Select(x => new
        {
            x.Id, x.Ad, x.Surucu, x.KaynakYazici, x.KaynakMakine, x.Aciklama,
            x.CreatedAt, x.CreatedBy, Boyut = (x.DevMode ?? "").Length, Elle = string.IsNullOrEmpty(x.DevMode),
            Alanlar = AlanlariCoz(x.Alanlar), Komut = KomutCoz(x.Komut), Ozet = AyarOzeti(x)
        }));
    }

    /// <summary>Bir profilin ham ayar verisi, çözülmüş ayar alanları ve komutuyla birlikte.</summary>
    [HttpGet("{id:int}/devmode")]
    public async Task<IActionResult> DevMode(int id)
    {
        // Read-only lookup, so tracking is skipped; an unknown id gives 404.
        var p = await _db.YaziciProfilleri.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (p is null) return NotFound();
        return Ok(new { p.Id, p.Ad, p.Surucu, p.DevMode, Alanlar = AlanlariCoz(p.Alanlar), Komut = KomutCoz(p.Komut) });
    }

    /// <summary>
    /// Arayüzdeki sürücü listesini doldurur — kullanıcının yetkili olduğu tesislerdeki makinelerin envanterinden,
    /// sürücü başına yazıcı adediyle, en çok kullanılandan başlayarak.
    /// </summary>
    [HttpGet("suruculer")]
    public async Task<IActionResult> Suruculer([FromServices] KapsamServisi kapsam)
    {
        // When the facility list is null the inventory query is left unfiltered; otherwise only
        // inventories whose agent has a facility in that list are kept.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var env = _db.HardwareInventories.AsNoTracking();
        if (tesisler is not null)
            env = env.Where(h => _db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        var envanterler = await env.Select(h => h.InventoryJson).ToListAsync(HttpContext.RequestAborted);

        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Counts printers per driver name case-insensitively, so "HP X" and "hp x" share one entry
        // whose key keeps the spelling seen first; two inventories with 2 and 1 printers on that
        // driver give 3.
        var sayac = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var json in envanterler)
        {
            if (string.IsNullOrWhiteSpace(json)) continue;
            try
            {
                var inv = System.Text.Json.JsonSerializer.Deserialize<HardwareInventory>(json, opts);
                if (inv?.Printers is null) continue;
                foreach (var p in inv.Printers)
                    if (!string.IsNullOrWhiteSpace(p.DriverName)) sayac[p.DriverName] = sayac.GetValueOrDefault(p.DriverName) + 1;
            }
            catch { /* bozuk/eski şema — o makine bu listeden düşer, geri kalan sürücü listesi kalır */ }
        }
        // Highest count first, ties ordered by name in the current culture; each entry is sent as
        // {surucu, yazici}.
        return Ok(sayac.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.CurrentCulture)
            .Select(x => new { surucu = x.Key, yazici = x.Value }));
    }

    [HttpPost]
    [RequirePermission("printers.manage")]
    public async Task<IActionResult> Kaydet([FromBody] ProfilDto dto)
    {
        // Dogrula guarantees Ad and Surucu are non-blank, so the Trim calls below cannot hit null.
        var hata = Dogrula(dto);
        if (hata is not null) return BadRequest(new { hata });

        var ad = dto.Ad.Trim();
        var surucu = dto.Surucu.Trim();
        // (Ad, Sürücü) benzersiz.
        if (await _db.YaziciProfilleri.AnyAsync(x => x.Ad == ad && x.Surucu == surucu, HttpContext.RequestAborted))
            return BadRequest(new
            {
                hata = "Bu sürücü için aynı adda bir profil zaten var. Var olanın üzerine yazmak için \"Ayarı al\" penceresindeki \"var olan profilin ayarını tazele\" listesinden o profili seçin.",
            });

        // Missing optional text becomes an empty string, and an absent or empty field group or
        // command is stored as an empty string rather than JSON.
        var kayit = new YaziciProfilEntity
        {
            Ad = ad,
            Surucu = surucu,
            KaynakYazici = dto.KaynakYazici?.Trim() ?? "",
            KaynakMakine = dto.KaynakMakine?.Trim() ?? "",
            // Yalnızca makineden çekilen ham veri. "Elle" profilde Komut/Alanlar dolu, DevMode boş kalır.
            DevMode = dto.DevMode ?? "",
            Alanlar = AlanlariYaz(dto.Alanlar),
            Komut = KomutYaz(dto.Komut),
            Aciklama = dto.Aciklama?.Trim() ?? "",
            CreatedBy = User.Identity?.Name ?? "",
        };
        _db.YaziciProfilleri.Add(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // The detail reads like "sürücü: *; elle", with "; " and the summary appended only when
        // the summary is non-empty.
        await _log.YazAsync("yazici.profil-kaydet", "Kural", null, kayit.Ad, $"sürücü: {kayit.Surucu}; " + (string.IsNullOrEmpty(kayit.DevMode) ? "elle" : "makineden alınan") + (AyarOzeti(kayit) is { Length: > 0 } sOzet ? "; " + sOzet : ""), null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { id = kayit.Id });
    }

    /// <summary>
    /// Bir profil kaydını elle güncelle — ad, sürücü, açıklama, ayar alanları ve komut.
    /// </summary>
    [HttpPut("{id:int}")]
    [RequirePermission("printers.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] GuncelleDto dto)
    {
        // FindAsync returns a tracked entity, so the property changes below are persisted by
        // SaveChangesAsync without an explicit Update.
        var kayit = await _db.YaziciProfilleri.FindAsync([id], HttpContext.RequestAborted);
        if (kayit is null) return NotFound();
        if (string.IsNullOrWhiteSpace(dto.Ad)) return BadRequest(new { hata = "Profil adı boş olamaz." });

        var ad = dto.Ad.Trim();
        // A blank driver keeps the stored one, so a DevMode profile edited without a driver passes
        // the driver lock below.
        var surucu = string.IsNullOrWhiteSpace(dto.Surucu) ? kayit.Surucu : dto.Surucu.Trim();
        var alanlar = dto.Alanlar;
        // A command counts only when present and not empty; the same test applies to the field
        // group in the next check.
        var komutVar = dto.Komut is { Bos: false };
        // Elle oluşturulan profil (DevMode boş) en az bir ayar alanı ya da komut taşımalı.
        if (string.IsNullOrEmpty(kayit.DevMode) && (alanlar is null
            || alanlar.Bos) && !komutVar)
            return BadRequest(new { hata = "Elle oluşturulan profilde en az bir ayar bulunmalı." });
        if (string.IsNullOrEmpty(kayit.DevMode) && surucu != "*" && string.IsNullOrWhiteSpace(surucu))
            return BadRequest(new { hata = "Sürücü seçilmeli (ya da \"bütün yazıcılar\")." });
        // Makineden alınan ayar tek bir sürücüye aittir; sürücüsü değiştirilemez.
        if (!string.IsNullOrEmpty(kayit.DevMode) && !string.Equals(surucu, kayit.Surucu, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { hata = "Makineden alınan ayarın sürücüsü değiştirilemez; yeni profil oluşturun." });
        // Excludes the edited row itself, so saving a profile under its current name and driver is
        // not a conflict.
        if (await _db.YaziciProfilleri.AnyAsync(x => x.Id != id && x.Ad == ad && x.Surucu == surucu, HttpContext.RequestAborted))
            return BadRequest(new { hata = "Bu sürücü için aynı adda bir profil zaten var." });

        // Snapshot taken before any change, paired with sonra to record the before and after state
        // in the log.
        var once = $"{kayit.Ad} | {kayit.Surucu} | {AyarOzeti(kayit)}";
        kayit.Ad = ad;
        kayit.Surucu = surucu;
        kayit.Aciklama = dto.Aciklama?.Trim() ?? "";
        // Fields and command are replaced as a whole: omitting them in the body clears them to
        // empty strings, which is allowed for DevMode profiles.
        kayit.Alanlar = AlanlariYaz(dto.Alanlar);
        kayit.Komut = KomutYaz(dto.Komut);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        var sonra = $"{kayit.Ad} | {kayit.Surucu} | {AyarOzeti(kayit)}";
        await _log.YazAsync("yazici.profil-duzenle", "Kural", null, kayit.Ad, null, once, sonra, "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { id = kayit.Id });
    }

    /// <summary>
    /// Bir profilin ham ayar verisini başka bir makineden alınan değerle tazele (adı, açıklaması, ayar alanları
    /// ve komutu değişmez). Hedef sürücü, kaydın sürücüsüyle aynı olmalı (ya da filtresiz "*" → gelen sürücü
    /// atanır).
    /// </summary>
    [HttpPut("{id:int}/devmode")]
    [RequirePermission("printers.manage")]
    public async Task<IActionResult> DevModeTazele(int id, [FromBody] ProfilDto dto)
    {
        var kayit = await _db.YaziciProfilleri.FindAsync([id], HttpContext.RequestAborted);
        if (kayit is null) return NotFound();
        // Only the raw data is required; name, description, fields and command are left untouched.
        if (string.IsNullOrWhiteSpace(dto.DevMode)) return BadRequest(new { hata = "Ayar verisi boş. Önce bir makineden ayarı alın." });

        // A null driver is treated like an empty one, meaning "keep the profile's driver".
        var hedefSurucu = (dto.Surucu ?? "").Trim();
        // Makineden alınan ayar bütün yazıcılara yazılamaz; "*" profilde hedef sürücü gerekli.
        if (kayit.Surucu == "*" && (hedefSurucu.Length == 0 || hedefSurucu == "*"))
            return BadRequest(new { hata = "Makineden alınan ayar bütün yazıcılara uygulanamaz; sürücü seçin." });
        // With a stored driver of "HP X", a target of "hp x" matches and changes nothing, while a
        // target of "Other" is rejected; a "*" profile adopts the target driver instead.
        if (hedefSurucu.Length > 0 && !string.Equals(hedefSurucu, kayit.Surucu, StringComparison.OrdinalIgnoreCase))
        {
            if (kayit.Surucu == "*") kayit.Surucu = hedefSurucu;   // ilk makineden gelen ayarın sürücüsüyle kilitle
            else return BadRequest(new { hata = $"Bu profil \"{kayit.Surucu}\" sürücüsü için. Başka sürücünün ayarı buraya yazılamaz; yeni profil oluşturun." });
        }

        // Length is the character count of the stored string, 0 when DevMode is null.
        var once = $"{kayit.DevMode?.Length ?? 0} bayt | {AyarOzeti(kayit)}";
        kayit.DevMode = dto.DevMode;
        // A null source keeps the previous value, but an empty string overwrites it with an empty
        // one.
        kayit.KaynakYazici = dto.KaynakYazici?.Trim() ?? kayit.KaynakYazici;
        kayit.KaynakMakine = dto.KaynakMakine?.Trim() ?? kayit.KaynakMakine;
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _log.YazAsync("yazici.profil-ayar-tazele", "Kural", null, kayit.Ad, null, once, $"{kayit.DevMode.Length} bayt | {AyarOzeti(kayit)} | kaynak: {kayit.KaynakMakine}/{kayit.KaynakYazici}", "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { id = kayit.Id });
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("printers.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        // The entity's values stay readable after Remove and save, which the log call relies on.
        var kayit = await _db.YaziciProfilleri.FindAsync([id], HttpContext.RequestAborted);
        if (kayit is null) return NotFound();
        _db.YaziciProfilleri.Remove(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _log.YazAsync("yazici.profil-sil", "Kural", null, kayit.Ad, $"sürücü: {kayit.Surucu}", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    // ---- yardımcılar ----

    private static string? Dogrula(ProfilDto dto)
    {
        // Checks run in order and the first failing message is returned; null means the DTO is
        // acceptable.
        if (string.IsNullOrWhiteSpace(dto.Ad)) return "Profil adı boş olamaz.";
        var devmodeYok = string.IsNullOrWhiteSpace(dto.DevMode);
        var alanlarVar = dto.Alanlar is { Bos: false };
        var komutVar = dto.Komut is { Bos: false };
        if (devmodeYok && !alanlarVar && !komutVar)
            return "Ayar verisi yok. Makineden ayar alın, bir ayar alanı doldurun ya da yazıcı komutu yazın.";

        // Sürücüsüz kural hedeflenemez; "*" yalnız elle kurulan kurallara mahsus, makineden alınmış ayar
        // tek bir sürücüye ait olmak zorunda.
        if (string.IsNullOrWhiteSpace(dto.Surucu)) return "Sürücü adı boş olamaz (hedefleme buna göre yapılır).";
        // A "*" driver is accepted only for hand-made data: Surucu "*" with no DevMode passes, "*"
        // with a DevMode fails.
        if (dto.Surucu.Trim() == "*" && !devmodeYok) return "Makineden alınan ayar bütün yazıcılara uygulanamaz; sürücü seçin.";
        return null;
    }

    /// <summary>Yazıcı komutu JSON'u → nesne (bozulmuş/boş olursa yok sayılır).</summary>
    private static YaziciKomutu? KomutCoz(string? json)
    {
        // Blank input and JSON that fails to parse both yield null, so a damaged column never
        // fails a list request.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<YaziciKomutu>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>
    /// Mirror of KomutCoz: an empty command is stored as "", which KomutCoz reads back as null.
    /// </summary>
    private static string KomutYaz(YaziciKomutu? k) => k is null || k.Bos ? "" : System.Text.Json.JsonSerializer.Serialize(k);

    /// <summary>DevMode-dışı ayar alanları JSON'u → nesne (bozulmuş/boş olursa yok sayılır).</summary>
    private static YaziciAyarAlanlari? AlanlariCoz(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Same case-insensitive reading as KomutCoz; a fresh options object is built on each call.
        try { return System.Text.Json.JsonSerializer.Deserialize<YaziciAyarAlanlari>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>Boş alan grubu boş dize olarak kaydedilir.</summary>
    private static string AlanlariYaz(YaziciAyarAlanlari? a) => a is null || a.Bos ? "" : System.Text.Json.JsonSerializer.Serialize(a);

    /// <summary>Liste satırı için ayar özeti — DevMode-dışı alanlar doluysa onlar, yoksa ham DevMode'dan çıkarılanlar; sonda komut.</summary>
    private static string AyarOzeti(YaziciProfilEntity p)
    {
        // Explicit fields take precedence over the decoded DevMode; the DevMode summary is used
        // only when the field group is absent or empty.
        var parcalar = new List<string>();
        var alanlar = AlanlariCoz(p.Alanlar);
        if (alanlar is { Bos: false }) parcalar.Add(alanlar.Ozet());
        else if (DevModeAraci.Coz(p.DevMode) is { } dm && dm.Alanlar.Ozet() is { Length: > 0 } dmOzet)
            parcalar.Add(dmOzet);
        var komut = KomutCoz(p.Komut);
        // The command part is prefixed with its language in upper case, as in "LANG: summary".
        if (komut is { Bos: false }) parcalar.Add($"{komut.Dil.ToUpperInvariant()}: {komut.Ozet()}");
        // Empty parts are dropped before joining, so a profile with nothing readable yields an
        // empty string.
        return string.Join(" | ", parcalar.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Body for create and DevMode refresh; the refresh reads only DevMode, Surucu and the two
    /// source fields.
    /// </summary>
    public sealed record ProfilDto(string Ad, string Surucu, string? KaynakYazici, string? KaynakMakine, string? DevMode, string? Aciklama, YaziciAyarAlanlari? Alanlar = null, YaziciKomutu? Komut = null);
    /// <summary>
    /// Body for editing; a null or blank Surucu keeps the stored driver.
    /// </summary>
    public sealed record GuncelleDto(string Ad, string? Aciklama, string? Surucu, YaziciAyarAlanlari? Alanlar = null, YaziciKomutu? Komut = null);
}
