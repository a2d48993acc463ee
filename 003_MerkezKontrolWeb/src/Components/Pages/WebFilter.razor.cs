/*
 * Runs an interactive, server-rendered page for managing web access rules, the computer groups
 * those rules target or exempt, and each computer's reported filtering status, all through JSON
 * calls to an HTTP API. After the first render it restores the auth cookie from browser storage
 * and calls LoadData, which fetches facilities, groups and rules, and fetches status rows only
 * when the status tab is open. Every successful save, toggle, delete or membership change calls
 * LoadData again, so the tables redraw from fresh server data. The rule and group editors work on
 * copies held in the _ed* and _gr* fields until Save, and the members dialog and computer picker
 * are driven by _memberGroup. The render tree is built by hand with literal sequence numbers, and
 * the query parameters tab and t can switch tabs even while the page is already open.
 */
using System.Net;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Served at /web-filter. The nested ServerRenderModeAttribute applied below selects
/// InteractiveServer, so the event handlers and the API calls they make run on the server.
/// </summary>
[Route("/web-filter")]
[ServerRenderMode]
public class WebFilter : ComponentBase
{
    /// <summary>
    /// Starts true so the first render shows the spinner instead of empty tables; LoadData clears
    /// it when its fetches end, whether they succeed or fail.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds "rules", "groups" or "status". BuildRenderTree treats any value other than the first
    /// two as the status tab.
    /// </summary>
    private string _tab = "rules";
    /// <summary>
    /// Replaced wholesale by each LoadData; the groups tab also scans it to list which rules use
    /// each group.
    /// </summary>
    private List<RuleDto> _rules = new();
    private List<GroupDto> _groups = new();
    /// <summary>
    /// Filled only when LoadData runs while _tab is "status", so on the other tabs it can be empty
    /// or left over from an earlier visit.
    /// </summary>
    private List<StatusDto> _status = new();
    /// <summary>
    /// Id of the rule row that currently shows the inline "Silinsin mi?" Yes/No prompt; null means
    /// no row does. Because it is a single value, setting it on one row clears the prompt on any
    /// other row.
    /// </summary>
    private int? _confirmDeleteId;

    // Kural düzenleyici
    private bool _showEditor;
    /// <summary>
    /// Shared by rule saves, group saves and membership changes. While true it disables the Save
    /// buttons and the per-member remove buttons, which keeps a second request from starting before
    /// the first finishes.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Null means the editor creates a rule through POST; a value means SaveRule sends a PUT to
    /// rules/{id}. It also picks the dialog title.
    /// </summary>
    private int? _editId;
    private string _edName = "";
    /// <summary>
    /// Holds "block" or "allow", the same strings as the select's option values, so the binder
    /// round-trips them unchanged.
    /// </summary>
    private string _edAction = "block";
    /// <summary>
    /// Raw textarea text. It is sent unchanged both to the validate endpoint and in the save body;
    /// splitting it into patterns is left to the server.
    /// </summary>
    private string _edPatterns = "";
    /// <summary>
    /// Facility list from api/Facility. When it is empty, the facility selector in the editor and
    /// the "Tüm tesisler" badge in the rules table are not rendered.
    /// </summary>
    private List<TesisKisaDto> _tesisler = new();
    /// <summary>
    /// When true, SaveRule sends an empty target list and the editor hides the target chips;
    /// exclusions are still sent.
    /// </summary>
    private bool _edApplyToAll;
    /// <summary>
    /// 0 stands for all facilities: SaveRule turns it into a null facilityId, and OpenEdit turns a
    /// null FacilityId back into 0.
    /// </summary>
    private int _edTesisId;
    /// <summary>
    /// Fetches the facility list on its own. Any exception or a null body leaves an empty list
    /// instead of reaching LoadData's catch, so a failing facility call never keeps groups and
    /// rules from loading.
    /// </summary>
    private async Task TesisleriYukle()
    {
        try
        {
            // Every call gets its client from ApiClient.Create, the same source CreateClient uses.
            var liste = await ApiClient.Create()
                .GetFromJsonAsync<List<TesisKisaDto>>("api/Facility");
            _tesisler = liste ?? new List<TesisKisaDto>();
        }
        catch
        {
            _tesisler = new List<TesisKisaDto>();
        }
    }
    /// <summary>
    /// Group id sets for the editor. GroupChips toggles them in place, and each set's chips are
    /// disabled for ids already in the other, so a group cannot be both targeted and exempted
    /// through the chips.
    /// </summary>
    private HashSet<int> _edTargets = new();
    private HashSet<int> _edExcludes = new();
    /// <summary>
    /// Default for new rules; OpenEdit overwrites it with the rule's IsEnabled.
    /// </summary>
    private bool _edEnabled = true;
    /// <summary>
    /// One entry per pattern from the validate endpoint, listed under the textarea. It is cleared
    /// when the patterns are blank or when validation fails.
    /// </summary>
    private List<ValidationDto> _validation = new();
    /// <summary>
    /// Textarea placeholder. The samples are joined with '\n' so each one shows on its own line,
    /// matching the one-address-per-line input format.
    /// </summary>
    private static readonly string _adresOrnegi = string.Join('\n',
        "*hdfilmcehennemi*", "*fullhdfilmizlesene*", "youtube.com", "https://www.site.com/sayfa");

    // Grup editörü
    private bool _showGroupEditor;
    /// <summary>
    /// Null means SaveGroup POSTs a new group; a value means PUT to groups/{id}.
    /// </summary>
    private int? _groupEditId;
    private string _grName = "";
    private string _grDescription = "";
    /// <summary>
    /// Same value as GroupColors[0], which OpenGroupEditor uses for new groups.
    /// </summary>
    private string _grColor = "#3b82f6";
    /// <summary>
    /// Group-table counterpart of _confirmDeleteId: one row at a time shows the Yes/No prompt.
    /// </summary>
    private int? _confirmDeleteGroupId;
    /// <summary>
    /// Swatch palette for the group editor, listed in display order. The first entry is the default
    /// color for new groups.
    /// </summary>
    private static readonly string[] GroupColors =
        { "#3b82f6", "#ef4444", "#f59e0b", "#10b981", "#8b5cf6", "#ec4899", "#64748b" };

    // Grup üyeleri + Bilgisayar Seç yöntemi
    private GroupDto? _memberGroup;
    /// <summary>
    /// Search text for the members dialog. OpenMembers resets it, and it is bound with oninput so
    /// the list filters on every keystroke.
    /// </summary>
    private string _memberFilter = "";
    /// <summary>
    /// Only has an effect while _memberGroup is set, because BuildRenderTree requires both before
    /// it renders the picker.
    /// </summary>
    private bool _showPicker;
    private bool _pickerLoading;
    /// <summary>
    /// Agent list for the picker. It is built on the first OpenPicker and reused after that, so
    /// agents added later do not appear until the component is recreated. An empty result is
    /// fetched again on the next open, because the cache check is Count == 0.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    /// <summary>
    /// Distinct non-empty domain names, sorted, passed to the picker as its Domains parameter.
    /// </summary>
    private List<string> _pickerDomains = new();

    /// <summary>
    /// Every API call in this page goes through here or through ApiClient.Create directly.
    /// </summary>
    private HttpClient CreateClient()
    {
        return ApiClient.Create();
    }

    /// <summary>
    /// Gates every editing control: new, edit, delete, toggle and the membership buttons. Viewing
    /// is gated separately by "webfilter.view" in BuildRenderTree. Server refusals still surface
    /// through ReadError's 403 message.
    /// </summary>
    private bool CanManage => Auth.HasPermission("webfilter.manage");

    /// <summary>
    /// The tab to open from the query string: "rules", "groups" or "status". Other values are
    /// ignored by OnParametersSetAsync.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>Bilgisayar detayından "Kural uygulanıyor" açılırken sayfa zaten açık olsa da
    /// sekmeyi değiştirmek için: tab + yeni nonce ile gelir (parametre değişimi tetikler).</summary>
    [SupplyParameterFromQuery(Name = "t")]
    public string? TabNonce { get; set; }

    /// <summary>
    /// Last tab|nonce pair already applied. It stops repeated parameter sets with the same query
    /// from overriding the tab the user has since clicked.
    /// </summary>
    private string? _appliedTabKey;

