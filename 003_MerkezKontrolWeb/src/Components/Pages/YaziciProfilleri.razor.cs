/*
 * Blazor server page that lists printer profiles from the server API, lets a user with the manage
 * permission create, edit or delete them, and sends a chosen profile to selected agent machines
 * over the hub connection. FormModeli holds the form's nullable inputs and turns them into a
 * YaziciAyarAlanlari field set and a YaziciKomutu command; Kaydet posts or puts those, and the
 * live preview renders the same command. Applying a profile takes two steps: UygulamayaBasla loads
 * the stored DevMode, fields and command text into shared fields and opens the machine picker,
 * then Uygula sends to each chosen agent and fills _sonuclar. SonucGeldi updates _sonuclar as hub
 * replies arrive. The markup is built by hand in BuildRenderTree, and each drawing helper works
 * inside its own region.
 */
using System.Globalization;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Page component with a hand-written render tree. The class-level attribute below sets the
/// interactive server render mode. The hub event subscription made in OnInitializedAsync is removed
/// again in Dispose.
/// </summary>
[Route("/yazici-profilleri")]
[YaziciProfilleri.SunucuEtkilesimli]
public class YaziciProfilleri : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services. Auth gates both loading and drawing, ApiClient.Create() gives a fresh
    /// HttpClient for each call, and HubService both sends apply requests and raises the reply
    /// event.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by each Yukle call. It keeps its previous contents when a load fails.
    /// </summary>
    private List<ProfilDto> _profiller = [];
    /// <summary>
    /// Driver list for the target-driver select. It is fetched only when a form that allows
    /// choosing the driver is opened.
    /// </summary>
    private List<SurucuDto> _suruculer = [];

    /// <summary>
    /// DevMode text of the profile being applied. UygulamayaBasla sets it and Uygula forwards it
    /// unchanged to every machine.
    /// </summary>
    private string _devMode = "";

    // Hedef: makine/tesis/filo seçici
    private ProfilDto? _secilenProfil;
    private string _alanlarJson = "";     // standart alanlar — her zaman gider
    private string _komutMetni   = "";    // yazıcının kendi komutu — yazıcıya ham yollanır
    /// <summary>
    /// True while the machine picker is shown. Uygula and the picker's cancel callback set it back
    /// to false.
    /// </summary>
    private bool _secici;
    /// <summary>
    /// Picker rows built in UygulamayaBasla. PickerTesisler also reads them to build the facility
    /// filter.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = [];
    /// <summary>
    /// Maps agent id to display name so results can be keyed by a readable machine name. When an id
    /// is missing, the lookups fall back to the id itself.
    /// </summary>
    private readonly Dictionary<string, string> _makineAdlari = new();
    /// <summary>
    /// Result rows keyed by machine name. Two agents reporting the same machine name therefore
    /// share one row, and the later write wins. The results dialog is drawn whenever this
    /// dictionary holds at least one entry.
    /// </summary>
    private readonly Dictionary<string, string> _sonuclar = new();
    /// <summary>
    /// Placeholder status. After the timeout Uygula finds pending rows by comparing against this
    /// exact string, so replies must not reuse it.
    /// </summary>
    private const string Bekleniyor = "gönderildi, yanıt bekleniyor...";

    // Silme onayı
    private int _silOnay;

    // Elle profil oluştur / düzenle
    private FormModeli? _form;
    /// <summary>
    /// Profile being edited, or null when the form creates a new profile. Kaydet uses it to choose
    /// between POST and PUT, and the form uses it to lock the driver for profiles captured from a
    /// machine.
    /// </summary>
    private ProfilDto? _duzenlenen;
    /// <summary>
    /// Disables the Save button while a request is in flight so it cannot be submitted twice.
    /// </summary>
    private bool _kaydediliyor;

    /// <summary>
    /// Text of the empty first option in selects. Choosing it binds null, which means "leave this
    /// setting unchanged".
    /// </summary>
    private const string Degistirme = "— değiştirme —";

    // Elle girilen ayarlar — sadece doldurulan alanlar profile yazılır, boş alanlara
    // dokunulmaz. Boyut için mm yazılırsa kağıt "özel ölçü" olarak yazılır.
    private sealed class FormModeli
    {
        /// <summary>
        /// Profile name. Kaydet rejects blank names and trims the value before sending it.
        /// </summary>
        public string Ad { get; set; } = "";
        public string Aciklama { get; set; } = "";
        /// <summary>
        /// "*" means no driver filter; the profile table shows it as all printers.
        /// </summary>
        public string Surucu { get; set; } = "*";

        // Boyut — mm ya da hazır kağıttan biri
        public double? GenislikMm { get; set; }
        /// <summary>
        /// Paper height in millimetres. It decides, together with GenislikMm, whether KagitBoyu is
        /// dropped in Alanlar().
        /// </summary>
        public double? YukseklikMm { get; set; }
        /// <summary>
        /// Preset paper code as bound from the preset select, e.g. 9 when A4 is chosen.
        /// </summary>
        public int? KagitBoyu { get; set; }

        /// <summary>
        /// Every nullable setting from here on stays null unless the user fills it. A null value is
        /// carried into the field set and means "do not change".
        /// </summary>
        public int? Yon { get; set; }
        public int? Kopya { get; set; }
        public int? Kalite { get; set; }
        public int? Olcek { get; set; }
        public int? Renk { get; set; }
        public int? Duplex { get; set; }
        public int? Harmanla { get; set; }
        public int? Kaynak { get; set; }

        // Yazıcının kendi komut dili
        public string Dil { get; set; } = "";             // zpl | tspl | epl | ppla | ham
        /// <summary>
        /// Not nullable, so the dpi select is drawn without an empty option and always carries a
        /// value, 203 unless changed.
        /// </summary>
        public int KomutDpi { get; set; } = 203;
        public int? Koyuluk { get; set; }                 // 0-30
        public int? Hiz { get; set; }                     // 1-14, PPLA'da 1-6
        /// <summary>
        /// Stored as the option value string. An empty string is converted to null in Komut().
        /// </summary>
        public string Sensor { get; set; }                // bosluk | karaisaret | surekli
        public double? KomutEtiketBoyuMm { get; set; }
        public double? AralikMm { get; set; }             // ara boşluk ya da işaret aralığı
        public bool Kalibrasyon { get; set; }             // sonra kalibre et
        /// <summary>
        /// Defaults to true. When the selected language has no persistent-write support the
        /// checkbox is not drawn, but the value is still copied into the command.
        /// </summary>
        public bool Kalici { get; set; } = true;          // yazıcının belleğine yaz

        // Yazıcı dili seçilince açılan serbest alan: modele özel ek komutlar; dil "ham"
        // ise komutun kendisi.
        public string Ek { get; set; }

        // Boş komut geçerlidir — gönderilmeyen parametre yazıcıya hiçbir şey
        // göndertmez.
        public YaziciKomutu Komut()
        {
            // Dil seçilmediyse boş komut döner.
            if (string.IsNullOrEmpty(Dil))
                return new YaziciKomutu();

            // Copies the command-related fields as they are. The only change is Sensor, where an
            // empty string becomes null so an unset sensor is not sent.
            return new YaziciKomutu
            {
                Dil = Dil,
                Koyuluk = Koyuluk,
                Hiz = Hiz,
                Sensor = string.IsNullOrEmpty(Sensor) ? null : Sensor,
                EtiketBoyuMm = KomutEtiketBoyuMm,
                AralikMm = AralikMm,
                Dpi = KomutDpi,
                Kalibrasyon = Kalibrasyon,
                Kalici = Kalici,
                Ek = Ek
            };
        }

        // Profili düzenleme formuna çevirir.
        public static FormModeli Olustur(ProfilDto p)
        {
            // Profiles without stored fields are treated as an empty field set, so every field on
            // the form starts as null.
            var a = p.Alanlar ?? new YaziciAyarAlanlari();
            return new FormModeli
            {
                Ad = p.Ad,
                Aciklama = p.Aciklama ?? "",
                Surucu = p.Surucu,
                GenislikMm = a.GenislikMm,
                YukseklikMm = a.YukseklikMm,
                KagitBoyu = a.KagitBoyu,
                Yon = a.Yon,
                Kopya = a.Kopya,
                Kalite = a.Kalite,
                Olcek = a.Olcek,
                Renk = a.Renk,
                Duplex = a.Duplex,
                Harmanla = a.Harmanla,
                Kaynak = a.Kaynak,
                Dil = p.Komut?.Dil ?? "",
                Koyuluk = p.Komut?.Koyuluk,
                Hiz = p.Komut?.Hiz,
                Sensor = p.Komut?.Sensor,
                KomutEtiketBoyuMm = p.Komut?.EtiketBoyuMm,
                AralikMm = p.Komut?.AralikMm,
                KomutDpi = p.Komut?.Dpi ?? 203,
                Kalibrasyon = p.Komut?.Kalibrasyon ?? false,
                Kalici = p.Komut?.Kalici ?? true,
                Ek = p.Komut?.Ek
            };
        }

        public YaziciAyarAlanlari Alanlar()
        {
            // Builds the standard field set from the form. Only KagitBoyu is adjusted. Example:
            // width 40, height 25, preset 9 gives KagitBoyu null. Width 40 with no height keeps
            // preset 9, because a lifted comparison against null is false.
            var a = new YaziciAyarAlanlari
            {
                GenislikMm = GenislikMm,
                YukseklikMm = YukseklikMm,
                // Ölçü ve hazır kağıt aynı anda verilmişse ölçü kazanır — hangisinin
                // yazılacağı belirsiz kalmasın.
                KagitBoyu = (GenislikMm > 0 && YukseklikMm > 0) ? null : KagitBoyu,
                Yon = Yon, Kopya = Kopya, Kalite = Kalite, Olcek = Olcek,
                Renk = Renk, Duplex = Duplex, Harmanla = Harmanla, Kaynak = Kaynak
            };
            // Whether the result counts as empty is decided by YaziciAyarAlanlari.Bos, which
            // Kaydet checks.
            return a;
        }
    }

    /// <summary>
    /// Without the view permission nothing is loaded and the hub event is not subscribed, so the
    /// page only shows the no-permission card.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("printers.view")) return;
        // Subscribes before any apply can be started, so replies for the first apply are not
        // missed.
        HubService.YaziciUygulamaSonucu += SonucGeldi;
        HubService.ConnectAsync();
        // Loads the profile table once on first render. The Refresh button calls the same method
        // later.
        await Yukle();
    }

    /// <summary>
    /// Detaches the hub handler so replies stop reaching a disposed component.
    /// </summary>
    public void Dispose()
    {
        HubService.YaziciUygulamaSonucu -= SonucGeldi;
    }

    /// <summary>
    /// Loads all profiles. A null JSON body gives an empty list. An exception shows a translated
    /// error and leaves the current list in place.
    /// </summary>
    private async Task Yukle()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so HTTP errors also end up in the
            // catch block.
            _profiller = await ApiClient.Create()
                .GetFromJsonAsync<List<ProfilDto>>("api/YaziciProfil") ?? [];
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Profiller alınamadı: " + HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Opens a blank creation form. Clearing _duzenlenen makes Kaydet POST, and it also lets the
    /// driver be chosen freely.
    /// </summary>
    private async Task YeniAc()
    {
        _duzenlenen = null;
        // Starts with the "*" driver, which matches the first option of the driver select.
        _form = new FormModeli { Surucu = "*" };
        // The form is already set before this await, so it can appear while the driver list is
        // still loading.
        await SurucululeriYukle();
    }

    /// <summary>
    /// Opens the edit form filled from the profile's stored fields and command.
    /// </summary>
    private async Task DuzenleAc(ProfilDto p)
    {
        _duzenlenen = p;
        // Builds the form from the list entry. The separate detail call is used only when applying
        // a profile.
        _form = FormModeli.Olustur(p);
        // Sürücü seçimi yalnızca elle profilde açık; liste o zaman alınır.
        if (p.Elle) await SurucululeriYukle();
    }

    /// <summary>
    /// Fetches the drivers found across the fleet for the target select.
    /// </summary>
    private async Task SurucululeriYukle()
    {
        try
        {
            // A null body becomes an empty list, which leaves only the "*" option plus any current
            // driver.
            _suruculer = await ApiClient.Create()
                .GetFromJsonAsync<List<SurucuDto>>("api/YaziciProfil/suruculer") ?? [];
        }
        catch (Exception ex)
        {
            // Clears the list on failure so the select does not show drivers left over from an
            // earlier form.
            _suruculer = [];
            Bildirim.Hata("Sürücü listesi alınamadı: " + HataCevirici.Turkce(ex));
        }
    }

    // Düzenleme formunda yazıcıya gidecek komutun önizlemesi.
    private string KomutOnizleme()
    {
        // No form means no preview. This guards the preview when it is evaluated during rendering.
        if (_form == null) return "";
        // Rebuilds the command on every render, so the preview follows each bound change as soon
        // as an input fires its change event.
        var metin = _form.Komut().OnizlemeMetni();
        // A blank preview is replaced with a notice that nothing will be sent. Example: no
        // language selected gives an empty command and therefore this notice.
        return string.IsNullOrWhiteSpace(metin) ? "(boş — hiçbir komut gönderilmeyecek)" : metin;
    }

    /// <summary>
    /// Closes the form and forgets the edited profile. Kaydet calls it after a successful save, and
    /// the Cancel button calls it too.
    /// </summary>
    private void FormKapat()
    {
        _form = null;
        _duzenlenen = null;
    }

    /// <summary>
    /// Validates the form, then POSTs a new profile or PUTs changes to the edited one, and reloads
    /// the table on success.
    /// </summary>
    private async Task Kaydet()
    {
        // The Save button exists only while the form is open, but this guard keeps a stray call
        // harmless.
        if (_form == null) return;
        // Blank or whitespace-only names are rejected before any request is made.
        if (string.IsNullOrWhiteSpace(_form.Ad))
        {
            Bildirim.Hata("Profil adı boş olamaz.");
            return;
        }

        // Both parts are built once and used for the emptiness check and for the request body.
        var alanlar = _form.Alanlar();
        // With no language selected this is the empty command returned by Komut().
        var komut = _form.Komut();

        // Elle profil en az bir alan ya da komut olmadan oluşturulamaz.
        if (_duzenlenen == null || _duzenlenen.Elle)
        {
            // Komutsuz ölçü/kağıt ve yalın yazıcı komutu kendi başına geçerli profil.
            if (alanlar.Bos && komut.Bos)
            {
                Bildirim.Hata("En az bir ayar doldurun (ölçü, yön ya da yazıcı komutu).");
                return;
            }
        }

        // Set before the first await so the disabled button is rendered during the request. It is
        // cleared in finally whatever the outcome.
        _kaydediliyor = true;
        try
        {
            // Both branches send anonymous objects, so the JSON property names are exactly the
            // lowercase names written below.
            var http = ApiClient.Create();
            // Null _duzenlenen means create mode.
            if (_duzenlenen == null)
            {
                // ApiYanit.Dogrula receives the HTTP response. A failure it reports by throwing
                // lands in the catch below and keeps the form open.
                await ApiYanit.Dogrula(await http.PostAsJsonAsync("api/YaziciProfil",
                    new
                    {
                        ad = _form.Ad.Trim(),
                        surucu = _form.Surucu,
                        // Elle girilen ayar yazıcıdan alınmadı — sıfırlama verisi tutmak
                        // uydurmak olurdu.
                        devMode = "",
                        sifirlamaJson = "",
                        kaynakYazici = "",
                        aciklama = _form.Aciklama,
                        alanlar,
                        komut
                    }));
                // The message uses the untrimmed name, while the request carried the trimmed one.
                Bildirim.Basari($"\"{_form.Ad}\" profili oluşturuldu.");
            }
            else
            {
                // The update body carries no devMode, sifirlamaJson or kaynakYazici; only name,
                // description, driver, fields and command are sent.
                await ApiYanit.Dogrula(await http.PutAsJsonAsync(
                    $"api/YaziciProfil/{_duzenlenen.Id}",
                    new { ad = _form.Ad.Trim(), aciklama = _form.Aciklama, surucu = _form.Surucu,
                          alanlar, komut }));
                Bildirim.Basari($"\"{_form.Ad}\" güncellendi.");
            }

            // The form is closed before the reload, so a failed reload still leaves the save done
            // and the form closed.
            FormKapat();
            // Reloads the table so the new or changed summary appears.
            await Yukle();
        }
        catch (Exception ex)
        {
            // Any failure keeps the form and its values so the user can correct them and save
            // again.
            Bildirim.Hata("Kaydedilemedi: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            // Re-enables the Save button whether saving succeeded or failed.
            _kaydediliyor = false;
        }
    }

    /// <summary>
    /// Deletes a profile after the user confirms in its row, then reloads the table.
    /// </summary>
    private async Task Sil(ProfilDto p)
    {
        // Resets the pending confirmation first, so the row goes back to its single Delete button
        // whether the delete succeeds or not.
        _silOnay = 0;
        try
        {
            // On failure the row stays in the table because the reload is skipped.
            await ApiYanit.Dogrula(await ApiClient.Create().DeleteAsync($"api/YaziciProfil/{p.Id}"));
            Bildirim.Basari($"\"{p.Ad}\" silindi.");
            // Reloading removes the deleted row from the table.
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Silinemedi: " + HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// First step of applying a profile. It loads the profile's payload into shared fields and
    /// opens the machine picker; Uygula does the sending.
    /// </summary>
    private async Task UygulamayaBasla(ProfilDto p)
    {
        // Uygula and the picker title read this profile later.
        _secilenProfil = p;
        // Clears results from an earlier apply. An empty dictionary also hides the results dialog.
        _sonuclar.Clear();
        try
        {
            // Profilin ayarı (DevMode, alanlar, komut) alınır; hepsi boşsa makine
            // seçtirilmez.
            var http = ApiClient.Create();
            // Detail call that returns the DevMode together with the fields and command.
            var detay = await http.GetFromJsonAsync<ProfilDetayDto>(
                $"api/YaziciProfil/{p.Id}/devmode");
            // A missing detail or DevMode becomes an empty string so the emptiness test below can
            // treat all three parts alike.
            _devMode = detay?.DevMode ?? "";
            // Fields are sent to agents as JSON text made with default System.Text.Json options,
            // so property names keep their C# casing.
            _alanlarJson = detay?.Alanlar == null ? "" :
                System.Text.Json.JsonSerializer.Serialize(detay.Alanlar);
            // The command is turned into printer text here, once, and that same text is sent to
            // every machine.
            _komutMetni = detay?.Komut == null ? "" : detay.Komut.Uret();

            // Example: a profile with no DevMode, null fields and no command stops here and the
            // picker is never opened.
            if (string.IsNullOrEmpty(_devMode) && string.IsNullOrEmpty(_alanlarJson)
                && string.IsNullOrEmpty(_komutMetni))
            {
                Bildirim.Hata("Profilin ayarı boş.");
                return;
            }

            // Fetches the agent list. A null body is treated as an empty list.
            var makineler = await http.GetFromJsonAsync<List<AjanDto>>("api/Agents");
            var list = makineler ?? [];
            // Rebuilds the id-to-name map so the results of this apply use current machine names.
            _makineAdlari.Clear();
            // Each agent becomes a picker row. Every row is marked as having an agent and as
            // online, whatever its real state.
            _pickerItems = list.Select(a =>
            {
                // Side effect inside the projection. The map is filled while the list is built, so
                // ToList() is what makes it run.
                _makineAdlari[a.AgentId] = a.MachineName ?? a.AgentId;
                return new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName ?? a.AgentId,
                    Subtitle = a.IpAddress ?? "",
                    Facility = a.TesisAdi ?? "",
                    HasAgent = true,
                    IsOnline = true,
                    Version = a.AgentVersion ?? ""
                };
            }).ToList();
            // Opened last, so the picker appears only after all of its data is ready.
            _secici = true;
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Hazırlanamadı: " + HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Facility filter values: non-empty names, de-duplicated ignoring case, sorted with the
    /// current culture. Example: "Merkez" and "merkez" give one entry.
    /// </summary>
    private List<string> PickerTesisler()
        => _pickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Second step of applying. It marks each chosen agent as pending, sends through the hub, then
    /// waits 25 seconds and marks rows that are still pending as timed out.
    /// </summary>
    private async Task Uygula(HashSet<string> secilenler)
    {
        // Closes the picker before any sending, so it is gone even when no profile is selected.
        _secici = false;
        // A missing profile means there is nothing to send, so the method returns.
        if (_secilenProfil == null) return;

        // Önce hepsini "gönderildi, bekleniyor" diye işaretle; yanıtlar SonucGeldi
        // ile gelir.
        foreach (var id in secilenler)
            _sonuclar[_makineAdlari.GetValueOrDefault(id, id)] = Bekleniyor;
        // Shows the pending rows before the sends start, so the dialog appears at once.
        StateHasChanged();

        // These flags choose the hub call below and the timeout message at the end.
        var alanVar = !string.IsNullOrEmpty(_alanlarJson);
        var komutVar = !string.IsNullOrEmpty(_komutMetni);

        // Machines are sent to one at a time. A failure on one machine is recorded and the loop
        // goes on with the next.
        foreach (var id in secilenler)
        {
            try
            {
                // Priority is command, then fields, then DevMode alone. Example: a profile with a
                // command and fields uses YaziciProfilGonder, which carries all three parts.
                if (komutVar)
                {
                    await HubService.YaziciProfilGonder(id, _secilenProfil.Surucu, _devMode,
                        _alanlarJson, _komutMetni, true);
                }
                else if (alanVar)
                {
                    await HubService.YaziciAlanUygula(id, _secilenProfil.Surucu,
                        _devMode, _alanlarJson, true);
                }
                else
                {
                    await HubService.YaziciProfiliUygula(id, _secilenProfil.Surucu,
                        _devMode, true);
                }
            }
            catch (Exception ex)
            {
                // A send exception replaces that machine's pending text with an error.
                // SonuclariCiz colors it because of the "Hata" prefix.
                _sonuclar[_makineAdlari.GetValueOrDefault(id, id)] = "Hata: " + HataCevirici.Turkce(ex);
            }
        }
        // Renders the send errors before the wait starts.
        StateHasChanged();

        // Bekleyenlere makineden yanıt geldikçe SonucGeldi güncelliyor. Bağlantı kopup
        // yanıt gelmezse "bekleniyor" sonsuza kadar kalmasın.
        await Task.Delay(TimeSpan.FromSeconds(25));
        // Only rows still holding the exact placeholder are changed. Rows already answered by
        // SonucGeldi, or already marked with an error, are left alone.
        var bekleyen = _sonuclar.Where(x => x.Value == Bekleniyor).Select(x => x.Key).ToList();
        foreach (var ad in bekleyen)
            _sonuclar[ad] = komutVar
                ? "Yanıt gelmedi (25 sn). Yazıcı komutu için ajan 2.28.25 veya üstü gerekir."
                : alanVar
                    ? "Yanıt gelmedi (25 sn). Elle profil için ajan 2.28.21 veya üstü gerekir."
                    : "Yanıt gelmedi (25 sn). Makine meşgul ya da ajan eski olabilir.";
        // Skips the extra render when every row already has an answer, for example when the user
        // closed the dialog and cleared the results during the wait.
        if (bekleyen.Count > 0) await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hub callback for an apply reply. It may arrive off the render thread, so the update is
    /// passed to InvokeAsync.
    /// </summary>
    private async void SonucGeldi(string agentId, string surucu, bool basarili, string mesaj)
    {
        // Runs the dictionary write and the render request on the component's dispatcher.
        await InvokeAsync(() =>
        {
            // Looks up the name the row was keyed by. An unknown agent id becomes its own row.
            var ad = _makineAdlari.GetValueOrDefault(agentId, agentId);
            // Failures get the "Hata: " prefix, which the results table uses to pick the error
            // color.
            _sonuclar[ad] = basarili ? mesaj : "Hata: " + mesaj;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Builds the whole page. The title, the table section and the three overlays each sit under
    /// their own fixed sequence number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Browser tab title, set through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(2, "Yazıcı Profilleri - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Same permission as in OnInitializedAsync, so a user without it sees only this card.
        if (!Auth.HasPermission("printers.view"))
        {
            builder.AddMarkupContent(4, "<div class=\"card\"><p>Bu sayfayı görme yetkiniz yok.</p></div>");
        }
        else
        {
            BaslikCiz(builder, 5);
            ProfilTablosuCiz(builder, 6);
        }

        // The form, picker and results overlays are drawn whenever their state is set, outside the
        // permission branch. Only the buttons above can set that state.
        if (_form != null) FormCiz(builder, 7, _form);
        if (_secici && _secilenProfil != null) SeciciCiz(builder, 8, _secilenProfil);
        if (_sonuclar.Count > 0) SonuclariCiz(builder, 9);
    }

    /// <summary>
    /// Page header with the explanatory note, the create button (for manage permission only) and
    /// the refresh button.
    /// </summary>
    private void BaslikCiz(RenderTreeBuilder b, int sira)
    {
        // Opening a region lets every helper restart sequence numbers at 0 without clashing with
        // the caller's numbers.
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "page-header");
        b.OpenElement(2, "h2");
        b.AddAttribute(3, "class", "page-title");
        b.AddContent(4, "🖨\uFE0F Yazıcı Profilleri ");
        b.OpenComponent<SayfaNotu>(5);
        b.AddAttribute(6, "ChildContent", (RenderFragment)(n => n.AddMarkupContent(7,
            "Yazıcı ayarı iki bölümden oluşur. <b>Standart bölüm</b> (etiket/kağıt ölçüsü, " +
            "yön, dpi, kopya) panelden <b>elle</b> yazılabilir. <b>Sürücüye özel bölüm</b> " +
            "(barkod yazıcıda <b>sensör tipi</b>, koyuluk, hız) yazıcı sürücüsünün kendi " +
            "biçimidir, panelden üretilemez — o ancak doğru ayarlanmış bir makineden " +
            "<b>alınarak</b> çoğaltılır.<br>Bu yüzden iki tür profil var: <b>elle</b> oluşturulan " +
            "(yalnızca standart alanları taşır, hedef yazıcının kendi ayarının üzerine uygulanır) ve " +
            "<b>makineden alınan</b> (sürücüye özel bölümü de taşır).<br>Hedefleme <b>sürücü adına</b> " +
            "göredir: makinede yazıcının adı farklı olsa da (Barkod, Etiket, ZD220…) aynı sürücüyü " +
            "kullanan bütün yazıcılara uygulanır. Hedefte ayar <b>makine varsayılanı</b> olarak yazılır " +
            "<b>ve</b> kullanıcıların eski kişisel kopyaları temizlenir — böylece oturum açan personel " +
            "de aynı ayarı görür.")));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "style", "display:flex; gap:8px;");
        // Creating profiles is limited to the manage permission. Refresh is shown to every viewer.
        if (Auth.HasPermission("printers.manage"))
        {
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "btn btn-primary");
            // An async method group passed to the factory, so the component re-renders after
            // YeniAc finishes.
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniAc));
            b.AddContent(13, "Elle profil oluştur");
            b.CloseElement();
        }
        b.OpenElement(14, "button");
        b.AddAttribute(15, "class", "btn btn-secondary");
        // Refresh calls Yukle directly and shows the same error notice when loading fails.
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        b.AddContent(17, "Yenile");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Card with the profile count and either a how-to note or the table.
    /// </summary>
    private void ProfilTablosuCiz(RenderTreeBuilder b, int sira)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card-header");
        b.OpenElement(4, "h3");
        b.AddAttribute(5, "class", "card-title");
        b.AddContent(6, "Hazır ayarlar (");
        // The count is written as separate content so the surrounding text parts stay static.
        b.AddContent(7, _profiller.Count);
        b.AddContent(8, ")");
        b.CloseElement();
        b.CloseElement();

        // An empty list shows guidance instead of a table with no rows.
        if (_profiller.Count == 0)
        {
            b.AddMarkupContent(9,
                "<p style=\"color:var(--text-muted); font-size:.85rem;\">Henüz profil yok. İki yolu var:<br>" +
                "• <b>Elle profil oluştur</b> — etiket ölçüsü, yön, dpi gibi ayarları buradan yazın.<br>" +
                "• Doğru ayarlanmış bir bilgisayarın detayına girin → <b>Yazıcılar</b> sekmesi → " +
                "yazıcının satırındaki <b>Ayarı al</b> → <b>Profil olarak kaydet</b> (sensör tipi " +
                "gibi sürücüye özel ayarlar ancak böyle çoğaltılır).</p>");
        }
        else
        {
            b.OpenElement(10, "table");
            b.AddAttribute(11, "class", "data-table");
            b.AddMarkupContent(12,
                "<thead><tr><th>Profil</th><th>Tür</th><th>Sürücü (hedefleme buna göre)</th>" +
                "<th>Ayarlar</th><th>Oluşturan</th><th></th></tr></thead>");
            b.OpenElement(13, "tbody");
            // Every row uses sequence 14. Each ProfilSatiriCiz call opens its own region, so
            // repeated rows do not collide.
            foreach (var p in _profiller)
                ProfilSatiriCiz(b, 14, p);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One table row: name and description, profile kind and its source, target driver, summary,
    /// creator, and the action buttons.
    /// </summary>
    private void ProfilSatiriCiz(RenderTreeBuilder b, int sira, ProfilDto p)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "tr");

        b.OpenElement(1, "td");
        b.OpenElement(2, "b");
        b.AddContent(3, p.Ad);
        b.CloseElement();
        if (!string.IsNullOrWhiteSpace(p.Aciklama))
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "style", "font-size:.76rem; color:var(--text-muted);");
            b.AddContent(6, p.Aciklama);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(7, "td");
        b.AddAttribute(8, "style", "font-size:.76rem;");
        // Elle decides the badge. Profiles captured from a machine also show the source machine
        // and printer.
        if (p.Elle)
        {
            b.AddMarkupContent(9, "<span class=\"badge badge-info\">elle</span>");
        }
        else
        {
            b.AddMarkupContent(10, "<span class=\"badge badge-success\">makineden</span> ");
            b.OpenElement(11, "div");
            b.AddAttribute(12, "style", "color:var(--text-muted); font-size:.72rem;");
            b.AddContent(13, p.KaynakMakine);
            b.AddContent(14, " ");
            // The printer part gets a "/ " prefix only when it is present, so a missing printer
            // leaves just the machine name.
            b.AddContent(15, string.IsNullOrWhiteSpace(p.KaynakYazici) ? "" : "/ " + p.KaynakYazici);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(16, "td");
        b.AddAttribute(17, "style", "font-size:.8rem;");
        // "*" is shown as all printers, matching the first option of the driver select.
        b.AddContent(18, p.Surucu == "*" ? "bütün yazıcılar" : p.Surucu);
        b.CloseElement();

        b.OpenElement(19, "td");
        b.AddAttribute(20, "style", "font-size:.76rem; color:var(--text-secondary);");
        // A blank summary shows a dash so the cell is never empty.
        b.AddContent(21, string.IsNullOrWhiteSpace(p.Ozet) ? "—" : p.Ozet);
        b.CloseElement();

        b.OpenElement(22, "td");
        b.AddAttribute(23, "style", "font-size:.76rem; color:var(--text-muted);");
        b.AddContent(24, p.CreatedBy);
        b.CloseElement();

        b.OpenElement(25, "td");
        b.AddAttribute(26, "style", "text-align:right; white-space:nowrap;");
        // Apply, edit and delete are drawn only with the manage permission.
        if (Auth.HasPermission("printers.manage"))
        {
            b.OpenElement(27, "button");
            b.AddAttribute(28, "class", "btn btn-sm btn-primary");
            b.AddAttribute(29, "style", "font-size:.72rem; padding:2px 8px;");
            // The lambda captures this row's profile, so each button applies its own profile.
            b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UygulamayaBasla(p)));
            b.AddContent(31, "Makinelere uygula");
            b.CloseElement();
            b.AddContent(32, " ");
            b.OpenElement(33, "button");
            b.AddAttribute(34, "class", "btn btn-sm btn-secondary");
            b.AddAttribute(35, "style", "font-size:.72rem; padding:2px 8px;");
            b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuzenleAc(p)));
            b.AddContent(37, "Düzenle");
            b.CloseElement();
            // Two-step delete. Only the row whose Id equals _silOnay shows Yes and No; every other
            // row shows Delete.
            if (_silOnay == p.Id)
            {
                b.AddMarkupContent(38, "<span style=\"font-size:.75rem;\"> Silinsin mi?</span> ");
                b.OpenElement(39, "button");
                b.AddAttribute(40, "class", "btn btn-sm btn-danger");
                b.AddAttribute(41, "style", "font-size:.7rem; padding:2px 8px;");
                b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sil(p)));
                b.AddContent(43, "Evet");
                b.CloseElement();
                b.AddContent(44, " ");
                b.OpenElement(45, "button");
                b.AddAttribute(46, "class", "btn btn-sm btn-secondary");
                b.AddAttribute(47, "style", "font-size:.7rem; padding:2px 8px;");
                // No clears the pending confirmation, and the row goes back to its Delete button.
                b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silOnay = 0; }));
                b.AddContent(49, "Hayır");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(50, "button");
                b.AddAttribute(51, "class", "btn btn-sm btn-danger");
                b.AddAttribute(52, "style", "font-size:.72rem; padding:2px 8px;");
                // Delete only marks this row for confirmation. Marking another row moves the
                // confirmation there, since only one id is held.
                b.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silOnay = p.Id; }));
                b.AddContent(54, "Sil");
                b.CloseElement();
            }
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Modal with the create or edit form. Its buttons call FormKapat and Kaydet.
    /// </summary>
    private void FormCiz(RenderTreeBuilder b, int sira, FormModeli form)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "modal-overlay");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "modal-content");
        b.AddAttribute(4, "style", "max-width:760px; max-height:88vh; display:flex; flex-direction:column;");
        // Clicks inside the dialog do not bubble up to the overlay element.
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "modal-title");
        // The title shows the edited profile's name, or the create heading when no profile is
        // being edited.
        b.AddContent(8, _duzenlenen == null ? "Elle profil oluştur" : "\"" + _duzenlenen.Ad + "\" düzenle");
        b.CloseElement();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "style", "overflow-y:auto; flex:1 1 auto; min-height:0;");
        MetinKutusu(b, 11, "Profil adı", "Barkod — 40x25 etiket, 203 dpi", form.Ad, v => form.Ad = v);
        MetinKutusu(b, 12, "Açıklama (isteğe bağlı)", "Eczane etiketi", form.Aciklama, v => form.Aciklama = v);
        SurucuSeciminiCiz(b, 13, form);
        OlcuKartiCiz(b, 14, form);
        YazdirmaKartiCiz(b, 15, form);
        KomutKartiCiz(b, 16, form);
        // Only for edited profiles captured from a machine. The note shows their stored size and
        // explains that the fields entered here are written over the captured setting.
        if (_duzenlenen != null && !_duzenlenen.Elle)
        {
            b.OpenElement(17, "div");
            b.AddAttribute(18, "class", "alert alert-info");
            b.AddAttribute(19, "style", "font-size:.8rem;");
            b.AddContent(20, "Bu profil makineden alınmış bir ayar taşıyor (");
            b.AddContent(21, _duzenlenen.Boyut);
            b.AddMarkupContent(22,
                " bayt). <b>Sensör tipi, koyuluk, hız</b> gibi sürücüye özel ayarlar buradan " +
                "değiştirilemez — biçimi yazıcı sürücüsüne aittir. Onları değiştirmek için " +
                "ayarı doğru ayarlanmış makinede yapın, sonra o makinenin detayından " +
                "<b>Ayarı al</b> → <b>Bu profilin üzerine yaz</b>.<br>" +
                "Yukarıda doldurduğunuz alanlar, alınan ayarın <b>üzerine</b> yazılır.");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "modal-actions");
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "btn btn-secondary");
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FormKapat));
        b.AddContent(28, "Vazgeç");
        b.CloseElement();
        b.AddContent(29, " ");
        b.OpenElement(30, "button");
        b.AddAttribute(31, "class", "btn btn-primary");
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
        // Bound to the saving flag, so the button is disabled and shows a progress label while
        // Kaydet runs.
        b.AddAttribute(33, "disabled", _kaydediliyor);
        b.AddContent(34, _kaydediliyor ? "Kaydediliyor…" : "Kaydet");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Target-driver input. It is read-only for machine-captured profiles and a bound select for
    /// everything else.
    /// </summary>
    private void SurucuSeciminiCiz(RenderTreeBuilder b, int sira, FormModeli form)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.AddMarkupContent(2, "<label class=\"form-label\">Hedef sürücü</label>");
        // Captured settings belong to one driver, so the driver can only be shown, not changed.
        if (_duzenlenen != null && !_duzenlenen.Elle)
        {
            b.OpenElement(3, "input");
            b.AddAttribute(4, "class", "form-control");
            b.AddAttribute(5, "value", form.Surucu);
            // A value-less attribute renders as a plain readonly flag.
            b.AddAttribute(6, "readonly");
            b.CloseElement();
            b.AddMarkupContent(7,
                "<div style=\"font-size:.76rem; color:var(--text-muted);\">" +
                "Makineden alınan ayar bu sürücüye özeldir, değiştirilemez.</div>");
        }
        else
        {
            // The select for new profiles and for manually created ones.
            b.OpenElement(8, "select");
            b.AddAttribute(9, "class", "form-control");
            // The value and the change binder together give two-way binding on form.Surucu.
            b.AddAttribute(10, "value", BindConverter.FormatValue(form.Surucu));
            // The binder writes the chosen option straight into the form model.
            b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Surucu = v, form.Surucu));
            // Tells the renderer that the browser changes the value attribute, so its own view
            // stays in sync after the user picks an option.
            b.SetUpdatesAttributeName("value");
            b.OpenElement(12, "option");
            b.AddAttribute(13, "value", "*");
            b.AddContent(14, "Bütün yazıcılar (sürücüden bağımsız)");
            b.CloseElement();
            foreach (var d in _suruculer)
            {
                b.OpenElement(15, "option");
                b.AddAttribute(16, "value", d.Surucu);
                b.AddContent(17, $"{d.Surucu} ({d.Yazici} yazıcı)");
                b.CloseElement();
            }
            // Adds the current driver as an option when it is not in the fetched list. Example: an
            // edited profile targets a driver missing from today's inventory, and the select still
            // shows it instead of falling back.
            if (!string.IsNullOrWhiteSpace(form.Surucu) && form.Surucu != "*"
                && !_suruculer.Any(x => x.Surucu == form.Surucu))
            {
                b.OpenElement(18, "option");
                b.AddAttribute(19, "value", form.Surucu);
                b.AddContent(20, form.Surucu);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(21,
                "<div style=\"font-size:.76rem; color:var(--text-muted);\">" +
                "Liste, filodaki makinelerin envanterinden gelir. Elle profil yalnızca " +
                "standart alanları değiştirdiği için <b>bütün yazıcılar</b> da seçilebilir " +
                "(örneğin \"A4, dikey\").</div>");
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Size card: width and height in millimetres, or a preset paper.
    /// </summary>
    private void OlcuKartiCiz(RenderTreeBuilder b, int sira, FormModeli form)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "margin:10px 0;");
        b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Etiket / kağıt ölçüsü</h3></div>");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "style", "display:flex; flex-wrap:wrap; gap:10px;");
        // Numeric inputs use step 0.1, so fractional millimetres can be entered. The last argument
        // is the placeholder.
        SayiKutusu(b, 6, "Genişlik (mm)", "150px", form.GenislikMm, v => form.GenislikMm = v,
            "1", "3200", "0.1", "40");
        SayiKutusu(b, 7, "Yükseklik / etiket boyu (mm)", "150px", form.YukseklikMm, v => form.YukseklikMm = v,
            "1", "3200", "0.1", "25");
        // Preset options bind their numeric value into KagitBoyu. The empty first option binds
        // null.
        SecimKutusu(b, 8, "ya da hazır kağıt", "170px", form.KagitBoyu, v => form.KagitBoyu = v, Degistirme,
            ("9", "A4"), ("11", "A5"), ("8", "A3"), ("1", "Letter"));
        b.CloseElement();
        b.AddMarkupContent(9,
            "<p style=\"font-size:.76rem; color:var(--text-muted); margin:0;\">" +
            "Ölçü verirseniz kağıt \"özel ölçü\" olarak yazılır ve hazır kağıt seçimi " +
            "yok sayılır. İkisi de boşsa ölçü <b>değiştirilmez</b>.</p>");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Card with the general print settings. Each one is either a nullable number box or a select
    /// with the leave-unchanged option.
    /// </summary>
    private void YazdirmaKartiCiz(RenderTreeBuilder b, int sira, FormModeli form)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "margin:10px 0;");
        b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Yazdırma</h3></div>");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "style", "display:flex; flex-wrap:wrap; gap:10px;");
        // Every select here starts with Degistirme, so choosing nothing keeps the field null.
        SecimKutusu(b, 6, "Yön", "150px", form.Yon, v => form.Yon = v, Degistirme,
            ("1", "Dikey"), ("2", "Yatay"));
        // Named arguments skip the step, so this box uses the browser's default whole-number step.
        SayiKutusu(b, 7, "Çözünürlük (dpi)", "150px", form.Kalite, v => form.Kalite = v,
            "1", "4800", ipucu: "203");
        SayiKutusu(b, 8, "Kopya", "120px", form.Kopya, v => form.Kopya = v, "1", "999");
        SayiKutusu(b, 9, "Ölçek (%)", "120px", form.Olcek, v => form.Olcek = v, "1", "500");
        SecimKutusu(b, 10, "Renk", "150px", form.Renk, v => form.Renk = v, Degistirme,
            ("1", "Tek renk"), ("2", "Renkli"));
        SecimKutusu(b, 11, "Çift yüz", "170px", form.Duplex, v => form.Duplex = v, Degistirme,
            ("1", "Tek yüz"), ("2", "Uzun kenar"), ("3", "Kısa kenar"));
        SecimKutusu(b, 12, "Harmanlama", "170px", form.Harmanla, v => form.Harmanla = v, Degistirme,
            ("1", "Harmanla"), ("0", "Harmanlama"));
        SayiKutusu(b, 13, "Kağıt kaynağı", "150px", form.Kaynak, v => form.Kaynak = v,
            "1", "999", ipucu: "7 = otomatik");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Card for the printer's own command language. Its contents depend on the selected Dil.
    /// </summary>
    private void KomutKartiCiz(RenderTreeBuilder b, int sira, FormModeli form)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "margin:10px 0;");
        b.AddMarkupContent(3, "<div class=\"card-header\"><h3 class=\"card-title\">Yazıcının kendi ayarları (barkod / etiket yazıcıları)</h3></div>");
        b.AddMarkupContent(4,
            "<p style=\"font-size:.8rem; color:var(--text-muted); margin:0 0 10px;\">" +
            "<b>Sensör tipi, koyuluk ve hız buradan ayarlanır.</b> Bu ayarlar Windows " +
            "sürücü ayarının panelden üretilemeyen bölümünde durur; ama yazıcının kendi " +
            "komut dilinde belgelenmiştir ve doğrudan yazıcıya yazılır — istenirse " +
            "yazıcının <b>kalıcı belleğine</b>, yani makine yeniden kurulsa bile kalır.</p>");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "style", "display:flex; flex-wrap:wrap; gap:10px;");
        // The empty option means no command. Komut() then returns an empty command and Kaydet's
        // emptiness check treats it that way.
        SecimKutusu(b, 7, "Yazıcı dili", "210px", form.Dil, v => form.Dil = v, "— komut gönderme —",
            ("zpl", "ZPL (Zebra ve uyumlular)"), ("tspl", "TSPL (TSC, Godex, Argox)"),
            ("epl", "EPL (eski Zebra)"), ("ppla", "PPLA (Argox)"), ("ham", "Ham komut (serbest)"));
        // Parameter inputs appear only for a named language. For "ham" only the free text box
        // below is shown.
        if (!string.IsNullOrEmpty(form.Dil) && form.Dil != "ham")
        {
            // PPLA changes the speed label and lowers the speed maximum from 14 to 6.
            var ppla = form.Dil == "ppla";
            SecimKutusu(b, 8, "Sensör tipi", "190px", form.Sensor, v => form.Sensor = v, Degistirme,
                ("bosluk", "Boşluk (gap)"), ("karaisaret", "Kara işaret (black mark)"),
                ("surekli", "Sürekli (continuous)"));
            SayiKutusu(b, 9, "Koyuluk", "130px", form.Koyuluk, v => form.Koyuluk = v,
                "0", "30", ipucu: "ZPL 0-30");
            // The min and max are only browser input hints; this code does not clamp the bound
            // value.
            SayiKutusu(b, 10, ppla ? "Hız (inç/sn)" : "Hız", "150px", form.Hiz, v => form.Hiz = v,
                "1", ppla ? "6" : "14");
            SayiKutusu(b, 11, "Etiket boyu (mm)", "150px", form.KomutEtiketBoyuMm, v => form.KomutEtiketBoyuMm = v,
                "1", "2000", "0.1");
            SayiKutusu(b, 12, "Aralık / işaret (mm)", "150px", form.AralikMm, v => form.AralikMm = v,
                "0", "100", "0.1", "örn. 3");
            // Passes null for the empty option because KomutDpi is a non-nullable int.
            SecimKutusu(b, 13, "Yazıcı çözünürlüğü", "130px", form.KomutDpi, v => form.KomutDpi = v, null,
                ("203", "203 dpi"), ("300", "300 dpi"), ("600", "600 dpi"));

            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "form-group");
            b.AddAttribute(16, "style", "min-width:200px;");
            b.AddMarkupContent(17, "<label class=\"form-label\">&nbsp;</label>");
            // The checkboxes are drawn only when YaziciKomutu.Diller reports support for the
            // selected language.
            if (YaziciKomutu.Diller.KaliciDestekli(form.Dil))
                OnayKutusu(b, 18, " Yazıcıya kalıcı yaz", form.Kalici, v => form.Kalici = v);
            if (YaziciKomutu.Diller.KalibrasyonDestekli(form.Dil))
                OnayKutusu(b, 19, " Sonrasında kalibre et", form.Kalibrasyon, v => form.Kalibrasyon = v);
            // Explains for PPLA that persistent write and calibration are not produced.
            if (ppla)
            {
                b.AddMarkupContent(20,
                    "<div style=\"font-size:.76rem; color:var(--text-muted);\">" +
                    "PPLA'da kalıcı yazma ve kalibrasyon komutu belgelerden " +
                    "doğrulanamadı; üretilmiyor. Ayar yazıcı açık kaldığı sürece geçerlidir.</div>");
            }
            b.CloseElement();
        }
        b.CloseElement();

        // The free text box and the preview appear for every selected language, including "ham".
        if (!string.IsNullOrEmpty(form.Dil))
        {
            // For "ham" the text box holds the whole command; for other languages it holds extra
            // commands.
            var ham = form.Dil == "ham";
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "form-group");
            b.OpenElement(23, "label");
            b.AddAttribute(24, "class", "form-label");
            b.AddContent(25, ham ? "Komut" : "Ek komut (isteğe bağlı)");
            b.CloseElement();
            b.OpenElement(26, "textarea");
            b.AddAttribute(27, "class", "form-control");
            b.AddAttribute(28, "rows", "3");
            b.AddAttribute(29, "style", "font-family:ui-monospace,Consolas,monospace; font-size:.8rem;");
            b.AddAttribute(30, "placeholder", ham ? "Yazıcıya olduğu gibi gönderilecek komut" : "Modelinize özel ek komutlar");
            b.AddAttribute(31, "value", BindConverter.FormatValue(form.Ek));
            // Binds the raw text into Ek. Komut() passes it on without any change.
            b.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Ek = v, form.Ek));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "form-group");
            b.AddMarkupContent(35, "<label class=\"form-label\">Yazıcıya gidecek komut</label>");
            b.OpenElement(36, "pre");
            b.AddAttribute(37, "style", "background:var(--bg-tertiary); border:1px solid var(--border-color); border-radius:6px; padding:10px; font-size:.78rem; margin:0; white-space:pre-wrap; min-height:38px;");
            // The preview is recomputed on each render from the current form values.
            b.AddContent(38, KomutOnizleme());
            b.CloseElement();
            b.AddMarkupContent(39,
                "<div style=\"font-size:.76rem; color:var(--text-muted);\">" +
                "Komut yazıcıya <b>ham</b> olarak gider; sürücü araya girmez. " +
                "Yanlış dil seçilirse yazıcı komutu <b>etiketin üzerine basabilir</b> — " +
                "önce tek makinede deneyin.</div>");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Labelled text input bound to a string through a setter delegate.
    /// </summary>
    private void MetinKutusu(RenderTreeBuilder b, int sira, string etiket, string ipucu,
        string deger, Action<string> ata)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "form-label");
        b.AddContent(4, etiket);
        b.CloseElement();
        b.OpenElement(5, "input");
        b.AddAttribute(6, "class", "form-control");
        b.AddAttribute(7, "placeholder", ipucu);
        b.AddAttribute(8, "value", BindConverter.FormatValue(deger));
        // The binder's existing value is the current string, and the setter writes the new one
        // into the model.
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Labelled numeric input for int?, double? or int, bound through a setter delegate.
    /// </summary>
    private void SayiKutusu<T>(RenderTreeBuilder b, int sira, string etiket, string genislik,
        T deger, Action<T> ata, string min, string max, string? adim = null, string? ipucu = null)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.AddAttribute(2, "style", $"min-width:{genislik};");
        b.OpenElement(3, "label");
        b.AddAttribute(4, "class", "form-label");
        b.AddContent(5, etiket);
        b.CloseElement();
        b.OpenElement(6, "input");
        b.AddAttribute(7, "class", "form-control");
        b.AddAttribute(8, "type", "number");
        // The step attribute is written only when given, otherwise the browser's own step applies.
        if (adim != null) b.AddAttribute(9, "step", adim);
        b.AddAttribute(10, "min", min);
        b.AddAttribute(11, "max", max);
        if (ipucu != null) b.AddAttribute(12, "placeholder", ipucu);
        // Invariant culture keeps the decimal point as "." both when formatting and when parsing,
        // so 0.1 values round-trip under a culture that writes decimals with a comma.
        b.AddAttribute(13, "value", BindConverter.FormatValue(deger, CultureInfo.InvariantCulture));
        b.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Labelled select bound to T. An optional leading empty option is followed by the given value
    /// and text pairs.
    /// </summary>
    private void SecimKutusu<T>(RenderTreeBuilder b, int sira, string etiket, string genislik,
        T deger, Action<T> ata, string? bosSecenek, params (string Deger, string Metin)[] secenekler)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.AddAttribute(2, "style", $"min-width:{genislik};");
        b.OpenElement(3, "label");
        b.AddAttribute(4, "class", "form-label");
        b.AddContent(5, etiket);
        b.CloseElement();
        b.OpenElement(6, "select");
        b.AddAttribute(7, "class", "form-control");
        // Format and parse use the generic overloads with no culture, matching the plain option
        // value strings.
        b.AddAttribute(8, "value", BindConverter.FormatValue(deger, (CultureInfo?)null));
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger, (CultureInfo?)null));
        b.SetUpdatesAttributeName("value");
        // A null bosSecenek leaves out the empty option, which non-nullable targets such as
        // KomutDpi need.
        if (bosSecenek != null)
        {
            b.OpenElement(10, "option");
            // Empty value, so choosing this option binds null into a nullable target.
            b.AddAttribute(11, "value");
            b.AddContent(12, bosSecenek);
            b.CloseElement();
        }
        foreach (var s in secenekler)
        {
            b.OpenElement(13, "option");
            b.AddAttribute(14, "value", s.Deger);
            b.AddContent(15, s.Metin);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Checkbox bound to a bool through the checked attribute.
    /// </summary>
    private void OnayKutusu(RenderTreeBuilder b, int sira, string metin, bool deger, Action<bool> ata)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "style", "display:flex; align-items:center; gap:6px; font-size:.84rem;");
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "checkbox");
        // The checked attribute is bound instead of value, and the renderer is told about that
        // below.
        b.AddAttribute(4, "checked", BindConverter.FormatValue(deger));
        b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(6, metin);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Machine picker overlay for the profile being applied. OnConfirm leads into Uygula.
    /// </summary>
    private void SeciciCiz(RenderTreeBuilder b, int sira, ProfilDto profil)
    {
        b.OpenRegion(sira);
        b.OpenComponent<ComputerPicker>(0);
        // The title names the profile so the user can see what is being applied.
        b.AddComponentParameter(1, "Title", "\"" + profil.Ad + "\" profilini uygula — Bilgisayar seçin");
        b.AddComponentParameter(2, "Items", _pickerItems);
        // A new empty set each render, so the picker starts with no machines selected.
        b.AddComponentParameter(3, "PreSelected", new HashSet<string>());
        b.AddComponentParameter(4, "ShowStatusFilter", true);
        b.AddComponentParameter(5, "Tesisler", PickerTesisler());
        // The picker hands back the chosen agent ids, which become the keys Uygula sends to.
        b.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, Uygula));
        // Cancel only hides the picker; the loaded payload stays in the fields until the next
        // apply.
        b.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, () => { _secici = false; }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Results dialog listing each machine with its current status text.
    /// </summary>
    private void SonuclariCiz(RenderTreeBuilder b, int sira)
    {
        b.OpenRegion(sira);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "modal-overlay");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "modal-content");
        b.AddAttribute(4, "style", "max-width:760px; max-height:80vh; display:flex; flex-direction:column;");
        // Clicks inside the dialog do not bubble up to the overlay element.
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "modal-title");
        // Null-conditional, so a missing profile renders no name.
        b.AddContent(8, _secilenProfil?.Ad);
        b.AddContent(9, " — uygulama sonucu");
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "style", "overflow-y:auto; flex:1 1 auto; min-height:0;");
        b.OpenElement(12, "table");
        b.AddAttribute(13, "class", "data-table");
        b.AddAttribute(14, "data-sayfalama", "kapali");
        b.AddMarkupContent(15, "<thead><tr><th>Bilgisayar</th><th>Sonuç</th></tr></thead>");
        b.OpenElement(16, "tbody");
        // Rows follow the dictionary's enumeration order.
        foreach (var f in _sonuclar)
        {
            // Error coloring is decided from the text: the "Hata" prefix or one of three
            // substrings. The timeout messages contain "gelmedi", so they are colored too.
            var hatali = f.Value.StartsWith("Hata") || f.Value.Contains("çevrimdışı")
                         || f.Value.Contains("gelmedi") || f.Value.Contains("yok");
            b.OpenElement(17, "tr");
            b.OpenElement(18, "td");
            b.OpenComponent<MakineAdi>(19);
            b.AddComponentParameter(20, "Ad", f.Key);
            b.CloseComponent();
            b.CloseElement();
            b.OpenElement(21, "td");
            b.AddAttribute(22, "style", "font-size:.8rem; color:" + (hatali ? "var(--danger-text)" : "var(--text-secondary)"));
            b.AddContent(23, f.Value);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "modal-actions");
        b.OpenElement(26, "button");
        b.AddAttribute(27, "class", "btn btn-secondary");
        // Clearing the results hides this dialog, since it is drawn only when at least one entry
        // exists.
        b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sonuclar.Clear(); }));
        b.AddContent(29, "Kapat");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// List entry returned by the profile endpoint. Elle separates manual profiles from
    /// machine-captured ones.
    /// </summary>
    private sealed class ProfilDto
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public string Surucu { get; set; } = "";
        public string KaynakYazici { get; set; } = "";
        public string KaynakMakine { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public string Ozet { get; set; } = "";
        /// <summary>
        /// Size of the captured setting, shown in the edit notice with a bytes suffix.
        /// </summary>
        public int Boyut { get; set; }
        /// <summary>
        /// Decides whether the driver can be changed and whether Kaydet requires at least one field
        /// or command.
        /// </summary>
        public bool Elle { get; set; }
        public YaziciAyarAlanlari? Alanlar { get; set; }
        public YaziciKomutu? Komut { get; set; }
    }

    /// <summary>
    /// Detail payload used only when applying. Its DevMode, fields and command become the three
    /// shared apply fields.
    /// </summary>
    private sealed class ProfilDetayDto
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public string Surucu { get; set; } = "";
        public string DevMode { get; set; } = "";
        public YaziciAyarAlanlari? Alanlar { get; set; }
        public YaziciKomutu? Komut { get; set; }
    }
    /// <summary>
    /// One driver with the printer count shown beside it in the select.
    /// </summary>
    private sealed class SurucuDto
    {
        public string Surucu { get; set; } = "";
        public int Yazici { get; set; }
    }
    /// <summary>
    /// Agent entry. Null names, addresses, facilities and versions are replaced in the picker row
    /// by the id or an empty string.
    /// </summary>
    private sealed class AjanDto
    {
        public string AgentId { get; set; } = "";
        public string? MachineName { get; set; }
        public string? IpAddress { get; set; }
        public string? TesisAdi { get; set; }
        public string? AgentVersion { get; set; }
    }

    /// <summary>
    /// Attribute applied to the page to select its render mode.
    /// </summary>
    private sealed class SunucuEtkilesimliAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Interactive server mode, so event handlers and the hub callback run on the server
        /// circuit.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
