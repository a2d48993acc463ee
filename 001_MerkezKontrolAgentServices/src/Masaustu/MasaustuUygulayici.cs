using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.Masaustu;

/// <summary>
/// Panelden gelen masaüstü politikasını uygular: yeni görünümü bir görsel dosyası olarak üretir, mevcut
/// duvar kâğıdını kaydedip yenisini duvar kâğıdı yapar. Kapalıysa / bilgi yoksa
/// özgün duvar kâğıdını geri verir (hiçbir şey silinmez). En iyi çaba: imza değişmedikçe yeniden çizilmez.
/// </summary>
public sealed class MasaustuUygulayici
{
    private const int SPI_SETDESKWALLPAPER = 20;
    private const int SPIF_UPDATEINIFILE = 0x01;
    private const int SPIF_SENDCHANGE = 0x02;

    private readonly ILogger _logger;
    private readonly Func<string, string> _degerBul;
    private sealed class Durum
    {
        public bool BizUyguladik { get; set; }
        public string EskiDuvarKagidi { get; set; } = "";
        public string EskiStil { get; set; } = "";
        public string EskiDoldur { get; set; } = "";
        // Spotlight ilkesini biz koyduysak geri alırken yalnız onu kaldırmak için.
        public bool SpotlightiBizKapattik { get; set; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

    private static string KullaniciKlasor
    {
        get
        {
            if (!OturumKullanicisi.SistemHesabi)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MerkezKontrol");
            }
            var sid = OturumKullanicisi.Sid();
            var profil = sid == null ? null : OturumKullanicisi.ProfilYolu(sid);
            return profil != null
                ? Path.Combine(profil, "AppData", "Local", "MerkezKontrol")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MerkezKontrol", "Masaustu");
        }
    }

    /// <summary>
    /// This legacy single-file name is recognised as ours and deleted, but never written.
    /// </summary>
    private static string Hedef => Path.Combine(KullaniciKlasor, "masaustu.jpg");

    // Yumuşak geçiş: iki ad birbirini dönüşümlü kullanır — Windows dosyayı önbelleğe aldığı için
    // aynı ada yeniden kurmak çalışmıyordu.
    private static string HedefA => Path.Combine(KullaniciKlasor, "masaustu-a.jpg");
    private static string HedefB => Path.Combine(KullaniciKlasor, "masaustu-b.jpg");

    private static string SiradakiHedef()
    {
        try
        {
            using var anahtar = OturumKullanicisi.MasaustuAnahtari(false);
            var mevcut = anahtar?.GetValue("WallPaper") as string ?? "";
            // Alternates between the A and B files based on the current WallPaper value. Any other
            // value, or none, picks A.
            return mevcut.Equals(HedefA, StringComparison.OrdinalIgnoreCase) ? HedefB : HedefA;
        }
        catch
        {
            return HedefA;
        }
    }

    private static bool BizimDosya(string yol) =>
        yol.Equals(HedefA, StringComparison.OrdinalIgnoreCase)
        || yol.Equals(HedefB, StringComparison.OrdinalIgnoreCase)
        || yol.Equals(Hedef, StringComparison.OrdinalIgnoreCase);

    private static string DurumDosyasi => Path.Combine(KullaniciKlasor, "masaustu_durum.json");

    public MasaustuUygulayici(ILogger logger, Func<string, string> degerBul)
    {
        _logger = logger;
        _degerBul = degerBul;
    }

    private string _uygulananImza = "";
    private DateTime _sonCizim = DateTime.MinValue;
    private readonly List<DateTime> _geriAlmalar = new();

    // Aynı durum her döngüde günlüğe basılmasın.
    private string _sonBildirilenSebep = "(henüz bildirilmedi)";

    // false ise sonuç dosyası yazılmaz, yalnız günlüğe düşülür.
    private bool _sonucuBildir = true;

    // Duvar kâğıdını başka bir uygulamanın (BGInfo vb.) etkin tutması — panel bunu uyarı olarak gösterir.
    public string Cakisma { get; private set; } = "";
    private string _sonCakisma = "";
    private bool _politikasizBildirildi;

