/*
 * Serves the HTTP API for facilities: listing and summarising them, creating, editing and deleting
 * them, keeping the rules that place agents into facilities, moving agents by hand, re-running
 * those rules, and issuing per-facility enrollment keys. Each action first gets the caller's
 * facility scope through KullaniciTesisleriAsync. A null scope means unrestricted; a set limits
 * the caller to those facility ids. Read actions filter their results by that set. Write actions
 * refuse with 403 through TesisYonetimEngeliAsync or MerkezIsiEngeliAsync before changing
 * anything. Writes are saved through the shared DbContext and written to the operation log, and
 * changes to facility membership or keys are followed by a Temizle call on the scope or key
 * service.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Tesisler, tesis atama kuralları ve tesis kayıt anahtarları. Kısıtlı kapsamdaki kullanıcı
/// yalnız kendi tesisleri üzerinde işlem yapabilir.</summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class FacilityController : ControllerBase
{
    /// <summary>
    /// The six fields below are set only in the constructor and are the controller's only state.
    /// </summary>
    MerkezKontrolDbContext _db;
    KapsamServisi _kapsam;
    TesisAtamaServisi _atama;
    IslemLogServisi _islemLog;
    AgentSessionManager _oturumlar;
    Microsoft.Extensions.Logging.ILogger<FacilityController> _log;

    public FacilityController(MerkezKontrolDbContext db, KapsamServisi kapsam, TesisAtamaServisi atama, IslemLogServisi islemLog, AgentSessionManager oturumlar, Microsoft.Extensions.Logging.ILogger<FacilityController> log)
    {
        _db = db;
        _kapsam = kapsam;
        _atama = atama;
        _islemLog = islemLog;
        _oturumlar = oturumlar;
        _log = log;
    }

    /// <summary>
    /// The signed-in user's name, or an empty string when the identity has no name. It is the key
    /// for the scope lookup and fills CreatedBy/UpdatedBy and log lines.
    /// </summary>
    string Kullanici => User.Identity?.Name ?? "";

    [HttpGet]
    // Tesis listesi tanım modalı için; agents.view olanlar da tesis seçimi yapabilmeli.
    [RequirePermission("facilities.view", "agents.view")]
    public async Task<IActionResult> Listele()
    {
        // Loads every facility, then counts agents and rules per facility in two grouped queries,
        // so the DTO loop below does dictionary lookups instead of one query per facility.
        var tesisler = await _db.Facilities.AsNoTracking()
            .OrderBy(t => t.Name).ToListAsync();
        // Agents without a facility are left out of the grouping. GetValueOrDefault below turns a
        // facility with no agents or no rules into 0.
        var ajanSayilari = await _db.Agents
            .Where(a => a.FacilityId != null)
            .GroupBy(a => a.FacilityId!.Value)
            .Select(g => new { Id = g.Key, Sayi = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Sayi);
        var kuralSayilari = await _db.FacilityRules
            .GroupBy(k => k.FacilityId)
            .Select(g => new { Id = g.Key, Sayi = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Sayi);
        // Scope filtering happens in memory after all facilities are loaded; a restricted user
        // whose set is empty gets an empty list.
        HashSet<int>? izinli = await KullaniciTesisleriAsync(); // null = sınırsız
        // Only whether an enrollment key exists is sent, never the stored key; an empty or
        // whitespace key reports false.
        return Ok(tesisler.Where(t => izinli == null || izinli.Contains(t.Id)).Select(t => new TesisDto(
            t.Id, t.Code, t.Name, t.IsActive, t.Note,
            ajanSayilari.GetValueOrDefault(t.Id),
            kuralSayilari.GetValueOrDefault(t.Id),
            t.Responsible, t.Phone, t.Email, t.District,
            !string.IsNullOrWhiteSpace(t.EnrollmentKey), t.RecordingEnabled,
            t.TalepAcik, t.TalepGeriBildirim, t.TarayiciGecmisi)).ToList());
    }

    /// <summary>
    /// Lists active agents that have no facility, each with a readable reason why no facility was
    /// matched.
    /// </summary>
    [HttpGet("unassigned")]
    [RequirePermission("facilities.view", "agents.view")]
    public async Task<IActionResult> Atanmamislar()
    {
        // Bu liste "Merkezdekiler" bölmesini besliyor; kısıtlı kapsamdaki kullanıcıya boş döner.
        HashSet<int>? izinli = await KullaniciTesisleriAsync();
        // Restricted callers get an empty list with status 200 rather than a 403.
        if (izinli != null) { return Ok(new List<object>()); }
        // Tanımlı kodlardan farklı/bozuk tesis kodu da burada ayrıca görünür.
        HashSet<string> kodKumesi = (await _db.Facilities.AsNoTracking().Select(f => f.Code).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only active, unassigned agents are returned, ordered by machine name.
        var ajanlar = await _db.Agents.AsNoTracking()
            .Where(a => a.FacilityId == null && a.IsActive)
            .OrderBy(a => a.MachineName)
            .Select(a => new { a.AgentId, a.MachineName, a.IpAddress, a.DomainName, a.LastSeen, a.ActiveUser, a.ReportedFacilityCode })
            .ToListAsync();
        // The reason is chosen in three steps. First, no reported code. Second, a reported code
        // that matches a defined facility code ignoring case, e.g. "ank-01" against "ANK-01",
        // which the message calls passive. Third, a code matching no facility.
        var dto = ajanlar.Select(a => new
        {
            a.AgentId, a.MachineName, a.IpAddress, a.DomainName, a.LastSeen, a.ActiveUser,
            ReportedFacilityCode = a.ReportedFacilityCode,
            Neden = string.IsNullOrWhiteSpace(a.ReportedFacilityCode)
                ? "Kurulumda tesis kodu verilmemiş, hiçbir kural da tutmadı"
                : kodKumesi.Contains(a.ReportedFacilityCode) ? $"Taşıdığı kod ({a.ReportedFacilityCode}) pasif bir tesise ait"
                : $"Taşıdığı kod tanımlı değil: {a.ReportedFacilityCode} (yazım hatası?)"
        }).ToList();
        return Ok(dto);
    }

    [HttpPost]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> Ekle([FromBody] TesisIstek istek)
    {
        // A restricted user can never create a facility. This check runs before validation, so
        // such callers get 403 even for an invalid body.
        if (await MerkezIsiEngeliAsync("Yeni tesis açmak") is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        var hata = Dogrula(istek);
        if (hata != null) return BadRequest(new { message = hata });
        // Dogrula has already checked the trimmed code, so kod holds 1 to 32 letters, digits, '-'
        // or '_'.
        string kod = istek.Code.Trim();
        // Uniqueness is checked on the trimmed code before the insert.
        if (await _db.Facilities.AnyAsync(t => t.Code == kod)) return BadRequest(new { message = $"'{kod}' kodu zaten kullanılıyor." });
        // Every text field is trimmed, optional ones that are null become empty strings, and
        // CreatedBy records the caller.
        var tesis = new FacilityEntity
        {
            Code = kod, Name = istek.Name.Trim(), IsActive = istek.IsActive,
            Note = (istek.Note ?? "").Trim(), Responsible = (istek.Responsible ?? "").Trim(),
            Phone = (istek.Phone ?? "").Trim(), Email = (istek.Email ?? "").Trim(),
            District = (istek.District ?? "").Trim(), CreatedBy = Kullanici
        };
        // Flags left null keep the entity's own default.
        if (istek.RecordingEnabled != null) tesis.RecordingEnabled = istek.RecordingEnabled.Value;
        if (istek.TarayiciGecmisi != null) tesis.TarayiciGecmisi = istek.TarayiciGecmisi.Value;
        if (istek.TalepAcik != null) tesis.TalepAcik = istek.TalepAcik.Value;
        if (istek.TalepGeriBildirim != null) tesis.TalepGeriBildirim = istek.TalepGeriBildirim.Value;
        _db.Facilities.Add(tesis);
        // Saving assigns tesis.Id, which the response returns.
        await _db.SaveChangesAsync();
        _log.LogInformation("[TESIS] {Kullanici} tesis ekledi: {Kod} / {Ad}", Kullanici, tesis.Code, tesis.Name);
        // The log entry has no before-state and the Ozet snapshot as its after-state.
        await _islemLog.YazAsync("tesis.ekle", "Tesis", null, tesis.Name, $"Kod={tesis.Code} İlçe={tesis.District} Sorumlu={tesis.Responsible}", null, Ozet(tesis), "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { id = tesis.Id });
    }

    [HttpPut("{id:int}")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] TesisIstek istek)
    {
        // Validation runs before the lookup, so a bad body gives 400 even for an unknown id. A
        // valid body with an unknown id gives 404 before the scope check, and an out-of-scope id
        // gives 403.
        string? hata = Dogrula(istek);
        if (hata != null) return BadRequest(new { message = hata });
        var tesis = await _db.Facilities.FindAsync(id);
        if (tesis == null) return NotFound();
        if (await TesisYonetimEngeliAsync(id) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        string kod = istek.Code.Trim();
        // The duplicate check excludes this facility, so saving with its own unchanged code
        // passes.
        if (await _db.Facilities.AnyAsync(t => t.Code == kod && t.Id != id)) return BadRequest(new { message = $"'{kod}' kodu zaten kullanılıyor." });
        // The snapshot is taken before any field changes and becomes the log's before-state.
        string oncesi = Ozet(tesis);
        // Code, Name, IsActive and Note are always overwritten, and a null Note becomes an empty
        // string.
        tesis.Code = kod;
        tesis.Name = istek.Name.Trim();
        tesis.IsActive = istek.IsActive;
        tesis.Note = (istek.Note ?? "").Trim();
        // Null gönderilirse mevcut değerler korunur (eski istemciler uyumlu kalır).
        if (istek.Responsible != null) tesis.Responsible = istek.Responsible.Trim();
        if (istek.Phone != null) tesis.Phone = istek.Phone.Trim();
        if (istek.Email != null) tesis.Email = istek.Email.Trim();
        if (istek.District != null) tesis.District = istek.District.Trim();
        if (istek.RecordingEnabled != null) tesis.RecordingEnabled = istek.RecordingEnabled.Value;
        if (istek.TarayiciGecmisi != null) tesis.TarayiciGecmisi = istek.TarayiciGecmisi.Value;
        if (istek.TalepAcik != null) tesis.TalepAcik = istek.TalepAcik.Value;
        if (istek.TalepGeriBildirim != null) tesis.TalepGeriBildirim = istek.TalepGeriBildirim.Value;
        // Audit stamps use UTC.
        tesis.UpdatedAt = DateTimeOffset.UtcNow;
        tesis.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync();
        // Temizle follows each save here that changes facility data or agent placement: update,
        // delete, manual assign and reapply.
        _kapsam.Temizle();
        _log.LogInformation("[TESIS] {Kullanici} tesisi guncelledi: {Kod}", Kullanici, tesis.Code);
        await _islemLog.YazAsync("tesis.guncelle", "Tesis", null, tesis.Name, "Tesis bilgileri güncellendi", oncesi, Ozet(tesis), "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        // Order of checks: 404 for an unknown id, 403 when out of scope, then the two 400 guards.
        // Nothing is removed while agents or users still reference the facility.
        var tesis = await _db.Facilities.FindAsync(id);
        if (tesis == null) return NotFound();
        if (await TesisYonetimEngeliAsync(id) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // Bağlı bilgisayar varsa silme engellenir.
        int bagli = await _db.Agents.CountAsync(a => a.FacilityId == id);
        if (bagli > 0) return BadRequest(new { message = $"Bu tesise bağlı {bagli} bilgisayar var. " +
                                                       "Önce başka bir tesise taşıyın ya da tesisi pasife alın." });
        // Erişim kapsamına atanmış kullanıcı varsa silmek onu sessizce tesisten düşürürdü.
        int atanan = await _db.UserFacilities.CountAsync(u => u.FacilityId == id);
        if (atanan > 0) return BadRequest(new { message = $"Bu tesis {atanan} kullanıcının erişim kapsamında. " +
                                                          "Önce kullanıcı tanımlarından çıkarın." });
        // The snapshot is taken before removal for the log's before-state.
        string silinen = Ozet(tesis);
        // The facility's rules are removed in the same SaveChanges as the facility, so no saved
        // rule is left with this facility id.
        _db.FacilityRules.RemoveRange(_db.FacilityRules.Where(k => k.FacilityId == id));
        _db.Facilities.Remove(tesis);
        await _db.SaveChangesAsync();
        _kapsam.Temizle();
        _log.LogInformation("[TESIS] {Kullanici} tesisi sildi: {Kod}", Kullanici, tesis.Code);
        await _islemLog.YazAsync("tesis.sil", "Tesis", null, tesis.Name, $"Tesis silindi (kod {tesis.Code})", silinen, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    // ---- Kurallar ----

    [HttpGet("rules")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> Kurallar()
    {
        // Kısıtlı kapsamdaki kullanıcı yalnız izinli tesislerinin kurallarını görür; null = sınırsız.
        HashSet<int>? izinli = await KullaniciTesisleriAsync();
        // A null scope leaves the query unfiltered; otherwise only rules of allowed facilities are
        // returned. Sorting by priority and then by id keeps the order stable among equal
        // priorities.
        IQueryable<FacilityRuleEntity> sorgu = _db.FacilityRules.AsNoTracking().AsQueryable();
        if (izinli != null) sorgu = sorgu.Where(k => izinli.Contains(k.FacilityId));
        var list = await sorgu.OrderBy(k => k.Priority).ThenBy(k => k.Id)
            .Select(k => new KuralDto(k.Id, k.FacilityId, k.RuleType, k.Value, k.Priority, k.IsActive)).ToListAsync();
        return Ok(list);
    }

    [HttpPost("rules")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KuralEkle([FromBody] KuralIstek istek)
    {
        // The scope check runs on the requested FacilityId before any validation.
        if (await TesisYonetimEngeliAsync(istek.FacilityId) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // A null or blank value is rejected after trimming.
        string deger = (istek.Value ?? "").Trim();
        if (deger.Length == 0) return BadRequest(new { message = "Kural değeri boş olamaz." });
        if (!await _db.Facilities.AnyAsync(t => t.Id == istek.FacilityId)) return BadRequest(new { message = "Tesis bulunamadı." });
        // Only IpRange values are format-checked here, through CidrGecerliMi; other rule types
        // accept any non-blank text.
        if (istek.RuleType == FacilityRuleType.IpRange && !TesisAtamaServisi.CidrGecerliMi(deger))
            return BadRequest(new { message = "Geçersiz IP aralığı. Örnek: 10.119.7.0/24" });
        // Kısıtlı kapsamdaki kullanıcı, başka tesisin bilgisayarlarını ya da IP aralığını
        // kapsayan kural yazamaz.
        HashSet<int>? izinliTesisler = await KullaniciTesisleriAsync();
        // Unrestricted callers skip both cross-facility checks below.
        if (izinliTesisler != null)
        {
            // A trial rule, never saved, is built with the same values the real rule will get, so
            // KuralTutuyorMu can be tried against existing agents.
            FacilityRuleEntity deneme = new() { FacilityId = istek.FacilityId, RuleType = istek.RuleType, Value = deger,
                                        Priority = istek.Priority <= 0 ? 100 : istek.Priority, IsActive = true };
            // The candidates are active agents already assigned to another facility; unassigned
            // agents are not checked.
            var yerel = await _db.Agents.AsNoTracking()
                .Where(a => a.IsActive && a.FacilityId != null && a.FacilityId != istek.FacilityId)
                .Select(a => new { a.MachineName, a.IpAddress, a.DomainName, a.FacilityId })
                .ToListAsync();
            // Take(3) caps the machine names quoted in the message; a single match is enough to
            // refuse.
            var calan = yerel.Where(a => TesisAtamaServisi.KuralTutuyorMu(deneme, a.IpAddress, a.MachineName, a.DomainName))
                             .Take(3).ToList();
            if (calan.Count > 0)
                return StatusCode(StatusCodes.Status403Forbidden, new { message =
                    $"Bu kural başka bir tesisin bilgisayarlarına uyuyor (örnek: {string.Join(", ", calan.Select(c => c.MachineName))}). " +
                    "Kendi tesisinizin dışındaki makineleri kapsayan kural yazamazsınız." });
            if (istek.RuleType == FacilityRuleType.IpRange)
            {
                // An IP range is also compared, through AraliklarCakisiyorMu, with each active
                // IpRange rule of other facilities. A range that matches no current agent can
                // still be refused here.
                var devralinmis = await _db.FacilityRules.AsNoTracking()
                    .Where(k => k.IsActive && k.RuleType == FacilityRuleType.IpRange
                                && k.FacilityId != istek.FacilityId)
                    .Select(k => k.Value).ToListAsync();
                if (devralinmis.Any(v => TesisAtamaServisi.AraliklarCakisiyorMu(v, deger)))
                    return StatusCode(StatusCodes.Status403Forbidden,
                        new { message = "Bu IP aralığı başka bir tesisin aralığıyla çakışıyor." });
            }
        }
        // A priority of zero or less is stored as 100, the same as for the trial rule above.
        var kural = new FacilityRuleEntity { FacilityId = istek.FacilityId, RuleType = istek.RuleType, Value = deger,
            Priority = istek.Priority <= 0 ? 100 : istek.Priority, CreatedBy = Kullanici };
        _db.FacilityRules.Add(kural);
        await _db.SaveChangesAsync();
        _log.LogInformation("[TESIS] {Kullanici} kural ekledi: {Tur} {Deger} -> tesis {TesisId}", Kullanici, kural.RuleType, kural.Value, kural.FacilityId);
        // The name is read only for the log entry; FirstOrDefaultAsync gives null when no row
        // matches.
        string? tesisAdi = await _db.Facilities.Where(t => t.Id == kural.FacilityId).Select(t => t.Name).FirstOrDefaultAsync(HttpContext.RequestAborted);
        await _islemLog.YazAsync("tesis.kural-ekle", "Tesis", null, tesisAdi, $"{kural.RuleType} = {kural.Value} (öncelik {kural.Priority})", null, $"{kural.RuleType}={kural.Value}", "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { id = kural.Id });
    }

    [HttpDelete("rules/{id:int}")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KuralSil(int id)
    {
        // Scope is checked against the rule's own facility, not against anything in the request.
        var kural = await _db.FacilityRules.FindAsync(id);
        if (kural == null) return NotFound();
        if (await TesisYonetimEngeliAsync(kural.FacilityId) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // The name is read before removal so the log entry can still show it.
        string? tesisAdi = await _db.Facilities.Where(t => t.Id == kural.FacilityId).Select(t => t.Name).FirstOrDefaultAsync(HttpContext.RequestAborted);
        _db.FacilityRules.Remove(kural);
        await _db.SaveChangesAsync();
        await _islemLog.YazAsync("tesis.kural-sil", "Tesis", null, tesisAdi, $"Kural silindi: {kural.RuleType} = {kural.Value}", $"{kural.RuleType}={kural.Value}", null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Both members are nullable. A null FacilityId becomes 0 below, and a null AgentIds list moves
    /// nothing.
    /// </summary>
    public record TopluAtamaIstek(List<string>? AgentIds, int? FacilityId);

    /// <summary>Seçilen bilgisayarları elle tesise taşır; kurallar bir daha dokunmaz.</summary>
    [HttpPost("assign")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> Ata([FromBody] TopluAtamaIstek istek)
    {
        // With FacilityId missing, 0 is used. It fails the scope check for restricted callers and
        // the facility lookup for everyone else.
        int tesisId = istek.FacilityId ?? 0;
        if (await TesisYonetimEngeliAsync(tesisId) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        string? tesisAdi = await _db.Facilities.Where(t => t.Id == tesisId).Select(t => t.Name).FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (tesisAdi == null) return BadRequest(new { message = "Tesis bulunamadı." });
        // Ids that match no agent are skipped without error.
        List<string> idler = istek.AgentIds ?? new();
        HashSet<int>? izinliTesisler = await KullaniciTesisleriAsync();
        IQueryable<AgentEntity> q = _db.Agents.Where(a => idler.Contains(a.AgentId));
        // A restricted caller may take only unassigned agents or agents already in one of their
        // own facilities; the other ids in the list are left alone.
        if (izinliTesisler != null) q = q.Where(a => a.FacilityId == null || izinliTesisler.Contains(a.FacilityId.Value));
        List<AgentEntity> ajanlar = await q.ToListAsync();
        // Each selected agent gets the manual source constant. reapply-rules below loads only
        // agents whose FacilitySource is not "elle".
        foreach (AgentEntity a in ajanlar) { a.FacilityId = tesisId; a.FacilitySource = TesisAtamaServisi.KaynakElle; }
        await _db.SaveChangesAsync();
        _kapsam.Temizle();
        _log.LogInformation("[TESIS] {Kullanici} {Sayi} bilgisayari elle tasidi -> tesis {TesisId}", Kullanici, ajanlar.Count, tesisId);
        await _islemLog.YazAsync("tesis.ata", "Tesis", null, tesisAdi, $"{ajanlar.Count} bilgisayar elle taşındı: {string.Join(", ", ajanlar.Select(a => a.MachineName))}", null, null, "ok", null, null, HttpContext.RequestAborted);
        // tasinan is the number of agents actually changed, which can be less than the number of
        // ids sent.
        return Ok(new { tasinan = ajanlar.Count });
    }

    [HttpPost("reapply-rules")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KurallariUygula()
    {
        // Same scope rule as Ata: restricted callers reach only unassigned agents and agents in
        // their own facilities.
        HashSet<int>? izinliTesisler = await KullaniciTesisleriAsync();
        // Agents placed by hand are not loaded here, so their facility stays as set.
        IQueryable<AgentEntity> q = _db.Agents.Where(a => a.FacilitySource != "elle");
        if (izinliTesisler != null) q = q.Where(a => a.FacilityId == null || izinliTesisler.Contains(a.FacilityId.Value));
        List<AgentEntity> ajanlar = await q.ToListAsync();
        int degisen = 0;
        foreach (AgentEntity a in ajanlar)
        {
            // AtamaYapAsync runs once per agent with its stored IP, machine name and domain name,
            // and each true result counts as a change. All changes are saved once after the loop.
            bool ok = await _atama.AtamaYapAsync(a, "", a.IpAddress, a.MachineName, a.DomainName);
            if (ok) degisen++;
        }
        await _db.SaveChangesAsync();
        _kapsam.Temizle();
        // CIHAZ satırları da kurallara göre otomatik tesisine alınır.
        int cihaz = await TesisAtamaServisi.CihazlariYerlestirAsync(_db, HttpContext.RequestAborted);
        // Logs changed out of loaded agents, e.g. 4/120.
        _log.LogInformation("[TESIS] {Kullanici} kurallari yeniden uyguladi: {Degisen}/{Toplam}", Kullanici, degisen, ajanlar.Count);
        await _islemLog.YazAsync("tesis.kurallari-uygula", "Tesis", null, null, $"{degisen}/{ajanlar.Count} bilgisayarın tesisi kurallara göre güncellendi", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { changed = degisen, toplam = ajanlar.Count, cihaz });
    }

    [HttpGet("summary")]
    [RequirePermission("facilities.view", "agents.view")]
    public async Task<IActionResult> Ozet()
    {
        // Builds the dashboard: one row per facility in scope, ordered by district and then name.
        HashSet<int>? izinli = await KullaniciTesisleriAsync();
        var tesisler = await _db.Facilities.AsNoTracking()
            .Where(t => izinli == null || izinli.Contains(t.Id)).OrderBy(t => t.District).ThenBy(t => t.Name).ToListAsync();
        // All active agents are loaded once and grouped per facility in memory below. Each
        // facility row counts only its own agents; the fallback row counts them all.
        var ajanlar = await _db.Agents.AsNoTracking().Where(a => a.IsActive)
            .Select(a => new { a.AgentId, a.FacilityId, a.AgentVersion, a.IsMaintenance, a.DiskFreeBytes, a.DiskTotalBytes, a.LastSeen, a.WarrantyEnd })
            .ToListAsync();
        // En yeni ajan sürümü — "güncel değil" sayımı için.
        string enYeni = ajanlar.Select(a => a.AgentVersion).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct()
            .OrderByDescending(v => SurumAnahtari(v)).FirstOrDefault() ?? "";
        // An agent counts as online only if the session manager lists it with a status other than
        // Offline; ids compare ignoring case.
        HashSet<string> canli = _oturumlar.GetAll()
            .Where(a => a.Status != AgentStatus.Offline)
            .Select(a => a.AgentId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        DateTimeOffset simdi = DateTimeOffset.UtcNow;
        // Açık talep sayıları tek sorguda tesise göre gruplanır.
        Dictionary<int, int> acikTalepler = await _db.Talepler.AsNoTracking()
            .Where(t => t.Status != "Kapandı" && t.Status != "Çözüldü" && t.FacilityId != null)
            .GroupBy(t => t.FacilityId!.Value)
            .Select(g => new { Id = g.Key, Sayi = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Sayi);
        // Total of open requests, including those without a facility; used only for the fallback
        // row.
        int acikTalepCagrisi = await _db.Talepler.AsNoTracking().CountAsync(t => t.Status != "Kapandı" && t.Status != "Çözüldü");
        // Warranty is compared by UTC date, so a warranty ending today is not yet counted.
        DateTime bugun = DateTime.UtcNow.Date;
        var tesisOzetleri = tesisler.Select(t =>
        {
            // For each row, online plus offline equals Toplam.
            var b = ajanlar.Where(a => a.FacilityId == t.Id).ToList();
            int c = b.Count(a => canli.Contains(a.AgentId));
            // Long offline means not online and last seen 15 or more days ago. Outdated means a
            // non-blank version other than the newest. Disk critical means under 10% free, e.g. 40
            // GB free of 500 GB is 8%, and a total of 0 is skipped to avoid dividing by zero.
            return new TesisOzetDto(
                t.Id, t.Code, t.Name, t.District, t.Responsible, t.Phone, t.Email, t.IsActive,
                b.Count, c, b.Count - c,
                b.Count(a => !canli.Contains(a.AgentId) && (simdi - a.LastSeen).TotalDays >= 15),
                b.Count(a => a.IsMaintenance),
                string.IsNullOrEmpty(enYeni) ? 0 : b.Count(a => !string.IsNullOrWhiteSpace(a.AgentVersion) && a.AgentVersion != enYeni),
                b.Count(a => a.DiskTotalBytes > 0 && a.DiskFreeBytes * 100.0 / a.DiskTotalBytes < 10),
                acikTalepler.GetValueOrDefault(t.Id),
                b.Count(a => a.WarrantyEnd is { } w && w.Date < bugun));
        }).ToList();
        // Hiç tesis tanımlı değilse sınırsız kullanıcıya tüm bilgisayarları kapsayan tek bir kurum geneli satırı gösterilir.
        if (tesisOzetleri.Count == 0 && izinli == null)
        {
            // The row's label comes from the OrganizationName setting, or "Kurum geneli" when that
            // is missing or blank. The row uses id 0 and an empty code.
            string kod = await _db.AppSettings.AsNoTracking().Where(x => x.Key == "OrganizationName").Select(x => x.Value).FirstOrDefaultAsync() ?? "";
            string ad = string.IsNullOrWhiteSpace(kod) ? "Kurum geneli" : kod;
            int merkezCanli = ajanlar.Count(a => canli.Contains(a.AgentId));
            tesisOzetleri.Add(new TesisOzetDto(0, "", ad, "", "", "", "", true,
                ajanlar.Count,
                merkezCanli,
                ajanlar.Count - merkezCanli,
                ajanlar.Count(a => !canli.Contains(a.AgentId) && (simdi - a.LastSeen).TotalDays >= 15),
                ajanlar.Count(a => a.IsMaintenance),
                string.IsNullOrEmpty(enYeni) ? 0 : ajanlar.Count(a => !string.IsNullOrWhiteSpace(a.AgentVersion) && a.AgentVersion != enYeni),
                ajanlar.Count(a => a.DiskTotalBytes > 0 && a.DiskFreeBytes * 100.0 / a.DiskTotalBytes < 10),
                acikTalepCagrisi,
                ajanlar.Count(a => a.WarrantyEnd is { } w && w.Date < bugun)));
        }
        // The unassigned count goes only to unrestricted callers; restricted ones get 0.
        return Ok(new
        {
            tesisler = tesisOzetleri,
            enYeniAjanSurumu = enYeni,
            // Atanmamış: tesisi olmayan aktif bilgisayarlar.
            atanmamis = izinli == null ? await _db.Agents.CountAsync(a => a.FacilityId == null && a.IsActive) : 0
        });
    }

    /// <summary>Sürüm dizisinden, büyüklüğüne göre sıralanabilir bir anahtar (30.2.4015 → uzun sayı).</summary>
    static long SurumAnahtari(string surum)
    {
        // Blank input yields 0, below any real version.
        if (string.IsNullOrWhiteSpace(surum)) return 0;
        var parca = surum.Split('.', StringSplitOptions.RemoveEmptyEntries);
        long anahtar = 0;
        // Four parts of up to four digits each are packed in base 10000. Missing or non-numeric
        // parts count as 0, and values are clamped to 0..9999. Example: 30.2.4015 steps through
        // 30, 300002, 3000024015 and ends at 30000240150000.
        for (int i = 0; i < 4; i++)
        {
            anahtar *= 10000;
            if (i < parca.Length && int.TryParse(parca[i], out var d)) anahtar += Math.Clamp(d, 0, 9999);
        }
        return anahtar;
    }

    // ---- Tesis kayıt anahtarı ----
    // Tesise özel kayıt anahtarı; tanımlı değilse tesis ortak ajan anahtarını kullanır.

    [HttpPost("{id:int}/enrollment-key")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KayitAnahtariUret(int id)
    {
        // Any existing key is replaced, and the response says whether one was overwritten.
        var tesis = await _db.Facilities.FindAsync(id);
        if (tesis == null) return NotFound();
        if (await TesisYonetimEngeliAsync(id) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // 24 random bytes give 32 Base64 characters with no padding. Removing '+' and '/' can make
        // the key shorter.
        string yeni = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
            .Replace("+", "").Replace("/", "").Replace("=", ""); // kurulumda kolay kopyalansın
        bool vardi = !string.IsNullOrWhiteSpace(tesis.EnrollmentKey);
        // The key is stored protected when SecretProtector.Current exists, otherwise as plain
        // text. The plain key is returned in this response and by the GET below.
        tesis.EnrollmentKey = SecretProtector.Current?.Protect(yeni) ?? yeni;
        tesis.UpdatedAt = DateTimeOffset.UtcNow;
        tesis.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync();
        // AjanAnahtarServisi.Temizle follows every change to a facility's key.
        AjanAnahtarServisi.Temizle();
        await _islemLog.YazAsync("tesis.kayit-anahtari", "Tesis", null, tesis.Name,
            vardi ? "Tesis kayıt anahtarı YENİLENDİ (eski anahtarla kurulum artık geçersiz)" : "Tesis kayıt anahtarı üretildi", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { key = yeni, yenilendi = vardi });
    }

    [HttpGet("{id:int}/enrollment-key")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KayitAnahtari(int id)
    {
        // A read-only lookup, so AsNoTracking is used instead of FindAsync.
        var tesis = await _db.Facilities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
        if (tesis == null) return NotFound();
        if (await TesisYonetimEngeliAsync(id) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // An empty stored key means the facility has no key of its own; an empty key string is
        // returned together with a message.
        if (string.IsNullOrWhiteSpace(tesis.EnrollmentKey)) return Ok(new { key = "", message = "Bu tesis ortak ajan anahtarını kullanıyor." });
        // Without a protector the stored value is returned as is.
        string acik = SecretProtector.Current?.Unprotect(tesis.EnrollmentKey) ?? tesis.EnrollmentKey;
        return Ok(new { key = acik });
    }

    [HttpDelete("{id:int}/enrollment-key")]
    [RequirePermission("facilities.manage", "settings.manage")]
    public async Task<IActionResult> KayitAnahtariSil(int id)
    {
        var tesis = await _db.Facilities.FindAsync(id);
        if (tesis == null) return NotFound();
        if (await TesisYonetimEngeliAsync(id) is { } kapsam) return StatusCode(StatusCodes.Status403Forbidden, new { message = kapsam });
        // An empty string is what Listele and the GET treat as having no facility key.
        tesis.EnrollmentKey = "";
        tesis.UpdatedAt = DateTimeOffset.UtcNow;
        tesis.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync();
        AjanAnahtarServisi.Temizle();
        await _islemLog.YazAsync("tesis.kayit-anahtari-sil", "Tesis", null, tesis.Name, "Tesis kayıt anahtarı kaldırıldı, ortak anahtara dönüldü", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Before/after text for the operation log; this static overload shares its name with the Ozet
    /// action.
    /// </summary>
    static string Ozet(FacilityEntity t) =>
        $"Kod={t.Code} Ad={t.Name} Aktif={t.IsActive} İlçe={t.District} " +
        $"Sorumlu={t.Responsible} Tel={t.Phone} E-posta={t.Email} Not={t.Note}";

    /// <summary>
    /// Returns the first problem found, or null when there is none; callers trim the code again
    /// themselves.
    /// </summary>
    static string? Dogrula(TesisIstek istek)
    {
        if (string.IsNullOrWhiteSpace(istek.Code)) return "Tesis kodu boş olamaz.";
        if (string.IsNullOrWhiteSpace(istek.Name)) return "Tesis adı boş olamaz.";
        // Length is measured after trimming, so surrounding spaces do not count.
        if (istek.Code.Trim().Length > 32) return "Tesis kodu en çok 32 karakter olabilir.";
        string kod = istek.Code.Trim();
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            // char.IsLetterOrDigit accepts non-ASCII letters such as 'ş'. A space or '.' inside
            // the code fails, e.g. "ANK 01".
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                return "Tesis kodunda yalnızca harf, rakam, '-' ve '_' kullanılabilir.";
        }
        return null;
    }

    /// <summary>Tesis düzenleme/silme/kural izni: sınırsız yönetici herşeyi; tesis operatörü
    /// yalnız kendi kapsamındaki tesisleri (yeni tesis açma engeli MerkezIsiEngeliAsync).</summary>
    async Task<string?> TesisYonetimEngeliAsync(int tesisId)
    {
        // A null scope means no block. Otherwise the returned string is the message of the 403 the
        // caller sends.
        HashSet<int>? izinli = await KullaniciTesisleriAsync();
        if (izinli == null) return null;
        return izinli.Contains(tesisId) ? null : "Bu tesis erişim kapsamınızda değil.";
    }

    /// <summary>Yeni tesis açma gibi kapsamın dışına taşan işlemler yalnız
    /// sınırsız yönetici içindir.</summary>
    async Task<string?> MerkezIsiEngeliAsync(string islem)
    {
        // Any restricted scope blocks the action, even one that lists every facility.
        HashSet<int>? izinli = await KullaniciTesisleriAsync();
        if (izinli == null) return null;
        return $"{islem} yalnızca sınırsız yetkili bir yönetici tarafından yapılabilir.";
    }

    // Kullanıcının tesis kapsamı: null = sınırsız, küme = yalnız bu tesisler.
    async Task<HashSet<int>?> KullaniciTesisleriAsync()
    {
        // The list from KapsamServisi is copied into a HashSet so the repeated Contains calls are
        // set lookups; null passes through unchanged.
        var l = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        return l == null ? null : new HashSet<int>(l);
    }

    // Oturumdaki yöneticinin kapsam özeti (sayfa tarafı "Tümü" seçeneğini gizlemek için).
    [HttpGet("kapsamim")]
    [RequirePermission("facilities.view", "agents.view", "deploy.manual")]
    public async Task<IActionResult> Kapsamim()
    {
        // Returns only the sinirsiz flag from KapsamServisi.
        bool sinirsiz = await _kapsam.SinirsizMiAsync(Kullanici, HttpContext.RequestAborted);
        return Ok(new { sinirsiz });
    }

    // --------------------------------------------------------------- DTO

    public record TesisDto(int Id, string Code, string Name, bool IsActive, string Note, int AgentCount, int RuleCount,
        string Responsible, string Phone, string Email, string District,
        bool HasEnrollmentKey, bool RecordingEnabled,
        bool TalepAcik = true, bool TalepGeriBildirim = true, bool TarayiciGecmisi = false);
    /// <summary>
    /// Optional fields left null keep their stored value on update. On create, missing text fields
    /// become empty strings and flags are taken as sent, null ones keeping the entity defaults.
    /// </summary>
    public record TesisIstek(string Code, string Name, bool IsActive, string Note,
        string? Responsible, string? Phone, string? Email, string? District,
        bool? RecordingEnabled = null, bool? TalepAcik = null,
        bool? TalepGeriBildirim = null, bool? TarayiciGecmisi = null);
    /// <summary>
    /// Counter order matches the construction in Ozet; Cevrimici plus Cevrimdisi equals Toplam.
    /// </summary>
    public record TesisOzetDto(int Id, string Code, string Name, string District, string Responsible, string Phone, string Email, bool IsActive,
        int Toplam, int Cevrimici, int Cevrimdisi, int UzunCevrimdisi, int BakimModu, int EskiAjan, int DiskKritik, int AcikTalep, int GarantiBiten);
    /// <summary>
    /// Rule rows as returned by Kurallar.
    /// </summary>
    public record KuralDto(int Id, int FacilityId, FacilityRuleType RuleType, string Value, int Priority, bool IsActive);
    /// <summary>
    /// KuralEkle stores a Priority of zero or less as 100.
    /// </summary>
    public record KuralIstek(int FacilityId, FacilityRuleType RuleType, string Value, int Priority);
}
