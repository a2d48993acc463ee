/*
 * Runs an interactive page for managing the information templates drawn on computers' desktops and
 * lock screens, all through HTTP calls to the server API. Yukle fills _sablonlar and _tesisler
 * from api/Masaustu and api/Facility. YeniAc or Duzenle then copy either defaults or an existing
 * template into the _f* form fields, and Kaydet posts or puts those fields and reloads the list.
 * BuildRenderTree draws everything by hand: _yukleniyor, _formAcik, _durumSablon and _onayBaslik
 * act as switches that decide which sections and modal windows appear. A delete is not sent
 * directly; Sil stores the request as a pending action, and the confirmation window's Onayla
 * button runs it. Error bodies from the server are turned into a message by HataMetni, and
 * exceptions by HataCevirici.Turkce, both shown through the notification service.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Masaüstü/kilit ekranı bilgi şablonları (v2.27). Şablon tesise bağlanır ve o tesisin bilgisayarlarına
/// iner; tesis seçilmezse bütün tesislere uygulanır. Arka plan görseli ayrı uçtan tutulur (kartları ağırlaştırmasın).
/// </summary>
[Route("/masaustu")]
[MasaustuSablonlari.SunucuEtkilesimAttribute]
public class MasaustuSablonlari : ComponentBase
{
    /// <summary>
    /// Every success and error message on the page goes through this service. No handler here lets
    /// an exception escape to the caller; each one catches and reports here instead.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    /// <summary>
    /// The "masaustu.view" permission hides the whole page in BuildRenderTree. "masaustu.manage",
    /// read through Yonetebilir, gates the create, edit and delete buttons.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = null!;
    /// <summary>
    /// A client is taken from Create() for each request rather than kept in a field, so every API
    /// call below starts with ApiClient.Create().
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// A non-null value means the confirmation window is visible. Setting it back to null is the
    /// only thing that closes that window.
    /// </summary>
    private string? _onayBaslik;
    private string _onayMetin = "";
    /// <summary>
    /// The pending action that the confirmation window's Onayla button awaits. Only Sil sets it,
    /// with a lambda that captures the template to delete.
    /// </summary>
    private Func<Task>? _onayIslem;

    // Bir şablonun bilgisayar bazındaki durumu (v2.28): kim uyguladı, kim henüz bildirmedi/uygulamadı.
    private SablonDto? _durumSablon;
    /// <summary>
    /// Replaced with an empty list before every fetch in DurumAc, so rows from a template opened
    /// earlier never show under a new one.
    /// </summary>
    private List<DurumDto> _durumListesi = new();
    /// <summary>
    /// Bound with oninput rather than onchange, so the status list is filtered again on every
    /// keystroke.
    /// </summary>
    private string _durumArama = "";
    /// <summary>
    /// When true, SuzulmusDurumlar keeps only rows with an error, with no report, or with the value
    /// "yok".
    /// </summary>
    private bool _sadeceSorunlu;

    /// <summary>
    /// Starts as true so the very first render, before OnInitializedAsync finishes, shows the
    /// spinner instead of an empty table.
    /// </summary>
    private bool _yukleniyor = true;
    /// <summary>
    /// True while a save request is in flight; the Kaydet button is disabled for that time.
    /// </summary>
    private bool _kaydediyor;
    /// <summary>
    /// Controls whether FormCiz runs. It is cleared after a successful save or by Vazgeç, and the
    /// _f* fields are left as they were.
    /// </summary>
    private bool _formAcik;
    private List<SablonDto> _sablonlar = new();
    private List<TesisDto> _tesisler = new();

    /// <summary>
    /// Null means the form holds a new template. This choice picks POST or PUT in Kaydet, picks the
    /// form title, and decides whether the image upload section is offered at all.
    /// </summary>
    private int? _duzenlenenId;
    /// <summary>
    /// Mirrors the template's ArkaPlanVar flag. A successful upload sets it true, which makes the
    /// "uploaded image" block appear.
    /// </summary>
    private bool _arkaPlanVar;
    /// <summary>
    /// Data URI of the template's background image. While it is null, the preview box uses
    /// _fArkaRenk as a solid background.
    /// </summary>
    private string? _onizleme;

    // Form.
    private string _fAd = "";
    /// <summary>
    /// Selected facility id. 0 stands for all facilities, and Kaydet sends it as a null FacilityId.
    /// </summary>
    private int _fTesis;
    private bool _fEtkin = true;
    private bool _fDuvar = true;
    private bool _fKilit;
    /// <summary>
    /// Keys of the fields to write. It is case-insensitive like OrnekDegerler, so "IP" and "ip"
    /// count as the same field.
    /// </summary>
    private readonly HashSet<string> _fAlanlar = new(StringComparer.OrdinalIgnoreCase);
    private string _fEkMetin = "";
    private string _fYaziRengi = "#ffffff";
    private string _fArkaRenk = "#0f172a";
    private int _fBoyut = 16;
    /// <summary>
    /// One of the five position keys offered in the form. OnizlemeKonum maps any other value to top
    /// right.
    /// </summary>
    private string _fKonum = "sag-ust";
    /// <summary>
    /// Percentage of opacity for the info box. The input limits it to 0..100, and the preview
    /// divides it by 100 to get a CSS alpha value.
    /// </summary>
    private int _fSaydam = 45;
    private bool _fTumMonitorler;
    private string _fSigdirma = "doldur";
    /// <summary>
    /// Refresh interval in minutes. Its only bounds here are the 5 and 1440 min/max attributes of
    /// the number input.
    /// </summary>
    private int _fYenileme = 30;

    /// <summary>Önizlemede örnek değer olarak kullanılan sahte bir makine.</summary>
    private static readonly Dictionary<string, string> OrnekDegerler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bilgisayar"] = "EAH-PC-128",
        ["kullanici"] = "ornek.kullanici",
        ["ip"] = "10.119.4.76",
        ["mac"] = "00:1A:2B:3C:4D:5E",
        ["kunye"] = "2024-00871",
        ["tesis"] = "Örnek Tesis",
        ["os"] = "Windows 10 Pro",
        ["seri"] = "SN-7F2K9",
        ["model"] = "HP EliteDesk 800 G6",
        ["ajan"] = "2.27.0",
        ["tarih"] = "19.10.2026 08:30",
    };

    /// <summary>
    /// Re-evaluated on every render, so a permission change in AuthStateService shows up on the
    /// next render.
    /// </summary>
    private bool Yonetebilir => Auth.HasPermission("masaustu.manage");

    /// <summary>Durum listesinin seçime göre süzülmüş hâli.</summary>
    private List<DurumDto> SuzulmusDurumlar
    {
        // Builds a new list on each read. The status window reads it several times per render
        // (count, empty check and loop), and every read runs the filters again.
        get
        {
            IEnumerable<DurumDto> kaynak = _durumListesi;
            // Example: a row with Uygulanan "duvar" and no Hata is dropped. So is a row with
            // "sunucu" and no Hata. A row with Uygulanan "" is kept, because the computer never
            // reported.
            if (_sadeceSorunlu)
                kaynak = kaynak.Where(x =>
                    !string.IsNullOrWhiteSpace(x.Hata)                  // üzerinde hata olan
                    || string.IsNullOrEmpty(x.Uygulanan)                // hiç bildirmemiş — izinde mi, kapalı mı belli değil
                    || x.Uygulanan == "yok");                           // hedefinde ama boyanmıyor
            // The search text is trimmed before matching, and the comparison itself is left to
            // AramaMetni.Icerir. Empty or whitespace-only text skips this step entirely.
            if (!string.IsNullOrWhiteSpace(_durumArama))
                kaynak = kaynak.Where(x => AramaMetni.Icerir(x.MakineAdi, _durumArama.Trim()));
            return kaynak.ToList();
        }
    }

    /// <summary>
    /// Clearing _durumSablon is what hides the window. The search text and the problem filter are
    /// reset as well, so the next opening starts unfiltered.
    /// </summary>
    private void DurumKapat()
    {
        _durumSablon = null;
        _durumArama = "";
        _sadeceSorunlu = false;
    }

    /// <summary>Seçili öğelerden yapılan örnek satırlar — "başka bilgiler" gibi her satır ayrı bilgi olan
    /// öğelerde önizleme gerçekte nasıl görüneceğini göstermeli; virgülle düz birleştirmek bunu kaçırıyordu.</summary>
    private string OnizlemeMetni()
    {
        // Only keys that have a sample value become lines; a selected key missing from
        // OrnekDegerler is left out of the preview without notice. Each line is the field's label
        // from MasaustuAlanlari.Etiket, a colon, and the sample value.
        var satirlar = _fAlanlar.Where(OrnekDegerler.ContainsKey)
            .Select(a => MasaustuAlanlari.Etiket(a) + ": " + OrnekDegerler[a]).ToList();
        // Line breaks are normalised from CRLF to LF before splitting, so no stray carriage return
        // stays in a line. Example: "A\r\n\r\n B " becomes the two lines "A" and "B", because
        // empty entries are removed and each entry is trimmed.
        if (!string.IsNullOrWhiteSpace(_fEkMetin))
            satirlar.AddRange(_fEkMetin.Replace("\r\n", "\n").Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The lines are joined with "\n". The preview box uses white-space:pre-line, so each one
        // shows on its own row.
        return satirlar.Count == 0 ? "(alan seçilmedi)" : string.Join("\n", satirlar);
    }

    /// <summary>
    /// Turns the position key into CSS offsets inside the preview box. "orta" also shifts the box
    /// back by half its own size so it is truly centred. Any unknown key, and "sag-ust", gives top
    /// right.
    /// </summary>
    private string OnizlemeKonum() => _fKonum switch
    {
        "sol-ust" => "top:6%; left:4%;",
        "sol-alt" => "bottom:6%; left:4%;",
        "sag-alt" => "bottom:6%; right:4%;",
        "orta" => "top:50%; left:50%; transform:translate(-50%,-50%);",
        _ => "top:6%; right:4%;",
    };

    /// <summary>
    /// Rows that were not reported, not applied ("yok") or are on a server ("sunucu") get the grey
    /// badge. Applied rows are green with no error and amber with one. Example: "kilit" with Hata
    /// "x" gives badge-warning.
    /// </summary>
    private static string RozetSinifi(DurumDto d)
    {
        if (string.IsNullOrEmpty(d.Uygulanan)) return "badge-secondary";
        if (d.Uygulanan is "yok" or "sunucu") return "badge-secondary";
        return string.IsNullOrWhiteSpace(d.Hata) ? "badge-success" : "badge-warning";
    }

    /// <summary>
    /// Maps the reported value to a display label. Any value not listed here is shown exactly as
    /// the server sent it.
    /// </summary>
    private static string UygulananEtiket(string deger) => deger switch
    {
        "" => "bildirmedi",
        "duvar" => "masaüstü",
        "kilit" => "yalnızca kilit ekranı",
        "duvar+kilit" => "masaüstü + kilit ekranı",
        "sunucu" => "Windows Server — uygulanmaz",
        "yok" => "uygulanmadı",
        _ => deger,
    };

    /// <summary>
    /// Setting _durumSablon first makes the window appear at once. Until the response arrives it
    /// renders the empty list and its "no computer has reported" message.
    /// </summary>
    private async Task DurumAc(SablonDto s)
    {
        _durumSablon = s;
        _durumListesi = new List<DurumDto>();
        _durumArama = "";
        _sadeceSorunlu = false;
        try
        {
            // A null response body is treated as an empty list rather than as an error.
            var yanit = await ApiClient.Create().GetFromJsonAsync<List<DurumDto>>($"api/Masaustu/{s.Id}/durum");
            _durumListesi = yanit ?? new();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the empty list; only the notification reports
            // the problem.
            Bildirim.Hata($"Durum alınamadı: {HataCevirici.Turkce(ex)}");
        }
    }

    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// Makes two requests one after the other. If the template request throws, the facility request
    /// is skipped and _tesisler keeps its earlier value. The finally block clears the spinner in
    /// every case.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var yanit = await ApiClient.Create().GetFromJsonAsync<ListeDto>("api/Masaustu");
            _sablonlar = yanit?.Sablonlar ?? new();
            // The server decides this flag. It controls whether the "all facilities" option is
            // offered and which scope a new template starts with.
            Sinirsiz = yanit?.Sinirsiz ?? false;
            var tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility");
            _tesisler = tesisler ?? new();
        }
        catch (Exception ex)
        {
            Bildirim.Hata($"Şablonlar yüklenemedi: {HataCevirici.Turkce(ex)}");
        }
        finally
        {
            _yukleniyor = false;
        }
    }

    /// <summary>
    /// Set only by Yukle. It stays false until the first load succeeds.
    /// </summary>
    private bool Sinirsiz;

    /// <summary>
    /// Resets every form field to the same defaults SablonDto uses, except TumMonitorler, which
    /// starts as true here. It also clears the image state, because a new template cannot have a
    /// background yet.
    /// </summary>
    private void YeniAc()
    {
        _duzenlenenId = null;
        _arkaPlanVar = false;
        _onizleme = null;
        _fAd = "";
        // Example: a user without unrestricted scope whose facilities come back as ids 7 and 9
        // starts with 7. If the facility list is empty, the value falls back to 0.
        _fTesis = Sinirsiz ? 0 : (_tesisler.FirstOrDefault()?.Id ?? 0);   // sınırsız yetki: boş başlar, merkez
        _fEtkin = true;
        _fDuvar = true;
        _fKilit = false;
        _fAlanlar.Clear();
        // The fields that a new template writes by default.
        foreach (var a in new[] { "bilgisayar", "kullanici", "ip", "kunye", "tesis" })
            _fAlanlar.Add(a);
        _fEkMetin = "";
        _fYaziRengi = "#ffffff";
        _fArkaRenk = "#0f172a";
        _fBoyut = 16;
        _fKonum = "sag-ust";
        _fSaydam = 45;
        _fTumMonitorler = true;
        _fSigdirma = "doldur";
        _fYenileme = 30;
        _formAcik = true;
    }

    /// <summary>
    /// Awaits the image download before filling the fields. For a template with a background, the
    /// form opens only after that request finishes or fails.
    /// </summary>
    private async Task Duzenle(SablonDto s)
    {
        _duzenlenenId = s.Id;
        _arkaPlanVar = s.ArkaPlanVar;
        _onizleme = s.ArkaPlanVar ? await OnizlemeAl(s.Id) : null;
        _fAd = s.Ad;
        // A template with no facility (null) is shown as 0, the "all facilities" option.
        _fTesis = s.FacilityId ?? 0;
        _fEtkin = s.Etkin;
        _fDuvar = s.DuvarKagidiAcik;
        _fKilit = s.KilitEkraniAcik;
        _fAlanlar.Clear();
        // Copies the template's field keys into the case-insensitive set, so keys that differ only
        // in case collapse into one.
        foreach (var a in s.Alanlar) _fAlanlar.Add(a);
        _fEkMetin = s.EkMetin;
        _fYaziRengi = s.YaziRengi;
        _fArkaRenk = s.ArkaPlanRengi;
        _fBoyut = s.YaziBoyutu;
        _fKonum = s.Konum;
        _fSaydam = s.KutuSaydamligi;
        _fTumMonitorler = s.TumMonitorler;
        // An empty fit mode from the server is replaced with "doldur", so the select always has a
        // value from its list.
        _fSigdirma = string.IsNullOrWhiteSpace(s.Sigdirma) ? "doldur" : s.Sigdirma;
        _fYenileme = s.YenilemeDakika;
        _formAcik = true;
    }

    /// <summary>
    /// A checkbox's change event carries a bool. Only a boxed true adds the key; any other value,
    /// including null, removes it.
    /// </summary>
    private void AlanDegisti(string anahtar, ChangeEventArgs e)
    {
        if (e.Value is true) _fAlanlar.Add(anahtar); else _fAlanlar.Remove(anahtar);
    }

    /// <summary>
    /// Both checks run before any request. When a check fails, only a notification is shown and the
    /// form stays open.
    /// </summary>
    private async Task Kaydet()
    {
        if (string.IsNullOrWhiteSpace(_fAd))
        {
            Bildirim.Hata("Şablon adı boş olamaz.");
            return;
        }
        // A template must target at least one of the two screens.
        if (!_fDuvar && !_fKilit)
        {
            Bildirim.Hata("En az biri seçilmeli: masaüstü ya da kilit ekranı.");
            return;
        }

        _kaydediyor = true;
        try
        {
            // The anonymous object is serialised as JSON, so these property names are the body
            // sent to the API. Renaming one changes what the server receives.
            var govde = new
            {
                Ad = _fAd,
                FacilityId = _fTesis == 0 ? null : (int?)_fTesis,   // 0 = bütün tesisler
                Etkin = _fEtkin,
                DuvarKagidiAcik = _fDuvar,
                KilitEkraniAcik = _fKilit,
                ArkaPlanRengi = _fArkaRenk,
                Alanlar = _fAlanlar.ToList(),
                EkMetin = _fEkMetin,
                YaziRengi = _fYaziRengi,
                YaziBoyutu = _fBoyut,
                Konum = _fKonum,
                KutuSaydamligi = _fSaydam,
                TumMonitorler = _fTumMonitorler,
                Sigdirma = _fSigdirma,
                YenilemeDakika = _fYenileme,
            };

            var istemci = ApiClient.Create();
            // New templates are created with POST on the collection. Existing ones are replaced
            // with PUT on their id.
            HttpResponseMessage yanit = _duzenlenenId is null
                ? await istemci.PostAsJsonAsync("api/Masaustu", govde)
                : await istemci.PutAsJsonAsync($"api/Masaustu/{_duzenlenenId}", govde);
            // For a non-success status, the body's "mesaj" text is shown if there is one. The form
            // stays open with the user's input.
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await HataMetni(yanit));
                return;
            }
            Bildirim.Basari("Şablon kaydedildi. Bilgisayarlara birkaç dakika içinde uygulanır.");
            // The form is closed before reloading, so the spinner replaces only the table while
            // Yukle runs.
            _formAcik = false;
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata($"Kaydedilemedi: {HataCevirici.Turkce(ex)}");
        }
        finally
        {
            _kaydediyor = false;
        }
    }

    /// <summary>
    /// Sil only prepares the confirmation window: the title, the text, and a lambda that captures
    /// s. Nothing is deleted until Onayla runs the lambda.
    /// </summary>
    private void Sil(SablonDto s)
    {
        _onayBaslik = $"{s.Ad} silinsin mi?";
        _onayMetin = "Şablon silinince bilgisayarlarda eski duvar kâğıdı ve kilit ekranı geri yüklenir.";
        _onayIslem = async () =>
        {
            // The window is closed before the request, so it disappears whether or not the delete
            // succeeds.
            _onayBaslik = null;
            try
            {
                var yanit = await ApiClient.Create().DeleteAsync($"api/Masaustu/{s.Id}");
                if (!yanit.IsSuccessStatusCode)
                {
                    Bildirim.Hata(await HataMetni(yanit));
                    return;
                }
                Bildirim.Basari("Şablon silindi.");
                // The list is reloaded only after a successful delete.
                await Yukle();
            }
            catch (Exception ex)
            {
                Bildirim.Hata($"Silinemedi: {HataCevirici.Turkce(ex)}");
            }
        };
    }

    /// <summary>
    /// Does nothing for a template that has not been saved, because the upload address needs its
    /// id. The limit is 12 × 1024 × 1024 = 12,582,912 bytes, and larger files are rejected before
    /// any stream is opened.
    /// </summary>
    private async Task GorselSecildi(InputFileChangeEventArgs e)
    {
        if (_duzenlenenId is null) return;
        var dosya = e.File;
        if (dosya is null) return;
        if (dosya.Size > 12L * 1024 * 1024)
        {
            Bildirim.Hata("Görsel en fazla 12 MB olabilir.");
            return;
        }
        try
        {
            using var icerik = new MultipartFormDataContent();
            // OpenReadStream gets the same limit, so the browser stream cannot deliver more bytes
            // than the size check allowed.
            var parca = new StreamContent(dosya.OpenReadStream(12L * 1024 * 1024));
            // When the browser reports no content type, the part is sent as
            // application/octet-stream.
            parca.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(dosya.ContentType)
                ? "application/octet-stream" : dosya.ContentType);
            // The file goes in the multipart body under the form field name "dosya", with its
            // original file name.
            icerik.Add(parca, "dosya", dosya.Name);

            var yanit = await ApiClient.Create().PostAsync($"api/Masaustu/{_duzenlenenId}/arka-plan", icerik);
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await HataMetni(yanit));
                return;
            }
            // After a successful upload the preview is fetched back from the server instead of
            // being built from the local file. The list is reloaded so the table reflects the new
            // state.
            _arkaPlanVar = true;
            _onizleme = await OnizlemeAl(_duzenlenenId.Value);
            Bildirim.Basari("Arka plan görseli yüklendi.");
            await Yukle();
        }
        catch (Exception ex)
        {
            Bildirim.Hata($"Görsel yüklenemedi: {HataCevirici.Turkce(ex)}");
        }
    }

    /// <summary>
    /// Downloads the image bytes and wraps them in a data URI that an img src can use. If the
    /// response has no media type, image/jpeg is assumed. Any failure, including a non-success
    /// status, returns null, and the preview then falls back to the solid colour.
    /// </summary>
    private async Task<string?> OnizlemeAl(int id)
    {
        try
        {
            var yanit = await ApiClient.Create().GetAsync($"api/Masaustu/{id}/arka-plan");
            if (!yanit.IsSuccessStatusCode) return null;
            var bayt = await yanit.Content.ReadAsByteArrayAsync();
            var tur = yanit.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
            return $"data:{tur};base64,{Convert.ToBase64String(bayt)}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the body as a JSON object of strings and returns its "mesaj" value if that is not
    /// blank. A body that is not JSON, or has non-string values, throws during reading and ends in
    /// the generic text. Example: a 403 with an empty body gives "İşlem başarısız (403)."
    /// </summary>
    private static async Task<string> HataMetni(HttpResponseMessage y)
    {
        try
        {
            var govde = await y.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            if (govde is not null && govde.TryGetValue("mesaj", out var mesaj) && !string.IsNullOrWhiteSpace(mesaj))
                return mesaj;
        }
        catch
        {
        }
        return $"İşlem başarısız ({(int)y.StatusCode}).";
    }

    /// <summary>
    /// Sequence numbers are hard-coded constants at each source position and must stay unique and
    /// stable, because Blazor compares frames by them when diffing renders. The page title is
    /// always drawn; without the view permission, only a message follows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(baslik =>
        {
            baslik.AddMarkupContent(2, "Masaüstü Bilgi Ekranı - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        if (!Auth.HasPermission("masaustu.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        BaslikCiz(builder);

        // The spinner replaces only the table and the form. The status and confirmation windows
        // below are drawn even while loading.
        if (_yukleniyor)
        {
            builder.AddMarkupContent(29, "<div class=\"spinner\"></div>");
        }
        else
        {
            SablonTablosuCiz(builder);
            if (_formAcik)
                FormCiz(builder);
        }

        // The two windows are drawn last, as fixed overlays with z-index 1000. When both are open,
        // the confirmation window comes later in the tree and sits on top.
        if (_durumSablon is not null)
            DurumPenceresiCiz(builder);

        if (_onayBaslik is not null)
            OnayPenceresiCiz(builder);
    }

    /// <summary>
    /// Draws the page heading with its explanatory note, the refresh button and, for users with
    /// manage permission, the new-template button.
    /// </summary>
    private void BaslikCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n            Masaüstü Bilgi Ekranı\n\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", new RenderFragment(not =>
        {
            not.AddMarkupContent(13, "\n                Bilgisayarın masaüstüne ve isteğe bağlı olarak kilit ekranına, makinenin kendi\n                bilgilerini (bilgisayar adı, IP, künye no, tesis) yazar. Kullanıcı telefonda\n                \"bilgisayarın adı ne\" sorusuna bakarak cevap verebilir.<br>\n                Bilgiler ");
            not.AddMarkupContent(14, "<b>makinenin kendisinden</b> okunur, sunucudan hazır metin gönderilmez;\n                makine ağdan koptuğunda da masaüstündeki bilgi doğru kalır.<br>\n                Bir makineye tek şablon uygulanır: ");
            not.AddMarkupContent(15, "<b>tesis şablonu</b>, yoksa ");
            not.AddMarkupContent(16, "<b>bütün tesisler</b>\n                şablonu. Şablon kaldırıldığında kullanıcının eski duvar kâğıdı geri yüklenir.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style", "display:flex; gap:8px;");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-sm btn-secondary");
        // Refresh calls Yukle directly and is disabled while a load is running.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddAttribute(23, "disabled", _yukleniyor);
        builder.AddContent(24, "Yenile");
        builder.CloseElement();
        if (Yonetebilir)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniAc));
            builder.AddMarkupContent(28, "+ Yeni şablon");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The same sequence numbers are reused on every loop pass. The rows carry no key, so Blazor
    /// matches them by position when the list changes.
    /// </summary>
    private void SablonTablosuCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card");
        builder.AddAttribute(32, "style", "margin-bottom:16px;");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "card-header");
        builder.OpenElement(35, "h3");
        builder.AddAttribute(36, "class", "card-title");
        builder.AddMarkupContent(37, "Şablonlar (");
        builder.AddContent(38, _sablonlar.Count);
        builder.AddContent(39, ")");
        builder.CloseElement();
        builder.CloseElement();

        // With no templates, the table is replaced by a hint text; the card header with a count of
        // 0 is still drawn.
        if (_sablonlar.Count == 0)
        {
            builder.AddMarkupContent(40, "<div style=\"padding:24px; color:var(--text-muted); font-size:.85rem;\">\n                Henüz şablon yok. \"Yeni şablon\" ile başlayın: arka plan görseli zorunlu değildir,\n                düz renk de kullanılabilir.\n            </div>");
        }
        else
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "style", "overflow-x:auto;");
            builder.OpenElement(43, "table");
            builder.AddAttribute(44, "class", "data-table");
            builder.AddMarkupContent(45, "<thead><tr><th>Şablon</th><th>Kapsam</th><th>Uygulanan</th><th>Alanlar</th><th>Uygulayan</th><th>Durum</th><th>Son düzenleme</th><th></th></tr></thead>");
            builder.OpenElement(46, "tbody");
            foreach (var s in _sablonlar)
            {
                builder.OpenElement(47, "tr");

                builder.OpenElement(48, "td");
                builder.OpenElement(49, "b");
                builder.AddContent(50, s.Ad);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(52, "td");
                builder.AddContent(53, s.TesisAdi);
                builder.CloseElement();

                builder.OpenElement(55, "td");
                if (s.DuvarKagidiAcik)
                    builder.AddMarkupContent(56, "<span class=\"badge badge-info\">masaüstü</span>");
                if (s.KilitEkraniAcik)
                    builder.AddMarkupContent(57, "<span class=\"badge badge-secondary\" style=\"margin-left:4px;\">kilit ekranı</span>");
                builder.CloseElement();

                builder.OpenElement(59, "td");
                builder.AddAttribute(60, "style", "font-size:.78rem; color:var(--text-secondary);");
                // Shows each field key through its display label, separated by commas.
                builder.AddContent(61, string.Join(", ", s.Alanlar.Select(MasaustuAlanlari.Etiket)));
                builder.CloseElement();

                builder.OpenElement(63, "td");
                // When Bildiren is 0, a dash is shown instead of a button, so the status window
                // cannot be opened for a template that no computer targets.
                if (s.Bildiren == 0)
                {
                    builder.AddMarkupContent(64, "<span style=\"font-size:.76rem; color:var(--text-muted);\" title=\"Bu şablonu uygulayacak makine yok\">—</span>");
                }
                else
                {
                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(67, "style", "font-size:.72rem; padding:2px 8px;");
                    builder.AddAttribute(68, "title", "Uygulayan / bu şablonun hedeflediği bilgisayar sayısı. Listede her makinenin durumu ve uygulanmadıysa sebebi yazıyor.");
                    // A foreach variable is a new variable on each pass, so each row's button
                    // opens the status of its own template.
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DurumAc(s)));
                    // Shown as "applied / targeted", for example 12 / 15.
                    builder.AddContent(70, s.Uygulayan);
                    builder.AddContent(71, " / ");
                    builder.AddContent(72, s.Bildiren);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(74, "td");
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "badge " + (s.Etkin ? "badge-success" : "badge-secondary"));
                builder.AddContent(77, s.Etkin ? "aktif" : "kapalı");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "style", "font-size:.76rem; color:var(--text-muted);");
                // A null UpdatedAt shows a dash; otherwise the time is converted by Saat.Yerel and
                // formatted as day.month.year hour:minute.
                builder.AddContent(81, s.UpdatedAt is null ? "—" : Saat.Yerel(s.UpdatedAt.Value).ToString("dd.MM.yyyy HH:mm"));
                builder.AddMarkupContent(82, "\n                                    ");
                builder.AddContent(83, string.IsNullOrEmpty(s.UpdatedBy) ? "" : " · " + s.UpdatedBy);
                builder.CloseElement();

                builder.OpenElement(85, "td");
                builder.AddAttribute(86, "style", "text-align:right; white-space:nowrap;");
                // Editing and deleting need both the server's per-template Duzenlenebilir flag and
                // the local manage permission; otherwise "yetki yok" is shown.
                if (s.Duzenlenebilir && Yonetebilir)
                {
                    builder.OpenElement(87, "button");
                    builder.AddAttribute(88, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(89, "style", "font-size:.72rem; padding:2px 8px;");
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duzenle(s)));
                    builder.AddMarkupContent(91, "Düzenle");
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n                                        ");
                    builder.OpenElement(93, "button");
                    builder.AddAttribute(94, "class", "btn btn-sm");
                    builder.AddAttribute(95, "style", "font-size:.72rem; padding:2px 8px; background:var(--danger-fill); color:white;");
                    builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Sil(s); }));
                    builder.AddContent(97, "Sil");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(98, "<span style=\"font-size:.74rem; color:var(--text-muted);\">yetki yok</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the edit form and its live preview. The helper methods take blocks of consecutive
    /// sequence numbers: SayiGirdisi and OnayKutusu use sira..sira+6, RenkGirdisi sira..sira+4 and
    /// Secenek sira..sira+2. The literal numbers jump to leave room for them, for example 135 then
    /// 143.
    /// </summary>
    private void FormCiz(RenderTreeBuilder builder)
    {
        // Shared inline styles for labels, columns and rows, reused by every block of the form.
        const string etiketStili = "font-size:.72rem; color:var(--text-muted);";
        const string sutunStili = "display:flex; flex-direction:column; gap:3px;";
        const string satirStili = "padding:0 16px 12px; display:flex; gap:12px; flex-wrap:wrap; align-items:end;";

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "card");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "card-header");
        builder.OpenElement(103, "h3");
        builder.AddAttribute(104, "class", "card-title");
        builder.AddContent(105, _duzenlenenId is null ? "Yeni şablon" : "Şablonu düzenle");
        builder.CloseElement();
        builder.CloseElement();

        // Ad, kapsam, yenileme.
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "style", "padding:14px 16px; display:flex; gap:12px; flex-wrap:wrap; align-items:end;");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "style", sutunStili);
        builder.AddMarkupContent(111, $"<label style=\"{etiketStili}\">Şablon adı</label>");
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "class", "form-input");
        builder.AddAttribute(114, "placeholder", "Hastane masaüstü");
        builder.AddAttribute(115, "value", BindConverter.FormatValue(_fAd));
        // The value/onchange pair plus SetUpdatesAttributeName("value") is the hand-written form
        // of @bind, so the browser's value stays in step with the field.
        builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _fAd = v, _fAd));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "style", sutunStili);
        builder.AddMarkupContent(120, $"<label style=\"{etiketStili}\">Kapsam</label>");
        builder.OpenElement(121, "select");
        builder.AddAttribute(122, "class", "form-input");
        // The select is bound to an int, so option values must parse as numbers. "0" is the
        // all-facilities option, and it is offered only when Sinirsiz is true.
        builder.AddAttribute(123, "value", BindConverter.FormatValue(_fTesis));
        builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _fTesis = v, _fTesis));
        builder.SetUpdatesAttributeName("value");
        if (Sinirsiz)
        {
            builder.OpenElement(125, "option");
            builder.AddAttribute(126, "value", "0");
            builder.AddMarkupContent(127, "Bütün tesisler (merkez)");
            builder.CloseElement();
        }
        foreach (var g in _tesisler)
        {
            builder.OpenElement(128, "option");
            builder.AddAttribute(129, "value", g.Id);
            builder.AddContent(130, g.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "style", sutunStili);
        builder.AddMarkupContent(134, $"<label style=\"{etiketStili}\">Yenileme (dakika)</label>");
        // The bounds allow from 5 minutes up to 1440 minutes, which is 24 hours.
        SayiGirdisi(builder, 135, "5", "1440", _fYenileme, v => _fYenileme = v);
        builder.CloseElement();

        builder.CloseElement();

        // Nereye uygulanacağı ve etkinlik.
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "style", "padding:0 16px 12px; display:flex; gap:18px; flex-wrap:wrap; align-items:center;");
        // Each checkbox takes eight sequence numbers (145..152, 153..160, 161..168), which is why
        // the next element uses 169.
        OnayKutusu(builder, 145, _fDuvar, v => _fDuvar = v, " Masaüstüne uygula\n                ");
        OnayKutusu(builder, 153, _fKilit, v => _fKilit = v, " Kilit ekranına uygula\n                ");
        OnayKutusu(builder, 161, _fEtkin, v => _fEtkin = v, " Aktif\n                ");
        builder.CloseElement();

        // Yazılacak alanlar.
        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "style", "padding:0 16px 12px;");
        builder.AddMarkupContent(171, $"<label style=\"{etiketStili} display:block; margin-bottom:6px;\">\n                    Yazılacak alanlar\n                </label>");
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "style", "display:flex; gap:14px; flex-wrap:wrap;");
        // Offers every field from MasaustuAlanlari.Hepsi, and each box is checked when its key is
        // in _fAlanlar.
        foreach (var (anahtar, etiket) in MasaustuAlanlari.Hepsi)
        {
            builder.OpenElement(174, "label");
            builder.AddAttribute(175, "style", "display:flex; align-items:center; gap:6px; font-size:.8rem;");
            builder.OpenElement(176, "input");
            builder.AddAttribute(177, "type", "checkbox");
            builder.AddAttribute(178, "checked", _fAlanlar.Contains(anahtar));
            // The lambda captures anahtar from the current pass, so each box adds or removes its
            // own key.
            builder.AddAttribute(179, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => AlanDegisti(anahtar, e)));
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                            ");
            builder.AddContent(181, etiket);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Görünüm.
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "style", satirStili);

        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "style", sutunStili);
        builder.AddMarkupContent(187, $"<label style=\"{etiketStili}\">Konum</label>");
        builder.OpenElement(188, "select");
        builder.AddAttribute(189, "class", "form-input");
        builder.AddAttribute(190, "value", BindConverter.FormatValue(_fKonum));
        builder.AddAttribute(191, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _fKonum = v, _fKonum));
        builder.SetUpdatesAttributeName("value");
        // Each option takes four numbers (192..195, 196..199 and so on), which ends just before
        // 212.
        Secenek(builder, 192, "sag-ust", "Sağ üst");
        Secenek(builder, 196, "sag-alt", "Sağ alt");
        Secenek(builder, 200, "sol-ust", "Sol üst");
        Secenek(builder, 204, "sol-alt", "Sol alt");
        Secenek(builder, 208, "orta", "Orta");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "style", sutunStili);
        builder.AddMarkupContent(214, $"<label style=\"{etiketStili}\">Yazı boyutu</label>");
        // Allowed font sizes are 8 to 72. The preview scales them down rather than using them as
        // they are.
        SayiGirdisi(builder, 215, "8", "72", _fBoyut, v => _fBoyut = v);
        builder.CloseElement();

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "style", sutunStili);
        builder.AddMarkupContent(225, $"<label style=\"{etiketStili}\">Yazı rengi</label>");
        // A browser colour input works with "#rrggbb" values; the defaults here already use that
        // form.
        RenkGirdisi(builder, 226, _fYaziRengi, v => _fYaziRengi = v);
        builder.CloseElement();

        builder.OpenElement(232, "div");
        builder.AddAttribute(233, "style", sutunStili);
        builder.AddMarkupContent(234, $"<label style=\"{etiketStili}\">Arka plan rengi (görsel yoksa)</label>");
        RenkGirdisi(builder, 235, _fArkaRenk, v => _fArkaRenk = v);
        builder.CloseElement();

        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "style", sutunStili);
        builder.AddMarkupContent(243, $"<label style=\"{etiketStili}\">Kutu saydamlığı (%)</label>");
        SayiGirdisi(builder, 244, "0", "100", _fSaydam, v => _fSaydam = v);
        builder.CloseElement();

        builder.OpenElement(252, "div");
        builder.AddAttribute(253, "style", sutunStili);
        builder.AddMarkupContent(254, $"<label style=\"{etiketStili}\">Görsel ekrana nasıl yerleşsin?</label>");
        builder.OpenElement(255, "select");
        builder.AddAttribute(256, "class", "form-input");
        builder.AddAttribute(257, "value", BindConverter.FormatValue(_fSigdirma));
        builder.AddAttribute(258, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _fSigdirma = v, _fSigdirma));
        builder.SetUpdatesAttributeName("value");
        // Fit modes come from MasaustuSigdirma.Hepsi as value and display-name pairs.
        foreach (var (deger, ad) in MasaustuSigdirma.Hepsi)
        {
            builder.OpenElement(259, "option");
            builder.AddAttribute(260, "value", deger);
            builder.AddContent(261, ad);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(263, "div");
        builder.AddAttribute(264, "style", sutunStili);
        builder.AddMarkupContent(265, $"<label style=\"{etiketStili}\">Bilgiler hangi ekranda?</label>");
        builder.OpenElement(266, "select");
        builder.AddAttribute(267, "class", "form-input");
        // The bool is written as the strings "true" and "false" by hand, instead of through a
        // binder.
        builder.AddAttribute(268, "value", _fTumMonitorler ? "true" : "false");
        builder.AddAttribute(269, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Any value other than "true", including null, gives false.
            _fTumMonitorler = e.Value?.ToString() == "true";
        }));
        Secenek(builder, 270, "true", "Tüm monitörler");
        Secenek(builder, 274, "false", "Yalnızca ana monitör");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "style", "padding:0 16px 10px; font-size:.72rem; color:var(--text-muted);");
        // The help text follows the current choice and changes on the next render after the select
        // changes.
        if (_fTumMonitorler)
        {
            builder.AddMarkupContent(280, "\n                        Bilgi kutusu ");
            builder.AddMarkupContent(281, "<b>her ekranın</b> kendi köşesine ayrı çizilir. Tek ekranlı\n                        makinelerde görünüm değişmez.\n                    ");
        }
        else
        {
            builder.AddMarkupContent(282, "\n                        Bilgi kutusu yalnızca ");
            builder.AddMarkupContent(283, "<b>Windows'un ana ekran</b> saydığı monitöre çizilir;\n                        diğer ekranlarda yalnızca arka plan görünür. Hangi ekranın ana ekran olduğunu\n                        Windows'taki ");
            builder.AddMarkupContent(284, "<b>\"Bunu ana ekranım yap\"</b> seçeneği belirler &mdash; dizüstünü\n                        dış ekrana bağlayıp ana ekran yapan kullanıcıda bilgiler ");
            builder.AddMarkupContent(285, "<b>dış ekranda</b>\n                        görünür. Herkeste kendi baktığı ekranda görünsün istiyorsanız\n                        ");
            builder.AddMarkupContent(286, "<b>Tüm monitörler</b> seçin.\n                    ");
        }
        builder.CloseElement();

        // Ek metin.
        builder.OpenElement(288, "div");
        builder.AddAttribute(289, "style", satirStili);
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "style", sutunStili);
        builder.AddMarkupContent(292, $"<label style=\"{etiketStili}\">\n                        Ek metin (BT telefonu gibi; her satır ayrı yazılır)\n                    </label>");
        builder.OpenElement(293, "textarea");
        builder.AddAttribute(294, "class", "form-input");
        builder.AddAttribute(295, "rows", "2");
        builder.AddAttribute(296, "placeholder", "Arıza bildirimi: 1234 numaralı dahili");
        builder.AddAttribute(297, "value", BindConverter.FormatValue(_fEkMetin));
        // A textarea's change event fires when it loses focus, so the preview takes in edited text
        // only after the user leaves the field.
        builder.AddAttribute(298, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _fEkMetin = v, _fEkMetin));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Arka plan görseli yalnızca kayıtlı şablona yüklenebilir.
        if (_duzenlenenId is not null)
        {
            builder.OpenElement(299, "div");
            builder.AddAttribute(300, "style", satirStili);
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "style", sutunStili);
            builder.AddMarkupContent(303, $"<label style=\"{etiketStili}\">\n                            Arka plan görseli (JPG/PNG/BMP, en fazla 12 MB)\n                        </label>");
            builder.OpenComponent<InputFile>(304);
            // Choosing a file starts the upload straight away; there is no separate upload button.
            builder.AddComponentParameter(305, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, GorselSecildi));
            builder.AddComponentParameter(306, "class", "form-input");
            // The accept list only filters the browser's file picker. The size is checked again in
            // GorselSecildi.
            builder.AddComponentParameter(307, "accept", ".jpg,.jpeg,.png,.bmp");
            builder.CloseComponent();
            builder.CloseElement();
            // The image block appears only once the template has a background. The img itself
            // appears only if the preview download returned data.
            if (_arkaPlanVar)
            {
                builder.OpenElement(308, "div");
                builder.AddAttribute(309, "style", sutunStili);
                builder.AddMarkupContent(310, $"<label style=\"{etiketStili}\">Yüklü görsel</label>");
                if (_onizleme is not null)
                {
                    builder.OpenElement(311, "img");
                    builder.AddAttribute(312, "src", _onizleme);
                    builder.AddAttribute(313, "alt", "Arka plan");
                    builder.AddAttribute(314, "style", "max-width:260px; border-radius:8px; border:1px solid var(--border-color);");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(315, "<div style=\"padding:0 16px 12px; font-size:.78rem; color:var(--text-muted);\">\n                    Arka plan görselini şablonu kaydettikten sonra yükleyebilirsiniz.\n                </div>");
        }

        // Önizleme.
        builder.OpenElement(316, "div");
        builder.AddAttribute(317, "style", "padding:0 16px 14px;");
        builder.AddMarkupContent(318, $"<label style=\"{etiketStili} display:block; margin-bottom:6px;\">\n                    Önizleme (16:9)\n                </label>");
        builder.OpenElement(319, "div");
        // The form colour is used as the preview background only when no image preview is loaded.
        builder.AddAttribute(320, "style", "position:relative; width:100%; max-width:520px; aspect-ratio:16/9; "
            + "border-radius:8px; overflow:hidden; border:1px solid var(--border-color); "
            + "background:" + (_onizleme is null ? _fArkaRenk : "transparent") + ";");
        if (_onizleme is not null)
        {
            builder.OpenElement(321, "img");
            builder.AddAttribute(322, "src", _onizleme);
            builder.AddAttribute(323, "alt");
            builder.AddAttribute(324, "style", "position:absolute; inset:0; width:100%; height:100%; object-fit:cover;");
            builder.CloseElement();
        }
        // Example: 45 gives "0.45". The invariant culture keeps the decimal point, because a
        // Turkish culture would write "0,45", which CSS does not accept.
        var saydamlik = (_fSaydam / 100d).ToString(CultureInfo.InvariantCulture);
        // The font size is scaled to the small 16:9 box and clamped. Example: 16 × 0.42 = 6.72
        // gives "6.7", 72 × 0.42 = 30.24 is clamped to 18, and 8 × 0.42 = 3.36 rises to 6.
        var yaziBoyutu = Math.Clamp(_fBoyut * 0.42, 6d, 18d).ToString("0.#", CultureInfo.InvariantCulture);
        builder.OpenElement(325, "div");
        // The opacity value is the alpha of the box's black background only; the text keeps its
        // full colour.
        builder.AddAttribute(326, "style", "position:absolute; " + OnizlemeKonum() + " max-width:70%; "
            + "background:rgba(0,0," + "0," + saydamlik + "); "
            + "color:" + _fYaziRengi + "; border-radius:6px; padding:8px 10px; "
            + "font-size:" + yaziBoyutu + "px; "
            + "line-height:1.5; white-space:pre-line;");
        builder.AddContent(327, OnizlemeMetni());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Düğmeler.
        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "style", "padding:12px 16px; border-top:1px solid var(--border-color); display:flex; gap:8px;");
        builder.OpenElement(331, "button");
        builder.AddAttribute(332, "class", "btn btn-sm btn-primary");
        // Disabled while _kaydediyor is true, so a second click cannot start another save during
        // the first.
        builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
        builder.AddAttribute(334, "disabled", _kaydediyor);
        builder.AddContent(335, "Kaydet");
        builder.CloseElement();
        builder.OpenElement(337, "button");
        builder.AddAttribute(338, "class", "btn btn-sm btn-secondary");
        // Vazgeç only hides the form. The fields keep their values until YeniAc or Duzenle
        // overwrite them.
        builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _formAcik = false; }));
        builder.AddMarkupContent(340, "Vazgeç");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws a number input bound through an int binder. Both the displayed value and its parsing
    /// use the invariant culture, so the numbers read the same under any UI culture.
    /// </summary>
    private void SayiGirdisi(RenderTreeBuilder builder, int sira, string enAz, string enCok, int deger, Action<int> ata)
    {
        builder.OpenElement(sira, "input");
        builder.AddAttribute(sira + 1, "class", "form-input");
        builder.AddAttribute(sira + 2, "type", "number");
        builder.AddAttribute(sira + 3, "min", enAz);
        builder.AddAttribute(sira + 4, "max", enCok);
        builder.AddAttribute(sira + 5, "value", BindConverter.FormatValue(deger, CultureInfo.InvariantCulture));
        builder.AddAttribute(sira + 6, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a colour input whose chosen value goes back through the given setter when its change
    /// event fires.
    /// </summary>
    private void RenkGirdisi(RenderTreeBuilder builder, int sira, string deger, Action<string> ata)
    {
        builder.OpenElement(sira, "input");
        builder.AddAttribute(sira + 1, "class", "form-input");
        builder.AddAttribute(sira + 2, "type", "color");
        builder.AddAttribute(sira + 3, "value", BindConverter.FormatValue(deger));
        builder.AddAttribute(sira + 4, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a labelled checkbox. The state is bound to "checked", not "value", so
    /// SetUpdatesAttributeName names that attribute.
    /// </summary>
    private void OnayKutusu(RenderTreeBuilder builder, int sira, bool deger, Action<bool> ata, string metin)
    {
        builder.OpenElement(sira, "label");
        builder.AddAttribute(sira + 1, "style", "display:flex; align-items:center; gap:6px; font-size:.82rem;");
        builder.OpenElement(sira + 2, "input");
        builder.AddAttribute(sira + 3, "type", "checkbox");
        builder.AddAttribute(sira + 4, "checked", BindConverter.FormatValue(deger));
        builder.AddAttribute(sira + 5, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(sira + 6, metin);
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it uses no page state. It only adds one option with the given value and text.
    /// </summary>
    private static void Secenek(RenderTreeBuilder builder, int sira, string deger, string metin)
    {
        builder.OpenElement(sira, "option");
        builder.AddAttribute(sira + 1, "value", deger);
        builder.AddContent(sira + 2, metin);
        builder.CloseElement();
    }

    /// <summary>
    /// Called only when _durumSablon is not null, which is why the null-forgiving operator below is
    /// used.
    /// </summary>
    private void DurumPenceresiCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(341, "div");
        builder.AddAttribute(342, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
        builder.OpenElement(343, "div");
        builder.AddAttribute(344, "class", "card");
        builder.AddAttribute(345, "style", "max-width:980px; width:94%; max-height:88vh; display:flex; flex-direction:column; padding:20px;");

        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:12px;");
        builder.OpenElement(348, "h3");
        builder.AddAttribute(349, "style", "margin:0; font-size:.95rem;");
        builder.AddContent(350, _durumSablon!.Ad);
        builder.AddMarkupContent(351, " — bilgisayar durumu");
        builder.CloseElement();
        builder.OpenElement(353, "button");
        builder.AddAttribute(354, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DurumKapat));
        builder.AddContent(356, "Kapat");
        builder.CloseElement();
        builder.CloseElement();

        // The search box, the filter and the counter appear only when there is at least one row.
        if (_durumListesi.Count > 0)
        {
            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "me-form-row");
            builder.AddAttribute(359, "style", "margin-bottom:10px;");

            builder.OpenElement(360, "div");
            builder.AddAttribute(361, "class", "me-form-field");
            builder.AddAttribute(362, "style", "flex:1 1 240px;");
            builder.OpenElement(363, "input");
            builder.AddAttribute(364, "class", "form-control liste-arama");
            builder.AddAttribute(365, "placeholder", "Bilgisayar ara...");
            builder.AddAttribute(366, "value", BindConverter.FormatValue(_durumArama));
            builder.AddAttribute(367, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _durumArama = v, _durumArama));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(369, "div");
            builder.AddAttribute(370, "class", "me-form-field");
            builder.AddAttribute(371, "style", "flex:0 0 auto;");
            builder.OpenElement(372, "label");
            builder.AddAttribute(373, "style", "display:flex; align-items:center; gap:6px;");
            builder.OpenElement(374, "input");
            builder.AddAttribute(375, "type", "checkbox");
            builder.AddAttribute(376, "checked", BindConverter.FormatValue(_sadeceSorunlu));
            builder.AddAttribute(377, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _sadeceSorunlu = v, _sadeceSorunlu));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(378, "\n                            Yalnızca uygulanmayanlar\n                        ");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "me-form-field");
            builder.AddAttribute(382, "style", "flex:0 0 auto; justify-content:flex-end;");
            builder.OpenElement(383, "span");
            builder.AddAttribute(384, "style", "font-size:.78rem; color:var(--text-muted);");
            // Shows the filtered count against the total, for example 3 / 40 with the filter on.
            builder.AddContent(385, SuzulmusDurumlar.Count);
            builder.AddContent(386, " / ");
            builder.AddContent(387, _durumListesi.Count);
            builder.AddMarkupContent(388, " bilgisayar\n                        ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // An empty list gets the "no reports yet" text. This also covers the time while a fetch is
        // still running or after it failed.
        if (_durumListesi.Count == 0)
        {
            builder.AddMarkupContent(389, "<p style=\"color:var(--text-muted); font-size:.85rem;\">\n                    Henüz hiçbir bilgisayar bildirmedi. Ajanlar politikayı şablonda yazan\n                    sürede bir denetler; kapalı makineler açıldığında bildirir.\n                </p>");
        }
        else
        {
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "style", "overflow-y:auto; flex:1 1 auto; min-height:0;");
            builder.OpenElement(392, "table");
            builder.AddAttribute(393, "class", "data-table");
            builder.AddAttribute(394, "data-sayfalama", "kapali");
            builder.AddMarkupContent(395, "<thead><tr><th>Bilgisayar</th><th>Uygulanan</th><th>Son bildirim</th><th>Uygulanmadıysa sebebi</th></tr></thead>");
            builder.OpenElement(396, "tbody");
            // When the filters leave nothing, a single explanatory row is added, and the loop
            // after it draws nothing.
            if (SuzulmusDurumlar.Count == 0)
                builder.AddMarkupContent(397, "<tr><td colspan=\"4\" class=\"text-muted\">Süzgece uyan bilgisayar yok.</td></tr>");
            foreach (var t in SuzulmusDurumlar)
            {
                builder.OpenElement(398, "tr");

                builder.OpenElement(399, "td");
                builder.OpenElement(400, "b");
                // The name is drawn through the MakineAdi component, which receives the agent id
                // as well.
                builder.OpenComponent<MakineAdi>(401);
                builder.AddComponentParameter(402, "Ad", t.MakineAdi);
                builder.AddComponentParameter(403, "AgentId", t.AgentId);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(405, "td");
                builder.OpenElement(406, "span");
                builder.AddAttribute(407, "class", "badge " + RozetSinifi(t));
                builder.AddContent(408, UygulananEtiket(t.Uygulanan));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(410, "td");
                builder.AddAttribute(411, "style", "font-size:.76rem; color:var(--text-muted);");
                // A time before the year 2000 is shown as a dash. This covers the default
                // DateTimeOffset value, year 1, which the DTO keeps when the server sends no time.
                if (t.Zaman.Year < 2000)
                {
                    builder.AddMarkupContent(412, "<span>—</span>");
                }
                else
                {
                    builder.AddContent(413, Saat.Yerel(t.Zaman).ToString("dd.MM.yyyy HH:mm"));
                    // For a computer with no report, the time is marked as last seen rather than
                    // as a report time.
                    if (string.IsNullOrEmpty(t.Uygulanan))
                        builder.AddMarkupContent(414, "<span> (son görülme)</span>");
                }
                builder.CloseElement();

                builder.OpenElement(416, "td");
                builder.AddAttribute(417, "style", "font-size:.76rem; color:var(--danger-text);");
                // A null Hata adds nothing, so the cell stays empty.
                builder.AddContent(418, t.Hata);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the confirmation window from _onayBaslik and _onayMetin. Closing it is left to the two
    /// buttons.
    /// </summary>
    private void OnayPenceresiCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(419, "div");
        builder.AddAttribute(420, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "card");
        builder.AddAttribute(423, "style", "max-width:460px; padding:20px;");
        builder.OpenElement(424, "h3");
        builder.AddAttribute(425, "style", "margin:0 0 12px; font-size:.95rem;");
        builder.AddContent(426, _onayBaslik);
        builder.CloseElement();
        builder.OpenElement(428, "p");
        builder.AddAttribute(429, "style", "color:var(--text-secondary); font-size:.85rem; margin-bottom:20px;");
        builder.AddContent(430, _onayMetin);
        builder.CloseElement();
        builder.OpenElement(432, "div");
        builder.AddAttribute(433, "style", "display:flex; gap:8px; justify-content:flex-end;");
        builder.OpenElement(434, "button");
        builder.AddAttribute(435, "class", "btn btn-sm btn-secondary");
        // Cancelling only clears the title. _onayIslem stays set until the next Sil replaces it.
        builder.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _onayBaslik = null; }));
        builder.AddMarkupContent(437, "Vazgeç");
        builder.CloseElement();
        builder.OpenElement(439, "button");
        builder.AddAttribute(440, "class", "btn btn-sm");
        builder.AddAttribute(441, "style", "background:var(--danger-fill); color:#fff;");
        // Onayla awaits the stored action, and that action closes the window itself.
        builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            if (_onayIslem is not null)
                await _onayIslem();
        }));
        builder.AddContent(443, "Onayla");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The shape of the GET api/Masaustu response. GetFromJsonAsync uses the web JSON defaults, so
    /// property names are matched without regard to case.
    /// </summary>
    private sealed class ListeDto
    {
        public bool Sinirsiz { get; set; }
        public List<SablonDto> Sablonlar { get; set; } = new();
    }

    /// <summary>
    /// Property defaults apply when the server leaves a property out. They match the defaults that
    /// YeniAc puts into the form.
    /// </summary>
    private sealed class SablonDto
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public bool Etkin { get; set; }
        public bool DuvarKagidiAcik { get; set; }
        public bool KilitEkraniAcik { get; set; }
        public string Sigdirma { get; set; } = "doldur";
        public string ArkaPlanRengi { get; set; } = "#0f172a";
        public bool TumMonitorler { get; set; }
        public bool ArkaPlanVar { get; set; }
        public string[] Alanlar { get; set; } = Array.Empty<string>();
        public string EkMetin { get; set; } = "";
        public string YaziRengi { get; set; } = "#ffffff";
        public int YaziBoyutu { get; set; } = 16;
        public string Konum { get; set; } = "sag-ust";
        public int KutuSaydamligi { get; set; } = 45;
        public int YenilemeDakika { get; set; } = 30;
        public string UpdatedBy { get; set; } = "";
        public DateTimeOffset? UpdatedAt { get; set; }
        /// <summary>
        /// Used with Bildiren as the "applied / targeted" text on the table button.
        /// </summary>
        public int Uygulayan { get; set; }
        /// <summary>
        /// A value of 0 hides the status button and shows a dash in its place.
        /// </summary>
        public int Bildiren { get; set; }
        public bool Duzenlenebilir { get; set; }
    }

    /// <summary>
    /// One computer's row in the status window. Uygulanan holds one of the values that
    /// UygulananEtiket knows, or "" when the computer has not reported.
    /// </summary>
    private sealed class DurumDto
    {
        public string AgentId { get; set; } = "";
        public string MakineAdi { get; set; } = "";
        public string Uygulanan { get; set; } = "";
        public string? Hata { get; set; }
        /// <summary>
        /// Not nullable, so a missing time becomes the default value, which the year check in the
        /// table shows as a dash.
        /// </summary>
        public DateTimeOffset Zaman { get; set; }
    }

    /// <summary>
    /// A facility from api/Facility. Its Id becomes the option value in the scope select.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Applied to the page class, this attribute gives the page the InteractiveServer render mode,
    /// so its event handlers run on the server.
    /// </summary>
    private sealed class SunucuEtkilesimAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
