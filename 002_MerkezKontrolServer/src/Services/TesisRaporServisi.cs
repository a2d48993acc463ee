/*
 * Runs in the background and, once a week at a configured weekday and hour in Turkey time, emails
 * each active facility a summary of its computers and sends IT recipients a combined table. Every
 * 20 minutes DenetleAsync reads the on/off, weekday and hour settings from AppSettings, checks the
 * current time against them, and stores a last-send timestamp so the scheduled report goes out at
 * most once per date. GonderAsync combines facilities, agents and open tickets from the database
 * with live sessions from AgentSessionManager into one Satir per facility, then renders the rows
 * with TesisGovdesi and MerkezGovdesi.
 */
using System.Globalization;
using System.Net;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

public sealed class TesisRaporServisi : BackgroundService
{
    /// <summary>
    /// The scope factory lets each pass create its own scoped DbContext, which this long-lived
    /// service cannot hold directly.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly EmailService _emailService;
    private readonly AgentSessionManager _sessions;
    private readonly ILogger<TesisRaporServisi> _logger;

    public TesisRaporServisi(IServiceScopeFactory scopeFactory, EmailService emailService,
        AgentSessionManager sessions, ILogger<TesisRaporServisi> logger)
    {
        _scopeFactory = scopeFactory;
        _emailService = emailService;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>Türkiye saati (UTC+3, DST yok).</summary>
    private static DateTime Simdi => DateTime.UtcNow.AddHours(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup wait ends the service before any pass runs.
        try { await Task.Delay(TimeSpan.FromMinutes(3), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // An exception from a pass is logged and swallowed, so one failed pass does not stop
            // later ones.
            try { await DenetleAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[TESIS RAPOR] Hata"); }
            try { await Task.Delay(TimeSpan.FromMinutes(20), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task DenetleAsync(CancellationToken ct)
    {
        // A fresh scope per pass means the DbContext and its tracked settings are disposed at the
        // end of each pass.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var acik = await db.AppSettings.FindAsync(new object[] { "TesisRaporuAcik" }, ct);
        // Only the exact string "true" enables the report; a missing row or any other value turns
        // it off.
        if (acik?.Value != "true") return;

        var ms = await _emailService.GetMailSettingsAsync();
        // With no mail host, the pass returns before recording a send, so the report goes out once
        // a host is configured.
        if (string.IsNullOrEmpty(ms.Host)) return;

        var gunAyar = await db.AppSettings.FindAsync(new object[] { "TesisRaporuGun" }, ct);
        var saatAyar = await db.AppSettings.FindAsync(new object[] { "TesisRaporuSaat" }, ct);

        // Weekday uses 1 = Monday through 7 = Sunday, and the default is Monday at 08:00;
        // out-of-range values are clamped, so a stored "9" means Sunday and an hour of "-3" means
        // 0.
        var gun = int.TryParse(gunAyar?.Value, out var g) ? Math.Clamp(g, 1, 7) : 1;
        var saat = int.TryParse(saatAyar?.Value, out var s) ? Math.Clamp(s, 0, 23) : 8;

        var simdi = Simdi;
        // DayOfWeek numbers Sunday as 0, so it is remapped to 7 to match the setting; Wednesday
        // stays 3.
        var bugunOrt = simdi.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)simdi.DayOfWeek;
        // Sending starts from the configured hour onward, so with hour 8 the first 20-minute pass
        // at or after 08:00 sends.
        if (bugunOrt != gun || simdi.Hour < saat) return;

        // Günde bir kez — son gönderim tarihi bugünse dokunma
        var sonAyar = await db.AppSettings.FindAsync(new object[] { "TesisRaporuSonGonderim" }, ct);
        // The stored value is written in "o" format below and parsed back round-trip; a missing or
        // unparsable value counts as never sent.
        if (DateTime.TryParse(sonAyar?.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var son)
            && son.Date == simdi.Date) return;

        // The report is sent before the timestamp is saved, so an exception here leaves the date
        // unrecorded and a later pass tries again.
        await GonderAsync(db, ct);

        // The last-send row is created on the first send and updated afterwards.
        if (sonAyar == null)
            db.AppSettings.Add(new AppSettingEntity { Key = "TesisRaporuSonGonderim",
                Value = simdi.ToString("o"), UpdatedAt = DateTimeOffset.UtcNow });
        else { sonAyar.Value = simdi.ToString("o"); sonAyar.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Public and unscheduled: it checks neither the weekday nor the once-per-day rule and uses the
    /// caller's DbContext. With no active facilities it returns without sending anything, including
    /// the IT summary.
    /// </summary>
    public async Task GonderAsync(MerkezKontrolDbContext db, CancellationToken ct = default)
    {
        var tesisler = await db.Facilities.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct);
        if (tesisler.Count == 0) return;

        // Only active agents assigned to a facility count, and only the columns the report needs
        // are loaded.
        var bilgisayarlar = await db.Agents.AsNoTracking()
            .Where(a => a.FacilityId != null && a.IsActive)
            .Select(a => new
            {
                a.AgentId, a.MachineName, a.FacilityId, a.AgentVersion,
                a.LastSeen, a.DiskFreeBytes, a.DiskTotalBytes, a.WarrantyEnd
            }).ToListAsync(ct);

        // Versions are ordered by a numeric key, so "4.10.0" outranks "4.9.0" where plain string
        // order would not. The result is empty when no agent reports a version.
        var enYeni = bilgisayarlar.Select(a => a.AgentVersion)
            .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct()
            .OrderByDescending(SurumAnahtari).FirstOrDefault() ?? "";

        // Online status comes from in-memory sessions, not the database; any status other than
        // Offline counts, and agent IDs match case-insensitively.
        var canli = _sessions.GetAll()
            .Where(a => a.Status != Shared.Models.AgentStatus.Offline)
            .Select(a => a.AgentId).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every status other than the two closed ones counts as open. Facilities with no open
        // tickets are missing from the dictionary and read as 0 below.
        var acikTalepler = await db.Talepler.AsNoTracking()
            .Where(t => t.Status != "Kapandı" && t.Status != "Çözüldü" && t.FacilityId != null)
            .GroupBy(t => t.FacilityId!.Value)
            .Select(g => new { Id = g.Key, Sayi = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Sayi, ct);

        var orgSetting = await db.AppSettings.FindAsync(new object[] { "OrganizationName" }, ct);
        var org = orgSetting?.Value ?? "BT";
        var simdi = Simdi;
        var bugun = simdi.Date;

        var satirlar = new List<Satir>();
        foreach (var tesis in tesisler)
        {
            // Facility filtering runs in memory over the already loaded agent list.
            var hepsi = bilgisayarlar.Where(a => a.FacilityId == tesis.Id).ToList();
            // Long-offline means not live and last seen at least 15 days ago. Disk is critical
            // below 10% free, so 9 GB free of 100 GB counts, and a zero total is skipped to avoid
            // dividing by it. Agents are outdated when their version differs from the newest. The
            // lost list keeps up to 25 names, each like "PC01 (17 gün)".
            var satir = new Satir
            {
                Tesis = tesis.Name, Ilce = tesis.District,
                Toplam = hepsi.Count,
                Cevrimici = hepsi.Count(a => canli.Contains(a.AgentId)),
                UzunCevrimdisi = hepsi.Count(a => !canli.Contains(a.AgentId)
                    && (DateTimeOffset.UtcNow - a.LastSeen).TotalDays >= 15),
                EskiAjan = !string.IsNullOrEmpty(enYeni) ? hepsi.Count(a =>
                    !string.IsNullOrWhiteSpace(a.AgentVersion) && a.AgentVersion != enYeni) : 0,
                DiskKritik = hepsi.Count(a => a.DiskTotalBytes > 0 &&
                    a.DiskFreeBytes * 100.0 / a.DiskTotalBytes < 10),
                AcikTalep = acikTalepler.GetValueOrDefault(tesis.Id),
                GarantiBiten = hepsi.Count(a => a.WarrantyEnd.HasValue &&
                    a.WarrantyEnd.Value.Date < bugun),
                KayipMakineler = hepsi.Where(a => !canli.Contains(a.AgentId)
                    && (DateTimeOffset.UtcNow - a.LastSeen).TotalDays >= 15)
                    .OrderBy(a => a.MachineName).Take(25)
                    .Select(a => $"{a.MachineName} ({(int)(DateTimeOffset.UtcNow - a.LastSeen).TotalDays} gün)").ToList()
            };
            // The row is added before the recipient check, so facilities without an address still
            // appear in the IT summary.
            satirlar.Add(satir);

            var alicilar = TesisBildirimServisi.Ayikla(tesis.Email);
            // Facilities whose email field yields no recipients get no mail of their own.
            if (alicilar.Count == 0) continue;
            await _emailService.SendAsync(alicilar,
                $"[{tesis.Name}] Haftalık bilgisayar durumu — {simdi:dd.MM.yyyy}",
                TesisGovdesi(satir, org, simdi), "TesisRaporu");
        }

        // IT ekibine özet
        var itSetting = await db.AppSettings.FindAsync(new object[] { "ItNotificationEmails" }, ct);
        var itAlicilar = TesisBildirimServisi.Ayikla(itSetting?.Value);
        // The IT summary is sent only when the setting yields at least one recipient.
        if (itAlicilar.Count > 0)
            await _emailService.SendAsync(itAlicilar,
                $"[{org}] Tesis durum özeti — {simdi:dd.MM.yyyy}",
                MerkezGovdesi(satirlar, org, simdi), "TesisRaporu");

        // The count is the number of facilities processed, not the number of emails sent.
        _logger.LogInformation("[TESIS RAPOR] {Sayi} tesis raporu gonderildi", satirlar.Count);
    }

    /// <summary>
    /// Holds one facility's counts and is shared by both email bodies.
    /// </summary>
    private sealed class Satir
    {
        public string Tesis = "";
        public string Ilce = "";
        public int Toplam, Cevrimici, UzunCevrimdisi, EskiAjan, DiskKritik, AcikTalep, GarantiBiten;
        public List<string> KayipMakineler = new();
    }

    /// <summary>
    /// The offline count is derived as Toplam minus Cevrimici. Text fields are HTML-encoded, and
    /// the time labelled İstanbul comes from Simdi.
    /// </summary>
    private static string TesisGovdesi(Satir s, string org, DateTime simdi) => $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:640px;'>
  <h2 style='color:#1f2937;'>{WebUtility.HtmlEncode(s.Tesis)} — haftalık durum</h2>
  <p style='color:#6b7280;'>{simdi:dd.MM.yyyy HH:mm} (İstanbul)</p>
  <table cellpadding='6' style='border-collapse:collapse; font-size:14px;'>
    <tr><td>Toplam bilgisayar</td><td><b>{s.Toplam}</b></td></tr>
    <tr><td>Çevrimiçi</td><td><b>{s.Cevrimici}</b></td></tr>
    <tr><td>Çevrimdışı</td><td><b>{s.Toplam - s.Cevrimici}</b></td></tr>
    <tr><td>15+ gündür kayıp</td><td><b style='color:#dc2626;'>{s.UzunCevrimdisi}</b></td></tr>
    <tr><td>Ajan sürümü eski</td><td><b>{s.EskiAjan}</b></td></tr>
    <tr><td>Diski %10'un altında</td><td><b style='color:#dc2626;'>{s.DiskKritik}</b></td></tr>
    <tr><td>Garantisi bitmiş</td><td><b>{s.GarantiBiten}</b></td></tr>
    <tr><td>Açık talep</td><td><b>{s.AcikTalep}</b></td></tr>
  </table>
  {(s.KayipMakineler.Count == 0 ? "<p style='color:#16a34a;'>15 günden uzun süre kayıp bilgisayar yok.</p>"
    : "<p><b>15+ gündür bağlanmayanlar:</b><br/>" + string.Join("<br/>", s.KayipMakineler.Select(WebUtility.HtmlEncode)) + "</p>")}
  <hr style='border:none;border-top:1px solid #e5e7eb;'/>
  <p style='font-size:12px;color:#9ca3af;'>{WebUtility.HtmlEncode(org)} — Merkezi Kontrol</p>
</div>";

    /// <summary>
    /// Rows are sorted by district, then facility name; long-offline and disk-critical cells turn
    /// red when above zero. The warranty count appears only in the per-facility mail.
    /// </summary>
    private static string MerkezGovdesi(List<Satir> hepsi, string org, DateTime simdi)
    {
        var satirlar = string.Join("", hepsi.OrderBy(s => s.Ilce).ThenBy(s => s.Tesis).Select(s =>
            $@"<tr>
                <td>{WebUtility.HtmlEncode(s.Ilce)}</td><td>{WebUtility.HtmlEncode(s.Tesis)}</td>
                <td align='right'>{s.Toplam}</td>
                <td align='right'>{s.Cevrimici}</td>
                <td align='right' style='color:{(s.UzunCevrimdisi > 0 ? "#dc2626" : "#111")};'>{s.UzunCevrimdisi}</td>
                <td align='right'>{s.EskiAjan}</td>
                <td align='right' style='color:{(s.DiskKritik > 0 ? "#dc2626" : "#111")};'>{s.DiskKritik}</td>
                <td align='right'>{s.AcikTalep}</td></tr>"));

        return $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif;'>
  <h2 style='color:#1f2937;'>Tesis durum özeti</h2>
  <p style='color:#6b7280;'>{simdi:dd.MM.yyyy HH:mm} (İstanbul)</p>
  <table cellpadding='6' style='border-collapse:collapse; font-size:13px;' border='1'>
    <tr style='background:#f3f4f6;'>
      <th>İlçe</th><th>Tesis</th><th>Toplam</th><th>Çevrimiçi</th>
      <th>15+ gün kayıp</th><th>Eski ajan</th><th>Disk kritik</th><th>Açık talep</th>
    </tr>
    {satirlar}
  </table>
  <p style='font-size:12px;color:#9ca3af;'>{WebUtility.HtmlEncode(org)} — Merkezi Kontrol</p>
</div>";
    }

    /// <summary>"4.37.2" → 4003700020000 (sıralama için).</summary>
    private static long SurumAnahtari(string surum)
    {
        // Each of up to four parts fills a four-digit slot; missing or non-numeric parts count as
        // 0, parts are clamped to 0..9999, and anything past the fourth is ignored. So "1.2-beta"
        // gives 1000000000000, because "2-beta" does not parse.
        if (string.IsNullOrWhiteSpace(surum)) return 0;
        var p = surum.Split('.', StringSplitOptions.RemoveEmptyEntries);
        long deger = 0;
        for (var i = 0; i < 4; i++)
        {
            deger *= 10000;
            if (i < p.Length && int.TryParse(p[i], out var n)) deger += Math.Clamp(n, 0, 9999);
        }
        return deger;
    }
}
