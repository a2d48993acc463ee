/*
 * Serves the screen-recording archive: listing recordings, returning a recording's frame list and
 * single JPEG frames, deleting a recording, and reporting whether an agent may be recorded. Every
 * per-recording action loads the row by id first, then checks it against the caller's facility
 * scope from KapsamServisi, and only then touches the recording folder through OturumKaydiServisi.
 * A null scope means no facility restriction. An empty scope matches nothing, because the Contains
 * check never succeeds. Viewing and deleting are also written to the operation log through
 * IslemLogServisi.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers
{
    /// <summary>
    /// Ekran kaydı arşivi API'si. Arşivi görmek için <c>sessions.record.view</c>; izin sorgusu
    /// için <c>sessions.record</c> ya da <c>sessions.record.view</c> gerekir.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    [RequirePermission("sessions.record.view")]
    public sealed class OturumKaydiController : ControllerBase
    {
        private readonly MerkezKontrolDbContext _db;
        private readonly KapsamServisi _kapsam;
        private readonly IslemLogServisi _islemLog;
        private readonly OturumKaydiServisi _kayitServisi;
        private readonly ILogger<OturumKaydiController> _log;

        public OturumKaydiController(MerkezKontrolDbContext db, KapsamServisi kapsam,
            IslemLogServisi islemLog, OturumKaydiServisi kayitServisi, ILogger<OturumKaydiController> log)
        {
            _db = db; _kapsam = kapsam; _islemLog = islemLog; _kayitServisi = kayitServisi; _log = log;
        }

        /// <summary>
        /// Falls back to an empty string when the identity has no name, so the scope lookup and log
        /// lines always receive a non-null user.
        /// </summary>
        private string Kullanici => User.Identity?.Name ?? "";

        /// <summary>
        /// Liste: son <paramref name="gun"/> gündeki kayıtlar (varsayılan 30, en çok 366), yeniden eskiye,
        /// en çok 1000 adet. Tesis kapsamı olan kullanıcı yalnız izinli tesislerin kayıtlarını görür.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Listele([FromQuery] int gun = 30, [FromQuery] string? ara = null)
        {
            // The day window is clamped to 1..366, so gun=0 gives a 1-day window and gun=1000
            // gives 366 days.
            var sinir = System.DateTimeOffset.UtcNow.AddDays(-Math.Clamp(gun, 1, 366));
            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
            var sorgu = _db.OturumKayitlari.AsNoTracking().Where(k => k.StartedAt >= sinir);
            if (izinli is not null)
                sorgu = sorgu.Where(k => k.FacilityId != null && izinli.Contains(k.FacilityId!.Value));
            if (!string.IsNullOrWhiteSpace(ara))
            {
                // The term is trimmed and lowercased once, and each column is lowercased in the
                // query, so "PC01 " matches "pc01" in the machine name, the starter or the remote
                // user.
                var a = ara.Trim().ToLower();
                sorgu = sorgu.Where(k => k.MachineName.ToLower().Contains(a)
                    || k.StartedBy.ToLower().Contains(a) || k.RemoteUser.ToLower().Contains(a));
            }
            // Sorting comes before Take, so the cap of 1000 keeps the newest recordings in the
            // window.
            var liste = await sorgu.OrderByDescending(k => k.StartedAt).Take(1000)
                .ToListAsync(HttpContext.RequestAborted);
            // All facility names are loaded into one dictionary, so each row's name is a lookup,
            // and an unknown id falls back to an empty string.
            var tesisAdlari = await _db.Facilities.AsNoTracking()
                .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
            var ogeler = liste.Select(k => new
            {
                k.Id, k.AgentId, k.MachineName, k.StartedBy, k.RemoteUser, k.StartedAt, k.EndedAt,
                k.FrameCount,
                k.Note,
                Klasor = k.Folder,
                TesisAdi = k.FacilityId is { } t ? tesisAdlari.GetValueOrDefault(t, "") : "",
                Boyut = OturumKaydiServisi.Boyut(k.SizeBytes),
                Dakika = k.EndedAt is { } bit ? (int?)(bit - k.StartedAt).TotalMinutes : null,
                Devam = k.EndedAt == null && _kayitServisi.KayitSuruyorMu(k.AgentId),
            }).ToList();
            return Ok(ogeler);
        }

        /// <summary>Bir kaydın kare listesi ve bilgileri. İzleme işlem günlüğüne yazılır.</summary>
        [HttpGet("{id:int}/kareler")]
        public async Task<IActionResult> Kareler(int id)
        {
            var kayit = await _db.OturumKayitlari.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id,
                HttpContext.RequestAborted);
            if (kayit is null) return NotFound();
            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
            // A restricted caller is refused when the recording has no facility or its facility is
            // outside the allowed set.
            if (izinli is not null && !(kayit.FacilityId is { } t && izinli.Contains(t)))
                return StatusCode(403, new { hata = "Bu kayıt erişim kapsamınızda değil." });
            // The folder is prepared through the service before frames are enumerated, so Kareler
            // reads whatever that step leaves in place.
            await _kayitServisi.KlasorHazirlaAsync(kayit.Folder, HttpContext.RequestAborted);
            var kareler = OturumKaydiServisi.Kareler(kayit.Folder);
            // The audit entry records the frame count and the local start time in dd.MM.yyyy HH:mm
            // form.
            await _islemLog.YazAsync("oturum.kayit.izle", "Oturum", kayit.AgentId, kayit.MachineName,
                $"#{kayit.Id} ({kareler.Count} kare, {kayit.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm})",
                ct: HttpContext.RequestAborted);
            _log.LogWarning("[KAYIT] Ekran kaydı izlendi: #{Id} {Makine} — {Kullanici}",
                kayit.Id, kayit.MachineName, Kullanici);
            return Ok(new
            {
                kayit.Id, kayit.MachineName, kayit.StartedBy, kayit.RemoteUser,
                kayit.StartedAt, kayit.EndedAt, kayit.Note, Kareler = kareler,
            });
        }

        /// <summary>Bir kare (JPEG). Dosya yolu kayıt klasöründen çözülür; bulunamazsa 404 döner.</summary>
        [HttpGet("{id:int}/kare/{dosya}")]
        public async Task<IActionResult> Kare(int id, string dosya)
        {
            var kayit = await _db.OturumKayitlari.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id,
                HttpContext.RequestAborted);
            if (kayit is null) return NotFound();
            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
            if (izinli is not null && !(kayit.FacilityId is { } t && izinli.Contains(t)))
                return StatusCode(403);
            await _kayitServisi.KlasorHazirlaAsync(kayit.Folder, HttpContext.RequestAborted);
            // The requested file name is resolved against the recording folder by the service, and
            // a null result becomes 404.
            var yol = OturumKaydiServisi.KareYolu(kayit.Folder, dosya);
            if (yol is null) return NotFound();
            return PhysicalFile(yol, "image/jpeg");
        }

        /// <summary>Kaydı sil (klasör + DB satırı). Silme işlem günlüğüne yazılır.</summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Sil(int id)
        {
            // Loaded with tracking, unlike the read endpoints, because Remove below needs a
            // tracked entity.
            var kayit = await _db.OturumKayitlari.FirstOrDefaultAsync(k => k.Id == id,
                HttpContext.RequestAborted);
            if (kayit is null) return NotFound();
            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
            if (izinli is not null && !(kayit.FacilityId is { } t && izinli.Contains(t)))
                return StatusCode(403, new { hata = "Bu kayıt erişim kapsamınızda değil." });
            // The folder is deleted before the row, so if that call throws, the database row stays
            // and the delete can be retried.
            await _kayitServisi.HerYerdenSilAsync(kayit.Folder, HttpContext.RequestAborted);
            _db.OturumKayitlari.Remove(kayit);
            await _db.SaveChangesAsync(HttpContext.RequestAborted);
            // The id and frame count are still read from the removed entity after SaveChanges, for
            // the log message.
            await _islemLog.YazAsync("oturum.kayit.sil", "Oturum", kayit.AgentId, kayit.MachineName,
                $"#{kayit.Id} silindi ({kayit.FrameCount} kare)", ct: HttpContext.RequestAborted);
            return Ok();
        }

        /// <summary>
        /// Ajan için kayıt izninin durumunu ve sebebini, ayrıca kaydın sürüp sürmediğini döner.
        /// </summary>
        [HttpGet("izin/{agentId}")]
        [RequirePermission("sessions.record", "sessions.record.view")]
        public async Task<IActionResult> Izin(string agentId)
        {
            var (saglar, sebep) = await _kayitServisi.IzinVarMiAsync(agentId, HttpContext.RequestAborted);
            // Combines the service's allow flag and reason with the live recording state, for the
            // agent id taken as given.
            return Ok(new { saglar, sebep, kayitSuruyor = _kayitServisi.KayitSuruyorMu(agentId) });
        }
    }
}
