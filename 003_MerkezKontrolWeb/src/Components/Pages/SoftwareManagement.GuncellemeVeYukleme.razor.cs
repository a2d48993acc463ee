/*
 * Runs the software page's update campaign, catalog search, package upload and deployment
 * tracking, and holds its shared state in underscored fields. On init, users with the
 * software.view permission get packages, deployments, agents and the share path loaded in
 * sequence, and each hub deployment progress event reloads the deployment list. The update tab
 * fetches packages with outdated machines and keeps a per-package set of chosen agent ids. Sending
 * posts one task for the whole set, then trims the local list and reloads it in the background.
 * Uploads copy the browser file to a temp file, which is the first half of the progress bar, then
 * post it as multipart form data for the second half.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class SoftwareManagement : IAsyncDisposable
{
    /// <summary>
    /// Reloads deployments on every switch to this tab, unlike the update tab, which fetches only
    /// while its list is empty.
    /// </summary>
    private async Task DagitimSekmesi()
    {
        _activeTab = "deploy";
        await LoadDeployments();
    }

    /// <summary>Geçmişteki bir dağıtımın kaç bilgisayara gittiğini, hangi tamamlandığını gör.</summary>
    private async Task DagitimiIzle(int paketId)
    {
        // Sets the package filter and clears the status and search filters before switching tabs,
        // so the reloaded list is shown narrowed to this package alone.
        _dagitimPaketFiltre = paketId;
        _dagitimDurumFiltre = "";
        _dagitimArama = "";
        await DagitimSekmesi();
    }

    /// <summary>
    /// Recomputed on each access, with no caching. For example, EskiSayi values A=5, B=5 and C=0
    /// with only-outdated on give A then B: C is dropped, and the ties are ordered by name.
    /// </summary>
    private IEnumerable<GuncellemeDto> GorunenGuncellemeler =>
        _guncellemeler
            .Where(g => !_yalnizcaEskiler || g.EskiSayi > 0)
            .Where(g => string.IsNullOrWhiteSpace(_guncellemeArama)
                     || AramaMetni.Icerir(g.Name, _guncellemeArama))
            .OrderByDescending(g => g.EskiSayi)
            .ThenBy(g => g.Name);

    /// <summary>
    /// Clicking the open package closes it, and clicking another replaces it, so at most one
    /// package is expanded.
    /// </summary>
    private void GuncellemeAcKapa(int paketId) =>
        _acikGuncelleme = _acikGuncelleme == paketId ? null : paketId;

    /// <summary>
    /// A package with no entry in the dictionary counts as having nothing selected.
    /// </summary>
    private bool SeciliMi(int paketId, string agentId) =>
        _guncellemeSecim.TryGetValue(paketId, out var s) && s.Contains(agentId);

    private int SecilenSayi(int paketId) =>
        _guncellemeSecim.TryGetValue(paketId, out var s) ? s.Count : 0;

    /// <summary>
    /// Creates the set on first use. Adding an existing id or removing an absent id leaves the set
    /// unchanged.
    /// </summary>
    private void Sec(int paketId, string agentId, bool secili)
    {
        if (!_guncellemeSecim.TryGetValue(paketId, out var s))
            _guncellemeSecim[paketId] = s = new HashSet<string>();

        if (secili) s.Add(agentId); else s.Remove(agentId);
    }

    /// <summary>
    /// Replaces the whole set rather than editing it. Deselecting leaves an empty set, so
    /// SecilenSayi returns 0 either way.
    /// </summary>
    private void TumunuSec(GuncellemeDto g, bool secili)
        => _guncellemeSecim[g.PaketId] = secili
            ? g.Makineler.Select(m => m.AgentId).ToHashSet()
            : new HashSet<string>();

    private async Task KatalogDepoyuDegistirdi()
    {
        await LoadPackages();
        // Emptying the list makes GuncellemeSekmesi and OnParametersSetAsync fetch it again,
        // because the repository contents behind it may have changed.
        _guncellemeler = new(); _guncellemeToplam = 0;
        StateHasChanged();
    }

    // --- Güncelleme kampanyası ---
    private async Task GuncellemeSekmesi()
    {
        _activeTab = "guncelleme";
        // The list acts as a cache: it is fetched only while empty. A send or a repository change
        // triggers the refresh.
        if (_guncellemeler.Count == 0)
            await GuncellemeleriYukle();
    }

    private async Task GuncellemeleriYukle()
    {
        // The spinner shows only on the first load. Background refreshes after a send keep the
        // current rows visible.
        _guncellemeYukleniyor = _guncellemeler.Count == 0;
        StateHasChanged();
        try
        {
            var client = CreateClient();
            var sonuc = await client.GetFromJsonAsync<List<GuncellemeDto>>(
                "api/SoftwareInventory/guncelleme-gerekenler");
            _guncellemeler = sonuc ?? new();
            // Total outdated machines across packages, for example 3 + 2 = 5.
            _guncellemeToplam = _guncellemeler.Sum(g => g.EskiSayi);
            // Selections are dropped because the machine lists they refer to may have changed.
            _guncellemeSecim.Clear();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Güncelleme listesi alınamadı: " + HataCevirici.Turkce(ex));
            // The list is emptied on failure, so the next visit to the tab tries again.
            _guncellemeler = new();
        }
        finally
        {
            _guncellemeYukleniyor = false;
            StateHasChanged();
        }
    }

    private async Task GuncellemeyiGonder(GuncellemeDto g)
    {
        // Sending with nothing selected does nothing.
        if (!_guncellemeSecim.TryGetValue(g.PaketId, out var secilenler)
            || secilenler.Count == 0)
            return;

        bool onay;
        try
        {
            // Asks through the page's mkMesaj.onay script function with a title, a message, a
            // button label and false. Only a true result continues.
            onay = await JS.InvokeAsync<bool>(
                "mkMesaj.onay",
                "Güncelleme gönderilsin mi?",
                $"{g.Name} {g.HedefSurum} sürümü {secilenler.Count} bilgisayara kurulacak. " +
                "Çevrimdışı olanlar açıldığında kurulacak.",
                "Gönder",
                false);
        }
        catch { onay = true; } // JS yoksa akışı bozma
        if (!onay)
            return;

        // A copy of the selection, so the same ids are sent, counted and removed even if the set
        // changes during the awaits.
        var gonderilen = secilenler.ToList();
        // Since the whole campaign is one request, progress stays at 0 until the server accepts it
        // and then jumps to the total.
        _dagitimToplam = gonderilen.Count;
        _dagitimIlerleme = 0;
        _dagitimSuruyor = true;
        StateHasChanged();

        bool basarili = false;
        try
        {
            // Kampanya, sırayla bilgisayar başına HTTP isteği olarak değil tek
            // bir göreve dağıtılır. Bilgisayarlar gerçekten bitince Hub üzerinden
            // gelen durum olayları geçmişteki satırı günceller.
            var sunucu = (Config["ServerApi:BaseUrl"] ?? "https://localhost:5001").TrimEnd('/');
            var client = CreateClient();
            // The payload carries the package, Immediate mode, every chosen agent and the server
            // base URL. That URL comes from ServerApi:BaseUrl with trailing slashes removed, or
            // from the localhost fallback when the setting is absent.
            var yanit = await client.PostAsJsonAsync(
                "api/SoftwarePackage/tasks",
                new
                {
                    name = $"{g.Name} {g.HedefSurum} güncellemesi — {gonderilen.Count} bilgisayar",
                    packageId = g.PaketId,
                    deployMode = "Immediate",
                    agentIds = gonderilen,
                    serverUrl = sunucu
                });
            // The finished response is wrapped in a completed task to pass through
            // ApiYanit.Dogrula. If it throws, the catch below reports the error and basarili stays
            // false.
            await ApiYanit.Dogrula(Task.FromResult(yanit));
            _dagitimIlerleme = gonderilen.Count;
            basarili = true;
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Güncelleme gönderilemedi: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _dagitimSuruyor = false;
            StateHasChanged();
        }

        // Local lists are changed only after the server accepted the task.
        if (!basarili)
            return;

        // Gönderilen makineler bu kampanyadan düşer; sayaç listenin yeniden
        // yüklenmesini beklemeden anlık azalır.
        g.Makineler.RemoveAll(m => gonderilen.Contains(m.AgentId));
        // For example, 5 outdated machines with 3 sent leave EskiSayi = 2, and the page total
        // drops by 3.
        g.EskiSayi = g.Makineler.Count;
        _guncellemeToplam = _guncellemeler.Sum(x => x.EskiSayi);
        _guncellemeSecim.Remove(g.PaketId);
        // Neyin, ne zaman, kaç bilgisayara gönderildiği sayfada yerinde kalsın.
        _sonGonderim = (g.PaketId, g.Name, gonderilen.Count, Saat.Simdi);

        Bildirim.Basari(
            $"{g.Name}: {gonderilen.Count} bilgisayar için güncelleme görevi oluşturuldu. " +
            "İlerlemeyi \"Dağıtımı izle\" ile görebilirsiniz.");
        StateHasChanged();
        // Not awaited. InvokeAsync runs the reload on the component's dispatcher, and because the
        // list is not empty the spinner stays hidden.
        _ = InvokeAsync(GuncellemeleriYukle);
    }

    /// <summary>
    /// Selects the tab from the query string. Only the listed tab names are applied.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")] public string? TabQuery { get; set; }
    // Bilgi alanındaki bağlantı her seferinde farklı bir sekme verir; aksi
    // hâlde Blazor aynı sayfa parametresini yeni gelmiş saymaz.
    [SupplyParameterFromQuery(Name = "t")] public string? TabNonce { get; set; }

    /// <summary>
    /// Acts only when tab or nonce differ from the last applied pair. For example, "guncelleme|"
    /// followed by "guncelleme|2" switches again, while a re-render with the same pair leaves a tab
    /// the user picked since then alone. An unknown tab value is recorded but changes nothing.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        string? anahtar = TabQuery + "|" + TabNonce;
        if (string.IsNullOrEmpty(TabQuery) || anahtar == _appliedTabKey)
            return;

        _appliedTabKey = anahtar;
        if (TabQuery is "repo" or "deploy" or "selfservice" or "guncelleme" or "katalog")
            _activeTab = TabQuery;

        // The loading check avoids starting a second fetch while one is already running.
        if (_activeTab == "guncelleme" && _guncellemeler.Count == 0 && !_guncellemeYukleniyor)
            await GuncellemeleriYukle();
    }

    /// <summary>
    /// Resets search text, results, selection and error on each opening, so the window never shows
    /// a previous session.
    /// </summary>
    private void KatalogPenceresiAc()
    {
        _katalogPenceresi = true;
        _katalogArama = "";
        _katalogSonuclar = new();
        _katalogSecili = null;
        _katalogHata = "";
    }

    // Arama daktilo başına değil, durduktan sonra yapılır; böylece her tuş
    // internete gitmez.
    private async Task KatalogAramaDegisti(ChangeEventArgs e)
    {
        // Each keystroke cancels the previous search. The new source is also captured locally, so
        // later checks test this call's own token.
        _katalogArama = e.Value?.ToString() ?? "";
        _katalogSecili = null;
        _katalogAramaCts?.Cancel();
        var cts = _katalogAramaCts = new CancellationTokenSource();

        // Queries shorter than two non-space characters clear the results without contacting the
        // server.
        if (_katalogArama.Trim().Length < 2)
        {
            _katalogSonuclar = new();
            _katalogHata = "";
            _katalogAraniyor = false;
            return;
        }

        try
        {
            // Waits 350 ms. Another keystroke in that time cancels this call, which then stops
            // here.
            await Task.Delay(350, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return; // kullanıcı yazmaya devam etti
        }

        _katalogAraniyor = true;
        StateHasChanged();
        try
        {
            var client = CreateClient();
            var sonuc = await client.GetFromJsonAsync<KatalogAramaYaniti>(
                "api/YamaKatalog/ara?q=" + Uri.EscapeDataString(_katalogArama.Trim()),
                cts.Token);

            // Results that arrive after a newer search started are discarded.
            if (cts.IsCancellationRequested)
                return; // yanıt gecikti, yeni bir arama daha yapıldı

            _katalogSonuclar = sonuc?.Paketler ?? new();
            // When the server reports no index (DizinVar false), its own error text is shown, or a
            // default if that text is empty. Any returned packages are still listed.
            _katalogHata = sonuc is { DizinVar: false }
                ? (string.IsNullOrEmpty(sonuc.Hata) ? "winget kataloğuna ulaşılamadı." : sonuc.Hata)
                : "";
        }
        catch (OperationCanceledException)
        {
            // Silinmiş bir yazı listesinin üstüne yazılmasın.
        }
        catch (Exception ex)
        {
            _katalogHata = HataCevirici.Turkce(ex);
        }
        finally
        {
            // Only the latest search clears the busy flag. A cancelled call leaves it to the newer
            // one still running.
            if (!cts.IsCancellationRequested)
                _katalogAraniyor = false;
        }
    }

    /// <summary>
    /// Uses the same busy flag as search. On failure the previously selected package stays and the
    /// error is shown.
    /// </summary>
    private async Task KatalogPaketSec(string id)
    {
        _katalogAraniyor = true;
        StateHasChanged();
        try
        {
            _katalogSecili = await CreateClient().GetFromJsonAsync<KatalogPaketBilgisi>(
                "api/YamaKatalog/bilgi?id=" + Uri.EscapeDataString(id));
        }
        catch (Exception ex)
        {
            _katalogHata = HataCevirici.Turkce(ex);
        }
        finally
        {
            _katalogAraniyor = false;
        }
    }

    /// <summary>
    /// A non-success status reports the server's message and returns with the window open; the
    /// finally block still clears the busy flag.
    /// </summary>
    private async Task KatalogdanDepoyaEkle()
    {
        if (_katalogSecili is null) return;
        _katalogEkleniyor = true;
        try
        {
            var client = CreateClient();
            var yanit = await client.PostAsJsonAsync("api/YamaKatalog/depoya-ekle",
                new { id = _katalogSecili.Id });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return;
            }
            var sonuc = await yanit.Content.ReadFromJsonAsync<KatalogEklemeSonucu>();

            // On acceptance the window closes and the catalog tab opens. Otherwise the selected
            // entry is marked ineligible with the server's reason, or "Eklenemedi." if the body is
            // empty, so the window explains why.
            if (sonuc is { Uygun: true })
            {
                Bildirim.Basari($"{_katalogSecili.Ad}: {sonuc.Mesaj}");
                _katalogPenceresi = false;
                _activeTab = "katalog";
            }
            else
            {
                _katalogSecili.Uygun = false;
                _katalogSecili.Sebep = sonuc?.Mesaj ?? "Eklenemedi.";
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _katalogEkleniyor = false;
        }
    }

    /// <summary>
    /// Closes the catalog window and opens the upload dialog in its place.
    /// </summary>
    private void KatalogdanDosyaYuklemeye()
    {
        _katalogPenceresi = false;
        _showUploadModal = true;
    }

    /// <summary>
    /// Distinct, sorted categories, rebuilt from _packages on every access.
    /// </summary>
    private List<string> _categories =>
        _packages.Select(p => p.Category).Distinct().OrderBy(c => c).ToList();

    /// <summary>
    /// Non-empty filters combine with AND, and empty ones are ignored. Each access builds a new
    /// list.
    /// </summary>
    private List<PackageDto> FilteredPackages
    {
        get
        {
            var query = _packages.AsEnumerable();
            if (!string.IsNullOrEmpty(_categoryFilter))
                query = query.Where(p => p.Category == _categoryFilter);
            if (!string.IsNullOrEmpty(_packageSearch))
                query = query.Where(p =>
                    AramaMetni.Icerir(p.Name, _packageSearch)
                    || AramaMetni.Icerir(p.Description, _packageSearch));
            if (!string.IsNullOrEmpty(_typeFilter))
                query = query.Where(p => p.InstallerType == _typeFilter);
            return query.ToList();
        }
    }

    private void ClearFilters()
    {
        _packageSearch = "";
        _categoryFilter = "";
        _typeFilter = "";
    }

    protected override async Task OnInitializedAsync()
    {
        // Without the permission the page loads nothing and never subscribes to hub events.
        if (!Auth.HasPermission("software.view"))
            return;

        await LoadPackages();
        await LoadDeployments();
        await LoadAgents();
        await LoadSharePathSetting();

        await Hub.ConnectAsync();
        // The handler is attached only after the hub connection attempt completes.
        Hub.OnDeploymentProgress += OnDeploymentProgress;
    }

    private async Task LoadSharePathSetting()
    {
        try
        {
            var http = CreateClient();
            // The setting arrives as a raw body, and surrounding quotes are stripped, for example
            // "\\srv\pkg" to \\srv\pkg. Failures and empty bodies keep the current path.
            var resp = await http.GetAsync("api/Settings/SoftwareSharePaths");
            if (resp.IsSuccessStatusCode)
            {
                var raw = await resp.Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(raw))
                    _netBrowserManualPath = raw.Trim('"');
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private void OnDeploymentProgress(
        string agentId,
        int packageId,
        string status,
        int progress,
        string message)
    {
        // The event's arguments are not used: every event reloads the whole list. InvokeAsync runs
        // the reload and render on the component's dispatcher, because the event may fire outside
        // it.
        _ = InvokeAsync(async () =>
        {
            await LoadDeployments();
            StateHasChanged();
        });
    }

    private HttpClient CreateClient() => ApiClient.Create();

    private async Task LoadPackages()
    {
        try
        {
            var http = CreateClient();
            var resp = await http.GetAsync("api/SoftwarePackage");
            if (resp.IsSuccessStatusCode)
            {
                var list = await resp.Content.ReadFromJsonAsync<List<PackageDto>>();
                // A failed request keeps the previous packages and only sets _loadError. _loaded
                // becomes true in every outcome.
                _packages = list ?? new();
                _loadError = "";
            }
            else
            {
                _loadError = "Paketler yüklenemedi. " + await ApiYanit.HataMesaji(resp);
            }
        }
        catch (Exception ex)
        {
            _loadError = "Paketler yüklenemedi: " + HataCevirici.Turkce(ex);
        }
        _loaded = true;
    }

    private async Task LoadDeployments()
    {
        try
        {
            var http = CreateClient();
            var response = await http.GetAsync("api/SoftwarePackage/deployments");
            response.EnsureSuccessStatusCode();
            var deployments = await response.Content.ReadFromJsonAsync<List<DeploymentDto>>();
            _deployments = deployments ?? new();
            // The X-Total-Count header gives the full record count when the server pages its
            // results. For example, 50 rows with header 250 give 250. When the header is missing
            // or unparsable, the row count is used.
            _dagitimKayitToplami = response.Headers
                .TryGetValues("X-Total-Count", out var deger)
                && int.TryParse(deger.FirstOrDefault(), out var toplam)
                    ? toplam
                    : _deployments.Count;
        }
        catch { /* ignore */ }
    }

    private async Task LoadAgents()
    {
        try
        {
            var http = CreateClient();
            var agents = await http.GetFromJsonAsync<List<AgentDto>>("api/Agents");
            // Failures keep the previous agent list unchanged.
            _agents = agents ?? new();
        }
        catch { /* ignore */ }
    }

    private void OnFileSelected(InputFileChangeEventArgs e)
    {
        _selectedFile = e.File;
        // Every new file selection fills the form from its name, overwriting fields set earlier.
        AutoDetectFromFileName(e.File.Name);
    }

    // Driver/yazılımın gerçek adını ve sürümünü dosya adından çıkarır; tanınırsa
    // sessiz kurulum anahtarlarını da doldurur.
    private void AutoDetectFromFileName(string fileName)
    {
        // Sets the installer type and default silent switches from the extension. Other extensions
        // keep whatever type the form already had.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var rawBase = Path.GetFileNameWithoutExtension(fileName);

        if (ext == ".msi")
        {
            _newPackage.InstallerType = "MSI";
            _newPackage.SilentInstallArgs = "/qn /norestart";
        }
        else if (ext is ".exe")
        {
            _newPackage.InstallerType = "EXE";
            _newPackage.SilentInstallArgs = "/S";
        }
        else if (ext is ".zip" or ".inf")
        {
            _newPackage.InstallerType = "DRIVER";
            _newPackage.SilentInstallArgs = "";
        }

        // The first case-insensitive substring match wins. Its name, detection value and silent
        // arguments replace the extension defaults, and the version is then taken from anywhere in
        // the name.
        foreach (var (anahtar, ad, algilama, parametre) in _knownInstallers)
        {
            if (rawBase.Contains(anahtar, StringComparison.OrdinalIgnoreCase))
            {
                _newPackage.Name = ad;
                _newPackage.DetectionValue = algilama;            // kurulu-yazılım listesinde aranan ad
                _newPackage.SilentInstallArgs = parametre;
                ExtractVersionFromFileName(rawBase);
                return;
            }
        }

        // A version needs a separator (underscore, hyphen, space, dot or v) before two to four
        // dotted numbers. For example, "Notepad++_8.6.2" matches "_8.6.2" at index 9, giving
        // version 8.6.2 and name "Notepad++".
        var versionMatch = System.Text.RegularExpressions.Regex.Match(
            rawBase, @"[_\-\s\.v](\d+\.\d+(?:\.\d+)?(?:\.\d+)?)");
        if (versionMatch.Success)
        {
            string version = versionMatch.Groups[1].Value;
            _newPackage.Version = version;
            _newPackage.DetectionVersion = version;
            int idx = versionMatch.Index;
            string name = CleanProductName(rawBase.Substring(0, idx));
            // If cleaning leaves nothing, the name from earlier in the form is kept.
            if (!string.IsNullOrEmpty(name))
            {
                _newPackage.Name = name;
                _newPackage.DetectionValue = name;                // kurulu-yazılım listesinde aranan ad
            }
        }
        else
        {
            // Java dosyaları: JavaSetup-8u421-windows-x64.exe gibi sayıdan önce harf+rakam
            var javaMatch = System.Text.RegularExpressions.Regex.Match(
                rawBase, @"[_\-](\d+u\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For the example above, "-8u421" matches, giving version 8u421 and the name
            // CleanProductName("JavaSetup"), which is "JavaSetup" because only "-setup" and
            // "_setup" are stripped.
            if (javaMatch.Success)
            {
                _newPackage.Version = javaMatch.Groups[1].Value;
                _newPackage.DetectionVersion = javaMatch.Groups[1].Value;
                int idx = javaMatch.Index;
                string name = CleanProductName(rawBase.Substring(0, idx));
                if (!string.IsNullOrEmpty(name))
                {
                    _newPackage.Name = name;
                    _newPackage.DetectionValue = name;            // kurulu-yazılım listesinde aranan ad
                }
            }
            else if (string.IsNullOrEmpty(_newPackage.Name))
            {
                // Hiçbir desen tutmadı — dosya adını temizlenmiş haliyle kullan
                string cleaned = CleanProductName(rawBase);
                // The fallback runs only while Name is empty, so it never overwrites a name
                // already in the form.
                if (!string.IsNullOrEmpty(cleaned))
                {
                    _newPackage.Name = cleaned;
                    _newPackage.DetectionValue = cleaned;         // kurulu-yazılım listesinde aranan ad
                }
            }
        }
    }

    /// <summary>
    /// Unlike the generic pattern, this needs no separator and allows any number of dotted parts,
    /// so the first dotted number anywhere in the name is used. The Java form is tried only if none
    /// is found.
    /// </summary>
    private void ExtractVersionFromFileName(string baseName)
    {
        // Standart sürüm: 1.8.2, 2.0.4.1234, 7.7.9529.0
        var m = System.Text.RegularExpressions.Regex.Match(
            baseName, @"(\d+\.\d+(?:\.\d+)*)");
        if (m.Success)
        {
            _newPackage.Version = m.Groups[1].Value;
            _newPackage.DetectionVersion = m.Groups[1].Value;
            return;
        }

        // Java tarzı: 8u421, 11u0
        var jm = System.Text.RegularExpressions.Regex.Match(baseName, @"(\d+u\d+)");
        if (jm.Success)
        {
            _newPackage.Version = jm.Groups[1].Value;
            _newPackage.DetectionVersion = jm.Groups[1].Value;
        }
    }

    /// <summary>
    /// Removes the listed tokens case-insensitively in this order, then turns separators into
    /// spaces. For example, "my_app-setup-x64" becomes "my_app-x64", then "my_app", then "my app".
    /// "-installer" is removed before "-install", so no "er" is left behind.
    /// </summary>
    private static string CleanProductName(string raw) =>
        raw.Replace("-setup", "", StringComparison.OrdinalIgnoreCase)
           .Replace("_setup", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-installer", "", StringComparison.OrdinalIgnoreCase)
           .Replace("_installer", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-install", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-windows", "", StringComparison.OrdinalIgnoreCase)
           .Replace("_windows", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-x64", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-x86", "", StringComparison.OrdinalIgnoreCase)
           .Replace("_x64", "", StringComparison.OrdinalIgnoreCase)
           .Replace("_x86", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-amd64", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-win64", "", StringComparison.OrdinalIgnoreCase)
           .Replace("-win32", "", StringComparison.OrdinalIgnoreCase)
           .Replace('-', ' ').Replace('_', ' ').Replace('.', ' ').Trim();

    private async Task UploadPackage()
    {
        // Nothing is sent without a file. The error text is shown in the dialog.
        if (_selectedFile is null)
        {
            _uploadError = "Lütfen bir dosya seçin.";
            return;
        }

        _uploading = true;
        _uploadError = "";
        _uploadProgress = 0;
        string? geciciDosya = null;
        try
        {
            // Dosya önce web sunucusunun geçici klasörüne alınır, oradan
            // sunucuya gönderilir.
            geciciDosya = Path.Combine(Path.GetTempPath(), $"mk-paket-{Guid.NewGuid():N}.tmp");
            // The browser stream allows up to 2,000,000,000 bytes. A larger file fails while
            // reading and ends in the catch below.
            await using (var kaynak = _selectedFile.OpenReadStream(maxAllowedSize: 2000_000_000))
            await using (var hedef = File.Create(geciciDosya))
            {
                // 256 KiB chunks.
                var tampon = new byte[256 * 1024];
                long toplam = 0;
                int sonYuzde = -1;
                int okunan;
                while ((okunan = await kaynak.ReadAsync(tampon)) > 0)
                {
                    await hedef.WriteAsync(tampon.AsMemory(0, okunan));
                    toplam += okunan;
                    // Copying fills 0 to 50 percent. For example, 25 MB of 100 MB gives 12. The
                    // long arithmetic avoids overflow on large files, and rendering only on a
                    // percent change caps renders at about 51.
                    var yuzde = _selectedFile.Size > 0 ? (int)(toplam * 50 / _selectedFile.Size) : 0;
                    if (yuzde != sonYuzde)
                    {
                        sonYuzde = yuzde;
                        _uploadProgress = yuzde;
                        StateHasChanged();
                    }
                }
            }

            var client = CreateClient();
            // A long timeout for large files, set on this client only.
            client.Timeout = TimeSpan.FromMinutes(30);
            using var content = new MultipartFormDataContent();

            // The temp file stream is disposed at the end of the try block, before the finally
            // block deletes the file.
            await using var dosya = File.OpenRead(geciciDosya);
            content.Add(new StreamContent(dosya), "file", _selectedFile.Name);

            // The form's package fields travel as a JSON form field beside the file part.
            var metadata = System.Text.Json.JsonSerializer.Serialize(_newPackage);
            content.Add(new StringContent(metadata), "metadata");
            // 50 marks the start of the send. No progress is reported during the POST itself.
            _uploadProgress = 50;
            StateHasChanged();

            var response = await client.PostAsync("api/SoftwarePackage/upload", content);
            if (response.IsSuccessStatusCode)
            {
                _uploadProgress = 100;
                _showUploadModal = false;
                // On success the form is reset and the package list reloaded.
                _newPackage = new();
                _selectedFile = null;
                await LoadPackages();
            }
            else
            {
                var hata = await ApiYanit.HataMesaji(response);
                // Falls back to a fixed message when no server message is available.
                _uploadError = hata ?? "Yükleme başarısız.";
            }
        }
        catch (Exception ex)
        {
            // The inner exception message, when present, is appended to the translated error.
            var ic = ex.InnerException?.Message;
            _uploadError = string.IsNullOrEmpty(ic)
                ? "Hata: " + HataCevirici.Turkce(ex)
                : $"Hata: {HataCevirici.Turkce(ex)} — {ic}";
        }
        finally
        {
            // The temp file is deleted in every outcome, and a failed delete is ignored.
            if (geciciDosya is not null)
            {
                try
                {
                    File.Delete(geciciDosya);
                }
                catch
                {
                    /* silinemezse yoksayılır */
                }
            }

            _uploading = false;
            // Progress returns to 0 in every outcome, so 100 is visible only briefly.
            _uploadProgress = 0;
        }
    }

    private async Task DeletePackage(PackageDto p)
    {
        // Asks for confirmation first. Declining leaves the package untouched.
        var onayli = await SilmeOnayi.SorAsync(
            JS,
            "Yazılım paketi silinsin mi?",
            "Paket yayından kaldırılır; başka paket kullanmıyorsa kurulum dosyası da silinir.",
            "Evet, sil");

        if (!onayli)
            return;

        try
        {
            var http = CreateClient();
            // On success the list is reloaded. Any error is shown as a notification and the list
            // stays as it was.
            await ApiYanit.Dogrula(http.DeleteAsync($"api/SoftwarePackage/{p.Id}"));
            await LoadPackages();
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }
}
