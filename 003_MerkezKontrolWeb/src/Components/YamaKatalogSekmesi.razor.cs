/*
 * Razor component logic for a catalog panel that loads its state from the api/YamaKatalog routes
 * and sends each user action back to them: a check, a download into the repository, per-entry and
 * global settings, discovery, adding and removing. Most actions report failures through Bildirim
 * and then call YukleAsync to reload state from the server. YukleAsync is also the one place that
 * starts and stops a three-second polling timer while a check or download is pending. The
 * _bekleyenVardi flag carries that pending status across reloads, so DepoDegisti fires once when
 * the work ends. Dispose sets _kapatildi so no new timer can be created after teardown.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Yama Kataloğu paneli. Listedeki uygulamaların güncel sürümü sunucu tarafından
/// winget paket deposundan okunup yazılım deposundaki sürümle karşılaştırılır;
/// "Depoya al" kurulum dosyasını üreticinin adresinden indirip depoya koyar.
/// Bilgisayarlara kendiliğinden kurulmaz.
/// </summary>
public partial class YamaKatalogSekmesi : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the JSON returned by GET api/YamaKatalog. DenetimSuruyor, together with any entry that
    /// is still downloading, decides whether the component keeps polling.
    /// </summary>
    private sealed class YamaKatalogDurum
    {
        public bool Acik { get; set; }
        public bool DenetimSuruyor { get; set; }
        public DateTimeOffset? SonTur { get; set; }
        public string SonTurHatasi { get; set; } = "";
        public List<YamaKatalogGirdi> Girdiler { get; set; } = [];
    }

    private sealed class YamaKatalogGirdi
    {
        public int Id { get; set; }
        public string WingetId { get; set; } = "";
        public string Ad { get; set; } = "";
        public string Kategori { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public bool Etkin { get; set; }
        public bool Otomatik { get; set; }
        public string SonSurum { get; set; } = "";
        public int? PaketId { get; set; }
        public string DepodakiSurum { get; set; } = "";
        public bool YeniVar { get; set; }
        public string KurulumTuru { get; set; } = "";
        public string KurulumUrl { get; set; } = "";
        public string DenetimHatasi { get; set; } = "";
        public DateTimeOffset? SonDenetim { get; set; }
        /// <summary>
        /// "indiriliyor" is the only value the component checks; an entry in that state counts as
        /// pending work in YukleAsync.
        /// </summary>
        public string IndirmeDurumu { get; set; } = "";
        public string IndirmeHatasi { get; set; } = "";
        public DateTimeOffset? IndirmeZamani { get; set; }
        public string Guncelleyen { get; set; } = "";
        public string Kaynak { get; set; } = "liste";
        public string UygunlukSebebi { get; set; } = "";
    }

    /// <summary>
    /// Stays null until the first load finishes. After any YukleAsync call it is non-null, because
    /// a failed load also falls back to an empty state.
    /// </summary>
    private YamaKatalogDurum? _durum;
    /// <summary>
    /// Set to true while a check, download, add or remove request runs, and cleared in finally.
    /// AyarDegisti and AcikDegisti do not set it.
    /// </summary>
    private bool _islemde;
    private Timer? _yokla;
    /// <summary>
    /// Set by Dispose. A reload that is still running when the component is disposed then cannot
    /// start a new polling timer.
    /// </summary>
    private bool _kapatildi;
    /// <summary>
    /// Whether the previous load saw pending work. A change from true to false is what triggers
    /// DepoDegisti.
    /// </summary>
    private bool _bekleyenVardi;

    // Bilgisayarlarda bulunan, katalogda olmayan uygulamalar. Keşif winget dizinini
    // indirip bilgisayarların yazılım listelerini taradığı için kullanıcı istemedikçe çalışmaz.
    private sealed class KesifSonucu
    {
        public bool DizinVar { get; set; }
        public string Hata { get; set; } = "";
        public int DizindekiPaket { get; set; }
        public int TaranBilgisayar { get; set; }
        public List<KesifSatiri> Satirlar { get; set; } = [];
    }

    private sealed class KesifSatiri
    {
        public string Ad { get; set; } = "";
        public string Yayinci { get; set; } = "";
        public int BilgisayarSayisi { get; set; }
        public int EskiSayi { get; set; }
        public string EnYuksekSurum { get; set; } = "";
        public List<KesifAday> Adaylar { get; set; } = [];
    }

    private sealed class KesifAday
    {
        public string Id { get; set; } = "";
        public string Ad { get; set; } = "";
        public string SonSurum { get; set; } = "";
    }

    private sealed class EklemeSonucu
    {
        public bool Uygun { get; set; }
        public int? Id { get; set; }
        public string Mesaj { get; set; } = "";
    }

    private string _elleId = "";
    /// <summary>
    /// Maps a discovery row key (see SatirAnahtari) to the Id of the candidate the user picked for
    /// that row.
    /// </summary>
    private readonly Dictionary<string, string> _kesifSecim = [];
    /// <summary>
    /// Add results for each discovery row, stored under the same row key. KesfetAsync clears it
    /// after each new scan.
    /// </summary>
    private readonly Dictionary<string, EklemeSonucu> _kesifSonuclari = [];
    private KesifSonucu? _kesif;
    private bool _kesifSuruyor;
    private EklemeSonucu? _elleSonuc;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// Arka planda süren denetim ya da indirme bittiğinde bildirilir.
    /// </summary>
    [Parameter] public EventCallback DepoDegisti { get; set; }

    private bool YonetebilirMi => Auth.HasPermission("software.manage");

    protected override async Task OnInitializedAsync()
    {
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        try
        {
            var client = ApiClient.Create();
            // If the server returns a null body, an empty state is used in its place.
            _durum = await client.GetFromJsonAsync<YamaKatalogDurum>("api/YamaKatalog") ?? new();
        }
        catch (Exception ex)
        {
            Bildirim.Hata($"Yama kataloğu okunamadı: {HataCevirici.Turkce(ex)}");
            // The ??= keeps state that was already loaded, so a failed poll does not blank the
            // list. Only a failure before the first successful load leaves an empty state.
            _durum ??= new();
        }

        // İndirme ve denetim arka planda sürer: bekleyen varken sayfa kendi
        // kendine yoklar, bitince bir kez bildirir, sonra durur.
        var bekleyen = _durum!.DenetimSuruyor
            || _durum.Girdiler.Any(g => g.IndirmeDurumu == "indiriliyor");
        // Example: the last load had a download in progress, so _bekleyenVardi is true. This load
        // finds none, so bekleyen is false and DepoDegisti is invoked once. On the next load both
        // values are false, so it is not invoked again.
        if (_bekleyenVardi && !bekleyen && DepoDegisti.HasDelegate)
        {
            await DepoDegisti.InvokeAsync();
        }
        _bekleyenVardi = bekleyen;

        // The _yokla is null test keeps repeated loads from stacking timers. The timer first fires
        // after 3 seconds and then every 3 seconds.
        if (bekleyen && _yokla is null && !_kapatildi)
        {
            // The timer callback runs off the renderer's context, so InvokeAsync moves the reload
            // onto it. StateHasChanged is called explicitly because the update does not come from
            // a UI event. The returned task is discarded.
            _yokla = new Timer(_ =>
            {
                _ = InvokeAsync(async () =>
                {
                    await YukleAsync();
                    StateHasChanged();
                });
            }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        }
        else if (!bekleyen && _yokla is not null)
        {
            // The timer is stopped as soon as a load finds nothing pending. It is created again if
            // a later action starts new work.
            _yokla.Dispose();
            _yokla = null;
        }
    }

    private async Task DenetleAsync()
    {
        _islemde = true;
        try
        {
            var client = ApiClient.Create();
            var yanit = await client.PostAsync("api/YamaKatalog/denetle", null);
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return;
            }
            // Forcing the flag to true means that if the check has already finished by the reload
            // below, that load still sees a change from pending to done and raises DepoDegisti.
            _bekleyenVardi = true;
            // The reload runs 800 ms after the server accepts the check request.
            await Task.Delay(800);
            await YukleAsync();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _islemde = false;
        }
    }

    private async Task DepoyaAlAsync(YamaKatalogGirdi g)
    {
        _islemde = true;
        try
        {
            var client = ApiClient.Create();
            var yanit = await client.PostAsync($"api/YamaKatalog/{g.Id}/depoya-al", null);
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return;
            }
            Bildirim.Basari($"{g.Ad} {g.SonSurum} indiriliyor. Bitince yazılım deposunda görünür.");
            await YukleAsync();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally { _islemde = false; }
    }

    private async Task AyarDegisti(YamaKatalogGirdi g, bool etkin, bool otomatik)
    {
        try
        {
            var client = ApiClient.Create();
            // otomatik is sent only when etkin is also true. For example, etkin false with
            // otomatik true sends otomatik false.
            var yanit = await client.PutAsJsonAsync($"api/YamaKatalog/{g.Id}", new { etkin, otomatik = etkin & otomatik });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        // The component reloads whether or not the request succeeded, so the toggles show the
        // server's values again after a failed change.
        await YukleAsync();
    }

    private async Task AcikDegisti(ChangeEventArgs e)
    {
        // A null checkbox value is treated as false.
        var acik = (bool)(e.Value ?? false);
        try
        {
            var client = ApiClient.Create();
            var yanit = await client.PutAsJsonAsync("api/YamaKatalog/acik", new { acik });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        await YukleAsync();
    }

    /// <summary>
    /// The row key joins name and publisher with "|". Rows with the same name and publisher share
    /// one selection and one result.
    /// </summary>
    private static string SatirAnahtari(KesifSatiri k) => $"{k.Ad}|{k.Yayinci}";

    /// <summary>
    /// Returns the candidate the user picked, or the first one if nothing was picked or the stored
    /// Id is no longer in the list. A row must have at least one candidate, or Adaylar[0] throws.
    /// </summary>
    private KesifAday SeciliAday(KesifSatiri k)
    {
        if (_kesifSecim.TryGetValue(SatirAnahtari(k), out var id))
        {
            return k.Adaylar.FirstOrDefault(a => a.Id == id) ?? k.Adaylar[0];
        }
        return k.Adaylar[0];
    }

    private async Task KesfetAsync()
    {
        _kesifSuruyor = true;
        // Rendering before the request lets the in-progress state appear while the scan runs.
        StateHasChanged();
        try
        {
            var client = ApiClient.Create();
            _kesif = await client.GetFromJsonAsync<KesifSonucu>("api/YamaKatalog/kesif") ?? new();
            // Results from the previous scan are dropped because their row keys may no longer
            // match the new rows.
            _kesifSonuclari.Clear();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Tarama yapılamadı: " + HataCevirici.Turkce(ex));
        }
        finally { _kesifSuruyor = false; }
    }

    /// <summary>
    /// A null satir means the Id was entered by hand, so the result goes to _elleSonuc; otherwise
    /// it is stored under that discovery row's key.
    /// </summary>
    private async Task EkleAsync(string wingetId, string? ornekAd, string? satir)
    {
        _islemde = true;
        StateHasChanged();
        try
        {
            var client = ApiClient.Create();
            var yanit = await client.PostAsJsonAsync("api/YamaKatalog/ekle", new { wingetId, ornekAd });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return;
            }
            // A null body is turned into a not-suitable result with a message, so the UI always
            // has something to show.
            var sonuc = await yanit.Content.ReadFromJsonAsync<EklemeSonucu>() ?? new() { Mesaj = "Yanıt okunamadı." };
            if (satir is null)
            {
                _elleSonuc = sonuc;
            }
            else
            {
                _kesifSonuclari[satir] = sonuc;
            }
            // The catalog is reloaded only when the server accepted the entry; otherwise only the
            // result message changes.
            if (sonuc.Uygun)
            {
                await YukleAsync();
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally { _islemde = false; }
    }

    private async Task CikarAsync(YamaKatalogGirdi g)
    {
        // Nothing is sent unless the user confirms in the JS dialog.
        var onay = await SilmeOnayi.SorAsync(JS,
            $"{g.Ad} katalogdan çıkarılsın mı?",
            "Uygulama artık denetlenmez. Yazılım deposundaki paketi ve yapılmış dağıtımlar silinmez.",
            "Evet, çıkar");
        if (!onay)
        {
            return;
        }
        _islemde = true;
        try
        {
            var client = ApiClient.Create();
            var yanit = await client.DeleteAsync($"api/YamaKatalog/{g.Id}");
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return;
            }
            Bildirim.Basari($"{g.Ad} katalogdan çıkarıldı.");
            await YukleAsync();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally { _islemde = false; }
    }

    /// <summary>
    /// The timer is disposed here and _kapatildi is set, so a load already under way cannot create
    /// a new timer after disposal.
    /// </summary>
    public void Dispose()
    {
        _kapatildi = true;
        _yokla?.Dispose();
    }
}
