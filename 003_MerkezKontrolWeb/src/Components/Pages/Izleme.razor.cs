/*
 * Renders a page, built by hand on a RenderTreeBuilder, that lists monitoring rules from the
 * server API and lets permitted users add, switch on or off, mute and delete them, plus a second
 * tab with an event log. On first load it checks the "alerts.view" permission, fetches facilities
 * and then rules through Yukle. Events are fetched by OlaylariYukle only when the event tab is
 * first opened, when a rule's problem count is clicked, when Yenile is pressed on that tab, or
 * when the day or problem filter changes. Text search, type filtering and the single-rule filter
 * run in memory over the last fetched lists. A new rule lives in _yeni while its form is open, and
 * each successful save, update or delete reloads the rule list.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested SunucuModuAttribute on the next line sets this component's render mode to interactive
/// server, so the event callbacks wired below run on the server.
/// </summary>
[Route("/izleme")]
[Izleme.SunucuModu]
public class Izleme : ComponentBase
{
    /// <summary>
    /// Used only to pass to SilmeOnayi.SorAsync for the delete confirmation dialog.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// All API and validation failures surface through Bildirim.Hata; successful changes through
    /// Bildirim.Basari.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    /// <summary>
    /// "alerts.view" gates loading and rendering of the whole page; "alerts.manage" gates the
    /// new-rule button and the per-row action buttons.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Every request takes a client from ApiClient.Create() at the moment it is sent.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Rule list exactly as last returned by the server; GorunenKurallar derives the visible rows
    /// from it on each render.
    /// </summary>
    private List<KuralDto> _kurallar = new();
    /// <summary>
    /// Events from the last successful fetch; the search box and the rule filter are applied to
    /// this list in memory, not sent to the server.
    /// </summary>
    private List<OlayDto> _olaylar = new();
    private List<TesisDto> _tesisler = new();
    /// <summary>
    /// Stays empty until the picker is first opened; an empty list is treated as not loaded yet, so
    /// SeciciAc refetches on every open while it remains empty.
    /// </summary>
    private List<ComputerPicker.PickerItem> _makineler = new();
    /// <summary>
    /// Distinct, sorted, non-empty domain names of the loaded agents, passed to the picker as its
    /// domain filter.
    /// </summary>
    private List<string> _alanlar = new();
    /// <summary>
    /// Ids of the facilities returned by api/Facility; Degistirebilir uses it to decide which
    /// facility-targeted rules this user may change.
    /// </summary>
    private HashSet<int> _tesisIdleri = new();
    /// <summary>
    /// Holds "kural" or "olay"; BuildRenderTree shows the event tab for any value other than
    /// "kural".
    /// </summary>
    private string _sekme = "kural";
    private string _ara = "";
    private string _tur = "";
    private string _olayAra = "";
    /// <summary>
    /// Lookback in days sent with the event request; the select offers 1, 7, 30 and 90.
    /// </summary>
    private int _gun = 7;
    /// <summary>
    /// When true the event request asks for problem events only; the select maps it to "1" and "0".
    /// </summary>
    private bool _yalnizSorun = true;
    private string _gerekenAjan = "";
    /// <summary>
    /// Shared by rule and event loads, so either load disables both Yenile buttons.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// Set while a save, update or delete request is in flight; disables the row action buttons and
    /// both form buttons.
    /// </summary>
    private bool _islemde;
    private bool _secici;
    /// <summary>
    /// Server flag; when true every rule is editable and the form offers the "hepsi" target that
    /// writes a rule for all facilities.
    /// </summary>
    private bool _merkez;
    /// <summary>
    /// Set after the first successful event fetch and never cleared, so later tab switches reuse
    /// the cached list.
    /// </summary>
    private bool _olaylarYuklendi;
    /// <summary>
    /// Count of agents reported by the server as too old for this feature; together with
    /// _toplamAjan and _gerekenAjan it feeds the header warning.
    /// </summary>
    private int _eskiAjan;
    private int _toplamAjan;
    /// <summary>
    /// Non-null means the new-rule form is open; the binders in FormuCiz write straight into this
    /// object.
    /// </summary>
    private YeniKural? _yeni;
    /// <summary>
    /// When set, only events whose KuralId equals this rule's Id are shown; it is cleared only by
    /// its own button on the event tab.
    /// </summary>
    private KuralDto? _kuralSuzgeci;

    /// <summary>
    /// Without view permission nothing is fetched and BuildRenderTree shows only the no-permission
    /// card.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("alerts.view"))
            return;
        try
        {
            // Facilities are loaded before rules so that _tesisIdleri is ready when the rule rows
            // decide which ones are editable.
            _tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? new();
        }
        catch
        {
            // A failed facility fetch is swallowed without a message; with an empty set a
            // non-central user can change only machine-targeted rules, and the facility dropdown
            // in the form has no choices.
            _tesisler = new();
        }
        _tesisIdleri = _tesisler.Select(t => t.Id).ToHashSet();
        // Loads rules together with the agent-version summary for the header warning.
        await Yukle();
    }

    /// <summary>
    /// Replaces every rule-related field from one response; a null body resets them all to
    /// defaults, while an exception leaves the previous values in place and only shows a translated
    /// error.
    /// </summary>
    private async Task Yukle()
    {
        // Set before the await so the first render during the request can show the loading card
        // and disable Yenile.
        _yukleniyor = true;
        try
        {
            var sonuc = await ApiClient.Create().GetFromJsonAsync<KuralSonucu>("api/Izleme/kurallar");
            // Each field falls back separately, so a missing part of the response clears only that
            // part.
            _kurallar = sonuc?.Kurallar ?? new();
            _merkez = sonuc?.Merkez ?? false;
            _eskiAjan = sonuc?.EskiAjan ?? 0;
            _toplamAjan = sonuc?.ToplamAjan ?? 0;
            _gerekenAjan = sonuc?.GerekenAjan ?? "";
        }
        catch (Exception ex)
        {
            // HataCevirici.Turkce turns the exception into a user-facing message; the page itself
            // stays usable.
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            // Reset in finally so a failed request doesn't leave the Yenile buttons disabled.
            _yukleniyor = false;
        }
    }

    /// <summary>Olay günlüğü yalnız istenince çekilir.</summary>
    private async Task OlaylariYukle()
    {
        // Shares the loading flag with Yukle, so the rule tab's Yenile is also disabled during an
        // event fetch.
        _yukleniyor = true;
        try
        {
            // Only the day count and the problem flag go to the server; for example _gun 30 with
            // _yalnizSorun false requests "api/Izleme/olaylar?gun=30&yalnizSorun=false".
            var liste = await ApiClient.Create()
                .GetFromJsonAsync<List<OlayDto>>($"api/Izleme/olaylar?gun={_gun}&yalnizSorun={(_yalnizSorun ? "true" : "false")}");
            _olaylar = liste ?? new();
            // Set only on success, so after a failed first fetch the next switch to the event tab
            // tries again.
            _olaylarYuklendi = true;
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _yukleniyor = false;
        }
    }

    /// <summary>
    /// Switching to the event tab fetches once; later visits show the cached list until Yenile or a
    /// filter change reloads it.
    /// </summary>
    private async Task SekmeSec(string s)
    {
        _sekme = s;
        if (s == "olay" && !_olaylarYuklendi)
            await OlaylariYukle();
    }

    /// <summary>
    /// Opens the event tab filtered to one rule, forcing problem-only events and widening the range
    /// to at least seven days to match the rules table's "Son 7 gün" column; a wider range such as
    /// 30 is kept. It always refetches, even when events are already loaded.
    /// </summary>
    private async Task KuralinOlaylari(KuralDto k)
    {
        _kuralSuzgeci = k;
        _sekme = "olay";
        _yalnizSorun = true;
        // Example: with _gun at 1 it becomes 7; with 90 it stays 90.
        if (_gun < 7)
            _gun = 7;
        await OlaylariYukle();
    }

    /// <summary>
    /// A null or non-numeric select value falls back to 7; "30" becomes 30, and each change reloads
    /// from the server.
    /// </summary>
    private async Task GunDegisti(ChangeEventArgs e)
    {
        _gun = int.TryParse(e.Value?.ToString(), out var g) ? g : 7;
        await OlaylariYukle();
    }

    private async Task SorunDegisti(ChangeEventArgs e)
    {
        // Only the value "1" means problems only; any other value asks for all events.
        _yalnizSorun = e.Value?.ToString() == "1";
        await OlaylariYukle();
    }

    // --- Liste: filtre (istemci tarafı) ---------------

    private List<KuralDto> GorunenKurallar => _kurallar
        .Where(k => _tur.Length == 0 || k.Tur == _tur)
        .Where(k => _ara.Trim().Length == 0 || AramaMetni.Eslesir(_ara.Trim(),
            k.Deger, k.MakineAdi, k.TesisAdi, k.Aciklama, TurAdi(k.Tur), k.Olusturan))
        .ToList();

    /// <summary>
    /// Applies the single-rule filter first, then the trimmed search text across machine name,
    /// value, detail and event name; an empty or whitespace search keeps every row. It is
    /// recomputed on each access.
    /// </summary>
    private List<OlayDto> GorunenOlaylar => _olaylar
        .Where(o => _kuralSuzgeci == null || o.KuralId == _kuralSuzgeci.Id)
        .Where(o => _olayAra.Trim().Length == 0 || AramaMetni.Eslesir(_olayAra.Trim(),
            o.MakineAdi, o.Deger, o.Ayrinti, o.OlayAdi))
        .ToList();

    /// <summary>Bu yetkili, yetkili olduğu tesislerin dışındaki kuralı yalnızca görebilir, dokunamaz.</summary>
    private bool Degistirebilir(KuralDto k) =>
        _merkez || k.AgentId.Length > 0 || (k.FacilityId is { } f && _tesisIdleri.Contains(f));

    // --- Yeni kural formu ---

    private sealed class YeniKural
    {
        /// <summary>
        /// Defaults to a service rule; FormuCiz changes its label, placeholder, help text and the
        /// port condition field according to this value.
        /// </summary>
        public string Tur { get; set; } = "hizmet";
        public string Deger { get; set; } = "";
        /// <summary>
        /// Shown only for port rules but sent to the server for every type.
        /// </summary>
        public string Kosul { get; set; } = "kapaninca";
        /// <summary>
        /// One of "makine", "tesis" or "hepsi"; Kaydet decides from it which of AgentId and
        /// FacilityId is sent.
        /// </summary>
        public string Hedef { get; set; } = "makine";
        public string AgentId { get; set; } = "";
        /// <summary>
        /// Display name for the chosen agent, filled by MakineSecildi and shown only in the form.
        /// </summary>
        public string MakineAdi { get; set; } = "";
        /// <summary>
        /// Zero means no facility chosen yet; Kaydet refuses to save a facility-targeted rule while
        /// it is zero.
        /// </summary>
        public int FacilityId { get; set; }
        public string Aciklama { get; set; } = "";
        /// <summary>
        /// Notifications start switched on for new rules.
        /// </summary>
        public bool Bildirim { get; set; } = true;
    }

    /// <summary>
    /// A fresh object on every open, so input from an earlier cancelled form is discarded.
    /// </summary>
    private void YeniAc() { _yeni = new YeniKural(); }

    /// <summary>
    /// Changing the target keeps any AgentId or FacilityId already picked; only the field matching
    /// the final target is sent by Kaydet.
    /// </summary>
    private void HedefDegisti(ChangeEventArgs e)
    {
        if (_yeni == null) return;
        // A null value falls back to the single-computer target.
        _yeni.Hedef = e.Value?.ToString() ?? "makine";
    }

    /// <summary>Bilgisayar listesi seçici ilk açıldığında çekilir.</summary>
    private async Task SeciciAc()
    {
        // The agent list is fetched once and reused on later opens, so changes in agent status
        // after the first fetch are not shown.
        if (_makineler.Count == 0)
        {
            try
            {
                // A null body becomes an empty list, which leaves the cache empty and causes a
                // refetch on the next open.
                var liste = await ApiClient.Create().GetFromJsonAsync<List<AjanDto>>("api/Agents") ?? new();
                // Agents are mapped into picker items; online state decides both the status flags
                // and the badge text and colour.
                _makineler = liste.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Facility = a.TesisAdi ?? "",
                    Group = a.DomainName ?? "",
                    Subtitle = a.IpAddress ?? "",
                    IsOnline = a.IsOnline,
                    HasAgent = true,
                    IsAgentOnline = a.IsOnline,
                    Badge = a.IsOnline ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI",
                    BadgeClass = a.IsOnline ? "badge-success" : "badge-danger"
                }).ToList();
                // Agents without a domain are left out, and the names are deduplicated and sorted
                // for the picker's domain filter.
                _alanlar = liste.Select(a => a.DomainName ?? "").Where(d => d.Length > 0).Distinct().OrderBy(d => d).ToList();
            }
            catch (Exception ex)
            {
                Bildirim.Hata(HataCevirici.Turkce(ex));
                // On failure the picker is not opened.
                return;
            }
        }
        // Opening the picker renders it after the form in BuildRenderTree.
        _secici = true;
    }

    /// <summary>
    /// Facility names come from the loaded agents rather than from _tesisler, so only facilities
    /// that have agents appear in the picker filter.
    /// </summary>
    private List<string> SeciciTesisleri() =>
        _makineler.Select(m => m.Facility).Where(f => f.Length > 0).Distinct().OrderBy(f => f).ToList();

    /// <summary>Kural tek bir bilgisayara yazılır; birden çok seçimde uyarı verilir ve seçici açık kalır.</summary>
    private void MakineSecildi(HashSet<string> secilen)
    {
        // Zero or several selections are rejected with a message and the picker stays open.
        if (secilen.Count != 1)
        {
            Bildirim.Hata("Kural tek bir bilgisayara yazılır; yalnızca bir bilgisayar seçin. Birden çok bilgisayar için tesis hedefini kullanın.");
            return;
        }
        _secici = false;
        // If the form was closed while the picker was open, the picker still closes but the
        // selection is dropped.
        if (_yeni == null) return;
        _yeni.AgentId = secilen.First();
        // Falls back to the agent id as the display name when the id is not found among the cached
        // machines.
        _yeni.MakineAdi = _makineler.FirstOrDefault(m => m.Id == _yeni.AgentId)?.Name ?? _yeni.AgentId;
    }

    /// <summary>
    /// Validates the form in order, stops at the first problem with a message, then posts the rule
    /// and reloads the list on success.
    /// </summary>
    private async Task Kaydet()
    {
        if (_yeni == null) return;
        var f = _yeni;
        // The shared IzlemeKurallari.Engel check covers type, value and condition and returns a
        // message when they are not acceptable.
        var engel = IzlemeKurallari.Engel(f.Tur, f.Deger, f.Kosul);
        if (engel != null) { Bildirim.Hata(engel); return; }
        // Target checks run only after the type and value checks pass, so the user sees one
        // message at a time.
        if (f.Hedef == "makine" && f.AgentId.Length == 0) { Bildirim.Hata("Bir bilgisayar seçin."); return; }
        if (f.Hedef == "tesis" && f.FacilityId == 0) { Bildirim.Hata("Bir tesis seçin."); return; }
        // Disables both form buttons and changes the save label while the request runs.
        _islemde = true;
        try
        {
            var client = ApiClient.Create();
            // facilityId is null and agentId empty for every target but their own, so an "hepsi"
            // rule is sent with neither; the value is trimmed and new rules are always sent as
            // active.
            var yanit = await client.PostAsJsonAsync("api/Izleme/kurallar", new
            {
                tur = f.Tur,
                deger = f.Deger.Trim(),
                kosul = f.Kosul,
                facilityId = f.Hedef == "tesis" ? (int?)f.FacilityId : null,
                agentId = f.Hedef == "makine" ? f.AgentId : "",
                bildirim = f.Bildirim,
                aktif = true,
                aciklama = f.Aciklama
            });
            // A non-success status shows the server's message when ApiYanit can read one,
            // otherwise a generic text, and keeps the form open with its input.
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "İşlem tamamlanamadı.");
                return;
            }
            Bildirim.Basari("Kural eklendi. Bilgisayarlara birkaç dakika içinde ulaşır.");
            // The form closes only after a successful save.
            _yeni = null;
            // Reloads rules so the new row and the refreshed counts appear.
            await Yukle();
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

    /// <summary>
    /// Sends both flags on every call; each button flips one and passes the other unchanged, so an
    /// active rule with notifications on sends aktif false and bildirim true when "Kapat" is
    /// clicked.
    /// </summary>
    private async Task Durum(KuralDto k, bool aktif, bool bildirim)
    {
        _islemde = true;
        try
        {
            var yanit = await ApiClient.Create().PutAsJsonAsync($"api/Izleme/kurallar/{k.Id}",
                new { aktif, bildirim });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "İşlem tamamlanamadı.");
                return;
            }
            Bildirim.Basari("Kural güncellendi.");
            // The row is not changed locally; the updated state appears only after the reload.
            await Yukle();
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

    /// <summary>
    /// Asks for confirmation through the JS dialog before sending the delete request.
    /// </summary>
    private async Task Sil(KuralDto k)
    {
        // The dialog text names the rule by its type label and value.
        var onay = await SilmeOnayi.SorAsync(JS, "Kural silinsin mi?",
            TurAdi(k.Tur) + " kuralı (" + k.Deger + ") silinecek. Geçmiş olay kayıtları silinmez.", "Evet, sil");
        // A declined confirmation returns before any flag is set or request is sent.
        if (!onay)
            return;
        _islemde = true;
        try
        {
            var yanit = await ApiClient.Create().DeleteAsync($"api/Izleme/kurallar/{k.Id}");
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit) ?? "İşlem tamamlanamadı.");
                return;
            }
            Bildirim.Basari("Kural silindi.");
            await Yukle();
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

    /// <summary>Türe göre gösterilecek örnek metin (alan yer tutucusu için).</summary>
    private static string Ornek(string t) => t switch
    {
        "port" => "ör. 1433",
        "dosya" => @"ör. D:\Uygulama\Ayarlar",
        _ => "ör. Spooler"
    };

    /// <summary>
    /// Display label for a rule type; an unknown type is shown as its raw value. It also feeds the
    /// rule search, so searching by the label finds the rule.
    /// </summary>
    private static string TurAdi(string t) => t switch
    {
        "hizmet" => "Hizmet",
        "port" => "Port",
        "dosya" => "Klasör",
        _ => t
    };

    /// <summary>
    /// Any type other than port or folder, including an empty or unknown one, gets the service-name
    /// label.
    /// </summary>
    private static string DegerEtiketi(string t) => t switch
    {
        "port" => "Port numarası",
        "dosya" => "Klasör yolu",
        _ => "Hizmet adı"
    };

    // --- Görünüm ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is added before the permission check, so it renders even for users who
        // cannot view the page.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddMarkupContent(2, "İzleme Kuralları - ");
            baslik.AddContent(3, "Zentavo");
        }));
        builder.CloseComponent();

        // The view permission is checked again at render, since OnInitializedAsync returns early
        // without loading anything.
        if (!Auth.HasPermission("alerts.view"))
        {
            builder.AddMarkupContent(4, "<div class=\"card\" style=\"padding:24px;\">Bu ekranı görüntüleme yetkiniz yok.</div>");
        }
        else
        {
            // Each drawing helper numbers its own sequence from zero; wrapping each in its own
            // region keeps those numbers from clashing with the others'.
            builder.OpenRegion(5);
            BaslikCiz(builder);
            builder.CloseRegion();

            builder.OpenRegion(6);
            SekmeleriCiz(builder);
            builder.CloseRegion();

            // Only one tab's content is built per render.
            if (_sekme == "kural")
            {
                builder.OpenRegion(7);
                KurallariCiz(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(8);
                OlaylariCiz(builder);
                builder.CloseRegion();
            }

            // The form overlay is built on top of whichever tab is showing.
            if (_yeni != null)
            {
                builder.OpenRegion(9);
                FormuCiz(builder, _yeni);
                builder.CloseRegion();
            }

            // The picker is built after the form, so both can be open at once while a computer is
            // chosen.
            if (_secici)
            {
                builder.OpenRegion(10);
                SeciciyiCiz(builder);
                builder.CloseRegion();
            }
        }

        // The style block is added in both branches, including the no-permission card.
        builder.AddMarkupContent(11, Stil);
    }

    /// <summary>
    /// Builds the page title with its help note, the new-rule button and, when needed, the
    /// agent-version warning.
    /// </summary>
    private void BaslikCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "me-page-header");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "me-page-title");
        builder.AddMarkupContent(5, "\nİzleme Kuralları\n");
        builder.OpenComponent<SayfaNotu>(6);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(icerik => icerik.AddMarkupContent(8, SayfaNotuMetni)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        // The new-rule button appears only with manage permission.
        if (Auth.HasPermission("alerts.manage"))
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniAc));
            builder.AddContent(12, "Yeni kural");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The warning shows only when at least one agent lacks support and at least one rule
        // exists; with 40 agents of which 3 are old, it reads 40 then 3 in bold, followed by the
        // required version from _gerekenAjan.
        if (_eskiAjan > 0 && _kurallar.Count > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "izleme-uyari");
            builder.AddContent(15, _toplamAjan);
            builder.AddContent(16, " bilgisayardan ");
            builder.OpenElement(17, "b");
            builder.AddContent(18, _eskiAjan);
            builder.CloseElement();
            builder.AddMarkupContent(19, " tanesinin ajanı bu özelliği desteklemiyor (");
            builder.AddContent(20, _gerekenAjan);
            builder.AddMarkupContent(21, " ve sonrası gerekir).\nBu bilgisayarlar ajanları güncellenene kadar kuralları uygulamaz ve olay bildirmez.\n");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The rules tab count shows all loaded rules, not the filtered count.
    /// </summary>
    private void SekmeleriCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "me-tabs izleme-sekmeler");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "me-tab " + (_sekme == "kural" ? "active" : ""));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SekmeSec("kural")));
        builder.AddContent(5, "Kurallar (");
        builder.AddContent(6, _kurallar.Count);
        builder.AddContent(7, ")");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "me-tab " + (_sekme == "olay" ? "active" : ""));
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SekmeSec("olay")));
        builder.AddContent(12, "Olaylar");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the search and type filters, the refresh button, then a loading card, an empty card
    /// or the rule table.
    /// </summary>
    private void KurallariCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "liste-serit izleme-serit");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "liste-serit-filtre");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "form-input liste-arama");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "placeholder", "Ara (hizmet, port, klasör, bilgisayar, tesis)...");
        builder.AddAttribute(8, "aria-label", "Kural ara");
        builder.AddAttribute(9, "value", _ara);
        // The search field is updated on each keystroke, and the next render re-filters the rows.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _ara = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-input liste-filtre");
        builder.AddAttribute(14, "aria-label", "Tür");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_tur));
        // CreateBinder together with SetUpdatesAttributeName gives two-way binding: the select
        // shows _tur and writes the chosen value back into it.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, deger => _tur = deger, _tur));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(17, "option");
        // The empty option value means all types, since GorunenKurallar skips the type check when
        // _tur is empty.
        builder.AddAttribute(18, "value");
        builder.AddMarkupContent(19, "Tüm türler");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "hizmet");
        builder.AddContent(23, "Hizmet");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "port");
        builder.AddContent(27, "Port");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "dosya");
        builder.AddMarkupContent(31, "Klasör");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "liste-serit-islem");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(37, "disabled", _yukleniyor);
        // Reloads only the rules; the event list and any rule filter are left as they are.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddContent(39, "Yenile");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The loading card appears only when there are no rows yet; during a refresh of an
        // existing list the table stays visible.
        if (_yukleniyor && _kurallar.Count == 0)
        {
            builder.AddMarkupContent(40, "<div class=\"card izleme-bos\">Yükleniyor...</div>");
            return;
        }
        // When rules exist but the filters match none, the table renders with an empty body
        // instead of this card.
        if (_kurallar.Count == 0)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "card izleme-bos");
            builder.AddMarkupContent(43, "Henüz izleme kuralı yok.");
            builder.AddContent(44, Auth.HasPermission("alerts.manage") ? " \"Yeni kural\" ile ilk kuralı ekleyin (ör. Spooler hizmeti, 1433 numaralı port)." : "");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "card");
        builder.OpenElement(47, "table");
        builder.AddAttribute(48, "class", "data-table");
        builder.AddMarkupContent(49, "<thead><tr><th>İzlenen</th><th>Hedef</th><th>Durum</th><th>Son 7 gün</th><th>Ekleyen</th><th></th></tr></thead>\n");
        builder.OpenElement(50, "tbody");
        // The filtered list is computed once for the loop.
        foreach (var k in GorunenKurallar)
        {
            // Action buttons need both the manage permission and, through Degistirebilir, a rule
            // this user is allowed to change.
            var yonetebilir = Auth.HasPermission("alerts.manage") && Degistirebilir(k);
            builder.OpenElement(51, "tr");

            builder.OpenElement(52, "td");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "badge badge-secondary");
            builder.AddContent(55, TurAdi(k.Tur));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n");
            builder.OpenElement(57, "b");
            builder.AddAttribute(58, "class", "izleme-deger");
            builder.AddContent(59, k.Deger);
            builder.CloseElement();
            // The condition is shown only for port rules.
            if (k.Tur == "port")
            {
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "izleme-alt izleme-kosul");
                // Any condition other than "acilinca" is shown as the report-when-closed text.
                builder.AddContent(62, k.Kosul == "acilinca" ? "açılınca haber ver" : "kapanınca haber ver");
                builder.CloseElement();
            }
            if (k.Aciklama.Length > 0)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "izleme-alt");
                builder.AddContent(65, k.Aciklama);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(66, "td");
            // The target column prefers the agent, then the facility, and shows all facilities
            // when the rule has neither.
            if (k.AgentId.Length > 0)
            {
                builder.OpenComponent<MakineAdi>(67);
                // Falls back to the agent id when the server sent no machine name.
                builder.AddComponentParameter(68, "Ad", k.MakineAdi.Length > 0 ? k.MakineAdi : k.AgentId);
                builder.AddComponentParameter(69, "AgentId", k.AgentId);
                builder.CloseComponent();
            }
            else if (k.FacilityId.HasValue)
            {
                builder.OpenElement(70, "span");
                builder.AddContent(71, "Tesis: ");
                builder.OpenElement(72, "b");
                // A facility id with no name is shown as a deleted facility.
                builder.AddContent(73, k.TesisAdi.Length > 0 ? k.TesisAdi : "(silinmiş tesis)");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(74, "<span>Bütün tesisler</span>");
            }
            builder.CloseElement();

            builder.OpenElement(75, "td");
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "badge " + (k.Aktif ? "badge-success" : "badge-secondary"));
            builder.AddContent(78, k.Aktif ? "Açık" : "Kapalı");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "izleme-alt");
            builder.AddContent(82, k.Bildirim ? "bildirim açık" : "yalnızca kayıt");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(83, "td");
            // A non-zero count becomes a button that opens the event tab filtered to this rule.
            if (k.SonOlaylar > 0)
            {
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KuralinOlaylari(k)));
                builder.AddContent(87, k.SonOlaylar);
                builder.AddContent(88, " sorun");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(89, "<span class=\"izleme-alt\">sorun yok</span>");
            }
            builder.CloseElement();

            builder.OpenElement(90, "td");
            builder.AddContent(91, k.Olusturan);
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "izleme-alt");
            // Saat.Bicim formats the creation time for display.
            builder.AddContent(94, Saat.Bicim(k.Olusturma));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(95, "td");
            if (yonetebilir)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "izleme-islem");
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(100, "disabled", _islemde);
                // Flips the active state and keeps notifications as they are.
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Durum(k, !k.Aktif, k.Bildirim)));
                builder.AddContent(102, k.Aktif ? "Kapat" : "Aç");
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n");
                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(106, "disabled", _islemde);
                // Flips notifications and keeps the active state as it is.
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Durum(k, k.Aktif, !k.Bildirim)));
                builder.AddContent(108, k.Bildirim ? "Bildirimi kapat" : "Bildirimi aç");
                builder.CloseElement();
                builder.AddMarkupContent(109, "\n");
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "class", "btn btn-sm btn-danger");
                builder.AddAttribute(112, "disabled", _islemde);
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sil(k)));
                builder.AddContent(114, "Sil");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the event filters, the optional rule-filter button and refresh, then a loading card,
    /// an empty card or the event table.
    /// </summary>
    private void OlaylariCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "liste-serit izleme-serit");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "liste-serit-filtre");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "form-input liste-arama");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "placeholder", "Ara (bilgisayar, hizmet, port, dosya)...");
        builder.AddAttribute(8, "aria-label", "Olay ara");
        builder.AddAttribute(9, "value", _olayAra);
        // Like the rule search, this filters only in memory and sends nothing to the server.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _olayAra = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-input liste-filtre");
        builder.AddAttribute(14, "aria-label", "Süre");
        builder.AddAttribute(15, "value", _gun);
        // Each change refetches through GunDegisti, unlike the search box.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, GunDegisti));
        builder.OpenElement(17, "option");
        builder.AddAttribute(18, "value", "1");
        builder.AddContent(19, "Son 24 saat");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "7");
        builder.AddMarkupContent(23, "Son 7 gün");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "30");
        builder.AddMarkupContent(27, "Son 30 gün");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "90");
        builder.AddMarkupContent(31, "Son 90 gün");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "select");
        builder.AddAttribute(34, "class", "form-input liste-filtre");
        builder.AddAttribute(35, "aria-label", "Olay türü");
        builder.AddAttribute(36, "value", _yalnizSorun ? "1" : "0");
        // Each change refetches through SorunDegisti.
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SorunDegisti));
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", "1");
        builder.AddMarkupContent(40, "Yalnızca sorunlar");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "0");
        builder.AddMarkupContent(44, "Bütün olaylar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "liste-serit-islem");
        // The rule filter button shows which rule is filtering and clears the filter in memory
        // without refetching.
        if (_kuralSuzgeci != null)
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kuralSuzgeci = null; }));
            builder.AddMarkupContent(51, "Kural süzgecini kaldır (");
            builder.AddContent(52, _kuralSuzgeci.Deger);
            builder.AddContent(53, ")");
            builder.CloseElement();
        }
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(56, "disabled", _yukleniyor);
        // Reloads with the current day and problem settings; the rule filter is kept.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OlaylariYukle));
        builder.AddContent(58, "Yenile");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The loading card shows only while the list is empty; with earlier rows present the old
        // table stays until the new list arrives.
        if (_yukleniyor && _olaylar.Count == 0)
        {
            builder.AddMarkupContent(59, "<div class=\"card izleme-bos\">Yükleniyor...</div>");
            return;
        }
        // Read once so the empty check and the loop use the same filtered list.
        var olaylar = GorunenOlaylar;
        // This message also appears when the search or the rule filter hides every loaded event.
        if (olaylar.Count == 0)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "card izleme-bos");
            builder.AddMarkupContent(62, "Seçilen sürede ");
            builder.AddContent(63, _yalnizSorun ? "sorun" : "olay");
            builder.AddMarkupContent(64, " kaydı yok.");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "card");
        builder.OpenElement(67, "table");
        builder.AddAttribute(68, "class", "data-table");
        builder.AddMarkupContent(69, "<thead><tr><th>Zaman</th><th>Bilgisayar</th><th>İzlenen</th><th>Olay</th><th>Ayrıntı</th></tr></thead>\n");
        builder.OpenElement(70, "tbody");
        foreach (var o in olaylar)
        {
            builder.OpenElement(71, "tr");
            builder.OpenElement(72, "td");
            builder.AddAttribute(73, "class", "izleme-zaman");
            builder.AddContent(74, Saat.Bicim(o.Zaman));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n");
            builder.OpenElement(76, "td");
            builder.OpenComponent<MakineAdi>(77);
            builder.AddComponentParameter(78, "Ad", o.MakineAdi);
            builder.AddComponentParameter(79, "AgentId", o.AgentId);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");
            builder.OpenElement(81, "td");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "badge badge-secondary");
            builder.AddContent(84, TurAdi(o.Tur));
            builder.CloseElement();
            builder.AddContent(85, " ");
            builder.OpenElement(86, "b");
            builder.AddAttribute(87, "class", "izleme-deger");
            builder.AddContent(88, o.Deger);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n");
            builder.OpenElement(90, "td");
            builder.OpenElement(91, "span");
            // Problem events get the danger badge, all others the success badge.
            builder.AddAttribute(92, "class", "badge " + (o.Sorun ? "badge-danger" : "badge-success"));
            builder.AddContent(93, o.OlayAdi);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n");
            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", "izleme-ayrinti");
            builder.AddContent(97, o.Ayrinti);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes the form object as a parameter; every binder below writes into that same object, which
    /// is _yeni.
    /// </summary>
    private void FormuCiz(RenderTreeBuilder builder, YeniKural yeni)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "izleme-ortu");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card izleme-pencere");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-label", "Yeni izleme kuralı");
        builder.AddMarkupContent(6, "<div class=\"izleme-pencere-baslik\">Yeni izleme kuralı</div>\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "izleme-form");

        // Tür
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "form-group");
        builder.AddMarkupContent(11, "<label for=\"i-tur\">Ne izlenecek</label>\n");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "id", "i-tur");
        builder.AddAttribute(14, "class", "form-input");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(yeni.Tur));
        // Changing the type re-renders the form, swapping the value label, the placeholder, the
        // help text and the port condition field.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.Tur = deger, yeni.Tur));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(17, "option");
        builder.AddAttribute(18, "value", "hizmet");
        builder.AddContent(19, "Hizmet (durursa haber ver)");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "port");
        builder.AddMarkupContent(23, "Port (açılır ya da kapanırsa haber ver)");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "dosya");
        builder.AddMarkupContent(27, "Klasör (dosya değişirse haber ver)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Port koşulu
        if (yeni.Tur == "port")
        {
            // The condition field is built only for port rules; Kosul keeps its value when the
            // type changes.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-group");
            builder.AddMarkupContent(30, "<label for=\"i-kosul\">Ne zaman haber verilsin</label>\n");
            builder.OpenElement(31, "select");
            builder.AddAttribute(32, "id", "i-kosul");
            builder.AddAttribute(33, "class", "form-input");
            builder.AddAttribute(34, "value", BindConverter.FormatValue(yeni.Kosul));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.Kosul = deger, yeni.Kosul));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", "kapaninca");
            builder.AddMarkupContent(38, "Port kapanınca (açık kalmalı: veritabanı, uygulama sunucusu)");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n");
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", "acilinca");
            builder.AddMarkupContent(42, "Port açılınca (kapalı kalmalı: uzak masaüstü, telnet)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // İzlenen değer
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "form-group izleme-genis");
        builder.OpenElement(45, "label");
        builder.AddAttribute(46, "for", "i-deger");
        builder.AddContent(47, DegerEtiketi(yeni.Tur));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "id", "i-deger");
        builder.AddAttribute(51, "class", "form-input");
        // Values are limited to 200 characters in the browser; Kaydet trims them before sending.
        builder.AddAttribute(52, "maxlength", "200");
        builder.AddAttribute(53, "autocomplete", "off");
        builder.AddAttribute(54, "placeholder", Ornek(yeni.Tur));
        builder.AddAttribute(55, "value", BindConverter.FormatValue(yeni.Deger));
        builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.Deger = deger, yeni.Deger));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "izleme-alt");
        switch (yeni.Tur)
        {
            case "port":
                builder.AddMarkupContent(60, "<span>Bilgisayarın kendi üzerinde dinlenen TCP portu (1-65535).</span>");
                break;
            case "dosya":
                builder.AddMarkupContent(61, "<span>Klasörün tam yolu. Alt klasörler 4 düzeye, toplam 5000 dosyaya kadar izlenir; sürekli değişen klasörler (Windows, Users, ProgramData) seçilemez.</span>");
                break;
            default:
                builder.AddMarkupContent(62, "<span>Hizmetler penceresindeki \"Hizmet adı\" (görünen ad değil). Bu hizmetin bulunmadığı bilgisayarlar olay üretmez.</span>");
                break;
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n");

        // Hedef
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "form-group izleme-genis");
        builder.AddMarkupContent(66, "<label for=\"i-hedef\">Nerede</label>\n");
        builder.OpenElement(67, "select");
        builder.AddAttribute(68, "id", "i-hedef");
        builder.AddAttribute(69, "class", "form-input");
        // The target uses a plain value and HedefDegisti rather than a binder, so a null value
        // falls back to the single-computer target.
        builder.AddAttribute(70, "value", yeni.Hedef);
        builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HedefDegisti));
        builder.OpenElement(72, "option");
        builder.AddAttribute(73, "value", "makine");
        builder.AddContent(74, "Tek bilgisayar");
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n");
        builder.OpenElement(76, "option");
        builder.AddAttribute(77, "value", "tesis");
        builder.AddMarkupContent(78, "Bir tesisin bütün bilgisayarları");
        builder.CloseElement();
        // The all-facilities target is offered only when the server reported _merkez.
        if (_merkez)
        {
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", "hepsi");
            builder.AddMarkupContent(81, "Bütün tesisler");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The computer row shows the chosen machine with a change button, or only a choose button
        // when none is chosen yet.
        if (yeni.Hedef == "makine")
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "form-group izleme-genis izleme-makine");
            if (yeni.AgentId.Length > 0)
            {
                builder.OpenElement(84, "span");
                builder.AddContent(85, "Bilgisayar: ");
                builder.OpenElement(86, "b");
                builder.AddContent(87, yeni.MakineAdi);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n");
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SeciciAc));
                builder.AddMarkupContent(92, "Değiştir");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SeciciAc));
                builder.AddMarkupContent(96, "Bilgisayar seç");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (yeni.Hedef == "tesis")
        {
            // The facility select lists every facility from _tesisler after a "0" placeholder
            // option that keeps FacilityId at zero.
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "form-group izleme-genis");
            builder.AddMarkupContent(99, "<label for=\"i-tesis\">Tesis</label>\n");
            builder.OpenElement(100, "select");
            builder.AddAttribute(101, "id", "i-tesis");
            builder.AddAttribute(102, "class", "form-input");
            builder.AddAttribute(103, "value", BindConverter.FormatValue(yeni.FacilityId));
            // The binder converts the selected option back to an int for FacilityId.
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.FacilityId = deger, yeni.FacilityId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(105, "option");
            builder.AddAttribute(106, "value", "0");
            builder.AddMarkupContent(107, "(seçin)");
            builder.CloseElement();
            foreach (var t in _tesisler)
            {
                builder.OpenElement(108, "option");
                builder.AddAttribute(109, "value", t.Id);
                builder.AddContent(110, t.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Açıklama
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "form-group izleme-genis");
        builder.AddMarkupContent(113, "<label for=\"i-aciklama\">Açıklama (isteğe bağlı)</label>\n");
        builder.OpenElement(114, "input");
        builder.AddAttribute(115, "id", "i-aciklama");
        builder.AddAttribute(116, "class", "form-input");
        builder.AddAttribute(117, "maxlength", "200");
        builder.AddAttribute(118, "placeholder", "ör. HBYS veritabanı");
        builder.AddAttribute(119, "value", BindConverter.FormatValue(yeni.Aciklama));
        builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.Aciklama = deger, yeni.Aciklama));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n");

        // Bildirim
        builder.OpenElement(122, "label");
        builder.AddAttribute(123, "class", "izleme-onay izleme-genis");
        builder.OpenElement(124, "input");
        builder.AddAttribute(125, "type", "checkbox");
        // The checkbox uses the "checked" attribute for two-way binding of the bool.
        builder.AddAttribute(126, "checked", BindConverter.FormatValue(yeni.Bildirim));
        builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, deger => yeni.Bildirim = deger, yeni.Bildirim));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n");
        builder.AddMarkupContent(129, "<span>Sorun olduğunda e-posta / SMS gönder (kapalıysa yalnızca kayıt tutulur)</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n");

        // Düğmeler
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "izleme-dugmeler");
        builder.OpenElement(133, "button");
        builder.AddAttribute(134, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(135, "disabled", _islemde);
        // Cancel drops the form object and its input; it is disabled while a save is running.
        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _yeni = null; }));
        builder.AddMarkupContent(137, "Vazgeç");
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n");
        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(141, "disabled", _islemde);
        // Kaydet validates first and shows a message instead of sending when something is missing.
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
        builder.AddContent(143, _islemde ? "Kaydediliyor..." : "Kuralı ekle");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Hands the cached machines, domains and facility names to the picker; confirming goes to
    /// MakineSecildi and cancelling only closes the picker.
    /// </summary>
    private void SeciciyiCiz(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ComputerPicker>(0);
        builder.AddComponentParameter(1, "Title", "İzlenecek bilgisayar (tek bilgisayar seçin)");
        builder.AddComponentParameter(2, "Items", _makineler);
        builder.AddComponentParameter(3, "Domains", _alanlar);
        builder.AddComponentParameter(4, "Tesisler", SeciciTesisleri());
        builder.AddComponentParameter(5, "ShowStatusFilter", true);
        // MakineSecildi receives the set of chosen agent ids and keeps the picker open unless
        // exactly one is chosen.
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, MakineSecildi));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, () => { _secici = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Help text rendered as raw markup inside the SayfaNotu component in the page header.
    /// </summary>
    private const string SayfaNotuMetni =
        " Bilgisayarlarda <b>bir hizmetin çalışmasını</b>, <b>bir portun açık ya da kapalı kalmasını</b> ve " +
        "<b>bir klasördeki dosyaların değişmemesini</b> izler. Kural tek bir bilgisayara, bir tesise ya da bütün " +
        "tesislere yazılabilir. Bilgisayar durumu dakikada bir denetler; hizmet durduğunda, port durumu " +
        "değiştiğinde ya da klasörde bir dosya eklendiğinde, değiştiğinde ya da silindiğinde olay kaydedilir. " +
        "<b>Bildirim</b> açıksa nöbetçiye ve tesis sorumlusuna e-posta (hizmet ve portta SMS de) gider; aynı sorun " +
        "aynı bilgisayarda art arda bildirilmez. Kurallar bilgisayara en geç birkaç dakika içinde ulaşır. ";

    /// <summary>
    /// Style block added as markup on every render; the izleme-* classes used above are defined
    /// here, with the form switching to one column below 820px width.
    /// </summary>
    private const string Stil = @"<style>
    .izleme-sekmeler { margin-bottom: 12px; }
    .izleme-uyari { padding: 10px 12px; border: 1px solid var(--border-color); border-left: 3px solid var(--warning-text); border-radius: 8px; background: var(--bg-subtle); color: var(--text-secondary); font-size: .82rem; line-height: 1.5; margin-bottom: 12px; }
    .izleme-serit { margin-bottom: 12px; }
    .izleme-bos { padding: 32px; text-align: center; color: var(--text-secondary); }
    .izleme-alt { font-size: .76rem; color: var(--text-secondary); font-weight: 400; overflow-wrap: anywhere; }
    .izleme-deger { overflow-wrap: anywhere; color: var(--text-primary); margin-left: 4px; }
    .izleme-kosul { margin-left: 6px; }
    .izleme-zaman { white-space: nowrap; font-size: .82rem; }
    .izleme-ayrinti { font-size: .8rem; overflow-wrap: anywhere; color: var(--text-secondary); }
    .izleme-islem { display: flex; gap: 6px; justify-content: flex-end; flex-wrap: wrap; }
    .izleme-ortu { position: fixed; inset: 0; background: rgba(0,0,0,.5); z-index: 1100; display: flex; align-items: center; justify-content: center; }
    .izleme-pencere { width: min(680px, 94vw); max-height: 90vh; overflow: auto; padding: 18px; }
    .izleme-pencere-baslik { font-weight: 700; color: var(--text-primary); margin-bottom: 12px; }
    .izleme-form { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 10px; }
    .izleme-form .form-group { margin: 0; min-width: 0; }
    .izleme-genis { grid-column: 1 / -1; }
    .izleme-makine { display: flex; align-items: center; gap: 10px; flex-wrap: wrap; font-size: .86rem; color: var(--text-primary); }
    .izleme-onay { display: flex; align-items: flex-start; gap: 8px; font-size: .84rem; color: var(--text-primary); cursor: pointer; }
    .izleme-onay input { margin-top: 3px; flex: 0 0 auto; }
    .izleme-dugmeler { display: flex; justify-content: flex-end; gap: 8px; margin-top: 14px; flex-wrap: wrap; }
    @media (max-width: 820px) { .izleme-form { grid-template-columns: minmax(0, 1fr); } }
</style>";

    // --- Sunucudan gelen veriler ---

    private sealed class KuralSonucu
    {
        /// <summary>
        /// When true the user may change any rule and target all facilities.
        /// </summary>
        public bool Merkez { get; set; }
        public int EskiAjan { get; set; }
        public int ToplamAjan { get; set; }
        /// <summary>
        /// Version text shown in the warning as the minimum needed.
        /// </summary>
        public string GerekenAjan { get; set; } = "";
        public List<KuralDto> Kurallar { get; set; } = new();
    }

    private sealed class KuralDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Null together with an empty AgentId marks a rule written for all facilities.
        /// </summary>
        public int? FacilityId { get; set; }
        public bool Bildirim { get; set; }
        public bool Aktif { get; set; }
        public DateTimeOffset Olusturma { get; set; }
        /// <summary>
        /// Number of problem events shown in the rules table's "Son 7 gün" column and used to
        /// decide whether the count button appears.
        /// </summary>
        public int SonOlaylar { get; set; }
        public string Tur { get; set; } = "";
        public string Deger { get; set; } = "";
        public string Kosul { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string MakineAdi { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string Olusturan { get; set; } = "";
    }

    private sealed class OlayDto
    {
        public long Id { get; set; }
        /// <summary>
        /// Matched against KuralDto.Id when a single rule's events are shown.
        /// </summary>
        public int KuralId { get; set; }
        /// <summary>
        /// Decides the badge colour in the event table.
        /// </summary>
        public bool Sorun { get; set; }
        public DateTimeOffset Zaman { get; set; }
        public string AgentId { get; set; } = "";
        public string MakineAdi { get; set; } = "";
        public string Tur { get; set; } = "";
        public string Deger { get; set; } = "";
        public string Olay { get; set; } = "";
        public string OlayAdi { get; set; } = "";
        public string Ayrinti { get; set; } = "";
    }

    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    private sealed class AjanDto
    {
        public string? IpAddress { get; set; }
        public string? DomainName { get; set; }
        public string? TesisAdi { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Any non-zero status counts as online.
        /// </summary>
        public bool IsOnline => Status != 0;
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
    }

    /// <summary>
    /// A render-mode attribute for this class-based component, which has no Razor directive to set
    /// one.
    /// </summary>
    private sealed class SunucuModuAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Interactive server mode, so UI events are handled over the server connection.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
