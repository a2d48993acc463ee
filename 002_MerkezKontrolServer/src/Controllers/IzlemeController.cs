/*
 * Serves a monitoring API to two kinds of caller. Agents, authenticated by an agent secret, fetch
 * the active rules that apply to them, post batches of events, and run speed tests. Signed-in
 * users list, add, toggle and delete rules, and read recent events within their facility scope.
 * Active rules sit in a process-wide static list for up to 120 seconds, and every rule write calls
 * OnbellegiDusur so agents see the change on their next fetch. Posted events are checked against
 * the agent's matching rules and stored; the problem events of each rule are grouped and passed to
 * BildirAsync, which logs an alert, texts on-call phones and emails recipients, throttled per key
 * by a static map.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// İzleme politikası (hizmet/port/dosya).
/// Ajan uçları ajan anahtarıyla çalışır: politikayı bilgisayara özel çözer; olayları
/// kabul eder; gerekirse nöbetçiye SMS ve e-posta atar. Kural düzenlemek kullanıcı yetkisi ister.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
[RequirePermission("alerts.view")]
public sealed class IzlemeController : ControllerBase
{
    private readonly MerkezKontrol.Server.Data.MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly EmailService _mail;
    private readonly SmsServisi _sms;
    private readonly NobetServisi _nobet;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly ILogger<IzlemeController> _logger;

    /// <summary>Bu sürümün altındaki ajanlar eski sayılır.</summary>
    public const string GerekenAjan = "2.28.77";

    public IzlemeController(MerkezKontrolDbContext db, KapsamServisi kapsam, EmailService mail,
                            SmsServisi sms, NobetServisi nobet, TesisBildirimServisi tesisBildirim,
                            ILogger<IzlemeController> logger)
    {
        _db = db;
        _kapsam = kapsam;
        _mail = mail;
        _sms = sms;
        _nobet = nobet;
        _tesisBildirim = tesisBildirim;
        _logger = logger;
    }

    /// <summary>
    /// Every database and stream call below takes the request-abort token, so a client that
    /// disconnects also cancels its pending queries and writes.
    /// </summary>
    private CancellationToken Ct => HttpContext.RequestAborted;
    /// <summary>
    /// Empty when there is no identity name. It is passed to the scope lookup and stored as the
    /// creator of new rules.
    /// </summary>
    private string Kim => User.Identity?.Name ?? "";

    // ---------------------------------------------------------------- önbellek
    // Veritabanına vurmamak için aktif kural listesi kısa bir süre
    // önbelleklenir. Kural değişince önbellek düşer.
    private static volatile List<IzlemeKuraliEntity>? _onbellek;
    /// <summary>
    /// Time of the last load. Like _onbellek it is static, so one cache is shared by every request
    /// and controller instance in the process.
    /// </summary>
    private static DateTime _onbellekZamani;
    /// <summary>
    /// Clearing the list makes the next AktifKurallarAsync call reload from the database, whatever
    /// the timestamp says.
    /// </summary>
    public static void OnbellegiDusur() => _onbellek = null;

    /// <summary>
    /// Returns the cached list while it is younger than 120 seconds; otherwise it loads only rows
    /// with Aktif set, untracked, and stamps the time. For example, a list loaded at 10:00:00 is
    /// reused at 10:01:59 and reloaded at 10:02:00. The same list instance goes to concurrent
    /// requests, so callers only filter it and never modify it.
    /// </summary>
    private async Task<List<IzlemeKuraliEntity>> AktifKurallarAsync()
    {
        // The volatile field is read once into a local, so the null check and the returned value
        // refer to the same list.
        var liste = _onbellek;
        if (liste is not null && (DateTime.UtcNow - _onbellekZamani).TotalSeconds < 120) return liste;
        liste = await _db.IzlemeKurallari.AsNoTracking().Where(x => x.Aktif).ToListAsync(Ct);
        _onbellekZamani = DateTime.UtcNow;
        _onbellek = liste;
        return liste;
    }

    /// <summary>Kural bu ajana işler mi? (belirli bilgisayar / tesis / hepsi)</summary>
    private static bool Isler(IzlemeKuraliEntity k, string agentId, int? tesis)
        => k.AgentId.Length > 0 ? string.Equals(k.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                                : k.FacilityId is null || k.FacilityId == tesis;

    // ------------------------------------------------- Ajan uçları (API anahtarı)

    /// <summary>Ajan, kurallarına uyan politikasını alır.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("agent-policy")]
    public async Task<IActionResult> AjanPolitikasi([FromQuery] string agentId)
    {
        // Missing, blank or over-128-character IDs are rejected before any database work.
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128) return BadRequest();
        var kurallar = await AktifKurallarAsync();
        // With no active rules at all, the agent gets an empty policy and no agent lookup is made.
        if (kurallar.Count == 0) return Ok(new IzlemePolitikasi());
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId).Select(a => new { a.FacilityId })
            .FirstOrDefaultAsync(Ct);
        // An unknown agent ID gets an empty policy rather than an error.
        if (ajan is null) return Ok(new IzlemePolitikasi());
        // Isler filters the rules. A non-empty AgentId targets only that agent, matched
        // case-insensitively. Otherwise a null FacilityId targets every agent, and a set
        // FacilityId targets only agents in that facility. Only Id, type, value and condition are
        // sent to the agent.
        return Ok(new IzlemePolitikasi
        {
            Kurallar = kurallar
                .Where(k => Isler(k, agentId, ajan.FacilityId))
                .Select(k => new IzlemeKurali { Id = k.Id, Tur = k.Tur, Deger = k.Deger, Kosul = k.Kosul })
                .ToList(),
        });
    }

    /// <summary>Ajan, izlenen hedeflerde olanları bildirir. Sorunlar nöbetçiye gider.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpPost("agent-events")]
    public async Task<IActionResult> AjanOlaylari([FromBody] IzlemeBildirimi istek)
    {
        // A null body, or an agent ID that is blank or over 128 characters, is refused before the
        // database is touched.
        if (istek is null || string.IsNullOrWhiteSpace(istek.AgentId) || istek.AgentId.Length > 128) return BadRequest();
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == istek.AgentId)
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId, a.IpAddress }).FirstOrDefaultAsync(Ct);
        // Events from an unregistered agent are dropped with a zero count instead of an error.
        if (ajan is null) return Ok(new { Kaydedilen = 0 });
        // Rules are keyed by Id and limited to those that apply to this agent. An event naming an
        // inactive rule, or a rule aimed at another machine, fails the lookup below and is
        // skipped.
        var kurallar = (await AktifKurallarAsync()).Where(k => Isler(k, ajan.AgentId, ajan.FacilityId))
            .ToDictionary(k => k.Id);

        // One server timestamp is used for clamping event times, for replacing bad ones and for
        // the purge cutoff.
        var simdi = DateTimeOffset.UtcNow;
        var kayitlar = new List<(IzlemeOlayiEntity O, IzlemeKuraliEntity K)>();
        // A null event list counts as empty, and only the first 100 events of a batch are
        // examined.
        foreach (var o in (istek.Olaylar ?? []).Take(100))
        {
            if (!kurallar.TryGetValue(o.KuralId, out var kural)) continue;
            var olay = (o.Olay ?? "").Trim();
            // The trimmed event code must be 1 to 16 characters long; others are silently skipped.
            if (olay.Length is 0 or > 16) continue;
            // Control characters are stripped from the detail here, and the result is cut to 500
            // characters when the entity is built.
            var ayrinti = new string((o.Ayrinti ?? "").Where(c => !char.IsControl(c)).ToArray());
            // Type and value are copied from the rule, so a stored event keeps them after the rule
            // is edited or deleted. Client times more than 5 minutes ahead or more than 2 days old
            // are replaced by server time; with now at 12:00, an event stamped 12:07 is stored as
            // 12:00.
            kayitlar.Add((new IzlemeOlayiEntity
            {
                AgentId = ajan.AgentId, MachineName = ajan.MachineName ?? "", KuralId = kural.Id,
                Tur = kural.Tur, Deger = kural.Deger, Olay = olay,
                Ayrinti = ayrinti.Length > 500 ? ayrinti[..500] : ayrinti,
                Sorun = IzlemeKurallari.Sorun(kural.Tur, olay, kural.Kosul),
                Zaman = o.Zaman > simdi.AddMinutes(5) || o.Zaman < simdi.AddDays(-2) ? simdi : o.Zaman,
            }, kural));
        }
        // Nothing is saved, and no notification is attempted, when no event survived validation.
        if (kayitlar.Count == 0) return Ok(new { Kaydedilen = 0 });
        _db.IzlemeOlaylari.AddRange(kayitlar.Select(x => x.O));
        await _db.SaveChangesAsync(Ct);

        // On average once per 200 saved batches, events older than 90 days are removed in one bulk
        // delete. Any error from it is caught, so the agent's batch still gets its normal
        // response.
        if (Random.Shared.Next(200) == 0) // ~her 200. partide bir eski olaylar atılır
        {
            var sinir = simdi.AddDays(-90);
            try { await _db.IzlemeOlaylari.Where(x => x.Zaman < sinir).ExecuteDeleteAsync(Ct); }
            catch { }
        }

        // --- Nöbetçiye bildirim: aynı kuralın bu partideki sorunları birleştirilir.
        foreach (var grup in kayitlar.Where(x => x.K.Bildirim && x.O.Sorun).GroupBy(x => x.K.Id))
        {
            // Each group holds the problem events of one rule that has notifications on; its first
            // entry supplies the rule.
            var kural = grup.First().K;
            // Throttle key. Every file event of a rule shares one key, while service and port
            // rules are keyed by the first event code. So "agentA|7|dosya" covers all file
            // changes, and a port opening and closing are throttled separately.
            var anahtar = $"{ajan.AgentId}|{kural.Id}|{(kural.Tur == "dosya" ? "dosya" : grup.First().O.Olay)}";
            // A repeat for the same key is held back for 30 minutes on file rules and 6 hours on
            // other rule types.
            var bekleme = kural.Tur == "dosya" ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(6);
            if (_sonBildirim.TryGetValue(anahtar, out var onceki) && DateTime.UtcNow - onceki < bekleme) continue;
            // The time is stored before sending, so a send that fails still starts the waiting
            // period.
            _sonBildirim[anahtar] = DateTime.UtcNow;
            // Past 20000 keys the whole map is emptied, which restarts every waiting period at
            // once.
            if (_sonBildirim.Count > 20000) _sonBildirim.Clear();
            // A failed notification is logged as a warning; the loop goes on to the other rules
            // and the response still reports the saved count.
            try { await BildirAsync(ajan.AgentId, ajan.MachineName ?? "", ajan.IpAddress ?? "", ajan.FacilityId, kural, grup.Select(x => x.O).ToList()); }
            catch (Exception ex) { _logger.LogWarning(ex, "[IZLEME] Bildirim gönderilemedi"); }
        }
        // The count is of stored events, not of notifications sent.
        return Ok(new { Kaydedilen = kayitlar.Count });
    }

    /// <summary>Aynı sorun için bekleme süresi dolmadan tekrar bildirim atılmaz.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _sonBildirim = new();

    /// <summary>
    /// Builds a one-line message and records it as an alert log entry. It then texts on-call phones
    /// for service and port rules, and emails on-call and facility recipients when a mail host is
    /// configured.
    /// </summary>
    private async Task BildirAsync(string agentId, string makine, string ip, int? tesisId,
                                   IzlemeKuraliEntity kural, List<IzlemeOlayiEntity> olaylar)
    {
        // The switched value is never matched; the arms are chosen by rule type. Only "yok" reads
        // as not found for a service and only "acildi" as opened for a port. For example, machine
        // PC1 with port 3389 and event "acildi" gives "PC1: 3389 numaralı port açıldı". Any other
        // type reports the number of events in the group.
        var mesaj = olaylar[0].Olay switch
        {
            _ when kural.Tur == "hizmet" => $"{makine}: {kural.Deger} hizmeti {(olaylar[0].Olay == "yok" ? "bulunamadı" : "durdu")}",
            _ when kural.Tur == "port" => $"{makine}: {kural.Deger} numaralı port {(olaylar[0].Olay == "acildi" ? "açıldı" : "kapandı")}",
            _ => $"{makine}: {kural.Deger} klasöründe {olaylar.Count} değişiklik",
        };

        // RuleId 0 and Metric "izleme" mark the alert as coming from monitoring, and Value holds
        // the group's event count. It is saved before any sending, so the log entry exists even if
        // SMS or mail throws.
        _db.AlertLogs.Add(new AlertLogEntity
        {
            RuleId = 0, AgentId = agentId, MachineName = makine, Metric = "izleme",
            Value = olaylar.Count, Threshold = 0,
            Message = mesaj.Length <= 500 ? mesaj : mesaj[..500], CreatedAt = DateTime.UtcNow,
        });
        await _db.SaveChangesAsync(Ct);

        // On-call staff are looked up by the agent's facility, which may be null.
        var nobettekiler = await _nobet.SuAnNobettekilerAsync(tesisId, Ct);

        // Nöbetçi telefonu: hizmet/port bir sistem sorunudur; dosya
        // değişikliği yalnız e-postayla gider.
        if (kural.Tur is "hizmet" or "port")
        {
            var telefonlar = NobetServisi.Telefonlar(nobettekiler);
            if (telefonlar.Count > 0)
                await _sms.GonderAsync(telefonlar, "Hilamma: " + mesaj, "izleme", Ct);
        }

        var set = await _mail.GetMailSettingsAsync();
        // Without an SMTP host the method ends here, after any SMS has been sent.
        if (string.IsNullOrEmpty(set.Host)) return;
        var hedef = await _tesisBildirim.AlicilarAsync(agentId, Ct);
        // On-call and facility addresses are merged and de-duplicated without regard to case. An
        // empty result means no mail is sent.
        var adresler = NobetServisi.Adresler(nobettekiler)
            .Concat(hedef.Adresler).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (adresler.Count == 0) return;
        // The mail table holds at most 40 rows, and each value is HTML-encoded before it goes into
        // the body.
        var satirlar = string.Join("", olaylar.Take(40).Select(o =>
            $"<tr><td>{Saat.Bicim(o.Zaman)}</td><td>{IzlemeController.HtmlKodla(IzlemeKurallari.OlayAdi(o.Olay))}</td><td>{IzlemeController.HtmlKodla(o.Ayrinti)}</td></tr>"));
        await _mail.SendAsync(adresler, TesisBildirimServisi.Konu(hedef.TesisAdi, mesaj),
            $@"<div style='font-family:Segoe UI,Tahoma,sans-serif; font-size:14px;'><p><b>{IzlemeController.HtmlKodla(mesaj)}</b></p>
<p>Bilgisayar: {IzlemeController.HtmlKodla(makine)} {IzlemeController.HtmlKodla(ip)}{(kural.Aciklama.Length > 0 ? $"<br>Kural: {IzlemeController.HtmlKodla(kural.Aciklama)}" : "")}</p>
<table cellpadding='5' style='border-collapse:collapse; font-size:13px;'><tr style='background:#f3f4f6;'><th align='left'>Zaman</th><th align='left'>Olay</th><th align='left'>Ayrıntı</th></tr>{satirlar}</table></div>",
            "izleme", true);
    }

    // ------------------------------------------------- Kullanıcı uçları (yönetim)

    /// <summary>Kurallar; her biri son 7 günün sorun sayısıyla.</summary>
    [HttpGet("kurallar")]
    public async Task<IActionResult> Kurallar()
    {
        // A null scope means the caller is unrestricted, reported as Merkez; otherwise it is the
        // set of allowed facility IDs.
        var kapsam = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        var kurallar = await _db.IzlemeKurallari.AsNoTracking()
            .OrderBy(k => k.Tur).ThenBy(k => k.Deger).ToListAsync(Ct);
        // Machine names and facilities for all agent-targeted rules are fetched in one query and
        // reused for filtering and output.
        var ajanIdler = kurallar.Where(k => k.AgentId.Length > 0).Select(k => k.AgentId).Distinct().ToList();
        var ajanlar = await _db.Agents.AsNoTracking().Where(a => ajanIdler.Contains(a.AgentId))
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToDictionaryAsync(a => a.AgentId, Ct);
        // A scoped user sees an agent rule only if that agent exists and sits in an allowed
        // facility, sees a facility rule only if the facility is allowed, and always sees global
        // rules.
        if (kapsam is not null)
            kurallar = kurallar.Where(k => k.AgentId.Length > 0
                ? ajanlar.TryGetValue(k.AgentId, out var ka) && ka.FacilityId is int kf && kapsam.Contains(kf)
                : k.FacilityId is null || kapsam.Contains(k.FacilityId.Value)).ToList();

        var tesisler = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, Ct);
        var sinir = DateTimeOffset.UtcNow.AddDays(-7);
        // Problem events from the last 7 days are joined to their agents, so a scoped user counts
        // only events from allowed facilities; agents without a facility are excluded for them.
        var olayAgi = _db.IzlemeOlaylari.AsNoTracking()
            .Join(_db.Agents.AsNoTracking(), o => o.AgentId, a => a.AgentId, (o, a) => new { o, a })
            .Where(x => x.o.Zaman >= sinir && x.o.Sorun)
            .Select(x => new { x.o.KuralId, x.a.FacilityId });
        if (kapsam is not null)
            olayAgi = olayAgi.Where(x => x.FacilityId != null && kapsam.Contains(x.FacilityId.Value));
        // Counting is done in the database as rule Id to count; rules with no problems get 0
        // through GetValueOrDefault.
        var sayilar = await olayAgi.GroupBy(x => x.KuralId)
            .Select(g => new { g.Key, Sayi = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Sayi, Ct);

        var ajanAgi = _db.Agents.AsNoTracking().AsQueryable();
        if (kapsam is not null) ajanAgi = ajanAgi.Where(a => a.FacilityId != null && kapsam.Contains(a.FacilityId.Value));
        var surumler = await ajanAgi
            .GroupBy(a => a.AgentVersion)
            .Select(g => new { Surum = g.Key, Sayi = g.Count() }).ToListAsync(Ct);
        // Agents are grouped by version, and each group comparing lower than GerekenAjan adds to
        // the outdated total.
        var eskiSayisi = surumler.Where(s => SurumKarsilastirma.Karsilastir(s.Surum, GerekenAjan) < 0).Sum(s => s.Sayi);

        return Ok(new
        {
            Merkez = kapsam is null,
            EskiAjan = eskiSayisi,
            ToplamAjan = surumler.Sum(s => s.Sayi),
            GerekenAjan = GerekenAjan,
            Kurallar = kurallar.Select(k => new KuralDto(k.Id, k.Tur, k.Deger, k.Kosul, k.FacilityId,
                k.FacilityId is int fid ? tesisler.GetValueOrDefault(fid, "") : "",
                k.AgentId, ajanlar.TryGetValue(k.AgentId, out var a) ? a.MachineName ?? "" : "",
                k.Bildirim, k.Aktif, k.Aciklama, k.Olusturan, k.Olusturma, sayilar.GetValueOrDefault(k.Id))),
        });
    }

    /// <summary>
    /// Returns a refusal message, or null when the caller may write a rule for this target. An
    /// agent ID is checked first, then a facility, then the global case. For example, a user scoped
    /// to {3} targeting facility 5 is refused, and a user with any scope is refused when neither
    /// target is given.
    /// </summary>
    private async Task<string?> HedefEngeliAsync(int? tesisId, string agentId)
    {
        var kapsam = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        if (agentId.Length > 0)
        {
            var a = await _db.Agents.AsNoTracking().Where(x => x.AgentId == agentId)
                .Select(x => new { x.FacilityId }).FirstOrDefaultAsync(Ct);
            if (a is null) return "Bilgisayar bulunamadı.";
            return kapsam is not null && !(a.FacilityId is int af && kapsam.Contains(af)) ? "Bu bilgisayar erişim kapsamınızda değil." : null;
        }
        if (tesisId is not null)
        {
            var tid = tesisId.Value;
            if (!await _db.Facilities.AnyAsync(f => f.Id == tid, Ct)) return "Seçilen tesis bulunamadı.";
            return kapsam is not null && !kapsam.Contains(tid) ? "Bu tesis erişim kapsamınızda değil." : null;
        }
        return kapsam is null ? null : "Bütün tesislere işleyen kuralı yalnızca merkez kullanıcıları yazabilir; bir tesis ya da bilgisayar seçin.";
    }

    /// <summary>Denetim karakterlerini atar, boşlukları kırpar ve en fazla n karakter bırakır.</summary>
    private static string K(string? s, int n)
        => (new string((s ?? "").Where(c => !char.IsControl(c)).ToArray())).Trim() is { Length: > 0 } t
            ? (t.Length <= n ? t : t[..n]) : "";

    /// <summary>
    /// Input is cleaned by K with limits of 16, 200, 16 and 64 characters and validated by
    /// IzlemeKurallari.Engel. The target is then checked, and duplicates are rejected before the
    /// rule is inserted.
    /// </summary>
    [HttpPost("kurallar")]
    [RequirePermission("alerts.manage")]
    public async Task<IActionResult> KuralEkle([FromBody] KuralIstek i)
    {
        var tur = K(i.Tur, 16);
        var deger = K(i.Deger, 200);
        var kosul = K(i.Kosul, 16);
        var ajan = K(i.AgentId, 64);
        var engel = IzlemeKurallari.Engel(tur, deger, kosul);
        if (engel is not null) return BadRequest(new { Hata = engel });
        // An agent target takes priority, and any facility sent with it is discarded.
        var tesis = ajan.Length > 0 ? null : i.FacilityId;
        var hedefEngeli = await HedefEngeliAsync(tesis, ajan);
        // Any target refusal, including a missing agent or facility, is returned as 403.
        if (hedefEngeli is not null) return StatusCode(StatusCodes.Status403Forbidden, new { Hata = hedefEngeli });
        // Duplicates are matched on type, value, agent and facility but not on condition.
        if (await _db.IzlemeKurallari.AnyAsync(k => k.Tur == tur && k.Deger == deger && k.AgentId == ajan
                && k.FacilityId == tesis, Ct))
            return BadRequest(new { Hata = "Aynı hedef için bu kural zaten var." });

        var e = new IzlemeKuraliEntity
        {
            Tur = tur, Deger = deger, Kosul = tur == "port" ? kosul : "", FacilityId = tesis, AgentId = ajan,
            Bildirim = i.Bildirim, Aktif = i.Aktif,
            Aciklama = K(i.Aciklama, 200), Olusturan = Kim, Olusturma = DateTimeOffset.UtcNow,
        };
        _db.IzlemeKurallari.Add(e);
        await _db.SaveChangesAsync(Ct);
        // The cache is cleared only after the save succeeds, so agents pick up the new rule on
        // their next fetch.
        OnbellegiDusur();
        return Ok(new { Id = e.Id });
    }

    /// <summary>
    /// Only Aktif and Bildirim change. The scope check uses the stored target, so a scoped user
    /// cannot toggle global rules or rules outside their facilities.
    /// </summary>
    [HttpPut("kurallar/{id:int}")]
    [RequirePermission("alerts.manage")]
    public async Task<IActionResult> KuralDurumu(int id, [FromBody] DurumIstek i)
    {
        var k = await _db.IzlemeKurallari.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (k is null) return NotFound(new { Hata = "Kural bulunamadı." });
        var engel = await HedefEngeliAsync(k.FacilityId, k.AgentId);
        if (engel is not null) return StatusCode(StatusCodes.Status403Forbidden, new { Hata = engel });
        k.Aktif = i.Aktif;
        k.Bildirim = i.Bildirim;
        await _db.SaveChangesAsync(Ct);
        OnbellegiDusur();
        return Ok(new { k.Id });
    }

    /// <summary>
    /// Uses the same stored-target scope check as KuralDurumu before removing the rule and clearing
    /// the cache.
    /// </summary>
    [HttpDelete("kurallar/{id:int}")]
    [RequirePermission("alerts.manage")]
    public async Task<IActionResult> KuralSil(int id)
    {
        var k = await _db.IzlemeKurallari.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (k is null) return NotFound(new { Hata = "Kural bulunamadı." });
        var engel = await HedefEngeliAsync(k.FacilityId, k.AgentId);
        if (engel is not null) return StatusCode(StatusCodes.Status403Forbidden, new { Hata = engel });
        _db.IzlemeKurallari.Remove(k);
        await _db.SaveChangesAsync(Ct);
        OnbellegiDusur();
        return Ok(new { Silindi = true });
    }

    /// <summary>Son olaylar (izin kapsamındaki bilgisayarlardan).</summary>
    [HttpGet("olaylar")]
    public async Task<IActionResult> Olaylar([FromQuery] int gun = 7, [FromQuery] bool yalnizSorun = false)
    {
        var kapsam = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        // The day window is clamped to 1–90, so gun=0 means one day and gun=365 means 90.
        var sinir = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(gun, 1, 90));
        var inceSorgu = _db.IzlemeOlaylari.AsNoTracking()
            .Join(_db.Agents.AsNoTracking(), o => o.AgentId, a => a.AgentId, (o, a) => new { o, a })
            .Where(x => x.o.Zaman >= sinir)
            .Select(x => new { x.o, x.a.FacilityId });
        if (kapsam is not null) inceSorgu = inceSorgu.Where(x => x.FacilityId != null && kapsam.Contains(x.FacilityId.Value));
        if (yalnizSorun) inceSorgu = inceSorgu.Where(x => x.o.Sorun);
        // Newest first by Id, capped at 2000 rows after the scope and problem filters are applied.
        var olaylar = await inceSorgu.OrderByDescending(x => x.o.Id).Take(2000).Select(x => x.o).ToListAsync(Ct);
        return Ok(olaylar.Select(o => new OlayDto(o.Id, o.AgentId, o.MachineName, o.KuralId, o.Tur, o.Deger,
            o.Olay, IzlemeKurallari.OlayAdi(o.Olay), o.Ayrinti, o.Sorun, o.Zaman)));
    }

    // -------------------------------------------------------------- hız testi
    // Ajan bilgisayarı ile sunucu arasında hız ölçümü uçları.

    /// <summary>Sunucunun yanıt vereceği en büyük bilgi miktarı (MB).</summary>
    private const int HizMaxMb = 64;

    /// <summary>Yukarı akış ölçümünde kabul edilen en büyük gövde (bayt).</summary>
    private const long HizMaxGonderim = 20L * 1024 * 1024;

    /// <summary>İndirme akışı: rastgele baytlar gönderilir; istek kopunca gönderim durur.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("hiz-testi")]
    public async Task HizTestiIndir([FromQuery] int mb = 20)
    {
        // Each MB is 16 writes of the 64 KiB buffer, so mb=20 sends 320 writes, or 20 MiB;
        // requests above 64 are clamped to 64.
        mb = Math.Clamp(mb, 1, HizMaxMb);
        var tampon = new byte[64 * 1024]; // 1 MB = 16 tampon
        Random.Shared.NextBytes(tampon);  // rastgele: istemci ya da vekil sıkıştıramasın
        Response.ContentType = "application/octet-stream";
        Response.Headers.CacheControl = "no-store";
        try
        {
            // The loop also checks the token, so a cancelled request stops between writes without
            // waiting for a write to throw.
            for (var i = 0; i < mb * 16 && !Ct.IsCancellationRequested; i++)
                await Response.Body.WriteAsync(tampon, Ct);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // istemci kopardı: çıktı zaten görülmez
    }

    /// <summary>Yukarı akış ölçümü: gövde okunur, sayılır ve atılır.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpPost("hiz-testi")]
    [RequestSizeLimit(HizMaxGonderim)]
    public async Task<IActionResult> HizTestiGonder()
    {
        // The body is read in 64 KiB chunks and discarded. A read error ends counting and returns
        // the bytes counted so far. RequestSizeLimit caps bodies at 20 MiB.
        var tampon = new byte[64 * 1024];
        long toplam = 0;
        try
        {
            int okunan;
            while ((okunan = await Request.Body.ReadAsync(tampon, Ct)) > 0) toplam += okunan;
        }
        catch (Exception)
        {
        }
        return Ok(new { Bayt = toplam });
    }

    /// <summary>
    /// SonOlaylar is the rule's problem-event count over the last 7 days, within the caller's
    /// scope.
    /// </summary>
    public sealed record KuralDto(int Id, string Tur, string Deger, string Kosul, int? FacilityId, string TesisAdi,
        string AgentId, string MakineAdi, bool Bildirim, bool Aktif, string Aciklama,
        string Olusturan, DateTimeOffset Olusturma, int SonOlaylar);

    public sealed class KuralIstek
    {
        public string? Tur { get; set; }
        public string? Deger { get; set; }
        public string? Kosul { get; set; }
        public int? FacilityId { get; set; }
        public string? AgentId { get; set; }
        public string? Aciklama { get; set; }
        /// <summary>
        /// When these are omitted from the JSON, new rules are created active and with
        /// notifications on.
        /// </summary>
        public bool Bildirim { get; set; } = true;
        public bool Aktif { get; set; } = true;
    }

    public sealed record DurumIstek(bool Aktif, bool Bildirim);

    public sealed record OlayDto(long Id, string AgentId, string MakineAdi, int KuralId, string Tur, string Deger,
                                 string Olay, string OlayAdi, string Ayrinti, bool Sorun, DateTimeOffset Zaman);

    /// <summary>
    /// Every value placed into the notification HTML passes through this method.
    /// </summary>
    internal static string HtmlKodla(string s) => System.Net.WebUtility.HtmlEncode(s);
}
