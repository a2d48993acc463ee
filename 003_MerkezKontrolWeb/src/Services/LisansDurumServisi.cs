using System.Text.Json;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Lisans anlık durumunu (lisans/demo, terminal kotası, kalan gün) sunucudan
/// okur ve kısa süre önbellekte tutar. Uç okunamazsa son bilinen durum
/// (başlangıçta "geçerli") döner.
/// </summary>
public sealed class LisansDurumServisi
{
    /// <summary>Sunucunun <c>api/UrunLisans/ozet</c> cevabını karşılar; alan
    /// adları büyük/küçük harf duyarsız eşlenir.</summary>
    public sealed class Ozet
    {
        public string? Hata { get; set; }
        public bool Demo { get; set; }
        public int DemoTerminal { get; set; }
        public int TerminalSinir { get; set; }

        public bool Gecerli { get; set; } = true;
        public bool LisansVar { get; set; }
        public bool AcikAnahtarVar { get; set; }
        public string? MakineKimligi { get; set; }
        public int? KalanGun { get; set; }

        /// <summary>
        /// Defaults apply to fields the server omits; DemoKalanGun -1 means no demo day count was
        /// given.
        /// </summary>
        public int DemoGun { get; set; } = 30;
        public int DemoKalanGun { get; set; } = -1;
        public bool DemoSuresiDoldu { get; set; }
        public bool KayitGerekli { get; set; }

        public bool DemoLisansi { get; set; }
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON fill these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _http;
    private readonly ILogger<LisansDurumServisi> _logger;
    private readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// Until the first successful read the state reports valid, so the console is not blocked when
    /// the server is unreachable.
    /// </summary>
    private Ozet _son = new() { Gecerli = true };
    private DateTimeOffset _tazeligiBitiyor = DateTimeOffset.MinValue;

    public LisansDurumServisi(IHttpClientFactory http, ILogger<LisansDurumServisi> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>Son (önbellekteki) anlık durum — ilk okumadan önce varsayılan
    /// "geçerli" kalır.</summary>
    public Ozet Son => _son;

    /// <summary>Önbelleği geçersiz kılar; bir sonraki <see cref="DurumAsync"/>
    /// sunucudan okur.</summary>
    public void Tazele() => _tazeligiBitiyor = DateTimeOffset.MinValue;

    /// <summary>Anlık durumu tazeler; önbellek süresi dolmadıysa son durumu döner.</summary>
    public async Task<Ozet> DurumAsync(CancellationToken ct = default)
    {
        // Fast path without the lock; the check repeats inside because another caller may have
        // refreshed meanwhile.
        if (DateTimeOffset.UtcNow < _tazeligiBitiyor) return _son;
        await _kilit.WaitAsync(ct);
        try
        {
            if (DateTimeOffset.UtcNow < _tazeligiBitiyor) return _son;
            var http = _http.CreateClient("ServerApi");
            // Timeout is set on a fresh factory client each time, which is allowed before its
            // first request.
            http.Timeout = TimeSpan.FromSeconds(8);
            using var cevap = await http.GetAsync("api/UrunLisans/ozet", ct);
            if (cevap.IsSuccessStatusCode)
            {
                var govde = await cevap.Content.ReadAsStringAsync(ct);
                var ozet = JsonSerializer.Deserialize<Ozet>(govde, JsonAyar);
                // A non-success status or null body keeps the previous state.
                if (ozet is not null) _son = ozet;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[LISANS] Durum okunamadi");
        }
        finally
        {
            // Geçerliyken 30 sn, geçersizken 5 sn sonra yeniden sorulur.
            _tazeligiBitiyor = DateTimeOffset.UtcNow.AddSeconds(_son.Gecerli ? 30 : 5);
            _kilit.Release();
        }
        return _son;
    }
}
