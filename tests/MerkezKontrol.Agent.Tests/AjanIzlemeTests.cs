using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Agent.Services.Izleme;
using Microsoft.Extensions.Logging.Abstractions;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Ajanın izleme servisi (klasör kuralı) sunucuya karşı; olay nöbetçiye postalanır (J115).</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanIzlemeTests
{
    private readonly SunucuFixture _f;

    public AjanIzlemeTests(SunucuFixture f) => _f = f;

    [Fact]
    public async Task J115_KlasorKurali_YeniDosyaOlustuOlarakGelirNobetciyePostalanir()
    {
        var ek = Guid.NewGuid().ToString("N").Substring(0, 8);
        var alici = $"j115-{ek}@x.test";
        var vt = _f.Veritabani;
        SunucuFixture.Mysql($"UPDATE {vt}.app_users SET email='{alici}' WHERE username='admin';" +
            $"REPLACE INTO {vt}.app_settings (setting_key, setting_value, updated_at) VALUES " +
            "('SmtpHost','127.0.0.1',NOW()),('SmtpPort','2525',NOW()),('SmtpUseSsl','false',NOW()),('SmtpUsername','',NOW())," +
            "('SmtpPassword','',NOW()),('SmtpSenderEmail','merkez@test.local',NOW());");
        (await _f.Panel.PostAsJsonAsync("api/Nobet", new { Username = "admin", StartAt = DateTimeOffset.UtcNow.AddMinutes(-5), EndAt = DateTimeOffset.UtcNow.AddHours(1) })).EnsureSuccessStatusCode();

        // Mono'da Windows yolu bulunduğu klasöre göre göreli bir ad olarak açılır.
        var klasor = @"C:\mk-j115-" + ek;
        Directory.CreateDirectory(klasor);
        (await _f.Panel.PostAsJsonAsync("api/Izleme/kurallar", new { Tur = "dosya", Deger = klasor, AgentId = _f.Ajan.AgentId, Bildirim = true, Aktif = true })).EnsureSuccessStatusCode();

        using var dur = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        var izleme = new IzlemeServisi(NullLogger.Instance, _f.Url, _f.Ajan.AgentId, _f.Anahtar).RunAsync(dur.Token);
        try
        {
            // İlk tur (45 sn) klasörün tabanını alır; dosya ondan sonra, ikinci turdan (60 sn sonra) önce gelir.
            await Task.Delay(TimeSpan.FromSeconds(70));
            File.WriteAllText(Path.Combine(klasor, "yeni.txt"), "j115");

            var olay = await _f.Bekle(async () =>
            {
                var liste = await _f.Panel.GetFromJsonAsync<List<JsonElement>>("api/Izleme/olaylar");
                return liste!.Where(o => o.GetProperty("deger").GetString() == klasor).Select(o => o.GetProperty("olay").GetString()).ToList();
            }, l => l.Count > 0, 120);
            Assert.Contains("olustu", olay);

            var posta = await _f.Bekle(async () =>
            {
                await Task.Yield();
                var dizin = Path.Combine(Environment.GetEnvironmentVariable("MK_POSTA_DIZINI") ?? "/tmp/mk-posta", "new");
                return Directory.GetFiles(dizin).Where(p => File.ReadAllLines(p).Any(s => s.StartsWith("X-RcptTo: ") && s.Contains(alici))).ToList();
            }, l => l.Count > 0, 30);
            Assert.Single(posta);
        }
        finally
        {
            dur.Cancel();
            try { await izleme; } catch (OperationCanceledException) { }
            Directory.Delete(klasor, true);
        }
    }
}
