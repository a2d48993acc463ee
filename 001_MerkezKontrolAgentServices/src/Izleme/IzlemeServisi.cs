/*
 * Runs a background loop that waits 45 seconds after start, then every 60 seconds evaluates the
 * monitoring rules fetched from the server and posts the resulting events back. Rule status
 * (_durum) and per-rule folder snapshots (_goruntuler) survive between rounds, so the
 * IzlemeDegerlendirici methods can compare each new reading with the previous one and report only
 * changes. Events build up in _bekleyen until a send succeeds. The status dictionary and the last
 * fetched policy are stored as JSON next to the executable and reloaded when RunAsync starts.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Text.Json;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.Izleme;

public sealed class IzlemeServisi
{
    private readonly ILogger _logger;
    private readonly string _serverUrl;
    private readonly string _agentId;
    private readonly string _agentSecret;
    private readonly string _durumDosyasi;
    private readonly string _politikaDosyasi;
    /// <summary>
    /// Keys are "h:", "p:" or "s:" plus the rule Id. For "h:" and "p:" the value is the last seen
    /// status; an "s:" entry only records that the folder-limit event was already produced.
    /// </summary>
    private Dictionary<string, string> _durum = new();
    /// <summary>
    /// Snapshots are kept in memory only, so after a restart the first folder round takes a fresh
    /// baseline and emits no events.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, (long Boyut, long Degistirildi)>> _goruntuler = new();
    /// <summary>
    /// Events not yet delivered, capped at 500; when the cap is passed the oldest are dropped
    /// first.
    /// </summary>
    private readonly List<IzlemeOlayi> _bekleyen = new();
    private IzlemePolitikasi _politika = new();
    /// <summary>
    /// MinValue forces a policy fetch on the first round. It only advances after a successful
    /// fetch, so a failed fetch is retried every round instead of every five minutes.
    /// </summary>
    private DateTime _sonCekme = DateTime.MinValue;

    public IzlemeServisi(ILogger logger, string serverUrl, string agentId, string agentSecret)
    {
        _logger = logger;
        _serverUrl = serverUrl.TrimEnd('/');
        _agentId = agentId;
        _agentSecret = agentSecret;
        _durumDosyasi = Path.Combine(AppContext.BaseDirectory, "izleme_durum.json");
        _politikaDosyasi = Path.Combine(AppContext.BaseDirectory, "izleme_politika.json");
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Son bilinen durum ve politika diskten (ajan yeniden başlatılsa da geçmiş korunsun)
        try { if (File.Exists(_durumDosyasi)) _durum = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_durumDosyasi)) ?? new(); }
        catch { _durum = new(); }
        try { if (File.Exists(_politikaDosyasi)) _politika = JsonSerializer.Deserialize<IzlemePolitikasi>(File.ReadAllText(_politikaDosyasi)) ?? new(); }
        catch { }
        // Açılışta 45 sn beklenir: işletim sistemi açılırken dosya/servis oturumları henüz yerleşmemiş olabilir
        try { await Task.Delay(TimeSpan.FromSeconds(45), ct); } catch (OperationCanceledException) { return; }
        // Exceptions from a round are logged and the loop goes on, so one failing round does not
        // stop monitoring.
        while (!ct.IsCancellationRequested)
        {
            try { await TurAsync(ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[IZLEME] Tur başarısız");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Steps run in a fixed order: refresh the policy, evaluate the rules, then send.
    /// </summary>
    private async Task TurAsync(CancellationToken ct)
    {
        // 1) Politikayı en geç 5 dakikada bir tazele
        if ((DateTime.UtcNow - _sonCekme).TotalMinutes >= 5)
        {
            var yeni = await PolitikaCekAsync(ct);
            if (yeni is not null)
            {
                _politika = yeni;
                _sonCekme = DateTime.UtcNow;
                // The saved policy lets a restarted agent keep evaluating rules even if the server
                // cannot be reached.
                try { File.WriteAllText(_politikaDosyasi, JsonSerializer.Serialize(yeni)); } catch { }
            }
        }

        // 2) Kuralları değerlendir
        var uretilen = Degerlendir(_politika.Kurallar);
        if (uretilen.Count > 0)
        {
            foreach (var o in uretilen)
                _logger.LogInformation("[IZLEME] {Tur} {Deger}: {Olay} {Ayrinti}", o.Tur, o.Deger, o.Olay, o.Ayrinti);
            _bekleyen.AddRange(uretilen);
            // Example: 480 pending plus 30 new gives 510, so the first 10 are removed.
            if (_bekleyen.Count > 500) _bekleyen.RemoveRange(0, _bekleyen.Count - 500);
            // Status is written only in rounds that produce events, so changes made without an
            // event reach disk later.
            try { File.WriteAllText(_durumDosyasi, JsonSerializer.Serialize(_durum)); } catch { }
        }

        // 3) Bekleyen olayları gönder (kuyruk en fazla 500; tek seferde en fazla 100 olay)
        if (_bekleyen.Count > 0 &&
            await GonderAsync(_bekleyen.Take(100).ToList(), ct))
        {
            // Only the first 100, the ones just sent, are removed; Math.Min covers fewer than 100.
            // With 230 pending, three successful rounds are needed.
            _bekleyen.RemoveRange(0, Math.Min(100, _bekleyen.Count));
        }
    }

    /// <summary>
    /// Kuralları değerlendirip bu turun olaylarını döndürür (ağ yok — test edilebilir).
    /// </summary>
    public List<IzlemeOlayi> Degerlendir(IReadOnlyList<IzlemeKurali> kurallar)
    {
        var uretilen = new List<IzlemeOlayi>();
        HashSet<int>? portlar = null;
        var gecerli = new HashSet<string>();
        // Rules for which Engel returns a reason are skipped, and at most 100 valid rules are
        // evaluated. Status keys of skipped rules are missing from gecerli and are removed below.
        foreach (var k in kurallar.Where(k => IzlemeKurallari.Engel(k.Tur, k.Deger, k.Kosul) is null).Take(100))
        {
            try
            {
                switch (k.Tur)
                {
                    case "hizmet":
                        gecerli.Add("h:" + k.Id);
                        var hizmet = IzlemeDegerlendirici.Hizmet(k, HizmetDurumu, _durum);
                        if (hizmet is not null) uretilen.Add(hizmet);
                        break;
                    case "port":
                        gecerli.Add("p:" + k.Id);
                        // The listener set is read at most once per call and shared by all port
                        // rules.
                        portlar ??= Dinleyenler();
                        var port = IzlemeDegerlendirici.Port(k, portlar, _durum);
                        if (port is not null) uretilen.Add(port);
                        break;
                    case "dosya":
                        var goruntu = IzlemeDegerlendirici.Goruntu(k.Deger.Trim(), out var asildi, out var yok);
                        gecerli.Add("s:" + k.Id);
                        // Over the limit, the stored snapshot is left unchanged. The "s:" key
                        // stays while the rule is valid, so the "sinir" event is produced only
                        // once for that rule.
                        if (asildi)
                        {
                            if (!_durum.ContainsKey("s:" + k.Id))
                            {
                                _durum["s:" + k.Id] = "1";
                                uretilen.Add(new IzlemeOlayi { KuralId = k.Id, Tur = k.Tur, Deger = k.Deger,
                                    Olay = "sinir", Ayrinti = $"Klasörde {5000} dosyadan fazlası var; izlenemiyor. Daha dar bir alt klasör seçin." });
                            }
                            break;
                        }
                        // A missing folder with no earlier snapshot stores an empty baseline. If
                        // files appear later, Dosya reports each of them as "olustu". A folder
                        // that disappears after having a snapshot yields "silindi" for every file.
                        if (yok && !_goruntuler.ContainsKey(k.Id))
                        {
                            _goruntuler[k.Id] = goruntu; // tabanın yoktan oluştuğu geçiş sayılmaz
                            break;
                        }
                        // With no earlier snapshot, Dosya returns nothing and this snapshot
                        // becomes the baseline.
                        uretilen.AddRange(IzlemeDegerlendirici.Dosya(k, goruntu,
                            _goruntuler.GetValueOrDefault(k.Id)));
                        _goruntuler[k.Id] = goruntu;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[IZLEME] Kural değerlendirilemedi: {Tur} {Deger}", k.Tur, k.Deger);
            }
        }
        // Artık politikada olmayan kuralların geçici durumu ve önceki dosya anlık görüntüsü temizlensin
        foreach (var anahtar in _durum.Keys.Where(a => !gecerli.Contains(a)).ToList())
            _durum.Remove(anahtar);
        // Unlike the _durum cleanup, snapshots are kept for every rule Id in the list, including
        // rejected rules and rules past the first 100.
        var idler = kurallar.Select(k => k.Id).ToHashSet();
        foreach (var id in _goruntuler.Keys.Where(id => !idler.Contains(id)).ToList())
            _goruntuler.Remove(id);
        return uretilen;
    }

    private static string? HizmetDurumu(string ad)
    {
        try
        {
            using var sc = new ServiceController(ad);
            // Pending states become "gecis", which Hizmet ignores until the service settles. Any
            // other status, such as Stopped or Paused, becomes "durdu".
            return sc.Status switch
            {
                ServiceControllerStatus.Running => "calisiyor",
                ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                    or ServiceControllerStatus.ContinuePending or ServiceControllerStatus.PausePending => "gecis",
                _ => "durdu"
            };
        }
        catch (InvalidOperationException) { return null; } // hizmet kurulu değil
    }

    private static HashSet<int> Dinleyenler()
    {
        var portlar = new HashSet<int>();
        var ozellikler = IPGlobalProperties.GetIPGlobalProperties();
        foreach (var uc in ozellikler.GetActiveTcpListeners())
            portlar.Add(uc.Port);
        return portlar;
    }

    private HttpClient Istemci()
    {
        // A new client is built for each request and disposed by the caller's using block; the
        // 20-second timeout bounds each round's network wait.
        var http = new HttpClient(AgentTlsPolicy.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };
        if (!string.IsNullOrEmpty(_agentSecret))
            http.DefaultRequestHeaders.Add("X-Agent-Secret", _agentSecret);
        return http;
    }

    private async Task<IzlemePolitikasi?> PolitikaCekAsync(CancellationToken ct)
    {
        try
        {
            using var http = Istemci();
            // On failure null is returned, so TurAsync keeps the previous policy and does not
            // advance _sonCekme.
            return await http.GetFromJsonAsync<IzlemePolitikasi>(
                _serverUrl + "/api/Izleme/agent-policy?agentId=" + Uri.EscapeDataString(_agentId), ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[IZLEME] Politika alınamadı, son bilinen kurallar kullanılıyor");
            return null;
        }
    }

    private async Task<bool> GonderAsync(List<IzlemeOlayi> olaylar, CancellationToken ct)
    {
        try
        {
            using var http = Istemci();
            var yanit = await http.PostAsJsonAsync(_serverUrl + "/api/Izleme/agent-events",
                new IzlemeBildirimi { AgentId = _agentId, Olaylar = olaylar }, ct);
            // A non-success status returns false, so the events stay queued and are resent next
            // round.
            return yanit.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[IZLEME] Olaylar gönderilemedi, bir sonraki turda yeniden denenecek");
            return false;
        }
    }
}
