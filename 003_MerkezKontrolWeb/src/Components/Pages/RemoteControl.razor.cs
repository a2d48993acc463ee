/*
 * Renders the remote-desktop entry page for one agent and adds that agent to the remote session
 * tabs, but only after the device's consent status has been checked. After each render,
 * OnAfterRenderAsync looks up the machine name and asks the server whether consent is needed. If
 * no consent is needed, the tab is added straight away. Otherwise a consent panel is shown, and
 * GrantConsentAndConnect asks the device user over the hub. The answer arrives later through the
 * OnUserConsent event handler, which either adds the tab or shows the refusal. The _abone flag
 * makes sure that handler is subscribed once and removed at most once, in GoBack or Dispose.
 */
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// AgentId comes from this route segment, so a different agent id in the URL reuses the same
/// component instance with a new parameter value.
/// </summary>
[Route("/remote/{AgentId}")]
[RemoteControl.ServerRenderMode]
public class RemoteControl : ComponentBase, IDisposable
{
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private RemoteSessionService RemoteSessions { get; set; } = default!;

    [Parameter] public string AgentId { get; set; } = string.Empty;

    // KVKK rızası (ozel_cihaz kategorisindeki gruba girmiş cihaz)
    private bool _consentRequired;
    private bool _consentGranted;                  // kullanıcı consent'i verince true
    private List<string> _consentGroups = [];
    private bool _waitingForUserConsent;           // kullanıcı ekranında onay bekleniyor
    private bool _userDenied;                      // kullanıcı REDDETTİ

    private string _islenen = ""; private bool _tabAdded; // işlenmiş AgentId+query parametresi anahtarı
    private string _machineName = "";              // makinenin gerçek adı (NetBIOS) — sekme başlığı için

    /// <summary>
    /// Shown in the default consent panel after a failed connect or consent request;
    /// GrantConsentAndConnect clears it at the start of each attempt.
    /// </summary>
    private string _onayHatasi = "";

    /// <summary>True ise sekme açılır açılmaz dosya yöneticisi görünümü
    /// (?fileonly=true).</summary>
    [SupplyParameterFromQuery(Name = "fileonly")]
    public bool FileOnly { get; set; }

    /// <summary>True ise sekme açılır açılmaz kamera izleme görünümü (?izle=true).</summary>
    [SupplyParameterFromQuery(Name = "izle")]
    public bool Izle { get; set; }

