using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Tarayıcıya dosya indirtir (js/arac.js: mkIndir, mkMetinIndir, mkAdresIndir); indirme
/// başladıysa true.
/// </summary>
public static class DosyaIndirme
{
    /// <summary>Satırlar CRLF ile birleşir; Excel'in Türkçe karakterleri doğru açması için BOM eklenir.</summary>
    public static async Task<bool> CsvAsync(IJSRuntime js, string dosyaAdi, IEnumerable<string> satirlar)
    {
        try { return await js.InvokeAsync<bool>("mkMetinIndir", dosyaAdi, "\uFEFF" + string.Join("\r\n", satirlar), "text/csv;charset=utf-8"); }
        catch { return false; }
    }

    public static async Task<bool> BaytAsync(IJSRuntime js, string dosyaAdi, byte[] veri, string tur)
    {
        try { return await js.InvokeAsync<bool>("mkIndir", dosyaAdi, Convert.ToBase64String(veri), tur); }
        catch { return false; }
    }

    public static async Task<bool> AdresAsync(IJSRuntime js, string dosyaAdi, string adres)
    {
        try { return await js.InvokeAsync<bool>("mkAdresIndir", dosyaAdi, adres); }
        catch { return false; }
    }
}
