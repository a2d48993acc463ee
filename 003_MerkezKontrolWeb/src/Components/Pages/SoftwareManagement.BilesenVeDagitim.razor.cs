/*
 * Lets an operator turn an MSI's wizard components into ADDLOCAL/REMOVE switches in a package's
 * silent install arguments, save package edits, push a package to chosen agents, export deployment
 * history as CSV, add packages from a browsed network path, and run a bulk silent-argument scan.
 * Components come from the API. BilesenleriYukle keeps every row in _tumBilesenler and only
 * visible rows, tree-sorted, in _bilesenler. Row choices are kept as excluded names in
 * _cikarilanlar. BilesenDegisti and KipDegistir then call ParametreyiYaz, which rewrites
 * _editingPackage.SilentInstallArgs from that set and _msiKip. OpenEditModal must run first,
 * because it creates _editingPackage and clears the component state.
 */
using System.Net.Http.Json;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using SignalR = Microsoft.AspNetCore.SignalR.Client;

namespace MerkezKontrol.Web.Components.Pages
{
    public partial class SoftwareManagement : ComponentBase, IAsyncDisposable
    {
        /// <summary>Sessiz kurulumda seçilebilen bir bileşenin satırı.</summary>
        public class BilesenSatiri
        {
            public string Ad { get; set; } = "";
            public string Baslik { get; set; } = "";
            /// <summary>
            /// Tree depth assigned by AgacSirala: 0 for roots and one more for each known ancestor.
            /// </summary>
            public int Seviye { get; set; }
            /// <summary>
            /// Parent component name, matched case-insensitively against Ad throughout this class;
            /// empty or null means a root.
            /// </summary>
            public string? Ust { get; set; }
            public bool Gorunur { get; set; }
            /// <summary>
            /// Checked state of the row; each unchecked visible row becomes a REMOVE entry.
            /// </summary>
            public bool Secili { get; set; }
            public int Sayi { get; set; }
            public bool SecilebilirMi { get; set; }
        }

        /// <summary>Bir MSI'nin sihirbaz bileşenlerini göster.</summary>
        private async Task BilesenleriYukle()
        {
            // With no open package nothing is fetched and the loading flag is never set.
            if (_editingPackage == null) return;
            _bilesenYukleniyor = true;
            _bilesenMesaj = "";
            try
            {
                // GetFromJsonAsync throws on a non-success status, so HTTP errors end up in the
                // catch below rather than as a null reply.
                var yanit = await ApiClient.Create().GetFromJsonAsync<BilesenYaniti>(
                    $"api/SoftwarePackage/{_editingPackage.Id}/msi-bilesenler");
                if (yanit == null)
                {
                    _bilesenMesaj = "Bileşen listesi alınamadı.";
                    return;
                }
                // The server's reason is shown as-is and the visible list is emptied;
                // _tumBilesenler keeps whatever it held before.
                if (!yanit.Destekleniyor)
                {
                    _bilesenMesaj = yanit.Neden;
                    _bilesenler = new();
                    return;
                }
                _tumBilesenler = yanit.Bilesenler;
                // Hidden rows stay in _tumBilesenler, because addlocal mode builds its list from
                // every component, not just the visible ones.
                _bilesenler = AgacSirala(yanit.Bilesenler.Where(b => b.Gorunur).ToList());
                // Mevcut parametredeki REMOVE listesinden seçimleri kur.
                _cikarilanlar.Clear();
                // REMOVE names read from the saved arguments go into the set even when they belong
                // to hidden components, so nothing is lost until a checkbox is changed.
                foreach (var ad in MevcutRemove(_editingPackage.SilentInstallArgs))
                    _cikarilanlar.Add(ad);
                // A visible row starts checked unless its name was in the existing REMOVE list.
                foreach (var b in _bilesenler)
                    b.Secili = !_cikarilanlar.Contains(b.Ad);
                if (_bilesenler.Count == 0)
                    _bilesenMesaj = "Bu MSI sihirbazda gösterilen bir bileşen taşımıyor.";
            }
            catch (Exception ex)
            {
                _bilesenMesaj = "Okunamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                // Runs on the early returns too, so the spinner always stops.
                _bilesenYukleniyor = false;
            }
        }

