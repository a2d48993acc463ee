/*
 * A Blazor page that lists software licences, with a summary, and lets the user add, edit and
 * delete licence records. It can also open the list of machines a licence is installed on, mark
 * some of them, and start remote uninstall tasks, and it can export the visible rows as CSV. On
 * start it checks the licences.view permission, loads licences, the summary and facilities through
 * Yukle, then loads recent uninstall tasks. The machine popup shares three fields: _makineListesi,
 * _kaldirmaLisansi and _secilenMakineler. MakineleriAc sets them together and MakineListesiniKapat
 * clears them together. Saving and deleting both finish by calling Yukle again, so the grid and
 * summary show server state.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Lisanslar : ComponentBase
{
    /// <summary>
    /// Row shape read from api/Lisans; the count and flag fields are filled by the server and only
    /// displayed or exported here.
    /// </summary>
    private sealed class LisansDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string MatchKeyword { get; set; } = "";
        public int OwnedCount { get; set; }
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public string Supplier { get; set; } = "";
        public DateTime? PurchaseDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string Note { get; set; } = "";
        public int KullanilmamaGunu { get; set; } = 90;
        public int Kurulu { get; set; }
        public int Kullanilmayan { get; set; }
        public int KullanimBilinmeyen { get; set; }
        public int Fark { get; set; }
        public bool Asim { get; set; }
        public bool SureBitiyor { get; set; }
        public List<string> OrnekMakineler { get; set; } = new();
    }
    private sealed class OzetDto
    {
        public int Toplam { get; set; }
        public int Asim { get; set; }
        public int KullanilmayanLisans { get; set; }
        public int AtilKurulum { get; set; }
        public int SureBitiyor { get; set; }
    }
    private sealed class MakineDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public DateTimeOffset LastSeen { get; set; }
        // Verisi yoksa null — "bilinmiyor".
        public DateTime? SonKullanim { get; set; }
        public int? KullanilmayanGun { get; set; }
    }
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }
    /// <summary>
    /// Edit buffer kept apart from LisansDto, so changes in the form do not touch the grid row
    /// until a save and reload; the facility is held as a string, where empty means no facility.
    /// </summary>
    private sealed class FormModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string MatchKeyword { get; set; } = "";
        public int OwnedCount { get; set; }
        public string FacilityIdStr { get; set; } = "";
        public string Supplier { get; set; } = "";
        public DateTime? PurchaseDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string Note { get; set; } = "";
    }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    private List<LisansDto> _lisanslar = new();
    private List<TesisDto> _tesisler = new();
    private bool _yukleniyor = true;
    private string _ara = "";
    private FormModel _form = new();
    private string _makineBaslik = "";
    private OzetDto? _ozet;
    private bool _kaydediliyor;
    private bool _formAcik;
    private LisansDto? _silinecek;
    private List<MakineDto>? _makineListesi;
    private LisansDto? _kaldirmaLisansi;
    private bool _kaldirmaOnayi;
    private bool _kaldirmaGonderiliyor;
    // Açılan makine listesinde uzak kaldırma için işaretlenen makinelerin
    // agent-id'leri.
    private readonly HashSet<string> _secilenMakineler =
        new(StringComparer.OrdinalIgnoreCase);
    private List<KaldirmaGoreviDto> _kaldirmaGorevleri = new();
    private sealed class KaldirmaGoreviDto
    {
        public int Id { get; set; }
        public string AppName { get; set; } = "";
        public string Keyword { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public int Toplam { get; set; }
        public int Tamam { get; set; }
        public int Bekleyen { get; set; }
        public int Sorunlu { get; set; }
    }
    private sealed class KaldirmaSonucDto
    {
        public int Id { get; set; }
        public int Hedef { get; set; }
        public int Gonderilen { get; set; }
    }

    // Kaldırma yalnız bu yetkiyle açılır.
    private bool Kaldirabilir => Auth.HasPermission("software.uninstall");

    /// <summary>
    /// False for a null or empty list; true only when every listed machine's AgentId is in the
    /// selection.
    /// </summary>
    private bool HepsiSecili => _makineListesi != null && _makineListesi.Count > 0
        && _makineListesi.All(m => _secilenMakineler.Contains(m.AgentId));
    private void MakineSec(string agentId, bool secili)
    {
        if (secili) _secilenMakineler.Add(agentId);
        else _secilenMakineler.Remove(agentId);
    }
    /// <summary>
    /// Clears first, so unticking the header leaves nothing selected.
    /// </summary>
    private void TumunuSec(ChangeEventArgs e)
    {
        _secilenMakineler.Clear();
        if ((bool)(e.Value ?? false) && _makineListesi != null)
            // Toplu seçim yalnız 90 gün+ kullanılmayan makineler içindir —
            // aktif çalışanı gridden tek tıkla silmeyi engeller.
            foreach (var m in _makineListesi.Where(m => m.KullanilmayanGun >= 90)) _secilenMakineler.Add(m.AgentId);
    }

    /// <summary>
    /// Resets the whole popup state together; KaldirmaBaslat calls this after a successful request
    /// so stale ids cannot be sent again.
    /// </summary>
    private void MakineListesiniKapat()
    {
        _makineListesi = null;
        _secilenMakineler.Clear();
        _kaldirmaLisansi = null;
    }

    /// <summary>
    /// Needs a licence context from MakineleriAc and at least one marked machine. On failure the
    /// popup and selection stay as they were, so the user can retry.
    /// </summary>
    private async Task KaldirmaBaslat()
    {
        if (_kaldirmaLisansi == null || _secilenMakineler.Count == 0) return;
        _kaldirmaGonderiliyor = true;
        try
        {
            // Eşleşme kelimesi gider; boşsa yazılım adı kullanılır.
            var keyword = string.IsNullOrWhiteSpace(_kaldirmaLisansi.MatchKeyword)
                ? _kaldirmaLisansi.Name : _kaldirmaLisansi.MatchKeyword;
            // The body sends the licence id, the chosen keyword, the licence name as appName, and
            // a snapshot list of the selected agent ids.
            var res = await ApiYanit.Dogrula(ApiClient.Create().PostAsJsonAsync("api/YazilimKaldirma",
                new { lisansId = _kaldirmaLisansi.Id, keyword, appName = _kaldirmaLisansi.Name,
                      agentIds = _secilenMakineler.ToList() }));
            var sonuc = await res.Content.ReadFromJsonAsync<KaldirmaSonucDto>();
            _kaldirmaOnayi = false;
            MakineListesiniKapat();
            // Missing response fields show as 0 rather than failing the notification.
            Bildirim.Basari($"{sonuc?.Hedef ?? 0} bilgisayar için kaldırma görevi oluşturuldu " +
                            $"({sonuc?.Gonderilen ?? 0} tanesi hemen gönderildi, kalanı açılınca işlenir).");
            await GorevleriYukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _kaldirmaGonderiliyor = false; }
    }

    /// <summary>
    /// Without the uninstall permission the task list is neither fetched nor cleared; fetch errors
    /// are swallowed and leave an empty list instead of a notification.
    /// </summary>
    private async Task GorevleriYukle()
    {
        if (!Kaldirabilir) return;
        try
        {
            var l = await ApiClient.Create().GetFromJsonAsync<List<KaldirmaGoreviDto>>("api/YazilimKaldirma?gun=30");
            _kaldirmaGorevleri = l ?? new();
        }
        catch { _kaldirmaGorevleri = new(); }
    }
    /// <summary>
    /// Returns the stored list itself when the search is blank, otherwise a new list of rows whose
    /// name, match keyword or supplier contains the search text.
    /// </summary>
    private List<LisansDto> Filtreli => string.IsNullOrWhiteSpace(_ara)
        ? _lisanslar
        : _lisanslar.Where(l => AramaMetni.Icerir(l.Name, _ara) || AramaMetni.Icerir(l.MatchKeyword, _ara)
            || AramaMetni.Icerir(l.Supplier, _ara)).ToList();

    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing loads and _yukleniyor stays true.
        if (!Auth.HasPermission("licenses.view")) return;
        await Yukle();
        await GorevleriYukle();
    }

    /// <summary>
    /// Requests run one after another on one client; the summary is fetched only after the list
    /// succeeds.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var client = ApiClient.Create();
            var l = await client.GetFromJsonAsync<List<LisansDto>>("api/Lisans");
            _lisanslar = l ?? new();
            var o = await client.GetFromJsonAsync<OzetDto>("api/Lisans/ozet");
            _ozet = o;
            // Facilities are fetched once per page life; their own failure is ignored so licences
            // still show.
            if (_tesisler.Count == 0)
            {
                try { var t = await client.GetFromJsonAsync<List<TesisDto>>("api/Facility"); _tesisler = t ?? new(); }
                catch { }
            }
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// A null argument opens an empty form whose Id of 0 later makes Kaydet create a record instead
    /// of updating one.
    /// </summary>
    private void Duzenle(LisansDto? l)
    {
        _form = l == null
            ? new FormModel()
            : new FormModel
            {
                Id = l.Id,
                Name = l.Name,
                MatchKeyword = l.MatchKeyword,
                OwnedCount = l.OwnedCount,
                FacilityIdStr = l.FacilityId?.ToString() ?? "",
                Supplier = l.Supplier,
                PurchaseDate = l.PurchaseDate,
                ExpiryDate = l.ExpiryDate,
                Note = l.Note,
            };
        _formAcik = true;
    }

    /// <summary>
    /// The only client-side check is a non-blank name; the form closes and the list reloads only
    /// after the server call succeeds.
    /// </summary>
    private async Task Kaydet()
    {
        if (string.IsNullOrWhiteSpace(_form.Name))
        {
            Bildirim.Hata("Yazılım adı zorunlu.");
            return;
        }
        _kaydediliyor = true;
        try
        {
            var veri = new
            {
                name = _form.Name,
                matchKeyword = _form.MatchKeyword,
                ownedCount = _form.OwnedCount,
                facilityId = string.IsNullOrEmpty(_form.FacilityIdStr) ? (int?)null : int.Parse(_form.FacilityIdStr),
                supplier = _form.Supplier,
                purchaseDate = _form.PurchaseDate,
                expiryDate = _form.ExpiryDate,
                note = _form.Note
            };
            var c = ApiClient.Create();
            // Id 0 means a new record (POST); any other Id updates that record (PUT).
            if (_form.Id == 0)
                await ApiYanit.Dogrula(c.PostAsJsonAsync("api/Lisans", veri));
            else
                await ApiYanit.Dogrula(c.PutAsJsonAsync($"api/Lisans/{_form.Id}", veri));
            Bildirim.Basari("Lisans kaydedildi.");
            _formAcik = false;
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _kaydediliyor = false; }
    }

    private async Task Sil()
    {
        // The pending record is taken and cleared before the request, so the confirmation state is
        // reset even if the delete fails.
        var kayit = _silinecek;
        _silinecek = null;
        if (kayit == null) return;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Lisans/{kayit.Id}"));
            Bildirim.Basari("Lisans silindi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// The licence and a cleared selection are set before the fetch, so a later uninstall always
    /// refers to this licence.
    /// </summary>
    private async Task MakineleriAc(LisansDto l)
    {
        _makineBaslik = $"{l.Name} — kurulu makineler";
        _kaldirmaLisansi = l;
        _secilenMakineler.Clear();
        try
        {
            var r = await ApiClient.Create().GetFromJsonAsync<List<MakineDto>>($"api/Lisans/{l.Id}/makineler");
            _makineListesi = r ?? new();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
            // An empty list instead of null keeps the popup open even when loading fails.
            _makineListesi = new();
        }
    }

    /// <summary>
    /// Builds a summary card as raw markup from the interpolated title, value and colour strings.
    /// </summary>
    private MarkupString KutuHtml(string baslik, string deger, string renk)
        => new(
          $"<div class='card' style='padding:14px 16px;'>" +
          $"<div style='font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;'>{baslik}</div>" +
          $"<div style='font-size:1.6rem; font-weight:700; color:{renk}; line-height:1.2;'>{deger}</div>" +
          $"</div>");

    /// <summary>
    /// Exports only the rows that currently pass the search, as semicolon-separated lines under a
    /// fixed header.
    /// </summary>
    private async Task CsvIndir()
    {
        var satirlar = new List<string>
        {
            "Yazılım;Eşleşme;Tesis;Elimizde;Kurulu;Kullanılmıyor;Fark;Tedarikçi;Satın alma;Bitiş;Not"
        };
        // A blank facility name is written as Kurum geneli; Fark is left empty when OwnedCount is
        // 0 or less; dates use day.month.year.
        satirlar.AddRange(Filtreli.Select(l =>
            $"{l.Name};{l.MatchKeyword};{(string.IsNullOrWhiteSpace(l.TesisAdi) ? "Kurum geneli" : l.TesisAdi)};" +
            $"{l.OwnedCount};{l.Kurulu};{l.Kullanilmayan};{(l.OwnedCount > 0 ? l.Fark.ToString() : "")};" +
            $"{l.Supplier};{l.PurchaseDate?.ToString("dd.MM.yyyy")};{l.ExpiryDate?.ToString("dd.MM.yyyy")};{l.Note}"));
        // The file name carries the local time down to the minute in the form yyyyMMdd-HHmm.
        var ad = $"lisanslar-{DateTime.Now:yyyyMMdd-HHmm}.csv";
        await DosyaIndirme.CsvAsync(JS, ad, satirlar);
    }
}
