using System.Management;

namespace MerkezKontrol.Agent.Services.Masaustu;

/// <summary>Duvar kâğıdı/kilit ekranı alanlarının (MasaustuAlanlari anahtarları) bu makinedeki değerleri.</summary>
public static class MasaustuDegerleri
{
    /// <summary>Zamanla değişen alan varsa (tarih) çizim yenileme süresi dolunca tekrarlanır.</summary>
    public static bool ZamanaBagliVar(List<string> alanlar) =>
        alanlar.Any(a => string.Equals(a, "tarih", StringComparison.OrdinalIgnoreCase));

    public static string Bul(string alan)
    {
        switch ((alan ?? "").ToLowerInvariant())
        {
            case "bilgisayar": return Environment.MachineName;
            case "kullanici": var u = AgentHubClient.GetActiveConsoleUser(); return u.Substring(u.LastIndexOf('\\') + 1);
            case "ip": return AgKartiSecici.Ip();
            case "mac": return AgKartiSecici.Mac();
            case "os": return AgentHubClient.GetOsCaption();
            case "seri": return Wmi("Win32_BIOS", "SerialNumber") ?? "";
            case "model": return Wmi("Win32_ComputerSystem", "Model") ?? "";
            case "ajan":
                var v = typeof(MasaustuDegerleri).Assembly.GetName().Version;
                return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
            case "tarih": return DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            default: return ""; // künye/tesis sunucunun kaydındadır; ajan bilmez
        }
    }

    private static string? Wmi(string sinif, string alan)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {alan} FROM {sinif}");
            foreach (ManagementObject mo in s.Get())
                using (mo) { var d = mo[alan]?.ToString()?.Trim(); if (!string.IsNullOrEmpty(d)) return d; }
        }
        catch { }
        return null;
    }
}
