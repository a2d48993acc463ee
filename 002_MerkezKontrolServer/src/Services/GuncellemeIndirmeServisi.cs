/*
 * Downloads an installer from a list of addresses one after another and keeps the result only if
 * its byte count and SHA-256 hash both match the published values. Progress and outcome live in
 * one immutable Durum object that is swapped under _kilit. Readers take it through Simdiki, and
 * each update replaces the whole object rather than editing fields. Baslat sets the downloading
 * state and starts IndirAsync in the background. IndirAsync tries each address through
 * TekAdresAsync, which streams into a ".part" file. Only a verified download is renamed to the
 * final name. Temizle prunes the folder against the current state.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Sunucu tarafı güncelleme indiricisi.
///
/// Kurulum programı sırayla verilen adreslerden indirilir; dosya boyutu ve yayımlanan SHA-256 parmak izi ile
/// denetlenir. Tutmayan dosya verilmez.
/// </summary>
public sealed class GuncellemeIndirmeServisi
{
    /// <summary>
    /// Stage values stored in Durum.Asama; Baslat and Temizle branch on them by plain string
    /// equality.
    /// </summary>
    public const string DurumYok = "yok";
    public const string DurumIndiriliyor = "indiriliyor";
    public const string DurumHazir = "hazir";
    public const string DurumHata = "hata";

    /// <summary>
    /// Age after which Temizle deletes even the ready installer.
    /// </summary>
    private static readonly TimeSpan Omur = TimeSpan.FromDays(7);

    /// <summary>
    /// Disk space that must still be free after the file lands; IndirAsync refuses to start when
    /// less would remain.
    /// </summary>
    private const long BosYerPayi = 1L << 30; // 1 GB

    private readonly IHttpClientFactory _http;
    private readonly ILogger<GuncellemeIndirmeServisi> _logger;
    private readonly string _klasor;

    /// <summary>
    /// Guards every replacement of _durum, because the background download and request threads
    /// touch it at the same time.
    /// </summary>
    private readonly object _kilit = new();
    private Durum _durum = new();

    public GuncellemeIndirmeServisi(
        IHttpClientFactory http,
        IWebHostEnvironment env,
        ILogger<GuncellemeIndirmeServisi> logger)
    {
        _http = http;
        _logger = logger;
        _klasor = Path.Combine(env.ContentRootPath, "App_Data", "Guncelleme");
        // The state is still empty at this point, so no file counts as ready or in progress and
        // the folder is emptied.
        Temizle(null);
    }

    /// <summary>Hangi dosyanın ne kadarının indiği.</summary>
    public Durum Simdiki { get { lock (_kilit) return _durum; } }

    /// <summary>
    /// Kurulum programını arka planda indirmeye başla. O anda zaten indirilen varsa aynı yanıt dönülür; böylece
    /// istemci her yoklamada yeniden başlatmaz (aksi halde eş zamanlı birden çok indirme açılırdı).
    /// </summary>
    public Durum Baslat(string surum, SurumDenetimServisi.IndirmeBilgisi bilgi)
    {
        lock (_kilit)
        {
            // Any running download is returned as-is, even when a different version is requested.
            if (_durum.Asama == DurumIndiriliyor) return _durum;
            // A finished download of the same version is reused only while its file still exists;
            // otherwise the code falls through and downloads again. An error state also falls
            // through and starts a new attempt.
            if (_durum.Asama == DurumHazir && _durum.Surum == surum && File.Exists(_durum.Yol))
                return _durum;
            _durum = new Durum
            {
                Asama = DurumIndiriliyor,
                Surum = surum,
                Dosya = bilgi.Dosya,
                Toplam = bilgi.Boyut
            };
        }

        // Not awaited. IndirAsync catches its own exceptions and reports them through Bitir.
        _ = Task.Run(() => IndirAsync(surum, bilgi));
        return Simdiki;
    }

    private async Task IndirAsync(string surum, SurumDenetimServisi.IndirmeBilgisi bilgi)
    {
        var hatalar = new List<string>();
        try
        {
            Directory.CreateDirectory(_klasor);
            // The state already names this file as downloading, so its target and ".part" survive;
            // older installers are removed.
            Temizle(keep: null);

            // Boş yer düşükse indirmeye hiç başlanmıyor.
            try
            {
                var bosYer = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_klasor))!).AvailableFreeSpace;
                // Example: 1536 MB free and a 600 MB file leave 936 MB, which is under the 1024 MB
                // reserve, so the download ends with an error.
                if (bosYer - bilgi.Boyut < BosYerPayi)
                {
                    Bitir(DurumHata, surum, bilgi, 0,
                        $"Sunucuda yeterli boş disk yok ({bosYer / 1048576} MB boş, " +
                        $"dosya {bilgi.Boyut / 1048576} MB).");
                    return;
                }
            }
            catch
            {
                // Yeri ölçülemiyorsa denemeyi kesmeyiz; indirme asıl hatayı kendi üretir
            }

            var hedef = Path.Combine(_klasor, bilgi.Dosya);
            // Data goes to a side file first, so a half-written or rejected download never sits
            // under the final name.
            var parca = hedef + ".part";

            foreach (var adres in bilgi.Adresler)
            {
                var (tamam, neden) = await TekAdresAsync(adres, parca, bilgi, surum);
                if (tamam)
                {
                    // File.Move without overwrite throws if the target exists, so a leftover copy
                    // is removed first.
                    try { if (File.Exists(hedef)) File.Delete(hedef); } catch { }
                    File.Move(parca, hedef);
                    lock (_kilit)
                    {
                        _durum = new Durum
                        {
                            Asama = DurumHazir,
                            Surum = surum,
                            Dosya = bilgi.Dosya,
                            Inen = bilgi.Boyut,
                            Toplam = bilgi.Boyut,
                            Kaynak = adres,
                            Yol = hedef
                        };
                    }
                    _logger.LogInformation("[GUNCELLEME] Kurulum programi indirildi ve dogrulandi: {Dosya} ({Adres})",
                        bilgi.Dosya, adres);
                    return;
                }

                try { if (File.Exists(parca)) File.Delete(parca); } catch { }
                // With several mirrors, each reason is prefixed by its host so the joined message
                // shows which one failed.
                hatalar.Add(bilgi.Adresler.Count > 1 ? new Uri(adres).Host + ": " + neden : neden);
            }

            Bitir(DurumHata, surum, bilgi, 0, string.Join(" | ", hatalar));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GUNCELLEME] Indirme beklenmedik sekilde durdu");
            Bitir(DurumHata, surum, bilgi, 0, $"İndirme tamamlanamadı: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}");
        }
    }

    /// <summary>
    /// Records a terminal state in one swap and logs the message when there is one.
    /// </summary>
    private void Bitir(string asama, string surum, SurumDenetimServisi.IndirmeBilgisi bilgi, long inen, string hata)
    {
        lock (_kilit)
        {
            _durum = new Durum { Asama = asama, Surum = surum, Dosya = bilgi.Dosya,
                Toplam = bilgi.Boyut, Inen = inen, Hata = hata };
        }
        if (hata.Length > 0) _logger.LogWarning("[GUNCELLEME] {Hata}", hata);
    }

    /// <summary>Bir adresi uçtan uca dener; boyut ve parmak izi de denetlenir.</summary>
    private async Task<(bool ok, string neden)> TekAdresAsync(
        string adres, string parca, SurumDenetimServisi.IndirmeBilgisi bilgi, string surum)
    {
        try
        {
            var istemci = _http.CreateClient("guncelleme-indir");
            // Returns once headers arrive, so the body is streamed instead of buffered in memory.
            using var yanit = await istemci.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead);
            if (!yanit.IsSuccessStatusCode)
                return (false, $"dosya alınamadı (HTTP {(int)yanit.StatusCode}).");

            await using var akis = await yanit.Content.ReadAsStreamAsync();
            using var ozet = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            long inen = 0;
            await using (var dosya = new FileStream(parca, FileMode.Create, FileAccess.Write,
                FileShare.None, 64 * 1024))
            {
                var tampon = new byte[64 * 1024];
                int okunan;
                while ((okunan = await akis.ReadAsync(tampon)) > 0)
                {
                    inen += okunan;
                    // Stops as soon as the stream passes the published size instead of reading an
                    // unbounded body to the end.
                    if (inen > bilgi.Boyut)
                        return (false, $"dosya beklenenden büyük; reddedildi.");
                    ozet.AppendData(tampon, 0, okunan);
                    await dosya.WriteAsync(tampon.AsMemory(0, okunan));
                    // A fresh snapshot is published after every 64 KB chunk so pollers see Inen
                    // grow.
                    lock (_kilit)
                    {
                        _durum = new Durum
                        {
                            Asama = DurumIndiriliyor,
                            Surum = surum,
                            Dosya = bilgi.Dosya,
                            Inen = inen,
                            Toplam = bilgi.Boyut
                        };
                    }
                }
            }

            // Catches a body that ended early; together with the check above, only an exact length
            // passes.
            if (inen != bilgi.Boyut)
                return (false, $"dosya eksik indi ({inen} / {bilgi.Boyut} bayt).");

            var hex = Convert.ToHexString(ozet.GetHashAndReset()).ToLowerInvariant();
            // Compared as lower-case hex with ordinal equality, so the published value must also
            // be lower-case to match.
            if (hex != bilgi.Sha256)
                return (false, "dosyanın parmak izi yayımlanan bilgiyle tutmuyor; dosya değiştirilmiş olabilir, verilmedi.");

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, "ulaşılamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Artmış dosyaları siler.
    /// <c>keep</c> ile indirilmekte olanın üzerine yazılmaz.
    /// </summary>
    public void Temizle(string? keep)
    {
        try
        {
            if (!Directory.Exists(_klasor)) return;
            // Read once, so every file in this pass is judged against the same state.
            var simdiki = Simdiki;
            foreach (var dosya in Directory.GetFiles(_klasor))
            {
                if (keep is not null && Path.GetFileName(dosya) == keep) continue;
                // StartsWith also matches the ".part" sibling of the file currently downloading.
                if (simdiki.Asama == DurumIndiriliyor
                    && dosya.StartsWith(Path.Combine(_klasor, simdiki.Dosya), StringComparison.OrdinalIgnoreCase))
                    continue;
                // A ready installer whose version is not newer than the running one has no use and
                // is dropped.
                var yayimlanmamisGuncelSurum = simdiki.Asama == DurumHazir
                    && string.Equals(dosya, simdiki.Yol, StringComparison.OrdinalIgnoreCase)
                    && SurumDenetimServisi.Karsilastir(simdiki.Surum, SurumDenetimServisi.Mevcut) <= 0;
                var bayat = File.GetLastWriteTimeUtc(dosya) is var yaz && DateTime.UtcNow - yaz > Omur;
                var sinif = simdiki.Asama == DurumHazir && string.Equals(dosya, simdiki.Yol,
                        StringComparison.OrdinalIgnoreCase);
                // Every file other than the ready installer is deleted. The ready one is deleted
                // only when it is older than seven days or not a newer version.
                if (!sinif || bayat || yayimlanmamisGuncelSurum)
                {
                    try { File.Delete(dosya); } catch { }
                    if (sinif)
                    {
                        // The ready file is gone, so the state is reset; otherwise Baslat would
                        // keep reporting a file that no longer exists.
                        lock (_kilit) { _durum = new Durum(); }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[GUNCELLEME] Temizlik yapilamadi");
        }
    }

    /// <summary>
    /// Properties are init-only, so a snapshot returned by Simdiki cannot change after a caller
    /// receives it.
    /// </summary>
    public sealed class Durum
    {
        public string Asama { get; init; } = DurumYok;
        public string Surum { get; init; } = "";
        public string Dosya { get; init; } = "";
        public long Inen { get; init; }
        public long Toplam { get; init; }
        public string Hata { get; init; } = "";
        /// <summary>Dosyanın indirildiği adres.</summary>
        public string Kaynak { get; init; } = "";
        /// <summary>
        /// The local disk path is left out of JSON output; only server code reads it.
        /// </summary>
        [JsonIgnore]
        public string Yol { get; init; } = "";
    }
}
