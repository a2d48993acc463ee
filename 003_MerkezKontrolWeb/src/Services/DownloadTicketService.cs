using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Devre dışından yapılan indirmeler (/api/proxy/...) için tek kullanımlık, kısa ömürlü bilet:
/// bilet, oluşturan oturumun çerezini taşır.
/// </summary>
public sealed class DownloadTicketService
{
    private static readonly TimeSpan Omur = TimeSpan.FromMinutes(2);
    private readonly ConcurrentDictionary<string, (string Cerez, DateTimeOffset Bitis)> _biletler = new();

    public string Create(string? authCookie)
    {
        var simdi = DateTimeOffset.UtcNow;
        foreach (var eski in _biletler.Where(b => b.Value.Bitis < simdi).Select(b => b.Key).ToList())
            _biletler.TryRemove(eski, out _);
        var bilet = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _biletler[bilet] = (authCookie ?? "", simdi.Add(Omur));
        return bilet;
    }

    /// <summary>Bilet geçersiz, süresi geçmiş ya da kullanılmışsa null; çerezsiz bilette "".</summary>
    public string? Consume(string? ticket)
    {
        if (string.IsNullOrEmpty(ticket) || !_biletler.TryRemove(ticket, out var kayit)) return null;
        return kayit.Bitis < DateTimeOffset.UtcNow ? null : kayit.Cerez;
    }
}