        /// <summary>Bir bileşenin seçimi değişince alt bileşenlerini de aynı duruma getirir
        /// ve çıkarılanlar listesini yeniden kurar.</summary>
        private void BilesenDegisti(BilesenSatiri b, bool secili)
        {
            b.Secili = secili;
            // Bir üst seçiliyse çocuklarını da kapat/aç — çocuklu bir bileşen
            // seçildiğinde üstü zaten yükleniyor, tutarsız REMOVE üretmeyelim.
            foreach (var c in _bilesenler.Where(x => Altindaysa(x, b)))
                c.Secili = secili;
            // The set is rebuilt from visible rows only, so the first checkbox change drops hidden
            // names that were carried over from the old REMOVE list.
            _cikarilanlar.Clear();
            foreach (var c in _bilesenler.Where(x => !x.Secili))
                _cikarilanlar.Add(c.Ad);
            ParametreyiYaz();
        }

        /// <summary>Görünür listede <paramref name="aday"/>, <paramref name="ust"/>'un
        /// alt ağacına ait mi?</summary>
        private bool Altindaysa(BilesenSatiri aday, BilesenSatiri ust)
        {
            // Walks up from aday one parent at a time. Example: C→B→A with ust = A: C.Ust is B,
            // not A, so it moves to B; B.Ust is A, so it returns true. The result is false at a
            // root, when a parent is not visible, or after 20 steps, which also ends parent
            // cycles.
            var mevcut = aday;
            // Zincire (en fazla derinlik kadar) çık; üste ulaşırsak çocuk.
            for (int i = 0; i < 20 && !string.IsNullOrEmpty(mevcut.Ust); i++)
            {
                if (string.Equals(mevcut.Ust, ust.Ad, StringComparison.OrdinalIgnoreCase)) return true;
                var bir_ust = _bilesenler.FirstOrDefault(x =>
                    string.Equals(x.Ad, mevcut.Ust, StringComparison.OrdinalIgnoreCase));
                if (bir_ust == null) return false; // zincir görünür listede kopuyor
                mevcut = bir_ust;
            }
            return false;
        }

        /// <summary>Seçimlere göre sessiz kurulum parametresini yeniden yazar.</summary>
        private void ParametreyiYaz()
        {
            if (_editingPackage == null) return;
            // Old ADDLOCAL=/REMOVE= tokens are always stripped first, so repeated calls never pile
            // up switches.
            var temel = ArgsTemizle(_editingPackage.SilentInstallArgs);
            // With nothing excluded only the base arguments are kept, even in addlocal mode.
            // Example: "/qn REMOVE=A" with {B} excluded in remove mode becomes "/qn ADDLOCAL=ALL
            // REMOVE=B".
            _editingPackage.SilentInstallArgs = _cikarilanlar.Count == 0
                ? temel
                : (temel + " " + ParametreOnizleme()).Trim();
        }

        /// <summary>Kurulum kipi (standart / ADDLOCAL / REMOVE) değişince parametreyi yaz.</summary>
        private void KipDegistir(string kip)
        {
            // Only the value "addlocal" is checked in ParametreOnizleme; every other mode string
            // behaves as the REMOVE mode.
            _msiKip = kip;
            ParametreyiYaz();
        }

        /// <summary>Seçili kipe göre parametreye eklenecek ADDLOCAL / REMOVE değeri.</summary>
        private string ParametreOnizleme()
        {
            // Example: components A, B (child of A) and C with A excluded gives "ADDLOCAL=C",
            // because B is left out through its parent.
            if (_msiKip == "addlocal")
            {
                var ad = SeciliVeUstleri();
                return ad.Count == 0 ? "" : "ADDLOCAL=" + string.Join(",", ad);
            }
            if (_cikarilanlar.Count != 0)
                return "ADDLOCAL=ALL REMOVE=" + string.Join(",", _cikarilanlar);
            return "";
        }

