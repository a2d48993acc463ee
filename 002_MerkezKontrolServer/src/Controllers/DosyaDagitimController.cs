/*
 * Lets panel users upload a file, store it under a random name in a server folder, and record one
 * dispatch row plus one target row per selected agent the user may see. Agents with a live session
 * get a "PushFile" hub message carrying a download URL; the rest stay "Çevrimdışı" until a retry.
 * Agents fetch the file through the secret-guarded download action and report back through the
 * result action, which updates their target row and recomputes the dispatch's counters and status.
 * Every action that reads or changes dispatches filters agents by the facility list from
 * KapsamServisi, where a null list means no restriction.
 */
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Bilgisayarlara dosya dağıtımı — Uzak Masaüstü panelden.
/// Panel dosyayı sunucuya yükler, sunucu depolar ve ajanların indirmesi için
/// ajan sırrıyla korunan bir adres verir.
/// Seçilen bilgisayarlar çevrimiçiyse anında gidiyor; çevrimdışıysa hedef
/// satırı "Çevrimdışı" durumunda kalıyor ve sonradan yeniden gönderilebiliyor.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("files.deploy")]
public sealed class DosyaDagitimController : ControllerBase
{
    private readonly MerkezKontrolDbContext db;
    private readonly KapsamServisi kapsam;
    private readonly IslemLogServisi islemLog;
    private readonly AgentSessionManager oturumlar;
    private readonly IHubContext<MeshBridgeHub> hub;
    private readonly IConfiguration config;
    private readonly ILogger<DosyaDagitimController> log;

    /// <summary>
    /// Stored files live only here. Rows keep just the bare stored name, so each action rebuilds
    /// the full path by joining it with this folder.
    /// </summary>
    private static readonly string DepoYolu = Path.Combine(AppContext.BaseDirectory, "DosyaDepo");

    // Zarar vermesi çok kolay yollar — geldiğinde hata, sormadan.
    private static readonly string[] YasakliYolParcalari =
    [
        "..",
        @"\windows\system32",
        @"\windows\syswow64",
        @"\windows\winsxs",
        @"\config\systemprofile",
    ];

    public DosyaDagitimController(MerkezKontrolDbContext db, KapsamServisi kapsam, IslemLogServisi islemLog,
        AgentSessionManager oturumlar, IHubContext<MeshBridgeHub> hub, IConfiguration config,
        ILogger<DosyaDagitimController> log)
    {
        this.db = db;
        this.kapsam = kapsam;
        this.islemLog = islemLog;
        this.oturumlar = oturumlar;
        this.hub = hub;
        this.config = config;
        this.log = log;
    }

    /// <summary>
    /// An identity without a name becomes an empty string, and that string is what gets passed to
    /// scope lookups and written into CreatedBy.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    /// <summary>Son dağıtımlar.</summary>
    [HttpGet]
    public async Task<IActionResult> Listele([FromQuery] int count = 100)
    {
        // A null list skips the filter below and lists every dispatch. A non-null list, even an
        // empty one, applies it.
        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var q = db.DosyaDagitimlari.AsNoTracking();
        if (izinli is not null)
        {
            // Kapsamdaki hedeflerden biri olan dağıtımlar — en az bir bilgisayarı görebiliyorsanız.
            q = q.Where(d => db.DosyaDagitimHedefleri.Any(h => h.DagitimId == d.Id
                          && db.Agents.Any(a => a.AgentId == h.AgentId
                                                && a.FacilityId != null && izinli.Contains(a.FacilityId.Value))));
        }
        // Newest first, with the page size clamped: 0 becomes 1 and 1000 becomes 500.
        var liste = await q.OrderByDescending(d => d.CreatedAt).Take(Math.Clamp(count, 1, 500))
            .ToListAsync(HttpContext.RequestAborted);
        return Ok(liste.Select(d => new
        {
            d.Id, d.Name, d.FileName, d.SizeBytes, d.TargetPath, d.Overwrite, d.Status,
            d.TotalTargets, d.SuccessCount, d.FailCount, d.CreatedAt, d.CreatedBy,
            Boyut = VeritabaniYedekService.Boyut(d.SizeBytes),
        }));
    }

