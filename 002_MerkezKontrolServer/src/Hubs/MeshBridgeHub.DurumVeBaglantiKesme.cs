/*
 * Holds the process-wide state shared by every connection to this SignalR hub, and handles
 * update-status writes, Defender action relay, file distribution results, remote session listing
 * and disconnect cleanup. The static concurrent dictionaries, mostly keyed by connection id, are
 * visible from every hub instance and every caller. Agent results are written to the database
 * first and then broadcast to the operators whose scope covers that agent. On disconnect, the
 * connection's entries are dropped from the per-connection caches, the remote sessions it viewed
 * are ended in memory and in the database, and the refreshed agent list is broadcast.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Hubs;

/// <summary>
/// Ajanların ve operatörlerin bağlandığı ana SignalR Hub'ı.
/// </summary>
public sealed partial class MeshBridgeHub : Hub
{
    /// <summary>
    /// These fields are static because SignalR creates a new hub instance per invocation, so
    /// instance fields would not survive between calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastPendingCheck = new();
    private static readonly ConcurrentDictionary<string, string> _lastKnownVersions = new();
    private static readonly ConcurrentDictionary<string, string> _lastKnownUsers = new();
    private static readonly ConcurrentDictionary<string, HashSet<string>> _lastKnownSessionUsers = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _sinirUyarisi = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _silinmisUyarisi = new();
    private static readonly ConcurrentDictionary<string, HashSet<string>> _connectionPermissions = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _permissionsReadAt = new();
    private static readonly ConcurrentDictionary<string, byte> _permissionRefreshing = new();
    private static readonly TimeSpan YetkiTazeligi = TimeSpan.FromSeconds(60);
    private static readonly ConcurrentDictionary<string, string> _agentConnections = new();
    // Bağlantı → kullanıcı önbelleği.
    private static readonly ConcurrentDictionary<string, string> _connectionUsers = new();
    // Bağlantı → IP.
    private static readonly ConcurrentDictionary<string, string> _connectionIps = new();
    // HTTP dosya deposu erişimleri; anahtar bağlantı kimliğiyle başlar.
    internal sealed record DosyaErisimi(string AgentId, string BaglantiId, string Kullanici, string Ip,
        DateTimeOffset Ilk, DateTimeOffset Son);
    /// <summary>
    /// Keys start with the connection id followed by "|", which is the prefix the disconnect
    /// cleanup matches on.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DosyaErisimi> _dosyaErisimleri = new();
    internal static readonly TimeSpan DosyaErisimiOmru = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Strips colons, dashes and spaces and upper-cases the result, so "aa:bb-cc dd" becomes
    /// "AABBCCDD" and differently formatted MACs compare equal; a null input throws.
    /// </summary>
    internal static string MacSadelestir(string m) => m.Replace(":", "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
    /// <summary>
    /// Initial and maximum count are both 10, so at most ten holders run at once.
    /// </summary>
    private static readonly SemaphoreSlim _heartbeatDbSemaphore = new(10, 10);

    private static readonly ConcurrentDictionary<string, string> _adresUyarisi = new();
    private static readonly ConcurrentDictionary<string, (string Adres, string Mac)> _sonIyiAdres = new();
    private static readonly ConcurrentDictionary<string, (byte[] bytes, long mah)> _sonRelayKare = new();
    private static readonly ConcurrentDictionary<string, long> _sonKareAni = new();
    private static int _maxFps = 25;
    private static readonly ConcurrentDictionary<string, byte> _karoCozebilen = new();
    private static readonly ConcurrentDictionary<string, long> _panoBayt = new();

    private static readonly ConcurrentDictionary<string, string> _akisBaglantilari = new();
    public static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> CommandCallbacks = new();

    public sealed class PowerEventDto
    {
        public DateTimeOffset Timestamp { get; set; }
        public string Type { get; set; } = "";
    }

    private sealed record UserSessionCandidate(string AgentId, string MachineName, int SessionId, string Username,
        DateTimeOffset LastSeen);

    /// <summary>Güncelleme işleminin başlangıç durumunu yazar.</summary>
    private async Task DurumuIsaretleAsync(string agentId, string eylem)
    {
        // Failures here are only logged and never propagate, so the caller's action continues even
        // if the status row is not written.
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var durum = await db.GuncellemeDurumlari.FirstOrDefaultAsync(g => g.AgentId == agentId);
            if (durum == null)
            {
                durum = new GuncellemeDurumEntity { AgentId = agentId };
                db.GuncellemeDurumlari.Add(durum);
            }
            // The action is cut to its first 20 characters, for example a 25-character action
            // keeps only characters 0 to 19.
            durum.LastAction = eylem.Length > 20 ? eylem[..20] : eylem;
            durum.LastActionAt = DateTimeOffset.UtcNow;
            // Falls back to "(sistem)" when the caller has no authenticated name.
            durum.LastActionBy = Context.User?.Identity?.Name ?? "(sistem)";
            // Any action other than "kur" is recorded with the scan-started message.
            durum.LastResult = eylem == "kur" ? "Kurulum başlatıldı..." : "Tarama başlatıldı...";
            await db.SaveChangesAsync();
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "[GUNCELLEME] Baslangic durumu yazilamadi: {AgentId}", agentId); }
    }

    /// <summary>Ajana Defender eylemini iletir.</summary>
    public async Task DefenderAction(string agentId, string eylem)
    {
        Require("security.remediate");

        // If the agent has no live connection the call returns silently, and the caller gets no
        // feedback. The caller's connection id is sent along so the agent can route the result
        // back.
        string? connectionId = _sessions.GetConnectionId(agentId);
        if (connectionId == null) return;

        // Ajana emri ilet. Ajan sonucu DefenderActionResult() ile panele döner.
        await Clients.Client(connectionId).SendAsync("DefenderAction", eylem, Context.ConnectionId);
    }

    /// <summary>
    /// Ajan, sunucudan gelen hedefe özel istekleri yanıtlarken Hub'a bu metodu çağırarak
    /// sonucu panele basar.
    /// </summary>
    public async Task DefenderActionResult(string agentId, string eylem, bool basarili, string mesaj, string? requestingClientId)
    {
        RequireAgent(agentId);
        // The requester gets a direct reply and the scoped broadcast below as well, so a requester
        // inside that scope may see the result twice.
        if (!string.IsNullOrWhiteSpace(requestingClientId))
            await Clients.Client(requestingClientId).SendAsync("DefenderActionResult", agentId, eylem, basarili, mesaj);
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "DefenderActionResult",
            agentId, eylem, basarili, mesaj);
    }

    /// <summary>Ajan bitirme bildirimi (dosya dağıtımı).</summary>
    public async Task PushFileResult(string agentId, int dagitimId, bool basarili, string mesaj)
    {
        RequireAgent(agentId);
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var hedef = await db.DosyaDagitimHedefleri
                .FirstOrDefaultAsync(h => h.DagitimId == dagitimId && h.AgentId == agentId);
            if (hedef != null)
            {
                hedef.Status = basarili ? "Başarılı" : "Hata";
                // A null message is stored as an empty string, and anything longer than 500
                // characters is cut to its first 500.
                hedef.Message = (mesaj ?? "").Length > 500 ? mesaj![..500] : mesaj ?? "";
                hedef.UpdatedAt = DateTimeOffset.UtcNow;
                // The target row is saved before the aggregate query because that query reads
                // untracked database state and would otherwise miss this change.
                await db.SaveChangesAsync();

                // Toplam durumu güncelle
                var dagitim = await db.DosyaDagitimlari.FirstOrDefaultAsync(d => d.Id == dagitimId);
                if (dagitim != null)
                {
                    // Example: statuses [Başarılı, Hata, Bekliyor] give SuccessCount 1 and
                    // FailCount 1, and Status "Devam" because one target is still pending.
                    var durumlar = await db.DosyaDagitimHedefleri.AsNoTracking()
                        .Where(h => h.DagitimId == dagitimId).Select(h => h.Status).ToListAsync();
                    dagitim.SuccessCount = durumlar.Count(d => d == "Başarılı");
                    // "Çevrimdışı" counts as a failure alongside "Hata".
                    dagitim.FailCount = durumlar.Count(d => d is "Hata" or "Çevrimdışı");
                    dagitim.Status = durumlar.Any(d => d is "Bekliyor" or "Gönderildi") ? "Devam" : "Bitti";
                    await db.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "[DOSYADAGITIM] Sonuc yazilamadi: {AgentId}", agentId); }
        // The broadcast runs even when the database write failed or no matching target row exists.
        await KapsamliYayinlaAsync(Clients, _kapsam, agentId, "PushFileResult",
            agentId, dagitimId, basarili, mesaj);
    }

    public async Task GetRemoteSessions()
    {
        // Oturum listesi kullanıcının kapsamındaki ajanlarla süzülür.
        Require("agents.view");
        // Only the remotely controlled agents that fall inside the caller's scope are returned.
        var ids = await _kapsam.SuzAsync(Context.User?.Identity?.Name, _sessions.GetRemotelyControlledAgentIds().ToList(), id => id);
        await Clients.Caller.SendAsync("RemoteSessionChanged", ids);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _karoCozebilen.TryRemove(Context.ConnectionId, out _);
        _kvkk.BaglantiAyrildi(Context.ConnectionId);
        _connectionUsers.TryRemove(Context.ConnectionId, out _);
        // ConcurrentDictionary allows removal during enumeration, so every stream entry that
        // points at this connection is dropped in one pass.
        foreach (var kvp in _akisBaglantilari)
            if (kvp.Value == Context.ConnectionId) _akisBaglantilari.TryRemove(kvp.Key, out _);
        _connectionIps.TryRemove(Context.ConnectionId, out _);
        // Bu bağlantıya ait HTTP dosya deposu erişimleri düşürülür.
        foreach (var key in _dosyaErisimleri.Keys)
            if (key.StartsWith(Context.ConnectionId + "|", StringComparison.Ordinal))
                _dosyaErisimleri.TryRemove(key, out _);
        _connectionPermissions.TryRemove(Context.ConnectionId, out _);
        _permissionsReadAt.TryRemove(Context.ConnectionId, out _);
        _permissionRefreshing.TryRemove(Context.ConnectionId, out _);
        _agentConnections.TryRemove(Context.ConnectionId, out _);
        PanoSayaciSil(Context.ConnectionId);
        // The database ids are read before the in-memory removal on the next line.
        var dbIds = _sessions.GetRemoteSessionDbIdsByViewer(Context.ConnectionId);
        var emptyAgents = _sessions.RemoveRemoteSessionsByViewer(Context.ConnectionId);
        await UzakOturumlarYayinlaAsync(Clients, _kapsam, _sessions.GetRemotelyControlledAgentIds());
        foreach (var ajanId in emptyAgents)
        {
            var connId = _sessions.GetConnectionId(ajanId);
            if (connId != null)
                try { await Clients.Client(connId).SendAsync("StopScreenShare", Context.ConnectionId); } catch { }
        }

        // DB'deki aktif RDP oturumlarını kapat
        foreach (var dbId in dbIds)
            try { await _repository.EndSessionAsync(dbId); } catch { }

        // Offline agents are included in the list so that operators still see agents that have
        // just disconnected.
        await _sessions.RemoveByConnectionAsync(Context.ConnectionId);
        var mevcut = await _sessions.GetAllIncludingOfflineAsync(); await AjanListesiYayinlaAsync(Clients, _kapsam, mevcut);
        // The base handler runs last, after all cleanup and broadcasts are done.
        await base.OnDisconnectedAsync(exception);
    }
}
