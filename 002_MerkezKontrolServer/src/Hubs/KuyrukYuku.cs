using System.Text.Json;
using System.Text.Json.Serialization;

namespace MerkezKontrol.Server.Hubs;

/// <summary>
/// QUEUED| yanitinin istemciye giden yuku (JSON). Geri uyumluluk icin eski, '|' ile ayrilmis
/// bicim de kabul edilir (bekleyen eski bir komut olabilir).
/// </summary>
public sealed class KuyrukYuku
{
    public const string Onek = "QUEUED|";

    public string DownloadUrl { get; set; } = "";
    public string FileName { get; set; } = "";
    public string SilentArgs { get; set; } = "";
    public string InstallerType { get; set; } = "EXE";
    public string DetectionJson { get; set; } = "";

    public static string Yaz(KuyrukYuku yuk) =>
        Onek + JsonSerializer.Serialize(yuk);

    /// <summary>null: bu bir kuyruk yaniti degil ya da cozulemedi. Nesne: cozulen kuyruk yuku.</summary>
    public static KuyrukYuku? Coz(string mesaj)
    {
        if (string.IsNullOrEmpty(mesaj) || !mesaj.StartsWith(Onek, StringComparison.Ordinal))
            return null;

        var govde = mesaj[Onek.Length..];
        // Only a body starting with '{' is read as JSON. Malformed JSON returns null and is never
        // retried as the legacy pipe form.
        if (govde.StartsWith('{'))
        {
            try { return JsonSerializer.Deserialize<KuyrukYuku>(govde); } catch { return null; }
        }

        // Eski bicim: url|dosya|arguments|tip|tespit
        var p = govde.Split('|', 5);
        // The split is capped at 5 fields, so any '|' inside the detection JSON stays in the last
        // field. Fewer than 4 fields means this is not a queue payload.
        if (p.Length < 4) return null;
        return new KuyrukYuku
        {
            DownloadUrl = p[0], FileName = p[1], SilentArgs = p[2],
            InstallerType = p[3], DetectionJson = p.Length > 4 ? p[4] : ""
        };
    }
}