    /// <summary>Bir dağıtımın hedefleri ve her bilgisayarın durumu.</summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Getir(int id)
    {
        var d = await db.DosyaDagitimlari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (d is null) return NotFound();
        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // The left join keeps target rows whose agent row no longer exists, with a null
        // FacilityId. The scope filter below hides those rows from restricted users, but
        // unrestricted users still see them.
        var q = db.DosyaDagitimHedefleri.AsNoTracking()
            .Where(h => h.DagitimId == id)
            .GroupJoin(db.Agents.AsNoTracking(), h => h.AgentId, a => a.AgentId, (h, ajan) => new { h, ajan })
            .SelectMany(x => x.ajan.DefaultIfEmpty(), (x, a) => new
            {
                x.h.Id, x.h.AgentId, x.h.MachineName, x.h.Status, x.h.Message, x.h.UpdatedAt,
                FacilityId = a.FacilityId,
            });
        if (izinli is not null)
            q = q.Where(x => x.FacilityId != null && izinli.Contains(x.FacilityId.Value));
        var hedefler = await q.ToListAsync(HttpContext.RequestAborted);
        return Ok(new
        {
            d.Id, d.Name, d.FileName, d.SizeBytes, d.TargetPath, d.Overwrite, d.Status,
            d.TotalTargets, d.SuccessCount, d.FailCount, d.CreatedAt, d.CreatedBy,
            Hedefler = hedefler.OrderBy(h => h.MachineName).Select(h => new
            {
                h.Id, h.AgentId, h.MachineName, h.Status, h.Message, h.UpdatedAt,
            }),
        });
    }

