using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Ağ keşfi, SNMP switch/port eşlemesi, yazıcılar, SSH cihazları, ağ topolojisi ve toplu ajan
/// dağıtımı. Uzun taramalar arka plan işi olarak başlar (BackgroundScanService), sonucu hub bildirir.
/// Listeler kullanıcının tesis kapsamına göre süzülür.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
[RequirePermission("network.view")]
public sealed class NetworkScanController : ControllerBase
{
    private const int EnCokAdres = 65536;
    private static readonly string[] IzinliSshKomutlari = { "reboot", "shutdown -h now" };

    private readonly MerkezKontrolDbContext _db;
    private readonly INetworkScanService _ag;
    private readonly ISnmpScanService _snmp;
    private readonly IPrinterScanService _yazici;
    private readonly BackgroundScanService _arkaPlan;
    private readonly SshScanService _ssh;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;

    public NetworkScanController(MerkezKontrolDbContext db, INetworkScanService ag, ISnmpScanService snmp,
        IPrinterScanService yazici, BackgroundScanService arkaPlan, SshScanService ssh, KapsamServisi kapsam, IslemLogServisi islemLog)
    {
        _db = db; _ag = ag; _snmp = snmp; _yazici = yazici; _arkaPlan = arkaPlan; _ssh = ssh; _kapsam = kapsam; _islemLog = islemLog;
    }

    private string? Kullanici => User.Identity?.Name;
    private CancellationToken Ct => HttpContext.RequestAborted;
    private Task<List<int>?> IzinliAsync() => _kapsam.IzinliTesislerAsync(Kullanici, Ct);
    private static bool Kapsamda(List<int>? izinli, int? tesis) => izinli == null || (tesis is { } t && izinli.Contains(t));

    // ===================== Ağ cihazları =====================

    [HttpGet("devices")]
    public async Task<IActionResult> Cihazlar()
    {
        var izinli = await IzinliAsync();
        return Ok((await _ag.GetAllDevicesAsync()).Where(d => Kapsamda(izinli, d.FacilityId)).ToList());
    }

