/*
 * Serves the panel's HTTP API for local and directory-backed users, roles, per-user facility
 * scope, directory group-to-role mappings and two-step login reset. Nearly every action first
 * checks a named permission through HasPermission, then applies a scope rule: KendiTesisleriAsync
 * returns null for an unlimited caller, or the caller's facility IDs. YonetimEngeliAsync and
 * RolEngeliAsync use that list to block limited callers from touching users or roles outside it.
 * Role and user links are rewritten by removing all old rows and adding new ones, and most writes
 * end with an audit entry through islemLog. Active Directory lookups go through PrincipalContext
 * on the current domain and degrade to empty or error rows instead of throwing.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Panel kullanıcı ve rol yönetimi.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class UsersController(
    MerkezKontrolDbContext db,
    IActiveDirectoryService adService,
    PermissionService permissions,
    KapsamServisi kapsam,
    IslemLogServisi islemLog,
    ParolaPolitikaServisi parolaPolitika) : ControllerBase
{

    // -- Kullanicilar --

    // -- Kapsam kurali ------------------------------------------------------------
    // Sinirli (tesis kapsamli) bir yonetici yalnizca TUM tesisleri kendi kapsaminda
    // olan bir kullaniciyi duzenleyebilir. Sinirsiz olanlar icin yalnizca yetki
    // denetimi gecerli kalir (users.manage).

    /// <summary>Cagiranin yetkili tesis listesi; null = sinirsiz.</summary>
    private Task<List<int>?> KendiTesisleriAsync()
        => kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

    /// <summary>
    /// Hedef kullanicinin en az bir tesisi cagiranin kendi kapsami disindaysa yazma hatasi;
    /// degilse null. Sinirsiz cagiranlar icin hicbir zaman engellemez.
    /// </summary>
    private async Task<string?> YonetimEngeliAsync(int hedefKullaniciId)
    {
        // A null list means the caller has no facility rows and is unlimited, so no target-based
        // check applies.
        var kendi = await KendiTesisleriAsync();
        if (kendi == null) return null; // sinirsiz yonetici her seyi yonetir

        // Loads only the target's facility IDs; an empty result means the target itself is
        // unlimited.
        var hedefTesisleri = await db.UserFacilities
                                     .Where(f => f.UserId == hedefKullaniciId)
                                     .Select(f => f.FacilityId)
                                     .ToListAsync(HttpContext.RequestAborted);

        // Hedef "sinirsiz" (hic tesis kaydi yok): cagiranin kapsaminda degil.
        if (hedefTesisleri.Count == 0)
            return "Bu kullanıcının kapsamı sınırsız (merkez yöneticisi). Yalnızca sınırsız yetkili bir yönetici düzenleyebilir.";

        // Example: caller scope {1,2}, target facilities {2,3}; Except yields {3}, so the edit is
        // refused. Target {1,2} or {2} yields an empty set and passes.
        var disaridaki = hedefTesisleri.Except(kendi).ToList();
        return disaridaki.Count == 0
            ? null
            : "Bu kullanıcı sizin tesislerinizin dışında da yetkili. Düzenlemesi için sınırsız yetkili bir yönetici gerekir.";
    }

    /// <summary>
    /// Sinirli (tesis kapsamli) cagiranin yetki disi rol atamasini engeller;
    /// engel varsa Turkce mesaj, yoksa null. Sinirsiz cagiran icin denetim yapilmaz.
    /// - Sistem rolleri (IsSystem) yalnizca sinirsiz cagiran tarafindan atanabilir.
    /// - Sinirli cagiran yalnizca kendi sahip oldugu yetkilerden olusan rolleri
    ///   atayabilir; "*" (tam yetki) iceren roller her zaman engellenir.
    /// </summary>
    private async Task<string?> RolEngeliAsync(List<int> roleIds)
    {
        // Unlimited callers and empty role lists pass without any database query.
        var kendi = await KendiTesisleriAsync();
        if (kendi == null || roleIds.Count == 0) return null;

        // A missing identity name is sent as the empty string.
        var kendiYetkiler = await permissions.GetPermissionsAsync(User.Identity?.Name ?? "");
        // Role IDs with no matching row are not returned here and so produce no message.
        var roller = await db.AppRoles
            .Include(r => r.RolePermissions)
            .Where(r => roleIds.Contains(r.Id))
            .ToListAsync(HttpContext.RequestAborted);

        // Returns on the first offending role, so only one role is reported per request.
        foreach (var rol in roller)
        {
            // Any role flagged IsSystem is refused for a limited caller, whatever permissions it
            // holds.
            if (rol.IsSystem)
                return "\"" + rol.Name + "\" rolünü yalnızca sınırsız yetkili bir yönetici verebilir.";

            // A "*" entry is always listed as missing, even if the caller's own set contains "*";
            // any other entry is missing when the caller's set lacks it.
            var eksik = rol.RolePermissions
                .Select(p => p.Permission)
                .Where(perm => perm == "*" || !kendiYetkiler.Contains(perm))
                .ToList();
            // At most three missing permissions are named in the message.
            if (eksik.Count > 0)
                return $"\"{rol.Name}\" rolü sizde olmayan yetkiler içeriyor ({string.Join(", ", eksik.Take(3))}). "
                       + "Kendi yetkilerinizin ötesinde bir rol atayamazsınız.";
        }
        // Every requested role is within the caller's own permissions.
        return null;
    }

    /// <summary>
    /// Returns every user with roles and facilities; limited callers see a filtered subset.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetUsers()
    {
        // Viewing needs users.view; users.manage alone is not enough for this listing.
        if (!await HasPermission("users.view")) return Forbid();

        // Projection and ordering by display name run in the database before any scope filtering.
        var users = await db.AppUsers
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .OrderBy(u => u.DisplayName)
            .Select(u => new
            {
                u.Id,
                u.Username,
                u.DisplayName,
                u.Email,
                u.Phone,
                u.IsAdUser,
                u.IsActive,
                u.CreatedAt,
                u.LastLoginAt,
                Roles = u.UserRoles.Select(ur => new { ur.Role.Id, ur.Role.Name }).ToList()
            })
            .ToListAsync();

        // Loads all user-facility pairs with facility details in one query; it feeds both the
        // scope filter and each user's Facilities list.
        var kapsamlar = await db.UserFacilities
            .Join(db.Facilities, uf => uf.FacilityId, f => f.Id,
                (uf, f) => new { uf.UserId, f.Id, f.Name, f.Code, f.IsActive })
            .ToListAsync();

        // Filtering happens in memory after both queries, so the full user list is always fetched.
        var kendi = await KendiTesisleriAsync();
        if (kendi != null)
        {
            // Sinirli yonetici yalnizca tum tesisleri kendi kapsaminda olan kullanicilari gorur.
            var gorunur = kapsamlar.Where(k => kendi.Contains(k.Id)).Select(k => k.UserId).ToHashSet();
            // Example: caller scope {1,2}; a user on {1} stays, a user on {1,3} is dropped via
            // disTesisi, and a user with no facilities is dropped because they are never in
            // gorunur.
            var disTesisi = kapsamlar.Where(k => !kendi.Contains(k.Id)).Select(k => k.UserId).ToHashSet();
            users = users.Where(u => gorunur.Contains(u.Id) && !disTesisi.Contains(u.Id)).ToList();
        }

        // Rebuilds each row to attach the user's facilities from the already loaded kapsamlar
        // list.
        return Ok(users.Select(u => new
        {
            u.Id,
            u.Username,
            u.DisplayName,
            u.Email,
            u.Phone,
            u.IsAdUser,
            u.IsActive,
            u.CreatedAt,
            u.LastLoginAt,
            u.Roles,
            Facilities = kapsamlar
                .Where(k => k.UserId == u.Id)
                .Select(k => new { k.Id, k.Name, k.Code, k.IsActive })
                .ToList()
        }));
    }

    /// <summary>
    /// Creates a local or directory user, assigns roles and, for a limited caller, copies that
    /// caller's facility scope.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateUser([FromBody] CreateUserRequest req)
    {
        // Username uniqueness is checked before any other validation.
        if (!await HasPermission("users.manage")) return Forbid();
        if (await db.AppUsers.AnyAsync(u => u.Username == req.Username))
            return BadRequest(new { message = "Bu kullanici adi zaten kayitli." });

        // Sinirli yoneticinin actigi kullanici, onun tesis kapsamini devralir.
        var kendiTesisler = await KendiTesisleriAsync();
        // Duplicates are removed for the check only; the insert loop below uses req.RoleIds as
        // sent.
        var rolEngeli = await RolEngeliAsync((req.RoleIds ?? new List<int>()).Distinct().ToList());
        if (rolEngeli != null) return BadRequest(new { message = rolEngeli });

        // Directory users carry no local password, so the policy only applies to local accounts.
        if (!req.IsAdUser)
        {
            // The policy is loaded first and ParolaKurali.Hata gets the username as well, so the
            // rule can depend on it.
            var politika = await parolaPolitika.PolitikaAsync(HttpContext.RequestAborted);
            var parolaHatasi = ParolaKurali.Hata(req.Password, politika, req.Username);
            if (parolaHatasi != null) return BadRequest(new { message = parolaHatasi });
        }

        // Directory users get a null hash and null password-change time; local users are stamped
        // with Saat.Simdi.
        var user = new AppUserEntity
        {
            Username = req.Username,
            DisplayName = req.DisplayName,
            Email = req.Email,
            Phone = req.Phone,
            IsAdUser = req.IsAdUser,
            PasswordHash = req.IsAdUser ? null : AuthSeedService.HashPassword(req.Password),
            ParolaDegisme = req.IsAdUser ? null : Saat.Simdi,
            IsActive = true
        };
        // The first save is needed so user.Id is assigned before the role and facility rows
        // reference it.
        db.AppUsers.Add(user);
        await db.SaveChangesAsync();

        // Roles are only written when at least one ID was sent.
        if (req.RoleIds is { Count: > 0 })
        {
            foreach (var roleId in req.RoleIds)
                db.AppUserRoles.Add(new AppUserRoleEntity { UserId = user.Id, RoleId = roleId });
            await db.SaveChangesAsync();
        }

        // An unlimited creator leaves the new user without facility rows, which makes that user
        // unlimited too.
        if (kendiTesisler != null)
        {
            // The new user receives exactly the creator's facilities, recorded with the creator's
            // name.
            foreach (var tesisId in kendiTesisler)
                db.UserFacilities.Add(new UserFacilityEntity
                {
                    UserId = user.Id,
                    FacilityId = tesisId,
                    CreatedBy = User.Identity?.Name ?? ""
                });
            await db.SaveChangesAsync();
            // Called after the UserFacilities rows have been saved, as after every scope change in
            // this controller.
            kapsam.Temizle();
        }

        // The audit record lists role IDs as sent, with no previous state.
        await islemLog.YazAsync("kullanici.ekle", "Kullanıcı", null, user.Username,
            "Yeni panel kullanıcısı (" + (user.IsAdUser ? "etki alanı" : "yerel") + ")",
            null,
            $"Ad={user.DisplayName} E-posta={user.Email} Roller={string.Join(",", req.RoleIds ?? new List<int>())}",
            "ok", null, null, HttpContext.RequestAborted);
        // tesisSayisi is 0 when the creator is unlimited, because kendiTesisler is null.
        return Ok(new { id = user.Id, tesisSayisi = kendiTesisler?.Count ?? 0 });
    }

    /// <summary>
    /// Updates profile fields, optionally the password, and replaces all role assignments.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateUser(int id, [FromBody] UpdateUserRequest req)
    {
        // Order matters: permission, existence, then scope; a missing user gives 404 before the
        // scope check runs.
        if (!await HasPermission("users.manage")) return Forbid();
        var user = await db.AppUsers.Include(u => u.UserRoles).FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return NotFound();
        var engel = await YonetimEngeliAsync(id);
        // Scope refusals use 403 with a message body rather than Forbid, so the client can show
        // the reason.
        if (engel != null) return StatusCode(403, new { message = engel });

        // Varsayilan admin hesabi pasiflestirilemez ve sistem rolunu kaybetmez.
        var varsayilanAdmin = user.Username == "admin";
        // The previous active flag is captured before overwriting, for the before/after audit
        // values.
        var eskiAktif = user.IsActive;
        user.DisplayName = req.DisplayName;
        user.Email = req.Email;
        user.Phone = req.Phone;
        // For "admin" the requested IsActive is ignored and the account stays active.
        user.IsActive = varsayilanAdmin || req.IsActive;

        // An empty or null NewPassword means no change; directory users are skipped even if one is
        // sent.
        if (!string.IsNullOrEmpty(req.NewPassword) && !user.IsAdUser)
        {
            // HataAsync validates against the stored user, then UygulaAsync applies the new
            // password; a validation error returns before anything is saved here.
            var parolaHatasi = await parolaPolitika.HataAsync(user, req.NewPassword, HttpContext.RequestAborted);
            if (parolaHatasi != null) return BadRequest(new { message = parolaHatasi });
            await parolaPolitika.UygulaAsync(user, req.NewPassword, HttpContext.RequestAborted);
        }

        // Null role lists become empty, so sending no roles strips every role, apart from the
        // admin rule below.
        var roleIds = (req.RoleIds ?? new List<int>()).Distinct().ToList();
        var rolEngeli = await RolEngeliAsync(roleIds);
        if (rolEngeli != null) return BadRequest(new { message = rolEngeli });

        // The first IsSystem role found is added back for "admin" if the request left it out.
        if (varsayilanAdmin)
        {
            var sistemRolu = await db.AppRoles.FirstOrDefaultAsync(r => r.IsSystem);
            if (sistemRolu != null && !roleIds.Contains(sistemRolu.Id))
                roleIds.Add(sistemRolu.Id);
        }

        // Old role IDs are captured before RemoveRange, for the audit entry.
        var eskiRoller = string.Join(",", user.UserRoles.Select(r => r.RoleId));
        // All current links are removed and the new set added, committed in one SaveChangesAsync.
        db.AppUserRoles.RemoveRange(user.UserRoles);
        foreach (var roleId in roleIds)
            db.AppUserRoles.Add(new AppUserRoleEntity { UserId = user.Id, RoleId = roleId });
        await db.SaveChangesAsync();

        // The summary only notes whether a password was sent, not whether it was a directory user.
        await islemLog.YazAsync("kullanici.guncelle", "Kullanıcı", null, user.Username,
            string.IsNullOrEmpty(req.NewPassword) ? "Kullanıcı güncellendi" : "Kullanıcı güncellendi (parola değişti)",
            $"Aktif={eskiAktif} Roller={eskiRoller}",
            $"Aktif={user.IsActive} Roller={string.Join(",", roleIds)} Ad={user.DisplayName}",
            "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Deletes a user after the permission, existence, admin and scope checks.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteUser(int id)
    {
        if (!await HasPermission("users.manage")) return Forbid();
        var user = await db.AppUsers.Include(u => u.UserRoles).FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return NotFound();
        // This check comes before the scope check, so "admin" is refused to every caller.
        if (user.Username == "admin")
            return BadRequest(new { message = "Varsayilan admin silinemez." });
        var engel = await YonetimEngeliAsync(id);
        if (engel != null) return StatusCode(403, new { message = engel });

        // Role links are removed explicitly together with the user in a single save.
        db.AppUserRoles.RemoveRange(user.UserRoles);
        db.AppUsers.Remove(user);
        await db.SaveChangesAsync();
        // The before value keeps name and e-mail, read from the entity after deletion.
        await islemLog.YazAsync("kullanici.sil", "Kullanıcı", null, user.Username, "Panel kullanıcısı silindi",
            "Ad=" + user.DisplayName + " E-posta=" + user.Email, null,
            "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>Etki alaninda gorunen ada gore kullanici arar (en fazla 20 sonuc).</summary>
    [HttpGet("search-ad")]
    public async Task<IActionResult> SearchAd([FromQuery] string? query)
    {
        // Searches the domain by display name for up to 20 users.
        if (!await HasPermission("users.manage")) return Forbid();
        // Queries shorter than two characters return an empty array without contacting the
        // directory.
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            return Ok(Array.Empty<object>());

        try
        {
            using var context = new PrincipalContext(ContextType.Domain);
            // Example: query "ali" becomes the pattern "*ali*", matching any display name
            // containing it.
            var filtre = new UserPrincipal(context) { DisplayName = "*" + query + "*" };
            using var searcher = new PrincipalSearcher(filtre);
            // Take(20) stops the enumeration after 20 results; a missing display name falls back
            // to the account name.
            var sonuc = searcher.FindAll()
                .OfType<UserPrincipal>()
                .Take(20)
                .Select(u => new
                {
                    Username = u.SamAccountName,
                    DisplayName = u.DisplayName ?? u.SamAccountName,
                    Email = u.EmailAddress ?? "",
                    Phone = AdTelefon(u)
                })
                .ToList();
            return Ok(sonuc);
        }
        catch (Exception ex)
        {
            // Failures still return 200 with one row whose empty Username marks it as an error and
            // whose DisplayName carries the translated message.
            return Ok(new[]
            {
                new { Username = "", DisplayName = "AD arama hatasi: " + HataCevirici.Turkce(ex), Email = "", Phone = "" }
            });
        }
    }

    /// <summary>Once cep, sonra sabit telefon ozniteligini okur; yoksa standart telefon alanina duser.</summary>
    private static string AdTelefon(UserPrincipal u)
    {
        // Lookup order: mobile attribute, then telephoneNumber, then VoiceTelephoneNumber; found
        // values are trimmed.
        try
        {
            // Only a DirectoryEntry underlying object exposes raw attributes; anything else falls
            // through to the standard field.
            if (u.GetUnderlyingObject() is DirectoryEntry giris)
            {
                var mobil = giris.Properties["mobile"]?.Value?.ToString();
                if (!string.IsNullOrWhiteSpace(mobil)) return mobil.Trim();
                var sabit = giris.Properties["telephoneNumber"]?.Value?.ToString();
                if (!string.IsNullOrWhiteSpace(sabit)) return sabit.Trim();
            }
        }
        catch
        {
            // Dizin ozniteligi okunamazsa standart telefon alani kullanilir.
        }
        // Returns the empty string when no number is found anywhere.
        return u.VoiceTelephoneNumber ?? "";
    }

    /// <summary>Aktif AD kullanicilarinin bos e-posta/telefon alanlarini dizinden doldurur.</summary>
    [HttpPost("ad-bilgilerini-tamamla")]
    [RequirePermission("users.manage")]
    public async Task<IActionResult> AdBilgileriniTamamla()
    {
        // Candidates are active directory users with an e-mail or phone exactly equal to the empty
        // string; null values do not match.
        var adaylar = await db.AppUsers
            .Where(u => u.IsAdUser && u.IsActive && (u.Email == "" || u.Phone == ""))
            .ToListAsync(HttpContext.RequestAborted);
        // Returns early with zero counts so no directory connection is opened.
        if (adaylar.Count == 0)
            return Ok(new { bakilan = 0, guncellenen = 0, bulunamayan = 0, mesaj = "Tamamlanacak boş alan yok." });

        // guncellenen counts users with at least one field filled; bulunamayan counts accounts
        // missing from the directory.
        var guncellenen = 0;
        var bulunamayan = 0;
        var degisenler = new List<string>();
        try
        {
            // One domain context serves the whole loop; each looked-up principal is disposed per
            // iteration.
            using var context = new PrincipalContext(ContextType.Domain);
            foreach (var aday in adaylar)
            {
                // Users are matched by treating the stored Username as the sAMAccountName.
                using var adKullanici = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, aday.Username);
                if (adKullanici == null)
                {
                    bulunamayan++;
                    continue;
                }

                var degisti = false;
                // Only empty fields are filled; existing values are never overwritten.
                if (aday.Email == "" && !string.IsNullOrWhiteSpace(adKullanici.EmailAddress))
                {
                    aday.Email = adKullanici.EmailAddress.Trim();
                    degisti = true;
                }
                if (aday.Phone == "")
                {
                    var telefon = AdTelefon(adKullanici);
                    if (!string.IsNullOrWhiteSpace(telefon))
                    {
                        aday.Phone = telefon;
                        degisti = true;
                    }
                }
                // A user found in the directory but without e-mail or phone counts as neither
                // updated nor missing.
                if (degisti)
                {
                    guncellenen++;
                    degisenler.Add(aday.Username);
                }
            }
            // One save at the end commits every change; if the directory fails mid-loop, the catch
            // returns before saving.
            if (guncellenen > 0)
                await db.SaveChangesAsync(HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            // Directory errors become 400 with a translated message and no audit entry.
            return BadRequest(new { message = "Dizin hizmetine ulasilamadi: " + HataCevirici.Turkce(ex) });
        }

        // The audit text lists at most 30 changed usernames.
        await islemLog.YazAsync("kullanici.ad-bilgi-tamamla", "Kullanıcı", null, null,
            $"{adaylar.Count} kullanici tarandi, {guncellenen} tanesinin bos e-posta/telefon alani "
            + $"AD'den dolduruldu: {string.Join(", ", degisenler.Take(30))}",
            null, null, "ok", null, null, HttpContext.RequestAborted);
        // Example: 10 scanned, 6 filled, 2 missing gives "10 kullanıcı tarandı, 6 ... dolduruldu,
        // 2 kullanıcı AD'de bulunamadı."
        return Ok(new
        {
            bakilan = adaylar.Count,
            guncellenen,
            bulunamayan,
            mesaj = $"{adaylar.Count} kullanıcı tarandı, {guncellenen} tanesinin eksik bilgisi dolduruldu"
                      + (bulunamayan > 0 ? $", {bulunamayan} kullanıcı AD'de bulunamadı." : ".")
        });
    }

    /// <summary>Kullanicinin tesis kapsamini ayarlar; bos liste = sinirsiz.</summary>
    [HttpPut("{id}/facilities")]
    public async Task<IActionResult> SetFacilities(int id, [FromBody] List<int>? facilityIds,
        [FromServices] KapsamServisi kapsam, [FromServices] ILogger<UsersController> logger)
    {
        // The injected kapsam parameter takes the place of the constructor service within this
        // method.
        if (!await HasPermission("users.manage")) return Forbid();
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return NotFound(new { message = "Kullanici bulunamadi." });

        // Duplicates are removed; a null body is treated as an empty list, which means unlimited.
        var istenen = (facilityIds ?? new List<int>()).Distinct().ToList();
        var kendiKapsam = await KendiTesisleriAsync();
        // Limited callers must pass the target scope check, may not grant unlimited scope, and may
        // grant only their own facilities.
        if (kendiKapsam != null)
        {
            var engel = await YonetimEngeliAsync(id);
            if (engel != null) return StatusCode(403, new { message = engel });
            if (istenen.Count == 0)
                return StatusCode(403, new { message = "Sınırsız kapsam (tesis seçmeden) veremezsiniz. En az bir tesis seçin." });
            // Example: caller {1,2}, request {2,4}; Except leaves {4}, so the request is refused.
            if (istenen.Except(kendiKapsam).Any())
                return StatusCode(403, new { message = "Yalnızca kendi tesislerinize kapsam verebilirsiniz." });
        }

        // Every requested ID must exist; an empty request skips this check.
        if (istenen.Count > 0)
        {
            var varOlanlar = await db.Facilities.Where(f => istenen.Contains(f.Id)).Select(f => f.Id).ToListAsync();
            var eksikler = istenen.Except(varOlanlar).ToList();
            if (eksikler.Count > 0)
                return BadRequest(new { message = "Bulunamayan tesis: " + string.Join(", ", eksikler) });
        }

        // The old rows are loaded first so their IDs stay available for the "before" audit text
        // after removal.
        var mevcut = await db.UserFacilities.Where(f => f.UserId == id).ToListAsync();
        db.UserFacilities.RemoveRange(mevcut);
        foreach (var tesisId in istenen)
            db.UserFacilities.Add(new UserFacilityEntity
            {
                UserId = id,
                FacilityId = tesisId,
                CreatedBy = User.Identity?.Name ?? ""
            });
        // Removal and inserts commit together, so the user is never left with a partial scope.
        await db.SaveChangesAsync();
        kapsam.Temizle();

        // Written at warning level so scope changes stand out in the log; empty means unlimited.
        logger.LogWarning("[KAPSAM] {Hedef} kullanicisinin kapsami guncellendi: {Tesisler} (yapan: {Yapan})",
            user.Username,
            istenen.Count == 0 ? "SINIRSIZ" : string.Join(", ", istenen),
            User.Identity?.Name ?? "?");

        // Facility names are resolved after saving; IDs whose facility has no name row simply drop
        // out of the joined text.
        var tesisAdlari = istenen.Count == 0
            ? "SINIRSIZ (tüm tesisler)"
            : string.Join(", ", await db.Facilities
                .Where(f => istenen.Contains(f.Id))
                .Select(f => f.Name)
                .ToListAsync(HttpContext.RequestAborted));
        // mevcut entities keep their FacilityId in memory after removal, so the previous names can
        // still be looked up.
        var oncekiAdlar = mevcut.Count == 0
            ? "SINIRSIZ (tüm tesisler)"
            : string.Join(", ", await db.Facilities
                .Where(f => mevcut.Select(m => m.FacilityId).Contains(f.Id))
                .Select(f => f.Name)
                .ToListAsync(HttpContext.RequestAborted));

        await islemLog.YazAsync("kullanici.kapsam", "Kullanıcı", null, user.Username,
            "Erişim kapsamı: " + tesisAdlari, oncekiAdlar, tesisAdlari,
            "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { tesisSayisi = istenen.Count });
    }

    /// <summary>Eski cihaz grubu kapsam kayitlarinin ve yeni tesis kapsam kayitlarinin sayisi.</summary>
    [HttpGet("legacy-scope")]
    public async Task<IActionResult> EskiKapsam()
    {
        // Reports counts for the legacy device-group scope table and the facility scope table.
        if (!await HasPermission("users.manage")) return Forbid();
        var eski = await db.UserDeviceGroups.CountAsync();
        var yeni = await db.UserFacilities.CountAsync();
        // The username join only runs when legacy rows exist; Distinct collapses users with
        // several groups.
        var kullanicilar = eski == 0
            ? new List<string>()
            : await db.UserDeviceGroups
                .Join(db.AppUsers, g => g.UserId, u => u.Id, (g, u) => u.Username)
                .Distinct()
                .ToListAsync();
        return Ok(new { legacyCount = eski, facilityCount = yeni, users = kullanicilar });
    }

    // -- Roller --

    [HttpGet("roles")]
    public async Task<IActionResult> GetRoles()
    {
        // Lists roles with their permission strings and how many users hold each.
        if (!await HasPermission("users.view")) return Forbid();
        var roles = await db.AppRoles
            .Include(r => r.RolePermissions)
            .Include(r => r.UserRoles)
            .OrderBy(r => r.Name)
            .Select(r => new
            {
                r.Id,
                r.Name,
                r.Description,
                r.IsSystem,
                r.CreatedAt,
                Permissions = r.RolePermissions.Select(p => p.Permission).ToList(),
                UserCount = r.UserRoles.Count
            })
            .ToListAsync();
        return Ok(roles);
    }

    [HttpPost("roles")]
    public async Task<IActionResult> CreateRole([FromBody] CreateRoleRequest req)
    {
        // Role definitions apply system-wide, so limited callers are refused even with
        // roles.manage.
        if (!await HasPermission("roles.manage")) return Forbid();
        if (await KendiTesisleriAsync() != null)
            return StatusCode(403, new { message = "Rol tanımları sistem genelindir; yalnızca sınırsız yetkili bir yönetici değiştirebilir." });
        // Names must be unique on create; UpdateRole does not repeat this check.
        if (await db.AppRoles.AnyAsync(r => r.Name == req.Name))
            return BadRequest(new { message = "Bu rol adi zaten mevcut." });

        var role = new AppRoleEntity { Name = req.Name, Description = req.Description };
        db.AppRoles.Add(role);
        // The role is saved first so role.Id is available for its permission rows.
        await db.SaveChangesAsync();

        // Unknown or blank permissions are dropped silently rather than rejected.
        foreach (var yetki in GecerliYetkiler(req.Permissions))
            db.AppRolePermissions.Add(new AppRolePermissionEntity { RoleId = role.Id, Permission = yetki });
        await db.SaveChangesAsync();
        return Ok(new { id = role.Id });
    }

    [HttpPut("roles/{id}")]
    public async Task<IActionResult> UpdateRole(int id, [FromBody] CreateRoleRequest req)
    {
        if (!await HasPermission("roles.manage")) return Forbid();
        if (await KendiTesisleriAsync() != null)
            return StatusCode(403, new { message = "Rol tanımları sistem genelindir; yalnızca sınırsız yetkili bir yönetici değiştirebilir." });

        var role = await db.AppRoles.Include(r => r.RolePermissions).FirstOrDefaultAsync(r => r.Id == id);
        if (role == null) return NotFound();
        // System roles cannot be edited here; their permissions stay as they are.
        if (role.IsSystem)
            return BadRequest(new { message = "Sistem rolu duzenlenemez. Dar yetkili yeni bir rol olusturun." });

        role.Name = req.Name;
        role.Description = req.Description;
        // The whole permission set is replaced by the filtered request list.
        db.AppRolePermissions.RemoveRange(role.RolePermissions);
        foreach (var yetki in GecerliYetkiler(req.Permissions))
            db.AppRolePermissions.Add(new AppRolePermissionEntity { RoleId = role.Id, Permission = yetki });
        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("roles/{id}")]
    public async Task<IActionResult> DeleteRole(int id)
    {
        if (!await HasPermission("roles.manage")) return Forbid();
        if (await KendiTesisleriAsync() != null)
            return StatusCode(403, new { message = "Rol tanımları sistem genelindir; yalnızca sınırsız yetkili bir yönetici değiştirebilir." });

        var role = await db.AppRoles
            .Include(r => r.RolePermissions)
            .Include(r => r.UserRoles)
            .FirstOrDefaultAsync(r => r.Id == id);
        if (role == null) return NotFound();
        if (role.IsSystem)
            return BadRequest(new { message = "Sistem rolleri silinemez." });

        // Permissions and user links are removed with the role in one save, so holders lose it at
        // once.
        db.AppRolePermissions.RemoveRange(role.RolePermissions);
        db.AppUserRoles.RemoveRange(role.UserRoles);
        db.AppRoles.Remove(role);
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>Yalnizca katalogda tanimli yetkileri (ve "*") kabul eder; bos ve tekrarlananlari atar.</summary>
    private static List<string> GecerliYetkiler(List<string>? gelen)
    {
        // Valid names are the keys of the permission catalogue, plus "*".
        var katalog = PermissionService.Permissions.AllPermissions.Keys.ToHashSet();
        // Example: [" users.view ", "", "users.view", "*", "xyz"] gives ["users.view", "*"] when
        // "xyz" is not a catalogue key.
        return (gelen ?? new List<string>())
            .Select(p => p.Trim())
            .Where(p => p.Length > 0 && (p == "*" || katalog.Contains(p)))
            .Distinct()
            .ToList();
    }

    /// <summary>Arayuz yetki listesi (rol yonetim sihirbazi).</summary>
    [HttpGet("permissions")]
    [RequirePermission("roles.manage", "users.view")]
    public IActionResult GetAllPermissions() => Ok(Server.Services.PermissionService.Permissions.AllPermissions);

    private async Task<bool> HasPermission(string permission)
    {
        // An unauthenticated or nameless caller is denied without querying the permission service.
        var username = User.Identity?.Name;
        return username != null && await permissions.HasPermissionAsync(username, permission);
    }

    /// <summary>Grup-Rol eslemeleri.</summary>
    [HttpGet("ad-groups")]
    public async Task<IActionResult> AdGruplari()
    {
        if (!await HasPermission("users.view")) return Forbid();
        // Rules, roles and facilities are read without tracking and joined in memory.
        var kurallar = await db.AdGrupRolleri.AsNoTracking().OrderBy(k => k.GroupName).ToListAsync();
        var roller = await db.AppRoles.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, r => r.Name);
        var tesisler = await db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name);
        return Ok(kurallar.Select(k =>
        {
            // FacilityIds is stored as a comma-separated string and parsed back into integers
            // here.
            var ids = TesisIdleri(k.FacilityIds);
            return new
            {
                k.Id,
                k.GroupName,
                k.RoleId,
                RolAdi = roller.GetValueOrDefault(k.RoleId, "(silinmis rol)"),
                FacilityIds = ids,
                TesisAdlari = ids.Select(id => tesisler.GetValueOrDefault(id, "")).Where(a => a.Length > 0).ToList(),
                k.AutoCreate,
                k.IsActive,
                k.Note,
                k.CreatedAt,
                k.CreatedBy
            };
        }));
    }

    /// <summary>
    /// Example: "3, 5,,x,0" gives [3,5]; blanks are skipped, unparsable text and zero become 0 and
    /// are dropped.
    /// </summary>
    private static List<int> TesisIdleri(string? ham) =>
        (ham ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => int.TryParse(t, out var v) ? v : 0).Where(id => id > 0).ToList();

    /// <summary>Yeni AD grup eslemesi.</summary>
    [HttpPost("ad-groups")]
    public async Task<IActionResult> AdGrubuEkle([FromBody] AdGrupIstek istek, [FromServices] IslemLogServisi islemLog)
    {
        // EslemeEngeliAsync does the permission check for this action, so there is no separate
        // HasPermission call.
        var not = await EslemeEngeliAsync(istek);
        if (not != null) return StatusCode(403, new { message = not });
        // Group name and note are trimmed; facility IDs are stored as joined text, and an empty
        // list gives "".
        var kayit = new AdGrupRolEntity
        {
            GroupName = istek.GroupName.Trim(),
            RoleId = istek.RoleId,
            FacilityIds = string.Join(",", istek.FacilityIds ?? new List<int>()),
            AutoCreate = istek.AutoCreate,
            IsActive = istek.IsActive,
            Note = istek.Note?.Trim() ?? "",
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedBy = User.Identity?.Name ?? ""
        };
        db.AdGrupRolleri.Add(kayit);
        await db.SaveChangesAsync();
        await islemLog.YazAsync("ad-grup.ekle", "Kullanıcı", null, kayit.GroupName,
            $"Rol={kayit.RoleId} Tesis={kayit.FacilityIds} OtomatikAc={kayit.AutoCreate}",
            sonrasi: System.Text.Json.JsonSerializer.Serialize(new { kayit.GroupName, kayit.RoleId, kayit.FacilityIds, kayit.AutoCreate }));
        return Ok(new { id = kayit.Id });
    }

    /// <summary>Mevcut AD grup esleme kaydini gunceller.</summary>
    [HttpPut("ad-groups/{id:int}")]
    public async Task<IActionResult> AdGrubuGuncelle(int id, [FromBody] AdGrupIstek istek, [FromServices] IslemLogServisi islemLog)
    {
        var kayit = await db.AdGrupRolleri.FirstOrDefaultAsync(k => k.Id == id);
        if (kayit == null) return NotFound();
        var not = await EslemeEngeliAsync(istek);
        if (not != null) return StatusCode(403, new { message = not });
        // The previous state is serialised before any field changes, for the audit entry.
        var oncesi = System.Text.Json.JsonSerializer.Serialize(new { kayit.GroupName, kayit.RoleId, kayit.FacilityIds, kayit.AutoCreate, kayit.IsActive });
        kayit.GroupName = istek.GroupName.Trim();
        kayit.RoleId = istek.RoleId;
        kayit.FacilityIds = string.Join(",", istek.FacilityIds ?? new List<int>());
        kayit.AutoCreate = istek.AutoCreate;
        kayit.IsActive = istek.IsActive;
        kayit.Note = istek.Note?.Trim() ?? "";
        await db.SaveChangesAsync();
        await islemLog.YazAsync("ad-grup.guncelle", "Kullanıcı", null, kayit.GroupName, null, oncesi,
            System.Text.Json.JsonSerializer.Serialize(new { kayit.GroupName, kayit.RoleId, kayit.FacilityIds, kayit.AutoCreate, kayit.IsActive }));
        return Ok();
    }

    /// <summary>AD grup eslemesini siler. Kullanici ve rol yonetimi yetkilerinin ikisi de gerekir.</summary>
    [HttpDelete("ad-groups/{id:int}")]
    public async Task<IActionResult> AdGrubuSil(int id, [FromServices] IslemLogServisi islemLog)
    {
        // Deleting needs both users.manage and roles.manage, like creating or updating.
        if (!await HasPermission("users.manage") || !await HasPermission("roles.manage")) return Forbid();
        var kayit = await db.AdGrupRolleri.FirstOrDefaultAsync(k => k.Id == id);
        if (kayit == null) return NotFound();
        db.AdGrupRolleri.Remove(kayit);
        await db.SaveChangesAsync();
        await islemLog.YazAsync("ad-grup.sil", "Kullanıcı", null, kayit.GroupName, null,
            System.Text.Json.JsonSerializer.Serialize(new { kayit.GroupName, kayit.RoleId, kayit.FacilityIds }));
        return Ok();
    }

    /// <summary>Dizindeki gruplari listeler (esleme formu icin).</summary>
    [HttpGet("ad-groups/dizin")]
    public async Task<IActionResult> DizinGruplari([FromServices] IActiveDirectoryService ad)
    {
        // Lists all directory groups for the mapping form.
        if (!await HasPermission("users.manage")) return Forbid();
        try
        {
            var gruplar = await ad.GetAllGroupsAsync();
            return Ok(gruplar);
        }
        catch (Exception)
        {
            // Any directory failure returns an empty list with 200 instead of an error.
            return Ok(Array.Empty<string>()); // dizin erisilemezse boş liste
        }
    }

    private async Task<string?> EslemeEngeliAsync(AdGrupIstek istek)
    {
        // Checks run in order: both permissions, group name, role exists, role permissions, then
        // facility scope.
        if (!(await HasPermission("users.manage")) || !(await HasPermission("roles.manage")))
            return "AD grup eslemesi icin kullanici ve rol yonetimi yetkisi gerekir.";
        if (string.IsNullOrWhiteSpace(istek.GroupName)) return "AD grup adi zorunlu.";

        var rol = await db.AppRoles.Include(r => r.RolePermissions).FirstOrDefaultAsync(r => r.Id == istek.RoleId);
        if (rol == null) return "Rol bulunamadi.";

        // A caller holding "*" may map any role; otherwise every role permission must be in the
        // caller's set.
        var kendiYetkileri = await permissions.GetPermissionsAsync(User.Identity?.Name ?? "");
        if (!kendiYetkileri.Contains("*"))
        {
            var eksikYetki = rol.RolePermissions.Select(x => x.Permission).Where(x => !kendiYetkileri.Contains(x)).ToList();
            // At most five missing permissions are named.
            if (eksikYetki.Count > 0)
                return "Bu rol sizde olmayan yetkiler iceriyor: " + string.Join(", ", eksikYetki.Take(5));
        }

        // Same scope rule as SetFacilities: limited callers must choose at least one facility, all
        // within their own scope.
        var kendiKapsam = await KendiTesisleriAsync();
        if (kendiKapsam != null)
        {
            var istenenTesisler = istek.FacilityIds ?? new List<int>();
            if (istenenTesisler.Count == 0)
                return "Sınırsız kapsam (tesis seçmeden) veremezsiniz. En az bir tesis seçin.";
            if (istenenTesisler.Except(kendiKapsam).Any())
                return "Yalnızca kendi tesislerinize kapsam verebilirsiniz.";
        }
        return null;
    }

    /// <summary>
    /// Request body for creating or updating a group mapping.
    /// </summary>
    public sealed class AdGrupIstek
    {
        public string GroupName { get; set; } = "";
        public int RoleId { get; set; }
        public List<int>? FacilityIds { get; set; }
        public bool AutoCreate { get; set; }
        /// <summary>
        /// Defaults to true, so a request without IsActive creates an active mapping.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string? Note { get; set; }
    }

    /// <summary>
    /// Turns off two-step login and removes its secret and recovery data so the user has to set it
    /// up again.
    /// </summary>
    [HttpPost("{id:int}/2fa-sifirla")]
    public async Task<IActionResult> IkiAdimliSifirla(int id, [FromServices] IslemLogServisi islemLog)
    {
        if (!await HasPermission("users.manage")) return Forbid();
        var kullanici = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == id);
        if (kullanici == null) return NotFound(new { message = "Kullanici bulunamadi." });
        // Subject to the same scope check as user edits and deletes.
        var engel = await YonetimEngeliAsync(id);
        if (engel != null) return StatusCode(403, new { message = engel });
        // The flag, the secret and the recovery data are cleared together and committed in one
        // save.
        kullanici.TotpEnabled = false;
        kullanici.TotpSecret = null;
        kullanici.TotpRecovery = null;
        await db.SaveChangesAsync();
        await islemLog.YazAsync("2fa.sifirla", "Kullanıcı", null, kullanici.Username,
            "Yonetici iki adimli dogrulamayi sifirladi (kullanici yeniden kuracak)");
        return Ok();
    }
}
