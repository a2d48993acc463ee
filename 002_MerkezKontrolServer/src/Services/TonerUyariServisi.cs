/*
 * Runs as a hosted background loop that waits 10 minutes after start, then every hour scans each
 * printer's stored supply JSON for levels at or below a configured percentage and emails the low
 * ones. DusuklerAsync builds the low list and is also public for a dashboard. KontrolEtAsync
 * reuses it, records the run time in AppSettings, drops supplies already mailed within the
 * cooldown using an in-memory map, and sends one HTML mail per facility. Each database use opens
 * its own short-lived context from the factory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Yazıcılardaki düşük sarf seviyeleri için periyodik e-posta bildirimi yapan arka plan servisi.
/// </summary>
public sealed class TonerUyariServisi : BackgroundService
{
    /// <summary>AppSettings anahtarları — "false" ise uyarı gönderilmez.</summary>
    public const string AnahtarAcik = "TonerAlertEnabled";
    /// <summary>
    /// Setting key for the low-level percentage; EsikAsync accepts only integers from 1 to 100.
    /// </summary>
    public const string AnahtarEsik = "TonerAlertThreshold";
    /// <summary>
    /// Stores the UTC time of the last check in round-trip "O" format.
    /// </summary>
    public const string AnahtarSonCalisma = "TonerAlertLastRun";
    /// <summary>
    /// Used when the threshold row is missing, non-numeric or out of range.
    /// </summary>
    public const int VarsayilanEsik = 15;

    /// <summary>Aynı sarf için ardışık mail arasındaki asgari süre.</summary>
    private static readonly TimeSpan Soguma = TimeSpan.FromDays(3);

    /// <summary>
    /// Case-insensitive matching lets lower-case JSON keys such as "percentage" bind to the
    /// SarfKaydi properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly ILogger<TonerUyariServisi> _logger;

    /// <summary>Yazıcı+sarf anahtarına göre son uyarı zamanı (uygulama ömrü içi).</summary>
    private readonly ConcurrentDictionary<string, DateTime> _sonBildirim = new();

    public TonerUyariServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        EmailService mail,
        ILogger<TonerUyariServisi> logger)
    {
        _dbFactory = dbFactory;
        _mail = mail;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The start delay and each hourly delay exit quietly on shutdown instead of throwing.
        try { await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure in one check is logged and the loop still waits for the next hour.
            try { await KontrolEtAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogError(ex, "[TONER] Kontrol başarısız"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tüm yazıcılardaki düşük sarfları listeler (uyarı panosu için).</summary>
    /// <param name="tesisler">Tesis kapsamı. Null = filtre yok.</param>
    public async Task<List<DusukSarf>> DusuklerAsync(
        int? esik = null, List<int>? tesisler = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // An explicit threshold from the caller overrides the stored setting.
        int e = esik ?? await EsikAsync(db, ct);

        var yazicilar = db.Printers.AsNoTracking().AsQueryable();
        // A null list means every printer; an empty list matches none, and printers without a
        // facility are excluded whenever a list is given.
        if (tesisler != null)
            yazicilar = yazicilar.Where(y => y.FacilityId != null && tesisler.Contains(y.FacilityId.Value));
        var satirlar = await yazicilar
            .Select(y => new { y.Id, y.Name, y.IpAddress, y.Model, y.Location, y.TonerInfoJson, y.FacilityId, y.LastSeen })
            .ToListAsync(ct);

        // Facility names are looked up here; an unknown facility id yields an empty name.
        var tesisAdlari = await db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, ct);

        var sonuc = new List<DusukSarf>();
        foreach (var y in satirlar)
        {
            foreach (var s in Ayikla(y.TonerInfoJson))
            {
                // The comparison is inclusive: with threshold 15, a supply at 15 percent is listed
                // and one at 16 is not.
                if (s.Percentage <= e)
                    sonuc.Add(new DusukSarf(
                        y.Id, y.Name, y.IpAddress, y.Model, y.Location,
                        s.Name, s.Type, s.Percentage, y.FacilityId,
                        y.FacilityId != null ? tesisAdlari.GetValueOrDefault(y.FacilityId.Value, "") : "",
                        y.LastSeen));
            }
        }
        // Lowest percentage first, so the most urgent supplies lead the list.
        return sonuc.OrderBy(s => s.Yuzde).ToList();
    }

    // ------------------------------------------------------------------

    private async Task KontrolEtAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var acikKayit = await db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == AnahtarAcik, ct);
        // Only an explicit "false" (any case) disables alerts; a missing row counts as enabled,
        // and a disabled run does not update the last-run time.
        if (acikKayit != null && acikKayit.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
            return;

        // DusuklerAsync opens its own context, so this db is used only for settings and
        // facilities.
        var dusukler = await DusuklerAsync(ct: ct);
        await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);
        // The last-run time is saved even when nothing is low.
        await db.SaveChangesAsync(ct);
        if (dusukler.Count == 0) return;

        // Soğuma süresine takılmayanlar
        var bildirilecek = dusukler.Where(d =>
            !_sonBildirim.TryGetValue($"{d.YaziciId}:{d.SarfAdi}", out var son)
            || DateTime.UtcNow - son > Soguma).ToList();
        if (bildirilecek.Count == 0) return;

        var ayarlar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(
            s => s.Key == "ItNotificationEmails", ct);
        var merkezAdresler = TesisBildirimServisi.Ayikla(ayarlar?.Value);
        var tesisPostalari = await db.Facilities.AsNoTracking()
            .Where(f => f.Email != "")
            .ToDictionaryAsync(f => f.Id, f => f.Email, ct);

        // Supplies without a facility form one group that reaches only the central addresses.
        foreach (var grup in bildirilecek.GroupBy(d => d.TesisId))
        {
            var kisiler = new List<string>(merkezAdresler);
            if (grup.Key.HasValue && tesisPostalari.TryGetValue(grup.Key.Value, out var pTesis))
                kisiler.AddRange(TesisBildirimServisi.Ayikla(pTesis));
            // Merging central and facility addresses can repeat an address; duplicates are dropped
            // ignoring case.
            kisiler = kisiler.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (kisiler.Count == 0) continue;

            // Every item in the group shares the facility, so the first item's name stands for
            // all.
            var tesisAdi = grup.First().TesisAdi;
            var konu = TesisBildirimServisi.Konu(tesisAdi, $"Toner uyarısı — {grup.Count()} sarf azaldı");

            var gov = new System.Text.StringBuilder();
            gov.Append("<p>Aşağıdaki sarf malzemeleri eşiğin altına düştü:</p><ul>");
            foreach (var d in grup.OrderBy(d => d.Yuzde))
            {
                // Printer names, IPs and locations come from device data, so they are HTML-encoded
                // before insertion.
                gov.Append("<li>").Append(WebUtility.HtmlEncode(
                    $"{d.YaziciAdi} ({d.Ip}) — {d.SarfAdi}: %{d.Yuzde}"));
                if (!string.IsNullOrWhiteSpace(d.Konum))
                    gov.Append(WebUtility.HtmlEncode(" — " + d.Konum));
                gov.Append("</li>");
                // The cooldown stamp is set while the body is built, before SendAsync runs, so it
                // starts whether or not the send succeeds.
                _sonBildirim[$"{d.YaziciId}:{d.SarfAdi}"] = DateTime.UtcNow;
            }
            gov.Append("</ul><p>Yazıcılar sayfasında \"Toner azalanlar\" filtresiyle tüm liste görülebilir.</p>");

            var (ok, mesaj) = await _mail.SendAsync(kisiler, konu, gov.ToString(), "toner");
            if (ok)
                _logger.LogInformation("[TONER] {Adet} uyarı postalandı: {Tesis}",
                    grup.Count(), tesisAdi);
            else
                _logger.LogWarning("[TONER] Posta gönderilemedi: {Mesaj}", mesaj);
        }
    }

    private static async Task<int> EsikAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        var kayit = await db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == AnahtarEsik, ct);
        // A value of "0", "150" or "abc" falls back to 15.
        return kayit != null && int.TryParse(kayit.Value, out var e) && e is > 0 and <= 100
            ? e : VarsayilanEsik;
    }

    private static List<SarfKaydi> Ayikla(string? json)
    {
        // Empty or "[]" input skips deserialization entirely.
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return new List<SarfKaydi>();
        try
        {
            // Devices that cannot measure a supply report -1, so only entries with Percentage
            // of 0 or more and MaxLevel above 0 are kept; a supply reading exactly 0 percent is
            // kept and listed as low.
            var liste = JsonSerializer.Deserialize<List<SarfKaydi>>(json, JsonAyar) ?? new();
            // Sadece yüzdesi ölçülebilen (MaxLevel>0) sarflar: bilmeyen cihazın -1'i
            // "düşük" sayılmasın.
            return liste.Where(s => s.Percentage >= 0 && s.MaxLevel > 0).ToList();
        }
        catch { return new List<SarfKaydi>(); }
    }

    // ------------------------------------------------------------------

    /// <summary>Cihazın kendi raporladığı sarf kaydı (TonerInfoJson öğesi).</summary>
    private sealed class SarfKaydi
    {
        /// <summary>
        /// Property names mirror the JSON keys in TonerInfoJson, matched case-insensitively.
        /// </summary>
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public int MaxLevel { get; set; }
        public int CurrentLevel { get; set; }
        public int Percentage { get; set; }
    }

    /// <summary>
    /// Row shape returned to the dashboard and grouped for mails; SonGorulme carries the printer's
    /// LastSeen.
    /// </summary>
    public sealed record DusukSarf(
        int YaziciId, string YaziciAdi, string Ip, string Model, string Konum,
        string SarfAdi, string SarfTuru, int Yuzde,
        int? TesisId, string TesisAdi, DateTimeOffset SonGorulme);

    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        // This query is tracked so the changed Value is persisted by the caller's
        // SaveChangesAsync; the method itself does not save.
        var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
        if (kayit != null) { kayit.Value = deger; kayit.UpdatedAt = DateTimeOffset.UtcNow; }
        else db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger, UpdatedAt = DateTimeOffset.UtcNow });
    }
}
