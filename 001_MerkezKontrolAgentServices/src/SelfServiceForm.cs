/*
 * Shows a self-service software window that fetches the package list from the server, checks each
 * package against the apps installed on this machine, and lets the user install, reinstall or
 * uninstall the selected package. LoadDataAsync fills _packages and _installedApps. RebuildList
 * then draws one row per package, using IsPackageDetected to label it, and SelectRow with
 * UpdateButtons decides which toolbar actions are enabled. Detection first applies the package's
 * DetectionType rule and otherwise falls back to MatchByNameMulti, which runs several candidate
 * names through the staged search in MatchByName. Install and uninstall hand the work to
 * SoftwareInstallerService, move progress reports onto the UI thread, and end by calling
 * LoadDataAsync again so that rows and buttons show the new state.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Shared;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// When the user closes the window it is only hidden (see OnFormClosing), so one instance lives on
/// between openings; every refresh or finished action rebuilds the rows from fresh data.
/// </summary>
public sealed class SelfServiceForm : Form
{
    /// <summary>
    /// Package shape read from the self-service endpoint. GetFromJsonAsync uses the web serializer
    /// defaults, so JSON property names match regardless of case, and the initializers below stay
    /// in place for any property the JSON leaves out.
    /// </summary>
    public sealed class SelfServicePackage
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "Genel";
        public string FileName { get; set; } = "";
        /// <summary>
        /// Passed unchanged to the installer service as the silent-install arguments; "/S" is used
        /// only when the server sends nothing for this property.
        /// </summary>
        public string SilentInstallArgs { get; set; } = "/S";
        public string InstallerType { get; set; } = "EXE";
        /// <summary>
        /// A non-empty value makes InstallSelectedAsync install from this path instead of
        /// downloading. If the file exists, MatchByNameMulti also reads its version resource for
        /// candidate names.
        /// </summary>
        public string NetworkPath { get; set; } = "";
        public bool RequiresRestart { get; set; }
        /// <summary>
        /// Lower-cased before use, so "ProductCode", "Registry", "File" and "Name" match regardless
        /// of case; any other value ends up in name matching.
        /// </summary>
        public string DetectionType { get; set; } = "Name";
        /// <summary>
        /// Meaning depends on DetectionType: a product code, a registry rule in the form "path" or
        /// "path::value", a file path, or a name tried first by MatchByNameMulti.
        /// </summary>
        public string DetectionValue { get; set; } = "";
        /// <summary>
        /// Read only by the file rule in IsPackageDetected, as a minimum file version.
        /// </summary>
        public string DetectionVersion { get; set; } = "";
    }

    /// <summary>
    /// Base URL that every API path is appended to with a leading slash; it is used as given.
    /// </summary>
    private readonly string _serverUrl;
    private readonly SoftwareInstallerService _installer;
    private readonly InstalledSoftwareListService _installedSoftware;
    private readonly ILogger _logger;

    private readonly ModernScrollPanel _listPanel;
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    private readonly Button _installBtn;
    private readonly Button _uninstallBtn;
    private readonly Button _refreshBtn;
    private readonly Label _headerLabel;

    private List<SelfServicePackage> _packages = [];
    /// <summary>
    /// Installed apps keyed by lower-cased Name. LoadDataAsync keeps only the first app of each
    /// group of names that differ only in case, so such duplicates collapse to one entry.
    /// </summary>
    private Dictionary<string, InstalledAppInfo> _installedApps = new();
    /// <summary>
    /// Set together with _selectedRow by SelectRow. RebuildList clears both because the row panels
    /// they point to are thrown away.
    /// </summary>
    private SelfServicePackage? _selectedPackage;
    private Panel? _selectedRow;

    // Modern koyu renk paleti
    private static readonly Color BgColor = Color.FromArgb(15, 23, 42);         // slate-900
    /// <summary>
    /// Rows switch between BgColor, RowHover and a fixed selected blue set in SelectRow; the hover
    /// handlers never repaint the row that is currently selected.
    /// </summary>
    private static readonly Color CardBg = Color.FromArgb(30, 41, 59);          // slate-800
    private static readonly Color HeaderBg = Color.FromArgb(23, 37, 84);        // dark blue
    private static readonly Color AccentColor = Color.FromArgb(59, 130, 246);   // blue-500
    private static readonly Color AccentHover = Color.FromArgb(37, 99, 235);    // blue-600
    private static readonly Color SuccessColor = Color.FromArgb(34, 197, 94);   // green-500
    private static readonly Color DangerColor = Color.FromArgb(239, 68, 68);    // red-500
    private static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);  // slate-100
    private static readonly Color TextSecondary = Color.FromArgb(148, 163, 184);// slate-400
    private static readonly Color BorderColor = Color.FromArgb(51, 65, 85);     // slate-700
    private static readonly Color RowHover = Color.FromArgb(30, 58, 95);        // hover row

    // Sistem/gürültü kelimeleri — eşleştirmeyi zayıflatan, anlamsız kelimeler.
    // Anahtar kelime eşleştirmesinde dikkate alınmazlar.
    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "win", "x64", "x86", "x32", "64bit", "32bit", "amd64",
        "setup", "install", "installer", "update", "upgrade", "client", "server",
        "tool", "app", "application", "portable", "latest", "new", "version",
        "pro", "enterprise", "standard", "pack", "package", "kit", "suite",
        "runtime", "environment", "reader", "viewer", "editor", "manager",
        "service", "framework", "library", "component", "module", "plugin",
        "free", "lite", "mega", "full", "plus", "home", "basic"
    };

    /// <summary>
    /// Builds the whole layout at once. No data is fetched here: loading starts in the Shown
    /// handler, and later through the refresh button and after each install or uninstall.
    /// </summary>
    public SelfServiceForm(
        string serverUrl,
        SoftwareInstallerService installer,
        InstalledSoftwareListService installedSoftware,
        ILogger logger)
    {
        _serverUrl = serverUrl;
        _installer = installer;
        _installedSoftware = installedSoftware;
        _logger = logger;

        // Pencere ayarları - Modern görünüm
        Text = $"{SelfServiceTrayService.GetOrganizationName()} - Yazılım Portalı";
        Icon = SelfServiceTrayService.LoadAppIcon(0);
        Size = new Size(800, 580);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(650, 450);
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor = BgColor;
        DoubleBuffered = true;

        // Üst başlık paneli - Koyu lacivert gradyan
        var orgName = SelfServiceTrayService.GetOrganizationName();
        // Header band 64 pixels high, with the title filling the left side and a 220-pixel panel
        // on the right holding the machine name and the address/version line.
        var headerPanel = new GradientPanel(HeaderBg, Color.FromArgb(30, 58, 95))
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(24, 0, 24, 0)
        };
        var headerTitle = new Label
        {
            Text = $"{orgName} Yazılım Portalı",
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        _headerLabel = headerTitle;

        // Header sağ: PC adı + IP (tooltip ile tüm adaptörler)
        var pcAdapterLines = SelfServiceTrayService.GetNetworkAdapterInfoLines();
        // Only the text after the last ':' of the first adapter line is kept and trimmed, so a
        // line shaped "Name: value" shows just "value"; with no adapter lines the label shows only
        // the version.
        var pcIp = pcAdapterLines.Count > 0
            ? pcAdapterLines[0].Split(':').LastOrDefault()?.Trim() ?? ""
            : "";
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Shows Major.Minor.Build with two leading spaces so it sits apart from the address; the
        // revision part is dropped, and nothing is shown if the assembly has no version.
        var verStr = ver != null ? $"  v{ver.Major}.{ver.Minor}.{ver.Build}" : "";
        var headerRight = new Panel
        {
            Dock = DockStyle.Right,
            Width = 220,
            BackColor = Color.Transparent
        };
        var pcLabel = new Label
        {
            Text = Environment.MachineName,
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 32,
            TextAlign = ContentAlignment.BottomRight,
            BackColor = Color.Transparent
        };
        var ipLabel = new Label
        {
            Text = pcIp + verStr,
            ForeColor = TextSecondary,
            Font = new Font("Segoe UI", 9f),
            AutoSize = false,
            Dock = DockStyle.Bottom,
            Height = 32,
            TextAlign = ContentAlignment.TopRight,
            BackColor = Color.Transparent
        };
        // The tooltip lists every adapter line, one per line, on both labels; with no adapters no
        // tooltip is created.
        if (pcAdapterLines.Count > 0)
        {
            var tooltip = new ToolTip { InitialDelay = 300 };
            var adapterText = string.Join("\n", pcAdapterLines);
            tooltip.SetToolTip(pcLabel, adapterText);
            tooltip.SetToolTip(ipLabel, adapterText);
        }
        headerRight.Controls.Add(pcLabel);
        headerRight.Controls.Add(ipLabel);

        // headerRight is added after the Fill title. WinForms docks the last-added control first,
        // so the right panel claims its 220 pixels and the title fills what is left.
        headerPanel.Controls.Add(_headerLabel);
        headerPanel.Controls.Add(headerRight);

        // Araç çubuğu - Modern buton grubu
        var toolbar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = BgColor,
            Padding = new Padding(16, 8, 16, 8)
        };

        // Buttons are 90 wide at x 8, 106 and 204, which leaves 8-pixel gaps. UpdateButtons later
        // resizes the install button and moves the uninstall button after it.
        _refreshBtn = CreateToolButton("⟳ Yenile", AccentColor, 8);
        _installBtn = CreateToolButton("⬇ Kur", SuccessColor, 106);
        // Install and uninstall start disabled because nothing is selected until the user clicks a
        // row.
        _installBtn.Enabled = false;
        _uninstallBtn = CreateToolButton("✕ Kaldır", DangerColor, 204);
        _uninstallBtn.Enabled = false;

        // Each handler awaits the full operation; the called methods disable their own buttons
        // while they run and re-enable them through LoadDataAsync or UpdateButtons.
        _refreshBtn.Click += async (_, _) => await LoadDataAsync();
        _installBtn.Click += async (_, _) => await InstallSelectedAsync();
        _uninstallBtn.Click += async (_, _) => await UninstallSelectedAsync();

        toolbar.Controls.AddRange(new Control[] { _refreshBtn, _installBtn, _uninstallBtn });

        // Liste header - Modern tablo başlığı
        var listHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 32,
            BackColor = CardBg,
            Padding = new Padding(20, 0, 20, 0)
        };
        // Column titles use the same widths and step as the cells in CreatePackageRow, so the
        // header lines up with every row.
        AddColumnHeaders(listHeader);

        // Ana liste - Modern scroll panel
        _listPanel = new ModernScrollPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BgColor,
            Padding = new Padding(0)
        };

        // Durum çubuğu - Modern
        var statusBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            BackColor = CardBg,
            Padding = new Padding(16, 6, 16, 6)
        };
        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Right,
            Width = 220,
            Style = ProgressBarStyle.Continuous,
            Visible = false
        };
        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = TextSecondary,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        statusBar.Controls.Add(_progressBar);
        statusBar.Controls.Add(_statusLabel);

        // Üst accent çizgisi
        var accentLine = new Panel
        {
            Dock = DockStyle.Top,
            Height = 2,
            BackColor = AccentColor
        };

        // Docking is laid out from the last-added control backwards: statusBar takes the bottom,
        // then headerPanel, accentLine, toolbar and listHeader stack from the top, and _listPanel,
        // added first, fills the space left.
        Controls.Add(_listPanel);
        Controls.Add(listHeader);
        Controls.Add(toolbar);
        Controls.Add(accentLine);
        Controls.Add(headerPanel);
        Controls.Add(statusBar);

        // İlk açılışta pop-up gösterilirken form üstte, bilgi verilerle dolana kadar.
        Shown += (_, _) =>
        {
            // The window stays above others only while the first load runs; the continuation below
            // turns this off.
            TopMost = true;
            _statusLabel.Text = "Yükleniyor...";

            // Liste panelinin içine geçici bir yükleniyor yazısı + ilerleme çubuğu
            var loadingLabel = new Label
            {
                Text = "Yazılım listesi yükleniyor...",
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 11f),
                AutoSize = true,
                BackColor = BgColor,
                Anchor = AnchorStyles.None
            };
            var loadingBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Size = new Size(260, 3),
                BackColor = BgColor,
                Anchor = AnchorStyles.None
            };
            _listPanel.Inner.Controls.Add(loadingLabel);
            _listPanel.Inner.Controls.Add(loadingBar);
            // Centers the temporary label and bar in the list panel's current size; for example,
            // an 800-pixel-wide panel puts the 260-pixel bar at x 270, just under the label.
            loadingLabel.Location = new Point(
                (_listPanel.Width - loadingLabel.Width) / 2,
                _listPanel.Height / 2 - 20);
            loadingBar.Location = new Point(
                (_listPanel.Width - 260) / 2,
                loadingLabel.Bottom + 8);
            loadingLabel.BringToFront();
            loadingBar.BringToFront();

            // Yükleme bitince yükleniyor elementlerini temizle, formu üstten kaldır
            _ = LoadDataAsync().ContinueWith(_ =>
            {
                // The form may have been disposed while loading; BeginInvoke on a disposed control
                // would throw, so the cleanup is skipped in that case.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    _listPanel.Inner.Controls.Remove(loadingLabel);
                    _listPanel.Inner.Controls.Remove(loadingBar);
                    // The controls were taken out of the panel first, so disposing them here does
                    // not leave dead children in Inner.
                    loadingLabel.Dispose();
                    loadingBar.Dispose();
                    TopMost = false;
                }));
            });
        };
    }

    /// <summary>
    /// Lays titles left to right starting at x 20 and stepping width + 8, which gives x 20, 228,
    /// 316, 424 and 532 for the five columns.
    /// </summary>
    private static void AddColumnHeaders(Panel panel)
    {
        var columns = new[] { ("Ad", 200), ("Sürüm", 80), ("Kategori", 100), ("Durum", 100), ("Açıklama", 250) };
        int x = 20;
        foreach (var (text, width) in columns)
        {
            panel.Controls.Add(new Label
            {
                Text = text,
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(x, 6),
                Size = new Size(width, 20),
                BackColor = Color.Transparent
            });
            x += width + 8;
        }
    }

    /// <summary>
    /// Tool buttons are 90×34 rounded buttons at y 7 inside the 50-pixel toolbar; only x and color
    /// differ.
    /// </summary>
    private static Button CreateToolButton(string text, Color bgColor, int x)
    {
        var btn = new RoundedButton(bgColor, 8)
        {
            Text = text,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.White,
            Size = new Size(90, 34),
            Location = new Point(x, 7),
            Cursor = Cursors.Hand
        };
        return btn;
    }

    /// <summary>
    /// A close started by the user is cancelled and the window hidden, so the same form and its
    /// data can be shown again. For any other close reason Cancel keeps its incoming value.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    /// <summary>
    /// Loads the organization name, the package list and the installed apps. All UI changes are
    /// posted with BeginInvoke because code after ConfigureAwait(false) may resume on a thread-pool
    /// thread.
    /// </summary>
    private async Task LoadDataAsync()
    {
        // Turned off here on the calling thread and turned back on in the finally block, so
        // overlapping refreshes from the button are blocked.
        _refreshBtn.Enabled = false;
        try
        {
            List<SelfServicePackage>? packages = null;

            // Organizasyon adını da serverdan al (sayfa açılışında)
            try
            {
                // Fetching the organization name is optional: any failure is swallowed, and the
                // title set in the constructor stays.
                using var orgClient = AgentTlsPolicy.CreateClient();
                var orgName = await orgClient.GetStringAsync($"{_serverUrl}/api/Settings/public/OrganizationName").ConfigureAwait(false);

                BeginInvoke(() =>
                {
                    if (!string.IsNullOrWhiteSpace(orgName))
                    {
                        // Trim('"') removes surrounding double quotes, so a JSON-encoded string
                        // body like "Acme" becomes Acme in the title.
                        orgName = orgName.Trim().Trim('"');
                        // Pencere başlığı ve header güncelle
                        Text = $"{orgName} - Yazılım Portalı";
                        _headerLabel.Text = $"{orgName} Yazılım Portalı";
                    }
                });
            }
            catch { }

            // Server'a bağlan — hata olursa yeniden dene
            const int maxRetries = 3;
            // Up to three attempts. The exception filter lets only the first two failures be
            // logged and retried; a failure on the third attempt leaves the loop and goes to the
            // outer catch, so the list keeps its old rows.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // Waits 5 × attempt seconds before retrying, so the second attempt starts
                    // after 5 seconds and the third after 10.
                    if (attempt > 0)
                    {
                        BeginInvoke(() => _statusLabel.Text = $"Bağlanıyor... (deneme {attempt + 1}/{maxRetries})");
                        await Task.Delay(TimeSpan.FromSeconds(5 * attempt));
                    }

                    using var http = AgentTlsPolicy.CreateClient();

                    packages = await http.GetFromJsonAsync<List<SelfServicePackage>>($"{_serverUrl}/api/SoftwarePackage/self-service").ConfigureAwait(false);
                    // Reading installed apps runs on a worker thread; entries with an empty Name
                    // are dropped before grouping, so every key is a non-empty lower-cased name.
                    _installedApps = (await Task.Run(() => _installedSoftware.GetInstalledApps()))
                        .Where(a => !string.IsNullOrEmpty(a.Name))
                        .GroupBy(a => a.Name.ToLowerInvariant())
                        .ToDictionary(g => g.Key, g => g.First());
                    // Packages and installed apps both loaded, so no further attempts are made.
                    break; // Başarılı — yeniden deneme yok
                }
                catch (Exception ex) when (attempt < maxRetries - 1)
                {
                    _logger.LogWarning(ex, "[Self-Service] Bağlantı hatası (deneme {Attempt}/{Max})", attempt + 1, maxRetries);
                }
            }

            BeginInvoke(() =>
            {
                // A null JSON body is treated as an empty list, so the row count and status line
                // show 0 instead of failing.
                _packages = packages ?? new();
                RebuildList();
                _statusLabel.Text = $"{_packages.Count} yazılım listelendi  •  {_installedApps.Count} uygulama kurulu  •  Son güncelleme: {DateTime.Now:HH:mm:ss}";
            });
        }
        catch (Exception ex)
        {
            // Reached when the last attempt fails or anything outside the loop throws; the
            // exception is passed to HataCevirici.Turkce for the status text.
            _logger.LogError(ex, "[Self-Service] Veri yüklenirken hata (tüm denemeler başarısız)");
            BeginInvoke(() => _statusLabel.Text = $"Hata: {HataCevirici.Turkce(ex)}");
        }
        finally
        {
            // Posted like the other UI updates, so it runs after the list and status updates
            // queued earlier.
            BeginInvoke(() => _refreshBtn.Enabled = true);
        }
    }

    /// <summary>
    /// Discards every row and rebuilds them from _packages, so the selection is lost and
    /// UpdateButtons disables both actions until the user selects again.
    /// </summary>
    private void RebuildList()
    {
        _listPanel.SuspendLayout();
        _listPanel.Inner.Controls.Clear();
        _selectedPackage = null;
        _selectedRow = null;

        // Rows are 40 pixels high and placed every 44 pixels, so the third row starts at 4 + 2 ×
        // 44 = 92 with a 4-pixel gap above each row.
        int top = 4; // sabit üst boşluk (header yok artık)
        foreach (var pkg in _packages)
        {
            var isInstalled = IsPackageDetected(pkg);
            var row = CreatePackageRow(pkg, isInstalled, top);
            _listPanel.Inner.Controls.Add(row);
            top += 44; // row height + gap
        }

        _listPanel.ResumeLayout();
        // Called after the selection was cleared, so it disables install and uninstall.
        UpdateButtons();
    }

    /// <summary>
    /// Builds one clickable row whose Tag holds the package; selection and hover are wired on the
    /// row and on each label, because the labels receive mouse events over their own area.
    /// </summary>
    private Panel CreatePackageRow(SelfServicePackage pkg, bool isInstalled, int top)
    {
        // The row is 20 pixels narrower than the panel's client area and anchored left and right,
        // so it stretches as the form resizes.
        var row = new Panel
        {
            Size = new Size(_listPanel.ClientSize.Width - 20, 40),
            Location = new Point(0, top),
            BackColor = BgColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Cursor = Cursors.Hand,
            Tag = pkg
        };

        // The status column is the only cell that depends on detection: green "Kurulu" text when
        // installed, grey otherwise.
        IEnumerable<(string text, int width, Color color, FontStyle font)> cells =
        [
            (pkg.Name,        200, TextPrimary,   FontStyle.Regular),
            (pkg.Version,      80, TextSecondary,  FontStyle.Regular),
            (pkg.Category,    100, TextSecondary,  FontStyle.Regular),
            (isInstalled ? "✓ Kurulu" : "—  Kurulmamış", 100, isInstalled ? SuccessColor : TextSecondary, FontStyle.Regular),
            (pkg.Description, 250, TextSecondary,  FontStyle.Regular),
        ];

        int x = 20;
        foreach (var (text, width, color, font) in cells)
        {
            var lbl = new Label
            {
                Text = text,
                ForeColor = color,
                Font = new Font("Segoe UI", 9f, font),
                Location = new Point(x, 10),
                Size = new Size(width, 20),
                BackColor = Color.Transparent
            };
            // Label events repeat the row's click and hover behavior so that clicks on text select
            // the row and the hover color stays on while the pointer crosses labels.
            lbl.Click += (_, _) => SelectRow(row, pkg);
            lbl.MouseEnter += (_, _) => { if (_selectedRow != row) row.BackColor = RowHover; };
            lbl.MouseLeave += (_, _) => { if (_selectedRow != row) row.BackColor = BgColor; };
            row.Controls.Add(lbl);
            x += width + 8;
        }

        // Alt çizgi
        var sep = new Panel
        {
            Height = 1,
            Dock = DockStyle.Bottom,
            BackColor = BorderColor
        };
        // The 1-pixel separator docks to the bottom of the 40-pixel row and draws the line between
        // rows.
        row.Controls.Add(sep);

        row.Click += (_, _) => SelectRow(row, pkg);
        row.MouseEnter += (_, _) => { if (_selectedRow != row) row.BackColor = RowHover; };
        row.MouseLeave += (_, _) => { if (_selectedRow != row) row.BackColor = BgColor; };

        return row;
    }

    /// <summary>
    /// Resets the previous row to BgColor before highlighting the new one, so only one row ever
    /// shows the selected color.
    /// </summary>
    private void SelectRow(Panel row, SelfServicePackage pkg)
    {
        if (_selectedRow != null) _selectedRow.BackColor = BgColor;
        _selectedRow = row;
        _selectedPackage = pkg;
        row.BackColor = Color.FromArgb(30, 64, 115);
        UpdateButtons();
    }

    /// <summary>
    /// Finds the InstalledAppInfo for a package, mainly to get an uninstall string. Unlike
    /// IsPackageDetected it returns an app record, and for some rules it returns null without
    /// trying name matching.
    /// </summary>
    private InstalledAppInfo? FindAppByDetection(SelfServicePackage pkg)
    {
        // A null DetectionType counts as "Name"; a product code rule with an empty value matches
        // no case and falls to name matching after the switch.
        var type = (pkg.DetectionType ?? "Name").ToLowerInvariant();
        var value = pkg.DetectionValue ?? "";

        switch (type)
        {
            // Checks installed apps whose RegistryKey equals the code first, then reads the
            // Uninstall key directly, which can find apps the installed list does not show.
            case "productcode" when !string.IsNullOrEmpty(value):
            {
                // Önce kurulu listesinden RegistryKey karşılaştır
                var appByKey = _installedApps.Values.FirstOrDefault(
                    a => a.RegistryKey.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (appByKey != null) return appByKey;

                // Bulunamazsa doğrudan registry lookup
                return LookupProductCodeInRegistry(value);
            }

            case "name":
                // Name tipinde birden fazla aday dene: detection + name + description + fallbacklar
                return MatchByNameMulti(pkg);

            // An empty value breaks to name matching. Once DisplayName is read, the exact-name
            // lookup result is returned even when it is null, so name matching is not tried.
            case "registry":
            {
                // Registry'den DisplayName'i çek uygulamayı bul
                if (string.IsNullOrEmpty(value)) break;
                var regName = ExtractDisplayNameFromRegistry(value);
                if (regName != null)
                    return _installedApps.Values.FirstOrDefault(
                        a => a.Name.Equals(regName, StringComparison.OrdinalIgnoreCase));
                break;
            }

            // A missing file breaks to name matching; when the file exists, the first app whose
            // InstallLocation is a prefix of the file's folder is returned, or null.
            case "file":
            {
                // Dosya varsa kurulum klasörünü App.InstallLocation ile eşleştir
                if (!string.IsNullOrEmpty(value) && System.IO.File.Exists(value))
                {
                    // For a value of C:\Apps\Tool\bin\tool.exe the folder C:\Apps\Tool\bin matches
                    // an app whose InstallLocation is C:\Apps\Tool.
                    var dir = System.IO.Path.GetDirectoryName(value) ?? "";
                    return _installedApps.Values.FirstOrDefault(
                        a => !string.IsNullOrEmpty(a.InstallLocation) &&
                             dir.StartsWith(a.InstallLocation, StringComparison.OrdinalIgnoreCase));
                }
                break;
            }
        }

        // Fallback: isim eşleştirmesi dene
        return MatchByNameMulti(pkg);
    }

    /// <summary>
    /// Birden fazla aday için name matching dene.
    /// Detection value + package name + description, hepsini aday olarak dener.
    /// </summary>
    private InstalledAppInfo? MatchByNameMulti(SelfServicePackage pkg)
    {
        // 1. Aday isimleri topla
        var candidates = new List<string>();

        // Candidates are tried in the order added: detection value, package name, camel-case
        // splits, the downloaded file's product name, then the network file's ProductName and
        // FileDescription.
        if (!string.IsNullOrWhiteSpace(pkg.DetectionValue))
            candidates.Add(pkg.DetectionValue);

        if (!string.IsNullOrWhiteSpace(pkg.Name))
            candidates.Add(pkg.Name);

        // Açıklama serbest metindir; yalnızca tam isim eşleşmesi için aşağıda denenir
        var description = string.IsNullOrWhiteSpace(pkg.Description) ? null : pkg.Description.Trim();

        // CamelCase'ten boşluklu varyant
        foreach (var c in candidates.ToList())
        {
            // The loop runs over a ToList() copy so that adding spaced variants does not change
            // the list being enumerated; only the detection value and name are split.
            var spaced = SplitCamelCase(c);
            if (spaced != c) candidates.Add(spaced);
        }

        // İndirilmiş dosyadan ürün adı
        if (!string.IsNullOrWhiteSpace(pkg.FileName))
        {
            var fromFile = GetProductNameFromFileName(pkg.FileName);
            // Comes from the Downloads copy of the installer, so it adds a candidate only after
            // the package has been downloaded on this machine.
            if (!string.IsNullOrWhiteSpace(fromFile)) candidates.Add(fromFile);
        }

        // Ağdan exe varsa içindeki ProductName
        if (!string.IsNullOrWhiteSpace(pkg.NetworkPath) && System.IO.File.Exists(pkg.NetworkPath))
        {
            // Reading version info from the network path may fail, for example if the share cannot
            // be reached; the error is ignored and the candidates collected so far are used.
            try
            {
                var info = FileVersionInfo.GetVersionInfo(pkg.NetworkPath);
                if (!string.IsNullOrWhiteSpace(info.ProductName)) candidates.Add(info.ProductName);
                if (!string.IsNullOrWhiteSpace(info.FileDescription)) candidates.Add(info.FileDescription);
            }
            catch { }
        }

        // 2. Her adayı sırayla MatchByName ile dene
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Distinct with a case-insensitive comparer keeps the first spelling and its position,
            // so the detection value still wins over later duplicates.
            var match = MatchByName(candidate);
            if (match != null)
            {
                _logger.LogInformation("[DETECT] Eşleşti: Paket={PkgName}, Aday={Candidate}, Bulunan={AppName}",
                    pkg.Name, candidate, match.Name);
                return match;
            }
        }

        // The description is compared only for an exact, case-insensitive name match, never
        // through the fuzzy stages of MatchByName.
        if (description != null)
        {
            var byDescription = _installedApps.Values.FirstOrDefault(
                a => a.Name.Equals(description, StringComparison.OrdinalIgnoreCase));
            if (byDescription != null)
            {
                _logger.LogInformation("[DETECT] Eşleşti: Paket={PkgName}, Aday={Candidate}, Bulunan={AppName}",
                    pkg.Name, description, byDescription.Name);
                return byDescription;
            }
        }

        // 3. Hiçbir eşleşme bulunamadı
        _logger.LogWarning("[DETECT] Eşleşme bulunamadı: Paket={PkgName}, Adaylar=[{Candidates}], Kurulu uygulama sayısı={Count}",
            pkg.Name, string.Join(", ", candidates), _installedApps.Count);
        // Null here means "not installed" to IsPackageDetected and "no uninstall information from
        // the app list" to UninstallSelectedAsync.
        return null;
    }

    /// <summary>
    /// CamelCase string'i boşlukla ayırır. Örn: "DrawIOSetup" -> "Draw IO Setup", "VSCodeSetup" -> "VS Code Setup"
    /// </summary>
    private static string SplitCamelCase(string input)
    {
        // Null or empty input is returned unchanged, so callers can compare the result with the
        // input to spot strings that were not split.
        if (string.IsNullOrEmpty(input)) return input;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // Inserts a space before an uppercase letter that follows a non-uppercase character,
            // digits included, so "MyApp2Go" becomes "My App2 Go".
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(input[i - 1]))
            {
                sb.Append(' ');
            }
            else if (i > 1 && char.IsUpper(c) && char.IsUpper(input[i - 1])
                && i + 1 < input.Length && char.IsLower(input[i + 1]))
            {
                // VSCode -> VS Code (kısaltmadan sonra gelen kelime)
                sb.Append(' ');
            }
            // Every original character is appended, so the result only ever gains spaces.
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Downloads klasöründeki kurulum dosyasının sürüm bilgisinden ürün adını okur.
    /// Önce ProductName, yoksa FileDescription döner.
    /// </summary>
    private string? GetProductNameFromFileName(string fileName)
    {
        try
        {
            // Looks for the installer under a Downloads folder next to the agent's executable; a
            // missing file or any read error gives null.
            var dwDir = System.IO.Path.Combine(AppContext.BaseDirectory, "Downloads");
            var path = System.IO.Path.Combine(dwDir, fileName);
            if (!System.IO.File.Exists(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // ProductName is preferred, then FileDescription; null if both are blank.
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName;
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uygulama/paket isimlerindeki tireleri, boşlukları ve alt çizgileri kaldırarak normalize eder.
    /// Örn: "Brother Print-S-Mart" → "brotherprintsmart", "MyCustomController" → "mycustomcontroller"
    /// </summary>
    private static string NormalizeName(string name)
    {
        // Removes hyphens, en and em dashes, underscores and spaces and lower-cases the rest, so
        // "Acme Chart-Pro_X" becomes "acmechartprox"; dots and other punctuation are kept.
        return name
            .Replace("-", "")
            .Replace("–", "")
            .Replace("—", "")
            .Replace("_", "")
            .Replace(" ", "")
            .ToLowerInvariant();
    }

    /// <summary>
    /// Gelişmiş name matching: önce exact, sonra substring, sonra normalize, sonra anahtar kelime skoru.
    /// Sistem/gürültü kelimelerini (Windows, Setup, Installer, Update vb.) dikkate almaz.
    /// </summary>
    private InstalledAppInfo? MatchByName(string searchName)
    {
        // 1. Tam isim eşleşmesi
        var exact = _installedApps.Values.FirstOrDefault(
            a => a.Name.Equals(searchName, StringComparison.OrdinalIgnoreCase));
        // Stages run from strict to loose and the first stage that finds anything returns, so a
        // weaker stage can never override a stronger one.
        if (exact != null) return exact;

        // 2. Substring eşleşmesi (çok kısa isimler hariç)
        if (searchName.Length >= 4)
        {
            // Containment is checked both ways, and both names must be at least 4 characters, so a
            // short name like "Go" cannot match every app that contains it.
            var substr = _installedApps.Values.FirstOrDefault(
                a => a.Name.Length >= 4 &&
                     (a.Name.Contains(searchName, StringComparison.OrdinalIgnoreCase) ||
                      searchName.Contains(a.Name, StringComparison.OrdinalIgnoreCase)));
            if (substr != null) return substr;
        }

        // 3. Normalize edilmiş isim eşleşmesi
        // "Brother Print-S-Mart" → "brotherprintsmart", "Brother PrintSmart" → "brotherprintsmart"
        var normSearch = NormalizeName(searchName);
        // Catches names that differ only in separators, such as "Acme ChartPro" against "Acme
        // Chart-Pro", which the plain substring stage misses.
        if (normSearch.Length >= 4)
        {
            var normMatch = _installedApps.Values.FirstOrDefault(a =>
            {
                var normApp = NormalizeName(a.Name);
                return normApp.Length >= 4 &&
                       (normApp.Contains(normSearch) || normSearch.Contains(normApp));
            });
            if (normMatch != null) return normMatch;
        }

        // 4. Anahtar kelime skor bazlı eşleşme — gürültü kelimeleri ayıklanmış
        var keywords = searchName.Split([' ', '-', '_', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && !w.All(char.IsDigit) && !NoiseWords.Contains(w))
            .ToList();

        // Keywords are split on spaces and . - _ ( ) and must be at least 3 characters, not all
        // digits, and not in NoiseWords; if none remain, the search stops with no match.
        if (keywords.Count == 0) return null;

        InstalledAppInfo? best = null;
        double bestScore = 0;

        // Each app's own words are filtered the same way; apps left with no meaningful words are
        // skipped.
        foreach (var app in _installedApps.Values)
        {
            var appName = app.Name;
            var appWords = appName.Split([' ', '-', '_', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 3 && !w.All(char.IsDigit) && !NoiseWords.Contains(w))
                .ToList();

            if (appWords.Count == 0) continue;

            // Hits use substring containment on the full names, not word equality, so the keyword
            // "Chart" also counts inside "Charts".
            var hits = keywords.Count(kw => appName.Contains(kw, StringComparison.OrdinalIgnoreCase));
            var reverseHits = appWords.Count(kw => searchName.Contains(kw, StringComparison.OrdinalIgnoreCase));

            if (hits == 0 || reverseHits == 0) continue;

            // Averages how much of the search is covered and how much of the app name is covered.
            // For example, "Acme Chart Viewer" against "Acme Chart Studio 3" gives keywords Acme
            // and Chart (2/2 = 1.0) and app words Acme, Chart and Studio (2/3), so the score is
            // about 0.83.
            var matchRatio = (double)hits / keywords.Count;
            var reverseRatio = (double)reverseHits / appWords.Count;
            var score = (matchRatio + reverseRatio) / 2.0;

            // The strict comparison keeps the first app enumerated when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = app;
            }
        }

        // En az 2 anlamlı kelime eşleşmeli (veya tek kelime ama yüksek skor)
        if (best == null || bestScore < 0.4) return null;

        // Needs at least two matched keywords, or one keyword with a score of 0.8 or more. "Zeta
        // Setup" against "Zeta Studio" scores (1 + 0.5) / 2 = 0.75 on one keyword and is rejected.
        var matchedKeywords = keywords.Count(kw => best!.Name.Contains(kw, StringComparison.OrdinalIgnoreCase));
        if (matchedKeywords < 2 && !(matchedKeywords == 1 && bestScore >= 0.8)) return null;

        return best;
    }

    /// <summary>
    /// ProductCode'u doğrudan HKLM ve WOW6432Node Uninstall key'lerinde arar
    /// ve DisplayName/DisplayVersion/UninstallString değerlerini okur.
    /// Bu sayede _installedApps listesine bağımlı kalmaz.
    /// </summary>
    private static InstalledAppInfo? LookupProductCodeInRegistry(string productCode)
    {
        // Checks the native Uninstall key first, then the 32-bit WOW6432Node view, and returns the
        // first key that has a non-blank DisplayName.
        var paths = new[]
        {
            $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}",
            $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}"
        };

        foreach (var path in paths)
        {
            try
            {
                // Read errors are ignored per path, so a failure on the first path still lets the
                // WOW6432Node path be tried.
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) continue;

                var displayName = key.GetValue("DisplayName")?.ToString();
                if (string.IsNullOrWhiteSpace(displayName)) continue;

                // RegistryKey is set to the product code, so a braced code later becomes an
                // msiexec /x command in UninstallSelectedAsync; QuietUninstallString is preferred
                // over UninstallString.
                return new InstalledAppInfo
                {
                    Name = displayName,
                    Version = key.GetValue("DisplayVersion")?.ToString() ?? "",
                    Publisher = key.GetValue("Publisher")?.ToString() ?? "",
                    InstallLocation = key.GetValue("InstallLocation")?.ToString() ?? "",
                    UninstallString = key.GetValue("QuietUninstallString")?.ToString()
                                   ?? key.GetValue("UninstallString")?.ToString() ?? "",
                    RegistryKey = productCode
                };
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Registry detection kuralından DisplayName değerini çeker.
    /// Formatlar:
    ///   HKLM\SOFTWARE\...\Uninstall\{ProductCode}::DisplayName
    ///   HKLM\SOFTWARE\MyApp::DisplayName
    /// </summary>
    private static string? ExtractDisplayNameFromRegistry(string rule)
    {
        // "path::valueName" formatı
        var parts = rule.Split("::", 2, StringSplitOptions.None);
        // Only the part before "::" is used; the value read is always DisplayName, whatever name
        // follows "::".
        var fullPath = parts[0];

        // Hive ve alt yolu ayır
        RegistryKey? root = null;
        string subPath = fullPath;

        // Only the HKLM\, HKCU\ and HKEY_LOCAL_MACHINE\ prefixes are recognized; any other path is
        // opened as given under LocalMachine.
        if (fullPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.LocalMachine;
            subPath = fullPath[@"HKLM\".Length..];
        }
        else if (fullPath.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.CurrentUser;
            subPath = fullPath[@"HKCU\".Length..];
        }
        else if (fullPath.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.LocalMachine;
            subPath = fullPath[@"HKEY_LOCAL_MACHINE\".Length..];
        }
        else
        {
            root = Registry.LocalMachine; // Varsayılan
        }

        try
        {
            using var key = root.OpenSubKey(subPath);
            // Returns null when the key is missing, has no DisplayName, or cannot be opened.
            return key?.GetValue("DisplayName")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private void UpdateButtons()
    {
        // With no selection both actions are disabled. Otherwise install is always enabled,
        // labelled as reinstall when detected, and uninstall is enabled only when
        // IsPackageDetected finds the package.
        if (_selectedPackage == null) { _installBtn.Enabled = false; _uninstallBtn.Enabled = false; return; }
        var isInstalled = IsPackageDetected(_selectedPackage);
        _installBtn.Enabled = true;
        _installBtn.Text = isInstalled ? "↻ Yeniden Kur" : "⬇ Kur";
        // The install button is resized to fit its label, and the uninstall button follows 8
        // pixels to the right: from x 106, width 104 gives Right 210 and puts uninstall at x 218.
        _installBtn.Width = isInstalled ? 104 : 84;
        _uninstallBtn.Location = new Point(_installBtn.Right + 8, 8);
        _uninstallBtn.Enabled = isInstalled;
    }

    private async Task InstallSelectedAsync()
    {
        // The package is copied to a local variable because the LoadDataAsync at the end rebuilds
        // the list and clears _selectedPackage.
        if (_selectedPackage == null) return;
        var pkg = _selectedPackage;

        // Both actions stay disabled for the whole install; they are set again only after
        // LoadDataAsync rebuilds the list.
        _installBtn.Enabled = false;
        _uninstallBtn.Enabled = false;
        _progressBar.Value = 0;
        _progressBar.Visible = true;

        try
        {
            // A non-empty NetworkPath selects installing from the network; otherwise the installer
            // is downloaded from the server.
            var agdan = !string.IsNullOrEmpty(pkg.NetworkPath);
            var ekServis = new EkDosyaServisi(_serverUrl, _logger);

            // KopyalaAsync is called with "once" before the installer runs. The result text is
            // logged only when non-empty, and the second value is handed to GeciciTemizle once the
            // installer returns.
            var (onceSonuc, oncekiGecici) = await ekServis.KopyalaAsync(pkg.Id, "once", agdan);
            if (onceSonuc.Length > 0)
                _logger.LogInformation("[INSTALL] {Sonuc}", onceSonuc);

            if (agdan)
            {
                _logger.LogInformation("[INSTALL] Ağdan kurulum: {Name}, Yol={Path}, Args={Args}, Tür={Type}",
                    pkg.Name, pkg.NetworkPath, pkg.SilentInstallArgs, pkg.InstallerType);

                // Task.Run accepts the async installer call and unwraps it, so the await yields
                // its (success, message) pair once the install finishes.
                var (success, message) = await Task.Run(() =>
                    _installer.InstallFromNetworkAsync(
                        pkg.NetworkPath!,
                        pkg.SilentInstallArgs,
                        pkg.InstallerType,
                        (status, progress) =>
                        {
                            // Progress may be reported from a worker thread. Invoke marshals the
                            // update and waits for it, so updates reach the UI in the order they
                            // were reported.
                            if (InvokeRequired)
                            {
                                Invoke(new Action(() =>
                                {
                                    // Progress is capped at 100 because a ProgressBar throws for
                                    // values above its Maximum.
                                    _progressBar.Value = Math.Min(progress, 100);
                                    _statusLabel.Text = $"{pkg.Name}: {StatusTr(status)} ({progress}%)";
                                }));
                                return;
                            }
                            _progressBar.Value = Math.Min(progress, 100);
                            _statusLabel.Text = $"{pkg.Name}: {StatusTr(status)} ({progress}%)";
                        }));

                // Runs whether or not the install succeeded, before the "sonra" step.
                EkDosyaServisi.GeciciTemizle(oncekiGecici);

                if (success)
                {
                    // The "sonra" step runs only after a successful install, and its result is
                    // ignored.
                    _ = await ekServis.KopyalaAsync(pkg.Id, "sonra", false);
                }

                BeginInvoke(() => _statusLabel.Text = success
                    ? $"✓ {pkg.Name} kuruldu."
                    : $"Hata: {message}");
            }
            else
            {
                // The download URL is built from the package Id; FileName is the name the
                // installer service is given for the downloaded file.
                var downloadUrl = $"{_serverUrl}/api/SoftwarePackage/download/{pkg.Id}";

                _logger.LogInformation("[INSTALL] İndirip kurulum: {Name}, URL={Url}, Dosya={File}, Args={Args}, Tür={Type}",
                    pkg.Name, downloadUrl, pkg.FileName, pkg.SilentInstallArgs, pkg.InstallerType);

                var (success, message) = await Task.Run(() =>
                    _installer.DownloadAndInstallAsync(
                        downloadUrl,
                        pkg.FileName,
                        pkg.SilentInstallArgs,
                        pkg.InstallerType,
                        (status, progress) =>
                        {
                            if (InvokeRequired)
                            {
                                Invoke(new Action(() =>
                                {
                                    _progressBar.Value = Math.Min(progress, 100);
                                    _statusLabel.Text = $"{pkg.Name}: {StatusTr(status)} ({progress}%)";
                                }));
                                return;
                            }
                            _progressBar.Value = Math.Min(progress, 100);
                            _statusLabel.Text = $"{pkg.Name}: {StatusTr(status)} ({progress}%)";
                        }));

                EkDosyaServisi.GeciciTemizle(oncekiGecici);

                if (success)
                {
                    _ = await ekServis.KopyalaAsync(pkg.Id, "sonra", false);
                }

                BeginInvoke(() => _statusLabel.Text = success
                    ? $"✓ {pkg.Name} kuruldu."
                    : $"Hata: {message}");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the installer or from KopyalaAsync is logged, and the status
            // shows the HataCevirici.Turkce text.
            var ex2 = ex;
            _logger.LogError(ex2, "[INSTALL] Kurulum hatası: {Name}", pkg.Name);
            BeginInvoke(() =>
            {
                _statusLabel.Text = $"Hata: {HataCevirici.Turkce(ex2)}";
            });
        }

        // Reached after both success and failure; the reload rebuilds the rows so the status
        // column shows whether the package is now detected.
        _progressBar.Visible = false;
        await LoadDataAsync();
    }

    private async Task UninstallSelectedAsync()
    {
        if (_selectedPackage == null) return;
        var pkg = _selectedPackage;

        // Resolves the app to remove through the detection rules. If that fails, it tries a
        // product code command and then a registry search by package name.
        var app = FindAppByDetection(pkg);
        var uninstallStr = "";

        if (app != null)
        {
            // A RegistryKey wrapped in braces is replaced by an msiexec /x command with /quiet
            // /norestart instead of the stored uninstall string.
            uninstallStr = app.UninstallString;
            // MSI productcode ise doğrudan msiexec komutu oluştur
            if (!string.IsNullOrEmpty(app.RegistryKey) && app.RegistryKey.StartsWith("{") && app.RegistryKey.EndsWith("}"))
            {
                uninstallStr = $"msiexec.exe /x {app.RegistryKey} /quiet /norestart";
            }
        }

        // Registry listesinde bulunamadıysa: ProductCode veya DisplayName ile doğrudan arama
        if (string.IsNullOrEmpty(uninstallStr))
        {
            // Used only when the installed-app lookup gave no uninstall string; DetectionType is
            // lower-cased as elsewhere.
            var type = (pkg.DetectionType ?? "").ToLowerInvariant();
            var value = pkg.DetectionValue ?? "";

            // A) ProductCode tipi: registry detection kuralındaki GUID'den doğrudan msiexec
            if (type == "productcode" && !string.IsNullOrEmpty(value) && Guid.TryParse(value, out _))
            {
                // Runs only if Guid.TryParse accepts the detection value; the value is placed in
                // the command as written.
                uninstallStr = $"msiexec.exe /x {value} /quiet /norestart";
            }
            else
            {
                // B) DisplayName ile doğrudan Registry'de Uninstall key bul
                var regUninstall = FindUninstallStringFromRegistry(pkg.Name);
                // The registry search matches the package Name in either direction of containment,
                // so a broad name can pick the first of several apps.
                if (!string.IsNullOrEmpty(regUninstall))
                    uninstallStr = regUninstall;
            }
        }

        // With nothing to run, the status is set and the method returns before any button or
        // progress state is changed.
        if (string.IsNullOrEmpty(uninstallStr))
        {
            _statusLabel.Text = "Kaldırma bilgisi bulunamadı.";
            return;
        }

        _installBtn.Enabled = false;
        _uninstallBtn.Enabled = false;
        _progressBar.Value = 0;
        _progressBar.Visible = true;

        // After this await the code resumes on the UI thread, so the status and progress bar are
        // set directly below without BeginInvoke.
        var (success, message) = await _installer.UninstallAsync(uninstallStr, (status, progress) =>
        {
            if (InvokeRequired) { Invoke(new Action(() => { _progressBar.Value = Math.Min(progress, 100); _statusLabel.Text = $"{pkg.Name} kaldırılıyor: {StatusTr(status)} ({progress}%)"; })); return; }
            _progressBar.Value = Math.Min(progress, 100); _statusLabel.Text = $"{pkg.Name} kaldırılıyor: {StatusTr(status)} ({progress}%)";
        });

        // The reload afterwards re-checks detection and sets the buttons again.
        _statusLabel.Text = success ? $"✓ {pkg.Name} kaldırıldı." : $"Hata: {message}";
        _progressBar.Visible = false;
        await LoadDataAsync();
    }

    /// <summary>
    /// Walks every subkey of both Uninstall keys and returns a command for the first DisplayName
    /// that contains appName or is contained in it. A braced subkey name gives an msiexec /x
    /// command, otherwise the quiet string and then the plain UninstallString are used.
    /// </summary>
    private string? FindUninstallStringFromRegistry(string appName)
    {
        // Hem 64-bit hem 32-bit (WOW6432Node) registry'de AppName eşleşmesi ara
        var paths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        foreach (var path in paths)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) continue;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    var displayName = subKey?.GetValue("DisplayName")?.ToString();
                    // Subkeys without a DisplayName, or that cannot be opened, are skipped.
                    if (displayName == null) continue;

                    // Name eşleşmesi (case-insensitive)
                    if (displayName.Contains(appName, StringComparison.OrdinalIgnoreCase) ||
                        appName.Contains(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        // MSI GUID mi?
                        if (subKeyName.StartsWith("{") && subKeyName.EndsWith("}"))
                            return $"msiexec.exe /x {subKeyName} /quiet /norestart";

                        // Used only for subkeys whose name is not braced; if both strings are
                        // empty the search moves on to the next subkey.
                        var quiet = subKey?.GetValue("QuietUninstallString")?.ToString();
                        if (!string.IsNullOrEmpty(quiet)) return quiet;

                        var normal = subKey?.GetValue("UninstallString")?.ToString();
                        if (!string.IsNullOrEmpty(normal)) return normal;
                    }
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Paket kurulu mu kontrol eder. Önce detection kuralları, eşleşmezse
    /// isim eşleştirmesi denenir.
    /// </summary>
    private bool IsPackageDetected(SelfServicePackage p)
    {
        // 1. Detection kuralları
        var type = (p.DetectionType ?? "Name").ToLowerInvariant();
        // A null DetectionValue is treated as empty, which stops every rule from matching, so
        // detection goes straight to name matching.
        var value = p.DetectionValue ?? "";
        switch (type)
        {
            // The file rule applies only when the file exists; a missing file falls through to
            // name matching.
            case "file" when !string.IsNullOrEmpty(value) && System.IO.File.Exists(value):
                if (!string.IsNullOrEmpty(p.DetectionVersion))
                {
                    try
                    {
                        // If a minimum version is set and the file is older, break falls through
                        // to name matching. For example, FileVersion "1.2.0" against "1.10" is
                        // lower because minor 2 < 10. A version string that cannot be parsed is
                        // caught and the package counts as installed.
                        var info = FileVersionInfo.GetVersionInfo(value);
                        if (info.FileVersion != null && new System.Version(info.FileVersion) < new System.Version(p.DetectionVersion))
                            break;
                    }
                    catch { }
                }
                return true;
            // A registry rule that fails its check is not matched here, so the package still goes
            // to name matching.
            case "registry" when !string.IsNullOrEmpty(value) && CheckRegistryDetection(value):
                return true;
            case "productcode" when !string.IsNullOrEmpty(value):
            {
                // The presence of the product code's Uninstall key, native or WOW6432Node, is
                // enough; its values are not read.
                var regPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{value}";
                using var regKey = Registry.LocalMachine.OpenSubKey(regPath);
                if (regKey != null) return true;
                var wow64 = $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{value}";
                using var wowKey = Registry.LocalMachine.OpenSubKey(wow64);
                if (wowKey != null) return true;
                break;
            }
        }

        // 2. İsim eşleştirmesi
        return MatchByNameMulti(p) != null;
    }

    /// <summary>
    /// Registry detection kuralını parse eder.
    /// Formatlar:
    ///   HKLM\SOFTWARE\Key                    → anahtar varlığı
    ///   HKLM\SOFTWARE\Key::ValueName         → değer varlığı
    /// </summary>
    private static bool CheckRegistryDetection(string rule)
    {
        // Split with a limit of 2, so only the first "::" separates path from value name; a rule
        // without "::" checks only that the key exists.
        var parts = rule.Split("::", 2, StringSplitOptions.None);
        var fullPath = parts[0];
        var valueName = parts.Length > 1 ? parts[1] : null;

        RegistryKey? root = null;
        string subPath = fullPath;

        if (fullPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.LocalMachine;
            subPath = fullPath[@"HKLM\".Length..];
        }
        else if (fullPath.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.CurrentUser;
            subPath = fullPath[@"HKCU\".Length..];
        }
        else if (fullPath.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
        {
            root = Registry.LocalMachine;
            subPath = fullPath[@"HKEY_LOCAL_MACHINE\".Length..];
        }
        else
        {
            // Paths without a recognized hive prefix are opened under LocalMachine exactly as
            // written.
            root = Registry.LocalMachine;
        }

        try
        {
            using var key = root.OpenSubKey(subPath);
            // A missing key or an open error gives false; with a value name, the key must also
            // contain that value.
            if (key is null) return false;
            if (valueName is null) return true;
            return key.GetValue(valueName) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns the installer service's status words into the Turkish texts shown in the status bar;
    /// unknown statuses are shown unchanged.
    /// </summary>
    private static string StatusTr(string status) => status switch
    {
        "Downloading" => "İndiriliyor",
        "Installing" => "Kuruluyor",
        "Completed" => "Tamamlandı",
        "Failed" => "Başarısız",
        "Uninstalling" => "Kaldırılıyor",
        "Checking" => "Kontrol ediliyor",
        "AlreadyInstalled" => "Zaten kurulu",
        _ => status
    };

    /// <summary>
    /// Scroll edilebilir panel — AutoSize ile içeriği büyür, içerik taşınca ince scroll bar çizilir.
    /// </summary>
    private sealed class ModernScrollPanel : Panel
    {
        /// <summary>
        /// Pixels scrolled from the top. ClampScroll keeps it between 0 and MaxScroll and moves the
        /// inner panel to match.
        /// </summary>
        private int _scrollOffset;
        private bool _dragging;
        private int _dragStartY;
        private int _dragStartOffset;
        private const int ScrollBarWidth = 6;
        private const int ScrollBarMargin = 2;
        /// <summary>
        /// Holds all rows; scrolling moves this panel up by setting its Top to a negative offset
        /// instead of using WinForms auto-scroll.
        /// </summary>
        private readonly Panel _innerPanel;

        public ModernScrollPanel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // AutoSize with GrowOnly lets the inner panel grow as rows are added, and its
            // preferred height becomes the content height.
            _innerPanel = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Width = Width - ScrollBarWidth - ScrollBarMargin * 2
            };
            _innerPanel.Location = Point.Empty;
            Controls.Add(_innerPanel);
        }

        public Panel Inner => _innerPanel;

        /// <summary>
        /// ContentHeight comes from the inner panel's preferred size, so it follows the rows added
        /// to Inner.
        /// </summary>
        private int ContentHeight => _innerPanel.PreferredSize.Height;
        private int ViewHeight => ClientSize.Height;
        /// <summary>
        /// Zero when the content fits, which disables wheel scrolling and dragging and hides the
        /// thumb.
        /// </summary>
        private int MaxScroll => Math.Max(0, ContentHeight - ViewHeight);

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Keeps the inner panel 10 pixels narrower than the control (6-pixel bar plus 2-pixel
            // margins on each side), so rows never sit under the thumb.
            _innerPanel.Width = Width - ScrollBarWidth - ScrollBarMargin * 2;
            ClampScroll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Half the wheel delta per event, so a standard 120-unit notch scrolls 60 pixels;
            // scrolling up gives a positive delta and lowers the offset.
            _scrollOffset -= e.Delta / 2;
            ClampScroll();
            Invalidate();
        }

        private void ClampScroll()
        {
            // Clamping after every change keeps the offset valid after resizes or content changes,
            // for example when rows are removed and MaxScroll shrinks.
            _scrollOffset = Math.Max(0, Math.Min(_scrollOffset, MaxScroll));
            _innerPanel.Top = -_scrollOffset;
            UpdateThumb();
        }

        private void UpdateThumb()
        {
            // Thumb pozisyonu OnPaint içinde hesaplanır
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A drag starts only when the press is in the rightmost 10 pixels and the content
            // overflows; Capture keeps mouse moves coming while the pointer leaves the control.
            if (e.X >= Width - ScrollBarWidth - ScrollBarMargin * 2 && ContentHeight > ViewHeight)
            {
                _dragging = true;
                _dragStartY = e.Y;
                _dragStartOffset = _scrollOffset;
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                var deltaY = e.Y - _dragStartY;
                var trackH = ViewHeight - 8;
                var thumbH = Math.Max(30, (int)((double)ViewHeight / ContentHeight * trackH));
                // Turns pointer movement into scroll distance by the ratio of free track to
                // MaxScroll. With view 300 and content 500, the thumb is 175 of a 292 track, so
                // dragging 117 pixels scrolls all 200.
                _scrollOffset = _dragStartOffset + (int)((double)deltaY / (trackH - thumbH) * MaxScroll);
                ClampScroll();
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
            Capture = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Nothing is drawn when the content fits, which also keeps the later division by
            // MaxScroll from seeing zero.
            if (ContentHeight <= ViewHeight) return;

            var trackH = ViewHeight - 8;
            var thumbH = Math.Max(30, (int)((double)ViewHeight / ContentHeight * trackH));
            // The thumb's top runs from 4 to 4 + (track − thumb). With the sizes above and offset
            // 100 it sits at 4 + 100/200 × 117 = 62.
            var thumbY = 4 + (int)((double)_scrollOffset / MaxScroll * (trackH - thumbH));
            var thumbRect = new Rectangle(Width - ScrollBarWidth - ScrollBarMargin, thumbY, ScrollBarWidth, thumbH);

            // The thumb is drawn more opaque while dragging (alpha 180) than at rest (alpha 80).
            using var brush = new SolidBrush(Color.FromArgb(_dragging ? 180 : 80, 148, 163, 184));
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(thumbRect.X, thumbRect.Y, 6, 6, 180, 180);
            path.AddArc(thumbRect.X, thumbRect.Bottom - 6, 6, 6, 0, 180);
            path.CloseFigure();

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.FillPath(brush, path);
        }

        public void ScrollToTop()
        {
            // Sets the offset to zero and lets ClampScroll move the inner panel back to the top
            // before repainting.
            _scrollOffset = 0;
            ClampScroll();
            Invalidate();
        }
    }
}
