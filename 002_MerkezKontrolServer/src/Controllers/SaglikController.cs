/*
 * Exposes a health endpoint for monitoring tools and a full health summary for the panel, both
 * built from SunucuSaglikServisi.OzetAsync. The anonymous Durum call returns only status and
 * version, or 503 when the database is unreachable. The full summary is given only to a signed-in
 * caller or to a request carrying the configured Health:Key. Before returning it,
 * KapsamaIndirAsync narrows the agent count to the facilities a signed-in user may see.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers
{
    [ApiController, Route("health"), Authorize]
    public sealed class SaglikController : ControllerBase
    {
        private readonly SunucuSaglikServisi _saglik;
        private readonly IConfiguration _config;
        private readonly KapsamServisi _kapsam;
        private readonly MerkezKontrolDbContext _db;

        public SaglikController(SunucuSaglikServisi saglik, IConfiguration config, KapsamServisi kapsam,
            MerkezKontrolDbContext db)
        {
            _saglik = saglik;
            _config = config;
            _kapsam = kapsam;
            _db = db;
        }

        /// <summary>
        /// Otomasyon (izleme) için sağlık kapısı. Varsayılan yanıt yalnız durum ve sürümdür;
        /// veritabanına ulaşılamazsa 503 döner. "detay" istenirse tam özet verilir: bunun için
        /// panel oturumu ya da Health:Key anahtarı gerekir.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<IActionResult> Durum([FromQuery] string? detay = null)
        {
            // Accepts "1", "true" or "evet", with the last two matched case-insensitively, so
            // "TRUE" enables detail while "yes" or an empty value does not.
            var ayrinti = detay is "1" or "true" or "evet"
                          || (detay?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false)
                          || (detay?.Equals("evet", StringComparison.OrdinalIgnoreCase) ?? false);
            var ozet = await _saglik.OzetAsync(HttpContext.RequestAborted);
            // Without detail the summary is still computed, but only the database flag decides
            // between 200 and 503.
            if (!ayrinti)
                return ozet.VeritabaniTamam
                    ? Ok(new { ozet.Durum, ozet.Surum })
                    : StatusCode(503, new { Durum = "kritik", ozet.Surum, Sorunlar = "veritabani" });

            // Ayrıntılı görünüm yalnız panel oturumu ya da Health:Key anahtarlı çağrıda verilir.
            if (!AyrintiVerilebilirMi())
                return StatusCode(403, new { hata = "Ayrıntı için panel oturumu ya da izleme anahtarı gerekir." });

            // For a key-only anonymous call, KapsamaIndirAsync returns the summary unscoped,
            // because there is no authenticated user.
            return Ok(await KapsamaIndirAsync(ozet));
        }

        /// <summary>Panel için tam sağlık özeti.</summary>
        [Authorize]
        [RequirePermission("settings.view", "dashboard.view")]
        [HttpGet("ozet")]
        public async Task<IActionResult> Ozet()
        {
            var ozet = await _saglik.OzetAsync(HttpContext.RequestAborted);
            return Ok(await KapsamaIndirAsync(ozet)); // ajan sayımı izinli tesislere daraltılır
        }

        /// <summary>
        /// Özetteki ajan sayısını oturum açan kullanıcının görünürlüğüne indirir.
        /// Panel oturumu yoksa (anonim Durum ayrıntı çağrısı) özet olduğu gibi döner.
        /// </summary>
        private async Task<SunucuSaglikServisi.SaglikOzeti> KapsamaIndirAsync(SunucuSaglikServisi.SaglikOzeti ozet)
        {
            // An anonymous caller has no scope to apply, so the full agent count is kept.
            if (User.Identity?.IsAuthenticated != true) return ozet;
            var izinli = await _kapsam.IzinliTesislerAsync(User.Identity.Name!, HttpContext.RequestAborted);
            if (izinli is null) return ozet;
            // An empty allowed set short-circuits to 0 without querying. Otherwise only agents
            // with a non-null facility in the set are counted.
            var sayim = izinli.Count == 0
                ? 0
                : await _db.Agents.CountAsync(a => a.FacilityId != null && izinli.Contains(a.FacilityId!.Value),
                    HttpContext.RequestAborted);
            // The narrowed count overwrites AjanSayisi on the summary object before it is
            // returned.
            ozet.AjanSayisi = sayim;
            return ozet;
        }

        private bool AyrintiVerilebilirMi()
        {
            // Any authenticated panel session is enough, without further permission checks here.
            if (User.Identity?.IsAuthenticated ?? false) return true;
            var anahtar = _config["Health:Key"];
            // With no key configured, anonymous detail is always refused.
            if (string.IsNullOrWhiteSpace(anahtar)) return false;
            var gelen = Request.Headers["X-Health-Key"].ToString();
            // The header takes precedence; the "anahtar" query value is read only when the header
            // is empty.
            if (string.IsNullOrEmpty(gelen)) gelen = Request.Query["anahtar"].ToString();
            // FixedTimeEquals compares the UTF-8 bytes without stopping at the first differing
            // byte, and returns false when the lengths differ.
            return !string.IsNullOrEmpty(gelen)
                   && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                       System.Text.Encoding.UTF8.GetBytes(gelen),
                       System.Text.Encoding.UTF8.GetBytes(anahtar));
        }
    }
}
