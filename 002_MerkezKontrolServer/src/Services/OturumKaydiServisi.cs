using System.Collections.Concurrent;
using System.Globalization;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Uzak oturum ekran kaydı. "OturumKaydiAcik" açıkken, tesisinde kayda izin verilen ve uzaktan izlenen
/// her makine için kayıt açar, akıştan "OturumKaydiSaniye" saniyede bir kareyi
/// App_Data/OturumKayitlari/&lt;klasör&gt; altına JPEG olarak yazar; oturum bitince kaydı kapatır ve klasörü (tanımlıysa) "OturumKaydiArsivYolu"na
/// taşır. Arşive ulaşılamazsa kayıt yerelde kalır. "OturumKaydiSaklamaGun"den eski kayıtlar silinir.
/// </summary>
public sealed class OturumKaydiServisi : IDisposable
{
    private static string _kok = Path.Combine(AppContext.BaseDirectory, "App_Data", "OturumKayitlari");
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private sealed class Kayit
    {
        public int Id;
        public string Klasor = "";
        public DateTime SonKare = DateTime.MinValue;
        public int Kare;
        public long Boyut;
        public bool Degisti;
    }

    private readonly ConcurrentDictionary<string, Kayit> _aktif = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<OturumKaydiServisi> _logger;
    private readonly WebDavIstemci _webdav;
    private readonly Timer _zamanlayici;
    private readonly SemaphoreSlim _turKilidi = new(1, 1);

    private volatile bool _acik;
    private bool _bildir;
    private int _saniye = 2;
    private string _arsiv = "";
    private DateTime _ayarZamani = DateTime.MinValue;

