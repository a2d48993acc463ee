using System.Net;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// SNMP (Printer-MIB / Host-Resources-MIB) ile ağ yazıcılarını bulur; model, seri no, durum, sayfa
/// sayacı ve sarf seviyelerini okur, yazıcı kaydını ve günlük sayaç geçmişini günceller.
/// </summary>
public sealed class PrinterScanService : IPrinterScanService
{
    private const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
    private const string OidSysObjectId = "1.3.6.1.2.1.1.2.0";
    private const string OidSysName = "1.3.6.1.2.1.1.5.0";
    private const string OidSysLocation = "1.3.6.1.2.1.1.6.0";
    private const string OidHrDeviceType = "1.3.6.1.2.1.25.3.2.1.2.1";
    private const string OidHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";
    private const string OidHrDeviceStatus = "1.3.6.1.2.1.25.3.2.1.5.1";
    private const string OidHrPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1";
    private const string OidSeriNo = "1.3.6.1.2.1.43.5.1.1.17.1";
    private const string OidSayfa = "1.3.6.1.2.1.43.10.2.1.4.1.1";
    private const string OidSarfAdi = "1.3.6.1.2.1.43.11.1.1.6";
    private const string OidSarfTuru = "1.3.6.1.2.1.43.11.1.1.5";
    private const string OidSarfAzami = "1.3.6.1.2.1.43.11.1.1.8";
    private const string OidSarfSeviye = "1.3.6.1.2.1.43.11.1.1.9";
    private const string OidIfPhysAddress = "1.3.6.1.2.1.2.2.1.6";
    private const string HrDevicePrinter = "1.3.6.1.2.1.25.3.1.5";

    private static readonly string[] Ureticiler =
        { "HP", "Hewlett-Packard", "Canon", "Kyocera", "Brother", "Ricoh", "Xerox", "Lexmark", "Epson", "Samsung",
          "Konica Minolta", "Sharp", "Toshiba", "OKI", "Dell", "Develop", "Pantum", "Utax", "Olivetti" };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ISnmpScanService _snmp;
    private readonly ILogger<PrinterScanService> _logger;