        /// <summary>Kendisi ve üstleri çıkarılanlar listesinde olmayan tüm bileşenlerin adları.</summary>
        private List<string> SeciliVeUstleri()
        {
            // Draws from _tumBilesenler, so hidden components that are not excluded are listed
            // too.
            return _tumBilesenler.Where(b => !DisaridaMi(b)).Select(b => b.Ad).ToList();
        }

        /// <summary>Bileşenin kendisi veya bir üstü çıkarılanlar listesinde mi?</summary>
        private bool DisaridaMi(BilesenSatiri b)
        {
            // Checks the component itself first, then each ancestor found in _tumBilesenler, for
            // at most 20 levels. A missing parent, a root, or running out of steps counts as not
            // excluded.
            var mevcut = b;
            for (int i = 0; i < 20; i++)
            {
                if (_cikarilanlar.Contains(mevcut.Ad)) return true;
                if (string.IsNullOrEmpty(mevcut.Ust)) return false;
                var ust = _tumBilesenler.FirstOrDefault(x =>
                    string.Equals(x.Ad, mevcut.Ust, StringComparison.OrdinalIgnoreCase));
                if (ust == null) return false;
                mevcut = ust;
            }
            return false;
        }

        /// <summary>Seçili ama üst bileşeni seçilmemiş satırlar (görünür listede).</summary>
        private List<string> TutarsizSecimler()
        {
            // Only the direct parent is checked, and only when that parent is a visible row. Each
            // hit is formatted as "Title (Name) — üstü: Parent" for display.
            return _bilesenler
                .Where(b => b.Secili && !string.IsNullOrEmpty(b.Ust) &&
                    _bilesenler.Any(u => string.Equals(u.Ad, b.Ust, StringComparison.OrdinalIgnoreCase) && !u.Secili))
                .Select(b => $"{b.Baslik} ({b.Ad}) — üstü: {b.Ust}")
                .ToList();
        }

        /// <summary>Parametreden ADDLOCAL= ve REMOVE= kısımlarını ayıklar.</summary>
        private static string ArgsTemizle(string? args)
        {
            // Splits on spaces, drops empty pieces and rejoins with single spaces. Example: "/qn
            // REMOVE=A,B /norestart" becomes "/qn /norestart"; the prefix match ignores case.
            if (string.IsNullOrWhiteSpace(args)) return "";
            return string.Join(" ", args.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !p.StartsWith("ADDLOCAL=", StringComparison.OrdinalIgnoreCase)
                    && !p.StartsWith("REMOVE=", StringComparison.OrdinalIgnoreCase))).Trim();
        }

        /// <summary>Parametredeki REMOVE= listesinin bileşen adları.</summary>
        private static IEnumerable<string> MevcutRemove(string? args)
        {
            // Lazy iterator; every REMOVE= token contributes its names. Example: "REMOVE=A,,B "
            // yields A and B, with empty pieces skipped and names trimmed.
            if (string.IsNullOrWhiteSpace(args)) yield break;
            foreach (var parca in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!parca.StartsWith("REMOVE=", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var ad in parca.Substring("REMOVE=".Length).Split(',', StringSplitOptions.RemoveEmptyEntries))
                    yield return ad.Trim();
            }
        }

