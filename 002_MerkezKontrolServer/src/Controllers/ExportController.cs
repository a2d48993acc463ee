/*
 * Builds Excel downloads of software inventory, USB, session and alert records, one worksheet per
 * endpoint. Each action opens its own short-lived database context, asks KapsamServisi for the
 * caller's allowed facility ids, and, when that list is not null, keeps only records whose agent
 * belongs to one of those facilities. A shared lookup maps agent ids and machine names to facility
 * names for the last column. Rows are written under a bold header row, columns are sized, and
 * ExcelFile serialises the workbook into the response.
 */
using ClosedXML.Excel;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// The attributes sit on the class, so the authorization requirement and the "agents.view"
/// permission apply to every action below.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("agents.view")]
public sealed class ExportController : ControllerBase
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly KapsamServisi _kapsam;

    public ExportController(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        KapsamServisi kapsam)
    {
        _dbFactory = dbFactory;
        _kapsam = kapsam;
    }

    /// <summary>
    /// Uses the signed-in user's name and the request's abort token, so the scope lookup is
    /// cancelled if the client disconnects.
    /// </summary>
    private Task<List<int>?> TesislerAsync() =>
        _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

    /// <summary>
    /// Returns a case-insensitive map where both an agent's AgentId and its MachineName point to
    /// its facility name; e.g. agent "A1" on machine "PC-01" in facility 3 named "X" yields
    /// "A1"→"X" and "PC-01"→"X", and "pc-01" finds it too.
    /// </summary>
    private static async Task<Dictionary<string, string>> TesisHaritasiAsync(MerkezKontrolDbContext db)
    {
        var tesisAdlari = await db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name);
        var harita = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no facilities no agent can be mapped, so the agent query is skipped and an empty
        // map is returned.
        if (tesisAdlari.Count == 0) return harita;
        var ajanlar = await db.Agents.AsNoTracking()
            .Where(a => a.FacilityId != null)
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToListAsync();
        // Agents whose FacilityId has no matching facility row are left out, so their rows get an
        // empty facility cell.
        foreach (var a in ajanlar)
            if (a.FacilityId != null && tesisAdlari.TryGetValue(a.FacilityId.Value, out var ad))
            {
                harita[a.AgentId] = ad;
                // Machine names are added only when non-empty, so an empty string never becomes a
                // key.
                if (!string.IsNullOrEmpty(a.MachineName)) harita[a.MachineName] = ad;
            }
        return harita;
    }

    [HttpGet("software-inventory")]
    public async Task<IActionResult> ExportSoftwareInventory()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tesisler = await TesislerAsync();
        // The facility-name map is built from all agents, not just the filtered ones; lookups
        // below only ever use ids that passed the filter.
        var tesisAdlari = await TesisHaritasiAsync(db);
        var envQ = db.HardwareInventories.AsNoTracking();
        // A null scope list leaves the query unfiltered; otherwise the EXISTS-style subquery drops
        // records whose agent is unknown, has no facility, or sits outside the list, and an empty
        // list matches nothing.
        if (tesisler != null)
            envQ = envQ.Where(h =>
                db.Agents.Any(a => a.AgentId == h.AgentId
                    && a.FacilityId != null
                    && tesisler.Contains(a.FacilityId.Value)));
        // Unlike the log exports, inventory rows are not capped, so every matching record is
        // loaded into memory.
        var inventories = await envQ.ToListAsync();

        var agents = await db.Agents.AsNoTracking()
            .Select(a => new { a.AgentId, a.MachineName })
            .ToListAsync();
        // Maps agent id to machine name so each sheet row shows a readable computer name.
        var agentNames = agents.ToDictionary(a => a.AgentId, a => a.MachineName);

        // Case-insensitive matching lets the stored JSON use any property casing when it is read
        // into the shared HardwareInventory model.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Yazılım Envanteri");
        ws.Cell(1, 1).Value = "Bilgisayar";
        ws.Cell(1, 2).Value = "Yazılım Adı";
        ws.Cell(1, 3).Value = "Versiyon";
        ws.Cell(1, 4).Value = "Yayıncı";
        ws.Cell(1, 5).Value = "Kurulum Tarihi";
        ws.Cell(1, 6).Value = "Tesis";
        ws.Row(1).Style.Font.Bold = true;

        // Row 1 holds the headers, so data starts at row 2 and grows by one per installed program,
        // not per inventory record.
        int row = 2;
        foreach (var inv in inventories)
        {
            try
            {
                var hw = JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(inv.InventoryJson, jsonOpts);
                // A record with null JSON content or no software list adds no rows.
                if (hw?.InstalledSoftware == null) continue;
                // Falls back to the raw AgentId when the agent is no longer in the Agents table.
                var machineName = agentNames.GetValueOrDefault(inv.AgentId, inv.AgentId);
                foreach (var sw in hw.InstalledSoftware)
                {
                    ws.Cell(row, 1).Value = machineName;
                    ws.Cell(row, 2).Value = sw.Name;
                    ws.Cell(row, 3).Value = sw.Version;
                    ws.Cell(row, 4).Value = sw.Publisher;
                    ws.Cell(row, 5).Value = sw.InstallDate;
                    ws.Cell(row, 6).Value = tesisAdlari.GetValueOrDefault(inv.AgentId, "");
                    row++;
                }
            }
            catch { }
        }
        // Column widths are fitted only after every row is written, so they cover the data as well
        // as the headers.
        ws.Columns().AdjustToContents();
        return ExcelFile(wb, "YazilimEnvanteri.xlsx");
    }

    [HttpGet("usb-logs")]
    public async Task<IActionResult> ExportUsbLogs()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tesisler = await TesislerAsync();
        var tesisAdlari = await TesisHaritasiAsync(db);
        var logsQ = db.UsbDeviceLogs.AsNoTracking();
        if (tesisler != null)
            logsQ = logsQ.Where(l =>
                db.Agents.Any(a => a.AgentId == l.AgentId
                    && a.FacilityId != null
                    && tesisler.Contains(a.FacilityId.Value)));
        // Ordering by CreatedAt descending before Take keeps the 5000 most recent entries, newest
        // first.
        var logs = await logsQ.OrderByDescending(l => l.CreatedAt).Take(5000).ToListAsync();

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("USB Logları");
        ws.Cell(1, 1).Value = "Tarih";
        ws.Cell(1, 2).Value = "Bilgisayar";
        ws.Cell(1, 3).Value = "Kullanıcı";
        ws.Cell(1, 4).Value = "Olay";
        ws.Cell(1, 5).Value = "Cihaz Adı";
        ws.Cell(1, 6).Value = "Üretici";
        ws.Cell(1, 7).Value = "Tür";
        ws.Cell(1, 8).Value = "Seri No";
        ws.Cell(1, 9).Value = "Tesis";
        ws.Row(1).Style.Font.Bold = true;

        int row = 2;
        foreach (var log in logs)
        {
            // The timestamp is converted to the server's local time and written as formatted text,
            // so the cell holds a string rather than an Excel date.
            ws.Cell(row, 1).Value = log.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            ws.Cell(row, 2).Value = log.MachineName;
            ws.Cell(row, 3).Value = log.ActiveUser;
            // Any event type other than "Connected" is shown with the second label.
            ws.Cell(row, 4).Value = log.EventType == "Connected" ? "Bağlandı" : "Çıkarıldı";
            ws.Cell(row, 5).Value = log.DeviceName;
            ws.Cell(row, 6).Value = log.Manufacturer;
            ws.Cell(row, 7).Value = log.DeviceType;
            ws.Cell(row, 8).Value = log.SerialNumber;
            ws.Cell(row, 9).Value = tesisAdlari.GetValueOrDefault(log.AgentId, "");
            row++;
        }
        ws.Columns().AdjustToContents();
        return ExcelFile(wb, "USBLogları.xlsx");
    }

    [HttpGet("session-logs")]
    public async Task<IActionResult> ExportSessionLogs()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tesisler = await TesislerAsync();
        var tesisAdlari = await TesisHaritasiAsync(db);
        var logsQ = db.SessionLogs.AsNoTracking();
        if (tesisler != null)
            logsQ = logsQ.Where(l =>
                db.Agents.Any(a => a.AgentId == l.AgentId
                    && a.FacilityId != null
                    && tesisler.Contains(a.FacilityId.Value)));
        // Same cap as the USB export: the 5000 newest session entries.
        var logs = await logsQ.OrderByDescending(l => l.CreatedAt).Take(5000).ToListAsync();

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Oturum Logları");
        ws.Cell(1, 1).Value = "Tarih";
        ws.Cell(1, 2).Value = "Bilgisayar";
        ws.Cell(1, 3).Value = "Kullanıcı";
        ws.Cell(1, 4).Value = "Olay";
        ws.Cell(1, 5).Value = "Tesis";
        ws.Row(1).Style.Font.Bold = true;

        int row = 2;
        foreach (var log in logs)
        {
            ws.Cell(row, 1).Value = log.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
            ws.Cell(row, 2).Value = log.MachineName;
            ws.Cell(row, 3).Value = log.Username;
            // Any event type other than "Login" is shown with the second label.
            ws.Cell(row, 4).Value = log.EventType == "Login" ? "Giriş" : "Çıkış";
            ws.Cell(row, 5).Value = tesisAdlari.GetValueOrDefault(log.AgentId, "");
            row++;
        }
        ws.Columns().AdjustToContents();
        return ExcelFile(wb, "OturumLogları.xlsx");
    }

    [HttpGet("alert-logs")]
    public async Task<IActionResult> ExportAlertLogs()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tesisler = await TesislerAsync();
        var tesisAdlari = await TesisHaritasiAsync(db);
        var logsQ = db.AlertLogs.AsNoTracking();
        if (tesisler != null)
            logsQ = logsQ.Where(l =>
                db.Agents.Any(a => a.AgentId == l.AgentId
                    && a.FacilityId != null
                    && tesisler.Contains(a.FacilityId.Value)));
        // Same cap again: the 5000 newest alert entries.
        var logs = await logsQ.OrderByDescending(l => l.CreatedAt).Take(5000).ToListAsync();

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Alarm Logları");
        ws.Cell(1, 1).Value = "Tarih";
        ws.Cell(1, 2).Value = "Bilgisayar";
        ws.Cell(1, 3).Value = "Metrik";
        ws.Cell(1, 4).Value = "Değer (%)";
        ws.Cell(1, 5).Value = "Eşik (%)";
        ws.Cell(1, 6).Value = "Mesaj";
        ws.Cell(1, 7).Value = "Tesis";
        ws.Row(1).Style.Font.Bold = true;

        int row = 2;
        foreach (var log in logs)
        {
            ws.Cell(row, 1).Value = log.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            ws.Cell(row, 2).Value = log.MachineName;
            ws.Cell(row, 3).Value = log.Metric;
            // Value and Threshold are written as they are stored; the "%" appears only in the
            // header text.
            ws.Cell(row, 4).Value = log.Value;
            ws.Cell(row, 5).Value = log.Threshold;
            ws.Cell(row, 6).Value = log.Message;
            ws.Cell(row, 7).Value = tesisAdlari.GetValueOrDefault(log.AgentId, "");
            row++;
        }
        ws.Columns().AdjustToContents();
        return ExcelFile(wb, "AlarmLogları.xlsx");
    }

    /// <summary>
    /// Saves the whole workbook into memory and returns its bytes with the xlsx content type and
    /// the given download name; ToArray copies the buffer, so disposing the stream afterwards does
    /// not affect the response.
    /// </summary>
    private FileContentResult ExcelFile(XLWorkbook wb, string fileName)
    {
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return File(ms.ToArray(),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }
}
