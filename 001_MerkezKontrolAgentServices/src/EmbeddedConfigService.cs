using System.Text.Json;

namespace MerkezKontrol.Agent.Services;

/// <summary>Kurulumla gelen ayar dosyasından (appsettings.json) self-servis istemci anahtarı.</summary>
public static class EmbeddedConfigService
{
    public static string? GetClientApiKey()
    {
        try
        {
            var yol = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(yol)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(yol));
            if (doc.RootElement.TryGetProperty("Agent", out var ajan) && ajan.TryGetProperty("ClientApiKey", out var k))
            {
                var anahtar = k.GetString();
                return string.IsNullOrWhiteSpace(anahtar) ? null : anahtar;
            }
        }
        catch { }
        return null;
    }
}
