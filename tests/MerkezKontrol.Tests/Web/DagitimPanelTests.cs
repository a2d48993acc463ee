using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Web.Components.Pages;
using Xunit;

namespace MerkezKontrol.Tests.Web;

[Collection(SunucuKoleksiyonu.Ad)]
public class DagitimPanelTests(SunucuFabrikasi sunucu)
{
    [Fact]
    public async Task J46_DagitimIsleri_YenidenDenemeSunucununReddiniGosterirYalnizBasarisizlariKuyrugaAlir()
    {
        var f = sunucu.Lisansli;
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var hedef = "YENIDEN-" + Guid.NewGuid().ToString("N")[..6];
        var ilk = (await (await panel.PostAsJsonAsync("api/NetworkScan/deploy-batch", new { hosts = new[] { hedef }, adminUser = "y", adminPass = "p" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();
        await Task.Delay(1500); // iş biter (WMI burada yok: hedef başarısız)

        await using var ctx = PanelBaglami.Olustur(f);
        await PanelBaglami.AdminAsync(ctx, f);
        var cut = ctx.Render<DeployJobs>();
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("başarısız hedef")).Click(), TimeSpan.FromSeconds(20));
        IEnumerable<AngleSharp.Dom.IElement> Tekrar() => cut.FindAll("button").Where(b => b.TextContent.Contains("Başarısızları Tekrar Dene"));
        cut.WaitForAssertion(() => Assert.NotEmpty(Tekrar()), TimeSpan.FromSeconds(20));

        // Merkezi dağıtım hesabı yok: sunucunun reddi sayfada görünür.
        await cut.InvokeAsync(() => Tekrar().First().Click());
        cut.WaitForAssertion(() => Assert.Contains("Dağıtım kullanıcısı tanımlı değil", cut.Markup), TimeSpan.FromSeconds(20));

        await AyarlarPanelTests.AyarAsync(f.Services, ("DeployUsername", "dagitici"), ("DeployPassword", "Gizli-1"));
        try
        {
            await cut.InvokeAsync(() => Tekrar().First().Click());
            cut.WaitForAssertion(() => Assert.Contains("1 başarısız hedef yeniden kuyruğa alındı", cut.Markup), TimeSpan.FromSeconds(20));
            var isler = await panel.GetFromJsonAsync<List<JsonElement>>("api/NetworkScan/deploy-batch/jobs");
            var yeni = isler!.First(i => i.GetProperty("jobId").GetString() != ilk && i.GetRawText().Contains(hedef));
            Assert.Equal(1, yeni.GetProperty("totalCount").GetInt32());
        }
        finally { await AyarlarPanelTests.AyarAsync(f.Services, ("DeployUsername", null), ("DeployPassword", null)); }
    }
}
