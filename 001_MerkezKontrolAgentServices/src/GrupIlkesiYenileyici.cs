/*
 * Runs gpupdate for the computer on a schedule that the server controls. RunAsync wakes every five
 * minutes. It fetches the settings through AyariCekAsync at most every 30 minutes, and calls
 * CalistirAsync once _saat hours have passed since the last run while the feature is on. The
 * settings live in _acik, _zorla and _saat, which keep their previous values when a fetch fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Grup ilkesi otomatik yenileme istege bagli: ayari sunucudan ceker; acik ise
/// gpupdate /target:computer (+/force) komutunu belirli araliklarla calistirir.
/// Windows Server isletim sistemlerinde atlanir.
/// </summary>
public sealed class GrupIlkesiYenileyici
{
    private static readonly TimeSpan AyarAraligi = TimeSpan.FromMinutes(30);

    private readonly ILogger _logger;
    private readonly string _sunucu;
    private readonly string _ajanAnahtari;

    private bool _acik;
    private bool _zorla;
    /// <summary>
    /// MinValue makes the first pass fetch the settings at once and, if they enable it, run
    /// gpupdate at once.
    /// </summary>
    private DateTime _sonAyarCekme = DateTime.MinValue;
    private DateTime _sonCalistirma = DateTime.MinValue;
    /// <summary>
    /// The 12-hour interval applies until the first successful fetch.
    /// </summary>
    private int _saat = 12;

    public GrupIlkesiYenileyici(ILogger logger, string sunucuUrl, string ajanAnahtari)
    {
        _logger = logger;
        // Trimmed so that appending "/api/..." produces a single slash.
        _sunucu = sunucuUrl.TrimEnd('/');
        _ajanAnahtari = ajanAnahtari;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        if (SunucuIsletimSistemi())
        {
            _logger.LogInformation("[GPUPDATE] Windows Server: grup ilkesi yenileme uygulanmaz");
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTime.UtcNow - _sonAyarCekme > AyarAraligi)
                {
                    // The timestamp is set before the fetch, so a failed fetch also waits 30
                    // minutes before the next try.
                    _sonAyarCekme = DateTime.UtcNow;
                    await AyariCekAsync(ct);
                }

                // With _saat 12 and the last run 11 hours ago, nothing happens; the run comes on
                // the first pass at or after 12 hours.
                if (_acik && DateTime.UtcNow - _sonCalistirma >= TimeSpan.FromHours(_saat))
                {
                    _sonCalistirma = DateTime.UtcNow;
                    await CalistirAsync(ct);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[GPUPDATE] Tur başarısız");
            }

            try { await Task.Delay(TimeSpan.FromMinutes(5), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task AyariCekAsync(CancellationToken ct)
    {
        try
        {
            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromSeconds(30));
            var ayar = await http.GetFromJsonAsync<Ayar>(_sunucu + "/api/Bakim/gpupdate-ayari", ct);
            // An empty response keeps the previous settings.
            if (ayar == null) return;
            if (ayar.Acik != _acik)
                _logger.LogInformation("[GPUPDATE] Ayar: {Durum} ({Saat} saatte bir, zorla={Zorla})",
                    ayar.Acik ? "açık" : "kapalı", ayar.Saat, ayar.Zorla);
            _acik = ayar.Acik;
            // Keeps the interval between 1 hour and one week: 0 becomes 1 and 500 becomes 168.
            _saat = Math.Clamp(ayar.Saat, 1, 168);
            _zorla = ayar.Zorla;
        }
        catch (Exception ex) { _logger.LogDebug("[GPUPDATE] Ayar çekilemedi: {Hata}", ex.Message); }
    }

    private async Task CalistirAsync(CancellationToken ct)
    {
        // With force on, the arguments are "/force /target:computer /wait:600".
        var argv = (_zorla ? "/force " : "") + "/target:computer /wait:600";
        try
        {
            var psi = new ProcessStartInfo("gpupdate.exe", argv)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var surec = Process.Start(psi);
            if (surec == null) { _logger.LogWarning("[GPUPDATE] Süreç başlatılamadı"); return; }
            // Output is read to the end before waiting for exit, so a full output pipe can't stall
            // the process.
            var cikti = await surec.StandardOutput.ReadToEndAsync(ct);
            await surec.WaitForExitAsync(ct);
            var ozet = cikti.Replace("\r", " ").Replace("\n", " ").Trim();
            if (ozet.Length > 200) ozet = ozet[..200];
            _logger.LogInformation("[GPUPDATE] Çalıştı (kod={Kod}, zorla={Zorla}): {Ozet}",
                surec.ExitCode, _zorla, ozet);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GPUPDATE] Çalıştırılamadı");
        }
    }

    private static bool SunucuIsletimSistemi()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or value gives an empty string, which counts as not a server. Any
            // registry error also counts as not a server.
            var tur = key?.GetValue("InstallationType") as string ?? "";
            return tur.Contains("Server", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private sealed class Ayar
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Acik { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("forceRun")] public bool Zorla { get; set; }
        /// <summary>
        /// Stays 12 when the JSON has no intervalHours field.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("intervalHours")] public int Saat { get; set; } = 12;
    }
}
