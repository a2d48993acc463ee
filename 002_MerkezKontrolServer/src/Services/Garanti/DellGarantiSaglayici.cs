/*
 * Looks up a device's warranty coverage from the vendor's entitlement API, using the device's
 * service tag, which is its serial number. Connection settings are read from the AppSettings table
 * on each call, and the stored secret is unprotected when a protector is available. A
 * client-credentials bearer token is fetched and kept in instance fields until shortly before it
 * expires. SorgulaAsync gets a token, calls the entitlements endpoint and hands the response body
 * to Coz, which reduces it to one GarantiSonuc. Most failures come back as a status string in
 * GarantiSonuc instead of an exception.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services.Garanti;

/// <summary>
/// Dell garanti saglayicisi. Dell TechDirect ile konusur (OAuth2 istemci
/// kimlik bilgileriyle belirteç alinir, ardindan servis etiketiyle garanti
/// sorgulanir).
///
/// Kimlik bilgileri dogrudan kodda degil AppSettings tablosundan gelir;
/// boylece uretim kimlik bilgileri (istemci numarasi, gizli deger) kodda hic
/// gecmez ve kodda degisiklik yapilmadan degistirilebilir.
/// </summary>
public sealed class DellGarantiSaglayici : IGarantiSaglayici
{
    /// <summary>
    /// Keys of the AppSettings rows this provider reads.
    /// </summary>
    public const string AnahtarClientId = "GarantiDellClientId";
    public const string AnahtarSecret = "GarantiDellSecret";
    public const string AnahtarTokenAdresi = "GarantiDellTokenAdresi";
    public const string AnahtarApiAdresi = "GarantiDellApiAdresi";

    /// <summary>
    /// Used only when the matching setting is missing or blank; the client id and secret have no
    /// defaults.
    /// </summary>
    public const string VarsayilanToken = "https://apigtwb2c.us.dell.com/auth/oauth/v2/token";
    public const string VarsayilanApi = "https://apigtwb2c.us.dell.com/PROD/sbil/eapi/v5/asset-entitlements";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<DellGarantiSaglayici> _logger;

    public DellGarantiSaglayici(IDbContextFactory<MerkezKontrolDbContext> dbFactory, IHttpClientFactory httpFactory, ILogger<DellGarantiSaglayici> logger)
    {
        _dbFactory = dbFactory;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public string Ad => "Dell";

    /// <summary>
    /// Case-insensitive substring match, so a manufacturer string such as "Dell Inc." is
    /// recognised.
    /// </summary>
    public bool Taniyor(string uretici) => uretici.Contains("dell", StringComparison.OrdinalIgnoreCase);

    public async Task<bool> HazirMiAsync(CancellationToken ct)
    {
        // Ready means both credentials are non-empty after trimming; the remote service is not
        // contacted to check them.
        var (istemciNo, gizli, _, _) = await AyarlarAsync(ct);
        return istemciNo.Length > 0 && gizli.Length > 0;
    }

    /// <summary>
    /// Baglanti bilgilerini veritabanindan okur. Kimlik bilgileri kodda varsayilan
    /// olarak gomulmez; eksik/bos olanlar bos doner ve saglayici "hazir degil"
    /// olarak raporlar. Belirteç ve API adresleri icin varsayilan adresler kullanilir.
    /// </summary>
    private async Task<(string istemciNo, string gizli, string tokenAdresi, string apiAdresi)> AyarlarAsync(CancellationToken ct)
    {
        // A fresh context is created for each read, so later changes to the settings take effect
        // on the next call.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(a => a.Key == AnahtarClientId || a.Key == AnahtarSecret || a.Key == AnahtarTokenAdresi || a.Key == AnahtarApiAdresi)
            .ToDictionaryAsync(a => a.Key, a => a.Value ?? "", ct);

        // The secret is stored protected; when there is no current protector, or Unprotect gives
        // null, the stored text is used as it is.
        var gizli = Ayar(AnahtarSecret, ayarlar: ayarlar);
        if (gizli.Length > 0)
            gizli = SecretProtector.Current?.Unprotect(gizli) ?? gizli;

        return (Ayar(AnahtarClientId, ayarlar: ayarlar),
                gizli,
                Ayar(AnahtarTokenAdresi, VarsayilanToken, ayarlar: ayarlar),
                Ayar(AnahtarApiAdresi, VarsayilanApi, ayarlar: ayarlar));
    }

    /// <summary>
    /// Cached bearer token and its UTC expiry; an empty token means none is cached.
    /// </summary>
    private string _token = "";
    private DateTime _tokenBitis = DateTime.MinValue;

    private async Task<string> TokenAlAsync(CancellationToken ct)
    {
        if (_token.Length > 0 && DateTime.UtcNow < _tokenBitis)
            return _token;

        var (istemciNo, gizli, tokenAdresi, _) = await AyarlarAsync(ct);
        // An empty result tells SorgulaAsync that no usable token exists, and it reports this as
        // yetki_yok.
        if (istemciNo.Length == 0 || gizli.Length == 0)
            return "";

        var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(30);

        using var istek = new HttpRequestMessage(HttpMethod.Post, tokenAdresi)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = istemciNo,
                ["client_secret"] = gizli,
            })
        };

        using var yanit = await http.SendAsync(istek, ct);
        // The body is read before the status check, but on failure only the numeric status code is
        // logged.
        var icerik = await yanit.Content.ReadAsStringAsync(ct);
        if (!yanit.IsSuccessStatusCode)
        {
            _logger.LogWarning("[GARANTI] Dell belirteci alinamadi: {Kod}", (int)yanit.StatusCode);
            return "";
        }

        using var doc = JsonDocument.Parse(icerik);
        if (!doc.RootElement.TryGetProperty("access_token", out var tokenEl))
            return "";
        _token = tokenEl.GetString() ?? "";
        // Without a readable expires_in, 3600 seconds is assumed. The expiry is moved 60 seconds
        // earlier but kept at least 60 seconds away, so 3600 gives 3540 and 90 gives 60.
        var sure = doc.RootElement.TryGetProperty("expires_in", out var sureEl) && sureEl.TryGetInt32(out var sn) ? sn : 3600;
        _tokenBitis = DateTime.UtcNow.AddSeconds(Math.Max(60, sure - 60));
        return _token;
    }

    public async Task<GarantiSonuc> SorgulaAsync(string seriNo, string? sku, CancellationToken ct)
    {
        // A blank serial is rejected before any settings or network access.
        if (string.IsNullOrWhiteSpace(seriNo))
            return new GarantiSonuc(Durum: "kimlik_yok", Hata: "Servis etiketi (seri no) yok");

        string token;
        // Network, timeout and JSON errors while getting the token become a hata result.
        try { token = await TokenAlAsync(ct); }
        catch (Exception ex) { return new GarantiSonuc(Durum: "hata", Hata: HataCevirici.Turkce(ex)); }

        if (token.Length == 0)
            return new GarantiSonuc(Durum: "yetki_yok", Hata: "Dell TechDirect kimlik bilgisi girilmemis ya da reddedildi");

        // Settings are read again here to get the API address.
        var (_, _, _, apiAdresi) = await AyarlarAsync(ct);

        try
        {
            var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(30);
            // A new client per query keeps this header on this request path only.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The serial is trimmed and escaped so it is sent as a single query value.
            var istekUrl = $"{apiAdresi}?servicetags={Uri.EscapeDataString(seriNo.Trim())}";
            using var yanit = await http.GetAsync(istekUrl, ct);
            var icerik = await yanit.Content.ReadAsStringAsync(ct);

            if (yanit.StatusCode == System.Net.HttpStatusCode.Unauthorized || yanit.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // Clearing the token makes TokenAlAsync skip the cache on the next query, because
                // its reuse check needs a non-empty token.
                _token = ""; // belirteç geçersizlesti, bir sonraki çagrida yeniden alinacak
                return new GarantiSonuc(Durum: "yetki_yok", Hata: $"Dell reddetti ({(int)yanit.StatusCode})");
            }
            if (!yanit.IsSuccessStatusCode)
                return new GarantiSonuc(Durum: "hata", Hata: $"Dell yaniti {(int)yanit.StatusCode}");

            // The body is parsed only for success statuses.
            return Coz(icerik);
        }
        catch (Exception ex) { return new GarantiSonuc(Durum: "hata", Hata: HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Dell yanitini cozumler: ilk varligin uygunluklarindan en ileri bitis
    /// tarihi ve en erken baslangic tarihi alinir (bir varligin birden fazla uygunlugu olabilir).
    /// </summary>
    internal static GarantiSonuc Coz(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var kok = doc.RootElement;
            // The response is expected to be a JSON array of assets, and only the first asset is
            // used.
            if (kok.ValueKind != JsonValueKind.Array || kok.GetArrayLength() == 0)
                return new GarantiSonuc(Durum: "bulunamadi");

            var varlik = kok[0];
            if (!varlik.TryGetProperty("entitlements", out var uygunluklar) || uygunluklar.ValueKind != JsonValueKind.Array || uygunluklar.GetArrayLength() == 0)
                return new GarantiSonuc(Durum: "bulunamadi");

            DateTime? enIleriBitis = null;
            DateTime? ilkBaslangic = null;
            var urunAdi = "";

            foreach (var u in uygunluklar.EnumerateArray())
            {
                // A strictly later endDate replaces the current one, so on a tie the earlier
                // entitlement keeps both the date and its service level description.
                if (u.TryGetProperty("endDate", out var bitisEl) && bitisEl.ValueKind == JsonValueKind.String && DateTime.TryParse(bitisEl.GetString(), out var bitis) && (enIleriBitis is null || bitis > enIleriBitis))
                {
                    enIleriBitis = bitis;
                    urunAdi = Metin(u, "serviceLevelDescription");
                }
                // The earliest start is tracked on its own, so it may come from a different
                // entitlement than the latest end.
                if (u.TryGetProperty("startDate", out var baslangicEl) && baslangicEl.ValueKind == JsonValueKind.String && DateTime.TryParse(baslangicEl.GetString(), out var baslangic) && (ilkBaslangic is null || baslangic < ilkBaslangic))
                    ilkBaslangic = baslangic;
            }

            // Entitlements that have start dates but no parsable endDate still count as not found.
            if (enIleriBitis is null)
                return new GarantiSonuc(Durum: "bulunamadi");

            // Times of day are dropped, so only calendar dates are returned.
            return new GarantiSonuc(
                Durum: "bulundu",
                Baslangic: ilkBaslangic?.Date,
                Bitis: enIleriBitis.Value.Date,
                UrunAdi: urunAdi);
        }
        catch (Exception ex)
        {
            // Malformed JSON or unexpected element kinds end up here as a hata result.
            return new GarantiSonuc(Durum: "hata", Hata: $"Dell yanıtı çözülemedi: {HataCevirici.Turkce(ex)}");
        }
    }

    /// <summary>
    /// Gives "" when the property is missing or is not a JSON string.
    /// </summary>
    private static string Metin(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    /// <summary>
    /// Returns the trimmed value, or the default when the key is missing or only whitespace; for
    /// example "  abc " gives "abc" and "   " gives the default.
    /// </summary>
    private static string Ayar(string anahtar, string varsayilan = "", Dictionary<string, string>? ayarlar = null) =>
        ayarlar is not null && ayarlar.TryGetValue(anahtar, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : varsayilan;
}
