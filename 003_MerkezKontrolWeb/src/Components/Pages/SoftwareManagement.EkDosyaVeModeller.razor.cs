/*
 * Supports the software management page in three areas: scanning an edited package's installer for
 * silent install arguments and writing suggested arguments back, managing the extra files attached
 * to a package, and private data shapes that server JSON is read into. The extra-file methods
 * share one package reference, a selected browser file, and a status text with an error flag.
 * EkDosyalariAc must run first so that refresh and upload have a package to work on. Upload and
 * delete both finish by reloading the list through EkDosyalariYenile. Uploads are first staged in
 * a temporary file on the web server and then posted as multipart form data.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Yazılım Yönetimi — paket deposu, ajan ata dağıt modali, dağıtım takibi.
/// </summary>
public partial class SoftwareManagement : IAsyncDisposable
{
    /// <summary>
    /// Blazor property injection fills these after the component is constructed and before it is
    /// initialized; null! only quiets nullable warnings, so none of them may be read in a
    /// constructor.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Configuration.IConfiguration Config { get; set; } = null!;
    /// <summary>
    /// Deployment progress events come from this service; DisposeAsync removes the handler attached
    /// to it.
    /// </summary>
    [Inject] private HubConnectionService Hub { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// ApplyScanResult edits matching entries in this cached list directly instead of reloading
    /// packages from the server.
    /// </summary>
    private List<PackageDto> _packages = new();
    private List<DeploymentDto> _deployments = new();
    private List<AgentDto> _agents = new();
    private string _activeTab = "repo";
    private List<GuncellemeDto> _guncellemeler = new();
    private readonly Dictionary<int, HashSet<string>> _guncellemeSecim = new();
    private string _guncellemeArama = "";
    private bool _yalnizcaEskiler = true;

    // Filtre
    private string _categoryFilter = "";
    private string _packageSearch = "";
    private string _typeFilter = "";
    private bool _loaded;
    private string _katalogArama = "";
    private string _katalogHata = "";
    private List<KatalogAday> _katalogSonuclar = new();

    // Depot formu
    private string _uploadError = "";
    private PackageDto _newPackage = new();

    // Ağ paylaşım butonu
    private string _netError = "";
    private NetPackageInput _netPkg = new();

    // Modal — Ata & Dağıt
    private readonly HashSet<string> _selectedAgents = new();
    /// <summary>
    /// PickerTesisler derives the facility list from these items again each time it is called, so
    /// replacing this list changes the facility choices too.
    /// </summary>
    private List<ComputerPicker.PickerItem> _deployPickerItems = new();
    private List<string> _deployPickerDomains = new();

    // Düzenle modali
    private string _editError = "";

    // Ağ gezgini (UNC paket / motor konumu seçici)
    private string _netBrowserPath = "";
    private string _netBrowserManualPath = "";
    private List<NetBrowserEntry> _netBrowserEntries = new();

    // Silent argümanları tara
    private List<ScanResultItem> _scanResults = new();

    // Kurulum öncesi — paket içindeki bileşenleri çıkar
    private string _loadError = "";
    private List<BilesenSatiri> _bilesenler = new();
    private List<BilesenSatiri> _tumBilesenler = new();
    /// <summary>
    /// Comparison ignores case, so two names that differ only in letter case count as a single
    /// entry.
    /// </summary>
    private readonly HashSet<string> _cikarilanlar = new(StringComparer.OrdinalIgnoreCase);
    private string _bilesenMesaj = "";
    private string _msiKip = "remove";

    // Dağıtım kuyruğu — ajan başına sırayla
    private List<string> _queuedAgents = new();

    // Dağıtımlar sekmesi filtresi
    private string _dagitimArama = "";
    private string _dagitimDurumFiltre = "";

    // Ek dosyalar
    private List<EkDosyaDto> _ekDosyalar = new();
    /// <summary>
    /// Sent trimmed as the targetPath form field only when the phase is "sonra"; for "once" an
    /// empty string is sent instead.
    /// </summary>
    private string _ekHedef = "";
    /// <summary>
    /// EkDosyaYukle checks the target folder only when this is "sonra", and sends the value
    /// unchanged as the copyPhase field.
    /// </summary>
    private string _ekAsama = "once";   // once | sonra
    /// <summary>
    /// Sent as the overwrite field through bool.ToString, so the form value is "True" or "False".
    /// </summary>
    private bool _ekUstuneYaz = true;
    /// <summary>
    /// Status line for the extra-file panel; _ekHata decides whether it is read as an error or as a
    /// progress or success message.
    /// </summary>
    private string _ekDurum = "";

    /// <summary>
    /// Posts the edited package's network path to the scan endpoint and stores the parsed result. A
    /// thrown error and a non-success status both leave _editScanResult null, so the panel shows no
    /// result rather than an error.
    /// </summary>
    private async Task ScanEditingPackage()
    {
        // With no package or no path there is nothing to scan, and the busy flag is never raised.
        if (_editingPackage == null || string.IsNullOrEmpty(_editingPackage.NetworkPath)) return;
        _isEditScanning = true;
        _editScanResult = null;
        // Rendering here shows the busy state and clears the old result before the possibly slow
        // request starts.
        StateHasChanged();
        try
        {
            var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/SoftwarePackage/scan-silent-args", new { filePath = _editingPackage.NetworkPath });
            // The finally block always lowers the busy flag and re-renders, whether the request
            // succeeded, failed or threw.
            if (response.IsSuccessStatusCode)
                _editScanResult = await response.Content.ReadFromJsonAsync<ScanResultDto>();
        }
        catch { }
        finally { _isEditScanning = false; StateHasChanged(); }
    }

    /// <summary>
    /// Sends one suggested argument string for its package. Only after the awaited call returns
    /// without throwing does it mark the item applied and copy the arguments into the cached
    /// package, so a failure leaves both unchanged and shows a translated error notice instead.
    /// </summary>
    private async Task ApplyScanResult(ScanResultItem sr)
    {
        try
        {
            var client = CreateClient();
            await ApiYanit.Dogrula(client.PostAsJsonAsync(
                "api/SoftwarePackage/scan-silent-args/apply",
                new { packageId = sr.PackageId, silentArgs = sr.SuggestedArgs }));
            sr.Applied = true;
            // The package may be missing from _packages; in that case only the scan item changes.
            var pkg = _packages.FirstOrDefault(p => p.Id == sr.PackageId);
            if (pkg != null) pkg.SilentInstallArgs = sr.SuggestedArgs;
            StateHasChanged();
        }
        catch (Exception hata) { Bildirim.Hata(HataCevirici.Turkce(hata)); }
    }

    /// <summary>
    /// Applies, one request at a time in list order, every item whose suggestion differs from its
    /// current arguments and that is not yet applied. An item with "/S" in both is skipped.
    /// ApplyScanResult catches its own errors, so one failure does not stop the rest, and a failed
    /// item keeps Applied false and is picked again on the next run.
    /// </summary>
    private async Task ApplyAllScanResults()
    {
        foreach (var sr in _scanResults.Where(s => s.CurrentArgs != s.SuggestedArgs && !s.Applied))
            await ApplyScanResult(sr);
    }

    /// <summary>
    /// Removing the handler drops the event's reference to this component, so the hub no longer
    /// calls into a disposed page; nothing else is released here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Hub.OnDeploymentProgress -= OnDeploymentProgress;
        // Awaiting an already completed task only satisfies the async signature, so the method
        // finishes synchronously.
        await Task.CompletedTask;
    }

    // ── Ek dosyalar ─────────────────────────────────────────────────

    private async Task EkDosyalariAc(PackageDto p)
    {
        // Points the panel at the new package and resets the selection, status, error flag,
        // confirmation value and list before loading, so nothing from a previously opened package
        // shows.
        _ekPaket = p;
        _ekSecilen = null;
        _ekDurum = "";
        _ekHata = false;
        _ekSilOnay = 0;
        _ekDosyalar = new();
        // Has to come after _ekPaket is assigned, because the refresh returns at once when that
        // field is null.
        await EkDosyalariYenile();
    }

    /// <summary>
    /// Clearing the package reference makes any later refresh or upload return without doing
    /// anything; the status text and list stay as they are until the next open resets them.
    /// </summary>
    private void EkDosyalariKapat()
    {
        _ekPaket = null;
        _ekSecilen = null;
        _ekSilOnay = 0;
    }

    /// <summary>
    /// Loads the attached-file list for the current package, turning a null response body into an
    /// empty list. On failure the previous list is kept and the status shows the error with the
    /// flag set.
    /// </summary>
    private async Task EkDosyalariYenile()
    {
        if (_ekPaket == null) return;
        try
        {
            var client = CreateClient();
            var liste = await client.GetFromJsonAsync<List<EkDosyaDto>>($"api/SoftwarePackage/{_ekPaket.Id}/ek-dosyalar");
            _ekDosyalar = liste ?? new();
        }
        catch (Exception hata)
        {
            _ekHata = true;
            _ekDurum = "Liste alınamadı: " + HataCevirici.Turkce(hata);
        }
    }

    /// <summary>
    /// Keeps the chosen browser file for a later upload. A leftover success or progress message is
    /// cleared, but an error message stays visible until another action replaces it.
    /// </summary>
    private void EkDosyaSecildi(InputFileChangeEventArgs e)
    {
        _ekSecilen = e.File;
        if (_ekDurum.Length > 0 && !_ekHata) _ekDurum = "";
    }

    /// <summary>Seçilen dosyayı geçici bir dosyaya alıp paketin ek dosyası olarak sunucuya yollar.</summary>
    private async Task EkDosyaYukle()
    {
        // Checks run in this order: package present, file chosen, target folder for the "sonra"
        // phase, then size. Each failing check sets the flag and message and stops before any file
        // or network work.
        if (_ekPaket == null) return;
        if (_ekSecilen == null)
        {
            _ekHata = true;
            _ekDurum = "Önce bir dosya seçin.";
            return;
        }
        if (_ekAsama == "sonra" && string.IsNullOrWhiteSpace(_ekHedef))
        {
            _ekHata = true;
            _ekDurum = "Hedef klasör boş olamaz.";
            return;
        }

        // 100 MB üstünü seçtirip yüklemeye çalışmak yerine baştan söyle.
        if (_ekSecilen.Size > 104_857_600L)
        {
            // 104,857,600 bytes is 100 × 1024 × 1024; a file of exactly that size still passes,
            // because only larger sizes are rejected.
            _ekHata = true;
            _ekDurum = "Ek dosya en çok 100 MB olabilir.";
            return;
        }

        // Raised here and lowered in finally, whichever way the upload ends.
        _ekYukleniyor = true;
        _ekHata = false;
        _ekDurum = "Yükleniyor...";

        // Declared outside the try so that finally can delete the temporary file even when the
        // copy or the post throws.
        string? gecici = null;
        try
        {
            // A fresh GUID in "N" format (32 hex digits, no dashes) gives each upload its own file
            // name, so two uploads running at once never share a temp file.
            gecici = Path.Combine(Path.GetTempPath(), $"mk-ekdosya-{Guid.NewGuid():N}.tmp");
            // OpenReadStream receives the same 100 MB cap and throws if the stream goes past it;
            // the whole browser file is on disk before any request is made.
            await using (var kaynak = _ekSecilen.OpenReadStream(104_857_600L))
            await using (var hedefAkis = File.Create(gecici))
                await kaynak.CopyToAsync(hedefAkis);

            var client = CreateClient();
            client.Timeout = TimeSpan.FromMinutes(10); // gerçek bir API ağı değil, dosya akışı; uzun süreli istek sayılmalı

            // Disposing the multipart content when the method ends also disposes the parts that
            // were added to it.
            using var icerik = new MultipartFormDataContent();
            // The temp file stays open for the whole post because StreamContent reads from it
            // while the request is sent. The block closes it before finally tries to delete it.
            await using (var dosya = File.OpenRead(gecici))
            {
                // The part keeps the file name from the browser; the other three fields go
                // alongside it under the names targetPath, copyPhase and overwrite.
                icerik.Add(new StreamContent(dosya), "file", _ekSecilen.Name);
                icerik.Add(new StringContent(_ekAsama == "sonra" ? _ekHedef.Trim() : ""), "targetPath");
                icerik.Add(new StringContent(_ekAsama), "copyPhase");
                icerik.Add(new StringContent(_ekUstuneYaz.ToString()), "overwrite");

                var response = await client.PostAsync($"api/SoftwarePackage/{_ekPaket!.Id}/ek-dosya", icerik);
                if (!response.IsSuccessStatusCode)
                {
                    _ekHata = true;
                    // Uses the server's error text when ApiYanit.HataMesaji returns one and a
                    // fixed fallback otherwise; the early return still runs finally, so the busy
                    // flag drops and the temp file is removed.
                    _ekDurum = await ApiYanit.HataMesaji(response) ?? "Eklenemedi.";
                    return;
                }

                // On success the error flag stays false from the start of the upload, the
                // selection is cleared and the _ekKutuNo counter is increased before the list
                // reloads.
                _ekDurum = $"\"{_ekSecilen.Name}\" eklendi. Bundan sonraki kurulumlarda kopyalanacak.";
                _ekSecilen = null;
                _ekKutuNo++;
                // If this reload fails, its list error replaces the success message and sets the
                // error flag.
                await EkDosyalariYenile();
            }
        }
        catch (Exception hata)
        {
            // Errors from the copy, the size cap, the request timeout and the reload all end here
            // as one translated message.
            _ekHata = true;
            _ekDurum = "Eklenemedi: " + HataCevirici.Turkce(hata);
        }
        finally
        {
            _ekYukleniyor = false;
            // Deleting the temp file is best effort; any error raised while deleting it is
            // swallowed so it cannot hide the upload outcome.
            try { if (gecici != null && File.Exists(gecici)) File.Delete(gecici); } catch { }
        }
    }

    /// <summary>
    /// Deletes one attached file by its own id, not the package id, and then reloads the list. The
    /// confirmation value is cleared first, so it is reset whether the delete succeeds or fails.
    /// </summary>
    private async Task EkDosyaSil(EkDosyaDto d)
    {
        _ekSilOnay = 0;
        try
        {
            var client = CreateClient();
            await ApiYanit.Dogrula(client.DeleteAsync($"api/SoftwarePackage/ek-dosya/{d.Id}"));
            _ekHata = false;
            _ekDurum = $"\"{d.FileName}\" kaldırıldı.";
            // A failed reload here replaces the removal message with the list error.
            await EkDosyalariYenile();
        }
        catch (Exception hata)
        {
            _ekHata = true;
            _ekDurum = "Silinemedi: " + HataCevirici.Turkce(hata);
        }
    }

    /// <summary>
    /// Formats a byte count in 1024-based units with at most one decimal, using the current
    /// culture's separator. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB" because the #
    /// digit drops a trailing zero, and 1023 gives "1023 B". A negative count falls through to
    /// plain bytes.
    /// </summary>
    private static string BoyutYaz(long bayt)
    {
        if (bayt >= 1048576) return $"{bayt / 1048576.0:0.#} MB";
        if (bayt >= 1024) return $"{bayt / 1024.0:0.#} KB";
        return $"{bayt} B";
    }

    // Kurum içi bilinen kurucular — Foxit, Adobe, Chrome vb.
    // Format: (file prefix, package name, uygulama, silent args)
    private static readonly (string Prefix, string Name, string Uygulama, string Args)[] _knownInstallers =
    {
        ("FoxitPDFReader",   "Foxit PDF Reader",       "Foxit PDF Reader",       "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- MAKEDEFAULT=0 DESKTOP_SHORTCUT=0"),
        ("FoxitReader",      "Foxit PDF Reader",       "Foxit PDF Reader",       "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- MAKEDEFAULT=0 DESKTOP_SHORTCUT=0"),
        ("FoxitPDFEditor",   "Foxit PDF Editor",       "Foxit PDF Editor",       "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"),
        ("AcroRdrDC",        "Adobe Acrobat Reader DC","Adobe Acrobat",          "/sAll /rs /msi EULA_ACCEPT=YES"),
        ("AcroRead",         "Adobe Acrobat Reader",   "Adobe Acrobat",          "/sAll /rs /msi EULA_ACCEPT=YES"),
        ("googlechromestandaloneenterprise","Google Chrome","Google Chrome",     "/qn /norestart"),
        ("GoogleChrome",     "Google Chrome",          "Google Chrome",          "/qn /norestart"),
        ("ChromeSetup",      "Google Chrome",          "Google Chrome",          "/silent /install"),
        ("FirefoxSetup",     "Mozilla Firefox",        "Firefox",                "-ms"),
        ("Firefox Setup",    "Mozilla Firefox",        "Firefox",                "-ms"),
        ("Firefox-",         "Mozilla Firefox",        "Firefox",                "-ms"),
        ("jre-",             "Java Runtime Environment","Java",                  "/s SPONSORS=0 STATIC=1"),
        ("jdk-",             "Java Development Kit",   "Java",                   "/s"),
        ("windowsdesktop-runtime",".NET Desktop Runtime","Microsoft Windows Desktop Runtime","/install /quiet /norestart"),
        ("dotnet-runtime",   ".NET Runtime",           "Microsoft .NET Runtime", "/install /quiet /norestart"),
        ("aspnetcore-runtime","ASP.NET Core Runtime",  "Microsoft ASP.NET Core",  "/install /quiet /norestart"),
        ("ndp48",            ".NET Framework 4.8",     "Microsoft .NET Framework 4.8","/q /norestart"),
        ("ndp4",             ".NET Framework",         "Microsoft .NET Framework","/q /norestart"),
        ("VC_redist",        "Visual C++ Redistributable","Microsoft Visual C++","/install /quiet /norestart"),
        ("vcredist",         "Visual C++ Redistributable","Microsoft Visual C++","/install /quiet /norestart"),
        ("LibreOffice",      "LibreOffice",            "LibreOffice",            "/qn /norestart ALLUSERS=1"),
        ("Thunderbird",      "Mozilla Thunderbird",    "Thunderbird",            "-ms"),
        ("7z",               "7-Zip",                  "7-Zip",                  "/quiet /norestart"),
        ("winrar",           "WinRAR",                 "WinRAR",                 "/S"),
        ("npp.",             "Notepad++",              "Notepad++",              "/S"),
        ("npp-",             "Notepad++",              "Notepad++",              "/S"),
        ("VLC-",             "VLC media player",       "VLC",                    "/S /L=1033"),
        ("vlc-",             "VLC media player",       "VLC",                    "/S /L=1033"),
        ("TeamViewer",       "TeamViewer",             "TeamViewer",             "/S"),
        ("AnyDesk",          "AnyDesk",                "AnyDesk",                "--install \"C:\\Program Files (x86)\\AnyDesk\" --start-with-win --silent"),
        ("ZoomInstaller",    "Zoom Workplace",         "Zoom",                   "/quiet /norestart"),
        ("Zoom-",            "Zoom Workplace",         "Zoom",                   "/quiet /norestart"),
        ("Teams_windows",    "Microsoft Teams",        "Teams Machine-Wide Installer", "/qn ALLUSERS=1"),
        ("teamsbootstrapper","Microsoft Teams",        "Microsoft Teams",        "-p"),
        ("putty",            "PuTTY",                  "PuTTY",                  "/SILENT /NORESTART"),
        ("FileZilla",        "FileZilla Client",       "FileZilla",              "/S /user=all"),
        ("WinSCP",           "WinSCP",                 "WinSCP",                 "/SILENT /ALLUSERS /NORESTART"),
        ("Wireshark",        "Wireshark",              "Wireshark",              "/S /desktopicon=yes"),
        ("anyconnect",       "Cisco Secure Client",    "Cisco Secure Client",    "/qn /norestart ALLUSERS=2 LOCKDOWN=1"),
        ("FortiClient",      "FortiClient VPN",        "FortiClient",            "/quiet /norestart"),
        ("SophosSetup",      "Sophos Endpoint",        "Sophos",                 "--products=antivirus,intercept --quiet"),
        ("setup_kes",        "Kaspersky Endpoint Security","Kaspersky",          "/pEULA=1 /pPRIVACYPOLICY=1 /s"),
        ("ees_nt",           "ESET Endpoint Security", "ESET Endpoint Security", "/qn /norestart"),
        ("python-",          "Python",                 "Python",                 "/quiet InstallAllUsers=1 PrependPath=1 Include_test=0"),
        ("node-",            "Node.js",                "Node.js",                "/qn /norestart"),
        ("Git-",             "Git for Windows",        "Git",                    "/VERYSILENT /NORESTART /NOCANCEL /SUPPRESSMSGBOXES"),
        ("PowerShell-",      "PowerShell",             "PowerShell 7",           "/qn /norestart ADD_EXPLORER_CONTEXT_MENU_OPENPOWERSHELL=1"),
        ("CrystalDiskInfo",  "CrystalDiskInfo",        "CrystalDiskInfo",        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
        ("hwi_",             "HWiNFO",                 "HWiNFO",                 "/S"),
        ("cpu-z",            "CPU-Z",                  "CPUID CPU-Z",            "/S"),
        ("GPU-Z",            "GPU-Z",                  "GPU-Z",                  "/S"),
        ("TreeSize",         "TreeSize",               "TreeSize",               "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
        ("K-Lite",           "K-Lite Codec Pack",      "K-Lite Codec Pack",      "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
        ("LocalOffice_Agent","ManageEngine Endpoint Central","ManageEngine",    "/silent"),
        ("DCAgent",          "ManageEngine DC Agent",  "ManageEngine",           "/silent"),
        ("netgsm",           "NetGSM Faks",            "NetGSM",                 "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"),
        ("Netgsmfaks",       "NetGSM Faks",            "NetGSM",                 "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"),
    };

    /// <summary>
    /// CsvSafe returns "" for null, turns every ';' into ',' and every CR or LF into a space. For
    /// example, "a;b\r\nc" becomes "a,b  c", with two spaces. Separators and line breaks therefore
    /// cannot remain in the result.
    /// </summary>
    internal static string CsvSafe(string m) => (m ?? "").Replace(';', ',').Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Builds the facility choices by dropping empty names, collapsing names that differ only in
    /// case to the first one seen, and sorting with the current culture. For example, "B", "a", "",
    /// "A" gives "a", "B".
    /// </summary>
    private List<string> PickerTesisler() =>
        _deployPickerItems.Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// These private shapes are filled from server JSON by System.Text.Json, matched by property
    /// name; fields absent from the response keep the initializer values, such as "" for strings.
    /// </summary>
    private sealed class GuncellemeDto
    {
        public int PaketId { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string HedefSurum { get; set; } = "";
        public int GuncelSayi { get; set; }
        public int EskiSayi { get; set; }
        /// <summary>
        /// Starts as an empty list, so a response without this field can still be iterated.
        /// </summary>
        public List<GuncellemeMakineDto> Makineler { get; set; } = new();
    }

    private sealed class GuncellemeMakineDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string KuruluAd { get; set; } = "";
        public string KuruluSurum { get; set; } = "";
        public string HedefSurum { get; set; } = "";
        public bool Online { get; set; }
    }

    private sealed class KatalogAramaYaniti
    {
        public bool DizinVar { get; set; }
        public string Hata { get; set; } = "";
        public List<KatalogAday> Paketler { get; set; } = new();
    }

    private sealed class KatalogAday
    {
        public string Id { get; set; } = "";
        public string Ad { get; set; } = "";
        public string SonSurum { get; set; } = "";
    }

    private sealed class KatalogPaketBilgisi
    {
        public bool Uygun { get; set; }
        public string Id { get; set; } = "";
        public string Ad { get; set; } = "";
        public string SonSurum { get; set; } = "";
        public string Yayinci { get; set; } = "";
        public string Lisans { get; set; } = "";
        public string LisansTuru { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string Adres { get; set; } = "";
        public string Sebep { get; set; } = "";
        public string Kurulum { get; set; } = "";
        public string Durum { get; set; } = "";
    }

    private sealed class KatalogEklemeSonucu
    {
        public bool Uygun { get; set; }
        /// <summary>
        /// Nullable, so a result that carries no id can be told apart from an id of zero.
        /// </summary>
        public int? Id { get; set; }
        public string Mesaj { get; set; } = "";
    }

    private sealed class BilesenYaniti
    {
        public bool Destekleniyor { get; set; }
        public string Neden { get; set; } = "";
        public List<BilesenSatiri> Bilesenler { get; set; } = new();
    }

    /// <summary>
    /// Mutable on purpose: ApplyScanResult sets Applied, and ApplyAllScanResults uses that flag to
    /// decide which items still need sending.
    /// </summary>
    private sealed class ScanResultItem
    {
        public int PackageId { get; set; }
        public string PackageName { get; set; } = "";
        public string CurrentArgs { get; set; } = "";
        public string Engine { get; set; } = "";
        public string Method { get; set; } = "";
        public string SuggestedArgs { get; set; } = "";
        public string? VersionInfo { get; set; }
        public bool Applied { get; set; }
    }

    private sealed class ScanResultDto
    {
        public string Engine { get; set; } = "";
        public string SilentArgs { get; set; } = "";
        public string Method { get; set; } = "";
        public string? VersionInfo { get; set; }
        /// <summary>
        /// ScanEditingPackage stores the whole object without looking at this field.
        /// </summary>
        public string? Error { get; set; }
    }

    private sealed class BulkScanResponseItem
    {
        public int PackageId { get; set; }
        public string PackageName { get; set; } = "";
        public string CurrentArgs { get; set; } = "";
        /// <summary>
        /// Defaults to a new empty result, so reading its fields never meets a null object when the
        /// response omits it.
        /// </summary>
        public ScanResultDto Scan { get; set; } = new();
    }

    private sealed class EkDosyaDto
    {
        public int Id { get; set; }
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public string TargetPath { get; set; } = "";
        /// <summary>
        /// Defaults to "sonra", while the upload form starts on "once"; only a value returned by
        /// the server overrides it.
        /// </summary>
        public string CopyPhase { get; set; } = "sonra";
        public bool Overwrite { get; set; }
        public string CreatedBy { get; set; } = "";
    }

    private sealed class PackageDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "Genel";
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public string NetworkPath { get; set; } = "";
        /// <summary>
        /// _newPackage starts from these defaults: "/S" arguments, type EXE, detection by Name,
        /// category "Genel", self-service and active.
        /// </summary>
        public string SilentInstallArgs { get; set; } = "/S";
        public string InstallerType { get; set; } = "EXE";
        public bool RequiresRestart { get; set; }
        public bool IsSelfService { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public DateTimeOffset CreatedAt { get; set; }
        public string UploadedBy { get; set; } = "IT Admin";
        public string DetectionType { get; set; } = "Name";
        public string DetectionValue { get; set; } = "";
        public string DetectionVersion { get; set; } = "";
    }

    /// <summary>
    /// Backs _netPkg; for the fields it shares with PackageDto, the defaults are the same.
    /// </summary>
    private sealed class NetPackageInput
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "Genel";
        public string NetworkPath { get; set; } = "";
        public bool IsSelfService { get; set; } = true;
        public string DetectionType { get; set; } = "Name";
        public string DetectionValue { get; set; } = "";
        public string DetectionVersion { get; set; } = "";
        public string InstallerType { get; set; } = "EXE";
        public string SilentInstallArgs { get; set; } = "/S";
        public bool RequiresRestart { get; set; }
    }

    private sealed class NetBrowserEntry
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
    }

    private sealed class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string AgentVersion { get; set; } = "";
        /// <summary>
        /// Unlike the other string fields here, this one is nullable and has no default.
        /// </summary>
        public string? TesisAdi { get; set; }
    }

    private sealed partial class DeploymentDto
    {
        /// <summary>
        /// DeploymentDto is split into two partial declarations in this file; the compiler merges
        /// them into one class with nine properties.
        /// </summary>
        public string MachineName { get; set; } = "";
        public string DeployedBy { get; set; } = "";
        public string Status { get; set; } = "";
        public string ResultMessage { get; set; } = "";
    }

    private sealed partial class DeploymentDto
    {
        public int Id { get; set; }
        public int PackageId { get; set; }
        public int Progress { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// Nullable, so a deployment with no completion time reads as null rather than a default
        /// date.
        /// </summary>
        public DateTimeOffset? CompletedAt { get; set; }
    }
}
