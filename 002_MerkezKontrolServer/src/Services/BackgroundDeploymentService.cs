using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Services;

/// <summary>Bir toplu dağıtım işinin anlık durumu (panelin DeployJobDto'su ile aynı biçim).</summary>
public sealed class DeployJobStatus
{
    public string JobId { get; set; } = "";
    /// <summary>Queued | Running | Completed | Cancelled</summary>
    public string State { get; set; } = "Queued";
    public int TotalCount { get; set; }
    public int CompletedCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
    public List<DeployTargetResult> Results { get; set; } = new();
    public List<string> PendingTargets { get; set; } = new();
}

public sealed class DeployTargetResult
{
    public string Hostname { get; set; } = "";
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Toplu ajan dağıtım kuyruğu: işler sırayla, her hedef <see cref="IAgentDeploymentService"/> ile
/// kurulur; ilerleme "AgentDeployProgress" olayıyla başlatana ve kapsamsız kullanıcılara yayınlanır.
/// Bir işi yalnız başlatan ve kapsamı sınırsız kullanıcılar görür/iptal eder.
/// </summary>
public sealed class BackgroundDeploymentService : BackgroundService
{
    private static readonly TimeSpan HedefZamanAsimi = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Saklama = TimeSpan.FromHours(24);

    private sealed class Is
    {
        public required DeployBatchJob Tanim;
        public required DeployJobStatus Durum;
        public string? Baslatan;
        public readonly CancellationTokenSource Iptal = new();
    }

    private readonly ConcurrentDictionary<string, Is> _isler = new();
    private readonly Channel<string> _kuyruk = Channel.CreateUnbounded<string>();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly KapsamServisi _kapsam;
    private readonly IHttpContextAccessor _http;
    private readonly EventNotificationService _bildirim;
    private readonly ILogger<BackgroundDeploymentService> _logger;

    public BackgroundDeploymentService(IServiceScopeFactory scopeFactory, IHubContext<MeshBridgeHub> hub, KapsamServisi kapsam,
        IHttpContextAccessor http, EventNotificationService bildirim, ILogger<BackgroundDeploymentService> logger)
    {
        _scopeFactory = scopeFactory;
        _hub = hub;
        _kapsam = kapsam;
        _http = http;
        _bildirim = bildirim;
        _logger = logger;
    }

    /// <summary>İşi kuyruğa alır, iş kimliğini döner. Başlatan, o anki istekteki kullanıcıdır.</summary>
    public string Enqueue(DeployBatchJob job)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var hedefler = job.Targets;
        var kayit = new Is
        {
            Tanim = job,
            Baslatan = _http.HttpContext?.User?.Identity?.IsAuthenticated == true ? _http.HttpContext.User.Identity!.Name : null,
            Durum = new DeployJobStatus
            {
                JobId = id,
                TotalCount = hedefler.Count,
                PendingTargets = hedefler.Select(t => t.Hostname).ToList(),
            },
        };
        _isler[id] = kayit;
        _kuyruk.Writer.TryWrite(id);
        _logger.LogInformation("[DEPLOY-BATCH] {Id} kuyruğa alındı: {Sayi} hedef, başlatan {Kim}", id, hedefler.Count, kayit.Baslatan ?? "(sistem)");
        return id;
    }

    public DeployJobStatus? GetStatus(string jobId) => _isler.TryGetValue(jobId, out var i) ? Kopya(i) : null;

    /// <summary>Kuyruktaki ya da çalışan işi iptal eder; bilinmeyen/bitmiş iş için false.</summary>
    public bool CancelJob(string jobId)
    {
        if (!_isler.TryGetValue(jobId, out var i)) return false;
        lock (i.Durum)
        {
            if (i.Durum.State is not ("Queued" or "Running")) return false;
            i.Iptal.Cancel();
            if (i.Durum.State == "Queued")
            {
                i.Durum.State = "Cancelled";
                i.Durum.CompletedAt = DateTimeOffset.UtcNow;
            }
        }
        return true;
    }

    public async Task<List<DeployJobStatus>> GorunurIslerAsync(string? user, KapsamServisi k)
    {
        bool sinirsiz = await k.SinirsizMiAsync(user);
        return _isler.Values.Where(i => sinirsiz || Baslatti(i, user))
            .Select(Kopya).OrderByDescending(d => d.StartedAt).ToList();
    }

    public async Task<bool> GorebilirMiAsync(string jobId, string? user, KapsamServisi k)
        => _isler.TryGetValue(jobId, out var i) && (Baslatti(i, user) || await k.SinirsizMiAsync(user));

    private static bool Baslatti(Is i, string? user)
        => !string.IsNullOrEmpty(user) && string.Equals(i.Baslatan, user, StringComparison.OrdinalIgnoreCase);

