/*
 * Lists and ends live remote-screen and file-manager connections for an authenticated operator.
 * Liste gathers viewers from the session manager and file accesses from the hub into one list,
 * keeps only agents in the caller's scope, resolves display names and guest records from the
 * database, and returns them newest first. Kes finds the target connection the same way, can place
 * a timed reconnect block, asks the hub to close it with a message, revokes the guest link when
 * the user is a guest, and writes an audit entry.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Kim hangi makineye bağlı — ve bunu kesebilme. Kesme, o bağlantının ucundaki Hub'a
/// bağlantıyı gerçekten kapatmasını söyleyerek yapılır.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public sealed class AktifBaglantiController : ControllerBase
{
    /// <summary>
    /// Injected services; the controller keeps no state of its own between requests.
    /// </summary>
    private readonly AgentSessionManager _oturumlar;
    private readonly IAgentRepository _repo;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;
    private readonly MisafirServisi _misafir;
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;

    public AktifBaglantiController(AgentSessionManager oturumlar, IAgentRepository repo, IHubContext<MeshBridgeHub> hub,
        KapsamServisi kapsam, IslemLogServisi islemLog, MisafirServisi misafir, IDbContextFactory<MerkezKontrolDbContext> dbFactory)
    {
        _oturumlar = oturumlar;
        _repo = repo;
        _hub = hub;
        _kapsam = kapsam;
        _islemLog = islemLog;
        _misafir = misafir;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Şu an açık olan bütün uzak ekran ve dosya yöneticisi bağlantıları, kullanıcının
    /// kapsamındaki bilgisayarlarla sınırlı.
    /// </summary>
    [HttpGet]
    [RequirePermission("sessions.view")]
    public async Task<IActionResult> Liste(CancellationToken ct)
    {
        // Viewer rows have no separate last-activity time, so the request time fills their Son
        // column; file rows carry their own first and last times.
        var simdi = DateTimeOffset.UtcNow;
        var ham = new List<(string AgentId, string BaglantiId, string Tur, string Kullanici, string GorunenAd,
            string Ip, DateTimeOffset Baslangic, DateTimeOffset Son)>();

        foreach (var (agentId, v) in _oturumlar.TumIzleyiciler())
        {
            // The viewer's stored user and IP are preferred, and the hub's per-connection lookup
            // is used only when they are empty.
            var kullanici = v.Kullanici.Length > 0 ? v.Kullanici : MeshBridgeHub.BaglantiKullanici(v.ConnectionId);
            var ip = v.Ip.Length > 0 ? v.Ip : MeshBridgeHub.BaglantiIp(v.ConnectionId);
            ham.Add((agentId, v.ConnectionId, "Uzak ekran", kullanici, v.GorunenAd, ip, v.JoinedAt, simdi));
        }

        foreach (var d in MeshBridgeHub.AktifDosyaErisimleri())
            ham.Add((d.AgentId, d.BaglantiId, "Dosya yöneticisi", d.Kullanici, "", d.Ip, d.Ilk, d.Son));

        // Scope filtering runs before any database lookup, so names are only fetched for
        // connections the caller is allowed to see.
        ham = await _kapsam.SuzAsync(User.Identity?.Name, ham, h => h.AgentId, ct);

        // Guest identities are left out here because they are resolved through their guest record,
        // not the user table.
        var kullanicilar = ham.Select(h => h.Kullanici).Where(k => !MisafirServisi.MisafirMi(k)).Distinct().ToList();
        // Misafirin adı ve oluşturanı: misafir tek başına değil, adı ve kimin oluşturduğu
        // yanında görünmeli.
        var misafirIdler = ham.Select(h => MisafirServisi.KayitNo(h.Kullanici)).OfType<int>().Distinct().ToList();
        // A short-lived context from the factory is used and disposed when the method returns.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var adlar = await db.AppUsers.AsNoTracking()
            .Where(u => kullanicilar.Contains(u.Username))
            .Select(u => new { u.Username, u.DisplayName })
            .ToListAsync(ct);
        var misafirler = await db.MisafirBaglantilari.AsNoTracking()
            .Where(m => misafirIdler.Contains(m.Id))
            .Select(m => new { m.Id, m.MisafirAdi, m.Olusturan })
            .ToListAsync(ct);

        var ben = User.Identity?.Name ?? "";
        var sonuc = ham.Select(h =>
        {
            var misafir = MisafirServisi.MisafirMi(h.Kullanici);
            var ad = h.GorunenAd;
            if (misafir)
            {
                // A guest with a record is shown as its guest name with its creator; one whose
                // record is gone is shown as plain "Misafir".
                var kayit = misafirler.FirstOrDefault(x => x.Id == MisafirServisi.KayitNo(h.Kullanici));
                ad = kayit is null ? "Misafir" : $"{kayit.MisafirAdi} (misafir, oluşturan: {kayit.Olusturan})";
            }
            else if (string.IsNullOrWhiteSpace(ad))
                ad = adlar.FirstOrDefault(a => string.Equals(a.Username, h.Kullanici, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? "";

            // The machine name falls back to the agent id when no session exists; Kendisi marks
            // rows whose user is the caller, compared case-insensitively.
            return new BaglantiDto(
                h.AgentId,
                _oturumlar.Get(h.AgentId)?.MachineName ?? h.AgentId,
                h.BaglantiId, h.Tur, h.Kullanici, ad, misafir, h.Ip,
                Saat.Yerel(h.Baslangic), Saat.Yerel(h.Son),
                string.Equals(h.Kullanici, ben, StringComparison.OrdinalIgnoreCase));
        })
        .OrderByDescending(b => b.Baslangic)
        .ToList();

        return Ok(sonuc);
    }

    /// <summary>
    /// <paramref name="Sebep"/> kesilen kişiye de gösterilir ve denetim kaydına da yazılır.
    /// Boş geçmek serbest.
    /// </summary>
    public sealed record KesIstek(string AgentId, string BaglantiId, int EngelDakika, string? Sebep);

    public sealed record BaglantiDto(string AgentId, string MakineAdi, string BaglantiId, string Tur, string Kullanici,
        string GorunenAd, bool Misafir, string Ip, DateTime Baslangic, DateTime SonEtkinlik, bool Kendisi);

    [HttpPost("kes")]
    [RequirePermission("sessions.drop")]
    public async Task<IActionResult> Kes([FromBody] KesIstek istek, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(istek.AgentId) || string.IsNullOrWhiteSpace(istek.BaglantiId))
            return BadRequest(new { Hata = "Bilgisayar ve bağlantı belirtilmeli." });

        // 0 = engel yok; en çok bir gün (1440 dakika).
        if (istek.EngelDakika is < 0 or > 1440)
            return BadRequest(new { Hata = "Engel süresi 0 ile 1440 dakika arasında olmalı." });

        // Bu bağlantının kimin olduğu: uzak ekran izleyicisi ya da dosya yöneticisi kaydından.
        var ben = User.Identity?.Name ?? "";
        // A viewer counts only when both agent id and connection id match; otherwise izleyici is
        // null for the existence check below.
        var izleyici = _oturumlar.TumIzleyiciler()
            .FirstOrDefault(x => x.AgentId == istek.AgentId && x.Viewer.ConnectionId == istek.BaglantiId).Viewer;
        var dosya = MeshBridgeHub.AktifDosyaErisimleri()
            .FirstOrDefault(d => d.AgentId == istek.AgentId && d.BaglantiId == istek.BaglantiId);
        // Precedence is the viewer's non-empty name, then the file record's name, then the hub
        // lookup by connection id; IP follows the same order.
        var kullanici = izleyici?.Kullanici is { Length: > 0 } k ? k : (dosya?.Kullanici ?? MeshBridgeHub.BaglantiKullanici(istek.BaglantiId));
        var ip = izleyici?.Ip is { Length: > 0 } z ? z : (dosya?.Ip ?? MeshBridgeHub.BaglantiIp(istek.BaglantiId));

        // Returns 404 when the connection is in neither list, before any block, disconnect or log
        // happens.
        if (izleyici is null && dosya is null)
            return NotFound(new { Hata = "Bu bağlantı artık açık değil (kendisi kapanmış olabilir)." });

        // The shown name comes from the given-name claim, falling back to the login name.
        var admin = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname")?.Value ?? ben;
        var mesaj = $"Bu bilgisayara bağlantınız {admin} tarafından kesildi."
                    + (string.IsNullOrWhiteSpace(istek.Sebep) ? "" : " Sebep: " + istek.Sebep.Trim());

        if (istek.EngelDakika > 0)
        {
            // The block is keyed by user and agent, so for example EngelDakika 30 stops this user
            // reconnecting to this machine for 30 minutes.
            BaglantiKesmeEngeli.Engelle(kullanici, istek.AgentId,
                TimeSpan.FromMinutes(istek.EngelDakika), admin);
        }

        // The disconnect message is built first so the person being cut off sees who did it and
        // any reason.
        await MeshBridgeHub.BaglantiyiKesAsync(_hub, _oturumlar, _repo, _kapsam, istek.AgentId, istek.BaglantiId, mesaj);

        // Misafir kesiliyorsa bağlantı adresi de iptal edilir; yoksa aynı adresle geri
        // dönebilirdi.
        var misafirIptal = false;
        // KayitNo yields a record number only for guest identities; IptalAsync's result is kept so
        // the log and reply can say whether the link was revoked.
        var misafirKayit = MisafirServisi.KayitNo(kullanici);
        if (misafirKayit is { } kayitNo)
            misafirIptal = await _misafir.IptalAsync(kayitNo, ben, ct);

        var makine = _oturumlar.Get(istek.AgentId)?.MachineName ?? istek.AgentId;
        // The audit text records the user, IP, connection type, block length, guest revocation and
        // trimmed reason, plus the caller's client address.
        await _islemLog.YazAsync("baglanti.kes", "Oturum", istek.AgentId, null,
            $"Kesilen: {kullanici} (IP {ip}), tür: {(izleyici is not null ? "uzak ekran" : "dosya yöneticisi")}"
            + (istek.EngelDakika > 0 ? $", {istek.EngelDakika} dk yeniden bağlanma engeli" : "")
            + (misafirIptal ? ", misafir bağlantısı iptal edildi" : "")
            + (string.IsNullOrWhiteSpace(istek.Sebep) ? "" : ", sebep: " + istek.Sebep.Trim()),
            null, null, "ok", null, IstemciAdresi.Coz(HttpContext), ct);

        // The reply repeats the machine and user, adding the block length and guest revocation
        // only when they apply.
        return Ok(new { Mesaj = $"{makine} bilgisayarındaki {kullanici} bağlantısı kesildi."
            + (istek.EngelDakika > 0 ? $" {istek.EngelDakika} dakika yeniden bağlanamaz." : "")
            + (misafirIptal ? " Misafir bağlantı adresi de iptal edildi." : "") });
    }
}
