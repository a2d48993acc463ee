using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using MerkezKontrol.Server.Controllers;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>
/// Ağ işleri (J70–J80) scripts/ag-test-baslat.sh'nin başlattığı gerçek eşlere karşı: snmpd (127.0.0.1:161),
/// sshd (127.0.0.1:22, mkssh / mkcihaz), vCenter stand-in'i (https://127.0.0.1:18443), yerel SMTP.
/// </summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class AgTests(SunucuFabrikasi sunucu)
{
    internal const string Yapilandirma = "/tmp/mk-ag-test/running-config";
    internal const string CihazKullanici = "mkcihaz", CihazParola = "Cihaz-Test-2026";
    private const string Vcenter = "127.0.0.1:18443";

    private async Task<HttpClient> PanelAsync() => await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);

    internal static async Task AyarAsync(HttpClient http, string anahtar, string deger) =>
        (await http.PutAsJsonAsync($"api/Settings/{anahtar}", deger)).EnsureSuccessStatusCode();

    private async Task<string> IsBitinceAsync(JsonElement yanit)
    {
        var isler = sunucu.Lisansli.Services.GetRequiredService<BackgroundScanService>();
        var id = yanit.GetProperty("jobId").GetString()!;
        var bitti = await PolitikaOrtami.BekleAsync(() => Task.FromResult(isler.GetJob(id)), j => j is { Status: not "running" }, 120);
        Assert.Equal("completed", bitti!.Status);
        return bitti.Message;
    }

    [Fact]
    public async Task J70_AltAgTaramasi_CihaziBulurBitisiYayinlarKayitYazar_KunyeVeSilme()
    {
        var http = await PanelAsync();
        var bitenler = new List<string>();
        await using var hub = await Web.MakineDetayPanelTests.HubAsync(sunucu.Lisansli, http.DefaultRequestHeaders.GetValues("Cookie").Single());
        hub.On<string, string, string>("ScanCompleted", (id, tur, mesaj) => { lock (bitenler) bitenler.Add($"{id}|{tur}|{mesaj}"); });

        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/NetworkScan/scan", new { subnet = "10.0.0.0/8" })).StatusCode);
        foreach (var eski in (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/devices")).EnumerateArray()
                     .Where(d => d.GetProperty("ipAddress").GetString() == "127.0.0.1"))
            (await http.DeleteAsync($"api/NetworkScan/devices/{eski.GetProperty("id").GetInt32()}")).EnsureSuccessStatusCode();
        var yanit = await http.PostAsJsonAsync("api/NetworkScan/scan", new { subnet = "127.0.0.1/32" });
        var jobId = (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString()!;
        await PolitikaOrtami.BekleAsync(() => Task.FromResult(bitenler.Count), _ => bitenler.Any(b => b.StartsWith(jobId)), 90);
        Assert.Contains(bitenler, b => b == $"{jobId}|network|Ağ taraması tamamlandı.");

        var cihaz = (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/devices")).EnumerateArray()
            .Single(d => d.GetProperty("ipAddress").GetString() == "127.0.0.1");
        Assert.Equal("mk-switch", cihaz.GetProperty("name").GetString());
        Assert.True(cihaz.GetProperty("isOnline").GetBoolean());
        var kayitlar = await http.GetFromJsonAsync<JsonElement>("api/ScanLog?type=Ağ Tarama");
        Assert.Contains(kayitlar.GetProperty("logs").EnumerateArray(), k =>
            k.GetProperty("groupName").GetString() == "Ağ taraması: 127.0.0.1/32" && k.GetProperty("status").GetString() == "OK");

        var id = cihaz.GetProperty("id").GetInt32();
        (await http.PutAsJsonAsync($"api/NetworkScan/devices/{id}/kunye", "  KN-0070  ")).EnsureSuccessStatusCode();
        var liste = await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/devices");
        Assert.Equal("KN-0070", liste.EnumerateArray().Single(d => d.GetProperty("id").GetInt32() == id).GetProperty("kunyeNo").GetString());
        (await http.DeleteAsync($"api/NetworkScan/devices/{id}")).EnsureSuccessStatusCode();
        Assert.DoesNotContain("\"127.0.0.1\"", await http.GetStringAsync("api/NetworkScan/devices"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"api/NetworkScan/devices/{id}")).StatusCode);
    }

    /// <summary>
    /// Ayrı veritabanlı (boşaltılmış) sunucu: arka plan servisleri yalnız bu testin verisini görür ve koleksiyonun öteki
    /// sunucularıyla (aynı süreçte) yakalama aygıtı ya da tarama sırası paylaşmaz.
    /// </summary>
    private async Task<WebApplicationFactory<Program>> AyriSunucuAsync(string ek)
    {
        var vt = new MySqlConnector.MySqlConnectionStringBuilder(sunucu.BaglantiDizesi);
        vt.Database += "_" + ek;
        await using (var b = new MySqlConnector.MySqlConnection(new MySqlConnector.MySqlConnectionStringBuilder(vt.ConnectionString) { Database = "" }.ConnectionString))
        {
            await b.OpenAsync();
            await new MySqlConnector.MySqlCommand($"DROP DATABASE IF EXISTS `{vt.Database}`", b).ExecuteNonQueryAsync();
        }
        return sunucu.Lisansli.WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:DefaultConnection", vt.ConnectionString));
    }

    [Fact]
    public async Task J71_PeriyodikTarama_IlkTurdaPingVeSnmpKaydiYazar()
    {
        await using var fabrika = await AyriSunucuAsync("tarama");
        using (var kapsam = fabrika.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.NetworkDevices.Add(new NetworkDeviceEntity { IpAddress = "127.0.0.1", Name = "127.0.0.1", DeviceType = "Switch", IsManaged = true, SnmpCommunity = "public" });
            await db.SaveChangesAsync();
        }
        // İlk tur sunucu açıldıktan bir dakika sonra: ping, sonra switch'lerin SNMP taraması.
        async Task<List<ScanLogEntity>> KayitlarAsync()
        {
            using var kapsam = fabrika.Services.CreateScope();
            return await kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().ScanLogs.AsNoTracking().ToListAsync();
        }
        var kayitlar = await PolitikaOrtami.BekleAsync(KayitlarAsync, l => l.Any(k => k.ScanType == "SNMP"), 150);
        Assert.Contains(kayitlar, k => (k.ScanType, k.GroupName, k.Status) == ("Ping", "Tüm Cihazlar", "OK"));
        Assert.Contains(kayitlar, k => (k.ScanType, k.GroupName, k.Status) == ("SNMP", "Tüm Switchler/Yazıcılar", "OK"));
        using var son = fabrika.Services.CreateScope();
        Assert.Contains(await son.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().SwitchPortMappings.AsNoTracking().Select(m => m.MacAddress).ToListAsync(), m => m == "024D4B001001");
    }

    [Fact]
    public async Task J72_SnmpSwitch_TestTaramaEslemeVeAjaninPortu()
    {
        var http = await PanelAsync();
        var test = await (await http.PostAsJsonAsync("api/NetworkScan/snmp/test", new { ip = "127.0.0.1", community = "public" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("Connected").GetBoolean());
        Assert.Equal("mk-switch", test.GetProperty("SysName").GetString());
        var yanlis = await (await http.PostAsJsonAsync("api/NetworkScan/snmp/test", new { ip = "127.0.0.1", community = "yanlis" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(yanlis.GetProperty("Connected").GetBoolean());

        (await http.PostAsJsonAsync("api/NetworkScan/snmp/switches", new { ipAddress = "127.0.0.1", community = "public" })).EnsureSuccessStatusCode();
        Assert.Contains("\"127.0.0.1\"", await http.GetStringAsync("api/NetworkScan/snmp/switches"));
        var yanit = await http.PostAsJsonAsync("api/NetworkScan/snmp/scan", new { ipAddress = "127.0.0.1", community = "public" });
        await IsBitinceAsync(await yanit.Content.ReadFromJsonAsync<JsonElement>());

        var eslemeler = await PolitikaOrtami.BekleAsync(() => http.GetFromJsonAsync<JsonElement>("api/NetworkScan/snmp/mappings?switchIp=127.0.0.1"),
            e => e.GetArrayLength() > 0, 10);
        var esleme = eslemeler.EnumerateArray().Single(m => m.GetProperty("macAddress").GetString() == "024D4B001002");
        Assert.Equal("mk-switch", esleme.GetProperty("switchName").GetString());
        Assert.Equal(2, esleme.GetProperty("portIndex").GetInt32());
        Assert.Equal(10, esleme.GetProperty("vlanId").GetInt32());
        Assert.Equal("Ofis", esleme.GetProperty("vlanName").GetString());
        // Port MAC'i, 0x7F üstü baytlarıyla birlikte, arayüzün kendi adresi olarak saklanır.
        var portAdi = esleme.GetProperty("portName").GetString();
        Assert.Equal(File.ReadAllText($"/sys/class/net/{portAdi}/address").Trim().Replace(":", "").ToUpperInvariant(), esleme.GetProperty("portMac").GetString());

        var ajanId = "j72-" + Guid.NewGuid().ToString("N")[..8];
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.Agents.Add(new AgentEntity { AgentId = ajanId, MachineName = "J72PC", IpAddress = "10.72.0.5", MacAddress = "02:4d:4b:00:10:01" });
            await db.SaveChangesAsync();
        }
        var port = Assert.Single((await http.GetFromJsonAsync<JsonElement>($"api/NetworkScan/switch-ports-by-agent/{ajanId}")).EnumerateArray());
        Assert.Equal("127.0.0.1", port.GetProperty("switchIp").GetString());
        Assert.Equal("024D4B001001", port.GetProperty("macAddress").GetString());
    }

    [Fact]
    public async Task J73_Rotalar_SnmpYonlendirmeTablosunuVerir()
    {
        var http = await PanelAsync();
        var r = await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/snmp/rotalar?ip=127.0.0.1");
        Assert.Equal("inetCidrRouteTable", r.GetProperty("kaynak").GetString());
        Assert.NotEmpty(r.GetProperty("rotalar").EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("api/NetworkScan/snmp/rotalar?ip=yok")).StatusCode);
    }

    [Fact]
    public async Task J75_YaziciTaramasi_ModelTonerTuketimVeDusukToner()
    {
        var http = await PanelAsync();
        var p = await (await http.PostAsJsonAsync("api/NetworkScan/printers/scan", new { ipAddress = "127.0.0.1" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("HP LaserJet Pro M404dn", p.GetProperty("model").GetString());
        Assert.Equal("HP", p.GetProperty("manufacturer").GetString());
        Assert.Equal("MKTST0001", p.GetProperty("serialNumber").GetString());
        Assert.Equal("Idle", p.GetProperty("status").GetString());
        Assert.Equal(12345, p.GetProperty("totalPages").GetInt64());
        var sarflar = JsonDocument.Parse(p.GetProperty("tonerInfoJson").GetString()!).RootElement;
        var siyah = sarflar.EnumerateArray().Single(s => s.GetProperty("Name").GetString() == "Siyah Toner CF259A");
        Assert.Equal(8, siyah.GetProperty("Percentage").GetInt32());
        Assert.Equal("toner", siyah.GetProperty("Type").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/NetworkScan/printers/scan", new { ipAddress = "127.0.0.9" })).StatusCode);

        var id = p.GetProperty("id").GetInt32();
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.YaziciSayaclari.RemoveRange(db.YaziciSayaclari.Where(s => s.PrinterId == id && s.Gun < Saat.Bugun));
            db.YaziciSayaclari.Add(new YaziciSayacEntity { PrinterId = id, Gun = Saat.Bugun.AddDays(-10), TotalPages = 12045 });
            db.YaziciSayaclari.Add(new YaziciSayacEntity { PrinterId = id, Gun = Saat.Bugun.AddDays(-40), TotalPages = 9000 });
            await db.SaveChangesAsync();
        }
        var tuketim = await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/printers/tuketim?gun=30");
        var satir = tuketim.GetProperty("yazicilar").EnumerateArray().Single(y => y.GetProperty("printerId").GetInt32() == id);
        Assert.Equal(300, satir.GetProperty("tuketim").GetInt64());
        Assert.Equal(10, satir.GetProperty("olcumGunu").GetInt32());
        Assert.Equal(30, satir.GetProperty("gunlukOrtalama").GetInt64());

        var dusuk = (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/printers/toner-dusuk")).EnumerateArray()
            .Where(d => d.GetProperty("yaziciId").GetInt32() == id).ToList();
        Assert.Equal("Siyah Toner CF259A", Assert.Single(dusuk).GetProperty("sarfAdi").GetString());

        // Boşalmış sarf (yüzde 0) düşük listesine girer; ölçülemeyen (-1) girmez.
        var bos = await PolitikaOrtami.VtAsync(sunucu.Lisansli, async db =>
        {
            var y = new PrinterEntity { Name = "J75 Bos", IpAddress = "10.75.0.9", TonerInfoJson =
                """[{"Name":"Bos Toner","Type":"toner","MaxLevel":100,"CurrentLevel":0,"Percentage":0},{"Name":"Bilinmez","Type":"toner","MaxLevel":100,"CurrentLevel":-2,"Percentage":-1}]""" };
            db.Printers.Add(y);
            await db.SaveChangesAsync();
            return y.Id;
        });
        try
        {
            var bosSarf = (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/printers/toner-dusuk")).EnumerateArray()
                .Where(d => d.GetProperty("yaziciId").GetInt32() == bos).ToList();
            Assert.Equal("Bos Toner", Assert.Single(bosSarf).GetProperty("sarfAdi").GetString());
        }
        finally { await PolitikaOrtami.VtAsync(sunucu.Lisansli, db => db.Printers.Where(p => p.Id == bos).ExecuteDeleteAsync()); }
    }

    [Fact]
    public async Task J76_TonerUyarisi_EsikYuzdeYuzdeBirPostaUcGunIcindeTekrarYok()
    {
        var http = await PanelAsync();
        var alici = $"toner-{Guid.NewGuid():N}@ag.test";
        await Posta.AyarlaAsync(sunucu.Lisansli.Services);
        (await http.PostAsJsonAsync("api/NetworkScan/printers/scan", new { ipAddress = "127.0.0.1" })).EnsureSuccessStatusCode();
        await AyarAsync(http, "ItNotificationEmails", alici);
        await AyarAsync(http, "TonerAlertThreshold", "100");
        try
        {
            var servis = sunucu.Lisansli.Services.GetRequiredService<TonerUyariServisi>();
            var kontrol = typeof(TonerUyariServisi).GetMethod("KontrolEtAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)kontrol.Invoke(servis, new object[] { CancellationToken.None })!;
            var posta = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Assert.Single(await Posta.BekleAsync(alici))))).HtmlBody;
            Assert.Contains("Siyah Toner CF259A: %8", posta);
            Assert.Contains("Atik Toner Kutusu: %60", posta);

            await (Task)kontrol.Invoke(servis, new object[] { CancellationToken.None })!;
            await Task.Delay(3000);
            Assert.Single(Posta.Oku(alici));
        }
        finally
        {
            await AyarAsync(http, "ItNotificationEmails", "");
            await AyarAsync(http, "TonerAlertThreshold", "15");
        }
    }

    [Fact]
    public async Task J77_SshCihazi_TaramaKomutVeIzinListesi()
    {
        var http = await PanelAsync();
        var tarama = await (await http.PostAsJsonAsync("api/NetworkScan/ssh/scan",
            new { ipAddress = "127.0.0.1", username = "mkssh", password = "Ssh-Test-2026", port = 22 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(tarama.GetProperty("success").GetBoolean(), tarama.ToString());
        Assert.Equal(Dns.GetHostName(), tarama.GetProperty("hostname").GetString());
        var cihaz = (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/devices")).EnumerateArray()
            .Single(d => d.GetProperty("ipAddress").GetString() == "127.0.0.1");
        Assert.Equal("LinuxServer", cihaz.GetProperty("deviceType").GetString());
        var ayrinti = await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/ssh/detail/127.0.0.1");
        Assert.True(ayrinti.GetProperty("totalMemoryMB").GetInt64() > 0);

        var yanlis = await (await http.PostAsJsonAsync("api/NetworkScan/ssh/scan",
            new { ipAddress = "127.0.0.1", username = "mkssh", password = "yanlis", port = 22 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Kullanıcı adı ya da parola kabul edilmedi.", yanlis.GetProperty("error").GetString());

        var komut = await (await http.PostAsJsonAsync("api/NetworkScan/ssh/command",
            new { ipAddress = "127.0.0.1", username = CihazKullanici, password = CihazParola, port = 22, command = "reboot" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(komut.GetProperty("success").GetBoolean());
        Assert.Contains("Komut alindi: reboot", komut.GetProperty("output").GetString());
        var red = await http.PostAsJsonAsync("api/NetworkScan/ssh/command",
            new { ipAddress = "127.0.0.1", username = CihazKullanici, password = CihazParola, port = 22, command = "rm -rf /" });
        Assert.Equal(HttpStatusCode.BadRequest, red.StatusCode);
    }

    [Fact]
    public async Task J78_Vmware_AnlikVeHedefTaramasiHostVeVmListeler()
    {
        var http = await PanelAsync();
        var anlik = await (await http.PostAsJsonAsync("api/Vmware/scan",
            new { source = Vcenter, username = "salt-okur@vsphere.local", password = "Vc-Test-2026" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(anlik.GetProperty("ok").GetBoolean());
        Assert.Equal("2 host, 3 VM bulundu.", anlik.GetProperty("message").GetString());
        var vm = (await http.GetFromJsonAsync<JsonElement>("api/Vmware/vms")).EnumerateArray().Single(v => v.GetProperty("moRef").GetString() == "vm-101" && v.GetProperty("source").GetString() == Vcenter);
        Assert.Equal("esx01.test.local", vm.GetProperty("hostName").GetString());
        Assert.Equal("10.20.0.11", vm.GetProperty("ipAddress").GetString());
        Assert.Equal("Microsoft Windows Server 2022 (64-bit)", vm.GetProperty("guestOs").GetString());
        var red = await (await http.PostAsJsonAsync("api/Vmware/scan",
            new { source = Vcenter, username = "salt-okur@vsphere.local", password = "yanlis" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(red.GetProperty("ok").GetBoolean());

        var kaynak = "localhost:18443";
        (await http.PostAsJsonAsync("api/Vmware/targets", new { source = kaynak, method = "soap", username = "salt-okur@vsphere.local", password = "Vc-Test-2026", isEnabled = true, intervalHours = 12 })).EnsureSuccessStatusCode();
        var hedef = (await http.GetFromJsonAsync<JsonElement>("api/Vmware/targets")).EnumerateArray().Single(t => t.GetProperty("source").GetString() == kaynak);
        Assert.Equal("", hedef.GetProperty("password").GetString());
        var sonuc = await (await http.PostAsync($"api/Vmware/targets/{hedef.GetProperty("id").GetInt32()}/scan", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("2 host, 3 VM bulundu (SOAP).", sonuc.GetProperty("message").GetString());
        hedef = (await http.GetFromJsonAsync<JsonElement>("api/Vmware/targets")).EnumerateArray().Single(t => t.GetProperty("source").GetString() == kaynak);
        Assert.Equal("2 host, 3 VM", hedef.GetProperty("lastResult").GetString());
        var host = (await http.GetFromJsonAsync<JsonElement>("api/Vmware/hosts")).EnumerateArray().Single(h => h.GetProperty("moRef").GetString() == "host-10" && h.GetProperty("source").GetString() == kaynak);
        Assert.Equal("Dell Inc. PowerEdge R740", host.GetProperty("model").GetString());
        Assert.Equal(2, host.GetProperty("vmCount").GetInt32());
        Assert.Equal(262144, host.GetProperty("memoryMB").GetInt64());
    }

    // ---------- J79: sahte DHCP sunucusu (libpcap, lo) ----------

    [Fact]
    public async Task J79_SahteDhcp_TeklifAlarmVePostaUretir_IzinliSunucuVeSogumadaYok()
    {
        await using var fabrika = await AyriSunucuAsync("dhcp");
        var ek = Random.Shared.Next(1, 250);
        string sahte = $"10.79.{ek}.1", izinli = $"10.79.{ek}.2", alici = $"dhcp-{Guid.NewGuid():N}@ag.test";
        await Posta.AyarlaAsync(fabrika.Services);
        using (var kapsam = fabrika.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.AppUsers.Add(new AppUserEntity { Username = "dhcp-izleyici", Email = alici, IsAdUser = false });
            foreach (var (k, v) in new[] { ("DhcpMonitorEnabled", "true"), ("DhcpMonitorNetworkInterface", "lo"),
                         ("DhcpMonitorAllowedServers", izinli), ("DhcpMonitorNotifyUsers", "dhcp-izleyici:mail") })
                db.AppSettings.Add(new AppSettingEntity { Key = k, Value = v });
            await db.SaveChangesAsync();
        }
        fabrika.Services.GetRequiredService<RogueDhcpMonitorService>().Reload();
        var http = fabrika.CreateClient();
        (await http.PostAsJsonAsync("api/Auth/login", new { username = "admin", password = AuthSeedService.IlkParola })).EnsureSuccessStatusCode();
        Assert.True((await http.GetFromJsonAsync<JsonElement>("api/Settings/dhcp-npcap-status")).GetProperty("installed").GetBoolean());

        async Task<int> AlarmSayisiAsync(string ip)
        {
            using var kapsam = fabrika.Services.CreateScope();
            return await kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().DhcpAlerts.CountAsync(a => a.ServerIp == ip);
        }
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        void Gonder(byte tur, string sunucuIp) => udp.Send(DhcpPaketi(tur, sunucuIp), new IPEndPoint(IPAddress.Loopback, 68));

        // Yakalama başlayana dek teklif yinelenir; ilk yakalanan alarm olur, sonrakiler soğumada kalır.
        await PolitikaOrtami.BekleAsync(async () => { Gonder(2, sahte); await Task.Delay(500); return await AlarmSayisiAsync(sahte); }, n => n > 0, 60);
        var alarm = await PolitikaOrtami.BekleAsync(async () =>
        {
            using var kapsam = fabrika.Services.CreateScope();
            return await kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().DhcpAlerts.AsNoTracking().SingleAsync(a => a.ServerIp == sahte);
        }, a => a.SmsSent, 20);
        Assert.StartsWith($"Yetkisiz DHCP sunucusu tespit edildi! IP: {sahte}, Tip: OFFER", alarm.Message);
        Assert.Contains(sahte, Assert.Single(await Posta.BekleAsync(alici)));

        Gonder(5, sahte);
        Gonder(2, izinli);
        Gonder(1, $"10.79.{ek}.3");
        await Task.Delay(3000);
        Assert.Equal(1, await AlarmSayisiAsync(sahte));
        Assert.Equal(0, await AlarmSayisiAsync(izinli));
        Assert.Equal(0, await AlarmSayisiAsync($"10.79.{ek}.3"));
        Assert.Single(Posta.Oku(alici));
    }

    /// <summary>DHCP yanıtı (BOOTP başlığı, sihirli çerez, seçenek 53 tür, seçenek 54 sunucu kimliği).</summary>
    private static byte[] DhcpPaketi(byte tur, string sunucuIp)
    {
        var p = new byte[300];
        p[0] = 2; p[1] = 1; p[2] = 6;
        new byte[] { 2, 0x4D, 0x4B, 0, 0x79, 1 }.CopyTo(p, 28);
        new byte[] { 99, 130, 83, 99 }.CopyTo(p, 236);
        new byte[] { 53, 1, tur, 54, 4 }.CopyTo(p, 240);
        IPAddress.Parse(sunucuIp).GetAddressBytes().CopyTo(p, 245);
        p[249] = 255;
        return p;
    }

    // ---------- J80: SNMP trap alıcısı ----------

    [Fact]
    public async Task J80_SnmpTrap_AlarmKaydiOlur_DoluPortYalnizGunluge()
    {
        var http = await PanelAsync();
        int port;
        using (var bos = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)bos.Client.LocalEndPoint!).Port;
        await AyarAsync(http, "SnmpTrapPort", port.ToString());
        await AyarAsync(http, "SnmpTrapEnabled", "true");
        var gunluk = new GunlukToplayici();
        try
        {
            // Ayarı hemen okuyan yeni bir sunucu; koleksiyonun sunucuları dakikalık yoklamada aynı portu denerse dolu bulur.
            await using var dinleyen = sunucu.Lisansli.WithWebHostBuilder(_ => { });
            _ = dinleyen.Services;
            var ek = Guid.NewGuid().ToString("N")[..8];
            async Task<List<string>> MesajlarAsync() => (await http.GetFromJsonAsync<JsonElement>($"api/Alert/logs?metric=snmptrap&search={ek}&pageSize=50"))
                .GetProperty("items").EnumerateArray().Select(l => l.GetProperty("message").GetString()!).ToList();
            var v2 = await PolitikaOrtami.BekleAsync(async () =>
            {
                Snmptrap("-v2c", "-c", "public", $"127.0.0.1:{port}", "", "1.3.6.1.6.3.1.1.5.3", "1.3.6.1.2.1.2.2.1.2.7", "s", $"Gi0/7 {ek}");
                await Task.Delay(700);
                return await MesajlarAsync();
            }, m => m.Count > 0, 90);
            Assert.Equal($"SNMP trap: Port düştü (linkDown) — 1.3.6.1.2.1.2.2.1.2.7=Gi0/7 {ek}", v2[0]);
            var uzun = new string('x', 200) + ek;
            Snmptrap("-v1", "-c", "public", $"127.0.0.1:{port}", "1.3.6.1.4.1.8072", "127.0.0.1", "6", "17", "", "1.3.6.1.4.1.8072.9.1", "s", uzun);
            var v1 = await PolitikaOrtami.BekleAsync(MesajlarAsync, m => m.Count > 1, 10);
            Assert.Contains($"SNMP trap: 1.3.6.1.4.1.8072.0.17 — 1.3.6.1.4.1.8072.9.1={uzun}", v1);

            await using var ikinci = sunucu.Lisansli.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(gunluk)));
            _ = ikinci.Services;
            await PolitikaOrtami.BekleAsync(() => Task.FromResult(gunluk.Satirlar.Count), _ => gunluk.Satirlar.Any(s => s.Contains($"UDP {port} açılamadı")), 20);
            Assert.Contains(gunluk.Satirlar, s => s.Contains($"UDP {port} açılamadı"));
            Assert.Equal(HttpStatusCode.OK, (await (await SunucuFabrikasi.GirisYapmisIstemciAsync(ikinci)).GetAsync("api/Alert/logs")).StatusCode);
        }
        finally
        {
            await AyarAsync(http, "SnmpTrapEnabled", "false");
        }
    }

    private static void Snmptrap(params string[] argumanlar)
    {
        var psi = new ProcessStartInfo("snmptrap") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in argumanlar) psi.ArgumentList.Add(a);
        psi.Environment["MIBS"] = "";
        using var p = Process.Start(psi)!;
        p.WaitForExit(10000);
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
    }

    private sealed class GunlukToplayici : ILoggerProvider
    {
        public readonly List<string> Satirlar = new();
        public ILogger CreateLogger(string kategori) => new Gunluk(this);
        public void Dispose() { }
        private sealed class Gunluk(GunlukToplayici t) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel seviye) => seviye >= LogLevel.Warning;
            public void Log<TState>(LogLevel seviye, EventId id, TState durum, Exception? hata, Func<TState, Exception?, string> bicim)
            { lock (t.Satirlar) t.Satirlar.Add(bicim(durum, hata)); }
        }
    }

    // ---------- Kurallar ----------

    [Theory]
    [InlineData("10.1.2.0/24", 254, "10.1.2.1", "10.1.2.254")]
    [InlineData("10.1.2.5/31", 2, "10.1.2.4", "10.1.2.5")]
    [InlineData("10.1.2.250-10.1.3.2", 9, "10.1.2.250", "10.1.3.2")]
    [InlineData(" 10.1.2.10-12 ", 3, "10.1.2.10", "10.1.2.12")]
    [InlineData("10.0.0.0/16", 65534, "10.0.0.1", "10.0.255.254")]
    public void AltAgAcma_BlokAralikVeTekAdres(string girdi, int adet, string ilk, string son)
    {
        var ipler = NetworkScanController.ExpandSubnetToIpsPublic(girdi).Select(i => i.ToString()).ToList();
        Assert.Equal(adet, ipler.Count);
        Assert.Equal(ilk, ipler[0]);
        Assert.Equal(son, ipler[^1]);
    }

    [Theory]
    [InlineData("10.0.0.0/15")]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.0-10.1.0.0")]
    [InlineData("10.0.0.9-10.0.0.1")]
    [InlineData("10.0.0.1-abc")]
    [InlineData("::1")]
    [InlineData("bilgisayar")]
    public void AltAgAcma_SinirDisiVeGecersizGirdiReddedilir(string girdi) =>
        Assert.Throws<FormatException>(() => NetworkScanController.ExpandSubnetToIpsPublic(girdi).ToList());

    [Theory]
    [InlineData("VMware ESXi 8.0.2", "", "VMwareHost")]
    [InlineData("Raspbian GNU/Linux 11", "", "RaspberryPi")]
    [InlineData("Synology DiskStation", "", "NAS")]
    [InlineData("HP LaserJet MFP", "", "Printer")]
    [InlineData("Hikvision DS-2CD", "", "Camera")]
    [InlineData("Cisco IOS Software, C2960", "", "Switch")]
    [InlineData("Microsoft Windows Server 2022", "", "Computer")]
    [InlineData("Debian GNU/Linux 12 (bookworm)", "12", "LinuxServer")]
    [InlineData("", "", "NetworkDevice")]
    public void CihazTuru_TanimMetnindenBelirlenir(string os, string surum, string tur) =>
        Assert.Equal(tur, NetworkScanController.DetermineDeviceType(os, surum));

    [Fact]
    public void SshCiktisiCozumu_BolumleriOkur_EksikAraclarBosKalir()
    {
        var cikti = "@@host\nsrv01\n@@os\nPRETTY_NAME=\"Debian GNU/Linux 12 (bookworm)\"\nVERSION_ID=\"12\"\n@@uname\nLinux 6.1.0\n@@vmware\n@@model\n\n" +
                    "@@cores\n4\n@@temp\n48312\n@@stat\ncpu  100 0 100 800 0 0 0\ncpu  150 0 150 900 0 0 0\n@@load\n0.50 0.40 0.30 1/100 123\n" +
                    "@@mem\nMemTotal:       8192000 kB\nMemAvailable:   2048000 kB\nSwapTotal: 1024000 kB\nSwapFree: 512000 kB\n" +
                    "@@disk\n/dev/sda1 104857600 52428800 52428800 50% /\n@@who\nali pts/0 2024-01-01\nali pts/1 2024-01-01\n" +
                    "@@ports\nLISTEN 0 128 0.0.0.0:22 0.0.0.0:*\nLISTEN 0 128 [::]:443 [::]:*\n@@ps\n101\n" +
                    "@@ip\n2: eth0    inet 10.0.0.5/24 brd 10.0.0.255 scope global eth0\n1: lo    inet 127.0.0.1/8 scope host lo\n" +
                    "@@mac\n00:00:00:00:00:00\naa:bb:cc:dd:ee:ff\n@@gw\ndefault via 10.0.0.1 dev eth0\n@@dns\nnameserver 10.0.0.2\nnameserver 10.0.0.3\n";
        var coz = typeof(SshScanService).GetMethod("Coz", BindingFlags.NonPublic | BindingFlags.Static)!;
        var r = (SshScanResult)coz.Invoke(null, new object[] { cikti })!;
        Assert.Equal("srv01", r.Hostname);
        Assert.Equal("Debian GNU/Linux 12 (bookworm)", r.OsName);
        Assert.Equal("6.1.0", r.OsVersion);
        Assert.Equal("", r.DeviceModel);
        Assert.Equal(48.3, r.CpuTemperature);
        Assert.Equal(50, r.CpuUsagePercent);
        Assert.Equal(0.4, r.LoadAvg5);
        Assert.Equal((8000L, 2000L, 6000L), (r.TotalMemoryMB, r.FreeMemoryMB, r.UsedMemoryMB));
        Assert.Equal(500, r.SwapUsedMB);
        Assert.Equal((100L, 50.0), (r.TotalDiskGB, r.DiskUsedPercent));
        Assert.Equal(new[] { "ali" }, r.LoggedInUsers);
        Assert.Equal(new[] { "22", "443" }, r.ListeningPorts);
        Assert.Equal(100, r.ProcessCount);
        Assert.Equal(new[] { "10.0.0.5" }, r.IpAddresses);
        Assert.Equal(new[] { "AA:BB:CC:DD:EE:FF" }, r.MacAddresses);
        Assert.Equal("10.0.0.1", r.DefaultGateway);
        Assert.Equal("10.0.0.2, 10.0.0.3", r.DnsServers);

        var esxi = (SshScanResult)coz.Invoke(null, new object[] { "@@host\nesx\n@@os\n@@uname\nVMkernel 8.0.2\n@@vmware\nVMware ESXi 8.0.2 build-22380479\n" })!;
        Assert.Equal(("VMware ESXi 8.0.2 build-22380479", "8.0.2"), (esxi.OsName, esxi.OsVersion));
    }

    [Fact]
    public void YapilandirmaOzeti_DegiskenSatirVeSatirSonuFarkiniSaymaz()
    {
        var a = "Building configuration...\n!\nhostname sw1\ninterface Gi0/1\n description a\n";
        var b = "Building configuration...\r\n! Last configuration change at 10:00\r\n!\r\nhostname sw1  \r\ninterface Gi0/1\r\n description a\r\n";
        Assert.Equal(AgYapilandirmaOkuyucu.Ozet(a), AgYapilandirmaOkuyucu.Ozet(b));
        Assert.NotEqual(AgYapilandirmaOkuyucu.Ozet(a), AgYapilandirmaOkuyucu.Ozet(a + " shutdown\n"));
    }

    [Fact]
    public void YapilandirmaFarki_SatirlariCokluKumeOlarakKarsilastirir()
    {
        var (eklenen, silinen) = AgYapilandirmaOkuyucu.Fark("x\ny\ny\ny\n!\nz\n", "z\ny\nx\nw\n! Last configuration change at 11:00\n");
        Assert.Equal(new[] { "w" }, eklenen);
        Assert.Equal(new[] { "y", "y" }, silinen);
    }
}
