using System.Text.RegularExpressions;

namespace MerkezKontrol.Shared;

/// <summary>
/// Merkez Kontrol "uygulama engelleme" özelliğinin GÜVENLİK KURALLARI.
/// Sunucu (girişi kabul eder) ve ajan (uygular) aynı sınıfı kullanır.
///
/// Neden her şey engellenemez:
///  - explorer.exe engellenirse masaüstü, durum çubuğu, başlat
///    menüsü gider — de facto erişim engeli.
///  - Ajanın kendisi durursa uzaktan hiçbir komut geçmez.
///  - lsass/winlogon/smss/csrss/services/svchost gibi süreçler
///    kapatılırsa sistem kullanılamaz, güvenlik kapatılmış olur.
///
/// Bu yüzden iki liste kullanılır:
///  - <see cref="Yasak"/>        → hiçbir koşulda engellenemez.
///  - <see cref="YalnizcaKullanici"/> → yönetim araçları; ayrıca işaretlenir
///    (bkz. <see cref="YalnizcaKullaniciMi"/>).
///
/// ÖNEMLİ — ajan ile sunucu aynı sınıfı kullandığı için derlenmiş
/// yerel kopya ile sunucunun güncel kopyası ASLA ayrışmamalı.
/// </summary>
public static class UygulamaEngelKurallari
{
    public const string EngelBayragi = "--uygulama-engellendi";

    public const string KapatildiBayragi = "--uygulama-kapatildi";

    // Program adı: küçük harf, rakam, nokta, alt çizgi, artı, tire, boşluk; sonunda .exe.
    // Boşluklu adlar (örn. "Bilgisayar Kullanım Süresi.exe") da geçerlidir.
    private static readonly Regex AdKalibi =
        new("^[a-z0-9][a-z0-9._+\\- ]{0,62}\\.exe$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Hiçbir koşulda engellenemeyen süreçler.</summary>
    public static readonly HashSet<string> Yasak = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe",          // masaüstü/başlat menüsü/durum çubuğu
        "winlogon.exe", "logonui.exe", "userinit.exe", // oturum açılışı
        "csrss.exe", "smss.exe", "wininit.exe",        // çekirdek
        "services.exe", "lsass.exe", "lsaiso.exe", "svchost.exe", // sistem servisleri
        "dwm.exe",               // masaüstü birleştirici — düşerse ekran siyah kalır
        "conhost.exe", "fontdrvhost.exe", "sihost.exe", "ctfmon.exe", // oturum süreçleri
        "taskhostw.exe", "runtimebroker.exe", "dllhost.exe", "rundll32.exe", "wmiprvse.exe", // servis ana süreçleri
        "spoolsv.exe", "audiodg.exe", "consent.exe", "smartscreen.exe",
        // Ajanın kendisi: engellenirse uzaktan komut geçmez.
        "merkezkontrol.agent.exe", "merkezkontrol.agent.new.exe", "merkezkontrol.agent.backup.exe",
        // Arama/başlat menüsü/ayarlar/kilit ekranı
        "searchhost.exe", "searchapp.exe", "searchindexer.exe", "searchprotocolhost.exe", "searchfilterhost.exe",
        "startmenuexperiencehost.exe", "shellexperiencehost.exe", "textinputhost.exe", "applicationframehost.exe",
        "backgroundtaskhost.exe", "systemsettings.exe", "lockapp.exe", "credentialuibroker.exe", "useroobebroker.exe",
        "dashost.exe", "wudfhost.exe",
        // Microsoft Defender — bu süreçleri öldürmek antivirüsü devre dışı bırakmakla aynı
        "msmpeng.exe", "nissrv.exe", "securityhealthservice.exe", "securityhealthsystray.exe", "mpcmdrun.exe",
        // Windows Update
        "trustedinstaller.exe", "tiworker.exe", "wuauclt.exe", "usoclient.exe", "mousocoreworker.exe", "sppsvc.exe",
        // Windows Hata Bildirimi
        "werfault.exe", "wermgr.exe",
        // WebView2 (Edge)
        "msedgewebview2.exe",
        "system", "registry", "memory compression", "secure system", // sözde süreçler
        // Sürücü kurulumu ve sistem bakımı
        "deviceinstaller.exe", "deviceinstaller64.exe", "pnputil.exe", "dism.exe",
    };

