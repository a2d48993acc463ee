using System.Collections.Concurrent;
using System.Security.Cryptography;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

// ──────────── PANEL INDIRME DEPOSU ────────────
//
// Panelden indirme, butun dosyayi once panel sunucusunda gecici bir
// .part dosyasi olarak biriktirir. Dosya icin tek kullanimlik bir bilet
// uretilir; tarayici indirmeyi bu biletle baslatir. Bilet yalnizca bir
// kez tuketilebilir ve suresi doldugunda dosyasiyla birlikte silinir.
public sealed class PanelIndirmeDeposu
{
    // Panelden indirme icin ust sinir (8 GB).
    public const long EnBuyukBoyut     = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// The free-space check refuses a file whose size would leave less than this much room on the
    /// temp volume.
    /// </summary>
    private const  long BosYerPayi     = 2L * 1024 * 1024 * 1024; // 2 GB bos yer payi

    // Alinmayan biletler BiletOmru sonunda, eski .part dosyalari
    // DosyaOmru sonunda silinir.
    private static readonly TimeSpan BiletOmru = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan DosyaOmru = TimeSpan.FromHours(1);

    private readonly string _klasor;
    private readonly ILogger<PanelIndirmeDeposu> _logger;
    private readonly ConcurrentDictionary<string, (string Yol, string DosyaAdi, DateTimeOffset Gecerlilik)> _biletler = new();
    private DateTime _sonSupurme = DateTime.MinValue;

    public PanelIndirmeDeposu(ILogger<PanelIndirmeDeposu> logger)
    {
        _logger = logger;
        _klasor = Path.Combine(Path.GetTempPath(), "mk-panel-indirme");
        try { Directory.CreateDirectory(_klasor); } catch { }
        // Forced sweep at startup clears tickets and .part files left from an earlier run without
        // waiting for the five-minute throttle.
        Supur(zorla: true);
    }

    /// <summary>
    /// Gecici dosya acar. Boyut siniri ve bos yer kontrolu burada yapilir.
    /// </summary>
    public (FileStream? Akim, string Yol, string? Hata) Ac(long toplamBoyut)
    {
        // Throttled to once every five minutes, so most calls skip the cleanup.
        Supur();

        if (toplamBoyut > EnBuyukBoyut)
            return (null, "", $"Dosya çok büyük: panelden indirme {EnBuyukBoyut / 1024 / 1024 / 1024} GB ile sınırlıdır.");

        try
        {
            Directory.CreateDirectory(_klasor);
            // A failure to read free space falls through to the catch and the file is still
            // opened; the check is best effort.
            var bos = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_klasor))!).AvailableFreeSpace;
            // A size of zero or less skips the space check. Example: 10 GB free and a 9 GB file
            // leaves 1 GB, below the 2 GB margin, so it is refused.
            if (toplamBoyut > 0 && bos - toplamBoyut < BosYerPayi)
                return (null, "",
                    $"Panel sunucusunda yeterli boş disk yok ({bos / 1048576} MB boş, " +
                    $"dosya {toplamBoyut / 1048576} MB). Sunucunun geçici klasörünü kontrol edin.");
        }
        catch { }

        var yol = Path.Combine(_klasor, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            // CreateNew fails rather than overwriting if the random name already exists;
            // FileShare.Read lets the file be read while it is still being written.
            var akim = new FileStream(yol, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
                bufferSize: 65536);
            return (akim, yol, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[INDIRME] Gecici dosya acilamadi: {Yol}", yol);
            return (null, "", "Panel sunucusunda geçici dosya oluşturulamadı: " + HataCevirici.Turkce(ex));
        }
    }

    public string BiletUret(string yol, string dosyaAdi)
    {
        // 32 random bytes give a 64-character hex ticket.
        var bilet = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _biletler[bilet] = (yol, dosyaAdi, DateTimeOffset.UtcNow.Add(BiletOmru));
        return bilet;
    }

    /// <summary>Bileti tek seferlik tuketir; suresi dolmussa ya da dosyasi yoksa
    /// dosyayi siler ve null doner.</summary>
    public (string Yol, string DosyaAdi)? Tuket(string? bilet)
    {
        // TryRemove makes the ticket single-use even under concurrent requests: only one caller
        // gets the entry.
        if (string.IsNullOrEmpty(bilet) || !_biletler.TryRemove(bilet, out var b))
            return null;
        // An expired ticket's file is deleted here as well, since the ticket is already gone and
        // nothing else would point to it.
        if (b.Gecerlilik < DateTimeOffset.UtcNow || !File.Exists(b.Yol))
        {
            Sil(b.Yol);
            return null;
        }
        return (b.Yol, b.DosyaAdi);
    }

    public void Sil(string? yol)
    {
        if (string.IsNullOrEmpty(yol)) return;
        try { if (File.Exists(yol)) File.Delete(yol); } catch { }
    }

    private void Supur(bool zorla = false)
    {
        var simdi = DateTime.UtcNow;
        // _sonSupurme is written without locking, so concurrent callers may occasionally sweep
        // twice.
        if (!zorla && simdi - _sonSupurme < TimeSpan.FromMinutes(5)) return;
        _sonSupurme = simdi;

        // Only the caller whose TryRemove succeeds deletes the file, so a ticket being consumed at
        // the same moment is not swept twice.
        foreach (var (bilet, b) in _biletler)
            if (b.Gecerlilik < DateTimeOffset.UtcNow && _biletler.TryRemove(bilet, out _))
                Sil(b.Yol);

        try
        {
            foreach (var dosya in new DirectoryInfo(_klasor).EnumerateFiles("*.part"))
            {
                // Age is taken from the last write, so a file still being filled is not removed;
                // any .part older than an hour goes, ticket or not.
                if (simdi - dosya.LastWriteTimeUtc < DosyaOmru) continue;
                try { dosya.Delete(); } catch { }
            }
        }
        catch { }
    }
}
