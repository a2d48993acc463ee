using System.Net;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Services;

// Kalici silme islemleri icin ortak onay penceresi (mkMesaj.onay).
// Metin HTML olarak kodlanir; verilmezse GeriAlinamaz gosterilir.
// Dugme metni silinen seyi soyleyecek sekilde verilebilir.
public static class SilmeOnayi
{
    public const string GeriAlinamaz = "Bu işlem geri alınamaz.";

    public static async Task<bool> SorAsync(IJSRuntime js, string baslik,
        string? metin = null, string onayYazisi = "Evet, sil")
    {
        try
        {
            // The body is HTML-encoded because the dialog renders it as HTML; the title and button
            // text are passed unencoded.
            string govde = WebUtility.HtmlEncode(metin ?? GeriAlinamaz);

            return await js.InvokeAsync<bool>
            (
                "mkMesaj.onay",
                baslik,
                govde,
                onayYazisi,
                true
            );
        }
        catch
        {
            // JS hatasinda silme yapilmaz.
            return false;
        }
    }
}
