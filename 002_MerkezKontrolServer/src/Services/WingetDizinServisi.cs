/*
 * Downloads the winget catalog package, extracts its SQLite index and turns it into in-memory
 * lookups by package ID and by simplified name. AlAsync caches the loaded index for 24 hours
 * behind a one-at-a-time lock, and if the download fails it falls back to the index file already
 * on disk. Oku runs each stored name and publisher through AdSadelestir and YayinciSadelestir.
 * Adaylar applies the same functions to an installed program's name and publisher, so the keys
 * match. Ara is a free-text search over the loaded index, and Adaylar returns at most five ranked
 * candidates.
 */
using MerkezKontrol.Shared;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// winget'in resmî katalog dizinini (source2.msix) indirip okuyan servis.
///
/// Dizin imzalı bir Windows paketi (MSIX); bunun içindeki Public\index.db
/// bir SQLite veritabanıdır. Paket adı–yayıncı anahtarlarıyla eşleme yapılır;
/// örnek: "Google Chrome"/"Google LLC" ↔ Google.Chrome ...
/// </summary>
public sealed class WingetDizinServisi
{
    public const string DizinAdresi = "https://cdn.winget.microsoft.com/cache/source2.msix";

    // Sık indirilirse Microsoft adresine yük gider; günde bir yenilemek az.
    private static readonly TimeSpan Tazelik = TimeSpan.FromHours(24);

    /// <summary>
    /// Removes one level of (...) or [...] groups and does not handle nesting. It runs first, so
    /// versions and architectures inside brackets go with the brackets.
    /// </summary>
    private static readonly Regex Parantez = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a standalone token with an optional "v" and at least two dot-joined numbers,
    /// plus an optional suffix. For example "115.0.2" or "v2.4b" match, but a bare "2" does not.
    /// </summary>
    private static readonly Regex SurumSimgesi = new(@"(?<=^|\s)v?\d+(\.\d+)+[a-z0-9\-]*(?=\s|$)", RegexOptions.Compiled);
    private static readonly Regex Mimari = new(@"\b(x64|x86|amd64|arm64|win64|win32|64[- ]?bit|32[- ]?bit)\b", RegexOptions.Compiled);
    private static readonly Regex HarfRakamDisi = new(@"[^a-z0-9]", RegexOptions.Compiled);
    /// <summary>
    /// Legal-form words with an optional trailing dot, such as "inc." or "gmbh". Commas are turned
    /// into spaces first, so "Foo, Inc." leaves only "foo".
    /// </summary>
    private static readonly Regex Tuzel = new(@"\b(incorporated|inc|llc|ltd|limited|corporation|corp|co|gmbh|ag|sa|s\.a|bv|b\.v|srl|s\.r\.l|sas|oy|ab|as|a\.s|plc|pty|kft|spa)\b\.?", RegexOptions.Compiled);

    /// <summary>
    /// Adlar and Yayincilar hold simplified keys rather than the raw catalog text.
    /// </summary>
    public sealed record Paket(
        string Id, string Ad, string SonSurum, string[] Adlar, string[] Yayincilar);

    /// <summary>Sade ad anahtarıyla bir eşleme; aynı ad birden çok pakete uzanabilir.</summary>
    public sealed class Dizin
    {
        public int Sayi => IdIle.Count;
        public Dictionary<string, Paket> IdIle { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An Ordinal comparer is enough because keys are already lowercase letters and digits.
        /// </summary>
        public Dictionary<string, List<Paket>> AdIle { get; } = new(StringComparer.Ordinal);
    }

    private readonly IHttpClientFactory _http;
    private readonly ILogger<WingetDizinServisi> _logger;
    private readonly string _klasor;
    /// <summary>
    /// Allows only one download-and-read at a time. _dizin and Yuklendi are written only while it
    /// is held.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private Dizin? _dizin;
    private readonly string _dizinAdresi;
    public DateTimeOffset? Yuklendi { get; private set; }
    /// <summary>
    /// Holds the last download or read error. A successful download clears it.
    /// </summary>
    public string Hata { get; private set; } = "";

    public WingetDizinServisi(IHttpClientFactory http, IWebHostEnvironment env,
                              ILogger<WingetDizinServisi> logger, IConfiguration config)
    {
        _dizinAdresi = config["YamaKatalog:DizinAdresi"] ?? DizinAdresi;
        _http = http;
        _logger = logger;
        _klasor = Path.Combine(env.ContentRootPath, "App_Data", "winget");
    }

