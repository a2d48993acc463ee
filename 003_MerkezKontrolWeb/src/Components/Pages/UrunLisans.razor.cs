/*
 * Code-behind for a Blazor page that shows and manages this product's own license. On first render
 * Yukle fetches a summary from the server API and then an optional detail view; a failed detail
 * request only hides the extra information. The user can pick a license file and upload it, or ask
 * the server to check the license online. After either action succeeds, the shared
 * LisansDurumServisi is refreshed and the page data is reloaded. Three busy flags are set when an
 * operation starts and cleared in its finally block, followed by StateHasChanged so the markup
 * re-renders.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>Ürünün kendi lisansı — müşterinin yazılımların DEĞİL, bu yazılımın lisansı.</summary>
public partial class UrunLisans
{
    /// <summary>
    /// Summary deserialized from api/UrunLisans/ozet; property names must match the JSON fields the
    /// server sends.
    /// </summary>
    private sealed class Ozet
    {
        public bool Gecerli { get; set; }
        public string? Hata { get; set; }
        public bool Demo { get; set; }
        public int DemoTerminal { get; set; }
        public int DemoGun { get; set; }
        public bool DemoSuresiDoldu { get; set; }
        public int TerminalSinir { get; set; }
        public bool LisansVar { get; set; }
        public bool AcikAnahtarVar { get; set; }
        public string? MakineKimligi { get; set; }
        public int? KalanGun { get; set; }
        /// <summary>
        /// Defaults to -1, so a response that omits this field reads as -1 rather than 0 remaining
        /// days.
        /// </summary>
        public int DemoKalanGun { get; set; } = -1;
    }

    /// <summary>
    /// Fuller view from api/UrunLisans/detay; any of the nested objects can be null when the server
    /// leaves them out.
    /// </summary>
    private sealed class Detay
    {
        public bool Gecerli { get; set; }
        public string? Hata { get; set; }
        public bool Demo { get; set; }
        public int DemoTerminal { get; set; }
        public bool AcikAnahtarVar { get; set; }
        public string? MakineKimligi { get; set; }
        public bool CevrimiciKontrolAcik { get; set; }
        public bool DogrulamaAdresiTanimli { get; set; }
        public int CevrimdisiToleransGun { get; set; }
        public LisansBilgi? Lisans { get; set; }
        public KullanimBilgi? Kullanim { get; set; }
        public DogrulamaBilgi? Dogrulama { get; set; }
    }

    private sealed class LisansBilgi
    {
        public string? LisansKodu { get; set; }
        public string? UrunAdi { get; set; }
        public string? LisansTipi { get; set; }
        public string? BaslangicTarihi { get; set; }
        public string? BitisTarihi { get; set; }
        public string? OlusturmaTarihi { get; set; }
        public string? FirmaAdi { get; set; }
        public string? FirmaAdres { get; set; }
        public string? FirmaTelefon { get; set; }
        public string? VergiNo { get; set; }
        public string? VergiDairesi { get; set; }
        public string? BayiFirmaAdi { get; set; }
        public string? BayiTelefon { get; set; }
        public string? BayiEmail { get; set; }
        public int MaxTerminal { get; set; }
        public int MaxKullanici { get; set; }
        public string? MakineKimligi { get; set; }
        public int? KalanGun { get; set; }
    }

    private sealed class KullanimBilgi
    {
        public int Terminal { get; set; }
        public int TerminalSinir { get; set; }
        public int Kullanici { get; set; }
        public int KullaniciSinir { get; set; }
    }

    private sealed class DogrulamaBilgi
    {
        public string? SonDurum { get; set; }
        public string? SonHata { get; set; }
        public string? SunucuBitisTarihi { get; set; }
        public bool DosyaGuncel { get; set; }
        public DateTime? SonBasarili { get; set; }
        public DateTime? SonDeneme { get; set; }
    }

    [Inject] private NavigationManager         Nav         { get; set; } = default!;
    [Inject] private IJSRuntime                JS          { get; set; } = default!;
    [Inject] private LisansDurumServisi        LisansDurum { get; set; } = default!;
    [Inject] private BildirimService           Bildirim    { get; set; } = default!;
    [Inject] private AuthStateService          Auth        { get; set; } = default!;
    [Inject] private ServerApiClient           ApiClient   { get; set; } = default!;

    /// <summary>
    /// Stays null until the first successful load; if a later load throws, the previous value is
    /// kept.
    /// </summary>
    private Ozet? _ozet;
    private Detay? _detay;
    private IBrowserFile? _dosya;
    private bool _yukleniyor;
    private bool _gonderiliyor;
    private bool _kontrolEdiliyor;

    /// <summary>Kabul edilecek azami dosya boyutu (2 MB). Lisans dosyası birkaç kilobayttır.</summary>
    private const long EnBuyukBoyut = 2_000_000;

    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// Called on init and again after a successful upload or check, so every action ends by
    /// redrawing from fresh server data.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var istemci = ApiClient.Create();
            _ozet = await istemci.GetFromJsonAsync<Ozet>("api/UrunLisans/ozet");
            // Only HttpRequestException is absorbed here; any other exception from the detail
            // call, such as a JSON error, reaches the outer catch and is reported, although _ozet
            // is already updated by then.
            try
            {
                _detay = await istemci.GetFromJsonAsync<Detay>("api/UrunLisans/detay");
            }
            catch (HttpRequestException)
            {
                /* detay salt iyileştirme: gelmezse sade görünüm yeterli, hata basmak gürültü olur */
                _detay = null;
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Lisans durumu okunamadı: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _yukleniyor = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rejects anything over EnBuyukBoyut at selection time: a 2,500,000-byte file is refused and
    /// _dosya is cleared, so DosyayiGonder returns without doing anything.
    /// </summary>
    private void DosyaSecildi(InputFileChangeEventArgs e)
    {
        _dosya = e.File;
        if (_dosya.Size > EnBuyukBoyut)
        {
            Bildirim.Hata("Dosya çok büyük — lisans dosyası birkaç kilobayttır. Doğru dosyayı seçtiğinizden emin olun.");
            _dosya = null;
        }
    }

    private async Task DosyayiGonder()
    {
        if (_dosya == null) return;
        _gonderiliyor = true;
        try
        {
            using var icerik = new MultipartFormDataContent();
            // The same limit is passed again because the stream enforces its own maximum; a larger
            // read throws and is reported by the catch below.
            var kaynak = _dosya.OpenReadStream(EnBuyukBoyut);
            var parca = new StreamContent(kaynak);
            parca.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            icerik.Add(parca, "dosya", _dosya.Name);

            var yanit = await ApiClient.Create().PostAsync("api/UrunLisans/yukle", icerik);
            // A non-null message means the server refused the file; _dosya stays selected so the
            // user can retry without picking it again.
            string? sorun = await ApiYanit.HataMesaji(yanit);
            if (sorun != null)
            {
                Bildirim.Hata(sorun);
                return;
            }
            // The selection is cleared only after a successful upload.
            _dosya = null;
            LisansDurum.Tazele();

            /* DEMO'dan gerçek lisansa geçildiğinde sayfa tamamen yeniden yüklenir;
               ekran yeni lisansa göre baştan çizilsin. */
            if (_ozet?.Demo == true)
            {
                Nav.NavigateTo("/urun-lisans", forceLoad: true);
                return;
            }

            Bildirim.Basari("Lisans yüklendi.");
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Lisans yüklenemedi: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _gonderiliyor = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Asks the server to contact the license server now; the POST has no body.
    /// </summary>
    private async Task SimdiKontrolEt()
    {
        _kontrolEdiliyor = true;
        try
        {
            var yanit = await ApiClient.Create().PostAsync("api/UrunLisans/kontrol", null);
            string? sorun = await ApiYanit.HataMesaji(yanit);
            if (sorun != null)
            {
                Bildirim.Hata(sorun);
                return;
            }
            // Refreshes the shared license state before reloading this page, so other components
            // also see the new result.
            LisansDurum.Tazele();
            Bildirim.Basari("Lisans sunucusuna soruldu.");
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Kontrol yapılamadı: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _kontrolEdiliyor = false;
            StateHasChanged();
        }
    }

    private async Task KimligiKopyala()
    {
        // Takes the identifier from the summary, not the detail, so the button does nothing until
        // the summary has loaded with a non-blank value.
        string? kimlik = _ozet?.MakineKimligi;
        if (string.IsNullOrWhiteSpace(kimlik)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", kimlik);
            Bildirim.Basari("Makine kimliği kopyalandı.");
        }
        catch (Exception)
        {
            /* clipboard API HTTP üzerinde tarayıcıya göre reddedilebilir — kimlik zaten
               ekranda, elle seçip kopyalanabilir. */
            Bildirim.Hata("Tarayıcı panoya yazmayı reddetti. Kimlik: " + kimlik);
        }
    }

    /// <summary>
    /// Parses with the current culture and reformats as day.month.year; text that does not parse is
    /// returned unchanged, and null becomes "—".
    /// </summary>
    private static string Tarih(string? deger) =>
        DateTime.TryParse(deger, out var t) ? t.ToString("dd.MM.yyyy") : deger ?? "—";

    /// <summary>
    /// A missing value is shown as "—"; otherwise both the date and the time to the minute are
    /// shown.
    /// </summary>
    private static string Zaman(DateTime? deger) =>
        deger.HasValue ? deger.Value.ToString("dd.MM.yyyy HH:mm") : "—";
}
