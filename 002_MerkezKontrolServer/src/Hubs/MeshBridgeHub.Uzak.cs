using System.Security.Claims;
using System.Text.Json;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Hubs;

/// <summary>Uzak masaüstü, pano, dosya yöneticisi ve oturum işlemleri: panelden ajana, ajandan panele.</summary>
public sealed partial class MeshBridgeHub : Hub
{
    private static readonly TimeSpan AjanCevapSuresi = TimeSpan.FromSeconds(60);

    private string AjanBaglantisi(string agentId)
        => _sessions.GetConnectionId(agentId) ?? throw new HubException("Bilgisayar çevrimdışı.");

    /// <summary>Ajana sonuçlu çağrı (istemci sonucu); ajanın döndürdüğü değeri verir.</summary>
    private async Task<T> AjandanAsync<T>(string agentId, string metot, params object?[] argumanlar)
    {
        using var cts = new CancellationTokenSource(AjanCevapSuresi);
        return await Clients.Client(AjanBaglantisi(agentId)).InvokeCoreAsync<T>(metot, argumanlar, cts.Token);
    }

    /// <summary>Metin dönen işlemler: ajan çevrimdışıysa ya da cevap vermezse hata metni döner.</summary>
    private async Task<string> AjanMetniAsync(string agentId, string metot, params object?[] argumanlar)
    {
        if (_sessions.GetConnectionId(agentId) is null) return "Hata: Bilgisayar çevrimdışı.";
        try { return await AjandanAsync<string>(agentId, metot, argumanlar) ?? ""; }
        catch (OperationCanceledException) { return "Zaman aşımı: bilgisayar cevap vermedi."; }
        catch (Exception ex) { return "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex); }
    }

    public async Task StartRemoteControl(string agentId, int quality)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        await OnayKapisiAsync(agentId);
        var ajan = AjanBaglantisi(agentId);
        var baglanti = Context.ConnectionId;
        if (!_sessions.IzleyiciMi(agentId, baglanti))
        {
            var kullanici = Context.User?.Identity?.Name ?? "";
            var gorunen = Context.User?.FindFirst(ClaimTypes.GivenName)?.Value ?? "";
            _sessions.RegisterRemoteSession(agentId, baglanti, 0, kullanici, gorunen, BaglantiIp(baglanti));
            var satir = await _repository.StartSessionAsync(agentId, _sessions.GetMachineName(agentId) ?? agentId, kullanici);
            _sessions.SetRemoteSessionDbId(agentId, baglanti, satir.Id);
        }
        _sessions.SetRemoteSessionQuality(agentId, quality);
        await Clients.Client(ajan).SendAsync("StartScreenShare", baglanti, quality);
        await UzakOturumlarYayinlaAsync(Clients, _kapsam, _sessions.GetRemotelyControlledAgentIds());
    }

    public async Task StopRemoteControl(string agentId)
    {
        Require("agents.remote");
        var dbId = _sessions.GetRemoteSessionDbId(agentId, Context.ConnectionId);
        if (_sessions.RemoveRemoteViewer(agentId, Context.ConnectionId))
        {
            KareHafizasiniBirak(agentId);
            if (_sessions.GetConnectionId(agentId) is { } ajan)
                await Clients.Client(ajan).SendAsync("StopScreenShare", Context.ConnectionId);
        }
        if (dbId > 0) await _repository.EndSessionAsync(dbId);
        await UzakOturumlarYayinlaAsync(Clients, _kapsam, _sessions.GetRemotelyControlledAgentIds());
    }

