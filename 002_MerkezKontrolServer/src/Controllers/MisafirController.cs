/*
 * Manages guest links that give timed, limited access to one computer. A manager creates a link
 * for an agent after a facility-scope check. The guest checks the token and then signs in with it,
 * which issues a persistent cookie whose name claim encodes the link id. The status and close
 * endpoints read that id back from the cookie to look up or end the link. Link rules live in
 * MisafirServisi, and each successful change is written to the operation log.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Misafir Bağlantısı — bir bilgisayar için süreli ve sınırlı yetkili erişim
/// sağlayan tek kullanımlık/çok kullanımlı bağlantılar.
///
/// Akış:
/// 1. Yönetici (agents.remote) hedef bilgisayar için izin listesi, süre ve
///    kullanım kipiyle bir <see cref="MisafirBaglantiEntity"/> üretir.
/// 2. Misafir token ile <c>POST /api/misafir/giris/{token}</c> çağırır.
///    Token doğrulanırsa sunucu <c>Cookies</c> şemasıyla kalıcı bir oturum
///    açar (izin claim'leri kayıttan gelir) ve kullanım kaydedilir.
/// 3. Yönetici <c>POST /api/misafir/{id}/iptal</c> ile bağlantıyı iptal eder;
///    misafir <c>POST /api/misafir/kapat</c> ile oturumunu kapatır.
/// 4. <c>GET /api/misafir/oturum</c>, bağlantı artık geçerli değilse oturumu kapatır.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("agents.view")]
public sealed partial class MisafirController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly MisafirServisi _misafir;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _log;

    public MisafirController(
        MerkezKontrolDbContext db,
        MisafirServisi misafir,
        KapsamServisi kapsam,
        IslemLogServisi log)
    {
        _db = db;
        _misafir = misafir;
        _kapsam = kapsam;
        _log = log;
    }

    /// <summary>
    /// Uses the request-abort token so that database and log calls stop when the client
    /// disconnects.
    /// </summary>
    private CancellationToken Ct => HttpContext.RequestAborted;
    /// <summary>
    /// Falls back to an empty string when the connection has no remote address, so log and usage
    /// calls never receive null.
    /// </summary>
    private string Ip => HttpContext.Connection.RemoteIpAddress?.ToString() ?? "";

    /// <summary>Yeni misafir bağlantısı üret (yönetici).</summary>
    [HttpPost]
    [RequirePermission("agents.remote")]
    public async Task<IActionResult> Olustur([FromBody] OlusturIstek istek)
    {
        // The agent is loaded first so a missing agent returns 404 before the scope check, and so
        // its MachineName can be stored on the link.
        var ajan = await _db.Agents.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AgentId == istek.AgentId, Ct);
        if (ajan is null)
            return NotFound(new ApiResponse<string>("Bilgisayar bulunamadı."));

        // Kapsam kontrolü — izinli tesis dışındaki bilgisayar için bağlantı yok.
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);
        // A null list means the caller has no facility restriction. With a list, an agent with no
        // FacilityId is rejected as well, because it cannot match any allowed facility.
        if (izinliTesisler is not null)
        {
            if (!ajan.FacilityId.HasValue || !izinliTesisler.Contains(ajan.FacilityId.Value))
                return StatusCode(StatusCodes.Status403Forbidden,
                    new ApiResponse<string>("Bu bilgisayar erişim kapsamınızda değil."));
        }

        var sonuc = await _misafir.OlusturAsync(
            istek.AgentId, ajan.MachineName ?? "", istek.MisafirAdi, istek.Izinler,
            istek.SureDakika, istek.TekKullanim,
            User.Identity?.Name ?? "", Ip, Ct);
        // Validation of names, permissions and duration happens in OlusturAsync; its error text is
        // passed straight back as a 400.
        if (!sonuc.Ok || sonuc.Kayit is null)
            return BadRequest(new ApiResponse<string>(sonuc.Hata));

        var kayit = sonuc.Kayit;
        await _log.YazAsync("misafir.olustur", "Misafir Bağlantısı", kayit.AgentId, kayit.MakineAdi,
            $"Misafir bağlantısı oluşturuldu ({kayit.MisafirAdi}) · izinler: {kayit.Izinler} · " +
            $"bitiş: {kayit.Bitis:dd.MM.yyyy HH:mm} · " +
            (kayit.TekKullanim ? "tek kullanımlık" : "birden çok kez kullanılabilir"),
            ct: Ct);

        return Ok(Cevir(kayit));
    }

    /// <summary>Bilgisayara ait aktif/geçmiş misafir bağlantılarını listele.</summary>
    [HttpGet]
    public async Task<IActionResult> Liste([FromQuery] string? agentId = null)
    {
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);

        // Left join: links whose agent row is gone still appear, with a null FacilityId. Under a
        // scope restriction those rows are then filtered out by the null check below.
        var sorgu =
            from m in _db.MisafirBaglantilari.AsNoTracking()
            join ajan in _db.Agents.AsNoTracking() on m.AgentId equals ajan.AgentId into ajanlar
            from a in ajanlar.DefaultIfEmpty()
            select new { m, FacilityId = (int?)a.FacilityId };

        if (izinliTesisler is not null)
            sorgu = sorgu.Where(x => x.FacilityId != null && izinliTesisler.Contains(x.FacilityId.Value));
        if (!string.IsNullOrWhiteSpace(agentId))
            sorgu = sorgu.Where(x => x.m.AgentId == agentId);

        // Newest links come first, ordered by descending Id, and at most 500 rows are returned,
        // whether or not an agentId is given.
        var liste = await sorgu.OrderByDescending(x => x.m.Id).Take(500).ToListAsync(Ct);
        return Ok(liste.Select(x => Cevir(x.m)).ToList());
    }

    /// <summary>Aktif bir misafir bağlantısını iptal et.</summary>
    [HttpPost("{id:int}/iptal")]
    [RequirePermission("agents.remote")]
    public async Task<IActionResult> Iptal(int id)
    {
        // The record is read without tracking only to run the scope check and fill the log text;
        // the actual cancellation is done by IptalAsync.
        var kayit = await _db.MisafirBaglantilari.AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == id, Ct);
        if (kayit is null) return NotFound(new ApiResponse<string>("Bağlantı bulunamadı."));

        var ajan = await _db.Agents.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AgentId == kayit.AgentId, Ct);
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);
        // When the agent no longer exists, ajan is null and the left operand is false, so a scoped
        // caller gets 403. The null-forgiving access runs only after HasValue was true.
        if (izinliTesisler is not null &&
            (!(ajan?.FacilityId.HasValue ?? false) || !izinliTesisler.Contains(ajan!.FacilityId!.Value)))
            return StatusCode(StatusCodes.Status403Forbidden,
                new ApiResponse<string>("Bu bilgisayar erişim kapsamınızda değil."));

        var oldu = await _misafir.IptalAsync(id, User.Identity?.Name ?? "", Ct);
        // The log entry is written only when the service reports that it really cancelled the
        // link. The response still returns that boolean either way.
        if (oldu)
            await _log.YazAsync("misafir.iptal", "Misafir Bağlantısı", kayit.AgentId, kayit.MakineAdi,
                $"Misafir bağlantısı iptal edildi ({kayit.MisafirAdi})", ct: Ct);
        return Ok(new ApiResponse<bool>(oldu));
    }

    /// <summary>Misafir token'ı doğrula — bilgi amaçlı (oturum açmaz).</summary>
    [AllowAnonymous]
    [HttpGet("dogrula/{token}")]
    public async Task<IActionResult> Dogrula(string token)
    {
        // Anonymous and read-only: an invalid token still gets 200, with Gecerli=false and the
        // service's message, so the guest page can show why.
        var (kayit, hata) = await _misafir.DogrulaAsync(token, Ct);
        if (kayit is null)
            return Ok(new MisafirDurumu { Gecerli = false, Mesaj = hata });

        return Ok(Durum(kayit));
    }

    /// <summary>
    /// Misafir oturumunu aç. Token geçerliyse <c>Cookies</c> şemasıyla
    /// kimliklendirilmiş bir oturum açılır ve kullanım kaydedilir.
    /// Token geçersizse oturum açılmaz; hata mesajı döner.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("giris/{token}")]
    public async Task<IActionResult> Giris(string token)
    {
        var (kayit, hata) = await _misafir.DogrulaAsync(token, Ct);
        if (kayit is null)
            return BadRequest(new ApiResponse<string>(hata));

        // Maps the link's stored permission string to the permission list that becomes the
        // comma-joined "permissions" claim.
        var yetkiler = MisafirServisi.Yetkiler(kayit.Izinler);

        // The Name claim comes from MisafirServisi.KullaniciAdi(kayit.Id); Oturum and Kapat
        // recover the link id from it with KayitNo, so the two must stay in step.
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, MisafirServisi.KullaniciAdi(kayit.Id)),
            new(ClaimTypes.GivenName, string.IsNullOrWhiteSpace(kayit.MisafirAdi) ? "Misafir" : kayit.MisafirAdi),
            new("permissions", string.Join(",", yetkiler)),
            new("misafir", "1"),
            new("misafir_ajan", kayit.AgentId),
            new("misafir_izin", kayit.Izinler),
            new("giris", DateTimeOffset.UtcNow.ToString("O"))
        };

        var kimlik = new ClaimsIdentity(claims, "Cookies");
        // The stored Bitis is read as a wall-clock time at a +03:00 offset. For example, a Bitis
        // of 15:00 makes the cookie expire at 12:00 UTC.
        await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(kimlik),
            new AuthenticationProperties
            {
                IsPersistent = true,
                                ExpiresUtc = new DateTimeOffset(kayit.Bitis, TimeSpan.FromHours(3))
            });

        // Usage is recorded only after the cookie has been issued, so a token that fails
        // validation never counts as used.
        await _misafir.KullanimiYazAsync(kayit.Id, Ip, Ct);
        await _log.YazAsync("misafir.giris", "Misafir Bağlantısı", kayit.AgentId, kayit.MakineAdi,
            "Misafir bağlandı (" + kayit.MisafirAdi + ") · izinler: " + kayit.Izinler, ct: Ct,
            kullanici: MisafirServisi.KullaniciAdi(kayit.Id), ip: Ip);

        return Ok(Durum(kayit));
    }

    /// <summary>
    /// Aktif misafir oturum durumu. Misafir oturumu yoksa <c>Gecerli=false</c>.
    /// Bağlantı artık geçerli değilse durum geçersiz döner ve oturum kapatılır.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("oturum")]
    public async Task<IActionResult> Oturum()
    {
        // Anonymous so that a caller without a cookie gets Gecerli=false instead of a 401. Any
        // signed-in name that KayitNo cannot turn into a link id is treated as "no guest session".
        var kullanici = User.Identity?.IsAuthenticated == true ? User.Identity.Name : null;
        if (MisafirServisi.KayitNo(kullanici) is not int id)
            return Ok(new MisafirDurumu { Gecerli = false, Mesaj = "Misafir oturumu yok." });

        var kayit = await _misafir.GecerliKayitAsync(id, Ct);
        if (kayit is null)
        {
            // When the link has expired or been cancelled, the cookie is removed here, so the next
            // request is no longer authenticated as the guest.
            await HttpContext.SignOutAsync("Cookies");
            return Ok(new MisafirDurumu { Gecerli = false, Mesaj = "Misafir bağlantınız sona ermiş." });
        }

        return Ok(Durum(kayit));
    }

    /// <summary>Misafir oturumunu elle kapat (misafir tarafından çağrılır).</summary>
    [HttpPost("kapat")]
    public async Task<IActionResult> Kapat([FromQuery] string? sebep = null)
    {
        // This endpoint is not anonymous, so the class-level Authorize and agents.view requirement
        // apply to the caller.
        var kullanici = User.Identity?.IsAuthenticated == true ? User.Identity.Name : null;
        if (MisafirServisi.KayitNo(kullanici) is not int id)
            return Ok(new ApiResponse<bool>(false));

        // The record is read before KapatAsync so the log can still show the guest name and use
        // mode after closing.
        var kayit = await _db.MisafirBaglantilari.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, Ct);
        // Only "tarayici" and "sure" are kept; null or any other value becomes "kullanici". For
        // example, sebep=xyz is stored as "kullanici".
        var temiz = sebep is "tarayici" or "sure" ? sebep! : "kullanici";
        var kapandi = await _misafir.KapatAsync(id, temiz, Ct);
        // The cookie is cleared even when KapatAsync returns false, so the caller always ends up
        // signed out.
        await HttpContext.SignOutAsync("Cookies");
        if (kapandi && kayit is not null)
            await _log.YazAsync("misafir.kapat", "Misafir Bağlantısı", kayit.AgentId, kayit.MakineAdi,
                "Misafir oturumu kapandı (" + kayit.MisafirAdi + ") · " +
                (temiz == "tarayici" ? "tarayıcı kapandı" : temiz == "sure" ? "süre doldu" : "misafir kapattı") +
                " · " + (kayit.TekKullanim ? "bağlantı geçersiz" : "bağlantı yeniden kullanılabilir"),
                ct: Ct, kullanici: MisafirServisi.KullaniciAdi(id), ip: Ip);

        return Ok(new ApiResponse<bool>(kapandi));
    }

    /// <summary>
    /// Always sets Gecerli=true, so it is only called with a record that validation or
    /// GecerliKayitAsync has already returned.
    /// </summary>
    private static MisafirDurumu Durum(MisafirBaglantiEntity k) =>
        new()
        {
            Gecerli = true,
            AgentId = k.AgentId,
            MakineAdi = k.MakineAdi,
            MisafirAdi = k.MisafirAdi,
            Izinler = k.Izinler,
            Bitis = k.Bitis,
            TekKullanim = k.TekKullanim
        };

    /// <summary>
    /// Request body for Olustur. Omitted JSON fields keep these defaults: an empty permission list,
    /// 120 minutes, and single use.
    /// </summary>
    public sealed class OlusturIstek
    {
        public string AgentId { get; set; } = "";
        public string MisafirAdi { get; set; } = "";
        public List<string> Izinler { get; set; } = new();
        public int SureDakika { get; set; } = 120;
        public bool TekKullanim { get; set; } = true;
    }
}
