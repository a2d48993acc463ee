/*
 * Loads per-facility computer status counts from the server's facility summary endpoint and shows
 * them as a searchable table with summary cards. Yukle runs once at initialization and fills the
 * facility list, the newest agent version and the unassigned count. Every later view reads these
 * fields: the Filtreli search view feeds both the table and the CSV export. Row actions navigate
 * to the computer inventory or the requests page for the chosen facility.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

// TesisOzeti — tesis bazlı durum tablosu: kaç bilgisayar var, kaçı çevrimdışı, kaçı uzun süredir
// bağlanmıyor, kaçının ajanı eski… Bilgisayar envanteri bilgisayarları listeler; bu ise onun yönetim
// özeti. Buradan bir tesis seçilince o tesisin bilgisayarları açılır (?tesis=).
public partial class TesisOzeti
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    private List<OzetDto> _tesisler = new();
    private string _enYeniSurum = "";
    /// <summary>
    /// Starts true so the first render shows the loading state before Yukle has finished.
    /// </summary>
    private bool _yukleniyor = true;
    private string _ara = "";

    /// <summary>
    /// One summary row, holding a facility's contact details plus the counts the server computed
    /// for it.
    /// </summary>
    private sealed class OzetDto
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string District { get; set; } = "";
        public string Responsible { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public int Toplam { get; set; }
        public int Cevrimici { get; set; }
        public int Cevrimdisi { get; set; }
        public int UzunCevrimdisi { get; set; }
        public int BakimModu { get; set; }
        public int EskiAjan { get; set; }
        public int DiskKritik { get; set; }
        public int AcikTalep { get; set; }
        public int GarantiBiten { get; set; }
    }

    private sealed class YanitDto
    {
        public List<OzetDto> Tesisler { get; set; } = new();
        public string EnYeniAjanSurumu { get; set; } = "";
        public int Atanmamis { get; set; }
    }

    /// <summary>
    /// Count of computers with no facility, taken from the same summary response.
    /// </summary>
    private int _atanmamis;

    /// <summary>
    /// A blank or whitespace-only search returns the loaded list itself. Otherwise a new list is
    /// built on every access, keeping facilities whose name, district or code matches the search
    /// text.
    /// </summary>
    private List<OzetDto> Filtreli => string.IsNullOrWhiteSpace(_ara)
        ? _tesisler
        : _tesisler.Where(t => AramaMetni.Icerir(t.Name, _ara) ||
                               AramaMetni.Icerir(t.District, _ara) ||
                               AramaMetni.Icerir(t.Code, _ara)).ToList();

    protected override async Task OnInitializedAsync() => await Yukle();

    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var yanit = await ApiClient.Create().GetFromJsonAsync<YanitDto>("api/Facility/summary");
            // A null response falls back to an empty list, an empty version string and zero. That
            // way the page renders an empty table instead of failing.
            _tesisler = yanit?.Tesisler ?? new();
            _enYeniSurum = yanit?.EnYeniAjanSurumu ?? "";
            _atanmamis = yanit?.Atanmamis ?? 0;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    // Hangi tesis olduğu URL'e taşınıyor → sayfa yenilense de aynı görünüm kalır. Tesissiz grup için
    // parametre yok: açılan sayfa "tesis atanmamış" olanları gösteriyor.
    private void BilgisayarlariAc(OzetDto t) =>
        Navigation.NavigateTo(t.Id == 0 ? "/" : "/?tesis=" + Uri.EscapeDataString(t.Name));

    // Talepler sayfasına tesis kimliği URL'deki ?tesis parametresiyle aktarılıyor.
    private void TalepleriAc(OzetDto t) =>
        Navigation.NavigateTo($"/talepler?tesis={t.Id}");

    /// <summary>
    /// Builds a card with a small uppercase title and a large value. The renk string is inserted as
    /// the value's CSS color.
    /// </summary>
    private MarkupString KutuHtml(string baslik, string deger, string renk) =>
        new($@"<div class='card' style='padding:14px 16px;'>
             <div style='font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;'>{baslik}</div>
             <div style='font-size:1.6rem; font-weight:700; color:{renk}; line-height:1.2;'>{deger}</div>
           </div>");

    private async Task CsvIndir()
    {
        // Columns are semicolon-separated, and the header order must match the row format below.
        // BakimModu is not exported.
        var satirlar = new List<string> { "İlçe;Tesis;Kod;Sorumlu;Telefon;E-posta;Toplam;Çevrimiçi;Çevrimdışı;15+ gün;Eski ajan;Disk kritik;Garanti bitti;Açık talep" };
        satirlar.AddRange(Filtreli.Select(t => $"{t.District};{t.Name};{t.Code};{t.Responsible};{t.Phone};{t.Email};{t.Toplam};{t.Cevrimici};{t.Cevrimdisi};{t.UzunCevrimdisi};{t.EskiAjan};{t.DiskKritik};{t.GarantiBiten};{t.AcikTalep}"));
        // Uses local time to the minute, so exports made within the same minute get the same file
        // name.
        var dosya = $"tesis-ozeti-{DateTime.Now:yyyyMMdd-HHmm}.csv";
        await DosyaIndirme.CsvAsync(JS, dosya, satirlar);
    }
}
