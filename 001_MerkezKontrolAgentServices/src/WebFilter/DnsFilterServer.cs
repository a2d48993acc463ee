using System.Net;
using System.Net.Sockets;
using System.Text;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.WebFilter;

/// <summary>
/// 127.0.0.1:53 üzerinde küçük DNS süzgeci: engelli adlara 0.0.0.0 / :: döner, izinli ve muaf adları ve diğer
/// her şeyi kartların asıl DNS sunucularına iletir.
/// </summary>
public sealed class DnsFilterServer
{
    private readonly ILogger _logger;
    private volatile List<WebFilterPattern> _engel = new(), _izin = new();
    private volatile List<string> _muaf = new();
    private volatile List<IPAddress> _ustSunucular = new();
    private UdpClient? _soket;
    private CancellationTokenSource? _cts;

    public DnsFilterServer(ILogger logger) => _logger = logger;

    public void UpdateRules(List<WebFilterPattern> block, List<WebFilterPattern> allow)
    {
        _engel = block.Where(p => p.AppliesToDns).ToList();
        _izin = allow.Where(p => p.AppliesToDns).ToList();
    }

    public void UpdateExemptions(IEnumerable<string> soneklar) =>
        _muaf = soneklar.Select(s => s.Trim().TrimStart('.').ToLowerInvariant()).Where(s => s.Length > 0).ToList();

    public void UpdateUpstreams(List<IPAddress> sunucular) =>
        _ustSunucular = sunucular.Where(ip => !IPAddress.IsLoopback(ip)).ToList();

    public bool Start(out string err)
    {
        err = "";
        if (_soket is not null) return true;
        try
        {
            _soket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
            _cts = new CancellationTokenSource();
            var soket = _soket;
            var ct = _cts.Token;
            _ = Task.Run(() => DinleAsync(soket, ct));
            _logger.LogInformation("[WEBFILTER-DNS] 127.0.0.1:53 dinleniyor");
            return true;
        }
        catch (Exception ex)
        {
            err = "DNS süzgeci 127.0.0.1:53 açılamadı: " + ex.Message;
            _soket = null;
            return false;
        }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _soket?.Dispose(); } catch { }
        _soket = null;
        _cts = null;
    }

    private async Task DinleAsync(UdpClient soket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult gelen;
            try { gelen = await soket.ReceiveAsync(); }
            catch { if (ct.IsCancellationRequested) return; continue; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var cevap = await CevaplaAsync(gelen.Buffer);
                    if (cevap is not null) await soket.SendAsync(cevap, cevap.Length, gelen.RemoteEndPoint);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "[WEBFILTER-DNS] Sorgu işlenemedi"); }
            });
        }
    }

    private async Task<byte[]?> CevaplaAsync(byte[] sorgu)
    {
        var (ad, tur, son) = SoruOku(sorgu);
        if (ad is not null && EngelliMi(ad)) return EngelCevabi(sorgu, tur, son);
        foreach (var ust in _ustSunucular)
        {
            try
            {
                using var u = new UdpClient(ust.AddressFamily);
                await u.SendAsync(sorgu, sorgu.Length, new IPEndPoint(ust, 53));
                var gorev = u.ReceiveAsync();
                if (await Task.WhenAny(gorev, Task.Delay(2000)) == gorev) return gorev.Result.Buffer;
            }
            catch { }
        }
        return null;
    }

    private bool EngelliMi(string ad)
    {
        ad = ad.TrimEnd('.').ToLowerInvariant();
        if (_muaf.Any(m => ad == m || ad.EndsWith("." + m, StringComparison.Ordinal))) return false;
        if (_izin.Any(p => p.MatchesHost(ad))) return false;
        return _engel.Any(p => p.MatchesHost(ad));
    }

    /// <summary>İlk sorunun adı, türü ve sorunun bittiği konum.</summary>
    private static (string? ad, int tur, int son) SoruOku(byte[] p)
    {
        if (p.Length < 17 || (p[4] << 8 | p[5]) < 1) return (null, 0, 0);
        var sb = new StringBuilder();
        int i = 12;
        while (i < p.Length && p[i] != 0)
        {
            int n = p[i];
            if ((n & 0xC0) != 0 || i + 1 + n > p.Length) return (null, 0, 0);
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(p, i + 1, n));
            i += n + 1;
        }
        if (i + 5 > p.Length) return (null, 0, 0);
        return (sb.ToString(), p[i + 1] << 8 | p[i + 2], i + 5);
    }

    /// <summary>A → 0.0.0.0, AAAA → ::, diğer türler boş cevap (NOERROR).</summary>
    private static byte[] EngelCevabi(byte[] sorgu, int tur, int son)
    {
        var veri = tur == 1 ? new byte[4] : tur == 28 ? new byte[16] : null;
        var c = new List<byte>(sorgu.Take(son));
        c[2] = (byte)(0x80 | (sorgu[2] & 0x01)); // QR + RD
        c[3] = 0x80;                              // RA, RCODE=0
        c[4] = 0; c[5] = 1;                       // QDCOUNT=1
        c[6] = 0; c[7] = (byte)(veri is null ? 0 : 1);
        for (int k = 8; k < 12; k++) c[k] = 0;
        if (veri is not null)
        {
            c.AddRange(new byte[] { 0xC0, 0x0C, 0, (byte)tur, 0, 1, 0, 0, 0, 60, 0, (byte)veri.Length });
            c.AddRange(veri);
        }
        return c.ToArray();
    }

    /// <summary>Süzgece test sorgusu (A) gönderir; 3 sn içinde herhangi bir cevap gelirse sağlıklıdır.</summary>
    public async Task<bool> SelfTestAsync(string probe)
    {
        try
        {
            var q = new List<byte> { 0x4D, 0x4B, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var parca in probe.TrimEnd('.').Split('.'))
            {
                q.Add((byte)parca.Length);
                q.AddRange(Encoding.ASCII.GetBytes(parca));
            }
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using var u = new UdpClient();
            await u.SendAsync(q.ToArray(), q.Count, new IPEndPoint(IPAddress.Loopback, 53));
            var gorev = u.ReceiveAsync();
            return await Task.WhenAny(gorev, Task.Delay(3000)) == gorev && gorev.Result.Buffer.Length >= 12;
        }
        catch { return false; }
    }
}
