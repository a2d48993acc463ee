/*
 * Serves read-only software inventory views. Each action opens its own DbContext, limits hardware
 * inventory rows to the facilities the caller's scope allows, deserializes each row's
 * InventoryJson and returns anonymous objects. GetAll lists every installed program per machine.
 * GuncellemeGerekenler compares each device's highest matching installed version against active
 * package versions. GetSummary groups entries by name, version and publisher. Rows whose JSON
 * cannot be parsed are skipped silently, so one bad inventory never fails a whole request.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// These attributes apply to every action, so each endpoint needs an authenticated user who also
/// holds the "software.view" permission.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("software.view")]
public sealed class SoftwareInventoryController(IDbContextFactory<MerkezKontrolDbContext> dbFactory) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetAll([FromServices] KapsamServisi kapsam)
    {
        // The context is created per request from the factory and disposed when the action
        // returns.
        await using var db = await dbFactory.CreateDbContextAsync();
        // The facility list comes from the caller's user name, so the same request can return
        // different rows for different users.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        // Tüm agent'lara ait envanterler (kapsam filtresi ile)
        var sorgu = db.HardwareInventories.AsNoTracking().AsQueryable();
        var agentSorgu = db.Agents.AsNoTracking().AsQueryable();
        // A null facility list leaves both queries unfiltered. A non-null list, even an empty one,
        // keeps only agents whose FacilityId is in it, so agents without a facility drop out.
        if (tesisler != null)
        {
            // The inventory filter is a correlated subquery on Agents, so an inventory row
            // survives only if its agent is in an allowed facility.
            sorgu = sorgu.Where(h => db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
            agentSorgu = agentSorgu.Where(a => a.FacilityId != null && tesisler.Contains(a.FacilityId.Value));
        }

        var envanterler = await sorgu.ToListAsync();

        // Agent ID → MachineName eşleştirmesi
        var makineAdlari = await agentSorgu
            .Select(a => new { a.AgentId, a.MachineName })
            .ToListAsync();
        // ToDictionary needs unique AgentIds among the selected agents; a duplicate would throw
        // before any software is read.
        var makineSozlugu = makineAdlari.ToDictionary(a => a.AgentId, a => a.MachineName);

        // Tüm envanterlerden yazılım çıkar
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var tumYazilimlar = new List<object>();

        foreach (var inv in envanterler)
        {
            try
            {
                // Any deserialization error is caught below, so that inventory simply contributes
                // nothing.
                var data = JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(inv.InventoryJson, opts);
                if (data?.InstalledSoftware == null) continue;

                // Inventories whose agent is missing from the dictionary show the raw AgentId as
                // the machine name.
                var makineAdi = makineSozlugu.GetValueOrDefault(inv.AgentId, inv.AgentId);
                foreach (var sw in data.InstalledSoftware)
                {
                    tumYazilimlar.Add(new
                    {
                        agentId     = inv.AgentId,
                        machineName = makineAdi,
                        name        = sw.Name,
                        version     = sw.Version,
                        publisher   = sw.Publisher,
                        installDate = sw.InstallDate
                    });
                }
            }
            catch { /* skip invalid JSON */ }
        }

        // The result is flat: one entry per installed program per machine, with no deduplication.
        return Ok(tumYazilimlar);
    }

    [HttpGet("guncelleme-gerekenler")]
    public async Task<IActionResult> GuncellemeGerekenler([FromServices] KapsamServisi kapsam, [FromQuery] int? paketId = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // 1) Yazılım paketlerini çek — paketId verilmişse sadece o pakete ait hedeflenmiş makinalar bulunur
        var paketler = await db.SoftwarePackages.AsNoTracking()
            .Where(p => p.IsActive && p.Version != "")
            .Where(p => !paketId.HasValue || p.Id == paketId)
            .Select(p => new { p.Id, p.Name, p.Version, p.DetectionValue, p.Category })
            .ToListAsync(HttpContext.RequestAborted);

        // Nothing to compare, so the catalog and inventories are never loaded.
        if (paketler.Count == 0)
            return Ok(Array.Empty<object>());

        // 2) PaketId bazlı yama kataloğu kurallarını önbelleğe al
        var paketKurallari = await db.YamaKatalogu.AsNoTracking()
            .Where(k => k.PaketId != null)
            .ToListAsync(HttpContext.RequestAborted);
        
        // Rules for which GirdiOlustur returns null are dropped. If a package has several usable
        // rules, only the first in query order is kept.
        var paketIsimleriCache = paketKurallari
            .Select(k => (PaketId: k.PaketId!.Value, Girdi: YamaKatalogServisi.GirdiOlustur(k)))
            .Where(k => k.Girdi != null)
            .GroupBy(k => k.PaketId)
            .ToDictionary(k => k.Key, k => k.First().Girdi!);

        // 3) Kapsam filtresine uygun envanterleri getir
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // This scope filter is the same as in GetAll, repeated here with cancellation tokens.
        var sorgu = db.HardwareInventories.AsNoTracking().AsQueryable();
        var agentSorgu = db.Agents.AsNoTracking().AsQueryable();
        if (tesisler != null)
        {
            sorgu = sorgu.Where(h => db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
            agentSorgu = agentSorgu.Where(a => a.FacilityId != null && tesisler.Contains(a.FacilityId.Value));
        }
        var envanterler = await sorgu.ToListAsync(HttpContext.RequestAborted);

        var makineler = await agentSorgu
            .Select(a => new { a.AgentId, a.MachineName, a.LastSeen })
            .ToListAsync(HttpContext.RequestAborted);
        // LastSeen is kept alongside the name so the online flag can be computed later without
        // another query.
        var makineSozlugu = makineler.ToDictionary(a => a.AgentId, a => a);

        // 4) Envanteri her cihaz için bir kez yalnız yazılım listesiyle deserialize et
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Only devices with at least one installed entry are kept, so later loops never see empty
        // lists.
        var cihazlar = new List<(string AgentId, List<InstalledSoftwareInfo> Kurulu)>(envanterler.Count);
        foreach (var inv in envanterler)
        {
            try
            {
                // YazilimEnvanteri is read instead of the full HardwareInventory, once per device,
                // and reused for every package.
                var kurulu = JsonSerializer.Deserialize<YazilimEnvanteri>(inv.InventoryJson, opts)?.InstalledSoftware;
                if (kurulu is { Count: > 0 })
                    cihazlar.Add((inv.AgentId, kurulu));
            }
            catch { /* skip invalid JSON */ }
        }

        // 5) Her paket için tüm cihazları gez: eşleşen en yüksek sürümü bul
        var sonuc = new List<object>();
        foreach (var p in paketler)
        {
            var hedefMakinalar = new List<object>();
            var guncelSayisi = 0;

            foreach (var (agentId, kurulu) in cihazlar)
            {
                string? maxVersion = null;
                var maxAd = "";

                // If a catalog entry exists, only its patterns decide the match; the name and
                // DetectionValue fallback is used only when the package has no catalog rule.
                var katalogGirdisi = paketIsimleriCache.GetValueOrDefault(p.Id);
                foreach (var item in kurulu)
                {
                    // Eşleştirme: önce paketin yama kataloğundaki paketId bazlı özel isim desen(ler)i,
                    // sonra paket adı/DetectionValue ile aynı-ürün-ailesi (AyniUrunMu) kontrolü.
                    var eslesir = katalogGirdisi != null
                        ? YamaKatalogListesi.Eslesir(katalogGirdisi, item.Name, item.InstallLocation)
                        : SurumKarsilastirma.AyniUrunMu(p.Name, item.Name) || (!string.IsNullOrWhiteSpace(p.DetectionValue) && SurumKarsilastirma.AyniUrunMu(p.DetectionValue, item.Name));
                    // Non-matching entries are ignored, so several installed variants of one
                    // product compete only among themselves.
                    if (!eslesir) continue;

                    // En yüksek (en son) sürümü bul
                    if (maxVersion == null || SurumKarsilastirma.Karsilastir(item.Version, maxVersion) > 0)
                    {
                        // The name is stored with the version so the response shows which
                        // installed entry was judged the newest.
                        maxVersion = item.Version;
                        maxAd = item.Name;
                    }
                }

                // A device with no matching entry is neither counted as current nor listed as
                // outdated.
                if (maxVersion == null) continue;

                // Sayaç = yama listesindeki sürüme eşit veya daha yüksek olanlar; Liste = daha düşük (güncellenmesi gereken)
                if (SurumKarsilastirma.Karsilastir(maxVersion, p.Version) >= 0)
                {
                    // A device whose highest matching version compares equal to or above the
                    // package version counts as up to date.
                    guncelSayisi++;
                }
                else
                {
                    // Online means LastSeen within the last two minutes. An agent missing from the
                    // dictionary is reported offline, and its AgentId is used as the name.
                    var makine = makineSozlugu.GetValueOrDefault(agentId);
                    hedefMakinalar.Add(new
                    {
                        agentId     = agentId,
                        machineName = makine?.MachineName ?? agentId,
                        online      = makine != null ? (DateTimeOffset.UtcNow - makine.LastSeen).TotalMinutes < 2 : false,
                        kuruluAd    = maxAd,
                        kuruluSurum = maxVersion,
                        hedefSurum  = p.Version,
                    });
                }
            }

            // Packages installed on no in-scope device are left out of the response entirely.
            if (hedefMakinalar.Count == 0 && guncelSayisi == 0) continue;

            sonuc.Add(new
            {
                paketId       = p.Id,
                name          = p.Name,
                category      = p.Category,
                hedefSurum    = p.Version,
                guncelSayi    = guncelSayisi,
                eskiSayi      = hedefMakinalar.Count,
                makineler     = hedefMakinalar
            });
        }

        return Ok(sonuc);
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromServices] KapsamServisi kapsam)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        var sorgu = db.HardwareInventories.AsNoTracking().AsQueryable();
        if (tesisler != null)
        {
            // Only the inventory query is filtered here, because machine names are not part of the
            // summary.
            sorgu = sorgu.Where(h => db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        }

        var envanterler = await sorgu.ToListAsync();

        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // Yazılımları toplu olarak topla (Name + Version + Publisher)
        var tum = new List<(string Name, string Version, string? Publisher)>();
        foreach (var inv in envanterler)
        {
            try
            {
                var data = JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(inv.InventoryJson, opts);
                if (data?.InstalledSoftware == null) continue;
                // Each inventory adds one tuple per listed entry, so Count below is the number of
                // matching entries across all inventories.
                tum.AddRange(data.InstalledSoftware.Select(s => (s.Name, s.Version, s.Publisher)));
            }
            catch { /* skip */ }
        }

        // Benzersiz yazılım + sürüm + yayıncı bazında gruplandır ve cihaz sayısını say
        var ozet = tum
            .GroupBy(s => new { s.Name, s.Version, s.Publisher })
            .Select(g => new
            {
                g.Key.Name,
                g.Key.Version,
                g.Key.Publisher,
                Count = g.Count() // Bu sürümü kullanan cihaz sayısı
            })
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Name)
            .ToList();

        // The list is ordered by Count descending, with ties broken by Name.
        return Ok(ozet);
    }
}
