/*
 * Keeps a catalogue of installable applications whose installer data is read from winget manifests
 * over HTTP and stored in the YamaKatalogu table. A hosted loop waits five minutes after start and
 * then, every 24 hours, does four things in order: seeds rows from the approved list, resets
 * interrupted downloads, checks whether the feature setting allows work, and runs DenetleAsync.
 * DenetleAsync reads each enabled row's manifest, picks a machine-wide installer, stores its
 * version, URL, hash and silent switches, and hands rows marked automatic to DepoyaAlAsync.
 * Discovery methods match software installed on computers against the winget index and add
 * eligible packages as "kesif" rows. Two one-slot semaphores are shared state: one serialises
 * checks, and the other's count is read to tell whether a download is running.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;
using YamlDotNet.RepresentationModel;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Yama Dağıtımı'nın yazılım kataloğu.
/// - Kurulum bilgisi winget manifestinden okunur (winget-pkgs, elle yazılmaz):
///   yalnızca makine geneli kurulabilen türler (msi/wix/burn/nullsoft/inno/exe) kabul edilir;
///   kullanıcıya özel kurulumlar ve arşiv/portable türleri reddedilir.
/// - İndirilen dosyanın SHA256'sı manifesttekiyle karşılaştırılır; aktarım HTTPS'tir.
/// - Katalog günde bir denetlenir; otomatik işaretli uygulamalar depoya alınır.
/// - Onaylı liste dışındaki uygulamalar keşif yoluyla eklenebilir.
/// </summary>
public sealed partial class YamaKatalogServisi : BackgroundService
{
    /// <summary>
    /// Instance field initialisers run before this body, so the `??` fallbacks see the default
    /// roots; a configuration key replaces a root only when it is present.
    /// </summary>
    public YamaKatalogServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IHttpClientFactory http, IslemLogServisi islemLog, ILogger<YamaKatalogServisi> logger,
        WingetDizinServisi dizin, IConfiguration config)
    {
        _dizin = dizin;
        ManifestKok = config["YamaKatalog:ManifestKok"] ?? ManifestKok;
        ApiKok = config["YamaKatalog:ApiKok"] ?? ApiKok;
        _dbFactory = dbFactory;
        _http = http;
        _islemLog = islemLog;
        _logger = logger;
    }

    /// <summary>Varsayılan olarak açık; yalnızca "false" yazılmışsa kapalı.</summary>
    public static bool AcikMi(string? deger) =>
        !string.Equals(deger?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Key of the AppSettings row that AcikAsync reads to decide whether the daily loop runs a
    /// check.
    /// </summary>
    public const string AyarAcik = "YamaKatalogAcik";

    /// <summary>
    /// Set only when a DenetleAsync pass gets past its row loop; null until the first such pass.
    /// </summary>
    public DateTimeOffset? SonTur { get; private set; }
    /// <summary>
    /// Holds the last row error recorded in the most recent pass, or "" when every row succeeded.
    /// </summary>
    public string SonTurHatasi { get; private set; } = "";
    /// <summary>
    /// True while the single check slot is taken, whether by the background loop or by a caller of
    /// DenetleAsync.
    /// </summary>
    public bool DenetimSuruyor => _denetimKilidi.CurrentCount == 0;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHttpClientFactory _http;
    private readonly IslemLogServisi _islemLog;
    private readonly ILogger<YamaKatalogServisi> _logger;
    private readonly WingetDizinServisi _dizin;
    /// <summary>
    /// Both have capacity one. The download semaphore is only inspected through CurrentCount in
    /// this code.
    /// </summary>
    private readonly SemaphoreSlim _denetimKilidi = new(1, 1), _indirmeKilidi = new(1, 1);

    /// <summary>
    /// The delay starts after a pass finishes, so the start times drift later by the duration of
    /// each pass.
    /// </summary>
    private static readonly TimeSpan Aralik = TimeSpan.FromHours(24);
    /// <summary>
    /// Installer files live in this folder next to the executable; partial downloads carry the
    /// ".yama-indiriliyor" suffix.
    /// </summary>
    private static readonly string RepoPath = Path.Combine(AppContext.BaseDirectory, "SoftwareRepo");

    /// <summary>
    /// Matched with Contains against lower-cased licence text, as substrings and not whole words.
    /// </summary>
    private static readonly string[] UcretsizLisanslar =
    [
        "mit", "gpl", "lgpl", "apache", "bsd", "mpl", "mozilla public", "freeware", "free", "public domain",
        "unlicense", "zlib", "isc", "cc0", "eclipse", "artistic", "ücretsiz"
    ];

    /// <summary>
    /// Release-channel words. UygunlukDenetle turns the ones that do not appear in an application's
    /// base name into exclusion words.
    /// </summary>
    private static readonly string[] KanalSozcukleri = ["beta", "dev", "canary", "preview", "insider", "nightly", "esr"];

    /// <summary>
    /// Removes each parenthesised or bracketed segment up to its first closing bracket; nested
    /// brackets are not balanced.
    /// </summary>
    private static readonly Regex Parantezler = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);

    /// <summary>
    /// Runs for the life of the host. Each pass is independent, so one failure does not stop later
    /// passes.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The initial delay gives the rest of the server time to start; cancellation during it
        // ends the service without running a pass.
        try { await Task.Delay(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Seeding comes first so that new approved entries are checked in the same pass.
                // Cleanup comes before the check so that rows left in "indiriliyor" by a restart
                // become "hata" first.
                await KayitlariHazirlaAsync(ct);
                await YarimKalanlariTemizleAsync(ct);
                if (await AcikAsync(ct))
                    await DenetleAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Errors are logged and swallowed while the host is running, so the loop waits for
                // the next interval instead of ending.
                _logger.LogWarning(ex, "[YAMA] Katalog turu tamamlanamadi");
            }
            // Cancellation during the wait leaves the loop without starting another pass.
            try { await Task.Delay(Aralik, ct); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task<bool> AcikAsync(CancellationToken ct)
    {
        // A missing setting row yields null from FirstOrDefaultAsync, which AcikMi treats as on.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return AcikMi(await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == AyarAcik).Select(s => s.Value).FirstOrDefaultAsync(ct));
    }

    /// <summary>
    /// Yeni onaylı liste girdilerini tabloya ekler (mevcutlara dokunmaz).
    /// </summary>
    public async Task KayitlariHazirlaAsync(CancellationToken ct)
    {
        // Inserts a row holding only WingetId for each approved entry not yet in the table;
        // existing rows keep all their values.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // All stored ids are loaded and compared in memory case-insensitively, so "Foo.Bar" and
        // "foo.bar" count as the same entry.
        var mevcut = await db.YamaKatalogu.Select(k => k.WingetId).ToListAsync(ct);
        var yeni = YamaKatalogListesi.Liste
            .Where(g => !mevcut.Contains(g.WingetId, StringComparer.OrdinalIgnoreCase)).ToList();
        // Returns before SaveChangesAsync when nothing is new, which saves a database round trip.
        if (yeni.Count == 0) return;
        foreach (var g in yeni)
            db.YamaKatalogu.Add(new YamaKatalogEntity { WingetId = g.WingetId });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Yarıda kalan indirmeleri (durumu "indiriliyor" olup artık sürmeyen) hataya çeker ve artık dosyaları siler.
    /// </summary>
    private async Task YarimKalanlariTemizleAsync(CancellationToken ct)
    {
        // The count is read as a snapshot. When the download slot is held, the whole cleanup is
        // skipped so that a live temp file is not deleted.
        if (_indirmeKilidi.CurrentCount == 0) return; // şu an indirme sürüyor
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Every row still marked "indiriliyor" is taken as abandoned and set to "hata" with a
        // retry hint.
        var yarim = await db.YamaKatalogu.Where(k => k.IndirmeDurumu == "indiriliyor").ToListAsync(ct);
        foreach (var k in yarim)
        {
            k.IndirmeDurumu = "hata";
            k.IndirmeHatasi = "İndirme yarıda kaldı (sunucu yeniden başlatıldı). Yeniden deneyin.";
        }
        // Saves only when at least one row changed.
        if (yarim.Count > 0) await db.SaveChangesAsync(ct);
        try
        {
            // Deletes leftover temp files by suffix. A file that cannot be deleted, or a directory
            // that cannot be listed, is ignored so that cleanup never fails the pass.
            if (Directory.Exists(RepoPath))
                foreach (var artik in Directory.GetFiles(RepoPath, "*.yama-indiriliyor"))
                    try { File.Delete(artik); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Katalog denetimi: katalogdaki her etkin uygulamanın winget manifestine bakar,
    /// sürümü ve kurulum bilgisini yazar. Otomatik işaretli olup depoda olmayan ya da
    /// yeni sürümü çıkmış olanları depoya alır.
    /// </summary>
    public async Task DenetleAsync(CancellationToken ct, string kim = "(sistem)")
    {
        // The zero timeout returns false at once when a check is already running, and the call
        // then ends silently with no error.
        if (!await _denetimKilidi.WaitAsync(0, ct))
            return; // aynı anda ikinci bir denetim başlamasın
        try
        {
            // Seeding again here lets manual calls check newly approved entries even if the
            // background loop has not run yet.
            await KayitlariHazirlaAsync(ct);
            // A single HTTP client is reused for every row in this pass.
            var istemci = Istemci();
            // bu turda depoya alınacak katalog satırları
            var otomatikler = new List<int>();
            var hata = "";
            // The index may be null. In that case no known version is passed, and each row falls
            // back to the GitHub contents API, which is rate limited.
            var dizin = await _dizin.AlAsync(ct, false);
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            {
                var katalog = await db.YamaKatalogu.Where(k => k.Etkin).ToListAsync(ct);
                // These are the package ids referenced by enabled rows, used to learn in one query
                // which of them still exist and are active.
                var paketIdler = katalog.Where(k => k.PaketId != null).Select(k => k.PaketId!.Value).ToList();
                // A row counts as already in the depot only when its PaketId points to an active
                // SoftwarePackages row.
                var zatenAday = (await db.SoftwarePackages
                    .Where(p => paketIdler.Contains(p.Id) && p.IsActive)
                    .Select(p => p.Id).ToListAsync(ct)).ToHashSet();

                foreach (var k in katalog)
                {
                    var g = GirdiOlustur(k);
                    // A row that is neither approved nor a valid discovery record is skipped; its
                    // SonDenetim and error text stay unchanged.
                    if (g == null) continue; // bozuk keşif girdisi: dokunma
                    try
                    {
                        // winget dizininde sürüm biliniyorsa doğrudan o sürümün manifesti okunur
                        var bi = await KatalogOkuAsync(istemci, g, ct, k.Id,
                            dizin?.IdIle.GetValueOrDefault(g.WingetId)?.SonSurum);
                        // Values are truncated to the column sizes used throughout this class:
                        // version 64, URL 1024, file name 256.
                        k.SonSurum = Kes(bi.Surum, 64);
                        k.KurulumUrl = Kes(bi.Url, 1024);
                        // The hash is stored in upper case, the same form that Convert.ToHexString
                        // produces in IndirAsync.
                        k.Sha256 = bi.Sha256.ToUpperInvariant();
                        k.KurulumTuru = bi.Tur;
                        k.SessizParametre = bi.Parametre;
                        k.DosyaAdi = Kes(bi.DosyaAdi, 256);
                        k.DenetimHatasi = "";
                        // The `is int pid` pattern is false for a null PaketId, so rows never
                        // stored in the depot count as not in the depot.
                        var depoda = k.PaketId is int pid && zatenAday.Contains(pid);
                        // Example: an automatic row whose package is inactive is queued; so is an
                        // automatic row in the depot with SonSurum "2.1" and DepodakiSurum "2.0",
                        // provided SurumKarsilastirma ranks 2.1 higher.
                        if (k.Otomatik && (!depoda || YeniMi(k)))
                            otomatikler.Add(k.Id);
                    }
                    catch (SinirDolduException ex)
                    {
                        // geri kalan uygulamalar sonraki turda denetlenir
                        k.DenetimHatasi = Kes(HataCevirici.Turkce(ex), 512);
                        // The rate-limit message also becomes the pass error shown in
                        // SonTurHatasi.
                        hata = k.DenetimHatasi;
                        k.SonDenetim = DateTimeOffset.UtcNow;
                        // Rows after this one keep their previous data and SonDenetim until a
                        // later pass; the changes made so far are still saved below.
                        break;
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        // Any other failure is stored on the row and the loop moves to the next
                        // application; the previously stored manifest data stays as it was.
                        k.DenetimHatasi = Kes(HataCevirici.Turkce(ex), 512);
                        hata = k.DenetimHatasi;
                    }
                    // The timestamp is updated for every processed row, whether it succeeded or
                    // failed.
                    k.SonDenetim = DateTimeOffset.UtcNow;
                }
                // All row changes are written in one save after the loop.
                await db.SaveChangesAsync(ct);
            }
            SonTur = DateTimeOffset.UtcNow;
            SonTurHatasi = hata;
            // After this log line, the queued rows go one by one to DepoyaAlAsync after the
            // context is disposed, still inside the try, so the check slot stays held until every
            // automatic import has finished or failed.
            _logger.LogInformation("[YAMA] Katalog denetlendi ({Kim}){Hata}", kim, hata.Length > 0 ? " - hata: " + hata : "");

            // otomatik uygulamaları depoya al
            foreach (var id in otomatikler)
                try { await DepoyaAlAsync(id, "(yama kataloğu - otomatik)", ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                { _logger.LogWarning(ex, "[YAMA] Otomatik depoya alma başarısız: katalog Id {Id}", id); }
        }
        finally { _denetimKilidi.Release(); }
    }

    /// <summary>Katalogdaki sürüm depodakinden yeni mi (güncelleme sinyali).</summary>
    public static bool YeniMi(YamaKatalogEntity k) =>
        k.SonSurum.Length > 0 && (k.DepodakiSurum.Length == 0 ||
                                  SurumKarsilastirma.Karsilastir(k.SonSurum, k.DepodakiSurum) > 0);

    private HttpClient Istemci()
    {
        // Uses the named client "yama-katalog" and adds a User-Agent only when none is set yet,
        // since the GitHub API rejects requests that have none.
        var c = _http.CreateClient("yama-katalog");
        if (!c.DefaultRequestHeaders.UserAgent.Any())
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Talvirio-YamaKatalogu/1.0");
        return c;
    }

    // Ayarla (YamaKatalog:ManifestKok / ApiKok) değiştirilebilir.
    private readonly string ManifestKok = "https://raw.githubusercontent.com/microsoft/winget-pkgs/master/";
    /// <summary>
    /// Root of the GitHub contents API. A GET on a package path returns a JSON array of the entries
    /// inside that folder.
    /// </summary>
    private readonly string ApiKok = "https://api.github.com/repos/microsoft/winget-pkgs/contents/";

    /// <summary>winget manifest yolu: manifests/ilk harf/Üretici/Paket. Her kimlik parçası
    /// ayrı ayrı kaçırılır (":" gibi karakterler URI'yi bozmasın).</summary>
    public static string ManifestYolu(string wingetId) =>
        $"manifests/{char.ToLowerInvariant(wingetId[0])}/{string.Join("/", wingetId.Split('.').Select(Uri.EscapeDataString))}";

    /// <summary>Katalogdaki en yeni sürümü saptayıp o sürümün kurulum bilgisini getirir.
    /// bilinenSurum: winget dizininde bulunan sürüm; verilmişse GitHub API'sine sorulmaz.</summary>
    public async Task<KatalogBilgisi> KatalogOkuAsync(HttpClient istemci, YamaKatalogGirdisi g, CancellationToken ct,
                                                      int satirId = 0, string? bilinenSurum = null)
    {
        // The package folder path, e.g. "Foo.Bar" gives "manifests/f/Foo/Bar".
        var kokYol = ManifestYolu(g.WingetId);
        // When the index already knows the version, the API listing is skipped, which spends no
        // rate-limited request.
        if (!string.IsNullOrWhiteSpace(bilinenSurum))
        {
            var yaml0 = await ManifestOkuAsync(istemci, g.WingetId, bilinenSurum, ct);
            return KurulumSec(g, bilinenSurum, yaml0, satirId);
        }
        using var yanit = await istemci.GetAsync(ApiKok + kokYol, ct);
        // Status 403 or 429 is turned into SinirDolduException, which makes DenetleAsync stop the
        // rest of the pass.
        if ((int)yanit.StatusCode is 403 or 429)
            throw new SinirDolduException("GitHub istek sınırı doldu (saatte 60 istek). Bir saat sonra yeniden deneyin.");
        // Any other failure, including 404 for an unknown id, is reported as a not-found error for
        // that row only.
        if (!yanit.IsSuccessStatusCode)
            throw new InvalidOperationException($"Katalogda bulunamadı ({(int)yanit.StatusCode}).");
        var json = await yanit.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // Keeps only sub-folders whose names start with a digit, i.e. version folders; a folder
        // named ".validation" or "docs" is dropped.
        var surumler = doc.RootElement.EnumerateArray()
            .Where(e => e.GetProperty("type").GetString() == "dir")
            .Select(e => e.GetProperty("name").GetString() ?? "")
            .Where(n => n.Length > 0 && char.IsDigit(n[0])).ToList();
        // An empty package folder is an error for this row rather than a default version.
        if (surumler.Count == 0) throw new InvalidOperationException("Katalogda sürüm bulunamadı.");
        // Keeps the highest version by SurumKarsilastirma; on a tie the earlier entry stays.
        var surum = surumler.Aggregate((a, b) => SurumKarsilastirma.Karsilastir(b, a) > 0 ? b : a);
        var yaml = await ManifestOkuAsync(istemci, g.WingetId, surum, ct);
        return KurulumSec(g, surum, yaml, satirId);
    }

    /// <summary>winget-pkgs'ta bir paketin belli sürümündeki kurulum manifestini okur.
    /// Tek dosyalı manifestte ".installer.yaml" yoktur; ana ".yaml" kurulum bilgisini de taşır.</summary>
    public async Task<string> ManifestOkuAsync(HttpClient istemci, string wingetId, string surum, CancellationToken ct)
    {
        // Example: id "Foo.Bar", version "1.2" gives ManifestKok +
        // "manifests/f/Foo/Bar/1.2/Foo.Bar", and the suffix is added below.
        var taban = ManifestKok + ManifestYolu(wingetId)
                    + "/" + Uri.EscapeDataString(surum) + "/" + Uri.EscapeDataString(wingetId);
        // Any non-success status, not only 404, falls through to the single-file ".yaml" form.
        using (var y = await istemci.GetAsync(taban + ".installer.yaml", ct))
            if (y.IsSuccessStatusCode)
                return await y.Content.ReadAsStringAsync(ct);
        using var y2 = await istemci.GetAsync(taban + ".yaml", ct);
        // Only when both forms fail is the status of the second request reported.
        if (!y2.IsSuccessStatusCode)
            throw new InvalidOperationException($"Kurulum bilgisi katalogda bulunamadı ({(int)y2.StatusCode}).");
        return await y2.Content.ReadAsStringAsync(ct);
    }

    /// <summary>YAML'dan uygun kurulum girdisini seçer: mimarisi ve türü girdiyle uyan,
    /// zip içinde olmayan, kullanıcı başına olmayan, HTTPS adresli ve SHA256'lı girdiler
    /// arasından türlerin sırasına, sonra makine kapsamına göre ilki. Sessiz parametre
    /// manifestte yoksa türün varsayılanı kullanılır.</summary>
    public static KatalogBilgisi KurulumSec(YamaKatalogGirdisi g, string surum, string yaml, int satirId = 0)
    {
        // YamlStream.Load throws on malformed YAML; that exception is not caught here and reaches
        // the caller.
        var ys = new YamlStream();
        ys.Load(new StringReader(yaml));
        if (ys.Documents.Count == 0 || ys.Documents[0].RootNode is not YamlMappingNode kok)
            throw new InvalidOperationException("Kurulum bilgisi okunamadı.");
        // Root-level fields act as defaults that each Installers entry can override.
        var yaykins = Str(kok, "InstallerType");
        var yaykinsScope = Str(kok, "Scope");
        var yaykinsNested = Str(kok, "NestedInstallerType");
        var yaykinsSw = Map(kok, "InstallerSwitches");
        // Without an Installers sequence there is nothing to choose from, so the method throws.
        if (!kok.Children.TryGetValue(new YamlScalarNode("Installers"), out var insNode) || insNode is not YamlSequenceNode seq)
            throw new InvalidOperationException("Kurulum listesi yok.");
        // girdide AppsAndFeaturesEntries sürümü yoksa kökteki okunur
        var ustSurum = KokurulumSurum(kok);
        // Each candidate holds its type priority (its index in g.Turler, lower is better), its
        // scope rank (0 for "machine", 1 for unspecified), its switches and its reported version.
        var adaylar = new List<(int tur, int scope, string turu, string url, string sha, string? sessiz, string? ozel, string? uSurum)>();
        foreach (var fn in seq.Children.OfType<YamlMappingNode>())
        {
            // Architecture is read only from the entry. An entry without one gives "", which
            // matches only an empty g.Mimari.
            var mimari = Str(fn, "Architecture") ?? "";
            if (!mimari.Equals(g.Mimari, StringComparison.OrdinalIgnoreCase)) continue;
            // girdi düzeyindeki alanlar kökteki varsayılanları geçersiz kılar
            var turu = (Str(fn, "InstallerType") ?? yaykins ?? "").ToLowerInvariant();
            var tur = Array.IndexOf(g.Turler, turu);
            // Types the entry does not allow are skipped instead of failing the whole manifest.
            if (tur < 0) continue; // bu uygulamanın onaylı türleri dışında
            // zip içindeki kurulumlar desteklenmez
            var nested = Str(fn, "NestedInstallerType") ?? yaykinsNested;
            // A nested installer type, at either entry or root level, marks an archive, and the
            // entry is skipped.
            if (!string.IsNullOrEmpty(nested)) continue;
            var scope = (Str(fn, "Scope") ?? yaykinsScope ?? "").ToLowerInvariant();
            // Only an explicit "user" scope is excluded; "machine" and an empty scope both pass.
            if (scope == "user") continue;
            var url = Str(fn, "InstallerUrl") ?? "";
            var sha = Str(fn, "InstallerSha256") ?? "";
            // Requires an https URL and a 64-character hash; the hash characters are not checked
            // to be hexadecimal.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || sha.Length != 64) continue;
            // Entry switches replace the root switches as a whole mapping, not key by key.
            var sw = Map(fn, "InstallerSwitches") ?? yaykinsSw;
            adaylar.Add((tur, scope == "machine" ? 0 : 1, turu, url, sha, sw == null ? null : Str(sw, "Silent"),
                sw == null ? null : Str(sw, "Custom"), KokurulumSurum(fn) ?? ustSurum));
        }
        if (adaylar.Count == 0)
            throw new InvalidOperationException($"Uygun kurulum yok ({g.Mimari}, {string.Join("/", g.Turler)}, makine kapsamı).");
        // Example: with g.Turler ["msi","exe"], an exe/machine entry (0 in g.Turler order 1, scope
        // 0) loses to an msi entry with no scope (order 0, scope 1), because type order is
        // compared first.
        var sec = adaylar.OrderBy(a => a.tur).ThenBy(a => a.scope).First();
        // Only msi and wix are stored as "MSI"; burn, nullsoft, inno and exe are stored as "EXE".
        var mac = sec.turu is "msi" or "wix";
        var sessiz = sec.sessiz;
        // Default switches exist only for the listed types; a plain exe without a Silent switch in
        // the manifest throws.
        if (sessiz == null)
            sessiz = sec.turu switch
            {
                "msi" or "wix" => "/qn /norestart",
                "nullsoft" => "/S",
                "inno" => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                "burn" => "/quiet /norestart",
                _ => throw new InvalidOperationException("Sessiz kurulum parametresi katalogda yok."),
            };
        // manifestteki ek kurulum anahtarları (Custom) sessiz bayrakların sonuna eklenir
        if (!string.IsNullOrWhiteSpace(sec.ozel)) sessiz = sessiz + " " + sec.ozel.Trim();
        // üreticinin bildirdiği sürüm (AppsAndFeaturesEntries) varsa o kullanılır
        if (!string.IsNullOrWhiteSpace(sec.uSurum))
            surum = sec.uSurum.Trim();
        // When DisplayVersion replaced surum above, both the stored version and the generated file
        // name use it.
        return new KatalogBilgisi(surum, sec.url, sec.sha, mac ? "MSI" : "EXE", sessiz.Trim(),
            DosyaAdiUret(g, surum, sec.url, mac, satirId));
    }

    /// <summary>AppsAndFeaturesEntries içindeki ilk dolu DisplayVersion değerini okur.</summary>
    private static string? KokurulumSurum(YamlMappingNode m)
    {
        // Returns the first non-blank DisplayVersion, or null when the key is missing, is not a
        // list, or holds no such value.
        if (!m.Children.TryGetValue(new YamlScalarNode("AppsAndFeaturesEntries"), out var n) || n is not YamlSequenceNode s) return null;
        return s.Children.OfType<YamlMappingNode>()
            .Select(x => Str(x, "DisplayVersion")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
    }

    /// <summary>
    /// Returns null when the key is missing or its value is a list or a mapping rather than a
    /// scalar.
    /// </summary>
    private static string? Str(YamlMappingNode m, string a) =>
        m.Children.TryGetValue(new YamlScalarNode(a), out var n) && n is YamlScalarNode s ? s.Value : null;
    /// <summary>
    /// Returns null when the key is missing or its value is not a mapping.
    /// </summary>
    private static YamlMappingNode? Map(YamlMappingNode m, string a) =>
        m.Children.TryGetValue(new YamlScalarNode(a), out var n) ? n as YamlMappingNode : null;

    /// <summary>YAML metninin kökündeki bir alanın değerini okur.</summary>
    private static string? Str(string yaml, string alan)
    {
        // Parses the whole text on every call, so each field lookup pays for a full parse;
        // malformed YAML throws here.
        var ys = new YamlStream();
        ys.Load(new StringReader(yaml));
        return ys.Documents.Count > 0 && ys.Documents[0].RootNode is YamlMappingNode kok ? Str(kok, alan) : null;
    }

    /// <summary>Depo dosya adı: keşif girdilerinde satır ve sürümden üretilir; diğerlerinde
    /// URL'nin uzantıyla biten son parçası, yoksa program adı ve sürüm kullanılır.
    /// Geçersiz karakterler ve boşluklar "_" olur, girdinin ön eki eklenir, ad 180 karakterle sınırlanır.</summary>
    public static string DosyaAdiUret(YamaKatalogGirdisi g, string surum, string url, bool msi, int satirId = 0)
    {
        // The extension follows the chosen installer kind, not the extension in the URL.
        string uzanti = msi ? ".msi" : ".exe";
        if (g.Kesif)
        {
            // Discovery names keep only letters, digits and dots of the version. Example: row 42,
            // version "1.2 beta", exe gives "kurulum_42_1.2beta.exe"; with no usable characters
            // the version part becomes "0". No prefix is added here.
            var dAyiril = new string(surum.Where(h => char.IsLetterOrDigit(h) || h == '.').ToArray());
            return $"kurulum_{satirId}_{(dAyiril.Length > 0 ? dAyiril : "0")}{uzanti}";
        }
        string kisayolAdi = "";
        try
        {
            // Takes the last decoded path segment that ends with the extension. Example:
            // ".../dl/Setup%20Tool.exe" gives "Setup Tool.exe", which becomes "Setup_Tool.exe"
            // below.
            var parcalar = new Uri(url).AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToList();
            kisayolAdi = parcalar.LastOrDefault(p =>
                p.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch { /* geçersiz URL: aşağıda programın adından üretilir */ }
        // A URL with no such segment, such as a query-driven download link, falls back to
        // name-version-extension.
        if (kisayolAdi.Length == 0)
            kisayolAdi = g.Ad + "-" + surum + uzanti;
        var gecersiz = Path.GetInvalidFileNameChars();
        var ad = new string(kisayolAdi.Select(h => gecersiz.Contains(h) || h == ' ' ? '_' : h).ToArray());
        // Appends the extension when the name lacks it, which can happen when the fallback name is
        // used.
        if (!ad.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase)) ad += uzanti;
        ad = g.DosyaOneki + ad;
        // Keeps the last 180 characters, so the extension survives and the front, including the
        // prefix, is cut first.
        return ad.Length <= 180 ? ad : ad[^180..];
    }

    /// <summary>Depoya almayı arka planda başlatır; durum "indiriliyor" olarak işaretlenir,
    /// arayüz durumu izler. Başlatılamazsa sebebi döner.</summary>
    public async Task<string?> DepoyaAlBaslatAsync(int id, string kim, CancellationToken ct)
    {
        // Validates the row, marks it "indiriliyor", and returns at once; a non-null return is a
        // user-facing reason.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var k = await db.YamaKatalogu.FirstOrDefaultAsync(x => x.Id == id, ct);
        // Rows that GirdiOlustur cannot build are treated as missing.
        if (k == null || GirdiOlustur(k) == null)
            return "Katalog girdisi bulunamadı.";
        // A row that has never been checked has no URL or version, so it cannot be downloaded.
        if (k.KurulumUrl.Length == 0 || k.SonSurum.Length == 0)
            return "Önce katalog denetlenmeli (sürüm bilgisi yok).";
        if (k.IndirmeDurumu == "indiriliyor")
            return "Bu uygulama zaten indiriliyor.";
        // The status is saved before the background task starts, so the interface and later calls
        // see the row as busy straight away.
        k.IndirmeDurumu = "indiriliyor"; k.IndirmeHatasi = "";
        await db.SaveChangesAsync(ct);
        // Runs on the thread pool with CancellationToken.None, so the import keeps going after the
        // request that started it ends; failures are only logged.
        _ = Task.Run(async () =>
        {
            try { await DepoyaAlAsync(id, kim, CancellationToken.None); }
            catch (Exception ex) { _logger.LogWarning(ex, "[YAMA] Depoya alma basarisiz: {Id}", id); }
        });
        return null; // başlatıldı
    }

    /// <summary>
    /// Sets the status to "hata" with a message cut to 512 characters and saves the whole context,
    /// including any other pending changes.
    /// </summary>
    private static async Task HataYazAsync(MerkezKontrolDbContext db, YamaKatalogEntity k, string hata, CancellationToken ct)
    {
        k.IndirmeDurumu = "hata"; k.IndirmeHatasi = Kes(hata, 512);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The size limit is 2^31 bytes.
    /// </summary>
    private const long EnFazlaBayt = 2147483648;

    /// <summary>Dosyayı akış halinde indirir, SHA256'sını hesaplar; 2 GB üstü reddedilir.</summary>
    public static async Task<(string Hash, long Boyut)> IndirAsync(HttpClient istemci, string url, string hedef, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering it in memory; a non-success
        // status throws.
        using var yanit = await istemci.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        yanit.EnsureSuccessStatusCode();
        // When Content-Length is declared and too large, the file is refused before any byte is
        // read; without the header the limit is enforced while counting below.
        if (yanit.Content.Headers.ContentLength is long bekl && bekl > EnFazlaBayt)
            throw new InvalidOperationException("Dosya 2 GB sınırını aşıyor.");
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var kaynak = await yanit.Content.ReadAsStreamAsync(ct);
        // File.Create overwrites any existing file at hedef. If an exception occurs, the partially
        // written file is left on disk.
        await using var dosya = File.Create(hedef);
        var tampon = new byte[81920];
        long toplam = 0; int b;
        while ((b = await kaynak.ReadAsync(tampon, ct)) > 0)
        {
            toplam += b;
            // The check runs before the chunk that crosses the limit is hashed or written.
            if (toplam > EnFazlaBayt)
                throw new InvalidOperationException("Dosya 2 GB sınırını aşıyor.");
            sha.AppendData(tampon, 0, b);
            await dosya.WriteAsync(tampon.AsMemory(0, b), ct);
        }
        // Returns 64 upper-case hex characters, directly comparable with the stored Sha256.
        return (Convert.ToHexString(sha.GetHashAndReset()), toplam);
    }

    /// <summary>Kurulum dosyasının sürümü: MSI ise ProductVersion özelliği,
    /// exe ise dosya sürüm kaynağı. Okunamazsa boş döner.</summary>
    public static string DosyaSurumu(string yol, bool msi)
    {
        try
        {
            // A null ProductVersion from the MSI properties gives "".
            if (msi)
                return MsiHelper.ReadMsiProperties(yol).ProductVersion ?? "";
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(yol);
            // The product version is preferred over the file version; any read error makes the
            // method return "".
            return (vi.ProductVersion ?? vi.FileVersion ?? "").Trim();
        }
        catch { return ""; }
    }

    /// <summary>Dosya başında beklenen imza (PE 'MZ' ya da MSI CFB) var mı.</summary>
    public static bool ImzaTutuyor(string yol, bool msi)
    {
        try
        {
            // Exactly eight bytes are read. A file shorter than that is rejected even if its first
            // bytes would match.
            Span<byte> tampon = stackalloc byte[8];
            using var akim = File.OpenRead(yol);
            if (akim.Read(tampon) < 8) return false;
            // The msi branch checks the four-byte compound file header given in the summary; the
            // exe branch checks the two-byte 'MZ' header. Read errors return false.
            return msi ? tampon[0] == 0xD0 && tampon[1] == 0xCF && tampon[2] == 0x11 && tampon[3] == 0xE0
                       : tampon[0] == (byte)'M' && tampon[1] == (byte)'Z';
        }
        catch { return false; }
    }

    /// <summary>Hiçbir paketin kullanmadığı eski dosyayı depodan siler.</summary>
    private async Task KullanilmiyorsaSilAsync(MerkezKontrolDbContext db, string dosya, CancellationToken ct)
    {
        try
        {
            // If any package, active or not, still names this file exactly, it is kept.
            if (await db.SoftwarePackages.AnyAsync(p => p.FileName == dosya, ct)) return;
            // GetFileName drops any directory part, and the prefix check below confines the
            // deletion to RepoPath.
            var yol = Path.GetFullPath(Path.Combine(RepoPath, Path.GetFileName(dosya)));
            if (yol.StartsWith(Path.GetFullPath(RepoPath), StringComparison.OrdinalIgnoreCase) && File.Exists(yol))
                File.Delete(yol);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "[YAMA] Eski dosya silinemedi: {Dosya}", dosya); }
    }

    /// <summary>
    /// Cuts a string to at most n characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Katalog kaydından girdi üretir: onaylı listede varsa o, keşif kaydıysa
    /// kayıttaki alanlardan; ikisi de değilse null.</summary>
    public static YamaKatalogGirdisi? GirdiOlustur(YamaKatalogEntity k)
    {
        // Splits a stored comma list, trimming items and dropping empty ones: "msi, exe," gives
        // ["msi","exe"].
        string[] Liste(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An approved entry always wins, so the stored Turler, Mimari and similar columns are
        // ignored for approved ids.
        var onay = YamaKatalogListesi.Bul(k.WingetId);
        if (onay != null) return onay;
        // Only rows with Kaynak "kesif" and a non-empty name can be rebuilt from their columns.
        if (k.Kaynak != "kesif" || k.Ad.Length == 0) return null;
        // Empty category and architecture fall back to "Keşif" and "x64".
        return new YamaKatalogGirdisi(k.WingetId, k.Ad, k.Kategori.Length > 0 ? k.Kategori : "Keşif",
            k.Mimari.Length > 0 ? k.Mimari : "x64", Liste(k.Turler), Liste(k.Gerekli), Liste(k.Haric), k.Aciklama, "", true);
    }

    /// <summary>Bilgisayarlardaki kurulu yazılımları winget dizinindeki adaylarla eşleştirir;
    /// katalogda olmayan ve kurulu sürümü dizindekinden büyük olmayan uygulamaları listeler.</summary>
    public async Task<KesifSonucu> KesfetAsync(
        IReadOnlyList<(string Fp, List<InstalledSoftwareInfo> Liste)> yazilimlar, CancellationToken ct)
    {
        // Works from the cached index; without it the result reports only the scanned-computer
        // count and the index error.
        var dizin = await _dizin.AlAsync(ct, false);
        var sonuc = new KesifSonucu { TaranBilgisayar = yazilimlar.Count, Hata = _dizin.Hata };
        if (dizin == null) return sonuc;
        sonuc.DizinVar = true;
        sonuc.DizindekiPaket = dizin.Sayi;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Ids in the table and in the approved list together form the set of already-catalogued
        // packages.
        var katalogda = (await db.YamaKatalogu.Select(k => k.WingetId).ToListAsync(ct))
            .Concat(YamaKatalogListesi.Liste.Select(g => g.WingetId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // (ad sadeleştirilmiş, yayıncı sadeleştirilmiş) -> bilgisayar başına en yeni sürüm + ad sayımı
        var bloklar = new Dictionary<(string Ad, string Yayinci),
            (Dictionary<string, string> EnYeni, Dictionary<string, int> AdSayisi, string Yayinci)>();
        foreach (var (fp, liste) in yazilimlar)
            foreach (var y in liste)
            {
                // Names that simplify to fewer than three characters are too short to match
                // reliably, so they are skipped.
                var ad = WingetDizinServisi.AdSadelestir(y.Name);
                if (ad.Length < 3) continue;
                // Key is (simplified name, simplified publisher), so the same name from different
                // publishers forms separate blocks.
                var anahtar = (ad, WingetDizinServisi.YayinciSadelestir(y.Publisher));
                // The first software seen in a block fixes the raw publisher text shown for that
                // block.
                if (!bloklar.TryGetValue(anahtar, out var b))
                    bloklar[anahtar] = b = (new(StringComparer.OrdinalIgnoreCase), new(StringComparer.Ordinal), y.Publisher ?? "");
                // Per computer fingerprint only the highest version is kept, so BilgisayarSayisi
                // counts distinct computers, not installs.
                if (!b.EnYeni.TryGetValue(fp, out var onceki) || SurumKarsilastirma.Karsilastir(y.Version, onceki) > 0)
                    b.EnYeni[fp] = y.Version ?? "";
                // Counts each raw display name so the most common spelling is used for the index
                // search.
                b.AdSayisi[y.Name] = b.AdSayisi.GetValueOrDefault(y.Name) + 1;
            }
        foreach (var (_, (sr, sayac, pub)) in bloklar)
        {
            // The most frequent raw name is searched; a tie is broken by dictionary enumeration
            // order.
            var ilk = sayac.OrderByDescending(x => x.Value).First().Key;
            var aday = WingetDizinServisi.Adaylar(dizin, ilk, pub);
            // The whole block is dropped when any candidate is already catalogued, not only the
            // first candidate.
            if (aday.Count == 0 || aday.Any(p => katalogda.Contains(p.Id))) continue;
            // The first candidate is the reference for version comparisons.
            var e = aday[0];
            // Starts from "" so the highest installed version wins, e.g. {"1.0","2.0"} gives "2.0"
            // if SurumKarsilastirma ranks it higher.
            var en = sr.Values.Aggregate("", (a, b) => SurumKarsilastirma.Karsilastir(b, a) > 0 ? b : a);
            // Skipped when computers report a newer version than the index offers, because such a
            // package cannot be kept current.
            if (SurumKarsilastirma.Karsilastir(en, e.SonSurum) > 0) continue;
            // EskiSayi counts computers whose highest version ranks below the index's latest.
            sonuc.Satirlar.Add(new()
            {
                Ad = ilk, Yayinci = pub, BilgisayarSayisi = sr.Count,
                EskiSayi = sr.Values.Count(v => SurumKarsilastirma.Karsilastir(v, e.SonSurum) < 0),
                EnYuksekSurum = en,
                Adaylar = aday.Select(p => new KesifAday { Id = p.Id, Ad = p.Ad, SonSurum = p.SonSurum }).ToList(),
            });
        }
        // Most outdated computers first, then widest spread, then name; at most 300 rows are kept.
        sonuc.Satirlar = sonuc.Satirlar.OrderByDescending(x => x.EskiSayi).ThenByDescending(x => x.BilgisayarSayisi)
            .ThenBy(x => x.Ad).Take(300).ToList();
        return sonuc;
    }

    /// <summary>winget dizininde arama yapar (en çok 40 sonuç).</summary>
    public async Task<AramaSonucu> AraAsync(string sorgu, CancellationToken ct)
    {
        // A missing index gives an empty result carrying the index error, with DizinVar false.
        var dizin = await _dizin.AlAsync(ct, false);
        if (dizin == null) return new() { Hata = _dizin.Hata };
        return new AramaSonucu
        {
            DizinVar = true,
            Paketler = WingetDizinServisi.Ara(dizin, sorgu, 40).Select(p => new KesifAday { Id = p.Id, Ad = p.Ad, SonSurum = p.SonSurum }).ToList(),
        };
    }

    /// <summary>Lisans metninden türü çıkarır: "ucretsiz", "lisans" ya da boş.</summary>
    public static string LisansTuru(string? lisans)
    {
        if (string.IsNullOrWhiteSpace(lisans)) return "";
        var l = lisans.ToLowerInvariant();
        // Paid words are checked first, so they win over any free word in the same text.
        if (l.Contains("proprietary") || l.Contains("commercial") || l.Contains("trial") || l.Contains("shareware")
            || l.Contains("ticari") || l.Contains("subscription"))
            return "lisans";
        if (!UcretsizLisanslar.Any(u => l.Contains(u)))
            return "lisans";
        return "ucretsiz";
    }

    /// <summary>Paket kimliği için dizindeki bilgiyi, yerel açıklamayı ve kurulum uygunluğunu getirir.</summary>
    public async Task<PaketBilgisi> PaketBilgisiAsync(string wingetId, CancellationToken ct)
    {
        // Without the index only the id and a reason are returned.
        var dizin = await _dizin.AlAsync(ct, false);
        if (dizin == null)
            return new PaketBilgisi { Id = wingetId, Sebep = _dizin.Hata.Length > 0 ? _dizin.Hata : "winget dizinine ulaşılamadı." };
        // The id is trimmed before the lookup; null is treated as "".
        if (!dizin.IdIle.TryGetValue((wingetId ?? "").Trim(), out var p))
            return new PaketBilgisi { Id = wingetId ?? "", Sebep = "Bu kimlik winget dizininde yok." };
        var b = new PaketBilgisi { Id = p.Id, Ad = p.Ad, SonSurum = p.SonSurum };
        var istemci = Istemci();
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            var katalog = await db.YamaKatalogu.AsNoTracking().FirstOrDefaultAsync(k => k.WingetId == p.Id, ct);
            // Durum stays "" for packages that are neither in the table nor in the approved list.
            if (katalog != null || YamaKatalogListesi.Bul(p.Id) != null)
            {
                var pid = katalog?.PaketId;
                // "depoda" requires the row's package to exist and be active; otherwise the
                // package is only "katalogda".
                var depoda = pid != null && await db.SoftwarePackages.AnyAsync(x => x.Id == pid && x.IsActive, ct);
                b.Durum = depoda ? "depoda" : "katalogda";
            }
        }
        // Description failures are logged at debug level and leave the publisher, licence,
        // description and address empty.
        try { await YerelBilgiDoldurAsync(istemci, p.Id, p.SonSurum, b, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _logger.LogDebug(ex, "[YAMA] Paket aciklamasi okunamadi: {Id}", p.Id); }
        b.LisansTuru = LisansTuru(b.Lisans);
        var onayli = YamaKatalogListesi.Bul(p.Id);
        // Approved packages are reported as eligible from the approved list without reading their
        // manifest.
        if (onayli != null)
        {
            b.Uygun = true;
            b.Kurulum = $"{onayli.Mimari} {string.Join("/", onayli.Turler).ToUpperInvariant()} (onaylı liste)";
            return b;
        }
        try
        {
            var yaml = await ManifestOkuAsync(istemci, p.Id, p.SonSurum, ct);
            // An empty computer list skips the name match and the installed-version checks, so
            // only the manifest itself decides.
            var (g, bilgi, red) = UygunlukDenetle(p.Id, p, yaml, p.Ad, []);
            b.Uygun = g != null;
            b.Sebep = red;
            // Kurulum is filled only when a usable entry exists; otherwise Sebep holds the
            // rejection reason.
            if (g != null && bilgi != null)
                b.Kurulum = $"{g.Mimari} {bilgi.Tur} [{bilgi.Parametre}]";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { b.Sebep = HataCevirici.Turkce(ex); }
        return b;
    }

    /// <summary>Paketin yayıncı, lisans, açıklama ve adres bilgisini manifestin
    /// varsayılan dil dosyasından okur.</summary>
    private async Task YerelBilgiDoldurAsync(HttpClient istemci, string id, string surum, PaketBilgisi bilgi, CancellationToken ct)
    {
        // Base path for the version's files; GetStringAsync throws if the main ".yaml" is missing.
        var kok = ManifestKok + ManifestYolu(id) + "/" + Uri.EscapeDataString(surum) + "/" + Uri.EscapeDataString(id);
        string yerel = await istemci.GetStringAsync(kok + ".yaml", ct);
        // The main file names the default locale. When the locale file cannot be fetched, fields
        // are read from the main file instead.
        var varsay = Str(yerel, "DefaultLocale");
        if (!string.IsNullOrWhiteSpace(varsay))
            using (var y = await istemci.GetAsync(kok + ".locale." + Uri.EscapeDataString(varsay) + ".yaml", ct))
                if (y.IsSuccessStatusCode)
                    yerel = await y.Content.ReadAsStringAsync(ct);
        bilgi.Yayinci = Str(yerel, "Publisher") ?? "";
        bilgi.Lisans = Str(yerel, "License") ?? "";
        bilgi.Aciklama = Str(yerel, "ShortDescription") ?? "";
        // PackageUrl is preferred, and PublisherUrl is used when it is absent.
        bilgi.Adres = Str(yerel, "PackageUrl") ?? Str(yerel, "PublisherUrl") ?? "";
    }

    /// <summary>Bir winget paketini depoya alır: katalogda yoksa önce denetlenip keşif olarak
    /// eklenir, varsa satırı tazelenir; ardından indirme başlatılır.</summary>
    public async Task<EklemeSonucu> DepoyaEkleAsync(string wingetId, string kim, CancellationToken ct)
    {
        // The index fixes the id's casing; when the index or entry is missing, the trimmed input
        // is used as is.
        var dizin = await _dizin.AlAsync(ct, false);
        var id = dizin?.IdIle.GetValueOrDefault((wingetId ?? "").Trim())?.Id ?? (wingetId ?? "").Trim();
        int? satirId;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            satirId = (await db.YamaKatalogu.AsNoTracking().FirstOrDefaultAsync(k => k.WingetId == id, ct))?.Id;
        }
        // The id is approved but has no row yet, so seeding creates it before it is read back.
        if (satirId == null && YamaKatalogListesi.Bul(id) != null)
        {
            // onaylı listede olup tabloya henüz yazılmamış
            await KayitlariHazirlaAsync(ct);
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // FirstAsync throws if seeding still produced no row for this id.
            satirId = (await db.YamaKatalogu.AsNoTracking().FirstAsync(k => k.WingetId == id, ct)).Id;
        }
        var onEk = "";
        if (satirId == null)
        {
            // An unknown id goes through the discovery check with no computer list and is added as
            // a discovery row when eligible.
            var eklendi = await DenetleVeEkleAsync(id, null, [], kim, ct);
            if (!eklendi.Uygun || eklendi.Id == null) return eklendi;
            satirId = eklendi.Id;
            onEk = "Kataloğa eklendi; ";
        }
        else
        {
            // A non-null result is an error message, and the download is not started.
            var hata = await SatiriTazeleAsync(satirId.Value, dizin, ct);
            if (hata != null) return new(false, hata, satirId);
        }
        // Either path reaches the same background start, whose own checks (no version, already
        // downloading) can still refuse.
        var baslatma = await DepoyaAlBaslatAsync(satirId.Value, kim, ct);
        return baslatma == null
            ? new(true, onEk + "kurulum dosyası indiriliyor; bitince Yazılım Deposu'nda görünür.", satirId)
            : new(false, baslatma, satirId);
    }

    /// <summary>Onaylı liste dışındaki bir winget paketini denetler; uygunsa keşif kaydı
    /// olarak kataloğa ekler. Sonuç işlem günlüğüne yazılır.</summary>
    public async Task<EklemeSonucu> DenetleVeEkleAsync(string wingetId, string? ornekAd,
        IReadOnlyList<(string Fp, List<InstalledSoftwareInfo> Liste)> yazilimlar, string kim, CancellationToken ct)
    {
        // A null id is treated as empty and rejected.
        wingetId = (wingetId ?? "").Trim();
        if (wingetId.Length == 0) return new(false, "Paket kimliği boş.");
        var dizin = await _dizin.AlAsync(ct, false);
        if (dizin == null) return new(false, _dizin.Hata.Length > 0 ? _dizin.Hata : "winget dizinine ulaşılamadı.");
        if (!dizin.IdIle.TryGetValue(wingetId, out var paket))
            return new(false, "\"" + wingetId + "\" winget dizininde yok.");
        // The stored id takes the index's casing, so later exact comparisons find the row.
        wingetId = paket.Id; // büyük/küçük harf düzelt
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Refuses ids that are already approved or already stored, so the same package never gets
        // two rows.
        if (YamaKatalogListesi.Bul(wingetId) != null ||
            await db.YamaKatalogu.AnyAsync(k => k.WingetId == wingetId, ct))
            return new(false, "Bu uygulama zaten katalogda.");
        string yaml;
        // Reads the manifest of the index's latest version; fetch errors become the returned
        // message.
        try { yaml = await ManifestOkuAsync(Istemci(), wingetId, paket.SonSurum, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return new(false, HataCevirici.Turkce(ex)); }
        // A name seen on computers, when given, is preferred over the index name for building the
        // matching rule.
        var ad = string.IsNullOrWhiteSpace(ornekAd) ? paket.Ad : ornekAd;
        var (g, bilgi, red) = UygunlukDenetle(wingetId, paket, yaml, ad, yazilimlar);
        if (g == null || bilgi == null)
        {
            // Rejections are written to the operation log with result "red".
            await _islemLog.YazAsync("Yama katalogu: uygun degil", "Yazılım", null, wingetId, red, null, null, "red", kim, null, ct);
            return new(false, red);
        }
        var satir = new YamaKatalogEntity
        {
            WingetId = wingetId,
            Kaynak = "kesif",
            Ad = Kes(g.Ad, 256),
            Kategori = "Keşif",
            Mimari = g.Mimari,
            Turler = string.Join(",", g.Turler),
            Gerekli = string.Join(",", g.Gerekli),
            Haric = string.Join(",", g.Haric),
            Aciklama = Kes(g.Aciklama, 512),
            Etkin = true,
            Otomatik = false,
            SonSurum = Kes(bilgi.Surum, 64),
            KurulumUrl = Kes(bilgi.Url, 1024),
            Sha256 = bilgi.Sha256.ToUpperInvariant(),
            KurulumTuru = bilgi.Tur,
            SessizParametre = bilgi.Parametre,
            SonDenetim = DateTimeOffset.UtcNow,
            Guncelleyen = Kes(kim, 128),
        };
        db.YamaKatalogu.Add(satir);
        // Saved first so the database assigns satir.Id.
        await db.SaveChangesAsync(ct);
        // dosya adı satır kimliğine bağlı olduğu için kayıttan sonra üretilir
        satir.DosyaAdi = Kes(DosyaAdiUret(GirdiOlustur(satir)!, bilgi.Surum, bilgi.Url, bilgi.Tur == "MSI", satir.Id), 256);
        // The second save stores the file name built from the new Id, e.g. "kurulum_57_3.1.exe".
        await db.SaveChangesAsync(ct);
        await _islemLog.YazAsync("Yama katalogu: kesiften eklendi", "Yazılım", null, g.Ad,
            $"{wingetId} {bilgi.Surum} {g.Mimari} {bilgi.Tur} [{bilgi.Parametre}]", null, null, "ok", kim, null, ct);
        // On success the message is the generated description and Id is the new row.
        return new(true, g.Aciklama, satir.Id);
    }

    /// <summary>Bir paketin keşif yoluyla kataloğa alınıp alınamayacağını denetler.
    /// Bilgisayar listesi verilmişse ad eşleşmesi ve kurulu sürümler de sınanır;
    /// en çok bilgisayarda kurulu olan (eşitse x64) mimari seçilir.</summary>
    public static (YamaKatalogGirdisi? Girdi, KatalogBilgisi? Bilgi, string Red) UygunlukDenetle(string wingetId,
        WingetDizinServisi.Paket paket, string yaml, string ornekAd,
        IReadOnlyList<(string Fp, List<InstalledSoftwareInfo> Liste)> yazilimlar)
    {
        // Reads every installer entry; if none can be read, the package is rejected at once.
        var kurulumlar = KurulumlariOku(yaml);
        if (kurulumlar.Count == 0) return (null, null, "Kurulum bilgisi okunamadı.");
        if (yazilimlar.Count > 0)
        {
            // With computers given, the sample name must equal, after simplification, the package
            // name or one of the manufacturer's display names.
            var ornek = WingetDizinServisi.AdSadelestir(ornekAd);
            var adlar = ListeAdlari(yaml).Append(paket.Ad).Select(WingetDizinServisi.AdSadelestir)
                .Where(a => a.Length > 0).ToHashSet(StringComparer.Ordinal);
            if (!adlar.Contains(ornek))
                return (null, null, $"Bilgisayardaki ad (\"{ornekAd}\") paketin adıyla (\"{paket.Ad}\") ya da üreticinin bildirdiği "
                                    + "program adıyla tutmuyor; yanlış ürün olabilir. Paketi elle kimliğiyle ekleyebilirsiniz.");
        }
        // Uses the sample name's base form unless it is shorter than three characters or
        // SurumKarsilastirma does not see it as the same product; then the package name is used.
        var temel = TemelAd(ornekAd);
        if (temel.Length < 3 || !SurumKarsilastirma.AyniUrunMu(temel, ornekAd))
            temel = TemelAd(paket.Ad);
        if (temel.Length < 3) return (null, null, "Uygulama adından eşleştirme kuralı üretilemedi.");
        // kimliğin son parçası iki harfli bir dil koduysa eşleşmede zorunlu sözcük olur
        var dil = wingetId.Split('.').Last().ToLowerInvariant();
        // Example: "Foo.Bar.de" ends in "de", a two-letter code, so "de" becomes required;
        // "Foo.Bar" ends in "bar" and adds nothing.
        string[] gerekli = dil.Length == 2 && dil.All(char.IsLetter) ? [dil] : [];
        var tAd = AramaMetni.Normalle(temel);
        // Channel words that do not occur in the normalised base name become exclusions, so a base
        // name containing "beta" does not exclude beta builds.
        var haric = KanalSozcukleri.Where(k => !tAd.Contains(k, StringComparison.Ordinal)).ToArray();
        string? red = null;
        var uygunlar = new List<(YamaKatalogGirdisi Girdi, KatalogBilgisi Bilgi, int Sayi, string Not)>();
        // Only x64 and x86 are tried; entries for other architectures are never chosen.
        foreach (var mimari in new[] { "x64", "x86" })
        {
            var bunlar = kurulumlar.Where(k => k.Mimari == mimari).ToList();
            if (bunlar.Count == 0) continue;
            // red is overwritten on each failing architecture, so the final message reflects the
            // last one that failed.
            var redler = bunlar.Where(k => KurulumReddi(k) != null).Select(k => KurulumReddi(k)).ToList();
            var gecerli = bunlar.Where(k => KurulumReddi(k) == null).ToList();
            if (gecerli.Count == 0)
            {
                red = mimari + ": " + redler.First();
                continue;
            }
            var turler = gecerli.Select(k => k.Tur).Distinct().ToList();
            // Two or more valid types for one architecture are rejected, since the type already
            // installed on computers is unknown.
            if (turler.Count > 1)
            {
                red = mimari + " için birden fazla kurulum türü var (" + string.Join(", ", turler)
                      + "); bilgisayarlarda hangisinin kurulu olduğu bilinmediği için yanlışı kurulursa ikinci bir kopya oluşur.";
                continue;
            }
            var tur = turler[0];
            var g = new YamaKatalogGirdisi(wingetId, temel, "Keşif", mimari, [tur], gerekli, haric,
                $"Keşif: {mimari} {tur.ToUpperInvariant()}.", "", true);
            KatalogBilgisi bilgi;
            // KurulumSec applies its own stricter selection and may still reject this
            // architecture.
            try { bilgi = KurulumSec(g, paket.SonSurum, yaml); }
            catch (Exception ex)
            {
                red = mimari + ": " + HataCevirici.Turkce(ex);
                continue;
            }
            var sayi = 0;
            string? buyuk = null;
            // For each computer, entries matching the rule are collected, and the highest of their
            // versions is compared with the catalogue version.
            foreach (var (_, liste) in yazilimlar)
            {
                var surumler = liste.Where(y => YamaKatalogListesi.Eslesir(g, y.Name, y.InstallLocation))
                    .Select(y => y.Version ?? "").ToList();
                if (surumler.Count == 0) continue;
                var enYuksek = surumler.Aggregate((a, c) => SurumKarsilastirma.Karsilastir(c, a) > 0 ? c : a);
                sayi++;
                // The first computer reporting a newer version is recorded and makes this
                // architecture ineligible.
                if (SurumKarsilastirma.Karsilastir(enYuksek, bilgi.Surum) > 0 && buyuk == null)
                    buyuk = enYuksek;
            }
            if (buyuk != null)
                red = $"Bilgisayarlardaki sürüm numarası ({buyuk}) katalogdakinden ({bilgi.Surum}) büyük: sürüm biçimleri "
                      + "karşılaştırılamıyor, güncel bilgisayarlar sürekli \"eski\" ya da eskiler \"güncel\" görünürdü.";
            else
                uygunlar.Add((g, bilgi, sayi, ""));
        }
        // With computers given, only architectures that are installed somewhere survive; red, when
        // set, explains the failure first.
        if (yazilimlar.Count > 0)
        {
            var kurulu = uygunlar.Where(a => a.Sayi > 0).ToList();
            if (kurulu.Count == 0)
                return (null, null, red ?? (uygunlar.Count > 0
                    ? "Oluşan eşleştirme kuralı (\"" + temel + "\") hiçbir bilgisayardaki kurulumla eşleşmedi; mimari ya da ad farklı olabilir."
                    : "Uygun kurulum bulunamadı."));
            uygunlar = kurulu;
        }
        if (uygunlar.Count == 0) return (null, null, red ?? "Uygun kurulum bulunamadı.");
        // The architecture installed on the most computers wins; a tie goes to x64.
        var sec = uygunlar.OrderByDescending(a => a.Sayi).ThenBy(a => a.Girdi.Mimari == "x64" ? 0 : 1).First();
        var aciklama = $"Keşif: {sec.Girdi.Mimari} {sec.Bilgi.Tur}, {sec.Sayi} bilgisayarda kurulu.";
        // The record is copied with a description that includes the install count.
        return (sec.Girdi with { Aciklama = aciklama }, sec.Bilgi, "");
    }

    /// <summary>Manifestteki AppsAndFeaturesEntries görünen adlarını (kökte ve girdilerde) toplar.</summary>
    public static List<string> ListeAdlari(string yaml)
    {
        // Collects DisplayName values from root and entry AppsAndFeaturesEntries; malformed YAML
        // gives an empty list instead of an exception.
        var adlar = new List<string>();
        void Topla(YamlMappingNode m)
        {
            if (!m.Children.TryGetValue(new YamlScalarNode("AppsAndFeaturesEntries"), out var n) || n is not YamlSequenceNode s)
                return;
            foreach (var e in s.Children.OfType<YamlMappingNode>())
                if (e.Children.TryGetValue(new YamlScalarNode("DisplayName"), out var d) && d is YamlScalarNode sc
                    && !string.IsNullOrWhiteSpace(sc.Value))
                    adlar.Add(sc.Value);
        }
        var ys = new YamlStream();
        try { ys.Load(new StringReader(yaml)); }
        catch { return adlar; }
        if (ys.Documents.Count == 0 || ys.Documents[0].RootNode is not YamlMappingNode kok)
            return adlar;
        Topla(kok);
        if (kok.Children.TryGetValue(new YamlScalarNode("Installers"), out var ins) && ins is YamlSequenceNode seq)
            foreach (var k in seq.Children.OfType<YamlMappingNode>())
                Topla(k);
        return adlar;
    }

    /// <summary>Manifestteki kurulum girdilerini (kökteki varsayılanlarla birlikte) okur.</summary>
    public static List<ManifestKurulumu> KurulumlariOku(string yaml)
    {
        // Tolerant parsing: malformed YAML or a missing Installers list gives an empty list.
        var liste = new List<ManifestKurulumu>();
        var ys = new YamlStream();
        try { ys.Load(new StringReader(yaml)); }
        catch { return liste; }
        if (ys.Documents.Count == 0 || ys.Documents[0].RootNode is not YamlMappingNode kok)
            return liste;
        if (!kok.Children.TryGetValue(new YamlScalarNode("Installers"), out var ins) || ins is not YamlSequenceNode seq)
            return liste;
        foreach (var k in seq.Children.OfType<YamlMappingNode>())
        {
            // Entry switches replace the root switches as a whole mapping.
            var sw = Map(k, "InstallerSwitches") ?? Map(kok, "InstallerSwitches");
            var url = Str(k, "InstallerUrl") ?? "";
            // Architecture is read only from the entry; type, scope and nested type fall back to
            // the root. All values are lower-cased.
            liste.Add(new ManifestKurulumu(
                (Str(k, "Architecture") ?? "").ToLowerInvariant(),
                (Str(k, "InstallerType") ?? Str(kok, "InstallerType") ?? "").ToLowerInvariant(),
                (Str(k, "Scope") ?? Str(kok, "Scope") ?? "").ToLowerInvariant(),
                (Str(k, "NestedInstallerType") ?? Str(kok, "NestedInstallerType") ?? "").ToLowerInvariant(),
                sw != null && !string.IsNullOrWhiteSpace(Str(sw, "Silent")),
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && (Str(k, "InstallerSha256") ?? "").Length == 64));
        }
        return liste;
    }

    /// <summary>Kurulum girdisi neden kullanılamaz; kullanılabiliyorsa null.</summary>
    public static string? KurulumReddi(ManifestKurulumu k)
    {
        // Rules are checked in order and the first failure is returned. Example: an exe with no
        // scope and a Silent switch is rejected for the missing scope before the switch is looked
        // at.
        if (!k.AdresGecerli)
            return "indirme adresi ya da parmak izi eksik";
        // A nested type is reported as "zip içinde" followed by that type.
        if (k.Ic.Length > 0 || k.Tur is "zip" or "msix" or "appx" or "portable" or "pwa")
            return "paket türü desteklenmiyor (" + (k.Ic.Length > 0 ? "zip içinde " + k.Ic : k.Tur) + ")";
        if (k.Tur is not ("msi" or "wix" or "burn" or "nullsoft" or "inno" or "exe"))
            return "bilinmeyen kurulum türü (" + k.Tur + ")";
        if (k.Kapsam == "user")
            return "yalnızca kullanıcı başına kuruluyor (ajan SYSTEM hesabıyla kurar, program kimsenin profiline düşmez)";
        // msi, wix and burn may omit the scope; the other types must state one.
        if (k.Kapsam.Length == 0 && k.Tur is not ("msi" or "wix" or "burn"))
            return "kurulum kapsamı (bilgisayar geneli / kullanıcı) belirtilmemiş";
        // Other types without switches get defaults in KurulumSec, but a plain exe has none to
        // fall back on.
        if (k.Tur == "exe" && !k.Sessiz)
            return "sessiz kurulum parametresi katalogda yok";
        return null;
    }

    /// <summary>Addan parantez içlerini, sürüm numaralarını ve mimari eklerini atar.</summary>
    public static string TemelAd(string ad)
    {
        // Example: "Foo Tool (x64) 2.5.1 - 64-bit" loses "(x64)", "2.5.1", "-" and "64-bit",
        // giving "Foo Tool". "v2" stays because the version pattern needs at least one dot.
        if (string.IsNullOrWhiteSpace(ad)) return "";
        var temiz = Parantezler.Replace(ad, " ");
        var parcalar = temiz.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !Regex.IsMatch(p, @"^v?\d+(\.\d+)+.*$")
                        && !Regex.IsMatch(p, "^(x64|x86|amd64|arm64|64-bit|32-bit)$", RegexOptions.IgnoreCase)
                        && p != "-")
            .ToList();
        return string.Join(' ', parcalar).Trim(' ', '-', ',');
    }

    /// <summary>
    /// Tur is "MSI" or "EXE", and Parametre holds the final silent switches, with any custom
    /// switches already appended.
    /// </summary>
    public sealed record KatalogBilgisi(string Surum, string Url, string Sha256, string Tur, string Parametre, string DosyaAdi);

    /// <summary>
    /// Marks the GitHub rate limit so that DenetleAsync can stop the whole pass instead of
    /// recording it as a row error.
    /// </summary>
    private sealed class SinirDolduException : Exception
    {
        public SinirDolduException(string m) : base(m) { }
    }

    /// <summary>
    /// A winget index entry as shown in discovery and search results.
    /// </summary>
    public sealed class KesifAday
    {
        public string Id { get; set; } = "";
        public string Ad { get; set; } = "";
        public string SonSurum { get; set; } = "";
    }

    /// <summary>
    /// One discovered application: counts are of distinct computers, and Adaylar holds the index
    /// matches, the first being the version reference.
    /// </summary>
    public sealed class KesifSatiri
    {
        public int BilgisayarSayisi { get; set; }
        /// <summary>
        /// Number of computers whose highest installed version ranks below the first candidate's
        /// latest version.
        /// </summary>
        public int EskiSayi { get; set; }
        public string Ad { get; set; } = "";
        public string Yayinci { get; set; } = "";
        public string EnYuksekSurum { get; set; } = "";
        public List<KesifAday> Adaylar { get; set; } = new();
    }

    /// <summary>
    /// DizinVar is false when the index could not be loaded; Hata then carries the index error.
    /// </summary>
    public sealed class KesifSonucu
    {
        public bool DizinVar { get; set; }
        public int DizindekiPaket { get; set; }
        public int TaranBilgisayar { get; set; }
        public string Hata { get; set; } = "";
        public List<KesifSatiri> Satirlar { get; set; } = new();
    }

    /// <summary>
    /// Result of an index search capped at 40 packages.
    /// </summary>
    public sealed class AramaSonucu
    {
        public bool DizinVar { get; set; }
        public string Hata { get; set; } = "";
        public List<KesifAday> Paketler { get; set; } = new();
    }

    /// <summary>
    /// Uygun tells whether the package can be imported; Sebep explains a refusal or a lookup
    /// failure.
    /// </summary>
    public sealed class PaketBilgisi
    {
        public bool Uygun { get; set; }
        public string Id { get; set; } = "";
        public string Ad { get; set; } = "";
        public string SonSurum { get; set; } = "";
        public string Yayinci { get; set; } = "";
        public string Lisans { get; set; } = "";
        public string LisansTuru { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string Adres { get; set; } = "";
        public string Sebep { get; set; } = "";
        public string Kurulum { get; set; } = "";
        /// <summary>
        /// "depoda", "katalogda" or "" for packages in neither.
        /// </summary>
        public string Durum { get; set; } = "";
    }

    /// <summary>
    /// Id is the catalogue row id when one exists or was created.
    /// </summary>
    public sealed record EklemeSonucu(bool Uygun, string Mesaj, int? Id = null);

    /// <summary>
    /// All text fields are lower-cased. Ic is the nested installer type; AdresGecerli means an
    /// https URL with a 64-character hash.
    /// </summary>
    public sealed record ManifestKurulumu(string Mimari, string Tur, string Kapsam, string Ic, bool Sessiz, bool AdresGecerli);
}
