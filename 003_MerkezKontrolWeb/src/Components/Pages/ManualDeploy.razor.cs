/*
 * Renders a permission-gated page that offers four manual ways to install the agent and builds two
 * of them into authenticated download links. On its first interactive render the component loads
 * the latest agent version, the facility list and the caller's scope from the API, and restores
 * the last server address from browser localStorage. The facility dropdown and the scope flag
 * decide whether a download may start, through TesisEksik. Both download handlers share the
 * _downloading flag, save the server address, mint a ticket from the auth cookie and hand a proxy
 * URL to the file-download helper. The two GPO startup scripts are static strings that are shown
 * in the page and copied to the clipboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;
/// <summary>
/// The page is served at /manual-deploy; the nested attribute below gives it interactive server
/// rendering, which its event handlers and JS interop calls depend on.
/// </summary>
[Route("/manual-deploy")]
[ManualDeploy.InteractiveServerRenderMode]
public class ManualDeploy : ComponentBase
{
    /// <summary>
    /// Reports whether a root certificate is present; only its Var flag is read here, to show or
    /// hide the tip about automatic certificate install.
    /// </summary>
    [Inject] private KokSertifikaServisi KokSertifika { get; set; } = null!;
    /// <summary>
    /// Issues the short-lived ticket placed in download URLs, since a plain browser download link
    /// cannot carry the auth cookie itself.
    /// </summary>
    [Inject] private DownloadTicketService Tickets { get; set; } = null!;
    /// <summary>
    /// Supplies BaseUri, the origin the proxy download URLs are built on.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Bound to the server address input; on first render it is filled from localStorage, or from
    /// the API client's base address when nothing is stored.
    /// </summary>
    private string _serverUrl = "";
    /// <summary>
    /// Selected facility code, bound to the dropdown. Empty means no facility, and then the tesis
    /// parameter is left out of download URLs.
    /// </summary>
    private string _tesisKodu = "";
    /// <summary>
    /// Facilities loaded from api/Facility; only the active ones are listed in the dropdown and
    /// used for the default selection.
    /// </summary>
    private List<TesisSecim> _tesisler = new();
    /// <summary>
    /// Used for localStorage, the clipboard and the file-download helper; none of these calls can
    /// run before the component renders interactively.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Provides both the deploy.manual permission check and the AuthCookie that download tickets
    /// are made from.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private BildirimService Bildirim { get; set; } = null!;

    /// <summary>
    /// Latest agent version from the API; the header badge is rendered only when this is non-empty.
    /// </summary>
    private string _agentVersion = "";
    /// <summary>
    /// Shared busy flag: while either download runs, both download buttons are disabled and the
    /// package button shows its progress text.
    /// </summary>
    private bool _downloading;
    /// <summary>
    /// True when the caller's scope is reported as unlimited. It adds the "no facility" option to
    /// the dropdown and lets downloads go ahead without a facility. Any load failure leaves it
    /// false.
    /// </summary>
    private bool _sinirsiz;

    /// <summary>
    /// Shape of the api/Facility/kapsamim response; only Sinirsiz is read.
    /// </summary>
    private sealed class KapsamDto
    {
        public bool Sinirsiz { get; set; }
    }

    /// <summary>
    /// One item of the api/Facility list. IsActive starts as true, so an item whose JSON has no
    /// such field still counts as active.
    /// </summary>
    private sealed class TesisSecim
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Shape of the api/Agents/latest-version response.
    /// </summary>
    private sealed class VersionDto
    {
        public string Version { get; set; } = "";
    }

    /// <summary>
    /// Lets the component carry an InteractiveServer render mode through an attribute declared
    /// inside its own class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Without an interactive mode the page would only prerender, and OnAfterRenderAsync, the
        /// buttons and the dropdown would not work.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and Blazor diffs renders by them, so any new
    /// builder call needs its own constant number and must not reuse or shift the existing ones.
    /// Sections are emitted in page order: title, permission gate, header, then the four option
    /// cards and an inline style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Manuel Dağıtım - ");
            title.AddContent(3, "Hilamma");
        }));
        builder.CloseComponent();

        // Without the deploy.manual permission, only the page title and a short notice are
        // emitted, and the method returns before any input, button or script text is rendered.
        if (!Auth.HasPermission("deploy.manual"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa başlığı
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "Manuel Ajan Dağıtımı ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(13, "WMI ile uzaktan kurulamayan bilgisayarlar (etki alanı dışı, güvenlik duvarı kapalı) için dört yol: kurulum paketini indirip bilgisayarda çalıştırmak, ağ paylaşımından komutla kurmak, GPO ile toplu kurmak ya da PowerShell betiği.<br> İndirilen paket ve betikler ajan anahtarını taşır; yalnızca güvendiğiniz yerlerde saklayın. Tesis yetkilisi yalnızca kendi tesisinin anahtarını alır.");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.AddMarkupContent(15, "<p class=\"me-page-subtitle\">WMI erişimi olmayan bilgisayarlara ajanı manuel olarak kurun</p>");
        builder.CloseElement();
        // The version badge stays hidden until OnAfterRenderAsync has loaded a non-empty version,
        // so the first render shows the header without it.
        if (!string.IsNullOrEmpty(_agentVersion))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "badge badge-primary");
            builder.AddAttribute(18, "style", "font-size:.78rem;");
            builder.AddContent(19, "Agent v");
            builder.AddContent(20, _agentVersion);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n\n\n");

        // Seçenek 1: Kurulum paketi
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mdeploy-card");
        builder.AddMarkupContent(24, "<div class=\"mdeploy-card-head\"><div class=\"mdeploy-icon\" style=\"background:linear-gradient(135deg, #3b82f6, #2563eb);\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg></div>\n        <div><div class=\"mdeploy-card-title\">Seçenek 1: Kurulum Paketi İndir</div>\n            <div class=\"mdeploy-card-desc\">ZIP dosyasını indirip hedef bilgisayarda çalıştırın</div></div></div>\n\n    ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "display:flex; align-items:end; gap:12px; margin-bottom:16px; flex-wrap:wrap;");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "style", "flex:1; min-width:250px;");
        builder.AddMarkupContent(29, "<label class=\"mdeploy-label\">Sunucu Adresi</label>\n            ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "text");
        builder.AddAttribute(32, "class", "mdeploy-input");
        builder.AddAttribute(33, "placeholder", "https://mys.elbedor.com:5443");
        // Value and onchange together form a two-way binding: the input shows _serverUrl and
        // writes the edited text back on change, with null stored as an empty string.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_serverUrl));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => _serverUrl = value ?? "", _serverUrl));
        // Tells the renderer that the change handler updates the value attribute, so what the
        // browser shows stays in step with _serverUrl after each edit.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n        ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "mdeploy-field");
        builder.AddMarkupContent(39, "<label>Tesis (bu scriptle kurulanlar buraya yerleşir)</label>\n            ");
        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "class", "mdeploy-input");
        // The select shows _tesisKodu. If that code matches none of the rendered options, the
        // browser's own selection can differ from the field until the user picks one.
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_tesisKodu));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => _tesisKodu = value ?? "", _tesisKodu));
        builder.SetUpdatesAttributeName("value");
        // The "no facility" option exists only for unlimited callers; everyone else must pick a
        // facility before TesisEksik lets a download through.
        if (_sinirsiz)
        {
            builder.OpenElement(44, "option");
            // The attribute is added without a value, so choosing this option sets _tesisKodu to
            // empty and the download URL gets no tesis parameter.
            builder.AddAttribute(45, "value");
            builder.AddMarkupContent(46, "Tesis seçilmedi — sunucu IP/ad kurallarına baksın");
            builder.CloseElement();
        }
        // Inactive facilities are filtered out here and in the default selection, so only active
        // codes can be chosen from the list.
        foreach (var tesis in _tesisler.Where(x => x.IsActive))
        {
            builder.OpenElement(47, "option");
            // An option's value is the facility code, and its label reads as the name followed by
            // the code in parentheses, for example "Name (CODE)".
            builder.AddAttribute(48, "value", tesis.Code);
            builder.AddContent(49, tesis.Name);
            builder.AddContent(50, " (");
            builder.AddContent(51, tesis.Code);
            builder.AddContent(52, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", "btn btn-primary");
        // Runs DownloadPackage. Because it is an EventCallback, the component re-renders after the
        // handler finishes.
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadPackage));
        // Blazor leaves the disabled attribute out when the value is false, so the button is
        // clickable only while no download is in progress.
        builder.AddAttribute(57, "disabled", _downloading);
        builder.AddMarkupContent(58, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>\n            ");
        builder.AddContent(59, _downloading ? "İndiriliyor..." : "Paketi İndir (.zip)");
        builder.CloseElement();
        builder.CloseElement();
        // The tip about installing the root certificate automatically appears only when the
        // certificate service reports one is present.
        if (KokSertifika.Var)
        {
            builder.AddMarkupContent(60, "<div class=\"mdeploy-tip\" style=\"margin:-4px 0 14px;\">\n            Bu sunucu kurulumun ürettiği sertifikayı kullanıyor: paket, ağ paylaşımı, GPO ve PowerShell scripti\n            kök sertifikayı bilgisayara <b>kendiliğinden kurar</b>. Böylece ajan bağlanır ve panel tarayıcıda\n            \"bağlantınız gizli değil\" uyarısı vermeden açılır.\n        </div>");
        }
        builder.AddMarkupContent(61, "<div class=\"mdeploy-section\"><div class=\"mdeploy-section-title\">Paket İçeriği:</div>\n        <div style=\"display:grid; grid-template-columns:repeat(auto-fill, minmax(220px, 1fr)); gap:6px;\"><div class=\"mdeploy-file-item\"><span class=\"mdeploy-file-dot\" style=\"background:#3b82f6;\"></span> <code>MerkezKontrol.Agent.exe</code></div>\n            <div class=\"mdeploy-file-item\"><span class=\"mdeploy-file-dot\" style=\"background:#22c55e;\"></span> <code>appsettings.json</code> <span class=\"mdeploy-muted\">(yapılandırılmış)</span></div>\n            <div class=\"mdeploy-file-item\"><span class=\"mdeploy-file-dot\" style=\"background:#f59e0b;\"></span> <code>kur.bat</code> <span class=\"mdeploy-muted\">(kurulum scripti)</span></div>\n            <div class=\"mdeploy-file-item\"><span class=\"mdeploy-file-dot\" style=\"background:#ef4444;\"></span> <code>kaldir.bat</code> <span class=\"mdeploy-muted\">(kaldırma scripti)</span></div></div></div>\n\n    ");
        builder.AddMarkupContent(62, "<div class=\"mdeploy-steps\"><div class=\"mdeploy-section-title\">Kurulum Adımları:</div>\n        <ol><li>ZIP dosyasını indirip hedef bilgisayara kopyalayın (USB, ağ paylaşımı vb.)</li>\n            <li>ZIP dosyasını bir klasöre çıkartın</li>\n            <li><code>kur.bat</code> dosyasını <strong>Yönetici olarak çalıştır</strong> ile çalıştırın</li>\n            <li>Kurulum otomatik olarak servisi oluşturup başlatacaktır</li></ol></div>");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n\n\n");

        // Seçenek 2: Ağ paylaşımı
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "mdeploy-card");
        builder.AddMarkupContent(66, "<div class=\"mdeploy-card-head\"><div class=\"mdeploy-icon\" style=\"background:linear-gradient(135deg, #22c55e, #16a34a);\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"><path d=\"M4 15s1-1 4-1 5 2 8 2 4-1 4-1V3s-1 1-4 1-5-2-8-2-4 1-4 1z\"></path><line x1=\"4\" y1=\"22\" x2=\"4\" y2=\"15\"></line></svg></div>\n        <div><div class=\"mdeploy-card-title\">Seçenek 2: Ağ Paylaşımından Kurulum</div>\n            <div class=\"mdeploy-card-desc\">Paylaşımlı klasörden toplu kurulum yapın</div></div></div>\n\n    ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "mdeploy-section");
        builder.AddMarkupContent(69, "<div class=\"mdeploy-section-title\">Yapılandırma:</div>\n        ");
        builder.AddMarkupContent(70, "<ol><li>Sunucunuzda bir ağ paylaşımı oluşturun (örn: <code>\\\\SUNUCU\\MerkezKontrolAgent$</code>)</li>\n            <li>Yukarıdaki kurulum paketini indirip paylaşıma çıkartın</li>\n            <li>Paylaşıma <strong>Domain Computers</strong> grubuna <strong>Oku</strong> izni verin</li>\n            <li>Hedef bilgisayarlarda <strong>Yönetici olarak</strong> komut satırını açın:</li></ol>\n        ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "mdeploy-code");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "mdeploy-code-head");
        builder.AddMarkupContent(75, "<span>Komut Satırı (CMD)</span>\n                ");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-sm");
        // Copies the same share path that is shown in the code block; both are fixed text and do
        // not follow the server address input.
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyNetworkCommand));
        builder.AddContent(79, "Kopyala");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n            ");
        builder.AddMarkupContent(81, "<code>\\\\SUNUCU\\MerkezKontrolAgent$\\kur.bat</code>");
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n        ");
        builder.AddMarkupContent(83, "<div class=\"mdeploy-tip\">Paylaşım adının sonundaki <code>$</code> işareti paylaşımı gizler. Kullanıcılar göremez ama doğrudan erişebilir.</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n\n\n");

        // Seçenek 3: GPO
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "mdeploy-card");
        builder.AddMarkupContent(87, "<div class=\"mdeploy-card-head\"><div class=\"mdeploy-icon\" style=\"background:linear-gradient(135deg, #a855f7, #7c3aed);\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg></div>\n        <div><div class=\"mdeploy-card-title\">Seçenek 3: Group Policy (GPO) ile Dağıtım</div>\n            <div class=\"mdeploy-card-desc\">Active Directory GPO ile tüm bilgisayarlara otomatik dağıtın</div></div></div>\n\n    ");
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "mdeploy-section");
        builder.AddMarkupContent(90, "<div class=\"mdeploy-section-title\">1. Ağ Paylaşımı Hazırlayın</div>\n        ");
        builder.AddMarkupContent(91, "<ul><li>Bir ağ paylaşımı oluşturun (örn: <code>\\\\DC\\NETLOGON\\MerkezKontrol</code> veya özel paylaşım)</li>\n            <li>Kurulum paketini (Agent exe + appsettings.json + kur.bat) paylaşıma kopyalayın</li>\n            <li><strong>Domain Computers</strong> grubuna okuma izni verin</li></ul>\n\n        ");
        builder.AddMarkupContent(92, "<div class=\"mdeploy-section-title\" style=\"margin-top:14px;\">2. Startup Script Oluşturun (PowerShell veya .BAT)</div>\n        ");
        builder.AddMarkupContent(93, "<div style=\"font-size:.8rem; color:var(--text-muted); margin-bottom:6px;\">\n            İkisi de <b>mimariyi otomatik algılar</b> (32-bit → x86, 64-bit → x64). PowerShell'in kısıtlı/bozuk olduğu\n            makinelerde <b>.BAT</b> seçeneğini kullanın — PowerShell gerektirmez. Paylaşıma <b>her iki exe'yi de</b>\n            (<code>MerkezKontrol.Agent.exe</code> ve <code>MerkezKontrol.Agent.x86.exe</code>) kopyalayın.\n        </div>\n        ");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "style", "display:flex; gap:6px; margin-bottom:8px;");
        builder.OpenElement(96, "button");
        // The active tab's button gets the primary style and the other one gets the secondary
        // style; both read the same _gpoTab field.
        builder.AddAttribute(97, "class", "btn btn-sm " + (_gpoTab == "ps" ? "btn-primary" : "btn-secondary"));
        // The lambda only switches the tab. The EventCallback triggers the re-render that swaps
        // the shown script.
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _gpoTab = "ps"));
        builder.AddContent(99, "PowerShell (.ps1)");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n            ");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "btn btn-sm " + (_gpoTab == "bat" ? "btn-primary" : "btn-secondary"));
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _gpoTab = "bat"));
        builder.AddMarkupContent(104, "BAT (.bat) — PowerShell'siz");
        builder.CloseElement();
        builder.CloseElement();
        // Only one of the two script blocks is in the tree at a time: "ps" shows PowerShell and
        // any other value shows the BAT script.
        if (_gpoTab == "ps")
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "mdeploy-code");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "mdeploy-code-head");
            builder.AddMarkupContent(109, "<span>install-agent.ps1</span>\n                    ");
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn-sm");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyGpoScript));
            builder.AddContent(113, "Kopyala");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n                ");
            builder.OpenElement(115, "pre");
            // AddContent renders the script as escaped text, so quotes, backslashes and symbols
            // appear literally inside the pre element.
            builder.AddContent(116, _gpoScript);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "mdeploy-code");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "mdeploy-code-head");
            builder.AddMarkupContent(121, "<span>install-agent.bat</span>\n                    ");
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "btn btn-sm");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyGpoBat));
            builder.AddContent(125, "Kopyala");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n                ");
            builder.OpenElement(127, "pre");
            // Shows the BAT script through the same escaped-text path as the PowerShell one.
            builder.AddContent(128, _gpoBatScript);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(129, "<div class=\"mdeploy-section-title\" style=\"margin-top:14px;\">3. GPO Yapılandırması</div>\n        ");
        builder.AddMarkupContent(130, "<ol><li><strong>Group Policy Management</strong> konsolunu açın (<code>gpmc.msc</code>)</li>\n            <li>Hedef OU'ya sağ tıklayıp <strong>\"Create a GPO in this domain, and Link it here\"</strong> seçin</li>\n            <li>GPO adı: <code>MerkezKontrol Agent Dağıtım</code></li>\n            <li>GPO'yu düzenleyin → <strong>Computer Configuration → Policies → Windows Settings → Scripts (Startup/Shutdown)</strong></li>\n            <li><strong>Startup</strong>'a çift tıklayın:\n                <ul><li><b>PowerShell tercih:</b> <strong>PowerShell Scripts</strong> sekmesi → <code>install-agent.ps1</code></li>\n                    <li><b>PowerShell'siz (.BAT):</b> <strong>Scripts</strong> sekmesi → <code>install-agent.bat</code> (PS bozuk makineler için önerilir)</li></ul></li>\n            <li><strong>Add</strong> → betiği seçin → <strong>OK</strong> ile kaydedin</li></ol>\n\n        ");
        builder.AddMarkupContent(131, "<div class=\"mdeploy-section-title\" style=\"margin-top:14px;\">4. GPO Uygulama</div>\n        ");
        builder.AddMarkupContent(132, "<ul><li>GPO bilgisayar başlangıcında çalışır, her açılışta versiyon kontrolü yapar</li>\n            <li>Hemen uygulamak için hedef bilgisayarlarda: <code>gpupdate /force</code> + yeniden başlatma</li>\n            <li>GPO'yu belirli bir OU veya güvenlik grubuna filtreleyebilirsiniz</li></ul>");
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n\n    ");
        builder.AddMarkupContent(134, "<div class=\"mdeploy-highlight\" style=\"border-color:#a855f7; background:rgba(168,85,247,0.06);\"><div style=\"font-weight:600; color:var(--purple-text); margin-bottom:4px;\">GPO Avantajları</div>\n        <ul><li>Yeni bilgisayarlar OU'ya eklendiğinde otomatik kurulum</li>\n            <li>Versiyon kontrolü ile otomatik güncelleme</li>\n            <li>Merkezi yönetim — tek noktadan tüm makineleri kapsar</li>\n            <li>WMI veya admin share erişimi gerekmez</li></ul></div>");
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n\n\n");

        // Seçenek 4: PowerShell kurulum scripti
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "mdeploy-card");
        builder.AddMarkupContent(138, "<div class=\"mdeploy-card-head\"><div class=\"mdeploy-icon\" style=\"background:linear-gradient(135deg, #f59e0b, #d97706);\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"><polyline points=\"4 17 10 11 4 5\"></polyline><line x1=\"12\" y1=\"19\" x2=\"20\" y2=\"19\"></line></svg></div>\n        <div><div class=\"mdeploy-card-title\">Seçenek 4: PowerShell Kurulum Scripti</div>\n            <div class=\"mdeploy-card-desc\">Ajanı sunucudan HTTPS ile indirir — paylaşım (SMB) gerekmez</div></div></div>\n\n    ");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "mdeploy-section");
        builder.AddMarkupContent(141, "<p style=\"margin:0 0 10px; color:var(--text-secondary);\">\n            Scripti buradan indirin, hedef makinede <strong>Yönetici PowerShell</strong> ile çalıştırın.\n            Aynı dosyayı GPO <strong>Başlangıç Scripti</strong> olarak da verebilirsiniz; her açılışta çalışsa bile\n            ajan güncelse hiçbir şey indirmez, eski ya da bozuk ajanın üzerine yazar.\n        </p>\n        ");
        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "class", "btn btn-primary");
        // Runs DownloadScript, which passes the same facility gate and uses the same busy flag as
        // the package download.
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadScript));
        builder.AddAttribute(145, "disabled", _downloading);
        builder.AddContent(146, "kur-agent.ps1 indir");
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n        ");
        builder.AddMarkupContent(148, "<div class=\"mdeploy-tip\" style=\"margin-top:10px;\">\n            Script içinde sunucu adresi, <strong>ajan anahtarı</strong> ve (seçtiyseniz)\n            <strong>tesis kodu</strong> gömülü gelir. SYSVOL dışına koymayın,\n            okuma iznini <code>Domain Computers</code> ve yöneticilerle sınırlayın.\n        </div>\n\n        ");
        builder.AddMarkupContent(149, "<div class=\"mdeploy-section\" style=\"margin-top:14px; border-top:1px solid var(--border-color); padding-top:14px;\"><div style=\"font-weight:600; font-size:.88rem; margin-bottom:8px;\">Tesis (kurum) bazlı dağıtım</div>\n            <p style=\"margin:0 0 8px; color:var(--text-secondary); font-size:.84rem; line-height:1.7;\">\n                Birden çok tesis tek sunucudan yönetiliyorsa <b>her tesis için ayrı script indirin</b>:\n                yukarıdaki <b>Tesis</b> kutusundan tesisi seçip <i>kur-agent.ps1 indir</i> deyin.\n                İndirilen dosyanın içine o tesisin kodu yazılır\n                (<code>$Tesis = '07-MIVARIO'</code>) ve o scriptle kurulan her bilgisayar\n                <b>doğrudan o tesise</b> düşer — panelde elle taşımanız gerekmez.\n            </p>\n            <ol style=\"margin:0 0 8px 18px; color:var(--text-secondary); font-size:.84rem; line-height:1.8;\"><li>Tesisi seçin → scripti indirin → dosyayı <code>kur-agent-07-MIVARIO.ps1</code> gibi adlandırın.</li>\n                <li>O tesisin bilgisayarlarını kapsayan <b>GPO</b>'ya ekleyin:\n                    Bilgisayar Yapılandırması → İlkeler → Windows Ayarları → Scriptler → <b>Başlangıç</b>.</li>\n                <li>Her tesis için 1 ve 2'yi kendi koduyla tekrarlayın.</li></ol>\n            <p style=\"margin:0 0 8px; color:var(--text-secondary); font-size:.84rem; line-height:1.7;\"><b>Tesise özel kayıt anahtarı:</b> Tesisler ekranından bir tesise\n                <i>Anahtar üret</i> dediyseniz, o tesisi seçerek indirdiğiniz script ortak ajan\n                anahtarı yerine <b>o tesisin anahtarını</b> taşır. Script sızarsa yalnızca o tesisin\n                anahtarını yenilersiniz; diğer tesislerin ajanları etkilenmez.\n            </p>\n            <p style=\"margin:0; color:var(--text-muted); font-size:.8rem; line-height:1.7;\">\n                Tesis seçmeden indirirseniz script tesis kodu taşımaz; bilgisayar sunucudaki\n                <b>IP aralığı / bilgisayar adı</b> kurallarıyla yerleşmeye çalışır, hiçbiri tutmazsa\n                <b>Atanmamış</b> listesinde bekler (Tesisler sayfası).\n                Aynı script tekrar çalıştığında yalnızca eksik/eski ajanı günceller; tesis kodu da\n                yapılandırmaya yazılır, yani var olan makineleri tesise taşımak için de kullanılabilir.\n            </p></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(150, "\n\n");
        // The page styles are emitted as a style element inside the component's output, so they
        // are present only while this page is rendered.
        builder.AddMarkupContent(151, "<style>\n    .mdeploy-card {\n        background: var(--bg-card);\n        border: 1px solid var(--border-color);\n        border-radius: var(--radius);\n        padding: 20px;\n        margin-bottom: 14px;\n        box-shadow: var(--shadow);\n    }\n    .mdeploy-card-head {\n        display: flex;\n        align-items: center;\n        gap: 12px;\n        margin-bottom: 16px;\n    }\n    .mdeploy-icon {\n        width: 36px; height: 36px; border-radius: 8px;\n        display: flex; align-items: center; justify-content: center;\n        flex-shrink: 0;\n    }\n    .mdeploy-card-title {\n        font-size: .92rem; font-weight: 600; color: var(--text-primary);\n    }\n    .mdeploy-card-desc {\n        font-size: .78rem; color: var(--text-muted); margin-top: 2px;\n    }\n    .mdeploy-label {\n        font-size: .78rem; font-weight: 500; color: var(--text-secondary);\n        display: block; margin-bottom: 4px;\n    }\n    .mdeploy-input {\n        width: 100%; padding: 8px 12px; font-size: .85rem;\n        background: var(--bg-secondary); color: var(--text-primary);\n        border: 1px solid var(--border-color); border-radius: var(--radius-sm);\n        outline: none; font-family: var(--font);\n    }\n    .mdeploy-input:focus { border-color: var(--accent); }\n    .mdeploy-section {\n        background: var(--bg-secondary); border-radius: 8px;\n        padding: 14px 16px; font-size: .8rem; line-height: 1.8;\n        color: var(--text-secondary); margin-bottom: 10px;\n    }\n    .mdeploy-section ol, .mdeploy-section ul {\n        margin: 0; padding-left: 20px;\n    }\n    .mdeploy-section-title {\n        font-weight: 600; margin-bottom: 6px; color: var(--text-primary);\n    }\n    .mdeploy-steps {\n        padding: 12px 16px; border: 1px solid var(--border-color);\n        border-radius: 8px; font-size: .8rem; color: var(--text-secondary);\n    }\n    .mdeploy-steps ol { margin: 0; padding-left: 20px; line-height: 1.9; }\n    .mdeploy-code {\n        background: var(--bg-primary); border: 1px solid var(--border-color);\n        border-radius: 6px; padding: 10px 12px; margin-top: 8px;\n        font-family: 'Cascadia Code', 'Consolas', monospace;\n    }\n    .mdeploy-code code, .mdeploy-code pre {\n        color: var(--text-primary); font-size: .75rem;\n        font-family: inherit; margin: 0; white-space: pre-wrap;\n    }\n    .mdeploy-code-head {\n        display: flex; justify-content: space-between; align-items: center;\n        margin-bottom: 6px; font-size: .7rem; color: var(--text-muted);\n        font-family: var(--font);\n    }\n    .mdeploy-code-head .btn { font-size: .68rem; padding: 2px 8px; }\n    .mdeploy-file-item {\n        display: flex; align-items: center; gap: 8px; font-size: .78rem;\n    }\n    .mdeploy-file-item code { font-size: .75rem; }\n    .mdeploy-file-dot {\n        width: 8px; height: 8px; border-radius: 50%; flex-shrink: 0;\n    }\n    .mdeploy-muted { color: var(--text-muted); font-size: .72rem; }\n    .mdeploy-tip {\n        margin-top: 10px; font-size: .75rem; color: var(--text-muted);\n        padding-left: 4px;\n    }\n    .mdeploy-highlight {\n        margin-top: 10px; padding: 12px 14px;\n        border: 1px solid var(--border-color); border-radius: 8px;\n        font-size: .78rem;\n    }\n    .mdeploy-highlight ul {\n        margin: 0; padding-left: 16px; color: var(--text-secondary); line-height: 1.7;\n    }\n</style>");
    }

    /// <summary>
    /// localStorage is reached through JS interop, which is only usable once the component renders
    /// interactively. For that reason all loading happens here on the first render and ends with
    /// StateHasChanged; later renders return at once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        try
        {
            // One client is used for the three API calls below; they run in order, so a failure in
            // any of them skips the rest.
            var http = ApiClient.Create();
            var dto = await http.GetFromJsonAsync<VersionDto>("api/Agents/latest-version");
            // A null response leaves the version empty, which keeps the badge hidden.
            _agentVersion = dto?.Version ?? "";
            // A missing localStorage key returns null and becomes an empty string, so the
            // base-address fallback below takes over.
            _serverUrl = await JS.InvokeAsync<string>("localStorage.getItem", "manualDeploy_serverUrl") ?? "";
            // If this call fails, the list stays empty, and TesisEksik then reports that no active
            // facility is assigned.
            _tesisler = await http.GetFromJsonAsync<List<TesisSecim>>("api/Facility") ?? new();
            // A missing scope response counts as limited.
            _sinirsiz = (await http.GetFromJsonAsync<KapsamDto>("api/Facility/kapsamim"))?.Sinirsiz ?? false;
        }
        catch { _sinirsiz = false; }

        // Limited callers get the first active facility preselected. For example, with [A
        // inactive, B active, C active], _tesisKodu becomes B's code; with no active facility it
        // stays empty.
        if (!_sinirsiz && string.IsNullOrEmpty(_tesisKodu))
            _tesisKodu = _tesisler.FirstOrDefault(x => x.IsActive)?.Code ?? "";

        if (string.IsNullOrEmpty(_serverUrl))
        {
            var built = ApiClient.Create().BaseAddress?.ToString().TrimEnd('/') ?? "";
            _serverUrl = built;
        }
        // Needed because OnAfterRenderAsync does not re-render by itself; without this call the
        // loaded values would not show until the next event.
        StateHasChanged();
    }

    /// <summary>
    /// Builds the install-package proxy URL and passes it to the browser download helper. The
    /// facility gate, the busy flag and the ticket steps match DownloadScript; only the endpoint,
    /// the file name and the toast text differ.
    /// </summary>
    private async Task DownloadPackage()
    {
        // Stops before any state change when a facility is required but none is chosen; TesisEksik
        // has already shown the reason.
        if (TesisEksik()) return;
        _downloading = true;
        // Re-renders at once so the buttons are disabled and the progress label shows before the
        // awaited calls begin.
        StateHasChanged();
        try
        {
            // Saving the address first means the next visit restores it in OnAfterRenderAsync,
            // even if the download itself fails.
            await JS.InvokeVoidAsync("localStorage.setItem", "manualDeploy_serverUrl", _serverUrl);
            var apiBase = Nav.BaseUri.TrimEnd('/');
            // A fresh ticket is created from the auth cookie for each download; it travels in the
            // t query parameter.
            var ticket = Tickets.Create(Auth.AuthCookie);

            var url = $"{apiBase}/api/proxy/install-package?t={ticket}&serverUrl={Uri.EscapeDataString(_serverUrl)}";
            // The tesis parameter is appended only for a non-blank code, so unlimited callers who
            // chose no facility get a URL without it.
            if (!string.IsNullOrWhiteSpace(_tesisKodu)) url += "&tesis=" + Uri.EscapeDataString(_tesisKodu);
            var basladi = await Services.DosyaIndirme.AdresAsync(JS, "MerkezKontrol-Agent-Kurulum.zip", url);
            // The toast appears only when the helper reports that the download started; a false
            // result shows nothing.
            if (basladi) ShowToast("Kurulum paketi indiriliyor...");
        }
        catch (Exception ex) { ShowToast("Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        finally { _downloading = false; StateHasChanged(); }
    }

    /// <summary>
    /// Writes text through the browser clipboard API. If the call throws, the exception is
    /// swallowed and no toast is shown, so the user sees no failure message.
    /// </summary>
    private async Task CopyToClipboard(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            ShowToast("Panoya kopyalandı");
        }
        catch { /* clipboard API may not be available */ }
    }

    /// <summary>
    /// Copies the same fixed share path shown in the network-share card.
    /// </summary>
    private async Task CopyNetworkCommand() => await CopyToClipboard(@"\\SUNUCU\MerkezKontrolAgent$\kur.bat");
    /// <summary>
    /// Copies the PowerShell script exactly as it is shown, placeholder share path included.
    /// </summary>
    private async Task CopyGpoScript() => await CopyToClipboard(_gpoScript);
    /// <summary>
    /// Copies the BAT script exactly as it is shown, placeholder share path included.
    /// </summary>
    private async Task CopyGpoBat() => await CopyToClipboard(_gpoBatScript);
    /// <summary>
    /// Selects which GPO script is shown. It starts on "ps", and the tab buttons set it to "ps" or
    /// "bat".
    /// </summary>
    private string _gpoTab = "ps"; // "ps" veya "bat"
    /// <summary>
    /// Both startup scripts are shown and copied exactly as written. The share path inside them is
    /// a placeholder the admin edits by hand. Each script leaves early only when the agent is
    /// already current: the BAT version needs the service RUNNING, a byte-identical exe and a
    /// byte-identical appsettings.json; the PowerShell version needs the same file version and the same config
    /// hash. Anything else stops the agent, narrows folder rights, copies the exe for the detected
    /// architecture, creates the service if it is missing, and starts it.
    /// </summary>
    private string _gpoBatScript = @"@echo off
