/*
 * Loads every agent's inventory from the API and serves the warranty, remote-session and security
 * report views, narrowed by facility. After the first render it restores a stored session if
 * needed, then loads inventory and the kunye setting in parallel, and opens the report named in
 * the query string. _tumVeri holds the full set and _data the facility-filtered view that search
 * and warranty sorting read from. Warranty records are cached per agent in _garanti and
 * force-reloaded after every manual query or save so the table matches the server.
 */
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Components;
using System.Net.Http.Json;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports
{

    /// <summary>
    /// Rebuilds the facility list from the full data set, so choosing a filter never shrinks the
    /// list. An empty filter means all records, the "(atanmamış)" value selects records with no
    /// facility name, and anything else is a case-insensitive name match.
    /// </summary>
    private void TesisUygula()
    {
        // Case-insensitive Distinct keeps the first spelling seen, so "Ankara" and "ANKARA"
        // collapse into one entry.
        _tesisler = _tumVeri.Select(d => d.TesisAdi)
                            .Where(t => !string.IsNullOrEmpty(t))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(t => t, StringComparer.CurrentCulture)
                            .ToList();
        // With no filter, _data is the same list object as _tumVeri, so later edits to its records
        // show in both.
        _data = string.IsNullOrEmpty(_tesisFilter)
            ? _tumVeri
            : _tesisFilter == "(atanmamış)"
                ? _tumVeri.Where(d => string.IsNullOrEmpty(d.TesisAdi)).ToList()
                : _tumVeri.Where(d => string.Equals(d.TesisAdi, _tesisFilter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    [SupplyParameterFromQuery(Name = "rapor")]
    public string? RaporQuery { get; set; }

    /// <summary>
    /// A blank or missing rapor value leaves the current report unchanged; a non-blank one
    /// overrides it whenever parameters are set.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.IsNullOrWhiteSpace(RaporQuery))
        {
            _activeReport = RaporQuery;
        }
    }

    /// <summary>
    /// Recomputed on every access from the current drill group and filters; with no drill group it
    /// returns a fresh empty list.
    /// </summary>
    private List<InventoryData> _drillFilteredMachines
    {
        get
        {
            if (_drillGroup is null) return new();

            IEnumerable<InventoryData> q = _drillGroup.Machines;

            // A machine qualifies if any enabled adapter with a nonzero speed matches, so one with
            // both Wi-Fi and Ethernet active appears under both filters; any other filter value
            // keeps every machine.
            if (_drillNetFilter == "wifi")
                q = q.Where(d => d.Inventory.NetworkAdapters.Any(n => n.IsEnabled && n.SpeedBps > 0 && IsWifi(n.AdapterType)));
            else if (_drillNetFilter == "eth")
                q = q.Where(d => d.Inventory.NetworkAdapters.Any(n => n.IsEnabled && n.SpeedBps > 0 && !IsWifi(n.AdapterType)));

            if (!string.IsNullOrWhiteSpace(_drillSearch))
            {
                var s = _drillSearch;
                // Matches name, IP, active user, description or BIOS serial, or the user's full
                // name. For the full name the domain prefix is dropped, so "CORP\ayse" is looked
                // up as "ayse".
                q = q.Where(d =>
                    AramaMetni.Icerir(d.MachineName, s) ||
                    AramaMetni.Icerir(d.IpAddress, s) ||
                    AramaMetni.Icerir(GetActiveUser(d), s) ||
                    AramaMetni.Icerir(d.ComputerDescription ?? "", s) ||
                    AramaMetni.Icerir(d.Inventory.Bios?.SerialNumber ?? "", s) ||
                    (GetActiveUser(d) is { Length: > 0 } u &&
                     _userDisplayNames.TryGetValue(u.Contains('\\') ? u[(u.IndexOf('\\') + 1)..] : u, out var ad) &&
                     !string.IsNullOrEmpty(ad) && AramaMetni.Icerir(ad, s)));
            }

            return q.ToList();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // All loading happens once, on the first render only.
        if (!firstRender) return;

        if (!Auth.IsAuthenticated)
        {
            try
            {
                // The stored cookie is removed only when restore fails and Auth reports the
                // session as rejected, so other failures keep it for a later attempt; any
                // exception is swallowed and loading continues.
                var cookie = await LocalStorage.GetAsync("auth_cookie");
                if (!string.IsNullOrEmpty(cookie))
                {
                    Auth.SetCookie(cookie);
                    var ok = await Auth.TryRestoreSessionAsync();
                    if (!ok && Auth.OturumReddedildi)
                        await LocalStorage.RemoveAsync("auth_cookie");
                }
            }
            catch { }
        }

        // Both loads must finish before the report switch below, since the garanti and sessions
        // reports work on the loaded data.
        await Task.WhenAll(LoadData(), LoadKunyeEnabled());

        // Only these two reports need an extra fetch; the others render from the inventory already
        // loaded.
        if (_activeReport is "garanti" or "sessions") await SetReport(_activeReport);
        StateHasChanged();
    }

    private async Task LoadKunyeEnabled()
    {
        await KunyeSorgu.HazirlaAsync();
        _kunyeEnabled = KunyeSorgu.Etkin;
    }

    private async Task LoadData()
    {
        // The loading flag is rendered before the request starts; the finally block clears it on
        // success and failure alike.
        _loading = true;
        StateHasChanged();
        try
        {
            using var http = ApiClient.Create();
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // The response is keyed by agent id and only the values are kept; a null body gives an
            // empty list.
            _tumVeri = (await http.GetFromJsonAsync<Dictionary<string, InventoryData>>("api/Agents/all-inventories", opts))?.Values.ToList() ?? new();
            // The user fill-in loop below walks _data, so the filter has to be applied first.
            TesisUygula();

            // Envanterdeki kullanıcı boşsa oturum açmış kullanıcıyla doldur.
            try
            {
                // Maps agent id to the logged-in user and fills only records whose inventory user
                // is empty; a failure here or below keeps the inventory already loaded.
                var io = await http.GetFromJsonAsync<Dictionary<string, string>>(
                    "api/Agents/inventory-users");
                if (io is not null)
                {
                    foreach (var d in _data)
                        if (IsEmptyUser(d.ActiveUser) && io.TryGetValue(d.AgentId, out var u))
                            d.ActiveUser = u;
                }
            }
            catch { /* esas veri yüklendi, kritik değil */ }

            // Kullanıcı adı → tam ad eşlemesi (aramada kullanılır).
            try
            {
                var ud = await http.GetFromJsonAsync<Dictionary<string, string>>(
                    "api/Agents/user-display-names");
                if (ud is not null)
                {
                    // Copied with a case-insensitive comparer so name lookups in the drill search
                    // ignore case.
                    _userDisplayNames = new Dictionary<string, string>(ud, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { }
        }
        catch { /* data is display-only — silently fall back to empty */ _tumVeri = new(); _data = new(); }
        finally { _loading = false; StateHasChanged(); }
    }

    /// <summary>
    /// Switching reports clears the search text and any drill-down. Warranty data is fetched once
    /// unless forced, and sessions once per page instance.
    /// </summary>
    private async Task SetReport(string key)
    {
        _activeReport = key;
        _search = "";
        _drillGroup = null;

        if (key == "garanti")
            await GarantiYukle();
        if (key == "sessions" && !_sessionsLoaded)
        {
            // The flag is set before the request, so a failed load is not retried and leaves an
            // empty list.
            _sessionsLoaded = true;
            try
            {
                using var http = ApiClient.Create();
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                _sessions = await http.GetFromJsonAsync<List<SessionLogDto>>(
                    "api/Agents/remote-sessions?count=10000", opts) ?? new();
            }
            catch { _sessions = new(); }
            StateHasChanged();
        }
    }

    private void GoBack() => _drillGroup = null;

    private void GoToAgent(string agentId) => Oturumlar.DetayAc(agentId, agentId);

    // ════════════════════════════════════════════════════════════
    //  GARANTİ / DESTEK — üreticiden sorgula + elle kayıt
    // ════════════════════════════════════════════════════════════

    private bool GarantiYazabilir => Auth.HasPermission("agents.kunye");

    /// <summary>
    /// The flag is set before the request, so repeat calls skip the fetch unless zorla is true,
    /// even after a failure; errors are shown as translated text.
    /// </summary>
    private async Task GarantiYukle(bool zorla = false)
    {
        if (_garantiYuklendi && !zorla) return;
        _garantiYuklendi = true;
        try
        {
            using var http = ApiClient.Create();
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var liste = await http.GetFromJsonAsync<List<GarantiBilgisi>>("api/Garanti", opts) ?? new();
            // When the server returns several records for one agent, only the first is kept; keys
            // are case-insensitive.
            _garanti = liste.GroupBy(g => g.AgentId, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            _garantiOzet = await http.GetFromJsonAsync<GarantiOzeti>("api/Garanti/ozet", opts);
        }
        catch (Exception ex) { _garantiHata = HataCevirici.Turkce(ex); }
        StateHasChanged();
    }

    private GarantiBilgisi? GarantiBul(string agentId) =>
        _garanti.TryGetValue(agentId, out var g) ? g : null;

    /// <summary>
    /// _sorgulanan marks the agent under query and is cleared afterwards whether the query
    /// succeeded or failed.
    /// </summary>
    private async Task GarantiSorgula(string agentId)
    {
        _sorgulanan = agentId;
        _garantiMesaj = ""; _garantiHata = "";
        StateHasChanged();
        try
        {
            using var http = ApiClient.Create();
            var yanit = await http.PostAsync($"api/Garanti/{agentId}/sorgula", null);
            var icerik = await yanit.Content.ReadAsStringAsync();
            // A non-success status shows the raw response body.
            if (!yanit.IsSuccessStatusCode) { _garantiHata = $"Sorgu yapılamadı: {icerik}"; }
            else
            {
                using var belge = JsonDocument.Parse(icerik);
                // Missing properties read as empty strings. For example {"durum":"bulunamadi"}
                // with no hata gives "Sonuç: bulunamadi". The list reloads on any parsed reply, so
                // the stored status is shown too.
                var durum = belge.RootElement.TryGetProperty("durum", out var d) ? d.GetString() ?? "" : "";
                var mesaj = belge.RootElement.TryGetProperty("hata", out var m) ? m.GetString() ?? "" : "";
                if (durum == "bulundu") _garantiMesaj = "Garanti bilgisi üreticiden alındı ve kaydedildi.";
                else _garantiHata = mesaj.Length > 0 ? mesaj : $"Sonuç: {durum}";
                await GarantiYukle(zorla: true);
            }
        }
        catch (Exception ex) { _garantiHata = HataCevirici.Turkce(ex); }
        _sorgulanan = "";
        StateHasChanged();
    }

    /// <summary>
    /// Pre-fills the form from the stored record, falling back to the inventory purchase and
    /// warranty dates. Any source other than "tedarikci", including "api", becomes "elle".
    /// ElleKapat and a successful save clear _elleAjan.
    /// </summary>
    private void ElleAc(InventoryData d)
    {
        var mevcut = GarantiBul(d.AgentId);
        _elleAjan = d.AgentId;
        _elleMakine = d.MachineName ?? d.AgentId;
        _elleBaslangic = mevcut?.Baslangic ?? d.PurchaseDate;
        _elleBitis = mevcut?.Bitis ?? d.WarrantyEnd;
        _elleUrun = mevcut?.UrunAdi ?? "";
        _elleKaynak = mevcut?.Kaynak == "tedarikci" ? "tedarikci" : "elle";
        _garantiMesaj = ""; _garantiHata = "";
    }

    private void ElleKapat() => _elleAjan = "";

    private async Task ElleKaydet()
    {
        // The end date is required; the start date is optional but may not be later than the end.
        if (_elleBitis is null) { _garantiHata = "Garanti bitiş tarihi zorunludur."; return; }
        if (_elleBaslangic is not null && _elleBitis is not null && _elleBaslangic > _elleBitis)
        { _garantiHata = "Başlangıç tarihi, bitiş tarihinden sonra olamaz."; return; }
        try
        {
            using var http = ApiClient.Create();
            var yanit = await http.PostAsJsonAsync($"api/Garanti/{_elleAjan}/elle",
                new { Baslangic = _elleBaslangic, Bitis = _elleBitis, UrunAdi = _elleUrun ?? "", Kaynak = _elleKaynak });
            // On failure the response body is shown and the form stays open.
            if (!yanit.IsSuccessStatusCode)
            { _garantiHata = await yanit.Content.ReadAsStringAsync(); return; }
            _garantiMesaj = $"{_elleMakine} için garanti bitişi kaydedildi.";
            _elleAjan = "";
            await GarantiYukle(zorla: true);
        }
        catch (Exception ex) { _garantiHata = HataCevirici.Turkce(ex); }
    }

    /// <summary>
    /// A null record or an unknown status code gives an empty string.
    /// </summary>
    private static string GarantiDurumMetni(GarantiBilgisi? g) => g?.Durum switch
    {
        "bulundu" => "üreticiden alındı",
        "bulunamadi" => "üreticide kayıt yok",
        "kimlik_yok" => "seri no okunamadı",
        "desteklenmiyor" => "üreticinin sorgu servisi yok",
        "yetki_yok" => "API anahtarı girilmemiş",
        "hata" => "sorgu hatası",
        _ => ""
    };

    /// <summary>
    /// A null record or an unknown source gives a dash.
    /// </summary>
    private static string KaynakMetni(GarantiBilgisi? g) => g?.Kaynak switch
    {
        "api" => "Üretici",
        "elle" => "Elle",
        "tedarikci" => "Tedarikçi",
        _ => "—"
    };

    /// <summary>
    /// Names are trimmed, blanks dropped and duplicates merged ignoring case, so " Defender " and
    /// "defender" become one entry.
    /// </summary>
    private static List<string> AvUrunleri(List<InventoryData> makineler) =>
        makineler.SelectMany(d => d.Inventory.Guvenlik.Antivirusler)
                 .Select(a => (a.Ad ?? "").Trim())
                 .Where(a => a.Length > 0)
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .OrderBy(a => a, StringComparer.CurrentCultureIgnoreCase)
                 .ToList();

    /// <summary>
    /// "etkin" needs AntivirusEtkin to be true, so null fails; "kapali" needs at least one product
    /// and a status that is false or null; "yok" needs no product. Results are sorted by machine
    /// name.
    /// </summary>
    private List<InventoryData> GuvenlikSuz(List<InventoryData> makineler)
    {
        var terim = (_guvSearch ?? "").Trim();
        return makineler.Where(d =>
        {
            var g = d.Inventory.Guvenlik;
            if (_guvAvUrun.Length > 0 && !g.Antivirusler.Any(a =>
                    (a.Ad ?? "").Trim().Equals(_guvAvUrun, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (_guvAvDurum == "etkin" && g.AntivirusEtkin != true) return false;
            if (_guvAvDurum == "kapali" && (g.Antivirusler.Count == 0 || g.AntivirusEtkin == true)) return false;
            if (_guvAvDurum == "yok" && g.Antivirusler.Count > 0) return false;
            // An empty search term keeps every machine that passed the filters above.
            if (terim.Length == 0) return true;
            return AramaMetni.Icerir(d.MachineName ?? "", terim)
                || AramaMetni.Icerir(d.IpAddress ?? "", terim)
                || AramaMetni.Icerir(d.TesisAdi ?? "", terim)
                || g.Antivirusler.Any(a => AramaMetni.Icerir(a.Ad ?? "", terim));
        }).OrderBy(x => x.MachineName).ToList();
    }

    /// <summary>
    /// Builds a stat card whose click opens the drill-down for its list; the click handler and
    /// pointer cursor are added only when the list is not empty. Sequence numbers are fixed
    /// constants, as RenderTreeBuilder needs.
    /// </summary>
    private RenderFragment GuvenlikKutusu(string baslik, List<InventoryData> makineler, string renk) => builder =>
    {
        void Tikla() => DrillInto(baslik, makineler);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rpt-stat-card");
        builder.AddAttribute(2, "style", "cursor:" + (makineler.Count > 0 ? "pointer" : "default") + ";");
        if (makineler.Count > 0) builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, Tikla));
        builder.OpenElement(4, "div"); builder.AddAttribute(5, "class", "rpt-stat-label"); builder.AddContent(6, baslik); builder.CloseElement();
        builder.OpenElement(7, "div"); builder.AddAttribute(8, "class", "rpt-stat-number"); builder.AddAttribute(9, "style", $"color:{renk};");
        builder.AddContent(10, makineler.Count.ToString()); builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Null renders a grey "?". tersi swaps which value counts as good, so false with tersi true is
    /// green "kapalı"; the text always shows the actual value.
    /// </summary>
    private static MarkupString DurumHucresi(bool? durum, bool tersi = false)
    {
        if (!durum.HasValue)
            return new MarkupString("<span style='color:var(--text-muted);'>?</span>");
        var iyi = tersi ? durum == false : durum == true;
        var renk = iyi ? "#16a34a" : "#dc2626";
        var metin = durum == true ? "açık" : "kapalı";
        return new MarkupString($"<span style='color:{renk}; font-weight:600;'>{metin}</span>");
    }

    /// <summary>
    /// The stored record's end date wins; the inventory date is used when there is no record or its
    /// end date is null.
    /// </summary>
    private DateTime? GarantiTarihi(InventoryData d) =>
        GarantiBul(d.AgentId)?.Bitis ?? d.WarrantyEnd;

    private List<InventoryData> GarantiSirali()
    {
        IEnumerable<InventoryData> q = _data;
        if (!string.IsNullOrWhiteSpace(_search))
        {
            var s = _search.Trim();
            q = q.Where(d => AramaMetni.Icerir(d.MachineName, s) ||
                             AramaMetni.Icerir(d.KunyeNo ?? "", s) ||
                             AramaMetni.Icerir(d.Supplier ?? "", s) ||
                             AramaMetni.Icerir(d.TesisAdi ?? "", s));
        }
        // Dated machines come first, earliest expiry first, then undated ones, with machine name
        // breaking ties.
        return q.OrderBy(d => GarantiTarihi(d) is null ? 1 : 0)
                .ThenBy(GarantiTarihi)
                .ThenBy(d => d.MachineName).ToList();
    }
}
