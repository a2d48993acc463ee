/*
 * Backs a Blazor page with two tabs: live sessions fetched from the server API, and rules that cap
 * concurrent sessions, including a default rule. Initialization and the tab query parameters pick
 * which tab loads, and each switch fetches that tab's data again. Every server call opens a
 * short-lived client from ApiClient and deserializes the JSON into the private DTOs below. Loading
 * flags are set and cleared around each call, with StateHasChanged so the waiting state renders.
 * Session actions (drop, cleanup) and rule actions (create, toggle, delete) report through one
 * shared status message that clears itself after three seconds, then reload the affected list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Components.Pages;

public partial class SessionControl
{
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    // Sol menü bayrağı: ?tab=active / ?tab=rules. ?t= nonce'ı, aynı sekmeye yeniden gelindiğinde de
    // sekme geçişinin uygulanmasını sağlar; aynı anahtar ikinci kez uygulanmaz.
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }
    [SupplyParameterFromQuery(Name = "t")]
    public string? TabNonce { get; set; }
    /// <summary>
    /// The tab and nonce pair last acted on, compared in OnParametersSetAsync so the same
    /// navigation is not applied twice.
    /// </summary>
    private string? _appliedTabKey;

    protected override async Task OnParametersSetAsync()
    {
        // For example, tab=rules with t=5 gives "rules|5". A later link with t=6 gives a different
        // key, so the tab is applied again even though TabQuery did not change. A re-render with
        // the same parameters returns early.
        string key = TabQuery + "|" + TabNonce;
        // An empty TabQuery keeps the current tab. An unknown value is still stored as applied but
        // matches no case.
        if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey) return;
        _appliedTabKey = key;
        switch (TabQuery)
        {
            case "active":
                // Without the permission the switch is skipped, and _tab and the loaded data stay
                // as they were.
                if (Auth.HasPermission("sessions.view")) await SwitchToActive();
                break;
            case "rules":
                if (Auth.HasPermission("sessions.rules.view")) await SwitchToRules();
                break;
        }
    }

    // Sekme
    private string _tab = "active"; // "active" | "rules"

    // Aktif oturumlar
    private List<ActiveSessionDto> _activeSessions = [];
    private bool _loadingSessions;
    private string _sessionSearch = "";
    /// <summary>
    /// A blank search returns the loaded list itself. Otherwise it builds a new list of sessions
    /// whose username, machine name or IP matches through AramaMetni.Icerir. It is recomputed on
    /// every access.
    /// </summary>
    private List<ActiveSessionDto> FilteredSessions
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_sessionSearch)) return _activeSessions;
            return _activeSessions.Where(s =>
                AramaMetni.Icerir(s.Username, _sessionSearch) ||
                AramaMetni.Icerir(s.MachineName, _sessionSearch) ||
                AramaMetni.Icerir(s.IpAddress, _sessionSearch)).ToList();
        }
    }
    /// <summary>
    /// Set for the duration of DropSession so the view can mark that row; null when no drop is
    /// running.
    /// </summary>
    private string? _droppingSession; // dropKey ("agentId:sessionId")

    // oturum kuralları
    private List<SessionRuleDto> _rules = [];
    private bool _loadingRules;
    private List<string> _visibleOUs = [];
    private bool _loadingOUs;

    // yeni kural formu
    private string _newRuleType = "user";
    private string _newTargetName = "";
    private int _newMaxSessions = 1;
    private string _newDescription = "";
    private string? _ruleError;

    // geride bırakılan DB oturumlarının topluca temizlenmesi
    private bool _cleaning;
    private string? _statusMessage;
    private bool _statusIsError;

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fill the PascalCase DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

    protected override async Task OnInitializedAsync()
    {
        // Rolün yalnızca Oturum Kuralları yetkisi varsa doğrudan kural sekmesiyle aç; gizli sekmede takılmasın.
        if (!Auth.HasPermission("sessions.view") && Auth.HasPermission("sessions.rules.view"))
        {
            _tab = "rules";
            // The rules and the OU list are requested at the same time, and the method waits for
            // both.
            await Task.WhenAll(LoadRules(), LoadVisibleOUs());
        }
        else
        {
            await LoadActiveSessions();
        }
    }

    private async Task SwitchToActive()
    {
        _tab = "active";
        await LoadActiveSessions();
    }

    private async Task SwitchToRules()
    {
        _tab = "rules";
        await Task.WhenAll(LoadRules(), LoadVisibleOUs());
    }

    // ==================== AKTİF OTURUMLAR ====================

    private async Task LoadActiveSessions()
    {
        _loadingSessions = true;
        // Rendering before the await shows the loading state while the request is pending.
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.GetAsync("api/SessionRule/active-sessions");
            // On a failure status or an exception the previous list is kept rather than cleared,
            // and the flag is reset either way.
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                _activeSessions = JsonSerializer.Deserialize<List<ActiveSessionDto>>(json, _jsonOpts) ?? [];
            }
        }
        catch { }
        _loadingSessions = false;
        StateHasChanged();
    }

    // ==================== KURALLAR ====================

    private async Task LoadRules()
    {
        _loadingRules = true;
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.GetAsync("api/SessionRule");
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                _rules = JsonSerializer.Deserialize<List<SessionRuleDto>>(json, _jsonOpts) ?? [];
            }
        }
        catch { }
        _loadingRules = false;
        StateHasChanged();
    }

    /// <summary>
    /// Fills the OU list used on the rules tab. Failures keep the previous list.
    /// </summary>
    private async Task LoadVisibleOUs()
    {
        _loadingOUs = true;
        try
        {
            using var client = ApiClient.Create();
            var resp = await client.GetAsync("api/AdUser/ad-ous");
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                _visibleOUs = JsonSerializer.Deserialize<List<string>>(json, _jsonOpts) ?? [];
            }
        }
        catch { }
        _loadingOUs = false;
    }

    /// <summary>OU=Sube,OU=OrnekBelediye,DC=x -> OrnekBelediye > Sube</summary>
    private string FormatOU(string ou)
    {
        if (string.IsNullOrEmpty(ou))
            return ou;

        // Parts not starting with OU=, such as DC parts, are dropped, and the text after the last
        // '=' of each OU part is kept. The list is reversed so the outermost OU comes first. A
        // name with no OU parts returns the input unchanged.
        var parts = ou.Split(',');
        var ouParts = parts.Where(p => p.TrimStart().StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
                           .Select(p => p.Split('=').Last().Trim());
        var formatted = string.Join(" > ", ouParts.Reverse());
        return string.IsNullOrEmpty(formatted) ? ou : formatted;
    }

    private async Task CreateRule()
    {
        _ruleError = null;

        // Only the default rule may have an empty target. It is always sent with the fixed
        // "__default__" target name.
        if (_newRuleType != "default" && string.IsNullOrWhiteSpace(_newTargetName))
        {
            _ruleError = "Hedef adı boş olamaz.";
            return;
        }

        using var client = ApiClient.Create();
        var payload = new
        {
            ruleType = _newRuleType,
            targetName = _newRuleType == "default" ? "__default__" : _newTargetName.Trim(),
            maxSessions = _newMaxSessions,
            description = _newDescription
        };

        // On failure the server's response body is shown as the form error. On success the form is
        // reset, except for the rule type.
        var resp = await client.PostAsJsonAsync("api/SessionRule", payload);
        if (resp.IsSuccessStatusCode)
        {
            _newTargetName = "";
            _newDescription = "";
            _newMaxSessions = 1;
            await ShowStatus("Kural eklendi.", false);
            await LoadRules();
        }
        else
        {
            _ruleError = await resp.Content.ReadAsStringAsync();
        }
    }

    private async Task ToggleRule(SessionRuleDto rule)
    {
        using var client = ApiClient.Create();
        // Sends every field back as listed, with only isActive inverted.
        var payload = new
        {
            ruleType = rule.RuleType,
            targetName = rule.TargetName,
            maxSessions = rule.MaxSessions,
            description = rule.Description,
            isActive = !rule.IsActive
        };
        await ApiYanit.Dogrula(client.PutAsJsonAsync($"api/SessionRule/{rule.Id}", payload));
        // Reloads so the list shows the server's state after the change.
        await LoadRules();
    }

    private async Task DeleteRule(SessionRuleDto rule)
    {
        // Nothing is sent unless the confirmation returns true.
        var onay = await SilmeOnayi.SorAsync(JS, "Kural silinsin mi?", null, "Evet, sil");
        if (!onay) return;

        using var client = ApiClient.Create();
        await ApiYanit.Dogrula(client.DeleteAsync($"api/SessionRule/{rule.Id}"));
        await ShowStatus("Kural silindi.", false);
        await LoadRules();
    }

    // ==================== KULLANICI DETAY POP-UP'I ====================

    // Seçili kullanıcı (ekran adı) — null iken modal kapalı. Oturumları zaten listede olduğu için yalnız AD
    // bilgisi sunucudan çekilir. Yerel hesap (BILGISAYAR\yönetici gibi) için AD çağrısı hiç yapılmaz.
    private string? _modalUser;
    private bool _modalYerel;
    private bool _modalLoading;
    private UserDetailDto? _modalDetail;
    private List<ActiveSessionDto> _modalSessions = [];

    /// <summary>Boş değer yerine "—" gösterir.</summary>
    private static string Dash(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v;
    /// <summary>
    /// Minute precision with a dash for null. FormatTime further down shows seconds and uses a
    /// hyphen instead.
    /// </summary>
    private static string FormatDt(DateTimeOffset? dt) => dt is null ? "—" : dt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Opens the modal at once using sessions already loaded. AD details are then fetched only for
    /// non-local accounts.
    /// </summary>
    private async Task OpenUserModal(ActiveSessionDto secilen)
    {
        string kisi = secilen.Username;
        _modalUser = kisi;
        _modalYerel = secilen.YerelHesap;
        _modalLoading = true;
        _modalDetail = null;
        // Groups by Kimlik, not by the display name. All of one account's sessions on different
        // machines appear together.
        _modalSessions = _activeSessions.Where(s => s.Kimlik == secilen.Kimlik).ToList();
        StateHasChanged();

        if (!secilen.YerelHesap)
        {
            try
            {
                using var client = ApiClient.Create();
                // The name is escaped because account names may contain characters such as a
                // backslash. On any exception _modalDetail stays null and loading still ends.
                _modalDetail = await client.GetFromJsonAsync<UserDetailDto>($"api/SessionRule/user-detail/{Uri.EscapeDataString(kisi)}", _jsonOpts);
            }
            catch { }
        }

        _modalLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Clearing _modalUser is what closes the modal. The other fields are reset so the next open
    /// starts empty.
    /// </summary>
    private void CloseUserModal()
    {
        _modalUser = null;
        _modalDetail = null;
        _modalSessions = [];
    }

    // ==================== TOPLU TEMİZLEME ====================

    private async Task CleanupStaleSessions()
    {
        _cleaning = true;
        StateHasChanged();
        try
        {
            using var client = ApiClient.Create();
            // Posts with no body. On success it shows a status and reloads sessions. On failure
            // nothing is shown and only the flag is reset.
            var resp = await client.PostAsync("api/SessionLog/cleanup-stale", null);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                await ShowStatus("Eski oturumlar temizlendi.", false);
                await LoadActiveSessions();
            }
        }
        catch { }
        _cleaning = false;
        StateHasChanged();
    }

    private async Task ShowStatus(string message, bool isError)
    {
        _statusMessage = message;
        _statusIsError = isError;
        StateHasChanged();
        // The clear is not awaited. After 3 s it runs through InvokeAsync so the field change and
        // render happen on the component's dispatcher. Each call starts its own timer, so a
        // message shown at 2 s is cleared by the timer started at 0 s, at the 3 s mark.
        _ = Task.Delay(3000).ContinueWith(_ => InvokeAsync(() => { _statusMessage = null; StateHasChanged(); }));
    }

    private string FormatTime(DateTimeOffset? dt) => dt is null ? "-" : dt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    // ==================== DROP SESSION ====================

    private async Task DropSession(ActiveSessionDto session)
    {
        // Stays set through the pause and reload below, so the row stays marked until the list is
        // refreshed.
        _droppingSession = session.DropKey;
        StateHasChanged();

        try
        {
            using var client = ApiClient.Create();

            // Oturum numarası biliniyorsa gönderilir; bilinmiyorsa (0) null gider.
            var payload = new
            {
                agentId = session.AgentId,
                machineName = session.MachineName,
                username = session.Username,
                sessionId = session.SessionId > 0 ? (int?)session.SessionId : null
            };
            var resp = await client.PostAsJsonAsync("api/SessionRule/drop-session", payload);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<DropResultDto>(json, _jsonOpts);
                // The server's message is preferred. The fixed text is used when the body has no
                // message or deserializes to null.
                await ShowStatus(result?.Message ?? "Oturum düşürüldü.", false);
                // Waits 1.5 s before fetching the list again.
                await Task.Delay(1500);
                await LoadActiveSessions();
            }
            else
            {
                await ShowStatus("Oturum düşürülemedi.", true);
            }
        }
        catch
        {
            // Any exception during the request or the reload ends up here. The flag below is still
            // cleared.
            await ShowStatus("Bağlantı hatası.", true);
        }

        _droppingSession = null;
        StateHasChanged();
    }

    // ==================== DTOs ====================

    private sealed class ActiveSessionDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string Username { get; set; } = "";
        // Oturumun hesabı (ör. "BILGISAYAR\yönetici" ya da "DOMAIN\user").
        public string Hesap { get; set; } = "";
        /// <summary>Gruplama anahtarı: Hesap doluysa o, boşsa kullanıcı adının küçük harfli hali.</summary>
        public string Kimlik => !string.IsNullOrEmpty(Hesap) ? Hesap : Username.ToLowerInvariant();
        // Makinenin kendi yerel hesabıysa true; bu durumda AD'ye sorulmaz.
        public bool YerelHesap { get; set; }
        public int SessionId { get; set; }
        /// <summary>
        /// For example, agent "a1" with session 3 gives "a1:3". Sessions on one agent differ only
        /// by SessionId.
        /// </summary>
        public string DropKey => $"{AgentId}:{SessionId}";
        public DateTimeOffset? LastSeen { get; set; }
        public bool IsOnline { get; set; }
        public string SessionState { get; set; } = "";
    }

    /// <summary>
    /// One session rule as returned by the server. ToggleRule copies its fields back in the update
    /// payload.
    /// </summary>
    private sealed class SessionRuleDto
    {
        public int Id { get; set; }
        public string RuleType { get; set; } = "";
        public string TargetName { get; set; } = "";
        public int MaxSessions { get; set; }
        public string Description { get; set; } = "";
        public bool IsActive { get; set; }
        public string CreatedBy { get; set; } = "";
    }

    /// <summary>
    /// Message becomes the status text after a successful drop request.
    /// </summary>
    private sealed class DropResultDto
    {
        public bool Sent { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// AD details shown in the user modal. It stays null for local accounts or when the request
    /// fails.
    /// </summary>
    private sealed class UserDetailDto
    {
        public bool Found { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
        public string Email { get; set; } = "";
        public string DistinguishedName { get; set; } = "";
        public DateTimeOffset? LastLogon { get; set; }
        public DateTimeOffset? PasswordLastSet { get; set; }
        public bool IsEnabled { get; set; }
    }
}
