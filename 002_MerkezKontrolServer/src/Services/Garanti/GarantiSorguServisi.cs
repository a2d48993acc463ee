/*
 * Background worker that periodically fills in warranty dates by reading each machine's hardware
 * inventory, choosing a ready provider for its manufacturer and storing the provider's answer.
 * ExecuteAsync waits five minutes and then runs TurAsync in a loop, sleeping a configurable number
 * of hours between rounds. Each round reads its settings from AppSettings and bulk-reads the
 * existing warranty records and inventories once. It then picks up to a per-round limit of
 * candidates and queries them one at a time with a short pause, saving each result through
 * KaydetAsync. KaydetAsync is public and takes the source tag as a parameter.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services.Garanti;

// Görev: bilinmeyen garanti tarihlerini uygun üreticinin API'si üzerinden sorgular.
public sealed class GarantiSorguServisi : BackgroundService
{
    /// <summary>
    /// Keys looked up in AppSettings. A missing enabled key means querying is on; only the value
    /// "false", in any case, turns it off.
    /// </summary>
    public const string AnahtarAcik = "GarantiSorguAcik";            // varsayılan açık
    public const string AnahtarAralikSaat = "GarantiSorguAralikSaat";
    public const string AnahtarTazelemeGun = "GarantiTazelemeGun";
    public const string AnahtarTurBasina = "GarantiSorguTurBasina";

    /// <summary>
    /// Fallbacks SayiAsync returns when a setting is missing, not an integer, or not positive.
    /// </summary>
    public const int VarsayilanAralikSaat = 24;
    public const int VarsayilanTazelemeGun = 30;
    public const int VarsayilanTurBasina = 100;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IEnumerable<IGarantiSaglayici> _saglayicilar;
    private readonly ILogger<GarantiSorguServisi> _logger;
    /// <summary>
    /// Keeps the "no provider ready" message to one log per idle stretch. It is cleared once a
    /// provider becomes ready, so a later idle stretch logs it again.
    /// </summary>
    private bool _anahtarUyarisiYazildi;
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    public GarantiSorguServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IEnumerable<IGarantiSaglayici> saglayicilar, ILogger<GarantiSorguServisi> logger)
    {
        _dbFactory = dbFactory;
        _saglayicilar = saglayicilar;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If cancellation arrives during the startup delay, the service ends without running any
        // round.
        try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TurAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed round is logged and the loop goes on to its normal sleep. While
                // stopping, the filter does not match, so the cancellation exception leaves
                // ExecuteAsync.
                _logger.LogError(ex, "[GARANTI] Sorgu turu basarisiz");
            }
            // The interval is read again after every round, so a change applies to the next sleep.
            // A stored "6" waits 6 hours, while "0" or "abc" falls back to 24.
            int aralik = await SayiAsync(AnahtarAralikSaat, VarsayilanAralikSaat, stoppingToken);
            var bekle = TimeSpan.FromHours(aralik);
            try { await Task.Delay(bekle, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task TurAsync(CancellationToken ct)
    {
        if (!await AcikMiAsync(ct)) return;
        var aktifler = new List<IGarantiSaglayici>();
        // Readiness is checked every round in injection order. That order matters, because
        // candidates are later served by the first ready provider that recognizes the
        // manufacturer.
        foreach (var s in _saglayicilar) if (await s.HazirMiAsync(ct)) aktifler.Add(s);
        if (aktifler.Count == 0)
        {
            if (!_anahtarUyarisiYazildi)
            {
                _anahtarUyarisiYazildi = true;
                _logger.LogInformation("[GARANTI] Hicbir ureticinin API kimlik bilgisi girilmemis; otomatik sorgu beklemede. Ayarlar -> Ozellikler -> Garanti Sorgusu ekranindan Dell TechDirect bilgilerini girebilirsiniz.");
            }
            return;
        }
        _anahtarUyarisiYazildi = false;

        int tazelemeGun = await SayiAsync(AnahtarTazelemeGun, VarsayilanTazelemeGun, ct);
        int turBasina = await SayiAsync(AnahtarTurBasina, VarsayilanTurBasina, ct);
        var simdi = Saat.Simdi;
        // Clamped to at least one day. With 30, any record queried within the last 30 days counts
        // as recent.
        var tazelemeESigi = simdi.AddDays(-Math.Max(1, tazelemeGun));

        // Karar verileri tek seferlik toplu okunur.
        var kayitlar = await _dbFactory.CreateDbContextAsync(ct);
        // The context is disposed in finally, which also covers the early return when there are no
        // candidates.
        try
        {
            // ToDictionaryAsync throws on duplicate keys, so two records with the same AgentId
            // would make the round fail and be logged.
            var garantiler = await kayitlar.GarantiKayitlari.AsNoTracking().ToDictionaryAsync(k => k.AgentId, ct);
            var envanter = await kayitlar.HardwareInventories.AsNoTracking()
                .Select(h => new { h.AgentId, h.InventoryJson }).ToListAsync(ct);

            var adaylar = new List<(string agentId, string uretici, string seri)>();
            foreach (var h in envanter)
            {
                if (ct.IsCancellationRequested) break;
                var (uretici, seri) = KimlikCoz(h.InventoryJson);
                if (uretici == "" || seri == "") continue;                       // seri okunamadi
                if (!aktifler.Any(s => s.Taniyor(uretici))) continue;            // henuz API kimligi tanimli degil
                // Only machines with no record, a stale record, or a recent "hata" record get past
                // these checks. Manually entered records are never re-queried.
                if (garantiler.TryGetValue(h.AgentId, out var kayit))
                {
                    if (kayit.Kaynak == "elle") continue;                        // elle giris ezilmez
                    if (kayit.Durum == "bulundu" && kayit.SonSorgu > tazelemeESigi) continue;      // guncel
                    if (kayit.SonSorgu > tazelemeESigi && kayit.Durum != "hata") continue;          // son denemelerde bulunamadi
                }
                adaylar.Add((h.AgentId, uretici, seri));
                // Scanning stops at the limit. With the default 100, the 101st eligible machine
                // waits for a later round.
                if (adaylar.Count >= turBasina) break;
            }
            if (adaylar.Count == 0) return;

            _logger.LogInformation("[GARANTI] {Adet} makine sorgulanacak", adaylar.Count);
            int tamam = 0;
            foreach (var (agentId, uretici, seri) in adaylar)
            {
                if (ct.IsCancellationRequested) break;
                // This cannot throw, because a candidate was only added when some active provider
                // recognized its manufacturer.
                var saglayici = aktifler.First(s => s.Taniyor(uretici));
                var sonuc = await saglayici.SorgulaAsync(seri, "", ct);
                // The SKU is passed and stored as an empty string for automatic queries.
                await KaydetAsync(agentId, uretici, seri, "", sonuc, "api", ct);
                if (sonuc.Durum == "bulundu") tamam++;
                // The pause spaces out provider calls. Cancellation here ends the loop, but the
                // summary below is still logged.
                try { await Task.Delay(TimeSpan.FromMilliseconds(400), ct); } catch (OperationCanceledException) { break; }
            }
            _logger.LogInformation("[GARANTI] Tur bitti: {Bulundu}/{Toplam} bulundu", tamam, adaylar.Count);
        }
        finally { await kayitlar.DisposeAsync(); }
    }

    // ─── Ajandan gelen envanterden üretici + seri okur ───

    internal static (string Uretici, string SeriNo) KimlikCoz(string? json)
    {
        // An empty pair is returned for missing JSON; the caller skips any pair that has an empty
        // part.
        if (string.IsNullOrWhiteSpace(json)) return ("", "");
        // Any parse failure yields an empty pair, so a malformed inventory is skipped silently.
        try
        {
            var inv = JsonSerializer.Deserialize<HardwareInventory>(json, JsonAyar);
            var uretici = (inv?.Windows?.ComputerManufacturer ?? "").Trim();
            var seri = (inv?.Bios?.SerialNumber ?? "").Trim();
            // Placeholder serials are dropped but the manufacturer is kept. Examples are serials
            // shorter than three characters, ones containing the listed phrases, or "0000000".
            if (seri.Length < 3 || seri.Contains("to be filled", StringComparison.OrdinalIgnoreCase)
                || seri.Contains("system serial", StringComparison.OrdinalIgnoreCase)
                || seri.Contains("default string", StringComparison.OrdinalIgnoreCase)
                || seri.All(c => c == '0'))
                return (uretici, "");
            return (uretici, seri);
        }
        catch { return ("", ""); }
    }

    // Tek bir sonucu kaydeder.
    public async Task KaydetAsync(string agentId, string uretici, string seri, string sku,
        GarantiSonuc sonuc, string kaynak, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Works as an upsert that keeps one row per AgentId.
        var kayit = await db.GarantiKayitlari.FirstOrDefaultAsync(k => k.AgentId == agentId, ct);
        if (kayit is null)
        {
            kayit = new GarantiKaydiEntity { AgentId = agentId };
            db.GarantiKayitlari.Add(kayit);
        }
        kayit.Uretici = Kirp(uretici, 150);
        kayit.SeriNo = Kirp(seri, 100);
        kayit.Sku = Kirp(sku, 100);
        // Status, error, query time and query count are updated on every call, including failures.
        kayit.Durum = sonuc.Durum;
        kayit.SonHata = sonuc.Hata ?? "";
        kayit.SonSorgu = Saat.Simdi;
        kayit.SorguSayisi++;
        kayit.Guncelleme = Saat.Simdi;

        // Dates, product name and source change only on success, so a failed re-query keeps the
        // earlier dates and source.
        if (sonuc.Durum == "bulundu")
        {
            kayit.GarantiBaslangic = sonuc.Baslangic;
            kayit.GarantiBitis = sonuc.Bitis;
            kayit.UrunAdi = Kirp(sonuc.UrunAdi, 200);
            kayit.Kaynak = kaynak;
            // Makinenin kendi bildigi degeri uzerine yazmaz; bos ise doldurur.
            var agent = await db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId, ct);
            // The agent's own WarrantyEnd is filled only when it is empty and the result carries
            // an end date.
            if (agent is not null && agent.WarrantyEnd is null && sonuc.Bitis.HasValue) agent.WarrantyEnd = sonuc.Bitis;
        }
        await db.SaveChangesAsync(ct);
    }

    private static string Kirp(string? s, int n)
    {
        s ??= "";
        // Values are cut to fit; a 250-character product name is stored as its first 200
        // characters.
        return s.Length > n ? s[..n] : s;
    }

    // ─── Ayarlar (DB) ───

    private async Task<bool> AcikMiAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == AnahtarAcik, ct);
        // A missing row counts as enabled.
        return ayar is null || !ayar.Value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<int> SayiAsync(string anahtar, int varsayilan, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ayar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == anahtar, ct);
            // Any exception while reading the setting is swallowed and the default is returned.
            if (ayar is not null && int.TryParse(ayar.Value, out var v) && v > 0) return v;
        }
        catch { }
        return varsayilan;
    }
}