    /// <summary>
    /// Dizini tazele (en çok günde bir; zorla verilirse her zaman) ve oku. İndirme
    /// başarısız olursa elde kalan eski kopya kullanılır.
    /// </summary>
    public async Task<Dizin> AlAsync(CancellationToken ct, bool zorla = false)
    {
        // This fast path skips the lock while the cached index is younger than Tazelik. Callers
        // that pass zorla always go on to download.
        if (!zorla && _dizin != null && Yuklendi is { } g && DateTimeOffset.UtcNow - g < Tazelik)
        {
            return _dizin;
        }
        await _kilit.WaitAsync(ct);
        try
        {
            // Tazeleyen öndeki isteği okumayı bitirince diğeri beklerini almasın.
            if (!zorla && _dizin != null && Yuklendi is { } g2 && DateTimeOffset.UtcNow - g2 < Tazelik)
            {
                return _dizin;
            }
            // index.db is kept between runs, so a later failed download can still fall back to it.
            Directory.CreateDirectory(_klasor);
            var db = Path.Combine(_klasor, "index.db");
            try
            {
                // The package is streamed to a temporary file because ZipFile needs a seekable
                // file, and ResponseHeadersRead avoids buffering the whole body in memory.
                var gecici = Path.Combine(_klasor, "source2.msix.indiriliyor");
                using (var istemci = _http.CreateClient("yama-katalog"))
                {
                    if (!istemci.DefaultRequestHeaders.UserAgent.Any())
                    {
                        istemci.DefaultRequestHeaders.UserAgent.ParseAdd("Talvirio-YamaKatalogu/1.0");
                    }
                    using var yanit = await istemci.GetAsync(_dizinAdresi, HttpCompletionOption.ResponseHeadersRead, ct);
                    yanit.EnsureSuccessStatusCode();
                    await using var hedef = File.Create(gecici);
                    await yanit.Content.CopyToAsync(hedef, ct);
                }
                using (var arsiv = ZipFile.OpenRead(gecici))
                {
                    var db2 = arsiv.GetEntry("Public/index.db")
                              ?? throw new InvalidOperationException("Dizin dosyası pakette yok.");
                    // The database is extracted beside the live file and then moved over it. A
                    // missing entry or failed extraction therefore leaves the previous index.db
                    // untouched.
                    db2.ExtractToFile(db + ".yeni", overwrite: true);
                }
                File.Delete(gecici);
                File.Move(db + ".yeni", db, overwrite: true);
                Hata = "";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Hata = "winget dizini indirilemedi: " + HataCevirici.Turkce(ex);
                _logger.LogWarning("[YAMA] {Hata}", Hata);
                if (!File.Exists(db))
                {
                    // With no file on disk, Yuklendi is not set, so the next call tries the
                    // download again.
                    return _dizin ?? new Dizin();
                }
            }
            _dizin = Oku(db);
            Yuklendi = DateTimeOffset.UtcNow;
            _logger.LogInformation("[YAMA] winget dizini yuklendi: {Sayi} paket", _dizin.Sayi);
            return _dizin;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Hata = "winget dizini okunamadı: " + HataCevirici.Turkce(ex);
            _logger.LogWarning(ex, "[YAMA] winget dizini okunamadi");
            return _dizin!;
        }
        finally
        {
            _kilit.Release();
        }
    }

    public static Dizin Oku(string dbYolu)
    {
        var dizin = new Dizin();
        var bag = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbYolu,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());

        // Groups column 0 strings by the package rowid in column 1, so several names or publishers
        // can belong to one package.
        void Topla(string sql, Dictionary<long, List<string>> hedef)
        {
            using var komut = bag.CreateCommand();
            komut.CommandText = sql;
            using var oku = komut.ExecuteReader();
            while (oku.Read())
            {
                var sira = oku.GetInt64(1);
                if (!hedef.TryGetValue(sira, out var liste))
                {
                    hedef[sira] = liste = new List<string>();
                }
                liste.Add(oku.GetString(0));
            }
        }

        try
        {
            bag.Open();
            var adlarIle = new Dictionary<long, List<string>>();
            var yayincilarIle = new Dictionary<long, List<string>>();
            // Both side tables are read fully before the packages loop, and their rowids are then
            // looked up in memory.
            Topla("SELECT norm_name, package FROM norm_names2", adlarIle);
            Topla("SELECT norm_publisher, package FROM norm_publishers2", yayincilarIle);

            using var komut = bag.CreateCommand();
            komut.CommandText = "SELECT rowid, id, name, latest_version FROM packages";
            using var oku = komut.ExecuteReader();
            while (oku.Read())
            {
                var sira = oku.GetInt64(0);
                // The stored values are simplified again. Values that become empty are dropped and
                // duplicates are removed. A package without names gets an empty array and never
                // appears in AdIle.
                var paket = new Paket(
                    oku.GetString(1), oku.GetString(2), oku.GetString(3),
                    (adlarIle.GetValueOrDefault(sira) ?? new List<string>())
                        .Select(AdSadelestir).Where(x => x.Length > 0).Distinct().ToArray(),
                    (yayincilarIle.GetValueOrDefault(sira) ?? new List<string>())
                        .Select(YayinciSadelestir).Where(x => x.Length > 0).Distinct().ToArray());
                // IdIle compares IDs case-insensitively, so a later row with the same ID
                // overwrites the earlier one.
                dizin.IdIle[paket.Id] = paket;
                foreach (var ad in paket.Adlar)
                {
                    if (!dizin.AdIle.TryGetValue(ad, out var liste))
                    {
                        dizin.AdIle[ad] = liste = new List<Paket>();
                    }
                    liste.Add(paket);
                }
            }
            return dizin;
        }
        finally
        {
            bag?.Dispose();
        }
    }