    public void Uygula(bool sonucuBildir = true)
    {
        _sonucuBildir = sonucuBildir;
        try
        {
            var politika = PolitikayiOku();
            if (politika == null)
            {
                if (!_politikasizBildirildi)
                {
                    _politikasizBildirildi = true;
                    _logger.LogInformation("[MASAUSTU] Bu makine icin masaustu politikasi yok (sablon atanmamis ya da henuz indirilmemis olabilir)");
                }
                SonucYaz(false, "Bu makineye şablon atanmamış ya da politika henüz indirilmemiş.");
                return;
            }
            _politikasizBildirildi = false;
            // A disabled policy or disabled wallpaper always goes through GeriAl. GeriAl does
            // nothing unless the state file says we applied.
            if (!politika.Etkin || !politika.DuvarKagidiAcik)
            {
                GeriAl();
                // Clearing the signature forces a full apply the next time the policy turns back
                // on.
                _uygulananImza = "";
                SonucYaz(false, politika.Etkin ? "Şablonda duvar kâğıdı kapalı." : (string.IsNullOrWhiteSpace(politika.Mesaj) ? "Bu makineye uygulanacak şablon yok." : politika.Mesaj));
                return;
            }

            // Grup ilkesi duvar kâğıdını kilitlerse ne resim çizilir ne Windows değiştirir — çekişip durmak yerine bekle.
            var gpo = GpoDuvarKagidi();
            // While group policy sets the wallpaper, nothing is drawn or written.
            if (gpo.Length > 0)
            {
                var gpoMesaj = $"Duvar kâğıdı grup ilkesiyle zorlanıyor ({Path.GetFileName(gpo)}); MerkezKontrol değiştiremez.";
                CakismaBildir(gpoMesaj);
                SonucYaz(false, gpoMesaj);
                return;
            }

            var (genislik, yukseklik, cizimKutulari, pencereKutulari, monitorSayisi) = CizimAlani(politika.TumMonitorler);
            // The signature covers both the policy and the screen layout, so a resolution or
            // monitor-count change forces a redraw even when the policy is unchanged.
            var imza = $"{politika.Imza}-{genislik}x{yukseklik}-{cizimKutulari.Count}-{pencereKutulari.Count}";
            // Zamana bağlı alanlar varsa yenileme süresi dolunca aynı imza olsa bile yeniden çiz.
            var sureDolmusVar = MasaustuDegerleri.ZamanaBagliVar(politika.Alanlar)
                && DateTime.UtcNow - _sonCizim >= TimeSpan.FromMinutes(Math.Clamp(politika.YenilemeDakika, 5, 1440));
            var benimki = EkrandakiBizimMi();
            if (imza == _uygulananImza && benimki && !sureDolmusVar)
            {
                // Hiçbir şey değişmedi, duvar kâğıdı da bizimki — sonucu yeniden bas.
                SonucYaz(true, null, imza);
                return;
            }

            // This counts a takeover only after we applied once this run. On the first apply the
            // previous wallpaper is foreign by definition.
            if (!benimki && _uygulananImza.Length > 0)
            {
                // BGInfo gibi başka bir uygulama duvar kâğıdını geri alıyor: dön–dur çekişmesi yerine dur.
                if (!GeriAlmaHakkiVar())
                {
                    CakismaBildir("Duvar kâğıdını başka bir uygulama sürekli geri alıyor (ör. BGInfo). Çekişmeyi büyütmemek için duruldu.");
                    SonucYaz(false, "Duvar kâğıdını başka bir uygulama sürekli geri alıyor (ör. BGInfo). Çekişmeyi büyütmemek için duruldu.");
                    return;
                }
            }

            // Under SYSTEM with no resolvable user, any registry write would go nowhere, so the
            // method stops before drawing or saving the original.
            if (OturumKullanicisi.SistemHesabi && OturumKullanicisi.Sid() == null)
            {
                // SYSTEM olarak çalışırken ayarları yazılacak kullanıcı hesabı bulunamadı;
                // kullanıcı oturum açınca yeniden denenir.
                var sebep = OturumKullanicisi.OturumAcanVar()
                    ? "Makinede oturum açık ama kullanıcı çözülemedi (ajan bu oturumda çalışmıyor olabilir)."
                    : "Makinede açık kullanıcı oturumu yok; duvar kâğıdı kullanıcı oturum açtığında uygulanır.";
                SonucYaz(false, sebep);
                return;
            }

            Directory.CreateDirectory(KullaniciKlasor);

            // Spotlight koleksiyonu açıkken masaüstü duvar kâğıdını kendisi yönetir, değişmez.
            // Açıksa ilkeyle kapat — geri alırken yalnız bizim koyduğumuz ilke kaldırılır.
            var spotlightAciktiVar = SpotlightAcik();
            if (spotlightAciktiVar)
            {
                SpotlightiKapat();
            }

            // Arka plan görseli varsa onun üzerine çiz.
            var arkaPlan = File.Exists(MasaustuServisi.ArkaPlanDosyasi) ? MasaustuServisi.ArkaPlanDosyasi : null;
            var dosya = SiradakiHedef();
            if (!MasaustuCizici.Ciz(politika, arkaPlan, dosya, genislik, yukseklik, _degerBul, m => _logger.LogWarning("[MASAUSTU] {Mesaj}", m), cizimKutulari, pencereKutulari))
            {
                SonucYaz(false, "Duvar kâğıdı görseli üretilemedi (ajan günlüğüne bakın).");
                return;
            }

            // The original is saved only after drawing succeeds, so a failed render never marks
            // the state as applied.
            EskisiniSakla();
            DuvarKagidiYap(dosya, monitorSayisi > 1);

            // Önceki duvar kâğıdı dosyasını kaldır.
            try
            {
                // The file just set is never deleted. Only the alternate and the legacy single
                // name are removed.
                var eskiAd = dosya.Equals(HedefA, StringComparison.OrdinalIgnoreCase) ? HedefB : HedefA;
                if (File.Exists(eskiAd))
                {
                    File.Delete(eskiAd);
                }
                if (File.Exists(Hedef))
                {
                    File.Delete(Hedef);
                }
            }
            catch { /* temizlik en iyi çaba */ }

            // Doğrulama: kayıttaki duvar kâğıdı hâlâ bizimki değilse başka bir şey geri almış demektir.
            if (!EkrandakiBizimMi())
            {
                var sebep = spotlightAciktiVar
                    ? "Duvar kâğıdı yazıldı ama Windows geri aldı: Windows Spotlight (Öne Çıkanlar) masaüstü arka planını yönetiyor. Kişiselleştirme > Arka plan ayarını \"Resim\" yapın; ajan bunu ilkeyle kapatmayı da dener, değişiklik oturum açılışında geçerli olur."
                    : "Duvar kâğıdı yazıldı ama Windows geri aldı: başka bir uygulama ya da ilke masaüstü arka planını yönetiyor olabilir.";
                CakismaBildir(sebep);
                SonucYaz(false, sebep, imza);
                // Keeping the signature makes the next cycle count this as a takeover and spend
                // one of the hourly retries.
                _uygulananImza = imza;
                return;
            }

            _uygulananImza = imza;
            _sonCizim = DateTime.UtcNow;
            Cakisma = "";
            _sonCakisma = "";
            SonucYaz(true, null, imza);
            _logger.LogInformation("[MASAUSTU] Duvar kâğıdı güncellendi ({G}x{Y}){Not}", genislik, yukseklik, benimki ? "" : " — başkası değiştirmişti, geri alındı");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Duvar kâğıdı uygulanamadı: {Hata}", ex.Message);
            SonucYaz(false, "Duvar kâğıdı uygulanamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    private static bool SpotlightAcik()
    {
        try
        {
            using var anahtar = KullaniciAnahtari(SpotlightSimgeAnahtari, false);
            return anahtar != null;
        }
        catch
        {
            return false;
        }
    }

    private const string SpotlightSimgeAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{2cc5ca98-6485-489a-920e-b3e88a6ccce3}";
    private const string CloudContentYolu = @"Software\Policies\Microsoft\Windows\CloudContent";
    private const string SpotlightIlkesi = "DisableSpotlightCollectionOnDesktop";

    /// <summary>Etkin kullanıcı hesabının bir anahtarı: SYSTEM olarak çalışırken kullanıcının HKU altındaki dalı,
    /// değilse HKCU. olustur ise anahtar yoksa oluşturulur; değilse yazılabilir olarak açılır.</summary>
    private static RegistryKey? KullaniciAnahtari(string altYol, bool olustur)
    {
        try
        {
            if (!OturumKullanicisi.SistemHesabi)
            {
                return olustur ? Registry.CurrentUser.CreateSubKey(altYol) : Registry.CurrentUser.OpenSubKey(altYol, true);
            }
            var kullaniciSid = OturumKullanicisi.Sid();
            if (kullaniciSid == null)
            {
                return null;
            }
            var yol = kullaniciSid + @"\" + altYol;
            return olustur ? Registry.Users.CreateSubKey(yol) : Registry.Users.OpenSubKey(yol, true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>CloudContent "DisableSpotlightCollectionOnDesktop" ilkesiyle Spotlight masaüstü koleksiyonunu
    /// kapatır. Değer zaten 1 ise dokunmaz; koyduysa bunu durum dosyasına not eder.</summary>
    private bool SpotlightiKapat()
    {
        try
        {
            using (var anahtar = KullaniciAnahtari(CloudContentYolu, true))
            {
                // If the value is already 1, it may have been set by someone else, so it isn't
                // recorded as ours and undo won't remove it.
                if (anahtar?.GetValue(SpotlightIlkesi) is int eski && eski == 1)
                {
                    return true;
                }
                // If the key couldn't be opened, this is skipped silently, yet the flag below is
                // still recorded.
                anahtar?.SetValue(SpotlightIlkesi, 1, RegistryValueKind.DWord);
            }
            var durum = DurumuOku();
            durum.SpotlightiBizKapattik = true;
            DurumuYaz(durum);
            _logger.LogInformation("[MASAUSTU] Windows Spotlight masaüstü koleksiyonu ilkeyle kapatıldı");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Windows Spotlight kapatılamadı: {Hata}", ex.Message);
            return false;
        }
    }

    /// <summary>Yalnız koyduğumuz değeri siler; anahtardaki diğer ilkeler kalır.</summary>
    private void SpotlightiGeriAc()
    {
        try
        {
            using var anahtar = KullaniciAnahtari(CloudContentYolu, false);
            anahtar?.DeleteValue(SpotlightIlkesi, throwOnMissingValue: false);
            _logger.LogInformation("[MASAUSTU] Windows Spotlight ilkesi geri alındı");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Windows Spotlight ilkesi geri alınamadı: {Hata}", ex.Message);
        }
    }

    /// <summary>Sonucu günlüğe (yalnız değiştiğinde) ve istenmişse sonuç dosyasına yazar: {uygulandi, sebep, imza, zaman}.</summary>
    private void SonucYaz(bool uygulandi, string? sebep, string? imza = null)
    {
        // An empty reason means success. Repeated identical outcomes are logged only once, but the
        // result file is rewritten every time.
        var durum = uygulandi ? "" : (sebep ?? "(sebep yok)");
        if (durum != _sonBildirilenSebep)
        {
            _sonBildirilenSebep = durum;
            if (uygulandi)
            {
                _logger.LogInformation("[MASAUSTU] Duvar kâğıdı uygulandı.");
            }
            else
            {
                _logger.LogWarning("[MASAUSTU] Uygulanmadı: {Sebep}", durum);
            }
        }
        if (!_sonucuBildir)
        {
            return;
        }
        try
        {
            var dosya = MasaustuServisi.SonucDosyasi;
            Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);
            // When no signature is given, the last applied one is reported. That value may be
            // empty.
            var sonuc = System.Text.Json.JsonSerializer.Serialize(new { uygulandi, sebep, imza = imza ?? _uygulananImza, zaman = DateTime.UtcNow });
            File.WriteAllText(dosya, sonuc);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("[MASAUSTU] Sonuç yazılamadı: {Hata}", ex.Message);
        }
    }

    private void CakismaBildir(string mesaj)
    {
        Cakisma = mesaj;
        // Cakisma is always updated, but the same message is logged only once in a row.
        if (mesaj == _sonCakisma)
        {
            return;
        }
        _sonCakisma = mesaj;
        _logger.LogWarning("[MASAUSTU] {Mesaj}", mesaj);
    }

    /// <summary>Bir saatte en çok dört geri alma: bundan fazlası başka bir uygulamayla savaş demek, duracağız.</summary>
    private bool GeriAlmaHakkiVar()
    {
        var simdi = DateTime.UtcNow;
        // Sliding one-hour window. With 4 retries in the last hour, the fifth is refused until the
        // oldest is more than 1 hour old.
        _geriAlmalar.RemoveAll(t => simdi - t > TimeSpan.FromHours(1));
        if (_geriAlmalar.Count >= 4)
        {
            return false;
        }
        _geriAlmalar.Add(simdi);
        return true;
    }

    /// <summary>Şu an masaüstünde gerçekten bizim duvar kâğıdımız mı (okunamazsa: varsay ki evet, inatlaşmayalım).</summary>
    private static bool EkrandakiBizimMi()
    {
        try
        {
            using var anahtar = OturumKullanicisi.MasaustuAnahtari(false);
            if (anahtar == null)
            {
                // An unreadable key counts as ours, so read failures don't consume retries or
                // trigger redraws.
                return true;
            }
            var ekrandaki = anahtar.GetValue("WallPaper") as string ?? "";
            return BizimDosya(ekrandaki);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Grup ilkesiyle zorlanmış duvar kâğıdı; yoksa boş. Hem HKCU hem HKLM Policies\System bakılır.</summary>
    private static string GpoDuvarKagidi()
    {
        // HKCU is checked before HKLM. Under SYSTEM, HKCU is SYSTEM's hive, not the user's.
        foreach (var taban in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var anahtar = taban.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System");
                var deger = anahtar?.GetValue("Wallpaper") as string ?? "";
                if (deger.Length > 0)
                {
                    return deger;
                }
            }
            catch { /* okunamadı: politika yok varsay */ }
        }
        return "";
    }

    /// <summary>Kapatınca özgün duvar kâğıdını geri verir (en iyi çaba).</summary>
    public void GeriAl()
    {
        var durum = DurumuOku();
        if (!durum.BizUyguladik)
        {
            return;
        }
        try
        {
            // A missing original file is restored as an empty value, which leaves no wallpaper
            // picture instead of pointing at a dead path.
            var eski = File.Exists(durum.EskiDuvarKagidi) ? durum.EskiDuvarKagidi : "";
            using (var anahtar = OturumKullanicisi.MasaustuAnahtari(true))
            {
                if (anahtar != null)
                {
                    // Empty saved values mean they were absent or unreadable, so the current style
                    // is kept.
                    if (!string.IsNullOrEmpty(durum.EskiStil))
                    {
                        anahtar.SetValue("WallpaperStyle", durum.EskiStil);
                    }
                    if (!string.IsNullOrEmpty(durum.EskiDoldur))
                    {
                        anahtar.SetValue("TileWallpaper", durum.EskiDoldur);
                    }
                    anahtar.SetValue("WallPaper", eski, RegistryValueKind.String);
                }
            }
            // SYSTEM olarak çalışırken çağrı etkin kullanıcının kimliğiyle yapılır.
            OturumKullanicisi.OlarakCalistir(() => SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, eski, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE));
            if (durum.SpotlightiBizKapattik)
            {
                SpotlightiGeriAc();
            }
            // The state is reset before deleting files, so a later EskisiniSakla captures a fresh
            // original.
            DurumuYaz(new Durum());
            foreach (var dosya in new[] { Hedef, HedefA, HedefB })
            {
                try { if (File.Exists(dosya)) File.Delete(dosya); } catch { /* temizlik en iyi çaba */ }
            }
            _logger.LogInformation("[MASAUSTU] Duvar kâğıdı eski hâline döndürüldü");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[MASAUSTU] Duvar kâğıdı geri alınamadı: {Hata}", ex.Message);
        }
    }

    private static MasaustuPolitikasi? PolitikayiOku()
    {
        try
        {
            if (!File.Exists(MasaustuServisi.PolitikaDosyasi))
            {
                return null;
            }
            return System.Text.Json.JsonSerializer.Deserialize<MasaustuPolitikasi>(File.ReadAllText(MasaustuServisi.PolitikaDosyasi));
        }
        catch
        {
            return null;
        }
    }

    private void EskisiniSakla()
    {
        // Zaten biz uyguladıysak kayıtlı özgün duvar kâğıdının üzerine bizimkini yazma.
        var durum = DurumuOku();
        // Once applied, the saved original must survive reapplies. Overwriting it would make undo
        // restore our own image.
        if (durum.BizUyguladik)
        {
            return;
        }
        try
        {
            using var anahtar = OturumKullanicisi.MasaustuAnahtari(false);
            var mevcut = anahtar?.GetValue("WallPaper") as string ?? "";
            if (BizimDosya(mevcut))
            {
                // Our own file is never saved as the original, since it is deleted on undo.
                mevcut = "";
            }
            DurumuYaz(new Durum
            {
                BizUyguladik = true,
                EskiDuvarKagidi = mevcut,
                EskiStil = anahtar?.GetValue("WallpaperStyle") as string ?? "",
                EskiDoldur = anahtar?.GetValue("TileWallpaper") as string ?? "",
                SpotlightiBizKapattik = durum.SpotlightiBizKapattik,
            });
        }
        catch { /* geri alma için dayanak alınamadı */ }
    }

    private static void DuvarKagidiYap(string yol, bool tumMonitorler = false)
    {
        // 22: görseli tüm ekranlara yayar; 10: tek ekranda doldurur.
        try
        {
            using (var anahtar = OturumKullanicisi.MasaustuAnahtari(true))
            {
                // Style and tiling are set before SystemParametersInfo so the refresh picks them
                // up.
                anahtar?.SetValue("WallpaperStyle", tumMonitorler ? "22" : "10");
                anahtar?.SetValue("TileWallpaper", "0");
                anahtar?.SetValue("WallPaper", yol, RegistryValueKind.String);
            }
        }
        catch { /* ilke/izin engeli */ }
        OturumKullanicisi.OlarakCalistir(() =>
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, yol, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE));
    }

    /// <summary>
    /// Çizim alanı: sanal ekranın tamamı (tüm monitörler tek tuvalde). İlk liste her monitörün tuvaldeki
    /// kutusu; ikincisi seçili kutular — "tüm monitörlerde" kapalıysa yalnız birincil ekran.
    /// Ekran bilgisi alınamazsa 1920x1080 tek ekran varsayılır.
    /// </summary>
    private static (int genislik, int yukseklik, List<Rectangle> cizimKutulari, List<Rectangle> pencereKutulari, int monitorSayisi) CizimAlani(bool tumMonitorler)
    {
        try
        {
            var sanal = SystemInformation.VirtualScreen;
            var genisler = Screen.AllScreens;
            if (sanal.Width > 0 && genisler.Length > 0)
            {
                // Tuval koordinatları sanal ekranın sol üst köşesine göre (0,0).
                Rectangle Goreli(Screen e) => new Rectangle(e.Bounds.X - sanal.X, e.Bounds.Y - sanal.Y, e.Bounds.Width, e.Bounds.Height);
                var tumEkranlar = genisler.Select(Goreli).ToList();
                // In single-monitor mode only the primary screen is used. If none reports as
                // primary, the first screen stands in.
                var secilenler = tumMonitorler ? tumEkranlar : genisler.Where(e => e.Primary).Select(Goreli).ToList();
                if (secilenler.Count == 0)
                {
                    secilenler = new List<Rectangle> { tumEkranlar[0] };
                }
                return (sanal.Width, sanal.Height, tumEkranlar, secilenler, genisler.Length);
            }
        }
        catch { /* ekran bilgisi alınamadı, varsayılana düşer */ }
        // The fallback is one 1920x1080 screen, used for both the monitor list and the selected
        // list.
        var varsayilan = new Rectangle(0, 0, 1920, 1080);
        const int varsayilanYukseklik = 1080;
        return (1920, varsayilanYukseklik, new() { varsayilan }, new() { varsayilan }, 1);
    }

    private static Durum DurumuOku()
    {
        try
        {
            return File.Exists(DurumDosyasi)
                ? System.Text.Json.JsonSerializer.Deserialize<Durum>(File.ReadAllText(DurumDosyasi)) ?? new Durum()
                : new Durum();
        }
        catch
        {
            return new Durum();
        }
    }

    private static void DurumuYaz(Durum d)
    {
        try
        {
            Directory.CreateDirectory(KullaniciKlasor);
            // Write failures are swallowed, so BizUyguladik may not persist and undo may then skip
            // the restore.
            File.WriteAllText(DurumDosyasi, System.Text.Json.JsonSerializer.Serialize(d));
        }
        catch { /* durum dosyası en iyi çaba */ }
    }
}
