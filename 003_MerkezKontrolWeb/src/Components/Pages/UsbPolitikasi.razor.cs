/*
 * Backs a Blazor page for USB storage rules. It loads rules, temporary permissions, facilities,
 * the user's rule scope and a preview of past device activity from the server API. It lets the
 * user create, edit and delete rules and grant or end temporary permissions. Yukle is the central
 * refresh: every successful save, delete, grant or end calls it again, and it finishes by
 * reloading the preview. Dialog state lives in shared fields, and _secilenler holds the chosen
 * agent ids for both the rule and the permission dialog. Calls go through ApiClient.Create and
 * ApiYanit.Dogrula, and failures surface through Bildirim as Turkish text.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// UsbPolitikasi sayfasının sınıf gövdesi: USB depolama kuralları, geçici izinler,
/// etki önizlemesi ve ajanların uygulama durumu.
/// </summary>
public partial class UsbPolitikasi
{
    [Inject] private BildirimService Bildirim      { get; set; } = default!;
    [Inject] private AuthStateService Auth         { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient     { get; set; } = default!;
    [Inject] private IJSRuntime JS                 { get; set; } = default!;

    /// <summary>
    /// Recomputed from Auth on every read, so it follows the current user's permissions rather than
    /// a cached value.
    /// </summary>
    private bool Yonetebilir => Auth.HasPermission("usb.manage");

    private List<KuralDto> _kurallar = new();
    private List<IzinDto> _izinler = new();
    private List<TesisDto> _tesisler = new();
    private OnizlemeDto? _onizleme;
    /// <summary>
    /// Number of past days sent to the preview endpoint; 90 is both the start value and the
    /// fallback for unparsable input.
    /// </summary>
    private int _onizlemeGun = 90;
    /// <summary>
    /// Stays false when the scope request fails, so a missing answer never widens what the user may
    /// choose.
    /// </summary>
    private bool _sinirsiz;
    private bool _yukleniyor;
    private bool _kaydediliyor;

    protected override async Task OnInitializedAsync()
    {
        await Yukle();
    }

    private async Task Yukle()
    {
        // Set before any request and cleared in finally, so the loading state ends whether the
        // loads succeed or throw.
        _yukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            // A failure in the rules or permissions request jumps to the outer catch. Facilities,
            // scope and preview are then not reloaded and the previous lists stay on screen.
            var liste = await http.GetFromJsonAsync<List<KuralDto>>("api/UsbPolitika");
            _kurallar = liste ?? new();
            var izinler = await http.GetFromJsonAsync<List<IzinDto>>("api/UsbPolitika/gecici-izinler");
            _izinler = izinler ?? new();
            // Facilities and scope each have their own silent catch, so their failure only empties
            // the list or clears _sinirsiz without stopping the rest. An empty facility list later
            // makes TesisIdBul return 0, which blocks saving an edited site rule.
            try
            {
                var ts = await http.GetFromJsonAsync<List<TesisDto>>("api/Facility");
                _tesisler = ts ?? new();
            }
            catch { _tesisler = new(); }
            try
            {
                var kapsam = await http.GetFromJsonAsync<KapsamDto>("api/UsbPolitika/kapsam");
                _sinirsiz = kapsam?.Sinirsiz ?? false;
            }
            catch { _sinirsiz = false; }
            // OnizlemeYukle catches and reports its own errors, so a preview failure never reaches
            // the outer catch here.
            await OnizlemeYukle();
        }
        catch (Exception ex) { Bildirim.Hata("Liste alınamadı: " + HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Seçilen gün kadar geçmişteki USB cihaz hareketlerini cihaz türüne göre özetler;
    /// hangi cihazların politikadan etkileneceği kural yazılmadan önce görülür.
    /// </summary>
    private async Task OnizlemeYukle()
    {
        // On failure _onizleme keeps its previous value, so an older preview can stay visible next
        // to the error message.
        try
        {
            var o = await ApiClient.Create().GetFromJsonAsync<OnizlemeDto>(
                $"api/UsbPolitika/onizleme?gun={_onizlemeGun}");
            _onizleme = o;
        }
        catch (Exception ex) { Bildirim.Hata("Önizleme alınamadı: " + HataCevirici.Turkce(ex)); }
    }

    private async Task OnizlemeGunDegisti(ChangeEventArgs e)
    {
        // "30" gives 30, while an empty or non-numeric value gives 90. Zero or negative numbers
        // are passed to the server unchanged.
        _onizlemeGun = int.TryParse(e.Value?.ToString(), out var v) ? v : 90;
        await OnizlemeYukle();
    }

    private bool _durumAcik;
    private DurumYanitDto? _durum;
    private string _durumBaslik = "";

    /// <summary>
    /// Kuralın her bilgisayardaki son uygulama durumunu okuyup Durum penceresinde gösterir.
    /// </summary>
    private async Task DurumAc(KuralDto k)
    {
        // Machine rules are titled by machine name; site and central rules both use TesisAdi.
        _durumBaslik = k.Tur == "makine" ? k.MakineAdi : k.TesisAdi;
        // The old result is cleared and the dialog opened before the request, so it shows empty
        // while loading; on failure the dialog is closed again.
        _durum = null;
        _durumAcik = true;
        try
        {
            var d = await ApiClient.Create().GetFromJsonAsync<DurumYanitDto>(
                $"api/UsbPolitika/{k.Id}/durum");
            _durum = d;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); _durumAcik = false; }
    }

    /// <summary>
    /// Unknown status codes are shown as the raw code.
    /// </summary>
    private static string DurumAdi(string d) => d switch
    {
        "uygulandi" => "Uygulandı",
        "bekliyor" => "Bekliyor",
        "cevrimdisi" => "Çevrimdışı",
        "bildirmedi" => "Bildirmedi",
        "hata" => "Hata",
        _ => d
    };

    /// <summary>
    /// bekliyor, bildirmedi and any unknown code all fall to the warning badge.
    /// </summary>
    private static string DurumRozet(string d) => d switch
    {
        "uygulandi" => "badge-success",
        "hata" => "badge-danger",
        "cevrimdisi" => "badge-secondary",
        _ => "badge-warning"
    };

    /// <summary>
    /// hata and unknown codes get an empty description; the error text itself comes from
    /// MakineDurumDto.Hata.
    /// </summary>
    private static string DurumAciklama(string d) => d switch
    {
        "uygulandi" => "Kural makinede etkin.",
        "bekliyor" => "Ajan yeni kuralı henüz uygulamadı (en geç 1 dakika).",
        "cevrimdisi" => "Makine kapalı; açıldığında uygulanacak.",
        "bildirmedi" => "Ajan hiç bildirim göndermedi (eski sürüm ya da Windows Server).",
        _ => ""
    };

    private bool _kuralAcik;
    private bool _izinAcik;
    /// <summary>
    /// Null means the rule dialog is creating a new rule; Kaydet branches on this.
    /// </summary>
    private KuralDto? _duzenlenen;
    /// <summary>
    /// Sil reads and clears this before sending the delete.
    /// </summary>
    private KuralDto? _silinecek;

    // Kural formu
    private string _yeniKapsam = "tesis";
    private int _yeniTesisId;
    private string _mod = "saltokunur";
    private bool _cdDahil;
    private bool _telefonDahil = true;
    private string _not = "";
    /// <summary>
    /// Agent ids chosen in the picker, compared without case; shared by the rule dialog and the
    /// temporary permission dialog.
    /// </summary>
    private HashSet<string> _secilenler = new(StringComparer.OrdinalIgnoreCase);

    // Geçici izin
    private int _izinDakika = 30;
    private string _izinSebep = "";

    // Bilgisayar seçimi için paylaşılan, durum destekli picker (ComputerPicker.razor)
    private bool _showPicker;
    private bool _pickerYukleniyor;
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<string> _pickerDomains = new();

    /// <summary>
    /// Each tuple is the value sent as Mod, its label and its help text.
    /// </summary>
    private static readonly (string Deger, string Ad, string Aciklama)[] Modlar =
    {
        ("serbest",    "Serbest",      "USB depolama açık (kural kaldırmakla aynı etki)."),
        ("saltokunur", "Salt okunur",  "Takılan bellek okunur, üzerine yazılamaz. Veri dışarı çıkmaz, personel dosya alabilir."),
        ("engelli",    "Engelli",      "Depolama hiç açılmaz. E-imza, yazıcı, barkod yazıcı ve tarayıcı etkilenmez."),
    };

    private void KuralAc(KuralDto? kural)
    {
        _duzenlenen = kural;
        // Selection is reset on every open. For an existing rule only mode, options and note are
        // copied; scope fields keep old values because Kaydet ignores them when editing.
        _secilenler = new(StringComparer.OrdinalIgnoreCase);
        if (kural == null)
        {
            _yeniKapsam = "tesis";
            _yeniTesisId = 0;
            _mod = "saltokunur";
            _cdDahil = false;
            _telefonDahil = true;
            _not = "";
        }
        else
        {
            _mod = kural.Mod;
            _cdDahil = kural.CdDahil;
            _telefonDahil = kural.TelefonDahil;
            _not = kural.Note;
        }
        _kuralAcik = true;
    }

    /// <summary>
    /// 0 means no facility chosen, which Kaydet rejects with "Tesis seçin.".
    /// </summary>
    private void TesisDegisti(ChangeEventArgs e) =>
        _yeniTesisId = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
    private void NotDegisti(ChangeEventArgs e) => _not = e.Value?.ToString() ?? "";
    /// <summary>
    /// Unparsable minutes fall back to 30.
    /// </summary>
    private void IzinSureDegisti(ChangeEventArgs e) =>
        _izinDakika = int.TryParse(e.Value?.ToString(), out var v) ? v : 30;
    private void IzinSebepDegisti(ChangeEventArgs e) => _izinSebep = e.Value?.ToString() ?? "";

    private void KapsamDegisti(ChangeEventArgs e)
    {
        _yeniKapsam = e.Value?.ToString() ?? "tesis";
        // Bilgisayar listesi kapsama bağlı; seçim geçerliliğini yitirir.
        _secilenler = new(StringComparer.OrdinalIgnoreCase);
    }

    private async Task Kaydet()
    {
        _kaydediliyor = true;
        try
        {
            var http = ApiClient.Create();
            // One entry per rule to post: central is (0, ""), a site is (facility id, ""), and
            // each computer is (0, agent id).
            var hedefler = new List<(int TesisId, string AgentId)>();
            // When editing, the target is rebuilt from the existing rule, not from the form's
            // scope fields. A site rule's id is looked up by name and becomes 0 when no facility
            // with that name is loaded, in which case the save stops with an error.
            if (_duzenlenen != null)
            {
                // Düzenleme: kapsam değişmez.
                hedefler.Add(_duzenlenen.Tur == "makine"
                    ? (0, _duzenlenen.AgentId)
                    : (_duzenlenen.Tur == "merkez" ? 0 : TesisIdBul(_duzenlenen.TesisAdi), ""));
                if (_duzenlenen.Tur != "makine" && _duzenlenen.Tur != "merkez" && hedefler[0].TesisId == 0)
                { Bildirim.Hata("Tesis bulunamadı; sayfayı yenileyin."); return; }
            }
            else if (_yeniKapsam == "merkez")
            {
                hedefler.Add((0, ""));
            }
            else if (_yeniKapsam == "tesis")
            {
                // Validation errors return before any request; the finally block still clears
                // _kaydediliyor.
                if (_yeniTesisId == 0) { Bildirim.Hata("Tesis seçin."); return; }
                hedefler.Add((_yeniTesisId, ""));
            }
            else
            {
                if (_secilenler.Count == 0) { Bildirim.Hata("Bilgisayar seçin."); return; }
                // Example: three selected computers give three entries and three POSTs, reported
                // as "3 kural kaydedildi.".
                hedefler.AddRange(_secilenler.Select(a => (0, a)));
            }

            // Posts are sent one after another. If one fails the loop stops, earlier rules stay
            // saved, the dialog stays open and the error is shown.
            foreach (var (tesisId, agentId) in hedefler)
            {
                var yanit = http.PostAsJsonAsync("api/UsbPolitika", new
                {
                    FacilityId = tesisId,
                    AgentId = agentId,
                    Mod = _mod,
                    CdDahil = _cdDahil,
                    TelefonDahil = _telefonDahil,
                    Note = _not,
                });
                await ApiYanit.Dogrula(yanit);
            }
            // The dialog closes and the list reloads only after every target was accepted.
            _kuralAcik = false;
            Bildirim.Basari($"{hedefler.Count} kural kaydedildi. Ajanlara bildirildi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _kaydediliyor = false; }
    }

    /// <summary>Düzenlerken tesis bilgisi listede var; ada göre kimliğe döner.</summary>
    private int TesisIdBul(string ad) =>
        _tesisler.FirstOrDefault(t => t.Name == ad)?.Id ?? 0;

    private async Task Sil()
    {
        var k = _silinecek;
        // Cleared before the request so the pending delete is dropped even if the delete fails.
        _silinecek = null;
        if (k == null) return;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/UsbPolitika/{k.Id}"));
            Bildirim.Basari("Kural silindi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    private async Task IzinVer()
    {
        // Temporary permissions are only per computer and need at least one selected agent.
        if (_secilenler.Count == 0) { Bildirim.Hata("Bilgisayar seçin."); return; }
        _kaydediliyor = true;
        try
        {
            var http = ApiClient.Create();
            // One POST per selected computer, all with the same minutes and reason; a failure
            // stops the loop with earlier grants already made.
            foreach (var agentId in _secilenler)
            {
                var yanit = http.PostAsJsonAsync("api/UsbPolitika/gecici-izin", new
                {
                    AgentId = agentId,
                    Dakika = _izinDakika,
                    Reason = _izinSebep,
                });
                await ApiYanit.Dogrula(yanit);
            }
            _izinAcik = false;
            // Only the reason is reset; the selection and minutes stay for the next grant.
            _izinSebep = "";
            Bildirim.Basari($"{_secilenler.Count} bilgisayarda USB {_izinDakika} dakika açıldı.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _kaydediliyor = false; }
    }

    private async Task IzniBitir(int id)
    {
        // The JS confirmation must return true, otherwise no request is sent.
        var tamam = await SilmeOnayi.SorAsync(JS, "Geçici izin bitirilsin mi?",
            "USB kuralı bu bilgisayarda hemen yeniden uygulanır.", "Evet, bitir");
        if (!tamam) return;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/UsbPolitika/gecici-izin/{id}"));
            Bildirim.Basari("Geçici izin bitirildi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Bilgisayar seçim penceresinin listesini Ajanlar API'sinden bir kez yükler
    /// ve paylaşılan seçim bileşenini açar.
    /// </summary>
    private async Task PickerAc()
    {
        _pickerYukleniyor = true;
        StateHasChanged();   // picker butonu picker gelmeden "Yükleniyor..." göstersin
        try
        {
            // The agent list is fetched only while the cache is empty, so later opens reuse it
            // until the component is recreated. A fetch that returned no agents is retried on the
            // next open.
            if (_pickerItems.Count == 0)
            {
                var liste = await ApiClient.Create().GetFromJsonAsync<List<AgentDto>>("api/Agents") ?? new();
                // Blank domains are dropped and duplicates removed with the default case-sensitive
                // comparison.
                _pickerDomains = liste.Select(a => a.DomainName ?? "").Where(d => d.Length > 0)
                    .Distinct().OrderBy(d => d).ToList();
                _pickerItems = liste.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Subtitle = string.IsNullOrWhiteSpace(a.KunyeNo) ? a.IpAddress : a.IpAddress + " • " + a.KunyeNo,
                    Group = a.DomainName ?? "",
                    Facility = a.TesisAdi ?? "",
                    HasAgent = true,
                    IsOnline = a.Status != 0,
                    IsAgentOnline = a.Status != 0,
                    Version = a.AgentVersion,
                }).ToList();
            }
            // Opened only after the list is ready; on failure the picker stays closed.
            _showPicker = true;
        }
        catch (Exception ex) { Bildirim.Hata("Bilgisayar listesi alınamadı: " + HataCevirici.Turkce(ex)); }
        finally { _pickerYukleniyor = false; }
    }

    private void PickerOnay(HashSet<string> secilen)
    {
        // Replaces the selection with the picker's set rather than merging into it.
        _secilenler = secilen;
        _showPicker = false;
    }

    /// <summary>
    /// Facilities from the cached agents, blanks dropped, duplicates merged without case, sorted by
    /// current culture.
    /// </summary>
    private List<string> PickerTesisler() =>
        _pickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Every type other than merkez and tesis, including makine, is shown as Bilgisayar.
    /// </summary>
    private static string KapsamAdi(string tur) => tur switch
    {
        "merkez" => "Merkez",
        "tesis" => "Tesis",
        _ => "Bilgisayar"
    };

    /// <summary>
    /// serbest and any unknown mode get the success badge.
    /// </summary>
    private static string ModRozet(string mod) => mod switch
    {
        "engelli" => "badge-danger",
        "saltokunur" => "badge-warning",
        _ => "badge-success"
    };

    private static string ZamanKisa(DateTimeOffset? z) => Saat.Bicim(z);

    /// <summary>
    /// Last applied state reported for a rule; Hata is set only when applying failed.
    /// </summary>
    private sealed class DurumDto
    {
        public string Uygulanan { get; set; } = "";
        public string? Hata { get; set; }
        public DateTimeOffset Zaman { get; set; }
    }

    private sealed class KuralDto
    {
        public int Id { get; set; }
        public string Tur { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string MakineAdi { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string Mod { get; set; } = "";
        public string ModAdi { get; set; } = "";
        public bool CdDahil { get; set; }
        public bool TelefonDahil { get; set; }
        public string Note { get; set; } = "";
        public string UpdatedBy { get; set; } = "";
        public DateTimeOffset? UpdatedAt { get; set; }
        public DurumDto? Durum { get; set; }
    }

    private sealed class IzinDto
    {
        public int Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public DateTimeOffset ExpiresAt { get; set; }
        public string Reason { get; set; } = "";
        public string CreatedBy { get; set; } = "";
    }

    /// <summary>Geçmiş cihaz hareketinin bir cihaz türüne ait özeti.</summary>
    private sealed class OnizlemeGrup
    {
        public string Kategori { get; set; } = "";
        public bool Etkilenir { get; set; }
        public int FarkliCihaz { get; set; }
        public int Olay { get; set; }
        public List<string> Ornekler { get; set; } = new();
    }

    private sealed class OnizlemeDto
    {
        public int Gun { get; set; }
        public int ToplamOlay { get; set; }
        public int SinifsizKayit { get; set; }
        public List<OnizlemeGrup> Gruplar { get; set; } = new();
    }

    /// <summary>Ajanın bir makine için bildirdiği son durum.</summary>
    private sealed class MakineDurumDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        /// <summary>uygulandi | bekliyor | cevrimdisi | bildirmedi | hata</summary>
        public string Durum { get; set; } = "";
        public string Beklenen { get; set; } = "";
        public string Uygulanan { get; set; } = "";
        public string? Hata { get; set; }
        public bool Cevrimici { get; set; }
        public DateTimeOffset? Zaman { get; set; }
    }

    private sealed class DurumYanitDto
    {
        /// <summary>
        /// Counts keyed by string, next to the total and the per-machine rows shown in the status
        /// dialog.
        /// </summary>
        public Dictionary<string, int> Ozet { get; set; } = new();
        public int Toplam { get; set; }
        public List<MakineDurumDto> Makineler { get; set; } = new();
    }

    /// <summary>Kullanıcı tüm tesisleri kapsayan (merkez) kural yazabiliyorsa <c>Sinirsiz</c> true.</summary>
    private sealed class KapsamDto
    {
        public bool Sinirsiz { get; set; }
    }

    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Agent row from api/Agents used only to build picker items; Status 0 is read as offline.
    /// </summary>
    private sealed class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public int Status { get; set; }
        public string? DomainName { get; set; }
        public string AgentVersion { get; set; } = "";
        public string? TesisAdi { get; set; }
        public string? KunyeNo { get; set; }
    }
}