    /// <summary>
    /// Tracks whether OnUserConsent is attached to the hub event, so that it is added once and
    /// removed at most once.
    /// </summary>
    private bool _abone;

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff output between renders;
    /// each branch uses its own range and they must stay constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Auth.HasPermission("agents.remote"))
        {
            builder.AddMarkupContent(0, "<div class=\"badge badge-danger\" style=\"display:block; padding:10px 16px; border-radius:8px; margin:24px; font-size:.85rem;\">Uzak masaüstü erişim yetkiniz yok.</div>");
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(3, "Uzak Masaustu - ");
            title.AddContent(4, AgentId);
        }));
        builder.CloseComponent();

        // While consent is pending, only the title and this panel render. Waiting and denied never
        // both hold: GrantConsentAndConnect clears denied before waiting, and OnUserConsent clears
        // waiting before it sets denied.
        if (_consentRequired && !_consentGranted)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "display:flex; align-items:center; justify-content:center; height:80vh;");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "me-section");
            builder.AddAttribute(9, "style", "max-width:500px; width:100%;");
            builder.AddMarkupContent(10, "<div class=\"me-section-header\" style=\"background:rgba(239,68,68,.1); color:var(--danger-text);\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:6px;\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path></svg>\n                KVKK Onay Gerekli\n            </div>\n            ");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "me-section-body padded");
            builder.AddAttribute(13, "style", "padding:24px; text-align:center;");
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "style", "margin-bottom:16px; color:var(--text-secondary);");
            builder.AddMarkupContent(16, "\n                    Bu cihaz KVKK kapsaminda korunan bir gruba ait: ");
            builder.OpenElement(17, "strong");
            builder.AddContent(18, string.Join(", ", _consentGroups));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");
            builder.AddMarkupContent(20, "<p style=\"margin-bottom:24px; color:var(--text-secondary); font-size:.85rem;\">\n                    Uzak baglanti baslatmak icin yetkili onayi gereklidir.\n                </p>");

            if (_waitingForUserConsent)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "style", "display:flex; flex-direction:column; align-items:center; gap:12px;");
                builder.AddMarkupContent(23, "<div class=\"spinner\" style=\"width:32px; height:32px; border:3px solid rgba(255,255,255,.2); border-top-color:var(--accent); border-radius:50%; animation:spin 1s linear infinite;\"></div>\n                        ");
                builder.AddMarkupContent(24, "<p style=\"color:var(--text-secondary); font-size:.9rem;\">Kullanıcı ekranında onay bekleniyor...</p>\n                        ");
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn btn-secondary");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddMarkupContent(28, "İptal");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_userDenied)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "style", "display:flex; flex-direction:column; align-items:center; gap:12px;");
                builder.AddMarkupContent(31, "<p style=\"color:var(--danger-text); font-weight:600;\">Kullanıcı bağlantıyı reddetti</p>\n                        ");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "style", "display:flex; gap:12px;");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "class", "btn btn-secondary");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddMarkupContent(37, "Geri Dön");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\n                            ");
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "class", "btn btn-primary");
                // Retrying after a refusal sends a new consent request to the device user through
                // the same path as the first attempt.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GrantConsentAndConnect));
                builder.AddContent(42, "Tekrar Dene");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                if (!string.IsNullOrEmpty(_onayHatasi))
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "style", "margin-bottom:14px; padding:10px 12px; border-radius:8px;\n                                    background:rgba(239,68,68,.10); border:1px solid rgba(239,68,68,.35);\n                                    color:var(--danger-text); font-size:.85rem; text-align:left;");
                    builder.AddMarkupContent(45, "\n                            Bağlantı başlatılamadı — ");
                    builder.AddContent(46, _onayHatasi);
                    builder.CloseElement();
                }
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "style", "display:flex; gap:12px; justify-content:center;");
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "btn btn-secondary");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddMarkupContent(52, "Geri Dön");
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                        ");
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "class", "btn btn-primary");
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GrantConsentAndConnect));
                builder.AddMarkupContent(57, "Onaylıyorum, Bağlan");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The spinner shows until AddTabAndActivate runs; after that only the page title is
        // rendered, since the session itself is shown as a tab.
        if (!_tabAdded)
        {
            builder.AddMarkupContent(58, "<div style=\"display:flex; align-items:center; justify-content:center; height:80vh;\"><div class=\"spinner\" style=\"width:32px; height:32px; border:3px solid rgba(255,255,255,.2); border-top-color:var(--accent); border-radius:50%; animation:spin 1s linear infinite;\"></div></div>");
        }
    }

    public void Dispose()
    {
        // Checking _abone avoids detaching twice after GoBack has already detached the handler.
        if (_abone) HubService.OnUserConsentResponse -= OnUserConsent;
        _abone = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Returns before the key is recorded, so an unauthorized render never triggers the
        // lookups.
        if (!Auth.HasPermission("agents.remote")) return;
        // For agent "A1" opened with ?izle=true, the key is "A1|False|True". Renders caused by
        // this method's own StateHasChanged calls produce the same key and return at once, so the
        // lookups run once per distinct agent and query combination.
        var anahtar = $"{AgentId}|{FileOnly}|{Izle}";
        if (anahtar == _islenen) return;
        _islenen = anahtar;
        // A changed key on a later render means new parameters on the same instance, so the
        // previous agent's consent state and tab flag are cleared before starting again.
        if (!firstRender)
        {
            _consentRequired = false;
            _consentGranted = false;
            _consentGroups = [];
            _waitingForUserConsent = false;
            _userDenied = false;
            _tabAdded = false;
            _machineName = "";
        }
        if (!_abone)
        {
            HubService.OnUserConsentResponse += OnUserConsent;
            _abone = true;
        }

        try
        {
            var http = ApiClient.Create();
            // Cihazın gerçek adı (NetBIOS) → sekme başlığı makineyle eşleşsin
            try
            {
                // A failed name lookup is ignored. _machineName then stays empty, and the agent id
                // is used as the tab label.
                var ajan = await http.GetFromJsonAsync<AgentInfoDto>($"api/Agents/{AgentId}");
                if (ajan != null) _machineName = ajan.MachineName;
            }
            catch { }
            var check = await http.GetFromJsonAsync<ConsentCheckResult>($"api/DeviceGroup/check-consent/{AgentId}");

            // A null response counts as consent required. For example, NeedsConsent=true with
            // HasConsent=false opens the panel, while NeedsConsent=false adds the tab directly.
            if (check == null || (check.NeedsConsent && !check.HasConsent))
            {
                _consentRequired = true;
                // Groups may be absent from the JSON, in which case the group list shown in the
                // panel is empty.
                _consentGroups = check?.Groups?.ToList() ?? [];
                StateHasChanged();
                return;
            }
        }
        catch
        {
            // Rıza durumu doğrulanamadı → onay akışı üzerinden devam et
            _consentRequired = true;
            _consentGroups = [];
            StateHasChanged();
            return;
        }

        // Reached only when consent is not needed or has already been given on the server.
        AddTabAndActivate();
    }

    /// <summary>Sekmeyi ekle + odakla (RemoteSessionService'e devreder).</summary>
    private void AddTabAndActivate()
    {
        // The fourth argument is true only when Izle is set without FileOnly; otherwise it is
        // null. For example, FileOnly=true with Izle=true passes true and null.
        RemoteSessions.AddSession(AgentId, string.IsNullOrEmpty(_machineName) ? AgentId : _machineName,
            FileOnly, !FileOnly && Izle ? true : null);
        _tabAdded = true;
        StateHasChanged();
    }

    /// <summary>Kullanıcı ekranında consent ver → bağlanmaya devam et.</summary>
    private async Task GrantConsentAndConnect()
    {
        _userDenied = false;
        _onayHatasi = "";
        // Shows the waiting spinner before the hub connect is awaited, so the user sees progress
        // during the connect.
        _waitingForUserConsent = true;
        StateHasChanged();
        try
        {
            var bagli = await HubService.ConnectAsync();
            if (!bagli)
            {
                _waitingForUserConsent = false;
                // When SonHata is empty the message ends with a period; otherwise the hub's error
                // is appended after a colon.
                _onayHatasi = "Sunucuya bağlanılamadı" +
                    (string.IsNullOrEmpty(HubService.SonHata) ? "." : ": " + HubService.SonHata);
                StateHasChanged();
                return;
            }
            // Only sends the request. The approval or refusal comes back later through
            // OnUserConsent, so the spinner stays up until then.
            await HubService.RequestUserConsent(AgentId, Auth.CurrentUser?.DisplayName ?? "IT Admin");
        }
        catch (Exception ex)
        {
            _waitingForUserConsent = false;
            // HubException messages are passed to HataCevirici.Turkce alone; any other exception
            // is prefixed with its type name, such as "HttpRequestException: ...".
            _onayHatasi = ex is HubException ? HataCevirici.Turkce(ex)
                : ex.GetType().Name + ": " + HataCevirici.Turkce(ex);
            StateHasChanged();
        }
    }

    /// <summary>Kullanıcı consent sonucu geldi.</summary>
    private void OnUserConsent(string agentId, bool approved)
    {
        // The hub event fires for every agent, so responses for other agents' requests are ignored
        // here.
        if (agentId != AgentId) return;

        _waitingForUserConsent = false;
        if (approved)
        {
            _consentGranted = true;
            // The event can arrive outside the component's dispatcher, so the tab addition and
            // re-render are marshalled through InvokeAsync. Setting _consentGranted first makes
            // the next render skip the consent panel.
            InvokeAsync(() =>
            {
                AddTabAndActivate();
            });
        }
        else
        {
            _userDenied = true;
            InvokeAsync(StateHasChanged);
        }
    }

    private void GoBack()
    {
        // Detaching here and clearing _abone keeps a late consent answer from adding a tab after
        // the user has left, and keeps Dispose from detaching again.
        HubService.OnUserConsentResponse -= OnUserConsent;
        _abone = false;
        RemoteSessions.DetayAc(AgentId, string.IsNullOrEmpty(_machineName) ? AgentId : _machineName);
    }

    // Sunucu yanıtlarıyla uyumlu küçük DTO'lar.
    private sealed class ConsentCheckResult
    {
        /// <summary>
        /// Together with HasConsent, this decides whether the consent panel opens; see
        /// OnAfterRenderAsync.
        /// </summary>
        public bool NeedsConsent { get; set; }
        public bool HasConsent { get; set; }
        public IEnumerable<string>? Groups { get; set; }
    }

    /// <summary>
    /// Only MachineName is read from the agent response; other JSON properties are not bound.
    /// </summary>
    private sealed class AgentInfoDto
    {
        public string MachineName { get; set; } = "";
    }

    /// <summary>
    /// Referenced by the attribute on the class to fix the render mode to InteractiveServer.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

}
