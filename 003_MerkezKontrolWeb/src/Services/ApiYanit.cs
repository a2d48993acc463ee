using System.Text.Json;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Sunucu yanıtının başarısını denetler ve hata gövdesindeki mesajı okur
/// ({errorMessage}/{message}/{mesaj}/{hata}/{error}, ProblemDetails ya da düz metin).
/// </summary>
public static class ApiYanit
{
    private static readonly string[] Alanlar = { "errorMessage", "message", "mesaj", "hata", "error", "detail", "title" };

    /// <summary>Başarılı yanıtı döner; değilse sunucunun mesajıyla HttpRequestException atar.</summary>
    public static async Task<HttpResponseMessage> Dogrula(this Task<HttpResponseMessage> istek) =>
        await (await istek).Dogrula();

    public static async Task<HttpResponseMessage> Dogrula(this HttpResponseMessage yanit)
    {
        if (yanit.IsSuccessStatusCode) return yanit;
        var mesaj = await HataMesaji(yanit) ?? $"İşlem başarısız ({(int)yanit.StatusCode}).";
        throw new HttpRequestException(mesaj, null, yanit.StatusCode);
    }

    /// <summary>Başarılı yanıtta null; aksi halde gövdedeki mesaj (bulunamazsa null).</summary>
    public static async Task<string?> HataMesaji(HttpResponseMessage yanit)
    {
        if (yanit.IsSuccessStatusCode) return null;
        string govde;
        try { govde = (await yanit.Content.ReadAsStringAsync()).Trim(); }
        catch { return null; }
        if (govde.Length == 0) return null;
        try
        {
            using var belge = JsonDocument.Parse(govde);
            var kok = belge.RootElement;
            if (kok.ValueKind == JsonValueKind.String) return kok.GetString();
            if (kok.ValueKind != JsonValueKind.Object) return null;
            foreach (var ad in Alanlar)
                foreach (var p in kok.EnumerateObject())
                    if (string.Equals(p.Name, ad, StringComparison.OrdinalIgnoreCase)
                        && p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        return p.Value.GetString();
            return null;
        }
        catch (JsonException)
        {
            // Düz metin gövde; HTML hata sayfası gösterilmez.
            return govde.StartsWith('<') || govde.Length > 500 ? null : govde;
        }
    }
}
