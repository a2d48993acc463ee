/*
 * This class moves files between the server and a WebDAV store over plain HttpClient requests.
 * Connection settings are read fresh from the AppSettings table on each call. The network
 * operations stop early when Tanimli is false, then call CozAsync before building a URL, because
 * Kok builds the store root from the resolved DAV identity. Higher operations reuse lower ones:
 * KlasorYukleAsync calls YukleAsync once per file, and YukleAsync first creates the remote folders
 * level by level with MKCOL. EskileriSilAsync lists a folder and then deletes entries one by one.
 * Most failures come back as a Sonuc message, false or an empty list rather than an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MerkezKontrol.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Sunucunun yedek/kayıt paketlerini gönderdiği WebDAV deposu (ör. Nextcloud /
/// ownCloud /remote.php/dav/files/kullanici/). WebDAV = HTTP üzerinde dosya
/// sistemi protokolü (RFC 4918): GET/PUT/DELETE/MKCOL/PROPFIND. .NET'in kendi
/// HttpClient'ı konuşur — üçüncü taraf kütüphaneye gerek yok; istemci
/// HttpClientFactory'den "webdav" adıyla (sertifika doğrulamasız
/// "webdav-guvensiz") alınır. Değerler AppSettings'te WebDav*
/// anahtarlarıyla durur.
/// </summary>
public sealed class WebDavIstemci(IHttpClientFactory fabrika, IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<WebDavIstemci> log)
{
    /// <summary>
    /// HedefAsync loads every key that starts with "WebDav" in a single query, so renamed keys must
    /// keep that prefix. HedefAsync does not use the two folder keys; KlasorAsync reads one key by
    /// name instead.
    /// </summary>
    public const string AnahtarAdres = "WebDavUrl";
    public const string AnahtarKullanici = "WebDavKullanici";
    public const string AnahtarSifre = "WebDavSifre";
    public const string AnahtarSertifikaYoksay = "WebDavSertifikaYoksay";
    public const string AnahtarYedekKlasor = "WebDavYedekKlasor";
    public const string AnahtarKayitKlasor = "WebDavKayitKlasor";

    /// <summary>
    /// HttpMethod has no built-in members for these WebDAV verbs, so they are built once as custom
    /// methods and shared by all requests.
    /// </summary>
    private static readonly HttpMethod Propfind = new("PROPFIND");
    private static readonly HttpMethod Mkcol = new("MKCOL");

    /// <summary>Oturum açma adı ≠ DAV kimliği olabilir: depo yolu istek adından değil
    /// /ocs/.../cloud/user'dan alınan id'den kurulur; adres+kullanıcı başına bir kez öğrenilir.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _kimlikOnbellegi =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is an immutable snapshot of the settings. DavKimligi stays null until CozAsync returns
    /// a copy made with `with`, and Kok falls back to Kullanici while it is null.
    /// </summary>
    public sealed record Hedef(string Adres, string Kullanici, string Sifre, bool SertifikaYoksay, string? DavKimligi = null)
    {
        /// <summary>
        /// All three values are trimmed or decrypted before this check, and the certificate flag is
        /// not required. For example, an address and user with a blank password gives false, and
        /// callers return before any network call.
        /// </summary>
        public bool Tanimli => Adres.Length > 0 && Kullanici.Length > 0 && Sifre.Length > 0;
    }

    public sealed record Sonuc(bool Basarili, string Mesaj);

    public async Task<Hedef> HedefAsync(CancellationToken ct = default)
    {
        // ToDictionaryAsync throws if two rows share a key, which ends up in each caller's catch
        // or propagates to it.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var deger = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("WebDav"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // The address loses any trailing slash so Kok can append "/remote.php/..." without
        // doubling it. The certificate flag is true only for the text "true" in any letter case;
        // "1" or "yes" give false.
        return new Hedef(
            Adres: (deger.GetValueOrDefault(AnahtarAdres) ?? "").Trim().TrimEnd('/'),
            Kullanici: (deger.GetValueOrDefault(AnahtarKullanici) ?? "").Trim(),
            Sifre: Coz(deger.GetValueOrDefault(AnahtarSifre)),
            SertifikaYoksay: (deger.GetValueOrDefault(AnahtarSertifikaYoksay) ?? "").Equals("true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ayarlardaki uzak klasör (AppSettings'ten, baştaki/sondaki eğik çizgiler atılmış).</summary>
    public async Task<string> KlasorAsync(string anahtar, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var deger = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == anahtar).Select(s => s.Value).FirstOrDefaultAsync(ct);
        // " /Yedek/Gunluk/ " becomes "Yedek/Gunluk", and a missing row gives "".
        return (deger ?? "").Trim().Trim('/');
    }

    private static string Coz(string? deger)
    {
        if (string.IsNullOrEmpty(deger)) return "";
        // The stored value is returned as it is when no protector is set, when Unprotect returns
        // null, or when it throws.
        try { return SecretProtector.Current?.Unprotect(deger) ?? deger; }
        catch { return deger ?? ""; }
    }

    /// <summary>
    /// The certificate flag in Hedef chooses which named client the factory returns on each call.
    /// </summary>
    private HttpClient Istemci(Hedef h) => fabrika.CreateClient(h.SertifikaYoksay ? "webdav-guvensiz" : "webdav");

    /// <summary>Kullanıcının kendi DAV kimliğini (/ocs/.../cloud/user) bir kez öğrenir; bulunamazsa
    /// oturum açma adı kullanılır.</summary>
    private async Task<Hedef> CozAsync(Hedef h, CancellationToken ct)
    {
        // A Hedef that is already resolved skips both the cache and the network.
        if (h.DavKimligi != null) return h;
        // The cache key joins the address and login name; the comparer ignores case, so "Ali" and
        // "ali" on the same address share one identity.
        var onbellekAnahtari = h.Adres + "|" + h.Kullanici;
        if (_kimlikOnbellegi.TryGetValue(onbellekAnahtari, out var kimlik))
            return h with { DavKimligi = kimlik };
        try
        {
            // The lookup uses the same Basic credentials as the file requests. The extra header
            // and the JSON Accept header ask the endpoint for a JSON body.
            using var istek = Istek(HttpMethod.Get, h.Adres + "/ocs/v2.php/cloud/user?format=json", h);
            istek.Headers.Add("OCS-APIRequest", "true");
            istek.Headers.Accept.ParseAdd("application/json");
            using var yanit = await Istemci(h).SendAsync(istek, ct);
            if (yanit.IsSuccessStatusCode)
            {
                var govde = await yanit.Content.ReadAsStringAsync(ct);
                using var belge = System.Text.Json.JsonDocument.Parse(govde);
                // If ocs, data or id is missing, GetProperty throws, and the catch below falls
                // back to the login name.
                var id = belge.RootElement.GetProperty("ocs").GetProperty("data").GetProperty("id").GetString();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // Only a non-blank id is cached. Failed or blank lookups are not stored, so
                    // every later call tries the lookup again.
                    _kimlikOnbellegi[onbellekAnahtari] = id!;
                    return h with { DavKimligi = id };
                }
            }
        }
        catch { /* OCS yoksa (Nextcloud dışı sunucu) ad düz kullanılır */ }
        // DavKimligi stays null here, so Kok builds the path from the login name.
        return h;
    }

    /// <summary>Depo kökü (DAV kimliği, yoksa oturum açma adıyla — Nextcloud/ownCloud biçimi).</summary>
    private static string Kok(Hedef h) => h.Adres + "/remote.php/dav/files/"
        + Uri.EscapeDataString((h.DavKimligi ?? h.Kullanici).Trim()) + "/";

    /// <summary>
    /// Each segment is escaped separately, so slashes stay separators while spaces become %20.
    /// Empty segments are dropped: "Yedek//a b.zip" becomes "…/files/ali/Yedek/a%20b.zip". No
    /// trailing slash is added; folder callers append one.
    /// </summary>
    private static string Adres(Hedef h, string goreceli) => Kok(h)
        + string.Join('/', goreceli.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    private static HttpRequestMessage Istek(HttpMethod yontem, string adres, Hedef h)
    {
        var istek = new HttpRequestMessage(yontem, adres);
        // Credentials always use the login name, even when DavKimligi differs, because the
        // identity only changes the URL path. The header is rebuilt for every request.
        var kimlik = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{h.Kullanici}:{h.Sifre}"));
        istek.Headers.Authorization = new AuthenticationHeaderValue("Basic", kimlik);
        istek.Headers.UserAgent.ParseAdd("MerkezKontrol");
        return istek;
    }

    /// <summary>Bağlantı testi: depo köküne PROPFIND; kimlik/adres doğruysa WebDAV "multi-status" (207) döner.
    /// <paramref name="klasor"/> verilirse yoksa oluşturulur — aktarımla aynı yol.</summary>
    public async Task<Sonuc> TestEtAsync(string? klasor = null, CancellationToken disCt = default)
    {
        // Settings are read with the caller's token only; the 25-second limit starts afterwards.
        var h = await HedefAsync(disCt);
        if (!h.Tanimli)
            return new Sonuc(false, "WebDAV adresi, kullanıcı adı ve uygulama şifresi girilmeli.");

        // The single timeout covers the identity lookup, the PROPFIND and any folder creation. A
        // timeout and a caller cancellation both land in the TaskCanceledException catch and are
        // reported as a timeout.
        using var zaman = CancellationTokenSource.CreateLinkedTokenSource(disCt);
        zaman.CancelAfter(TimeSpan.FromSeconds(25));
        var ct = zaman.Token;
        try
        {
            h = await CozAsync(h, ct);
            using var istek = Istek(Propfind, Kok(h), h);
            // Depth 0 asks only about the root collection itself, so the reply stays small however
            // many files it holds.
            istek.Headers.Add("Depth", "0");
            istek.Content = new StringContent(
                "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/></d:prop></d:propfind>",
                Encoding.UTF8, "application/xml");
            using var yanit = await Istemci(h).SendAsync(istek, ct);

            // Only 207 counts as success. Any other code, including a plain 200, produces a
            // failure message that carries the code and reason phrase.
            Sonuc? hata = (int)yanit.StatusCode switch
            {
                401 => new Sonuc(false, "Kimlik doğrulama başarısız: kullanıcı adı ya da uygulama şifresi hatalı."),
                404 => new Sonuc(false, "Adres bulunamadı. Sunucu adresini kontrol edin (ör. https://bulut.kurum.gov.tr)."),
                207 => null,
                var kod => new Sonuc(false, $"Sunucu beklenmeyen yanıt verdi: {kod} {yanit.ReasonPhrase}"),
            };
            if (hata != null) return hata;

            if (string.IsNullOrWhiteSpace(klasor))
                return new Sonuc(true, "Bağlantı tamam.");

            // A WebDavHatasi from folder creation reaches the general catch and gets the "Hata: "
            // prefix.
            await KlasorleriOlusturAsync(h, klasor.Trim('/'), ct);
            return new Sonuc(true, $"Bağlantı tamam, '{klasor.Trim('/')}' klasörü hazır.");
        }
        catch (TaskCanceledException) { return new Sonuc(false, "Sunucu zamanında yanıt vermedi (zaman aşımı)."); }
        catch (HttpRequestException ex)
        {
            // Asıl neden çoğu kez dış exception'ın içinde (ör. TLS/sertifika reddi)
            var altinda = ex.InnerException is null ? "" : " → " + ex.InnerException.Message;
            // The inner exception's message is appended after an arrow, because the outer message
            // alone often hides the real cause.
            return new Sonuc(false, "Sunucuya bağlanılamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex) + altinda);
        }
        catch (Exception ex) { return new Sonuc(false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>"A/B/C" gibi aradaki klasörleri de oluşturur (zaten varsa sessizce geçer).</summary>
    private async Task KlasorleriOlusturAsync(Hedef h, string klasor, CancellationToken ct)
    {
        // Each segment is added to the accumulated path, so "A/B/C" sends MKCOL for A/, then A/B/,
        // then A/B/C/. This follows RFC 4918, where MKCOL does not create missing parent
        // collections.
        var birikim = "";
        foreach (var parca in klasor.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            birikim = birikim.Length == 0 ? parca : birikim + "/" + parca;
            using var istek = Istek(Mkcol, Adres(h, birikim) + "/", h);
            using var yanit = await Istemci(h).SendAsync(istek, ct);
            // 201 Created; 405 Method Not Allowed = zaten var (kabul)
            var kod = (int)yanit.StatusCode;
            // Any code other than 201 or 405 stops the loop with an exception, and the deeper
            // levels are not attempted.
            if (kod is 201 or 405) continue;
            if (kod == 401) throw new WebDavHatasi("Kimlik doğrulama başarısız (uygulama şifresi hatalı ya da iptal edilmiş).");
            throw new WebDavHatasi($"Klasör oluşturulamadı ({birikim}): {kod} {yanit.ReasonPhrase}");
        }
    }

    /// <summary>Dosyayı uzak klasöre PUT eder (akış, belleği zorlamaz).</summary>
    public async Task<Sonuc> YukleAsync(string uzakKlasor, string dosyaAdi, string yerelYol, CancellationToken ct = default)
    {
        var h = await HedefAsync(ct);
        if (!h.Tanimli) return new Sonuc(false, "WebDAV tanımlı değil.");

        try
        {
            h = await CozAsync(h, ct);
            uzakKlasor = (uzakKlasor ?? "").Trim('/');
            // With an empty folder, no MKCOL is sent and the file goes straight to the store root.
            if (uzakKlasor.Length > 0) await KlasorleriOlusturAsync(h, uzakKlasor, ct);
            var hedefYol = uzakKlasor.Length == 0 ? dosyaAdi : uzakKlasor + "/" + dosyaAdi;

            // The file is opened read-only with FileShare.Read and an 81920-byte buffer.
            // StreamContent reads it in chunks instead of loading it into memory.
            await using var dosya = new FileStream(yerelYol, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            using var istek = Istek(HttpMethod.Put, Adres(h, hedefYol), h);
            istek.Content = new StreamContent(dosya, 81920);
            istek.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Setting the length from the file lets the request go out with a fixed size instead
            // of chunked encoding.
            istek.Content.Headers.ContentLength = dosya.Length;
            // This header carries the local last-write time as Unix seconds; for example, 100
            // seconds after the epoch is sent as "100".
            istek.Headers.Add("X-OC-Mtime", new DateTimeOffset(File.GetLastWriteTimeUtc(yerelYol)).ToUnixTimeSeconds().ToString());

            using var yanit = await Istemci(h).SendAsync(istek, ct);
            // 201 means the file was created and 204 means an existing file was replaced. The
            // success message is the remote path with a leading slash, such as "/Yedek/a.zip".
            return (int)yanit.StatusCode switch
            {
                201 or 204 => new Sonuc(true, "/" + hedefYol),
                401 => new Sonuc(false, "Kimlik doğrulama başarısız (uygulama şifresi hatalı ya da iptal edilmiş)."),
                507 => new Sonuc(false, "Uzak depoda yer kalmadı (kota dolu)."),
                423 => new Sonuc(false, "Hedef dosya kilitli."),
                var kod => new Sonuc(false, $"Yükleme başarısız: {kod} {yanit.ReasonPhrase}"),
            };
        }
        catch (WebDavHatasi ex) { return new Sonuc(false, MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        catch (Exception ex) { return new Sonuc(false, "Yükleme hatası: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
    }

    /// <summary>Uzak bir klasörün dosyalarını ad + sunucudaki değiştirilme tarihiyle listeler (PROPFIND Depth:1);
    /// alt klasörler atlanır. Hata olursa boş liste döner.</summary>
    public async Task<List<(string Ad, DateTimeOffset Degistirilme)>> ListeleAsync(string uzakKlasor, CancellationToken ct = default)
    {
        // An empty list is returned both for an empty folder and for any failure, so callers
        // cannot tell the two apart.
        var liste = new List<(string, DateTimeOffset)>();
        var h = await HedefAsync(ct);
        if (!h.Tanimli) return liste;
        try
        {
            h = await CozAsync(h, ct);
            uzakKlasor = (uzakKlasor ?? "").Trim('/');
            // Klasör adresi sonunda eğik çizgiyle istenir; klasör boşsa depo kökü listelenir.
            var hedef = uzakKlasor.Length == 0 ? Kok(h) : Adres(h, uzakKlasor) + "/";
            using var istek = Istek(Propfind, hedef, h);
            istek.Headers.Add("Depth", "1");
            istek.Content = new StringContent(
                "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:getlastmodified/></d:prop></d:propfind>",
                Encoding.UTF8, "application/xml");
            using var yanit = await Istemci(h).SendAsync(istek, ct);
            // Any status other than 207 returns the empty list without logging.
            if (yanit.StatusCode != HttpStatusCode.MultiStatus) return liste;
            var ns = System.Xml.Linq.XNamespace.Get("DAV:");
            var xml = System.Xml.Linq.XDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
            foreach (var tepki in xml.Descendants(ns + "response"))
            {
                // Klasöre (collection) karşılık gelen href'ler (alt klasörler, kendisi) atlanır — yalnız dosyalar.
                if (tepki.Descendants(ns + "collection").Any()) continue;
                var href = tepki.Element(ns + "href")?.Value;
                if (string.IsNullOrEmpty(href)) continue;
                // The href may be absolute or a bare path, so only its path part is taken and then
                // unescaped.
                var yol = Uri.UnescapeDataString(Uri.TryCreate(href, UriKind.Absolute, out var u) ? u.AbsolutePath : href);
                // "/remote.php/dav/files/ali/Yedek/a%20b.zip" is unescaped to "…/Yedek/a b.zip",
                // and the text after the last slash, "a b.zip", becomes the name.
                var ad = yol.TrimEnd('/'); var son = yol.TrimEnd('/').LastIndexOf('/') + 1; ad = ad[son..];
                if (ad.Length == 0) continue;
                var modS = tepki.Descendants(ns + "getlastmodified").FirstOrDefault()?.Value;
                // A missing or unparsable date becomes the current time, so EskileriSilAsync
                // treats that file as new and keeps it.
                var mod = DateTimeOffset.TryParse(modS, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var pm) ? pm : DateTimeOffset.UtcNow;
                liste.Add((ad, mod));
            }
        }
        catch (Exception ex) { log.LogWarning("[WEBDAV] Liste alinamadi ({Klasor}): {Hata}", uzakKlasor, ex.Message); }
        return liste;
    }

    /// <summary>Uzak bir dosyayı belirtilen yerel yola indirir (HTTP GET, akışla, önce geçici dosyaya):
    /// başarılıysa true, hata olursa günlüğe yazıp false döner.</summary>
    public async Task<bool> IndirAsync(string uzakYol, string yerelYol, CancellationToken ct = default)
    {
        var h = await HedefAsync(ct);
        if (!h.Tanimli) return false;
        try
        {
            h = await CozAsync(h, ct);
            using var istek = Istek(HttpMethod.Get, Adres(h, uzakYol.Trim('/')), h);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed into
            // the file instead of being buffered in memory.
            using var yanit = await Istemci(h).SendAsync(istek, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!yanit.IsSuccessStatusCode) return false;
            var klasor = Path.GetDirectoryName(yerelYol);
            if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
            // The copy goes to yerelYol + ".tmp". An existing target is only replaced after the
            // whole body is written, and a failed copy leaves the target untouched.
            var gecici = yerelYol + ".tmp";
            await using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
                await yanit.Content.CopyToAsync(cikis, ct);
            // File.Move without the overwrite flag throws when the destination exists, so any old
            // file is deleted first.
            if (File.Exists(yerelYol)) File.Delete(yerelYol);
            File.Move(gecici, yerelYol);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning("[WEBDAV] Indirilemedi ({Yol}): {Hata}", uzakYol, ex.Message);
            return false;
        }
    }

    public async Task<bool> SilAsync(string uzakYol, CancellationToken ct = default)
    {
        var h = await HedefAsync(ct);
        if (!h.Tanimli) return false;
        try
        {
            h = await CozAsync(h, ct);
            // A 404 also counts as success, so a file that is already gone still raises
            // EskileriSilAsync's count.
            using var istek = Istek(HttpMethod.Delete, Adres(h, uzakYol.Trim('/')), h);
            using var yanit = await Istemci(h).SendAsync(istek, ct);
            // 204 (sunucular) bazen 200 — ikisi de başarı; 404 da yok say
            return (int)yanit.StatusCode is 200 or 204 or 404;
        }
        catch (Exception ex)
        {
            log.LogWarning("[WEBDAV] Silinemedi ({Yol}): {Hata}", uzakYol, ex.Message);
            return false;
        }
    }

    /// <summary>Uzak klasörde son <paramref name="gun"/> günden eski dosyaları siler (saklama süresi).</summary>
    public async Task<int> EskileriSilAsync(string uzakKlasor, int gun, CancellationToken ct = default)
    {
        // A zero or negative retention turns cleanup off; nothing is listed and 0 is returned.
        if (gun <= 0) return 0;
        var sinir = DateTimeOffset.UtcNow.AddDays(-gun);
        var silinen = 0;
        foreach (var (ad, mod) in await ListeleAsync(uzakKlasor, ct))
        {
            // Only files strictly newer than the limit are kept. With gun = 30, a file modified
            // exactly 30 days ago is deleted.
            if (mod > sinir) continue;
            if (await SilAsync(uzakKlasor.Trim('/') + "/" + ad, ct)) silinen++;
        }
        if (silinen > 0) log.LogInformation("[WEBDAV] {Adet} eski dosya silindi ({Gun} gunden eski)", silinen, gun);
        return silinen;
    }

    /// <summary>Yerel bir klasörün düz dosyalarını (alt klasörsüz) uzak klasöre tek tek yükler; ilk hatada durur.
    /// Yerel klasör sunucu sürecinin kimliğiyle okunur.</summary>
    public async Task<Sonuc> KlasorYukleAsync(string uzakKlasor, string yerelKlasor, CancellationToken ct = default)
    {
        var h = await HedefAsync(ct);
        if (!h.Tanimli) return new Sonuc(false, "WebDAV tanımlı değil.");
        if (!Directory.Exists(yerelKlasor))
            return new Sonuc(false, "Yerel klasör bulunamadı.");

        // GetFiles returns only the files directly inside the folder, not those in subfolders.
        var dosyalar = Directory.GetFiles(yerelKlasor);
        if (dosyalar.Length == 0)
            return new Sonuc(false, "Yüklenecek dosya yok.");

        var yuklenen = 0;
        foreach (var dosya in dosyalar)
        {
            // Cancellation is checked between files. A cancellation during an upload comes back
            // from YukleAsync as a failed Sonuc instead.
            if (ct.IsCancellationRequested) return new Sonuc(false, "İşlem durduruldu.");
            // Each call reads the settings again and sends MKCOL for the whole folder path again,
            // getting 405 once the folders exist.
            var s = await YukleAsync(uzakKlasor, Path.GetFileName(dosya), dosya, ct);
            // The count shows progress before the failure; if the third of five files fails, the
            // message ends with "(2/5 yüklendi)".
            if (!s.Basarili) return new Sonuc(false, $"{Path.GetFileName(dosya)}: {s.Mesaj} ({yuklenen}/{dosyalar.Length} yüklendi)");
            yuklenen++;
        }
        return new Sonuc(true, $"{yuklenen} dosya yüklendi.");
    }
}