    private static DeployJobStatus Kopya(Is i)
    {
        lock (i.Durum)
        {
            var d = i.Durum;
            return new DeployJobStatus
            {
                JobId = d.JobId, State = d.State, TotalCount = d.TotalCount, CompletedCount = d.CompletedCount,
                SuccessCount = d.SuccessCount, FailCount = d.FailCount, StartedAt = d.StartedAt, CompletedAt = d.CompletedAt,
                Results = d.Results.Select(r => new DeployTargetResult { Hostname = r.Hostname, Success = r.Success, Message = r.Message }).ToList(),
                PendingTargets = d.PendingTargets.ToList(),
            };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var id in _kuyruk.Reader.ReadAllAsync(stoppingToken))
            {
                Temizle();
                if (!_isler.TryGetValue(id, out var i) || i.Iptal.IsCancellationRequested) continue;
                try { await CalistirAsync(i, stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "[DEPLOY-BATCH] {Id} işi hata verdi", id);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CalistirAsync(Is i, CancellationToken stoppingToken)
    {
        var d = i.Durum;
        lock (d) { d.State = "Running"; d.StartedAt = DateTimeOffset.UtcNow; }

        foreach (var hedef in i.Tanim.Targets)
        {
            if (i.Iptal.IsCancellationRequested || stoppingToken.IsCancellationRequested) break;
            await YayinlaAsync(i, hedef.Hostname, "Installing", "Kurulum başladı");

            DeploymentResult sonuc;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var dagitici = scope.ServiceProvider.GetRequiredService<IAgentDeploymentService>();
                var istek = new DeploymentRequest
                {
                    TargetHost = hedef.Hostname,
                    Domain = hedef.Domain,
                    Username = hedef.Username,
                    Password = hedef.Password,
                    ServerUrl = i.Tanim.ServerUrl,
                };
                var gorev = dagitici.DeployAsync(istek, m => _ = YayinlaAsync(i, hedef.Hostname, "Installing", m), i.Baslatan);
                var bitti = await Task.WhenAny(gorev, Task.Delay(HedefZamanAsimi, stoppingToken));
                sonuc = bitti == gorev
                    ? await gorev
                    : new DeploymentResult { TargetHost = hedef.Hostname, Message = $"Zaman aşımı ({(int)HedefZamanAsimi.TotalMinutes} dk)" };
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                sonuc = new DeploymentResult { TargetHost = hedef.Hostname, Message = HataCevirici.Turkce(ex) };
            }

            lock (d)
            {
                d.Results.RemoveAll(r => string.Equals(r.Hostname, hedef.Hostname, StringComparison.OrdinalIgnoreCase));
                d.Results.Add(new DeployTargetResult { Hostname = hedef.Hostname, Success = sonuc.Success, Message = sonuc.Message ?? "" });
                d.PendingTargets.Remove(hedef.Hostname);
                d.CompletedCount++;
                if (sonuc.Success) d.SuccessCount++; else d.FailCount++;
            }
            await YayinlaAsync(i, hedef.Hostname, sonuc.Success ? "Installed" : "Failed", sonuc.Message ?? "");
        }

        lock (d)
        {
            d.State = i.Iptal.IsCancellationRequested ? "Cancelled" : "Completed";
            d.CompletedAt = DateTimeOffset.UtcNow;
        }
        await YayinlaAsync(i, "", "BatchCompleted", $"{d.SuccessCount} başarılı, {d.FailCount} başarısız");
        _logger.LogInformation("[DEPLOY-BATCH] {Id} bitti ({Durum}): {Basarili}/{Toplam} başarılı", d.JobId, d.State, d.SuccessCount, d.TotalCount);

        var hatalar = d.Results.Where(r => !r.Success).ToList();
        if (hatalar.Count > 0)
            _ = _bildirim.NotifyAsync("deployment-fail", "Ajan Dağıtım Hatası",
                $"<p>Toplu dağıtımda {hatalar.Count} hedef başarısız oldu:</p><ul>" +
                string.Concat(hatalar.Select(r => $"<li><b>{WebUtility.HtmlEncode(r.Hostname)}</b>: {WebUtility.HtmlEncode(r.Message)}</li>")) + "</ul>");
    }

    private async Task YayinlaAsync(Is i, string host, string durum, string mesaj)
    {
        object olay;
        lock (i.Durum)
            olay = new
            {
                i.Durum.JobId, Hostname = host, State = durum, Message = mesaj,
                i.Durum.CompletedCount, i.Durum.TotalCount, i.Durum.SuccessCount, i.Durum.FailCount,
            };
        try { await MeshBridgeHub.BaslatanaYayinlaAsync(_hub.Clients, _kapsam, i.Baslatan ?? "", "AgentDeployProgress", olay); }
        catch (Exception ex) { _logger.LogDebug(ex, "[DEPLOY-BATCH] İlerleme yayınlanamadı"); }
    }

    private void Temizle()
    {
        foreach (var (id, i) in _isler)
            if (i.Durum.CompletedAt is { } t && DateTimeOffset.UtcNow - t > Saklama)
                _isler.TryRemove(id, out _);
    }
}