    public OturumKaydiServisi(IWebHostEnvironment env, IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        AgentSessionManager sessions, IHubContext<MeshBridgeHub> hub, ILogger<OturumKaydiServisi> logger, WebDavIstemci webdav)
    {
        _webdav = webdav;
        _kok = Path.Combine(env.ContentRootPath, "App_Data", "OturumKayitlari");
        _dbFactory = dbFactory;
        _sessions = sessions;
        _hub = hub;
        _logger = logger;
        _zamanlayici = new Timer(_ => _ = TurAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3));
    }

    public void Dispose() => _zamanlayici.Dispose();

    public bool KayitSuruyorMu(string agentId) => !string.IsNullOrEmpty(agentId) && _aktif.ContainsKey(agentId);

    /// <summary>Akıştan gelen kareyi, kare aralığı dolduysa kayda yazar.</summary>
    public void KareyiIsle(string agentId, byte[] jpeg)
    {
        if (!_aktif.TryGetValue(agentId, out var k) || jpeg.Length == 0) return;
        lock (k)
        {
            var simdi = DateTime.UtcNow;
            if ((simdi - k.SonKare).TotalSeconds < _saniye) return;
            try
            {
                var klasor = Path.Combine(_kok, k.Klasor);
                Directory.CreateDirectory(klasor);
                File.WriteAllBytes(Path.Combine(klasor, $"{k.Kare + 1:D6}.jpg"), jpeg);
                k.SonKare = simdi;
                k.Kare++;
                k.Boyut += jpeg.Length;
                k.Degisti = true;
            }
            catch (Exception ex) { _logger.LogWarning(ex, "[KAYIT] Kare yazılamadı: {Klasor}", k.Klasor); }
        }
    }

    public async Task<(bool Saglar, string Sebep)> IzinVarMiAsync(string agentId, CancellationToken ct)
    {
        await AyarlariOkuAsync(ct, zorla: true);
        if (!_acik) return (false, "Ekran kaydı ayarlardan kapalı (Ayarlar → Uzak Bağlantı).");
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ajan = await db.Agents.AsNoTracking().Where(a => a.AgentId == agentId).Select(a => new { a.FacilityId }).FirstOrDefaultAsync(ct);
        if (ajan == null) return (false, "Bilgisayar bulunamadı.");
        if (!await TesisIzinliAsync(db, ajan.FacilityId, ct))
            return (false, "Bu bilgisayarın tesisinde ekran kaydına izin verilmemiş (Tesisler → Ekran kaydına izin ver).");
        return (true, _bildir
            ? "Uzak bağlantı kaydedilir; kullanıcıya kayıt bildirimi gösterilir."
            : "Uzak bağlantı kaydedilir.");
    }

    /// <summary>Arşive taşınmış kaydı okumadan önce yerel klasöre geri getirir.</summary>
    public async Task KlasorHazirlaAsync(string folder, CancellationToken ct)
    {
        if (!GuvenliAd(folder)) return;
        var yerel = Path.Combine(_kok, folder);
        if (Directory.Exists(yerel)) return;
        await AyarlariOkuAsync(ct);
        var arsivde = string.IsNullOrWhiteSpace(_arsiv) ? "" : Path.Combine(_arsiv, folder);
        if (arsivde.Length > 0 && Directory.Exists(arsivde)) { await Task.Run(() => Kopyala(arsivde, yerel), ct); return; }
        // WebDAV'a yüklenmiş kayıt (WebDavKayitKlasor) kare kare geri indirilir.
        var webdav = await _webdav.KlasorAsync(WebDavIstemci.AnahtarKayitKlasor, ct);
        if (webdav.Length == 0) return;
        foreach (var (ad, _) in await _webdav.ListeleAsync(webdav + "/" + folder, ct))
            await _webdav.IndirAsync($"{webdav}/{folder}/{ad}", Path.Combine(yerel, ad), ct);
    }

    /// <summary>Kayıt klasöründeki kare dosyalarının adları, sırayla.</summary>
    public static List<string> Kareler(string folder)
    {
        if (!GuvenliAd(folder)) return new();
        var yol = Path.Combine(_kok, folder);
        if (!Directory.Exists(yol)) return new();
        return Directory.GetFiles(yol, "*.jpg").Select(Path.GetFileName).OfType<string>()
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>Kare dosyasının güvenli tam yolu; ad geçersizse ya da dosya yoksa null.</summary>
    public static string? KareYolu(string folder, string file)
    {
        if (!GuvenliAd(folder) || !GuvenliAd(file) || !file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) return null;
        var yol = Path.Combine(_kok, folder, file);
        return File.Exists(yol) ? yol : null;
    }

    public async Task HerYerdenSilAsync(string folder, CancellationToken ct)
    {
        if (!GuvenliAd(folder)) return;
        await AyarlariOkuAsync(ct);
        var yerel = Path.Combine(_kok, folder);
        if (Directory.Exists(yerel)) Directory.Delete(yerel, true);
        if (!string.IsNullOrWhiteSpace(_arsiv))
        {
            var arsivde = Path.Combine(_arsiv, folder);
            if (Directory.Exists(arsivde)) Directory.Delete(arsivde, true);
        }
        var webdav = await _webdav.KlasorAsync(WebDavIstemci.AnahtarKayitKlasor, ct);
        if (webdav.Length > 0) await _webdav.SilAsync(webdav + "/" + folder, ct);
    }

    public static string Boyut(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", Tr) + " KB",
        < 1024L * 1024 * 1024 => (bytes / 1024.0 / 1024).ToString("0.#", Tr) + " MB",
        _ => (bytes / 1024.0 / 1024 / 1024).ToString("0.##", Tr) + " GB",
    };

    /// <summary>Saklama süresi dolan kayıtları (satır + kareler, yerel ve arşiv) siler.</summary>
    public async Task EskileriSilAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var gunAyar = await db.AppSettings.AsNoTracking().Where(s => s.Key == "OturumKaydiSaklamaGun")
            .Select(s => s.Value).FirstOrDefaultAsync(ct);
        int gun = int.TryParse(gunAyar, out var g) && g > 0 ? g : 30;
        var sinir = DateTimeOffset.UtcNow.AddDays(-gun);
        var eskiler = await db.OturumKayitlari.Where(k => k.StartedAt < sinir && k.EndedAt != null).ToListAsync(ct);
        foreach (var k in eskiler)
        {
            try { await HerYerdenSilAsync(k.Folder, ct); }
            catch (Exception ex) { _logger.LogWarning(ex, "[KAYIT] Klasör silinemedi: {Klasor}", k.Folder); continue; }
            db.OturumKayitlari.Remove(k);
        }
        await db.SaveChangesAsync(ct);
        if (eskiler.Count > 0) _logger.LogInformation("[KAYIT] {Adet} eski ekran kaydı silindi ({Gun} gün)", eskiler.Count, gun);

        // Arşivden okunmak için geri getirilmiş yerel kopyalar bir gün sonra bırakılır.
        if (string.IsNullOrWhiteSpace(_arsiv) || !Directory.Exists(_kok)) return;
        var bitenler = (await db.OturumKayitlari.AsNoTracking().Where(k => k.EndedAt != null).Select(k => k.Folder).ToListAsync(ct)).ToHashSet();
        foreach (var d in Directory.GetDirectories(_kok))
        {
            var ad = Path.GetFileName(d);
            if (bitenler.Contains(ad) && !_aktif.Values.Any(a => a.Klasor == ad)
                && Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-1) && Directory.Exists(Path.Combine(_arsiv, ad)))
                try { Directory.Delete(d, true); } catch { }
        }
    }

    // ------------------------------------------------------------------

    private async Task TurAsync()
    {
        if (!await _turKilidi.WaitAsync(0)) return;
        try
        {
            await AyarlariOkuAsync(CancellationToken.None);
            var izlenen = _acik
                ? _sessions.GetRemotelyControlledAgentIds().Where(id => _sessions.GetViewerConnectionIds(id).Count > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>();

            foreach (var id in izlenen.Where(id => !_aktif.ContainsKey(id)))
                await BaslatAsync(id);
            foreach (var (id, k) in _aktif.ToArray())
            {
                if (!izlenen.Contains(id)) await BitirAsync(id, k);
                else if (k.Degisti) await YazAsync(k, null);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[KAYIT] Kayıt turu başarısız"); }
        finally { _turKilidi.Release(); }
    }

    private async Task BaslatAsync(string agentId)
    {
        var oturum = _sessions.GetRemoteSession(agentId);
        var izleyici = oturum?.Viewers.FirstOrDefault();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tesis = await db.Agents.AsNoTracking().Where(a => a.AgentId == agentId).Select(a => a.FacilityId).FirstOrDefaultAsync();
        if (!await TesisIzinliAsync(db, tesis, CancellationToken.None)) return;
        var kayit = new OturumKaydiEntity
        {
            AgentId = agentId,
            MachineName = _sessions.GetMachineName(agentId) ?? agentId,
            FacilityId = tesis,
            StartedBy = Kisalt(izleyici?.Kullanici is { Length: > 0 } ku ? ku : izleyici?.GorunenAd ?? "", 128),
            RemoteUser = Kisalt(_sessions.Get(agentId)?.ActiveUser ?? "", 128),
            Folder = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}_{new string(agentId.Where(char.IsLetterOrDigit).Take(40).ToArray())}",
        };
        db.OturumKayitlari.Add(kayit);
        await db.SaveChangesAsync();
        Directory.CreateDirectory(Path.Combine(_kok, kayit.Folder));
        _aktif[agentId] = new Kayit { Id = kayit.Id, Klasor = kayit.Folder };
        _logger.LogInformation("[KAYIT] Ekran kaydı başladı: #{Id} {Makine} ({Kim})", kayit.Id, kayit.MachineName, kayit.StartedBy);

        if (_bildir && _sessions.GetConnectionId(agentId) is { } baglanti)
            try
            {
                await _hub.Clients.Client(baglanti).SendAsync("ShowAdminMessage", 0, "Ekran Kaydı",
                    "Bu uzak bağlantı oturumu kayıt altına alınıyor.", "info");
            }
            catch (Exception ex) { _logger.LogDebug(ex, "[KAYIT] Kullanıcıya bildirim gönderilemedi"); }
    }

    private async Task BitirAsync(string agentId, Kayit k)
    {
        _aktif.TryRemove(agentId, out _);
        await YazAsync(k, DateTimeOffset.UtcNow);
        _logger.LogInformation("[KAYIT] Ekran kaydı bitti: #{Id} ({Kare} kare, {Boyut})", k.Id, k.Kare, Boyut(k.Boyut));
        var arsiv = _arsiv;
        var webdav = await _webdav.KlasorAsync(WebDavIstemci.AnahtarKayitKlasor);
        if (string.IsNullOrWhiteSpace(arsiv) && webdav.Length == 0) return;
        _ = Task.Run(async () =>
        {
            var yerel = Path.Combine(_kok, k.Klasor);
            try
            {
                if (!Directory.Exists(yerel)) return;
                var tasindi = false;
                if (webdav.Length > 0)
                {
                    // Yükleme yarım kalırsa kayıt yerelde korunur.
                    var s = await _webdav.KlasorYukleAsync(webdav + "/" + k.Klasor, yerel);
                    if (!s.Basarili) _logger.LogWarning("[KAYIT] WebDAV'a yüklenemedi, kayıt yerelde kaldı: {Klasor} ({Hata})", k.Klasor, s.Mesaj);
                    tasindi = s.Basarili;
                }
                if (!string.IsNullOrWhiteSpace(arsiv)) { Kopyala(yerel, Path.Combine(arsiv, k.Klasor)); tasindi = true; }
                if (tasindi) Directory.Delete(yerel, true);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "[KAYIT] Arşive taşınamadı, kayıt yerelde kaldı: {Klasor}", k.Klasor); }
        });
    }

    private async Task YazAsync(Kayit k, DateTimeOffset? bitis)
    {
        int kare; long boyut;
        lock (k) { kare = k.Kare; boyut = k.Boyut; k.Degisti = false; }
        await using var db = await _dbFactory.CreateDbContextAsync();
        var satir = await db.OturumKayitlari.FirstOrDefaultAsync(x => x.Id == k.Id);
        if (satir == null) return;
        satir.FrameCount = kare;
        satir.SizeBytes = boyut;
        if (bitis != null) satir.EndedAt = bitis;
        await db.SaveChangesAsync();
    }

    private async Task AyarlariOkuAsync(CancellationToken ct, bool zorla = false)
    {
        if (!zorla && DateTime.UtcNow - _ayarZamani < TimeSpan.FromSeconds(30)) return;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var a = await db.AppSettings.AsNoTracking().Where(s => s.Key.StartsWith("OturumKaydi"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        _acik = a.GetValueOrDefault("OturumKaydiAcik")?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        _bildir = a.GetValueOrDefault("OturumKaydiKullaniciyaBildir")?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        _saniye = int.TryParse(a.GetValueOrDefault("OturumKaydiSaniye"), out var s) ? Math.Clamp(s, 1, 60) : 2;
        _arsiv = a.GetValueOrDefault("OturumKaydiArsivYolu")?.Trim() ?? "";
        _ayarZamani = DateTime.UtcNow;
    }

    private static async Task<bool> TesisIzinliAsync(MerkezKontrolDbContext db, int? tesisId, CancellationToken ct)
        => tesisId is { } t && await db.Facilities.AsNoTracking().AnyAsync(f => f.Id == t && f.RecordingEnabled, ct);

    private static void Kopyala(string kaynak, string hedef)
    {
        Directory.CreateDirectory(hedef);
        foreach (var f in Directory.GetFiles(kaynak))
            File.Copy(f, Path.Combine(hedef, Path.GetFileName(f)), true);
    }

    private static bool GuvenliAd(string? ad)
        => !string.IsNullOrWhiteSpace(ad) && ad == Path.GetFileName(ad) && ad != "." && ad != ".."
           && ad.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !ad.Contains('\\');

    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n];
}
