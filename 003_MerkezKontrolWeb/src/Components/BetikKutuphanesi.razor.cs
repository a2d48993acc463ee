/*
 * Loads the script list and an edit-permission flag from api/Betik when the component starts, and
 * shows them in a strip. Picking a script, from the dropdown or a row button, raises Secildi with
 * its name, type and content. An edit draft is saved by POST when its Id is 0 and by PUT
 * otherwise. Saves and deletions reload the whole list from the server rather than patching it
 * locally. Errors appear as notifications, except a failed load, which just leaves the strip
 * empty.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components;

/// <summary>Kayıtlı betikleri gösteren, düzenleyen ve bilgisayar sayfasının çalıştırıcısına
/// seçim olarak yollayan ortak şerit.</summary>
public partial class BetikKutuphanesi : ComponentBase
{
    /// <summary>Bir betik seçilince çalıştırıcıya düşen içerik.</summary>
    public sealed record BetikSecimi(string Ad, string Tur, string Icerik);

    /// <summary>
    /// Raised with the picked script's name, type and content, by both the dropdown and the row
    /// button.
    /// </summary>
    [Parameter] public EventCallback<BetikSecimi> Secildi { get; set; }
    /// <summary>Hızlı aksiyon düğmesine basılınca çağrılır; seçilen betik çalıştırıcıya iletilir.</summary>
    [Parameter] public EventCallback<BetikSecimi> Calistir { get; set; }
    /// <summary>Hızlı aksiyon düğmeleri: işaretli betikler tek tıkla çalışan düğme olarak şeridin altında
    /// sıralanır.</summary>
    [Parameter] public bool HizliDugmeler { get; set; }
    [Parameter] public bool Mesgul { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Shape of one script in the JSON response. An Id of 0 marks a new, unsaved script when
    /// saving.
    /// </summary>
    private sealed class Betik
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string Tur { get; set; } = "powershell";
        public string Icerik { get; set; } = "";
        public bool Hizli { get; set; }
        public string Guncelleyen { get; set; } = "";
        public DateTimeOffset Guncelleme { get; set; }
    }

    private sealed class Yanit
    {
        public bool Duzenleyebilir { get; set; }
        public List<Betik> Betikler { get; set; } = new();
    }

    private List<Betik> _betikler = new();
    private bool _duzenleyebilir;
    /// <summary>
    /// Whether the library window is open. Kapat keeps it open while a draft exists.
    /// </summary>
    private bool _pencere;
    private bool _kaydediliyor;
    /// <summary>
    /// Selected script Id; 0 means nothing is selected.
    /// </summary>
    private int _seciliId;
    /// <summary>
    /// Draft being edited; null when no editor is open.
    /// </summary>
    private Betik? _duzenlenen;

    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// On success both the list and the edit flag are replaced, and a null response gives an empty
    /// list with no edit rights. On failure only the list is cleared, so _duzenleyebilir keeps its
    /// old value.
    /// </summary>
    private async Task Yukle()
    {
        try
        {
            var yanit = await ApiClient.Create().GetFromJsonAsync<Yanit>("api/Betik");
            _betikler = yanit?.Betikler ?? new();
            _duzenleyebilir = yanit?.Duzenleyebilir ?? false;
        }
        catch
        {
            // Listelenemezse şerit boş kalır; asıl iş akışı kendi komut kutusuyla devam eder.
            _betikler = new();
        }
    }

    private async Task SecimDegisti(ChangeEventArgs e)
    {
        // A value of "7" selects Id 7. An empty or non-numeric value gives 0, which matches no
        // script, so Secildi is not raised.
        _seciliId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
        var b = _betikler.FirstOrDefault(x => x.Id == _seciliId);
        if (b is not null) await Secildi.InvokeAsync(new BetikSecimi(b.Ad, b.Tur, b.Icerik));
    }

    // Satırdaki düğme — seçimi de aktarıp pencereyi kapatıyoruz ki
    // çalıştırıcıya dönüldüğünde ne seçildiği görünsün.
    private async Task SecVeKapat(Betik b)
    {
        _seciliId = b.Id;
        _pencere = false;
        await Secildi.InvokeAsync(new BetikSecimi(b.Ad, b.Tur, b.Icerik));
    }

    private void Kapat()
    {
        if (_duzenlenen is not null) return; // düzenleme taslağı varken yanlış dokunuş taslağı silmesin
        _pencere = false;
    }

    private void YeniBetik() => _duzenlenen = new Betik();

    /// <summary>
    /// Copies the fields into a separate object so typing in the draft leaves the listed item
    /// unchanged until it is saved and reloaded.
    /// </summary>
    private void Duzenle(Betik b) => _duzenlenen = new Betik
    {
        Id = b.Id, Ad = b.Ad, Aciklama = b.Aciklama, Tur = b.Tur, Icerik = b.Icerik, Hizli = b.Hizli,
    };

    private async Task Kaydet()
    {
        if (_duzenlenen is null) return;
        _kaydediliyor = true;
        try
        {
            var http = ApiClient.Create();
            // The Id is not in the body; for updates it travels in the URL.
            var govde = new
            {
                ad = _duzenlenen.Ad, aciklama = _duzenlenen.Aciklama,
                tur = _duzenlenen.Tur, icerik = _duzenlenen.Icerik, hizli = _duzenlenen.Hizli,
            };
            await (_duzenlenen.Id == 0
                ? http.PostAsJsonAsync("api/Betik", govde)
                : http.PutAsJsonAsync($"api/Betik/{_duzenlenen.Id}", govde)).Dogrula();
            // Cleared only after Dogrula passes, so a failed save keeps the draft open for another
            // try.
            _duzenlenen = null;
            await Yukle();
            Bildirim.Basari("Betik kaydedildi.");
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _kaydediliyor = false; }
    }

    private async Task Sil(Betik b)
    {
        if (!await SilmeOnayi.SorAsync(JS, "Betik silinsin mi?",
            $"\"{b.Ad}\" kütüphaneden kaldırılacak. Bu işlem geri alınamaz.", "Evet, sil")) return;
        try
        {
            await (await ApiClient.Create().DeleteAsync($"api/Betik/{b.Id}")).Dogrula();
            // Drops the selection if the deleted script was selected, so _seciliId never points at
            // a script that is gone.
            if (_seciliId == b.Id) _seciliId = 0;
            await Yukle();
            Bildirim.Basari("Betik silindi.");
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }
}
