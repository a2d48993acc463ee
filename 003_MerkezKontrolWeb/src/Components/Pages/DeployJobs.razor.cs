/*
 * Displays batch agent deployment jobs, keeps them current from hub progress events, and shows a
 * persistent deployment history loaded separately from the server. After the first render the page
 * subscribes to progress events, starts the hub connection, loads jobs from two endpoints, and
 * then loads the history. Each progress event updates the matching job in place or adds a new
 * running job, and any host that finishes triggers a history reload. Retry and cancel post to the
 * server and show a toast that clears itself after four seconds. Dispose removes the event
 * subscription.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

[Route("/deploy-jobs")]
public partial class DeployJobs : IDisposable
{
    /// <summary>
    /// Job list is sorted newest first when loaded, and progress events change its entries directly
    /// afterwards.
    /// </summary>
    private List<DeployJobDto> _jobs = new();
    private bool _loading;
    private bool _retrying;
    private bool _cancelling;
    private string? _errorMessage;
    private string _toast = "";
    /// <summary>
    /// Holds the keys of the rows the user has expanded; ToggleExpand adds or removes a key on each
    /// click.
    /// </summary>
    private HashSet<string> _expandedJobs = new();

    // --- Kalıcı dağıtım geçmişi (her dağıtım denemesi kimin başlattığıyla
    // birlikte burada) ---------------------------------------------------------
    private List<DagitimKaydiDto> _gecmis = new();
    /// <summary>
    /// Set only while the history list is still empty, so later reloads keep the old rows on screen
    /// instead of showing a loading state.
    /// </summary>
    private bool _gecmisYukleniyor;
    private string? _gecmisHata;

    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The guard makes the subscription happen once; without it every re-render would add
        // another OnProgress handler.
        if (!firstRender) return;

        HubService.OnAgentDeployProgress += OnProgress;
        HubService.ConnectAsync();
        await LoadJobs();
    }

    public void Dispose()
    {
        // Detaching the handler stops the long-lived hub service from calling into a page that has
        // been disposed.
        HubService.OnAgentDeployProgress -= OnProgress;
    }

    private async Task LoadJobs()
    {
        _loading = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            var apiClient = ApiClient.Create();
            var scanJobs = new List<DeployJobDto>();
            var deployJobs = new List<DeployJobDto>();

            // Each endpoint's failure is swallowed on its own, so one failing source leaves its
            // list empty while the other source still appears.
            try { scanJobs = await apiClient.GetFromJsonAsync<List<DeployJobDto>>("api/NetworkScan/deploy-batch/jobs") ?? new(); } catch { }
            try { deployJobs = await apiClient.GetFromJsonAsync<List<DeployJobDto>>("api/deployment/deploy-batch/jobs") ?? new(); } catch { }

            // Jobs are deduplicated by JobId and the first entry wins, so a job that both
            // endpoints return keeps the NetworkScan version.
            _jobs = scanJobs.Concat(deployJobs)
                .GroupBy(j => j.JobId)
                .Select(g => g.First())
                .OrderByDescending(j => j.StartedAt)
                .ToList();
        }
        catch (Exception ex)
        {
            _errorMessage = "Yükleme hatası: " + HataCevirici.Turkce(ex);
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }

        // History reloads after every job load, whether or not the job load succeeded.
        await GecmisiYukle();
    }

    /// <summary>Tüm dağıtım denemelerini (tekli + toplu) kimin başlattığıyla
    /// birlikte, sunucunun kalıcı ajan dağıtım günlüğünden yükler.</summary>
    private async Task GecmisiYukle()
    {
        _gecmisYukleniyor = _gecmis.Count == 0;
        _gecmisHata = null;
        StateHasChanged();

        try
        {
            var apiClient = ApiClient.Create();
            var liste = await apiClient.GetFromJsonAsync<List<DagitimKaydiDto>>("api/Agents/deployment-logs?count=500");
            _gecmis = liste ?? new List<DagitimKaydiDto>();
        }
        catch (Exception ex)
        {
            _gecmisHata = "Dağıtım geçmişi okunamadı: " + HataCevirici.Turkce(ex);
        }
        finally
        {
            _gecmisYukleniyor = false;
            StateHasChanged();
        }
    }

    // --- Hub Event ---

    private void OnProgress(AgentDeployProgressEvent evt)
    {
        // Hub callbacks arrive outside the renderer's context, so the update and StateHasChanged
        // run through InvokeAsync.
        InvokeAsync(async () =>
        {
            var job = _jobs.FirstOrDefault(j => j.JobId == evt.JobId);
            if (job != null)
            {
                job.CompletedCount = evt.CompletedCount;
                job.SuccessCount = evt.SuccessCount;
                job.FailCount = evt.FailCount;
                job.TotalCount = evt.TotalCount;

                // "Installing" is treated as an in-between state, so only settled states are
                // written as per-host results. A host counts as successful only when its state is
                // exactly "Installed".
                if (!string.IsNullOrEmpty(evt.Hostname) && evt.State != "Installing")
                {
                    job.Results ??= new();
                    // Results are upserted by hostname, so a second event for the same host
                    // replaces that host's earlier outcome.
                    var existing = job.Results.FirstOrDefault(r => r.Hostname == evt.Hostname);
                    if (existing != null)
                    {
                        existing.Success = evt.State == "Installed";
                        existing.Message = evt.Message;
                    }
                    else
                    {
                        job.Results.Add(new DeployResultDto
                        {
                            Hostname = evt.Hostname,
                            Success = evt.State == "Installed",
                            Message = evt.Message
                        });
                    }
                    job.PendingTargets?.Remove(evt.Hostname);
                }

                if (evt.State == "BatchCompleted")
                {
                    job.State = "Completed";
                    job.CompletedAt = DateTimeOffset.Now;
                }
            }
            else if (evt.State != "BatchCompleted")
            {
                // A job this page has not loaded yet is added to the top as Running with the
                // event's counts and an empty result list. A BatchCompleted event for an unknown
                // job is ignored.
                _jobs.Insert(0, new DeployJobDto
                {
                    JobId = evt.JobId,
                    State = "Running",
                    TotalCount = evt.TotalCount,
                    CompletedCount = evt.CompletedCount,
                    SuccessCount = evt.SuccessCount,
                    FailCount = evt.FailCount,
                    StartedAt = DateTimeOffset.Now,
                    Results = new List<DeployResultDto>()
                });
            }

            StateHasChanged();

            // Bir hedef sonuçlandığında "Dağıtım Geçmişi"ni sunucu günlüğünden yeniden oku.
            if (!string.IsNullOrEmpty(evt.Hostname) && evt.State != "Installing")
            {
                // Runs only after the list has been re-rendered, so the live counters appear
                // without waiting for the history request.
                await GecmisiYukle();
            }
        });
    }

    private void ToggleExpand(string key)
    {
        if (!_expandedJobs.Remove(key))
            _expandedJobs.Add(key);
    }

    private async Task RetryFailed(DeployJobDto job)
    {
        if (job.Results == null) return;
        // Only hosts whose recorded result failed are resent; if the job has no results or no
        // failures, nothing is posted.
        var failed = job.Results.Where(r => !r.Success).Select(r => r.Hostname).ToList();
        if (failed.Count == 0) return;

        _retrying = true;
        StateHasChanged();

        try
        {
            var apiClient = ApiClient.Create();
            // Only the host list is filled in; the credential and path fields are sent as empty
            // strings.
            var payload = new { hosts = failed, adminUser = "", adminPass = "", sharedPath = "", installDir = "" };
            var res = await apiClient.PostAsJsonAsync("api/NetworkScan/deploy-batch", payload);
            if (res.IsSuccessStatusCode)
            {
                _toast = $"{failed.Count} başarısız hedef yeniden kuyruğa alındı.";
                // Fire-and-forget timer: after 4000 ms it clears the toast and re-renders through
                // InvokeAsync, because it runs outside the renderer's context.
                _ = Task.Run(async () => { await Task.Delay(4000); _toast = ""; await InvokeAsync(StateHasChanged); });
                // Reloads the job list so the queued retry appears among the jobs.
                await LoadJobs();
            }
            else
                _toast = "Hata: " + (await ApiYanit.HataMesaji(res) ?? $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex)
        {
            _toast = "Hata: " + HataCevirici.Turkce(ex);
        }
        finally
        {
            _retrying = false;
            StateHasChanged();
        }
    }

    private async Task CancelJob(string jobId)
    {
        _cancelling = true;
        StateHasChanged();

        try
        {
            var apiClient = ApiClient.Create();
            var res = await apiClient.PostAsync($"api/deployment/deploy-batch/cancel/{jobId}", null);
            if (res.IsSuccessStatusCode)
            {
                // The local job is marked Cancelled as soon as the server accepts, without waiting
                // for a progress event.
                var job = _jobs.FirstOrDefault(j => j.JobId == jobId);
                if (job != null)
                {
                    job.State = "Cancelled";
                    job.CompletedAt = DateTimeOffset.Now;
                }
                _toast = "Dağıtım işi iptal edildi.";
                _ = Task.Run(async () => { await Task.Delay(4000); _toast = ""; await InvokeAsync(StateHasChanged); });
            }
            else
            {
                _toast = "İptal başarısız.";
            }
        }
        catch (Exception ex)
        {
            _toast = "Hata: " + HataCevirici.Turkce(ex);
        }
        finally
        {
            _cancelling = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Truncates each unit. 3900 s gives "1s 5dk", 90 s gives "1dk 30sn" and 45.9 s gives "45sn".
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}s {ts.Minutes}dk";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}dk {ts.Seconds}sn";
        return $"{(int)ts.TotalSeconds}sn";
    }

    /// <summary>
    /// One shape serves the rows from both job endpoints and the rows built from hub events.
    /// Results and PendingTargets may be null until they are filled.
    /// </summary>
    private sealed class DeployJobDto
    {
        public string JobId { get; set; } = "";
        public string State { get; set; } = "";
        public int TotalCount { get; set; }
        public int CompletedCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public List<DeployResultDto>? Results { get; set; }
        public List<string>? PendingTargets { get; set; }
    }

    private sealed class DeployResultDto
    {
        public string Hostname { get; set; } = "";
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    // Kalıcı dağıtım geçmişi kaydı — sunucunun /api/Agents/deployment-logs ile
    // sunduğu DTO'yu istemci tarafında karşılar.
    private sealed class DagitimKaydiDto
    {
        public string TargetHost { get; set; } = "";
        public bool Success { get; set; }
        public DateTimeOffset DeployedAt { get; set; }
        public string DeployedBy { get; set; } = "";
        public string Message { get; set; } = "";
    }
}
