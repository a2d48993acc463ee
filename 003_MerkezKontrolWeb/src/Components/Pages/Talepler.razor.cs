/*
 * Backs the support-ticket page: it loads the facility list, a filtered ticket list and summary
 * counts, and offers one form for both creating and editing tickets. YeniTalep or Ac fill the
 * shared _form* fields, and Kaydet, NotEkle, Sil and BenzerleriAra then read those fields. _formId
 * tells the two modes apart: 0 means a new ticket and any other value means an existing one. The
 * machine picker loads the agent list once and reuses it afterwards. The CSV export writes the
 * same locally searched rows that Filtreli yields.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>Arıza / destek talebi kaydı. Telefonla gelen işi, hangi tesiste hangi bilgisayarda, kim
/// aradı, ne yapıldı — hepsi burada; aynı arıza tekrar geldiğinde ilk bakacağın yer burası.</summary>
public partial class Talepler : ComponentBase
{
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    private List<TalepDto> _talepler = new();
    private List<TesisDto> _tesisler = new();
    private List<AjanDto> _ajanlar = new();
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<string> _pickerDomains = new();
    /// <summary>
    /// Set only after the agent list loads successfully, so a failed load is retried the next time
    /// the picker is opened.
    /// </summary>
    private bool _ajanlarYuklendi;
    private List<NotDto> _notlar = new();
    private OzetDto _ozet = new();
    private bool _yukleniyor = true;

    /// <summary>
    /// "acik" is a filter value outside Durumlar: Yukle turns it into acikOlanlar=true, an empty
    /// string sends no status filter, and any other value is sent as durum.
    /// </summary>
    private string _durum = "acik";
    private string _oncelik = "";
    /// <summary>
    /// 0 means all facilities. It can be set from the ?tesis query value, and it also becomes the
    /// default facility of a new ticket.
    /// </summary>
    private int _tesisId;
    private bool _sadeceBenim;
    private string _ara = "";

    private bool _formAcik;
    private List<BenzerDto> _benzerler = new();
    private bool _benzerYukleniyor;
    private bool _benzerArandi;
    /// <summary>
    /// 0 marks an unsaved ticket. Kaydet then POSTs instead of PUTs, and NotEkle and Sil send
    /// nothing.
    /// </summary>
    private int _formId;
    private string _formNo = "";
    private string _formBaslik = "";
    private string _formAciklama = "";
    private string _formKategori = "Diğer";
    private string _formOncelik = "Normal";
    private string _formDurum = "Yeni";
    private string _formTalepEden = "";
    private string _formTelefon = "";
    private string _formEposta = "";
    private string _formUstlenen = "";
    private string _formAgentId = "";
    private string _formMakineAdi = "";
    private int _formTesisId;
    private string _formCozum = "";
    private string _yeniNot = "";
    private bool _secimAcik;

    /// <summary>
    /// These option lists use the same strings that DurumStil and OncelikStil match on, so a
    /// renamed entry would fall through to the neutral style.
    /// </summary>
    private static readonly string[] Durumlar = { "Yeni", "İşlemde", "Beklemede", "Çözüldü", "Kapandı" };
    private static readonly string[] Oncelikler = { "Düşük", "Normal", "Yüksek", "Acil" };
    private static readonly string[] Kategoriler = { "Donanım", "Yazılım", "Ağ", "Yazıcı", "Kullanıcı/Yetki", "Diğer" };

    /// <summary>
    /// Replaces semicolons with commas and CR/LF with spaces, so a value can neither split a CSV
    /// field nor start a new row; null becomes "". Example: "A;B\nC" becomes "A,B C".
    /// </summary>
    internal static string Dlc(string? m) => (m ?? "").Replace(';', ',').Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Searches only the already loaded rows, and only No, Title, MachineName and Requester.
    /// Whitespace-only text returns the loaded list itself with no copy.
    /// </summary>
    private List<TalepDto> Filtreli => string.IsNullOrWhiteSpace(_ara)
        ? _talepler
        : _talepler.Where(t => AramaMetni.Icerir(t.No, _ara) || AramaMetni.Icerir(t.Title, _ara)
            || AramaMetni.Icerir(t.MachineName, _ara) || AramaMetni.Icerir(t.Requester, _ara)).ToList();

    protected override async Task OnInitializedAsync()
    {
        // Without tickets.view nothing is loaded, so the lists stay empty and _yukleniyor stays
        // true.
        if (!Auth.HasPermission("tickets.view")) return;

        var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
        var sorgu = QueryHelpers.ParseQuery(uri.Query);
        // A missing or non-numeric tesis value is ignored and the filter stays at 0.
        if (sorgu.TryGetValue("tesis", out var tv) && int.TryParse(tv, out var tid)) _tesisId = tid;

        // A facility load failure is swallowed. The list stays empty, so MakineSecildi cannot fill
        // in a facility.
        try { _tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? new(); } catch { }
        await Yukle();
        // "?talep=N" (bilgi bankası, istatistik sayfası) o talebi açar.
        if (sorgu.TryGetValue("talep", out var tal) && int.TryParse(tal, out var talepId)) await Ac(talepId);
    }

    /// <summary>
    /// Enter only forces a re-render. Filtreli recomputes the search on render, so no server call
    /// is made.
    /// </summary>
    private void AramaTus(KeyboardEventArgs e) { if (e.Key == "Enter") StateHasChanged(); }

    /// <summary>
    /// Builds the query from the filter fields, capped at 800 rows. Example: _durum "Beklemede",
    /// _oncelik "Acil", _tesisId 3 gives
    /// "api/Talep?count=800&amp;durum=Beklemede&amp;oncelik=Acil&amp;tesisId=3". The summary is
    /// fetched afterwards, so if the list request fails the old counts remain.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            var url = "api/Talep?count=800";
            if (_durum == "acik") url += "&acikOlanlar=true";
            else if (!string.IsNullOrEmpty(_durum)) url += "&durum=" + Uri.EscapeDataString(_durum);
            if (!string.IsNullOrEmpty(_oncelik)) url += "&oncelik=" + Uri.EscapeDataString(_oncelik);
            if (_tesisId > 0) url += $"&tesisId={_tesisId}";
            // With no current user, an empty ustlenen value is sent.
            if (_sadeceBenim) url += "&ustlenen=" + Uri.EscapeDataString(Auth.CurrentUser?.Username ?? "");

            _talepler = await http.GetFromJsonAsync<List<TalepDto>>(url) ?? new();
            _ozet = await http.GetFromJsonAsync<OzetDto>("api/Talep/summary") ?? new();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Clears every form field for a new ticket. The assignee defaults to the current user and the
    /// facility to the page's facility filter. Notes are emptied because a new ticket has none.
    /// </summary>
    private void YeniTalep()
    {
        _formAcik = true;
        _formId = 0;
        _formNo = "";
        _formBaslik = "";
        _formAciklama = "";
        _formKategori = "Diğer";
        _formOncelik = "Normal";
        _formDurum = "Yeni";
        _formTalepEden = "";
        _formTelefon = "";
        _formEposta = "";
        _formUstlenen = Auth.CurrentUser?.Username ?? "";
        _formAgentId = "";
        _formMakineAdi = "";
        _formTesisId = _tesisId;
        _formCozum = "";
        _notlar = new();
    }

    /// <summary>
    /// Fills the form from the server's detail record and replaces every field, not just the notes.
    /// A null response leaves the form as it was. A null FacilityId becomes 0, which the form
    /// treats as no facility.
    /// </summary>
    private async Task Ac(int id)
    {
        try
        {
            var d = await ApiClient.Create().GetFromJsonAsync<DetayDto>($"api/Talep/{id}");
            if (d is null) return;

            _formAcik = true;
            _formId = d.Id;
            _formNo = d.No;
            _formBaslik = d.Title;
            _formAciklama = d.Description;
            _formKategori = d.Category;
            _formOncelik = d.Priority;
            _formDurum = d.Status;
            _formTalepEden = d.Requester;
            _formTelefon = d.RequesterPhone;
            _formEposta = d.RequesterEmail;
            _formUstlenen = d.AssignedTo;
            _formAgentId = d.AgentId;
            _formMakineAdi = d.MachineName;
            _formTesisId = d.FacilityId ?? 0;
            _formCozum = d.Resolution;
            _notlar = d.Notlar;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// On first use, builds picker items from the agents: Status other than 0 counts as online, and
    /// the subtitle is the IP address plus the facility name when one exists. The domain list is
    /// distinct, non-empty and sorted. If the load fails, the picker is not opened.
    /// </summary>
    private async Task SecimAc()
    {
        if (!_ajanlarYuklendi)
        {
            try
            {
                _ajanlar = await ApiClient.Create().GetFromJsonAsync<List<AjanDto>>("api/Agents") ?? new();
                _pickerItems = _ajanlar.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Subtitle = string.IsNullOrEmpty(a.TesisAdi) ? a.IpAddress : a.IpAddress + " · " + a.TesisAdi,
                    Group = a.DomainName,
                    HasAgent = true, IsOnline = a.Status != 0,
                }).ToList();
                _pickerDomains = _ajanlar.Select(a => a.DomainName).Where(d => !string.IsNullOrEmpty(d)).Distinct().OrderBy(d => d).ToList();
                _ajanlarYuklendi = true;
            }
            catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); return; }
        }
        _secimAcik = true;
    }

    /// <summary>
    /// Only one machine is used: whichever element the set yields first. An empty set just closes
    /// the picker. When the id is not in the cached agents, the id itself is shown as the machine
    /// name.
    /// </summary>
    private void MakineSecildi(HashSet<string> secilenler)
    {
        _secimAcik = false;
        var ilk = secilenler.FirstOrDefault();
        if (ilk is null) return;
        _formAgentId = ilk;
        var ajan = _ajanlar.FirstOrDefault(a => a.AgentId == ilk);
        _formMakineAdi = ajan?.MachineName ?? ilk;
        // Tesis boşsa makineden dolsun; kimse boş kalmasın diye.
        if (ajan is not null && _formTesisId == 0 && !string.IsNullOrEmpty(ajan.TesisAdi))
        {
            // Matches the facility by exact name and takes the first match. An already chosen
            // facility is never overwritten.
            var tesis = _tesisler.FirstOrDefault(x => x.Name == ajan.TesisAdi);
            if (tesis is not null) _formTesisId = tesis.Id;
        }
    }

    /// <summary>
    /// Clears only the machine. A facility that was filled in from the machine stays.
    /// </summary>
    private void MakineKaldir() { _formAgentId = ""; _formMakineAdi = ""; }

    /// <summary>
    /// A title is required. A new ticket's POST carries no status or resolution. An edit's PUT
    /// carries no agentId or machineName, so the machine is only sent at creation. For both, a
    /// facility of 0 is sent as null.
    /// </summary>
    private async Task Kaydet()
    {
        if (string.IsNullOrWhiteSpace(_formBaslik)) { Bildirim.Hata("Talep başlığı boş olamaz."); return; }
        try
        {
            var http = ApiClient.Create();
            if (_formId == 0)
            {
                var yanit = await http.PostAsJsonAsync("api/Talep", new
                {
                    facilityId = _formTesisId != 0 ? _formTesisId : (int?)null,
                    agentId = _formAgentId,
                    machineName = _formMakineAdi,
                    title = _formBaslik,
                    description = _formAciklama,
                    category = _formKategori,
                    priority = _formOncelik,
                    requester = _formTalepEden,
                    requesterPhone = _formTelefon,
                    requesterEmail = _formEposta,
                    assignedTo = _formUstlenen,
                });
                // The response has already been awaited because its body is needed below, so it is
                // wrapped in a completed task for Dogrula.
                await ApiYanit.Dogrula(Task.FromResult(yanit));
                var s = await yanit.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                // The server's "no" value is shown in the success message. If it is missing or the
                // body is null, an empty string is shown instead.
                var no = s != null && s.TryGetValue("no", out var n) ? n?.ToString() : "";
                Bildirim.Basari("Talep açıldı: " + no);
            }
            else
            {
                await ApiYanit.Dogrula(http.PutAsJsonAsync($"api/Talep/{_formId}", new
                {
                    title = _formBaslik,
                    description = _formAciklama,
                    category = _formKategori,
                    priority = _formOncelik,
                    status = _formDurum,
                    assignedTo = _formUstlenen,
                    resolution = _formCozum,
                    facilityId = _formTesisId != 0 ? _formTesisId : (int?)null,
                    requester = _formTalepEden,
                    requesterPhone = _formTelefon,
                    requesterEmail = _formEposta,
                }));
                Bildirim.Basari("Talep güncellendi.");
            }
            // The form closes and the list reloads only after success. On error the form stays
            // open with what was typed.
            _formAcik = false;
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Notes can only be attached to a saved ticket. After posting, Ac re-reads the whole ticket,
    /// which refreshes the notes and also resets the other form fields to the server's values.
    /// </summary>
    private async Task NotEkle()
    {
        if (string.IsNullOrWhiteSpace(_yeniNot) || _formId == 0) return;
        try
        {
            await ApiYanit.Dogrula(ApiClient.Create().PostAsJsonAsync($"api/Talep/{_formId}/notes", new { note = _yeniNot }));
            _yeniNot = "";
            await Ac(_formId);
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Asks for confirmation first. For an unsaved form nothing is sent. On success the form closes
    /// and the list reloads.
    /// </summary>
    private async Task Sil()
    {
        if (!await SilmeOnayi.SorAsync(JS, "Talep silinsin mi?", null, "Evet, sil")) return;
        if (_formId == 0) return;
        try { await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/Talep/{_formId}")); _formAcik = false; Bildirim.Basari("Talep silindi."); await Yukle(); }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// One earlier ticket returned by the similar-ticket search. AyniMakine comes from the server
    /// and marks a match on the same machine.
    /// </summary>
    private sealed class BenzerDto
    {
        public int Id { get; set; }
        public string No { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public DateTimeOffset? ClosedAt { get; set; }
        public bool AyniMakine { get; set; }
    }

    /// <summary>
    /// Sends the current title, agent id and category, using an empty string for any null.
    /// _benzerArandi separates "not searched yet" from "searched, nothing found". On failure, the
    /// earlier results and flag are kept.
    /// </summary>
    private async Task BenzerleriAra()
    {
        _benzerYukleniyor = true;
        try
        {
            var url = $"api/Talep/benzer?baslik={Uri.EscapeDataString(_formBaslik ?? "")}"
                + $"&agentId={Uri.EscapeDataString(_formAgentId ?? "")}"
                + $"&kategori={Uri.EscapeDataString(_formKategori ?? "")}";
            _benzerler = await ApiClient.Create().GetFromJsonAsync<List<BenzerDto>>(url) ?? new();
            _benzerArandi = true;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _benzerYukleniyor = false; }
    }

    /// <summary>
    /// Maps a status to inline badge colors. Çözüldü and Kapandı share the same green, and any
    /// unlisted status gets the neutral style.
    /// </summary>
    private static string DurumStil(string durum) => durum switch
    {
        "Yeni" => "background:#0ea5e922; color:#0ea5e9;",
        "İşlemde" => "background:#f59e0b22; color:var(--warning-text);",
        "Beklemede" => "background:#64748b22; color:var(--text-muted);",
        "Çözüldü" => "background:#16a34a22; color:var(--success-text);",
        "Kapandı" => "background:#16a34a22; color:var(--success-text);",
        _ => "background:var(--bg-secondary); color:var(--text-secondary);",
    };

    /// <summary>
    /// "Normal" and any unlisted value fall through to the neutral style.
    /// </summary>
    private static string OncelikStil(string oncelik) => oncelik switch
    {
        "Acil" => "background:#dc262622; color:var(--danger-text);",
        "Yüksek" => "background:#f59e0b22; color:var(--warning-text);",
        "Düşük" => "background:#64748b22; color:var(--text-muted);",
        _ => "background:var(--bg-secondary); color:var(--text-secondary);",
    };

    /// <summary>
    /// Builds a summary card as raw markup, with baslik as the small label and deger as the large
    /// value colored by renk.
    /// </summary>
    private MarkupString KutuHtml(string baslik, string deger, string renk) => new(
        $"<div class='card' style='padding:14px 16px;'>\n             <div style='font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;'>{baslik}</div>\n             <div style='font-size:1.6rem; font-weight:700; color:{renk}; line-height:1.2;'>{deger}</div>\n           </div>");

    /// <summary>
    /// From 24 hours up, the value is shown as whole days using integer division: 50 gives "2 gün"
    /// and 23 gives "23 sa".
    /// </summary>
    private static string SureMetni(int saat) => saat >= 24 ? $"{saat / 24} gün" : $"{saat} sa";

    /// <summary>
    /// Writes a header row and then one semicolon-separated row per Filtreli ticket, so the export
    /// follows the current search. Text fields go through Dlc. No, the local-time dates and the
    /// hour count are written as they are. The file name carries the local date and time.
    /// </summary>
    private async Task CsvIndir()
    {
        var satirlar = new List<string> { "No;Baslik;Kategori;Oncelik;Durum;Bilgisayar;Tesis;TalepEden;Ustlenen;Acilis;Kapanis;Sure(saat)" };
        satirlar.AddRange(Filtreli.Select(t => string.Join(';',
            t.No, Dlc(t.Title), Dlc(t.Category), Dlc(t.Priority), Dlc(t.Status), Dlc(t.MachineName), Dlc(t.TesisAdi),
            Dlc(t.Requester), Dlc(t.AssignedTo),
            t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            t.ClosedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "",
            t.GecenSaat.ToString())));

        var dosyaAdi = $"talepler-{DateTime.Now:yyyyMMdd-HHmm}.csv";
        await DosyaIndirme.CsvAsync(JS, dosyaAdi, satirlar);
    }

    /// <summary>
    /// One row of the ticket list. GecenSaat is the elapsed hours written to the CSV, and NotSayisi
    /// is the note count.
    /// </summary>
    private sealed class TalepDto
    {
        public int Id { get; set; }
        public string No { get; set; } = "";
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string Requester { get; set; } = "";
        public string RequesterPhone { get; set; } = "";
        public string RequesterEmail { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? ClosedAt { get; set; }
        public int NotSayisi { get; set; }
        public int GecenSaat { get; set; }
    }

    /// <summary>
    /// The full record of a single ticket, which Ac loads into the form together with its notes.
    /// </summary>
    private sealed class DetayDto
    {
        public int Id { get; set; }
        public string No { get; set; } = "";
        public int? FacilityId { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string Requester { get; set; } = "";
        public string RequesterPhone { get; set; } = "";
        public string RequesterEmail { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public string Resolution { get; set; } = "";
        public List<NotDto> Notlar { get; set; } = new();
    }

    /// <summary>
    /// One ticket note. IsSystem marks notes that the server flags as system entries rather than
    /// user-written ones.
    /// </summary>
    private sealed class NotDto
    {
        public int Id { get; set; }
        public string CreatedBy { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public string Note { get; set; } = "";
        public bool IsSystem { get; set; }
    }

    /// <summary>
    /// Counts from api/Talep/summary. They are fetched separately from the filtered list, so the
    /// list filters do not affect them.
    /// </summary>
    private sealed class OzetDto
    {
        public int Yeni { get; set; }
        public int Islemde { get; set; }
        public int Beklemede { get; set; }
        public int Bende { get; set; }
        public int SonGunKapanan { get; set; }
    }

    private sealed class TesisDto { public int Id { get; set; } public string Name { get; set; } = ""; }
    /// <summary>
    /// An agent as returned by api/Agents. Status 0 is shown as offline in the picker.
    /// </summary>
    private sealed class AjanDto { public string AgentId { get; set; } = ""; public string MachineName { get; set; } = ""; public string IpAddress { get; set; } = ""; public string DomainName { get; set; } = ""; public string TesisAdi { get; set; } = ""; public int Status { get; set; } }
}
