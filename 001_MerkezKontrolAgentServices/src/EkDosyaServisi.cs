using System.Net.Http.Json;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Paketin yardımcı dosyalarını sunucudan (api/SoftwarePackage/{id}/ek-dosyalar/ajan) alıp hedeflerine kopyalar.
/// "once" aşamasında hedefi boş dosyalar kurulum dosyasının yanına gider ve kurulumdan sonra silinir (geçici).
/// </summary>
public sealed class EkDosyaServisi
{
    private readonly string _sunucu;
    private readonly ILogger _logger;

    public EkDosyaServisi(string serverUrl, ILogger logger)
    {
        _sunucu = serverUrl.TrimEnd('/');
        _logger = logger;
    }

    private sealed class EkDosya
    {
        public int Id { get; set; }
        public string FileName { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public string CopyPhase { get; set; } = "";
        public bool Overwrite { get; set; }
    }

    public async Task<(string sonuc, List<string> gecici)> KopyalaAsync(int packageId, string asama, bool agdanKurulum)
    {
        var gecici = new List<string>();
        if (_sunucu.Length == 0 || packageId <= 0) return ("", gecici);
        try
        {
            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromMinutes(10));
            var liste = await http.GetFromJsonAsync<List<EkDosya>>($"{_sunucu}/api/SoftwarePackage/{packageId}/ek-dosyalar/ajan") ?? new();
            int kopyalanan = 0;
            var hatalar = new List<string>();
            foreach (var d in liste.Where(d => string.Equals(d.CopyPhase, asama, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var hedefDizin = d.TargetPath.Trim().Length == 0
                        ? SoftwareInstallerService.IndirmeKlasoru
                        : Environment.ExpandEnvironmentVariables(d.TargetPath
                            .Replace("%EXE_DIR%", SoftwareInstallerService.IndirmeKlasoru)
                            .Replace("%EXE_NAME%", Path.GetFileNameWithoutExtension(d.FileName)));
                    var hedef = Path.HasExtension(hedefDizin) && !Directory.Exists(hedefDizin) ? hedefDizin : Path.Combine(hedefDizin, Path.GetFileName(d.FileName));
                    if (File.Exists(hedef) && !d.Overwrite) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
                    var bayt = await http.GetByteArrayAsync($"{_sunucu}/api/SoftwarePackage/ek-dosya/{d.Id}/indir");
                    File.WriteAllBytes(hedef, bayt);
                    if (d.TargetPath.Trim().Length == 0) gecici.Add(hedef);
                    kopyalanan++;
                }
                catch (Exception ex) { hatalar.Add($"{d.FileName}: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}"); }
            }
            var sonuc = kopyalanan == 0 && hatalar.Count == 0 ? "" : $"Ek dosya ({asama}): {kopyalanan} kopyalandı" +
                (hatalar.Count > 0 ? "; hata: " + string.Join("; ", hatalar) : "") + (agdanKurulum ? " (ağdan kurulum)" : "");
            return (sonuc, gecici);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EKDOSYA] Paket {Id} ek dosyaları alınamadı", packageId);
            return ("Ek dosyalar alınamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex), gecici);
        }
    }

    public static void GeciciTemizle(List<string> gecici)
    {
        foreach (var f in gecici)
            try { if (File.Exists(f)) File.Delete(f); } catch { }
    }
}
