/*
 * Enforces a centrally chosen list of blocked programs on a Windows machine in two ways: it writes
 * Image File Execution Options "Debugger" values so that launches are redirected to this agent's
 * own executable with a marker argument, and it watches WMI process-start events to kill matching
 * processes. RunAsync repeats a round roughly every 60 seconds: it fetches the policy from the
 * server, caches it on disk, applies it, and uploads queued block events. Uygula rebuilds the
 * in-memory match lists, starts or stops the watcher, and rewrites registry entries only when the
 * policy version differs from the one in a local state file, undoing earlier writes first. Every
 * written key carries a signature value, so reverting touches only keys still marked as this
 * class's own. On server editions nothing is enforced and earlier writes are reverted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Agent.Interop;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services.UygulamaEngel;

// Uygulama engelleme: merkezde seçilen program, ajanda başlayınca kapatılır.
public sealed class UygulamaEngelServisi
{
  /// <summary>
  /// Under each subkey named after an executable, a Debugger value makes Windows launch that
  /// command instead, with the original command line appended.
  /// </summary>
  private const string IfeoKoku =
    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
  /// <summary>
  /// Written as "1" next to Debugger; BizimMi uses it to tell keys this class owns from keys set by
  /// other tools.
  /// </summary>
  private const string ImzaDegeri = "MerkezKontrolEngeli";

  /// <summary>
  /// Used by OpenProcess in PaketAileAdi, ImajYolu and Sahip; TOKEN_QUERY is used only by
  /// OpenProcessToken in Sahip.
  /// </summary>
  private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
  private const uint TOKEN_QUERY = 0x0008;

  private readonly ILogger _logger;
  private readonly string _serverUrl;
  private readonly string _agentId;
  private readonly string? _agentSecret;
  /// <summary>
  /// Lists each IFEO key written and the policy version it belongs to, so that a later run or
  /// Durdur can revert exactly those keys.
  /// </summary>
  private readonly string _durumDosyasi = Path.Combine(ExeDir, "uygulamaengel_durum.json");
  /// <summary>
  /// Computed once; when true, RunAsync reverts and returns and Uygula does nothing.
  /// </summary>
  private readonly bool _sunucuIsletimSistemi;

  /// <summary>
  /// Cancelled by Durdur. Uygula and IzleyiciyiBaslat check it under _kilit, so neither writes
  /// registry keys nor starts the watcher after a stop.
  /// </summary>
  private readonly CancellationTokenSource _durdurCts = new();
  /// <summary>
  /// Serializes registry writes and reverts, state-file access and watcher start/stop between the
  /// policy loop and Durdur.
  /// </summary>
  private readonly object _kilit = new();
  private UygulamaEngelPayload? _politika;
  /// <summary>
  /// Version and error text are sent back to the server on every fetch as the applied and error
  /// query parameters.
  /// </summary>
  private string _uygulananSurum = "";
  private string _hata = "";

  private ManagementEventWatcher? _izleyici;
  /// <summary>
  /// Uygula replaces these collections rather than mutating them, and SurecBasladi copies the
  /// references first, so a WMI callback always sees one complete policy.
  /// </summary>
  private volatile HashSet<string> _engelli = new(StringComparer.OrdinalIgnoreCase);
  private volatile List<string> _paketler = new();
  /// <summary>
  /// Held to about 500 entries by OlayEkle and by the requeue in OlaylariGonderAsync.
  /// </summary>
  private readonly ConcurrentQueue<UygulamaEngelOlayi> _olaylar = new();
  /// <summary>
  /// Last time each "program|user|method" key was queued, used for the one-minute dedup in
  /// OlayEkle.
  /// </summary>
  private readonly ConcurrentDictionary<string, DateTime> _sonOlay = new(StringComparer.OrdinalIgnoreCase);

  public UygulamaEngelServisi(ILogger logger, string serverUrl, string agentId, string? agentSecret = null)
  {
    _logger = logger;
    _serverUrl = serverUrl.TrimEnd('/');
    _agentId = agentId;
    _agentSecret = agentSecret;
    _sunucuIsletimSistemi = SunucuMu();
    // The cached policy lets RunAsync enforce rules before the first server reply arrives, or when
    // the server cannot be reached.
    _politika = OnbellektenOku();
  }

  // ---- Yaşam döngüsü --------------------------------------------------
  private static string ExeDir =>
    Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

  /// <summary>
  /// If this file exists, the current 60-second wait ends early and the file is deleted, which
  /// triggers an immediate new round.
  /// </summary>
  public static readonly string RefreshFlagPath = Path.Combine(ExeDir, "uygulamaengel_refresh.flag");
  /// <summary>
  /// Holds the last non-null policy received from the server.
  /// </summary>
  public static readonly string OnbellekYolu = Path.Combine(ExeDir, "uygulamaengel_policy.json");

  /// <summary>
  /// The cached policy is applied once up front; after that, each round fetches, persists, applies
  /// and then sends events.
  /// </summary>
  public async Task RunAsync(CancellationToken serviceToken)
  {
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(serviceToken, _durdurCts.Token);
    var ct = linked.Token;

    if (_sunucuIsletimSistemi)
    {
      _logger.LogInformation("[UYGENGEL] Windows Server: uygulama engelleme uygulanmaz.");
      // Reverts any keys written before the machine was detected as a server edition.
      try { GeriAl(); } catch { }
      return;
    }

    if (_politika != null) Uygula(_politika);

    while (!ct.IsCancellationRequested)
    {
      try
      {
        var yeni = await PolitikaCekAsync(ct);
        if (yeni != null)
        {
          OnbellegeYaz(yeni);
          _politika = yeni;
          Uygula(yeni);
        }
        await OlaylariGonderAsync(ct);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
      catch (Exception ex)
      {
        // An HttpClient timeout is also an OperationCanceledException, but the filter above lets
        // it fall through to here because ct is not cancelled. The translated message is reported
        // as error on the next fetch.
        _hata = HataCevirici.Turkce(ex);
        _logger.LogWarning(ex, "[UYGENGEL] Politika turu başarısız");
      }

      try
      {
        // 60 sn bekler; yenileme bayrağı görülürse beklemeyi keser.
        for (var i = 0; i < 60 && !ct.IsCancellationRequested; i++)
        {
          // Checked once per second, so a flag file is noticed within about a second.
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

  /// <summary>
  /// Cancels first so that a concurrent Uygula or IzleyiciyiBaslat sees the stop once it gets the
  /// lock; then stops the watcher and removes this class's registry keys.
  /// </summary>
  public void Durdur()
  {
    try { _durdurCts.Cancel(); } catch { }
    lock (_kilit)
    {
      IzleyiciyiDurdur();
      try { GeriAl(); }
      catch (Exception ex) { _logger.LogWarning(ex, "[UYGENGEL] Geri alma başarısız"); }
    }
  }

  // ---- Sunucu iletişimi -----------------------------------------------

  private HttpClient YeniIstemci()
  {
    // A new client is built for every request, with a 15-second timeout; the secret header is
    // added only when a secret was given.
    var handler = AgentTlsPolicy.CreateHandler();
    var http = new HttpClient(handler, disposeHandler: true)
    {
      Timeout = TimeSpan.FromSeconds(15)
    };
    if (!string.IsNullOrEmpty(_agentSecret))
      http.DefaultRequestHeaders.Add("X-Agent-Secret", _agentSecret);
    return http;
  }

  private async Task<UygulamaEngelPayload?> PolitikaCekAsync(CancellationToken ct)
  {
    using var http = YeniIstemci();
    var url = $"{_serverUrl}/api/UygulamaEngel/agent-policy" +
              $"?agentId={Uri.EscapeDataString(_agentId)}" +
              $"&applied={Uri.EscapeDataString(_uygulananSurum)}" +
              $"&error={Uri.EscapeDataString(_hata)}";
    // A null result means a JSON null body, and RunAsync then keeps the current policy.
    return await http.GetFromJsonAsync<UygulamaEngelPayload>(url, ct);
  }

  private async Task OlaylariGonderAsync(CancellationToken ct)
  {
    if (_olaylar.IsEmpty) return;

    var paket = new UygulamaEngelOlayPaketi { AgentId = _agentId };
    // Sends at most 100 events per round; any rest waits for later rounds.
    while (paket.Olaylar.Count < 100 && _olaylar.TryDequeue(out var o))
      paket.Olaylar.Add(o);
    if (paket.Olaylar.Count == 0) return;

    try
    {
      using var http = YeniIstemci();
      var yanit = await http.PostAsJsonAsync(_serverUrl + "/api/UygulamaEngel/agent-olay", paket, ct);
      if (!yanit.IsSuccessStatusCode)
        throw new HttpRequestException($"HTTP {(int)yanit.StatusCode}");
    }
    catch when (!ct.IsCancellationRequested)
    {
      // sonraki turda tekrar gidecek
      foreach (var o in paket.Olaylar)
        if (_olaylar.Count < 500) _olaylar.Enqueue(o);
      // When the post fails while not cancelled, the batch has already been put back at the
      // queue's end, but only while the queue holds fewer than 500. The rethrow lets RunAsync
      // record the error.
      throw;
    }
  }

  // ---- Politikayı uygulama --------------------------------------------

  public void Uygula(UygulamaEngelPayload politika)
  {
    // Applies a policy: normalizes the names, publishes the match lists, and rewrites IFEO keys
    // when the version changed.
    if (_sunucuIsletimSistemi) return;

    // Names that normalize to null, or that appear in Yasak, are dropped; matching ignores case.
    var engelli = politika.Programlar
        .Select(UygulamaEngelKurallari.Normalize)
        .Where(n => n != null && !UygulamaEngelKurallari.Yasak.Contains(n))
        .Select(n => n!)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    // Paketler may be null; package names are de-duplicated with case-sensitive comparison after
    // PaketNormalize.
    var paketler = (politika.Paketler ?? new List<string>())
        .Select(UygulamaEngelKurallari.PaketNormalize)
        .Where(n => n != null && !UygulamaEngelKurallari.YasakPaketMi(n!))
        .Select(n => n!)
        .Distinct(StringComparer.Ordinal)
        .ToList();
    // Published before taking the lock, so the watcher uses the new lists even when the registry
    // step below is skipped because the version is unchanged.
    _engelli = engelli;
    _paketler = paketler;

    // The watcher runs only while there is something to match.
    if (engelli.Count > 0 || paketler.Count > 0) IzleyiciyiBaslat();
    else IzleyiciyiDurdur();

    lock (_kilit)
    {
      if (_durdurCts.IsCancellationRequested) return;
      var durum = DurumOku();
      // A matching non-empty version means the registry already reflects this policy. An empty
      // version never counts as a match and always leads to a rewrite.
      if (durum.Surum == politika.Surum && politika.Surum.Length > 0)
      {
        _uygulananSurum = politika.Surum;
        _hata = "";
        return; // zaten aynı
      }

      try
      {
        // Earlier keys are removed first, so programs that were dropped from the policy lose their
        // Debugger value.
        GeriAl(durum);

        var yazilan = new List<Yazilan>();
        // Names for which YalnizcaKullaniciMi returns true get no IFEO key and are enforced only
        // by the watcher. Every other name gets a key in each registry view.
        foreach (var ad in engelli.Where(a => !UygulamaEngelKurallari.YalnizcaKullaniciMi(a)))
          foreach (var gorunum in Gorunumler())
          {
            var kayit = IfeoYaz(ad, gorunum);
            if (kayit != null) yazilan.Add(kayit);
          }

        // Records only the writes that succeeded; IfeoYaz returns null for a key that was skipped
        // or that failed.
        DurumYaz(new Durum { Yazilanlar = yazilan, Surum = politika.Surum });
        _uygulananSurum = politika.Surum;
        _hata = "";
        if (engelli.Count > 0 || paketler.Count > 0)
          _logger.LogWarning("[UYGENGEL] {Sayi} program, {PSayi} Store uygulaması engellendi: {Adlar}",
              engelli.Count, paketler.Count, string.Join(", ", engelli.Concat(paketler)));
        else
          _logger.LogInformation("[UYGENGEL] Engel yok");
      }
      catch (Exception ex)
      {
        _hata = HataCevirici.Turkce(ex);
        _logger.LogError(ex, "[UYGENGEL] Politika uygulanamadı");
      }
    }
  }

  /// <summary>
  /// On 64-bit Windows both the 64-bit and the 32-bit (WOW64) views of HKLM are written; otherwise
  /// only the default view.
  /// </summary>
  private static IEnumerable<RegistryView> Gorunumler()
  {
    if (!Environment.Is64BitOperatingSystem) yield return RegistryView.Default;
    else
    {
      yield return RegistryView.Registry64;
      yield return RegistryView.Registry32;
    }
  }

  /// <summary>
  /// Writes one Debugger entry and returns the record GeriAl needs, or null if the key is owned by
  /// someone else or cannot be written.
  /// </summary>
  private Yazilan? IfeoYaz(string ad, RegistryView gorunum)
  {
    try
    {
      using var taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
      using var kok = taban.CreateSubKey(IfeoKoku, writable: true);
      if (kok == null) return null;

      // Checked before CreateSubKey, because that call both opens and creates keys and so hides
      // whether the key already existed.
      var varOnceden = kok.GetSubKeyNames().Any(a => string.Equals(a, ad, StringComparison.OrdinalIgnoreCase));

      using var anahtar = kok.CreateSubKey(ad, writable: true);
      if (anahtar == null) return null;

      var mevcut = anahtar.GetValue("Debugger") as string;
      // A Debugger value without our signature belongs to another tool and is left untouched.
      if (!string.IsNullOrEmpty(mevcut) && !BizimMi(anahtar))
      {
        _logger.LogWarning("[UYGENGEL] {Ad}: başka bir ilke başlatma denetimini kullanıyor, dokunulmadı", ad);
        return null;
      }

      // A key counts as ours when it did not exist before, or when it already holds at most two
      // values (Debugger and the signature) and no subkeys. Only such keys are deleted later by
      // GeriAl.
      var bizOlusturduk = !varOnceden || (BizimMi(anahtar) && anahtar.ValueCount <= 2 && anahtar.SubKeyCount == 0);

      // Windows appends the blocked program's command line after this marker; EngellenenYol parses
      // it back out.
      anahtar.SetValue("Debugger", $"\"{Environment.ProcessPath}\" --uygulama-engellendi", RegistryValueKind.String);
      anahtar.SetValue(ImzaDegeri, "1", RegistryValueKind.String);

      return new Yazilan { Program = ad, Gorunum = (int)gorunum, AnahtariBizOlusturduk = bizOlusturduk };
    }
    catch (Exception ex)
    {
      // A failure here skips only this program and view; Uygula keeps the other writes.
      _logger.LogWarning(ex, "[UYGENGEL] {Ad} yazılamadı", ad);
      return null;
    }
  }

  /// <summary>
  /// Any read error counts as not ours, so the key is left alone.
  /// </summary>
  private static bool BizimMi(RegistryKey anahtar)
  {
    try { return anahtar.GetValue(ImzaDegeri) is string s && s == "1"; }
    catch { return false; }
  }

  /// <summary>
  /// Uses the given state, or reads it from the state file when none is passed.
  /// </summary>
  private void GeriAl(Durum? durum = null)
  {
    durum ??= DurumOku();
    if (durum.Yazilanlar.Count == 0) return;

    foreach (var kayit in durum.Yazilanlar)
    {
      try
      {
        using var taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (RegistryView)kayit.Gorunum);
        using var kok = taban.OpenSubKey(IfeoKoku, writable: true);
        if (kok == null) continue;

        var anahtarSilindi = false;
        using (var anahtar = kok.OpenSubKey(kayit.Program, writable: true))
        {
          if (anahtar == null) continue;
          // A key whose signature has been removed is treated as someone else's, even though it is
          // listed in the state.
          if (!BizimMi(anahtar))
          {
            _logger.LogWarning("[UYGENGEL] {Ad} artık bize ait değil, bırakıldı", kayit.Program);
            continue;
          }

          try { anahtar.DeleteValue("Debugger", throwOnMissingValue: false); } catch { }
          try { anahtar.DeleteValue(ImzaDegeri, throwOnMissingValue: false); } catch { }

          // Checked while the key is still open; the key is deleted after the using block closes
          // it, and only if we created it and it is now empty.
          anahtarSilindi = kayit.AnahtariBizOlusturduk && anahtar.ValueCount == 0 && anahtar.SubKeyCount == 0;
        }

        if (anahtarSilindi)
        {
          try { kok.DeleteSubKey(kayit.Program, throwOnMissingSubKey: false); } catch { }
        }
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "[UYGENGEL] {Ad} geri alınamadı", kayit.Program);
      }
    }
    // The state is cleared even when some entries failed, so those keys are not retried.
    DurumYaz(new Durum());
  }

  // ---- Süreç izleyici --------------------------------------------------

  private void IzleyiciyiBaslat()
  {
    // Returns at once if a watcher is already running or Durdur has been called.
    lock (_kilit)
    {
      if (_izleyici != null || _durdurCts.IsCancellationRequested) return;
      try
      {
        // Win32_ProcessStartTrace raises an event for each new process. Errors from the handler
        // are logged at debug level so that the handler never throws.
        var izleyici = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
        izleyici.EventArrived += (_, e) =>
        {
          try { SurecBasladi(e.NewEvent); }
          catch (Exception ex) { _logger.LogDebug(ex, "[UYGENGEL] Süreç olayı işlenemedi"); }
        };
        izleyici.Start();
        _izleyici = izleyici;
        _logger.LogInformation("[UYGENGEL] Süreç izleyici başladı");
      }
      catch (Exception ex)
      {
        // If the watcher cannot start, only the IFEO entries enforce the policy.
        _logger.LogWarning(ex, "[UYGENGEL] Süreç izleyici başlatılamadı (yalnızca başlatma denetimi çalışır)");
      }
    }
  }

  private void IzleyiciyiDurdur()
  {
    lock (_kilit)
    {
      if (_izleyici == null) return;
      // Stop and Dispose errors are ignored so that the field is always cleared.
      try { _izleyici.Stop(); } catch { }
      try { _izleyici.Dispose(); } catch { }
      _izleyici = null;
    }
  }

  /// <summary>
  /// Looks for a match in this order: exact executable name, then Store package family, then the
  /// OriginalFilename from the version resource. It kills a match only if the process is owned by a
  /// non-system user and its parent is not this agent.
  /// </summary>
  private void SurecBasladi(ManagementBaseObject olay)
  {
    var engelli = _engelli;
    var paketler = _paketler;
    if (engelli.Count == 0 && paketler.Count == 0) return;

    var ad = ((olay["ProcessName"] as string) ?? "").ToLowerInvariant();
    var pid = Convert.ToInt32(olay["ProcessID"]);
    var ebeveyn = Convert.ToInt32(olay["ParentProcessID"]);
    // A pid of 4 or less skips the Idle (0) and System (4) processes.
    if (ad.Length == 0 || pid <= 4) return;

    var benimAdim = Path.GetFileName(Environment.ProcessPath ?? "").ToLowerInvariant();
    // The agent copy launched through IFEO is only logged as an event, using the program name
    // parsed from its command line; it is not killed.
    if (ad == benimAdim)
    {
      // Başlatma denetimiyle açılan ajan kopyası: engellenen programı komut satırından olay olarak kaydet.
      if (KomutSatiri(pid) is not { } komut || !komut.Contains("--uygulama-engellendi", StringComparison.OrdinalIgnoreCase))
        return;
      var engellenen = EngellenenProgram(komut);
      OlayEkle(engellenen, Sahip(pid)?.ad ?? "", "engellendi");
      return;
    }
    // Names in Yasak are never matched, even if they arrive through a Store package or a renamed
    // file.
    if (UygulamaEngelKurallari.Yasak.Contains(ad)) return;

    string? eslesen = engelli.Contains(ad) ? ad : null;
    string? yol = null;

    if (eslesen == null && paketler.Count > 0)
    {
      var aile = PaketAileAdi(pid);
      if (aile != null && !UygulamaEngelKurallari.YasakPaketMi(aile)
          && paketler.Any(p => UygulamaEngelKurallari.PaketEslesir(aile, p)))
      {
        // For example, family "foo.bar_123" and process "bar.exe" give "foo.bar (Store: bar.exe)".
        eslesen = aile.Split('_')[0] + " (Store: " + ad + ")";
      }
    }

    // Adı değiştirilmiş program: özgün dosya adına bakılır, Windows klasörü hariç.
    if (eslesen == null && engelli.Count > 0)
    {
      // Skipped when the image path cannot be read or lies under the Windows folder, so system
      // binaries are never matched by their OriginalFilename.
      yol = ImajYolu(pid);
      if (yol == null) return;
      var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      if (yol.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)) return;
      var ozgun = OzgunAd(yol);
      if (ozgun == null || !engelli.Contains(ozgun)) return;
      eslesen = ozgun + " (adı değiştirilmiş: " + ad + ")";
    }

    if (eslesen == null) return;

    // Sistem hesaplarıyla çalışan süreçlere dokunulmaz.
    var sahip = Sahip(pid);
    // A null owner, meaning the token could not be read, is handled like a system account: the
    // process is left running.
    if (sahip == null || sahip.Value.sistem)
      return;

    // Processes whose parent has the agent's own executable name are left running.
    if (EbeveynAjanMi(ebeveyn, benimAdim))
      return;

    try
    {
      using var surec = Process.GetProcessById(pid);
      var oturum = surec.SessionId;
      // The path is read before Kill so that the notice window can show it; if it cannot be read,
      // the process name is shown instead.
      yol ??= ImajYolu(pid);
      surec.Kill();
      _logger.LogWarning("[UYGENGEL] {Program} kapatıldı (kullanıcı: {Kullanici})", eslesen, sahip.Value.ad);
      OlayEkle(eslesen, sahip.Value.ad, "sonlandirildi");
      BilgiGoster(oturum, yol ?? ad, eslesen);
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex, "[UYGENGEL] {Pid} kapatılamadı", pid);
    }
  }

  private readonly ConcurrentDictionary<string, DateTime> _sonBilgi = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Shows at most one notice per session and program every 15 seconds; session 0 and invalid
  /// sessions get none.
  /// </summary>
  private void BilgiGoster(int oturum, string yol, string eslesen)
  {
    if (oturum <= 0) return;
    var anahtar = $"{oturum}|{eslesen}";
    var simdi = DateTime.UtcNow;
    if (_sonBilgi.TryGetValue(anahtar, out var onceki) && simdi - onceki < TimeSpan.FromSeconds(15))
      return;
    _sonBilgi[anahtar] = simdi;

    // Once there are more than 200 entries, those older than one minute are removed.
    if (_sonBilgi.Count > 200)
      foreach (var k in _sonBilgi.Where(x => simdi - x.Value > TimeSpan.FromMinutes(1)).Select(x => x.Key).ToList())
        _sonBilgi.TryRemove(k, out _);

    Task.Run(() =>
    {
      try
      {
        // Starts the agent in the user's session with a notice argument; this runs on the thread
        // pool, and a failure is only logged at debug level.
        var pid = SessionHelper.SpawnInSession((uint)oturum, ["--uygulama-kapatildi", $"\"{yol}\""]);
        if (pid <= 0)
          _logger.LogDebug("[UYGENGEL] Bilgi penceresi açılamadı (oturum {Oturum})", oturum);
      }
      catch (Exception ex)
      {
        _logger.LogDebug(ex, "[UYGENGEL] Bilgi penceresi açılamadı");
      }
    });
  }

  /// <summary>
  /// Queues an event unless the same program, user and method was queued within the last minute or
  /// the queue already holds 500 entries.
  /// </summary>
  private void OlayEkle(string program, string kullanici, string yontem)
  {
    var anahtar = $"{program}|{kullanici}|{yontem}";
    var simdi = DateTime.UtcNow;
    if (_sonOlay.TryGetValue(anahtar, out var onceki) && simdi - onceki < TimeSpan.FromMinutes(1))
      return;
    _sonOlay[anahtar] = simdi;

    // Once there are more than 500 keys, those older than five minutes are removed.
    if (_sonOlay.Count > 500)
      foreach (var k in _sonOlay.Where(x => simdi - x.Value > TimeSpan.FromMinutes(5)).Select(x => x.Key).ToList())
        _sonOlay.TryRemove(k, out _);

    if (_olaylar.Count >= 500) return;
    // Program is cut to 200 characters and Kullanici to 128.
    _olaylar.Enqueue(new UygulamaEngelOlayi
    {
      Program = program.Length > 200 ? program[..200] : program,
      Kullanici = kullanici.Length > 128 ? kullanici[..128] : kullanici,
      Yontem = yontem,
      Zaman = DateTimeOffset.UtcNow,
    });
  }

  /// <summary>
  /// Returns the lowercase file name of the blocked program, or the whole lowercased path if
  /// GetFileName throws.
  /// </summary>
  public static string EngellenenProgram(string komut)
  {
    var yol = EngellenenYol(komut);
    try { return Path.GetFileName(yol).ToLowerInvariant(); } catch { return yol.ToLowerInvariant(); }
  }

  /// <summary>
  /// Expects the marker to be present. With the text `... --uygulama-engellendi "C:\A\g.exe" -x`,
  /// the quoted branch returns C:\A\g.exe. With `... --uygulama-engellendi C:\A\my g.exe -x`, the
  /// result runs to the end of ".exe", giving C:\A\my g.exe. Without ".exe", the first
  /// space-separated token is returned.
  /// </summary>
  public static string EngellenenYol(string komut)
  {
    var i = komut.IndexOf("--uygulama-engellendi", StringComparison.OrdinalIgnoreCase);
    var gerisi = komut[(i + "--uygulama-engellendi".Length)..].TrimStart();
    return gerisi.StartsWith('"')
        ? (gerisi.IndexOf('"', 1) is var e && e > 0 ? gerisi[1..e] : gerisi.Trim('"'))
        : gerisi.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var d and > 0 ? gerisi[..(d + 4)] : gerisi.Split(' ')[0];
  }

  /// <summary>
  /// Maps an image path to its OriginalFilename; "" means none was found, so files without one are
  /// not read again.
  /// </summary>
  private readonly ConcurrentDictionary<string, string> _ozgunAdlar = new(StringComparer.OrdinalIgnoreCase);

  private string? OzgunAd(string yol)
  {
    if (_ozgunAdlar.TryGetValue(yol, out var onceden))
      return onceden.Length == 0 ? null : onceden;

    var ad = "";
    try
    {
      var bilgi = System.Diagnostics.FileVersionInfo.GetVersionInfo(yol);
      ad = (bilgi.OriginalFilename ?? "").Trim().ToLowerInvariant();
      // For example, "notepad.exe.mui" becomes "notepad.exe"; any name not ending in ".exe" is
      // stored as "".
      if (ad.EndsWith(".mui")) ad = ad[..^4];
      if (!ad.EndsWith(".exe")) ad = "";
    }
    catch
    {
    }

    // The whole cache is emptied once it holds more than 2000 paths.
    if (_ozgunAdlar.Count > 2000) _ozgunAdlar.Clear();
    _ozgunAdlar[yol] = ad;
    return ad.Length == 0 ? null : ad;
  }

  private static bool EbeveynAjanMi(int ebeveyn, string benimAdim)
  {
    try
    {
      using var p = Process.GetProcessById(ebeveyn);
      // ProcessName has no extension, so ".exe" is added before comparing. Any failure, such as
      // the parent having exited, gives false.
      var ad = (p.ProcessName + ".exe");
      return ad.Equals(benimAdim, StringComparison.OrdinalIgnoreCase);
    }
    catch { return false; }
  }

  private static string? KomutSatiri(int pid)
  {
    try
    {
      // Returns the CommandLine of the first result row, or null when the query finds no row or
      // fails.
      using var arayan = new ManagementObjectSearcher(
          $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
      foreach (var obje in arayan.Get())
        using (obje)
          return obje["CommandLine"] as string;
    }
    catch { }
    return null;
  }

  // ---- Win32 --------------------------------------------------------

  internal static string? PaketAileAdi(int pid)
  {
    var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
    if (h == IntPtr.Zero) return null;
    try
    {
      // First call: a null buffer reports the needed length and returns 122
      // (ERROR_INSUFFICIENT_BUFFER). Any other code, such as for a process without a package, or a
      // length of 0 or over 1024, gives null. EntryPointNotFoundException occurs where the
      // function is not exported.
      uint uzunluk = 0;
      // 122 = ERROR_INSUFFICIENT_BUFFER
      if (GetPackageFamilyName(h, ref uzunluk, null) != 122 || uzunluk == 0 || uzunluk > 1024) return null;
      var sb = new StringBuilder((int)uzunluk);
      return GetPackageFamilyName(h, ref uzunluk, sb) == 0 ? sb.ToString().ToLowerInvariant() : null;
    }
    catch (EntryPointNotFoundException) { return null; }
    finally { CloseHandle(h); }
  }

  internal static string? ImajYolu(int pid)
  {
    var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
    if (h == IntPtr.Zero) return null;
    try
    {
      // Uses a 1024-character buffer with flag 0, which requests a Win32 path; a longer path or
      // any failure gives null.
      var sb = new StringBuilder(1024);
      var boyut = sb.Capacity;
      return QueryFullProcessImageName(h, 0, sb, ref boyut) ? sb.ToString() : null;
    }
    finally { CloseHandle(h); }
  }

  internal static (string ad, bool sistem)? Sahip(int pid)
  {
    var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
    if (h == IntPtr.Zero) return null;
    try
    {
      if (!OpenProcessToken(h, TOKEN_QUERY, out var token)) return null;
      try
      {
        using var kimlik = new WindowsIdentity(token);
        var sid = kimlik.User;
        // sistem is true for LocalSystem, LocalService and NetworkService, and also when the token
        // has no user SID.
        var sistem = sid == null
            || sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.LocalServiceSid)
            || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid);
        return (kimlik.Name ?? "", sistem);
      }
      finally { CloseHandle(token); }
    }
    catch { return null; }
    finally { CloseHandle(h); }
  }

  /// <summary>
  /// Native calls that use process handles; every handle from OpenProcess and OpenProcessToken is
  /// closed in finally.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool CloseHandle(IntPtr h);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
      StringBuilder name, ref int size);

  /// <summary>
  /// Returns a Win32 error code rather than a bool, so SetLastError is not needed.
  /// </summary>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder? name);

  // ---- Durum -------------------------------------------------------

  private Durum DurumOku()
  {
    try
    {
      // A missing, unreadable or invalid file yields an empty Durum, which makes GeriAl do
      // nothing.
      if (File.Exists(_durumDosyasi))
        return JsonSerializer.Deserialize<Durum>(File.ReadAllText(_durumDosyasi)) ?? new Durum();
    }
    catch { }
    return new Durum();
  }

  private void DurumYaz(Durum durum)
  {
    // A write failure is only logged, so the file can keep the previous state.
    try { File.WriteAllText(_durumDosyasi, JsonSerializer.Serialize(durum)); }
    catch (Exception ex) { _logger.LogWarning(ex, "[UYGENGEL] Durum yazılamadı"); }
  }

  public static UygulamaEngelPayload? OnbellektenOku()
  {
    try
    {
      // Returns null when the cache file is missing or cannot be parsed.
      if (File.Exists(OnbellekYolu))
        return JsonSerializer.Deserialize<UygulamaEngelPayload>(File.ReadAllText(OnbellekYolu));
    }
    catch { }
    return null;
  }

  private static void OnbellegeYaz(UygulamaEngelPayload p)
  {
    // Write errors are ignored; the in-memory policy is still applied.
    try { File.WriteAllText(OnbellekYolu, JsonSerializer.Serialize(p)); }
    catch { }
  }

  private static bool SunucuMu()
  {
    try
    {
      // Counts as a server edition when ProductName contains "Server" or InstallationType equals
      // "Server"; a read error counts as not a server.
      using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
      var urun = k?.GetValue("ProductName")?.ToString() ?? "";
      var tur = k?.GetValue("InstallationType")?.ToString() ?? "";
      return urun.Contains("Server", StringComparison.OrdinalIgnoreCase)
          || tur.Equals("Server", StringComparison.OrdinalIgnoreCase);
    }
    catch { return false; }
  }

  /// <summary>
  /// Records one written IFEO key; Gorunum stores the RegistryView as an int so the state file can
  /// hold it as JSON.
  /// </summary>
  private sealed class Yazilan
  {
    public string Program { get; set; } = "";
    public int Gorunum { get; set; }
    public bool AnahtariBizOlusturduk { get; set; }
  }

  /// <summary>
  /// The persisted state; Surum stays empty after GeriAl or before any policy has been applied.
  /// </summary>
  private sealed class Durum
  {
    public List<Yazilan> Yazilanlar { get; set; } = [];
    public string Surum { get; set; } = "";
  }
}
