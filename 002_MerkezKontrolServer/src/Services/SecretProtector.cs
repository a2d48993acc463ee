using Microsoft.AspNetCore.DataProtection;

namespace MerkezKontrol.Server.Services;

// Gizli değerler ASP.NET Core Data Protection ile şifrelenir ve "enc:v1:" önekiyle saklanır.
// Önek taşımayan (eski, düz metin) değerler olduğu gibi döner; çözülemeyen değer boş döner.
public sealed class SecretProtector
{
    /// <summary>
    /// Changing this prefix or the purpose string makes values that are already stored unreadable.
    /// </summary>
    public const string Prefix = "enc:v1:";
    private readonly IDataProtector _protector;
    private readonly ILogger<SecretProtector> _logger;

    public SecretProtector(IDataProtectionProvider provider, ILogger<SecretProtector> logger)
    {
        _protector = provider.CreateProtector("MerkezKontrol.Secrets.v1");
        _logger = logger;
    }

    public static SecretProtector? Current { get; set; }
    public static bool IsProtected(string? value) => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    public string Protect(string? plain)
    {
        // Already-protected values are returned as they are, so calling this twice does not
        // encrypt twice.
        if (string.IsNullOrEmpty(plain) || IsProtected(plain)) return plain ?? string.Empty;
        try { return Prefix + _protector.Protect(plain); }
        catch (Exception ex) { _logger.LogError(ex, "[SIR] Değer şifrelenemedi, düz metin olarak saklanıyor"); return plain; }
    }

    public string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return string.Empty;
        if (!IsProtected(stored)) return stored;
        try { return _protector.Unprotect(stored[Prefix.Length..]); }
        catch (Exception ex) { _logger.LogError(ex, "[SIR] Değer çözülemedi — DataProtection anahtarları değişmiş olabilir. İlgili kimlik bilgisinin yeniden girilmesi gerekiyor."); return string.Empty; }
    }
}
