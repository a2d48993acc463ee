using System.Collections.Concurrent;

namespace MerkezKontrol.Server.Services;

/// <summary>Bağlantısı kesilen kullanıcının aynı bilgisayara belli bir süre yeniden bağlanmasını engeller (bellekte).</summary>
public static class BaglantiKesmeEngeli
{
    private static readonly ConcurrentDictionary<(string Kullanici, string AgentId), (DateTimeOffset Bitis, string Kesen)> _engeller = new();

    public static void Engelle(string kullanici, string agentId, TimeSpan sure, string kesen)
        => _engeller[(kullanici.ToLowerInvariant(), agentId)] = (DateTimeOffset.UtcNow + sure, kesen);

    public static bool EngelliMi(string? kullanici, string agentId, out TimeSpan kalan, out string kesen)
    {
        kalan = TimeSpan.Zero; kesen = "";
        if (string.IsNullOrEmpty(kullanici)) return false;
        var anahtar = (kullanici.ToLowerInvariant(), agentId);
        if (!_engeller.TryGetValue(anahtar, out var e)) return false;
        kalan = e.Bitis - DateTimeOffset.UtcNow;
        if (kalan <= TimeSpan.Zero) { _engeller.TryRemove(anahtar, out _); return false; }
        kesen = e.Kesen;
        return true;
    }
}