    /// <summary>
    /// Dosyayı yükle + seçilen bilgisayarlara gönder.
    /// <paramref name="agentIds"/>: virgülle ayrılmış ajan ID'leri.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(300_000_000L)]
    [RequestFormLimits(MultipartBodyLengthLimit = 300_000_000L)]
    public async Task<IActionResult> Dagit([FromForm] IFormFile file, [FromForm] string name,
        [FromForm] string targetPath, [FromForm] bool overwrite, [FromForm] string agentIds)
    {
        // A missing or zero-length upload is rejected before anything touches disk or the
        // database.
        if (file is null || file.Length == 0) return BadRequest(new { message = "Dosya seçilmedi." });
        if (string.IsNullOrWhiteSpace(targetPath)) return BadRequest(new { message = "Hedef klasör zorunlu." });

        var hedef = targetPath.Trim();
        // The trimmed path is validated once here, and the same trimmed value is what gets stored
        // and pushed to agents.
        var hata = YolGecerliMi(hedef);
        if (hata is not null) return BadRequest(new { message = hata });

        // Splits on commas or semicolons, trims, drops blanks and removes case-insensitive
        // duplicates: "a1, A1;b2,," gives [a1, b2].
        var secilenIds = (agentIds ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (secilenIds.Count == 0) return BadRequest(new { message = "Hedef bilgisayar seçilmedi." });

        // Kapsam süzgeci — görmediğiniz bilgisayara dosya atamazsınız.
        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var makinelerQ = db.Agents.AsNoTracking().Where(a => secilenIds.Contains(a.AgentId));
        var makinelerTum = await makinelerQ.Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToListAsync(HttpContext.RequestAborted);
        var makineler = izinli is null ? makinelerTum
            : makinelerTum.Where(m => m.FacilityId.HasValue && izinli.Contains(m.FacilityId.Value)).ToList();
        // Counts both IDs with no agent row and agents outside scope. For example, 5 IDs with 3
        // found and 2 in scope gives 3 rejected.
        var reddedilen = secilenIds.Count - makineler.Count;
        // Returns 403 when nothing is left, whether from scope or from unknown IDs, before any
        // file is written.
        if (makineler.Count == 0)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { message = "Seçilen bilgisayarların hiçbiri erişim kapsamınızda değil." });

        // Dosyayı önce depoya yaz (büyük olabilir — diske akıt; belleğe doldurma).
        Directory.CreateDirectory(DepoYolu);
        // The disk name is a new GUID plus only the original extension, so the client's file name
        // never decides where the file is written.
        var kayitAdi = $"{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
        var depoTam = Path.Combine(DepoYolu, kayitAdi);
        await using (var cikis = System.IO.File.Create(depoTam))
            await file.CopyToAsync(cikis, HttpContext.RequestAborted);

        // Path.GetFileName drops any folder part of the client's file name. The display name falls
        // back to that file name when none is given.
        var dagitim = new DosyaDagitimEntity
        {
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(file.FileName) : name.Trim(),
            FileName = Path.GetFileName(file.FileName),
            StoredPath = kayitAdi,
            SizeBytes = file.Length,
            TargetPath = hedef,
            Overwrite = overwrite,
            Status = "Devam",
            TotalTargets = makineler.Count,
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedBy = Kullanici,
        };
        db.DosyaDagitimlari.Add(dagitim);
        await db.SaveChangesAsync(HttpContext.RequestAborted);

        // A configured base URL loses its trailing slash so the path below joins with a single
        // slash. Without a configured value, the current request's scheme and host are used.
        var sunucu = (config["Deployment:ServerUrl"] ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(sunucu))
            sunucu = $"{Request.Scheme}://{Request.Host}";
        var indirmeUrl = $"{sunucu}/api/DosyaDagitim/indir/{dagitim.Id}";

        var cevrimdisi = 0;
        var gonderilecek = new List<string>();
        foreach (var m in makineler)
        {
            var hedefSatir = new DosyaDagitimHedefEntity
            {
                DagitimId = dagitim.Id,
                AgentId = m.AgentId,
                MachineName = m.MachineName ?? m.AgentId,
            };
            // A null connection ID means the agent has no live session, so it is counted as
            // offline.
            var connectionId = oturumlar.GetConnectionId(m.AgentId);
            if (connectionId is null)
            {
                // Çevrimdışı — açıldığında yeniden gönderilebilir.
                hedefSatir.Status = "Çevrimdışı";
                hedefSatir.Message = "Bilgisayar çevrimdışı; açıldığında yeniden deneyin.";
                hedefSatir.UpdatedAt = DateTimeOffset.UtcNow;
                cevrimdisi++;
            }
            else
            {
                hedefSatir.Status = "Gönderildi";
                hedefSatir.UpdatedAt = DateTimeOffset.UtcNow;
                // The target row is marked "Gönderildi" before the push. All rows are saved
                // together after the loop, and the pushes are sent only after that save.
                gonderilecek.Add(connectionId);
            }
            db.DosyaDagitimHedefleri.Add(hedefSatir);
        }
        // At creation only offline targets count as failures. SuccessCount stays at its default
        // until SayaclariGuncelleAsync recounts it from the target rows.
        dagitim.FailCount = cevrimdisi;
        await db.SaveChangesAsync(HttpContext.RequestAborted);
        // Pushes go out only after the rows are saved. SonucYazAsync silently ignores a result for
        // a target row it cannot find, so an early reply would otherwise be lost.
        foreach (var c in gonderilecek)
            await hub.Clients.Client(c).SendAsync("PushFile",
                dagitim.Id, indirmeUrl, dagitim.FileName, hedef, overwrite,
                HttpContext.RequestAborted);

        // The audit entry lists every in-scope agent, offline ones included.
        await islemLog.TopluYazAsync("dosya.dagit", "Bilgisayar", makineler.Select(m => m.AgentId).ToList(),
            $"{dagitim.FileName} → {hedef} ({VeritabaniYedekService.Boyut(file.Length)})",
            "ok", null, HttpContext.RequestAborted);

        log.LogInformation("[DOSYADAGITIM] #{Id} {Dosya} → {Adet} makine ({Cevrimdisi} çevrimdışı), {Kullanici}",
            dagitim.Id, dagitim.FileName, makineler.Count, cevrimdisi, Kullanici);

        // For example, 4 in-scope agents with 1 offline and 2 rejected IDs give gonderilen 3,
        // cevrimdisi 1, reddedilen 2.
        return Ok(new { dagitimId = dagitim.Id, gonderilen = makineler.Count - cevrimdisi, cevrimdisi, reddedilen });
    }

