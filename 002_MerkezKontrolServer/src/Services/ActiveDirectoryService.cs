/*
 * Authenticates users against Active Directory and lets callers look up, search, edit, enable or
 * disable accounts and list groups and OUs. Authentication and group lookup take their domain from
 * configuration, or else from the database: the first active IP group of type "domain" and its
 * lowest-priority credential. The management methods build their context from the configured
 * domain alone. Every directory call runs inside Task.Run and creates and disposes its own
 * PrincipalContext, so no connection state is shared between calls. Only AuthenticateAsync
 * retries, and only on timeouts and transient directory errors.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Claims;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// .NET System.DirectoryServices.AccountManagement ile
/// Active Directory bağlantısı.
/// "domain" tipli IP grubu + GroupCredential üzerinden domain yapılandırması okunur.
/// </summary>
public sealed class ActiveDirectoryService : IActiveDirectoryService
{
    /// <summary>
    /// Retry count on top of the first try, so AuthenticateAsync makes at most 3 attempts (attempt
    /// 0, 1, 2); logs show them as 1/3 to 3/3.
    /// </summary>
    private const int AD_MAX_RETRY = 2;
    /// <summary>
    /// Per-attempt limit; with the 1 s pause between attempts, the worst case is about 15 + 1 + 15
    /// + 1 + 15 = 47 seconds before the timeout message is returned.
    /// </summary>
    private const int AD_TIMEOUT_SECONDS = 15;
    private const int AD_RETRY_DELAY_MS = 1000;

    private readonly IConfiguration _config;
    private readonly ILogger<ActiveDirectoryService> _logger;
    /// <summary>
    /// The database context is resolved from a new scope for each domain lookup, so it is disposed
    /// as soon as that lookup ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ActiveDirectoryService(IConfiguration config, ILogger<ActiveDirectoryService> logger, IServiceScopeFactory scopeFactory)
    {
        _config = config;
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    /// <summary>DB'den AD domain config'ini al: domain, bindUser, bindPass</summary>
    private async Task<(string? domain, string? bindUser, string? bindPass)> GetDomainInfoAsync()
    {
        // appsettings öncelikli
        var configDomain = _config["ActiveDirectory:Domain"];
        // A configured domain wins and comes back with null bind credentials, so the caller binds
        // with the process identity.
        if (!string.IsNullOrWhiteSpace(configDomain))
            return (configDomain, null, null);

        // DB'den oku
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

            // Reads the first active group whose GroupType is "domain"; its Subnets text, trimmed,
            // is used as the domain name.
            var group = await db.IpGroups
                .FirstOrDefaultAsync(g => g.IsActive && g.GroupType == "domain");

            if (group != null)
            {
                var domain = group.Subnets.Trim();
                // From that group's credentials, the one with the lowest Priority value is used
                // for binding.
                var cred = await db.GroupCredentials
                    .Include(c => c.Credential)
                    .Where(c => c.GroupId == group.Id)
                    .OrderBy(c => c.Priority)
                    .FirstOrDefaultAsync();

                // Either value can be null when the group has no credential; the caller then binds
                // to the domain without explicit credentials.
                var bindUser = cred?.Credential?.Username;
                var bindPass = cred?.Credential?.PasswordEncrypted;
                return (domain, bindUser, bindPass);
            }
        }
        catch (Exception ex)
        {
            // A database failure is logged and not rethrown, so authentication still goes ahead
            // against the default domain.
            _logger.LogWarning(ex, "Domain config DB'den okunamadı");
        }

        // Reached when no domain group exists or the read failed; all three nulls make callers
        // create a context for the current domain.
        return (null, null, null);
    }

    public async Task<AdAuthResult> AuthenticateAsync(string username, string password)
    {
        var result = new AdAuthResult { Username = username };

        // The domain info is read once, before the loop, so every retry uses the same domain and
        // bind credentials.
        var (domain, bindUser, bindPass) = await GetDomainInfoAsync();

        // ─── AD kimlik doğrulama — timeout + retry ile ───
        //   15sn timeout, başarısızlıkta yeni context ile retry
        for (int attempt = 0; attempt <= AD_MAX_RETRY; attempt++)
        {
            try
            {
                // A new token source is created on each pass, so each attempt gets its own
                // 15-second budget.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(AD_TIMEOUT_SECONDS));

                // PrincipalContext'i arka plan thread'inde oluştur
                var capturedDomain = domain;
                var capturedBindUser = bindUser;
                var capturedBindPass = bindPass;

                var adTask = Task.Run(() =>
                {
                    PrincipalContext context;
                    // Explicit bind credentials are used only when the domain, user and password
                    // are all present; a domain alone binds with the process identity, and no
                    // domain uses the machine's own domain.
                    if (capturedDomain != null && capturedBindUser != null && capturedBindPass != null)
                        context = new PrincipalContext(ContextType.Domain, capturedDomain, capturedBindUser, capturedBindPass);
                    else if (capturedDomain != null)
                        context = new PrincipalContext(ContextType.Domain, capturedDomain);
                    else
                        context = new PrincipalContext(ContextType.Domain);

                    using (context)
                    {
                        // Validation is tried first with Negotiate and then with Signing plus
                        // Sealing; only when both return false is the login rejected.
                        if (!context.ValidateCredentials(username, password, ContextOptions.Negotiate) &&
                            !context.ValidateCredentials(username, password, ContextOptions.Signing | ContextOptions.Sealing))
                        {
                            return (isValid: false, displayName: (string?)null, email: (string?)null, groups: (List<string>?)null);
                        }

                        // The directory entry is looked up by sAMAccountName, so a login that
                        // validates under another name form may not be found here.
                        var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                        // Credentials were accepted, but the null display name returned here makes
                        // the caller report "user not found" instead of a success.
                        if (user == null)
                            return (isValid: true, displayName: (string?)null, email: (string?)null, groups: (List<string>?)null); // valid but user not found

                        try
                        {
                            // Falls back to the login name when the account has no display name,
                            // so a found user never yields a null display name.
                            var dn = user.DisplayName ?? username;
                            var email = user.EmailAddress ?? string.Empty;
                            var groups = GetGroupNames(user);
                            return (isValid: true, displayName: dn, email: email, groups: groups);
                        }
                        finally
                        {
                            user.Dispose();
                        }
                    }
                }, cts.Token);

                // WaitAsync ends the wait with OperationCanceledException once the token expires,
                // even while the directory call is still blocking inside Task.Run.
                var (isValid, displayName, email, groups) = await adTask.WaitAsync(cts.Token);

                if (!isValid)
                {
                    result.ErrorMessage = "Geçersiz kullanıcı adı veya şifre.";
                    return result;
                }

                // A null display name arises only in the "valid but not found" case, because a
                // found user always gets at least the login name.
                if (displayName == null)
                {
                    result.ErrorMessage = "Kullanıcı bulunamadı.";
                    return result;
                }

                result.IsAuthenticated = true;
                result.DisplayName = displayName;
                result.Email = email ?? string.Empty;
                result.Groups = groups ?? new List<string>();
                return result;
            }
            catch (OperationCanceledException)
            {
                // Timeout — AD sunucusu yanıt vermiyor
                _logger.LogWarning("AD kimlik doğrulama zaman aşımı (deneme {Attempt}/{Max}): {User}", attempt + 1, AD_MAX_RETRY + 1, username);

                // On attempts 0 and 1 the method waits 1 s and loops again; the third timeout
                // returns the timeout message.
                if (attempt < AD_MAX_RETRY)
                {
                    await Task.Delay(AD_RETRY_DELAY_MS);
                    continue;
                }

                result.ErrorMessage = "Dizin hizmeti zaman aşımına uğradı. Lütfen tekrar deneyin.";
                return result;
            }
            catch (Exception ex) when (
                ex.Message.Contains("server is not operational", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("unavailable", StringComparison.OrdinalIgnoreCase) ||
                ex is DirectoryServicesCOMException)
            {
                // Geçici AD hatası — retry
                _logger.LogWarning(ex, "AD geçici hata (deneme {Attempt}/{Max}): {User}", attempt + 1, AD_MAX_RETRY + 1, username);

                if (attempt < AD_MAX_RETRY)
                {
                    await Task.Delay(AD_RETRY_DELAY_MS);
                    continue;
                }

                result.ErrorMessage = "Dizin sunucusuna ulaşılamıyor. Lütfen tekrar deneyin.";
                return result;
            }
            catch (Exception ex)
            {
                // Diğer hatalar — retry yapma
                _logger.LogError(ex, "AD kimlik doğrulama hatası: {User}", username);
                // Any other error ends authentication at once, and its translated text goes into
                // the error message.
                result.ErrorMessage = $"Dizin hizmeti hatası: {HataCevirici.Turkce(ex)}";
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Unlike authentication, this path has no timeout or retry, and a directory exception reaches
    /// the caller.
    /// </summary>
    public async Task<List<string>> GetUserGroupsAsync(string username)
    {
        var (domain, bindUser, bindPass) = await GetDomainInfoAsync();

        var groups = await Task.Run(() =>
        {
            PrincipalContext context;
            if (domain != null && bindUser != null && bindPass != null)
                context = new PrincipalContext(ContextType.Domain, domain, bindUser, bindPass);
            else if (domain != null)
                context = new PrincipalContext(ContextType.Domain, domain);
            else
                context = new PrincipalContext(ContextType.Domain);

            using (context)
            {
                using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                // An unknown account gives an empty list, not an exception.
                if (user == null)
                    return new List<string>();

                return GetGroupNames(user);
            }
        });

        return groups;
    }

    /// <summary>
    /// The role matches either through the principal's own role check or through a Role claim with
    /// exactly this value.
    /// </summary>
    public bool IsInRole(ClaimsPrincipal user, string role)
    {
        return user.IsInRole(role) || user.HasClaim(ClaimTypes.Role, role);
    }

    /// <summary>
    /// Collects the names of the groups that GetAuthorizationGroups returns for the user and skips
    /// any group without a name.
    /// </summary>
    private static List<string> GetGroupNames(UserPrincipal user)
    {
        var groups = new List<string>();

        using var authGroups = user.GetAuthorizationGroups();
        foreach (var group in authGroups)
        {
            if (group.Name != null)
                groups.Add(group.Name);
            // Each group principal is disposed as soon as its name is read, because the
            // enumeration only yields them one at a time.
            group.Dispose();
        }

        return groups;
    }

    // ═══════════════════════════════════════════
    // AD KULLANICI YÖNETİMİ
    // ═══════════════════════════════════════════

    private PrincipalContext CreateContext()
    {
        // Only the configured domain is used here; the database domain and bind credentials that
        // authentication relies on are not consulted.
        var domain = _config["ActiveDirectory:Domain"];
        var domainStr = string.IsNullOrWhiteSpace(domain) ? null : domain;
        return domainStr != null ? new PrincipalContext(ContextType.Domain, domainStr) : new PrincipalContext(ContextType.Domain);
    }

    // ─── Arama (AD server-side + yerel filtreleme) ───
    // İlk kelime AD'ye sorulur (SamAccountName/DisplayName/GivenName/Surname), union alınır;
    // kalan kelimelerin DisplayName/SamAccountName/Email'de geçmesi C# tarafında
    // OrdinalIgnoreCase ile filtrelenir.
    public Task<List<AdUserInfo>> SearchUsersAsync(string searchTerm)
    {
        return Task.Run(() =>
        {
            // Example: "ali yilmaz" gives the tokens "ali" and "yilmaz"; a blank or all-space term
            // returns an empty list without touching the directory.
            var tokens = searchTerm.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0) return new List<AdUserInfo>();

            var results = new List<AdUserInfo>();
            // Search hits are de-duplicated by sAMAccountName, ignoring case, so a user matched by
            // several of the four queries appears only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var context = CreateContext();
                var first = tokens[0];

                // AD server-side union lookup (ilk token ile)
                void AddIfNew(UserPrincipal filter)
                {
                    using var searcher = new PrincipalSearcher(filter);
                    // Every returned principal is disposed after it is mapped, including any that
                    // are not user principals.
                    foreach (var r in searcher.FindAll().Cast<Principal>())
                    {
                        if (r is UserPrincipal u && seen.Add(u.SamAccountName))
                            results.Add(MapToAdUserInfo(u));
                        r.Dispose();
                    }
                }

                // The four wildcard queries together form a union: with "ali", a user matches if
                // "ali" occurs anywhere in the login, display, given or surname.
                AddIfNew(new UserPrincipal(context) { SamAccountName = $"*{first}*" });
                AddIfNew(new UserPrincipal(context) { DisplayName = $"*{first}*" });
                AddIfNew(new UserPrincipal(context) { GivenName = $"*{first}*" });
                AddIfNew(new UserPrincipal(context) { Surname = $"*{first}*" });

                // Kalan tokenlar için yerel filtreleme
                if (tokens.Length > 1)
                {
                    // Continuing the example, only users whose display name, login or email also
                    // contain "yilmaz" are kept.
                    var extraWords = tokens.Skip(1).ToArray();
                    results = results.Where(u =>
                    {
                        var haystack = ($"{u.DisplayName} {u.Username} {u.Email}").ToLowerInvariant();
                        return extraWords.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                // A failure midway is logged and the results gathered so far are still returned,
                // so a partial list is possible.
                _logger.LogError(ex, "AD kullanici arama hatasi: {SearchTerm}", searchTerm);
            }

            // Results are sorted by display name under Turkish culture rules, so letters such as
            // Ç, Ğ, İ, Ö, Ş and Ü sort where Turkish readers expect them.
            return results.OrderBy(u => u.DisplayName, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), false)).ToList();
        });
    }

    public Task<AdUserInfo?> GetUserDetailAsync(string username)
    {
        return Task.Run(() =>
        {
            try
            {
                using var context = CreateContext();
                using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                // Both an unknown account and an exception give null, so callers cannot tell them
                // apart.
                if (user == null) return null;

                return MapToAdUserInfo(user);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AD kullanici detay hatasi: {User}", username);
                return null;
            }
        });
    }

    private static AdUserInfo MapToAdUserInfo(UserPrincipal user)
    {
        // Department, title and phone are not exposed by UserPrincipal, so they are read from the
        // raw DirectoryEntry attributes.
        var de = (DirectoryEntry)user.GetUnderlyingObject();
        var dn = user.DistinguishedName ?? "";
        // OU path extract: CN=..., OU=Test Ofisi,OU=Proje... → OU=Test Ofisi,OU=Proje...
        var ouPath = "";
        // Everything after the first comma is kept; a DN with no comma leaves the OU path empty.
        var commaIdx = dn.IndexOf(',');
        if (commaIdx >= 0) ouPath = dn[(commaIdx + 1)..];

        return new AdUserInfo
        {
            Username = user.SamAccountName ?? "",
            DisplayName = user.DisplayName ?? "",
            Email = user.EmailAddress ?? "",
            Department = de.Properties["department"]?.Value?.ToString() ?? "",
            Title = de.Properties["title"]?.Value?.ToString() ?? "",
            Phone = de.Properties["telephoneNumber"]?.Value?.ToString() ?? "",
            Description = user.Description ?? "",
            DistinguishedName = dn,
            OuPath = ouPath,
            IsEnabled = user.Enabled ?? false,
            // Server-local timezone offset ile
            LastLogon = user.LastLogon.HasValue ? new DateTimeOffset(user.LastLogon.Value) : null,
            AccountExpires = user.AccountExpirationDate.HasValue ? new DateTimeOffset(user.AccountExpirationDate.Value) : null,
            PasswordLastSet = user.LastPasswordSet.HasValue ? new DateTimeOffset(user.LastPasswordSet.Value) : null,
            PasswordNeverExpires = user.PasswordNeverExpires,
            Groups = GetGroupNames(user),
        };
    }

    // ─── Sifre Sifirlama ───
    public Task<(bool success, string message)> ResetPasswordAsync(string username, string newPassword)
    {
        return Task.Run(() =>
        {
            try
            {
                using var context = CreateContext();
                using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                if (user == null) return (false, "Kullanici bulunamadi.");

                // The new password is set, then Save writes the change; directory password policy
                // failures surface as exceptions and become the failure message.
                user.SetPassword(newPassword);
                user.Save();
                return (true, "Sifre basariyla sifirlandi.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AD sifre sifirlama hatasi: {User}", username);
                return (false, $"Sifre sifirlama hatasi: {HataCevirici.Turkce(ex)}");
            }
        });
    }

    // ─── Kullanici Guncelleme ───
    public Task<(bool success, string message)> UpdateUserAsync(string username,
        string? displayName, string? email, string? department,
        string? title, string? phone)
    {
        return Task.Run(() =>
        {
            try
            {
                using var context = CreateContext();
                using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                if (user == null) return (false, "Kullanici bulunamadi.");

                // A null argument leaves that field unchanged, while an empty string clears it.
                if (displayName != null) user.DisplayName = displayName;
                // Bos email gelirse EmailAddress null yapilarak AD'den temizlenir.
                if (email != null) user.EmailAddress = string.IsNullOrEmpty(email) ? null : email;
                // The principal-level fields are saved first; the extra attributes below are
                // written by a separate commit, so a failure there leaves the display name and
                // email already changed.
                user.Save();

                // DirectoryEntry uzerinden ek alanlari guncelle VE commit et
                var de = (DirectoryEntry)user.GetUnderlyingObject();
                // Department, title and phone are changed through the underlying entry and take
                // effect only with the CommitChanges call that follows.
                if (department != null) SetOrClearProperty(de, "department", department);
                if (title != null) SetOrClearProperty(de, "title", title);
                if (phone != null) SetOrClearProperty(de, "telephoneNumber", phone);
                de.CommitChanges();

                return (true, "Kullanici bilgileri guncellendi.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AD kullanici guncelleme hatasi: {User}", username);
                return (false, $"Guncelleme hatasi: {HataCevirici.Turkce(ex)}");
            }
        });
    }

    // ─── Kullanici Aktif/Pasif ───
    public Task<(bool success, string message)> EnableDisableUserAsync(string username, bool enable)
    {
        return Task.Run(() =>
        {
            try
            {
                using var context = CreateContext();
                using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
                if (user == null) return (false, "Kullanici bulunamadi.");

                // The flag is written only when Save succeeds; the message text is chosen from the
                // requested state.
                user.Enabled = enable;
                user.Save();

                var status = enable ? "etkinlestirildi" : "devre disi birakildi";
                return (true, $"Kullanici hesabi {status}.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AD kullanici durum degistirme hatasi: {User}", username);
                return (false, $"Durum degistirme hatasi: {HataCevirici.Turkce(ex)}");
            }
        });
    }

    // ─── Tüm AD Gruplarını Listele ───
    public async Task<List<string>> GetAllGroupsAsync()
    {
        var groups = await Task.Run(() =>
        {
            var result = new List<string>();
            try
            {
                var domain = _config["ActiveDirectory:Domain"];
                // Groups are listed from the configured domain or, when none is set, from the
                // current domain.
                using var context = !string.IsNullOrWhiteSpace(domain) ? new PrincipalContext(ContextType.Domain, domain) : new PrincipalContext(ContextType.Domain);
                using var groupPrincipal = new GroupPrincipal(context);
                using var searcher = new PrincipalSearcher(groupPrincipal);
                foreach (var r in searcher.FindAll())
                {
                    // The sAMAccountName of each group is collected and groups without one are
                    // skipped.
                    if (r is GroupPrincipal gp && !string.IsNullOrEmpty(gp.SamAccountName))
                        result.Add(gp.SamAccountName);
                    r.Dispose();
                }
            }
            catch (Exception ex)
            {
                // On failure the groups read so far are kept, sorted and returned instead of an
                // error.
                _logger.LogWarning(ex, "AD grupları alınamadı");
            }
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        });
        return groups;
    }

    // ─── Tüm AD OU'larını Listele ───
    public Task<List<string>> GetAllOUsAsync()
    {
        return Task.Run(() =>
        {
            var result = new List<string>();
            try
            {
                var domain = _config["ActiveDirectory:Domain"];
                using var context = !string.IsNullOrWhiteSpace(domain) ? new PrincipalContext(ContextType.Domain, domain) : new PrincipalContext(ContextType.Domain);
                // The search is rooted at the server the principal context connected to, so it
                // covers that server's default naming context.
                using var dsRoot = new DirectoryEntry("LDAP://" + context.ConnectedServer);
                using var searcher = new DirectorySearcher(dsRoot)
                {
                    Filter = "(objectClass=organizationalUnit)",
                    SearchScope = SearchScope.Subtree,
                    PageSize = 1000,
                };
                searcher.PropertiesToLoad.Add("distinguishedName");
                foreach (SearchResult sr in searcher.FindAll())
                {
                    // Only the distinguishedName attribute is loaded, and results without one are
                    // skipped.
                    var dn = sr.Properties["distinguishedName"]?[0]?.ToString();
                    if (!string.IsNullOrEmpty(dn)) result.Add(dn);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AD OU listesi alınamadı");
            }
            // The list is sorted ignoring case, even after a failure, so callers always get
            // ordered, possibly partial, data.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        });
    }

    private static void SetOrClearProperty(DirectoryEntry de, string propertyName, string value)
    {
        // An empty value removes the attribute from the entry; any other value replaces it.
        if (string.IsNullOrEmpty(value))
            de.Properties[propertyName].Clear();
        else
            de.Properties[propertyName].Value = value;
    }
}
