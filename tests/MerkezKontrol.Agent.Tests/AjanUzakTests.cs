using System.Security.Cryptography;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Uzak bağlantı: panel hub bağlantısı → sunucu → ajanın kendi AgentHubClient'ı (Mono + Xvfb) ve geri.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanUzakTests : IAsyncLifetime
{
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(30);
    private readonly SunucuFixture _f;
    private HubConnection _panel = null!;

    public AjanUzakTests(SunucuFixture f) => _f = f;

    public async Task InitializeAsync() => _panel = await AjanMakineTests.PanelBaglan(_f.Url);

    public async Task DisposeAsync() => await _panel.DisposeAsync();

    [Fact]
    public async Task J29_UzakBaglanti_EkranKaresiGelirVeOturumSatiriYazilir()
    {
        var kare = new TaskCompletionSource<ScreenFrame>();
        using var abone = _panel.On<ScreenFrame>("ReceiveScreenFrame", k => kare.TrySetResult(k));
        await _panel.InvokeAsync("StartRemoteControl", _f.Ajan.AgentId, 50);
        var gelen = await kare.Task.WithResult(Sure);
        // Xvfb'nin ekranı GDI yerine Mono ile yakalanır; ilk kare tam kare (tür 1) ve içinde JPEG var.
        Assert.Equal(_f.Ajan.AgentId, gelen.AgentId);
        Assert.Equal(1, gelen.Paket[0]);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, KarePaketi.TamKareJpegi(gelen.Paket).Take(2).ToArray());
        var oturumlar = await _f.Panel.GetStringAsync("api/Agents/remote-sessions?count=5");
        Assert.Contains(_f.Ajan.AgentId, oturumlar);

        await _panel.InvokeAsync("StopRemoteControl", _f.Ajan.AgentId);
        await _f.Bekle(async () => SunucuFixture.Mysql(
            $"SELECT COUNT(*) FROM {_f.Veritabani}.remote_sessions WHERE agent_id='{_f.Ajan.AgentId}' AND ended_at IS NULL;"), s => s == "0");
    }

    [Fact]
    public async Task J30_KonsolaAlmaVeSanalEkran_AjaninMetniyleDoner()
    {
        // Windows'a özgü: burada WTS/WMI yok, ajan kendi hata yolundan metin döner.
        var konsol = await _panel.InvokeAsync<string>("OturumuKonsolaAl", _f.Ajan.AgentId);
        Assert.StartsWith("Hata:", konsol);
        var sanal = await _panel.InvokeAsync<string>("SanalEkranAyarla", _f.Ajan.AgentId, true);
        Assert.StartsWith("Hata:", sanal);
    }

    [Fact]
    public async Task J31_PanoyaYazilanMetinGeriOkunur()
    {
        var metin = "pano-" + Guid.NewGuid().ToString("N");
        await _panel.InvokeAsync("SetClipboard", _f.Ajan.AgentId, metin);
        var okunan = await _f.Bekle(async () => await _panel.InvokeAsync<string>("GetClipboard", _f.Ajan.AgentId), s => s == metin);
        Assert.Equal(metin, okunan);
    }

    [Fact]
    public async Task J37_YuklenenDosyaAyniSha256IleIndirilir_UstKlasoreCikanYolReddedilir()
    {
        var klasor = Path.Combine(Path.GetTempPath(), "mk-uzak-" + Guid.NewGuid().ToString("N"));
        var yol = Path.Combine(klasor, "test.bin");
        var veri = new byte[100_000];
        new Random(37).NextBytes(veri);
        var sonuclar = new List<(string Transfer, bool Ok, string Mesaj)>();
        var sonuc = new TaskCompletionSource<bool>();
        using var a1 = _panel.On<string, string, string, bool, string>("UploadFileResult", (_, t, _, ok, m) =>
        {
            lock (sonuclar) { sonuclar.Add((t, ok, m)); if (sonuclar.Count == 2) sonuc.TrySetResult(true); }
        });
        // Son parçası hiç gelmeyen önceki yükleme dosyayı kilitli bırakmaz.
        await Yukle("t0", yol, veri.Take(10).ToArray(), sonParcaYok: true);
        await Yukle("t1", yol, veri);
        await Yukle("t2", klasor + "/../disari.bin", veri.Take(10).ToArray());
        await sonuc.Task.WithResult(Sure);
        Assert.True(sonuclar.Single(s => s.Transfer == "t1").Ok, sonuclar.Single(s => s.Transfer == "t1").Mesaj);
        var red = sonuclar.Single(s => s.Transfer == "t2");
        Assert.False(red.Ok);
        Assert.Contains("ust klasore", red.Mesaj);

        var gelen = new MemoryStream();
        var bitti = new TaskCompletionSource<string>();
        using var a2 = _panel.On<FileChunkPayload>("ReceiveFileChunk", p => gelen.Write(p.Data, 0, p.Data.Length));
        using var a3 = _panel.On<string, string>("FileTransferComplete", (_, ad) => bitti.TrySetResult(ad));
        await _panel.InvokeAsync("RequestFileDownload", _f.Ajan.AgentId, yol);
        Assert.Equal("test.bin", await bitti.Task.WithResult(Sure));
        using var sha = SHA256.Create();
        Assert.Equal(sha.ComputeHash(veri), sha.ComputeHash(gelen.ToArray()));

        var islem = await _panel.InvokeAsync<string>("DosyaIslemi", _f.Ajan.AgentId, "sil", klasor + "/../x", null);
        Assert.StartsWith("Hata:", islem);
        Directory.Delete(klasor, true);
    }

    private async Task Yukle(string transfer, string yol, byte[] veri, bool sonParcaYok = false)
    {
        var parcalar = veri.Select((b, i) => (b, i)).GroupBy(x => x.i / 65536).Select(g => g.Select(x => x.b).ToArray()).ToList();
        for (var i = 0; i < parcalar.Count; i++)
            await _panel.InvokeAsync("UploadFileChunk", _f.Ajan.AgentId, new FileChunkPayload
            {
                TransferId = transfer, FileName = Path.GetFileName(yol), RemotePath = yol, TotalSize = veri.Length,
                ChunkIndex = i, TotalChunks = parcalar.Count, Data = parcalar[i], IsLastChunk = !sonParcaYok && i == parcalar.Count - 1,
                Direction = FileTransferDirection.Upload
            });
    }

    [Fact]
    public async Task J38_SohbetAcilincaAjanChatOpenedBildirir_IkiMesajdanSonraDaYanitVerir()
    {
        var acildi = new TaskCompletionSource<string>();
        var envanter = new TaskCompletionSource<string>();
        using var abone = _panel.On<string>("ChatOpened", a => acildi.TrySetResult(a));
        using var abone2 = _panel.On<string, HardwareInventory>("InventoryResponse", (a, _) => envanter.TrySetResult(a));
        await _panel.InvokeAsync("OpenChat", _f.Ajan.AgentId, "Yönetici");
        Assert.Equal(_f.Ajan.AgentId, await acildi.Task.WithResult(Sure));
        // Mesajlar ajanın hub alım döngüsünü kilitlememeli: aynı ajana sonraki istek ("Envanteri yenile") yanıtlanır.
        await _panel.InvokeAsync("ChatMessageToAgent", _f.Ajan.AgentId, "merhaba");
        await _panel.InvokeAsync("ChatMessageToAgent", _f.Ajan.AgentId, "ikinci mesaj");
        await _panel.InvokeAsync("RequestInventory", _f.Ajan.AgentId, true);
        Assert.Equal(_f.Ajan.AgentId, await envanter.Task.WithResult(TimeSpan.FromSeconds(60)));
        await _panel.InvokeAsync("CloseChat", _f.Ajan.AgentId);
    }
}
