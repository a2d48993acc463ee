using System.Diagnostics;
using System.Management;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using MerkezKontrol.Agent.Services.Masaustu;
using MerkezKontrol.Agent.Services.UsbPolicy;
using MerkezKontrol.Agent.Services.UygulamaEngel;
using MerkezKontrol.Agent.Services.WebFilter;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Sunucunun ajana gönderdiği hub mesajları: her biri işi yapan servise gider, sonuç sunucunun tanımladığı hub metoduyla döner.</summary>
public sealed partial class AgentHubClient
{
    private SohbetPenceresi? _sohbet;

    private void IsleyicileriKaydet(HubConnection hub)
    {
        hub.On<string, string, string>("RemoteCommand", (tur, yuk, geriCagri) => Arka(() => UzakKomutAsync(tur, yuk ?? "", geriCagri ?? "")));
        MakineIsleyicileriniKaydet(hub);
        hub.On<string>("SystemCommand", komut => Arka(() => { SistemKomutu(komut ?? ""); return Task.CompletedTask; }));
        hub.On<string>("SelfUpdate", url => TriggerSelfUpdate(url));
        hub.On("RefreshIcon", () => SelfServiceTrayService.Yenile());
        hub.On<int, string, string, string, bool>("PushFile", (id, url, ad, hedef, uzerine) => Arka(async () =>
        {
            var (ok, mesaj) = await _dosyaDagitim.UygulaAsync(url, ad, hedef, uzerine);
            await Cevap("PushFileResult", _agentId, id, ok, mesaj);
        }));
        hub.On<string, int>("StartScreenShare", (izleyici, kalite) => Arka(() => EkranAkisiniBaslatAsync(izleyici, kalite)));
        hub.On<string>("StopScreenShare", _ => EkranAkisiniDurdur());
        hub.On<int, string, string, string>("ShowAdminMessage", (id, baslik, govde, oncelik) =>
            PencereAc(() => new MessageNotificationForm(id, baslik, govde, oncelik,
                okunan => _ = Cevap("AdminMessageRead", okunan, _agentId))));
        hub.On<string, string>("RequestUserConsent", (kim, istek) => Arka(async () =>
            await Cevap("UserConsentResponse", _agentId, await _onay.RequestConsentAsync(kim), istek)));
        hub.On<int, string, string, string, string, string, string>("DeploySoftware", (paket, url, dosya, arg, tur, istek, tespit) =>
            Arka(() => YazilimKurAsync(paket, url, dosya, arg, tur, istek, tespit)));
        hub.On<string, string, string>("UninstallSoftware", (kaldirma, ad, istek) => Arka(async () =>
        {
            var (ok, mesaj) = await _kurucu.UninstallAsync(kaldirma, (durum, yuzde) => _ = Cevap("UninstallProgress", _agentId, ad, durum, yuzde, "", istek));
            await Cevap("UninstallProgress", _agentId, ad, ok ? "Completed" : "Failed", 100, mesaj, istek);
        }));
        hub.On<string, string, int>("UninstallByKeyword", (anahtar, ad, gorev) => Arka(() => AnahtarlaKaldirAsync(anahtar, ad, gorev)));
        hub.On<string, string>("ScanInstallerArgs", (yol, istek) => Arka(async () =>
        {
            var sonuc = await Task.Run(() => SoftwareInstallerService.AnalyzeInstaller(yol));
            await Cevap("ScanInstallerArgsResult", _agentId, yol, sonuc, istek);
        }));
        hub.On<string>("RequestInstalledApps", istek => Arka(async () =>
            await Cevap("InstalledAppsResponse", _agentId, JsonSerializer.Serialize(_kuruluYazilim.GetInstalledApps()), istek)));
        hub.On<string>("RequestUsbDevices", istek => Arka(async () =>
            await Cevap("UsbDeviceListResponse", istek, GetConnectedUsbDevices())));
        hub.On<string>("YaziciAyariOku", paket => Arka(async () =>
        {
            var i = paket.LastIndexOf('|');
            var (ad, istek) = i < 0 ? (paket, "") : (paket.Substring(0, i), paket.Substring(i + 1));
            YaziciAyarServisi.OkumaSonucu s;
            try { s = await Task.Run(() => YaziciAyarServisi.Oku(ad)); }
            catch (Exception ex) { s = new(false, null, null, HataCevirici.Turkce(ex)); }
            await Cevap("YaziciAyariSonucu", _agentId, ad, s.DevModeB64 ?? "", s.Surucu ?? "", s.Hata ?? "", istek);
        }));
        hub.On<string, string, bool, string>("YaziciAyariUygula", (ad, dm, temizle, istek) =>
            YaziciSonuc(ad, istek, () => YaziciAyarServisi.Uygula(ad, dm, temizle)));
        hub.On<string, string, bool, string>("YaziciProfiliUygula", (surucu, dm, temizle, istek) =>
            YaziciSonuc(surucu, istek, () => YaziciAyarServisi.SurucuyeUygula(surucu, dm, temizle)));
        hub.On<string, string, string, bool, string>("YaziciAlanUygula", (surucu, dm, alanlar, temizle, istek) =>
            YaziciSonuc(surucu, istek, () => YaziciAyarServisi.SurucuyeUygula(surucu, dm, Alanlar(alanlar), temizle)));
        hub.On<string, string, string, string, bool, string>("YaziciProfilGonder", (surucu, dm, alanlar, komut, temizle, istek) =>
            YaziciSonuc(surucu, istek, () =>
            {
                var s = YaziciAyarServisi.SurucuyeUygula(surucu, dm, Alanlar(alanlar), temizle);
                if (string.IsNullOrEmpty(komut)) return s;
                var k = YaziciAyarServisi.HamGonder(surucu, komut);
                return new(s.Basarili && k.Basarili, s.Mesaj + " " + k.Mesaj);
            }));
        hub.On<string, string, string>("DeleteUserProfile", (sid, yol, istek) => Arka(async () =>
        {
            var (ok, mesaj) = await Task.Run(() => _profiller.DeleteProfile(sid, yol));
            await Cevap("DeleteUserProfileResult", _agentId, ok, mesaj, istek);
        }));
        hub.On<string, string>("WindowsUpdateAction", (eylem, istek) => Arka(async () =>
        {
            var s = eylem == "kur" ? await _windowsUpdate.KurAsync() : await _windowsUpdate.TaraAsync();
            await Cevap("WindowsUpdateActionResult", _agentId, eylem, s.Basarili, s.Bekleyen, s.Kritik, s.Kurulan,
                s.YenidenBaslatmaGerekli, JsonSerializer.Serialize(s.Basliklar), s.Mesaj, istek);
        }));
        hub.On<string, string>("DefenderAction", (eylem, istek) => Arka(async () =>
        {
            var (ok, mesaj) = await _defender.CalistirAsync(eylem);
            await Cevap("DefenderActionResult", _agentId, eylem, ok, mesaj, istek);
        }));
        hub.On<string, string>("SetComputerDescription", (aciklama, istek) => Arka(async () =>
        {
            var (ok, mesaj) = AciklamaYaz(aciklama);
            await Cevap("ComputerDescriptionResult", _agentId, ok, mesaj, istek);
        }));
        hub.On<string, string, int, string>("RequestEventLogs", (log, seviye, enFazla, istek) => Arka(async () =>
            await Cevap("EventLogResponse", _agentId, OlayGunlugu(log, seviye, enFazla), istek)));
        hub.On<string>("RequestEventLogNames", istek => Arka(async () =>
        {
            string adlar;
            try { adlar = JsonSerializer.Serialize(EventLog.GetEventLogs().Select(l => l.Log).ToList()); }
            catch { adlar = "[]"; }
            await Cevap("EventLogNamesResponse", _agentId, adlar, istek);
        }));
        hub.On<string, string>("ClearEventLog", (log, istek) => Arka(async () =>
        {
            try { using var g = new EventLog(log); g.Clear(); await Cevap("ClearEventLogResult", _agentId, true, $"{log} günlüğü temizlendi.", istek); }
            catch (Exception ex) { await Cevap("ClearEventLogResult", _agentId, false, HataCevirici.Turkce(ex), istek); }
        }));
        hub.On<string, string>("OpenChat", (yonetici, yoneticiBaglanti) => Arka(() => { SohbetAc(yonetici, yoneticiBaglanti); return Task.CompletedTask; }));
        hub.On("CloseChat", () => Arka(() => { _sohbet?.Kapat(); return Task.CompletedTask; }));
        hub.On<string>("ChatMessageToAgent", mesaj => Arka(() => { _sohbet?.MesajGeldi(mesaj); return Task.CompletedTask; }));
        hub.On<List<string>, string>("CleanChrome", (hedefler, istek) => Arka(async () =>
        {
            var (ok, mesaj) = ChromeTemizle(hedefler);
            await Cevap("CleanChromeResult", _agentId, ok, mesaj, istek);
        }));
        hub.On<string, string>("RequestFileList", (yol, istek) => Arka(async () =>
            await Cevap("FileSystemList", _agentId, _dosyalar.ListDirectory(yol), istek)));
        UzakIsleyicileriKaydet(hub);
        hub.On("RequestInventory", () => Arka(CollectAndSendInventoryAsync));
        hub.On("WebFilterRefresh", () => BayrakYaz(WebFilterService.RefreshFlagPath));
        hub.On("UsbPolitikaRefresh", () => BayrakYaz(UsbPolitikaServisi.RefreshFlagPath));
        hub.On("UygulamaEngelRefresh", () => BayrakYaz(UygulamaEngelServisi.RefreshFlagPath));
        hub.On("MasaustuRefresh", () => BayrakYaz(MasaustuServisi.RefreshFlagPath));
    }

