/*
 * Filters the page's inventory list with user-built query conditions and exports the matches as an
 * Excel 2003 XML spreadsheet. It also holds formatting helpers for network speeds and durations,
 * and a date filter for session logs. RunQuery folds each row through EvalConditions and
 * EvalSingle, which read text and numeric values from GetFieldValue and GetNumericFieldValue by
 * the same field keys used in the query field lists. RunQuery stores its matches in _queryResults,
 * which ExportToExcel reads, so a query must run before an export produces a file.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports
{
    [Inject] private RemoteSessionService Oturumlar { get; set; } = default!;
    /// <summary>
    /// Used by ExportToExcel to hand the finished workbook to the browser-side
    /// remoteControl.downloadFile function.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private LocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private KunyeSorguAyari KunyeSorgu { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// RunQuery filters this list, not _tumVeri.
    /// </summary>
    private List<InventoryData> _data = new();
    private List<InventoryData> _tumVeri = new(); // tesis filtresi uygulanmamış ham veri
    /// <summary>
    /// Written by SetTesisFilter.
    /// </summary>
    private string _tesisFilter = "";
    private List<string> _tesisler = new();
    private List<SessionLogDto> _sessions = new();
    /// <summary>
    /// Starts as "all", the key of the first entry in _reportCategories.
    /// </summary>
    private string _activeReport = "all";
    private string _netTypeFilter = ""; // "" = tümü, "Wi-Fi" veya "Ethernet"
    private string _sessionView = "users"; // users | machines | stats
    private string _search = "";
    private string _sortField = "machine";
    private bool _sortAsc = true;

    // Drill-down state
    private string _drillSearch = "";
    private string _drillNetFilter = "";

    // Monitor sub-view: manufacturer | resolution | serial
    private string _monitorView = "manufacturer";

    // Query Builder
    private List<QueryCondition> _queryConditions = new();

    // Künye
    private bool _kunyeEnabled = true;
    /// <summary>
    /// Set together with _showKunyePopup by QueryKunye.
    /// </summary>
    private string _kunyePopupNo = "";

    private string _tpmFilter = "all";

    // Garanti / Demirbaş
    private Dictionary<string, GarantiBilgisi> _garanti = new(StringComparer.OrdinalIgnoreCase);
    private string _garantiMesaj = "";
    private string _garantiHata = "";
    private string _sorgulanan = "";
    private string _elleAjan = "";
    private string _elleMakine = "";
    private string _elleUrun = "";
    private string _elleKaynak = "elle";

    // Güvenlik Durumu
    private string _guvAvUrun = "";
    private string _guvAvDurum = "";
    private string _guvSearch = "";

    /// <summary>
    /// Keys compare without regard to case.
    /// </summary>
    private Dictionary<string, string> _userDisplayNames = new(StringComparer.OrdinalIgnoreCase);

    private async Task ExportToExcel()
    {
        // With no query run yet (null) or an empty result, no file is produced and no download
        // starts.
        if (_queryResults == null || _queryResults.Count == 0) return;

        var sb = new System.Text.StringBuilder();
        // SpreadsheetML: the mso-application processing instruction lets Excel open the .xls file,
        // and style "h" styles the header row.
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.AppendLine("<Styles><Style ss:ID=\"h\"><Font ss:Bold=\"1\"/><Interior ss:Color=\"#D9E1F2\" ss:Pattern=\"Solid\"/></Style></Styles>");
        sb.AppendLine("<Worksheet ss:Name=\"Sorgu Sonucu\"><Table>");

        // Header
        var headers = new List<string> { "Durum", "Bilgisayar" };
        // The Künye column depends on _kunyeEnabled, and the data rows test the same flag, so
        // headers and cells stay aligned.
        if (_kunyeEnabled) headers.Add("Künye No");
        headers.AddRange(new[] { "IP", "Kullanıcı", "Açıklama", "İşletim Sistemi", "Üretici", "Model", "İşlemci",
            "RAM (GB)", "Disk (GB)", "Boş Disk C: (GB)", "Ağ Hızı (Mbps)", "Monitörler", "Monitör Seri No", "BIOS Seri No", "Agent Sürüm" });
        var headerArr = headers.ToArray();
        sb.AppendLine("<Row ss:StyleID=\"h\">");
        foreach (var h in headerArr)
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(h)}</Data></Cell>");
        sb.AppendLine("</Row>");

        foreach (var d in _queryResults)
        {
            // 1_073_741_824 is 2^30 bytes per GB, so two 8 GB modules (17_179_869_184 bytes) give
            // 16.0.
            var ramGb = d.Inventory.RamModules.Sum(r => r.CapacityBytes) / 1_073_741_824.0;
            var diskGb = d.Inventory.Disks.Sum(dk => dk.SizeBytes) / 1_073_741_824.0;
            // Free space is summed over every partition on every disk whose drive letter starts
            // with "C".
            var freeCGb = d.Inventory.Disks.SelectMany(dk => dk.Partitions).Where(p => p.DriveLetter.StartsWith("C")).Sum(p => p.FreeBytes) / 1_073_741_824.0;
            // DefaultIfEmpty(0) keeps Max from throwing when no adapter is enabled, giving 0.
            // Otherwise the fastest enabled adapter wins, so 1_000_000_000 bps becomes 1000.
            var netSpeed = d.Inventory.NetworkAdapters.Where(n => n.IsEnabled).Select(n => n.SpeedBps).DefaultIfEmpty(0).Max() / 1_000_000.0;
            // Trim drops the outer space left when the manufacturer or name is empty.
            var monitorNames = string.Join("; ", d.Inventory.Monitors.Select(m => $"{m.Manufacturer} {m.Name} {m.WidthPixels}x{m.HeightPixels}".Trim()));
            // Empty serials are left out, so this list can be shorter than the monitor list in the
            // previous cell.
            var monitorSerials = string.Join("; ", d.Inventory.Monitors.Select(m => m.SerialNumber).Where(s => !string.IsNullOrEmpty(s)));

            sb.AppendLine("<Row>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{(d.IsOnline ? "Çevrimiçi" : "Çevrimdışı")}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.MachineName)}</Data></Cell>");
            if (_kunyeEnabled) sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.KunyeNo)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.IpAddress)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(FormatUser(d))}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.ComputerDescription)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.Inventory.Windows?.ProductName ?? "")}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.Inventory.Windows?.ComputerManufacturer ?? "")}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.Inventory.Windows?.ComputerModel ?? "")}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.Inventory.Processors.FirstOrDefault()?.Name ?? "")}</Data></Cell>");
            // Numeric cells are formatted with the invariant culture. A comma decimal separator
            // would not parse as a Number in the sheet.
            sb.AppendLine($"<Cell><Data ss:Type=\"Number\">{ramGb.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"Number\">{diskGb.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"Number\">{freeCGb.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}</Data></Cell>");
            // F0 writes the speed as a whole number of Mbps.
            sb.AppendLine($"<Cell><Data ss:Type=\"Number\">{netSpeed.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(monitorNames)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(monitorSerials)}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.Inventory.Bios?.SerialNumber ?? "")}</Data></Cell>");
            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{Esc(d.AgentVersion)}</Data></Cell>");
            sb.AppendLine("</Row>");
        }

        sb.AppendLine("</Table></Worksheet></Workbook>");

        // The bytes are UTF-8 to match the encoding named in the XML header. They are
        // Base64-encoded because the download goes through JS interop as a string, and the file
        // name carries a year-month-day_hour-minute stamp from Saat.Simdi.
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        await JS.InvokeVoidAsync("remoteControl.downloadFile", $"SorguSonucu_{MerkezKontrol.Shared.Saat.Simdi:yyyyMMdd_HHmm}.xls", b64);
    }

    /// <summary>
    /// A null or empty number leaves the popup state unchanged.
    /// </summary>
    private void QueryKunye(string kunyeNo)
    {
        // Sorgu ekranında künye popup'ı göster
        if (!string.IsNullOrEmpty(kunyeNo))
        {
            _kunyePopupNo = kunyeNo;
            _showKunyePopup = true;
        }
    }

    /// <summary>
    /// "&amp;" is replaced first so the ampersands of the entities added after it are not escaped
    /// again. Null and empty both give "".
    /// </summary>
    private static string Esc(string? s) => string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Stores the value, then calls TesisUygula synchronously, and returns a completed task so it
    /// fits a Task-returning handler.
    /// </summary>
    private Task SetTesisFilter(string value) { _tesisFilter = value; TesisUygula(); return Task.CompletedTask; }
    /// <summary>
    /// Each entry gives a key, a Turkish title and an icon.
    /// </summary>
    private static readonly ReportCategory[] _reportCategories = {
        new("all", "Tüm Cihazlar", "🖥️"),
        new("os", "İşletim Sistemi", "🪟"),
        new("manufacturer", "Üretici", "🏭"),
        new("model", "Model", "📋"),
        new("cpu", "İşlemci", "⚡"),
        new("ram", "RAM", "🧮"),
        new("disk", "Disk", "💾"),
        new("monitor", "Monitörler", "🖵"),
        new("software", "Yazılım", "📦"),
        new("net-speed", "Ağ Hızı", "⚡"),
        new("network", "Alt Ağ", "🌐"),
        new("uptime", "Çalışma Süresi", "⏱️"),
        new("agent-version", "Agent Sürüm", "🔄"),
        new("bios", "BIOS / Anakart", "🔧"),
        new("surucu", "Sürücü Eksikleri", "⚠️"),
        new("tpm", "TPM Modülü", "🔒"),
        new("guvenlik", "Güvenlik Durumu", "🛡️"),
        new("garanti", "Garanti / Demirbaş", "🧾"),
        new("sessions", "Bağlantı Performansı", "📊"),
        new("query", "Sorgu Oluşturucu", "🔍"),
    };

    /// <summary>
    /// Every key here is handled by GetFieldValue or GetNumericFieldValue, so each field yields a
    /// value in EvalSingle.
    /// </summary>
    private static readonly QueryField[] _queryFieldsFull = {
        new("machine", "Bilgisayar Adı"), new("ip", "IP Adresi"),
        new("user", "Aktif Kullanıcı"), new("kunye", "Künye No"),
        new("os", "İşletim Sistemi"), new("os-version", "İS Sürüm"),
        new("manufacturer", "Üretici"), new("model", "Model"),
        new("cpu", "İşlemci"), new("ram-gb", "RAM (GB)"),
        new("disk-gb", "Toplam Disk (GB)"), new("free-disk-gb", "Boş Disk C: (GB)"),
        new("net-speed-mbps", "Ağ Hızı (Mbps)"), new("monitor-count", "Monitör Sayısı"),
        new("monitor-manufacturer", "Monitör Üretici"), new("monitor-resolution", "Monitör Çözünürlük"), new("monitor-serial", "Monitör Seri No"),
        new("bios-serial", "BIOS Seri No"), new("agent-version", "Agent Sürüm"),
        new("status", "Durum"), new("software", "Yüklü Yazılım"),
    };

    /// <summary>
    /// Same as _queryFieldsFull except that the "kunye" field is absent.
    /// </summary>
    private static readonly QueryField[] _queryFieldsNoKunye = {
        new("machine", "Bilgisayar Adı"), new("ip", "IP Adresi"),
        new("user", "Aktif Kullanıcı"),
        new("os", "İşletim Sistemi"), new("os-version", "İS Sürüm"),
        new("manufacturer", "Üretici"), new("model", "Model"),
        new("cpu", "İşlemci"), new("ram-gb", "RAM (GB)"),
        new("disk-gb", "Toplam Disk (GB)"), new("free-disk-gb", "Boş Disk C: (GB)"),
        new("net-speed-mbps", "Ağ Hızı (Mbps)"), new("monitor-count", "Monitör Sayısı"),
        new("monitor-manufacturer", "Monitör Üretici"), new("monitor-resolution", "Monitör Çözünürlük"), new("monitor-serial", "Monitör Seri No"),
        new("bios-serial", "BIOS Seri No"), new("agent-version", "Agent Sürüm"),
        new("status", "Durum"), new("software", "Yüklü Yazılım"),
    };

    private void AddCondition() => _queryConditions.Add(new QueryCondition());
    /// <summary>
    /// An index at or past the end of the list is ignored.
    /// </summary>
    private void RemoveCondition(int idx) { if (idx < _queryConditions.Count) _queryConditions.RemoveAt(idx); }
    /// <summary>
    /// Clearing _queryResults also makes ExportToExcel return early until RunQuery runs again.
    /// </summary>
    private void ClearConditions() { _queryConditions.Clear(); _queryResults = null; }

    private void RunQuery()
    {
        // With no conditions, the result is a new list holding every row of _data.
        if (_queryConditions.Count == 0) { _queryResults = _data.ToList(); return; }
        _queryResults = _data.Where(d => EvalConditions(d)).ToList();
    }

    /// <summary>
    /// Conditions combine strictly left to right, with no precedence. A OR B AND C is evaluated as
    /// (A || B) &amp;&amp; C. The Logic of the first counted condition is never read, and any Logic
    /// other than "OR" acts as AND.
    /// </summary>
    private bool EvalConditions(InventoryData d)
    {
        bool? result = null;
        foreach (var cond in _queryConditions)
        {
            // Conditions with no field chosen are skipped. If every condition is skipped, result
            // stays null and the row matches.
            if (string.IsNullOrEmpty(cond.Field)) continue;
            bool match = EvalSingle(d, cond);
            if (result == null) result = match;
            else result = cond.Logic == "OR" ? result.Value || match : result.Value && match;
        }
        return result ?? true;
    }

    private bool EvalSingle(InventoryData d, QueryCondition c)
    {
        // Both lookups run for every field. Text fields give a null numeric value, and numeric
        // fields give "" as text.
        var val = GetFieldValue(d, c.Field);
        var numVal = GetNumericFieldValue(d, c.Field);
        // A null Value is treated as "".
        var target = c.Value?.Trim() ?? "";

        // "eq" and "neq" compare numerically with a 0.01 tolerance when the field is numeric and
        // the target parses as a double in the current culture. For example, ram-gb 15.999 eq "16"
        // differs by 0.001 and matches. In every other case they compare text without regard to
        // case. The ordering operators are false for text fields or unparsable targets. "starts"
        // with an empty target always matches, and an unknown operator returns true, so it filters
        // nothing.
        return c.Operator switch
        {
            "contains" => AramaMetni.Icerir(val, target),
            "eq" => numVal.HasValue && double.TryParse(target, out var ne) ? Math.Abs(numVal.Value - ne) < 0.01 : val.Equals(target, StringComparison.OrdinalIgnoreCase),
            "neq" => numVal.HasValue && double.TryParse(target, out var nn) ? Math.Abs(numVal.Value - nn) >= 0.01 : !val.Equals(target, StringComparison.OrdinalIgnoreCase),
            "gt" => numVal.HasValue && double.TryParse(target, out var ng) && numVal.Value > ng,
            "lt" => numVal.HasValue && double.TryParse(target, out var nl) && numVal.Value < nl,
            "gte" => numVal.HasValue && double.TryParse(target, out var nge) && numVal.Value >= nge,
            "lte" => numVal.HasValue && double.TryParse(target, out var nle) && numVal.Value <= nle,
            "starts" => val.StartsWith(target, StringComparison.OrdinalIgnoreCase),
            "empty" => string.IsNullOrEmpty(val),
            "notEmpty" => !string.IsNullOrEmpty(val),
            _ => true
        };
    }

    /// <summary>
    /// Multi-valued fields are flattened into one string. Monitor values are de-duplicated and
    /// joined by ", ", and software names are joined by "|", so "contains" can hit any single
    /// installed program. Unknown keys, including the numeric ones, give "".
    /// </summary>
    private string GetFieldValue(InventoryData d, string field) => field switch
    {
        "machine" => d.MachineName,
        "ip" => d.IpAddress,
        "user" => GetActiveUser(d),
        "kunye" => d.KunyeNo ?? "",
        "os" => d.Inventory.Windows?.ProductName ?? "",
        "os-version" => d.Inventory.Windows?.DisplayVersion ?? "",
        "manufacturer" => d.Inventory.Windows?.ComputerManufacturer ?? "",
        "model" => d.Inventory.Windows?.ComputerModel ?? "",
        "cpu" => d.Inventory.Processors.FirstOrDefault()?.Name ?? "",
        "bios-serial" => d.Inventory.Bios?.SerialNumber ?? "",
        "agent-version" => d.AgentVersion,
        "status" => d.IsOnline ? "Çevrimiçi" : "Çevrimdışı",
        "monitor-manufacturer" => string.Join(", ", d.Inventory.Monitors.Select(m => m.Manufacturer).Where(m => !string.IsNullOrEmpty(m)).Distinct()),
        "monitor-resolution" => string.Join(", ", d.Inventory.Monitors.Where(m => m.WidthPixels > 0).Select(m => $"{m.WidthPixels}x{m.HeightPixels}").Distinct()),
        "monitor-serial" => string.Join(", ", d.Inventory.Monitors.Select(m => m.SerialNumber).Where(s => !string.IsNullOrEmpty(s)).Distinct()),
        "software" => string.Join("|", d.Inventory.InstalledSoftware.Select(s => s.Name)),
        _ => ""
    };

    /// <summary>
    /// A non-null result marks the field as numeric for EvalSingle. Byte sizes use the same 2^30
    /// divisor and the same C-drive and fastest-enabled-adapter rules as ExportToExcel, so exported
    /// figures and query filters agree.
    /// </summary>
    private double? GetNumericFieldValue(InventoryData d, string field) => field switch
    {
        "ram-gb" => d.Inventory.RamModules.Sum(r => r.CapacityBytes) / 1_073_741_824.0,
        "disk-gb" => d.Inventory.Disks.Sum(dk => dk.SizeBytes) / 1_073_741_824.0,
        "free-disk-gb" => d.Inventory.Disks.SelectMany(dk => dk.Partitions).Where(p => p.DriveLetter.StartsWith("C")).Sum(p => p.FreeBytes) / 1_073_741_824.0,
        "net-speed-mbps" => d.Inventory.NetworkAdapters.Where(n => n.IsEnabled).Select(n => n.SpeedBps).DefaultIfEmpty(0).Max() / 1_000_000.0,
        "monitor-count" => d.Inventory.Monitors.Count,
        _ => null
    };

    /// <summary>
    /// A case-insensitive substring match on any of the three markers counts the adapter type as
    /// wireless.
    /// </summary>
    private static bool IsWifi(string adapterType) => adapterType.Contains("Wireless", StringComparison.OrdinalIgnoreCase) || adapterType.Contains("80211", StringComparison.OrdinalIgnoreCase) || adapterType.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bit/sn'i kaba hız bandına çevirir: "10 Gbps", "1 Gbps", "100 Mbps", "10 Mbps"</summary>
    private static string FormatSpeedBand(long bps)
    {
        // Each speed is rounded down to the highest band it reaches. 2_500_000_000 gives "1 Gbps"
        // and 300_000_000 gives "100 Mbps". Only speeds under 10 Mbps show their own value, so
        // 4_000_000 gives "4 Mbps".
        return bps switch
        {
            >= 10_000_000_000L => "10 Gbps",
            >= 1_000_000_000L  => "1 Gbps",
            >= 100_000_000L    => "100 Mbps",
            >= 10_000_000L     => "10 Mbps",
            _ => $"{bps / 1_000_000.0:F0} Mbps"
        };
    }

    /// <summary>Çevirmeyen kısa etiket: "10 Gbps", "100 Mbps", "1500 Mbps"</summary>
    private static string FormatSpeedShort(long bps)
    {
        // From 1 Gbps upward the label is banded like FormatSpeedBand, so 2_500_000_000 gives "1
        // Gbps".
        if (bps >= 10_000_000_000L) return "10 Gbps";
        if (bps >= 1_000_000_000L) return "1 Gbps";
        // Integer division truncates, so 150_900_000 gives "150 Mbps". Speeds under 1 Mbps fall
        // through to Kbps.
        if (bps >= 1_000_000L) return $"{bps / 1_000_000L} Mbps";
        if (bps > 0) return $"{bps / 1000L} Kbps";
        // Zero or negative speeds show a dash.
        return "—";
    }

    private List<SessionLogDto> GetFilteredSessions()
    {
        IEnumerable<SessionLogDto> filtered = _sessions.AsEnumerable();
        // Both bounds are optional and inclusive by whole day. They are compared with the local
        // calendar date of StartedAt, so the time of day is ignored.
        if (_sessionStart.HasValue) filtered = filtered.Where(s => s.StartedAt.LocalDateTime.Date >= _sessionStart.Value.Date);
        if (_sessionEnd.HasValue) filtered = filtered.Where(s => s.StartedAt.LocalDateTime.Date <= _sessionEnd.Value.Date);
        return filtered.ToList();
    }

    /// <summary>Toplam saniyeyi Türkçe süre metnine çevirir: "14g 3s 22dk", "3s 22dk", "5dk 12sn"</summary>
    private static string FormatDuration(int totalSeconds)
    {
        // Zero or negative totals show a dash.
        if (totalSeconds <= 0) return "—";
        var ts = TimeSpan.FromSeconds(totalSeconds);
        // Smaller units are dropped as the scale grows. 1_220_520 seconds is 14 days, 3 hours and
        // 2 minutes, giving "14g 3s 2dk". 3725 seconds gives "1s 2dk", and 312 gives "5dk 12sn".
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}g {ts.Hours}s {ts.Minutes}dk";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}s {ts.Minutes}dk";
        return $"{ts.Minutes}dk {ts.Seconds}sn";
    }
}
