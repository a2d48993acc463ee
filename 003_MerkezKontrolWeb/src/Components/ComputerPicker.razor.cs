/*
 * A Blazor picker that lets a user choose computers from a supplied list and returns the chosen
 * ids. OnInitialized copies any preselection into the private _selected set. Toggle,
 * SelectAllOldVersions and SelectAllFiltered change that set, and Confirm passes it to OnConfirm.
 * FilteredItems applies the search, domain, facility, agent and status fields and then sorts by
 * the _siralama key. SureMetni and SaatYerel are static helpers that format durations and
 * timestamps for display.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components;

public partial class ComputerPicker
{
    [Parameter] public string Title { get; set; } = "Bilgisayar Seçin";
    [Parameter] public List<PickerItem> Items { get; set; } = new();
    [Parameter] public List<string> Domains { get; set; } = new();
    [Parameter] public List<string> Tesisler { get; set; } = new();
    [Parameter] public HashSet<string>? PreSelected { get; set; }
    [Parameter] public bool ShowAgentFilter { get; set; }
    [Parameter] public bool ShowStatusFilter { get; set; }
    [Parameter] public string? CurrentVersion { get; set; }
    [Parameter] public EventCallback<HashSet<string>> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// Holds PickerItem.Id values. Preselected ids that match no item stay in it and are returned
    /// on confirm.
    /// </summary>
    private HashSet<string> _selected = new();
    private string _search = "";
    private string _tesisFilter = "";
    private string _domainFilter = "";
    private string _agentFilter = "";
    private string _statusFilter = "";
    private string _siralama = "ad";

    private bool _hideManaged = false;

    protected override void OnInitialized()
    {
        if (PreSelected != null)
        {
            // Copying means that later toggles never change the caller's set, and this runs only
            // at first initialization.
            _selected = new HashSet<string>(PreSelected);
        }
    }

    /// <summary>
    /// The query is deferred and runs again on every read, so CalismaSuresi, which uses the current
    /// UTC time, is recomputed each time the list is enumerated.
    /// </summary>
    private IEnumerable<PickerItem> FilteredItems
    {
        get
        {
            var q = Items.Where(item =>
            {
                // An item passes the search if either its Name or its Subtitle matches through
                // AramaMetni.Icerir. An empty search string lets every item through.
                if (!string.IsNullOrEmpty(_search)
                    && !MerkezKontrol.Shared.AramaMetni.Icerir(item.Name, _search)
                    && !MerkezKontrol.Shared.AramaMetni.Icerir(item.Subtitle ?? "", _search))
                    return false;
                // The domain comparison is exact and case-sensitive, while the facility comparison
                // below ignores case.
                if (!string.IsNullOrEmpty(_domainFilter) && item.Group != _domainFilter)
                    return false;
                if (!string.IsNullOrEmpty(_tesisFilter))
                {
                    // The value "(atanmamış)" selects only items whose Facility is null or empty.
                    if (_tesisFilter == "(atanmamış)")
                    {
                        if (!string.IsNullOrEmpty(item.Facility)) return false;
                    }
                    else if (!string.Equals(item.Facility, _tesisFilter, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                // _agentFilter holds one mode at a time. An empty value or any other string
                // applies none of these agent checks.
                if (_agentFilter == "with" && !item.HasAgent)
                    return false;
                if (_agentFilter == "without" && item.HasAgent)
                    return false;
                if (_agentFilter == "offline_agent" && (!item.HasAgent || item.IsAgentOnline))
                    return false;
                if (_agentFilter == "formatted" && !item.IsFormatted)
                    return false;
                if (_agentFilter == "old_version" && !item.IsOldVersion)
                    return false;
                if (_statusFilter == "online" && !item.IsOnline)
                    return false;
                if (_statusFilter == "offline" && item.IsOnline)
                    return false;
                // This check stacks with the agent filter, so combining it with "with" leaves no
                // items.
                if (_hideManaged && item.HasAgent)
                    return false;
                return true;
            });

            // Çalışma süresine göre sıralamada açılış zamanı bilinenler üstte, bilinmeyenler altta
            var ordered = _siralama switch
            {
                "calisma_uzun" => q.OrderBy(i => !i.CalismaSuresi.HasValue ? 1 : 0)
                                   .ThenByDescending(i => _siralama == "calisma_uzun" ? (i.CalismaSuresi ?? TimeSpan.Zero) : TimeSpan.Zero)
                                   .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
                "calisma_kisa" => q.OrderBy(i => !i.CalismaSuresi.HasValue ? 1 : 0)
                                   .ThenBy(i => _siralama == "calisma_kisa" ? (i.CalismaSuresi ?? TimeSpan.MaxValue) : TimeSpan.Zero)
                                   .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => q.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            };
            // With "calisma_uzun", items with a known uptime come first, longest first, and ties
            // are ordered by name. For example, uptimes of 3 days, 2 hours and unknown are listed
            // in that order. With "calisma_kisa", the known uptimes run shortest first.
            return ordered;
        }
    }

    /// <summary>1 gün 4 saat → "1 gün 4 sa", 3 saat 12 dakika → "3 sa 12 dk".</summary>
    public static string SureMetni(TimeSpan s)
    {
        // The smaller unit is truncated rather than rounded. For example, 1 day 4 hours 50 minutes
        // gives "1 gün 4 sa", and 59 seconds gives "0 dk".
        if (s.TotalDays >= 1) return $"{(int)s.TotalDays} gün {s.Hours} sa";
        if (s.TotalHours >= 1) return $"{(int)s.TotalHours} sa {s.Minutes} dk";
        return $"{(int)s.TotalMinutes} dk";
    }

    /// <summary>
    /// A null value yields "-". Otherwise the value is converted with Saat.Yerel and formatted as
    /// day.month.year hour:minute.
    /// </summary>
    public static string SaatYerel(DateTimeOffset? an) =>
        an.HasValue ? MerkezKontrol.Shared.Saat.Yerel(an.Value).ToString("dd.MM.yyyy HH:mm") : "-";

    private void Toggle(string id)
    {
        // Remove returns false when the id is absent, so a single call either removes the id or
        // adds it.
        if (!_selected.Remove(id)) _selected.Add(id);
    }

    private void SelectAllOldVersions()
    {
        // This reads Items rather than FilteredItems, so old-version computers hidden by the
        // current filters are also selected. It only adds ids and never clears any.
        foreach (var item in Items.Where(i => i.IsOldVersion))
            _selected.Add(item.Id);
    }

    private void SelectAllFiltered()
    {
        // Only adds ids, so selections made outside the current filter are kept.
        foreach (var item in FilteredItems) _selected.Add(item.Id);
    }

    private async Task Confirm()
    {
        // The callback receives the component's own set, not a copy.
        await OnConfirm.InvokeAsync(_selected);
    }

    public sealed class PickerItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Group { get; set; } = "";
        public string Facility { get; set; } = "";
        public string Badge { get; set; } = "";
        public string BadgeClass { get; set; } = "badge-secondary";
        public bool HasAgent { get; set; }
        public bool IsOnline { get; set; }
        public bool IsPingable { get; set; }
        /// <summary>Bilgisayarın ajan versiyonu</summary>
        public string Version { get; set; } = "";
        /// <summary>Son açılış zamanı (UTC) — sıralama ve "x gün" uyarısı için.</summary>
        public DateTimeOffset? AcilisZamani { get; set; }
        /// <summary>Çalışma süresi — AcilisZamani'ndan türetilir, AcilisZamani boşsa null.</summary>
        public TimeSpan? CalismaSuresi => AcilisZamani.HasValue ? (DateTimeOffset.UtcNow - AcilisZamani.Value) : null;
        /// <summary>Ajan çalışıyor mu</summary>
        public bool IsAgentOnline { get; set; }
        /// <summary>Bu bilgisayar formatlanmış mı?</summary>
        public bool IsFormatted { get; set; }
        /// <summary>Bu versiyon sunucudaki versiyondan eski mi?</summary>
        public bool IsOldVersion { get; set; }
    }
}
