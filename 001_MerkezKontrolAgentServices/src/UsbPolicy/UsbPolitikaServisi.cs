/*
 * Enforces a removable-storage policy fetched from the server by writing Deny_Read, Deny_Write and
 * Deny_Execute DWORDs under HKLM for each device class, and removes them again. RunAsync first
 * applies the policy cached on disk, then loops: it fetches the policy, caches it and passes it to
 * Uygula, then waits up to 60 seconds or until the refresh flag file appears. Uygula compares
 * versions against a JSON state file, rolls back earlier writes through GeriAl, then writes each
 * class from Kapsam and stamps each key with a signature value. The state file lists the keys
 * written, so rollback also works after a restart. Durdur cancels the loop and rolls back; on
 * Windows Server nothing is applied.
 */
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.UsbPolicy;

/// <summary>
/// USB disk yazma/okuma politikası — Windows yerel politikası olarak uygulanır.
///
///   HKLM\SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{GUID}
///     Deny_Read=dword, Deny_Write=dword, Deny_Execute=dword
///   sınıf GUID'i = aygıt sınıfı: {53f56307} disk, {53f56308} CD/DVD, {53f56311} disket,
///   {6AC27878}/{F33FDC04} MTP+PTP (telefon). Hepsi yerleşik Windows sınıfı.
///
/// Etkilerinin tüm kullanıcı oturumlarını kapsaması için HKLM kullanılır.
/// </summary>
public sealed class UsbPolitikaServisi
{
    /// <summary>
    /// Root key under HKLM; each device class gets its own subkey, named by its GUID.
    /// </summary>
    private const string PolitikaKoku = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices";
    /// <summary>
    /// Name of the string value stamped into every class key this service writes; BizimMi uses it
    /// to tell our keys from ones set by other policies.
    /// </summary>
    const string ImzaDegeri = "MerkezKontrolPolitikasi";

    /// <summary>Bu dosya varsa politika beklemeden yeniden çekilir.</summary>
    public static readonly string RefreshFlagPath = Path.Combine(ExeDir, "usbpolitika_refresh.flag");
    /// <summary>
    /// Also bounds the wait loop in RunAsync: 60 one-second iterations between rounds.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Falls back to AppContext.BaseDirectory when ProcessPath has no directory; the state, cache
    /// and flag files all live here.
    /// </summary>
    private static string ExeDir => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    /// <summary>
    /// Serialized Durum (keys written and version applied); it persists across restarts so GeriAl
    /// can undo a previous run's registry writes.
    /// </summary>
    private readonly string _durumDosyasi = Path.Combine(ExeDir, "usbpolitika_durum.json");
    /// <summary>
    /// Last policy received, so it can be applied at startup without reaching the server.
    /// </summary>
    private readonly string _onbellek = Path.Combine(ExeDir, "usbpolitika_policy.json");

    private readonly ILogger _logger;
    private readonly string _serverUrl;
    private readonly string _agentId;
    private readonly string _agentSecret;
    private readonly bool _sunucuIsletimSistemi;
    /// <summary>
    /// Cancelled by Durdur; RunAsync links it with the service token so either one stops the loop.
    /// </summary>
    private readonly CancellationTokenSource _durdurCts = new();
    private UsbPolitikaPayload? _politika;          // son alınan politika
    /// <summary>
    /// Sent to the server as the applied query parameter on every fetch.
    /// </summary>
    private string _uygulananSurum = "";
    private string _hata = "";                      // son hata — sunucuya bildirilir

    /// <summary>
    /// Values removed by GeriAl; the signature value is deleted separately.
    /// </summary>
    static readonly string[] Degerler = new[] { "Deny_Read", "Deny_Write", "Deny_Execute" };

