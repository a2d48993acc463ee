using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Bildirim alanı simgesi: Yazılım Portalı'nı açar; simge ve kurum adı sunucudan alınıp yanına önbelleklenir
/// (RefreshIcon mesajında yeniden çekilir).
/// </summary>
public sealed class SelfServiceTrayService
{
    private static readonly string IkonDosyasi = Path.Combine(AppContext.BaseDirectory, "agent-icon.ico");
    private static readonly string KurumDosyasi = Path.Combine(AppContext.BaseDirectory, "organization.txt");
    private static SelfServiceTrayService? _etkin;

    private readonly ILogger<SelfServiceTrayService> _logger;
    private readonly string _sunucu;
    private NotifyIcon? _simge;
    private SynchronizationContext? _ui;

    public SelfServiceTrayService(ILogger<SelfServiceTrayService> logger, IConfiguration config)
    {
        _logger = logger;
        _sunucu = (config["Agent:ServerUrl"] ?? "https://localhost:5001").TrimEnd('/');
        _etkin = this;
    }

    public void Start()
    {
        var t = new Thread(() =>
        {
            try
            {
                TepsiHayaletTemizleyici.Temizle();
                _ui = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_ui);
                var menu = new ContextMenuStrip();
                menu.Items.Add("Yazılım Portalı", null, (_, _) => PortaliAc());
                _simge = new NotifyIcon { Icon = LoadAppIcon(0), Text = Kirp($"{GetOrganizationName()} - MerkezKontrol"), ContextMenuStrip = menu, Visible = true };
                _simge.DoubleClick += (_, _) => PortaliAc();
                TepsiHayaletTemizleyici.Kaydet(_simge);
                _ = Task.Run(SunucudanYenileAsync);
                Application.Run();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Tepsi simgesi başlatılamadı"); }
        }) { IsBackground = true, Name = "Tepsi" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private void PortaliAc() =>
        AgentHubClient.PencereAc(() => new SelfServiceForm(_sunucu, new SoftwareInstallerService(), new InstalledSoftwareListService(), _logger));

    /// <summary>RefreshIcon: simge ve kurum adı sunucudan yeniden alınır.</summary>
    public static void Yenile() => _ = _etkin?.SunucudanYenileAsync();

    private async Task SunucudanYenileAsync()
    {
        try
        {
            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromSeconds(20));
            var ad = (await http.GetStringAsync($"{_sunucu}/api/Settings/public/OrganizationName")).Trim().Trim('"');
            if (ad.Length > 0) File.WriteAllText(KurumDosyasi, ad);
            using var yanit = await http.GetAsync($"{_sunucu}/api/Settings/agent-icon");
            if (yanit.IsSuccessStatusCode && (yanit.Content.Headers.ContentType?.MediaType ?? "").Contains("icon"))
                File.WriteAllBytes(IkonDosyasi, await yanit.Content.ReadAsByteArrayAsync());
            else if (yanit.StatusCode == System.Net.HttpStatusCode.NotFound && File.Exists(IkonDosyasi))
                File.Delete(IkonDosyasi);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Tepsi simgesi/kurum adı alınamadı"); }
        _ui?.Post(_ =>
        {
            if (_simge is null) return;
            _simge.Icon = LoadAppIcon(0);
            _simge.Text = Kirp($"{GetOrganizationName()} - MerkezKontrol");
        }, null);
    }

    private static string Kirp(string s) => s.Length > 63 ? s.Substring(0, 63) : s;

    public static string GetOrganizationName()
    {
        try { if (File.Exists(KurumDosyasi)) { var ad = File.ReadAllText(KurumDosyasi).Trim(); if (ad.Length > 0) return ad; } }
        catch { }
        return "MerkezKontrol";
    }

    /// <summary>Sunucudan gelen özel simge, yoksa uygulama simgesi (çağıranlar hep varsayılan boyutu ister).</summary>
    public static Icon? LoadAppIcon(int boyut)
    {
        try { if (File.Exists(IkonDosyasi)) return new Icon(IkonDosyasi); }
        catch { }
        try { return Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly()!.Location) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }

    /// <summary>"ad: ip" satırları; etkin, IPv4 adresli kartlar, seçilen kart önce.</summary>
    public static List<string> GetNetworkAdapterInfoLines()
    {
        var satirlar = new List<string>();
        try
        {
            var secilen = AgKartiSecici.Kart();
            var kartlar = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.Id == secilen?.Id ? 0 : 1);
            foreach (var n in kartlar)
            {
                var ip = n.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                if (ip is not null) satirlar.Add($"{n.Name}: {ip}");
            }
        }
        catch { }
        return satirlar;
    }
}
