/*
 * Keeps a signed list of release notes up to date and works out which releases are newer than the
 * running assembly. ExecuteAsync waits two minutes after start and then calls DenetleAsync every
 * 12 hours. Each run reads two AppSettings entries, tries each candidate address in turn through
 * IndirVeDogrulaAsync and Coz, and turns the first list that verifies into a Durum with Hesapla.
 * Each Durum is replaced whole under _kilit rather than changed in place, and Simdiki hands out
 * that reference. The constructor seeds the state from the copy on disk, so readers see a result
 * before the first download.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Version;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// "Yeni Sürüm Bilgisi": pulls a signed version list from a configurable URL every 12 h and
/// stores it for the site. Failures are non-fatal and the last good copy is kept on disk
/// (App_Data/surum-bildirimi.json), so a site restart does not blank a known notice while the
/// host is briefly unreachable.
/// </summary>
public sealed class SurumDenetimServisi : BackgroundService
{
    public const string AyarAdres = "GuncellemeDenetimAdresi";
    public const string AyarAcik = "GuncellemeDenetimiAcik";

    /// <summary>Servisin dağıttığı ajanın sürümü (yan dosyadaki assembly); kurulum dosyası hiç yoksa "".</summary>
    public static string DagitilanAjan()
    {
        try
        {
            var yol = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
            return File.Exists(yol) ? UcParca(DosyaSurumu(yol) ?? "") : "";
        }
        catch { return ""; }
    }

    /// <summary>Dosyanın FileVersion'ı. Windows dışında FileVersionInfo yalnız .NET derlemelerini okur; tek dosyalık
    /// ajan exe'sinin sürümü PE sürüm kaynağındadır.</summary>
    public static string? DosyaSurumu(string yol) => FileVersionInfo.GetVersionInfo(yol).FileVersion
        ?? (PEImage.FromFile(yol).Resources is { } kaynak ? VersionInfoResource.FromDirectory(kaynak)?.FixedVersionInfo.FileVersion.ToString() : null);

    /// <summary>
    /// Ajan is "" when the list gives no valid agent version, and Indir is null when the download
    /// block is absent or malformed.
    /// </summary>
    public sealed record SurumNotu(string Surum, string Tarih, string Notlar, bool Kritik, string Ajan = "", IndirmeBilgisi? Indir = null);

    public sealed record IndirmeBilgisi(string Dosya, long Boyut, string Sha256, List<string> Adresler);

    /// <summary>
    /// Most fields are init-only and each refresh builds a new instance. DagitilanAjan and Gecmis
    /// are worked out again on every read, so DagitilanAjan hits the file system each time it is
    /// accessed.
    /// </summary>
    public sealed class Durum
    {
        public string Mevcut { get; init; } = SurumDenetimServisi.Mevcut;
        public string DagitilanAjan => SurumDenetimServisi.DagitilanAjan();
        public string SonSurum { get; init; } = "";
        public bool YeniVar { get; init; }
        public bool KritikVar { get; init; }
        /// <summary>
        /// BuSurum stays null when the list has no entry equal to Mevcut, and then the getter falls
        /// back to SurumGecmisi.Bul(Mevcut).
        /// </summary>
        private readonly SurumNotu? _buSurum;
        /// <summary>Çalışan sürümün kendi notu: kullanıcı bilgilendirici listesinde kendi sürümünü göstermek için.</summary>
        public SurumNotu? BuSurum { get => _buSurum ?? SurumGecmisi.Bul(Mevcut); init => _buSurum = value; }

        /// <summary>Çalışan sürüm ve ondan eskilerin notları.</summary>
        public List<SurumNotu> Gecmis => SurumGecmisi.Oncekiler(Mevcut);
        public List<SurumNotu> Yeniler { get; init; } = new();
        public DateTime? SonDenetim { get; init; }
        public DateTime? SonBasarili { get; init; }
        public string Hata { get; init; } = "";
        public string Adres { get; init; } = "";
        public bool Acik { get; init; } = true;
    }

    public static readonly string[] VarsayilanAdresler = { "https://talvirio.com.tr/surum.json", "https://talvirio.com/surum.json" };
    public const string UrunKodu = "MerkezKontrol";
    public const string Format = "TALVIRIO-SURUM1";

    /// <summary>
    /// The key is imported once only to prove the PEM parses; a missing resource or a bad key both
    /// give null, which turns AnahtarVar off.
    /// </summary>
    private static string? GomuluAnahtarOku()
    {
        try
        {
            using var akis = typeof(SurumDenetimServisi).Assembly.GetManifestResourceStream("MerkezKontrol.SurumAcikAnahtar");
            if (akis is null) return null;
            using var okuyucu = new StreamReader(akis, Encoding.ASCII);
            var pem = okuyucu.ReadToEnd();
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return pem;
        }
        catch { return null; }
    }
    private static readonly string? AcikAnahtarPem = GomuluAnahtarOku();
    public static bool AnahtarVar => AcikAnahtarPem != null;

    public static readonly string Mevcut = UcParca(typeof(SurumDenetimServisi).Assembly.GetName().Version?.ToString() ?? "0");

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<SurumDenetimServisi> _logger;
    private readonly string _dosya;
    /// <summary>
    /// Allows one check at a time, so the background loop and a manual DenetleAsync call never
    /// download or write the file at the same time.
    /// </summary>
    private readonly SemaphoreSlim _tekIs = new(1, 1);
    /// <summary>
    /// Guards only the _durum reference swap and has no link to _tekIs.
    /// </summary>
    private readonly object _kilit = new();
    private Durum _durum = new();

    private static readonly TimeSpan Aralik = TimeSpan.FromHours(12);
    /// <summary>
    /// Download cap of 512 KiB (524288 bytes); a body of exactly that size is still accepted.
    /// </summary>
    private const int EnFazlaBayt = 512 * 1024;

    public SurumDenetimServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, IHttpClientFactory http,
                               IWebHostEnvironment env, ILogger<SurumDenetimServisi> logger)
    {
        _dbFactory = dbFactory;
        _http = http;
        _logger = logger;
        _dosya = Path.Combine(env.ContentRootPath, "App_Data", "surum-bildirimi.json");
        // Runs before the hosted service starts, so the last verified copy is available at once
        // without waiting for the first download.
        DiskteOku();
    }

    public Durum Simdiki { get { lock (_kilit) return _durum; } }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first check is delayed two minutes; if the host stops during that wait, the method
        // returns without checking.
        try { await Task.Delay(TimeSpan.FromMinutes(2), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            // Exceptions are logged and the loop goes on to the next 12-hour interval; only
            // cancellation ends the loop.
            try { await DenetleAsync(ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            { _logger.LogWarning(ex, "[SURUM] Denetim turu tamamlanamadi"); }
            try { await Task.Delay(Aralik, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir denetim turu: ayarları oku, dosyayı indir-doğrula-çöz, durumu kur ve
    /// yan dosyaya yaz.</summary>
    public async Task<Durum> DenetleAsync(CancellationToken ct)
    {
        await _tekIs.WaitAsync(ct);
        try
        {
            var (acik, adresler) = await AyarlariOkuAsync(ct);
            var adresMetni = string.Join(" , ", adresler);
            // The earlier state is captured so that the failure paths through Yaz can keep the
            // last good version data.
            var onceki = Simdiki;
            if (!acik)
            {
                // Turning checks off also clears Yeniler, YeniVar and KritikVar in Yaz, so no
                // stale "new version" notice stays visible.
                Yaz(onceki, "Güncelleme denetimi Ayarlar'da kapatılmış.", adresMetni, acik: false);
                return Simdiki;
            }
            if (!AnahtarVar)
            {
                Yaz(onceki, "Bu sürüme sürüm bildirimi anahtarı gömülmemiş; bildirim doğrulanamaz.", adresMetni, true);
                return Simdiki;
            }

            var hatalar = new List<string>();
            // Addresses are tried in order and the first one that verifies wins, so later
            // addresses are contacted only when earlier ones fail.
            foreach (var adres in adresler)
            {
                var (govde, notlarIlk, sonIlk, hataIlk) = await IndirVeDogrulaAsync(adres, ct);
                // The address is added to the error text only when there are several addresses.
                // With two failures the final message reads "a: e1 | b: e2".
                if (govde is null) { hatalar.Add(adresler.Count > 1 ? adres + ": " + hataIlk : hataIlk); continue; }
                // The raw signed envelope is saved, not the parsed notes, so DiskteOku can check
                // the signature again at the next start. A failed write is only logged and the
                // state is still updated.
                try { Directory.CreateDirectory(Path.GetDirectoryName(_dosya)!); await File.WriteAllBytesAsync(_dosya, govde, ct); }
                catch (Exception ex) { _logger.LogWarning(ex, "[SURUM] Sürüm bilgisi diske yazılamadı"); }
                // A successful check sets both the last-check and last-success times to now, and
                // clears the error.
                var durum = Hesapla(notlarIlk, sonIlk, Saat.Simdi, Saat.Simdi, "", adres, true);
                lock (_kilit) _durum = durum;
                if (durum.YeniVar)
                    _logger.LogInformation("[SURUM] Yeni sürüm var: {Son} (kurulu {Mevcut})", durum.SonSurum, Mevcut);
                return durum;
            }
            Yaz(onceki, string.Join(" | ", hatalar), adresMetni);
            return Simdiki;
        }
        finally { _tekIs.Release(); }
    }

    /// <summary>Bir adres: indir + boyut denetimi + imza + çözme. Değer: (ham dosya, notlar, sonSürüm, hata).</summary>
    private async Task<(byte[]? govde, List<SurumNotu> notlar, string son, string hata)> IndirVeDogrulaAsync(string adres, CancellationToken ct)
    {
        // Only absolute http or https addresses are accepted; anything else fails without a
        // request being made.
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            return (null, new(), "", "Adres geçerli değil.");
        byte[] govde;
        try
        {
            var istemci = _http.CreateClient("surum");
            // Reading headers first lets the body be streamed and cut off at the size cap instead
            // of being loaded in full.
            using var yanit = await istemci.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!yanit.IsSuccessStatusCode)
                return (null, new(), "", $"Sürüm bilgisi alınamadı (HTTP {(int)yanit.StatusCode}).");
            await using var akis = await yanit.Content.ReadAsStreamAsync(ct);
            using var ms = new MemoryStream();
            var tampon = new byte[16 * 1024];
            int n;
            while ((n = await akis.ReadAsync(tampon, ct)) > 0)
            {
                ms.Write(tampon, 0, n);
                // The check runs after each 16 KiB chunk, so at most one chunk past the cap is
                // buffered before the download is abandoned.
                if (ms.Length > EnFazlaBayt)
                    return (null, new(), "", "Sürüm dosyası beklenenden büyük; okunmadı.");
            }
            govde = ms.ToArray();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (null, new(), "", "Sürüm sunucusuna ulaşılamadı: " + HataCevirici.Turkce(ex));
        }

        // A file that downloads but fails parsing or verification is logged here with its address,
        // and the next address is tried.
        if (!Coz(govde, out var notlar, out var son, out var hata))
        {
            _logger.LogWarning("[SURUM] Sürüm dosyası reddedildi ({Adres}): {Hata}", adres, hata);
            return (null, new(), "", hata);
        }
        return (govde, notlar, son, "");
    }

    private async Task<(bool acik, List<string> adresler)> AyarlariOkuAsync(CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var tablo = await db.AppSettings.AsNoTracking()
                .Where(s => s.Key == AyarAdres || s.Key == AyarAcik)
                .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            // A missing or blank address setting means both default addresses are used; otherwise
            // only the single trimmed configured address is tried.
            var geçmiş = !tablo.TryGetValue(AyarAdres, out var d) || string.IsNullOrWhiteSpace(d);
            var adresler = geçmiş ? VarsayilanAdresler.ToList() : new List<string> { d!.Trim() };
            // Checking is on unless the setting is exactly "false" in any letter case; a missing
            // or other value counts as on.
            var acik = !tablo.TryGetValue(AyarAcik, out var e) || !e.Equals("false", StringComparison.OrdinalIgnoreCase);
            return (acik, adresler);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "[SURUM] Ayarlar okunamadı; varsayılan adres kullanılıyor");
            return (true, VarsayilanAdresler.ToList());
        }
    }

    private void Yaz(Durum onceki, string hata, string adres, bool acik = true)
    {
        // SonSurum, BuSurum and SonBasarili are carried over from the earlier state, so a failed
        // check keeps showing the last verified data along with the new error. Only SonDenetim is
        // moved forward.
        lock (_kilit)
            _durum = new Durum
            {
                SonSurum = onceki.SonSurum, YeniVar = acik && onceki.YeniVar, KritikVar = acik && onceki.KritikVar,
                Yeniler = acik ? onceki.Yeniler : new(), BuSurum = onceki.BuSurum, SonDenetim = Saat.Simdi,
                SonBasarili = onceki.SonBasarili, Hata = hata, Adres = adres, Acik = acik
            };
        _logger.LogInformation("[SURUM] {Hata}", hata);
    }

    private void DiskteOku()
    {
        try
        {
            if (!File.Exists(_dosya)) return;
            var govde = File.ReadAllBytes(_dosya);
            // A stored file that no longer verifies is ignored quietly; Coz's error text is thrown
            // away, and the state stays at its default.
            if (Coz(govde, out var notlar, out var son, out _))
                _durum = Hesapla(notlar, son, null, File.GetLastWriteTime(_dosya), "", "", true);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[SURUM] Kayıtlı sürüm bilgisi okunamadı"); }
    }

    /// <summary>Çözülmüş liste -> durum (saf; DB/disk/HTTP yok).</summary>
    internal static Durum Hesapla(List<SurumNotu> notlar, string son, DateTime? denetim, DateTime? basarili, string hata, string adres, bool acik)
    {
        // With Mevcut "2.30.1" and notes for 2.31, 2.30.1 and 2.40, Yeniler becomes [2.40, 2.31]
        // (newest first), BuSurum becomes 2.30.1, and YeniVar is true.
        var yeniler = notlar
            .Where(s => Karsilastir(s.Surum, Mevcut) > 0)
            .OrderByDescending(s => s.Surum, Comparer<string>.Create(Karsilastir))
            .ToList();
        return new Durum
        {
            SonSurum = son,
            YeniVar = yeniler.Count > 0,
            KritikVar = yeniler.Any(s => s.Kritik),
            Yeniler = yeniler,
            BuSurum = notlar.FirstOrDefault(s => Karsilastir(s.Surum, Mevcut) == 0),
            SonDenetim = denetim ?? basarili,
            SonBasarili = basarili,
            Hata = hata,
            Adres = adres,
            Acik = acik
        };
    }

    /// <summary>Zarfı ve imzayı doğrular, sürüm listesini çözer.</summary>
    internal static bool Coz(byte[] govde, out List<SurumNotu> notlar, out string son, out string hata)
    {
        notlar = new();
        son = "";
        hata = "";
        try
        {
            // The envelope holds a format tag, a base64 payload and a base64 signature. The
            // signature covers the decoded payload bytes, not the JSON text around them.
            using var zarf = JsonDocument.Parse(govde);
            var kok = zarf.RootElement;
            if (!kok.TryGetProperty("format", out var f) || f.GetString() != Format)
            {
                hata = "Sürüm dosyasının biçimi tanınmadı.";
                return false;
            }
            var yuk = kok.GetProperty("payload").GetString() ?? "";
            var sig = kok.GetProperty("imza").GetString() ?? "";
            var payload = Convert.FromBase64String(yuk);
            var imza = Convert.FromBase64String(sig);
            // This guard makes Coz fail without a key even when it is called from DiskteOku, which
            // has no AnahtarVar check.
            if (AcikAnahtarPem is null)
            {
                hata = "Doğrulama anahtarı yok.";
                return false;
            }
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportFromPem(AcikAnahtarPem);
                // The signature is expected as a DER-encoded ECDSA signature over a SHA-256 hash
                // of the payload.
                if (!ecdsa.VerifyData(payload, imza, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                {
                    hata = "Sürüm dosyasının imzası geçersiz; dosya değiştirilmiş olabilir, gösterilmedi.";
                    return false;
                }
            }

            // The product code and notes are read only after the signature passes, so unsigned
            // content is never parsed for its fields.
            using var icerik = JsonDocument.Parse(payload);
            var ic = icerik.RootElement;
            if (ic.GetProperty("urunKodu").GetString() != UrunKodu)
            {
                hata = "Sürüm dosyası başka bir ürüne ait.";
                return false;
            }
            // The sonSurum text is stored as given and is not compared; newness comes only from
            // the per-entry versions.
            son = ic.GetProperty("sonSurum").GetString() ?? "";
            foreach (var s in ic.GetProperty("surumler").EnumerateArray())
            {
                var surum = s.GetProperty("surum").GetString() ?? "";
                // Entries whose version is not 2 to 4 numeric parts, each at most six digits, are
                // skipped one by one instead of rejecting the whole list.
                if (!Regex.IsMatch(surum, @"^\d{1,6}(\.\d{1,6}){1,3}$")) continue;
                var notlarMetni = s.GetProperty("notlar").GetString() ?? "";
                // Note text is cut to 8000 characters.
                if (notlarMetni.Length > 8000) notlarMetni = notlarMetni[..8000];
                // "ajan" yoksa (eski sürüm dosyası) "" = dağıtılan kabulü; varsa biçimi denetlenir
                var ajan = s.TryGetProperty("ajan", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";
                // A present but malformed agent version is also reduced to "", just like an absent
                // one.
                if (!Regex.IsMatch(ajan, @"^\d{1,6}(\.\d{1,6}){1,3}$")) ajan = "";
                notlar.Add(new SurumNotu(surum, s.GetProperty("tarih").GetString() ?? "", notlarMetni,
                    s.TryGetProperty("kritik", out var k) && k.ValueKind == JsonValueKind.True, ajan, IndirmeCoz(s)));
            }
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            hata = "Sürüm dosyası okunamadı (bozuk ya da eksik).";
            return false;
        }
    }

    /// <summary>İsteğe bağlı indirme alanı; biçimi bozuksa null.</summary>
    private static IndirmeBilgisi? IndirmeCoz(JsonElement s)
    {
        if (!s.TryGetProperty("indir", out var i) || i.ValueKind != JsonValueKind.Object) return null;
        try
        {
            var dosya = i.GetProperty("dosya").GetString() ?? "";
            var boyut = i.GetProperty("boyut").GetInt64();
            var sha = (i.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
            // Addresses that do not parse as absolute http or https are dropped, and at most four
            // of the rest are kept.
            var adresler = i.GetProperty("adresler").EnumerateArray()
                .Select(a => a.GetString() ?? "")
                .Where(a => Uri.TryCreate(a, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http"))
                .Take(4).ToList();
            // Any one failed check discards the whole download block, but the release note itself
            // is still added.
            if (!Regex.IsMatch(dosya, @"^[A-Za-z0-9._-]{1,120}\.(exe|zip)$", RegexOptions.IgnoreCase)) return null;
            // The hash is lowercased before matching, so uppercase hex in the list is accepted.
            if (!Regex.IsMatch(sha, @"^[0-9a-f]{64}$")) return null;
            // The size must be more than zero and at most 4 GiB, and at least one usable address
            // must remain.
            if (boyut <= 0 || boyut > 4L * 1024 * 1024 * 1024 || adresler.Count == 0) return null;
            return new IndirmeBilgisi(dosya, boyut, sha, adresler);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Installed-version compare of dotted versions; missing or non-numeric segments count as 0
    /// so "2.30" equals "2.30.0".
    /// </summary>
    internal static int Karsilastir(string a, string b)
    {
        var x = SurumParcalari(a);
        var y = SurumParcalari(b);
        // The shorter version is padded with zeros, so "2.30" equals "2.30.0", and "2.4" is less
        // than "2.30" because 4 is less than 30 numerically.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : 0L;
            var q = i < y.Length ? y[i] : 0L;
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    /// <summary>
    /// A part that is non-numeric or too large for long parses as 0, so "2.x" compares equal to
    /// "2.0".
    /// </summary>
    internal static long[] SurumParcalari(string s) => (s ?? "").Split('.').Select(p => long.TryParse(p, out var n) ? n : 0L).ToArray();

    private static string UcParca(string surum) => string.Join('.', surum.Split('.').Take(3));
}