rem MerkezKontrol Agent - GPO Startup Script (PowerShell'siz, mimari otomatik)
setlocal EnableExtensions
set ""InstallDir=C:\MerkezKontrol""
set ""SharePath=\\SUNUCU\MerkezKontrolAgent$""  rem Paylasim yolunu duzenleyin
set ""SvcName=MerkezKontrol Agent""
set ""ExeName=MerkezKontrol.Agent.exe""

rem Mimari tespiti (64-bit OS'ta 32-bit surec olsa bile ARCHITEW6432 dolu olur)
set ""SrcExe=MerkezKontrol.Agent.x86.exe""
if defined PROCESSOR_ARCHITEW6432 set ""SrcExe=MerkezKontrol.Agent.exe""
if /I ""%PROCESSOR_ARCHITECTURE%""==""AMD64"" set ""SrcExe=MerkezKontrol.Agent.exe""
if /I ""%PROCESSOR_ARCHITECTURE%""==""ARM64"" set ""SrcExe=MerkezKontrol.Agent.exe""

rem Kok sertifika: paket ""kok sertifikayi da kur"" ile indirildiyse paylasimda durur
if exist ""%SharePath%\kok-sertifika.cer"" certutil -addstore -f Root ""%SharePath%\kok-sertifika.cer"" >nul

rem Zaten calisiyorsa, exe VE yapilandirma ayniysa cik (yeni surum ya da parmak izi gibi bir ayar degistiyse yenilenir)
sc query ""%SvcName%"" 2>nul | find ""RUNNING"" >nul && fc /b ""%SharePath%\%SrcExe%"" ""%InstallDir%\%ExeName%"" >nul 2>&1 && fc /b ""%SharePath%\appsettings.json"" ""%InstallDir%\appsettings.json"" >nul 2>&1 && goto :eof

rem Kuruluysa once durdur/oldur (timeout konsolsuz calismaz: GPO betiginin konsolu yok)
sc query ""%SvcName%"" >nul 2>&1 && (
    net stop ""%SvcName%"" >nul 2>&1
    taskkill /f /im MerkezKontrol.Agent.exe >nul 2>&1
    ping -n 3 127.0.0.1 >nul
)

if not exist ""%InstallDir%"" mkdir ""%InstallDir%""
rem Izinleri daralt (yetki yukseltme engeli). Turkce Windows icin grup adi yerine SID.
icacls ""%InstallDir%"" /inheritance:r /grant ""*S-1-5-18:(OI)(CI)F"" ""*S-1-5-32-544:(OI)(CI)F"" ""*S-1-5-32-545:(OI)(CI)RX"" >nul
copy /Y ""%SharePath%\%SrcExe%"" ""%InstallDir%\%ExeName%"" >nul
copy /Y ""%SharePath%\appsettings.json"" ""%InstallDir%\"" >nul

sc query ""%SvcName%"" >nul 2>&1 || sc create ""%SvcName%"" binPath= ""%InstallDir%\%ExeName%"" start= auto DisplayName= ""Hilamma Ajan""
sc description ""%SvcName%"" ""Hilamma - kurumsal merkezi kontrol sistemi ajani (Elbedor Danismanlik ve Yazilim)""
sc failure ""%SvcName%"" reset= 86400 actions= restart/10000/restart/10000/restart/30000
net start ""%SvcName%""
endlocal";

    // GPO Startup Script - PowerShell
    private string _gpoScript = @"# MerkezKontrol Agent - GPO Startup Script
$InstallDir = 'C:\MerkezKontrol'
$SharePath = '\\SUNUCU\MerkezKontrolAgent$'  # Paylaşım yolunu düzenleyin
$ExeName = 'MerkezKontrol.Agent.exe'
$SvcName = 'MerkezKontrol Agent'

# Mimariye göre kaynak exe (32-bit makinede x86, 64-bit'te x64)
if ([Environment]::Is64BitOperatingSystem) { $SrcExe = 'MerkezKontrol.Agent.exe' } else { $SrcExe = 'MerkezKontrol.Agent.x86.exe' }

# Kök sertifika: paket ""kök sertifikayı da kur"" ile indirildiyse paylaşımda durur
if (Test-Path ""$SharePath\kok-sertifika.cer"") { certutil -addstore -f Root ""$SharePath\kok-sertifika.cer"" | Out-Null }

# Yapılandırma değiştiyse (örn. sertifika parmak izi) sürüm aynı olsa bile yenilenir
$cfgYerel = ""$InstallDir\appsettings.json""
$cfgFarkli = -not (Test-Path $cfgYerel) -or ((Get-FileHash $cfgYerel).Hash -ne (Get-FileHash ""$SharePath\appsettings.json"").Hash)

# Versiyon kontrolü - zaten kuruluysa, güncelse ve yapılandırma aynıysa çık
if (Test-Path ""$InstallDir\$ExeName"") {
    $local = (Get-Item ""$InstallDir\$ExeName"").VersionInfo.FileVersion
    $remote = (Get-Item ""$SharePath\$SrcExe"").VersionInfo.FileVersion
    if ($local -eq $remote -and -not $cfgFarkli) {
        # Servis durmuşsa başlat (güncelleme sonrası kurtarma)
        $svc = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
        if ($svc -and $svc.Status -ne 'Running') {
            Start-Service -Name $SvcName -ErrorAction SilentlyContinue
        }
        exit 0
    }
    # Güncelleme gerekiyor
    Stop-Service -Name $SvcName -Force -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 3
    # Süreçleri de öldür
    Get-Process -Name 'MerkezKontrol.Agent' -ErrorAction SilentlyContinue | Stop-Process -Force
    Start-Sleep -Seconds 1
}

# Kurulum
New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
# Izinleri daralt (yetki yukseltme engeli). Turkce Windows icin grup adi yerine SID.
& icacls.exe $InstallDir /inheritance:r /grant '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-32-545:(OI)(CI)RX' | Out-Null
Copy-Item ""$SharePath\$SrcExe"" ""$InstallDir\$ExeName"" -Force
Copy-Item ""$SharePath\appsettings.json"" ""$InstallDir\"" -Force

# Servis oluştur veya güncelle
$svc = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
if (-not $svc) {
    sc.exe create $SvcName binPath= ""$InstallDir\$ExeName"" start= auto DisplayName= ""Hilamma Ajan""
} else {
    sc.exe config $SvcName DisplayName= ""Hilamma Ajan""
}
sc.exe description $SvcName ""Hilamma - kurumsal merkezi kontrol sistemi ajani (Elbedor Danismanlik ve Yazilim)""
sc.exe failure $SvcName reset= 86400 actions= restart/10000/restart/10000/restart/30000
Start-Service -Name $SvcName";

    /// <summary>
    /// Returns true, meaning "block the download", only when the scope is limited and no facility
    /// code is selected. Unlimited callers always pass, even with an empty code.
    /// </summary>
    private bool TesisEksik()
    {
        if (_sinirsiz || !string.IsNullOrEmpty(_tesisKodu)) return false;

        // The message depends on whether any active facility exists. With at least one, the user
        // is asked to pick it; with none, the user is told no facility is assigned and to contact
        // an administrator.
        var mesaj = _tesisler.Any(x => x.IsActive)
            ? "Önce bir tesis seçin: bu script ile kurulan bilgisayarlar seçilen tesise yerleşir."
            : "Size atanmış etkin bir tesis yok; kurulum paketi indirilemez. Yöneticinize başvurun.";
        // The notice goes through ShowToast, so its classification decides whether it is shown as
        // an error or as a success.
        ShowToast(mesaj);
        return true;
    }

    /// <summary>
    /// Same flow as DownloadPackage, but it requests the install-script endpoint and saves the
    /// result as kur-agent.ps1.
    /// </summary>
    private async Task DownloadScript()
    {
        // The same facility gate as the package download, so a limited caller can never fetch a
        // script that has no facility code.
        if (TesisEksik()) return;
        _downloading = true;
        StateHasChanged();
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "manualDeploy_serverUrl", _serverUrl);
            var apiBase = Nav.BaseUri.TrimEnd('/');
            // Each script download gets its own ticket from the current auth cookie, just like the
            // package download.
            var ticket = Tickets.Create(Auth.AuthCookie);

            var url = $"{apiBase}/api/proxy/install-script?t={ticket}&serverUrl={Uri.EscapeDataString(_serverUrl)}";
            // For a non-blank code, the facility is added to the URL in escaped form, the same way
            // as for the package.
            if (!string.IsNullOrWhiteSpace(_tesisKodu)) url += "&tesis=" + Uri.EscapeDataString(_tesisKodu);
            var basladi = await Services.DosyaIndirme.AdresAsync(JS, "kur-agent.ps1", url);
            if (basladi) ShowToast("Kurulum scripti indiriliyor...");
        }
        catch (Exception ex) { ShowToast("Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex)); }
        finally { _downloading = false; StateHasChanged(); }
    }

    /// <summary>
    /// Every page message goes through here. When AkisMesaji.Tahmin returns "hata", the message is
    /// shown as an error notification; any other result shows it as a success.
    /// </summary>
    private void ShowToast(string msg)
    {
        if (AkisMesaji.Tahmin(msg) == "hata") Bildirim.Hata(msg); else Bildirim.Basari(msg);
    }
}
