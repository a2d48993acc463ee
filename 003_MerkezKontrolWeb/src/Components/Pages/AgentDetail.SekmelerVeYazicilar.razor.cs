/*
 * Loads, filters and pages the data behind an agent detail page's tabs, and runs the
 * printer-settings workflow. Each tab opener sets `_activeTab`, fetches its list over HTTP and
 * falls back to an empty list on any error. For printers, a hub request asks the agent for a
 * printer's settings. A hub callback stores the returned blob and opens a decision step. From
 * there the blob can be saved as a server profile, used to refresh a same-driver profile, or sent
 * to chosen machines, whose outcomes arrive through a second callback. Read-only properties derive
 * filtered and paged views from fields shared across the partial class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web;
using MerkezKontrol.Web.Services;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AgentDetail : ComponentBase, IAsyncDisposable
{
    private async Task YazilimSekmesiniAc()
    {
        _activeTab = "software";
        // The software tab loads only once: it returns if deployments are already held or a load
        // is in flight. A load that produced an empty list is retried on every open.
        if (_dagitimlar.Count > 0 || _dagitimlarYukleniyor) return;
        _dagitimlarYukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            // Bu ekranın "son dağıtımlar" ölçeği yeterince büyük olmalı:
            // makinenin çok eski kurulu/başarısız kaydı bile görünsün.
            var liste = await http.GetFromJsonAsync<List<MakineDagitimDto>>(
                $"api/SoftwarePackage/deployments?agentId={Uri.EscapeDataString(AgentId)}&count=200") ?? new();
            // Paketlerin GÜNCEL adlarını API'den getirip eşleştiriyoruz:
            // dağıtım kaydındaki PackageName eski kalabiliyor (paket yeniden
            // adlandırılınca da).
            var paketler = await http.GetFromJsonAsync<List<PaketAdiDto>>("api/SoftwarePackage") ?? new();
            // Each deployment's name comes from the current package list matched by Id, not from
            // its stored PackageName. For example, PackageId 7 with no matching package is shown
            // as "Paket #7".
            foreach (var d in liste)
                d.PaketAdi = paketler.FirstOrDefault(p => p.Id == d.PackageId)?.Name ?? ("Paket #" + d.PackageId);
            _dagitimlar = liste;
        }
        catch { _dagitimlar = new(); }
        finally { _dagitimlarYukleniyor = false; }
    }

    /// <summary>
    /// Known status codes become Turkish labels. Unknown codes pass through unchanged, and null
    /// shows "?".
    /// </summary>
    private static string DagitimDurumu(string? durum) => durum switch
    {
        "Completed" => "Tamamlandı",
        "Failed" => "Başarısız",
        "Pending" => "Bekliyor",
        "Downloading" => "İndiriliyor",
        "Installing" => "Kuruluyor",
        _ => durum ?? "?"
    };

    private async Task TalepSekmesiniAc()
    {
        _activeTab = "talepler";
        // Unlike the software tab, this list is requested again on every open. Any failure leaves
        // the tab empty instead of showing an error.
        try { _talepler = await ApiClient.Create().GetFromJsonAsync<List<TalepSatiri>>($"api/Talep/agent/{AgentId}") ?? new(); }
        catch { _talepler = new(); }
    }

    private async Task GecmisSekmesiniAc()
    {
        _activeTab = "gecmis";
        // Same pattern as the requests tab: it fetches the latest 200 log entries for this agent
        // on each open and shows an empty list on failure.
        try { _gecmis = await ApiClient.Create().GetFromJsonAsync<List<GecmisSatiri>>($"api/IslemLog/agent/{AgentId}?count=200") ?? new(); }
        catch { _gecmis = new(); }
    }

    private void GarantiDuzenleAc() => _garantiDuzenle = true;

    private async Task GarantiKaydet()
    {
        try
        {
            var hc = ApiClient.Create();
            // `temizle` is true only when purchase date, warranty end and supplier are all empty;
            // `kunyeNo` is not part of that check. For example, two null dates and supplier "  "
            // send `temizle = true`.
            await ApiYanit.Dogrula(hc.PutAsJsonAsync($"api/Agents/{AgentId}/kunye",
                new
                {
                    kunyeNo = _kunyeNo,
                    purchaseDate = _alimTarihi,
                    warrantyEnd = _garantiBitis,
                    supplier = _tedarikci,
                    temizle = !_alimTarihi.HasValue && !_garantiBitis.HasValue && string.IsNullOrWhiteSpace(_tedarikci)
                }));
            // Edit mode closes only if `Dogrula` completes without throwing. On failure the form
            // stays open and the error is shown.
            _garantiDuzenle = false;
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// This is a three-state badge. Null renders muted "Bilinmiyor", true renders green "Açık", and
    /// false renders red "Kapalı". The two known states are followed by the muted description.
    /// </summary>
    private static MarkupString GuvenlikMetni(bool? durum, string aciklama)
        => durum.HasValue
            ? new MarkupString(durum.Value
                ? $"<span style='color:var(--success-text); font-weight:600;'>Açık</span> <span style='color:var(--text-muted); font-size:.8rem;'>{aciklama}</span>"
                : $"<span style='color:var(--danger-text); font-weight:600;'>Kapalı</span> <span style='color:var(--text-muted); font-size:.8rem;'>{aciklama}</span>")
            : new MarkupString("<span style='color:var(--text-muted);'>Bilinmiyor</span>");

    private static string EvetHayir(bool? deger) => deger == true ? "açık" : deger == false ? "kapalı" : "?";

    // Yazıcı ayarı dağıtma bilgisayar seçeceğinde panele aynı filtreler gelsin.
    private List<string> YaziciPickerTesisler()
        => _yaziciPickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t))
           .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    private async Task YaziciAyariniAl(string yaziciAdi)
    {
        _yaziciAdi = yaziciAdi;
        // The previous settings blob is cleared so `YaziciAyariniUygula` refuses to send until a
        // fresh one arrives. The blob comes back later through `YaziciAyariGeldi`, not from this
        // call.
        _yaziciDevMode = "";
        Bildirim.Basari($"\"{yaziciAdi}\" ayarı alınıyor...");
        try { await HubService.YaziciAyariOku(AgentId, yaziciAdi); }
        catch (Exception ex) { Bildirim.Hata("Ayar istenemedi: " + HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// This is a hub callback and can fire for any agent. It drops events for other agents using a
    /// case-insensitive Id comparison, and uses `InvokeAsync` so rendering runs on the component's
    /// dispatcher.
    /// </summary>
    private async void YaziciAyariGeldi(string agentId, string yazici, string devMode, string surucu, string hata)
    {
        if (!string.Equals(agentId, AgentId, StringComparison.OrdinalIgnoreCase)) return;
        // Either an error text or an empty blob counts as failure. In that case the earlier
        // printer fields stay untouched and the decision panel does not open.
        if (!string.IsNullOrEmpty(hata) || string.IsNullOrEmpty(devMode))
        {
            Bildirim.Hata("Ayar alınamadı: " + (string.IsNullOrEmpty(hata) ? "yazıcı ayarı boş" : hata));
            await InvokeAsync(StateHasChanged);
            return;
        }
        _yaziciDevMode = devMode;
        _yaziciAdi = yazici;
        _yaziciSurucu = surucu ?? "";
        // The suggested profile name is the driver name, or the printer name when the driver is
        // blank. For example, printer "Depo" with no driver suggests "Depo".
        _profilAd = string.IsNullOrWhiteSpace(surucu) ? yazici : surucu;
        _profilAciklama = "";
        // This resets the refresh target chosen for an earlier printer, so `ProfilTazele` does not
        // reuse that choice.
        _tazelenecekProfil = 0;
        // The same-driver profiles are loaded before `_yaziciKarar` is set, so the decision panel
        // opens with its list already filled.
        _ayniSurucuProfilleri = await AyniSurucuProfilleri(_yaziciSurucu);
        _yaziciKarar = true;
        await InvokeAsync(StateHasChanged);
    }

    // Profili sunucudaki yazıcı profilleri tablosuna kaydeder.
    private async Task ProfilKaydet()
    {
        // A blank name is rejected before any request. The name is trimmed when sent, and the
        // decision panel stays open if saving fails.
        if (string.IsNullOrWhiteSpace(_profilAd)) { Bildirim.Hata("Profil adı boş olamaz."); return; }
        try
        {
            var istek = new
            {
                ad = _profilAd.Trim(),
                surucu = _yaziciSurucu,
                ornekYazici = _yaziciAdi,
                sourceHost = _agent?.MachineName ?? AgentId,
                devMode = _yaziciDevMode,
                aciklama = _profilAciklama
            };
            await ApiYanit.Dogrula(ApiClient.Create().PostAsJsonAsync("api/YaziciProfil", istek));
            _yaziciKarar = false;
            Bildirim.Basari($"\"{_profilAd}\" profili kaydedildi. Yazıcı Profilleri sayfasından istediğiniz makinelere uygulayabilirsiniz.");
        }
        catch (Exception ex) { Bildirim.Hata("Profil kaydedilemedi: " + HataCevirici.Turkce(ex)); }
    }

    private async Task<List<YaziciProfilOzeti>> AyniSurucuProfilleri(string surucu)
    {
        // A blank driver returns an empty list without calling the API, so even wildcard profiles
        // are not offered for refresh.
        if (string.IsNullOrWhiteSpace(surucu)) return new();
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<YaziciProfilOzeti>>("api/YaziciProfil") ?? new();
            // A profile matches when its driver equals the given one case-insensitively, or when
            // its driver is "*", which matches every driver. Matches are sorted by name in the
            // current culture.
            return liste.Where(p => p.Surucu == "*" || string.Equals(p.Surucu, surucu, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(p => p.Ad, StringComparer.CurrentCulture).ToList();
        }
        catch { return new(); }
    }

    private async Task ProfilUygulamaAc(PrinterInfo p)
    {
        _profilHedefYazici = p.Name;
        _profilHedefSurucu = p.DriverName ?? "";
        _uygunProfiller = new();
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<YaziciProfilOzeti>>("api/YaziciProfil") ?? new();
            // This uses the same driver-or-"*" rule as `AyniSurucuProfilleri`, applied to the
            // target printer's driver.
            _uygunProfiller = liste.Where(x => x.Surucu == "*" || string.Equals(x.Surucu, _profilHedefSurucu, StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(x => x.Ad, StringComparer.CurrentCulture).ToList();
        }
        catch (Exception ex) { Bildirim.Hata("Profiller alınamadı: " + HataCevirici.Turkce(ex)); }
        // The picker opens even when loading failed, and then shows an empty list.
        _profilSecim = true;
    }

    private async Task ProfiliBuMakineyeUygula(YaziciProfilOzeti profil)
    {
        _profilUygulaniyor = true;
        try
        {
            var detay = await ApiClient.Create().GetFromJsonAsync<YaziciProfilDetay>($"api/YaziciProfil/{profil.Id}/devmode");
            if (detay is null) { Bildirim.Hata("Profil okunamadı."); return; }

            var alanlarJson = detay.Alanlar is null ? "" : JsonSerializer.Serialize(detay.Alanlar);
            var komutMetni = detay.Komut?.Uret() ?? "";
            // The hub connection is ensured before any of the three sends below.
            await HubService.ConnectAsync();
            // The hub call depends on the profile's content. Command text takes precedence, then
            // field JSON, then the bare DevMode. For example, a profile with both `Komut` and
            // `Alanlar` goes through `YaziciProfilGonder`, carrying both.
            if (!string.IsNullOrEmpty(komutMetni))
                await HubService.YaziciProfilGonder(AgentId, detay.Surucu, detay.DevMode ?? "", alanlarJson, komutMetni, uygulaBelgeKimligi: true);
            else if (!string.IsNullOrEmpty(alanlarJson))
                await HubService.YaziciAlanUygula(AgentId, detay.Surucu, detay.DevMode ?? "", alanlarJson, uygulaBelgeKimligi: true);
            else
                await HubService.YaziciProfiliUygula(AgentId, detay.Surucu, detay.DevMode ?? "", uygulaBelgeKimligi: true);

            _profilSecim = false;
            _yaziciAdi = _profilHedefYazici;
            // The entry shows as pending until `YaziciUygulamaSonucuGeldi` overwrites it with the
            // agent's reply.
            _yaziciSonuclar[_agent?.MachineName ?? AgentId] = "gönderildi, yanıt bekleniyor...";
            Bildirim.Basari($"\"{profil.Ad}\" bu makineye gönderildi.");
        }
        catch (Exception ex) { Bildirim.Hata("Uygulanamadı: " + HataCevirici.Turkce(ex)); }
        finally { _profilUygulaniyor = false; }
    }

    private async Task ProfilTazele()
    {
        // Only a profile from the same-driver list loaded in `YaziciAyariGeldi` can be refreshed.
        var hedef = _ayniSurucuProfilleri.FirstOrDefault(p => p.Id == _tazelenecekProfil);
        if (hedef is null) { Bildirim.Hata("Profil seçilmedi."); return; }
        try
        {
            // This overwrites the profile's DevMode with the blob captured from this machine and
            // keeps its name. It sends null for description and fields. Machines that already
            // received the profile keep their old settings until it is applied again.
            await ApiYanit.Dogrula(ApiClient.Create().PutAsJsonAsync($"api/YaziciProfil/{hedef.Id}/devmode", new
            {
                ad = hedef.Ad,
                surucu = _yaziciSurucu,
                ornekYazici = _yaziciAdi,
                sourceHost = _agent?.MachineName ?? AgentId,
                devMode = _yaziciDevMode,
                aciklama = (string?)null,
                alanlar = (object?)null
            }));
            _yaziciKarar = false;
            Bildirim.Basari($"\"{hedef.Ad}\" profilinin ayarı bu makineden tazelendi. Makinelere yeniden uygulamanız gerekir.");
        }
        catch (Exception ex) { Bildirim.Hata("Profil tazelenemedi: " + HataCevirici.Turkce(ex)); }
    }

    private async Task HemenUygula()
    {
        _yaziciKarar = false;
        // Targets are loaded before `_yaziciSecici` is set, so the picker opens with its items
        // already present.
        await YaziciHedefleriniYukle();
        _yaziciSecici = true;
    }

    private async Task YaziciHedefleriniYukle()
    {
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<AgentListeDto>>("api/Agents") ?? new();
            // The Id-to-name map is cleared first so agents no longer listed do not linger. It is
            // refilled inside the same `Select` that builds the picker items.
            _yaziciMakineAdlari.Clear();
            _yaziciPickerItems = liste.Select(a =>
            {
                _yaziciMakineAdlari[a.AgentId] = a.MachineName ?? a.AgentId;
                // Every listed agent is marked as having an agent and being online, whatever its
                // actual state.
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
        }
        catch (Exception ex) { Bildirim.Hata("Bilgisayar listesi alınamadı: " + HataCevirici.Turkce(ex)); }
    }

    // Seçilen tüm makinelere yazıcı ayarını sırayla gönderir.
    private async Task YaziciAyariniUygula(HashSet<string> secilenler)
    {
        _yaziciSecici = false;
        // The picker closes first. Nothing is sent unless a settings blob was captured by
        // `YaziciAyariGeldi`.
        if (string.IsNullOrEmpty(_yaziciDevMode)) { Bildirim.Hata("Önce ayar alınmalı."); return; }
        // Old results are dropped, and each selected machine gets a pending entry under its
        // display name, or its Id if unknown. Rendering before the sends lets all pending rows
        // appear at once.
        _yaziciSonuclar.Clear();
        foreach (var id in secilenler)
            _yaziciSonuclar[_yaziciMakineAdlari.GetValueOrDefault(id, id)] = "gönderildi, yanıt bekleniyor...";
        await InvokeAsync(StateHasChanged);
        // Sends run one after another. A failed send records its error and the loop moves on. A
        // successful send's final text comes later through `YaziciUygulamaSonucuGeldi`.
        foreach (var id in secilenler)
        {
            try { await HubService.YaziciAyariUygula(id, _yaziciAdi, _yaziciDevMode, uygulaBelgeKimligi: true); }
            catch (Exception ex) { _yaziciSonuclar[_yaziciMakineAdlari.GetValueOrDefault(id, id)] = "Hata: " + HataCevirici.Turkce(ex); }
        }
        await InvokeAsync(StateHasChanged);
    }

    private async void YaziciUygulamaSonucuGeldi(string agentId, string yazici, bool basarili, string mesaj)
    {
        // The hub callback runs off the dispatcher, so the update and render go through
        // `InvokeAsync`. Failures are prefixed with "Hata: ".
        await InvokeAsync(() =>
        {
            var ad = _yaziciMakineAdlari.GetValueOrDefault(agentId, agentId);
            _yaziciSonuclar[ad] = basarili ? mesaj : "Hata: " + mesaj;
            StateHasChanged();
        });
    }

    private IEnumerable<ScheduledTaskItem> FilteredScheduledTasks =>
        string.IsNullOrEmpty(_schtaskSearch)
            ? _scheduledTasks
            : _scheduledTasks.Where(t => AramaMetni.Icerir(t.Name, _schtaskSearch) ||
                                          AramaMetni.Icerir(t.Command, _schtaskSearch));

    private List<SessionLogDto> FilteredSessionLogs
    {
        get
        {
            var query = _sessionLogs.AsEnumerable();
            // Dates are compared as local calendar days, both bounds inclusive. For example, start
            // and end on the same day keep every session started that day.
            if (_sessionFilterStart.HasValue)
                query = query.Where(s => s.StartedAt.LocalDateTime.Date >= _sessionFilterStart.Value.Date);
            if (_sessionFilterEnd.HasValue)
                query = query.Where(s => s.StartedAt.LocalDateTime.Date <= _sessionFilterEnd.Value.Date);
            // The user filter needs an exact match, unlike the case-insensitive text searches
            // elsewhere.
            if (!string.IsNullOrEmpty(_sessionFilterUser))
                query = query.Where(s => s.AdminUser == _sessionFilterUser);
            return query.ToList();
        }
    }

    /// <summary>
    /// Filtering happens in the `FilteredSessionLogs` getter, so a re-render is enough to apply it.
    /// </summary>
    private void ApplySessionFilter() => StateHasChanged();
    private void ClearSessionFilter()
    {
        _sessionFilterStart = null;
        _sessionFilterEnd = null;
        _sessionFilterUser = "";
    }

    /// <summary>
    /// For example, 45 logs with a page size of 20 gives Ceiling(2.25) = 3 pages. Zero logs still
    /// reports 1 page.
    /// </summary>
    private int EventTotalPages => Math.Max(1, (int)Math.Ceiling(_eventLogs.Count / (double)EventPageSize));

    private IEnumerable<ServiceInfoItem> FilteredServices
    {
        get
        {
            var q = _services.AsEnumerable();
            
            // "Running" and "Stopped" test Status, while "Disabled" tests StartType. Any other
            // value applies no status filter before the text search.
            if (_serviceStatusFilter == "Running") q = q.Where(s => s.Status == "Running");
            else if (_serviceStatusFilter == "Stopped") q = q.Where(s => s.Status == "Stopped");
            else if (_serviceStatusFilter == "Disabled") q = q.Where(s => s.StartType == "Disabled");
            
            if (!string.IsNullOrWhiteSpace(_serviceSearch))
                q = q.Where(s => AramaMetni.Icerir(s.DisplayName, _serviceSearch) ||
                                 AramaMetni.Icerir(s.Name, _serviceSearch));
            
            return q;
        }
    }

    private IEnumerable<MerkezKontrol.Shared.Models.InstalledSoftwareInfo> FilteredSoftware =>
        string.IsNullOrWhiteSpace(_softwareSearch)
            ? (_inventory?.InstalledSoftware ?? new())
            : (_inventory?.InstalledSoftware ?? new()).Where(s =>
                AramaMetni.Icerir(s.Name ?? "", _softwareSearch) ||
                AramaMetni.Icerir(s.Publisher ?? "", _softwareSearch));

    private IEnumerable<InstalledAppItem> AllFilteredApps =>
        string.IsNullOrWhiteSpace(_appSearch)
            ? _installedApps
            : _installedApps.Where(a => AramaMetni.Icerir(a.Name, _appSearch) ||
                                         AramaMetni.Icerir(a.Publisher, _appSearch));

    private IEnumerable<InstalledAppItem> FilteredApps =>
        AllFilteredApps.Skip(_appPage * _appPageSize).Take(_appPageSize);

    private int AppTotalPages =>
        Math.Max(1, (int)Math.Ceiling((double)AllFilteredApps.Count() / _appPageSize));
}
