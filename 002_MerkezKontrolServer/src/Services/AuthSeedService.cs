using System.Security.Cryptography;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Varsayılan roller, varsayılan "admin" hesabı, ajan anahtarı ve parola özetleri (PBKDF2-SHA256).
/// </summary>
public static class AuthSeedService
{
    /// <summary>Kurulumda "admin" hesabına verilen ilk parola (README'de yazılı); ilk girişte değiştirilmesi istenir.</summary>
    public const string IlkParola = "Ilk-Giris-2026";
    /// <summary>Parolası hiç değiştirilmemiş ilk hesabın işareti (parola_degisme); parola politikası bunu süresi dolmuş sayar.</summary>
    public static readonly DateTime IlkParolaIsareti = DateTime.UnixEpoch;
    private const string AjanAnahtariAyari = "AgentSecret";

    private const string Onek = "pbkdf2-sha256";
    private const int Tur = 100_000;

    public static string HashPassword(string password)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(password, tuz, Tur, HashAlgorithmName.SHA256, 32);
        return $"{Onek}${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    public static bool VerifyPassword(string password, string hash)
    {
        var p = (hash ?? "").Split('$');
        if (p.Length != 4 || p[0] != Onek || !int.TryParse(p[1], out var tur) || tur <= 0) return false;
        try
        {
            var beklenen = Convert.FromBase64String(p[3]);
            var ozet = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Özet eski biçimde ya da daha az turla üretilmişse true (girişte yeniden özetlenir).</summary>
    public static bool NeedsRehash(string? hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        var p = hash.Split('$');
        return p.Length != 4 || p[0] != Onek || !int.TryParse(p[1], out var tur) || tur < Tur;
    }

    /// <summary>Ortak ajan anahtarı (ayarlarda şifreli); yoksa üretilip kaydedilir.</summary>
    public static async Task<string> GetAgentSecretAsync(MerkezKontrolDbContext db)
    {
        var ayar = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == AjanAnahtariAyari);
        var acik = ayar == null ? "" : SecretProtector.Current?.Unprotect(ayar.Value) ?? ayar.Value;
        if (!string.IsNullOrWhiteSpace(acik)) return acik;
        acik = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace("+", "").Replace("/", "").Replace("=", "");
        var sakla = SecretProtector.Current?.Protect(acik) ?? acik;
        if (ayar == null) db.AppSettings.Add(new AppSettingEntity { Key = AjanAnahtariAyari, Value = sakla, UpdatedAt = DateTimeOffset.UtcNow });
        else { ayar.Value = sakla; ayar.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync();
        AjanAnahtarServisi.Temizle();
        return acik;
    }

    /// <summary>Eksik varsayılan rolleri ve "admin" hesabını oluşturur, ajan anahtarını hazırlar. Var olanlara dokunmaz.</summary>
    public static async Task SeedAsync(MerkezKontrolDbContext db)
    {
        var mevcut = await db.AppRoles.Select(r => r.Name).ToListAsync();
        foreach (var (ad, izinler) in PermissionService.Permissions.DefaultRoles)
        {
            if (mevcut.Contains(ad, StringComparer.OrdinalIgnoreCase)) continue;
            db.AppRoles.Add(new AppRoleEntity
            {
                Name = ad,
                Description = ad == "Admin" ? "Tam yetkili sistem yöneticisi" : ad,
                IsSystem = ad == "Admin",
                RolePermissions = izinler.Select(i => new AppRolePermissionEntity { Permission = i }).ToList(),
            });
        }
        await db.SaveChangesAsync();

        if (!await db.AppUsers.AnyAsync(u => u.Username == "admin"))
        {
            var adminRol = await db.AppRoles.FirstAsync(r => r.Name == "Admin");
            var admin = new AppUserEntity
            {
                Username = "admin",
                DisplayName = "Yönetici",
                IsAdUser = false,
                IsActive = true,
                PasswordHash = HashPassword(IlkParola),
                ParolaDegisme = IlkParolaIsareti,
            };
            admin.UserRoles.Add(new AppUserRoleEntity { RoleId = adminRol.Id });
            db.AppUsers.Add(admin);
            await db.SaveChangesAsync();
        }

        await GetAgentSecretAsync(db);
    }
}
