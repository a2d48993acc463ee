/*
 * Records which installed programs appeared or disappeared on a machine by comparing an incoming
 * inventory with the one already stored for the same agent. It can also e-mail the machine's
 * facility when a newly installed program matches the configured watch list. KarsilastirAsync
 * reads the on/off setting, loads and deserializes the stored snapshot, and diffs program names.
 * It writes one change row per difference in a single save, then hands only the installed names to
 * IzlemeUyarisiAsync. Failures in either step are logged and swallowed, so callers never see an
 * exception from the comparison.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Text.Json;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Envanter geldiğinde bir önceki sistem fotoğrafıyla karşılaştırır:
/// kurulan / kaldırılan yazılımları kaydeder. İzleme listesindeki bir yazılım
/// kurulursa tesis alıcılarına e-posta uyarısı gönderir (liste boşsa uyarı yok).
/// </summary>
public sealed class YazilimDegisiklikServisi
{
    /// <summary>"false" → izleme tamamen kapalı (varsayılan: açık).</summary>
    public const string AnahtarAcik = "YazilimDegisiklikAcik";
    /// <summary>İzlenecek yazılımlar — virgül/noktalı virgülle ayrılmış anahtar kelimeler.</summary>
    public const string AnahtarIzlemeListesi = "YazilimIzlemeListesi";

    private readonly ILogger<YazilimDegisiklikServisi> _logger;
    private readonly EmailService _mail;
    private readonly TesisBildirimServisi _tesisBildirim;

    public YazilimDegisiklikServisi(
        ILogger<YazilimDegisiklikServisi> logger,
        EmailService mail,
        TesisBildirimServisi tesisBildirim)
    {
        _logger = logger;
        _mail = mail;
        _tesisBildirim = tesisBildirim;
    }

    /// <summary>
    /// Yeni envanteri eski kayıtla karşılaştırır; fark varsa YazilimDegisiklikEntity
    /// satırları yazar.
    /// </summary>
    public async Task KarsilastirAsync(
        MerkezKontrolDbContext db, HardwareInventory yeni, CancellationToken ct = default)
    {
        // The whole comparison is wrapped so that a database, JSON or cancellation failure only
        // produces a warning log and never reaches the caller.
        try
        {
            // Varsayılan açık; yalnız "false" değeriyle kapatılır.
            var acikMi = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == AnahtarAcik, ct);
            // Only a stored value equal to "false", ignoring case, disables tracking. For example,
            // "False" turns it off, but "0", "no" or a missing key leave it on.
            if (acikMi != null && acikMi.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Bir önceki fotoğraf — veritabanındaki son kayıt (envanter henüz EKLENMEDEN önce çağrılmalı)
            var onceki = await db.HardwareInventories.AsNoTracking()
                .FirstOrDefaultAsync(h => h.AgentId == yeni.AgentId, ct);

            // The stored row is the only baseline. With no earlier inventory for this agent there
            // is nothing to diff and nothing is written.
            if (onceki == null) return; // ilk kez gelen makine — fark yok
            HardwareInventory? eski;
            try
            {
                // The baseline is kept as JSON text and read with case-insensitive property names.
                // Unreadable JSON ends the comparison silently.
                eski = JsonSerializer.Deserialize<HardwareInventory>(onceki.InventoryJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return;
            }
            // If either side has no software list, the method stops. An empty list is therefore
            // never read as every program being removed or installed.
            if (eski?.InstalledSoftware == null || eski.InstalledSoftware.Count == 0) return;
            if (yeni.InstalledSoftware == null || yeni.InstalledSoftware.Count == 0) return;

            // Names are compared case-insensitively, and blank names are dropped. Duplicate names
            // collapse into one entry, so versions of the same name are not distinguished.
            var eskiAdlar = eski.InstalledSoftware.Select(s => s.Name).Where(a => !string.IsNullOrWhiteSpace(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var yeniAdlar = yeni.InstalledSoftware.Select(s => s.Name).Where(a => !string.IsNullOrWhiteSpace(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Set differences give the result: names only in the new list count as installed, and
            // names only in the old list count as removed.
            var kurulanlar = yeniAdlar.Except(eskiAdlar, StringComparer.OrdinalIgnoreCase).ToList();
            var kaldirilanlar = eskiAdlar.Except(yeniAdlar, StringComparer.OrdinalIgnoreCase).ToList();
            if (kurulanlar.Count == 0 && kaldirilanlar.Count == 0) return;

            // Büyük fark = agent güncellemesi/MSI yığını gibi toplu kurulum — log şişirme; sayıyla özetle geç.
            if (kurulanlar.Count + kaldirilanlar.Count > 60)
            {
                // For example, 45 installed plus 20 removed gives 65, which is more than 60. In
                // that case only this summary is logged: no rows are saved and no e-mail is sent.
                _logger.LogInformation("[YAZILIMFARK] {Agent}: {Sayi} degisiklik atlandi (toplu kurulum)",
                    yeni.AgentId, kurulanlar.Count + kaldirilanlar.Count);
                return;
            }

            // Makine + tesis bilgisi (watcher e-postası için)
            var makine = await db.Agents.AsNoTracking()
                .Where(a => a.AgentId == yeni.AgentId)
                .Select(a => new { a.MachineName, a.FacilityId })
                .FirstOrDefaultAsync(ct);

            // Sürüm bilgisi için yeni envanterdeki Name→Version haritası
            var surumler = yeni.InstalledSoftware
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Version ?? "", StringComparer.OrdinalIgnoreCase);

            // Kuruldu satırları
            foreach (var ad in kurulanlar)
            {
                // If the agent row is missing, the machine name is empty and FacilityId is null.
                // Names are cut to 250 characters and versions to 40.
                db.YazilimDegisiklikleri.Add(new YazilimDegisiklikEntity
                {
                    AgentId = yeni.AgentId,
                    MachineName = makine?.MachineName ?? "",
                    FacilityId = makine?.FacilityId,
                    YazilimAdi = ad.Length > 250 ? ad[..250] : ad,
                    Surum = surumler.GetValueOrDefault(ad, "") is { Length: > 40 } ? surumler[ad][..40] : surumler.GetValueOrDefault(ad, ""),
                    Islem = "kuruldu",
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }
            // Kaldırıldı satırları
            foreach (var ad in kaldirilanlar)
            {
                db.YazilimDegisiklikleri.Add(new YazilimDegisiklikEntity
                {
                    AgentId = yeni.AgentId,
                    MachineName = makine?.MachineName ?? "",
                    FacilityId = makine?.FacilityId,
                    YazilimAdi = ad.Length > 250 ? ad[..250] : ad,
                    Surum = surumler.GetValueOrDefault(ad, "") is { Length: > 40 } ? surumler[ad][..40] : surumler.GetValueOrDefault(ad, ""),
                    Islem = "kaldirildi",
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }
            // All change rows are saved in one call before any e-mail is attempted. The records
            // therefore remain even if notification fails.
            await db.SaveChangesAsync(ct);

            // İzleme listesi — kurulanlara e-posta (sadece kuruldular)
            await IzlemeUyarisiAsync(db, yeni.AgentId, makine?.MachineName ?? "", kurulanlar, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[YAZILIMFARK] Karşılaştırma başarısız: {Agent}", yeni.AgentId);
        }
    }

    // ────────────────── izleme uyarısı ──────────────────

    private async Task IzlemeUyarisiAsync(
        MerkezKontrolDbContext db, string agentId, string makineAdi,
        List<string> kurulanlar, CancellationToken ct)
    {
        // Only installations trigger a warning; removals never reach here.
        if (kurulanlar.Count == 0) return;

        var anahtar = await db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == AnahtarIzlemeListesi, ct);
        // A setting such as "chrome; vnc ,ab" yields "chrome" and "vnc". Entries are trimmed, and
        // "ab" is dropped for being shorter than three characters.
        var kelimeler = (anahtar?.Value ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => k.Length >= 3) // çok kısa kelimeler her şeye uyar — atla
            .ToList();
        if (kelimeler.Count == 0) return;

        // A name matches when it contains any keyword regardless of case. For example, "Google
        // Chrome" matches "chrome".
        var eslesenler = kurulanlar
            .Where(ad => kelimeler.Any(k => ad.Contains(k, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (eslesenler.Count == 0) return;

        try
        {
            // Recipients are resolved from the agent's facility. If there are no addresses,
            // nothing is sent and nothing is logged.
            var hedef = await _tesisBildirim.AlicilarAsync(agentId, ct);
            if (hedef.Adresler.Count == 0) return;

            // Machine and program names are HTML-encoded before being placed in the message body.
            // The subject is built with the facility name through TesisBildirimServisi.Konu.
            await _mail.SendAsync(
                hedef.Adresler,
                TesisBildirimServisi.Konu(hedef.TesisAdi, "İzlenen yazılım kuruldu: " + makineAdi),
                $"<p><b>{WebUtility.HtmlEncode(makineAdi)}</b> bilgisayarına izleme listesindeki yazılım(lar) kuruldu:</p>" +
                $"<ul>{string.Join("", eslesenler.Select(a => $"<li>{WebUtility.HtmlEncode(a)}</li>"))}</ul>" +
                "<p>Ayrıntı: Yazılım Envanteri → Son Değişiklikler.</p>",
                "yazilimfark");
            // Logged only after SendAsync returns, so this line marks a sent warning.
            _logger.LogWarning("[YAZILIMFARK] İzlenen yazılım kuruldu: {Makine} — {Liste}",
                makineAdi, string.Join(", ", eslesenler));
        }
        catch (Exception ex)
        {
            // A mail failure is logged separately, and the change rows saved earlier are
            // unaffected.
            _logger.LogWarning(ex, "[YAZILIMFARK] Uyarı gönderilemedi");
        }
    }
}
