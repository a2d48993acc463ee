/*
 * Handles sign-in, sign-out, session lookup, password change and the TOTP two-factor lifecycle
 * over the cookie authentication scheme. Login first checks a per-username failure counter. That
 * counter is held in a static dictionary shared by all requests. Login then verifies the password
 * against the directory service or a local hash, and may first create an account from
 * directory-group rules. For directory users it applies group-to-role rules. When TOTP is enabled
 * or required, Login returns a ticket instead of a cookie, and login-2fa, 2fa/setup and 2fa/enable
 * use that ticket to finish. Every path that grants a session goes through OturumAcAsync, and
 * outcomes are written to the audit log through IslemLogServisi.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// The route resolves to api/auth. The injected services are per-instance, while the failed-attempt
/// counter below is static and therefore shared by every request in the process.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class AuthController : ControllerBase
{
    private readonly IActiveDirectoryService _adService;
    private readonly MerkezKontrolDbContext _db;
    private readonly PermissionService _permissions;
    private readonly IslemLogServisi _islemLog;
    private readonly IkiAdimliServisi _ikiAdimli;
    private readonly KapsamServisi _kapsam;
    private readonly ParolaPolitikaServisi _parolaPolitika;
    private readonly ILogger<AuthController> _logger;
    /// <summary>
    /// After a successful directory bind during Login, this service is told the account was
    /// verified.
    /// </summary>
    private readonly AdHesapDurumServisi _adDurum;

    public AuthController(IActiveDirectoryService adService, MerkezKontrolDbContext db, PermissionService permissions, IslemLogServisi islemLog, IkiAdimliServisi ikiAdimli, KapsamServisi kapsam, ParolaPolitikaServisi parolaPolitika, AdHesapDurumServisi adDurum, ILogger<AuthController> logger)
    {
        _parolaPolitika = parolaPolitika;
        _adDurum = adDurum;
        _adService = adService;
        _db = db;
        _permissions = permissions;
        _islemLog = islemLog;
        _ikiAdimli = ikiAdimli;
        _kapsam = kapsam;
        _logger = logger;
    }

    /// <summary>
    /// The client address is resolved on every access from the current HttpContext and is used only
    /// for log lines and audit entries.
    /// </summary>
    private string IstemciIp => Security.IstemciAdresi.Coz(HttpContext);

    // ---- Kaba kuvvet koruması: kullanıcı adı başına hatalı deneme sınırı ----
    private const int EnFazlaHataliDeneme = 10;
    /// <summary>
    /// This is a fixed window that starts at the first failure, not a sliding one. Five minutes
    /// after the first failure, the counter starts over regardless of how many failures followed.
    /// </summary>
    private static readonly TimeSpan DenemePenceresi = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keys are compared case-insensitively, so "Ali" and "ali" share one counter. Each value holds
    /// the failure count and the time of the first failure in the current window. The dictionary
    /// lives only in process memory and is empty after a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Hata, DateTimeOffset IlkZaman)> _hataliDenemeler = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when 10 or more failures fall inside the window. An expired entry is removed
    /// lazily here. Example: ten failures starting at minute 0 lock the name until the first check
    /// after minute 5, when the entry is dropped and false is returned.
    /// </summary>
    private static bool HesapKilitli(string kullanici)
    {
        if (!_hataliDenemeler.TryGetValue(kullanici, out var kayit)) return false;
        if (DateTimeOffset.UtcNow - kayit.IlkZaman > DenemePenceresi)
        {
            _hataliDenemeler.TryRemove(kullanici, out _);
            return false;
        }
        return kayit.Hata >= EnFazlaHataliDeneme;
    }

    /// <summary>
    /// AddOrUpdate gives a new name (1, now). An existing entry inside the window gets its count
    /// incremented and keeps its original start time. An entry older than the window restarts at
    /// (1, now). Example: failures at minutes 0, 2 and 6 yield (1, 0), (2, 0) and then (1, 6).
    /// </summary>
    private static void HataliDenemeyiSay(string kullanici)
    {
        var simdi = DateTimeOffset.UtcNow;
        _hataliDenemeler.AddOrUpdate(kullanici,
            _ => (1, simdi),
            (_, mevcut) => simdi - mevcut.IlkZaman > DenemePenceresi ? (1, simdi) : (mevcut.Hata + 1, mevcut.IlkZaman));
        // Sınırsız büyümesin: arada bir süresi dolanları temizle.
        if (_hataliDenemeler.Count > 5000)
        {
            // The sweep runs only when more than 5000 names are tracked, and it removes only
            // expired entries. With many names inside their windows the count can stay above 5000,
            // and the sweep repeats on every later failure. ConcurrentDictionary allows removal
            // while it is being enumerated.
            foreach (var kv in _hataliDenemeler)
                if (simdi - kv.Value.IlkZaman > DenemePenceresi)
                    _hataliDenemeler.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// This is called only after the password or directory check has passed. A correct password
    /// therefore clears the counter even if the TOTP step later fails.
    /// </summary>
    private static void DenemeleriSifirla(string kullanici) => _hataliDenemeler.TryRemove(kullanici, out _);

    /// <summary>Tüm giriş başarısızlıklarını tek standart biçimde logla + denetim günlüğüne yaz.</summary>
    private IActionResult GirisBasarisiz(string kullanici, string sebep)
    {
        // Every failure reason produces the same client message, so the caller cannot tell an
        // unknown user from a wrong password. The real reason goes only to the log and the audit
        // entry.
        _logger.LogWarning("[GIRIS] Basarisiz deneme: Kullanici={User} IP={Ip} Sebep={Sebep}",
            kullanici, IstemciIp, sebep);
        // Each call here adds one failure for the submitted name, including names that have no
        // account.
        HataliDenemeyiSay(kullanici);
        // The audit write is discarded rather than awaited and gets no cancellation token, so the
        // 401 is returned without waiting for it.
        _ = _islemLog.YazAsync("giris.basarisiz", "Kullanıcı", null, kullanici, sebep, null, null, "hata", kullanici, IstemciIp);
        return Unauthorized(new ApiResponse<string>("Geçersiz kullanıcı adı veya parola."));
    }

    /// <summary>
    /// The order is: lockout check, load an active local account, otherwise try directory
    /// auto-creation, verify the credential, reset the counter, apply group rules, then either
    /// issue a 2FA ticket or sign in. The "login" rate-limit policy applies per request in addition
    /// to the per-name counter.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("login")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // Kullanıcı adı başına hatalı deneme sınırı (IP başına pencere + bu). Brute-force koruması.
        if (HesapKilitli(request.Username))
        {
            // A locked name gets 429 before any database or directory lookup. Even a correct
            // password is refused until the window expires.
            _logger.LogWarning("[GIRIS] Cok fazla hatali deneme nedeniyle bekletiliyor: Kullanici={User} IP={Ip}",
                request.Username, IstemciIp);
            await _islemLog.YazAsync("giris.kilitlendi", "Kullanıcı", null, request.Username,
                $"{EnFazlaHataliDeneme} hatali denemeden sonra {DenemePenceresi.TotalMinutes:0} dk bekletiliyor",
                null, null, "hata", request.Username, IstemciIp, HttpContext.RequestAborted);
            // TotalMinutes is formatted with "0", so the message reads 5 for the five-minute
            // window.
            return StatusCode(429, new ApiResponse<string>($"Cok fazla hatali deneme. {DenemePenceresi.TotalMinutes:0} dakika sonra tekrar deneyin."));
        }

        // Etkin kullanıcıyı rolleriyle birlikte yükle
        var appUser = await _db.AppUsers
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Username == request.Username && u.IsActive);

        // The query yields null both for unknown names and for accounts with IsActive false. In
        // both cases the directory auto-creation path is tried.
        if (appUser is null)
        {
            // Yerel kullanıcı değilse AD gruplarıyla otomatik hesap aç
            appUser = await AdGrubundanHesapAcAsync(request.Username, request.Password);
        }

        // Null from either lookup path ends in the generic failure, which counts toward the
        // lockout.
        if (appUser is null)
        {
            return GirisBasarisiz(request.Username, "kullanici yok veya pasif");
        }

        // Directory users are always re-verified against the directory. For an account just
        // created by AdGrubundanHesapAcAsync, this means AuthenticateAsync runs a second time in
        // the same request.
        if (appUser.IsAdUser)
        {
            // Dizin hizmetine ulaşılamazsa kullanıcı 503 alır, tekrar dener.
            try
            {
                // Only a thrown exception leads to 503. That path does not count as a failed
                // attempt, so an unreachable directory cannot lock users out.
                var result = await _adService.AuthenticateAsync(request.Username, request.Password);
                if (!result.IsAuthenticated)
                {
                    // A rejected bind counts as a failure, and the directory's error text is kept
                    // in the logged reason.
                    return GirisBasarisiz(request.Username, "AD dogrulamasi basarisiz: " + result.ErrorMessage);
                }

                // AD bilgilerini güncelle
                appUser.DisplayName = result.DisplayName;
                // DisplayName and Email are overwritten from the directory on the tracked entity.
                // They are persisted by the next SaveChangesAsync on this context, such as the one
                // in OturumAcAsync.
                appUser.Email = result.Email;

                // AD hesap durumunu doğrulandı olarak işaretle
                _adDurum.Dogrulandi(request.Username);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[GIRIS] Dizin hizmetine ulasilamadi: Kullanici={User} IP={Ip}",
                    request.Username, IstemciIp);
                return StatusCode(503, new ApiResponse<string>("Dizin hizmetine ulaşılamadı, tekrar deneyin."));
            }
        }
        else
        {
            // Yerel kullanıcı — şifre kontrolü
            if (appUser.PasswordHash is null || !AuthSeedService.VerifyPassword(request.Password, appUser.PasswordHash))
            {
                // A local account with no stored hash is treated the same as a wrong password.
                return GirisBasarisiz(request.Username, "parola hatali");
            }
        }

        // The counter resets here, before the two-factor branch. TOTP failures in LoginIkiAdimli
        // are counted under the same name again.
        DenemeleriSifirla(request.Username);

        // AD kullanıcılarında gruplar login'de okunuyor; izinler de buna göre hesaplansın.
        if (appUser.IsAdUser) await AdGruplariniUygulaAsync(appUser);

        // Claims
        var permissions = await _permissions.GetPermissionsAsync(appUser.Username);

        // 2FA zorunluluk kontrolü
        var iki2FAZorunlu = await _ikiAdimli.ZorunluMuAsync(appUser.Username, permissions, HttpContext.RequestAborted);
        // When TOTP is enabled or policy requires it, no cookie is issued, LastLoginAt is not
        // updated and the rehash below is skipped. The ticket carries the remember-me choice to
        // the second step.
        if (appUser.TotpEnabled || iki2FAZorunlu)
        {
            // The same ticket serves both cases. The client sends it either to login-2fa or
            // through 2fa/setup and 2fa/enable.
            var ticket = _ikiAdimli.BiletUret(appUser.Username, request.BeniHatirla);
            // This means the policy requires 2FA but no secret exists yet. TwoFactorSetupRequired
            // tells the client to run setup with the ticket before it gets a session.
            if (!appUser.TotpEnabled)
            {
                // Henüz kurulmamış — kurulum gerekiyor
                _logger.LogInformation("[GIRIS] Iki adimli dogrulama kurulumu gerekiyor: {User}", appUser.Username);
                return Ok(new LoginResponse { Username = appUser.Username, DisplayName = appUser.DisplayName,
                    TwoFactorRequired = true, TwoFactorSetupRequired = true, TwoFactorTicket = ticket });
            }
            _logger.LogInformation("[GIRIS] Iki adimli dogrulama kodu bekleniyor: {User}", appUser.Username);
            return Ok(new LoginResponse { Username = appUser.Username, DisplayName = appUser.DisplayName,
                TwoFactorRequired = true, TwoFactorTicket = ticket });
        }

        // 2FA yoksa Login'de şifre rehash et
        if (!appUser.IsAdUser && AuthSeedService.NeedsRehash(appUser.PasswordHash))
        {
            // Only local accounts are rehashed, and only on the direct sign-in path. The new hash
            // is persisted by the SaveChangesAsync inside OturumAcAsync, so the assignment must
            // come before that call.
            appUser.PasswordHash = AuthSeedService.HashPassword(request.Password);
        }

        // Düz giriş: oturum aç
        await OturumAcAsync(appUser, request.BeniHatirla);

        // Role names come from the eager-loaded UserRoles. These may have just been changed by
        // AdGruplariniUygulaAsync, which also loads each Role reference.
        var roles = appUser.UserRoles.Select(ur => ur.Role.Name).ToList();
        // Permissions are read again after sign-in, and this second list is the one returned to
        // the client.
        var permissionsLog = await _permissions.GetPermissionsAsync(appUser.Username);
        _logger.LogInformation("[GIRIS] Basarili: Kullanici={User} IP={Ip} Roller={Roller}", appUser.Username, IstemciIp, string.Join(",", roles));
        // The session length written here (7 days or 8 hours) matches the expiry that
        // OturumAcAsync sets from the same flag.
        await _islemLog.YazAsync("giris", "Kullanıcı", null, appUser.Username,
            (roles.Count > 0 ? $"Roller: {string.Join(", ", roles)}" : "Rol atanmamis") + (request.BeniHatirla ? " | Oturum: 7 gun (beni hatirla)" : " | Oturum: 8 saat"),
            null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);

        // Parola politikası: süresi dolmuşsa mobil ana ekrana düşürmeden önce zorla değiştirtilir.
        var parolaDegistirmeli = await _parolaPolitika.SuresiDolduMuAsync(appUser, HttpContext.RequestAborted);
        // An expired password does not block sign-in because the cookie is already issued. The
        // client only receives ParolaDegistirmeli = true.
        if (parolaDegistirmeli)
            _logger.LogInformation("[PAROLA] Suresi dolmus parola: {User}", appUser.Username);

        return Ok(new LoginResponse
        {
            Username = appUser.Username,
            DisplayName = appUser.DisplayName,
            Email = appUser.Email,
            Roles = roles,
            Permissions = [.. permissionsLog],
            ParolaDegistirmeli = parolaDegistirmeli
        });
    }

    /// <summary>
    /// This is anonymous so that a request with a missing or expired cookie still gets 200 and a
    /// cleared cookie.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        // The name comes from the request's principal. Requests without an authenticated identity
        // leave it null and skip the audit entry.
        var kullanici = User.Identity?.IsAuthenticated == true ? User.Identity.Name : null;
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        if (!string.IsNullOrEmpty(kullanici))
        {
            await _islemLog.YazAsync("cikis", "Kullanıcı", null, kullanici, null, null, null, "ok", kullanici, IstemciIp, HttpContext.RequestAborted);
        }
        return Ok();
    }

    /// <summary>
    /// This lets a client restore session details from its cookie without sending credentials
    /// again.
    /// </summary>
    [Authorize]
    [HttpGet("me")]
    public async Task<IActionResult> Me()
    {
        var username = User.Identity?.Name;
        // A null name here means the authenticated cookie carried no name claim.
        if (username is null) return Unauthorized();

        var appUser = await _db.AppUsers
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Username == username);

        // The lookup is by name only, without the IsActive filter used by Login.
        if (appUser is null) return Unauthorized();

        // Permissions are recomputed from the database on every call instead of being read from
        // the cookie claim, so role changes show up without signing in again.
        var permissions = await _permissions.GetPermissionsAsync(username);

        return Ok(new LoginResponse
        {
            Username = appUser.Username,
            DisplayName = appUser.DisplayName,
            Email = appUser.Email,
            Roles = appUser.UserRoles.Select(ur => ur.Role.Name).ToList(),
            Permissions = [.. permissions],
            ParolaDegistirmeli = await _parolaPolitika.SuresiDolduMuAsync(appUser, HttpContext.RequestAborted)
        });
    }

    /// <summary>
    /// Only local accounts can change their password here. Directory users and missing accounts get
    /// the same 400 message.
    /// </summary>
    [Authorize]
    [HttpPost("change-password")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        var username = User.Identity?.Name;
        var appUser = await _db.AppUsers.FirstOrDefaultAsync(u => u.Username == username);
        // The lookup has no Include, so UserRoles is loaded explicitly further down before the
        // session is renewed.
        if (appUser is null || appUser.IsAdUser)
            return BadRequest(new ApiResponse<string>("Etki alanı kullanıcıları parolasını buradan değiştiremez."));

        // The current password must match before any policy check runs.
        if (!AuthSeedService.VerifyPassword(request.CurrentPassword, appUser.PasswordHash))
            return BadRequest(new ApiResponse<string>("Mevcut parola hatalı."));

        // Parola politikası: uzunluk/karmaşıklık + geçmişte kullanılmamış + süre + zorla değişim kaydı.
        var politikaHatasi = await _parolaPolitika.HataAsync(appUser, request.NewPassword, HttpContext.RequestAborted);
        // HataAsync returns a message text when the new password is rejected and null when it
        // passes. That text is sent to the client unchanged.
        if (politikaHatasi is not null)
            return BadRequest(new ApiResponse<string>(politikaHatasi));

        // The following SaveChangesAsync persists whatever UygulaAsync changed on the tracked
        // context.
        await _parolaPolitika.UygulaAsync(appUser, request.NewPassword, HttpContext.RequestAborted);
        await _db.SaveChangesAsync();

        // UserRoles navigation'ı tam eager-load olmamış olabilir — claim'i beklenen rollerle üretmek için yükle.
        await _db.Entry(appUser).Collection(u => u.UserRoles).LoadAsync();
        // OturumAcAsync reads ur.Role.Name. Without these explicit loads, Role could still be null
        // because the query at the top of this method did not include it.
        foreach (var ur in appUser.UserRoles)
            await _db.Entry(ur).Reference(x => x.Role).LoadAsync();
        // Oturumu yenile; "beni hatırla" süresi korunur.
        await (User.HasClaim("oturum", "uzun") ? OturumAcAsync(appUser, true) : OturumAcAsync(appUser));
        // The cookie is reissued before this audit entry. It keeps the long lifetime only if the
        // current principal has the "oturum"="uzun" claim.
        await _islemLog.YazAsync("sifre.degistir", "Kullanıcı", null, appUser.Username, "Kullanici kendi parolasini degistirdi", null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);

        return Ok();
    }

    // ---- AD grup → rol ----

    /// <summary>
    /// Hesap yokken AD kimliğiyle girildiyse, kullanıcının AD gruplarına uyan kurallar varsa
    /// hesabı otomatik açıp rollerini atar; kural yoksa null döner (klasik "kullanici yok" yolu sürer).
    /// </summary>
    private async Task<AppUserEntity?> AdGrubundanHesapAcAsync(string kullaniciAdi, string parola)
    {
        // Any exception in this method yields null. Login then falls through to the generic "user
        // missing" failure.
        try
        {
            // This check runs first so that the directory is contacted only when at least one
            // active rule allows automatic creation.
            var kuralVarMi = await _db.AdGrupRolleri.AsNoTracking().AnyAsync(e => e.IsActive && e.AutoCreate);
            if (!kuralVarMi) return null;

            var sonuc = await _adService.AuthenticateAsync(kullaniciAdi, parola);
            // A failed bind returns null here without throwing.
            if (!sonuc.IsAuthenticated) return null;  // yanlış parola ya da AD yok

            // Only matching rules with AutoCreate may open an account. Other matching rules still
            // grant their roles later through AdGruplariniUygulaAsync.
            var eslesen = await EslesenKurallarAsync(sonuc.Groups);
            var acilabilir = eslesen.Where(e => e.AutoCreate).ToList();
            if (acilabilir.Count == 0) return null;

            // The new account has no password hash and is flagged as a directory user, so later
            // logins always go through the directory. A missing display name falls back to the
            // username.
            var kullanici = new AppUserEntity
            {
                Username = kullaniciAdi,
                DisplayName = string.IsNullOrWhiteSpace(sonuc.DisplayName) ? kullaniciAdi : sonuc.DisplayName,
                Email = sonuc.Email ?? "",
                IsAdUser = true,
                IsActive = true,
                CreatedAt = DateTimeOffset.UtcNow
            };
            _db.AppUsers.Add(kullanici);
            // Saving first gives the account its Id, which the role and facility rows added at 320
            // need.
            await _db.SaveChangesAsync();

            // The actor is recorded as "(sistem)". This audit write gets no cancellation token.
            await _islemLog.YazAsync("kullanici.otomatik-ekle", "Kullanıcı", null, kullaniciAdi,
                "AD grubu eslemesinden olusturuldu: " + string.Join(", ", acilabilir.Select(e => e.GroupName)),
                null, null, "ok", "(sistem)", IstemciIp);
            _logger.LogWarning("[AD-GRUP] Hesap otomatik olusturuldu: {User} ({Gruplar})", kullaniciAdi,
                string.Join(", ", acilabilir.Select(e => e.GroupName)));

            await _db.Entry(kullanici).Collection(u => u.UserRoles).LoadAsync();
            // The groups from the bind are passed in, so AdGruplariniUygulaAsync does not query
            // the directory again.
            await AdGruplariniUygulaAsync(kullanici, sonuc.Groups);

            // The account is reloaded with roles and their Role entities, so Login sees the same
            // shape its normal query produces.
            return await _db.AppUsers
                .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
                .FirstOrDefaultAsync(u => u.Id == kullanici.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AD-GRUP] Otomatik hesap acilamadi: {User}", kullaniciAdi);
            return null;
        }
    }

    /// <summary>Mevcut AD kullanıcısına grup kurallarını uygular: eşleşenleri ekler;
    /// eşleşmeyenleri geri alır (ayar AdRolGeriAlma=false ise yalnızca ekler). gruplar verilmezse AD'den okunur.</summary>
    private async Task AdGruplariniUygulaAsync(AppUserEntity kullanici, List<string>? gruplar = null)
    {
        // Exceptions are logged and swallowed, so sign-in continues with whatever roles the
        // account already had.
        try
        {
            // Only active rules take part. With none, no directory call is made and nothing
            // changes.
            var tumKurallar = await _db.AdGrupRolleri.AsNoTracking().Where(e => e.IsActive).ToListAsync();
            if (tumKurallar.Count == 0) return;

            // Groups are fetched from the directory only when the caller passed none.
            gruplar ??= await _adService.GetUserGroupsAsync(kullanici.Username);
            // An empty group list returns before the revocation step, so existing roles are left
            // as they are.
            if (gruplar.Count == 0) return;

            var eslesen = await EslesenKurallarAsync(gruplar);
            await _db.Entry(kullanici).Collection(u => u.UserRoles).LoadAsync();
            // This set mirrors the roles held while rows are removed and added below. It keeps a
            // role from being added twice.
            var mevcutRoller = kullanici.UserRoles.Select(r => r.RoleId).ToHashSet();

            // Geri alma: etkin ayar AdRolGeriAlma (varsayılan AÇIK) — grup üyeliği kalktığında
            // bir kurala bağlı rolü geri al. false ise yalnızca ekleme.
            var geriAlinan = new List<string>();
            // Revocation stays on when the setting is missing or holds any value other than
            // "false" (case-insensitive). Example: "False" turns it off, while "no" leaves it on.
            var geriAlmaAyar = await _db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "AdRolGeriAlma").Select(x => x.Value).FirstOrDefaultAsync();
            var geriAlmaAcik = !string.Equals(geriAlmaAyar, "false", StringComparison.OrdinalIgnoreCase);
            if (geriAlmaAcik)
            {
                // Only roles named by some active rule can be revoked, so roles assigned by hand
                // are untouched. Example: rules map A to role 3 and B to role 5, and the user
                // holds 3, 5 and 7 but is only in A. Role 5 is removed and role 7 stays.
                var eslemeliRoller = tumKurallar.Select(k => k.RoleId).ToHashSet();
                var hakEdilen = eslesen.Select(k => k.RoleId).ToHashSet();
                var geriAlinacak = kullanici.UserRoles
                    .Where(r => eslemeliRoller.Contains(r.RoleId) && !hakEdilen.Contains(r.RoleId)).ToList();
                foreach (var ur in geriAlinacak)
                {
                    _db.AppUserRoles.Remove(ur);
                    mevcutRoller.Remove(ur.RoleId);
                    // When several rules point to the same role, the first rule's group name goes
                    // into the log summary.
                    geriAlinan.Add(tumKurallar.First(k => k.RoleId == ur.RoleId).GroupName);
                }
            }

            var eklenen = new List<string>();
            // Rules matched through several groups that give the same role add only one row,
            // because mevcutRoller is updated inside the loop.
            foreach (var kural in eslesen.Where(k => !mevcutRoller.Contains(k.RoleId)))
            {
                _db.AppUserRoles.Add(new AppUserRoleEntity { UserId = kullanici.Id, RoleId = kural.RoleId });
                mevcutRoller.Add(kural.RoleId);   // aynı kullanıcı birden fazla grupta → tekrar ekleme
                eklenen.Add(kural.GroupName);
            }

            // AD rol grubu tesis kapsamı da taşıyabilir.
            var tesisler = eslesen.SelectMany(k => (k.FacilityIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(t => int.TryParse(t, out var id) ? id : 0).Where(id => id > 0).Distinct().ToList();
            // FacilityIds is a comma list. Entries that are not numbers or are 0 or less are
            // dropped, and duplicates are merged. Example: "4, x,4,0" yields [4].
            bool kapsamDegisti = false;
            // Facility scope is only ever added here, never removed.
            if (tesisler.Count > 0)
            {
                var fps = await _db.UserFacilities.Where(f => f.UserId == kullanici.Id).ToListAsync();
                var mevcutIdler = fps.Select(f => f.FacilityId).ToHashSet();
                foreach (var t in tesisler.Where(t => !mevcutIdler.Contains(t)))
                {
                    _db.UserFacilities.Add(new UserFacilityEntity { UserId = kullanici.Id, FacilityId = t });
                    kapsamDegisti = true;
                }
            }

            // When nothing changed, there is no save, no cache clear and no audit entry.
            if (eklenen.Count == 0 && geriAlinan.Count == 0 && !kapsamDegisti) return;
            await _db.SaveChangesAsync();
            // Role references are loaded for the newly added rows so that callers reading
            // Role.Name get a value.
            foreach (var ur in kullanici.UserRoles)
                await _db.Entry(ur).Reference(x => x.Role).LoadAsync();
            // The scope cache in KapsamServisi is cleared after any change, including a role-only
            // change.
            _kapsam.Temizle();  // kapsam değiştiyse önbellek taze olsun
            var ozet = new List<string>();
            if (eklenen.Count > 0) ozet.Add("eklenen: " + string.Join(", ", eklenen));
            if (geriAlinan.Count > 0) ozet.Add("geri alinan (gruptan cikarilmis): " + string.Join(", ", geriAlinan));
            if (kapsamDegisti) ozet.Add("tesis kapsami guncellendi");
            await _islemLog.YazAsync("kullanici.ad-grup-rol", "Kullanıcı", null, kullanici.Username,
                "AD grubundan rol/kapsam uygulandi - " + string.Join("; ", ozet), null, null, "ok", "(sistem)", IstemciIp);
            _logger.LogInformation("[AD-GRUP] {User}: {Eklenen} rol eklendi, {GeriAlinan} rol geri alindi", kullanici.Username, eklenen.Count, geriAlinan.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AD-GRUP] Rol uygulanamadi: {User}", kullanici.Username);
        }
    }

    /// <summary>Kullanıcının AD grup adı DN/CN listesine uyan kuralları döner (CN özü üzerinden de).</summary>
    private async Task<List<AdGrupRolEntity>> EslesenKurallarAsync(List<string> gruplar)
    {
        // Active rules are queried again on every call rather than reused from the caller.
        var kurallar = await _db.AdGrupRolleri.AsNoTracking().Where(e => e.IsActive).ToListAsync();
        if (kurallar.Count == 0 || gruplar.Count == 0) return new List<AdGrupRolEntity>();
        // Kural grup adı DN ya da ham ad olabilir — ikisiyle de eşleştir.
        var sade = gruplar
            .Select(g => g.Contains("CN=", StringComparison.OrdinalIgnoreCase) ? g.Split(',')[0].Replace("CN=", "", StringComparison.OrdinalIgnoreCase) : g)
            .Select(g => g.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For DN-style entries the first comma segment is taken with "CN=" removed. Example:
        // "CN=Ops,OU=Groups,DC=x" becomes "Ops". A rule matches, ignoring case and surrounding
        // spaces, when its name equals either that short form or the full group string.
        return kurallar.Where(k => sade.Contains(k.GroupName.Trim())
            || gruplar.Any(g => string.Equals(g.Trim(), k.GroupName.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
    }


    /// <summary>
    /// This is the second sign-in step. It needs a ticket from Login and a TOTP code or an unused
    /// recovery code.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("login-2fa")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> LoginIkiAdimli([FromBody] IkiAdimliIstek istek)
    {
        // The remember-me flag is read from the ticket before the ticket is resolved to a name.
        var uzun = _ikiAdimli.BiletUzunMu(istek.Ticket);   // oturum süresi adım 1'deki seçimi taşır
        var kullaniciAdi = _ikiAdimli.BiletiCoz(istek.Ticket);
        // A null result covers expired, unknown and malformed tickets alike.
        if (kullaniciAdi is null) return Unauthorized(new ApiResponse<string>("Doğrulama süresi doldu, baştan giriş yapın."));

        var appUser = await _db.AppUsers
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Username == kullaniciAdi && u.IsActive);
        // Accounts that are inactive, have TOTP off or have no stored secret are refused even when
        // the ticket is valid.
        if (appUser is null || !appUser.TotpEnabled || string.IsNullOrWhiteSpace(appUser.TotpSecret))
            return Unauthorized(new ApiResponse<string>("İki adımlı doğrulama tanımlı değil."));

        var gecerli = _ikiAdimli.KodGecerliMi(appUser.Username, appUser.TotpSecret, istek.Code);
        bool kurtarmaKullanildi = false;

        // TOTP kodu geçerli değilse kurtarma kodlarını dene.
        if (!gecerli && !string.IsNullOrWhiteSpace(appUser.TotpRecovery))
        {
            // Recovery codes are stored as a comma-separated list of hashes. The input is hashed
            // the same way and removed from the list on a match.
            var hash = IkiAdimliServisi.KodHash(istek.Code);
            var liste = appUser.TotpRecovery.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (liste.Remove(hash))
            {
                gecerli = true;
                kurtarmaKullanildi = true;
                appUser.TotpRecovery = string.Join(",", liste);
                // The shortened list is saved before the session is granted, so a recovery code
                // works only once.
                await _db.SaveChangesAsync();   // tek kullanımlık — harcanan kodu hemen düş
            }
        }
        if (!gecerli)
        {
            // The failure goes into the same per-name counter, which Login checks. Repeated bad
            // codes therefore lock the next password step.
            HataliDenemeyiSay(appUser.Username);
            await _islemLog.YazAsync("giris.2fa-basarisiz", "Kullanıcı", null, appUser.Username, "Dogrulama kodu hatali", null, null, "hata", appUser.Username, IstemciIp, HttpContext.RequestAborted);
            return Unauthorized(new ApiResponse<string>("Doğrulama kodu hatalı."));
        }

        // The session length follows the remember-me choice carried in the ticket from step one.
        await OturumAcAsync(appUser, uzun);
        await _islemLog.YazAsync("giris", "Kullanıcı", null, appUser.Username,
            (kurtarmaKullanildi ? "Iki adimli dogrulama: KURTARMA KODU kullanildi" : "Iki adimli dogrulama ile giris") + (uzun ? " | Oturum: 7 gun (beni hatirla)" : " | Oturum: 8 saat"),
            null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);
        var izinler = await _permissions.GetPermissionsAsync(appUser.Username);
        // Unlike Login, this response does not include ParolaDegistirmeli.
        return Ok(new LoginResponse
        {
            Username = appUser.Username,
            DisplayName = appUser.DisplayName,
            Email = appUser.Email,
            Roles = appUser.UserRoles.Select(ur => ur.Role.Name).ToList(),
            Permissions = [.. izinler]
        });
    }

    /// <summary>
    /// This returns a fresh secret and its QR data either to a signed-in user or to a ticket holder
    /// from step one.
    /// </summary>
    [AllowAnonymous]   // login aşama 2'de geçici biletle de çağrılır
    [HttpPost("2fa/setup")]
    public async Task<IActionResult> IkiAdimliKurulum([FromBody] IkiAdimliKurulumIstek istek)
    {
        // Passing false keeps the ticket alive and renews its lifetime, so the same ticket can
        // then be sent to 2fa/enable.
        var kullaniciAdi = KullaniciCoz(istek.Ticket, false);
        if (kullaniciAdi is null) return Unauthorized(new ApiResponse<string>("Oturum bulunamadı."));

        // Kurulu hesapta yeniden kurulum (telefon değişimi): giriş bileti tek başına YETMEZ;
        // oturum açık olmalı ve hesap parolasıyla doğrulanmalı.
        var mevcut = await _db.AppUsers.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Username == kullaniciAdi, HttpContext.RequestAborted);
        // An account that already has TOTP cannot be set up again with only a ticket. A signed-in
        // session is required.
        if (mevcut is { TotpEnabled: true } && User.Identity?.IsAuthenticated != true)
            return BadRequest(new ApiResponse<string>("İki adımlı doğrulama zaten kurulu."));

        // A signed-in user replacing an existing authenticator must also re-enter the account
        // password.
        if (mevcut is { TotpEnabled: true })
        {
            var parolaHatasi = await ParolaDogrulaAsync(mevcut, istek.Password);
            if (parolaHatasi is not null)
            {
                await _islemLog.YazAsync("2fa.yeniden-kurulum-reddedildi", "Kullanıcı", null, mevcut.Username,
                    "Yeniden kurulumda parola dogrulanamadi", null, null, "hata", mevcut.Username, IstemciIp, HttpContext.RequestAborted);
                return BadRequest(new ApiResponse<string>(parolaHatasi));
            }
        }

        // otpauth URI + QR görsel verisi — telefon doğrulayıcı uygulamayla tarasın.
        var kurulus = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "OrganizationName", HttpContext.RequestAborted);
        // The organization name feeds the issuer label in the authenticator URI. A blank setting
        // falls back to the built-in default.
        var orgAdi = kurulus?.Value;
        if (string.IsNullOrWhiteSpace(orgAdi)) orgAdi = "Talvirio";

        // The generated secret is not stored here. The client must send it back to 2fa/enable
        // together with a valid code.
        var anahtar = IkiAdimliServisi.AnahtarUret();
        var otpAuth = IkiAdimliServisi.OtpAuthAdresi(kullaniciAdi, anahtar, orgAdi);

        return Ok(new
        {
            secret = anahtar,
            manualCode = IkiAdimliServisi.Okunakli(anahtar),   // telefonda elle girme (gruplu, okunaklı)
            otpAuthUri = otpAuth,
            qrPngDataUrl = IkiAdimliServisi.QrVeriAdresi(otpAuth),   // mobil bunu doğrudan gösterir
            username = kullaniciAdi
        });
    }

    /// <summary>
    /// Oturum açıksa oturumdaki kullanıcıyı, değilse giriş biletindeki kullanıcıyı döner.
    /// tuket false ise bilet tüketilmez, ömrü yenilenir.
    /// </summary>
    private string? KullaniciCoz(string? bilet, bool tuket)
    {
        // A signed-in session always takes priority over any ticket in the body.
        if (User.Identity?.IsAuthenticated == true) return User.Identity.Name;
        if (string.IsNullOrWhiteSpace(bilet)) return null;
        // The remember-me flag is read first so that a renewed ticket keeps the same session
        // length.
        var uzun = _ikiAdimli.BiletUzunMu(bilet);                     // aşama 1'in oturum süresini koru
        var kullaniciAdi = _ikiAdimli.BiletiCoz(bilet);
        if (kullaniciAdi is not null && !tuket)
            _ikiAdimli.BiletiYenile(bilet, kullaniciAdi, uzun);       // tüketilmiyor, ömrü yenileniyor
        return kullaniciAdi;
    }

    [AllowAnonymous]   // login aşama 2'de geçici biletle de çağrılır
    [HttpPost("2fa/enable")]
    public async Task<IActionResult> IkiAdimliAc([FromBody] IkiAdimliKurulumIstek istek)
    {
        // uzunBilet aşama 1'deki "beni hatırla" seçimi — oturum açılırken süre korunur
        var uzunBilet = _ikiAdimli.BiletUzunMu(istek.Ticket);
        // Passing true means the ticket is not renewed here, because this call finishes the flow.
        var kullaniciAdi = KullaniciCoz(istek.Ticket, true);
        if (kullaniciAdi is null) return Unauthorized(new ApiResponse<string>("Oturum bulunamadı."));
        // The secret comes from the client, as returned by 2fa/setup.
        if (string.IsNullOrWhiteSpace(istek.Secret)) return BadRequest(new ApiResponse<string>("Anahtar eksik."));

        // The code is checked against the client-supplied secret before any account lookup. This
        // proves the authenticator was set up with that secret.
        if (!_ikiAdimli.KodGecerliMi(kullaniciAdi, istek.Secret, istek.Code))
            return BadRequest(new ApiResponse<string>("Kod doğrulanamadı. Telefonun saatinin doğru olduğundan emin olun."));

        var appUser = await _db.AppUsers
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Username == kullaniciAdi && u.IsActive);
        // Inactive accounts are refused here even when they hold a valid ticket.
        if (appUser is null) return Unauthorized();

        // Kurulu hesapta giriş bileti ile yeniden kurulum yapılamaz.
        if (appUser.TotpEnabled && User.Identity?.IsAuthenticated != true)
        {
            // This blocks a ticket holder from replacing an existing authenticator with one of
            // their own.
            _logger.LogWarning("[2FA] Kurulu hesap icin bilet ile yeniden kurulum denendi: {User} IP={Ip}", appUser.Username, IstemciIp);
            await _islemLog.YazAsync("2fa.yeniden-kurulum-reddedildi", "Kullanıcı", null, appUser.Username,
                "Kurulu hesap icin giris bileti ile yeniden kurulum denendi", null, null, "hata", appUser.Username, IstemciIp, HttpContext.RequestAborted);
            return BadRequest(new ApiResponse<string>("Iki adimli dogrulama bu hesapta zaten kurulu. Telefonunuzu degistirdiyseniz, girebiliyorsaniz Profilim ekranindan yeniden kurun; giremiyorsaniz yoneticinizden sifirlama isteyin."));
        }

        // Kurulu hesapta oturum tek başına YETMEZ — hesap parolasıyla yeniden doğrulama.
        var yenidenKurulum = appUser.TotpEnabled;
        // Replacing an existing setup always requires the account password, even in a signed-in
        // session.
        if (yenidenKurulum)
        {
            var parolaHatasi = await ParolaDogrulaAsync(appUser, istek.Password);
            if (parolaHatasi is not null)
            {
                await _islemLog.YazAsync("2fa.yeniden-kurulum-reddedildi", "Kullanıcı", null, appUser.Username,
                    "Yeniden kurulumda parola dogrulanamadi", null, null, "hata", appUser.Username, IstemciIp, HttpContext.RequestAborted);
                return BadRequest(new ApiResponse<string>(parolaHatasi));
            }
        }

        // Telefon kaybı/arızası için tek kullanımlık kurtarma kodları — yalnız hash'i tutulur,
        // ham kodlar yalnızca bu yanıtta döner.
        var kurtarma = IkiAdimliServisi.KurtarmaKodlariUret();
        // The new secret replaces any previous one, and the new set of recovery hashes replaces
        // every old recovery code.
        appUser.TotpSecret = istek.Secret;
        appUser.TotpEnabled = true;
        appUser.TotpRecovery = string.Join(",", kurtarma.Select(IkiAdimliServisi.KodHash));
        // This is saved before the session is opened. OturumAcAsync then saves again for
        // LastLoginAt.
        await _db.SaveChangesAsync();

        await _islemLog.YazAsync(yenidenKurulum ? "2fa.yeniden-kuruldu" : "2fa.acildi", "Kullanıcı", null, appUser.Username,
            yenidenKurulum
                ? "Dogrulayici yeniden baglandi (telefon degisimi); eski anahtar ve kurtarma kodlari gecersiz"
                : "Iki adimli dogrulama etkinlestirildi",
            null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);

        // Oturum açık değilse (login aşama 2 sonrası kurulum) oturum aç
        bool oturumAcildi = false;
        // An existing session is left as it is, so the cookie's role and permission claims are not
        // refreshed by this call.
        if (User.Identity?.IsAuthenticated != true)
        {
            await OturumAcAsync(appUser, uzunBilet);
            oturumAcildi = true;
        }
        var izinler2 = await _permissions.GetPermissionsAsync(appUser.Username);
        // The raw recovery codes appear only in this response. Only their hashes are stored.
        return Ok(new
        {
            recoveryCodes = kurtarma,
            oturumAcildi,
            // Mobil oturum bilgisi (roller/izinler) kurulum yanıtından okunur — düz girişle aynı şekil.
            loggedIn = new LoginResponse
            {
                Username = appUser.Username,
                DisplayName = appUser.DisplayName,
                Email = appUser.Email,
                Roles = appUser.UserRoles.Select(ur => ur.Role.Name).ToList(),
                Permissions = [.. izinler2]
            }
        });
    }

    /// <summary>
    /// This shows the existing secret so a second device can produce the same codes. No new secret
    /// is created.
    /// </summary>
    [Authorize]
    [HttpPost("2fa/ikinci-cihaz")]
    public async Task<IActionResult> IkiAdimliIkinciCihaz([FromBody] IkiAdimliKurulumIstek istek)
    {
        var kullaniciAdi = User.Identity?.Name;
        if (kullaniciAdi is null) return Unauthorized();
        var appUser = await _db.AppUsers.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Username == kullaniciAdi, HttpContext.RequestAborted);
        // The secret must exist because it is returned as is, not regenerated.
        if (appUser is null || !appUser.TotpEnabled || string.IsNullOrWhiteSpace(appUser.TotpSecret))
            return BadRequest(new ApiResponse<string>("İki adımlı doğrulama kurulu değil."));

        // Mevcut anahtarı göstermek de parola ister; çalınan oturum anahtarı sessizce okuyamasın.
        var parolaHatasi = await ParolaDogrulaAsync(appUser, istek.Password);
        // A wrong password is audited and refused before the secret is read into the response.
        if (parolaHatasi is not null)
        {
            await _islemLog.YazAsync("2fa.ikinci-cihaz-reddedildi", "Kullanıcı", null, appUser.Username,
                "Ikinci cihaz karekodu icin parola dogrulanamadi", null, null, "hata", appUser.Username, IstemciIp, HttpContext.RequestAborted);
            return BadRequest(new ApiResponse<string>(parolaHatasi));
        }

        var orgEntity = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "OrganizationName", HttpContext.RequestAborted);
        var orgAdi = orgEntity?.Value;
        if (string.IsNullOrWhiteSpace(orgAdi)) orgAdi = "Talvirio";
        // İkinci cihaz: aynı anahtardan üretilen kodlar her iki cihazda da tutar.
        var otpAuth = IkiAdimliServisi.OtpAuthAdresi(appUser.Username, appUser.TotpSecret!, orgAdi);
        // The fact that the existing secret was displayed is audited before it is returned.
        await _islemLog.YazAsync("2fa.ikinci-cihaz", "Kullanıcı", null, appUser.Username,
            "Mevcut dogrulayici anahtarinin karekodu ikinci cihaz icin goruntulendi", null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);
        // This response contains the live secret in readable form and as a QR data URL.
        return Ok(new
        {
            manualCode = IkiAdimliServisi.Okunakli(appUser.TotpSecret!),
            otpAuthUri = otpAuth,
            qrPngDataUrl = IkiAdimliServisi.QrVeriAdresi(otpAuth),
            username = appUser.Username
        });
    }

    /// <summary>
    /// The current TOTP code is required. Recovery codes are not accepted on this path.
    /// </summary>
    [Authorize]
    [HttpPost("2fa/disable")]
    public async Task<IActionResult> IkiAdimliKapat([FromBody] IkiAdimliIstek istek)
    {
        var kullaniciAdi = User.Identity?.Name;
        if (kullaniciAdi is null) return Unauthorized();

        // Kullanıcı kendi iki adımlı doğrulamasını kapatır: mevcut kod doğrulanır, kurtarma kodları da silinir.
        var appUser = await _db.AppUsers
            .FirstOrDefaultAsync(u => u.Username == kullaniciAdi);
        // Both a missing account and TOTP already being off return the same "already off" message.
        if (appUser is null || !appUser.TotpEnabled) return BadRequest(new ApiResponse<string>("Zaten kapalı."));

        // The code is checked before the policy check. A wrong code gets "code wrong" even when
        // 2FA is mandatory.
        if (!_ikiAdimli.KodGecerliMi(kullaniciAdi, appUser.TotpSecret ?? "", istek.Code))
            return BadRequest(new ApiResponse<string>("Doğrulama kodu hatalı."));

        var izinler = await _permissions.GetPermissionsAsync(kullaniciAdi);
        // When policy requires 2FA for this user's permissions, turning it off is refused even
        // with a valid code.
        if (await _ikiAdimli.ZorunluMuAsync(kullaniciAdi, izinler, HttpContext.RequestAborted))
            return BadRequest(new ApiResponse<string>("Politika gereği iki adımlı doğrulama zorunlu, kapatılamaz."));

        // The secret and the recovery codes are cleared together, so a later setup starts from
        // nothing.
        appUser.TotpEnabled = false;
        appUser.TotpSecret = null;
        appUser.TotpRecovery = null;
        await _db.SaveChangesAsync();

        await _islemLog.YazAsync("2fa.kapatildi", "Kullanıcı", null, appUser.Username, "Kullanici kendi iki adimli dogrulamasini kapatti", null, null, "ok", appUser.Username, IstemciIp, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Reports whether TOTP is on, whether policy requires it, and how many recovery codes remain.
    /// </summary>
    [Authorize]
    [HttpGet("2fa/durum")]
    public async Task<IActionResult> IkiAdimliDurum()
    {
        var kullaniciAdi = User.Identity?.Name;
        if (kullaniciAdi is null) return Unauthorized();
        var appUser = await _db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == kullaniciAdi);
        if (appUser is null) return Unauthorized();

        var izinler = await _permissions.GetPermissionsAsync(kullaniciAdi);
        var zorunlu = await _ikiAdimli.ZorunluMuAsync(kullaniciAdi, izinler, HttpContext.RequestAborted);
        // Counts the stored recovery hashes that are left. A null or empty value gives 0.
        var kalanKurtarma = (appUser.TotpRecovery ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
        return Ok(new { acik = appUser.TotpEnabled, zorunlu, kalanKurtarmaKodu = kalanKurtarma });
    }

    /// <summary>
    /// Hesap parolasını doğrular: AD kullanıcısı AD parolasıyla, yerel kullanıcı parola hash'iyle.
    /// Hata varsa yanıt metni, yoksa null döner.
    /// </summary>
    private async Task<string?> ParolaDogrulaAsync(MerkezKontrol.Server.Data.Entities.AppUserEntity kullanici, string? parola)
    {
        // An empty password returns the reconnect message, which also serves the second-device
        // endpoint.
        if (string.IsNullOrEmpty(parola))
            return "Dogrulayiciyi yeniden baglamak icin hesap parolanizi girin.";
        // Directory accounts are checked with a fresh bind and never against a local hash.
        if (kullanici.IsAdUser)
        {
            try
            {
                var sonuc = await _adService.AuthenticateAsync(kullanici.Username, parola);
                if (!sonuc.IsAuthenticated) return "Parola hatali.";
            }
            catch (Exception ex)
            {
                // An unreachable directory gives a retry message instead of "wrong password", so
                // the caller can tell the two apart.
                _logger.LogError(ex, "[2FA] Yeniden kurulumda dizin hizmetine ulasilamadi: {User}", kullanici.Username);
                return "Dizin hizmetine ulaşılamadı, tekrar deneyin.";
            }
            return null;
        }
        // A local account without a stored hash is reported as a wrong password.
        if (kullanici.PasswordHash is null || !AuthSeedService.VerifyPassword(parola, kullanici.PasswordHash))
            return "Parola hatali.";
        return null;
    }

    /// <summary>Cookie oturumu açar; beniHatirla ise 7 gün, değilse 8 saat geçerli.</summary>
    private async Task OturumAcAsync(AppUserEntity appUser, bool beniHatirla = false)
    {
        // This SaveChangesAsync also flushes other pending changes on the tracked entity, such as
        // the directory DisplayName or a rehashed password.
        appUser.LastLoginAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync();

        // UserRoles and each Role must already be loaded, and every caller loads them first.
        var roles = appUser.UserRoles.Select(ur => ur.Role.Name).ToList();

        var permissions = await _permissions.GetPermissionsAsync(appUser.Username);

        // Permissions go into one comma-joined claim taken at sign-in. Later role changes reach
        // the cookie only on the next sign-in.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, appUser.Id.ToString()),
            new(ClaimTypes.Name, appUser.Username),
            new(ClaimTypes.GivenName, appUser.DisplayName),
            new(ClaimTypes.Email, appUser.Email),
            new("permissions", string.Join(",", permissions)),
            new("giris", DateTimeOffset.UtcNow.ToString("O"))   // girişin sunucu zamanı
        };
        // ChangePassword checks this claim to keep the 7-day lifetime when it reissues the cookie.
        if (beniHatirla) claims.Add(new("oturum", "uzun"));   // beni hatırla: 7 gün

        foreach (var role in roles)
            claims.Add(new(ClaimTypes.Role, role));

        var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        // IsPersistent is always true, so even the 8-hour cookie survives a browser restart.
        // ExpiresUtc sets the session length.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(claimsIdentity),
            new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.Add(beniHatirla ? TimeSpan.FromDays(7) : TimeSpan.FromHours(8))
            });
    }
}
