namespace MerkezKontrol.Server.Services;

/// <summary>Dizin (AD) ile kimlik doğrulamanın sonucu.</summary>
public sealed class AdAuthResult
{
    public bool IsAuthenticated { get; set; }
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Email { get; set; } = "";
    public List<string>? Groups { get; set; }
    public string ErrorMessage { get; set; } = "";
}

/// <summary>Dizindeki kullanıcının panelde gösterilen bilgileri.</summary>
public sealed class AdUserInfo
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Department { get; set; } = "";
    public string Title { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Description { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public string OuPath { get; set; } = "";
    public bool IsEnabled { get; set; }
    public DateTimeOffset? LastLogon { get; set; }
    public DateTimeOffset? AccountExpires { get; set; }
    public DateTimeOffset? PasswordLastSet { get; set; }
    public bool PasswordNeverExpires { get; set; }
    public List<string> Groups { get; set; } = new();
}
