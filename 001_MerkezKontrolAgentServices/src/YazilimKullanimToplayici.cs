using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Programların son çalıştırılma zamanı (Windows Prefetch: her .pf dosyası son çalıştırmada yazılır).</summary>
public static class YazilimKullanimToplayici
{
    public static List<YazilimKullanimi> Topla()
    {
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
        if (!Directory.Exists(klasor)) return new List<YazilimKullanimi>();
        return new DirectoryInfo(klasor).GetFiles("*.pf")
            .Select(f => (Exe: f.Name.Substring(0, Math.Max(0, f.Name.LastIndexOf('-'))), Zaman: f.LastWriteTime))
            .Where(x => x.Exe.EndsWith(".EXE", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => new YazilimKullanimi { Exe = g.Key.ToLowerInvariant(), SonKullanim = g.Max(x => x.Zaman) })
            .OrderByDescending(y => y.SonKullanim)
            .ToList();
    }
}