    /// <summary>
    /// Engellenebilen ama ayrıca işaretlenen yönetim araçları.
    /// </summary>
    public static readonly HashSet<string> YalnizcaKullanici = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "msiexec.exe",
        "schtasks.exe", "sc.exe", "net.exe", "net1.exe",
        "netsh.exe", "reg.exe", "taskkill.exe", "tasklist.exe", "wmic.exe",
        "cscript.exe", "wscript.exe", "certutil.exe", "gpupdate.exe",
        "shutdown.exe", "logoff.exe", "tscon.exe", "query.exe", "quser.exe",
        "ping.exe", "ipconfig.exe", "bcdedit.exe", "icacls.exe", "takeown.exe",
        "robocopy.exe", "xcopy.exe", "timeout.exe", "whoami.exe", "hostname.exe",
        "setup.exe",
    };

    /// <summary>Listedeki bir satırı beklenen biçime normalle. Geçersizse null.</summary>
    public static string? Normalize(string? ad)
    {
        // Quotes are trimmed after whitespace and before lowercasing, so a pasted entry like "
        // \"WinWord.EXE\" " becomes "winword.exe". Input that is null or only spaces yields an
        // empty string and returns null.
        string a = (ad ?? "").Trim().Trim('"').ToLowerInvariant();
        if (a.Length == 0) return null;
        // Yol ya da joker karakter kabul edilmez.
        if (a.Contains('\\') || a.Contains('/') || a.Contains(':') ||
            a.Contains('*') || a.Contains('?')) return null;
        // A bare name gets ".exe" appended here, so "winword" and "winword.exe" normalize to the
        // same entry. The pattern check that follows still needs this suffix.
        if (!a.EndsWith(".exe", StringComparison.Ordinal)) a += ".exe";
        // The pattern limits the whole name to 68 characters: 1 leading character, at most 62
        // more, then ".exe". The first character has to be a letter or digit.
        return AdKalibi.IsMatch(a) ? a : null;
    }

    /// <summary>
    /// This returns null when the name is accepted and a user-facing message when it is rejected.
    /// Invalid syntax is checked before the protected list, so the message names whichever check
    /// failed first.
    /// </summary>
    public static string? RedSebebi(string? ad)
    {
        string? a = Normalize(ad);
        if (a == null) return $"\"{ad}\" geçerli bir program adı değil. Yalnızca dosya adı yazın (örn. winword.exe); klasör yolu ve * kullanılamaz.";
        // The protected-list check runs on the normalized name, so "Explorer" and "explorer.exe"
        // are both refused.
        if (Yasak.Contains(a)) return $"{a} Windows'un ya da ajanın çalışması için gerekli; engellenemez.";
        return null;
    }

    /// <summary>
    /// The argument must already be normalized. The set compares without case, but it never appends
    /// ".exe", so a bare "cmd" returns false.
    /// </summary>
    public static bool YalnizcaKullaniciMi(string normalAd) => YalnizcaKullanici.Contains(normalAd);

    // Store uygulaması paket adı: küçük harf, rakam, nokta, tire.
    // Paket aile adı (PackageFamilyName) "Ad_<13 karakterlik yayıncı kimliği>" biçimindedir;
    // yalnızca ad parçası ("SpotifyAB.SpotifyMusic") da kabul edilir.
    private static readonly Regex PaketKalibi = new(
        "^[a-z0-9][a-z0-9.\\-]{1,62}(_[a-z0-9]{13})?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Engellenemeyen Store paketlerinin ÖN EKLERİ: kabuk paketleri,
    /// sistem iletişim kutuları, çalışma ortamı kitaplıkları.
    /// </summary>
    public static readonly string[] YasakPaketOnekleri =
    {
        "microsoft.windows.shellexperiencehost", "microsoft.windows.startmenuexperiencehost",
        "microsoftwindows.client.", "microsoft.windows.search", "microsoft.windows.cloudexperiencehost",
        "microsoft.aad.brokerplugin", "microsoft.lockapp", "microsoft.windows.contentdeliverymanager",
        "microsoft.ui.xaml", "microsoft.vclibs", "microsoft.net.", "microsoft.windowsappruntime",
        "windows.immersivecontrolpanel", "microsoft.sechealthui", "microsoft.windows.apprep.chxapp",
        // Parola/Windows Hello iletişim kutusu
        "microsoft.accountscontrol", "microsoft.credentialdialoghost",
        // Açılış/kurulum kabuğu ve sistem iletişim kutuları
        "microsoft.windows.oobenetwork", "microsoft.windows.peopleexperiencehost",
        "microsoft.windows.assignedaccesslockapp", "microsoft.windows.parentalcontrols",
        "microsoft.windows.pinningconfirmationdialog", "microsoft.windows.capturepicker",
        "microsoft.windows.xgpuejectdialog", "microsoft.windows.callingshellapp",
        "microsoft.asynctextservice", "microsoft.ecapp", "microsoft.biometricsenrollment",
        "windows.printdialog", "windows.cbspreview", "ncsiuwpapp",
        "microsoftwindows.undockeddevkit", "microsoftwindows.lkg",
        "microsoft.windows.narratorquickstart", "microsoft.windows.secureassessmentbrowser",
    };

    /// <summary>Store paketi adı normal biçime alınır; geçersizse null.</summary>
    public static string? PaketNormalize(string? ad)
    {
        string a = (ad ?? "").Trim().Trim('"').ToLowerInvariant();
        // An ".exe" name is refused here, so a program name typed into the Store field is rejected
        // instead of being treated as a package.
        if (a.Length == 0 || a.EndsWith(".exe", StringComparison.Ordinal)) return null;
        // Tam paket adı (Ad_Sürüm_Mimari__YayıncıKimliği) yapıştırıldıysa aile adına
        // (Ad_YayıncıKimliği) indirgenir.
        string[] parca = a.Split('_');
        // A full package name has five underscore-separated parts with an empty fourth part, e.g.
        // "a.b_1.0_x64__abcdefghijklm". It reduces to "a.b_abcdefghijklm". Any other underscore
        // count is left as it is for the pattern to judge.
        if (parca.Length == 5 && parca[3].Length == 0) a = parca[0] + "_" + parca[4];
        if (!a.Contains('.')) return null; // paket adları her zaman noktalı olur
        // The pattern allows 2 to 63 name characters, optionally followed by "_" and exactly 13
        // lowercase letters or digits.
        return PaketKalibi.IsMatch(a) ? a : null;
    }

    /// <summary>
    /// This is a prefix match, so a single entry like "microsoft.net." covers every package under
    /// that namespace. The argument must already be lowercase, because the comparison is ordinal.
    /// </summary>
    public static bool YasakPaketMi(string normalPaket)
        => YasakPaketOnekleri.Any(o => normalPaket.StartsWith(o, StringComparison.Ordinal));

    public static string? PaketRedSebebi(string? ad)
    {
        string? a = PaketNormalize(ad);
        if (a == null) return $"\"{ad}\" geçerli bir Store uygulama paket adı değil (örn. SpotifyAB.SpotifyMusic). Paket adını bilgisayarda PowerShell'de Get-AppxPackage ile görebilirsiniz.";
        if (YasakPaketMi(a)) return $"{a} Windows'un çalışması için gerekli bir paket; engellenemez.";
        return null;
    }

    /// <summary>
    /// Çalışan sürecin paket aile adı bu kuraldaki Store uygulamasına mı ait? Tam eşleşme
    /// ya da kural + '_' ile başlayan aile adı eşleşme sayılır.
    /// </summary>
    public static bool PaketEslesir(string aileAdi, string kuralPaketi)
    {
        // An empty side never matches. Without this, an empty rule would match every family name
        // that starts with "_".
        if (aileAdi.Length == 0 || kuralPaketi.Length == 0) return false;
        // The rule matches only at a "_" boundary, so rule "a.b" matches "a.b_xyz" but not
        // "a.bc_xyz".
        return aileAdi.Equals(kuralPaketi, StringComparison.OrdinalIgnoreCase)
            || aileAdi.StartsWith(kuralPaketi + "_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sunucudan gelen listeyi (satır ya da virgülle, # yorum) ayıklar.</summary>
    public static IEnumerable<string> Bol(string? metin)
        => (metin ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
            .Where(s => !s.StartsWith('#'))
            .SelectMany(s => s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
            .Where(s => s.Length > 0);
}
