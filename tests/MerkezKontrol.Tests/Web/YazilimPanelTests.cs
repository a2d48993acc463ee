using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>/software sayfası, süreç içi sunucuya karşı (lisans denetiminin arkasında).</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class YazilimPanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);
    private WebApplicationFactory<Program> Sunucu => sunucu.Lisansli;

    private Task<T> VtAsync<T>(Func<MerkezKontrolDbContext, Task<T>> is_) => PolitikaOrtami.VtAsync(Sunucu, is_);

    private async Task<(BunitContext Ctx, IRenderedComponent<SoftwareManagement> Cut)> SayfaAsync(string adres = "/software")
    {
        var ctx = PanelBaglami.Olustur(Sunucu);
        await PanelBaglami.AdminAsync(ctx, Sunucu);
        ctx.JSInterop.Setup<bool>("mkMesaj.onay", _ => true).SetResult(true);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(adres);
        return (ctx, ctx.Render<SoftwareManagement>());
    }

    [Fact]
    public async Task J49_YuklenenPaketDepodaListelenir()
    {
        var ad = "J49 Araç " + Guid.NewGuid().ToString("N")[..6];
        var (ctx, cut) = await SayfaAsync();
        await using var _ = ctx;
        cut.WaitForAssertion(() => Assert.DoesNotContain("Yükleniyor...", cut.Markup), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Dosya Yükle")).Click());
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("MZ kurulum", "j49-kurulum-2.0.exe"));
        await cut.InvokeAsync(() => cut.FindAll(".modal-panel input.field").First().Change(ad));
        await cut.InvokeAsync(() => cut.FindAll(".modal-foot button").First(b => b.TextContent.Contains("Yükle")).Click());

        cut.WaitForAssertion(() => Assert.Contains(ad, cut.Find("table.table-ctrl").TextContent), Bekleme);
        var paket = await VtAsync(db => db.SoftwarePackages.AsNoTracking().SingleAsync(p => p.Name == ad));
        Assert.Equal("EXE", paket.InstallerType);
        Assert.Equal("2.0", paket.Version);
        Assert.EndsWith("j49-kurulum-2.0.exe", paket.FileName);
    }

    [Fact]
    public async Task J51_NsisDosyasiTaranir_SOnerilirUygulaKaydeder()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        var yol = Path.Combine(Path.GetTempPath(), $"j51-{ek}.exe");
        await File.WriteAllTextAsync(yol, "MZ\0\0 Nullsoft Install System v3.08 ");
        var id = await VtAsync(async db =>
        {
            var p = new SoftwarePackageEntity { Name = "J51-" + ek, NetworkPath = yol, FileName = Path.GetFileName(yol),
                InstallerType = "EXE", SilentInstallArgs = "", IsActive = true };
            db.SoftwarePackages.Add(p);
            await db.SaveChangesAsync();
            return p.Id;
        });
        var (ctx, cut) = await SayfaAsync();
        await using var _ = ctx;
        cut.WaitForAssertion(() => Assert.Contains("J51-" + ek, cut.Markup), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Tümünü Tara")).Click());

        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("J51-" + ek) && r.TextContent.Contains("/S")), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("tr").First(r => r.TextContent.Contains("J51-" + ek) && r.TextContent.Contains("Uygula"))
            .QuerySelector("button")!.Click());
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("J51-" + ek) && r.TextContent.Contains("Uygulandı")), Bekleme);
        Assert.Equal("/S", (await VtAsync(db => db.SoftwarePackages.AsNoTracking().SingleAsync(p => p.Id == id))).SilentInstallArgs);
    }

    [Fact]
    public async Task J54_EskiSurumluMakineListelenir_GonderGorevOlusturur()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        var ad = "Guncelleyici" + ek;
        var paketId = await VtAsync(async db =>
        {
            var p = new SoftwarePackageEntity { Name = ad, Version = "2.0", FileName = "g.exe", InstallerType = "EXE", IsActive = true };
            db.SoftwarePackages.Add(p);
            db.Agents.Add(new AgentEntity { AgentId = "j54-" + ek, MachineName = "J54PC-" + ek });
            db.HardwareInventories.Add(new HardwareInventoryEntity { AgentId = "j54-" + ek, InventoryJson = JsonSerializer.Serialize(new HardwareInventory
            {
                AgentId = "j54-" + ek, InstalledSoftware = [new InstalledSoftwareInfo { Name = ad, Version = "1.0", Publisher = "Test" }],
            }) });
            await db.SaveChangesAsync();
            return p.Id;
        });
        var (ctx, cut) = await SayfaAsync("/software?tab=guncelleme");
        await using var _ = ctx;
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains(ad)), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("tr").First(r => r.TextContent.Contains(ad)).Click());
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("J54PC-" + ek)), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("tr").First(r => r.TextContent.Contains("J54PC-" + ek)).QuerySelector("input[type=checkbox]")!.Change(true));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Gönder (1)")).Click());

        cut.WaitForAssertion(() => Assert.Contains("güncelleme gönderildi", cut.Markup), Bekleme);
        var dagitim = await VtAsync(db => db.SoftwareDeployments.AsNoTracking().SingleAsync(d => d.AgentId == "j54-" + ek));
        Assert.Equal(paketId, dagitim.PackageId);
        var gorev = await VtAsync(db => db.DeploymentTasks.AsNoTracking().SingleAsync(t => t.Id == dagitim.TaskId));
        Assert.StartsWith(ad + " 2.0 güncellemesi", gorev.Name);
    }
}