    /// <summary>Fare/klavye girdisi (ör. "m 10 20", "k 65 1", "sas"); ajan Windows girdisi olarak uygular.</summary>
    public async Task SendInputToAgent(string agentId, string girdi)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("RemoteInput", girdi, Context.ConnectionId);
    }

    public async Task ChangeStreamQuality(string agentId, int quality)
    {
        Require("agents.remote");
        _sessions.SetRemoteSessionQuality(agentId, quality);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("StartScreenShare", Context.ConnectionId, quality);
    }

    /// <summary>Görüntüleyici karo paketini (KarePaketi) çözebildiğini bildirir.</summary>
    public Task KaroDesteginiBildir(bool destek)
    {
        Require("agents.remote");
        if (destek) _karoCozebilen[Context.ConnectionId] = 1;
        else _karoCozebilen.TryRemove(Context.ConnectionId, out _);
        return Task.CompletedTask;
    }

    public Task<List<MonitorInfo>> RequestMonitorList(string agentId)
    {
        Require("agents.remote");
        return AjandanAsync<List<MonitorInfo>>(agentId, "RequestMonitorList", Context.ConnectionId);
    }

    public async Task SwitchMonitor(string agentId, int monitorIndex)
    {
        Require("agents.remote");
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("SwitchMonitor", monitorIndex, Context.ConnectionId);
    }

    public Task<string> GetClipboard(string agentId)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        return AjandanAsync<string>(agentId, "GetClipboard", Context.ConnectionId);
    }

    public async Task SetClipboard(string agentId, string text)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("SetClipboard", text ?? "", Context.ConnectionId);
    }

    /// <summary>Panodan dosya yapıştırma: en fazla <see cref="PanoEnFazlaDosya"/> dosya, toplam <see cref="PanoEnFazlaBoyut"/>.</summary>
    public async Task SetClipboardFilesBegin(string agentId, int fileCount, long totalSize)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        if (fileCount < 1 || fileCount > PanoEnFazlaDosya)
            throw new HubException($"Panoya en fazla {PanoEnFazlaDosya} dosya gönderilebilir.");
        if (totalSize > PanoEnFazlaBoyut)
            throw new HubException($"Panoya gönderilecek dosyalar en fazla {PanoEnFazlaBoyut / 1048576} MB olabilir.");
        _panoBayt[Context.ConnectionId] = 0;
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("SetClipboardFilesBegin", Context.ConnectionId);
    }

    public async Task SetClipboardFileChunk(string agentId, string fileName, byte[] data, bool isLast)
    {
        Require("agents.remote");
        if (!_panoBayt.TryGetValue(Context.ConnectionId, out var gelen))
            throw new HubException("Pano aktarımı başlatılmadı.");
        if (data.Length > PanoEnFazlaParca || gelen + data.Length > PanoEnFazlaBoyut)
        {
            PanoSayaciSil(Context.ConnectionId);
            throw new HubException($"Pano aktarımı {PanoEnFazlaBoyut / 1048576} MB sınırını aşıyor.");
        }
        _panoBayt[Context.ConnectionId] = gelen + data.Length;
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("SetClipboardFileChunk", fileName, data, isLast, Context.ConnectionId);
    }

    public async Task SetClipboardFilesCommit(string agentId)
    {
        Require("agents.remote");
        PanoSayaciSil(Context.ConnectionId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("SetClipboardFilesCommit", Context.ConnectionId);
    }

    public async Task RequestFileList(string agentId, string path)
    {
        await DosyaKapisiAsync(agentId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("RequestFileList", path ?? "", Context.ConnectionId);
    }

    public async Task RequestFileDownload(string agentId, string path)
    {
        await DosyaKapisiAsync(agentId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("RequestFileDownload", path ?? "", Context.ConnectionId);
    }

    public async Task UploadFileChunk(string agentId, FileChunkPayload chunk)
    {
        await DosyaKapisiAsync(agentId);
        await Clients.Client(AjanBaglantisi(agentId)).SendAsync("UploadFileChunk", chunk, Context.ConnectionId);
    }

    /// <summary>Dosya yöneticisi işlemlerinin ortak denetimi: yetki, kesme engeli, KVKK onayı; erişim kaydı tutulur.</summary>
    private async Task DosyaKapisiAsync(string agentId)
    {
        Require("agents.files");
        KesmeEngeliKapisi(agentId);
        await OnayKapisiAsync(agentId);
        DosyaErisiminiYaz(agentId);
    }

    /// <summary>klasor / sil / adlandir; ajanın "OK:"/"Hata:" metnini döner.</summary>
    public async Task<string> DosyaIslemi(string agentId, string islem, string path, string? ad)
    {
        await DosyaKapisiAsync(agentId);
        return await AjanMetniAsync(agentId, "DosyaIslemi", JsonSerializer.Serialize(new { islem, yol = path, ad }));
    }

    /// <summary>RDP ile bağlı oturumu bilgisayarın kendi ekranına (konsola) alır.</summary>
    public async Task<string> OturumuKonsolaAl(string agentId)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        await OnayKapisiAsync(agentId);
        return await AjanMetniAsync(agentId, "OturumuKonsolaAl", Context.ConnectionId);
    }

    /// <summary>Monitörü olmayan bilgisayarda sanal ekranı açar/kapatır.</summary>
    public async Task<string> SanalEkranAyarla(string agentId, bool acik)
    {
        Require("agents.remote");
        KesmeEngeliKapisi(agentId);
        await OnayKapisiAsync(agentId);
        return await AjanMetniAsync(agentId, "SanalEkranAyarla", acik, Context.ConnectionId);
    }

    /// <summary>Heartbeat'te yeni görünen oturum kullanıcıları için oturum kuralı denetlenir.</summary>
    private void YeniOturumlariDenetle(AgentHeartbeat heartbeat)
    {
        var kullanicilar = (heartbeat.Sessions is { Count: > 0 } o ? o.Select(s => s.Username) : new[] { heartbeat.ActiveUser })
            .Where(u => !string.IsNullOrWhiteSpace(u) && u != "-").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var onceki = _lastKnownSessionUsers.GetValueOrDefault(heartbeat.AgentId);
        _lastKnownSessionUsers[heartbeat.AgentId] = kullanicilar;
        foreach (var u in kullanicilar.Where(u => onceki is null || !onceki.Contains(u)))
            _ = CheckSessionRuleAsync(heartbeat, u);
    }

    // ── Ajandan panele ──

    public async Task FileChunkResponse(string agentId, FileChunkPayload chunk, string requestingClientId)
    {
        RequireAgent(agentId);
        await Clients.Client(requestingClientId).SendAsync("ReceiveFileChunk", chunk);
        if (chunk.IsLastChunk)
            await Clients.Client(requestingClientId).SendAsync("FileTransferComplete", chunk.TransferId, chunk.FileName);
    }

    public Task IndirmeDurumu(string agentId, string yol, string durum, string mesaj, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "IndirmeDurumu", agentId, yol, durum, mesaj);

    public Task UploadFileResult(string agentId, string transferId, string fileName, bool basarili, string mesaj, string requestingClientId) =>
        Yanitla(agentId, requestingClientId, "UploadFileResult", agentId, transferId, fileName, basarili, mesaj);
}
