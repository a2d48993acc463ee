using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Uzak bağlantı bileşenleri ve sayfaları, süreç içi lisanslı sunucuya karşı.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class UzakPanelTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);
    private WebApplicationFactory<Program> F => sunucu.Lisansli;
    private readonly string _ek = Guid.NewGuid().ToString("N")[..8];

    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => UzakTests.AjanlariSilAsync(F, _ek);

    private MerkezKontrolDbContext Db() => F.Services.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>().CreateDbContext();

    /// <summary>Kayıtlı ve hub'a heartbeat göndermiş sahte ajan.</summary>
    private async Task<(HubConnection Hub, string Id)> AjanAsync(string ad)
    {
        var id = $"{ad}-{_ek}";
        await using (var db = Db())
        {
            db.Agents.Add(new AgentEntity { AgentId = id, MachineName = id.ToUpperInvariant() });
            await db.SaveChangesAsync();
        }
        return (await PolitikaOrtami.SahteAjanAsync(F, new AgentHeartbeat { AgentId = id, MachineName = id.ToUpperInvariant(), OsVersion = "test" }), id);
    }

    [Fact]
    public async Task J29_J35_RemoteTab_AkisiBaslatir_KesilinceSekmeKapanir()
    {
        var (ajan, id) = await AjanAsync("j29p");
        await using var ajanBaglantisi = ajan;
        var paylasim = new TaskCompletionSource<int>();
        ajan.On<string, int>("StartScreenShare", (_, kalite) => paylasim.TrySetResult(kalite));
        await using var ctx = PanelBaglami.Olustur(F);
        await PanelBaglami.AdminAsync(ctx, F);
        var kapandi = false;
        var cut = ctx.Render<RemoteTab>(p => p.Add(x => x.AgentId, id).Add(x => x.IsVisible, true)
            .Add(x => x.OnKapat, EventCallback.Factory.Create(this, () => kapandi = true)));

        Assert.Equal(50, await paylasim.Task.WaitAsync(Bekleme));
        var baslat = ctx.JSInterop.Invocations["remoteControl.baslat"].Single();
        Assert.NotNull(ctx.Services.GetRequiredService<MerkezKontrol.Web.Services.EkranAkisiServisi>().Tuket((string)baslat.Arguments[1]!));

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var izleyici = F.Services.GetRequiredService<AgentSessionManager>().TumIzleyiciler().Single(v => v.AgentId == id).Viewer;
        (await admin.PostAsJsonAsync("api/AktifBaglanti/kes", new { agentId = id, baglantiId = izleyici.ConnectionId, engelDakika = 0 }))
            .EnsureSuccessStatusCode();
        cut.WaitForAssertion(() => Assert.True(kapandi), Bekleme);
    }

    [Fact]
    public async Task J34_MisafirKutusu_SecilenSureyleBaglantiOlusturur()
    {
        var (ajan, id) = await AjanAsync("j34p");
        await using var ajanBaglantisi = ajan;
        await using var ctx = PanelBaglami.Olustur(F);
        await PanelBaglami.AdminAsync(ctx, F);
        var cut = ctx.Render<MisafirKutusu>(p => p.Add(x => x.AgentId, id).Add(x => x.Acik, true));

        cut.FindAll("select").Single(s => s.InnerHtml.Contains("30 dakika")).Change("30");
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Bağlantı oluştur")).Click());

        MisafirBaglantiEntity? kayit = null;
        cut.WaitForAssertion(() =>
        {
            using var db = Db();
            kayit = db.MisafirBaglantilari.AsNoTracking().SingleOrDefault(m => m.AgentId == id);
            Assert.NotNull(kayit);
        }, Bekleme);
        Assert.InRange((kayit!.Bitis - kayit.Olusturma).TotalMinutes, 29, 31);
    }

    [Fact]
    public async Task J36_OturumKayitlari_SureyiDakikaOlarakGosterir()
    {
        var makine = "KAYITPC-" + _ek;
        await using (var db = Db())
        {
            var bas = DateTimeOffset.UtcNow.AddHours(-1);
            db.OturumKayitlari.Add(new OturumKaydiEntity { AgentId = "k-" + _ek, MachineName = makine, Folder = "k-" + _ek, StartedAt = bas, EndedAt = bas.AddMinutes(7) });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(F);
        await PanelBaglami.AdminAsync(ctx, F);
        var cut = ctx.Render<OturumKayitlari>();
        cut.WaitForAssertion(() => Assert.Contains("7 dk", cut.FindAll("tr").Single(r => r.TextContent.Contains(makine)).TextContent), Bekleme);
    }

    [Fact]
    public async Task J39_MesajlarSayfasi_GonderilenMesaj_AjanOkuyunca_OkunduIsaretlenir()
    {
        var (ajan, id) = await AjanAsync("j39p");
        await using var ajanBaglantisi = ajan;
        ajan.On<int, string, string, string>("ShowAdminMessage", (no, _, _, _) => _ = ajan.InvokeAsync("AdminMessageRead", no, id));
        var baslik = "Duyuru-" + _ek;

        await using var ctx = PanelBaglami.Olustur(F);
        await PanelBaglami.AdminAsync(ctx, F);
        var cut = ctx.Render<Messages>();
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Yeni Mesaj")).Click(), Bekleme);
        cut.Find("input[placeholder='Mesaj başlığı...']").Change(baslik);
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Bilgisayar Seç").Click());
        cut.WaitForAssertion(() => cut.FindAll(".picker-card").Single(k => k.TextContent.Contains(id.ToUpperInvariant())).Click(), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Seç (1)")).Click());
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Gönder (1)")).Click());

        cut.WaitForAssertion(() =>
        {
            using var db = Db();
            var mesaj = db.AdminMessages.AsNoTracking().Single(m => m.Title == baslik);
            var alici = db.AdminMessageRecipients.AsNoTracking().Single(r => r.MessageId == mesaj.Id);
            Assert.Equal(id.ToUpperInvariant(), alici.MachineName);
            Assert.NotNull(alici.ReadAt);
        }, Bekleme);
    }
}
