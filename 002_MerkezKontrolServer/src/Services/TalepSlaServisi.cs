/*
 * Runs as a hosted background loop that scans open tickets against per-priority target hours and
 * warns on-duty staff and facility recipients by SMS and e-mail. Every 15 minutes KontrolEtAsync
 * reads the TalepSla/TicketSla settings, finds open tickets whose age since CreatedAt exceeds
 * their target, and filters out those warned within the reminder window. The ticket's
 * SlaUyariZamani is the shared state that suppresses repeats, and it is saved back on the same
 * context. The first run ever only stamps the existing overdue tickets without sending. Later runs
 * hand each remaining ticket to BildirAsync, capped at 20 per round.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Talebi hedef süresi içinde tamamlanmayanları tespit eder ve ilgililere
/// bildirir. Süre, talebin açılışından (CreatedAt) itibaren ölçülür.
/// </summary>
public sealed class TalepSlaServisi(
    IDbContextFactory<MerkezKontrolDbContext> dbFactory,
    EmailService mail,
    SmsServisi sms,
    NobetServisi nobet,
    TesisBildirimServisi tesisBildirim,
    ILogger<TalepSlaServisi> logger) : BackgroundService
{
    /// <summary>
    /// Setting keys in AppSettings; the first-run key holds "1" once the backlog has been stamped.
    /// </summary>
    public const string AnahtarAcik = "TalepSlaUyariAcik";
    public const string AnahtarHatirlatmaSaati = "TalepSlaHatirlatmaSaati";
    public const string AnahtarIlkKosu = "TalepSlaIlkKosuTamam";

    static readonly TimeSpan Aralik = TimeSpan.FromMinutes(15);

    // Tek turda en çok bu kadar bildirim gönderilir.
    const int TurBasinaEnFazla = 20;

    /// <summary>
    /// Starts after a 3 minute delay, then repeats every Aralik; a failed scan is logged and the
    /// loop continues, and cancellation during either delay ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(3), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await KontrolEtAsync(stoppingToken); }
            catch (Exception ex) { logger.LogWarning(ex, "[SLA] Kontrol başarısız"); }
            try { await Task.Delay(Aralik, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir kez tarar. (asan, bildirilen) döndürür. Test edilebilir.</summary>
    public async Task<Sonuc> KontrolEtAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // Tracking is off here because the settings are only read; the first-run marker is loaded
        // again, tracked, when it has to be written.
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("TalepSla") || s.Key.StartsWith("TicketSla"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Only the literal "false", in any case, turns warnings off; a missing or other value
        // leaves them on and the scan returns (0, 0).
        if (ayarlar.TryGetValue(AnahtarAcik, out var acik) && acik.Equals("false", StringComparison.OrdinalIgnoreCase))
            return new(0, 0);

        // Unparsable or missing means 24 hours; parsed values are clamped, so "500" becomes 240
        // and "0" becomes 1.
        var hatirlatma = ayarlar.TryGetValue(AnahtarHatirlatmaSaati, out var h) && int.TryParse(h, out var hs)
            ? Math.Clamp(hs, 1, 240) : 24;

        // Only positive integers override a default, so "0" or "-3" fall back to it.
        int Hedef(string ad, int varsayilan)
            => ayarlar.TryGetValue(ad, out var v) && int.TryParse(v, out var s) && s > 0 ? s : varsayilan;

        // Priority lookup ignores case; a priority not listed here is treated as 24 hours.
        var hedefler = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Acil"] = Hedef("TicketSlaAcil", 4),
            ["Yüksek"] = Hedef("TicketSlaYuksek", 8),
            ["Normal"] = Hedef("TicketSlaNormal", 24),
            ["Düşük"] = Hedef("TicketSlaDusuk", 72),
        };

        var simdi = DateTimeOffset.UtcNow;
        // Loaded with tracking so that setting SlaUyariZamani below is persisted by
        // SaveChangesAsync.
        var acikTalepler = await db.Talepler
            .Where(t => t.Status != "Çözüldü" && t.Status != "Kapandı")
            .ToListAsync(ct);

        // Açık talepte süre CreatedAt üzerinden akar.
        bool Asan(TalepEntity t) => (simdi - t.CreatedAt).TotalHours
            > hedefler.GetValueOrDefault(t.Priority, 24);

        var asanlar = acikTalepler.Where(Asan).ToList();

        // Aynı aşmanın yinelenmesi hatırlatma süresiyle bastırılıyor.
        var bildirilecek = asanlar.Where(t =>
            !t.SlaUyariZamani.HasValue || (simdi - t.SlaUyariZamani.Value).TotalHours >= hatirlatma).ToList();

        // Kurulumun ilk kosusu var olan her asimi "bildirildi" sayip atlar.
        ayarlar.TryGetValue(AnahtarIlkKosu, out var ilkKosu);
        // Any value other than "1", or no row, counts as the first run: overdue tickets are
        // stamped as warned without sending, and the result reports zero notified.
        if (ilkKosu is null || !ilkKosu.Equals("1", StringComparison.Ordinal))
        {
            foreach (var t in bildirilecek) t.SlaUyariZamani = simdi;
            var ik = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == AnahtarIlkKosu, ct);
            if (ik is null) db.AppSettings.Add(new AppSettingEntity { Key = AnahtarIlkKosu, Value = "1" });
            else ik.Value = "1";
            await db.SaveChangesAsync(ct);
            logger.LogWarning("[SLA] Ilk kosu: {Sayi} birikmis asim posta gonderilmeden isaretlendi; bundan sonra yalnizca yeni asimlar bildirilir", bildirilecek.Count);
            return new(asanlar.Count, 0);
        }

        // Tickets left out by the cap keep their old SlaUyariZamani, so they stay eligible on the
        // next round 15 minutes later.
        if (bildirilecek.Count > TurBasinaEnFazla)
        {
            logger.LogWarning("[SLA] {Toplam} asim var, bu turda {Tavan} tanesi bildiriliyor",
                bildirilecek.Count, TurBasinaEnFazla);
            // Acil first, then Yüksek, then all others; within a group the oldest ticket goes
            // first.
            bildirilecek = [.. bildirilecek
                .OrderBy(t => t.Priority == "Acil" ? 0 : t.Priority == "Yüksek" ? 1 : 2)
                .ThenBy(t => t.CreatedAt)
                .Take(TurBasinaEnFazla)];
        }

        foreach (var talep in bildirilecek)
        {
            try
            {
                // A ticket is stamped only when BildirAsync does not throw, so a failed send is
                // retried next round; an early return inside it, such as no mail host or no
                // recipients, still counts as notified.
                await BildirAsync(db, talep, hedefler.GetValueOrDefault(talep.Priority, 24), (simdi - talep.CreatedAt).TotalHours, ct);
                talep.SlaUyariZamani = simdi;
            }
            catch (Exception ex) { logger.LogWarning(ex, "[SLA] {No} için bildirim gönderilemedi", talep.No); }
        }
        if (bildirilecek.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            logger.LogWarning("[SLA] {Sayi} talep hedef süresini aştı, bildirildi", bildirilecek.Count);
        }
        // Bildirilen is the number of tickets attempted in this round, including any whose send
        // failed.
        return new(asanlar.Count, bildirilecek.Count);
    }

    async Task BildirAsync(MerkezKontrolDbContext db, TalepEntity talep, int hedefSaat, double gecenSaat, CancellationToken ct)
    {
        var nobetciler = await nobet.SuAnNobettekilerAsync(talep.FacilityId, ct);

        // SMS goes only for Acil and Yüksek, and only when an on-duty person has a phone; it is
        // sent before the mail host check, so it still goes out when mail is not configured.
        if (talep.Priority is "Acil" or "Yüksek")
        {
            var tel = NobetServisi.Telefonlar(nobetciler);
            if (tel.Count > 0)
                await sms.GonderAsync(tel,
                    $"Merkez Kontrol: {talep.No} hedef süreyi aştı " +
                    $"({hedefSaat} saat hedef, {(int)gecenSaat} saattir açık) — {talep.Title}", "sla", ct);
        }

        var mailAyari = await mail.GetMailSettingsAsync();
        if (string.IsNullOrEmpty(mailAyari.Host)) return;

        // A blank AgentId is passed as null to AlicilarAsync.
        var hedef = await tesisBildirim.AlicilarAsync(
            string.IsNullOrWhiteSpace(talep.AgentId) ? null : talep.AgentId, ct);
        // On-duty and facility addresses are merged with duplicates removed regardless of case.
        var adresler = NobetServisi.Adresler(nobetciler).Concat(hedef.Adresler)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Üstlenen kişi de listede değilse adresine de düşer.
        if (!string.IsNullOrWhiteSpace(talep.AssignedTo))
        {
            var mailAdresi = await db.AppUsers.AsNoTracking()
                .Where(u => u.Username == talep.AssignedTo && u.Email != "")
                .Select(u => u.Email).FirstOrDefaultAsync(ct);
            // The assignee's address is looked up by username and added unless the list already
            // contains that exact string.
            if (!string.IsNullOrWhiteSpace(mailAdresi) && !adresler.Contains(mailAdresi)) adresler.Add(mailAdresi);
        }
        if (adresler.Count == 0) return;

        var tesis = string.IsNullOrEmpty(hedef.TesisAdi) ? "" : hedef.TesisAdi;
        // User-supplied fields are HTML-encoded; the elapsed hours are truncated, so 5.9 hours
        // shows as 5.
        var govde = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:600px;'>
  <h3 style='color:#b91c1c;'>Hedef süre aşıldı: {System.Net.WebUtility.HtmlEncode(talep.No)}</h3>
  <table cellpadding='6' style='border-collapse:collapse; font-size:14px;'>
    <tr><td>Başlık</td><td><b>{System.Net.WebUtility.HtmlEncode(talep.Title)}</b></td></tr>
    <tr><td>Öncelik</td><td><b>{System.Net.WebUtility.HtmlEncode(talep.Priority)}</b> (hedef {hedefSaat} saat)</td></tr>
    <tr><td>Açılalı</td><td><b>{(int)gecenSaat} saat</b></td></tr>
    <tr><td>Durum</td><td>{System.Net.WebUtility.HtmlEncode(talep.Status)}</td></tr>
    <tr><td>Tesis / Bilgisayar</td><td>{System.Net.WebUtility.HtmlEncode(tesis)} {System.Net.WebUtility.HtmlEncode(talep.MachineName)}</td></tr>
    <tr><td>Üstlenen</td><td>{(string.IsNullOrWhiteSpace(talep.AssignedTo) ? "— (kimse üstlenmemiş)" : System.Net.WebUtility.HtmlEncode(talep.AssignedTo))}</td></tr>
    <tr><td>Talep eden</td><td>{System.Net.WebUtility.HtmlEncode(talep.Requester)} {System.Net.WebUtility.HtmlEncode(talep.RequesterPhone)}</td></tr>
  </table>
  <p style='font-size:13px; color:#374151;'>Talep hâlâ açık. Kapatıldığında bu uyarı durur.</p>
</div>";

        await mail.SendAsync(adresler,
            TesisBildirimServisi.Konu(tesis, $"Hedef süre aşıldı: {talep.No} — {talep.Title}"),
            govde, "SLA", true);
    }

    /// <summary>
    /// Asan counts all overdue open tickets; Bildirilen counts those handled in this round.
    /// </summary>
    public sealed record Sonuc(int Asan, int Bildirilen);
}
