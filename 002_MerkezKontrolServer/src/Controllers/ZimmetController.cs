/*
 * Records the handover of an asset (a registered computer or an entered item) to a person, and
 * tracks the record through a small state machine held in the Durum string. Staff endpoints
 * create, list, resend, approve by hand, take back or delete records, and each one first checks
 * the caller's facility scope through KapsamServisi. The recipient's side is anonymous and is
 * keyed only by the random OnayBelirteci token sent by e-mail. The states move from onay_bekliyor
 * to onaylandi or reddedildi, and from onaylandi to iade. Every change is saved before it is
 * logged to IslemLogServisi, so a logging or mail problem never blocks the stored state.
 */
using System.Security.Cryptography;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

// Zimmet / kurum git-gel: bir varlığın (bilgisayar ya da envanter varlığı) bir kişiye teslim edildiğini resmi
// olarak kaydeder. Kayıt imzalı bir form gibidir: zimmeti kaydeden personel, teslim alan kişi adına oluşturur
// ("elle onayla"); kişinin e-posta adresi varsa ona onay bağlantısı gider, teslim aldığını ve varlığa sahip
// olduğunu oradan onaylar (ya da reddeder).
[Authorize, ApiController, Route("api/[controller]"), RequirePermission("agents.view")]
public sealed class ZimmetController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    /// <summary>
    /// Its IzinliTesislerAsync result drives every scope check here: null means the user is
    /// unrestricted, and a list limits the user to those facility ids.
    /// </summary>
    private readonly KapsamServisi _kapsam;
    private readonly EmailService _mail;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly IslemLogServisi _log;

    public ZimmetController(MerkezKontrolDbContext db, KapsamServisi kapsam, EmailService mail,
        TesisBildirimServisi tesisBildirim, IslemLogServisi log)
    {
        _db = db;
        _kapsam = kapsam;
        _mail = mail;
        _tesisBildirim = tesisBildirim;
        _log = log;
    }

    /// <summary>
    /// Passed to every database and service call, so the work stops when the client drops the
    /// request.
    /// </summary>
    private CancellationToken Ct => HttpContext.RequestAborted;
    /// <summary>
    /// Empty string when there is no authenticated name. It is used both as the scope lookup key
    /// and as the recorded creator, approver or receiver.
    /// </summary>
    private string Kim => User.Identity?.Name ?? "";

    /// <summary>
    /// Maps an entity to the response shape. TesisAdi is looked up in the preloaded facility map
    /// and is "" when the record has no facility or the id is missing from the map. OnayBelirteci
    /// is deliberately left out, so staff listings never carry the recipient's link token.
    /// </summary>
    private static ZimmetDto Dto(ZimmetEntity z, IReadOnlyDictionary<int, string> tesisler) => new(
        z.Id, z.AgentId, z.VarlikAdi, z.VarlikTuru, z.MarkaModel, z.SeriNo, z.KunyeNo, z.FacilityId,
        z.FacilityId is int fid ? tesisler.GetValueOrDefault(fid, "") : "",
        z.KisiAd, z.KisiKullanici, z.KisiEposta, z.KisiBirim,
        z.Durum, z.TeslimTarihi, z.OnayZamani, z.OnayBilgisi, z.IadeZamani, z.IadeAlan, z.RedGerekcesi, z.Aciklama ?? "",
        z.Olusturan, z.Olusturma);

    /// <summary>
    /// Loads every facility as id→name once per request, so Dto can resolve names without a query
    /// per record.
    /// </summary>
    private Task<Dictionary<int, string>> TesislerAsync() =>
        _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, Ct);

    // Kayıt bu kullanıcının kapsamındaki bir tesise bağlı mı (tesissiz kayıt: yalnızca merkez)
    private async Task<bool> TesisKapsamdaAsync(int? tesisId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        // With a restricted list, a record without a facility (tesisId null) never matches,
        // because only `int id` values are tested against the list.
        return izinli == null || (tesisId is int id && izinli.Contains(id));
    }

    /// <summary>
    /// Returns null when access is allowed and a 403 result otherwise. Callers use `is { } engel`
    /// to return early only in the blocked case.
    /// </summary>
    private async Task<IActionResult?> KapsamEngeliAsync(ZimmetEntity z)
    {
        var erisim = await TesisKapsamdaAsync(z.FacilityId);
        return erisim ? null : StatusCode(403, new { mesaj = "Bu zimmet kaydı erişim kapsamınızda değil." });
    }

    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        IQueryable<ZimmetEntity> sorgu = _db.Zimmetler.AsNoTracking();
        // Applies the same scope rule as TesisKapsamdaAsync, but inside the query, so restricted
        // users never see facility-less records.
        if (izinli != null) sorgu = sorgu.Where(z => z.FacilityId != null && izinli.Contains(z.FacilityId.Value));
        // Highest Id first, capped at 5000 rows to bound the response.
        var liste = await sorgu.OrderByDescending(z => z.Id).Take(5000).ToListAsync(Ct);
        var tesisler = await TesislerAsync();
        return Ok(liste.Select(z => Dto(z, tesisler)));
    }

    // Tek zimmet, kurum adıyla birlikte.
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Getir(int id)
    {
        var z = await _db.Zimmetler.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (z == null) return NotFound(new { mesaj = "Zimmet kaydı bulunamadı." });
        if (await KapsamEngeliAsync(z) is { } engel) return engel;
        // The organization name comes from the OrganizationName setting row; a missing row becomes
        // "".
        var kurum = await _db.AppSettings.AsNoTracking().Where(s => s.Key == "OrganizationName")
            .Select(s => s.Value).FirstOrDefaultAsync(Ct);
        return Ok(new { zimmet = Dto(z, await TesislerAsync()), kurum = kurum ?? "" });
    }

    // Bir makinenin zimmet geçmişi (en yeni üstte).
    [HttpGet("makine/{agentId}")]
    public async Task<IActionResult> MakineGecmisi(string agentId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        IQueryable<ZimmetEntity> sorgu = _db.Zimmetler.AsNoTracking().Where(z => z.AgentId == agentId);
        if (izinli != null) sorgu = sorgu.Where(z => z.FacilityId != null && izinli.Contains(z.FacilityId.Value));
        // History per machine is capped at the 100 newest records.
        var liste = await sorgu.OrderByDescending(z => z.Id).Take(100).ToListAsync(Ct);
        var tesisler = await TesislerAsync();
        return Ok(liste.Select(z => Dto(z, tesisler)));
    }

    // Denetim karakterlerini ayıklar, kırpar ve uzunluğu sınırlar
    private static string K(string? s, int sinir) =>
        new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim() is { } t
            ? (t.Length <= sinir ? t : t[..sinir]) : "";

    [HttpPost, RequirePermission("agents.kunye")]
    public async Task<IActionResult> Olustur([FromBody] ZimmetIstek istek)
    {
        // Every text field is normalized through K with its column limit. Creation time and
        // handover time both start as the current UTC time.
        var z = new ZimmetEntity
        {
            VarlikAdi = K(istek.VarlikAdi, 128),
            VarlikTuru = K(istek.VarlikTuru, 32),
            MarkaModel = K(istek.MarkaModel, 128),
            SeriNo = K(istek.SeriNo, 64),
            KunyeNo = K(istek.KunyeNo, 64),
            FacilityId = istek.FacilityId,
            KisiAd = K(istek.KisiAd, 128),
            KisiKullanici = K(istek.KisiKullanici, 128),
            KisiEposta = K(istek.KisiEposta, 255),
            KisiBirim = K(istek.KisiBirim, 128),
            Aciklama = K(istek.Aciklama, 2000),
            Olusturan = Kim,
            Olusturma = DateTimeOffset.UtcNow,
            TeslimTarihi = DateTimeOffset.UtcNow
        };

        // Bilgisayar seçildiyse varlık adı, künye ve tesis bilgisayarın kaydından alınır
        var agentId = K(istek.AgentId, 64);
        // When a computer is chosen, the agent row overrides the name and facility. The künye is
        // replaced only if the agent has a non-blank one, and the type becomes "Bilgisayar" only
        // if the caller left it empty. The request's FacilityId is discarded on this path.
        if (agentId.Length > 0)
        {
            // Projects only the four columns that are needed, without tracking.
            var ajan = await _db.Agents.AsNoTracking().Where(x => x.AgentId == agentId)
                .Select(x => new { x.AgentId, x.MachineName, x.KunyeNo, x.FacilityId })
                .FirstOrDefaultAsync(Ct);
            if (ajan == null) return NotFound(new { mesaj = "Bilgisayar bulunamadı." });
            z.AgentId = ajan.AgentId;
            z.VarlikAdi = ajan.MachineName ?? "";
            if (z.VarlikTuru.Length == 0) z.VarlikTuru = "Bilgisayar";
            if (!string.IsNullOrWhiteSpace(ajan.KunyeNo)) z.KunyeNo = ajan.KunyeNo;
            // Because the facility comes from the agent row, the scope check further down judges
            // the computer's own facility, not one chosen by the caller.
            z.FacilityId = ajan.FacilityId;
            // Aynı bilgisayarın süren (onay bekleyen ya da onaylanmış) bir zimmeti varsa yenisi açılmaz
            if (await _db.Zimmetler.AnyAsync(x => x.AgentId == agentId
                    && (x.Durum == "onay_bekliyor" || x.Durum == "onaylandi"), Ct))
                return BadRequest(new { mesaj = "Bu bilgisayarın süren bir zimmeti var. Yeni zimmet için önce mevcut zimmeti iade alın ya da iptal edin." });
        }
        else if (istek.FacilityId is int tid &&
                 !await _db.Facilities.AnyAsync(f => f.Id == tid, Ct))
            return BadRequest(new { mesaj = "Seçilen tesis bulunamadı." });

        // Validation runs after the agent lookup, so a machine name satisfies the two-character
        // minimum. An agent with a null MachineName yields "" and fails here.
        if (z.VarlikAdi.Length < 2)
            return BadRequest(new { mesaj = "Varlık adı yazın ya da bir bilgisayar seçin." });
        if (z.KisiAd.Length < 3)
            return BadRequest(new { mesaj = "Teslim alan kişinin adını ve soyadını yazın." });
        // An empty address is allowed and simply means no link is mailed. A non-empty one must
        // parse as a MimeKit mailbox.
        if (z.KisiEposta.Length > 0 && !MimeKit.MailboxAddress.TryParse(z.KisiEposta, out _))
            return BadRequest(new { mesaj = "E-posta adresi geçerli değil." });

        // Checked last, once FacilityId is final. A null facility passes only for unrestricted
        // users, which is why the 403 text differs for that case.
        if (!await TesisKapsamdaAsync(z.FacilityId))
            return StatusCode(403, new { mesaj = z.FacilityId == null
                ? "Tesis seçin: tesise bağlı olmayan zimmeti yalnızca merkez kullanıcıları oluşturabilir."
                : "Bu tesis erişim kapsamınızda değil." });

        // Draws 32 characters uniformly from the alphabet with the cryptographic generator.
        // BelirtecleAsync rejects any token that is not exactly 32 ASCII letters or digits, so the
        // length and alphabet must stay in step with it.
        z.OnayBelirteci = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 32);
        _db.Zimmetler.Add(z);
        // Saved before any mail goes out, so the token is stored before the link can be opened. A
        // mail failure leaves the record in place.
        await _db.SaveChangesAsync(Ct);
        // The log target is the agent id only for computer records; otherwise it is null.
        await _log.YazAsync("Zimmet oluşturuldu", "zimmet", z.AgentId.Length > 0 ? z.AgentId : null, z.VarlikAdi,
            $"Teslim alan: {z.KisiAd}" + (z.KisiBirim.Length > 0 ? $" / {z.KisiBirim}" : ""), null, null, "ok", ct: Ct);
        // An empty string means the link was sent. Any other text explains why not and is returned
        // in "posta" alongside a successful 200 response.
        var onayMesaji = await OnayPostasiAsync(z, istek.PanelAdresi);
        var tesisler = await TesislerAsync();
        return Ok(new { zimmet = Dto(z, tesisler), posta = onayMesaji });
    }

    // Teslim alan kişiye, panel adresi üzerinden onay bağlantısı gönderir. Kişinin e-postası yoksa ya da posta
    // sunucusu kurulu değilse bağlantı gönderilmez ve nedeni döner ("elle onay" yolu kalır).
    private async Task<string> OnayPostasiAsync(ZimmetEntity z, string? panelAdresi)
    {
        // Checks run in order from cheapest to costliest, and the method returns "" only after a
        // successful send.
        if (z.KisiEposta.Length == 0) return "Kişinin e-posta adresi yok: onay bağlantısı gönderilmedi. İmzalı tutanakla \"Elle onayla\" kullanın.";
        // Only absolute http or https panel addresses are accepted as the base for the link.
        if (!Uri.TryCreate(panelAdresi, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
            return "Panel adresi okunamadığı için onay bağlantısı gönderilmedi.";
        var ayar = await _mail.GetMailSettingsAsync();
        // An empty Host in the mail settings is treated as mail not configured.
        if (string.IsNullOrEmpty(ayar.Host)) return "E-posta sunucusu tanımlı değil: onay bağlantısı gönderilmedi. İmzalı tutanakla \"Elle onayla\" kullanın.";
        // Keeps the scheme, host and port, drops any query string, and trims a trailing slash from
        // the path before appending "/z/" and the token. A path of "/yonetim/" gives host +
        // "/yonetim/z/" + token, and a bare "/" gives host + "/z/" + token.
        var baglanti = u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath.TrimEnd('/') + "/z/" + z.OnayBelirteci;
        // Every user-entered field and the link are HTML-encoded. The make/model, serial and
        // demirbaş rows appear only when those fields are non-empty.
        var gövde =
            $"<div style='font-family:Segoe UI,Tahoma,sans-serif; font-size:14px;'>\n" +
            $"<p>Sayın {HtmlKodla(z.KisiAd)},</p>\n" +
            $"<p>Aşağıdaki varlık adınıza zimmetlenmek üzere kaydedildi. Teslim aldıysanız bağlantıdan " +
            $"onaylayın; almadıysanız ya da bilgiler yanlışsa aynı sayfadan reddedin.</p>\n" +
            $"<table cellpadding='5' style='border-collapse:collapse; font-size:13px;'>\n" +
            $"<tr><td>Varlık</td><td><b>{HtmlKodla(z.VarlikAdi)}</b> {HtmlKodla(z.VarlikTuru)}</td></tr>\n" +
            (z.MarkaModel.Length > 0 ? $"<tr><td>Marka / model</td><td>{HtmlKodla(z.MarkaModel)}</td></tr>" : "") + "\n" +
            (z.SeriNo.Length > 0 ? $"<tr><td>Seri no</td><td>{HtmlKodla(z.SeriNo)}</td></tr>" : "") + "\n" +
            (z.KunyeNo.Length > 0 ? $"<tr><td>Demirbaş no</td><td>{HtmlKodla(z.KunyeNo)}</td></tr>" : "") + "\n" +
            $"<tr><td>Teslim tarihi</td><td>{Saat.Bicim(z.TeslimTarihi)}</td></tr>\n</table>\n" +
            $"<p><a href='{HtmlKodla(baglanti)}' style='display:inline-block; padding:10px 18px; background:#1d4ed8; color:#fff; text-decoration:none; border-radius:6px;'>Zimmeti görüntüle ve yanıtla</a></p>\n" +
            $"<p style='color:#555; font-size:12px;'>Bağlantı açılmıyorsa adresi tarayıcıya kopyalayın: " + HtmlKodla(baglanti) + "</p></div>";
        var (gonderildi, hata) = await _mail.SendAsync(z.KisiEposta, "Zimmet onayı: " + z.VarlikAdi, gövde, "zimmet");
        // A failed send returns the service's error text inside the message. The record is not
        // changed either way.
        return gonderildi ? "" : "Onay bağlantısı gönderilemedi (" + hata + "); e-posta kuyruğa alındıysa yeniden denenecek.";
    }

    [HttpPost("{id:int}/yeniden-gonder"), RequirePermission("agents.kunye")]
    public async Task<IActionResult> YenidenGonder(int id, [FromBody] PanelIstek istek)
    {
        // Loaded with tracking but never modified; only scope and state are checked before the
        // mail is sent.
        var z = await _db.Zimmetler.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (z == null) return NotFound(new { mesaj = "Zimmet kaydı bulunamadı." });
        if (await KapsamEngeliAsync(z) is { } kapsamEngeli) return kapsamEngeli;
        // Resending makes sense only while the recipient can still answer, because OnayVer refuses
        // any other state.
        if (z.Durum != "onay_bekliyor") return BadRequest(new { mesaj = "Yalnızca onay bekleyen zimmet için bağlantı gönderilir." });
        var onayMesaji = await OnayPostasiAsync(z, istek.PanelAdresi);
        // Unlike Olustur, any non-empty reason here becomes a 400, so the caller sees that nothing
        // was sent.
        return onayMesaji.Length > 0 ? BadRequest(new { mesaj = onayMesaji }) : Ok(new { ok = true });
    }

    // E-posta yoksa ya da teslim alan onay bağlantısını açmadıysa: imzalı tutanakla personel "elle onayla".
    [HttpPost("{id:int}/elle-onay"), RequirePermission("agents.kunye")]
    public async Task<IActionResult> ElleOnay(int id, [FromBody] NotIstek istek)
    {
        var z = await _db.Zimmetler.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (z == null) return NotFound(new { mesaj = "Zimmet kaydı bulunamadı." });
        if (await KapsamEngeliAsync(z) is { } kapsamEngeli) return kapsamEngeli;
        // Only a pending record can be approved by hand. Approved, returned or rejected records
        // stay as they are.
        if (z.Durum != "onay_bekliyor") return BadRequest(new { mesaj = "Bu zimmet onay beklemiyor." });
        z.Durum = "onaylandi";
        z.OnayZamani = DateTimeOffset.UtcNow;
        // Records the approving staff name and an optional note. K strips control characters and
        // cuts the whole text to 160, so a long note is truncated.
        z.OnayBilgisi = K("Elle onaylandı: " + Kim + (string.IsNullOrWhiteSpace(istek.Not) ? "" : " — " + istek.Not), 160);
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync("Zimmet elle onaylandı", "zimmet", z.AgentId.Length > 0 ? z.AgentId : null, z.VarlikAdi,
            "Teslim alan: " + z.KisiAd, null, null, "ok", ct: Ct);
        return Ok(Dto(z, await TesislerAsync()));
    }

    [HttpPost("{id:int}/iade"), RequirePermission("agents.kunye")]
    public async Task<IActionResult> IadeAl(int id, [FromBody] NotIstek istek)
    {
        var z = await _db.Zimmetler.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (z == null) return NotFound(new { mesaj = "Zimmet kaydı bulunamadı." });
        if (await KapsamEngeliAsync(z) is { } kapsamEngeli) return kapsamEngeli;
        // Only a delivered (approved) asset can be returned. Pending or rejected records are
        // cleared with Iptal instead.
        if (z.Durum != "onaylandi")
            return BadRequest(new { mesaj = "Yalnızca onaylanmış (teslim alınmış) zimmet iade alınır. Onay bekleyen ya da reddedilen kayıt iptal edilir." });
        // Always "onaylandi" after the check above. It is kept so the log entry can carry the old
        // and new states.
        var onceki = z.Durum;
        z.Durum = "iade";
        z.IadeZamani = DateTimeOffset.UtcNow;
        z.IadeAlan = Kim;
        // A non-blank return note is appended to the existing description and the result is capped
        // at 2000 characters.
        if (!string.IsNullOrWhiteSpace(istek.Not)) z.Aciklama = K((z.Aciklama + "\nİade notu: " + istek.Not).Trim(), 2000);
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync("Zimmet iade alındı", "zimmet", z.AgentId.Length > 0 ? z.AgentId : null, z.VarlikAdi,
            "İade eden: " + z.KisiAd, onceki, z.Durum, "ok", ct: Ct);
        return Ok(Dto(z, await TesislerAsync()));
    }

    // Yalnızca teslim alınmamış (onay bekleyen ya da reddedilen) kayıt silinebilir: teslim alınmış ya da iade
    // edilmiş zimmetler varlığın geçmişidir.
    [HttpDelete("{id:int}"), RequirePermission("agents.kunye")]
    public async Task<IActionResult> Iptal(int id)
    {
        var z = await _db.Zimmetler.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (z == null) return NotFound(new { mesaj = "Zimmet kaydı bulunamadı." });
        if (await KapsamEngeliAsync(z) is { } kapsamEngeli) return kapsamEngeli;
        // Any other state, meaning pending or rejected, may be deleted outright.
        if (z.Durum is "onaylandi" or "iade")
            return BadRequest(new { mesaj = "Teslim alınmış ya da iade edilmiş zimmet silinmez; varlığın geçmişidir. Süren zimmeti \"İade al\" ile kapatın." });
        // After removal, the token lookup finds nothing, so the recipient's link shows the
        // "invalid or cancelled" message.
        _db.Zimmetler.Remove(z);
        await _db.SaveChangesAsync(Ct);
        // The removed entity is still in memory, so its fields can be used for the log after the
        // delete is saved.
        await _log.YazAsync("Zimmet iptal edildi", "zimmet", z.AgentId.Length > 0 ? z.AgentId : null, z.VarlikAdi,
            "Teslim alacak kişi: " + z.KisiAd + "; durum: " + z.Durum, null, null, "ok", ct: Ct);
        return Ok(new { silindi = true });
    }

    // Onay yolu oturum yerine belirteçle çalışır: e-postadaki bağlantıyı açan kişi zimmeti yanıtlar.
    // 32 karakterlik rastgele belirteç (i, l, o, 0, 1 yok) tahmin edilemez.
    private async Task<ZimmetEntity?> BelirtecleAsync(string belirtec, bool izle)
    {
        var b = (belirtec ?? "").Trim();
        // Rejects a malformed token before touching the database, so empty or oversized input
        // never reaches the query.
        if (b.Length != 32 || !b.All(char.IsAsciiLetterOrDigit)) return null;
        var sorgu = _db.Zimmetler.Where(z => z.OnayBelirteci == b);
        // Tracking is enabled only when the caller will update the record (OnayVer); read-only
        // lookups skip it.
        return await (izle ? sorgu : sorgu.AsNoTracking()).FirstOrDefaultAsync(Ct);
    }

    /// <summary>
    /// Anonymous: possessing the token is the only credential. An unknown token returns 200 with
    /// Gecerli false, so the page can show a message instead of an error.
    /// </summary>
    [AllowAnonymous, HttpGet("onay/{belirtec}")]
    public async Task<IActionResult> OnayBilgisi(string belirtec)
    {
        var z = await BelirtecleAsync(belirtec, false);
        if (z == null) return Ok(new OnayDurumu(false, "Bu bağlantı geçerli değil ya da zimmet kaydı iptal edilmiş."));
        var kurum = await _db.AppSettings.AsNoTracking().Where(s => s.Key == "OrganizationName")
            .Select(s => s.Value).FirstOrDefaultAsync(Ct);
        // Exposes only what the recipient needs to recognise the asset. The e-mail address, agent
        // id and facility are not included.
        return Ok(new OnayDurumu(true, "", kurum ?? "", z.VarlikAdi, z.VarlikTuru, z.MarkaModel, z.SeriNo,
            z.KunyeNo, z.KisiAd, z.KisiBirim, z.Durum, z.TeslimTarihi, z.OnayZamani, z.Aciklama ?? ""));
    }

    [AllowAnonymous, HttpPost("onay/{belirtec}")]
    public async Task<IActionResult> OnayVer(string belirtec, [FromBody] OnayIstek istek)
    {
        var z = await BelirtecleAsync(belirtec, true);
        if (z == null) return BadRequest(new { mesaj = "Bu bağlantı geçerli değil ya da zimmet kaydı iptal edilmiş." });
        // A record can be answered once. After approval or rejection the same link only shows the
        // result.
        if (z.Durum != "onay_bekliyor") return BadRequest(new { mesaj = "Bu zimmet daha önce yanıtlanmış; yeniden yanıtlanamaz." });
        var gerekce = K(istek.Gerekce, 500);
        // A rejection needs at least five characters of reason after normalization; for an
        // approval the reason is ignored.
        if (!istek.Onay && gerekce.Length < 5) return BadRequest(new { mesaj = "Reddetme gerekçesini yazın (en az 5 karakter)." });
        var ip = IstemciAdresi.Coz(HttpContext);
        z.Durum = istek.Onay ? "onaylandi" : "reddedildi";
        z.OnayZamani = DateTimeOffset.UtcNow;
        // For link answers, the client IP is stored as approval info and capped at 160 characters.
        z.OnayBilgisi = K($"E-posta bağlantısından, IP {ip}", 160);
        // Clears any reason on approval, so RedGerekcesi is non-empty only for rejected records.
        z.RedGerekcesi = istek.Onay ? "" : gerekce;
        await _db.SaveChangesAsync(Ct);
        // Logged with "zimmet:" plus the recipient's name as the actor and the client IP, since
        // there is no signed-in user.
        await _log.YazAsync(istek.Onay ? "Zimmet onaylandı (teslim alan)" : "Zimmet reddedildi (teslim alan)", "zimmet",
            z.AgentId.Length > 0 ? z.AgentId : null, z.VarlikAdi,
            istek.Onay ? "Teslim alan: " + z.KisiAd : "Teslim alan: " + z.KisiAd + "; gerekçe: " + gerekce,
            null, null, "ok", "zimmet:" + z.KisiAd, ip, Ct);
        if (!istek.Onay)
        {
            // Reddi yalnızca malzemenin bağlı olduğu tesis personeline bildir. Onayda bildirim gönderilmez.
            try
            {
                // The agent id, or null for non-computer records, is passed so the service can
                // pick the facility's recipients.
                var hedef = await _tesisBildirim.AlicilarAsync(z.AgentId.Length > 0 ? z.AgentId : null, Ct);
                // Mail is attempted only when there is at least one recipient address.
                if (hedef.Adresler.Count > 0)
                    await _mail.SendAsync(hedef.Adresler,
                        TesisBildirimServisi.Konu(hedef.TesisAdi, "Zimmet reddedildi: " + z.VarlikAdi),
                        $"<div style='font-family:Segoe UI,Tahoma,sans-serif; font-size:14px;'>" +
                        $"<p><b>{System.Net.WebUtility.HtmlEncode(z.KisiAd)}</b>, " +
                        $"<b>{System.Net.WebUtility.HtmlEncode(z.VarlikAdi)}</b> zimmetini reddetti.</p>" +
                        $"<p>Gerekçe: {System.Net.WebUtility.HtmlEncode(gerekce)}</p></div>", "zimmet", true);
            }
            catch { /* bildirim başarısızsa reddi geri alma */ }
        }
        // Returns the new state so the page can show whether the answer was approval or rejection.
        return Ok(new { durum = z.Durum });
    }

    /// <summary>
    /// Shared encoder for the HTML mail bodies built in this controller.
    /// </summary>
    internal static string HtmlKodla(string? s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Positional fields; their order must match the constructor call in Dto.
    /// </summary>
    public sealed record ZimmetDto(int Id, string AgentId, string VarlikAdi, string VarlikTuru, string MarkaModel,
        string SeriNo, string KunyeNo, int? FacilityId, string TesisAdi,
        string KisiAd, string KisiKullanici, string KisiEposta, string KisiBirim,
        string Durum, DateTimeOffset TeslimTarihi, DateTimeOffset? OnayZamani, string OnayBilgisi,
        DateTimeOffset? IadeZamani, string IadeAlan, string RedGerekcesi, string Aciklama, string Olusturan, DateTimeOffset Olusturma);
    /// <summary>
    /// Every field is nullable because Olustur normalizes each one through K. PanelAdresi is used
    /// only to build the link and is not stored.
    /// </summary>
    public sealed class ZimmetIstek
    {
        public string? AgentId { get; set; }
        public string? VarlikAdi { get; set; }
        public string? VarlikTuru { get; set; }
        public string? MarkaModel { get; set; }
        public string? SeriNo { get; set; }
        public string? KunyeNo { get; set; }
        public int? FacilityId { get; set; }
        public string? KisiAd { get; set; }
        public string? KisiKullanici { get; set; }
        public string? KisiEposta { get; set; }
        public string? KisiBirim { get; set; }
        public string? Aciklama { get; set; }
        public string? PanelAdresi { get; set; }
    }
    /// <summary>
    /// Body for resending; only the panel address is needed to rebuild the link.
    /// </summary>
    public sealed record PanelIstek(string? PanelAdresi);
    /// <summary>
    /// Optional staff note used by manual approval and by taking an asset back.
    /// </summary>
    public sealed record NotIstek(string? Not);
    /// <summary>
    /// The defaults let the invalid-token case be built from just Gecerli and Mesaj.
    /// </summary>
    public sealed record OnayDurumu(bool Gecerli, string Mesaj, string Kurum = "", string VarlikAdi = "",
        string VarlikTuru = "", string MarkaModel = "", string SeriNo = "", string KunyeNo = "",
        string KisiAd = "", string KisiBirim = "", string Durum = "", DateTimeOffset? TeslimTarihi = null,
        DateTimeOffset? OnayZamani = null, string Aciklama = "");
    /// <summary>
    /// Onay false means rejection, which then requires Gerekce.
    /// </summary>
    public sealed record OnayIstek(bool Onay, string? Gerekce);
}