        /// <summary>Ağacı MSI sırasıyla, çocuk(lar)ı ebeveyninin altında (derinlik önce)
        /// listeleyecek şekilde döndürür. Bir üst bileşen listede yoksa
        /// köke eklenir.</summary>
        private static List<BilesenSatiri> AgacSirala(List<BilesenSatiri> hepsi)
        {
            // Example: A (root), B (parent A), C (parent B) and D (parent X, not in the list) come
            // out as A:0, B:1, C:2, D:0. D counts as a root because its parent is unknown.
            var sonuc = new List<BilesenSatiri>();
            // Parent lookups ignore case through this set, matching the comparisons in the local
            // function.
            var adlar = hepsi.Select(b => b.Ad).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Recursive depth-first placement. A call with ust == null picks roots; any other call
            // picks the children of ust, in input order.
            void yerlestir(string? ust, int seviye)
            {
                foreach (var b in hepsi.Where(b =>
                    (ust == null && (string.IsNullOrEmpty(b.Ust) || !adlar.Contains(b.Ust))) ||
                    (ust != null && string.Equals(b.Ust, ust, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(b.Ust))))
                {
                    // Bu bileşenin üstü başlıktaysa seviye +1; kökse 0.
                    bool ustVar = !string.IsNullOrEmpty(b.Ust) && adlar.Contains(b.Ust);
                    // Children take the level handed down by the caller; rows with an unknown or
                    // empty parent go back to 0.
                    b.Seviye = ustVar ? seviye : 0;
                    sonuc.Add(b);
                    yerlestir(b.Ad, b.Seviye + 1);
                }
            }
            yerlestir(null, 0);
            // Ağaca yerleşmeyen satırları sona ekle.
            foreach (var b in hepsi.Where(b => !sonuc.Contains(b)))
                sonuc.Add(b);
            return sonuc;
        }

        private void OpenEditModal(PackageDto p)
        {
            // Edits go into a fresh copy, so the row in the package list stays unchanged until a
            // save reloads it.
            _editingPackage = new PackageDto
            {
                Id = p.Id, Name = p.Name, Version = p.Version,
                Description = p.Description, Category = p.Category,
                SilentInstallArgs = p.SilentInstallArgs,
                InstallerType = p.InstallerType,
                NetworkPath = p.NetworkPath,
                IsSelfService = p.IsSelfService,
                RequiresRestart = p.RequiresRestart,
                DetectionType = p.DetectionType,
                DetectionValue = p.DetectionValue,
                DetectionVersion = p.DetectionVersion,
            };
            _editError = "";
            // Component rows and exclusions from a previously edited package are cleared; they are
            // not reloaded here.
            _bilesenler = new();
            _cikarilanlar.Clear();
            _bilesenMesaj = "";
            _showEditModal = true;
        }

        private async Task SaveEditPackage()
        {
            if (_editingPackage == null) return;
            _saving = true;
            _editError = "";

            try
            {
                var http = CreateClient();
                // PUT sends only the fields listed in the anonymous object.
                var resp = await http.PutAsJsonAsync($"api/SoftwarePackage/{_editingPackage.Id}", new
                {
                    _editingPackage.Name,
                    _editingPackage.Version,
                    _editingPackage.Description,
                    _editingPackage.Category,
                    _editingPackage.SilentInstallArgs,
                    _editingPackage.InstallerType,
                    _editingPackage.NetworkPath,
                    _editingPackage.IsSelfService,
                    _editingPackage.RequiresRestart,
                    _editingPackage.DetectionType,
                    _editingPackage.DetectionValue,
                    _editingPackage.DetectionVersion
                });

                if (resp.IsSuccessStatusCode)
                {
                    // On success the modal closes and the package list is fetched again, so the
                    // table shows the saved values.
                    _showEditModal = false;
                    await LoadPackages();
                }
                else
                {
                    var msg = await ApiYanit.HataMesaji(resp);
                    // Falls back to a fixed message when no error text can be read from the reply.
                    _editError = msg ?? "Kayıt başarısız.";
                }
            }
            catch (Exception ex)
            {
                _editError = "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                _saving = false;
            }
        }

        #region Dağıtım

        private void OpenDeployModal(PackageDto p)
        {
            _deployTarget = p;
            // Each opening starts with an empty selection.
            _selectedAgents.Clear();
            BuildDeployPickerItems();
            _showDeployModal = true;
        }

        /// <summary>Dağıtım seçicisi için bilgisayar listesini hazırlar.</summary>
        private void BuildDeployPickerItems()
        {
            _deployPickerDomains = new();
            // Every agent in _agents is shown as having an agent and being online, whatever its
            // real state; the domain list is emptied.
            _deployPickerItems = _agents.Select(a => new ComputerPicker.PickerItem
            {
                Facility = a.TesisAdi ?? "",
                Id = a.AgentId,
                Name = a.MachineName,
                Subtitle = a.IpAddress,
                HasAgent = true,
                IsOnline = true,
                Version = a.AgentVersion,
            }).ToList();
        }

        /// <summary>
        /// Copies the picker's result, closes the modal, then starts the deployment straight away.
        /// </summary>
        private async Task OnDeployPickerConfirm(HashSet<string> selected)
        {
            _selectedAgents.Clear();
            foreach (var id in selected)
                _selectedAgents.Add(id);
            _showDeployModal = false;
            await DeployToSelected();
        }

        /// <summary>Dağıtım geçmişi — paket / durum / arama süzgeçleri uygulanmış, yeniden eskiye.</summary>
        private List<DeploymentDto> FilteredDeployments
        {
            // Recomputed on every access. Package filter values of 0 or less mean all packages;
            // status must match exactly; the search looks at the machine name or the deployer
            // through AramaMetni.Icerir.
            get
            {
                IEnumerable<DeploymentDto> q = _deployments;
                if (_dagitimPaketFiltre > 0)
                    q = q.Where(d => d.PackageId == _dagitimPaketFiltre);
                if (!string.IsNullOrWhiteSpace(_dagitimDurumFiltre))
                    q = q.Where(d => d.Status == _dagitimDurumFiltre);
                if (!string.IsNullOrWhiteSpace(_dagitimArama))
                {
                    var ara = _dagitimArama.Trim();
                    q = q.Where(d =>
                        MerkezKontrol.Shared.AramaMetni.Icerir(d.MachineName, ara)
                        || MerkezKontrol.Shared.AramaMetni.Icerir(d.DeployedBy, ara));
                }
                return q.OrderByDescending(d => d.CreatedAt).ToList();
            }
        }

        /// <summary>Filtrelenmiş dağıtım geçmişini Excel'de açılan ; ayracıyla CSV'ye indirir.</summary>
        private async Task DagitimCsvIndir()
        {
            // The header matches the column order written below.
            var satirlar = new List<string> { "Paket;Bilgisayar;Dagitan;Durum;Ilerleme;Mesaj;Gonderildi;Tamamlandi" };
            foreach (var d in FilteredDeployments)
            {
                // Fields go through CsvSafe because values may contain ';'. Progress and the
                // timestamps are written as-is.
                satirlar.Add(string.Join(';',
                    CsvSafe(GetPackageName(d.PackageId)), CsvSafe(d.MachineName), CsvSafe(d.DeployedBy),
                    CsvSafe(GetStatusLabel(d.Status, d.ResultMessage)), d.Progress + "%",
                    CsvSafe(d.ResultMessage.StartsWith("QUEUED|") ? "Bilgisayar kapali - acilinca kurulacak" : d.ResultMessage),
                    d.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                    d.CompletedAt.HasValue ? d.CompletedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : ""));
            }
            var ad = $"dagitim-gecmisi-{DateTime.Now:yyyyMMdd-HHmm}.csv";
            await MerkezKontrol.Web.Services.DosyaIndirme.CsvAsync(JS, ad, satirlar);
        }

        /// <summary>
        /// Seçili bilgisayarlar için toplu dağıtım görevi kaydı oluşturur, ardından paketi
        /// her bilgisayara hub üzerinden gönderir; çevrim dışı olanlar kuyruğa alınır.
        /// </summary>
        private async Task DeployToSelected()
        {
            if (_deployTarget == null) return;
            _queuedAgents.Clear();

            // The configured base URL loses any trailing slash before URLs are built, with a
            // localhost default when it is unset.
            var serverBase = (Config["ServerApi:BaseUrl"] ?? "https://localhost:5001").TrimEnd('/');
            // A package with a network path is sent by that path; otherwise agents get a download
            // URL on the server.
            var source = !string.IsNullOrEmpty(_deployTarget.NetworkPath)
                ? _deployTarget.NetworkPath
                : $"{serverBase}/api/SoftwarePackage/download/{_deployTarget.Id}";

            // Gönderimden önce toplu dağıtım görevini oluştur.
            var http = CreateClient();
            int basarili = 0;
            int basarisiz = 0;
            string? ilkHata = null;
            // The progress counters are set and a render is forced before the first await, so the
            // progress display appears right away.
            _dagitimToplam = _selectedAgents.Count;
            _dagitimIlerleme = 0;
            _dagitimSuruyor = true;
            StateHasChanged();
            try
            {
                // The bulk task record is created before any agent is contacted, so if it fails no
                // agent receives anything.
                var gorevResp = await http.PostAsJsonAsync("api/SoftwarePackage/tasks", new
                {
                    Name = $"{_deployTarget.Name} — {_selectedAgents.Count} bilgisayar",
                    PackageId = _deployTarget.Id,
                    TargetType = "Immediate",
                    AgentIds = _selectedAgents.ToList(),
                    ServerUrl = serverBase
                });
                // Any exception from the POST or from ApiYanit.Dogrula lands in the catch, which
                // stops the whole deployment.
                await MerkezKontrol.Web.Services.ApiYanit.Dogrula(Task.FromResult(gorevResp));
            }
            catch (Exception taskEx)
            {
                _dagitimSuruyor = false;
                Bildirim.Hata("Dağıtım görevi oluşturulamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(taskEx));
                return;
            }

            foreach (var agentId in _selectedAgents)
            {
                string? gonderildi;
                try
                {
                    // A failure for one agent does not stop the loop; only its count and the first
                    // error text are kept.
                    gonderildi = await Hub.DeploySoftware(agentId, _deployTarget.Id, source,
                        _deployTarget.FileName, _deployTarget.SilentInstallArgs,
                        _deployTarget.InstallerType);
                    // Çevrim dışı bilgisayara gönderim kuyruğa alındı.
                    if (gonderildi == "queued")
                    {
                        _queuedAgents.Add(agentId);
                    }
                    basarili++;
                }
                catch (Exception hubEx)
                {
                    basarisiz++;
                    if (ilkHata == null) ilkHata = MerkezKontrol.Shared.HataCevirici.Turkce(hubEx);
                }

                _dagitimIlerleme++;
                // Renders only every 25 agents; with 60 agents the screen updates after 25 and 50.
                if (_dagitimIlerleme % 25 == 0) StateHasChanged();
            }

            _dagitimSuruyor = false;
            _showDeployModal = false;
            // History is reloaded before the summary is shown, so new entries are already listed.
            await LoadDeployments();
            if (basarisiz == 0)
            {
                Bildirim.Basari($"{basarili} bilgisayara dağıtım kuyruğa alındı. " +
                    $"Toplu takip: Yazılım Dağıtım Görevleri sayfası.");
            }
            else
            {
                Bildirim.Hata($"{basarili} bilgisayara gönderildi, {basarisiz} tanesinde HATA. " +
                    $"İlk hata: {ilkHata}");
            }
        }

        #endregion

        #region Ağ Yolundan Paket Ekleme

        private async Task AddNetworkPackage()
        {
            // An empty path is rejected before any request is made.
            if (string.IsNullOrWhiteSpace(_netPkg.NetworkPath))
            {
                _netError = "Ağ yolu belirtilmedi.";
                return;
            }

            _addingNet = true;
            _netError = "";

            try
            {
                var http = CreateClient();
                // The whole input object, including the fields auto-filled from the file name, is
                // posted.
                var resp = await http.PostAsJsonAsync("api/SoftwarePackage/add-network", _netPkg);

                if (resp.IsSuccessStatusCode)
                {
                    _showNetworkModal = false;
                    // The form is reset only on success, so the user can correct it after an
                    // error.
                    _netPkg = new NetPackageInput();
                    await LoadPackages();
                }
                else
                {
                    var msg = await ApiYanit.HataMesaji(resp);
                    _netError = msg ?? "Paket eklenemedi.";
                }
            }
            catch (Exception ex)
            {
                _netError = "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                _addingNet = false;
            }
        }

        #endregion



        #region Ağ Gözatma

        private async Task OpenNetworkBrowser()
        {
            // An empty path requests the listing without a path parameter, which serves as the top
            // level.
            _showNetBrowser = true;
            _netBrowserPath = "";
            await BrowseNetworkPath("");
        }

        private async Task BrowseNetworkUp()
        {
            if (string.IsNullOrEmpty(_netBrowserPath)) return;
            // When no parent exists or it equals the current path (a root), the browser returns to
            // the top-level listing.
            var parent = Path.GetDirectoryName(_netBrowserPath);
            if (string.IsNullOrEmpty(parent) || parent == _netBrowserPath)
            {
                _netBrowserPath = "";
                await BrowseNetworkPath("");
            }
            else
            {
                _netBrowserPath = parent;
                await BrowseNetworkPath(parent);
            }
        }

        private async Task SelectNetBrowserEntry(NetBrowserEntry entry)
        {
            // A folder opens that folder; a file is taken as the package path, its name fills in
            // the form, and the browser closes.
            if (entry.IsDirectory)
            {
                _netBrowserPath = entry.FullPath;
                await BrowseNetworkPath(entry.FullPath);
            }
            else
            {
                _netPkg.NetworkPath = entry.FullPath;
                AutoDetectNetPackageFromFileName(entry.Name);
                _showNetBrowser = false;
            }
        }

        private void AutoDetectNetPackageFromFileName(string fileName)
        {
            // Any extension other than .msi or .exe leaves the installer type and arguments as
            // they were.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            var baseName = Path.GetFileNameWithoutExtension(fileName);

            // 1. Detect installer type
            if (ext == ".msi")
            {
                _netPkg.InstallerType = "MSI";
                _netPkg.SilentInstallArgs = "/qn /norestart";
            }
            else if (ext == ".exe")
            {
                _netPkg.InstallerType = "EXE";
                _netPkg.SilentInstallArgs = "/S";
            }

            // 2. Search known installers for vendor name and silent install switches
            foreach (var rule in _knownInstallers)
            {
                // The first rule whose Prefix occurs in the base name, ignoring case, wins; its
                // name, detection value and arguments replace the defaults set above.
                if (baseName.Contains(rule.Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    _netPkg.Name = rule.Name;
                    _netPkg.DetectionValue = rule.Item3;
                    _netPkg.SilentInstallArgs = rule.Args;

                    // Extract numeric version
                    var numMatch = Regex.Match(baseName, @"(\d+\.\d+(?:\.\d+)*)");
                    if (numMatch.Success)
                    {
                        _netPkg.Version = numMatch.Groups[1].Value;
                    }
                    else
                    {
                        var beMatch = Regex.Match(baseName, @"(\d+u\d+)");
                        if (beMatch.Success)
                        {
                            _netPkg.Version = beMatch.Groups[1].Value;
                        }
                    }
                    return;
                }
            }

            // 3. If no known installer, use generic regex to extract version and product name
            var generalVersionMatch = Regex.Match(baseName, @"[_\-\s\.v](\d+\.\d+(?:\.\d+)?(?:\.\d+)?)");
            if (generalVersionMatch.Success)
            {
                _netPkg.Version = generalVersionMatch.Groups[1].Value;
                int vIdx = generalVersionMatch.Index;
                string potentialName = baseName.Substring(0, vIdx);
                string cleanName = CleanProductName(potentialName);
                // If cleaning leaves nothing, the version stays set but the name is untouched.
                if (!string.IsNullOrEmpty(cleanName))
                {
                    _netPkg.Name = cleanName;
                    _netPkg.DetectionValue = cleanName;
                    return;
                }
            }
            else
            {
                var beMatch = Regex.Match(baseName, @"[_\-](\d+u\d+)", RegexOptions.IgnoreCase);
                if (beMatch.Success)
                {
                    _netPkg.Version = beMatch.Groups[1].Value;
                    int vIdx = beMatch.Index;
                    string potentialName = baseName.Substring(0, vIdx);
                    string cleanName = CleanProductName(potentialName);
                    if (!string.IsNullOrEmpty(cleanName))
                    {
                        _netPkg.Name = cleanName;
                        _netPkg.DetectionValue = cleanName;
                        return;
                    }
                }
                else
                {
                    // With no version at all, the whole base name is used, and only when no name
                    // has been entered yet.
                    if (string.IsNullOrWhiteSpace(_netPkg.Name))
                    {
                        string cleanName = CleanProductName(baseName);
                        if (!string.IsNullOrEmpty(cleanName))
                        {
                            _netPkg.Name = cleanName;
                            _netPkg.DetectionValue = cleanName;
                        }
                    }
                }
            }
        }

        private async Task BrowseManualPath()
        {
            if (string.IsNullOrWhiteSpace(_netBrowserManualPath)) return;
            _showNetBrowser = true;
            // The trimmed manual path becomes the current browser path, so "up" works from it.
            _netBrowserPath = _netBrowserManualPath.Trim();
            await BrowseNetworkPath(_netBrowserPath);
        }

        private async Task BrowseNetworkPath(string path)
        {
            _netBrowsing = true;
            try
            {
                var http = CreateClient();
                // The path is escaped before it goes into the query string, so backslashes and
                // spaces survive.
                var url = string.IsNullOrEmpty(path)
                    ? "api/SoftwarePackage/browse-network"
                    : $"api/SoftwarePackage/browse-network?path={Uri.EscapeDataString(path)}";
                
                var entries = await http.GetFromJsonAsync<List<NetBrowserEntry>>(url);
                _netBrowserEntries = entries ?? new();
            }
            catch
            {
                // Any failure, including an error status, just shows an empty listing with no
                // message.
                _netBrowserEntries = new();
            }
            finally
            {
                _netBrowsing = false;
            }
        }

        #endregion

        private string GetPackageName(int packageId)
        {
            var pkg = _packages.FirstOrDefault(p => p.Id == packageId);
            // Unknown ids are shown as "#" plus the id, for example "#42".
            return pkg?.Name ?? $"#{packageId}";
        }

        /// <summary>
        /// Maps a status to a badge CSS class; null and unknown statuses get the neutral class.
        /// </summary>
        private static string StatusBadge(string? status) => status switch
        {
            "Completed" => "badge-success",
            "Failed" => "badge-danger",
            "AlreadyInstalled" => "badge-info",
            "Downloading" or "Installing" or "Checking" => "badge-warning",
            _ => "badge-secondary"
        };

        /// <summary>
        /// Unknown statuses fall through and are shown unchanged.
        /// </summary>
        private static string GetStatusLabel(string status, string resultMessage) => status switch
        {
            "Pending" => "Beklemede",
            "Completed" => "Tamamlandı",
            "Failed" => "Başarısız",
            "AlreadyInstalled" => "Zaten Kurulu",
            "Downloading" => "İndiriliyor",
            "Installing" => "Kuruluyor",
            "Checking" => "Kontrol Ediliyor",
            "Uninstalling" => "Kaldırılıyor",
            _ => status
        };

        private static string FormatSize(long bytes)
        {
            double len = bytes;
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            // Divides by 1024 until the value is below 1024 or GB is reached. Example: 1536 gives
            // "1.5 KB"; a larger value stays in GB, so 2 TB shows as "2048 GB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.#} {sizes[order]}";
        }

        private async Task ScanAllPackages()
        {
            _isBulkScanning = true;
            _scanResults.Clear();
            StateHasChanged();

            try
            {
                var http = CreateClient();
                // The whole scan is one POST with no body, so progress jumps straight to the total
                // when the reply arrives.
                var resp = await http.PostAsync("api/SoftwarePackage/scan-silent-args/bulk", null);
                // A non-success status leaves the results empty without setting an error message.
                if (resp.IsSuccessStatusCode)
                {
                    var results = await resp.Content.ReadFromJsonAsync<List<BulkScanResponseItem>>();
                    if (results != null)
                    {
                        _scanTotal = results.Count;
                        _scanProgress = results.Count;
                        _scanResults = results.Select(i => new ScanResultItem
                        {
                            PackageId = i.PackageId,
                            PackageName = i.PackageName,
                            CurrentArgs = i.CurrentArgs,
                            Engine = i.Scan.Engine,
                            Method = i.Scan.Method,
                            SuggestedArgs = i.Scan.SilentArgs,
                            VersionInfo = i.Scan.VersionInfo,
                        }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the page-wide load error field, not to a scan-specific one.
                _loadError = "Tarama hatası: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                // Runs even on failure, so the scanning flag is cleared and the page re-renders.
                _isBulkScanning = false;
                StateHasChanged();
            }
        }
    }
}
