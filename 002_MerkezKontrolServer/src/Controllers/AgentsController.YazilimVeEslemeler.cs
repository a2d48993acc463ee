/*
 * Serves agent data from stored inventory and agent rows. The two per-agent endpoints deserialize
 * that agent's saved inventory JSON and return installed program names, or name and version pairs;
 * a missing row or unparsable JSON gives an empty array with status 200. The two binding endpoints
 * first ask KapsamServisi for the caller's permitted facility ids. A null answer means no facility
 * filter; otherwise only agents assigned to one of those facilities are returned.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    // DB'den detaylı envanteri okuyup "yüklü programlar" listesini hazırlar.
    // Sadece adı dolu olanları döner.
    [HttpGet("{agentId}/installed-software")]
    public async Task<IActionResult> GetInstalledSoftware(string agentId)
    {
        var row = await _db.HardwareInventories.FirstOrDefaultAsync(h => h.AgentId == agentId);
        // A missing inventory is not treated as not-found: the caller still gets 200 with an empty
        // list.
        if (row == null) return Ok(Array.Empty<string>());
        try
        {
            // Case-insensitive matching lets JSON keys such as "installedSoftware" bind to the
            // model properties; a literal JSON null yields a null inv, which the ?? below turns
            // into an empty list.
            var inv = System.Text.Json.JsonSerializer.Deserialize<Shared.Models.HardwareInventory>(
                row.InventoryJson, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var list = inv?.InstalledSoftware?.Select(s => s.Name)
                               .Where(n => !string.IsNullOrEmpty(n)).ToList()
                       ?? new List<string>();
            return Ok(list);
        }
        catch
        {
            // Any deserialization error produces the same empty answer as a missing row, so
            // clients cannot tell the two apart.
            return Ok(Array.Empty<string>());
        }
    }

    // Yüklü programlar + sürüm (Name+Version).
    // Agent'in detaylı envanter JSON'unu parse ediyor (aynı InstalledSoftware koleksiyonu).
    [HttpGet("{agentId}/installed-software-with-version")]
    public async Task<IActionResult> GetInstalledSoftwareWithVersion(string agentId)
    {
        var row = await _db.HardwareInventories.FirstOrDefaultAsync(h => h.AgentId == agentId);
        if (row == null) return Ok(Array.Empty<object>());
        try
        {
            var inv = System.Text.Json.JsonSerializer.Deserialize<Shared.Models.HardwareInventory>(
                row.InventoryJson, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The cast to object? lets the ?? combine the anonymous-type list with a plain
            // List<object>.
            var list = (object?)inv?.InstalledSoftware?
                            .Where(s => !string.IsNullOrEmpty(s.Name))
                            .Select(s => new { Name = s.Name, Version = s.Version })
                            .ToList()
                       ?? new List<object>();
            return Ok(list);
        }
        catch
        {
            return Ok(Array.Empty<object>());
        }
    }

    // Kullanıcı bilgileri: agentId → kullanıcı adı map.
    // Detaylı envanter JSON'undan okunur; kullanıcı adı boş olan satırlar atlanır.
    // Yetkili CC atamasına göre filtreler — yetkisiz ajan satırı yok.
    [HttpGet("user-ad-bindings")]
    public async Task<IActionResult> GetUserAdBindings(
        [FromServices] MerkezKontrol.Server.Services.KapsamServisi kapsam)
    {
        // Null here means the caller is unrestricted, so no facility filter is added.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.HardwareInventories.AsQueryable();
        if (tesisler != null)
        {
            // HWI'da TesisId yok — Agent join'i ile filtrele.
            q = q.Where(h => _db.Agents.Any(a => a.AgentId == h.AgentId
                                              && a.FacilityId != null
                                              && tesisler.Contains(a.FacilityId!.Value)));
        }
        var rows = await q.ToListAsync();
        var map = new Dictionary<string, string>();
        foreach (var row in rows)
        {
            var username = ExtractUserFromJson(row.InventoryJson);
            if (!string.IsNullOrEmpty(username))
                map[row.AgentId] = username;
        }
        return Ok(map);
    }

    // Künye numarası map — agentId → kunyeNo.
    // Sadece KunyeNo dolu olan ajanlar döner.
    // Yetkili CC atamasına göre filtreler — yetkisiz ajan satırı yok.
    [HttpGet("kunye-bindings")]
    public async Task<IActionResult> GetKunyeBindings(
        [FromServices] MerkezKontrol.Server.Services.KapsamServisi kapsam)
    {
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Both null and empty KunyeNo values are skipped.
        var q = _db.Agents.Where(a => a.KunyeNo != null && a.KunyeNo != "");
        if (tesisler != null) q = q.Where(a => a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value));
        var rows = await q.Select(a => new { a.AgentId, a.KunyeNo })
            .ToListAsync(HttpContext.RequestAborted);
        // The result serializes as an array of objects with AgentId and KunyeNo fields.
        return Ok(rows);
    }
}
