using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Ajan çalışırken olan güç olaylarını (açılış, uyku, uyanma, kapanış) biriktirir; heartbeat'ten sonra
/// <see cref="GetEvents"/> ile alınıp sunucuya gönderilir. Aynı açılış iki kez bildirilmez.
/// </summary>
public static class PowerEventTracker
{
    private static readonly ConcurrentQueue<UptimeService.PowerEvent> _olaylar = new();
    private static readonly string SonAcilisDosyasi = Path.Combine(AppContext.BaseDirectory, "son_acilis.txt");

    /// <summary>Sistemin son açılış anı (UTC); bilinemezse null.</summary>
    public static readonly DateTimeOffset? AcilisZamani = AcilisBul();

    static PowerEventTracker()
    {
        if (AcilisZamani is { } acilis && !AyniAcilis(acilis))
        {
            _olaylar.Enqueue(new UptimeService.PowerEvent { Timestamp = acilis, Type = "boot" });
            try { File.WriteAllText(SonAcilisDosyasi, acilis.ToString("o")); } catch { }
        }
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.Suspend) Ekle("sleep");
                else if (e.Mode == PowerModes.Resume) Ekle("wake");
            };
            SystemEvents.SessionEnding += (_, e) => { if (e.Reason == SessionEndReasons.SystemShutdown) Ekle("shutdown"); };
        }
        catch { /* olay kaynağı yoksa yalnız açılış bildirilir */ }
    }

    private static void Ekle(string tur) => _olaylar.Enqueue(new UptimeService.PowerEvent { Timestamp = DateTimeOffset.UtcNow, Type = tur });

    /// <summary>Biriken olayları verir ve kuyruğu boşaltır.</summary>
    public static List<UptimeService.PowerEvent> GetEvents()
    {
        var liste = new List<UptimeService.PowerEvent>();
        while (_olaylar.TryDequeue(out var o)) liste.Add(o);
        return liste;
    }

    private static bool AyniAcilis(DateTimeOffset acilis)
    {
        try
        {
            return File.Exists(SonAcilisDosyasi)
                && DateTimeOffset.TryParse(File.ReadAllText(SonAcilisDosyasi), out var son)
                && Math.Abs((son - acilis).TotalMinutes) < 2;
        }
        catch { return false; }
    }

    private static DateTimeOffset? AcilisBul()
    {
        try { return DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64()); } catch { }
        try
        {
            var sn = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            return DateTimeOffset.UtcNow - TimeSpan.FromSeconds(sn);
        }
        catch { return null; }
    }

    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
}
