/*
 * Builds the reports page's CSV exports, drill-down state, sorting and grouped bar charts from the
 * inventory list held in _data. The two CSV downloads write ';'-separated rows, one for machines
 * with a security block and one for each problem device, and hand them to DosyaIndirme.CsvAsync.
 * DrillInto and its variants reset the drill filters and replace _drillGroup, and the grouped bars
 * call DrillInto on click. GetSortedFiltered and GetSoftwareGroups both read the shared _search
 * text. The formatting helpers turn raw inventory values into short display strings, with "—" for
 * missing data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports : ComponentBase
{

    private async Task GuvenlikCsv()
    {
        // The header names fifteen columns, and each row below must add its cells in this same
        // order.
        var satirlar = new List<string> { "Bilgisayar;Tesis;Antivirus;Etkin antivirus;Koruma etkin;Imza guncel;BitLocker;GuvenlikDuvari;SonGuncelleme(gun);YenidenBaslatma;UAC;RDP;SMBv1;YerelYoneticiler;ParolasizHesaplar" };
        // Machines without a security block are skipped, so the ! on the next line cannot meet
        // null.
        foreach (var d in _data.Where(x => x.Inventory.Guvenlik is not null).OrderBy(x => x.MachineName))
        {
            var g = d.Inventory.Guvenlik!;
            var etkinAv = g.Antivirusler.Where(a => a.Etkin).ToList();
            // Only the date part of the last update is used, so an update made at any time
            // yesterday counts as 1 day. A missing date leaves the cell empty.
            var gun = g.SonGuncellemeTarihi is null ? ""
                : (Saat.Bugun - g.SonGuncellemeTarihi.Value.Date).Days.ToString();
            // Protection is "hayir" whenever no antivirus is listed. The signature cell stays
            // empty with no enabled antivirus, reads "bilinmiyor" only when every enabled product
            // has unknown freshness, and otherwise reads "evet" if at least one is current.
            satirlar.Add(string.Join(';', new[]
            {
                CsvDeger(d.MachineName), CsvDeger(d.TesisAdi),
                CsvDeger(g.Antivirusler.Count == 0 ? "YOK" : string.Join(" | ", g.Antivirusler.Select(a => a.Ad + (a.Etkin ? "" : " (kapali)")))),
                CsvDeger(string.Join(" | ", etkinAv.Select(a => a.Ad))),
                g.Antivirusler.Count == 0 ? "hayir" : (g.AntivirusEtkin == true ? "evet" : "hayir"),
                etkinAv.Count == 0 ? "" : (etkinAv.All(a => a.GuncellikBilinmiyor) ? "bilinmiyor" : (etkinAv.Any(a => a.Guncel) ? "evet" : "hayir")),
                Uc(g.BitLockerAcik), Uc(g.GuvenlikDuvariAcik), gun, Uc(g.YenidenBaslatmaBekliyor), Uc(g.UacAcik),
                Uc(g.UzakMasaustuAcik), Uc(g.Smb1Acik),
                CsvDeger(string.Join(" | ", g.YerelYoneticiler)), CsvDeger(string.Join(" | ", g.ParolasizHesaplar)),
            }));
        }
        await CsvGonder(satirlar, "guvenlik-durumu");
    }

    /// <summary>
    /// Maps a three-state flag to a CSV cell: null becomes "?", true "evet", false "hayir".
    /// </summary>
    private static string Uc(bool? deger) =>
        deger is null ? "?" : (deger.Value ? "evet" : "hayir");

    /// <summary>CSV (;) hücresi: ayırıcı, tırnak ya da satır sonu içeren değer tırnağa alınır.</summary>
    private static string CsvDeger(string? deger)
    {
        // Null is written as an empty cell. Example: a"b;c contains a quote and the separator, so
        // it becomes "a""b;c" with the inner quote doubled.
        var d = deger ?? "";
        return d.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? d : "\"" + d.Replace("\"", "\"\"") + "\"";
    }

    private static string CsvAlani(string? deger) => CsvDeger(deger);

    /// <summary>
    /// The file name is the prefix plus Saat.Simdi in yyyyMMdd-HHmm form, so two exports made in
    /// the same minute get the same name.
    /// </summary>
    private async Task CsvGonder(List<string> satirlar, string adOnek)
    {
        await DosyaIndirme.CsvAsync(JS, $"{adOnek}-{Saat.Simdi:yyyyMMdd-HHmm}.csv", satirlar);
    }

    private void DrillIntoSoftware(SoftwareGroup sw)
    {
        DrillInto($"{sw.Name} kurulu bilgisayarlar", sw.Machines);
    }

    /// <summary>
    /// Clears the drill search and network filter so a new group does not open already filtered by
    /// the last one, then passes false as the third DrillGroup argument.
    /// </summary>
    private void DrillInto(string label, List<InventoryData> machines)
    {
        _drillSearch = "";
        _drillNetFilter = "";
        _drillGroup = new DrillGroup(label, machines, false);
    }

    /// <summary>
    /// Unlike DrillInto, keeps the page's current network-type filter and passes true as the third
    /// DrillGroup argument.
    /// </summary>
    private void DrillIntoSpeed(string label, List<InventoryData> machines)
    {
        _drillSearch = "";
        _drillNetFilter = _netTypeFilter;
        _drillGroup = new DrillGroup(label, machines, true);
    }

    /// <summary>
    /// Clicking the active column flips its direction, and clicking another column makes that
    /// column the sort field in ascending order.
    /// </summary>
    private void SortBy(string field)
    {
        if (_sortField == field) _sortAsc = !_sortAsc;
        else { _sortField = field; _sortAsc = true; }
    }

    private string SortIcon(string field) => _sortField == field ? (_sortAsc ? "▲" : "▼") : "";

    private IEnumerable<InventoryData> GetSortedFiltered()
    {
        IEnumerable<InventoryData> filtered = _data.AsEnumerable();
        if (!string.IsNullOrEmpty(_search))
        {
            var s = _search;
            // First matches the search against name, IP, active user, description, maker, model
            // and BIOS serial. Failing that, it strips any "DOMAIN\" prefix from the user
            // (DOMAIN\ayse becomes ayse) and matches that account's display name.
            filtered = filtered.Where(d =>
            {
                if (AramaMetni.Icerir(d.MachineName, s) || AramaMetni.Icerir(d.IpAddress, s) || AramaMetni.Icerir(GetActiveUser(d), s) || AramaMetni.Icerir(d.ComputerDescription ?? "", s) || AramaMetni.Icerir(d.Inventory.Windows?.ComputerManufacturer ?? "", s) || AramaMetni.Icerir(d.Inventory.Windows?.ComputerModel ?? "", s) || AramaMetni.Icerir(d.Inventory.Bios?.SerialNumber ?? "", s))
                    return true;
                var uu = GetActiveUser(d);
                if (string.IsNullOrEmpty(uu)) return false;
                var uOnly = uu.Contains('\\') ? uu[(uu.IndexOf('\\') + 1)..] : uu;
                return _userDisplayNames.TryGetValue(uOnly, out var dName) && !string.IsNullOrEmpty(dName) && AramaMetni.Icerir(dName, s);
            });
        }
        // An unknown field falls back to sorting by machine name. Missing keys such as a null
        // maker sort first when ascending, and machines with no RAM or disks sum to 0.
        return _sortField switch
        {
            "manufacturer" => _sortAsc ? filtered.OrderBy(d => d.Inventory.Windows?.ComputerManufacturer) : filtered.OrderByDescending(d => d.Inventory.Windows?.ComputerManufacturer),
            "cpu" => _sortAsc ? filtered.OrderBy(d => d.Inventory.Processors.FirstOrDefault()?.Name) : filtered.OrderByDescending(d => d.Inventory.Processors.FirstOrDefault()?.Name),
            "ram" => _sortAsc ? filtered.OrderBy(d => d.Inventory.RamModules.Sum(r => r.CapacityBytes)) : filtered.OrderByDescending(d => d.Inventory.RamModules.Sum(r => r.CapacityBytes)),
            "disk" => _sortAsc ? filtered.OrderBy(d => d.Inventory.Disks.Sum(dk => dk.SizeBytes)) : filtered.OrderByDescending(d => d.Inventory.Disks.Sum(dk => dk.SizeBytes)),
            _ => _sortAsc ? filtered.OrderBy(d => d.MachineName) : filtered.OrderByDescending(d => d.MachineName),
        };
    }

    private RenderFragment RenderGroupedReport(string title, IEnumerable<GroupItem> groups, string color) => builder =>
    {
        var grouped = groups.ToList();
        // The longest bar is scaled to 100%. The fallback of 1 only applies to an empty list,
        // where the loop never runs.
        var maxCount = grouped.Count > 0 ? grouped.Max(g => g.Count) : 1;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "me-section-header");
        builder.AddContent(2, title);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rpt-group-list");
        foreach (var group in grouped)
        {
            // pct is the share of all machines, while barPct is relative to the largest group.
            // With 200 machines and groups of 40 and 10, pct is 20 and 5 and the bars are 100% and
            // 25% wide.
            var pct = (double)group.Count / _data.Count * 100;
            var barPct = (double)group.Count / maxCount * 100;
            var g = group;
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "rpt-group-row");
            // The click handler captures this group's label and machine list, so clicking a row
            // drills into exactly those machines.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DrillInto(g.Label, g.Machines)));
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "rpt-group-label");
            builder.AddAttribute(10, "title", group.Label);
            builder.AddContent(11, group.Label);
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "rpt-group-bar");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "rpt-group-fill");
            builder.AddAttribute(16, "style", "width:" + barPct.ToString("F0") + "%; background:" + color + ";");
            // The count is drawn inside the bar only when it is wider than 15%, since narrower
            // bars have no room for it. The count column beside the bar always shows it.
            if (barPct > 15)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "rpt-group-fill-label");
                builder.AddContent(19, group.Count);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "rpt-group-count");
            builder.AddContent(22, group.Count);
            builder.CloseElement();
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "rpt-group-pct");
            // The percent sign is written before the number, so 20 is shown as %20.
            builder.AddContent(25, "%");
            builder.AddContent(26, pct.ToString("F0"));
            builder.CloseElement();
            builder.AddMarkupContent(27, "<div class=\"rpt-group-arrow\">→</div>");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private List<SoftwareGroup> GetSoftwareGroups()
    {
        var search = _search;
        // Flattens to (machine, program) pairs, drops nameless entries and keeps those whose name
        // or publisher matches the search. Grouping is on the exact name, so different spellings
        // form separate groups.
        return _data.SelectMany(d => d.Inventory.InstalledSoftware.Select(sw => (Machine: d, Sw: sw)))
            .Where(x => !string.IsNullOrEmpty(x.Sw.Name))
            .Where(x => string.IsNullOrEmpty(search) || AramaMetni.Icerir(x.Sw.Name, search) || AramaMetni.Icerir(x.Sw.Publisher ?? "", search))
            .GroupBy(x => x.Sw.Name)
            .Select(g => new SoftwareGroup { Name = g.Key, Count = g.Select(x => x.Machine.AgentId).Distinct().Count(), Publisher = g.First().Sw.Publisher, Machines = g.Select(x => x.Machine).DistinctBy(m => m.AgentId).ToList() })
            .OrderByDescending(s => s.Count).Take(300).ToList();
    }

    /// <summary>
    /// Selects which field set the query builder offers, based on _kunyeEnabled.
    /// </summary>
    private QueryField[] QueryFields => _kunyeEnabled ? _queryFieldsFull : _queryFieldsNoKunye;

    // -------------------------------------------------------------------------
    // CSV / Excel indirme
    // -------------------------------------------------------------------------

    private void ExportAllCsv()
    {
        // Does not download anything itself: it opens the drill view for all machines, and that
        // view can then export.
        DrillInto("Tüm Bilgisayarlar", _data);
    }

    private async Task ExportDrillCsv()
    {
        if (_drillGroup is null || _drillGroup.Machines.Count == 0) return;
        // _queryResults is set to the drill's filtered machines only for the duration of
        // ExportToExcel, and then cleared to null.
        _queryResults = _drillFilteredMachines;
        await ExportToExcel();
        _queryResults = null;
    }

    // -------------------------------------------------------------------------
    // Yardımcı metodlar
    // -------------------------------------------------------------------------

    private static string FormatSize(long bytes) =>
        bytes <= 0 ? "—" :
        bytes >= 1099511627776L ? $"{bytes / (double)1099511627776L:F1} TB" :
        bytes >= 1073741824L ? $"{bytes / (double)1073741824L:F0} GB" :
        bytes >= 1048576L ? $"{bytes / (double)1048576L:F0} MB" :
        $"{bytes / 1024.0:F0} KB";

    /// <summary>
    /// "Intel(R) Core(TM) i5" becomes "Intel Core i5". Each pair of spaces left by a removal
    /// becomes one space.
    /// </summary>
    private static string ShortCpu(string? name) =>
        string.IsNullOrEmpty(name) ? "—" : name.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();

    /// <summary>
    /// "Microsoft Windows 11 Pro" becomes "W11 Pro", followed by a space and DisplayVersion.
    /// </summary>
    private static string ShortOs(WindowsInfo? w) =>
        w is null ? "—" : w.ProductName.Replace("Microsoft ", "").Replace("Windows ", "W") + " " + w.DisplayVersion;

    private static string CalcUptime(string? lastBoot)
    {
        if (string.IsNullOrEmpty(lastBoot)) return "—";
        // Uptime is measured from the local current time. 2 days 5 hours gives "2 gün 5 saat", and
        // under a day gives hours and minutes. A value that cannot be parsed is returned
        // unchanged.
        if (DateTimeOffset.TryParse(lastBoot, out var boot))
        {
            var uptime = DateTimeOffset.Now - boot;
            return uptime.TotalDays >= 1 ? $"{(int)uptime.TotalDays} gün {uptime.Hours} saat" : $"{uptime.Hours} saat {uptime.Minutes} dk";
        }
        return lastBoot;
    }

    /// <summary>
    /// Treats blanks and the "-" and "—" placeholders as no user.
    /// </summary>
    private static bool IsEmptyUser(string? u) =>
        string.IsNullOrWhiteSpace(u) || u == "-" || u == "—";

    /// <summary>
    /// The user is chosen in this order: the reported active user, then the first session, then the
    /// most recently used profile that is not a local admin, and otherwise an empty string.
    /// </summary>
    private string GetActiveUser(InventoryData d)
    {
        if (!IsEmptyUser(d.ActiveUser)) return d.ActiveUser;
        if (d.Inventory.UserSessions.Count > 0) return d.Inventory.UserSessions[0].Username;
        var profile = d.Inventory.UserProfiles
            .Where(p => !p.IsLocalAdmin && !string.IsNullOrEmpty(p.UserName))
            .OrderByDescending(p => p.LastUseTime)
            .FirstOrDefault();
        return profile?.UserName ?? "";
    }

    private string FormatUser(InventoryData d)
    {
        var u = GetActiveUser(d);
        if (IsEmptyUser(u)) return "—";
        // Only the part after "DOMAIN\" is looked up, so the display-name map is keyed by bare
        // account names.
        var account = u.Contains('\\') ? u[(u.IndexOf('\\') + 1)..] : u;
        if (_userDisplayNames.TryGetValue(account, out var displayName) && !string.IsNullOrEmpty(displayName))
            return account + " (" + displayName + ")";
        return account;
    }

    private static string FormatMac(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return "—";
        // Removes ':', '-' and '.' separators. "00-1a-2b-3c-4d-5e" becomes "00:1A:2B:3C:4D:5E",
        // and anything that is not 12 characters after cleaning is returned as given.
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "");
        if (clean.Length != 12) return mac;
        return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2).ToUpper()));
    }

    private async Task SurucuCsvIndir()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Bilgisayar;Tesis;IP;Cihaz;Sinif;Donanim Kimligi;Durum");
        foreach (var d in _data.Where(x => x.Inventory.SorunluCihazlar.Count > 0).OrderBy(x => x.MachineName))
            foreach (var c in d.Inventory.SorunluCihazlar)
                sb.AppendLine($"{d.MachineName};{d.TesisAdi};{d.IpAddress};{c.Ad};{c.Sinif};{c.DonanimKimligi};{c.HataMetni}");
        // The whole text goes out as a single string entry rather than one entry per row, with the
        // final line break trimmed. Cell values are written as they are, without CsvDeger quoting.
        await DosyaIndirme.CsvAsync(JS, "Surucu_Eksikleri.csv", new[] { sb.ToString().TrimEnd('\r', '\n') });
    }
}