    private void Arka(Func<Task> is_) => _ = Task.Run(async () =>
    {
        try { await is_(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Hub komutu işlenemedi"); }
    });

    private async Task Cevap(string metot, params object?[] argumanlar)
    {
        try { if (_hub is not null) await _hub.SendCoreAsync(metot, argumanlar); }
        catch (Exception ex) { _logger.LogDebug(ex, "{Metot} gönderilemedi", metot); }
    }

    private static void BayrakYaz(string yol)
    {
        try { File.WriteAllText(yol, DateTime.Now.ToString("o")); } catch { }
    }

    /// <summary>Formu kendi STA iş parçacığında açar (servis/hub iş parçacıkları STA değildir).</summary>
    internal static void PencereAc(Func<Form> olustur)
    {
        var t = new Thread(() =>
        {
            try { Application.Run(olustur()); } catch { }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private async Task UzakKomutAsync(string tur, string yuk, string geriCagri)
    {
        _logger.LogInformation("[KOMUT] {Tur} {Yuk}", tur, yuk);
        string sonuc;
        switch (tur)
        {
            case "run":
            case "execute":
                sonuc = await Task.Run(() => KomutCalistir(yuk, yuk.TrimStart().StartsWith("powershell", StringComparison.OrdinalIgnoreCase) ? 300000 : 120000));
                break;
            case "shutdown": ExecuteShutdown(); sonuc = "OK"; break;
            case "restart": sonuc = KomutCalistir("shutdown /r /f /t 0", 15000); break;
            case "lock": sonuc = KomutCalistir("rundll32.exe user32.dll,LockWorkStation", 15000); break;
            case "logoff": sonuc = KomutCalistir("shutdown /l /f", 15000); break;
            case "sleep": sonuc = KomutCalistir("rundll32.exe powrprof.dll,SetSuspendState 0,1,0", 15000); break;
            case "cancel-shutdown": sonuc = KomutCalistir("shutdown /a", 15000); break;
            case "gpupdate": sonuc = KomutCalistir("gpupdate /force", 300000); break;
            case "repair-wmi": sonuc = KomutCalistir("winmgmt /salvagerepository", 120000); break;
            case "reset-wmi": sonuc = KomutCalistir("winmgmt /resetrepository", 120000); break;
            case "restart-agent":
                sonuc = GetServiceName() is { } svc ? KomutCalistir($"cmd /c net stop \"{svc}\" & net start \"{svc}\"", 5000) : "Hata: Ajan servis olarak çalışmıyor.";
                break;
            case "cleanup-old-files": sonuc = EskiDosyalariTemizle(); break;
            case "uninstall-agent":
                sonuc = GetServiceName() is { } ad ? KomutCalistir($"cmd /c sc stop \"{ad}\" & sc delete \"{ad}\"", 5000) : "Hata: Ajan servis olarak çalışmıyor.";
                break;
            default: sonuc = "Bilinmeyen komut: " + tur; break;
        }
        if (geriCagri.Length > 0) await Cevap("RemoteCommandResult", _agentId, geriCagri, sonuc);
    }

    private static string KomutCalistir(string komut, int zamanAsimiMs)
    {
        try
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + komut)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            var (cikti, hata) = KomutCiktisi.Oku(p, zamanAsimiMs);
            if (!p.HasExited) return "Zaman aşımı: " + cikti;
            var metin = (cikti + (hata.Length > 0 ? "\n" + hata : "")).Trim();
            return p.ExitCode == 0 ? (metin.Length > 0 ? metin : "OK") : $"Hata: (kod {p.ExitCode}) {metin}";
        }
        catch (Exception ex) { return "Hata: " + HataCevirici.Turkce(ex); }
    }

    private string EskiDosyalariTemizle()
    {
        var silinen = 0;
        foreach (var desen in new[] { "*.old", "*.backup.exe", "*.new.exe", "*.tmp", "update_log.txt" })
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, desen))
                try { File.Delete(f); silinen++; } catch { }
        try
        {
            foreach (var f in Directory.GetFiles(SoftwareInstallerService.IndirmeKlasoru))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7)) try { File.Delete(f); silinen++; } catch { }
        }
        catch { }
        return $"{silinen} eski dosya silindi.";
    }

    /// <summary>shutdown | autoshutdown:Uyarı:Erteleme:EnFazla | logoffsid:N | logoff:kullanıcı | logoff</summary>
    private void SistemKomutu(string komut)
    {
        _logger.LogInformation("[SISTEM] {Komut}", komut);
        var p = komut.Split(':');
        switch (p[0])
        {
            case "shutdown": ExecuteShutdown(); break;
            case "autoshutdown" when p.Length >= 4 && int.TryParse(p[1], out var uyari) && int.TryParse(p[2], out var erteleme) && int.TryParse(p[3], out var enFazla):
                PencereAc(() => new ShutdownCountdownForm(uyari, erteleme, enFazla, ExecuteShutdown));
                break;
            case "logoffsid" when p.Length > 1: KomutCalistir($"logoff {p[1]}", 15000); break;
            case "logoff" when p.Length > 1:
                var hedef = GetAllUserSessions().FirstOrDefault(s => s.Username.EndsWith(p[1], StringComparison.OrdinalIgnoreCase));
                if (hedef is not null) KomutCalistir($"logoff {hedef.SessionId}", 15000);
                break;
            case "logoff": KomutCalistir("shutdown /l /f", 15000); break;
            default: _logger.LogWarning("Bilinmeyen sistem komutu: {Komut}", komut); break;
        }
    }

    private async Task YazilimKurAsync(int paket, string url, string dosya, string arg, string tur, string istek, string tespitJson)
    {
        void Ilerleme(string durum, int yuzde, string mesaj) => _ = Cevap("DeploymentProgress", _agentId, paket, durum, yuzde, mesaj, istek);
        if (!string.IsNullOrWhiteSpace(tespitJson))
        {
            var t = JsonSerializer.Deserialize<Dictionary<string, string>>(tespitJson) ?? new();
            if (_kuruluYazilim.IsAlreadyInstalled(t.GetValueOrDefault("Type") ?? "Name", t.GetValueOrDefault("Value") ?? "", t.GetValueOrDefault("Version")))
            {
                await Cevap("DeploymentProgress", _agentId, paket, "Completed", 100, "Zaten kurulu.", istek);
                return;
            }
        }
        var (_, gecici) = await EkDosyalariKopyalaAsync(paket, "once", false);
        var (ok, mesaj) = await _kurucu.DownloadAndInstallAsync(url, dosya, arg, tur, (durum, yuzde) => Ilerleme(durum, yuzde, ""));
        EkDosyaServisi.GeciciTemizle(gecici);
        if (ok) await EkDosyalariKopyalaAsync(paket, "sonra", false);
        await Cevap("DeploymentProgress", _agentId, paket, ok ? "Completed" : "Failed", 100, mesaj, istek);
    }

    private async Task AnahtarlaKaldirAsync(string anahtar, string ad, int gorev)
    {
        var uygun = _kuruluYazilim.GetInstalledApps()
            .Where(a => a.Name.IndexOf(anahtar, StringComparison.OrdinalIgnoreCase) >= 0 && a.UninstallString.Length > 0).ToList();
        if (uygun.Count == 0) { await Cevap("KaldirmaSonucu", _agentId, gorev, "bulunamadi", $"'{anahtar}' bulunamadı."); return; }
        var hatalar = new List<string>();
        foreach (var a in uygun)
        {
            var (ok, mesaj) = await _kurucu.UninstallAsync(a.UninstallString);
            if (!ok) hatalar.Add($"{a.Name}: {mesaj}");
        }
        await Cevap("KaldirmaSonucu", _agentId, gorev, hatalar.Count == 0 ? "tamam" : "hata",
            hatalar.Count == 0 ? $"{uygun.Count} yazılım kaldırıldı ({ad})." : string.Join("; ", hatalar));
    }

    private static YaziciAyarAlanlari? Alanlar(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<YaziciAyarAlanlari>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

    private void YaziciSonuc(string ad, string istek, Func<YaziciAyarServisi.UygulamaSonucu> uygula) => Arka(async () =>
    {
        YaziciAyarServisi.UygulamaSonucu s;
        try { s = await Task.Run(uygula); }
        catch (Exception ex) { s = new(false, HataCevirici.Turkce(ex)); }
        await Cevap("YaziciUygulamaSonucu", _agentId, ad, s.Basarili, s.Mesaj, istek);
    });

    private static (bool, string) AciklamaYaz(string aciklama)
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in s.Get())
                using (mo) { mo["Description"] = aciklama; mo.Put(); }
            return (true, "Bilgisayar açıklaması güncellendi.");
        }
        catch (Exception ex) { return (false, HataCevirici.Turkce(ex)); }
    }

    private static string OlayGunlugu(string log, string seviye, int enFazla)
    {
        var liste = new List<object>();
        try
        {
            using var g = new EventLog(string.IsNullOrEmpty(log) ? "System" : log);
            for (int i = g.Entries.Count - 1; i >= 0 && liste.Count < Math.Max(1, enFazla); i--)
            {
                var e = g.Entries[i];
                if (!string.IsNullOrEmpty(seviye) && !string.Equals(e.EntryType.ToString(), seviye, StringComparison.OrdinalIgnoreCase)) continue;
                liste.Add(new { e.TimeGenerated, e.Source, EventId = e.InstanceId & 0xFFFF, e.Message, Level = e.EntryType.ToString(), e.Category });
            }
        }
        catch { }
        return JsonSerializer.Serialize(liste);
    }

    private void SohbetAc(string yonetici, string yoneticiBaglanti)
    {
        _sohbet?.Kapat();
        var hazir = new ManualResetEventSlim();
        PencereAc(() =>
        {
            var pencere = new SohbetPenceresi(yonetici,
                mesaj => _ = Cevap("ChatMessageToAdmin", yoneticiBaglanti, _agentId, mesaj),
                () => _ = Cevap("ChatClosed", yoneticiBaglanti, _agentId));
            // Pencere, tanıtıcısı oluşunca kullanılır: çağrıları (UiDe) hep kendi iş parçacığında koşar.
            pencere.HandleCreated += (_, _) => { _sohbet = pencere; hazir.Set(); };
            return pencere;
        });
        hazir.Wait(TimeSpan.FromSeconds(10));
        _ = Cevap("ChatOpened", yoneticiBaglanti, _agentId);
    }

    /// <summary>Her kullanıcı profilindeki Chrome verisinden seçilen türleri siler (Chrome açıksa kilitli dosyalar atlanır).</summary>
    private static (bool, string) ChromeTemizle(List<string> hedefler)
    {
        var dosyalar = new Dictionary<string, string[]>
        {
            ["history"] = new[] { "History", "History-journal", "Visited Links", "Top Sites" },
            ["cookies"] = new[] { "Cookies", "Cookies-journal", "Network/Cookies", "Network/Cookies-journal" },
            ["cache"] = new[] { "Cache", "Code Cache", "GPUCache" },
            ["site_settings"] = new[] { "Preferences" },
            ["autofill"] = new[] { "Web Data", "Web Data-journal" },
            ["passwords"] = new[] { "Login Data", "Login Data-journal" },
            ["sessions"] = new[] { "Sessions", "Current Session", "Last Session", "Current Tabs", "Last Tabs" },
        };
        int silinen = 0, kilitli = 0;
        var kok = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "";
        try
        {
            foreach (var kullanici in Directory.GetDirectories(kok))
            {
                var veri = Path.Combine(kullanici, "AppData", "Local", "Google", "Chrome", "User Data");
                if (!Directory.Exists(veri)) continue;
                foreach (var profil in Directory.GetDirectories(veri).Where(d => Path.GetFileName(d) is "Default" || Path.GetFileName(d).StartsWith("Profile ")))
                    foreach (var h in hedefler)
                        foreach (var ad in dosyalar.GetValueOrDefault(h) ?? Array.Empty<string>())
                        {
                            var yol = Path.Combine(profil, ad);
                            try
                            {
                                if (Directory.Exists(yol)) { Directory.Delete(yol, true); silinen++; }
                                else if (File.Exists(yol)) { File.Delete(yol); silinen++; }
                            }
                            catch { kilitli++; }
                        }
            }
        }
        catch (Exception ex) { return (false, HataCevirici.Turkce(ex)); }
        return (kilitli == 0, kilitli == 0 ? $"{silinen} öğe temizlendi." : $"{silinen} öğe temizlendi, {kilitli} öğe kilitli (Chrome açık olabilir).");
    }
}
