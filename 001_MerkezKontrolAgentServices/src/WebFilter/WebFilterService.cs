using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.WebFilter;

/// <summary>
/// Web filtering agent service. Runs as a loop inside the agent service
/// (not a standalone service/process).
/// - Fetches the policy from the server every 60 s (or at once when the
///   refresh flag file appears).
/// - Domain blocking: the NICs are pointed at the local DNS sinkhole.
/// - Infrastructure and Windows Update/OCSP endpoints are never filtered.
/// - Browsers: block/allow lists are written as browser policies.
/// - The policy is cached; on shutdown the NIC DNS settings are restored.
/// </summary>
public sealed class WebFilterService
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly string _serverUrl;
    private readonly string _agentId;
    private readonly string _agentSecret;
    private readonly DnsFilterServer _dns;
    private readonly NicDnsConfigurator _nic;
    private readonly BrowserPolicyWriter _browser;
    private readonly bool _isServerOs;

    public static readonly string RefreshFlagPath =
        Path.Combine(ExeDir, "webfilter_refresh.flag");
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    private static string ExeDir =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    private readonly string _policyCachePath =
        Path.Combine(ExeDir, "webfilter_policy.json");

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stopCts = new();
    private volatile bool _stopping;
    private volatile bool _networkChanged;
    private DateTime _networkChangedAt;
    private int _healthFailures;

    private WebFilterPolicy? _policy;
    private string _dnsStatus = "off";
    private string _browserStatus = "off";
    private string _error = "";

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern bool DnsFlushResolverCache();

    public WebFilterService(Microsoft.Extensions.Logging.ILogger logger,
        string serverUrl, string agentId, string? agentSecret = null)
    {
        _agentSecret = agentSecret ?? string.Empty;
        _logger = logger;
        _serverUrl = serverUrl.TrimEnd('/');
        _agentId = agentId;
        _isServerOs = IsWindowsServer();
        _dns = new DnsFilterServer(logger);
        _nic = new NicDnsConfigurator(logger,
            Path.Combine(ExeDir, "webfilter_nic_state.json"), _isServerOs);
        _browser = new BrowserPolicyWriter(logger,
            Path.Combine(ExeDir, "webfilter_browser_state.json"));
        _policy = LoadCachedPolicy();
    }

    /// <summary>Agent main loop; see class comment. Returns on ct cancellation.</summary>
    public async Task RunAsync(CancellationToken serviceToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serviceToken, _stopCts.Token);
        var ct = linked.Token;

        // Network changes (Wi-Fi/VPN up/down): re-apply to the NIC set once they settle.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        try
        {
            var lastPoll = DateTime.MinValue;
            var first = true;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (first)
                    {
                        // Apply the cached policy before the first fetch.
                        first = false;
                        // With no cached policy this applies an empty policy, which restores the
                        // NICs and stops the sinkhole.
                        await SyncAsync(false);
                    }
                    var refreshNow = File.Exists(RefreshFlagPath);
                    // The flag is deleted before syncing so one flag file triggers exactly one
                    // immediate fetch; a failed delete means the fetch repeats on every 3 s tick
                    // until the file is gone.
                    if (refreshNow) { try { File.Delete(RefreshFlagPath); } catch { } }
                    if (refreshNow || DateTime.UtcNow - lastPoll >= PollInterval)
                    {
                        lastPoll = DateTime.UtcNow;
                        // A full sync also re-applies to the NICs, so a pending network change is
                        // covered by it.
                        _networkChanged = false;
                        await SyncAsync(fetch: true);
                    }
                    else if (_networkChanged &&
                             DateTime.UtcNow - _networkChangedAt >= TimeSpan.FromSeconds(15))
                    {
                        // The network has settled: re-apply the current policy without fetching.
                        _networkChanged = false;
                        await SyncAsync(fetch: false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[WEBFILTER] Senkron hatası");
                }
                try { await Task.Delay(3000, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        _networkChangedAt = DateTime.UtcNow;
        _networkChanged = true;
    }

    /// <summary>Agent service is stopping: wait for any in-flight step to finish, then restore DNS.</summary>
    public void Shutdown()
    {
        _stopping = true;
        // Cancelling stops the main loop's delay and aborts any policy request that is still in
        // flight.
        try { _stopCts.Cancel(); } catch { }
        var got = false;
        try
        {
            // Waits up to 20 s for an in-flight sync to finish so the restore below does not race
            // it; on timeout the restore still runs, but the gate is not released afterwards.
            got = _gate.Wait(TimeSpan.FromSeconds(20));
            // Restore the NICs, flush the resolver cache if anything changed,
            // then stop the sinkhole.
            if (_nic.Restore())
                FlushDns();
            _dns.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WEBFILTER] Kapanışta DNS geri yüklenemedi");
        }
        finally
        {
            // Release only if the gate was actually acquired.
            if (got) _gate.Release();
        }
    }

    private async Task SyncAsync(bool fetch)
    {
        // WaitAsync(0) never waits: if Shutdown or another sync holds the gate, this pass is
        // skipped and the loop retries on a later tick rather than queueing behind it.
        if (_stopping || !await _gate.WaitAsync(0)) return;
        try
        {
            if (fetch)
            {
                var next = await FetchPolicyAsync();
                // Shutdown may have started during the fetch; returning here leaves the NICs for
                // Shutdown to restore instead of re-applying them.
                if (_stopping) return;
                if (next != null)
                {
                    // Logged only when the version differs; the same policy fetched again every
                    // minute stays quiet.
                    if (_policy?.Version != next.Version)
                        _logger.LogInformation("[WEBFILTER] Yeni politika: {Block} engelleme, {Allow} izin",
                            next.Block.Count, next.Allow.Count);
                    _policy = next;
                    SaveCachedPolicy(next);
                }
                // On a failed fetch, keep the last applied policy unchanged.
            }
            // When no policy has ever been received, an empty policy is applied, so nothing is
            // blocked.
            await ApplyAsync(_policy ?? new WebFilterPolicy());
        }
        finally { _gate.Release(); }
    }

    /// <summary>Apply the policy to the DNS sinkhole + the NICs + the browsers.</summary>
    private async Task ApplyAsync(WebFilterPolicy policy)
    {
        _error = "";
        var block = Parse(policy.Block);
        var allow = Parse(policy.Allow);
        // Only patterns that can be enforced at the DNS level need the sinkhole.
        var dnsBlock = block.Any(p => p.AppliesToDns);
        var changed = false;
        // On Windows Server the NICs are never redirected to the sinkhole; DNS blocking is skipped
        // and any earlier redirection is undone.
        if (dnsBlock && _isServerOs)
        {
            _dnsStatus = "skipped-server";
            changed |= _nic.Restore();
            _dns.Stop();
            // The browsers are still written below.
        }
        else if (dnsBlock)
        {
            _dns.UpdateRules(block, allow);
            _dns.UpdateExemptions(GetExemptSuffixes());
            _dns.UpdateUpstreams(_nic.GetUpstreams());
            if (!_dns.Start(out var err))
            {
                _dnsStatus = "error";
                _error = err;
                // If the sinkhole cannot start, the NICs must point back at real DNS, otherwise
                // name resolution would fail for the whole machine.
                changed |= _nic.Restore();
            }
            else
            {
                var healthy = await HealthyAsync();
                // A single failed test on an already running filter is tolerated;
                // the filter is dropped on a fresh start or after three failures in a row.
                if (!healthy && (_dnsStatus != "on" || ++_healthFailures >= 3))
                {
                    _dnsStatus = "error";
                    _error = "DNS süzgeci test sorgusuna cevap alamadı " +
                             "(asıl DNS sunucusuna ulaşılamıyor)";
                    _logger.LogWarning("[WEBFILTER] {Error}", _error);
                    _healthFailures = 0;
                    // The sinkhole is stopped before the NICs are restored, and both happen
                    // together so the machine is never left pointing at a resolver that does not
                    // answer.
                    _dns.Stop();
                    changed |= _nic.Restore();
                }
                else if (!_stopping)
                {
                    if (healthy) _healthFailures = 0;
                    // Apply receives the stopping check so it can give up part-way if Shutdown
                    // begins while the NICs are being rewritten.
                    changed |= _nic.Apply(() => _stopping);
                    // Upstreams are refreshed after Apply because the NIC settings may have
                    // changed, and the sinkhole must forward to the real servers rather than to
                    // itself.
                    _dns.UpdateUpstreams(_nic.GetUpstreams());
                    _dnsStatus = "on";
                }
            }
        }
        else
        {
            changed |= _nic.Restore();
            _dns.Stop();
            _dnsStatus = "off";
        }

        // Browsers: URL patterns are enforced through the browsers' own policies.
        try
        {
            changed |= _browser.Apply(
                block.Where(p => p.AppliesToBrowser).Select(p => p.ToChromiumFilter()).Distinct().ToList(),
                allow.Where(p => p.AppliesToBrowser).Select(p => p.ToChromiumFilter()).Distinct().ToList(),
                block.Where(p => p.AppliesToBrowser).Select(p => p.ToFirefoxFilter()).Distinct().ToList(),
                allow.Where(p => p.AppliesToBrowser).Select(p => p.ToFirefoxFilter()).Distinct().ToList(),
                _dnsStatus == "on");
            _browserStatus = block.Any(p => p.AppliesToBrowser) ? "on" : "off";
        }
        catch (Exception ex)
        {
            _browserStatus = "error";
            // An earlier DNS error takes priority; the browser error is reported only when nothing
            // else failed in this pass.
            _error = string.IsNullOrEmpty(_error)
                ? "Tarayıcı politikası yazılamadı: " + HataCevirici.Turkce(ex)
                : _error;
            _logger.LogWarning(ex, "[WEBFILTER] Tarayıcı politikası yazılamadı");
        }

        // NIC DNS or browser policy changed: flush the resolver cache right away.
        if (changed)
            FlushDns();
    }

    /// <summary>
    /// Active check that the sinkhole really answers. On failure it is restarted
    /// once and tested again.
    /// </summary>
    private async Task<bool> HealthyAsync()
    {
        var probe = GetProbeName();
        if (await _dns.SelfTestAsync(probe))
            return true;
        if (_stopping) return false;
        _logger.LogWarning("[WEBFILTER] DNS süzgeci test sorgusu ({Probe}) başarısız, yeniden başlatılıyor",
            probe);
        _dns.Stop();
        if (!_dns.Start(out _)) return false;
        return await _dns.SelfTestAsync(probe);
    }

    /// <summary>
    /// Host name the self-test resolves: the machine's DNS domain first, then the
    /// server host (when it is a DNS name), otherwise a public fallback name.
    /// </summary>
    private string GetProbeName()
    {
        try
        {
            var domain = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(domain))
                return domain;
        }
        catch
        {
            // No network state available: fall through to the remaining name sources.
        }

        // The server host; an IP literal is skipped.
        if (Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri) &&
            uri.HostNameType == UriHostNameType.Dns)
            return uri.Host;
        return "www.microsoft.com";
    }

    /// <summary>
    /// Infrastructure/management domains that must NEVER be filtered (user filters
    /// must not capture these: otherwise the agent loses contact with the server
    /// through its own DNS sinkhole).
    /// </summary>
    private IEnumerable<string> GetExemptSuffixes()
    {
        var exempt = new List<string>
        {
            "localhost",
            // Windows Update / servicing, CRL and OCSP endpoints.
            "windowsupdate.com", "update.microsoft.com", "windowsupdate.microsoft.com",
            "delivery.mp.microsoft.com", "download.windowsupdate.com", "dl.delivery.mp.microsoft.com",
            "tlu.dl.delivery.mp.microsoft.com", "sls.update.microsoft.com",
            "fe2.update.microsoft.com", "emdl.ws.microsoft.com", "download.microsoft.com",
            "crl.microsoft.com", "ocsp.digicert.com", "crl3.digicert.com", "crl4.digicert.com"
        };
        try
        {
            if (Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri) &&
                uri.HostNameType == UriHostNameType.Dns)
                exempt.Add(uri.Host);
        }
        catch { }
        // The machine's DNS domain.
        try
        {
            var domain = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(domain)) exempt.Add(domain);
        }
        catch { }
        // Every NIC's own DNS suffix.
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                var suffix = nic.GetIPProperties().DnsSuffix;
                if (!string.IsNullOrWhiteSpace(suffix)) exempt.Add(suffix);
            }
        }
        catch { }
        return exempt;
    }

    private static List<WebFilterPattern> Parse(IEnumerable<string> patterns)
    {
        var list = new List<WebFilterPattern>();
        foreach (var raw in patterns)
            if (WebFilterPattern.TryParse(raw, out var p, out _) && p != null)
                list.Add(p);
        return list;
    }

    /// <summary>Policy fetch (null on failure; the last known policy is kept).</summary>
    private async Task<WebFilterPolicy?> FetchPolicyAsync()
    {
        try
        {
            using var handler = AgentTlsPolicy.CreateHandler();
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            // The secret header is sent only when one was configured.
            if (!string.IsNullOrEmpty(_agentSecret))
                http.DefaultRequestHeaders.Add("X-Agent-Secret", _agentSecret);
            // The applied version and the current status are reported with the request.
            var url = $"{_serverUrl}/api/WebFilter/agent-policy" +
                      $"?agentId={Uri.EscapeDataString(_agentId)}" +
                      $"&applied={Uri.EscapeDataString(_policy?.Version ?? "")}" +
                      $"&dns={Uri.EscapeDataString(_dnsStatus)}" +
                      $"&browser={Uri.EscapeDataString(_browserStatus)}" +
                      $"&error={Uri.EscapeDataString(_error)}";
            return await http.GetFromJsonAsync<WebFilterPolicy>(url, _stopCts.Token);
        }
        catch (Exception ex)
        {
            // Short outage / PC off: keep the last known policy and pick it up when the server comes back.
            _logger.LogDebug(ex, "[WEBFILTER] Politika alınamadı, son bilinen politika kullanılıyor");
            return null;
        }
    }

    private WebFilterPolicy? LoadCachedPolicy()
    {
        try
        {
            // A missing or unreadable cache yields null, and the loop then starts from an empty
            // policy.
            if (File.Exists(_policyCachePath))
                return JsonSerializer.Deserialize<WebFilterPolicy>(File.ReadAllText(_policyCachePath));
        }
        catch { }
        return null;
    }

    private void SaveCachedPolicy(WebFilterPolicy policy)
    {
        try
        {
            // The file is written to a temp file and then moved over the cache, so a crash
            // mid-write never leaves a truncated cache for LoadCachedPolicy.
            var tmp = _policyCachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(policy));
            File.Move(tmp, _policyCachePath, true);
        }
        catch { }
    }

    private static void FlushDns()
    {
        try { DnsFlushResolverCache(); } catch { }
    }

    private static bool IsWindowsServer()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\ProductOptions");
            var pt = key?.GetValue("ProductType") as string;
            // ProductType "WinNT" marks a workstation; any other value is treated as a server. If
            // the key cannot be read, the machine is treated as a workstation.
            return pt != null && !pt.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
