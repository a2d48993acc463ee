using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.Masaustu;

/// <summary>
/// Merkez'in masaüstü şablonunu PC'ye uygular: duvar kâğıdı ve kilit ekranı.
///
/// HKLM'e yazmak için SYSTEM gerekir; ajan da SYSTEM olarak çalıştığı için doğrudan
/// yapabiliyor. Ama kullanıcı oturum kapalıyken SYSTEM'ın "kendi masaüstü" yok, orada
/// gösterecek bir şey olmuyor. Onun için: bir de yazıp kullanıcı oturumundaki
/// MerkezKontrol.Tray bunu etkinleştiriyor (kilit ekranı SYSTEM'ın işi olarak kalıyor).
/// </summary>
public sealed class MasaustuServisi
{
    // Bayrak exe'nin yanında.
    public static readonly string RefreshFlagPath = Path.Combine(ExeDir, "masaustu_refresh.flag");
    public static readonly string PolitikaDosyasi = Path.Combine(OrtakKlasor, "masaustu_politika.json");
    public static readonly string ArkaPlanDosyasi = Path.Combine(OrtakKlasor, "masaustu_arkaplan.img");

    /// <summary>
    /// Duvar kâğıdını uygulayan bileşen buraya sonuç bırakır. Böylece Merkez'deki
    /// "duvar kâğıdı başarısız olmuş" kırmızı kartı aslında ölü bir kayıttan değil,
    /// gerçek bir sonuçtan besleniyor — durum değiştiğinde kart geri dönüyor.
    /// </summary>
    public static readonly string SonucDosyasi = Path.Combine(OrtakKlasor, "masaustu_sonuc.json");