    public UsbPolitikaServisi(ILogger logger, string serverUrl, string agentId, string? agentSecret = null)
    {
        _logger = logger;
        _serverUrl = serverUrl.TrimEnd('/');
        _agentId = agentId;
        _agentSecret = agentSecret;
        // Computed once; when true, RunAsync returns at once and Uygula writes nothing.
        _sunucuIsletimSistemi = SunucuMu();
        // May be null when the cache file is missing or unreadable.
        _politika = OnbellektenOku();
    }
    public async Task RunAsync(CancellationToken serviceToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serviceToken, _durdurCts.Token);
        var ct = linked.Token;
        if (_sunucuIsletimSistemi)
        {
            _logger.LogInformation("[USBPOL] Windows Server: USB politikası uygulanmaz.");
            return;
        }

        // Önbellekten ilk politika — sunucuya erişilemese de korunur
        if (_politika != null) Uygula(_politika);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A null result leaves the current policy and cache untouched.
                var p = await PolitikaCekAsync(ct);
                if (p != null)
                {
                    // The cache is written before applying, so even a policy that fails to apply
                    // is retried from the cache at the next start.
                    OnbellegeYaz(p);
                    _politika = p;
                    Uygula(p);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Kept until a later successful apply clears it, and reported in the next
                // request's error parameter.
                _hata = HataCevirici.Turkce(ex);
                _logger.LogWarning(ex, "[USBPOL] Politika turu başarısız");
            }

