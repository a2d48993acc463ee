/*
 * Decides whether the server runs under a signed product license or in a limited demo mode, and
 * enforces the terminal limit that follows from it. A license file passes through Coz, which
 * checks an ECDSA signature against a PEM key embedded in the assembly, then the product code and
 * the optional machine binding, before AktifLisans is set. GecerliMi then adds checks for clock
 * rollback, start and end dates, and, when a verification address exists, the last provider status
 * and how long ago the last successful check was. That online state lives in a DogrulamaDurumu
 * record, which is stored as JSON under App_Data and guarded by _kilit. Separately, a demo start
 * and latest-seen time are mirrored between a file and the AppSettings table, and demo
 * registration posts JSON to the provider.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Shared;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Runs once per process; the constructor loads any saved license, and every later check reads the
/// in-memory state it builds.
/// </summary>
public class LisansServisi
{
    /// <summary>
    /// XORed with the ticks written to and read from lisans.chk; XOR is its own inverse, so the
    /// same constant both encodes and decodes, and changing it makes existing files decode to
    /// different values.
    /// </summary>
    private const long XorKey = 5569595170009199462L;

    /// <summary>
    /// Folder App_Data under the content root; every license, counter, verification and machine-id
    /// file is placed here.
    /// </summary>
    private readonly string _klasor;
    /// <summary>
    /// Compared case-insensitively with the product code inside the signed payload; defaults to
    /// "MerkezKontrol".
    /// </summary>
    private readonly string _urunKodu;
    /// <summary>Yapılandırmadan gelen sabit doğrulama adresi — doluysa her şeye baskın çıkar.</summary>
    private readonly string _dogrulamaAdresi;
    /// <summary>
    /// Every provider call uses the named client "lisans", so timeouts and handlers come from that
    /// registration.
    /// </summary>
    private readonly IHttpClientFactory _http;
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    /// <summary>
    /// Guards replacement of AktifLisans and _dogrulama, the in-place updates in KontrolEtAsync,
    /// and the read-modify-write of lisans.chk.
    /// </summary>
    private readonly object _kilit = new();

    private readonly ILogger<LisansServisi> _logger;
    /// <summary>
    /// Replaced as a whole by DogrulamaHazirla and KaydetAsync, changed field by field in
    /// KontrolEtAsync, and persisted by DogrulamaYaz after each change.
    /// </summary>
    private DogrulamaDurumu _dogrulama = new();
    /// <summary>
    /// Stays null until a file passes Coz; it is assigned only inside _kilit.
    /// </summary>
    public LisansPayload? AktifLisans { get; private set; }
    /// <summary>
    /// Becomes true once a signed file is accepted, even if dates or online checks later make
    /// GecerliMi fail.
    /// </summary>
    public bool Yuklendi => AktifLisans != null;

    /// <summary>
    /// Açık anahtar bu sürüme gömülü mü? Gömülü olmadan lisans dosyası KABUL EDİLMEZ.
    /// </summary>
    public static bool AcikAnahtarVar => AcikAnahtarPem != null;

    /// <summary>Lisans geçerli değilse de program çalışır; terminal sayısı çok düşük kalır.</summary>
    public bool DemoKipi => !GecerliMi(out _) || DemoLisansi;

    /// <summary>
    /// True while no signed file has been accepted, so the demo registration flow applies.
    /// </summary>
    public bool KayitGerekli => AktifLisans == null;

    /// <summary>Lisans DEMO olarak işaretli mi.</summary>
    public bool DemoLisansi => AktifLisans?.Demo ?? false;

    /// <summary>Yüklenen dosya neden kabul edilmedi.</summary>
    public string? YuklemeHatasi { get; private set; }

    /// <summary>
    /// Demo kaydı ve etkinleştirme için lisans sağlayıcının adresi (Lisans:KayitAdresi, yoksa varsayılan).
    /// </summary>
    public string KayitAdresi { get; }

    /// <summary>
    /// Geçici demo sayacının dosyası; sayaç veritabanında da tutulur.
    /// </summary>
    private string DemoDosyaYolu => Path.Combine(_klasor, "demo.chk");

    /// <summary>
    /// Set only by DemoDurumunuTazeleAsync; until that runs it is null, so DemoSuresiDoldu stays
    /// false and DemoKalanGun returns -1 for non-demo licenses.
    /// </summary>
    public DateTime? DemoBaslangic { get; private set; }
    /// <summary>
    /// A DEMO-flagged license expires exactly when GecerliMi fails. Otherwise the counter matters
    /// only for a loaded but invalid license, and it measures against the latest time seen rather
    /// than the current clock. Example: start on day 1 and latest seen on day 31 give 30 days,
    /// which is at least DemoGun, so the demo has expired.
    /// </summary>
    public bool DemoSuresiDoldu => DemoLisansi
        ? !GecerliMi(out _)
        : !KayitGerekli
          && DemoKipi
          && DemoBaslangic.HasValue
          && (DemoEtkinZaman - DemoBaslangic.Value).TotalDays >= DemoGun;
    /// <summary>
    /// A DEMO license reports days until its end date, floored at 0, and also 0 when there is no
    /// parseable end date. In other cases -1 means not applicable. Otherwise the result is rounded
    /// up: 12.3 days used gives 30 - 12.3 = 17.7, which becomes 18.
    /// </summary>
    public int DemoKalanGun => DemoLisansi
        ? Math.Max(0, KalanGun() ?? 0)
        : KayitGerekli || !DemoKipi || !DemoBaslangic.HasValue
            ? -1
            : Math.Max(0, (int)Math.Ceiling(DemoGun - (DemoEtkinZaman - DemoBaslangic.Value).TotalDays));

    /// <summary>Demo sayacında görülen en geç zaman.</summary>
    public DateTime DemoEtkinZaman { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Last counted number of Agents rows; valid until _terminalTazeligiBitiyor.
    /// </summary>
    private int _terminalSayisi;
    /// <summary>
    /// MinValue marks the cache as stale; TerminalSayisiniTazele resets it to this value.
    /// </summary>
    private DateTimeOffset _terminalTazeligiBitiyor = DateTimeOffset.MinValue;
    /// <summary>
    /// Lets only one caller refresh the count at a time, so concurrent callers after expiry trigger
    /// a single database query.
    /// </summary>
    private readonly SemaphoreSlim _terminalKilit = new(1, 1);

    /// <summary>
    /// Order matters here. _klasor must exist before the machine id is read or written.
    /// MakineKimligi must be set before the saved license is loaded, because Coz compares the
    /// license's binding with it. DogrulamaOku must run first so that DogrulamaHazirla keeps the
    /// stored record when the license code matches.
    /// </summary>
    public LisansServisi(IWebHostEnvironment env, IConfiguration cfg, IHttpClientFactory http, IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<LisansServisi> logger)
    {
        _klasor = Path.Combine(env.ContentRootPath, "App_Data");
        // A failure is only logged; later file operations each catch their own errors.
        try { Directory.CreateDirectory(_klasor); } catch (Exception ex) { logger.LogError(ex, "[LISANS] App_Data olusturulamadi"); }
        _urunKodu = cfg["Lisans:UrunKodu"] ?? "MerkezKontrol";
        // An empty string means no fixed address, so AdresSec falls back to the address in the
        // license.
        _dogrulamaAdresi = cfg["Lisans:DogrulamaAdresi"]?.Trim() ?? "";
        var kayitAdresi = cfg["Lisans:KayitAdresi"]?.Trim().TrimEnd('/');
        // The trailing slash is removed so that paths such as "/api/demo/basvuru" can be appended
        // directly.
        KayitAdresi = string.IsNullOrWhiteSpace(kayitAdresi) ? VarsayilanKayitAdresi : kayitAdresi;
        _http = http;
        _dbFactory = dbFactory;
        _logger = logger;
        MakineKimligi = MakineKimligiOkuVeyaUret();
        DogrulamaOku();

        try
        {
            // A missing file simply leaves the service unlicensed. A rejected file leaves
            // AktifLisans null and keeps the reason in YuklemeHatasi. Dates and the clock are not
            // checked here; GecerliMi checks them on each call.
            if (File.Exists(LisansDosyaYolu) && !YukleVeDogrula(File.ReadAllBytes(LisansDosyaYolu), out var h))
            {
                YuklemeHatasi = h;
                _logger.LogWarning("[LISANS] Kayitli lisans dosyasi gecersiz: {Hata}", h);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "[LISANS] Kayitli lisans dosyasi okunamadi"); }
    }

    /// <summary>
    /// Demo süre sayacını oluşturur ve tazeler: dosyadaki ve veritabanındaki değerlerden en eski başlangıç
    /// ile en geç görülen zaman alınır ve ikisine de geri yazılır.
    /// </summary>
    public async Task DemoDurumunuTazeleAsync(CancellationToken ct = default)
    {
        // enBuyuk starts at the current time, so the latest-seen value is never earlier than the
        // clock at refresh.
        var simdi = Simdi();
        DateTime? baslangic = null;
        DateTime enBuyuk = simdi;

        try
        {
            if (File.Exists(DemoDosyaYolu))
            {
                // The expected format is "start|seen", each value being ticks XORed with DemoXor;
                // anything else is skipped silently.
                var parcalar = File.ReadAllText(DemoDosyaYolu).Split('|');
                if (parcalar.Length == 2 && long.TryParse(parcalar[0], out var b) && long.TryParse(parcalar[1], out var g))
                    ZamanGuncelle(TickCoz(b ^ DemoXor), TickCoz(g ^ DemoXor), ref baslangic, ref enBuyuk);
            }
        }
        catch { }

        try
        {
            // Merging with the database copy means the earliest start from either store wins, so
            // deleting one store does not restart the demo.
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ayarlar = await db.AppSettings
                .Where(a => a.Key == "DemoBaslangic" || a.Key == "DemoSonGorulen")
                .ToListAsync(ct);
            DateTime? dbBaslangic = null;
            DateTime? dbGorulen = null;
            foreach (var a in ayarlar)
            {
                // Values that cannot be parsed are skipped. Any row that is not DemoBaslangic must
                // be DemoSonGorulen, because of the Where filter.
                if (!long.TryParse(a.Value, out var t)) continue;
                if (a.Key == "DemoBaslangic") dbBaslangic = TickCoz(t ^ DemoXor);
                else dbGorulen = TickCoz(t ^ DemoXor);
            }
            ZamanGuncelle(dbBaslangic, dbGorulen, ref baslangic, ref enBuyuk);
            // If neither store had a start, this first call starts the demo now.
            var kaydet = baslangic ?? simdi;
            if (baslangic == null) baslangic = simdi;
            await YazAsync(db, "DemoBaslangic", (kaydet.Ticks ^ DemoXor).ToString(), ct);
            await YazAsync(db, "DemoSonGorulen", (enBuyuk.Ticks ^ DemoXor).ToString(), ct);
            // A single SaveChangesAsync persists both keys that YazAsync staged.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[LISANS] Demo sayacı veritabanına yazılamadı");
            // Even when the database fails, a start value exists, so the file write and the
            // properties below still happen.
            if (baslangic == null) baslangic = simdi;
        }
        // The file receives the merged values; baslangic is non-null on both paths that reach
        // here.
        try { File.WriteAllText(DemoDosyaYolu, $"{baslangic!.Value.Ticks ^ DemoXor}|{enBuyuk.Ticks ^ DemoXor}"); } catch { }
        DemoBaslangic = baslangic;
        DemoEtkinZaman = enBuyuk;
    }

    /// <summary>
    /// Rejects values of zero or less and values beyond DateTime's range, which the DateTime
    /// constructor would otherwise throw on; null results are ignored by ZamanGuncelle.
    /// </summary>
    private static DateTime? TickCoz(long tick) =>
        tick > 0 && tick <= DateTime.MaxValue.Ticks ? new DateTime(tick) : null;

    /// <summary>
    /// Folds one source into the running values, and null inputs change nothing. Example: a running
    /// start of day 5 and a source start of day 1 give day 1, while latest-seen keeps the larger of
    /// the two.
    /// </summary>
    private void ZamanGuncelle(DateTime? bas, DateTime? gorulen, ref DateTime? baslangic, ref DateTime enBuyuk)
    {
        // başlangıç: en eski değer tutulur, görülen: en geç değer tutulur
        if (bas.HasValue && (!baslangic.HasValue || bas.Value < baslangic.Value))
            baslangic = bas;
        if (gorulen.HasValue && gorulen.Value > enBuyuk)
            enBuyuk = gorulen.Value;
    }

    /// <summary>
    /// Inserts or updates the row only in the change tracker; the caller must call
    /// SaveChangesAsync.
    /// </summary>
    private static async Task YazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        var entity = await db.AppSettings.FirstOrDefaultAsync(a => a.Key == anahtar, ct);
        if (entity != null) entity.Value = deger;
        else db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger });
    }


    /// <summary>
    /// Hangi doğrulama adresi kullanılıyor — dosyadan gelen veya yapılandırmadaki sabit.
    /// </summary>
    public string EtkinDogrulamaAdresi => AdresSec(AktifLisans);

    /// <summary>
    /// Doğrulama adresi — öncelik yapılandırmadaki sabit adres; yoksa lisans dosyasındaki http(s) adresi.
    /// </summary>
    private string? AdresSec(LisansPayload? p)
    {
        // A configured address wins even over one carried in the license.
        if (!string.IsNullOrWhiteSpace(_dogrulamaAdresi)) return _dogrulamaAdresi;
        var a = p?.DogrulamaAdresi?.Trim();
        if (string.IsNullOrWhiteSpace(a)) return null;
        // Only absolute http or https addresses count; anything else returns null, which turns the
        // online check off.
        return a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? a : null;
    }

    /// <summary>
    /// True when the verification address comes from configuration rather than from the license.
    /// </summary>
    public bool AdresAyardan => !string.IsNullOrWhiteSpace(_dogrulamaAdresi);

    /// <summary>
    /// When this is false, GecerliMi skips both the provider status and the offline tolerance
    /// checks.
    /// </summary>
    public bool CevrimiciKontrolAcik => !string.IsNullOrWhiteSpace(EtkinDogrulamaAdresi);

    /// <summary>Doğrulama açık ama lisans sağlayıcıya hiç ulaşılamadı.</summary>
    public bool CevrimiciHicUlasilamadi => CevrimiciKontrolAcik && Yuklendi && Dogrulama.SonBasarili == null;

    public string? DogrulamaAdresi => EtkinDogrulamaAdresi;

    public DogrulamaDurumu Dogrulama
    {
        // The lock only ensures the latest reference is read; KontrolEtAsync can still change that
        // object's fields later.
        get { lock (_kilit) return _dogrulama; }
    }

    public string MakineKimligi { get; }
    /// <summary>
    /// Saved by KaydetAsync and read back by the constructor at the next start.
    /// </summary>
    public string LisansDosyaYolu => Path.Combine(_klasor, "urun.klisans");
    /// <summary>
    /// Holds the XORed high-water mark of the clock used by ZamanGecerliMi.
    /// </summary>
    private string ZamanDosyaYolu => Path.Combine(_klasor, "lisans.chk");
    /// <summary>
    /// Persisted DogrulamaDurumu, so that online status and last success survive restarts.
    /// </summary>
    private string DogrulamaDosyaYolu => Path.Combine(_klasor, "lisans-dogrulama.json");
    /// <summary>
    /// Holds a file-based machine id, used when no hardware id is available and accepted as an
    /// older id by Coz.
    /// </summary>
    private string MakineKimligiYolu => Path.Combine(_klasor, "makine-kimligi.txt");

    /// <summary>
    /// When the license is invalid, the limit is DemoTerminal (10). A valid license uses its own
    /// value, where 0 means no limit, since YeniTerminalKabulMu lets everything through when the
    /// limit is 0 or less.
    /// </summary>
    public int MaxTerminal => !GecerliMi(out _) ? DemoTerminal : Math.Max(0, AktifLisans!.MaxTerminal);
    /// <summary>
    /// An invalid license allows 0 users.
    /// </summary>
    public int MaxKullanici => !GecerliMi(out _) ? 0 : Math.Max(0, AktifLisans!.MaxKullanici);

    /// <summary>
    /// Kayıtlı terminal sayısı; 60 saniye önbellekte tutulur, okunamazsa -1 döner.
    /// </summary>
    public async Task<int> TerminalSayisiAsync(CancellationToken ct = default)
    {
        // Fast path without the semaphore; the same test is repeated after entering it, in case
        // another caller just refreshed.
        if (DateTimeOffset.UtcNow < _terminalTazeligiBitiyor) return _terminalSayisi;
        await _terminalKilit.WaitAsync(ct);
        try
        {
            if (DateTimeOffset.UtcNow < _terminalTazeligiBitiyor) return _terminalSayisi;
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            _terminalSayisi = await db.Agents.CountAsync(ct);
            _terminalTazeligiBitiyor = DateTimeOffset.UtcNow.AddSeconds(60);
            return _terminalSayisi;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LISANS] Terminal sayisi okunamadi");
            // The -1 result is not cached and the expiry is left unchanged, so the next call
            // retries the query.
            return -1;
        }
        finally
        {
            _terminalKilit.Release();
        }
    }

    /// <summary>
    /// Önbellekteki terminal sayısını geçersiz kılar.
    /// </summary>
    public void TerminalSayisiniTazele() => _terminalTazeligiBitiyor = DateTimeOffset.MinValue;

    /// <summary>
    /// Yeni bir terminalin kaydına lisansın terminal sınırı izin veriyor mu. Zaten kayıtlı terminaller her zaman kabul edilir.
    /// </summary>
    public async Task<(bool ok, string? hata)> YeniTerminalKabulMu(string? agentId, CancellationToken ct = default)
    {
        // A limit of 0 (unlimited) or an empty agent id lets the request through without any
        // query.
        var sinir = MaxTerminal;
        if (sinir <= 0 || string.IsNullOrWhiteSpace(agentId)) return (true, null);

        var sayi = await TerminalSayisiAsync(ct);
        if (sayi < 0) return (true, null);                          // okunamadı — engel olma
        // The cached count decides only when it is far from the limit. Example: with limit 100 and
        // YakinlikPayi 25, a cached 74 is accepted directly, while 80 goes on to the exact check
        // below.
        if (sayi < sinir - YakinlikPayi) return (true, null);       // sınıra uzak

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // An agent that is already registered is accepted even when the limit is full.
            var mevcut = await db.Agents.AnyAsync(a => a.AgentId == agentId, ct);
            if (mevcut) return (true, null);
            // A fresh count is used here instead of the cache, so a stale cached value cannot
            // admit a machine beyond the limit.
            sayi = await db.Agents.CountAsync(ct);
            if (sayi < sinir) return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LISANS] Terminal kaydi kontrol edilemedi: {AgentId}", agentId);
            // If the database cannot be read, the agent is still accepted.
            return (true, null);
        }
        // A valid non-demo license gets the upgrade message; a demo or invalid state gets the demo
        // message.
        return (false, GecerliMi(out var h) && !DemoLisansi
            ? $"Lisans en fazla {sinir} terminal (makine) içeriyor ve sınır dolu ({sayi}). Yeni makine eklemek için lisans yükseltmesi gerekiyor."
            : $"DEMO sürümü en fazla {DemoTerminal} terminal yönetir ve sınır dolu ({sayi}). Yeni makine eklemek için ürün lisansı yükleyin.");
    }

    /// <summary>
    /// Synchronous despite the Task signature; it logs the status once, showing a terminal limit of
    /// 0 as unlimited.
    /// </summary>
    public Task AcilisBilgisiAsync(CancellationToken ct = default)
    {
        var gecerli = GecerliMi(out var sebep);
        _logger.LogInformation("[LISANS] Urun lisansi: {Durum}, acik anahtar {Anahtar}, yuklu lisans {Lisans}, terminal siniri {Sinir}, makine kimligi {Kimlik}{Sebep}",
            gecerli ? "GECERLI" : $"DEMO (en fazla {DemoTerminal} terminal)",
            AcikAnahtarVar ? "gomulu" : "YOK (lisans dosyasi kabul edilemez)",
            Yuklendi ? AktifLisans!.LisansKodu : "yok", MaxTerminal == 0 ? "sinirsiz" : MaxTerminal.ToString(), MakineKimligi,
            gecerli ? "" : " — sebep: " + sebep);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks only the signature, product code and machine binding; it does not write the file to
    /// disk, and dates are left to GecerliMi.
    /// </summary>
    public bool YukleVeDogrula(byte[] dosya, out string? hata)
    {
        if (!Coz(dosya, out var p, out hata)) return false;
        lock (_kilit)
        {
            AktifLisans = p;
            // Resets the online record only if the license code differs from the stored one.
            DogrulamaHazirla(p!);
        }
        return true;
    }

    /// <summary>
    /// Steps run in order: key present, envelope format, signature over the decoded payload,
    /// payload parse, product code, machine binding.
    /// </summary>
    private bool Coz(byte[] dosya, out LisansPayload? p, out string? hata)
    {
        p = null;
        try
        {
            if (AcikAnahtarPem == null)
            {
                hata = "Bu sürüme lisans açık anahtarı gömülmemiş (Lisans/acik-anahtar.pem). Yazılım sağlayıcınızla iletişime geçin.";
                return false;
            }
            ImzaliDosya? d;
            // A UTF-8 byte order mark is stripped first; a parse error falls through to the
            // unrecognised-format message.
            try { d = JsonSerializer.Deserialize<ImzaliDosya>(dosya.AsSpan().TrimStart("\uFEFF"u8), JsonAyar); }
            catch (JsonException) { d = null; }
            // Format must be exactly "KLNS2", and both Payload and Imza must be present.
            if (d?.Format != "KLNS2" || d.Payload == null || d.Imza == null)
            {
                hata = "Geçersiz lisans dosyası (tanınmayan format)."; return false;
            }
            var payload = Convert.FromBase64String(d.Payload);

            // Açık anahtarla doğrula. KİLİT: public anahtar APPSETTINGS'TEN DEĞİL assembly'e gömülü.
            using (var dogrulayici = ECDsa.Create())
            {
                dogrulayici.ImportFromPem(AcikAnahtarPem.AsSpan());
                // Verifies a SHA-256 ECDSA signature in DER sequence form over the raw payload
                // bytes; a signature in fixed-length IEEE P1363 form would fail here.
                if (!dogrulayici.VerifyData(payload, Convert.FromBase64String(d.Imza),
                        HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                {
                    hata = "Lisans imzası geçersiz — dosya değiştirilmiş ya da başka bir uygulama için üretilmiş.";
                    return false;
                }
            }
            // The payload JSON is parsed only after the signature has verified, so every field
            // comes from the signed bytes.
            var m = JsonSerializer.Deserialize<ImzaliPayload>(payload, JsonAyar);
            if (m == null) { hata = "Lisans içeriği okunamadı."; return false; }

            // IcImza is the lowercase hex SHA-256 of the payload; SorAsync compares it with the
            // provider's "dosya" value to tell whether the local file is current. Negative limits
            // are raised to 0.
            p = new LisansPayload
            {
                LisansId = m.LisansId, LisansKodu = m.LisansKodu, UrunAdi = m.UrunKodu,
                FirmaAdi = m.Musteri?.FirmaAdi, FirmaAdres = m.Musteri?.Adres, FirmaTelefon = m.Musteri?.Telefon,
                VergiNo = m.Musteri?.VergiNo, VergiDairesi = m.Musteri?.VergiDairesi,
                BayiFirmaAdi = m.Bayi?.FirmaAdi, BayiTelefon = m.Bayi?.Telefon, BayiEmail = m.Bayi?.Email,
                LisansTipi = m.LisansTipi, BaslangicTarihi = m.BaslangicTarihi, BitisTarihi = m.BitisTarihi,
                OlusturmaTarihi = m.OlusturmaTarihi,
                IcImza = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant(),
                MaxKullanici = Math.Max(0, m.MaxKullanici), MaxTerminal = Math.Max(0, m.MaxCihaz),
                MakineKimligi = m.MakineKimligi,
                DogrulamaAdresi = m.DogrulamaAdresi,
                Demo = m.Demo ?? false,
            };

            // UrunAdi holds the payload's UrunKodu, and the comparison ignores case.
            if (!string.Equals(p.UrunAdi, _urunKodu, StringComparison.OrdinalIgnoreCase))
            {
                hata = $"Bu lisans bu ürün için değil (lisanstaki ürün: {p.UrunAdi}, beklenen: {_urunKodu}).";
                return false;
            }
            // A license with no machine id is accepted on any machine.
            if (!string.IsNullOrWhiteSpace(p.MakineKimligi))
            {
                var k = p.MakineKimligi.Trim();
                // Both the current id and the id stored in makine-kimligi.txt are accepted, so a
                // license issued for the file-based id still loads after a hardware id becomes
                // available.
                var ayni = string.Equals(k, MakineKimligi, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k, EskiKimlik(), StringComparison.OrdinalIgnoreCase);
                if (!ayni)
                {
                    hata = $"Bu lisans başka bir sunucu için üretilmiş (lisans: {k}, bu sunucu: {MakineKimligi}).";
                    return false;
                }
            }
            hata = null;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as bad Base64 or a failed key import, ends here with p reset to
            // null.
            p = null;
            hata = "Lisans okuma hatası: " + HataCevirici.Turkce(ex);
            return false;
        }
    }

    /// <summary>
    /// Stricter than YukleVeDogrula. It also checks the dates and, if an address exists, asks the
    /// provider before writing the file. An unreachable provider does not block saving.
    /// </summary>
    public async Task<(bool ok, string? hata)> KaydetAsync(byte[] dosya, CancellationToken ct = default)
    {
        if (!Coz(dosya, out var p, out var hata)) return (false, hata);
        if (!SureGecerli(p!, out hata)) return (false, hata);

        var adres = AdresSec(p!);
        if (!string.IsNullOrWhiteSpace(adres))
        {
            var yanit = await SorAsync(p!, adres, ct);
            // Only definite negative statuses reject the file; a null Durum means no answer was
            // received.
            if (yanit.Durum is "Pasif" or "SuresiDoldu" or "Bulunamadi")
                return (false, DurumMesaji(yanit.Durum));
            lock (_kilit)
            {
                // Previous success time and status are kept only when the stored record belongs to
                // the same license code.
                var once = _dogrulama.LisansKodu == p!.LisansKodu ? _dogrulama : null;
                _dogrulama = new DogrulamaDurumu
                {
                    LisansKodu = p.LisansKodu,
                    SonBasarili = yanit.Durum != null ? Simdi() : once?.SonBasarili,
                    SonDeneme = Simdi(),
                    SonDurum = yanit.Durum ?? once?.SonDurum,
                    SonHata = yanit.Hata,
                    SunucuBitisTarihi = yanit.BitisTarihi,
                    DosyaGuncel = yanit.Durum == null || yanit.Guncel,
                };
                DogrulamaYaz();
            }
        }

        // The file is written before activation, so the in-memory license changes only after it
        // has been saved.
        try { await File.WriteAllBytesAsync(LisansDosyaYolu, dosya, ct); }
        catch (Exception ex) { return (false, "Lisans dosyası sunucuya yazılamadı: " + HataCevirici.Turkce(ex)); }

        lock (_kilit)
        {
            AktifLisans = p;
            YuklemeHatasi = null;
            DogrulamaHazirla(p!);
        }
        return (true, null);
    }

    public bool GecerliMi() => GecerliMi(out _);

    /// <summary>
    /// Checks run in this order: presence, clock rollback, dates, last provider status, offline
    /// tolerance.
    /// </summary>
    public bool GecerliMi(out string? hata)
    {
        var l = AktifLisans;
        if (l == null)
        {
            hata = AcikAnahtarVar
                ? "Ürün lisansı yüklü değil. Lisans ekranından .klisans dosyasını yükleyin."
                : "Bu sürüme lisans açık anahtarı gömülmemiş; lisans doğrulanamıyor. Yazılım sağlayıcınızla iletişime geçin.";
            return false;
        }
        // Has a side effect: it may update lisans.chk. Every caller of GecerliMi, including
        // MaxTerminal and DemoKipi, can therefore write that file.
        if (!ZamanGecerliMi(l, out hata)) return false;
        if (!SureGecerli(l, out hata)) return false;

        if (CevrimiciKontrolAcik)
        {
            var d = Dogrulama;
            // A negative status from the last answered check invalidates the license until a later
            // check returns something else. A null SonBasarili, meaning the provider was never
            // reached, does not fail here.
            if (d.SonDurum is "Pasif" or "SuresiDoldu" or "Bulunamadi")
            {
                hata = DurumMesaji(d.SonDurum);
                return false;
            }
            // son başarılı kontrol tolerans süresinden eskiyse lisans geçersiz sayılır
            if (d.SonBasarili != null &&
                Simdi() - d.SonBasarili.Value > CevrimdisiTolerans)
            {
                // Example: with a last success on day 1 and now day 9, 8 days exceeds the 7-day
                // tolerance, so the license fails.
                hata = $"Lisans {CevrimdisiTolerans.TotalDays:0} gündür çevrimiçi doğrulanamadı " +
                       $"(son başarılı kontrol: {d.SonBasarili:dd.MM.yyyy HH:mm}). " +
                       "Sunucunun internet bağlantısını kontrol edip Lisans ekranından \"Şimdi kontrol et\"e basın.";
                return false;
            }
        }
        hata = null;
        return true;
    }

    /// <summary>
    /// Offline tolerance: how long the last successful online check stays valid.
    /// </summary>
    public static readonly TimeSpan CevrimdisiTolerans = TimeSpan.FromDays(7);

    /// <summary>
    /// Compares dates only, against Saat.Bugun, parsing with the current culture. Dates that cannot
    /// be parsed skip their check. The end date is inclusive and is checked only for "Sureli"
    /// licenses.
    /// </summary>
    private static bool SureGecerli(LisansPayload l, out string? hata)
    {
        var bugun = Saat.Bugun;
        if (DateTime.TryParse(l.BaslangicTarihi, out var bas) && bugun < bas.Date)
        {
            hata = $"Lisans henüz aktif değil. Başlangıç: {bas:dd.MM.yyyy}";
            return false;
        }
        if (l.LisansTipi == "Sureli" && DateTime.TryParse(l.BitisTarihi, out var bit) && bugun > bit.Date)
        {
            hata = $"Lisans süresi dolmuştur. ({bit:dd.MM.yyyy})";
            return false;
        }
        hata = null;
        return true;
    }

    public int? KalanGun()
    {
        var l = AktifLisans;
        if (l?.LisansTipi != "Sureli" || !DateTime.TryParse(l.BitisTarihi, out var bit)) return null;
        // Counts whole days: 0 on the end date, negative after it, and null for non-"Sureli"
        // licenses or when the end date cannot be parsed.
        return (int)(bit.Date - Saat.Bugun).TotalDays;
    }

    /// <summary>
    /// Maps the provider's negative statuses to user messages; any other value gets the generic
    /// message.
    /// </summary>
    private static string DurumMesaji(string? durum) => durum switch
    {
        "Pasif" => "Lisans, lisans sağlayıcı tarafından pasife alınmış. Bayinizle iletişime geçin.",
        "SuresiDoldu" => "Lisans sunucusuna göre lisans süresi dolmuş. Bayinizle iletişime geçin.",
        "Bulunamadi" => "Lisans, lisans sağlayıcıda bulunamadı (iptal edilmiş olabilir). Bayinizle iletişime geçin.",
        _ => "Lisans geçersiz.",
    };

    public string Ozet()
    {
        var l = AktifLisans;
        if (l == null) return $"DEMO — en fazla {DemoTerminal} terminal (lisans yüklü değil)";
        // "Suresiz" shows as unlimited; otherwise a parseable end date is shown, and an empty
        // string if it cannot be parsed.
        var bitis = l.LisansTipi == "Suresiz" ? "Süresiz" : (DateTime.TryParse(l.BitisTarihi, out var b) ? $"Bitiş: {b:dd.MM.yyyy}" : "");
        var terminal = l.MaxTerminal <= 0 ? "sınırsız terminal" : $"{l.MaxTerminal} terminal";
        return $"{(l.Demo ? "DEMO | " : "")}{l.FirmaAdi} | {l.LisansKodu} | {terminal} | {bitis}";
    }

    // ----------------------------------------------------------------- sunucuya sorma

    /// <summary>Çevrimiçi kontrol zamanı geldi mi: aktif ve hatasız son yanıttan sonra 24 saat, aksi halde 1 saat.</summary>
    public bool KontrolZamaniGeldi()
    {
        // Never due when online checking is off or no license is loaded.
        if (!CevrimiciKontrolAcik || AktifLisans == null) return false;
        var d = Dogrulama;
        // A license that has never been checked is due at once.
        if (d.SonDeneme == null) return true;
        // Example: an attempt at 10:00 that returned Aktif with no error is next due at 10:00 the
        // following day; after an error or another status it is due at 11:00.
        var aralik = d.SonDurum == "Aktif" && d.SonHata == null ? TimeSpan.FromHours(24) : TimeSpan.FromHours(1);
        return Simdi() - d.SonDeneme.Value >= aralik;
    }

    /// <summary>
    /// Returns null without any request when no license or address exists; otherwise it records the
    /// result and persists it.
    /// </summary>
    public async Task<SunucuYaniti?> KontrolEtAsync(CancellationToken ct = default)
    {
        var l = AktifLisans;
        if (l == null) return null;
        var adres = AdresSec(l);
        if (string.IsNullOrWhiteSpace(adres)) return null;

        var yanit = await SorAsync(l, adres, ct);
        lock (_kilit)
        {
            // If the record belongs to another license code, it is reset first, so this result is
            // not merged into that record.
            if (_dogrulama.LisansKodu != l.LisansKodu) DogrulamaHazirla(l);
            _dogrulama.SonDeneme = Simdi();
            _dogrulama.SonHata = yanit.Hata;
            // An unreachable provider updates only SonDeneme and SonHata, so the tolerance keeps
            // counting from the last real success.
            if (yanit.Durum != null)
            {
                _dogrulama.SonBasarili = Simdi();
                _dogrulama.SonDurum = yanit.Durum;
                _dogrulama.SunucuBitisTarihi = yanit.BitisTarihi;
                _dogrulama.DosyaGuncel = yanit.Guncel;
            }
            DogrulamaYaz();
        }
        // The file is refreshed only when the license is active, the provider reports a different
        // file, and the license is bound to a machine.
        if (yanit.Durum == "Aktif" && !yanit.Guncel && !string.IsNullOrWhiteSpace(l.MakineKimligi))
            await DosyayiYenileAsync(l, adres, ct);
        if (yanit.Durum is "Pasif" or "SuresiDoldu" or "Bulunamadi")
            _logger.LogWarning("[LISANS] Lisans sunucusu yaniti: {Durum} ({Kod})", yanit.Durum, l.LisansKodu);
        else if (yanit.Hata != null)
            _logger.LogWarning("[LISANS] Lisans sunucusuna ulasilamadi: {Hata}", yanit.Hata);
        return yanit;
    }

    /// <summary>
    /// Adres /api/lisans/durum ile bitiyorsa kök adrese indirger.
    /// </summary>
    private static string KokAdres(string adres)
    {
        adres = adres.Trim().TrimEnd('/');
        const string son = "/api/lisans/durum";
        return adres.EndsWith(son, StringComparison.OrdinalIgnoreCase) ? adres[..^son.Length] : adres;
    }

    /// <summary>
    /// Downloads the newer file, requires it to decode and to keep the same license code, then
    /// hands it to KaydetAsync, which runs all checks again and may query the provider once more.
    /// </summary>
    private async Task DosyayiYenileAsync(LisansPayload l, string adres, CancellationToken ct)
    {
        try
        {
            var url = $"{KokAdres(adres)}/api/lisans/dosya?kod={Uri.EscapeDataString(l.LisansKodu ?? "")}&makine={Uri.EscapeDataString(MakineKimligi)}";
            using var cevap = await _http.CreateClient("lisans").GetAsync(url, ct);
            if (!cevap.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await cevap.Content.ReadAsStringAsync(ct));
            // A missing or non-string "dosya" ends the refresh silently.
            if (!doc.RootElement.TryGetProperty("dosya", out var dosyaEl) || dosyaEl.ValueKind != JsonValueKind.String) return;

            var dosya = Convert.FromBase64String(dosyaEl.GetString()!);
            if (!Coz(dosya, out var yeni, out var hata) || yeni!.LisansKodu != l.LisansKodu)
            {
                _logger.LogWarning("[LISANS] Sunucudaki yeni lisans dosyasi kabul edilmedi: {Hata}", hata ?? "lisans kodu farkli");
                return;
            }
            var (ok, kayitHata) = await KaydetAsync(dosya, ct);
            if (ok) _logger.LogInformation("[LISANS] Lisans dosyasi sunucudan yenilendi: {Ozet}", Ozet());
            else _logger.LogWarning("[LISANS] Yeni lisans dosyasi yuklenemedi: {Hata}", kayitHata);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException)
        {
            _logger.LogDebug(ex, "[LISANS] Yeni lisans dosyasi alinamadi");
        }
    }

    // ------------------------------------------------------------- otomatik kayıt

    public string DemoWebAdresi(string surum)
        => $"{KayitAdresi}/demo?urun={Uri.EscapeDataString(_urunKodu)}&makine={Uri.EscapeDataString(MakineKimligi)}&surum={Uri.EscapeDataString(surum)}";

    /// <summary>
    /// Privacy notice page on the registration server.
    /// </summary>
    public string AydinlatmaAdresi => $"{KayitAdresi}/demo/kvkk";

    /// <summary>Başvuruyu lisans sağlayıcıya iletir.</summary>
    public async Task<KayitYaniti> DemoBasvurAsync(DemoBasvuruBilgi b, string surum, CancellationToken ct = default)
    {
        // The anonymous object is serialized to JSON using the property names exactly as written.
        var (yanit, hata) = await KayitSunucusunaAsync("/api/demo/basvuru", new
        {
            urun = _urunKodu, makine = MakineKimligi, surum,
            adSoyad = b.AdSoyad, gorev = b.Gorev, kurum = b.Kurum,
            email = b.Email, telefon = b.Telefon, il = b.Il,
            kvkkOnay = b.KvkkOnay, iletisimIzni = b.IletisimIzni,
        }, ct);
        // A null answer means a network or parse failure, so Ulasilamadi is set to let the caller
        // offer another way to register.
        return yanit == null
            ? new KayitYaniti(false, hata!, Ulasilamadi: true)
            : new KayitYaniti(yanit.Value.basarili, yanit.Value.mesaj);
    }

    /// <summary>Kayıt koduyla demoyu etkinleştirir; sunucunun gönderdiği lisans dosyasını kaydeder.</summary>
    public async Task<KayitYaniti> DemoEtkinlestirAsync(string kod, CancellationToken ct = default)
    {
        var (yanit, hata) = await KayitSunucusunaAsync("/api/demo/etkinlestir",
            new { urun = _urunKodu, makine = MakineKimligi, kod }, ct);
        if (yanit == null)
            return new KayitYaniti(false, hata!, Ulasilamadi: true);
        // A successful answer that carries no file is still treated as a failure, using the
        // server's message.
        if (!yanit.Value.basarili || yanit.Value.dosya == null)
            return new KayitYaniti(false, yanit.Value.mesaj);

        byte[] dosya;
        try { dosya = Convert.FromBase64String(yanit.Value.dosya); }
        catch (FormatException) { return new KayitYaniti(false, "Lisans sunucusu bozuk bir dosya gönderdi. Daha sonra tekrar deneyin."); }

        // Goes through KaydetAsync, so the product, machine, date and provider checks apply to the
        // demo file as well.
        var (ok, kayitHata) = await KaydetAsync(dosya, ct);
        return ok
            ? new KayitYaniti(true, "Kayıt tamamlandı. Demo etkinleştirildi.")
            : new KayitYaniti(false, kayitHata ?? "Lisans doğrulanamadı.");
    }

    /// <summary>
    /// Returns (answer, null) when the server sent a readable reply, and (null, error) when it
    /// could not be reached or parsed.
    /// </summary>
    private async Task<((bool basarili, string mesaj, string? dosya)? sonuc, string? hata)> KayitSunucusunaAsync(string yol, object govde, CancellationToken ct)
    {
        try
        {
            using var cevap = await _http.CreateClient("lisans").PostAsync(KayitAdresi + yol, JsonContent.Create(govde), ct);
            // Status 429 is handled before the body is parsed and counts as a readable failure,
            // not as unreachable.
            if (cevap.StatusCode == HttpStatusCode.TooManyRequests)
                return ((false, "Çok sık deneme yapıldı. Birkaç dakika sonra tekrar deneyin.", (string?)null), null);
            using var doc = JsonDocument.Parse(await cevap.Content.ReadAsStringAsync(ct));
            var kok = doc.RootElement;
            // Any HTTP status is accepted as long as the body is an object with a string "mesaj".
            if (kok.ValueKind != JsonValueKind.Object || !kok.TryGetProperty("mesaj", out var m) || m.ValueKind != JsonValueKind.String)
                return (null, $"Lisans sunucusu beklenmeyen bir yanıt verdi (HTTP {(int)cevap.StatusCode}).");
            // Success requires a literal JSON true.
            var basarili = kok.TryGetProperty("basarili", out var b) && b.ValueKind == JsonValueKind.True;
            var dosya = kok.TryGetProperty("dosya", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            return ((basarili, m.GetString()!, dosya), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "[LISANS] Kayit sunucusuna ulasilamadi ({Yol})", yol);
            return (null, "Lisans sunucusuna ulaşılamadı (" +
                (ex is TaskCanceledException ? "zaman aşımı" : ex is JsonException ? "beklenmeyen yanıt" : HataCevirici.Turkce(ex)) +
                "). Sunucunun internet bağlantısı yoksa aşağıdaki karekodla telefondan kaydolun.");
        }
    }

    /// <summary>Lisans sunucusuna durumu sorar (Aktif/Pasif/SuresiDoldu/Bulunamadi); ulaşılamazsa Durum boş döner.</summary>
    private async Task<SunucuYaniti> SorAsync(LisansPayload l, string adresHam, CancellationToken ct)
    {
        // Accepts either a root address or one already ending in /api/lisans/durum.
        var adres = KokAdres(adresHam);
        try
        {
            using var cevap = await _http.CreateClient("lisans").GetAsync(
                $"{adres}/api/lisans/durum?kod={Uri.EscapeDataString(l.LisansKodu ?? "")}&makine={Uri.EscapeDataString(MakineKimligi ?? "")}", ct);
            var icerik = await cevap.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(icerik);
            var kok = doc.RootElement;
            // Any HTTP status is accepted if the body carries a string "durum"; a null Durum tells
            // callers that no answer was received.
            if (kok.ValueKind != JsonValueKind.Object || !kok.TryGetProperty("durum", out var durumEl) || durumEl.ValueKind != JsonValueKind.String)
                return new SunucuYaniti(null, null, true, $"Lisans sunucusu beklenmeyen bir yanıt verdi (HTTP {(int)cevap.StatusCode}).");

            var durum = durumEl.GetString();
            // An unknown status is treated like an unreachable provider.
            if (durum is not ("Aktif" or "Pasif" or "SuresiDoldu" or "Bulunamadi"))
                return new SunucuYaniti(null, null, true, $"Lisans sunucusundan bilinmeyen durum: {durum}");

            var bitis = kok.TryGetProperty("bitisTarihi", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
            // Guncel is false only when the provider sends a string "dosya" that differs from
            // IcImza; if the field is missing, the file counts as current.
            var guncel = !kok.TryGetProperty("dosya", out var g) || g.ValueKind != JsonValueKind.String || g.GetString() == l.IcImza;
            return new SunucuYaniti(durum, bitis, guncel, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogDebug(ex, "[LISANS] Sunucu dogrulamasi yapilamadi");
            return new SunucuYaniti(null, null, true, "Lisans sunucusuna ulaşılamadı (" +
                (ex is TaskCanceledException ? "zaman aşımı" : ex is JsonException ? "beklenmeyen yanıt" : HataCevirici.Turkce(ex)) +
                ").");
        }
    }

    /// <summary>
    /// Callers hold _kilit; a record that already matches the license code is left unchanged.
    /// </summary>
    private void DogrulamaHazirla(LisansPayload p)
    {
        if (_dogrulama.LisansKodu == p.LisansKodu) return;
        _dogrulama = new DogrulamaDurumu { LisansKodu = p.LisansKodu };
        DogrulamaYaz();
    }

    private void DogrulamaOku()
    {
        try
        {
            // Null from deserialization gives a fresh record; a read error keeps the current one.
            if (File.Exists(DogrulamaDosyaYolu))
                _dogrulama = JsonSerializer.Deserialize<DogrulamaDurumu>(File.ReadAllText(DogrulamaDosyaYolu), JsonAyar) ?? new DogrulamaDurumu();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[LISANS] Kontrol kaydi okunamadi"); }
    }

    private void DogrulamaYaz()
    {
        // Written with default options; reading uses case-insensitive JsonAyar, so the record
        // round-trips.
        try { File.WriteAllText(DogrulamaDosyaYolu, JsonSerializer.Serialize(_dogrulama)); }
        catch (Exception ex) { _logger.LogWarning(ex, "[LISANS] Kontrol kaydi yazilamadi"); }
    }

    /// <summary>
    /// A hardware id takes priority. Otherwise a stored id of at least 8 characters is reused, or
    /// 32 random bytes become a new id that is saved to the file. If everything fails,
    /// "MK-OKUNAMADI" is returned.
    /// </summary>
    private string MakineKimligiOkuVeyaUret()
    {
        var donanim = DonanimKimligi();
        if (donanim != null)
        {
            // The hardware id is copied to a ".donanim" side file, leaving makine-kimligi.txt,
            // which EskiKimlik reads, untouched.
            try { if (!File.Exists(MakineKimligiYolu)) File.WriteAllText(MakineKimligiYolu + ".donanim", donanim); }
            catch { }
            return donanim;
        }
        try
        {
            if (File.Exists(MakineKimligiYolu))
            {
                var e = File.ReadAllText(MakineKimligiYolu).Trim().ToUpperInvariant();
                if (e.Length >= 8) return e;
            }
            var kimlik = KimligeCevir(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(MakineKimligiYolu, kimlik);
            return kimlik;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LISANS] Makine kimligi okunamadi/yazilamadi");
            return "MK-OKUNAMADI";
        }
    }

    /// <summary>Dosyada tutulan önceki makine kimliği — bu kimlikle üretilmiş lisanslar da kabul edilir.</summary>
    private string? EskiKimlik()
    {
        try
        {
            // Returns null when the file is missing, unreadable or shorter than 8 characters.
            if (!File.Exists(MakineKimligiYolu)) return null;
            var e = File.ReadAllText(MakineKimligiYolu).Trim().ToUpperInvariant();
            return e.Length >= 8 ? e : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Windows MachineGuid değerinden türetilen makine kimliği; alınamazsa null.
    /// </summary>
    private static string? DonanimKimligi()
    {
        try
        {
            // Outside Windows this returns null, so the file-based id is used.
            if (!OperatingSystem.IsWindows()) return null;
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = k?.GetValue("MachineGuid") as string;
            if (string.IsNullOrWhiteSpace(guid)) return null;
            // The registry value is hashed with a fixed prefix, so the same machine always yields
            // the same id.
            return KimligeCevir(SHA256.HashData(Encoding.UTF8.GetBytes("MerkezKontrol|" + guid.Trim())));
        }
        catch { return null; }
    }

    /// <summary>
    /// Produces "MK-XXXX-XXXX-XXXX-XXXX" from the first 16 bytes. Each byte is reduced modulo 32
    /// into an alphabet without I, O, 0 and 1; for example, 0 maps to 'A' and 33 to 'B'. The input
    /// needs at least 16 bytes.
    /// </summary>
    private static string KimligeCevir(byte[] kaynak)
    {
        const string alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder("MK");
        for (var i = 0; i < 16; i++)
        {
            // A dash precedes each group of four, including the first, which gives the "MK-"
            // start.
            if (i % 4 == 0) sb.Append('-');
            sb.Append(alfabe[kaynak[i] % alfabe.Length]);
        }
        return sb.ToString();
    }

    /// <summary>Sistem saatinin lisans oluşturma tarihinden ya da en son görülen zamandan geri alınıp alınmadığını denetler.</summary>
    private bool ZamanGecerliMi(LisansPayload l, out string? hata)
    {
        var simdi = Simdi();
        // Keeps at most the first 19 characters, the date and time to the second in a form like
        // "yyyy-MM-ddTHH:mm:ss", dropping any fraction or offset before parsing.
        var desen = l.OlusturmaTarihi?.Length >= 19 ? l.OlusturmaTarihi[..19] : l.OlusturmaTarihi ?? "";
        // Allows 10 minutes of clock difference before a clock earlier than the license's creation
        // is rejected.
        if (DateTime.TryParse(desen, out var olusturma) && simdi < olusturma.AddMinutes(-10))
        {
            hata = "Sistem tarihi geçersiz — lisans oluşturma tarihinden önce. Sunucu saatini kontrol edin.";
            return false;
        }
        lock (_kilit)
        {
            DateTime? son = null;
            try
            {
                if (File.Exists(ZamanDosyaYolu) && long.TryParse(File.ReadAllText(ZamanDosyaYolu), out var t))
                {
                    // Decoded with XorKey; values outside DateTime's range are ignored, as if no
                    // record existed.
                    var deger = t ^ XorKey;
                    if (deger > 0 && deger <= DateTime.MaxValue.Ticks) son = new DateTime(deger);
                }
            }
            catch { }

            // Allows 5 minutes of drift. Example: with 12:00 recorded, 11:56 passes and 11:54
            // fails.
            if (son != null && simdi < son.Value.AddMinutes(-5))
            {
                hata = $"Sunucu saati geriye alınmış! Son geçerli zaman: {son:dd.MM.yyyy HH:mm}";
                return false;
            }
            try
            {
                // Rewritten only after more than one minute has passed, which limits writes from
                // frequent GecerliMi calls; the recorded mark never moves backward.
                if (son == null || simdi > son.Value.AddMinutes(1))
                    File.WriteAllText(ZamanDosyaYolu, (simdi.Ticks ^ XorKey).ToString());
            }
            catch { }
        }
        hata = null;
        return true;
    }

    /// <summary>
    /// All time reads in this class go through this method.
    /// </summary>
    private static DateTime Simdi() => Saat.Simdi;

    /// <summary>
    /// Reads the embedded resource, cuts out the PEM block between its markers, and test-imports
    /// it; any failure returns null.
    /// </summary>
    private static string? GomuluAnahtarOku()
    {
        try
        {
            using var akis = typeof(LisansServisi).Assembly.GetManifestResourceStream("MerkezKontrol.LisansAcikAnahtar");
            if (akis == null) return null;
            using var okuyucu = new StreamReader(akis, Encoding.ASCII);
            var metin = okuyucu.ReadToEnd();
            const string basla = "-----BEGIN PUBLIC KEY-----";
            const string bitir = "-----END PUBLIC KEY-----";
            var bas = metin.IndexOf(basla, StringComparison.Ordinal);
            var son = metin.IndexOf(bitir, StringComparison.Ordinal);
            // The end marker must come after the begin marker.
            if (bas < 0 || son <= bas) return null;
            var pem = metin.Substring(bas, son + bitir.Length - bas);
            using (var deneme = ECDsa.Create())
            {
                deneme.ImportFromPem(pem.AsSpan());
                return pem;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Evaluated once per process; null makes Coz reject every license file.
    /// </summary>
    private static readonly string? AcikAnahtarPem = GomuluAnahtarOku();

    /// <summary>
    /// Case-insensitive; used for the license envelope, the payload and the verification record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Shape of the signed JSON payload; MaxCihaz becomes MaxTerminal and UrunKodu becomes UrunAdi
    /// in Coz.
    /// </summary>
    private sealed class ImzaliPayload
    {
        public string? LisansId { get; set; }
        public string? LisansKodu { get; set; }
        public string? UrunKodu { get; set; }
        public string? LisansTipi { get; set; }
        public string? BaslangicTarihi { get; set; }
        public string? BitisTarihi { get; set; }
        public string? OlusturmaTarihi { get; set; }
        public ImzaliFirma? Musteri { get; set; }
        public ImzaliFirma? Bayi { get; set; }
        public int MaxKullanici { get; set; }
        public int MaxCihaz { get; set; }
        public string? MakineKimligi { get; set; }
        public string[]? AlanAdlari { get; set; }
        public string? DogrulamaAdresi { get; set; }
        public bool? Demo { get; set; }
    }

    /// <summary>
    /// Used for both the customer and the dealer; Coz copies only some of the fields for each.
    /// </summary>
    private sealed class ImzaliFirma
    {
        public string? FirmaAdi { get; set; }
        public string? VergiNo { get; set; }
        public string? VergiDairesi { get; set; }
        public string? Adres { get; set; }
        public string? Telefon { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// Outer file: Format must be "KLNS2", Payload is Base64 JSON, and Imza is the Base64 signature
    /// over the decoded payload.
    /// </summary>
    private sealed class ImzaliDosya
    {
        public string? Format { get; set; }
        public string? Payload { get; set; }
        public string? Imza { get; set; }
    }

    /// <summary>
    /// In-memory license view; dates stay as strings and are parsed where they are used.
    /// </summary>
    public class LisansPayload
    {
        public string? LisansId { get; set; }
        public string? LisansKodu { get; set; }
        public string? UrunAdi { get; set; }
        public string? FirmaAdi { get; set; }
        public string? FirmaAdres { get; set; }
        public string? FirmaTelefon { get; set; }
        public string? VergiNo { get; set; }
        public string? VergiDairesi { get; set; }
        public string? BayiFirmaAdi { get; set; }
        public string? BayiTelefon { get; set; }
        public string? BayiEmail { get; set; }
        public string? LisansTipi { get; set; }
        public string? BaslangicTarihi { get; set; }
        public string? BitisTarihi { get; set; }
        public string? OlusturmaTarihi { get; set; }
        public string? IcImza { get; set; }
        public int MaxKullanici { get; set; }
        public int MaxTerminal { get; set; }
        public string? MakineKimligi { get; set; }
        public string? DogrulamaAdresi { get; set; }
        public bool Demo { get; set; }
    }

    /// <summary>
    /// Persisted to lisans-dogrulama.json; DosyaGuncel defaults to true so that a fresh record
    /// never triggers a refresh.
    /// </summary>
    public class DogrulamaDurumu
    {
        public string? LisansKodu { get; set; }
        public DateTime? SonBasarili { get; set; }
        public DateTime? SonDeneme { get; set; }
        public string? SonDurum { get; set; }
        public string? SonHata { get; set; }
        public string? SunucuBitisTarihi { get; set; }
        public bool DosyaGuncel { get; set; } = true;
    }

    public sealed class DemoBasvuruBilgi
    {
        public string? AdSoyad { get; set; }
        public string? Gorev { get; set; }
        public string? Kurum { get; set; }
        public string? Email { get; set; }
        public string? Telefon { get; set; }
        public string? Il { get; set; }
        public bool KvkkOnay { get; set; }
        public bool IletisimIzni { get; set; }
    }

    /// <summary>
    /// Ulasilamadi marks failures where the registration server could not be reached or its reply
    /// could not be read.
    /// </summary>
    public record KayitYaniti(bool Basarili, string Mesaj, bool Ulasilamadi = false);

    /// <summary>
    /// A null Durum means no usable answer; Hata then holds the reason.
    /// </summary>
    public record SunucuYaniti(string? Durum, string? BitisTarihi, bool Guncel, string? Hata);

    /// <summary>
    /// Terminal limit when no valid license is active.
    /// </summary>
    public const int DemoTerminal = 10;

    /// <summary>
    /// Used when Lisans:KayitAdresi is empty or missing.
    /// </summary>
    public const string VarsayilanKayitAdresi = "https://lisans.ornek.example";

    /// <summary>
    /// Length of the demo period in days, used by DemoSuresiDoldu and DemoKalanGun.
    /// </summary>
    public const int DemoGun = 30;
    /// <summary>
    /// XORed with ticks in both the demo file and the AppSettings rows; the same constant decodes
    /// them.
    /// </summary>
    private const long DemoXor = 5994802113455790581L;
    /// <summary>
    /// Distance from the limit within which YeniTerminalKabulMu stops trusting the cached count and
    /// queries the database.
    /// </summary>
    private const int YakinlikPayi = 25;
}
