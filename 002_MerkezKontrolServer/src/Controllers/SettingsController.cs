/*
 * Serves the AppSettings key/value table over HTTP, along with maintenance actions that each call
 * an injected service and reshape its result. Reads go through GizliAyarMi, so keys classed as
 * secret come back as MaskeDegeri, or as an empty string when unset. On writes, that mask means
 * "leave unchanged", and other secret values are encrypted through SecretProtector.Current before
 * they are stored. Put and SaveAll follow the same rule and then notify dependents:
 * Parola-prefixed keys clear ParolaPolitikaServisi's cached policy, and in SaveAll DhcpMonitor
 * keys reload the DHCP monitor. The agent icon endpoints manage agent-icon files in the Data
 * folder under the application base directory and send RefreshIcon to the "agents" SignalR group.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Application settings management.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("settings.view")]
public sealed class SettingsController : ControllerBase
{
    /// <summary>
    /// Holds the AppSettings rows and the tables counted or listed by the dashboard, recipient and
    /// DHCP alert endpoints.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    /// <summary>
    /// Used only to send RefreshIcon to the "agents" group after an icon upload, an icon reset, or
    /// a save that includes OrganizationName.
    /// </summary>
    private readonly IHubContext<MeshBridgeHub> _hub;
    /// <summary>
    /// Read only by GetServerInfo, which uses it for the online agent count.
    /// </summary>
    private readonly AgentSessionManager _sessions;
    /// <summary>
    /// Backs both the SMTP connection test and the test e-mail endpoint.
    /// </summary>
    private readonly EmailService _emailService;
    /// <summary>
    /// Reloaded by SaveAll whenever any saved key starts with DhcpMonitor.
    /// </summary>
    private readonly RogueDhcpMonitorService _dhcpMonitor;

    // Parcalardan herhangi biri anahtar adinda geciyorsa gizli sayilir.
    private static readonly string[] GizliAnahtarParcalari = { "password", "sifre", "secret", "token", "apikey", "parola" };

    // "parola"/"token" parcasi var ama gizli degiller: politika sayilari ve garanti belirteç adresi.
    private static readonly System.Collections.Generic.HashSet<string> GizliOlmayanlar = new(StringComparer.OrdinalIgnoreCase)
    {
        "ParolaEnAzUzunluk", "ParolaKarmasiklik", "ParolaGecmisSayisi", "ParolaGecerlilikGun", "GarantiDellTokenAdresi"
    };

    // Ayar tablosunda tutulsa da asla ayar olmayanlar: sunucunun kendi kaydidir.
    // PUT endpoint'i bunlari kapsam disi birakir.
    private static readonly System.Collections.Generic.HashSet<string> AyarDegil = new(StringComparer.OrdinalIgnoreCase)
    {
        "DemoBaslangic", "DemoSonGorulen"
    };

    /// <summary>
    /// Serves as both the lookup order in FindIconFile and the allow-list for uploads, so the first
    /// existing file in this order is the one served.
    /// </summary>
    private static readonly string[] _iconExtensions = { ".ico", ".png", ".svg" };

    /// <summary>
    /// Maps a lower-cased extension to the Content-Type used when serving the icon. GetAgentIcon
    /// falls back to application/octet-stream for an extension that is not listed here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> _iconMimeTypes = new()
    {
        [".ico"] = "image/x-icon",
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml"
    };

    /// <summary>
    /// Returned in place of a stored secret, and recognised on write as "keep the current value". A
    /// secret value that is literally eight asterisks is therefore never written.
    /// </summary>
    internal const string MaskeDegeri = "********";

    /// <summary>
    /// A key is secret when it contains any of the fragments (case-insensitive) and is not in the
    /// exemption set. For example, smtp_password matches "password" and is masked, while
    /// ParolaEnAzUzunluk contains "parola" but is exempt and comes back in clear.
    /// </summary>
    internal static bool GizliAyarMi(string key)
            => !GizliOlmayanlar.Contains(key)
            && GizliAnahtarParcalari.Any(p => key.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only these five dependencies are held for the controller's lifetime; every other service is
    /// injected per action with FromServices.
    /// </summary>
    public SettingsController(MerkezKontrolDbContext db, IHubContext<MeshBridgeHub> hub, AgentSessionManager sessions, EmailService emailService, RogueDhcpMonitorService dhcpMonitor)
    {
        _db = db;
        _hub = hub;
        _sessions = sessions;
        _emailService = emailService;
        _dhcpMonitor = dhcpMonitor;
    }

    /// <summary>
    /// Loads the whole table, drops the server's own records listed in AyarDegil, and builds a
    /// key-to-value map. In that map each secret becomes the mask when set or an empty string when
    /// empty, so the UI can see whether a secret is filled in without ever receiving it.
    /// </summary>
    [HttpGet]
    [RequirePermission("settings.view", "deploy.view", "discovery.view")]
    public async Task<IActionResult> GetAll()
    {
        var ayarlar = await _db.AppSettings.ToListAsync();
        // Gizli ayarlarin (smtp_password vb.) duz metni bir daha asla bu uca sizmaz;
        // UI girili mi diye maskeli bakar, oldugu gibi gonderirse PUT yoksayar.
        var sonuc = ayarlar
            .Where(s => !AyarDegil.Contains(s.Key))
            .ToDictionary(s => s.Key, s => GizliAyarMi(s.Key) ? (string.IsNullOrEmpty(s.Value) ? "" : MaskeDegeri) : s.Value);
        return Ok(sonuc);
    }

    /// <summary>
    /// Reads a single key with the same masking as GetAll. No AyarDegil filter is applied here.
    /// </summary>
    [HttpGet("{key}")]
    [RequirePermission("settings.view", "agents.view", "network.view", "software.view")]
    public async Task<IActionResult> Get(string key)
    {
        // FindAsync looks the row up by its key, and a missing row gives 404 rather than an empty
        // value.
        var ayar = await _db.AppSettings.FindAsync(key);
        if (ayar is null) return NotFound();
        return Ok(GizliAyarMi(key) ? (string.IsNullOrEmpty(ayar.Value) ? "" : MaskeDegeri) : ayar.Value);
    }

    /// <summary>
    /// Giris yapmamis kullanicilar icin acik ayar okuma; yalnizca listedeki ayarlar doner.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("public/{key}")]
    public async Task<IActionResult> GetPublic(string key)
    {
        // Only these keys can be read without signing in. Any other key returns 404 whether or not
        // a row exists, so the response does not reveal which other settings are stored.
        var yayinlanabilir = new System.Collections.Generic.HashSet<string>
        {
            "OrganizationName", "KunyeEnabled", "AutoShutdownEnabled", "TalepSistemiAcik", "UzakBaglantiIzlemeIleBasla"
        };
        if (!yayinlanabilir.Contains(key))
            return NotFound();

        // An allowed key with no stored row answers 200 with an empty string, not 404.
        var ayar = await _db.AppSettings.FindAsync(key);
        return Ok(ayar is null ? "" : ayar.Value);
    }

    /// <summary>
    /// Server-owned keys are refused with 400 before anything else. The mask check must come before
    /// encryption; otherwise the mask itself would be encrypted and would overwrite the real
    /// secret.
    /// </summary>
    [HttpPut("{key}")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> Put(string key, [FromBody] string value)
            {
        if (AyarDegil.Contains(key))
            return BadRequest(new { Hata =
                "Bu anahtar bir ayar degil, sunucunun kendi kaydidir ve degistirilemez." });

        // Maske degeri geri gelirse gizli alan degistirilmemistir; mevcut deger korunur.
        if (GizliAyarMi(key) && value == MaskeDegeri)
            return Ok();

        // Gizli anahtarlar kaydedilmeden once sifrelenir.
        if (GizliAyarMi(key))
            value = SecretProtector.Current?.Protect(value) ?? value;

        // Acts as an upsert: an existing row gets the new value and a fresh UTC timestamp, and an
        // unknown key is inserted, so Put can also create new settings.
        var ayar = await _db.AppSettings.FindAsync(key);
        if (ayar is not null)
        { ayar.Value = value; ayar.UpdatedAt = DateTimeOffset.UtcNow; }
        else _db.AppSettings.Add(new AppSettingEntity { Key = key, Value = value, UpdatedAt = DateTimeOffset.UtcNow });

        await _db.SaveChangesAsync();

        // Parola politikasi degisince hafizadaki politika unutulmali.
        if (key.StartsWith("Parola", StringComparison.OrdinalIgnoreCase))
            (HttpContext.RequestServices.GetService<ParolaPolitikaServisi>())?.Unut();
        return Ok();
    }

    /// <summary>Temizlenebilir log tablolarinin boyutlari.</summary>
    [HttpGet("log-retention/sizes")]
    [RequirePermission("settings.view")]
    public async Task<IActionResult> GetLogSizes([FromServices] LogRetentionService temizlik)
    {
        // Passes the request's abort token, so a client disconnect cancels the size query.
        var boyutlar = await temizlik.BoyutlariGetirAsync(HttpContext.RequestAborted);
        return Ok(boyutlar);
    }

    /// <summary>
    /// Log temizligini elle hemen calistirir.
    /// </summary>
    [HttpPost("log-retention/run")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> RunLogRetention([FromServices] LogRetentionService temizlik)
    {
        // Runs the cleanup inside the request and returns only the message, the deleted items and
        // the errors from its result.
        var sonuc = await temizlik.TemizleAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Mesaj, sonuc.Silinenler, sonuc.Hatalar });
    }

    /// <summary>Veritabani yedeginin durumu.</summary>
    [HttpGet("db-backup/status")]
    [RequirePermission("settings.view")]
    public async Task<IActionResult> GetDbBackupStatus([FromServices] VeritabaniYedekService yedek)
    {
        // Passes the request's abort token through to the status lookup.
        var durum = await yedek.DurumGetirAsync(HttpContext.RequestAborted);
        return Ok(durum);
    }

    /// <summary>
    /// Veritabani yedegini elle hemen alir ve islem loguna yazar.
    /// </summary>
    [HttpPost("db-backup/run")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> RunDbBackup([FromServices] VeritabaniYedekService yedek, [FromServices] IslemLogServisi islemLog)
    {
        // A request without an identity name is passed to the backup service as an empty string.
        var kim = User.Identity?.Name ?? "";
        var sonuc = await yedek.YedekleAsync(kim, HttpContext.RequestAborted);
        // Writes the log entry after the backup whether it succeeded or not, recording "ok" or
        // "hata" from Basarili, with the service's message as the text.
        await islemLog.YazAsync(
            "veritabani.yedek", "Sistem", null, null,
            sonuc.Mesaj,
            null, null, sonuc.Basarili ? "ok" : "hata",
            null, null, HttpContext.RequestAborted);
        return Ok(new
        {
            sonuc.Basarili,
            sonuc.Mesaj,
            sonuc.Dosya,
            sonuc.BoyutBayt,
            sonuc.SilinenEskiYedek,
            sonuc.KopyalananDosya,
            sonuc.Uyari,
            sonuc.Sifreli
        });
    }

    /// <summary>
    /// SMS ayarlarini sinamak icin tek bir test mesaji gonderir.
    /// </summary>
    [HttpPost("sms/test")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> SmsTest([FromBody] SmsTestIstek istek, [FromServices] SmsServisi sms)
    {
        // Empty or whitespace-only input is rejected before any number normalisation runs.
        if (string.IsNullOrWhiteSpace(istek.Telefon))
            return BadRequest(new { Hata = "Telefon numarasi gerekli." });

        // Temizle receives a one-element collection, so a count of zero means it rejected this
        // single number.
        var numaralar = SmsServisi.Temizle([istek.Telefon]);
        if (numaralar.Count == 0)
            return BadRequest(new { Hata = "Numara bicimi gecersiz (5xx xxx xx xx bekleniyor)." });

        // Sends to the cleaned numbers with "test" as the category argument. The response is 200
        // either way: Basarili carries the outcome and Mesaj carries the service's error text.
        var (basarili, hata) = await sms.GonderAsync(numaralar,
            "Merkez Kontrol test mesaji. Bu mesaji aldiysaniz SMS ayarlari calisiyor.",
            "test", HttpContext.RequestAborted);
        return Ok(new { Basarili = basarili, Mesaj = hata });
    }

    /// <summary>
    /// Sertifika uyari durumu.
    /// </summary>
    [HttpGet("sertifika")]
    [RequirePermission("settings.view")]
    public IActionResult Sertifika() => Ok(SertifikaUyariServisi.Durum());

    /// <summary>
    /// Talep posta kutusunu elle hemen kontrol eder.
    /// </summary>
    [HttpPost("talep-mail/kontrol")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> TalepPostaKontrol([FromServices] TalepPostaServisi servis)
    {
        // Runs the mailbox check on demand and exposes only success, message and Acilan.
        var sonuc = await servis.KontrolEtAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Basarili, sonuc.Mesaj, sonuc.Acilan });
    }

    /// <summary>Yonetim raporunu hemen gonderir.</summary>
    [HttpPost("yonetim-raporu/gonder")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> YonetimRaporuGonder([FromServices] YonetimRaporuServisi servis)
    {
        // Passes null as the first argument to the report service. Acilan is fixed at 0, which
        // gives the response the same three fields as TalepPostaKontrol.
        var (basarili, mesaj) = await servis.SimdiGonderAsync(null, HttpContext.RequestAborted);
        return Ok(new { Basarili = basarili, Mesaj = mesaj, Acilan = 0 });
    }

    /// <summary>WebDAV baglanti testi.</summary>
    [HttpPost("webdav/test")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> WebDavTest([FromServices] WebDavIstemci webdav, [FromServices] IslemLogServisi islemLog, [FromQuery] string? klasor)
    {
        // klasor is optional and passed through unchanged, so a missing query value reaches the
        // WebDAV client as null.
        var sonuc = await webdav.TestEtAsync(klasor, HttpContext.RequestAborted);
        // A success logs a fixed message, while a failure prefixes the client's message with
        // "WebDAV testi: ". The status is "ok" or "hata".
        await islemLog.YazAsync(
            "webdav.test", "Sistem", null, null,
            sonuc.Basarili ? "WebDAV bağlantı testi başarılı" : "WebDAV testi: " + sonuc.Mesaj,
            null, null, sonuc.Basarili ? "ok" : "hata",
            null, null, HttpContext.RequestAborted);
        return Ok(new { sonuc.Basarili, sonuc.Mesaj });
    }

    /// <summary>Hazirlik kontrol listesi.</summary>
    [HttpGet("hazirlik")]
    [RequirePermission("settings.view")]
    public async Task<IActionResult> Hazirlik([FromServices] HazirlikServisi servis)
    {
        // Returns the readiness service's result object without reshaping it.
        var sonuc = await servis.KontrolEtAsync(HttpContext.RequestAborted);
        return Ok(sonuc);
    }

    /// <summary>
    /// SMTP sunucusuna gecici ulasilamadiginda gidemeyen e-postalari tutan kuyrugun durumu.
    /// </summary>
    [HttpGet("mail-kuyrugu")]
    [RequirePermission("settings.view")]
    public async Task<IActionResult> MailKuyrugu([FromServices] MailKuyrukServisi servis)
    {
        // Returns the queue status exactly as the mail queue service reports it.
        var sonuc = await servis.DurumAsync(HttpContext.RequestAborted);
        return Ok(sonuc);
    }

    /// <summary>
    /// Kuyruktakileri hemen dener ("Simdi dene" dugmesi).
    /// </summary>
    [HttpPost("mail-kuyrugu/dene")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> MailKuyrugunuDene([FromServices] MailKuyrukServisi servis)
    {
        // Triggers an immediate retry and reports how many mails were tried, sent and given up on.
        var sonuc = await servis.DeneAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Denenen, sonuc.Gonderilen, sonuc.Vazgecilen });
    }

    /// <summary>
    /// Cevrimdisi uyari kontrolunu elle calistirir ve sonucunu dondurur.
    /// </summary>
    [HttpPost("cevrimdisi/kontrol")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> CevrimdisiKontrol([FromServices] CevrimdisiUyariServisi servis)
    {
        // Runs the offline alert check once and returns its machine, site and message fields.
        var sonuc = await servis.CalistirAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Makine, sonuc.Tesis, sonuc.Mesaj });
    }

    /// <summary>
    /// SLA hedefini asan acik talepleri elle kontrol eder.
    /// </summary>
    [HttpPost("talep-sla/kontrol")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> TalepSlaKontrol([FromServices] TalepSlaServisi servis)
    {
        // Reports how many open requests exceed the SLA target and how many notifications were
        // sent.
        var sonuc = await servis.KontrolEtAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Asan, sonuc.Bildirilen });
    }

    /// <summary>Acilabilirlik tatbikati: gercek geri yukleme degildir.</summary>
    [HttpPost("yedek-tatbikat/calistir")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> YedekTatbikat([FromServices] YedekTatbikatServisi servis)
    {
        var sonuc = await servis.CalistirAsync(HttpContext.RequestAborted);
        // The int cast truncates the TimeSpan's seconds, so a 2.9-second drill is reported as 2.
        return Ok(new { sonuc.Basarili, sonuc.Mesaj, sonuc.Tablo, sonuc.Satir, Saniye = (int)sonuc.Sure.TotalSeconds });
    }

    /// <summary>Anahtar yedeginin durumu.</summary>
    [HttpGet("key-backup/status")]
    [RequirePermission("settings.view")]
    public async Task<IActionResult> GetKeyBackupStatus([FromServices] AnahtarYedekService yedek)
    {
        // Returns the key backup status object as the service provides it.
        var durum = await yedek.DurumGetirAsync(HttpContext.RequestAborted);
        return Ok(durum);
    }

    /// <summary>
    /// Anahtar yedegini elle hemen alir.
    /// </summary>
    [HttpPost("key-backup/run")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> RunKeyBackup([FromServices] AnahtarYedekService yedek)
    {
        // Returns success, message, target folder and file count from the manual key backup.
        var sonuc = await yedek.YedekleAsync(HttpContext.RequestAborted);
        return Ok(new { sonuc.Basarili, sonuc.Mesaj, sonuc.Klasor, sonuc.DosyaSayisi });
    }

    /// <summary>Resolved Agent_Icon path, checking .ico, .png, .svg in order.</summary>
    private static string? FindIconFile()
    {
        // The folder is resolved against the application base directory, not the current working
        // directory.
        var logoDir = Path.Combine(AppContext.BaseDirectory, "Data");
        // Extensions are checked in array order, so if both agent-icon.ico and agent-icon.png
        // exist, the .ico path is returned.
        foreach (var ext in _iconExtensions)
        {
            var candidate = Path.Combine(logoDir, "agent-icon" + ext);
            if (System.IO.File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>Serve custom agent icon (unauthenticated).</summary>
    [AllowAnonymous]
    [HttpGet("agent-icon")]
    public IActionResult GetAgentIcon()
    {
        // No icon file on disk means no custom icon, and the endpoint answers 404.
        var found = FindIconFile();
        if (found is null)
            return NotFound();

        // Lower-casing keeps the MIME lookup case-insensitive with respect to the file on disk.
        var ext = Path.GetExtension(found).ToLowerInvariant();
        var mime = _iconMimeTypes.GetValueOrDefault(ext, "application/octet-stream");
        // PhysicalFile streams the file from disk and suggests agent-icon plus the extension as
        // the download name.
        return PhysicalFile(found, mime, "agent-icon" + ext);
    }

    /// <summary>Upload custom agent tray icon (admin only).</summary>
    [HttpPost("agent-icon")]
    [RequirePermission("settings.manage")]
    [RequestSizeLimit(1048576)]
    public async Task<IActionResult> UploadAgentIcon(IFormFile file)
    {
        // The request is capped at 1,048,576 bytes by the attribute, while the file itself must be
        // between 1 and 512,000 bytes.
        if (file is null || file.Length == 0)
            return BadRequest("Dosya seçilmedi");
        if (file.Length > 512_000) // 500KB
            return BadRequest("Dosya boyutu 500KB'den büyük olamaz");

        // The extension comes from the client's file name and is lower-cased, so ICON.PNG is
        // accepted as .png.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!_iconExtensions.Contains(ext))
            return BadRequest("Desteklenen formatlar: .ico, .png, .svg");

        var logoDir = Path.Combine(AppContext.BaseDirectory, "Data");
        // Creates Data when it is missing and does nothing when it already exists.
        Directory.CreateDirectory(logoDir);

        // Every variant is removed first, so a new .png cannot be shadowed by an older .ico that
        // FindIconFile would otherwise find first.
        var allFiles = new[] { ".ico", ".png", ".svg" };
        foreach (var allExt in allFiles)
        {
            var oldPath = Path.Combine(logoDir, "agent-icon" + allExt);
            if (System.IO.File.Exists(oldPath))
                System.IO.File.Delete(oldPath);
        }

        var savePath = Path.Combine(logoDir, "agent-icon" + ext);
        // FileMode.Create replaces any file at the path, and await using disposes the stream when
        // the method ends.
        await using var stream = new FileStream(savePath, FileMode.Create);
        await file.CopyToAsync(stream);

        // Tells every connection in the "agents" group to fetch the icon again.
        await _hub.Clients.Group("agents").SendAsync("RefreshIcon");

        return Ok(new { Mesaj = "İkon güncellendi" });
    }

    /// <summary>Reset agent tray icon to default (admin only).</summary>
    [HttpDelete("agent-icon")]
    [RequirePermission("settings.manage")]
    public IActionResult DeleteAgentIcon()
    {
        // Deletes every variant. If none exists, the call still succeeds and the agents are still
        // notified.
        var logoDir = Path.Combine(AppContext.BaseDirectory, "Data");
        var allFiles = new[] { ".ico", ".png", ".svg" };
        foreach (var ext in allFiles)
        {
            var path = Path.Combine(logoDir, "agent-icon" + ext);
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }

        _hub.Clients.Group("agents").SendAsync("RefreshIcon");
        return Ok(new { Mesaj = "İkon varsayılana döndürüldü" });
    }

    /// <summary>Bulk save settings.</summary>
    [HttpPost]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> SaveAll([FromBody] System.Collections.Generic.Dictionary<string, string> settings, [FromServices] IslemLogServisi islemLog)
    {
        // The first pass only builds the before and after audit lines; the second pass writes.
        // Keeping them separate means logging never alters what gets saved.
        var oncekiler = new System.Collections.Generic.List<string>();
        var sonrakiler = new System.Collections.Generic.List<string>();
        foreach (var (key, value) in settings)
        {
            try
            {
                // The row is read here only to get the old value, and secret keys never put their
                // values into the audit lines.
                var mevcut = await _db.AppSettings.FindAsync(key);
                if (GizliAyarMi(key))
                {
                    // The mask is skipped as unchanged. Any other value for a secret key is logged
                    // as changed with *** without being compared to the stored value.
                    if (value == MaskeDegeri)
                        continue;
                    oncekiler.Add($"{key}=***");
                    sonrakiler.Add($"{key}=*** (değişti)");
                    continue;
                }
                // A missing row compares as empty. Saving "" for an absent key adds no audit line,
                // while saving "x" logs "(boş)" before and "x" after.
                var eski = mevcut?.Value ?? "";
                if (eski != value)
                {
                    oncekiler.Add($"{key}={Kisalt(eski)}");
                    sonrakiler.Add($"{key}={Kisalt(value)}");
                }
            }
            catch { }
        }
        // Applies the same mask skip and encryption rule as Put to each entry.
        foreach (var (key, value) in settings)
        {
            if (GizliAyarMi(key) && value == MaskeDegeri)
                continue;

            // Put ile ayni kural: gizli anahtarlar sifrelenerek yazilir.
            var kayitlanacak = GizliAyarMi(key)
                ? SecretProtector.Current?.Protect(value) ?? value
                : value;

            // Rows loaded in the first pass are already tracked, so FindAsync returns them from
            // the change tracker without another query.
            var mevcut = await _db.AppSettings.FindAsync(key);
            if (mevcut is not null)
            { mevcut.Value = kayitlanacak; mevcut.UpdatedAt = DateTimeOffset.UtcNow; }
            else _db.AppSettings.Add(new AppSettingEntity { Key = key, Value = kayitlanacak, UpdatedAt = DateTimeOffset.UtcNow });
        }
        // All changes are committed in one SaveChangesAsync call. If it throws, none of the later
        // notifications or the audit log runs.
        await _db.SaveChangesAsync();

        // Changing the organisation name sends the same RefreshIcon signal as an icon change.
        if (settings.ContainsKey("OrganizationName"))
            _hub.Clients.Group("agents").SendAsync("RefreshIcon");

        // This prefix match is case-sensitive, unlike the Parola check below, which ignores case.
        if (settings.Keys.Any(k => k.StartsWith("DhcpMonitor")))
            _dhcpMonitor.Reload();
        if (settings.Keys.Any(k => k.StartsWith("Parola", StringComparison.OrdinalIgnoreCase)))
            (HttpContext.RequestServices.GetService<ParolaPolitikaServisi>())?.Unut();

        // A log entry is written only when there is at least one audit line. Its summary lists the
        // first ten keys by taking the text before the first "=", e.g. "SmtpHost=mail" becomes
        // SmtpHost.
        if (sonrakiler.Count > 0)
        {
            await islemLog.YazAsync(
                "ayar.degistir", "Sistem",
                null, $"{sonrakiler.Count} ayar",
                string.Join(", ", sonrakiler.Take(10).Select(x => x.Split('=')[0])),
                string.Join("\n", oncekiler),
                string.Join("\n", sonrakiler),
                "ok", null, null, HttpContext.RequestAborted);
        }
        return Ok();
    }

    /// <summary>
    /// Null or empty becomes "(boş)". Anything longer than 120 characters keeps its first 120 plus
    /// "...", so a 200-character value becomes 123 characters.
    /// </summary>
    private static string Kisalt(string? deger)
    {
        if (string.IsNullOrEmpty(deger)) return "(boş)";
        return deger.Length > 120 ? deger[..120] + "..." : deger;
    }

    /// <summary>Test SMTP connection.</summary>
    [HttpPost("test-smtp")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> TestSmtp()
    {
        // Success maps to 200 with Mesaj and failure to 400 with ErrorMessage; both carry the
        // service's message.
        var (ok, message) = await _emailService.TestConnectionAsync();
        return ok ? Ok(new { Mesaj = message }) : BadRequest(new { ErrorMessage = message });
    }

    /// <summary>Send test email.</summary>
    [HttpPost("test-email")]
    [RequirePermission("settings.manage")]
    public async Task<IActionResult> TestEmail([FromBody] TestEmailRequest request)
            {
        // Sends a fixed HTML body to request.To with "Test" as the last argument, and maps the
        // result to a status code the same way as TestSmtp.
        var (ok, message) = await _emailService.SendAsync(request.To, "MerkezKontrol Test Maili", "<div style='font-family:Segoe UI; padding:20px;'><h2>✅ Test Maili</h2><p>Bu mail MerkezKontrol mail ayarlarını doğrulamak için gönderilmiştir.</p></div>", "Test");
        return ok ? Ok(new { Mesaj = message }) : BadRequest(new { ErrorMessage = message });
    }

    /// <summary>Get active users with username and email for notification management.</summary>
    [HttpGet("notification-recipients")]
    public async Task<IActionResult> GetNotificationRecipients()
    {
        // Returns only active users, ordered by display name, and the projection limits each entry
        // to id, username, display name, e-mail and phone.
        var users = await _db.AppUsers
            .Where(u => u.IsActive)
            .OrderBy(u => u.DisplayName)
            .Select(u => new { u.Id, u.Username, u.DisplayName, u.Email, u.Phone })
            .ToListAsync();
        return Ok(users);
    }

    /// <summary>Return server dashboard info.</summary>
    [HttpGet("server-info")]
    public async Task<IActionResult> GetServerInfo()
    {
        // Uptime is the local clock minus the process start time, which is also in local time.
        var process = System.Diagnostics.Process.GetCurrentProcess();
        var uptime = DateTime.Now - process.StartTime;
        var agentCount = await _db.Agents.CountAsync();
        // The online count comes from the in-memory session manager rather than the database, so
        // it can differ from AgentCount.
        var onlineAgentCount = _sessions.GetOnline().Count;
        var deviceCount = await _db.NetworkDevices.CountAsync();
        var printerCount = await _db.Printers.CountAsync();

        // Only ready fixed drives are listed. Bytes are divided by 1024³ and rounded to one
        // decimal, so 536,870,912,000 bytes shows as 500.0. UsedPercent is one minus the free
        // fraction, times 100.
        var drives = System.IO.DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == System.IO.DriveType.Fixed)
            .Select(d => new
            {
                d.Name,
                TotalGB = Math.Round(d.TotalSize / (1024.0 * 1024 * 1024), 1),
                FreeGB = Math.Round(d.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1),
                UsedPercent = Math.Round((1 - (double)d.AvailableFreeSpace / d.TotalSize) * 100, 1)
            })
            .ToList();

        // GcMemoryMB reads the managed heap without forcing a collection, while WorkingSetMB
        // covers the whole process.
        return Ok(new
        {
            MachineName = Environment.MachineName,
            Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ProcessorCount = Environment.ProcessorCount,
            Framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            AppVersion = typeof(SettingsController).Assembly.GetName().Version?.ToString() ?? "?",
            UptimeSeconds = (int)uptime.TotalSeconds,
            WorkingSetMB = Math.Round(process.WorkingSet64 / (1024.0 * 1024), 1),
            GcMemoryMB = Math.Round(GC.GetTotalMemory(false) / (1024.0 * 1024), 1),
            ThreadCount = process.Threads.Count,
            AgentCount = agentCount,
            OnlineAgentCount = onlineAgentCount,
            DeviceCount = deviceCount,
            PrinterCount = printerCount,
            Drives = drives
        });
    }

    /// <summary>Recent DHCP monitor alerts.</summary>
    [HttpGet("dhcp-alerts")]
    [RequirePermission("dhcp.alerts", "settings.view")]
    public async Task<IActionResult> GetDhcpAlerts([FromQuery] int page = 1, [FromQuery] int pageSize = 20, [FromQuery] string? search = null)
    {
        // Sorts newest first before filtering and paging, so each page keeps date order.
        var query = _db.Set<DhcpAlertEntity>()
            .OrderByDescending(a => a.DetectedAt)
            .AsQueryable();
        // The trimmed search text is matched as a substring against server IP, MAC address, switch
        // name and message.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(a => a.ServerIp.Contains(search.Trim()) || a.MacAddress.Contains(search.Trim())
                || a.SwitchName.Contains(search.Trim()) || a.Message.Contains(search.Trim()));
        // The total is counted before paging so the client can work out the page count.
        var total = await query.CountAsync();
        // Paging is 1-based: page 3 with pageSize 20 skips 40 rows and returns rows 41 to 60.
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(a => new { a.Id, a.DetectedAt, a.ServerIp, a.MacAddress, a.SwitchName, a.SwitchPort, a.Message, a.SmsSent })
            .ToListAsync();
        return Ok(new { TotalCount = total, Page = page, PageSize = pageSize, Items = items });
    }

    /// <summary>Check if Npcap is installed on the server.</summary>
    [HttpGet("dhcp-npcap-status")]
    public IActionResult GetNpcapStatus()
    {
        // Reports installed if an Npcap folder exists under the system or Program Files directory,
        // or wpcap.dll is in the system directory. If none of these is found, it falls back to
        // RogueDhcpMonitorService.IsNpcapInstalled.
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var npcapDir = System.IO.Path.Combine(sys, "Npcap");
        var wpcapExists = System.IO.Directory.Exists(npcapDir) ||
                          System.IO.File.Exists(System.IO.Path.Combine(sys, "wpcap.dll")) ||
                          System.IO.Directory.Exists(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Npcap"));
        return Ok(new { Installed = wpcapExists || RogueDhcpMonitorService.IsNpcapInstalled() });
    }

    /// <summary>
    /// Request body for SmsTest. Telefon defaults to empty, so a body without it fails the
    /// whitespace check with 400.
    /// </summary>
    public sealed class SmsTestIstek
    {
        public string Telefon { get; set; } = "";
    }

}