    public PrinterScanService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ISnmpScanService snmp, ILogger<PrinterScanService> logger)
    {
        _dbFactory = dbFactory;
        _snmp = snmp;
        _logger = logger;
    }

    public Task<PrinterEntity?> ScanPrinterAsync(string ip, string community = "public", CancellationToken ct = default)
        => TaraAsync(ip, community, zorla: false, ct);

    /// <summary>Yazıcı MIB'i doğrulanmasa da (SNMP yanıt veriyorsa) kaydeder; elle eklemede kullanılır.</summary>
    public Task<PrinterEntity?> ScanPrinterForceAsync(string ip, string community = "public", CancellationToken ct = default)
        => TaraAsync(ip, community, zorla: true, ct);

    public async Task<List<PrinterEntity>> ScanSubnetForPrintersAsync(string subnet, string community = "public", CancellationToken ct = default)
    {
        var ipler = Controllers.NetworkScanController.ExpandSubnetToIpsPublic(subnet).Select(i => i.ToString()).ToList();
        var bulunan = new System.Collections.Concurrent.ConcurrentBag<PrinterEntity>();
        await Parallel.ForEachAsync(ipler, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = ct }, async (ip, c) =>
        {
            // Önce kısa bir SNMP yoklaması: yanıtsız adreslere uzun zaman aşımı harcanmasın.
            if (!await _snmp.SnmpYanitVeriyorMu(ip, community, 800, c))
            {
                await CevrimdisiIsaretleAsync(ip, c);
                return;
            }
            if (await TaraAsync(ip, community, false, c) is { } p) bulunan.Add(p);
        });
        _logger.LogInformation("[YAZICI] {Subnet}: {Adet} yazıcı bulundu ({Toplam} adres)", subnet, bulunan.Count, ipler.Count);
        return bulunan.ToList();
    }

    public async Task<List<PrinterEntity>> GetAllPrintersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Printers.AsNoTracking().OrderBy(p => p.Name).ThenBy(p => p.IpAddress).ToListAsync();
    }

    public async Task<PrinterEntity?> GetPrinterAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
    }

    public async Task DeletePrinterAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.Printers.FindAsync(id);
        if (p == null) return;
        db.Printers.Remove(p);
        db.YaziciSayaclari.RemoveRange(db.YaziciSayaclari.Where(s => s.PrinterId == id));
        await db.SaveChangesAsync();
    }

    // ------------------------------------------------------------------

    private async Task<PrinterEntity?> TaraAsync(string ip, string community, bool zorla, CancellationToken ct)
    {
        ip = (ip ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) throw new FormatException("Geçersiz IP adresi: " + ip);

        if (!await _snmp.SnmpYanitVeriyorMu(ip, community, 2000, ct))
        {
            await CevrimdisiIsaretleAsync(ip, ct);
            return null;
        }

        var sysObjectId = await GetAsync(ip, community, OidSysObjectId);
        var hrTur = await GetAsync(ip, community, OidHrDeviceType);
        var sayfa = await GetAsync(ip, community, OidSayfa);
        var sarflar = await SarflarAsync(ip, community);
        bool yazici = hrTur == HrDevicePrinter || sayfa.Length > 0 || sarflar.Count > 0;
        if (!yazici && !zorla) return null;

        var sysDescr = await GetAsync(ip, community, OidSysDescr);
        var sysName = await GetAsync(ip, community, OidSysName);
        var konum = await GetAsync(ip, community, OidSysLocation);
        var model = await GetAsync(ip, community, OidHrDeviceDescr);
        var seri = await GetAsync(ip, community, OidSeriNo);
        var durum = Durum(await GetAsync(ip, community, OidHrPrinterStatus), await GetAsync(ip, community, OidHrDeviceStatus));
        var mac = await MacAsync(ip, community);
        if (model.Length == 0) model = sysDescr.Split(';', ',')[0].Trim();

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var p = await db.Printers.FirstOrDefaultAsync(x => x.IpAddress == ip, ct);
        if (p == null)
        {
            p = new PrinterEntity { IpAddress = ip, FirstDiscovered = DateTimeOffset.UtcNow };
            db.Printers.Add(p);
        }
        if (string.IsNullOrWhiteSpace(p.Name)) p.Name = Kes(sysName.Length > 0 ? sysName : model.Length > 0 ? model : ip, 128);
        p.Model = Kes(model, 128);
        p.Manufacturer = Kes(Uretici(model + " " + sysDescr), 128);
        if (seri.Length > 0) p.SerialNumber = Kes(seri, 128);
        if (mac.Length > 0) p.MacAddress = mac;
        if (konum.Length > 0 && string.IsNullOrWhiteSpace(p.Location)) p.Location = Kes(konum, 256);
        p.SysObjectId = Kes(sysObjectId, 256);
        p.FirmwareVersion = Kes(sysDescr, 128);
        p.Status = durum;
        p.IsOnline = true;
        p.LastSeen = DateTimeOffset.UtcNow;
        if (long.TryParse(sayfa, out var toplam) && toplam > 0) p.TotalPages = toplam;
        p.TonerInfoJson = SarfJson(sarflar);

        var duzMac = AgTopolojisi.MacSade(mac);
        var esleme = await db.SwitchPortMappings.AsNoTracking()
            .Where(m => m.ConnectedIp == ip || (duzMac.Length > 0 && m.MacAddress == duzMac))
            .OrderByDescending(m => m.Id).FirstOrDefaultAsync(ct);
        if (esleme != null)
        {
            p.ConnectedSwitchIp = Kes(esleme.SwitchIp, 45);
            p.ConnectedSwitchPort = Kes(esleme.PortName, 64);
            p.ConnectedSwitchName = Kes(esleme.SwitchName, 64);
        }
        await db.SaveChangesAsync(ct);

        // Günlük sayaç geçmişi (tüketim raporu için): günde bir satır, gün içinde son okuma.
        if (p.TotalPages > 0)
        {
            var gun = Saat.Bugun;
            var satir = await db.YaziciSayaclari.FirstOrDefaultAsync(s => s.PrinterId == p.Id && s.Gun == gun, ct);
            if (satir == null) db.YaziciSayaclari.Add(new YaziciSayacEntity { PrinterId = p.Id, FacilityId = p.FacilityId, Gun = gun, TotalPages = p.TotalPages });
            else { satir.TotalPages = p.TotalPages; satir.FacilityId = p.FacilityId; }
            await db.SaveChangesAsync(ct);
        }
        return p;
    }

    private async Task CevrimdisiIsaretleAsync(string ip, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var p = await db.Printers.FirstOrDefaultAsync(x => x.IpAddress == ip, ct);
        if (p == null || !p.IsOnline) return;
        p.IsOnline = false;
        p.Status = "Offline";
        await db.SaveChangesAsync(ct);
    }

    private sealed record Sarf(string Index, string Name, string Type, int MaxLevel, int CurrentLevel, int Percentage);

    private async Task<List<Sarf>> SarflarAsync(string ip, string community)
    {
        var adlar = await WalkAsync(ip, community, OidSarfAdi);
        if (adlar.Count == 0) return new();
        var turler = await WalkAsync(ip, community, OidSarfTuru);
        var azami = await WalkAsync(ip, community, OidSarfAzami);
        var seviye = await WalkAsync(ip, community, OidSarfSeviye);
        return adlar.Select(kv =>
        {
            int.TryParse(azami.GetValueOrDefault(kv.Key), out var max);
            int.TryParse(seviye.GetValueOrDefault(kv.Key), out var cur);
            // -2 bilinmiyor, -3 "biraz var": yüzde ölçülemez (-1).
            int yuzde = max > 0 && cur >= 0 ? Math.Clamp(cur * 100 / max, 0, 100) : -1;
            return new Sarf(kv.Key, kv.Value, SarfTuru(turler.GetValueOrDefault(kv.Key)), max, cur, yuzde);
        }).ToList();
    }

    /// <summary>Sütun 512 karakter: sığmayan son sarflar düşer.</summary>
    private static string SarfJson(List<Sarf> sarflar)
    {
        var liste = sarflar.Select(s => s with { Name = Kes(s.Name, 40) }).ToList();
        while (true)
        {
            var json = JsonSerializer.Serialize(liste);
            if (json.Length <= 512) return json;
            liste.RemoveAt(liste.Count - 1);
        }
    }

    private static string SarfTuru(string? kod) => kod switch
    {
        "3" => "toner", "4" => "wasteToner", "5" => "ink", "6" => "inkCartridge", "7" => "inkRibbon",
        "8" => "wasteInk", "9" => "opc", "10" => "developer", "15" => "fuser", "20" => "transferUnit",
        _ => "other",
    };

    private static string Durum(string? yaziciDurumu, string? cihazDurumu)
    {
        if (cihazDurumu == "5") return "Error";
        return yaziciDurumu switch
        {
            "3" => "Idle", "4" => "Printing", "5" => "Warmup",
            _ => cihazDurumu == "3" ? "Warning" : "Unknown",
        };
    }

    private static string Uretici(string metin)
    {
        foreach (var u in Ureticiler)
            if (metin.Contains(u, StringComparison.OrdinalIgnoreCase))
                return u == "Hewlett-Packard" ? "HP" : u;
        return "";
    }

    private static async Task<string> MacAsync(string ip, string community)
    {
        try
        {
            var liste = new List<Variable>();
            await Task.Run(() => Messenger.Walk(VersionCode.V2, new IPEndPoint(IPAddress.Parse(ip), 161), new OctetString(community),
                new ObjectIdentifier(OidIfPhysAddress), liste, 5000, WalkMode.WithinSubtree));
            foreach (var v in liste)
                if (v.Data is OctetString os && os.GetRaw() is { Length: 6 } b && b.Any(x => x != 0))
                    return BitConverter.ToString(b).Replace("-", ":");
        }
        catch { }
        return "";
    }

    private async Task<string> GetAsync(string ip, string community, string oid)
        => Temiz(await _snmp.SnmpGetAsync(ip, community, oid));

    private async Task<Dictionary<string, string>> WalkAsync(string ip, string community, string oid)
        => (await _snmp.SnmpWalkAsync(ip, community, oid)).ToDictionary(kv => kv.Key, kv => Temiz(kv.Value));

    // Cihazda olmayan nesne boş sayılır.
    private static string Temiz(string? s) => s is null or "NoSuchObject" or "NoSuchInstance" or "EndOfMibView" or "Null" ? "" : s.Trim('\0', ' ');

    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];
}