    [HttpDelete("devices/{id:int}")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> CihazSil(int id)
    {
        var d = await _db.NetworkDevices.FindAsync(new object[] { id }, Ct);
        if (d == null || !Kapsamda(await IzinliAsync(), d.FacilityId)) return NotFound(new ApiResponse<string>("Cihaz bulunamadı."));
        _db.NetworkDevices.Remove(d);
        await _db.SaveChangesAsync(Ct);
        await _islemLog.YazAsync("ag.cihaz-sil", "ag", null, $"{d.Name} ({d.IpAddress})", null, null, null, "ok", null, null, Ct);
        return Ok(new { silindi = true });
    }

    [HttpPut("devices/{id:int}/kunye")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> CihazKunye(int id, [FromBody] string? kunye)
    {
        var d = await _db.NetworkDevices.FindAsync(new object[] { id }, Ct);
        if (d == null || !Kapsamda(await IzinliAsync(), d.FacilityId)) return NotFound(new ApiResponse<string>("Cihaz bulunamadı."));
        d.KunyeNo = Kes((kunye ?? "").Trim(), 64);
        await _db.SaveChangesAsync(Ct);
        return Ok(new { d.Id, d.KunyeNo });
    }

    public sealed class TaramaIstek { public string? Subnet { get; set; } }

    [HttpPost("scan")]
    [RequirePermission("network.manage")]
    public IActionResult Tara([FromBody] TaramaIstek istek)
    {
        var subnet = (istek.Subnet ?? "").Trim();
        if (!GecerliAdresMi(subnet)) return BadRequest(new ApiResponse<string>(AdresHatasi));
        return Ok(new { jobId = _arkaPlan.StartNetworkScan(subnet) });
    }

    [HttpPost("scan-group/{groupId:int}")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> GrupTara(int groupId)
    {
        if (!await _db.IpGroups.AnyAsync(g => g.Id == groupId, Ct)) return NotFound(new ApiResponse<string>("IP grubu bulunamadı."));
        return Ok(new { jobId = _arkaPlan.StartGroupScan(groupId) });
    }

    // ===================== SNMP switch =====================

    [HttpGet("snmp/switches")]
    public async Task<IActionResult> Switchler()
    {
        var izinli = await IzinliAsync();
        return Ok((await _ag.GetSwitchConfigsAsync()).Where(d => Kapsamda(izinli, d.FacilityId)).ToList());
    }

    public sealed class SwitchIstek
    {
        public string? IpAddress { get; set; }
        public string? Ip { get; set; }
        public string? Community { get; set; }
    }

    [HttpPost("snmp/switches")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SwitchEkle([FromBody] SwitchIstek istek)
    {
        var ip = (istek.IpAddress ?? istek.Ip ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        await _ag.SaveSwitchConfigAsync(ip, istek.Community ?? "public");
        await _islemLog.YazAsync("ag.switch-ekle", "ag", null, ip, "SNMP yönetimine alındı", null, null, "ok", null, null, Ct);
        return Ok(new { eklendi = true });
    }

    [HttpDelete("snmp/switches")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SwitchSil([FromQuery] string ip)
    {
        ip = (ip ?? "").Trim();
        if (ip.Length == 0) return BadRequest(new ApiResponse<string>("IP adresi gerekli."));
        await _ag.DeleteSwitchConfigAsync(ip);
        await _snmp.DeleteMappingsForSwitchAsync(ip);
        await _islemLog.YazAsync("ag.switch-sil", "ag", null, ip, "SNMP yönetiminden çıkarıldı", null, null, "ok", null, null, Ct);
        return Ok(new { silindi = true });
    }

    [HttpGet("snmp/mappings")]
    public async Task<IActionResult> Eslemeler([FromQuery] string? switchIp = null)
    {
        var liste = string.IsNullOrWhiteSpace(switchIp)
            ? await _snmp.GetAllMappingsAsync()
            : await _snmp.GetMappingsForSwitchAsync(switchIp.Trim());
        var izinli = await IzinliAsync();
        if (izinli != null)
        {
            var izinliSwitchler = (await _db.NetworkDevices.AsNoTracking()
                .Where(d => d.FacilityId != null && izinli.Contains(d.FacilityId.Value)).Select(d => d.IpAddress).ToListAsync(Ct)).ToHashSet();
            liste = liste.Where(m => izinliSwitchler.Contains(m.SwitchIp)).ToList();
        }
        return Ok(liste);
    }

    [HttpPost("snmp/scan")]
    [RequirePermission("network.manage")]
    public IActionResult SwitchTara([FromBody] SwitchIstek istek)
    {
        var ip = (istek.IpAddress ?? istek.Ip ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        return Ok(new { jobId = _arkaPlan.StartSnmpScan(ip, string.IsNullOrWhiteSpace(istek.Community) ? "public" : istek.Community) });
    }

    public sealed class TopluSwitchIstek { public List<SwitchIstek>? Switches { get; set; } }

    [HttpPost("snmp/scan-all")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> TumSwitchleriTara([FromBody] TopluSwitchIstek? istek)
    {
        var hedefler = istek?.Switches?.Select(s => (Ip: (s.Ip ?? s.IpAddress ?? "").Trim(), s.Community)).ToList()
            ?? (await _ag.GetSwitchConfigsAsync()).Select(s => (Ip: s.IpAddress, Community: (string?)s.SnmpCommunity)).ToList();
        var liste = hedefler.Where(h => IPAddress.TryParse(h.Ip, out _))
            .Select(h => (h.Ip, string.IsNullOrWhiteSpace(h.Community) ? "public" : h.Community)).ToList();
        return Ok(new { jobId = _arkaPlan.StartSnmpBulkScan(liste), count = liste.Count });
    }

    [HttpPost("snmp/test")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SnmpTest([FromBody] SwitchIstek istek)
    {
        var ip = (istek.IpAddress ?? istek.Ip ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        return Ok(await _snmp.TestConnectionAsync(ip, string.IsNullOrWhiteSpace(istek.Community) ? "public" : istek.Community));
    }

    /// <summary>Cihazın IPv4 yönlendirme tablosu (SNMP): önce inetCidrRouteTable, yoksa ipCidrRouteTable, yoksa ipRouteTable.</summary>
    [HttpGet("snmp/rotalar")]
    public async Task<IActionResult> Rotalar([FromQuery] string ip)
    {
        ip = (ip ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        var cihaz = await _db.NetworkDevices.AsNoTracking().FirstOrDefaultAsync(d => d.IpAddress == ip, Ct);
        if (cihaz != null && !Kapsamda(await IzinliAsync(), cihaz.FacilityId)) return StatusCode(403, new ApiResponse<string>("Bu cihaz erişim kapsamınızda değil."));
        var c = string.IsNullOrWhiteSpace(cihaz?.SnmpCommunity) ? "public" : cihaz!.SnmpCommunity;

        Task<Dictionary<string, string>> W(string oid) => _snmp.SnmpWalkAsync(ip, c, oid);
        var adlar = await W("1.3.6.1.2.1.31.1.1.1.1");
        if (adlar.Count == 0) adlar = await W("1.3.6.1.2.1.2.2.1.2");
        string kaynak;
        List<RotaTablosu.Rota> rotalar;
        var yeni = await W(RotaTablosu.InetCidr + ".7");
        if (yeni.Count > 0)
        {
            kaynak = "inetCidrRouteTable";
            rotalar = RotaTablosu.InetCidrCoz(yeni, await W(RotaTablosu.InetCidr + ".8"), await W(RotaTablosu.InetCidr + ".9"),
                await W(RotaTablosu.InetCidr + ".12"), adlar);
        }
        else if ((yeni = await W(RotaTablosu.IpCidr + ".5")).Count > 0)
        {
            kaynak = "ipCidrRouteTable";
            rotalar = RotaTablosu.IpCidrCoz(yeni, await W(RotaTablosu.IpCidr + ".6"), await W(RotaTablosu.IpCidr + ".7"),
                await W(RotaTablosu.IpCidr + ".11"), adlar);
        }
        else
        {
            kaynak = "ipRouteTable";
            rotalar = RotaTablosu.EskiCoz(await W(RotaTablosu.Eski + ".2"), await W(RotaTablosu.Eski + ".3"), await W(RotaTablosu.Eski + ".7"),
                await W(RotaTablosu.Eski + ".8"), await W(RotaTablosu.Eski + ".9"), await W(RotaTablosu.Eski + ".11"), adlar);
        }
        var uyari = rotalar.Count == 0
            ? "Cihaz SNMP ile yönlendirme tablosu vermedi (SNMP kapalı, community yanlış ya da tablo desteklenmiyor)."
            : rotalar.Count > RotaTablosu.EnCok ? $"Tablo çok büyük; ilk {RotaTablosu.EnCok} rota gösteriliyor." : "";
        return Ok(new { Kaynak = kaynak, Uyari = uyari, Rotalar = rotalar.Take(RotaTablosu.EnCok) });
    }

    [HttpGet("topoloji")]
    public async Task<IActionResult> Topoloji([FromQuery] int? tesisId, [FromServices] AgHaritaServisi harita)
        => Ok((await harita.YukleAsync(Kullanici ?? "", tesisId > 0 ? tesisId : null, Ct)).Harita);

    [HttpGet("switch-ports-by-agent/{agentId}")]
    [RequirePermission("agents.view", "network.view")]
    public async Task<IActionResult> AjanSwitchPortlari(string agentId)
    {
        if (!await _kapsam.IzinliMiAsync(Kullanici, agentId, Ct)) return NotFound();
        var ajan = await _db.Agents.AsNoTracking().Where(a => a.AgentId == agentId)
            .Select(a => new { a.IpAddress, a.MacAddress }).FirstOrDefaultAsync(Ct);
        if (ajan == null) return NotFound();
        var macler = (ajan.MacAddress ?? "").Split(',', ';', ' ').Select(m => AgTopolojisi.MacSade(m)).Where(m => m.Length == 12).ToHashSet();
        var eslemeler = await _db.SwitchPortMappings.AsNoTracking()
            .Where(m => m.ConnectedIp == ajan.IpAddress || macler.Contains(m.MacAddress)).ToListAsync(Ct);
        return Ok(eslemeler.Select(m => new { m.SwitchIp, m.SwitchName, m.PortName, m.MacAddress, m.VlanId, m.VlanName, m.PortStatus, m.PortSpeed }));
    }

    // ===================== Yazıcılar =====================

    [HttpGet("printers")]
    [RequirePermission("printers.view", "network.view")]
    public async Task<IActionResult> Yazicilar()
    {
        var izinli = await IzinliAsync();
        return Ok((await _yazici.GetAllPrintersAsync()).Where(p => Kapsamda(izinli, p.FacilityId)).ToList());
    }

    [HttpDelete("printers/{id:int}")]
    [RequirePermission("printers.manage", "network.manage")]
    public async Task<IActionResult> YaziciSil(int id)
    {
        var p = await _yazici.GetPrinterAsync(id);
        if (p == null || !Kapsamda(await IzinliAsync(), p.FacilityId)) return NotFound(new ApiResponse<string>("Yazıcı bulunamadı."));
        await _yazici.DeletePrinterAsync(id);
        await _islemLog.YazAsync("yazici.sil", "ag", null, $"{p.Name} ({p.IpAddress})", null, null, null, "ok", null, null, Ct);
        return Ok(new { silindi = true });
    }

    [HttpPut("printers/{id:int}/kunye")]
    [RequirePermission("printers.manage", "network.manage")]
    public async Task<IActionResult> YaziciKunye(int id, [FromBody] string? kunye)
    {
        var p = await _db.Printers.FindAsync(new object[] { id }, Ct);
        if (p == null || !Kapsamda(await IzinliAsync(), p.FacilityId)) return NotFound(new ApiResponse<string>("Yazıcı bulunamadı."));
        p.KunyeNo = Kes((kunye ?? "").Trim(), 64);
        await _db.SaveChangesAsync(Ct);
        return Ok(new { p.Id, p.KunyeNo });
    }

    public sealed class YaziciTaramaIstek
    {
        public string? IpAddress { get; set; }
        public string? Community { get; set; }
    }

    /// <summary>Tek adres: eşzamanlı tarar, yazıcı MIB'i doğrulanmasa da SNMP yanıtlıyorsa kaydeder.</summary>
    [HttpPost("printers/scan")]
    [RequirePermission("printers.manage", "network.manage")]
    public async Task<IActionResult> YaziciTara([FromBody] YaziciTaramaIstek istek)
    {
        var ip = (istek.IpAddress ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest("Geçerli bir IP adresi yazın.");
        var p = await _yazici.ScanPrinterForceAsync(ip, string.IsNullOrWhiteSpace(istek.Community) ? "public" : istek.Community, Ct);
        if (p == null) return BadRequest($"{ip} adresinde yazıcı bulunamadı veya SNMP yanıt vermedi.");
        return Ok(p);
    }

    [HttpPost("printers/scan-group/{groupId:int}")]
    [RequirePermission("printers.manage", "network.manage")]
    public async Task<IActionResult> YaziciGrupTara(int groupId)
    {
        if (!await _db.IpGroups.AnyAsync(g => g.Id == groupId, Ct)) return NotFound(new ApiResponse<string>("IP grubu bulunamadı."));
        return Ok(new { jobId = _arkaPlan.StartPrinterGroupScan(groupId) });
    }

    [HttpPost("printers/scan-subnet")]
    [RequirePermission("printers.manage", "network.manage")]
    public IActionResult YaziciAgTara([FromBody] TaramaIstek istek)
    {
        var subnet = (istek.Subnet ?? "").Trim();
        if (!GecerliAdresMi(subnet)) return BadRequest(new ApiResponse<string>(AdresHatasi));
        return Ok(new { jobId = _arkaPlan.StartPrinterScan(subnet) });
    }

    [HttpGet("printers/toner-dusuk")]
    [RequirePermission("printers.view", "network.view")]
    public async Task<IActionResult> TonerDusuk([FromServices] TonerUyariServisi toner)
        => Ok(await toner.DusuklerAsync(null, await IzinliAsync(), Ct));

    /// <summary>Son <paramref name="gun"/> gündeki sayfa tüketimi: günlük sayaç geçmişinin ilk ve son okuması arasındaki fark.</summary>
    [HttpGet("printers/tuketim")]
    [RequirePermission("printers.view", "network.view")]
    public async Task<IActionResult> Tuketim([FromQuery] int gun = 30)
    {
        gun = Math.Clamp(gun, 1, 366);
        var baslangic = Saat.Bugun.AddDays(-gun);
        var izinli = await IzinliAsync();
        var yazicilar = (await _db.Printers.AsNoTracking().ToListAsync(Ct)).Where(p => Kapsamda(izinli, p.FacilityId)).ToList();
        var kimlikler = yazicilar.Select(p => p.Id).ToList();
        var sayaclar = await _db.YaziciSayaclari.AsNoTracking()
            .Where(s => kimlikler.Contains(s.PrinterId) && s.Gun >= baslangic).ToListAsync(Ct);
        var tesisler = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, Ct);

        var satirlar = new List<object>();
        long toplam = 0;
        foreach (var p in yazicilar)
        {
            var s = sayaclar.Where(x => x.PrinterId == p.Id).OrderBy(x => x.Gun).ToList();
            if (s.Count == 0) continue;
            var (ilk, son) = (s[0], s[^1]);
            int olcum = (int)(son.Gun - ilk.Gun).TotalDays;
            long? tuketim = son.TotalPages >= ilk.TotalPages ? son.TotalPages - ilk.TotalPages : null;
            if (tuketim is { } t) toplam += t;
            satirlar.Add(new
            {
                PrinterId = p.Id, p.Name, p.IpAddress, p.Model, p.Location,
                TesisAdi = p.FacilityId is { } f ? tesisler.GetValueOrDefault(f, "") : "",
                Baslangic = ilk.TotalPages, Bitis = son.TotalPages, OlcumGunu = olcum,
                Tuketim = tuketim,
                GunlukOrtalama = tuketim is { } u && olcum > 0 ? u / olcum : (long?)null,
            });
        }
        return Ok(new { Gun = gun, YaziciSayisi = satirlar.Count, ToplamSayfa = toplam, Yazicilar = satirlar });
    }

    // ===================== SSH cihazları =====================

    public sealed class SshIstek
    {
        public string? IpAddress { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public int Port { get; set; } = 22;
        public string? Command { get; set; }
        public int GroupId { get; set; }
    }

    [HttpPost("ssh/scan")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SshTara([FromBody] SshIstek istek)
    {
        var ip = (istek.IpAddress ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        var sonuc = await _ssh.ScanAsync(ip, istek.Username ?? "", await SshParolasiAsync(istek), istek.Port, Ct);
        if (sonuc.Success) await SshKaydetAsync(ip, sonuc);
        return Ok(sonuc);
    }

    /// <summary>
    /// Parola boşsa (panel kayıtlı kimliklerin parolasını almaz) aynı kullanıcı adlı kayıtlı etkin SSH kimliğinin
    /// parolası kullanılır, ssh/scan-auto'daki gibi.
    /// </summary>
    private async Task<string> SshParolasiAsync(SshIstek istek) => !string.IsNullOrEmpty(istek.Password) ? istek.Password
        : await _db.ScanCredentials.AsNoTracking().Where(c => c.IsActive && c.CredentialType == "SSH" && c.Username == (istek.Username ?? ""))
            .OrderBy(c => c.Id).Select(c => c.PasswordEncrypted).FirstOrDefaultAsync(Ct) ?? "";

    /// <summary>Kayıtlı etkin SSH kimlik bilgilerini sırayla dener.</summary>
    [HttpPost("ssh/scan-auto")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SshOtomatikTara([FromBody] SshIstek istek)
    {
        var ip = (istek.IpAddress ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        var kimlikler = await _db.ScanCredentials.AsNoTracking().Where(c => c.IsActive && c.CredentialType == "SSH").OrderBy(c => c.Id).ToListAsync(Ct);
        if (kimlikler.Count == 0) return Ok(new SshScanResult { Error = "Tanımlı SSH kimlik bilgisi yok." });
        SshScanResult sonuc = new();
        foreach (var k in kimlikler)
        {
            sonuc = await _ssh.ScanAsync(ip, k.Username, k.PasswordEncrypted, istek.Port, Ct);
            if (sonuc.Success) { await SshKaydetAsync(ip, sonuc); break; }
        }
        return Ok(sonuc);
    }

    /// <summary>Son SSH taramasının kayıtlı bilgisi, switch portu eşlemesiyle.</summary>
    [HttpGet("ssh/detail/{ip}")]
    public async Task<IActionResult> SshAyrinti(string ip)
    {
        var d = await _db.NetworkDevices.AsNoTracking().FirstOrDefaultAsync(x => x.IpAddress == ip, Ct);
        if (d == null || string.IsNullOrEmpty(d.SshDetailJson) || !Kapsamda(await IzinliAsync(), d.FacilityId)) return NotFound();
        var sonuc = JsonSerializer.Deserialize<SshScanResult>(d.SshDetailJson) ?? new SshScanResult();
        var macler = sonuc.MacAddresses.Append(d.MacAddress).Select(m => AgTopolojisi.MacSade(m)).Where(m => m.Length == 12).ToList();
        var m = await _db.SwitchPortMappings.AsNoTracking()
            .Where(x => x.ConnectedIp == ip || macler.Contains(x.MacAddress)).OrderByDescending(x => x.LastScan).FirstOrDefaultAsync(Ct);
        if (m != null)
        {
            sonuc.SwitchName = m.SwitchName; sonuc.SwitchIp = m.SwitchIp; sonuc.SwitchPort = m.PortName;
            sonuc.VlanId = m.VlanId; sonuc.VlanName = m.VlanName; sonuc.SwitchPortStatus = m.PortStatus; sonuc.SwitchPortSpeed = m.PortSpeed;
        }
        return Ok(sonuc);
    }

    [HttpPost("ssh/command")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SshKomut([FromBody] SshIstek istek)
    {
        var ip = (istek.IpAddress ?? "").Trim();
        var komut = (istek.Command ?? "").Trim();
        if (!IPAddress.TryParse(ip, out _)) return BadRequest(new ApiResponse<string>("Geçerli bir IP adresi yazın."));
        if (!IzinliSshKomutlari.Contains(komut))
            return BadRequest(new ApiResponse<string>($"Bu komut izin verilen komutlardan değil ({string.Join(", ", IzinliSshKomutlari)})."));
        var d = await _db.NetworkDevices.AsNoTracking().FirstOrDefaultAsync(x => x.IpAddress == ip, Ct);
        if (d != null && !Kapsamda(await IzinliAsync(), d.FacilityId)) return StatusCode(403, new ApiResponse<string>("Bu cihaz erişim kapsamınızda değil."));
        var (ok, cikti, hata) = await _ssh.KomutCalistirAsync(ip, istek.Port, istek.Username ?? "", await SshParolasiAsync(istek), komut, Ct);
        await _islemLog.YazAsync("ag.ssh-komut", "ag", null, d != null ? $"{d.Name} ({ip})" : ip, komut, null, null, ok ? "ok" : "hata", null, null, Ct);
        return Ok(new { Success = ok, Output = cikti, Error = hata });
    }

    [HttpPost("ssh/scan-group")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> SshGrupTara([FromBody] SshIstek istek)
    {
        var grup = await _db.IpGroups.AsNoTracking().FirstOrDefaultAsync(g => g.Id == istek.GroupId, Ct);
        if (grup == null) return NotFound(new ApiResponse<string>("IP grubu bulunamadı."));
        var kimlikler = await _db.GroupCredentials.AsNoTracking()
            .Where(gc => gc.GroupId == grup.Id && gc.Credential!.IsActive && gc.Credential.CredentialType == "SSH")
            .OrderBy(gc => gc.Priority).Select(gc => gc.Credential!).ToListAsync(Ct);
        if (kimlikler.Count == 0) return BadRequest(new ApiResponse<string>("Bu grup için SSH kimlik bilgisi tanımlanmamış."));

        List<IPAddress> ipler;
        try
        {
            ipler = grup.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(ExpandSubnetToIpsPublic).Distinct().ToList();
        }
        catch (FormatException ex) { return BadRequest(new ApiResponse<string>(ex.Message)); }

        var canli = new System.Collections.Concurrent.ConcurrentBag<string>();
        await Parallel.ForEachAsync(ipler, new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = Ct }, async (ip, _) =>
        {
            try { using var ping = new Ping(); if ((await ping.SendPingAsync(ip, 1000)).Status == IPStatus.Success) canli.Add(ip.ToString()); }
            catch (PingException) { }
        });

        int basarili = 0;
        var hatalar = new List<object>();
        foreach (var ip in canli.OrderBy(x => x))
        {
            SshScanResult sonuc = new();
            foreach (var k in kimlikler)
            {
                sonuc = await _ssh.ScanAsync(ip, k.Username, k.PasswordEncrypted, 22, Ct);
                if (sonuc.Success) break;
            }
            if (sonuc.Success) { basarili++; await SshKaydetAsync(ip, sonuc); }
            else hatalar.Add(new { Ip = ip, Error = sonuc.Error });
        }
        return Ok(new { Scanned = canli.Count, Success = basarili, Failed = canli.Count - basarili, Errors = hatalar });
    }

    private async Task SshKaydetAsync(string ip, SshScanResult s)
    {
        var d = await _db.NetworkDevices.FirstOrDefaultAsync(x => x.IpAddress == ip, Ct);
        if (d == null)
        {
            d = new NetworkDeviceEntity { IpAddress = ip, FirstDiscovered = DateTimeOffset.UtcNow };
            _db.NetworkDevices.Add(d);
        }
        if (s.Hostname.Length > 0) d.Name = Kes(s.Hostname, 128);
        d.DeviceType = DetermineDeviceType($"{s.OsName} {s.DeviceModel}", s.OsVersion);
        d.FirmwareVersion = Kes(s.OsVersion, 128);
        d.SysDescr = Kes(s.OsName, 512);
        if (s.DeviceModel.Length > 0) d.Model = Kes(s.DeviceModel, 128);
        if (s.MacAddresses.Count > 0) d.MacAddress = Kes(s.MacAddresses[0], 20);
        d.IsOnline = true;
        d.LastSeen = DateTimeOffset.UtcNow;
        d.SshDetailJson = JsonSerializer.Serialize(s);
        await _db.SaveChangesAsync(Ct);
    }

    // ===================== Toplu ajan dağıtımı =====================

    public sealed class TopluDagitimIstek
    {
        public List<string>? Targets { get; set; }
        public List<string>? Hosts { get; set; }
        public string? Domain { get; set; }
        public string? User { get; set; }
        public string? Username { get; set; }
        public string? AdminUser { get; set; }
        public string? Pass { get; set; }
        public string? Password { get; set; }
        public string? AdminPass { get; set; }
        public string? ServerUrl { get; set; }
    }

    /// <summary>
    /// Hedefleri arka plan dağıtım kuyruğuna alır. Kimlik verilmezse merkezi dağıtım hesabı kullanılır;
    /// ajanı zaten bağlı olan makineler atlanır.
    /// </summary>
    [HttpPost("deploy-batch")]
    [RequirePermission("deploy.execute")]
    public async Task<IActionResult> TopluDagit([FromBody] TopluDagitimIstek istek, [FromServices] BackgroundDeploymentService dagitim,
        [FromServices] AjanKaldirmaServisi kaldirma, [FromServices] AgentSessionManager oturumlar, [FromServices] IConfiguration config)
    {
        var hedefler = (istek.Targets ?? istek.Hosts ?? new()).Select(h => (h ?? "").Trim()).Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (hedefler.Count == 0) return BadRequest(new ApiResponse<string>("Dağıtılacak bilgisayar seçilmedi."));

        var kullanici = (istek.Username ?? istek.User ?? istek.AdminUser ?? "").Trim();
        var sifre = istek.Password ?? istek.Pass ?? istek.AdminPass ?? "";
        var alan = (istek.Domain ?? "").Trim();
        if (kullanici.Length == 0 || sifre.Length == 0)
        {
            var merkezi = await DagitimKimligi.CozAsync(_db, Ct);
            if (!merkezi.Var) return BadRequest(new ApiResponse<string>(DagitimKimligi.EksikMesaji));
            (kullanici, sifre, alan) = (merkezi.Kullanici, merkezi.Sifre, merkezi.EtkiAlani);
        }

        var sunucu = !string.IsNullOrWhiteSpace(istek.ServerUrl) ? istek.ServerUrl.Trim()
            : config["Deployment:ServerUrl"] is { Length: > 0 } u ? u
            : (await _db.AppSettings.AsNoTracking().Where(s => s.Key == "ServerUrl").Select(s => s.Value).FirstOrDefaultAsync(Ct)) ?? "";

        var bagli = oturumlar.GetOnline().Select(h => h.MachineName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var atlanan = new List<object>();
        var kuyruk = new List<DeployTarget>();
        foreach (var h in hedefler)
        {
            if (bagli.Contains(h.Split('.')[0]))
            {
                atlanan.Add(new { Target = h, Message = "Ajan zaten kurulu ve bağlı; atlandı." });
                continue;
            }
            kaldirma.KilidiAcMakine(h);
            kuyruk.Add(new DeployTarget { Hostname = h, Domain = alan, Username = kullanici, Password = sifre });
        }

        string jobId = "";
        if (kuyruk.Count > 0) jobId = dagitim.Enqueue(new DeployBatchJob { Targets = kuyruk, ServerUrl = sunucu });
        await _islemLog.YazAsync("ajan.toplu-dagitim", "Bilgisayar", null, $"{kuyruk.Count} hedef",
            string.Join(", ", kuyruk.Select(k => k.Hostname).Take(50)), null, null, "ok", null, null, Ct);
        return Ok(new { JobId = jobId, QueuedCount = kuyruk.Count, Skipped = atlanan });
    }

    [HttpGet("deploy-batch/jobs")]
    [RequirePermission("deploy.view", "deploy.execute")]
    public async Task<IActionResult> DagitimIsleri([FromServices] BackgroundDeploymentService dagitim)
        => Ok(await dagitim.GorunurIslerAsync(Kullanici, _kapsam));

    // ===================== Adres yardımcıları =====================

    private const string AdresHatasi =
        "Geçersiz adres. Tek IP (10.119.0.5), aralık (10.119.0.1-10.119.0.50) ya da ağ bloğu (10.119.0.0/24) yazın.";

    private static bool GecerliAdresMi(string s)
    {
        try { return ExpandSubnetToIpsPublic(s).Any(); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// "10.0.0.5", "10.0.0.0/24" (ağ ve yayın adresi hariç), "10.0.0.1-10.0.0.50" ya da "10.0.0.1-50"
    /// biçimindeki girdiyi IPv4 adreslerine açar. En çok 65536 adres; geçersiz girdi FormatException.
    /// </summary>
    public static IEnumerable<IPAddress> ExpandSubnetToIpsPublic(string subnet)
    {
        var s = (subnet ?? "").Trim();
        uint bas, bit;
        if (s.Contains('/'))
        {
            var p = s.Split('/', 2);
            if (!IPAddress.TryParse(p[0].Trim(), out var ag) || !int.TryParse(p[1].Trim(), out var onek) || onek is < 16 or > 32
                || ag.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new FormatException($"Geçersiz ağ bloğu: {s} (en geniş /16).");
            uint maske = onek == 0 ? 0 : uint.MaxValue << (32 - onek);
            bas = Sayi(ag) & maske;
            bit = bas | ~maske;
            if (onek <= 30) { bas++; bit--; }
        }
        else if (s.Contains('-'))
        {
            var p = s.Split('-', 2);
            if (!IPAddress.TryParse(p[0].Trim(), out var a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new FormatException($"Geçersiz aralık: {s}");
            bas = Sayi(a);
            var sag = p[1].Trim();
            if (byte.TryParse(sag, out var sonOktet)) bit = (bas & 0xFFFFFF00) | sonOktet;
            else if (IPAddress.TryParse(sag, out var b) && b.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) bit = Sayi(b);
            else throw new FormatException($"Geçersiz aralık: {s}");
            if (bit < bas) throw new FormatException($"Aralığın sonu başından küçük: {s}");
        }
        else if (IPAddress.TryParse(s, out var tek) && tek.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            bas = bit = Sayi(tek);
        else throw new FormatException($"Geçersiz adres: {s}");

        if (bit - bas >= EnCokAdres) throw new FormatException($"Aralık çok geniş: {s} (en çok {EnCokAdres} adres).");
        return Ac(bas, bit);

        static IEnumerable<IPAddress> Ac(uint a, uint b)
        {
            for (ulong i = a; i <= b; i++) yield return new IPAddress(new[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i });
        }
    }

    private static uint Sayi(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>İşletim sistemi / sistem tanımı metninden cihaz türü (panelin tür kodları).</summary>
    public static string DetermineDeviceType(string osName, string osVersion)
    {
        var s = $"{osName} {osVersion}".ToLowerInvariant();
        bool Var(params string[] k) => k.Any(s.Contains);
        if (Var("esxi", "vmware")) return "VMwareHost";
        if (Var("raspbian", "raspberry")) return "RaspberryPi";
        if (Var("synology", "diskstation", "qnap", "truenas", "freenas", "readynas")) return "NAS";
        if (Var("printer", "laserjet", "jetdirect", "officejet", "imagerunner", "bizhub", "ecosys", "workcentre")) return "Printer";
        if (Var("camera", "hikvision", "dahua", "ip cam", "nvr")) return "Camera";
        if (Var("access point", "unifi", "airos", "aironet")) return "AccessPoint";
        if (Var("switch", "catalyst", "procurve", "comware", "cisco ios", "versatile routing", "aruba", "powerconnect")) return "Switch";
        if (Var("windows")) return "Computer";
        if (Var("linux", "ubuntu", "debian", "centos", "red hat", "rhel", "rocky", "alma", "suse", "fedora", "alpine", "freebsd", "openbsd", "unix", "darwin"))
            return "LinuxServer";
        return "NetworkDevice";
    }

    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];
}