    /// <summary>
    /// Example: "7-Zip 23.01 (x64)" is lowercased, loses "(x64)" and then "23.01", and after
    /// stripping non-alphanumerics becomes "7zip".
    /// </summary>
    public static string AdSadelestir(string ad)
    {
        if (string.IsNullOrWhiteSpace(ad))
        {
            return "";
        }
        var sade = ad.ToLowerInvariant();
        sade = Parantez.Replace(sade, " ");
        sade = Mimari.Replace(sade, " ");
        sade = SurumSimgesi.Replace(sade, " ");
        return HarfRakamDisi.Replace(sade, "");
    }

    /// <summary>Yaygın yayıncı simgelerini (Ltd/Corporation/GmbH…) çıkarır.</summary>
    public static string YayinciSadelestir(string yayinci)
    {
        if (string.IsNullOrWhiteSpace(yayinci))
        {
            return "";
        }
        // Example: "Google LLC" becomes "google llc", Tuzel removes "llc", and the result is
        // "google".
        var sade = yayinci.ToLowerInvariant().Replace(",", " ");
        sade = Tuzel.Replace(sade, " ");
        return HarfRakamDisi.Replace(sade, "");
    }

    public static List<Paket> Ara(Dizin dizin, string sorgu, int adet = 40)
    {
        var q = AramaMetni.Normalle(sorgu).Trim();
        // Queries shorter than two normalized characters return nothing rather than most of the
        // catalog.
        if (q.Length < 2)
        {
            return new List<Paket>();
        }
        return dizin.IdIle.Values
            .Where(p => AramaMetni.Normalle(p.Ad).Contains(q, StringComparison.Ordinal)
                        || p.Id.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p =>
            {
                var ad = AramaMetni.Normalle(p.Ad);
                // Rank 0 is an exact name or an ID equal to the trimmed raw query. Rank 1 is a
                // name prefix, rank 2 is a name substring, and rank 3 means only the ID matched.
                // Ties go to the shorter name, then by ID.
                if (ad == q || p.Id.Equals(sorgu?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                if (ad.StartsWith(q, StringComparison.Ordinal))
                {
                    return 1;
                }
                return ad.Contains(q, StringComparison.Ordinal) ? 2 : 3;
            })
            .ThenBy(p => p.Ad.Length)
            .ThenBy(p => p.Id)
            .Take(adet)
            .ToList();
    }

    /// <summary>
    /// Kurulu adla ve (varsa) yayıncıyla eşleşen en çok 5 aday paket. ID'nin son
    /// parçası bir dil koduysa, kurulu adda geçiyorsa öne, geçmiyorsa en sona
    /// alınır; beta/dev/canary/preview kimlikleri kararlı olanların ardından gelir.
    /// </summary>
    public static List<Paket> Adaylar(Dizin dizin, string kuruluAd, string yayinci)
    {
        var ad = AdSadelestir(kuruluAd);
        // Names that simplify to fewer than three characters are rejected, because short keys such
        // as "go" would match unrelated packages.
        if (ad.Length < 3 || !dizin.AdIle.TryGetValue(ad, out var grup))
        {
            return new List<Paket>();
        }
        var yay = YayinciSadelestir(yayinci);
        // An empty publisher keeps the whole name group. Otherwise equality or a prefix in either
        // direction counts, so "mozilla" matches "mozillafoundation".
        var adaylar = yay.Length == 0
            ? grup
            : grup.Where(p => p.Yayincilar.Any(y => y == yay
                || y.StartsWith(yay, StringComparison.Ordinal)
                || yay.StartsWith(y, StringComparison.Ordinal))).ToList();
        if (adaylar.Count == 0)
        {
            return new List<Paket>();
        }
        // Hyphens are kept in the tokens so that a locale like "en-us" in the installed name stays
        // one token.
        var simgeler = Regex.Split(kuruluAd.ToLowerInvariant(), @"[^a-z0-9\-]+")
            .Where(x => x.Length > 0)
            .ToHashSet();
        return adaylar
            .OrderBy(p =>
            {
                var son = p.Id.Split('.').Last().ToLowerInvariant();
                // Example: for "Firefox (x64 tr)" the tokens include "tr". "Mozilla.Firefox.tr"
                // ranks 0, "Mozilla.Firefox" ranks 1 and "Mozilla.Firefox.de" ranks 3.
                if (son.Length is 2 or 5 && Regex.IsMatch(son, @"^[a-z]{2}(-[a-z]{2})?$"))
                {
                    return simgeler.Contains(son) ? 0 : 3;
                }
                // These checks are substring tests, so any ID containing ".dev" or the other
                // markers ranks 2.
                if (!p.Id.Contains(".beta", StringComparison.OrdinalIgnoreCase)
                    && !p.Id.Contains(".dev", StringComparison.OrdinalIgnoreCase)
                    && !p.Id.Contains(".canary", StringComparison.OrdinalIgnoreCase)
                    && !p.Id.Contains(".preview", StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
                return 2;
            })
            .ThenBy(p => p.Id.Length)
            .Take(5)
            .ToList();
    }
}
