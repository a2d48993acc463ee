using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Sayfanin verdigi akis metnini bildirim olarak gosterir. Ayni metin ard arda
/// gelirse yalnizca bir kez gosterilir; metin bosaldiginda hafiza sifirlanir.
///
/// KULLANIM (Merkez.razor):
///    <AkisMesaji Metin="_akis" />
///
/// Bildirim turu Tur ile verilmezse metinden tahmin edilir (bkz. Tahmin) ve
/// Bildirim.Hata / Bilgi / Uyari / Basari cagrilir.
/// </summary>
public class AkisMesaji : ComponentBase
{
    /// <summary>
    /// Last text shown. Same-text suppression compares only against this, so A, B, A shows all
    /// three.
    /// </summary>
    private string? _son;

    [Parameter]
    public string? Metin { get; set; }

    /// <summary>Bildirim turu ("hata", "bilgi", "uyari"; digerleri basari).
    /// Verilmezse metinden ayristirilir — bkz. Tahmin.</summary>
    [Parameter]
    public string? Tur { get; set; }

    [Inject] private BildirimService Bildirim { get; set; } = default!;

    protected override void OnParametersSet()
    {
        // An empty or whitespace-only text never produces a notification. It only clears the
        // memory, so the same text can be shown again after a blank.
        if (string.IsNullOrWhiteSpace(Metin))
        {
            // Bosaldi — sonraki ayni metin yeniden gosterilsin.
            _son = null;
            return;
        }

        // Parameter sets repeat on every parent render. Without this check, one status text would
        // pop up again each time.
        if (Metin == _son) return; // ayni metin zaten gosterildi.
        _son = Metin;

        // An explicit Tur wins even when the text reads like an error. Tahmin runs only when Tur
        // is null.
        var tur = Tur ?? Tahmin(Metin);
        switch (tur)
        {
            case "hata":
                Bildirim.Hata(Metin);
                break;
            case "bilgi":
                Bildirim.Bilgi(Metin);
                break;
            case "uyari":
                Bildirim.Uyari(Metin);
                break;
            // Any Tur other than the three known values, including a misspelled one, is shown as
            // success.
            default:
                Bildirim.Basari(Metin);
                break;
        }
    }

    /// <summary>
    /// Metin hata belirten bir kelime ya da "✗" iceriyorsa "hata", aksi halde "basari" doner.
    /// </summary>
    public static string Tahmin(string metin)
    {
        // Matching runs on the lowercased copy, so "HATA" and "Hata" both count as an error. Text
        // with no listed word always yields "basari".
        var k = metin.ToLowerInvariant();
        if (k.Contains("hata") || k.Contains("başarısız") || k.Contains("basarisiz")
            || k.Contains("✗") || k.Contains("yapılamadı") || k.Contains("alınamadı") || k.Contains("bulunamadı"))
            return "hata";
        return "basari";
    }
}