    /// <summary>Çevrimdışı ya da hatalı bilgisayarlar için dağıtımı yeniden gönder.</summary>
    [HttpPost("{id:int}/yeniden")]
    public async Task<IActionResult> YenidenDene(int id)
    {
        var d = await db.DosyaDagitimlari.FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (d is null) return NotFound();

        // Dosya sunucudan silinmiş olabilir (eski siliniyorsa).
        var depoTam = Path.Combine(DepoYolu, d.StoredPath);
        // Retrying needs the stored file, because agents download it from the server rather than
        // receiving it in the push.
        if (!System.IO.File.Exists(depoTam))
            return BadRequest(new { message = "Dağıtılan dosya sunucuda yok (silinmiş). Yeniden yükleyin." });

        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // Only "Çevrimdışı" and "Hata" rows are picked. The inner join drops targets whose agent
        // row is gone. The target rows are tracked, so the status changes in the loop are saved at
        // the SaveChangesAsync below.
        var hedefler = await db.DosyaDagitimHedefleri
            .Where(h => h.DagitimId == id && (h.Status == "Çevrimdışı" || h.Status == "Hata"))
            .Join(db.Agents.AsNoTracking(), h => h.AgentId, a => a.AgentId, (h, a) => new { Hedef = h, a.FacilityId })
            .ToListAsync(HttpContext.RequestAborted);
        if (izinli is not null)
            hedefler = hedefler.Where(x => x.FacilityId.HasValue && izinli.Contains(x.FacilityId.Value)).ToList();

        var sunucu = (config["Deployment:ServerUrl"] ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(sunucu))
            sunucu = $"{Request.Scheme}://{Request.Host}";
        var indirmeUrl = $"{sunucu}/api/DosyaDagitim/indir/{d.Id}";

        var gonderilen = 0;
        var gonderilecek = new List<string>();
        foreach (var x in hedefler)
        {
            var h = x.Hedef;
            var connectionId = oturumlar.GetConnectionId(h.AgentId);
            // Agents that are still offline keep their old row unchanged and are not counted.
            if (connectionId is null) continue;
            h.Status = "Gönderildi";
            h.Message = "";
            h.UpdatedAt = DateTimeOffset.UtcNow;
            gonderilen++;
            gonderilecek.Add(connectionId);
        }
        await db.SaveChangesAsync(HttpContext.RequestAborted);
        foreach (var c in gonderilecek)
            await hub.Clients.Client(c).SendAsync("PushFile",
                d.Id, indirmeUrl, d.FileName, d.TargetPath, d.Overwrite,
                HttpContext.RequestAborted);
        // Counters are recomputed after the pushes so that retried rows, now "Gönderildi", keep
        // the dispatch in "Devam".
        await SayaclariGuncelleAsync(d.Id, HttpContext.RequestAborted);

        await islemLog.YazAsync("dosya.dagit.yeniden", "Bilgisayar", null, d.Name,
            $"{gonderilen} makineye yeniden gönderildi", null, null, "ok", null, null,
            HttpContext.RequestAborted);
        return Ok(new { gonderilen });
    }

    /// <summary>Dağıtımı sil (depodan da).</summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Sil(int id)
    {
        var d = await db.DosyaDagitimlari.FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (d is null) return NotFound();
        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is not null)
        {
            // Allowed when at least one target's agent is in the user's facilities, the same rule
            // that Listele uses for visibility.
            var kapsamda = await db.DosyaDagitimHedefleri
                .AnyAsync(h => h.DagitimId == id && db.Agents.Any(a => a.AgentId == h.AgentId
                    && a.FacilityId != null && izinli.Contains(a.FacilityId.Value)), HttpContext.RequestAborted);
            if (!kapsamda) return StatusCode(StatusCodes.Status403Forbidden,
                new { message = "Bu dağıtım erişim kapsamınızda değil." });
        }

