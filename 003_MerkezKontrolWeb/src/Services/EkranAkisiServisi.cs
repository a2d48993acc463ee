using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Ekran akışı kanalları: üretici bir kanal kaydeder ve tek kullanımlık bilet alır; tarayıcı
/// /ekran-akisi?b=bilet ile bağlanınca kanal WebSocket'e akıtılır.
/// </summary>
public sealed class EkranAkisiServisi
{
    public interface IKanal
    {
        Task AkitAsync(WebSocket soket, CancellationToken ct);
    }

    private static readonly TimeSpan Omur = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, (IKanal Kanal, DateTimeOffset Bitis)> _kanallar = new();

    public string Kaydet(IKanal kanal)
    {
        var bilet = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _kanallar[bilet] = (kanal, DateTimeOffset.UtcNow.Add(Omur));
        return bilet;
    }

    public IKanal? Tuket(string b)
    {
        if (string.IsNullOrEmpty(b) || !_kanallar.TryRemove(b, out var kayit)) return null;
        return kayit.Bitis < DateTimeOffset.UtcNow ? null : kayit.Kanal;
    }
}
