using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Agent.Services;

/// <summary>Makine detay sayfasının istekleri: hizmetler, süreçler, başlangıç öğeleri, zamanlanmış görevler.</summary>
public sealed partial class AgentHubClient
{
    private readonly ServiceManagerService _servisler = new();

    private void MakineIsleyicileriniKaydet(HubConnection hub)
    {
        hub.On<string>("RequestServices", istek => Arka(async () =>
            await Cevap("ServiceListResponse", _agentId, JsonSerializer.Serialize(_servisler.GetServices()), istek)));
        hub.On<string, string, string>("ServiceCommand", (ad, komut, istek) => Arka(async () =>
        {
            var sonuc = await Task.Run(() => komut switch
            {
                "start" => _servisler.StartService(ad),
                "stop" => _servisler.StopService(ad),
                "restart" => _servisler.RestartService(ad),
                _ => "Bilinmeyen komut: " + komut
            });
            await Cevap("ServiceCommandResult", _agentId, ad, komut, sonuc, istek);
        }));
        hub.On<string>("RequestStartupItems", istek => Arka(async () =>
            await Cevap("StartupItemsResponse", _agentId, JsonSerializer.Serialize(StartupItemService.GetStartupItems()), istek)));
        hub.On<string, bool, string>("SetStartupItemEnabled", (yol, etkin, istek) => Arka(async () =>
            await Cevap("SetStartupItemResult", _agentId, yol, etkin, StartupItemService.SetStartupItemEnabled(yol, etkin), istek)));
        hub.On<string>("RequestProcessList", istek => Arka(async () =>
            await Cevap("ProcessListResponse", _agentId, await Task.Run(SurecListesi), istek)));
        hub.On<int, string, string>("KillProcess", (pid, ad, istek) => Arka(async () =>
        {
            var (ok, mesaj) = SurecSonlandir(pid, ad);
            await Cevap("KillProcessResult", _agentId, ad, ok, mesaj, istek);
        }));
        hub.On<string>("RequestScheduledTasks", istek => Arka(async () =>
            await Cevap("ScheduledTasksResponse", _agentId, await Task.Run(ZamanlanmisGorevler), istek)));
        hub.On<string, string, string>("ScheduledTaskCommand", (gorev, komut, istek) => Arka(async () =>
            await Cevap("ScheduledTaskCommandResult", _agentId, komut, await Task.Run(() => GorevKomutu(gorev, komut)), istek)));
    }

    /// <summary>Çalışan süreçler; CPU yüzdesi SurecToplayici'nin ada göre örneklemesinden.</summary>
    private static string SurecListesi()
    {
        var yuzde = SurecToplayici.EnCokTuketenler(int.MaxValue).ToDictionary(s => s.Ad, s => s.CpuYuzde, StringComparer.OrdinalIgnoreCase);
        var liste = new List<object>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                string baslik = "";
                var pencere = false;
                try { baslik = p.MainWindowTitle ?? ""; pencere = p.MainWindowHandle != IntPtr.Zero; } catch { }
                liste.Add(new
                {
                    p.Id, Name = p.ProcessName, Title = baslik,
                    MemoryMb = Math.Round(p.WorkingSet64 / 1048576.0, 1),
                    CpuSeconds = Math.Round(p.TotalProcessorTime.TotalSeconds, 1),
                    CpuYuzde = yuzde.TryGetValue(p.ProcessName, out var y) ? y : (double?)null,
                    HasWindow = pencere
                });
            }
            catch { /* erişilemez süreç — atla */ }
            finally { p.Dispose(); }
        }
        return JsonSerializer.Serialize(liste);
    }

    private static (bool, string) SurecSonlandir(int pid, string ad)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            p.WaitForExit(5000);
            return (true, $"{ad} (PID {pid}) sonlandırıldı.");
        }
        catch (Exception ex) { return (false, $"{ad} sonlandırılamadı: {HataCevirici.Turkce(ex)}"); }
    }

    /// <summary>Görev Zamanlayıcı'daki görevler (PowerShell Get-ScheduledTask); okunamazsa boş liste.</summary>
    private static string ZamanlanmisGorevler()
    {
        const string betik = "ConvertTo-Json -Compress -InputObject @(Get-ScheduledTask | ForEach-Object { [pscustomobject]@{ " +
            "Name = $_.TaskPath + $_.TaskName; Enabled = $_.State -ne 'Disabled'; " +
            "Command = (($_.Actions | ForEach-Object { ($_.Execute + ' ' + $_.Arguments).Trim() }) -join '; '); " +
            "TriggerType = (($_.Triggers | ForEach-Object { $_.CimClass.CimClassName -replace '^MSFT_Task|Trigger$','' }) -join ', '); " +
            "TriggerDetail = (($_.Triggers | ForEach-Object { $_.StartBoundary }) -join ', '); " +
            "RunAs = [string]$_.Principal.UserId; Description = [string]$_.Description } })";
        var cikti = KomutCalistir("powershell -NoProfile -NonInteractive -EncodedCommand " +
            Convert.ToBase64String(Encoding.Unicode.GetBytes(betik)), 120000).Trim();
        return cikti.StartsWith("[") ? cikti : "[]";
    }

    /// <summary>schtasks ile görev oluşturur (gorev = JSON tanım) ya da run/enable/disable/delete uygular.</summary>
    private static string GorevKomutu(string gorev, string komut)
    {
        switch (komut)
        {
            case "create":
                var t = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(gorev) ?? new();
                string Al(string ad) => t.TryGetValue(ad, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
                var sc = Al("Schedule").ToUpperInvariant();
                var arg = $"/Create /F /TN \"{Al("Name")}\" /TR \"{Al("Command")}\" /SC {sc}";
                if (sc is "ONCE" or "DAILY" or "WEEKLY" or "MONTHLY") arg += $" /ST {Al("Time")}";
                if (sc is "DAILY" or "WEEKLY" or "MONTHLY" && int.TryParse(Al("Interval"), out var mo) && mo > 1) arg += $" /MO {mo}";
                if (Al("Date").Length > 0) arg += $" /SD {Al("Date")}";
                if (Al("Days").Length > 0 && sc is "WEEKLY" or "MONTHLY") arg += $" /D {Al("Days")}";
                if (Al("RunAsSystem") == "True") arg += " /RU SYSTEM";
                return KomutCalistir("schtasks " + arg, 30000);
            case "run": return KomutCalistir($"schtasks /Run /TN \"{gorev}\"", 30000);
            case "enable": return KomutCalistir($"schtasks /Change /TN \"{gorev}\" /ENABLE", 30000);
            case "disable": return KomutCalistir($"schtasks /Change /TN \"{gorev}\" /DISABLE", 30000);
            case "delete": return KomutCalistir($"schtasks /Delete /TN \"{gorev}\" /F", 30000);
            default: return "Bilinmeyen komut: " + komut;
        }
    }
}
