using System.Diagnostics;

namespace MerkezKontrol.Agent.Tests;

/// <summary>J13: operatörün başlattığı ajan güncellemesi, çalışan ajana karşı.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanGuncellemeTests
{
    private readonly SunucuFixture _f;

    public AjanGuncellemeTests(SunucuFixture f) => _f = f;

    [Fact]
    public async Task J13_YeniSurumAjanaGonderilirAjaninSonucuKaydolurAyniSurumReddedilir()
    {
        await _f.Ajan.SendHeartbeatAsync();
        var klasor = Path.Combine(_f.SunucuDizini, "AgentInstaller");
        Directory.CreateDirectory(klasor);
        var exe = Path.Combine(klasor, "MerkezKontrol.Agent.exe");
        // Sunucudaki kurulum dosyası: dosya sürümü 99.0.0 olan küçük bir .NET programı (Mono'nun mcs derleyicisiyle).
        var kaynak = Path.Combine(Path.GetTempPath(), "mk-surum99.cs");
        File.WriteAllText(kaynak, "[assembly: System.Reflection.AssemblyFileVersion(\"99.0.0\")] class P { static void Main() { } }");
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", $"-out:\"{exe}\" \"{kaynak}\"") { UseShellExecute = false })!)
            mcs.WaitForExit();
        try
        {
            var yanit = await _f.Panel.PostAsync($"api/Deployment/update-agent/{_f.Ajan.AgentId}", null);
            Assert.True(yanit.IsSuccessStatusCode, await yanit.Content.ReadAsStringAsync());
            string Durumlar() => SunucuFixture.Mysql($"SELECT GROUP_CONCAT(status) FROM {_f.Veritabani}.agent_update_logs WHERE agent_id='{_f.Ajan.AgentId}';");
            Assert.Contains("Sent", Durumlar());
            // Güncellemenin indirme adresi (Deployment:ServerUrl, burada boş) ajanın bağlandığı sunucu değil:
            // ajan reddeder ve sonucunu ReportUpdateResult ile bildirir.
            var durumlar = await _f.Bekle(() => Task.FromResult<string?>(Durumlar()), d => d.Contains("Failed"));
            Assert.Contains("Failed", durumlar);

            SunucuFixture.Mysql($"UPDATE {_f.Veritabani}.agents SET agent_version='99.0.0' WHERE agent_id='{_f.Ajan.AgentId}';");
            var ayni = await _f.Panel.PostAsync($"api/Deployment/update-agent/{_f.Ajan.AgentId}", null);
            Assert.Equal(400, (int)ayni.StatusCode);
        }
        finally
        {
            File.Delete(exe);
        }
    }
}
