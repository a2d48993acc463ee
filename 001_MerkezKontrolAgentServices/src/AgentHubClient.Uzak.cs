using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Uzak bağlantı mesajları: girdi, ekran seçimi, pano, dosya yöneticisi, konsol ve sanal ekran.</summary>
public sealed partial class AgentHubClient
{
    private const long KlasorEnFazlaHam = 4L << 30, KlasorEnFazlaZip = 2L << 30;
    private readonly HashSet<string> _basarisizYuklemeler = new();
    private string? _panoKlasoru;

    private void UzakIsleyicileriKaydet(HubConnection hub)
    {
        // Girdi sırası korunmalı: işleyici beklenir, arka plana atılmaz.
        hub.On<string, string>("RemoteInput", (girdi, _) => Girdi(girdi ?? ""));
        hub.On<string, List<MonitorInfo>>("RequestMonitorList", _ => _screenCapture.GetMonitors());
        hub.On<int, string>("SwitchMonitor", (sira, _) =>
        {
            _screenCapture.Ekran = sira;
            try { _screenCapture.Initialize(); } catch (Exception ex) { _logger.LogWarning(ex, "Ekran seçilemedi: {Sira}", sira); }
            _screenCapture.AnahtarKareIste();
        });
        hub.On<string, string>("GetClipboard", _ => StaAsync(() => Clipboard.ContainsText() ? Clipboard.GetText() : ""));
        hub.On<string, string>("SetClipboard", (metin, _) => Arka(() => StaAsync(() =>
        {
            if (metin.Length == 0) Clipboard.Clear(); else Clipboard.SetText(metin);
            return true;
        })));
        hub.On<string>("SetClipboardFilesBegin", _ =>
        {
            _panoKlasoru = Path.Combine(Path.GetTempPath(), "mk-pano-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_panoKlasoru);
        });
        hub.On<string, byte[], bool, string>("SetClipboardFileChunk", async (ad, veri, _, _) =>
        {
            if (_panoKlasoru is null) return;
            using var f = new FileStream(Path.Combine(_panoKlasoru, Path.GetFileName(ad)), FileMode.Append, FileAccess.Write);
            await f.WriteAsync(veri, 0, veri.Length);
        });
        hub.On<string>("SetClipboardFilesCommit", _ => Arka(async () =>
        {
            if (_panoKlasoru is null) return;
            var liste = new System.Collections.Specialized.StringCollection();
            liste.AddRange(Directory.GetFiles(_panoKlasoru));
            await StaAsync(() => { Clipboard.SetFileDropList(liste); return true; });
        }));
        hub.On<string, string>("RequestFileDownload", (yol, istek) => Arka(() => DosyaIndirAsync(yol ?? "", istek)));
        hub.On<FileChunkPayload, string>("UploadFileChunk", (parca, istek) => DosyaParcasiYazAsync(parca, istek));
        hub.On<string, string>("DosyaIslemi", json => DosyaIslemleri.Calistir(json));
        hub.On<string, string>("OturumuKonsolaAl", _ => Task.Run(KonsolaAl));
        hub.On<bool, string, string>("SanalEkranAyarla", (acik, _) => Task.Run(() => SanalEkran(acik)));
    }

    /// <summary>"m x y" taşı, "d|u x y tuş" bas/bırak (0 sol, 1 orta, 2 sağ), "w delta", "k vk 1|0", "sas" (Ctrl+Alt+Del).</summary>
    private void Girdi(string girdi)
    {
        var p = girdi.Split(' ');
        int A(int i) => p.Length > i && int.TryParse(p[i], out var v) ? v : 0;
        try
        {
            var alan = _screenCapture.Alan;
            switch (p[0])
            {
                case "sas": SendSasViaPipe(); break;
                case "m": SetCursorPos(alan.X + A(1), alan.Y + A(2)); break;
                case "d":
                case "u":
                    SetCursorPos(alan.X + A(1), alan.Y + A(2));
                    mouse_event(FareBayragi(A(3), p[0] == "d"), 0, 0, 0, UIntPtr.Zero);
                    break;
                case "w": mouse_event(0x0800, 0, 0, A(1), UIntPtr.Zero); break;
                case "k": keybd_event((byte)A(1), 0, A(2) == 1 ? 0u : 2u, UIntPtr.Zero); break;
            }
        }
        catch (Exception ex)
        {
            if (p[0] != "m") _logger.LogWarning("[GIRDI] {Girdi} uygulanamadı: {Hata}", girdi, HataCevirici.Turkce(ex));
        }
    }

    private static uint FareBayragi(int tus, bool basili) => tus switch
    {
        2 => basili ? 0x0008u : 0x0010u,
        1 => basili ? 0x0020u : 0x0040u,
        _ => basili ? 0x0002u : 0x0004u,
    };

    private async Task DosyaIndirAsync(string yol, string istek)
    {
        string? zip = null;
        try
        {
            string? ad = null;
            if (Directory.Exists(yol))
            {
                await Cevap("IndirmeDurumu", _agentId, yol, "hazirlaniyor", $"\"{Path.GetFileName(yol)}\" sıkıştırılıyor...", istek);
                zip = _dosyalar.KlasorZiple(yol, KlasorEnFazlaHam, KlasorEnFazlaZip);
                ad = (Path.GetFileName(yol.TrimEnd('\\', '/')) is { Length: > 0 } k ? k : "klasor") + ".zip";
            }
            else if (!File.Exists(yol))
            {
                await Cevap("IndirmeDurumu", _agentId, yol, "hata", "Dosya bulunamadı: " + yol, istek);
                return;
            }
            await foreach (var parca in _dosyalar.ReadFileChunksAsync(zip ?? yol, 65536, ad))
                await _hub!.InvokeAsync("FileChunkResponse", _agentId, parca, istek);
        }
        catch (Exception ex)
        {
            await Cevap("IndirmeDurumu", _agentId, yol, "hata", HataCevirici.Turkce(ex), istek);
        }
        finally
        {
            if (zip is not null) try { File.Delete(zip); } catch { }
        }
    }

    /// <summary>Yüklenen parçayı yazar; dosya başına bir sonuç (son parça ya da ilk hata) döner.</summary>
    private async Task DosyaParcasiYazAsync(FileChunkPayload parca, string istek)
    {
        if (parca.ChunkIndex == 0) _basarisizYuklemeler.Remove(parca.TransferId);
        if (_basarisizYuklemeler.Contains(parca.TransferId)) return;
        try
        {
            await _dosyalar.WriteChunkAsync(parca);
            if (parca.IsLastChunk)
                await Cevap("UploadFileResult", _agentId, parca.TransferId, parca.FileName, true, "OK", istek);
        }
        catch (Exception ex)
        {
            _basarisizYuklemeler.Add(parca.TransferId);
            await Cevap("UploadFileResult", _agentId, parca.TransferId, parca.FileName, false, HataCevirici.Turkce(ex), istek);
        }
    }

    /// <summary>RDP ile bağlı (ya da bağlantısı kopmuş) kullanıcı oturumunu konsola alır (tscon).</summary>
    private string KonsolaAl()
    {
        var oturum = GetAllUserSessions().FirstOrDefault();
        if (oturum is null) return "Hata: Bilgisayarda oturum açmış kullanıcı bulunamadı.";
        var sonuc = KomutCalistir($"tscon {oturum.SessionId} /dest:console", 15000);
        return KomutSonucu.BasariliMi(sonuc) ? $"OK: {oturum.Username} oturumu konsola alındı." : sonuc;
    }

    /// <summary>Kurulu sanal ekran sürücüsünü (Display sınıfında "Virtual") açar ya da kapatır.</summary>
    private string SanalEkran(bool acik)
    {
        try
        {
            string? aygit = null;
            using (var s = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Display' AND Name LIKE '%Virtual%'"))
                foreach (ManagementObject mo in s.Get())
                    using (mo) aygit ??= mo["PNPDeviceID"]?.ToString();
            if (aygit is null) return "Hata: Bu bilgisayarda sanal ekran sürücüsü kurulu değil.";
            var sonuc = KomutCalistir($"pnputil /{(acik ? "enable" : "disable")}-device \"{aygit}\"", 30000);
            return KomutSonucu.BasariliMi(sonuc) ? "OK: Sanal ekran " + (acik ? "açıldı." : "kapatıldı.") : sonuc;
        }
        catch (Exception ex) { return "Hata: " + HataCevirici.Turkce(ex); }
    }

    /// <summary>Pano WinForms STA iş parçacığı ister.</summary>
    private static Task<T> StaAsync<T>(Func<T> is_)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            try { tcs.SetResult(is_()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
}