        // A failed file delete is only logged, and removal of the database rows still goes ahead.
        try
        {
            var depoTam = Path.Combine(DepoYolu, d.StoredPath);
            if (System.IO.File.Exists(depoTam)) System.IO.File.Delete(depoTam);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "[DOSYADAGITIM] Depo dosyası silinemedi");
        }

        // Target rows and the dispatch row are removed in one SaveChangesAsync.
        var hedefler = await db.DosyaDagitimHedefleri.Where(h => h.DagitimId == id).ToListAsync(HttpContext.RequestAborted);
        db.DosyaDagitimHedefleri.RemoveRange(hedefler);
        db.DosyaDagitimlari.Remove(d);
        await db.SaveChangesAsync(HttpContext.RequestAborted);
        await islemLog.YazAsync("dosya.dagit.sil", "Bilgisayar", null, d.Name, null,
            System.Text.Json.JsonSerializer.Serialize(new { d.Name, dosya = d.FileName, d.TargetPath }),
            null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// İç indirme adresi — ajan sırrıyla korunur (dosya içeriği; kimlik doğrulamasız
    /// URL'e açmak kolay sızma açığı olurdu).
    /// </summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("indir/{id:int}")]
    public async Task<IActionResult> Indir(int id)
    {
        var d = await db.DosyaDagitimlari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, HttpContext.RequestAborted);
        if (d is null) return NotFound();
        var depoTam = Path.Combine(DepoYolu, d.StoredPath);
        if (!System.IO.File.Exists(depoTam)) return NotFound("Dosya sunucuda bulunamadı.");
        // The stream is handed to the file result, which streams it to the response and disposes
        // it, so the file is never loaded fully into memory.
        var akis = System.IO.File.OpenRead(depoTam);
        return File(akis, "application/octet-stream", d.FileName);
    }

    /// <summary>
    /// Result body sent by an agent. DagitimId selects the dispatch, and Basarili chooses between
    /// "Başarılı" and "Hata".
    /// </summary>
    public record DagitimSonucIstek(int DagitimId, bool Basarili, string Mesaj);

    /// <summary>Ajan dağıtım sonucunu bildirir — ajan sırrıyla korunur.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpPost("sonuc/{agentId}")]
    public async Task<IActionResult> Sonuc(string agentId, [FromBody] DagitimSonucIstek istek)
    {
        // The agent ID comes from the route. An unknown dispatch or agent pair still gets Ok,
        // because SonucYazAsync simply returns.
        await SonucYazAsync(agentId, istek.DagitimId, istek.Basarili, istek.Mesaj, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Dağıtım sonucunu hedef satırına yaz ve durum geçişini sayaçlara yansıt.
    /// </summary>
    [NonAction]
    public async Task SonucYazAsync(string agentId, int dagitimId, bool basarili, string mesaj,
        CancellationToken ct)
    {
        // Matches on both dispatch and agent, so a report only touches that agent's own target
        // row.
        var h = await db.DosyaDagitimHedefleri.FirstOrDefaultAsync(x => x.DagitimId == dagitimId && x.AgentId == agentId, ct);
        if (h is null) return;
        h.Status = basarili ? "Başarılı" : "Hata";
        // Null becomes an empty string, and longer messages are cut: a 750-character message is
        // stored as its first 500 characters.
        h.Message = (mesaj ?? "").Length <= 500 ? mesaj ?? "" : mesaj[..500];
        h.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        await SayaclariGuncelleAsync(dagitimId, ct);
    }

    /// <summary>
    /// Rebuilds the counters from all target statuses instead of adjusting them step by step, so
    /// repeated or out-of-order reports still give consistent totals.
    /// </summary>
    private async Task SayaclariGuncelleAsync(int dagitimId, CancellationToken ct)
    {
        var dagitim = await db.DosyaDagitimlari.FirstOrDefaultAsync(d => d.Id == dagitimId, ct);
        if (dagitim is null) return;
        var hedefler = await db.DosyaDagitimHedefleri.AsNoTracking().Where(h => h.DagitimId == dagitimId)
            .Select(h => h.Status).ToListAsync(ct);
        // For example, targets Başarılı, Hata and Çevrimdışı give SuccessCount 1, FailCount 2 and
        // status "Bitti".
        dagitim.SuccessCount = hedefler.Count(d => d == "Başarılı");
        dagitim.FailCount = hedefler.Count(d => d == "Hata" || d == "Çevrimdışı");
        // The dispatch stays "Devam" while any target is still pending or sent but unanswered.
        dagitim.Status = hedefler.Any(d => d is "Bekliyor" or "Gönderildi") ? "Devam" : "Bitti";
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Tam mutlak yol şartı + yasaklı bölüm kontrolü — tek ilk karar.</summary>
    private static string? YolGecerliMi(string yol)
    {
        // Slashes are unified and the path is lower-cased, so "C:/Windows/System32/x" becomes
        // "c:\windows\system32\x" and matches a forbidden part.
        var t = yol.Replace('/', '\\').ToLowerInvariant();
        foreach (var parca in YasakliYolParcalari)
        {
            // This is a plain substring test, so any ".." anywhere in the path is rejected,
            // including inside a folder name.
            if (t.Contains(parca))
                return "Hedef yol izin verilmeyen bir bölüm içeriyor: " + parca;
        }
        // Accepts a drive form such as "d:\apps", anything starting with "%", or a UNC path
        // starting with two backslashes. A relative path such as "apps\x" is rejected.
        var mutlak = t.Length >= 3 && char.IsLetter(t[0]) && t[1] == ':' && t[2] == '\\';
        var ortamli = t.StartsWith('%');
        var uncYolu = t.StartsWith(@"\\");
        if (!mutlak && !ortamli && !uncYolu)
            return @"Hedef yol tam olmalı: C:\Klasor, %ProgramData%\Klasor ya da \\sunucu\pay.";
        return null;
    }
}
