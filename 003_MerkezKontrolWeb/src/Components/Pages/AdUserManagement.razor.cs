/*
 * Code-behind for a Blazor page that lists directory user accounts from a server-side cache and
 * edits them through the server API. On startup it checks a permission, then loads cache
 * statistics and one page of users. The search, filter and paging fields feed SearchCache, which
 * builds a query string and replaces the list. Selecting a user loads full detail into
 * _selectedUser and copies the editable fields into the _edit buffers, which SaveUserChanges sends
 * back. Enabling, disabling and password reset use two steps: a Request method fills the confirm
 * state and stores a callback, and the Confirmed method clears _confirmAction and posts the
 * change.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class AdUserManagement
{
    /// <summary>
    /// Every request method calls ApiClient.Create for a new client instead of keeping one in a
    /// field.
    /// </summary>
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// _message and _messageSuccess hold the page-level banner set by ShowMessage. Feedback inside
    /// the user detail view uses _modalMessage instead.
    /// </summary>
    private string _message = "";
    private bool _saving;
    private bool _messageSuccess;

    // Selected user
    private AdUserDto? _selectedUser;
    /// <summary>
    /// These edit buffers are filled from _selectedUser by SelectUser and RefreshUser and read by
    /// SaveUserChanges. Changing them does not change _selectedUser until the next refresh.
    /// </summary>
    private string _editDisplayName = "";
    private string _editEmail = "";
    private string _editDepartment = "";
    private string _editTitle = "";
    private string _editPhone = "";
    /// <summary>
    /// The password fields survive between actions and are cleared only after a successful reset.
    /// </summary>
    private string _newPassword = "";
    private string _confirmPassword = "";
    private string _modalMessage = "";
    private bool _modalMessageSuccess;

    // Cache
    private string _cacheSearchTerm = "";
    /// <summary>
    /// A null or empty filter leaves its parameter out of the query. Any other value is sent as it
    /// stands as status, loginFilter or pwdFilter.
    /// </summary>
    private string? _statusFilter = "";
    private string? _loginFilter = "";
    private string? _pwdFilter = "";
    /// <summary>
    /// _cacheTotal is the stats total for the whole cache. _filteredTotal is the match count for
    /// the current query and drives paging.
    /// </summary>
    private int _cacheTotal;
    private int _filteredTotal;
    private List<CacheUserDto> _cacheUsers = new();
    private DateTime? _cacheLastSync;
    private bool _syncing;
    private bool _cacheLoading;
    private int _currentPage = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Example: 120 matches with a page size of 50 gives Ceiling(2.4) = 3 pages. Zero matches gives
    /// 1, so paging always has at least one page.
    /// </summary>
    private int _totalPages => _filteredTotal > 0 ? (int)Math.Ceiling((double)_filteredTotal / _pageSize) : 1;

    /// <summary>
    /// _confirmAction is non-null while a confirmation is pending ("toggle" or "resetpw"). It is
    /// cleared by the confirmed handler or by CancelConfirm, and _confirmCallback holds the handler
    /// to run.
    /// </summary>
    private string? _confirmAction;
    private string _confirmTitle = "";
    private string _confirmBody = "";
    private Func<Task>? _confirmCallback;

    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is requested, and the list and stats stay empty.
        if (!Auth.HasPermission("adusers.view")) return;

        await LoadCacheStats();
        await SearchCache();
    }

    /// <summary>
    /// The server's Page value overwrites _currentPage, so the page number shown is the one the
    /// server actually returned.
    /// </summary>
    private sealed class CachePagedResult
    {
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public List<CacheUserDto> Users { get; set; } = new();
    }

    /// <summary>
    /// Used when the term or filters change, so a narrower query does not ask for a page past its
    /// end.
    /// </summary>
    private async Task ResetPageAndSearch()
    {
        _currentPage = 1;
        await SearchCache();
    }

    private async Task GoToPage(int page)
    {
        _currentPage = page;
        await SearchCache();
    }

    /// <summary>
    /// Builds a window of up to seven page numbers around the current page, clipped to
    /// 1.._totalPages. Example: current page 5 of 6 gives start 2 and end 6, so pages 2 to 6.
    /// </summary>
    private List<int> GetPageNumbers()
    {
        var pages = new List<int>();
        var start = Math.Max(1, _currentPage - 3);
        var end = Math.Min(_totalPages, _currentPage + 3);
        for (var i = start; i <= end; i++) pages.Add(i);
        return pages;
    }

    // ── Cache Methods ──

    private async Task LoadCacheStats()
    {
        // Any failure is swallowed, so the stats keep their previous values.
        try
        {
            var http = ApiClient.Create();
            var stats = await http.GetFromJsonAsync<CacheStatsDto>("api/AdUser/cache/stats");
            if (stats != null)
            {
                _cacheTotal = stats.Total;
                _cacheLastSync = stats.LastSync;
            }
        }
        catch { }
    }

    private async Task SearchCache()
    {
        _cacheLoading = true;
        try
        {
            var http = ApiClient.Create();
            var queryParams = new List<string>();
            // Only the free-text term is escaped, and a whitespace-only term is left out.
            if (!string.IsNullOrWhiteSpace(_cacheSearchTerm))
                queryParams.Add($"q={Uri.EscapeDataString(_cacheSearchTerm)}");
            if (!string.IsNullOrEmpty(_statusFilter))
                queryParams.Add($"status={_statusFilter}");
            if (!string.IsNullOrEmpty(_loginFilter))
                queryParams.Add($"loginFilter={_loginFilter}");
            if (!string.IsNullOrEmpty(_pwdFilter))
                queryParams.Add($"pwdFilter={_pwdFilter}");
            // Page and size are always sent. Example: term "ali" on page 2 gives
            // "api/AdUser/cache?q=ali&page=2&pageSize=50".
            queryParams.Add($"page={_currentPage}");
            queryParams.Add($"pageSize={_pageSize}");
            var url = "api/AdUser/cache?" + string.Join("&", queryParams);
            var resp = await http.GetAsync(url);
            if (resp.IsSuccessStatusCode)
            {
                var rawJson = await resp.Content.ReadAsStringAsync();
                // Two response shapes are accepted. A bare JSON array is taken as the full unpaged
                // result: its count becomes the filtered total and the page resets to 1. Anything
                // else is read as a CachePagedResult.
                if (rawJson.TrimStart().StartsWith("["))
                {
                    var legacy = System.Text.Json.JsonSerializer.Deserialize<List<CacheUserDto>>(rawJson,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    _cacheUsers = legacy ?? new();
                    _filteredTotal = _cacheUsers.Count;
                    _currentPage = 1;
                }
                else
                {
                    var result = System.Text.Json.JsonSerializer.Deserialize<CachePagedResult>(rawJson,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A JSON null body leaves the previous list and totals in place.
                    if (result != null)
                    {
                        _cacheUsers = result.Users ?? new();
                        _filteredTotal = result.TotalCount;
                        _currentPage = result.Page;
                    }
                }
            }
        }
        catch { }
        // This is reached after any exception as well, because the catch swallows everything. A
        // failed request leaves the previous list on screen.
        _cacheLoading = false;
    }

    /// <summary>
    /// Converts to local time and formats as day.month.year with a 24-hour clock. Null gives "—".
    /// </summary>
    private static string FormatDate(DateTimeOffset? dt) => dt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";

    /// <summary>
    /// On success the row object is updated in place rather than reloaded, so the list shows the
    /// change without another search.
    /// </summary>
    private async Task DisableUserFromCache(CacheUserDto user)
    {
        try
        {
            var http = ApiClient.Create();
            var resp = await http.PostAsJsonAsync($"api/AdUser/{user.Username}/toggle", new { enabled = false });
            if (resp.IsSuccessStatusCode)
            {
                user.IsEnabled = false;
                ShowMessage($"{user.DisplayName} pasif edildi", true);
            }
            else
            {
                ShowMessage("Kullanıcı pasif edilemedi", false);
            }
        }
        catch
        {
            ShowMessage("İşlem başarısız", false);
        }
    }

    private async Task EnableUserFromCache(CacheUserDto user)
    {
        try
        {
            var http = ApiClient.Create();
            var resp = await http.PostAsJsonAsync($"api/AdUser/{user.Username}/toggle", new { enabled = true });
            if (resp.IsSuccessStatusCode)
            {
                user.IsEnabled = true;
                ShowMessage($"{user.DisplayName} aktif edildi", true);
            }
            else
            {
                ShowMessage("Kullanıcı aktif edilemedi", false);
            }
        }
        catch
        {
            ShowMessage("İşlem başarısız", false);
        }
    }

    /// <summary>
    /// StateHasChanged runs before the first await so the syncing state renders at once. The
    /// finally block clears it even when the sync fails.
    /// </summary>
    private async Task TriggerSync()
    {
        _syncing = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // Dogrula wraps the pending post. Any exception raised while awaiting it is reported
            // by the catch below.
            await MerkezKontrol.Web.Services.ApiYanit.Dogrula(http.PostAsync("api/AdUser/sync", null));
            ShowMessage("AD senkronizasyonu başlatıldı, birkaç dakika sürebilir.", true);
            // After a fixed 3-second wait, stats and the current page are reloaded. The message
            // says the sync can take minutes, so this reload may still show earlier data.
            await Task.Delay(3000);
            await LoadCacheStats();
            await SearchCache();
        }
        catch (Exception ex) { ShowMessage($"Sync hatası: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", false); }
        finally { _syncing = false; StateHasChanged(); }
    }

    /// <summary>
    /// Only Enter starts a search, and it resets to page 1. Other keys do nothing.
    /// </summary>
    private async Task HandleCacheKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await ResetPageAndSearch();
    }

    // ── User Detail ──

    private async Task SelectUser(string username)
    {
        // Clears the previous user's modal message before the fetch.
        _modalMessage = "";
        try
        {
            var http = ApiClient.Create();
            var resp = await http.GetAsync($"api/AdUser/{Uri.EscapeDataString(username)}");
            if (resp.IsSuccessStatusCode)
            {
                // _selectedUser is replaced only on a success status. On failure the banner, not
                // the modal message, reports the error.
                _selectedUser = await resp.Content.ReadFromJsonAsync<AdUserDto>();
                if (_selectedUser != null)
                {
                    _editDisplayName = _selectedUser.DisplayName;
                    _editEmail = _selectedUser.Email;
                    _editDepartment = _selectedUser.Department;
                    _editTitle = _selectedUser.Title;
                    _editPhone = _selectedUser.Phone;
                }
            }
            else
                ShowMessage($"Kullanıcı bilgisi alınamadı. {await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(resp)}", false);
        }
        catch (Exception ex) { ShowMessage($"Hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", false); }
    }

    /// <summary>
    /// Returns at once when no user is selected.
    /// </summary>
    private async Task SaveUserChanges()
    {
        if (_selectedUser == null) return;
        _saving = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // All five fields are always sent under PascalCase keys, including empty strings.
            var payload = new Dictionary<string, string>
            {
                ["DisplayName"] = _editDisplayName,
                ["Email"] = _editEmail,
                ["Department"] = _editDepartment,
                ["Title"] = _editTitle,
                ["Phone"] = _editPhone
            };
            var response = await http.PutAsJsonAsync($"api/AdUser/{Uri.EscapeDataString(_selectedUser.Username)}", payload);
            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // Errors from the refresh are ignored, so a save the server accepted still reports
                // success.
                try { await RefreshUser(_selectedUser.Username); } catch { }
                ShowModalMessage("Kullanıcı bilgileri güncellendi.", true);
            }
            else
                ShowModalMessage($"Güncellenemedi. {await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(response)}", false);
        }
        catch (Exception ex) { ShowModalMessage($"Hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", false); }
        // Placed after the catch, so it runs on both success and failure.
        _saving = false;
        StateHasChanged();
    }

    /// <summary>
    /// Same fetch as SelectUser but silent on failure. A body that deserializes to null sets
    /// _selectedUser to null, just as CloseModal does.
    /// </summary>
    private async Task RefreshUser(string username)
    {
        try
        {
            var http = ApiClient.Create();
            var resp = await http.GetAsync($"api/AdUser/{Uri.EscapeDataString(username)}");
            if (resp.IsSuccessStatusCode)
            {
                _selectedUser = await resp.Content.ReadFromJsonAsync<AdUserDto>();
                if (_selectedUser != null)
                {
                    _editDisplayName = _selectedUser.DisplayName;
                    _editEmail = _selectedUser.Email;
                    _editDepartment = _selectedUser.Department;
                    _editTitle = _selectedUser.Title;
                    _editPhone = _selectedUser.Phone;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Only prepares the confirmation. No request is sent until the stored callback runs, and the
    /// wording depends on the current IsEnabled.
    /// </summary>
    private void RequestToggleUser()
    {
        if (_selectedUser == null) return;
        var action = _selectedUser.IsEnabled ? "devre dışı bırakmak" : "etkinleştirmek";
        _confirmTitle = _selectedUser.IsEnabled ? "Kullanıcıyı Devre Dışı Bırak" : "Kullanıcıyı Etkinleştir";
        _confirmBody = $"{_selectedUser.DisplayName} ({_selectedUser.Username}) kullanıcısını {action} istediğinize emin misiniz?";
        _confirmAction = "toggle";
        _confirmCallback = ToggleUserConfirmed;
    }

    private async Task ToggleUserConfirmed()
    {
        if (_selectedUser == null) return;
        _confirmAction = null;
        _saving = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // The username is captured before the awaits so the refresh targets the same account.
            var savedUsername = _selectedUser.Username;
            // Sends the opposite of IsEnabled as read before the call.
            var resp = await http.PostAsJsonAsync($"api/AdUser/{Uri.EscapeDataString(savedUsername)}/toggle", new { enabled = !_selectedUser.IsEnabled });
            if (resp.IsSuccessStatusCode)
            {
                // The message is chosen before RefreshUser replaces _selectedUser. Example:
                // IsEnabled false means the account was just enabled, so "etkinleştirildi".
                var msg = !_selectedUser.IsEnabled ? "etkinleştirildi" : "devre dışı bırakıldı";
                try { await RefreshUser(savedUsername); } catch { }
                ShowModalMessage($"Kullanıcı başarıyla {msg}.", true);
            }
            else
            {
                var errBody = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(resp);
                // Falls back to a fixed text when HataMesaji returns null.
                ShowModalMessage(errBody ?? "İşlem yapılamadı.", false);
            }
        }
        catch (Exception ex) { ShowModalMessage($"Hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", false); }
        _saving = false;
        StateHasChanged();
    }

    private void RequestResetPassword()
    {
        if (_selectedUser == null) return;
        // Validation happens before the confirmation step. An empty or whitespace password, or a
        // mismatch under exact string comparison, shows a modal message and leaves the confirm
        // state untouched.
        if (string.IsNullOrWhiteSpace(_newPassword))
        {
            ShowModalMessage("Şifre boş olamaz.", false);
            return;
        }
        if (_newPassword != _confirmPassword)
        {
            ShowModalMessage("Şifreler eşleşmiyor.", false);
            return;
        }
        _confirmTitle = "Şifre Sıfırla";
        _confirmBody = $"{_selectedUser.DisplayName} ({_selectedUser.Username}) kullanıcısının şifresini sıfırlamak istediğinize emin misiniz?";
        _confirmAction = "resetpw";
        _confirmCallback = ResetPasswordConfirmed;
    }

    private async Task ResetPasswordConfirmed()
    {
        if (_selectedUser == null) return;
        _confirmAction = null;
        _saving = true;
        StateHasChanged();
        try
        {
            var http = ApiClient.Create();
            // The password is posted as a JSON newPassword property.
            var resp = await http.PostAsJsonAsync($"api/AdUser/{Uri.EscapeDataString(_selectedUser.Username)}/reset-password", new { newPassword = _newPassword });
            if (resp.IsSuccessStatusCode)
            {
                ShowModalMessage($"{_selectedUser.Username} şifresi sıfırlandı.", true);
                // Both fields are cleared only on success, so after a failure the entries remain
                // for a retry.
                _newPassword = _confirmPassword = "";
            }
            else
            {
                var errBody = await resp.Content.ReadAsStringAsync();
                ShowModalMessage($"Şifre sıfırlama hatası: {errBody}", false);
            }
        }
        catch (Exception ex) { ShowModalMessage($"Hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", false); }
        _saving = false;
        StateHasChanged();
    }

    /// <summary>
    /// Clearing the callback as well means a later confirmation cannot run a stale handler.
    /// </summary>
    private void CancelConfirm()
    {
        _confirmAction = null;
        _confirmCallback = null;
    }

    // ── Helpers ──

    private void ShowMessage(string msg, bool success) { _message = msg; _messageSuccess = success; }

    private void ShowModalMessage(string msg, bool success) { _modalMessage = msg; _modalMessageSuccess = success; }

    /// <summary>
    /// Leaves the edit buffers and password fields as they are. SelectUser overwrites the edit
    /// buffers but not the passwords.
    /// </summary>
    private void CloseModal() { _selectedUser = null; _modalMessage = ""; }

    // ── DTOs ──

    private sealed class AdUserDto
    {
        /// <summary>
        /// Full detail from api/AdUser/{username}. Only the five editable strings are copied into
        /// the edit buffers.
        /// </summary>
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsEnabled { get; set; }
        public DateTimeOffset? LastLogon { get; set; }
        public DateTimeOffset? AccountExpires { get; set; }
        public DateTimeOffset? PasswordLastSet { get; set; }
        public bool PasswordNeverExpires { get; set; }
        public string DistinguishedName { get; set; } = "";
        public string OuPath { get; set; } = "";
        public List<string> Groups { get; set; } = new();
    }

    private sealed class CacheUserDto
    {
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a row whose JSON lacks the property shows as enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public DateTimeOffset? LastLogon { get; set; }
        public DateTimeOffset? PasswordLastSet { get; set; }
        public DateTime LastSyncedAt { get; set; }
    }

    private sealed class CacheStatsDto
    {
        /// <summary>
        /// Total counts every cached user regardless of filters. LastSync stays null when the
        /// response gives no value.
        /// </summary>
        public int Total { get; set; }
        public DateTime? LastSync { get; set; }
    }
}