    private static string ExeDir =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    private static string OrtakKlasor
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "MerkezKontrol", "Masaustu");
    private static string KilitGorseli => Path.Combine(OrtakKlasor, "kilit.jpg");

    // Bayrak ve yenileme zamanı bu aralıkla yoklanır.
    private static readonly TimeSpan BeklemeAraligi = TimeSpan.FromSeconds(60);

    // Politika çekilemediğinde (sunucu kapalı) yeniden denemek için bekleme süresi.
    // Öncesinde tüm bekleme hep YenilemeDakika'ydı: sunucuya ilk ulaşılamadıysa
    // masaüstü uygulama 30 dakika hiç denenmiyordu.
    private static readonly TimeSpan HataSonrasiBekleme = TimeSpan.FromMinutes(1);

    private readonly ILogger _logger;
    private readonly string _sunucu;
    private readonly string _ajanId;
    private readonly string _ajanAnahtari;
    private readonly Func<string, string> _degerBul;

    private MasaustuPolitikasi? _politika;
    private string _uygulananImza = "";
    private string _sonUygulanan = "";
    private string _sonHata = "";
    private bool _sonCekmeBasarili;
    private bool _arkaPlanIndirilemedi;
    private bool _kilitAyarlandi;

    // Sunucu kurulumlarında (Exchange/RDS) masaüstü politikası UYGULANMAZ.
    // Neden: Windows Server'da HKLM duvar kâğıdı oturum açan herkese uygulanıyor —
    // Exchange script'lerini yönetici çalıştırdığı için Explorer onun masaüstünü
    // yeniledi ve sunucu fabrika masaüstüyle açıldı; RDS'te tüm kullanıcılara yayılır.
    private readonly bool _sunucuIsletimSistemi = SunucuMu();

    public MasaustuServisi(ILogger logger, string sunucuUrl, string ajanId, string ajanAnahtari,
        Func<string, string> degerBul)
    {
        _logger = logger;
        _sunucu = sunucuUrl.TrimEnd('/');
        _ajanId = ajanId;
        _ajanAnahtari = ajanAnahtari;
        _degerBul = degerBul;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        if (_sunucuIsletimSistemi)
        {
            _logger.LogInformation("[MASAUSTU] Windows Server: masaüstü politikası uygulanmaz");
            _sonUygulanan = "sunucu";
            // This sends one request with _sonUygulanan set to "sunucu" so the central server can
            // record the state. Any failure is ignored and the loop is never entered on server
            // systems.
            try { await TurBildirAsync(ct); } catch { }   // Merkez'e "sunucu" diye anlat
            return;
        }

        Directory.CreateDirectory(OrtakKlasor);
        // A cached enabled template is applied before the first fetch, so an unreachable server at
        // startup does not blank the lock screen.
        OnbellektenBasla();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var istenen = BayrakVarMi();
                // The refresh interval falls back to 30 minutes until a policy has been received.
                var aralik = _politika?.YenilemeDakika ?? 30;

                // Son deneme başarısızsa HataSonrasiBekleme, başarılıysa YenilemeDakika.
                // Bayrak varsa bekleme beklenmeden hemen denenir.
                var bekleme = _sonCekmeBasarili
                    ? TimeSpan.FromMinutes(aralik)
                    : HataSonrasiBekleme;

                // Both conditions are needed: the refresh flag forces an immediate attempt, and
                // the elapsed check uses _sonCekme starting at DateTime.MinValue, so the very
                // first pass always fetches. With YenilemeDakika 30 and a successful last fetch,
                // the next fetch comes about 30 minutes later, checked every 60 seconds.
                if (istenen || DateTime.UtcNow - _sonCekme > bekleme)
                {
                    // The timestamp is set before the fetch, so a slow or failing fetch still
                    // counts as an attempt and the next retry waits HataSonrasiBekleme from its
                    // start.
                    _sonCekme = DateTime.UtcNow;
                    _sonCekmeBasarili = await TurAsync(ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[MASAUSTU] Tur başarısız");
            }

            try { await Task.Delay(BeklemeAraligi, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private DateTime _sonCekme = DateTime.MinValue;

    private bool BayrakVarMi()
    {
        try
        {
            if (!File.Exists(RefreshFlagPath)) return false;
            // The flag is consumed when it is seen, so one flag triggers exactly one immediate
            // fetch. If the delete fails, no refresh is requested.
            File.Delete(RefreshFlagPath);
            return true;
        }
        catch { return false; }
    }

    /// <returns>
    /// Sunucudan BAŞARIYLA cevap alındı mı? Alındıysa (uygulanan şablon olsun ya da
    /// "bugün için şablon yok" olsun) durum bilinen demektir; alınamadıysa false.
    ///
    /// false döndüğünde ana döngü HataSonrasiBekleme ile sıkça yeniden dener.
    /// </returns>
    private async Task<bool> TurAsync(CancellationToken ct)
    {
        var politika = await PolitikayiCekAsync(ct);
        if (politika is null)
        {
            // "Ulaşılamadı" diye bir cevap yok — zaten son bilinen durumda kalıyoruz.
            // Bunu gürültü yapmadan, ama sessizce de değil yapıyoruz.
            if (_sonCekmeBasarili || _sonCekme == DateTime.MinValue)   // loop'a her döngü düşülüyor — mesaj seli
                _logger.LogWarning("[MASAUSTU] Politika sunucudan alınamadı; {Sn} saniye sonra yeniden denenecek.", (int)HataSonrasiBekleme.TotalSeconds);
            return false;
        }
        _politika = politika;

        if (!politika.Etkin)
        {
            // GeriAl runs on every disabled response, not just the first. It is idempotent because
            // KilidiGeriAl exits unless BizYazdik is set, and per-user state files are deleted
            // after being restored.
            GeriAl();
            // Önbelleği de sil: kalmışsa sonraki bir açılışta kapatılan şablon yeniden yüklenirdi.
            try { if (File.Exists(OnbellekDosyasi)) File.Delete(OnbellekDosyasi); } catch { }
            // Tray'ın önizlemesi için YEREL politika ŞİMDİ de yazılır.
            YerelPolitikayiYaz(politika);
            _sonUygulanan = "yok";
            _sonHata = "";
            // Devre dışı kalma sebebi loga yazılır.
            _logger.LogInformation("[MASAUSTU] Uygulanacak şablon yok: {Sebep}",
                string.IsNullOrWhiteSpace(politika.Mesaj) ? "(sunucu sebep bildirmedi)" : politika.Mesaj);
            return true;
        }

        // Arka plan yalnız imza değiştiğinde iner
        _arkaPlanIndirilemedi = false;
        if (politika.Imza != _uygulananImza)
        {
            if (politika.ArkaPlanVar)
            {
                await ArkaPlaniIndirAsync(politika.SablonId, ct);
            }
            else
            {
                // Şablonda arka plan YOK — ama eski dosya durabiliyordu. Artık yok: sil.
                try { File.Delete(ArkaPlanDosyasi); } catch { }
            }
        }

        _sonHata = "";
        if (politika.KilitEkraniAcik) KilitEkraniniAyarla(politika);
        else KilidiGeriAl();
        var kilitHata = _sonHata;

        YerelPolitikayiYaz(politika);
        OnbellegeYaz(politika);

        if (!_arkaPlanIndirilemedi) _uygulananImza = politika.Imza;
        // Sonucu Merkez de bilsin; sonraki politika isteğinde bildirilir.
        var uygulananlar = new List<string>();
        if (politika.KilitEkraniAcik && _kilitAyarlandi) uygulananlar.Add("kilit");
        // "kilit", "kilit+duvar"; duvar kâğıdı başarısızsa nedeni _sonHata'da.
        if (politika.DuvarKagidiAcik)
        {
            // The wallpaper result comes from the session component's file, not from this process.
            // It is read only when the template enables wallpaper; otherwise any earlier error is
            // cleared.
            var (tok, hata) = DuvarKagidiSonucu();
            if (tok.Length > 0) uygulananlar.Add(tok);
            _sonHata = kilitHata.Length > 0 && hata.Length > 0 ? kilitHata + "; " + hata : kilitHata + hata;
        }
        else _sonHata = kilitHata;
        // Example: lock screen on and wallpaper applied gives "kilit+duvar". Lock screen off with
        // the wallpaper failing gives "yok", and the reason travels separately in _sonHata.
        _sonUygulanan = uygulananlar.Count > 0 ? string.Join('+', uygulananlar) : "yok";
        return true;
    }

    /// <summary>Duvar kâğıdı uygulayıcısı (oturumdaki ajan) yazdığı sonucu döndürür.</summary>
    private static (string Uygulanan, string Hata) DuvarKagidiSonucu()
    {
        try
        {
            if (!File.Exists(SonucDosyasi))
                // Henüz hiç sonuç yok → gösterilecek bir şey yok
                return ("", "Kullanıcı oturumunda ajan duvar kâğıdını henüz uygulamadı (oturum açık değil ya da etkileşimli ajan çalışmıyor olabilir).");

            var yazilma = File.GetLastWriteTimeUtc(SonucDosyasi);
            var s = JsonSerializer.Deserialize<DuvarSonucu>(File.ReadAllText(SonucDosyasi));
            if (s is null) return ("", "Duvar kâğıdı sonucu okunamadı.");

            // Eski sonuç GERÇEK sonucu ezmesin: ajan kapandıysa en son yazılan değer kalıyordu.
            if (DateTime.UtcNow - yazilma > TimeSpan.FromHours(1))
                return ("", $"Duvar kâğıdı bilgisi eski ({yazilma:dd.MM.yyyy HH:mm} UTC); " +
                            "kullanıcı oturumunda ajan çalışmıyor olabilir.");

            return s.Uygulandi ? ("duvar", "") : ("", s.Sebep ?? "Duvar kâğıdı uygulanamadı.");
        }
        catch (Exception ex)
        {
            return ("", "Duvar kâğıdı sonucu okunamadı: " + HataCevirici.Turkce(ex));
        }
    }

    private async Task<MasaustuPolitikasi?> PolitikayiCekAsync(CancellationToken ct)
    {
        try
        {
            // A fresh client is created per request with a 30-second timeout. Any failure,
            // including a timeout, returns null and is handled as an unreachable server.
            using var istemci = new HttpClient(AgentTlsPolicy.Apply(new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrEmpty(_ajanAnahtari))
                istemci.DefaultRequestHeaders.Add("X-Agent-Secret", _ajanAnahtari);

            var url = $"{_sunucu}/api/Masaustu/agent-policy?agentId={Uri.EscapeDataString(_ajanId)}" +
                      $"&uygulanan={Uri.EscapeDataString(_sonUygulanan)}" +
                      $"&imza={Uri.EscapeDataString(_uygulananImza)}";
            // The error parameter is added only when there is an error, so an empty value never
            // reaches the server.
            if (!string.IsNullOrEmpty(_sonHata))
                url += "&hata=" + Uri.EscapeDataString(_sonHata);

            return await istemci.GetFromJsonAsync<MasaustuPolitikasi>(url, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("[MASAUSTU] Politika çekilemedi: {Hata}", ex.Message);
            return null;
        }
    }

    private async Task ArkaPlaniIndirAsync(int sablonId, CancellationToken ct)
    {
        try
        {
            using var istemci = new HttpClient(AgentTlsPolicy.Apply(new HttpClientHandler())) { Timeout = TimeSpan.FromMinutes(2) };
            if (!string.IsNullOrEmpty(_ajanAnahtari))
                istemci.DefaultRequestHeaders.Add("X-Agent-Secret", _ajanAnahtari);

            var veri = await istemci.GetByteArrayAsync(
                $"{_sunucu}/api/Masaustu/arka-plan/{sablonId}?agentId={Uri.EscapeDataString(_ajanId)}", ct);
            // An empty response keeps the existing background instead of replacing it with a
            // zero-byte file.
            if (veri.Length == 0) return;

            Directory.CreateDirectory(OrtakKlasor);
            // The file is written to a temporary name and then moved, so a reader never sees a
            // half-written image. If the download throws, the previous background stays in place.
            var gecici = ArkaPlanDosyasi + ".tmp";
            await File.WriteAllBytesAsync(gecici, veri, ct);
            if (File.Exists(ArkaPlanDosyasi)) File.Delete(ArkaPlanDosyasi);
            File.Move(gecici, ArkaPlanDosyasi);
        }
        catch (Exception ex)
        {
            _arkaPlanIndirilemedi = true;
            _logger.LogWarning("[MASAUSTU] Arka plan indirilemedi: {Hata}", ex.Message);
        }
    }

    private static string OnbellekDosyasi => Path.Combine(OrtakKlasor, "masaustu_onbellek.json");

    /// <summary>
    /// Son uygulanan politikayı diske yaz.
    /// Böylece ajan ilk politika cevabını almadan önce çökerse/yeniden açılırsa kilit
    /// ekranı şablonu kaybolmaz: ajan ayağa kalkar kalkmaz önbellekten geri yükler
    /// (bkz. OnbellektenBasla).
    /// </summary>
    private void OnbellegeYaz(MasaustuPolitikasi p)
    {
        try
        {
            Directory.CreateDirectory(OrtakKlasor);
            File.WriteAllText(OnbellekDosyasi, JsonSerializer.Serialize(p));
        }
        catch (Exception ex)
        {
            _logger.LogDebug("[MASAUSTU] Önbellek yazılamadı: {Hata}", ex.Message);
        }
    }

    /// <summary>
    /// Ajan açılır açılmaz önceki politikayı (varsa) yürürlüğe koy.
    /// Ağ/sunucu henüz hazır değilken bile eski görünüm yerinde kalmalı —
    /// boş bırakmak "şablon sıfırlandı" hatasının bizzat kendisiydi.
    /// </summary>
    private void OnbellektenBasla()
    {
        try
        {
            if (!File.Exists(OnbellekDosyasi)) return;
            var p = JsonSerializer.Deserialize<MasaustuPolitikasi>(File.ReadAllText(OnbellekDosyasi));
            // A disabled cached policy is ignored. The disabled branch of TurAsync also deletes
            // the cache.
            if (p is null || !p.Etkin) return;
            _politika = p;
            YerelPolitikayiYaz(p);
            if (p.KilitEkraniAcik) KilitEkraniniAyarla(p);
            _logger.LogInformation("[MASAUSTU] Son bilinen şablon önbellekten yürürlüğe kondu (sunucu henüz sorulmadı).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Önbellek okunamadı: {Hata}", ex.Message);
        }
    }

    private void YerelPolitikayiYaz(MasaustuPolitikasi p)
    {
        try
        {
            Directory.CreateDirectory(OrtakKlasor);
            File.WriteAllText(PolitikaDosyasi, JsonSerializer.Serialize(p));
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Yerel politika yazılamadı: {Hata}", ex.Message);
        }
    }

    private void KilitEkraniniAyarla(MasaustuPolitikasi p)
    {
        try
        {
            _kilitAyarlandi = false;
            var arka = File.Exists(ArkaPlanDosyasi) ? ArkaPlanDosyasi : null;
            // Rendering comes before any registry write. If the image cannot be drawn, the lock
            // screen setting stays as it was rather than pointing at a missing or stale file.
            if (!MasaustuCizici.Ciz(
                    p, arka, KilitGorseli,
                    1920, 1080,
                    _degerBul, m => _logger.LogWarning("[MASAUSTU] {Mesaj}", m)))
                return;

            using var anahtar = Registry.LocalMachine.CreateSubKey(CspKoku, true);
            if (anahtar is null) return;

            var mevcut = anahtar.GetValue("LockScreenImagePath") as string;

            var durum = DurumuOku();

            // The image is left alone only when another value is present, our state file does not
            // claim it, and it is not our own path. A leftover KilitGorseli value with a lost
            // state file is still treated as ours and overwritten.
            if (!string.IsNullOrWhiteSpace(mevcut)
                && !durum.BizYazdik
                && !string.Equals(mevcut, KilitGorseli, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("[MASAUSTU] Kilit ekranı başka bir politikayla ayarlanmış, dokunulmadı");
                return;
            }

            anahtar.SetValue("LockScreenImagePath", KilitGorseli, RegistryValueKind.String);
            anahtar.SetValue("LockScreenImageUrl", KilitGorseli, RegistryValueKind.String);
            anahtar.SetValue("LockScreenImageStatus", 1, RegistryValueKind.DWord);

            // The state file records that this agent owns the registry values. KilidiGeriAl later
            // deletes them only when this flag is set and the path still matches Gorsel.
            DurumuYaz(new KilitDurumu { BizYazdik = true, Gorsel = KilitGorseli });
            _kilitAyarlandi = true;
        }
        catch (Exception ex)
        {
            _sonHata = "Kilit ekranı: " + HataCevirici.Turkce(ex);
            _logger.LogWarning("[MASAUSTU] Kilit ekranı ayarlanamadı: {Hata}", ex.Message);
        }
    }

    // Oturum kullanıcının olduğu için ajan duvar kâğıdının sonucunu doğrudan göremiyor;
    // oturumdaki bileşen sonucu SonucDosyasi'na yazıyor ve biz onu okuyoruz.
    // Merkez'in Masaüstü sayfasındaki "duvar kâğıdı başarısız olmuş" kırmızı kartı
    // buna dayanıyor.
    private sealed class DuvarSonucu
    {
        public bool Uygulandi { get; set; }
        public string? Sebep { get; set; }
        public string? Imza { get; set; }
    }

    private async Task TurBildirAsync(CancellationToken ct) => await PolitikayiCekAsync(ct);

    private void KilidiGeriAl()
    {
        var durum = DurumuOku();
        if (!durum.BizYazdik) return;

        try
        {
            using var anahtar = Registry.LocalMachine.OpenSubKey(CspKoku, true);
            if (anahtar is not null)
            {
                // Üstüne yazılmışsa elleme
                if (string.Equals(anahtar.GetValue("LockScreenImagePath") as string, durum.Gorsel,
                        StringComparison.OrdinalIgnoreCase))
                {
                    anahtar.DeleteValue("LockScreenImagePath", false);
                    anahtar.DeleteValue("LockScreenImageUrl", false);
                    anahtar.DeleteValue("LockScreenImageStatus", false);
                }
            }

            DurumuYaz(new KilitDurumu());
            _logger.LogInformation("[MASAUSTU] Kilit ekranı eski hâline döndürüldü");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Kilit ekranı geri alınamadı: {Hata}", ex.Message);
        }
    }

    /// <summary>Politika kaldırıldığında / ajan durunca devreye giren temizlik.</summary>
    public void GeriAl()
    {
        KilidiGeriAl();
        // DİKKAT: sadece SİSTEM HKLM'i temizlemek yetmez. Kullanıcı DALLARINDA da duvar
        // kâğıdı kalıyordu → "geri alınca eski şablon yine geliyordu".
        KullanicilarinDuvarKagidiniIadeEt();
        // A disabled local policy is written for the tray component. This happens only if the
        // folder already exists, so cleanup never creates it.
        try { if (Directory.Exists(OrtakKlasor)) File.WriteAllText(PolitikaDosyasi, JsonSerializer.Serialize(new MasaustuPolitikasi { Etkin = false })); } catch { }
        _uygulananImza = "";
    }

    /// <summary>
    /// Kullanıcı dallarında uygulanmış duvar kâğıdını, kullanıcının durum dosyasında
    /// kaydedilen eski değerlerle geri yazar.
    /// </summary>
    private void KullanicilarinDuvarKagidiniIadeEt()
    {
        try
        {
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                // Only domain or local user hives (S-1-5-21-) are visited. The _Classes hives,
                // which share the same SID prefix, are skipped.
                if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) ||
                    sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                var profil = ProfilYolu(sid);
                if (profil is null) continue;
                var dosya = Path.Combine(profil, "AppData", "Local", "MerkezKontrol", "masaustu_durum.json");
                if (!File.Exists(dosya)) continue;

                string? eski; string eskiStil;
                try
                {
                    using var dz = JsonDocument.Parse(File.ReadAllText(dosya));
                    // A user's wallpaper is restored only when their state file says this agent
                    // applied it. A missing or unreadable file leaves the hive untouched.
                    if (!dz.RootElement.TryGetProperty("BizUyguladik", out var b) || !b.GetBoolean()) continue;
                    eski = dz.RootElement.TryGetProperty("EskiDuvarKagidi", out var e) ? e.GetString() : "";
                    eskiStil = dz.RootElement.TryGetProperty("EskiStil", out var s) ? s.GetString() ?? "" : "";
                }
                catch { continue; }

                try
                {
                    using var anahtar = Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop", true);
                    if (anahtar is null) continue;
                    // A missing earlier wallpaper is written as an empty string, which clears the
                    // wallpaper value rather than keeping the template.
                    anahtar.SetValue("WallPaper", eski ?? "", RegistryValueKind.String);
                    // Kayıtlı stil yoksa mevcut stil yerinde kalır.
                    if (!string.IsNullOrEmpty(eskiStil)) anahtar.SetValue("WallpaperStyle", eskiStil);
                    _logger.LogInformation("[MASAUSTU] {Sid} için duvar kâğıdı iade edildi", sid);
                }
                catch { }
                // The state file is deleted even when the registry write failed, so a later GeriAl
                // does not retry this user.
                try { File.Delete(dosya); } catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Kullanıcı duvar kâğıtları iade edilemedi: {Hata}", ex.Message);
        }
    }

    private static string? ProfilYolu(string sid)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
            return k?.GetValue("ProfileImagePath") as string;
        }
        catch { return null; }
    }

    private const string CspKoku = @"SOFTWARE\Microsoft\PolicyManager\current\device\Personalization";

    /// <summary>ProductType "WinNT" değilse işletim sistemi sunucudur.</summary>
    private static bool SunucuMu()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\ProductOptions");
            var deger = k?.GetValue("ProductType") as string;
            // A missing ProductType or a registry error counts as a workstation, so the policy
            // still applies in those cases.
            return deger is not null && !deger.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static KilitDurumu DurumuOku()
    {
        try
        {
            if (!File.Exists(DurumDosyasi)) return new KilitDurumu();
            // Any missing, unreadable or null state reads as "not written by us". This makes the
            // removal paths conservative.
            return JsonSerializer.Deserialize<KilitDurumu>(File.ReadAllText(DurumDosyasi)) ?? new KilitDurumu();
        }
        catch { return new KilitDurumu(); }
    }

    private static void DurumuYaz(KilitDurumu d)
    {
        try
        {
            Directory.CreateDirectory(OrtakKlasor);
            File.WriteAllText(DurumDosyasi, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    private static string DurumDosyasi => Path.Combine(OrtakKlasor, "kilit_durum.json");

    private sealed class KilitDurumu
    {
        public bool BizYazdik { get; set; }
        public string Gorsel { get; set; } = "";
    }
}