            // Yenile bayrağı ya da 60 sn — hangisi önce gelirse; bayrak: 1 sn tazelik
            try
            {
                // The flag is checked once per second. For example, a flag created 12 s into the
                // wait starts a new round within about a second, and deleting it first means one
                // flag triggers one early round.
                for (int i = 0; i < (int)PollInterval.TotalSeconds && !ct.IsCancellationRequested; i++)
                {
                    if (File.Exists(RefreshFlagPath))
                    {
                        try { File.Delete(RefreshFlagPath); } catch { }
                        break;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
            }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Durdur()
    {
        try { _durdurCts.Cancel(); } catch { }
        // Çıkışta politikayı geri bırakır — ajan kapalıyken USB kapalı kalmasın
        try { GeriAl(); } catch (Exception ex) { _logger.LogWarning(ex, "[USBPOL] Geri alma başarısız"); }
    }

    /// <summary>Bu ajanın politikasını sunucudan çeker; uygulanan sürüm ve son hata bildirilir.</summary>
    private async Task<UsbPolitikaPayload?> PolitikaCekAsync(CancellationToken ct)
    {
        using var handler = AgentTlsPolicy.CreateHandler();
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        if (!string.IsNullOrEmpty(_agentSecret))
            http.DefaultRequestHeaders.Add("X-Agent-Secret", _agentSecret);
        // Applied version and last error go out on every request, as empty strings when there are
        // none.
        var url = $"{_serverUrl}/api/UsbPolitika/agent-policy" +
                  $"?agentId={Uri.EscapeDataString(_agentId)}&applied={Uri.EscapeDataString(_uygulananSurum)}&error={Uri.EscapeDataString(_hata)}";
        // GetFromJsonAsync throws on a non-success status code; the exception ends up in
        // RunAsync's catch and becomes _hata.
        return await http.GetFromJsonAsync<UsbPolitikaPayload>(url, ct);
    }

    /// <summary>Politikayı uygular — sürüm değişmediyse dokunmaz.</summary>
    public void Uygula(UsbPolitikaPayload politika)
    {
        if (_sunucuIsletimSistemi) return;
        var durum = DurumOku();
        // A matching non-empty version skips all registry work and only clears the error. For
        // example, state "v3" with policy "v3" writes nothing. An empty version never matches, so
        // it is re-applied every round.
        if (durum.Surum == politika.Surum && politika.Surum.Length > 0) { _uygulananSurum = politika.Surum; _hata = ""; return; }

        try
        {
            // Rolling back first means a class dropped from scope, for example when TelefonDahil
            // is switched off, loses its values. GeriAl also resets the state file, so the state
            // stays empty if the writes below fail.
            GeriAl(durum);                       // önce sahip olduklarımızı bırak
            // "serbest" records only the version, with an empty key list, so the next GeriAl has
            // nothing to undo.
            if (politika.Mod == "serbest")
            {
                DurumYaz(new Durum { Surum = politika.Surum });
                _uygulananSurum = politika.Surum; _hata = "";
                _logger.LogInformation("[USBPOL] Serbest — politika kaldırıldı ({Kaynak})", politika.Kaynak);
                return;
            }

            // Any mode other than "serbest" or "saltokunur" gets full denial: read, write and
            // execute are all set to 1.
            bool saltOkunur = politika.Mod == "saltokunur";
            var yazilan = new List<string>();
            foreach (var sinif in Kapsam(politika))
            {
                // Only classes actually written are recorded, so rollback never touches classes
                // that SinifaYaz skipped.
                if (SinifaYaz(sinif, saltOkunur)) yazilan.Add(sinif);
            }
            DurumYaz(new Durum { YazilanAnahtarlar = yazilan, Surum = politika.Surum });
            _uygulananSurum = politika.Surum; _hata = "";
            _logger.LogWarning("[USBPOL] {Mod} uygulandı ({Sayi} sınıf, kaynak: {Kaynak})", politika.Mod, yazilan.Count, politika.Kaynak);
        }
        catch (Exception ex)
        {
            _hata = HataCevirici.Turkce(ex);
            _logger.LogError(ex, "[USBPOL] Politika uygulanamadı");
        }
    }

    /// <summary>
    /// Disk and floppy are always included; phone classes and CD/DVD only when their flags are set,
    /// so there are at most five classes.
    /// </summary>
    private static IEnumerable<string> Kapsam(UsbPolitikaPayload p)
    {
        yield return Siniflar.Disk;
        yield return Siniflar.Disket;
        if (p.TelefonDahil) { yield return Siniflar.Wpd1; yield return Siniflar.Wpd2; }
        if (p.CdDahil) yield return Siniflar.CdDvd;
    }

    /// <summary>Tek sınıfa yazar — başka bir politika (GPO vb.) ayarlıyorsa dokunmaz.</summary>
    private bool SinifaYaz(string sinifGuid, bool saltOkunur)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(PolitikaKoku, writable: true);
            if (k == null) return false;
            // Existence is checked before CreateSubKey, because CreateSubKey would create the key
            // and hide whether it was already there.
            bool varOlan = k.GetSubKeyNames().Any(a => a.Equals(sinifGuid, StringComparison.OrdinalIgnoreCase));
            using var sinifKey = k.CreateSubKey(sinifGuid, writable: true);
            if (sinifKey == null) return false;
            // A key created just now passes this check; an existing key without our signature is
            // left exactly as found.
            if (varOlan && !BizimMi(sinifKey))
            {
                _logger.LogWarning("[USBPOL] {Sinif} başka bir politikaca (GPO) ayarlanmış, dokunulmadı", sinifGuid);
                return false;
            }
            // Deny_Write is always 1; in "saltokunur" mode, read and execute are set to 0
            // explicitly rather than left unset.
            sinifKey.SetValue("Deny_Write", 1, RegistryValueKind.DWord);
            if (saltOkunur) { sinifKey.SetValue("Deny_Read", 0, RegistryValueKind.DWord);
                              sinifKey.SetValue("Deny_Execute", 0, RegistryValueKind.DWord); }
            else            { sinifKey.SetValue("Deny_Read", 1, RegistryValueKind.DWord);
                              sinifKey.SetValue("Deny_Execute", 1, RegistryValueKind.DWord); }
            sinifKey.SetValue(ImzaDegeri, "MerkezKontrol", RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[USBPOL] {Sinif} yazılamadı", sinifGuid);
            return false;
        }
    }

    private static bool BizimMi(RegistryKey anahtar)
    {
        // True only when the value is a string equal to the stamp; a missing value or a value of
        // another type counts as foreign.
        try { return anahtar.GetValue(ImzaDegeri) is string s && s == "MerkezKontrol"; }
        catch { return false; }
    }

    /// <summary>Yazdıklarımızı geri bırakır — ajan kendi yazdıklarını kendi geri alır.</summary>
    private void GeriAl(Durum? durum = null)
    {
        // Uygula passes the state it already read, so the file is not read twice.
        durum ??= DurumOku();
        // With nothing recorded, it returns without touching the registry or rewriting the state
        // file.
        if (durum.YazilanAnahtarlar.Count == 0) return;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(PolitikaKoku, writable: true);
            if (k == null) return;
            foreach (var sinif in durum.YazilanAnahtarlar)
            {
                try
                {
                    using (var sinifKey = k.OpenSubKey(sinif, writable: true))
                    {
                        if (sinifKey == null) continue;
                        // If the signature was removed or changed since it was written, the key is
                        // kept as is and only a warning is logged.
                        if (!BizimMi(sinifKey))
                        {
                            _logger.LogWarning("[USBPOL] {Sinif} artık bize ait değil, bırakıldı", sinif);
                            continue;
                        }
                        foreach (var d in Degerler) { try { sinifKey.DeleteValue(d, throwOnMissingValue: false); } catch { } }
                        try { sinifKey.DeleteValue(ImzaDegeri, throwOnMissingValue: false); } catch { }
                    }
                    try { k.DeleteSubKey(sinif, throwOnMissingSubKey: false); } catch { } // alt anahtar boşsa sil
                }
                catch (Exception ex) { _logger.LogWarning(ex, "[USBPOL] {Sinif} geri alınamadı", sinif); }
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[USBPOL] Geri alma başarısız"); }
        // The state is reset even when some classes could not be rolled back, so they are not
        // tried again later.
        DurumYaz(new Durum());
    }

    private Durum DurumOku()
    {
        // A missing or unparsable file gives an empty Durum: nothing to roll back, and no version
        // match.
        try { if (File.Exists(_durumDosyasi)) return JsonSerializer.Deserialize<Durum>(File.ReadAllText(_durumDosyasi)) ?? new Durum(); } catch { }
        return new Durum();
    }
    private void DurumYaz(Durum durum)
    {
        try { File.WriteAllText(_durumDosyasi, JsonSerializer.Serialize(durum)); }
        catch (Exception ex) { _logger.LogWarning(ex, "[USBPOL] Durum yazılamadı"); }
    }
    private sealed class Durum
    {
        public List<string> YazilanAnahtarlar { get; set; } = new();
        public string Surum { get; set; } = "";
    }
    private UsbPolitikaPayload? OnbellektenOku()
    {
        try { if (File.Exists(_onbellek)) return JsonSerializer.Deserialize<UsbPolitikaPayload>(File.ReadAllText(_onbellek)); } catch { }
        return null;
    }
    private void OnbellegeYaz(UsbPolitikaPayload p)
    {
        try { File.WriteAllText(_onbellek, JsonSerializer.Serialize(p)); } catch { }
    }

    /// <summary>
    /// The machine counts as a server if ProductName contains "Server" or InstallationType equals
    /// "Server"; registry errors make it count as a client.
    /// </summary>
    private static bool SunucuMu()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var urun = key?.GetValue("ProductName")?.ToString() ?? "";
            var tip = key?.GetValue("InstallationType")?.ToString() ?? "";
            return urun.Contains("Server", StringComparison.OrdinalIgnoreCase)
                || tip.Equals("Server", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Çıkarılabilir depolama aygıt sınıflarının GUID'leri.</summary>
    private static class Siniflar
    {
        /// <summary>
        /// These must match the subkey names under PolitikaKoku; SinifaYaz compares them
        /// case-insensitively.
        /// </summary>
        public const string Disk   = "{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string CdDvd  = "{53f56308-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string Disket = "{53f56311-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string Wpd1   = "{6AC27878-A6FA-4155-BA85-F98F491D4F33}"; // MTP
        public const string Wpd2   = "{F33FDC04-D1AC-4E8E-9A30-19BBD4B108AE}"; // PTP
    }
}
