/*
 * Serves desktop templates, which set the text and background shown on machines' wallpaper and
 * lock screen, to two kinds of caller. Agents identify themselves by agentId and the agent secret.
 * Panel users are checked against the facility scope returned by KapsamServisi. Agent calls ask
 * MasaustuPolitikaServisi which template is in effect for the machine, and report back how the
 * last apply went. Panel calls create, update and delete template rows and keep background images
 * as files under DepoYolu. Each saved change is followed by HaberVerAsync and then an audit entry
 * through IslemLogServisi. Stored image names go through GuvenliYol before any file is read or
 * deleted.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Masaüstü şablonları: duvar kağıdında ve kilit ekranında gösterilecek bilgiler.
///
/// OTURUM: yönetim uçları oturum ister. Ajan uçları (ajan politikası, arka plan) ajan
/// gizliyle erişilir — bilgisayarda kullanıcı oturumu yok. Bu yüzden AllowAnonymous.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("masaustu.view")]
public sealed class MasaustuController : ControllerBase
{
    /// <summary>
    /// The request's _db is passed into each MasaustuPolitikaServisi call, so those queries run on
    /// this controller's context.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    private readonly MasaustuPolitikaServisi _politika;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _log;

    public MasaustuController(MerkezKontrolDbContext db, MasaustuPolitikaServisi politika,
        KapsamServisi kapsam, IslemLogServisi log)
    {
        _db = db; _politika = politika; _kapsam = kapsam; _log = log;
    }

    /// <summary>
    /// Gives an empty string when the identity has no name. The agent endpoints never read it,
    /// since no user signs in on them.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    // ---- Ajan tarafı: etkin şablon bu makineye ne diyor ----

    /// <summary>
    /// Ajan her yoklamada buradan bakar. Bir önceki uygulamanın sonucunu da aynı istekle bildirir.
    /// </summary>
    [HttpGet("agent-policy")]
    [AllowAnonymous]
    [RequireAgentSecret]
    public async Task<IActionResult> AgentPolicy([FromQuery] string agentId,
        [FromQuery] string? uygulanan, [FromQuery] string? imza, [FromQuery] string? hata)
    {
        // A blank agentId, or one longer than 128 characters, is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128) return BadRequest();

        // The policy is worked out before the report is handled, so a report is tied to the
        // SablonId in effect now. An error text longer than 300 characters is cut to its first 300
        // before it is passed on.
        var politika = await _politika.PolitikaAsync(_db, agentId);

        // Bildirim: ajan bir önceki seferin sonucunu bu istekle yolluyor
        if (uygulanan is not null || hata is not null)
            _politika.DurumBildir(agentId, politika.SablonId, imza, uygulanan,
                hata is { Length: > 300 } ? hata[..300] : hata);

        // The policy computed above is returned whether or not the request carried a report.
        return Ok(politika);
    }

    /// <summary>
    /// Şablonun hangi makinelere uygulandığı. Tesis kapsamı olan kullanıcı yalnızca kendi
    /// tesislerindeki makineleri görür.
    /// </summary>
    [HttpGet("{id:int}/durum")]
    public async Task<IActionResult> Durum(int id)
    {
        // A missing template gives 404 before any scope check is made.
        var s = await _db.MasaustuSablonlari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (s is null) return NotFound();

        // A null result is treated as an unrestricted user. Otherwise it is the set of facility
        // ids the user may see.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // A template with no FacilityId covers all facilities, so it passes here even for a
        // restricted user. That user then sees only their own machines below.
        if (izinli is not null && s.FacilityId is { } fid && !izinli.Contains(fid)) return Forbid();

        var durumlar = await _politika.MakineDurumlariAsync(_db, id);
        if (izinli is not null)
        {
            // Only agents whose FacilityId is in the allowed set are kept. Rows for agents with no
            // facility are therefore hidden from restricted users.
            var kendi = await _db.Agents.AsNoTracking()
                .Where(a => a.FacilityId != null && izinli.Contains(a.FacilityId.Value))
                .Select(a => a.AgentId)
                .ToHashSetAsync(HttpContext.RequestAborted);
            durumlar = durumlar.Where(x => kendi.Contains(x.AgentId)).ToList();
        }
        return Ok(durumlar);
    }

    /// <summary>Arka plan görseli — ajan da indirir. 12 MB sınırı yükleme tarafında.</summary>
    [HttpGet("arka-plan/{id:int}")]
    [AllowAnonymous]
    [RequireAgentSecret]
    public async Task<IActionResult> ArkaPlan(int id, [FromQuery] string agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128) return BadRequest();

        // Görseli yalnızca bu bilgisayara etkin gönderilen şablonunki verilsin.
        var p = await _politika.PolitikaAsync(_db, agentId);
        // The image is served only when a template is active for this agent and its id is the one
        // requested. Asking for any other existing template's image returns 403.
        if (!p.Etkin || p.SablonId != id) return StatusCode(403, new { hata = "Bu şablon bu bilgisayara uygulanmıyor." });

        var sablon = await _db.MasaustuSablonlari.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);
        if (sablon is null || string.IsNullOrWhiteSpace(sablon.ArkaPlanDosya)) return NotFound();

        // A stored name that GuvenliYol refuses is treated as a missing file and gives 404.
        var yol = GuvenliYol(sablon.ArkaPlanDosya);
        if (yol is null || !System.IO.File.Exists(yol)) return NotFound();

        // The content type comes from the extension alone. Anything other than .png or .bmp,
        // including .jpg and .jpeg, is sent as image/jpeg.
        var tur = Path.GetExtension(yol).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            _ => "image/jpeg",
        };
        return PhysicalFile(yol, tur);
    }

    // ---- Panel: şablon CRUD ----

    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // Maps facility id to name for labelling. A facility id not in the map gets an empty name.
        var fac = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        // All-facility templates (FacilityId null sorts as 0) come first, then facility templates,
        // each group ordered by name.
        var sablonlar = await _db.MasaustuSablonlari.AsNoTracking()
            .OrderBy(x => x.FacilityId == null ? 0 : 1).ThenBy(x => x.Ad)
            .ToListAsync(HttpContext.RequestAborted);

        // Kaç makineye uyguluyor — hangisini silmeden önce düşünmesi gerektiğini görsün diye
        var sayimlar = new Dictionary<int, (int, int)>();
        // SayimAsync is awaited once per template, one after another. This includes templates that
        // the scope filter below leaves out. Item1 becomes Uygulayan and Item2 becomes Bildiren.
        foreach (var s in sablonlar)
        {
            sayimlar[s.Id] = await _politika.SayimAsync(_db, s.Id);
        }

        // A restricted user sees all-facility templates plus those of their own facilities.
        // Duzenlenebilir is false for all-facility templates, in line with KapsamEngeliAsync
        // refusing a null FacilityId. Alanlar is split back from the comma-joined column written
        // by Uygula.
        return Ok(new
        {
            sablonlar = sablonlar
                .Where(s => izinli is null || s.FacilityId is null || izinli.Contains(s.FacilityId.Value))
                .Select(s => new
                {
                    s.Id,
                    s.Ad,
                    s.FacilityId,
                    TesisAdi = s.FacilityId is { } a ? fac.GetValueOrDefault(a, "") : "Bütün tesisler",
                    s.Etkin,
                    s.DuvarKagidiAcik,
                    s.KilitEkraniAcik,
                    ArkaPlanVar = !string.IsNullOrWhiteSpace(s.ArkaPlanDosya),
                    s.ArkaPlanRengi,
                    Alanlar = s.Alanlar.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    s.EkMetin,
                    s.YaziRengi,
                    s.YaziBoyutu,
                    s.Konum,
                    s.KutuSaydamligi,
                    s.YenilemeDakika,
                    s.TumMonitorler,
                    s.Sigdirma,
                    s.UpdatedAt,
                    s.UpdatedBy,
                    s.CreatedBy,
                    Uygulayan = sayimlar[s.Id].Item1,
                    Bildiren = sayimlar[s.Id].Item2,
                    Duzenlenebilir = izinli is null || (s.FacilityId is { } t && izinli.Contains(t)),
                })
                .ToList(),
            Sinirsiz = izinli is null,
            alanlar = MasaustuAlanlari.Hepsi.Select(a => new { anahtar = a.Anahtar, ad = a.Ad }),
        });
    }

    /// <summary>
    /// Scope is checked against the requested facility before validation. An out-of-scope request
    /// therefore gets 403 even when its fields are also invalid.
    /// </summary>
    [HttpPost]
    [RequirePermission("masaustu.manage")]
    public async Task<IActionResult> Ekle([FromBody] SablonIstek istek)
    {
        if (await KapsamEngeliAsync(istek.FacilityId) is { } e) return e;

        var hata = Dogrula(istek);
        if (hata is not null) return BadRequest(new { hata });

        // CreatedBy is set only here. Uygula never writes CreatedBy, UpdatedAt or UpdatedBy.
        var s = new MasaustuSablonEntity { CreatedBy = Kullanici };
        Uygula(s, istek);
        _db.MasaustuSablonlari.Add(s);
        // The row is committed before HaberVerAsync runs. The Id returned below is read after this
        // save.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.HaberVerAsync();

        await _log.YazAsync("masaustu.ekle", "Kural", null, s.Ad,
            $"Tesis: {s.FacilityId?.ToString() ?? "tümü"}, duvar kağıdı: {s.DuvarKagidiAcik}, " +
            $"kilit ekranı: {s.KilitEkraniAcik}", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { s.Id });
    }

    /// <summary>
    /// Scope is checked for both the current and the requested facility. A restricted user
    /// therefore cannot edit an all-facility template, and cannot move their own template to
    /// another facility or to all facilities.
    /// </summary>
    [HttpPut("{id:int}")]
    [RequirePermission("masaustu.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] SablonIstek istek)
    {
        var s = await _db.MasaustuSablonlari.FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (s is null) return NotFound();
        if (await KapsamEngeliAsync(s.FacilityId) is { } e) return e;
        if (await KapsamEngeliAsync(istek.FacilityId) is { } e2) return e2;

        var hata = Dogrula(istek);
        if (hata is not null) return BadRequest(new { hata });

        // The old values are captured before Uygula overwrites the tracked entity. The audit entry
        // logs them as the before value.
        var onceki = $"{s.Ad} / alanlar: {s.Alanlar} / duvar: {s.DuvarKagidiAcik} / kilit: {s.KilitEkraniAcik}";
        Uygula(s, istek);
        s.UpdatedAt = DateTimeOffset.UtcNow;
        s.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.HaberVerAsync();

        await _log.YazAsync("masaustu.guncelle", "Kural", null, s.Ad,
            "Masaüstü şablonu güncellendi", onceki,
            $"{s.Ad} / alanlar: {s.Alanlar} / duvar: {s.DuvarKagidiAcik} / kilit: {s.KilitEkraniAcik}",
            "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Deletes the row, then its image file if no other template still points to it.
    /// </summary>
    [HttpDelete("{id:int}")]
    [RequirePermission("masaustu.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        var s = await _db.MasaustuSablonlari.FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (s is null) return NotFound();
        if (await KapsamEngeliAsync(s.FacilityId) is { } e) return e;

        var ad = s.Ad;
        var dosya = s.ArkaPlanDosya;
        _db.MasaustuSablonlari.Remove(s);
        // The removal is saved before the shared-file check, so the deleted row is not counted
        // among the image's users.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        // Başka şablon aynı görseli kullanmıyorsa dosya da silinir
        if (!string.IsNullOrWhiteSpace(dosya) && !await _db.MasaustuSablonlari
            .AnyAsync(x => x.ArkaPlanDosya == dosya, HttpContext.RequestAborted))
        {
            // Errors from the delete are swallowed. A locked or vanished file then cannot fail a
            // removal that is already committed.
            var yol = GuvenliYol(dosya);
            if (yol is not null) { try { System.IO.File.Delete(yol); } catch { } }
        }

        await _politika.HaberVerAsync();
        await _log.YazAsync("masaustu.sil", "Kural", null, ad, "Masaüstü şablonu silindi", ad, "(yok)",
            "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    // ---- Arka plan görseli ----

    private static readonly string DepoYolu = Path.Combine(AppContext.BaseDirectory, "DosyaDepo", "Masaustu");
    /// <summary>
    /// Extensions accepted for upload. The content is checked separately by GorselMiAsync.
    /// </summary>
    private static readonly string[] IzinliUzantilar = { ".jpg", ".jpeg", ".png", ".bmp" };

    /// <summary>
    /// 12 MB — sıradan bir duvar kağıdı resminden fazlası olmamalı.
    /// </summary>
    private const long EnFazlaBoyut = 12 * 1024 * 1024;

    /// <summary>
    /// The order is: template and scope, then size, extension and content checks, then writing a
    /// new file and pointing the row at it. Only after that save is the previous file deleted.
    /// RequestSizeLimit caps the whole request body at EnFazlaBoyut.
    /// </summary>
    [HttpPost("{id:int}/arka-plan")]
    [RequirePermission("masaustu.manage")]
    [RequestSizeLimit(EnFazlaBoyut)]
    public async Task<IActionResult> ArkaPlanYukle(int id, IFormFile? dosya)
    {
        var s = await _db.MasaustuSablonlari.FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (s is null) return NotFound();
        if (await KapsamEngeliAsync(s.FacilityId) is { } e) return e;
        if (dosya is null || dosya.Length == 0) return BadRequest(new { hata = "Dosya seçilmedi." });
        // EnFazlaBoyut is 12 × 1024 × 1024 = 12,582,912 bytes. A file of exactly that size is
        // accepted.
        if (dosya.Length > EnFazlaBoyut) return BadRequest(new { hata = "Görsel en fazla 12 MB olabilir." });

        var uzanti = Path.GetExtension(dosya.FileName).ToLowerInvariant();
        if (!IzinliUzantilar.Contains(uzanti))
            return BadRequest(new { hata = "Yalnızca JPG, PNG ve BMP yüklenebilir." });

        // Uzantı tek başına yetmez — içeriğin de görüntü olduğuna bakılıyor
        if (!await GorselMiAsync(dosya)) return BadRequest(new { hata = "Dosya geçerli bir görüntü değil (bozuk ya da desteklenmeyen biçim)." });

        Directory.CreateDirectory(DepoYolu);
        // For template 7 with a .png upload, the name is sablon-7- followed by 14 UTC digits (year
        // down to second) and .png. Each upload therefore usually gets a new file rather than
        // overwriting the old one.
        var ad = $"sablon-{id}-{DateTime.UtcNow:yyyyMMddHHmmss}{uzanti}";
        var tam = Path.Combine(DepoYolu, ad);
        await using (var akis = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None))
            await dosya.CopyToAsync(akis, HttpContext.RequestAborted);

        // The eski != ad test keeps the just-written file when a second upload within the same
        // second produced the same name.
        var eski = s.ArkaPlanDosya;
        s.ArkaPlanDosya = ad;
        s.UpdatedAt = DateTimeOffset.UtcNow;
        s.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        if (!string.IsNullOrWhiteSpace(eski) && eski != ad)
        {
            var eskiYol = GuvenliYol(eski);
            if (eskiYol is not null) { try { System.IO.File.Delete(eskiYol); } catch { } }
        }

        await _politika.HaberVerAsync();
        await _log.YazAsync("masaustu.arkaplan", "Kural", null, s.Ad,
            $"Arka plan görseli yüklendi ({dosya.Length / 1024} KB)", null, null, "ok", null, null,
            HttpContext.RequestAborted);
        return Ok(new { dosya = ad });
    }

    /// <summary>
    /// Panel counterpart of ArkaPlan. It is gated by the session and facility scope instead of the
    /// agent secret, and it does not require the template to be active.
    /// </summary>
    [HttpGet("{id:int}/arka-plan")]
    public async Task<IActionResult> ArkaPlanGoster(int id)
    {
        var s = await _db.MasaustuSablonlari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (s is null || string.IsNullOrWhiteSpace(s.ArkaPlanDosya)) return NotFound();

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is not null && s.FacilityId is { } fid && !izinli.Contains(fid)) return Forbid();

        var yol = GuvenliYol(s.ArkaPlanDosya);
        if (yol is null || !System.IO.File.Exists(yol)) return NotFound();

        var tur = Path.GetExtension(yol).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            _ => "image/jpeg",
        };
        return PhysicalFile(yol, tur);
    }

    /// <summary>
    /// Baştaki imzaya bakıyor — JPEG FF D8 FF, PNG 89 50 4E 47, BMP "BM".
    /// PNG'de ayrıca en az 320x240 boyut isteniyor.
    /// </summary>
    private static async Task<bool> GorselMiAsync(IFormFile dosya)
    {
        // Any exception while opening or reading the upload counts as not an image.
        try
        {
            // Reads at most 32 bytes in a single call. Fewer than 24 bytes rejects the file,
            // because the PNG width and height bytes end at index 23.
            var bas = new byte[32];
            await using (var akis = dosya.OpenReadStream())
            {
                var n = await akis.ReadAsync(bas);
                if (n < 24) return false;
            }

            if (bas[0] == 0xFF && bas[1] == 0xD8 && bas[2] == 0xFF) return true;      // JPEG
            if (bas[0] == 0x89 && bas[1] == 0x50 && bas[2] == 0x4E && bas[3] == 0x47)
            {
                // PNG: imza sonrası 13 baytlık IHDR parçası. Uzunluk + "IHDR", sonra genişlik/yükseklik.
                var genislik = bas[16] << 24 | bas[17] << 16 | bas[18] << 8 | bas[19];
                // Both values are read big-endian, width from bytes 16–19 and height from bytes
                // 20–23.
                var yukseklik = bas[20] << 24 | bas[21] << 16 | bas[22] << 8 | bas[23];
                // For example, 1920x1080 passes, while 300x240 and 640x200 fail. JPEG and BMP
                // files get no size check.
                return genislik >= 320 && yukseklik >= 240;
            }
            if (bas[0] == 0x42 && bas[1] == 0x4D) return true;                       // BMP
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns a stored file name into a full path inside DepoYolu, or returns null. Names containing
    /// ".." or either slash are refused outright. The resolved path must start with the store
    /// folder plus a separator, compared case-insensitively, so a sibling folder such as MasaustuX
    /// does not match.
    /// </summary>
    private static string? GuvenliYol(string dosyaAdi)
    {
        if (string.IsNullOrWhiteSpace(dosyaAdi)) return null;
        if (dosyaAdi.Contains("..") || dosyaAdi.Contains('/') || dosyaAdi.Contains('\\')) return null;

        var tam = Path.GetFullPath(Path.Combine(DepoYolu, dosyaAdi));
        if (!tam.StartsWith(Path.GetFullPath(DepoYolu) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return tam;
    }

    // ---- Yardımcılar ----

    private async Task<IActionResult?> KapsamEngeliAsync(int? facilityId)
    {
        // Returns null when the action is allowed. Otherwise it returns a 403 result, which
        // callers hand back unchanged through the is { } e pattern.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is null) return null;

        // Bütün tesisleri kapsayan şablon merkeze ait — tesis yetkilisi ona dokunamaz
        if (facilityId is null)
            return StatusCode(403, new { hata = "Bütün tesisleri kapsayan şablonu yalnızca merkez tanımlayabilir." });
        return izinli.Contains(facilityId.Value) ? null
            : StatusCode(403, new { hata = "Bu tesis yetki kapsamınızda değil." });
    }

    /// <summary>
    /// Returns the message for the first rule that fails, checked in this fixed order, or null when
    /// all pass. Sigdirma is not checked here; Uygula falls back to a default for it.
    /// </summary>
    private static string? Dogrula(SablonIstek i)
    {
        if (string.IsNullOrWhiteSpace(i.Ad)) return "Şablon adı boş olamaz.";
        if (i.Ad!.Length > 120) return "Şablon adı en fazla 120 karakter olabilir.";
        // Bounds are inclusive, so 8 and 72 pass while 7 fails. Saydamlık and Yenileme follow the
        // same rule.
        if (i.YaziBoyutu is < 8 or > 72) return "Yazı boyutu 8 ile 72 arasında olmalı.";
        if (i.KutuSaydamligi is < 0 or > 100) return "Saydamlık 0 ile 100 arasında olmalı.";
        if (i.YenilemeDakika is < 5 or > 1440) return "Yenileme süresi 5 ile 1440 dakika arasında olmalı.";
        if (!RenkGecerliMi(i.YaziRengi) || !RenkGecerliMi(i.ArkaPlanRengi))
            return "Renk değeri #RRGGBB biçiminde olmalı.";
        if (i.EkMetin?.Length > 500) return "Ek metin en fazla 500 karakter olabilir.";

        // Field keys are matched case-insensitively. A null Alanlar list passes and is stored as
        // an empty string.
        var bilinen = MasaustuAlanlari.Hepsi.Select(a => a.Anahtar).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (i.Alanlar is not null && i.Alanlar.Any(a => !bilinen.Contains(a)))
            return "Tanınmayan alan seçildi.";

        if (!i.DuvarKagidiAcik && !i.KilitEkraniAcik)
            return "En az biri seçilmeli: duvar kağıdı ya da kilit ekranı.";

        return null;
    }

    /// <summary>
    /// "#1A2b3C" passes, since hex digits of either case are accepted. "#FFF" fails on length, and
    /// "1A2B3C4" fails on the leading '#'.
    /// </summary>
    private static bool RenkGecerliMi(string? renk) =>
        !string.IsNullOrWhiteSpace(renk) && renk.Length == 7 && renk[0] == '#'
        && renk[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Copies the request onto the entity. It must run after Dogrula has passed, because Ad and
    /// both colours are dereferenced with ! here.
    /// </summary>
    private static void Uygula(MasaustuSablonEntity s, SablonIstek i)
    {
        s.Ad = i.Ad!.Trim();
        s.FacilityId = i.FacilityId;
        s.Etkin = i.Etkin;
        s.DuvarKagidiAcik = i.DuvarKagidiAcik;
        s.KilitEkraniAcik = i.KilitEkraniAcik;
        s.ArkaPlanRengi = i.ArkaPlanRengi!;
        // Entries are trimmed and blanks dropped, so [" a", "", "b "] is stored as "a,b".
        s.Alanlar = string.Join(',', (i.Alanlar ?? new()).Select(a => a.Trim()).Where(a => a.Length > 0));
        s.EkMetin = (i.EkMetin ?? "").Trim();
        s.YaziRengi = i.YaziRengi!;
        s.YaziBoyutu = i.YaziBoyutu;
        s.Konum = i.Konum!;
        s.KutuSaydamligi = i.KutuSaydamligi;
        s.YenilemeDakika = i.YenilemeDakika;
        s.TumMonitorler = i.TumMonitorler;
        // A null or unrecognised Sigdirma is stored as "doldur" rather than rejected. A recognised
        // value is stored lower-cased.
        s.Sigdirma = MasaustuSigdirma.Gecerli(i.Sigdirma) ? i.Sigdirma!.ToLowerInvariant() : "doldur";
    }

    /// <summary>
    /// Request body shared by Ekle and Guncelle. Only the last two parameters have defaults.
    /// </summary>
    public sealed record SablonIstek(
        string? Ad,
        int? FacilityId,
        bool Etkin,
        bool DuvarKagidiAcik,
        bool KilitEkraniAcik,
        string? ArkaPlanRengi,
        List<string>? Alanlar,
        string? EkMetin,
        string? YaziRengi,
        int YaziBoyutu,
        string? Konum,
        int KutuSaydamligi,
        int YenilemeDakika,
        bool TumMonitorler = false,
        string? Sigdirma = "doldur");
}