    /// <summary>
    /// Applies ?tab= only when the tab and nonce pair differs from the last one applied. Example:
    /// ?tab=status&amp;t=a and then ?tab=status&amp;t=b give different keys, so the status tab
    /// opens and reloads again; a second set with t=b is ignored.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Concatenating with a separator keeps a missing nonce distinct from a different one. For
        // example "status|" and "status|x" are different keys.
        var key = TabQuery + "|" + TabNonce;
        // With no tab parameter nothing changes, and the page stays on its default or current tab.
        if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey)
            return;
        // Recorded before the switch, so an unknown tab value is also marked as handled and is not
        // retried.
        _appliedTabKey = key;
        switch (TabQuery)
        {
            case "rules":
            case "groups":
                // Rules and groups are fetched on every load, so switching to them needs no extra
                // request.
                _tab = TabQuery;
                break;
            case "status":
                // The status rows are only fetched while _tab is "status", so this goes through
                // ShowStatusTab to set the tab and then reload.
                await ShowStatusTab();
                break;
        }
    }

    /// <summary>
    /// Loading waits for the first interactive render because the cookie is read from browser
    /// storage through JS interop. After that, every reload comes from user actions or query
    /// changes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders skip this. Without the check every re-render would trigger a full reload.
        if (!firstRender)
            return;

        // Only runs when the auth service has no cookie yet, for example on a fresh circuit after
        // a browser refresh. In that case the stored cookie is restored before any API call.
        if (string.IsNullOrEmpty(Auth.AuthCookie))
        {
            try
            {
                // The stored cookie is read under the "auth_cookie" key.
                var cookie = await LocalStorage.GetAsync("auth_cookie");
                // An empty or missing cookie leaves the auth state as it is. LoadData then runs
                // anyway, and failures show as toasts or 403 messages.
                if (!string.IsNullOrEmpty(cookie))
                {
                    Auth.SetCookie(cookie);
                    // Runs after SetCookie so the restore attempt uses the cookie just read.
                    await Auth.TryRestoreSessionAsync();
                }
            }
            catch { }
        }

        // Runs whether or not a session was restored. Any failure inside the restore block was
        // swallowed so that the page still loads.
        await LoadData();
    }

    /// <summary>
    /// Reloads facilities, groups, rules and, on the status tab only, status rows. Calls run one
    /// after another on one client. If a call throws, the lists fetched before it keep their new
    /// values, the rest keep old ones, and a toast reports the translated error.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        // Forces the spinner to render before the first await. Callers are event handlers and
        // OnAfterRenderAsync, and none of them would otherwise re-render until the whole method
        // finishes.
        StateHasChanged();
        try
        {
            var client = CreateClient();
            // Facility errors are absorbed inside TesisleriYukle, so they never reach the catch
            // below.
            await TesisleriYukle();
            _groups = await client.GetFromJsonAsync<List<GroupDto>>("api/WebFilter/groups") ?? new();
            // Swaps the open members dialog to the fresh copy of the same group, so its member
            // list and count reflect the change just made. If the group no longer exists,
            // FirstOrDefault gives null and the dialog closes.
            if (_memberGroup != null)
                _memberGroup = _groups.FirstOrDefault(g => g.Id == _memberGroup.Id);
            _rules = await client.GetFromJsonAsync<List<RuleDto>>("api/WebFilter/rules") ?? new();
            // Status is fetched only for the visible status tab, which keeps reloads on the other
            // tabs to three requests.
            if (_tab == "status")
                _status = await client.GetFromJsonAsync<List<StatusDto>>("api/WebFilter/status") ?? new();
        }
        catch (Exception ex) { ShowToast("Yüklenemedi: " + HataCevirici.Turkce(ex), "error"); }
        // Reached on both success and failure, because the catch above handles every exception.
        _loading = false;
        StateHasChanged();
    }

    // ---- Gruplar ----

    private void OpenGroupEditor(GroupDto? g)
    {
        // Called with null for "+ Yeni Grup", which clears the fields and falls back to the first
        // palette color; with a group it copies that group's values for editing.
        _groupEditId = g?.Id;
        _grName = g?.Name ?? "";
        _grDescription = g?.Description ?? "";
        _grColor = g?.Color ?? GroupColors[0];
        _showGroupEditor = true;
    }

    /// <summary>
    /// Creates or updates a group from the editor fields. On a non-success response it shows the
    /// server's error and leaves the dialog open with the user's input. On success it closes the
    /// dialog and reloads.
    /// </summary>
    private async Task SaveGroup()
    {
        _saving = true;
        try
        {
            // Anonymous object serialized with camelCase names; the server reads name, description
            // and color.
            var body = new { name = _grName, description = _grDescription, color = _grColor };
            var client = CreateClient();
            // The choice depends only on _groupEditId: null posts to the collection, and a value
            // PUTs to that group's URL.
            var resp = _groupEditId == null
                ? await client.PostAsJsonAsync("api/WebFilter/groups", body)
                : await client.PutAsJsonAsync($"api/WebFilter/groups/{_groupEditId}", body);
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            // The dialog closes before the reload, so the spinner is shown without the editor on
            // top.
            _showGroupEditor = false;
            ShowToast("Grup kaydedildi", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Deletes a group after the inline Yes click. The success toast says the group was also
    /// removed from rules; this page does no rule cleanup itself and simply reloads.
    /// </summary>
    private async Task DeleteGroup(GroupDto g)
    {
        // Cleared before the request so the row loses its Yes/No prompt even if the delete fails.
        _confirmDeleteGroupId = null;
        try
        {
            var resp = await CreateClient().DeleteAsync($"api/WebFilter/groups/{g.Id}");
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            ShowToast("Grup silindi ve kurallardan çıkarıldı", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
    }

    /// <summary>Gruptaki bilgisayarlar: seçim penceresi (işaretle ekle/çıkar) + listeden tek tek çıkarma.</summary>
    private void OpenMembers(GroupDto g)
    {
        // Opens the members dialog by setting _memberGroup; BuildRenderTree renders the dialog
        // whenever that is non-null. The filter is reset and any picker left open from another
        // group is closed.
        _memberGroup = g;
        _memberFilter = "";
        _showPicker = false;
    }

    /// <summary>
    /// Shows the computer picker, fetching api/Agents on the first use only. A failed fetch shows a
    /// toast and leaves the picker closed; the flag that disables the button is cleared in every
    /// case.
    /// </summary>
    private async Task OpenPicker()
    {
        _pickerLoading = true;
        // Renders "Bilgisayarlar yükleniyor..." on the disabled button before the possibly slow
        // agent request.
        StateHasChanged();
        try
        {
            // The cache check: a non-empty list is reused without a request.
            if (_pickerItems.Count == 0)
            {
                var agents = await CreateClient().GetFromJsonAsync<List<AgentDto>>("api/Agents") ?? new();
                // Null domains become "" and are then dropped, so machines without a domain add no
                // entry. Example: ["b", null, "a", "b"] gives ["a", "b"].
                _pickerDomains = agents.Select(a => a.DomainName ?? "").Where(d => d.Length > 0).Distinct()
                    .OrderBy(d => d).ToList();
                // Maps each agent to a picker row keyed by AgentId, which is the same id that
                // membership saves and PreSelected use. A Status of 0 is shown as offline; any
                // other value is shown as online.
                _pickerItems = agents.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Subtitle = a.IpAddress,
                    Group = a.DomainName ?? "",
                    HasAgent = true,
                    IsOnline = a.Status != 0,
                    Badge = a.Status != 0 ? "Cevrimici" : "Cevrimdisi",
                    BadgeClass = a.Status != 0 ? "badge-success" : "",
                    Version = a.AgentVersion
                }).ToList();
            }
            // Set only after a successful load. BuildRenderTree also requires _memberGroup before
            // it renders the picker.
            _showPicker = true;
        }
        catch (Exception ex) { ShowToast("Bilgisayar listesi alınamadı: " + HataCevirici.Turkce(ex), "error"); }
        finally { _pickerLoading = false; }
    }

    /// <summary>
    /// Receives the picker's full checked set and PUTs it as the group's membership. Boxes the user
    /// unticked drop out of the set. The server's Added and Removed counts are reported in a toast.
    /// </summary>
    private async Task SavePickerSelection(HashSet<string> selected)
    {
        // The picker closes before the request, so it disappears even when the save fails.
        _showPicker = false;
        // Copied to a local first, because LoadData below replaces _memberGroup.
        var g = _memberGroup;
        // With no open group there is nothing to save to.
        if (g == null) return;
        _saving = true;
        try
        {
            var resp = await CreateClient()
                .PutAsJsonAsync($"api/WebFilter/groups/{g.Id}/members", selected.ToList());
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            // A missing or null body becomes zero counts in the toast, through the ?? 0 fallbacks.
            var sonuc = await resp.Content.ReadFromJsonAsync<SetResult>();
            ShowToast($"{g.Name}: {sonuc?.Added ?? 0} eklendi, {sonuc?.Removed ?? 0} çıkarıldı", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Removes one computer from the open group after a confirmation prompt. A "no" answer or a
    /// closed dialog returns before any request is made.
    /// </summary>
    private async Task RemoveMember(MemberDto m)
    {
        // The confirmation is asked through SilmeOnayi with the injected JS runtime; only a true
        // answer continues.
        var onay = await SilmeOnayi.SorAsync(JS, "Bilgisayar gruptan çıkarılsın mı?",
            "İşlem hemen uygulanır.", "Evet, çıkar");
        if (!onay) return;
        // Read after the await, so if the dialog closed while the prompt was open, the removal is
        // skipped.
        var g = _memberGroup;
        if (g == null) return;
        _saving = true;
        try
        {
            var resp = await CreateClient()
                .DeleteAsync($"api/WebFilter/groups/{g.Id}/members/{Uri.EscapeDataString(m.AgentId)}");
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            ShowToast($"{m.MachineName} gruptan çıkarıldı", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// The status tab needs its own fetch, because LoadData only requests status rows when _tab is
    /// "status". This is why the tab is set before the reload.
    /// </summary>
    private async Task ShowStatusTab()
    {
        _tab = "status";
        await LoadData();
    }

    /// <summary>Verilen küme için grup seçim chip'leri (tıklayınca aç/kapat).
    /// disabled= diğer kümede seçili olan gruplar: aynı grup hem uygulanan hem hariç tutulan olamaz.</summary>
    private RenderFragment GroupChips(HashSet<int> selected, HashSet<int> disabled) => builder =>
    {
        // Sequence numbers inside the loop are the same literals on every pass, as the render tree
        // diff expects for repeated content.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; gap:6px; flex-wrap:wrap;");
        foreach (var g in _groups)
        {
            // on controls the tinted selected look and the check mark; dis controls the disabled
            // attribute and the faded look.
            var on = selected.Contains(g.Id);
            var dis = disabled.Contains(g.Id);
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-sm");
            builder.AddAttribute(4, "disabled", dis);
            // For a selected chip the group color is used for the border and text, and the same
            // color with two hex digits appended for the background. This gives an eight-digit CSS
            // color, a translucent tint, and it assumes Color is in six-digit #rrggbb form.
            builder.AddAttribute(5, "style", "font-size:.78rem; padding:3px 10px; border:1px solid "
                + (on ? g.Color : "var(--border-color)") + "; background:"
                + (on ? g.Color + "22" : "transparent") + "; color:"
                + (on ? g.Color : "var(--text-secondary)") + "; " + (dis ? "opacity:.35;" : ""));
            // The lambda captures selected and this pass's g, so each chip toggles its own id in
            // the set it was built for. The EventCallback re-renders the component afterwards.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () =>
            {
                ToggleIn(selected, g.Id);
            }));
            builder.AddContent(7, on ? "✓ " : "");
            builder.AddContent(8, g.Name);
            builder.AddContent(9, " ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "style", "opacity:.7;");
            // Shows the group's AgentCount as reported by the server, not the size of the editor
            // selection.
            builder.AddContent(12, "(" + g.AgentCount + ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Adds id if it is missing and removes it if present, using Remove's return value so only one
    /// lookup is needed. Example: {2,5} with 5 gives {2}; {2,5} with 7 gives {2,5,7}.
    /// </summary>
    private static void ToggleIn(HashSet<int> set, int id)
    {
        if (!set.Remove(id)) set.Add(id);
    }

    /// <summary>
    /// Turns rule group ids into groups for display, keeping their order. An id with no loaded
    /// group becomes a grey placeholder named "#id (silinmiş)". For example, a missing id 9 shows
    /// as "#9 (silinmiş)".
    /// </summary>
    private IEnumerable<GroupDto> GroupsFor(IEnumerable<int> ids)
    {
        return ids.Select(id =>
            _groups.FirstOrDefault(g => g.Id == id)
            ?? new GroupDto { Id = id, Name = $"#{id} (silinmiş)", Color = "#64748b" });
    }

    // ---- Kurallar ----

    private void OpenNew()
    {
        // Resets every editor field so nothing from the last edited rule carries over. Fresh
        // HashSets are created instead of clearing the old ones.
        _editId = null;
        _edName = "";
        _edAction = "block";
        _edPatterns = "";
        _edApplyToAll = false;
        _edTesisId = 0;
        // New instances, so any earlier chip render still holding the old sets cannot change this
        // rule's selection.
        _edTargets = new HashSet<int>();
        _edExcludes = new HashSet<int>();
        _edEnabled = true;
        _validation = new List<ValidationDto>();
        _showEditor = true;
    }

    /// <summary>
    /// Loads a rule into the editor. Group lists are copied into new sets, so chip clicks do not
    /// touch the RuleDto in _rules; Cancel therefore discards changes without a reload. It then
    /// validates the existing patterns so their badges show at once.
    /// </summary>
    private async Task OpenEdit(RuleDto r)
    {
        _editId = r.Id;
        _edName = r.Name;
        _edAction = r.Action;
        _edPatterns = r.Patterns;
        _edApplyToAll = r.ApplyToAll;
        // A null facility is mapped to 0, the "Tüm tesisler" option value in the select.
        _edTesisId = r.FacilityId ?? 0;
        _edTargets = new HashSet<int>(r.TargetGroupIds);
        _edExcludes = new HashSet<int>(r.ExcludeGroupIds);
        _edEnabled = r.IsEnabled;
        // Cleared before the dialog opens, so results for the previous rule never appear, even
        // briefly, while validation runs.
        _validation = new List<ValidationDto>();
        _showEditor = true;
        // Awaited after _showEditor is set. The await is also the point where the dialog can
        // render first, before the results arrive.
        await ValidatePatterns();
    }

    /// <summary>
    /// Asks the server to check _edPatterns and stores the per-pattern result. Blank input clears
    /// the list without a request. Any failure, including a body that is not a result list, also
    /// leaves an empty list, so validation never blocks editing.
    /// </summary>
    private async Task ValidatePatterns()
    {
        if (string.IsNullOrWhiteSpace(_edPatterns))
        {
            _validation = new List<ValidationDto>();
            return;
        }
        try
        {
            var resp = await CreateClient()
                .PostAsJsonAsync("api/WebFilter/validate", new { patterns = _edPatterns });
            // The body is read without checking the status code; a non-list body throws, and the
            // catch below handles it.
            _validation = await resp.Content.ReadFromJsonAsync<List<ValidationDto>>() ?? new();
        }
        catch { _validation = new(); }
    }

    /// <summary>
    /// Creates or updates the rule from the editor fields. A non-success response shows the server
    /// error and keeps the dialog open. Success closes it and reloads, so the table shows the
    /// server's saved version.
    /// </summary>
    private async Task SaveRule()
    {
        _saving = true;
        // Renders "Kaydediliyor..." and the disabled button before the request starts.
        StateHasChanged();
        try
        {
            // Body sent to the server. A facility of 0 becomes null, meaning all facilities.
            // Targets are emptied when the rule applies to all computers, even if chips were
            // ticked before the switch. Exclusions are always sent.
            var body = new
            {
                name = _edName,
                action = _edAction,
                isEnabled = _edEnabled,
                patterns = _edPatterns,
                applyToAll = _edApplyToAll,
                facilityId = _edTesisId == 0 ? (int?)null : _edTesisId,
                targetGroupIds = _edApplyToAll ? new List<int>() : _edTargets.ToList(),
                excludeGroupIds = _edExcludes.ToList()
            };
            var client = CreateClient();
            // The same body goes to POST for a new rule or to PUT rules/{id} for an edit.
            var resp = _editId == null
                ? await client.PostAsJsonAsync("api/WebFilter/rules", body)
                : await client.PutAsJsonAsync($"api/WebFilter/rules/{_editId}", body);
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            // Closed only after a success status, so on failure the user's input stays in place
            // for correction.
            _showEditor = false;
            ShowToast("Kural kaydedildi, bilgisayarlara gönderiliyor", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
        finally { _saving = false; StateHasChanged(); }
    }

    /// <summary>
    /// Flips a rule's enabled state on the server with an empty POST. The checkbox's new value is
    /// not sent; the reload redraws the checkbox from the server's state.
    /// </summary>
    private async Task ToggleRule(RuleDto r)
    {
        try
        {
            var resp = await CreateClient().PostAsync($"api/WebFilter/rules/{r.Id}/toggle", null);
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
    }

    /// <summary>
    /// Deletes a rule after the inline Yes click and reloads on success. Errors leave the row in
    /// the table.
    /// </summary>
    private async Task DeleteRule(RuleDto r)
    {
        // Cleared before the request, so the prompt goes away whatever the result.
        _confirmDeleteId = null;
        try
        {
            var resp = await CreateClient().DeleteAsync($"api/WebFilter/rules/{r.Id}");
            if (!resp.IsSuccessStatusCode)
            {
                ShowToast(await ReadError(resp), "error");
                return;
            }
            ShowToast("Kural silindi", "success");
            await LoadData();
        }
        catch (Exception ex) { ShowToast("Hata: " + HataCevirici.Turkce(ex), "error"); }
    }

    /// <summary>
    /// Turns a failed response into a message for the toast. 403 gets a fixed permission message.
    /// Otherwise the JSON "error" field is used when present, and the fallback is the status code
    /// and reason, for example "Hata: 500 Internal Server Error".
    /// </summary>
    private static async Task<string> ReadError(HttpResponseMessage resp)
    {
        // Checked before the body is read, so a 403 never depends on the body's format.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            return "Bu işlem için yetkiniz yok.";
        try
        {
            // Non-JSON bodies such as HTML error pages throw here and fall through to the generic
            // message.
            var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
            if (!string.IsNullOrEmpty(err?.Error)) return err.Error;
        }
        catch { }
        return $"Hata: {(int)resp.StatusCode} {resp.ReasonPhrase}";
    }

    /// <summary>
    /// Maps an agent's DNS or browser status string to badge markup. "off" and "" both show a dash.
    /// Unknown values are HTML-encoded before they are wrapped in MarkupString, so a value like
    /// "a&lt;b" shows as text instead of markup.
    /// </summary>
    private static MarkupString StatusBadge(string status)
    {
        switch (status)
        {
            case "on":
                return new MarkupString("<span class=\"badge badge-success\" style=\"font-size:.7rem;\">Aktif</span>");
            case "off":
            case "":
                return new MarkupString("<span style=\"color:var(--text-muted);\">—</span>");
            case "skipped-server":
                return new MarkupString("<span class=\"badge\" style=\"font-size:.7rem; background:rgba(100,116,139,.15); color:var(--text-secondary);\" title=\"Sunucu işletim sistemlerinde DNS değiştirilmez\">Sunucu (atlandı)</span>");
            case "error":
                return new MarkupString("<span class=\"badge badge-danger\" style=\"font-size:.7rem;\">Hata</span>");
            default:
                return new MarkupString(System.Net.WebUtility.HtmlEncode(status));
        }
    }

    /// <summary>
    /// The active tab gets the accent underline and bold text; the others get a transparent
    /// underline of the same width, so the labels do not shift when the tab changes.
    /// </summary>
    private string TabStyle(string tab)
    {
        return _tab == tab
            ? "background:transparent; border:none; border-bottom:2px solid var(--accent); border-radius:0; color:var(--accent-text); font-weight:600; padding:8px 14px;"
            : "background:transparent; border:none; border-bottom:2px solid transparent; border-radius:0; color:var(--text-secondary); padding:8px 14px;";
    }

    /// <summary>
    /// Routes to the notification service by type. Any value other than "error", "warning" or
    /// "info", including "success", falls to the success style.
    /// </summary>
    private void ShowToast(string message, string type)
    {
        switch (type)
        {
            case "error": Bildirim.Hata(message); break;
            case "warning": Bildirim.Uyari(message); break;
            case "info": Bildirim.Bilgi(message); break;
            default: Bildirim.Basari(message); break;
        }
    }

    // ---- Sayfa düzeni ----

    private const string OverlayStyle =
        "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;";
    /// <summary>
    /// Footer row used by both editor dialogs: buttons are aligned to the right with an 8px gap.
    /// </summary>
    private const string FooterStyle =
        "padding:14px 20px; border-top:1px solid var(--border-color); display:flex; justify-content:flex-end; gap:8px;";
    private const string LabelMarkupStart =
        "<label style=\"font-size:.8rem; font-weight:500; display:block; margin-bottom:4px;\">";
    /// <summary>
    /// Deliberately ends at "text-align:", so each header cell appends "left;" or "center;" to
    /// complete the declaration.
    /// </summary>
    private const string ThStyle = "padding:10px 12px; text-align:";
    /// <summary>
    /// Opens thead and its row but not a cell. Each table appends its own th cells and the closing
    /// "&lt;/tr&gt;&lt;/thead&gt;".
    /// </summary>
    private const string HeadRowStart =
        "<thead><tr style=\"background:var(--bg-hover); border-bottom:1px solid var(--border-color);\">";

    /// <summary>
    /// Hand-written render tree: title, permission gate, header, tab bar, the active tab's content,
    /// and then any open dialogs. Every sequence number is a fixed literal, and numbers differ
    /// between conditional branches so the diff can match elements across renders. New markup needs
    /// new literals, not computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is set before the permission check, so users without view rights still
        // get a tab title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "İnternet Erişim Kuralları - ");
            title.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without view permission only the message is rendered. The early return also skips the
        // dialogs and tab content.
        if (!Auth.HasPermission("webfilter.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:16px;");
        builder.OpenElement(7, "h2");
        builder.AddAttribute(8, "style", "margin:0; font-size:1.2rem;");
        builder.AddMarkupContent(9, "İnternet Erişim Kuralları ");
        builder.OpenComponent<SayfaNotu>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(12,
                "Bilgisayarlarda belirli sitelere erişimi engelleyen kurallar. Kurallar ortak "
                + "<b>gruplara</b> uygulanır; istenirse bir grup hariç tutulabilir.<br> Alan adı ve adres kuralları tarayıcı ilkesiyle, anahtar kelime kuralları bilgisayarın DNS'iyle uygulanır. "
                + "<b>Bilgisayar Durumu</b> kuralların hangi bilgisayarda uygulandığını gösterir. Açık bir tarayıcıda engellenen site, tarayıcı kapatılana kadar açık kalabilir; Windows Server bilgisayarlara kural uygulanmaz.");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        // The "Yeni Kural" button appears only for managers; OpenNew clears the editor fields.
        if (CanManage)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-primary");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
            builder.AddMarkupContent(18, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:4px;\"><path d=\"M12 5v14M5 12h14\"></path></svg>\n            Yeni Kural\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "style", "display:flex; gap:4px; margin-bottom:12px; border-bottom:1px solid var(--border-color);");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-sm");
        builder.AddAttribute(24, "style", TabStyle("rules"));
        // Switching between rules and groups only changes _tab, because both lists are already
        // loaded.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "rules"; }));
        builder.AddContent(26, $"Kurallar ({_rules.Count})");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-sm");
        builder.AddAttribute(32, "style", TabStyle("groups"));
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "groups"; }));
        builder.AddContent(34, $"Gruplar ({_groups.Count})");
        builder.CloseElement();
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn btn-sm");
        builder.AddAttribute(40, "style", TabStyle("status"));
        // The status tab goes through ShowStatusTab, which triggers a reload so its rows are
        // current.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowStatusTab));
        builder.AddContent(42, "Bilgisayar Durumu");
        builder.CloseElement();
        builder.CloseElement();

        // While loading, the spinner replaces the tab content. The dialogs below still render, so
        // an open editor stays visible during a reload.
        if (_loading)
            builder.AddMarkupContent(43, "<div class=\"card\" style=\"text-align:center; padding:40px;\"><div class=\"spinner\" style=\"width:28px; height:28px; border-width:3px; margin:0 auto;\"></div></div>");
        else if (_tab == "rules")
            RenderRulesTab(builder);
        else if (_tab == "groups")
            RenderGroupsTab(builder);
        else
            RenderStatusTab(builder);

        // Dialogs come after the tab content so their fixed overlays follow it in the markup. Each
        // is driven by its own flag or by _memberGroup.
        if (_showEditor)
            RenderRuleEditor(builder);
        if (_showGroupEditor)
            RenderGroupEditor(builder);
        if (_memberGroup != null)
            RenderMembersDialog(builder, _memberGroup);
        // The picker needs the members dialog's group as well. Closing that dialog by clearing
        // _memberGroup hides both.
        if (_showPicker && _memberGroup != null)
            RenderPicker(builder, _memberGroup);
    }

    /// <summary>
    /// Renders the rules card: an empty-state message or a table with one row per rule. A
    /// rule-independent explanation follows below the card.
    /// </summary>
    private void RenderRulesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card");
        builder.AddAttribute(46, "style", "padding:0; overflow:hidden;");
        // With no rules an empty-state text with a hint to "Yeni Kural" is shown instead of an
        // empty table.
        if (!_rules.Any())
        {
            builder.AddMarkupContent(47, "<div style=\"text-align:center; padding:60px; color:var(--text-muted);\">"
                + "<div style=\"font-size:2rem; margin-bottom:8px; opacity:.6;\">🌐</div>"
                + "<div style=\"font-size:.9rem;\">Henüz kural yok</div>"
                + "<div style=\"font-size:.8rem; margin-top:4px;\">\"Yeni Kural\" ile engellenecek siteleri ve hangi bilgisayar gruplarına uygulanacağını belirleyin.</div></div>");
        }
        else
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "overflow-x:auto;");
            builder.OpenElement(50, "table");
            builder.AddAttribute(51, "style", "width:100%; border-collapse:collapse; font-size:.85rem;");
            builder.AddMarkupContent(52, HeadRowStart
                + "<th style=\"" + ThStyle + "left;\">Durum</th>"
                + "<th style=\"" + ThStyle + "center;\">Eylem</th>"
                + "<th style=\"" + ThStyle + "left;\">Kural Adı</th>"
                + "<th style=\"" + ThStyle + "left;\">Adresler</th>"
                + "<th style=\"" + ThStyle + "left;\">Uygulanan</th>"
                + "<th style=\"" + ThStyle + "left;\">Hariç Tutulan</th>"
                + "<th style=\"" + ThStyle + "center;\">Bilgisayar</th>"
                + "<th style=\"" + ThStyle + "center;\">İşlem</th></tr></thead>");
            builder.OpenElement(53, "tbody");
            foreach (var r in _rules)
            {
                // Only '\n' separates entries here, and empty lines are dropped. A single line
                // holding comma-separated addresses therefore counts as one entry in this column.
                var patterns = r.Patterns.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                builder.OpenElement(54, "tr");
                // Disabled rules stay listed but are faded to 55% opacity.
                builder.AddAttribute(55, "style", "border-bottom:1px solid var(--border-color); " + (r.IsEnabled ? "" : "opacity:.55;"));

                builder.OpenElement(56, "td");
                builder.AddAttribute(57, "style", "padding:8px 12px;");
                // Managers get a live checkbox; everyone else sees only the Açık/Kapalı text.
                if (CanManage)
                {
                    builder.OpenElement(58, "label");
                    builder.AddAttribute(59, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
                    builder.AddAttribute(60, "title", "Kuralı aç/kapat");
                    builder.OpenElement(61, "input");
                    builder.AddAttribute(62, "type", "checkbox");
                    builder.AddAttribute(63, "checked", r.IsEnabled);
                    // The handler ignores the event value and asks the server to flip the state,
                    // so the box shows the server's result once LoadData re-renders.
                    builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleRule(r)));
                    builder.CloseElement();
                    builder.AddContent(66, r.IsEnabled ? "Açık" : "Kapalı");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(67, r.IsEnabled ? "Açık" : "Kapalı");
                }
                builder.CloseElement();

                builder.OpenElement(69, "td");
                builder.AddAttribute(70, "style", "padding:8px 12px; text-align:center;");
                // Only "allow" gets the green badge; any other action string is shown as a block.
                if (r.Action == "allow")
                    builder.AddMarkupContent(71, "<span class=\"badge badge-success\" style=\"font-size:.7rem;\">✓ İzin ver</span>");
                else
                    builder.AddMarkupContent(72, "<span class=\"badge badge-danger\" style=\"font-size:.7rem;\">⊘ Engelle</span>");
                builder.CloseElement();

                builder.OpenElement(74, "td");
                builder.AddAttribute(75, "style", "padding:8px 12px; font-weight:500;");
                builder.AddContent(76, r.Name);
                builder.CloseElement();

                builder.OpenElement(78, "td");
                builder.AddAttribute(79, "style", "padding:8px 12px; font-family:monospace; font-size:.78rem; color:var(--text-secondary);");
                // At most three patterns are shown. Example: five patterns show the first three
                // joined by ", ", followed by " +2".
                builder.AddContent(80, string.Join(", ", patterns.Take(3)));
                if (patterns.Length > 3)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "style", "font-family:inherit;");
                    builder.AddContent(83, " +" + (patterns.Length - 3));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(86, "td");
                builder.AddAttribute(87, "style", "padding:8px 12px;");
                // A rule tied to a facility shows its name. A rule without one shows the "all
                // facilities" warning badge, but only when facilities were loaded; with an empty
                // facility list neither badge appears.
                if (!string.IsNullOrEmpty(r.TesisAdi))
                {
                    builder.OpenElement(88, "div");
                    builder.OpenElement(89, "span");
                    builder.AddAttribute(90, "class", "badge");
                    builder.AddAttribute(91, "style", "font-size:.7rem; background:rgba(16,185,129,.15); color:var(--success-text);");
                    builder.AddContent(92, r.TesisAdi);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (_tesisler.Count > 0)
                {
                    builder.AddMarkupContent(93, "<div><span class=\"badge\" style=\"font-size:.7rem; background:rgba(245,158,11,.15); color:var(--warning-text);\" title=\"Bu kural bütün tesisleri etkiler\">Tüm tesisler</span></div>");
                }
                // Apply-to-all rules show one badge instead of their group list, matching
                // SaveRule, which sends no targets for them.
                if (r.ApplyToAll)
                {
                    builder.AddMarkupContent(94, "<span class=\"badge\" style=\"font-size:.7rem; background:rgba(59,130,246,.15); color:var(--accent-text);\">Tüm bilgisayarlar</span>");
                }
                else
                {
                    // Each target chip uses its group's color with appended alpha digits for the
                    // fill and border. Deleted groups come through GroupsFor as grey placeholders.
                    foreach (var target in GroupsFor(r.TargetGroupIds))
                    {
                        builder.OpenElement(95, "span");
                        builder.AddAttribute(96, "class", "badge");
                        builder.AddAttribute(97, "style", "font-size:.7rem; margin:1px; background:" + target.Color + "22; color:" + target.Color + "; border:1px solid " + target.Color + "55;");
                        builder.AddContent(98, target.Name);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.OpenElement(100, "td");
                builder.AddAttribute(101, "style", "padding:8px 12px;");
                // Exclusions use one neutral grey style whatever the group color, to set them
                // apart from targets.
                foreach (var excluded in GroupsFor(r.ExcludeGroupIds))
                {
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "badge");
                    builder.AddAttribute(104, "style", "font-size:.7rem; margin:1px; background:rgba(100,116,139,.15); color:var(--text-secondary);");
                    builder.AddContent(105, excluded.Name);
                    builder.CloseElement();
                }
                // A dash marks "no exclusions" so the cell is never blank.
                if (r.ExcludeGroupIds.Count == 0)
                    builder.AddMarkupContent(106, "<span style=\"color:var(--text-muted);\">—</span>");
                builder.CloseElement();

                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "style", "padding:8px 12px; text-align:center;");
                // Count of affected computers as the server reports it; this page does not compute
                // it.
                builder.AddContent(110, r.AffectedAgents);
                builder.CloseElement();

                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "style", "padding:8px 12px; text-align:center; white-space:nowrap;");
                if (CanManage)
                {
                    // Only the row whose id matches _confirmDeleteId shows Yes/No; Yes calls
                    // DeleteRule, and No just clears the id.
                    if (_confirmDeleteId == r.Id)
                    {
                        builder.AddMarkupContent(114, "<span style=\"font-size:.75rem; color:var(--danger-text); margin-right:4px;\">Silinsin mi?</span>\n");
                        builder.OpenElement(115, "button");
                        builder.AddAttribute(116, "class", "btn btn-sm");
                        builder.AddAttribute(117, "style", "padding:2px 8px; font-size:.75rem; background:var(--danger-fill); color:#fff;");
                        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRule(r)));
                        builder.AddContent(119, "Evet");
                        builder.CloseElement();
                        builder.AddMarkupContent(120, "\n");
                        builder.OpenElement(121, "button");
                        builder.AddAttribute(122, "class", "btn btn-sm");
                        builder.AddAttribute(123, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--text-secondary);");
                        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = null; }));
                        builder.AddContent(125, "Hayır");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(126, "button");
                        builder.AddAttribute(127, "class", "btn btn-sm");
                        builder.AddAttribute(128, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--accent-text);");
                        builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(r)));
                        builder.AddContent(130, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(131, "\n");
                        builder.OpenElement(132, "button");
                        builder.AddAttribute(133, "class", "btn btn-sm");
                        builder.AddAttribute(134, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--danger-text);");
                        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = r.Id; }));
                        builder.AddContent(136, "Sil");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(137, "<div style=\"margin-top:12px; font-size:.78rem; color:var(--text-secondary); line-height:1.6;\">"
            + "<b>Nasıl çalışır:</b> Bir bilgisayar, hariç tutulan gruplardan birindeyse kural ona uygulanmaz. \"İzin ver\" kuralları engellemelerden önce gelir.\n"
            + "        Değişiklikler çevrimiçi bilgisayarlara birkaç saniyede, diğerlerine açıldıklarında uygulanır.\n    </div>");
    }

    /// <summary>
    /// Renders the groups card. Each row shows the color dot, description, a member-count button
    /// that opens the members dialog, the rules that use or exempt the group, and the manage
    /// actions.
    /// </summary>
    private void RenderGroupsTab(RenderTreeBuilder builder)
    {
        if (CanManage)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "style", "display:flex; justify-content:flex-end; margin-bottom:10px;");
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenGroupEditor(null)));
            builder.AddContent(143, "+ Yeni Grup");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "card");
        builder.AddAttribute(146, "style", "padding:0; overflow:hidden;");
        // The empty-state text suggests example groups and stands in for the table.
        if (!_groups.Any())
        {
            builder.AddMarkupContent(147, "<div style=\"text-align:center; padding:50px; color:var(--text-muted);\">"
                + "<div style=\"font-size:.9rem;\">Henüz grup yok</div>"
                + "<div style=\"font-size:.8rem; margin-top:4px;\">Örn. \"Film Engelli Birimler\", \"Muaf Bilgisayarlar (Yönetim)\" gibi gruplar oluşturup bilgisayarları ekleyin.</div></div>");
        }
        else
        {
            builder.OpenElement(148, "table");
            builder.AddAttribute(149, "style", "width:100%; border-collapse:collapse; font-size:.85rem;");
            builder.AddMarkupContent(150, HeadRowStart
                + "<th style=\"" + ThStyle + "left;\">Grup</th>"
                + "<th style=\"" + ThStyle + "left;\">Açıklama</th>"
                + "<th style=\"" + ThStyle + "center;\">Bilgisayar</th>"
                + "<th style=\"" + ThStyle + "left;\">Kullanıldığı Kurallar</th>"
                + "<th style=\"" + ThStyle + "center;\">İşlem</th></tr></thead>");
            builder.OpenElement(151, "tbody");
            foreach (var g in _groups)
            {
                // Scans every rule for each group. A rule counts when the group is among its
                // targets or its exclusions.
                var usedBy = _rules.Where(r => r.TargetGroupIds.Contains(g.Id) || r.ExcludeGroupIds.Contains(g.Id)).ToList();
                builder.OpenElement(152, "tr");
                builder.AddAttribute(153, "style", "border-bottom:1px solid var(--border-color);");

                builder.OpenElement(154, "td");
                builder.AddAttribute(155, "style", "padding:8px 12px;");
                builder.OpenElement(156, "span");
                builder.AddAttribute(157, "style", "display:inline-block; width:10px; height:10px; border-radius:50%; background:" + g.Color + "; margin-right:6px;");
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n");
                builder.OpenElement(159, "span");
                builder.AddAttribute(160, "style", "font-weight:500;");
                builder.AddContent(161, g.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(163, "td");
                builder.AddAttribute(164, "style", "padding:8px 12px; color:var(--text-secondary); font-size:.8rem;");
                builder.AddContent(165, g.Description);
                builder.CloseElement();

                builder.OpenElement(167, "td");
                builder.AddAttribute(168, "style", "padding:8px 12px; text-align:center;");
                builder.OpenElement(169, "button");
                builder.AddAttribute(170, "class", "btn btn-sm");
                builder.AddAttribute(171, "style", "padding:2px 10px; font-size:.8rem; background:transparent; color:var(--accent-text); text-decoration:underline;");
                builder.AddAttribute(172, "title", "Gruptaki bilgisayarları göster / ekle / çıkar");
                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMembers(g)));
                builder.AddContent(174, $"{g.AgentCount} bilgisayar");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(177, "td");
                builder.AddAttribute(178, "style", "padding:8px 12px; font-size:.78rem;");
                foreach (var rule in usedBy)
                {
                    // A group that is both target and exclusion of one rule is shown as exempt,
                    // because the exclusion check decides the style.
                    var exempt = rule.ExcludeGroupIds.Contains(g.Id);
                    builder.OpenElement(179, "span");
                    builder.AddAttribute(180, "class", "badge");
                    builder.AddAttribute(181, "style", "font-size:.68rem; margin:1px; " + (exempt
                        ? "background:rgba(100,116,139,.15); color:var(--text-secondary);"
                        : "background:rgba(239,68,68,.12); color:var(--danger-text);"));
                    builder.AddAttribute(182, "title", exempt ? "Bu kuraldan muaf" : "Bu kural uygulanıyor");
                    builder.AddContent(183, exempt ? "muaf: " : "");
                    builder.AddContent(184, rule.Name);
                    builder.CloseElement();
                }
                // A dash marks a group no rule uses, which is when deleting it changes no rule.
                if (!usedBy.Any())
                    builder.AddMarkupContent(185, "<span style=\"color:var(--text-muted);\">—</span>");
                builder.CloseElement();

                builder.OpenElement(187, "td");
                builder.AddAttribute(188, "style", "padding:8px 12px; text-align:center; white-space:nowrap;");
                if (CanManage)
                {
                    // Same inline confirmation as for rules, keyed by _confirmDeleteGroupId.
                    if (_confirmDeleteGroupId == g.Id)
                    {
                        builder.AddMarkupContent(189, "<span style=\"font-size:.75rem; color:var(--danger-text); margin-right:4px;\">Silinsin mi?</span>\n");
                        builder.OpenElement(190, "button");
                        builder.AddAttribute(191, "class", "btn btn-sm");
                        builder.AddAttribute(192, "style", "padding:2px 8px; font-size:.75rem; background:var(--danger-fill); color:#fff;");
                        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteGroup(g)));
                        builder.AddContent(194, "Evet");
                        builder.CloseElement();
                        builder.AddMarkupContent(195, "\n");
                        builder.OpenElement(196, "button");
                        builder.AddAttribute(197, "class", "btn btn-sm");
                        builder.AddAttribute(198, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--text-secondary);");
                        builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteGroupId = null; }));
                        builder.AddContent(200, "Hayır");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(201, "button");
                        builder.AddAttribute(202, "class", "btn btn-sm");
                        builder.AddAttribute(203, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--accent-text);");
                        // This button and the member-count button both call OpenMembers, so they
                        // open the same dialog.
                        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMembers(g)));
                        builder.AddContent(205, "Bilgisayarlar");
                        builder.CloseElement();
                        builder.AddMarkupContent(206, "\n");
                        builder.OpenElement(207, "button");
                        builder.AddAttribute(208, "class", "btn btn-sm");
                        builder.AddAttribute(209, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--text-secondary);");
                        builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenGroupEditor(g)));
                        builder.AddContent(211, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(212, "\n");
                        builder.OpenElement(213, "button");
                        builder.AddAttribute(214, "class", "btn btn-sm");
                        builder.AddAttribute(215, "style", "padding:2px 8px; font-size:.75rem; background:transparent; color:var(--danger-text);");
                        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteGroupId = g.Id; }));
                        builder.AddContent(217, "Sil");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one row per status report from _status, sorted by machine name, or an empty-state
    /// text when no computer has reported.
    /// </summary>
    private void RenderStatusTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "card");
        builder.AddAttribute(220, "style", "padding:0; overflow:hidden;");
        // The empty-state text covers both "no computers report" and "status not loaded yet",
        // since both leave _status empty.
        if (!_status.Any())
        {
            builder.AddMarkupContent(221, "<div style=\"text-align:center; padding:40px; color:var(--text-muted); font-size:.9rem;\">\n"
                + "                Kural uygulanan ve durum bildiren bilgisayar yok.\n"
                + "                <div style=\"font-size:.78rem; margin-top:4px;\">Bilgisayarlar durumunu dakikada bir bildirir; yeni ajan sürümü gereklidir.</div></div>");
        }
        else
        {
            builder.OpenElement(222, "table");
            builder.AddAttribute(223, "style", "width:100%; border-collapse:collapse; font-size:.85rem;");
            builder.AddMarkupContent(224, HeadRowStart
                + "<th style=\"" + ThStyle + "left;\">Bilgisayar</th>"
                + "<th style=\"" + ThStyle + "center;\">Kural Güncel</th>"
                + "<th style=\"" + ThStyle + "center;\">DNS Süzgeci</th>"
                + "<th style=\"" + ThStyle + "center;\">Tarayıcı Politikası</th>"
                + "<th style=\"" + ThStyle + "center;\">Engellenen Adres</th>"
                + "<th style=\"" + ThStyle + "left;\">Son Bildirim</th>"
                + "<th style=\"" + ThStyle + "left;\">Hata</th></tr></thead>");
            builder.OpenElement(225, "tbody");
            // Sorted only for display with OrderBy; _status itself keeps the server's order.
            foreach (var s in _status.OrderBy(s => s.MachineName))
            {
                builder.OpenElement(226, "tr");
                builder.AddAttribute(227, "style", "border-bottom:1px solid var(--border-color);");

                builder.OpenElement(228, "td");
                builder.AddAttribute(229, "style", "padding:8px 12px; font-weight:500;");
                builder.OpenComponent<MakineAdi>(230);
                builder.AddComponentParameter(231, "Ad", s.MachineName);
                builder.AddComponentParameter(232, "AgentId", s.AgentId);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(234, "td");
                builder.AddAttribute(235, "style", "padding:8px 12px; text-align:center;");
                // UpToDate picks between the "Güncel" and "Bekliyor" badges.
                if (s.UpToDate)
                    builder.AddMarkupContent(236, "<span class=\"badge badge-success\" style=\"font-size:.7rem;\">Güncel</span>");
                else
                    builder.AddMarkupContent(237, "<span class=\"badge badge-warning\" style=\"font-size:.7rem;\">Bekliyor</span>");
                builder.CloseElement();

                builder.OpenElement(239, "td");
                builder.AddAttribute(240, "style", "padding:8px 12px; text-align:center;");
                // DNS and browser columns both go through StatusBadge, so the same status strings
                // render the same way in each.
                builder.AddContent(241, StatusBadge(s.DnsStatus));
                builder.CloseElement();

                builder.OpenElement(243, "td");
                builder.AddAttribute(244, "style", "padding:8px 12px; text-align:center;");
                builder.AddContent(245, StatusBadge(s.BrowserStatus));
                builder.CloseElement();

                builder.OpenElement(247, "td");
                builder.AddAttribute(248, "style", "padding:8px 12px; text-align:center;");
                builder.AddContent(249, s.BlockCount);
                builder.CloseElement();

                builder.OpenElement(251, "td");
                builder.AddAttribute(252, "style", "padding:8px 12px; font-size:.8rem; color:var(--text-secondary);");
                // Day-first 24-hour format, for example 05.03.2024 14:07:09. The time is shown as
                // the server sent it, with no time zone conversion.
                builder.AddContent(253, s.ReportedAt.ToString("dd.MM.yyyy HH:mm:ss"));
                builder.CloseElement();

                builder.OpenElement(255, "td");
                builder.AddAttribute(256, "style", "padding:8px 12px; font-size:.78rem; color:var(--danger-text);");
                // An empty Error leaves the cell blank.
                builder.AddContent(257, s.Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Rule editor dialog. Inputs bind to the _ed* fields with change events, the pattern textarea
    /// validates on each change, and the chips edit the target and exclusion sets. Only the
    /// footer's Tamam button sends anything to the server.
    /// </summary>
    private void RenderRuleEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "style", OverlayStyle);
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "style", "background:var(--bg-primary); border-radius:12px; width:680px; max-width:95vw; max-height:92vh; box-shadow:0 20px 60px rgba(0,0,0,.3); border:1px solid var(--border-color); display:flex; flex-direction:column;");

        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "style", "padding:16px 20px; border-bottom:1px solid var(--border-color); display:flex; justify-content:space-between; align-items:center;");
        builder.OpenElement(264, "span");
        builder.AddAttribute(265, "style", "font-weight:600; font-size:1.05rem;");
        builder.AddContent(266, _editId.HasValue ? "Kuralı Düzenle" : "Yeni İnternet Erişim Kuralı");
        builder.CloseElement();
        builder.OpenElement(268, "button");
        builder.AddAttribute(269, "class", "btn btn-sm");
        builder.AddAttribute(270, "style", "padding:2px 8px; background:transparent; font-size:1.2rem;");
        // The × button, like İptal, only hides the dialog. The edited fields stay until OpenNew or
        // OpenEdit resets them.
        builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showEditor = false; }));
        builder.AddContent(272, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "style", "padding:20px; display:flex; flex-direction:column; gap:14px; overflow-y:auto; flex:1;");

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "style", "display:flex; gap:12px;");
        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "style", "flex:2;");
        builder.AddMarkupContent(280, LabelMarkupStart + "Ad</label>");
        builder.OpenElement(281, "input");
        builder.AddAttribute(282, "type", "text");
        builder.AddAttribute(283, "class", "form-input");
        builder.AddAttribute(284, "placeholder", "örn. Online Film İzleme");
        builder.AddAttribute(285, "style", "width:100%;");
        builder.AddAttribute(286, "value", BindConverter.FormatValue(_edName));
        // onchange binding updates _edName when the input is committed, not on every keystroke.
        // The Save button's disabled state follows from that value.
        builder.AddAttribute(287, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _edName = value ?? "", _edName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "style", "flex:1;");
        builder.AddMarkupContent(291, LabelMarkupStart + "Eylem</label>");
        builder.OpenElement(292, "select");
        builder.AddAttribute(293, "class", "form-input");
        builder.AddAttribute(294, "style", "width:100%;");
        // The select's value comes from _edAction, so an edited rule opens on its stored action.
        builder.AddAttribute(295, "value", BindConverter.FormatValue(_edAction));
        builder.AddAttribute(296, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _edAction = value ?? "", _edAction));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(297, "option");
        builder.AddAttribute(298, "value", "block");
        builder.AddContent(299, "Engelle");
        builder.CloseElement();
        builder.OpenElement(301, "option");
        builder.AddAttribute(302, "value", "allow");
        builder.AddContent(303, "İzin ver");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(305, "div");
        builder.AddMarkupContent(306, LabelMarkupStart + "Adresler (her satıra bir tane veya virgülle ayırarak)</label>");
        builder.OpenElement(307, "textarea");
        builder.AddAttribute(308, "class", "form-input");
        builder.AddAttribute(309, "rows", "6");
        builder.AddAttribute(310, "placeholder", _adresOrnegi);
        builder.AddAttribute(311, "style", "width:100%; resize:vertical; font-family:monospace; font-size:.82rem;");
        builder.AddAttribute(312, "value", BindConverter.FormatValue(_edPatterns));
        // The async binder stores the new text and then validates it. Each committed change of the
        // textarea re-runs server validation and re-renders the badges.
        builder.AddAttribute(313, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(async value =>
        {
            _edPatterns = value ?? "";
            await ValidatePatterns();
        }), _edPatterns));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(315, "<div style=\"font-size:.74rem; color:var(--text-secondary); margin-top:4px; line-height:1.5;\">"
            + "<code>youtube.com</code> → site ve tüm alt alan adları ·\n"
            + "                        <code>*hdfilm*</code> → adında \"hdfilm\" geçen tüm siteler (alan adı değişse de yakalar) ·\n"
            + "                        <code>site.com/sayfa</code> → sadece o sayfa\n                    </div>");
        // The result list is shown only when validation returned entries, so blank patterns or a
        // failed call hide the whole box.
        if (_validation.Any())
        {
            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "style", "margin-top:8px; max-height:140px; overflow-y:auto; border:1px solid var(--border-color); border-radius:6px;");
            foreach (var v in _validation)
            {
                builder.OpenElement(318, "div");
                builder.AddAttribute(319, "style", "display:flex; align-items:center; gap:8px; padding:4px 8px; font-size:.78rem; border-bottom:1px solid var(--border-color);");
                builder.OpenElement(320, "span");
                builder.AddAttribute(321, "style", "font-family:monospace; flex:1;");
                builder.AddContent(322, v.Pattern);
                builder.CloseElement();
                // Invalid patterns show the server's error text. Valid ones show a badge for each
                // mechanism the server reports: DNS filter, browser policy, or both.
                if (!v.Valid)
                {
                    builder.OpenElement(323, "span");
                    builder.AddAttribute(324, "style", "color:var(--danger-text);");
                    builder.AddContent(325, "✗ ");
                    builder.AddContent(326, v.Error);
                    builder.CloseElement();
                }
                else
                {
                    if (v.Dns)
                        builder.AddMarkupContent(327, "<span class=\"badge\" style=\"font-size:.65rem; background:rgba(59,130,246,.15); color:var(--accent-text);\">DNS süzgeci</span>");
                    if (v.Browser)
                        builder.AddMarkupContent(328, "<span class=\"badge\" style=\"font-size:.65rem; background:rgba(16,185,129,.15); color:var(--success-text);\">Tarayıcı</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "style", "border:1px solid var(--border-color); border-radius:8px; padding:14px; display:flex; flex-direction:column; gap:10px;");
        // The facility selector is rendered only when facilities were loaded. Without it
        // _edTesisId keeps its value; for new rules that is 0, which is sent as null.
        if (_tesisler.Count > 0)
        {
            builder.AddMarkupContent(332, "<div style=\"font-weight:600; font-size:.9rem;\">Geçerli olacağı tesis</div>");
            builder.OpenElement(333, "select");
            builder.AddAttribute(334, "class", "form-input");
            builder.AddAttribute(335, "style", "max-width:360px;");
            builder.AddAttribute(336, "value", BindConverter.FormatValue(_edTesisId));
            // The binder parses the chosen option's value back to int: "0" gives the
            // all-facilities choice, and any other option gives that facility's Id.
            builder.AddAttribute(337, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _edTesisId = value, _edTesisId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(338, "option");
            builder.AddAttribute(339, "value", "0");
            builder.AddContent(340, "Tüm tesisler (merkez kuralı)");
            builder.CloseElement();
            foreach (var tesis in _tesisler)
            {
                builder.OpenElement(341, "option");
                builder.AddAttribute(342, "value", tesis.Id);
                builder.AddContent(343, tesis.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(345, "<div style=\"font-size:.78rem; color:var(--text-muted);\">\n"
                + "                            Tesis seçerseniz kural yalnızca o tesisin bilgisayarlarına iner.\n"
                + "                            \"Tüm tesisler\" seçeneği bütün hastaneleri etkiler; tesis yetkilileri bu seçeneği kullanamaz.\n"
                + "                        </div>");
        }
        builder.AddMarkupContent(346, "<div style=\"font-weight:600; font-size:.9rem;\">Uygulanacak bilgisayarlar</div>");
        builder.OpenElement(347, "div");
        builder.AddAttribute(348, "style", "display:flex; gap:16px; font-size:.85rem;");
        builder.OpenElement(349, "label");
        builder.AddAttribute(350, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
        builder.OpenElement(351, "input");
        builder.AddAttribute(352, "type", "radio");
        // Both radios share the name applyMode, so the browser keeps one checked. Each handler
        // sets _edApplyToAll outright instead of flipping it.
        builder.AddAttribute(353, "name", "applyMode");
        builder.AddAttribute(354, "checked", !_edApplyToAll);
        builder.AddAttribute(355, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _edApplyToAll = false; }));
        builder.CloseElement();
        builder.AddContent(356, " Seçili gruplar");
        builder.CloseElement();
        builder.OpenElement(358, "label");
        builder.AddAttribute(359, "style", "display:flex; align-items:center; gap:6px; cursor:pointer;");
        builder.OpenElement(360, "input");
        builder.AddAttribute(361, "type", "radio");
        builder.AddAttribute(362, "name", "applyMode");
        builder.AddAttribute(363, "checked", _edApplyToAll);
        builder.AddAttribute(364, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _edApplyToAll = true; }));
        builder.CloseElement();
        builder.AddContent(365, " Tüm bilgisayarlar");
        builder.CloseElement();
        builder.CloseElement();
        // Target chips are hidden in apply-to-all mode, because their selection is not sent in
        // that mode.
        if (!_edApplyToAll)
            builder.AddContent(366, GroupChips(_edTargets, _edExcludes));
        builder.AddMarkupContent(367, "<div style=\"font-weight:600; font-size:.9rem; margin-top:6px;\">Hariç tutulan gruplar <span style=\"font-weight:400; font-size:.78rem; color:var(--text-secondary);\">(bu gruplardaki bilgisayarlar kuraldan muaf)</span></div>");
        // Exclusion chips are always shown. In apply-to-all mode nothing is disabled, so any group
        // can be exempted; otherwise groups already targeted are disabled.
        builder.AddContent(368, GroupChips(_edExcludes, _edApplyToAll ? new HashSet<int>() : _edTargets));
        // With no groups the chips render as empty rows, so a hint points to the Gruplar tab.
        if (!_groups.Any())
            builder.AddMarkupContent(369, "<div style=\"font-size:.8rem; color:var(--text-muted);\">Henüz grup yok. Bu sayfadaki \"Gruplar\" sekmesinden grup oluşturup bilgisayarları ekleyin.</div>");
        builder.CloseElement();

        builder.OpenElement(371, "label");
        builder.AddAttribute(372, "style", "display:flex; align-items:center; gap:8px; font-size:.85rem; cursor:pointer;");
        builder.OpenElement(373, "input");
        builder.AddAttribute(374, "type", "checkbox");
        // Checkbox binding on "checked" keeps _edEnabled and the box in step in both directions.
        builder.AddAttribute(375, "checked", BindConverter.FormatValue(_edEnabled));
        builder.AddAttribute(376, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _edEnabled = value, _edEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(377, " Kural açık");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "style", FooterStyle);
        builder.OpenElement(381, "button");
        builder.AddAttribute(382, "class", "btn btn-secondary");
        builder.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showEditor = false; }));
        builder.AddContent(384, "İptal");
        builder.CloseElement();
        builder.OpenElement(386, "button");
        builder.AddAttribute(387, "class", "btn btn-primary");
        builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRule));
        // Save is disabled while a save is running, or while the name or the patterns are blank
        // after trimming. Invalid patterns alone do not disable it; the server decides.
        builder.AddAttribute(389, "disabled", _saving || string.IsNullOrWhiteSpace(_edName) || string.IsNullOrWhiteSpace(_edPatterns));
        builder.AddContent(390, _saving ? "Kaydediliyor..." : "Tamam");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Group editor dialog with name, description and color swatches. SaveGroup sends these three
    /// fields, and İptal only hides the dialog.
    /// </summary>
    private void RenderGroupEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(391, "div");
        builder.AddAttribute(392, "style", OverlayStyle);
        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "style", "background:var(--bg-primary); border-radius:12px; width:440px; max-width:95vw; box-shadow:0 20px 60px rgba(0,0,0,.3); border:1px solid var(--border-color);");
        builder.OpenElement(395, "div");
        builder.AddAttribute(396, "style", "padding:16px 20px; border-bottom:1px solid var(--border-color); font-weight:600;");
        builder.AddContent(397, _groupEditId.HasValue ? "Grubu Düzenle" : "Yeni Grup");
        builder.CloseElement();

        builder.OpenElement(399, "div");
        builder.AddAttribute(400, "style", "padding:20px; display:flex; flex-direction:column; gap:12px;");
        builder.OpenElement(401, "div");
        builder.AddMarkupContent(402, LabelMarkupStart + "Grup adı</label>");
        builder.OpenElement(403, "input");
        builder.AddAttribute(404, "type", "text");
        builder.AddAttribute(405, "class", "form-input");
        builder.AddAttribute(406, "placeholder", "örn. Film Engelli Birimler");
        builder.AddAttribute(407, "style", "width:100%;");
        builder.AddAttribute(408, "value", BindConverter.FormatValue(_grName));
        builder.AddAttribute(409, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _grName = value ?? "", _grName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(411, "div");
        builder.AddMarkupContent(412, LabelMarkupStart + "Açıklama</label>");
        builder.OpenElement(413, "input");
        builder.AddAttribute(414, "type", "text");
        builder.AddAttribute(415, "class", "form-input");
        builder.AddAttribute(416, "style", "width:100%;");
        builder.AddAttribute(417, "value", BindConverter.FormatValue(_grDescription));
        builder.AddAttribute(418, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _grDescription = value ?? "", _grDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(420, "div");
        builder.AddMarkupContent(421, LabelMarkupStart + "Renk</label>");
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "style", "display:flex; gap:6px;");
        // One round swatch per palette color; the selected one gets a visible border.
        foreach (var color in GroupColors)
        {
            builder.OpenElement(424, "button");
            builder.AddAttribute(425, "class", "btn btn-sm");
            builder.AddAttribute(426, "style", "width:28px; height:28px; padding:0; border-radius:50%; background:" + color
                + "; border:3px solid " + (_grColor == color ? "var(--text-primary)" : "transparent") + ";");
            // The foreach variable is per-iteration in C#, so each swatch's lambda sets its own
            // color.
            builder.AddAttribute(427, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _grColor = color; }));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(429, "div");
        builder.AddAttribute(430, "style", FooterStyle);
        builder.OpenElement(431, "button");
        builder.AddAttribute(432, "class", "btn btn-secondary");
        builder.AddAttribute(433, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showGroupEditor = false; }));
        builder.AddContent(434, "İptal");
        builder.CloseElement();
        builder.OpenElement(436, "button");
        builder.AddAttribute(437, "class", "btn btn-primary");
        builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGroup));
        // Only the name is required; an empty description is sent as "".
        builder.AddAttribute(439, "disabled", _saving || string.IsNullOrWhiteSpace(_grName));
        builder.AddContent(440, "Kaydet");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Members dialog for one group. It lists the members that match the filter, with online dots,
    /// removal buttons for managers, and a button that opens the picker.
    /// </summary>
    private void RenderMembersDialog(RenderTreeBuilder builder, GroupDto group)
    {
        // Read once so the header and every row use the same permission value.
        var canManage = CanManage;
        var visible = group.Members.Where(m => string.IsNullOrWhiteSpace(_memberFilter)
            || AramaMetni.Icerir(m.MachineName, _memberFilter.Trim())
            || m.IpAddress.StartsWith(_memberFilter.Trim())).ToList();

        builder.OpenElement(441, "div");
        builder.AddAttribute(442, "style", OverlayStyle);
        builder.OpenElement(443, "div");
        builder.AddAttribute(444, "style", "background:var(--bg-primary); border-radius:12px; width:640px; max-width:95vw; max-height:90vh; box-shadow:0 20px 60px rgba(0,0,0,.3); border:1px solid var(--border-color); display:flex; flex-direction:column;");

        builder.OpenElement(445, "div");
        builder.AddAttribute(446, "style", "padding:16px 20px; border-bottom:1px solid var(--border-color); display:flex; justify-content:space-between; align-items:center;");
        builder.OpenElement(447, "span");
        builder.AddAttribute(448, "style", "font-weight:600;");
        builder.OpenElement(449, "span");
        builder.AddAttribute(450, "style", "display:inline-block; width:10px; height:10px; border-radius:50%; background:" + group.Color + "; margin-right:6px;");
        builder.CloseElement();
        // The header count is the group's full member count, not the number left after filtering.
        builder.AddContent(452, $" {group.Name} — {group.Members.Count} bilgisayar");
        builder.CloseElement();
        builder.OpenElement(457, "button");
        builder.AddAttribute(458, "class", "btn btn-sm");
        builder.AddAttribute(459, "style", "padding:2px 8px; background:transparent; font-size:1.2rem;");
        // Clearing _memberGroup closes this dialog and, through BuildRenderTree's condition, the
        // picker as well.
        builder.AddAttribute(460, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _memberGroup = null; }));
        builder.AddContent(461, "×");
        builder.CloseElement();
        builder.CloseElement();

        // The picker button and its explanation appear only for managers; viewers just browse the
        // list.
        if (canManage)
        {
            builder.OpenElement(462, "div");
            builder.AddAttribute(463, "style", "padding:14px 20px; border-bottom:1px solid var(--border-color); display:flex; align-items:center; gap:10px;");
            builder.OpenElement(464, "button");
            builder.AddAttribute(465, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(466, "disabled", _pickerLoading);
            builder.AddAttribute(467, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
            builder.AddContent(468, _pickerLoading ? "Bilgisayarlar yükleniyor..." : "Bilgisayar Seç");
            builder.CloseElement();
            builder.AddMarkupContent(470, "<span style=\"font-size:.78rem; color:var(--text-secondary);\">Seçim penceresinde işaretli olanlar grupta kalır, işareti kaldırılanlar çıkarılır.</span>");
            builder.CloseElement();
        }

        builder.OpenElement(471, "div");
        builder.AddAttribute(472, "style", "padding:10px 20px 0;");
        builder.OpenElement(473, "input");
        builder.AddAttribute(474, "type", "text");
        builder.AddAttribute(475, "class", "form-input liste-arama");
        builder.AddAttribute(476, "placeholder", "Gruptakilerde ara...");
        builder.AddAttribute(477, "value", BindConverter.FormatValue(_memberFilter));
        // oninput instead of onchange, so the list filters while the user types.
        builder.AddAttribute(478, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _memberFilter = value ?? "", _memberFilter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(480, "div");
        builder.AddAttribute(481, "style", "padding:10px 20px 16px; overflow-y:auto; flex:1;");
        // Two empty cases: a group with no members gets an add hint, and a filter with no matches
        // gets the "Aramaya uyan" text after the empty table.
        if (!group.Members.Any())
        {
            builder.AddMarkupContent(482, "<div style=\"text-align:center; padding:24px; color:var(--text-muted); font-size:.85rem;\">Bu grupta bilgisayar yok. \"Bilgisayar Seç\" ile ekleyin.</div>");
        }
        else
        {
            builder.OpenElement(483, "table");
            builder.AddAttribute(484, "style", "width:100%; border-collapse:collapse; font-size:.83rem;");
            // Each row shows an online dot, the MakineAdi name component, the IP address and, for
            // managers, a remove button disabled while _saving is true.
            foreach (var m in visible)
            {
                builder.OpenElement(485, "tr");
                builder.AddAttribute(486, "style", "border-bottom:1px solid var(--border-color);");

                builder.OpenElement(487, "td");
                builder.AddAttribute(488, "style", "padding:6px 4px; width:14px;");
                builder.OpenElement(489, "span");
                builder.AddAttribute(490, "style", "display:inline-block; width:8px; height:8px; border-radius:50%; background:" + (m.Online ? "var(--success)" : "var(--text-muted)") + ";");
                builder.AddAttribute(491, "title", m.Online ? "Çevrimiçi" : "Çevrimdışı");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(493, "td");
                builder.AddAttribute(494, "style", "padding:6px 4px; font-weight:500;");
                builder.OpenComponent<MakineAdi>(495);
                builder.AddComponentParameter(496, "Ad", m.MachineName);
                builder.AddComponentParameter(497, "AgentId", m.AgentId);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(499, "td");
                builder.AddAttribute(500, "style", "padding:6px 4px; color:var(--text-secondary);");
                builder.AddContent(501, m.IpAddress);
                builder.CloseElement();

                builder.OpenElement(503, "td");
                builder.AddAttribute(504, "style", "padding:6px 4px; text-align:right;");
                if (canManage)
                {
                    builder.OpenElement(505, "button");
                    builder.AddAttribute(506, "class", "btn btn-sm");
                    builder.AddAttribute(507, "disabled", _saving);
                    builder.AddAttribute(508, "style", "padding:2px 10px; font-size:.75rem; background:transparent; color:var(--danger-text); border:1px solid rgba(239,68,68,.35);");
                    builder.AddAttribute(509, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMember(m)));
                    builder.AddContent(510, "Gruptan çıkar");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // Shown only when the group has members but none match the filter.
            if (!visible.Any())
                builder.AddMarkupContent(511, "<div style=\"text-align:center; padding:16px; color:var(--text-muted); font-size:.8rem;\">Aramaya uyan bilgisayar yok</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Hands the cached agent list to ComputerPicker with the group's current members pre-ticked.
    /// Confirm sends the final ticked set to SavePickerSelection; Cancel just hides the picker.
    /// </summary>
    private void RenderPicker(RenderTreeBuilder builder, GroupDto group)
    {
        builder.OpenComponent<ComputerPicker>(512);
        builder.AddComponentParameter(513, "Title", group.Name + " — Bilgisayar Seç");
        builder.AddComponentParameter(514, "Items", _pickerItems);
        builder.AddComponentParameter(515, "Domains", _pickerDomains);
        // Built fresh on each render from the current Members. OrdinalIgnoreCase makes ids that
        // differ only in letter case count as the same agent.
        builder.AddComponentParameter(516, "PreSelected",
            group.Members.Select(m => m.AgentId).ToHashSet(StringComparer.OrdinalIgnoreCase));
        builder.AddComponentParameter(517, "ShowStatusFilter", true);
        // OnConfirm receives the complete checked set, not a difference, which is why
        // SavePickerSelection can replace membership in one PUT.
        builder.AddComponentParameter(518, "OnConfirm",
            EventCallback.Factory.Create<HashSet<string>>(this, SavePickerSelection));
        builder.AddComponentParameter(519, "OnCancel",
            EventCallback.Factory.Create(this, () => { _showPicker = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Injected services: browser storage for the cookie, auth state and permissions, the API
    /// client factory, JS runtime for the confirm prompt, and toast notifications.
    /// </summary>
    [Inject] private LocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;

    /// <summary>
    /// Facility option from api/Facility. Id becomes the option value and Name the label.
    /// </summary>
    private sealed class TesisKisaDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Rule as returned by the rules endpoint. JSON helpers from System.Net.Http.Json use web
    /// defaults, so camelCase fields bind to these properties.
    /// </summary>
    private sealed class RuleDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Rendering treats only "allow" specially; any other value counts as block.
        /// </summary>
        public string Action { get; set; } = "block";
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Newline-separated patterns as stored by the server; the table splits them on '\n'.
        /// </summary>
        public string Patterns { get; set; } = "";
        public bool ApplyToAll { get; set; }
        /// <summary>
        /// Null means the rule covers all facilities; OpenEdit maps it to 0.
        /// </summary>
        public int? FacilityId { get; set; }
        /// <summary>
        /// Facility name for display. When empty, the table shows the all-facilities badge,
        /// provided facilities were loaded.
        /// </summary>
        public string TesisAdi { get; set; } = "";
        public List<int> TargetGroupIds { get; set; } = new();
        public List<int> ExcludeGroupIds { get; set; } = new();
        public int AffectedAgents { get; set; }
    }

    /// <summary>
    /// Group with its members inline, so the members dialog needs no separate request.
    /// </summary>
    private sealed class GroupDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Color { get; set; } = "#3b82f6";
        public string Description { get; set; } = "";
        /// <summary>
        /// Server-side member count, shown on chips and on the group table's button.
        /// </summary>
        public int AgentCount { get; set; }
        public List<MemberDto> Members { get; set; } = new();
    }
    /// <summary>
    /// Member row. AgentId is the key used for removal URLs and for picker pre-selection.
    /// </summary>
    private sealed class MemberDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public bool Online { get; set; }
    }

    /// <summary>
    /// Reply of the membership PUT: how many computers were added and how many removed.
    /// </summary>
    private sealed class SetResult
    {
        public int Added { get; set; }
        public int Removed { get; set; }
    }

    /// <summary>
    /// Agent from api/Agents, used only to build picker rows.
    /// </summary>
    private sealed class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string DomainName { get; set; } = "";
        /// <summary>
        /// 0 is shown as offline in the picker; any other value as online.
        /// </summary>
        public int Status { get; set; }
        public string AgentVersion { get; set; } = "";
    }

    /// <summary>
    /// One computer's latest filtering report. DnsStatus and BrowserStatus go through StatusBadge.
    /// </summary>
    private sealed class StatusDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string DnsStatus { get; set; } = "";
        public string BrowserStatus { get; set; } = "";
        /// <summary>
        /// Formatted for display only, in day-first order.
        /// </summary>
        public DateTime ReportedAt { get; set; }
        public bool UpToDate { get; set; }
        public int BlockCount { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Validation result for one pattern. When Valid is false, Error holds the message; when true,
    /// Dns and Browser say which mechanisms will enforce it.
    /// </summary>
    private sealed class ValidationDto
    {
        public string Pattern { get; set; } = "";
        public bool Valid { get; set; }
        public bool Dns { get; set; }
        public bool Browser { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Error body shape read by ReadError; an empty Error field falls back to the status code text.
    /// </summary>
    private sealed class ErrorDto
    {
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Local render-mode attribute that always reports InteractiveServer, so the [ServerRenderMode]
    /// on this page gives it server interactivity.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
