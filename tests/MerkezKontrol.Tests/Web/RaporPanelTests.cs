using System.Text;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

[Collection(SunucuKoleksiyonu.Ad)]
public class RaporPanelTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private readonly List<string> _ajanlar = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Testin makineleri silinir (kayıtsız sunucunun 10 terminal sınırı ortak veritabanında dolmasın).</summary>
    public Task DisposeAsync() => PolitikaOrtami.VtAsync(sunucu, db => db.Agents.Where(a => _ajanlar.Contains(a.AgentId)).ExecuteDeleteAsync());

    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);

    private async Task<string> EnvanterliAjanAsync(string ad, long ramGb, int? tesis = null)
    {
        var id = "rpt-" + Guid.NewGuid().ToString("N")[..8];
        _ajanlar.Add(id);
        using var kapsam = sunucu.Services.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        db.Agents.Add(new AgentEntity { AgentId = id, MachineName = ad, IpAddress = "10.9.8.7", FacilityId = tesis });
        db.HardwareInventories.Add(new HardwareInventoryEntity
        {
            AgentId = id,
            InventoryJson = JsonSerializer.Serialize(new HardwareInventory
            {
                RamModules = { new RamModuleInfo { CapacityBytes = ramGb << 30 } },
                Windows = new WindowsInfo { ProductName = "Microsoft Windows 11 Pro", DisplayVersion = "23H2" },
            }),
        });
        await db.SaveChangesAsync();
        return id;
    }

    [Fact]
    public async Task J109_J110_Raporlar_RamaGoreGruplarDetayaInerDisaAktarirVeSorgular()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        await EnvanterliAjanAsync("KUCUK-" + ek, 3);
        await EnvanterliAjanAsync("BUYUK-" + ek, 64);
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var cut = ctx.Render<Reports>();

        // Tüm cihazlar: ad, IP, durum.
        cut.WaitForAssertion(() => Assert.Contains("KUCUK-" + ek, cut.Markup), Bekleme);
        var satir = cut.FindAll("tr").First(r => r.TextContent.Contains("KUCUK-" + ek));
        Assert.Contains("10.9.8.7", satir.TextContent);
        Assert.Contains("Çevrimdışı", satir.TextContent);

        // RAM → "3 GB" grubu → makine listesi → dışa aktarma aynı satırlar.
        // Sayfa yüklemeyi bitirirken gelen bir çizim tıklamayı düşürebilir: tıklama beklemenin içinde.
        cut.WaitForAssertion(() =>
        {
            cut.FindAll(".me-tab").First(t => t.TextContent.Contains("RAM")).Click();
            cut.FindAll(".rpt-group-row").First(r => r.TextContent.Contains("3 GB")).Click();
            Assert.Contains("KUCUK-" + ek, cut.Markup);
        }, Bekleme);
        Assert.DoesNotContain("BUYUK-" + ek, cut.Markup);
        var gorunen = cut.FindAll("tbody tr").Count;
        // Türkçe kültürde de sayılar noktalı yazılır (virgüllü Number hücresini Excel açamaz).
        var kultur = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        try { await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent == "Excel").Click()); }
        finally { System.Globalization.CultureInfo.CurrentCulture = kultur; }
        var indirme = ctx.JSInterop.Invocations["remoteControl.downloadFile"].Last();
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String((string)indirme.Arguments[1]!));
        Assert.Contains("KUCUK-" + ek, xml);
        Assert.DoesNotContain("BUYUK-" + ek, xml);
        Assert.Equal(gorunen + 1, xml.Split("<Row").Length - 1);
        Assert.Contains("<Data ss:Type=\"Number\">3.0</Data>", xml);

        // Sorgu Oluşturucu: RAM (GB) < 8.
        await cut.InvokeAsync(() => cut.FindAll(".me-tab").First(t => t.TextContent.Contains("Sorgu")).Click());
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Koşul")).Click());
        cut.FindAll("select.form-input").First(s => s.InnerHtml.Contains("ram-gb")).Change("ram-gb");
        cut.FindAll("select.form-input").First(s => s.InnerHtml.Contains("\"lt\"")).Change("lt");
        cut.FindAll("input.form-input").Last().Change("8");
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent == "Sorgula").Click());
        Assert.Contains("KUCUK-" + ek, cut.Markup);
        Assert.DoesNotContain("BUYUK-" + ek, cut.Markup);
    }

    [Fact]
    public async Task J112_GuvenlikMerkezi_TesisGuncellemeVeSaklanaAnahtariGosterirGoruntulemeKayda()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        var id = "j112-" + ek;
        _ajanlar.Add(id);
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var tesis = new FacilityEntity { Code = "T" + ek, Name = "Tesis-" + ek };
            db.Facilities.Add(tesis);
            await db.SaveChangesAsync();
            db.Agents.Add(new AgentEntity { AgentId = id, MachineName = "GUV-" + ek, FacilityId = tesis.Id, Status = 1 });
            db.GuncellemeDurumlari.Add(new GuncellemeDurumEntity { AgentId = id, ScannedAt = DateTimeOffset.UtcNow, PendingCount = 4, CriticalCount = 2, RebootRequired = true, LastAction = "kur" });
            db.BitLockerAnahtarlari.Add(new BitLockerAnahtarEntity { AgentId = id, Surucu = "C:", AnahtarId = "{AB-" + ek + "}", AnahtarSifreli = "111111-222222-" + ek });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var cut = ctx.Render<GuvenlikMerkezi>();

        cut.WaitForAssertion(() => Assert.Contains("GUV-" + ek, cut.Markup), Bekleme);
        var satir = cut.FindAll("tr").First(r => r.TextContent.Contains("GUV-" + ek));
        Assert.Contains("Tesis-" + ek, satir.TextContent);
        Assert.Contains("Çevrimiçi", satir.TextContent);
        Assert.Contains("yeniden başlatma bekliyor", satir.TextContent);

        await cut.InvokeAsync(() => cut.FindAll(".me-tab").First(t => t.TextContent.Contains("BitLocker")).Click());
        // Sekme verisini ayrıca yükler: satır gelince anahtar istenir.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("GUV-" + ek) && r.TextContent.Contains("Anahtarı göster")), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("tr").First(r => r.TextContent.Contains("GUV-" + ek)).QuerySelectorAll("button").First(b => b.TextContent.Contains("Anahtarı göster")).Click());
        cut.WaitForAssertion(() => Assert.Contains("111111-222222-" + ek, cut.Markup), Bekleme);

        using var kapsam2 = sunucu.Services.CreateScope();
        var db2 = kapsam2.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        Assert.Contains(db2.IslemLoglari, l => l.Action == "bitlocker.anahtar.goruntule" && l.TargetAgentId == id && l.Username == "admin");
    }

    [Fact]
    public async Task J114_AlarmSayfasi_GecmisKaydiniGosterir()
    {
        var ad = "ALARM-" + Guid.NewGuid().ToString("N")[..6];
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.AlertLogs.Add(new AlertLogEntity { AgentId = ad, MachineName = ad, Metric = "cpu", Value = 97, Threshold = 90, Message = "CPU %97 (eşik %90)" });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var cut = ctx.Render<Alerts>();
        cut.WaitForAssertion(() => Assert.Contains(ad, cut.Markup), Bekleme);
    }
}
