/*
 * Code-behind for a Blazor window that manages SSH configuration backups of one network device,
 * keyed by its IP. Yukle fetches the saved SSH settings and the version list from api/AgYedek. The
 * save, backup, delete and settings-delete actions each call Yukle again once they succeed. Ac
 * loads one version with its diff, and Indir saves that version as a file. The flags _yukleniyor,
 * _islemde and _yedekleniyor mark what is in progress and are cleared in finally blocks.
 */
using System.Text;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Bir ağ cihazının SSH ile alınan yapılandırma yedekleri: ayarlar, elle alma, sürüm listesi,
/// içerik görüntüleme/indirme ve silme.
/// </summary>
public partial class AgYedekPenceresi : ComponentBase
{
    /// <summary>
    /// Every API call is keyed by this IP. It is escaped when it goes into a query string and also
    /// serves as the download file name when Ad is empty.
    /// </summary>
    [Parameter, EditorRequired] public string Ip { get; set; } = "";

    /// <summary>Başlıkta gösterilecek cihaz adı; sağlanmazsa sadece IP yazılır.</summary>
    [Parameter] public string Ad { get; set; } = "";

    [Parameter] public EventCallback OnKapat { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Set to null when the load request returns a non-success status, so data from an earlier load
    /// is not kept.
    /// </summary>
    private Veri? _veri;
    /// <summary>
    /// The version opened by Ac. Each call replaces it with the newly read content.
    /// </summary>
    private IcerikDto? _icerik;
    private bool _otomatik;
    private bool _yukleniyor;
    /// <summary>
    /// _islemde covers the whole of save, open and delete. _yedekleniyor is true only during the
    /// backup step inside Kaydet.
    /// </summary>
    private bool _islemde;
    private bool _yedekleniyor;

    // SSH bilgisi cihaz başına; formdaki kullanıcı adı/komut/port sonraki kaydetmenin öntanımlısıdır.
    private string _kullanici = "";
    /// <summary>
    /// The server never returns the password, only the SifreVar flag, so this field holds only what
    /// the user has typed.
    /// </summary>
    private string _sifre = "";
    private int _port = 22;
    private string _komut = "";
    /// <summary>
    /// Written only by Yukle, for a failed load or an exception while loading.
    /// </summary>
    private string _hata = "";

    protected override async Task OnInitializedAsync()
    {
        // The first load fills the form from the stored settings.
        await Yukle(formuDoldur: true);
    }

    // formuDoldur: SSH alanlarını kayıtlı ayardan doldur. Yedek silindikten sonraki yenilemede formdaki
    // girdilere dokunulmaz.
    private async Task Yukle(bool formuDoldur)
    {
        _yukleniyor = true;
        try
        {
            var yanit = await ApiClient.Create().GetAsync($"api/AgYedek?ip={Uri.EscapeDataString(Ip)}");
            // Returning here still runs the finally block, so _yukleniyor is reset.
            if (!yanit.IsSuccessStatusCode) { _hata = await ApiYanit.HataMesaji(yanit) ?? "Yedek bilgisi okunamadı."; _veri = null; return; }
            _veri = await yanit.Content.ReadFromJsonAsync<Veri>();
            if (formuDoldur && _veri != null)
            {
                _kullanici = _veri.Ayar.Kullanici;
                _port = _veri.Ayar.Port;
                _komut = _veri.Ayar.Komut;
                _otomatik = _veri.Ayar.Otomatik;
                // The password input is cleared because the response carries only whether a
                // password exists.
                _sifre = "";
            }
        }
        catch (Exception e) { _hata = HataCevirici.Turkce(e); }
        finally { _yukleniyor = false; }
    }

    // yedekle: true ise SSH bilgisi kaydedildikten sonra hemen bir yedek alınır.
    private async Task Kaydet(bool yedekle)
    {
        // A user name made only of spaces fails this check, because the name is trimmed before the
        // test.
        if (_kullanici.Trim().Length == 0) { Bildirim.Hata("SSH kullanıcı adını yazın."); return; }
        // When _veri is null, null == false evaluates to false, so no password is required. A
        // password is demanded only when the server has reported SifreVar as false.
        if (_veri?.Ayar?.SifreVar == false && _sifre.Length == 0) { Bildirim.Hata("SSH parolasını yazın."); return; }

        _islemde = true;
        try
        {
            // Only the user name is trimmed. The password and command are sent exactly as entered.
            var yanit = await ApiClient.Create().PostAsJsonAsync("api/AgYedek/ayar",
                new { Ip, Kullanici = _kullanici.Trim(), Sifre = _sifre, Port = _port, Komut = _komut, Otomatik = _otomatik });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "Ayar kaydedilemedi.");
                return;
            }
            // Cleared right after a successful save, before any backup starts.
            _sifre = "";
            if (!yedekle)
            {
                Bildirim.Basari("SSH bilgileri kaydedildi.");
                await Yukle(formuDoldur: true);
                return;
            }

            _yedekleniyor = true;
            // Forces a render mid-method so the backup-in-progress state appears while the long
            // request runs.
            StateHasChanged();
            using var yedek = ApiClient.Create();
            // Only this backup request gets a four-minute timeout. The other requests keep the
            // client's default.
            yedek.Timeout = TimeSpan.FromMinutes(4);
            var sonuc = await yedek.PostAsJsonAsync("api/AgYedek/al", new { Ip });
            // On an HTTP failure the method returns without reloading, so the saved settings are
            // not read back into the form.
            if (!sonuc.IsSuccessStatusCode) { Bildirim.Hata(await ApiYanit.HataMesaji(sonuc) ?? "Yedek alınamadı."); return; }
            var r = await sonuc.Content.ReadFromJsonAsync<YedekSonucu>();
            // A null or unsuccessful result shows the server's message, or a default message when
            // there is none.
            if (r?.Basarili == true) Bildirim.Basari(r.Mesaj);
            else Bildirim.Hata(r?.Mesaj ?? "Yedek alınamadı.");
            await Yukle(formuDoldur: true);
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _islemde = false; _yedekleniyor = false; }
    }

    // Tek bir sürümün metnini okur ve önceki sürüme göre farkı yanında gösterir.
    private async Task Ac(long id)
    {
        _islemde = true;
        try
        {
            var yanit = await ApiClient.Create().GetAsync($"api/AgYedek/{id}");
            if (!yanit.IsSuccessStatusCode) { Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "Yedek okunamadı."); return; }
            // If the body deserializes to null, _icerik becomes null.
            _icerik = await yanit.Content.ReadFromJsonAsync<IcerikDto>();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _islemde = false; }
    }

    // Dosya adı cihaz adından gelir ve boşluk, parantez gibi karakterler içerebilir; harf,
    // rakam ve - _ . dışını alta çizgi yap.
    private async Task Indir(IcerikDto s)
    {
        var baz = new string((Ad.Length > 0 ? Ad : Ip).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());
        // The name has the form base-yyyyMMdd-HHmm.cfg and uses the local time of the version.
        // Each LF becomes CRLF before UTF-8 encoding. BaytAsync reports failure with false.
        var indi = await DosyaIndirme.BaytAsync(JS, $"{baz}-{Saat.Yerel(s.Zaman):yyyyMMdd-HHmm}.cfg", Encoding.UTF8.GetBytes(s.Icerik.Replace("\n", "\r\n")), "text/plain");
        if (!indi) Bildirim.Hata("Dosya indirilemedi.");
    }

    private async Task Sil(SurumDto s)
    {
        // If the user cancels, the method returns before the busy flag is set.
        if (!await SilmeOnayi.SorAsync(JS, "Yedek silinsin mi?", $"{Saat.Bicim(s.Zaman)} tarihli yapılandırma yedeği kalıcı olarak silinecek.", "Evet, sil")) return;
        _islemde = true;
        try
        {
            var yanit = await ApiClient.Create().DeleteAsync($"api/AgYedek/{s.Id}");
            if (!yanit.IsSuccessStatusCode) { Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "Yedek silinemedi."); return; }
            Bildirim.Basari("Yedek silindi.");
            await Yukle(formuDoldur: false);
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _islemde = false; }
    }

    private async Task AyarSil()
    {
        if (!await SilmeOnayi.SorAsync(JS, "SSH bilgisi silinsin mi?", "Kayıtlı kullanıcı adı ve parola silinecek; gece yedeği de durur. Alınmış yedekler silinmez.", "Evet, sil")) return;
        _islemde = true;
        try
        {
            var yanit = await ApiClient.Create().DeleteAsync($"api/AgYedek/ayar?ip={Uri.EscapeDataString(Ip)}");
            if (!yanit.IsSuccessStatusCode) { Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "Silinemedi."); return; }
            Bildirim.Basari("SSH bilgisi silindi.");
            // Refills the form so the fields show the server state after the stored credentials
            // are removed.
            await Yukle(formuDoldur: true);
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _islemde = false; }
    }

    // API yanıtlarının karşılıkları.

    private sealed class Veri
    {
        public string Ip { get; set; } = "";
        public string CihazAdi { get; set; } = "";
        public AyarDto Ayar { get; set; } = new();
        public List<KomutDto> Komutlar { get; set; } = new();
        public List<SurumDto> Surumler { get; set; } = new();
        public int Saklanan { get; set; }
    }

    private sealed class AyarDto
    {
        public string Kullanici { get; set; } = "";
        public bool SifreVar { get; set; }
        public int Port { get; set; } = 22;
        public string Komut { get; set; } = "";
        public bool Otomatik { get; set; }
        public string SonKomut { get; set; } = "";
        public DateTimeOffset? SonBasarili { get; set; }
        public DateTimeOffset? SonDeneme { get; set; }
        public string SonHata { get; set; } = "";
    }

    private sealed class KomutDto
    {
        public string Ad { get; set; } = "";
        public string Komut { get; set; } = "";
    }

    /// <summary>
    /// One row of the version list. Eklenen and Silinen are counts here, while IcerikDto carries
    /// the changed lines themselves.
    /// </summary>
    private sealed class SurumDto
    {
        public long Id { get; set; }
        public DateTimeOffset Zaman { get; set; }
        public int Boyut { get; set; }
        public int Satir { get; set; }
        public string Alan { get; set; } = "";
        public string Komut { get; set; } = "";
        public int Eklenen { get; set; }
        public int Silinen { get; set; }
    }

    /// <summary>
    /// Eklenen and Silinen hold the lines that differ from the version dated OncekiZaman, and
    /// EklenenSayisi and SilinenSayisi give their counts.
    /// </summary>
    private sealed class IcerikDto
    {
        public long Id { get; set; }
        public DateTimeOffset Zaman { get; set; }
        public string Alan { get; set; } = "";
        public string Komut { get; set; } = "";
        public string Icerik { get; set; } = "";
        public DateTimeOffset? OncekiZaman { get; set; }
        public List<string> Eklenen { get; set; } = new();
        public List<string> Silinen { get; set; } = new();
        public int EklenenSayisi { get; set; }
        public int SilinenSayisi { get; set; }
    }

    /// <summary>
    /// Kaydet reads Basarili to pick a success or error notice and shows Mesaj in either case.
    /// </summary>
    private sealed class YedekSonucu
    {
        public bool Basarili { get; set; }
        public bool Degisti { get; set; }
        public string Mesaj { get; set; } = "";
    }
}
