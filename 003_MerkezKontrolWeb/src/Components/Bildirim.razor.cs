/*
 * Subscribes to the service's change event and, on each change, passes the current message to a
 * JavaScript function chosen by its type.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

public class Bildirim : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Servis { get; set; } = default!;

    protected override void OnInitialized()
    {
        Servis.Degisti += Yenile;
    }

    public void Dispose()
    {
        // Unsubscribing stops the service from calling into a disposed component.
        Servis.Degisti -= Yenile;
    }

    private void Yenile()
    {
        var metin = Servis.Mesaj;
        var kimlik = Servis.Sira;
        // Any other type, including null, falls back to the success function.
        var islev = Servis.Tur switch
        {
            "hata" => "mkMesaj.hata",
            "bilgi" => "mkMesaj.bilgiToast",
            "uyari" => "mkMesaj.uyari",
            _ => "mkMesaj.basari"
        };
        if (string.IsNullOrEmpty(metin)) return;
        Servis.Kapat(kimlik);
        // Runs on the component's dispatcher without being awaited, so Yenile returns immediately.
        _ = InvokeAsync(async () =>
        {
            try { await JS.InvokeVoidAsync(islev, metin); } catch { }
        });
    }
}
