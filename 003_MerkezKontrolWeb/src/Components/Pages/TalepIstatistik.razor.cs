/*
 * Code-behind for a request statistics page. On initialization it fetches a summary for the last
 * `_gun` days from the server as JSON into `_veri`, raising `_yukleniyor` for the duration of the
 * call. Failures are shown through the notification service. Helpers build raw HTML for summary
 * cards and proportional bars, map priority labels to badge classes, open a request by id, and
 * export the overdue list as a semicolon-separated CSV. The nested classes mirror the response
 * shape so it can be deserialized.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

public partial class TalepIstatistik
{
    private bool _yukleniyor = true;
    /// <summary>
    /// Window length in days, sent as the `gun` query parameter; defaults to 30.
    /// </summary>
    private int _gun = 30;
    /// <summary>
    /// Null until the first successful load; a failed fetch leaves whatever value it already had.
    /// </summary>
    private IstatistikDto? _veri;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// The catch turns any exception into a Turkish message for the user. The finally clears the
    /// loading flag on success and failure alike.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            _veri = await ApiClient.Create().GetFromJsonAsync<IstatistikDto>(
                $"api/Talep/istatistik?gun={_gun}");
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// With forceLoad false, navigation stays inside the app instead of reloading the page, and the
    /// request id travels as a query parameter.
    /// </summary>
    private void TalebiAc(int id) =>
        Navigation.NavigateTo($"/talepler?talep={id}", forceLoad: false);

    /// <summary>
    /// Any label other than the three listed, including an unexpected one, falls back to
    /// badge-info.
    /// </summary>
    private static string OncelikSinif(string oncelik) => oncelik switch
    {
        "Acil" => "badge-danger",
        "Yüksek" => "badge-warning",
        "Düşük" => "badge-secondary",
        _ => "badge-info"
    };

    /// <summary>
    /// Renders one summary card; `renk` is written straight into the CSS color of the value line.
    /// </summary>
    private MarkupString KutuHtml(string baslik, string deger, string renk)
        => new($@"<div class='card' style='padding:14px 16px;'>
             <div style='font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;'>{baslik}</div>
             <div style='font-size:1.5rem; font-weight:700; color:{renk}; line-height:1.2;'>{deger}</div>
           </div>");

    private MarkupString CubukHtml(int deger, int enBuyuk)
    {
        // Width as a rounded percentage of the largest value, e.g. 5 of 20 gives 25%. A zero
        // maximum yields 0 instead of dividing by zero.
        int en = enBuyuk > 0 ? (int)Math.Round(100.0 * deger / enBuyuk) : 0;
        return new MarkupString($@"<div style='background:var(--bg-tertiary, #1f2937); border-radius:4px; height:8px; overflow:hidden;'>
                 <div style='width:{en}%; background:var(--primary, #3b82f6); height:100%;'></div>
               </div>");
    }

    private async Task CsvIndir()
    {
        // Nothing to export until statistics have loaded.
        if (_veri == null) return;
        var satirlar = new List<string>
        {
            "No;Başlık;Bilgisayar;Tesis;Öncelik;Durum;Üstlenen;Açılış;Geçen saat;Hedef saat"
        };
        // Semicolons in titles become commas so each row keeps the header's ten columns. Creation
        // time is converted to local time before formatting.
        satirlar.AddRange(_veri.Gecikenler.Select(t =>
            $"{t.No};{t.Title?.Replace(";", ",")};{t.MachineName};{t.TesisAdi};{t.Priority};{t.Status};{t.AssignedTo};{t.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm};{t.GecenSaat};{t.HedefSaat}"));
        // The file name is stamped with the local time to minute precision.
        await DosyaIndirme.CsvAsync(JS, $"geciken-talepler-{DateTime.Now:yyyyMMdd-HHmm}.csv", satirlar);
    }

    // Sunucudaki TalepController.İstatistik() yanıtının aynadaki hali.
    private sealed class IstatistikDto
    {
        public int Gun { get; set; }
        public int DonemdeAcilan { get; set; }
        public int DonemdeKapanan { get; set; }
        public int Acik { get; set; }
        public double? OrtalamaCozumSaati { get; set; }
        public double? OrtancaCozumSaati { get; set; }
        public int ZamanindaKapanan { get; set; }
        public int? ZamanindaOran { get; set; }
        public int GecikenSayisi { get; set; }
        public Dictionary<string, int> Sla { get; set; } = new();
        public List<AdSayi> DurumDagilimi { get; set; } = new();
        public List<AdSayi> OncelikDagilimi { get; set; } = new();
        public List<AdSayi> KategoriDagilimi { get; set; } = new();
        public List<TesisSatiri> TesisDagilimi { get; set; } = new();
        public List<TeknisyenSatiri> TeknisyenDagilimi { get; set; } = new();
        public List<AySatiri> Aylik { get; set; } = new();
        /// <summary>
        /// Rows of the CSV export, one per overdue request.
        /// </summary>
        public List<GecikenSatiri> Gecikenler { get; set; } = new();
        public List<AdSayi> TekrarlayanMakineler { get; set; } = new();
    }
    private sealed class AdSayi { public string Ad { get; set; } = ""; public int Sayi { get; set; } }
    private sealed class TesisSatiri { public string Ad { get; set; } = ""; public int Sayi { get; set; } public int Acik { get; set; } }
    private sealed class TeknisyenSatiri
    {
        public string Ad { get; set; } = "";
        public int Acik { get; set; }
        public int Kapattigi { get; set; }
        public double? OrtalamaSaat { get; set; }
    }
    private sealed class AySatiri { public string Ay { get; set; } = ""; public int Acilan { get; set; } public int Kapanan { get; set; } }
    private sealed class GecikenSatiri
    {
        public int Id { get; set; }
        public string No { get; set; } = "";
        public string Title { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// Elapsed and target hours are whole numbers and are written to the CSV unchanged.
        /// </summary>
        public int GecenSaat { get; set; }
        public int HedefSaat { get; set; }
    }
}
