using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using MerkezKontrol.Agent.Services;
using MerkezKontrol.Agent.Services.Masaustu;
using MerkezKontrol.Agent.Services.UsbPolicy;
using MerkezKontrol.Agent.Services.UygulamaEngel;
using MerkezKontrol.Agent.Services.WebFilter;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Politikalar: sunucuda yazılan kuralı ajanın kendi döngüleri çeker, uygular ve durumunu bildirir.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanPolitikaTests
{
    private readonly SunucuFixture _f;
    public AjanPolitikaTests(SunucuFixture f) => _f = f;

    private static string Ek() => Guid.NewGuid().ToString("N").Substring(0, 8);

    private async Task<JsonElement> Istek(HttpMethod yontem, string yol, object? govde = null)
    {
        var mesaj = new HttpRequestMessage(yontem, yol);
        if (govde != null) mesaj.Content = new StringContent(JsonSerializer.Serialize(govde), Encoding.UTF8, "application/json");
        var y = await _f.Panel.SendAsync(mesaj);
        var metin = await y.Content.ReadAsStringAsync();
        Assert.True(y.IsSuccessStatusCode, $"{yol}: {(int)y.StatusCode} {metin}");
        return metin.Length == 0 ? default : JsonDocument.Parse(metin).RootElement.Clone();
    }

    private Task<JsonElement> Post(string yol, object govde) => Istek(HttpMethod.Post, yol, govde);
    private Task<JsonElement> Get(string yol) => Istek(HttpMethod.Get, yol);

    /// <summary>Yeni tesis açar ve ajanı elle oraya taşır.</summary>
    private async Task<int> TesiseTasi()
    {
        var ek = Ek();
        var tesis = (await Post("api/Facility", new { code = "A" + ek, name = "Ajan tesisi " + ek, isActive = true, note = "" })).GetProperty("id").GetInt32();
        await Post("api/Facility/assign", new { agentIds = new[] { _f.Ajan.AgentId }, facilityId = tesis });
        return tesis;
    }

    [Fact]
    public async Task J60_UsbTesisKurali_AjanDenyYazarDurumUygulandi()
    {
        var tesis = await TesiseTasi();
        var id = (await Post("api/UsbPolitika", new { facilityId = tesis, mod = "engelli" })).GetProperty("id").GetInt32();
        try
        {
            var deger = await _f.Bekle(async () =>
            {
                await Task.Yield();
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f56307-b6bf-11d0-94f2-00a0c91efb8b}");
                return k?.GetValue("Deny_Read")?.ToString();
            }, v => v == "1", 90);
            Assert.Equal("1", deger);
            var durum = await _f.Bekle(async () =>
            {
                File.WriteAllText(UsbPolitikaServisi.RefreshFlagPath, "");
                return (await Get($"api/UsbPolitika/{id}/durum")).GetRawText();
            }, j => j.Contains("\"uygulandi\":1"), 60);
            Assert.Contains("\"toplam\":1", durum);
        }
        finally { await Istek(HttpMethod.Delete, $"api/UsbPolitika/{id}"); }
    }

    [Fact]
    public async Task J63_WebFiltre_DnsSuzgeciEngelliAdaSifirDonerDurumSatiriGelir()
    {
        // Ajanın DNS süzgeci: *.example.com için A sorgusuna 0.0.0.0.
        var suzgec = new DnsFilterServer(NullLogger.Instance);
        WebFilterPattern.TryParse("*.example.com", out var desen, out _);
        suzgec.UpdateRules(new List<WebFilterPattern> { desen! }, new List<WebFilterPattern>());
        Assert.True(suzgec.Start(out var hata), hata);
        try
        {
            var q = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var p in "www.example.com".Split('.')) { q.Add((byte)p.Length); q.AddRange(Encoding.ASCII.GetBytes(p)); }
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using var u = new UdpClient();
            await u.SendAsync(q.ToArray(), q.Count, new IPEndPoint(IPAddress.Loopback, 53));
            var cevap = (await u.ReceiveAsync().WithResult(TimeSpan.FromSeconds(5))).Buffer;
            Assert.Equal(1, cevap[7]); // bir cevap kaydı
            Assert.Equal(new byte[4], cevap.Skip(cevap.Length - 4).ToArray());
        }
        finally { suzgec.Stop(); }

        // Sunucudaki kural ajana gider; burada asıl DNS sunucusu (ağ kartı) olmadığından ajan nedenini bildirir.
        var id = (await Post("api/WebFilter/rules", new { name = "Örnek", action = "block", patterns = "*.example.com", applyToAll = true })).GetProperty("id").GetInt32();
        try
        {
            var satir = await _f.Bekle(async () =>
            {
                File.WriteAllText(WebFilterService.RefreshFlagPath, "");
                return (await Get("api/WebFilter/status")).EnumerateArray().Where(s => s.GetProperty("agentId").GetString() == _f.Ajan.AgentId)
                    .Select(s => s.GetRawText()).FirstOrDefault();
            }, s => s.Contains("\"upToDate\":true"), 90);
            var s = JsonDocument.Parse(satir).RootElement;
            Assert.Equal(1, s.GetProperty("blockCount").GetInt32());
            Assert.True(s.GetProperty("dnsStatus").GetString() == "on" || s.GetProperty("error").GetString()!.Length > 0, satir);
        }
        finally { await Istek(HttpMethod.Delete, $"api/WebFilter/rules/{id}"); }
    }

    [Fact]
    public async Task J64_UygulamaEngeli_AjanBaslatmaDenetiminiYazarBildirimPenceresiAcilir()
    {
        var id = (await Post("api/UygulamaEngel", new { ad = "Not defteri " + Ek(), programlar = "notepad.exe", hedefMakineler = new[] { _f.Ajan.AgentId }, mesaj = "Bilgi işleme başvurun." })).GetProperty("id").GetInt32();
        try
        {
            // Kayıt defteri makinede ortaktır (başka bir ajanın eski anahtarı kalmış olabilir): önce bu ajanın kuralı çekmesi beklenir.
            await _f.Bekle(async () => { File.WriteAllText(UygulamaEngelServisi.RefreshFlagPath, ""); await Task.Delay(500); return UygulamaEngelServisi.OnbellektenOku(); },
                p => p.Mesaj.Contains("Bilgi işleme başvurun."), 90);
            var debugger = await _f.Bekle(async () =>
            {
                await Task.Yield();
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\notepad.exe");
                return k?.GetValue("Debugger")?.ToString();
            }, v => v.Contains("--uygulama-engellendi"), 90);
            Assert.Contains("--uygulama-engellendi", debugger);

            // Windows engellenen programın yerine ajanı bu bayrakla başlatır: bildirim penceresi açılır.
            var t = new Thread(() => UygulamaEngelMesaji.Goster(new[] { "--uygulama-engellendi", @"C:\Windows\notepad.exe" })) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            var form = await _f.Bekle(async () => { await Task.Delay(200); return Application.OpenForms.OfType<UygulamaEngelForm>().FirstOrDefault(); }, _ => true, 30);
            var metin = (string)form.Invoke(new Func<string>(() => string.Join(" ", Tum(form).Select(c => c.Text))));
            Assert.Contains("notepad.exe", metin);
            form.Invoke(new Action(form.Close));
            Assert.True(t.Join(10000));
        }
        finally { await Istek(HttpMethod.Delete, $"api/UygulamaEngel/{id}"); }
    }

    private static IEnumerable<Control> Tum(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Tum(x)));

    [Fact]
    public async Task J65_MasaustuSablonu_AjanUygulayamamaNedeniniBildirir()
    {
        var tesis = await TesiseTasi();
        var id = (await Post("api/Masaustu", new
        {
            ad = "Bilgi " + Ek(), facilityId = tesis, etkin = true, duvarKagidiAcik = true, kilitEkraniAcik = false, arkaPlanRengi = "#0f172a",
            alanlar = new[] { "bilgisayar", "ip" }, ekMetin = "", yaziRengi = "#ffffff", yaziBoyutu = 16, konum = "sag-ust", kutuSaydamligi = 45, yenilemeDakika = 30,
        })).GetProperty("id").GetInt32();
        try
        {
            var satir = await _f.Bekle(async () =>
            {
                File.WriteAllText(MasaustuServisi.RefreshFlagPath, "");
                return (await Get($"api/Masaustu/{id}/durum")).EnumerateArray().Where(d => d.GetProperty("agentId").GetString() == _f.Ajan.AgentId)
                    .Select(d => d.GetRawText()).FirstOrDefault();
            }, s => s.Contains("Duvar") || s.Contains("duvar"), 180);
            Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(satir).RootElement.GetProperty("hata").GetString()), satir);
        }
        finally { await Istek(HttpMethod.Delete, $"api/Masaustu/{id}"); }
    }

    [Fact]
    public async Task J66_YaziciAyariOkuVeUygula_AjaninNedeniPanelaDoner()
    {
        await using var hub = await AjanMakineTests.PanelBaglan(_f.Url);
        var okuma = new TaskCompletionSource<string>();
        var uygulama = new TaskCompletionSource<string>();
        hub.On<string, string, string, string, string>("YaziciAyariSonucu", (a, ad, dm, surucu, hata) => okuma.TrySetResult(hata));
        hub.On<string, string, bool, string>("YaziciUygulamaSonucu", (a, ad, ok, mesaj) => uygulama.TrySetResult(ok + ":" + mesaj));

        await hub.InvokeAsync("YaziciAyariOku", _f.Ajan.AgentId, "HP LaserJet");
        var hata = await okuma.Task.WithResult(TimeSpan.FromSeconds(30));
        Assert.False(string.IsNullOrWhiteSpace(hata));

        await hub.InvokeAsync("YaziciProfilGonder", _f.Ajan.AgentId, "ZDesigner GK420t", "", "", "^XA^XZ", false);
        var sonuc = await uygulama.Task.WithResult(TimeSpan.FromSeconds(30));
        Assert.StartsWith("False:", sonuc);
        Assert.True(sonuc.Length > "False:".Length);
    }

    [Fact]
    public async Task J67_ZamanlanmisGorev_AjaninCevabiKayitlanir()
    {
        await _f.Ajan.SendHeartbeatAsync(); // görev anında bağlı olan ajana gider
        var gorev = await Post("api/ScheduledTask", new { name = "Ad " + Ek(), command = "hostname", targetAgents = _f.Ajan.AgentId, scheduleType = "once", scheduledAt = DateTime.UtcNow.AddSeconds(-1) });
        var id = gorev.GetProperty("id").GetInt32();
        var loglar = await _f.Bekle(async () => (await Get($"api/ScheduledTask/{id}/logs")).GetRawText(), j => j.Contains(_f.Ajan.AgentId), 120);
        var satir = JsonDocument.Parse(loglar).RootElement.EnumerateArray().Single();
        Assert.Equal("OK", satir.GetProperty("status").GetString());
        Assert.False(string.IsNullOrWhiteSpace(satir.GetProperty("output").GetString()));
    }

    [Fact]
    public void J68_KapatmaGeriSayimi_ErtelemeHakkiAzalir()
    {
        var kapatildi = false;
        ShutdownCountdownForm? form = null;
        var t = new Thread(() => { form = new ShutdownCountdownForm(1, 10, 2, () => kapatildi = true); Application.Run(form); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        var son = DateTime.UtcNow.AddSeconds(30);
        while ((form is null || !form.IsHandleCreated) && DateTime.UtcNow < son) Thread.Sleep(100);
        Assert.NotNull(form);
        var dugme = (string)form!.Invoke(new Func<string>(() =>
        {
            var b = Tum(form).OfType<Button>().Single();
            Assert.Contains("kalan hak: 2", b.Text);
            b.PerformClick();
            return b.Text;
        }));
        Assert.Contains("kalan hak: 1", dugme);
        form.Invoke(new Action(form.Close));
        Assert.True(t.Join(10000));
        Assert.False(kapatildi);
    }

    [Fact]
    public void J68_KapatmaGeriSayimi_ErtelemeSureyiKisaltmaz()
    {
        ShutdownCountdownForm? form = null;
        var t = new Thread(() => { form = new ShutdownCountdownForm(20, 10, 2, () => { }); Application.Run(form); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        var son = DateTime.UtcNow.AddSeconds(30);
        while ((form is null || !form.IsHandleCreated) && DateTime.UtcNow < son) Thread.Sleep(100);
        Assert.NotNull(form);
        var kalan = (string)form!.Invoke(new Func<string>(() =>
        {
            Tum(form).OfType<Button>().Single().PerformClick();
            return Tum(form).OfType<Label>().Single(l => System.Text.RegularExpressions.Regex.IsMatch(l.Text, @"^\d\d:\d\d$")).Text;
        }));
        Assert.StartsWith("19:", kalan);
        form.Invoke(new Action(form.Close));
        Assert.True(t.Join(10000));
    }

    [Fact]
    public async Task J69_GrupIlkesiAyari_AjanOkurVeGpupdateDener()
    {
        await Post("api/Settings", new Dictionary<string, string> { ["GpupdateEnabled"] = "true", ["GpupdateIntervalHours"] = "1" });
        var gunluk = new ListeGunlugu();
        using var cts = new CancellationTokenSource();
        var is_ = new GrupIlkesiYenileyici(gunluk, _f.Url, _f.Anahtar).RunAsync(cts.Token);
        var satirlar = await _f.Bekle(async () => { await Task.Delay(200); return gunluk.Metin(); }, m => m.Contains("Çalıştırılamadı") || m.Contains("Çalıştı ("), 30);
        Assert.Contains("Ayar: açık (1 saatte bir", satirlar);
        cts.Cancel();
        await is_;
    }
}

/// <summary>Ajanın günlük satırlarını toplayan ILogger.</summary>
internal sealed class ListeGunlugu : Microsoft.Extensions.Logging.ILogger
{
    private readonly List<string> _satirlar = new();
    public string Metin() { lock (_satirlar) return string.Join("\n", _satirlar); }
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (_satirlar) _satirlar.Add(formatter(state, exception));
    }
}
