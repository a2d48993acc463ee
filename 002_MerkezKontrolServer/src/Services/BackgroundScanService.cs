/*
 * Runs network, printer, SNMP, Active Directory and SSH scans as fire-and-forget background tasks
 * and tracks each one as a ScanJob in an in-memory dictionary. Every Start method creates and
 * registers a job, captures the requesting user, and returns the short job id at once. The work
 * then runs in Task.Run with its own DI scope and a 10-minute cancellation token. Progress and the
 * final result are broadcast through MeshBridgeHub.BaslatanaYayinlaAsync, and CompleteJob and
 * FailJob also write a ScanLogs row and remove the job five minutes later. Group scans read an
 * IpGroups record and split its Subnets text into single IPs, dash ranges or CIDR blocks using the
 * private range helpers at the end.
 */
using System.Collections.Concurrent;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Renci.SshNet;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Manages scan jobs - kick off, track progress, broadcast via SignalR.
/// </summary>
public sealed class BackgroundScanService
{
    /// <summary>
    /// Each background task creates its own scope from this factory, because the request that
    /// called a Start method can end before the task finishes. The DbContext and the scan services
    /// are resolved from that per-task scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<BackgroundScanService> _logger;
    /// <summary>
    /// Read only in CreateJob, synchronously on the caller's thread while the request is still
    /// running, to stamp the job with the initiating user's name.
    /// </summary>
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http;
    /// <summary>
    /// Decides whether a user sees every job (SinirsizMiAsync) and is passed to the hub broadcast
    /// helper along with the job's initiator.
    /// </summary>
    private readonly KapsamServisi _kapsam;
    /// <summary>
    /// Registry of jobs keyed by their 8-character id. An entry lives from CreateJob until
    /// CleanupJobLater removes it five minutes after completion or failure. Being in memory, it is
    /// empty after a process restart. The concurrent dictionary lets Start calls, background tasks
    /// and readers touch it at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScanJob> _jobs = new();

    public BackgroundScanService(IServiceScopeFactory scopeFactory, IHubContext<MeshBridgeHub> hub,
        ILogger<BackgroundScanService> logger, Microsoft.AspNetCore.Http.IHttpContextAccessor http,
        KapsamServisi kapsam)
    {
        _http = http; _kapsam = kapsam;
        _scopeFactory = scopeFactory; _hub = hub; _logger = logger;
    }

    /// <summary>
    /// Returns null for an unknown id or for a job that has already been cleaned up.
    /// </summary>
    public ScanJob? GetJob(string jobId) => _jobs.GetValueOrDefault(jobId);
    /// <summary>
    /// ToList takes a snapshot, so callers do not enumerate the live dictionary while background
    /// tasks add or remove entries.
    /// </summary>
    public IReadOnlyCollection<ScanJob> GetActiveJobs() => _jobs.Values.Where(j => j.Status == "running").ToList();

    public string StartNetworkScan(string subnet)
    {
        var job = CreateJob("network", "Ağ taraması: " + subnet);

        // The task is discarded, so the method returns the id before any scanning happens. Callers
        // follow the job through GetJob or the hub events.
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var scanService = scope.ServiceProvider.GetRequiredService<INetworkScanService>();
                // Bounds the whole subnet scan to ten minutes through the token passed to
                // ScanSubnetAsync.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                var devices = await scanService.ScanSubnetAsync(subnet, cts.Token);
                await CompleteJob(job, "Ağ taraması tamamlandı.");
            }
            catch (Exception ex)
            {
                // Any exception, including one raised inside the scan service, becomes a failed
                // job whose text is produced by HataCevirici.Turkce.
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    /// <summary>
    /// Starts a network scan pulling the target subnets from an existing IP group record.
    /// </summary>
    public string StartNetworkGroupScan(int groupId)
    {
        // The placeholder description uses the id; it is replaced with the group name once the
        // record is loaded.
        var job = CreateJob("network", $"Ağ grup taraması: Grup #{groupId}");

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var scanService = scope.ServiceProvider.GetRequiredService<INetworkScanService>();
                var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

                var group = await db.IpGroups.FindAsync(groupId);
                // A missing group fails the job instead of throwing, and the return ends the task.
                if (group is null) { await FailJob(job, "IP grubu bulunamadı"); return; }
                job.Description = "Ağ grup taraması: " + group.Name;

                var subnets = group.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                foreach (var subnet in subnets)
                {
                    // Cancellation is checked only between entries, so an entry that has already
                    // started runs until its own service observes the token.
                    if (cts.Token.IsCancellationRequested) break;
                    // Dash ranges go to ScanRangeAsync. Anything else, such as a single IP or a
                    // CIDR block, is passed unchanged to ScanSubnetAsync.
                    var parsed = ParseRange(subnet!);
                    if (parsed.start is not null && parsed.end is not null)
                        await scanService.ScanRangeAsync(parsed.start, parsed.end, cts.Token);
                    else
                        await scanService.ScanSubnetAsync(subnet!, cts.Token);
                }

                // LastScanAt is updated only when the loop finishes without an exception reaching
                // the outer catch.
                group.LastScanAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cts.Token);
                await CompleteJob(job, "Ağ taraması tamamlandı (" + group.Name + ").");
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    public string StartPrinterScan(string subnet)
    {
        var job = CreateJob("printer", "Yazıcı taraması: " + subnet);

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var printerScanService = scope.ServiceProvider.GetRequiredService<IPrinterScanService>();
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                // The ad-hoc printer scan always uses the SNMP community "public".
                var printers = await printerScanService.ScanSubnetForPrintersAsync(subnet, "public", cts.Token);
                await CompleteJob(job, "Yazıcı taraması tamamlandı.");
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    /// <summary>
    /// Starts a printer scan pulling the target subnets (and SNMP community) from an existing IP group record.
    /// </summary>
    public string StartPrinterGroupScan(int groupId)
    {
        var job = CreateJob("printer", $"Yazıcı grup taraması: Grup #{groupId}");

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var printerScanService = scope.ServiceProvider.GetRequiredService<IPrinterScanService>();
                var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

                var group = await db.IpGroups.FindAsync(groupId);
                if (group is null) { await FailJob(job, "IP grubu bulunamadı"); return; }

                // A null or empty community on the group falls back to "public".
                var community = string.IsNullOrEmpty(group.SnmpCommunity) ? "public" : group.SnmpCommunity;
                job.Description = "Yazıcı grup taraması: " + group.Name;
                var subnets = group.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                foreach (var subnet in subnets)
                {
                    if (cts.Token.IsCancellationRequested) break;
                    var parsed = ParseRange(subnet);
                    if (parsed.start is not null && parsed.end is not null)
                    {
                        // IP aralığı: her IP için doğrudan yazıcı taraması yapılır.
                        var ipBytes = System.Net.IPAddress.Parse(parsed.start).GetAddressBytes();
                        var endBytes = System.Net.IPAddress.Parse(parsed.end).GetAddressBytes();
                        uint startUint = ((uint)ipBytes[0] << 24) | ((uint)ipBytes[1] << 16) | ((uint)ipBytes[2] << 8) | ipBytes[3];
                        uint endUint = ((uint)endBytes[0] << 24) | ((uint)endBytes[1] << 16) | ((uint)endBytes[2] << 8) | endBytes[3];

                        // The range is inclusive and scanned one address at a time. If the end is
                        // below the start, the loop body never runs.
                        for (uint ip = startUint; ip <= endUint && !cts.Token.IsCancellationRequested; ip++)
                        {
                            // Turns the counter back into dotted-quad text for ScanPrinterAsync.
                            var ipStr = $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
                            await printerScanService.ScanPrinterAsync(ipStr, community, cts.Token);
                        }
                    }
                    else
                    {
                        await printerScanService.ScanSubnetForPrintersAsync(subnet, community, cts.Token);
                    }
                }

                group.LastScanAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cts.Token);
                await CompleteJob(job, "Yazıcı taraması tamamlandı (" + group.Name + ").");
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    public string StartSnmpScan(string switchIp, string community)
    {
        var job = CreateJob("snmp", "SNMP taraması: " + switchIp);

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var snmpService = scope.ServiceProvider.GetRequiredService<ISnmpScanService>();
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                await snmpService.ScanSwitchAsync(switchIp, community, cts.Token);
                // Runs only after ScanSwitchAsync returns. If the switch scan throws, mappings are
                // not resolved and the job fails.
                await snmpService.ResolveMappingsAsync(cts.Token);
                await CompleteJob(job, "SNMP taraması tamamlandı (" + switchIp + ").");
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    /// <summary>
    /// Includes completed and failed jobs that are still inside their five-minute retention window.
    /// </summary>
    public IReadOnlyCollection<ScanJob> GetAllJobs() => _jobs.Values.ToList();

    /// <summary>Oturumdaki kullanıcıyı gören taramalar; sınırsızda hepsi.</summary>
    public async Task<List<ScanJob>> GorunurIslerAsync(string? kullanici, bool yalnizcaSurenler)
    {
        // An unrestricted user sees every job. Anyone else sees only jobs whose Baslatan matches
        // their name, ignoring case. Jobs with a null Baslatan are visible only to unrestricted
        // users, and a null user sees nothing unless SinirsizMiAsync reports it as unrestricted.
        // yalnizcaSurenler narrows the result to running jobs.
        var sinirsiz = await _kapsam.SinirsizMiAsync(kullanici);
        return _jobs.Values
            .Where(j => !yalnizcaSurenler || j.Status == "running")
            .Where(j => sinirsiz || (kullanici is not null
                && string.Equals(j.Baslatan, kullanici, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Grup türüne göre uygun tarama işini başlatır.
    /// </summary>
    public string StartGroupScan(int groupId)
    {
        // The job starts with type "group" and is retyped below once the group is loaded. The new
        // type also decides the ScanType label written to the scan log.
        var job = CreateJob("group", $"Grup taraması: #{groupId}");

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

                var group = await db.IpGroups.FindAsync(groupId);
                if (group is null) { await FailJob(job, "IP grubu bulunamadı"); return; }
                job.Description = "Grup taraması: " + group.Name;
                job.GroupId = groupId;
                // Maps the group type to a job type: printer→printer, switch→snmp, domain→ad, and
                // anything else→network. "ad" has no label in WriteScanLog, so it is stored as-is.
                job.Type = group.GroupType switch
                {
                    "printer" => "printer", "switch" => "snmp", "domain" => "ad", _ => "network",
                };

                // All three services are resolved up front, whatever the group type.
                var scanService = scope.ServiceProvider.GetRequiredService<INetworkScanService>();
                var printerScan = scope.ServiceProvider.GetRequiredService<IPrinterScanService>();
                var snmpScan = scope.ServiceProvider.GetRequiredService<ISnmpScanService>();

                var community = string.IsNullOrEmpty(group.SnmpCommunity) ? "public" : group.SnmpCommunity;
                var subnets = group.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Counts the targets processed across all entries. It feeds the progress events
                // and the final status and message.
                int scannedCount = 0;

                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                // AD grubu: subnets alanı domain adı olarak kullanılır.
                if (group.GroupType == "domain")
                {
                    var adDiscovery = scope.ServiceProvider.GetRequiredService<IAdComputerDiscoveryService>();
                    // Selects the group's active AD or WMI credentials in ascending Priority
                    // order. The loop below tries them in that order.
                    var creds = await db.GroupCredentials
                        .Where(gc => gc.GroupId == groupId && gc.Credential.IsActive
                            && (gc.Credential.CredentialType == "AD" || gc.Credential.CredentialType == "WMI"))
                        .OrderBy(gc => gc.Priority)
                        .Include(gc => gc.Credential)
                        .ToListAsync(cts.Token);

                    // For a domain group, the whole trimmed Subnets text is treated as one domain
                    // name and is not split.
                    var domainName = group.Subnets.Trim();
                    // With no usable credential, the job fails before LastScanAt is touched.
                    if (creds.Count == 0)
                    {
                        await FailJob(job, "Aktif AD/WMI kimlik bilgisi bulunamadı");
                        return;
                    }

                    string? adError = null;
                    int found = 0;
                    // Stops at the first credential whose discovery and persistence both succeed.
                    // Resetting adError there means earlier credential failures do not fail the
                    // job. If every credential fails, adError holds the last one's message.
                    foreach (var gcred in creds)
                    {
                        try
                        {
                            var cred = gcred.Credential;
                            var computers = await adDiscovery.DiscoverComputersAsync(domainName, cred.Username, cred.PasswordEncrypted);
                            await adDiscovery.PersistDiscoveredComputersAsync(domainName, computers);
                            found = computers.Count;
                            adError = null;
                            break;
                        }
                        catch (Exception ex) { adError = HataCevirici.Turkce(ex); }
                    }

                    // LastScanAt is saved even when every credential failed; the failure is
                    // reported only after the save.
                    group.LastScanAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(cts.Token);
                    if (adError is not null) { await FailJob(job, $"{domainName}: {adError}"); return; }
                    await CompleteJob(job, $"{domainName}: {found} bilgisayar keşfedildi");
                    return;
                }

                // Genişleyerek toplam hedef sayısını bul (ilerleme için)
                var entries = group.Subnets.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                int totalTargets = 0;
                foreach (var e in entries)
                {
                    var p = ParseRange(e);
                    if (p.start is null || p.end is null) p = ParseCidr(e);
                    if (p.start is not null && p.end is not null)
                    {
                        totalTargets += (int)(IpToUint(p.end) - IpToUint(p.start)) + 1;
                    }
                    else
                    {
                        totalTargets += 1;
                    }
                }
                job.TotalCount = totalTargets;

                // Per-entry failures are collected here, so one bad entry does not stop the
                // remaining entries.
                var errors = new List<string>();
                foreach (var subnet in subnets)
                {
                    if (cts.Token.IsCancellationRequested) break;
                    try
                    {
                        var parsed = ParseRange(subnet!);
                        // For printer groups, ranges are scanned address by address. Other entries
                        // go to ScanSubnetForPrintersAsync and count as one target each.
                        if (group.GroupType == "printer")
                        {
                            if (parsed.start is not null && parsed.end is not null)
                            {
                                foreach (var ip in ExpandRange(parsed.start, parsed.end))
                                {
                                    if (cts.Token.IsCancellationRequested) break;
                                    job.CurrentTarget = ip;
                                    await printerScan.ScanPrinterAsync(ip, community, cts.Token);
                                    job.ScannedCount = ++scannedCount;
                                    // Progress is throttled to every fifth address. A 12-address
                                    // range sends events at 5 and 10.
                                    if (scannedCount % 5 == 0) await SendProgress(job);
                                }
                            }
                            else
                            {
                                job.CurrentTarget = subnet!;
                                await printerScan.ScanSubnetForPrintersAsync(subnet!, community, cts.Token);
                                job.ScannedCount = ++scannedCount;
                                await SendProgress(job);
                            }
                        }
                        else if (group.GroupType == "switch")
                        {
                            // For switch groups, ranges and CIDR blocks go through the parallel
                            // probe in SwitchleriTara, which returns the updated counter. A bare
                            // address is scanned directly.
                            if (parsed.start is not null && parsed.end is not null)
                            {
                                scannedCount = await SwitchleriTara(snmpScan, ExpandRange(parsed.start, parsed.end), community,
                                    job, scannedCount, cts.Token);
                            }
                            else
                            {
                                // Alan bir ağ bloğu ise (örn. 10.119.0.0/24) içindeki tüm cihazlara sorulur.
                                var cidr = ParseCidr(subnet!);
                                if (cidr.start is not null && cidr.end is not null)
                                {
                                    scannedCount = await SwitchleriTara(snmpScan, ExpandRange(cidr.start, cidr.end), community,
                                        job, scannedCount, cts.Token);
                                }
                                else
                                {
                                    job.CurrentTarget = subnet!.Trim();
                                    await snmpScan.ScanSwitchAsync(subnet.Trim(), community, cts.Token);
                                    job.ScannedCount = ++scannedCount;
                                    await SendProgress(job);
                                }
                            }
                        }
                        else
                        {
                            // For network, mixed and other types, each entry counts as one target,
                            // however many addresses the range or subnet covers.
                            job.CurrentTarget = subnet!;
                            if (parsed.start is not null && parsed.end is not null)
                            {
                                await scanService.ScanRangeAsync(parsed.start, parsed.end, cts.Token);
                            }
                            else
                            {
                                await scanService.ScanSubnetAsync(subnet!, cts.Token);
                            }
                            job.ScannedCount = ++scannedCount;
                            await SendProgress(job);
                        }
                    }
                    catch (FormatException)
                    {
                        // A FormatException from parsing or scanning an entry is reported with the
                        // accepted input forms. Other exceptions get the translated message.
                        errors.Add(subnet + ": Gecersiz adres. Tek IP (10.119.0.5), aralik (10.119.0.1-10.119.0.50) ya da ag blogu (10.119.0.0/24) yazin.");
                    }
                    catch (Exception ex)
                    {
                        errors.Add(subnet + ": " + HataCevirici.Turkce(ex));
                    }
                }

                // Switch grubu: port eslemelerini cikar.
                if (group.GroupType == "switch")
                {
                    // Port mappings are resolved once, after all switch entries. Any failure here
                    // is swallowed, so it cannot change the job's outcome.
                    try { await snmpScan.ResolveMappingsAsync(cts.Token); } catch { }
                }

                // sshSuccess appears in the final message.
                int sshSuccess = 0, sshFailed = 0;
                // SSH probe for supported group types
                if (group.GroupType is "mixed" or "network" or "printer" or null or "")
                {
                    // Only active SSH credentials linked to the group, in Priority order. If there
                    // are none, probing is skipped entirely.
                    var sshCreds = await db.GroupCredentials
                        .Where(gc => gc.GroupId == groupId && gc.Credential.IsActive && gc.Credential.CredentialType == "SSH")
                        .OrderBy(gc => gc.Priority)
                        .Select(gc => gc.Credential)
                        .ToListAsync(cts.Token);

                    if (sshCreds.Count > 0)
                    {
                        var sshService = scope.ServiceProvider.GetRequiredService<SshScanService>();

                        // Every entry is expanded into individual addresses before any ping is
                        // sent.
                        var sshTargets = new List<System.Net.IPAddress>();
                        foreach (var subnet in subnets)
                        {
                            foreach (var ip in Controllers.NetworkScanController.ExpandSubnetToIpsPublic(subnet))
                            {
                                sshTargets.Add(ip);
                            }
                        }

                        foreach (var ip in sshTargets)
                        {
                            if (cts.Token.IsCancellationRequested) break;

                            // A ping with a 2000 ms timeout filters the hosts. Hosts that do not
                            // answer, or whose ping throws, are skipped and not counted in
                            // sshFailed.
                            bool sshCandidate;
                            try
                            {
                                using var ping = new System.Net.NetworkInformation.Ping();
                                var pr = await ping.SendPingAsync(ip, timeout: 2000);
                                sshCandidate = pr.Status == System.Net.NetworkInformation.IPStatus.Success;
                            }
                            catch { continue; }
                            if (!sshCandidate) continue;

                            var ipStr = ip.ToString();
                            bool scanned = false;

                            // Credentials are tried until ScanAsync reports Success. Exceptions
                            // such as authentication errors are swallowed, so the next credential
                            // gets its turn.
                            foreach (var cred in sshCreds)
                            {
                                try
                                {
                                    var info = await sshService.ScanAsync(ipStr, cred.Username, cred.PasswordEncrypted);
                                    if (info.Success)
                                    {
                                        // Upserts by IP address. A new device gets
                                        // FirstDiscovered, while an existing one keeps it and has
                                        // its descriptive fields overwritten.
                                        var device = await db.NetworkDevices.FirstOrDefaultAsync(d => d.IpAddress == ipStr, cts.Token);
                                        if (device is null)
                                        {
                                            device = new NetworkDeviceEntity { IpAddress = ipStr, FirstDiscovered = DateTimeOffset.UtcNow };
                                            db.NetworkDevices.Add(device);
                                        }
                                        device.Name = info.Hostname;
                                        device.DeviceType = Controllers.NetworkScanController.DetermineDeviceType(info.OsName, info.OsVersion);
                                        device.FirmwareVersion = info.OsVersion;
                                        device.SysDescr = info.OsName;
                                        device.IsOnline = true;
                                        device.LastSeen = DateTimeOffset.UtcNow;
                                        // Only the first reported MAC address is stored.
                                        if (info.MacAddresses.Count > 0)
                            device.MacAddress = info.MacAddresses[0];
                                        // Saving per device keeps earlier successes even if a
                                        // later host throws out of the task.
                                        await db.SaveChangesAsync(cts.Token);
                                        sshSuccess++;
                                        scanned = true;
                                        break;
                                    }
                                }
                                catch { /* ignore auth errors during group scan */ }
                            }

                            // Counts hosts that answered ping but where no credential produced a
                            // successful scan.
                            if (!scanned) sshFailed++;
                        }
                    }
                }

                group.LastScanAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cts.Token);
                // "Hata" (errors and nothing scanned) fails the job. "Kısmi" and "OK" both
                // complete it. For example, 3 scanned and 1 error gives "Name: 3 hedef tarandı, 1
                // hata". Zero scanned with errors lists the first three errors. Zero scanned with
                // no errors reports no targets, even if SSH found devices.
                var status = errors.Count > 0 ? (scannedCount > 0 ? "Kısmi" : "Hata") : "OK";
                var message = scannedCount > 0
                    ? $"{group.Name}: {scannedCount} hedef tarandı"
                      + (sshSuccess > 0 ? $", {sshSuccess} SSH cihazı bulundu" : "")
                      + (errors.Count > 0 ? $", {errors.Count} hata" : "")
                    : (errors.Count > 0 ? "Hatalar: " + string.Join("; ", errors.Take(3)) : "Taranacak hedef bulunamadı");
                if (status == "Hata") await FailJob(job, message);
                else await CompleteJob(job, message);
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    /// <summary>
    /// Birden fazla SNMP switch'i toplu tarama yapar.
    /// </summary>
    public string StartSnmpBulkScan(List<(string Ip, string Community)> switches)
    {
        // The description records how many switches were requested.
        var job = CreateJob("snmp", $"Toplu SNMP taraması: {switches.Count} switch");

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var snmpService = scope.ServiceProvider.GetRequiredService<ISnmpScanService>();
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                foreach (var sw in switches)
                {
                    if (cts.Token.IsCancellationRequested) break;
                    try
                    {
                        // A failing switch is logged and skipped, so the rest of the batch
                        // continues.
                        await snmpService.ScanSwitchAsync(sw.Ip, sw.Community, cts.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "SNMP scan failed for {Ip}", sw.Ip);
                    }
                }

                // Mappings are resolved once, after every switch has been scanned. A failure here
                // fails the whole job.
                await snmpService.ResolveMappingsAsync(cts.Token);
                await CompleteJob(job, $"Toplu SNMP taraması tamamlandı ({switches.Count} switch).");
            }
            catch (Exception ex)
            {
                await FailJob(job, HataCevirici.Turkce(ex));
            }
        });

        return job.Id;
    }

    /// <summary>
    /// Registers the job before any task starts, so GetJob can find the returned id immediately.
    /// The id is the first 8 hex digits of a GUID in "N" format. Baslatan is null when there is no
    /// HttpContext or no authenticated name.
    /// </summary>
    private ScanJob CreateJob(string type, string description)
    {
        var job = new ScanJob
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Type = type,
            Description = description,
            Status = "running",
            StartedAt = DateTimeOffset.UtcNow,
            Baslatan = _http.HttpContext?.User?.Identity?.Name,
        };
        _jobs[job.Id] = job;
        return job;
    }

    /// <summary>
    /// Sends a ScanProgress event with the id, scanned count, total and current target, addressed
    /// through the job's initiator and the scope service.
    /// </summary>
    private async Task SendProgress(ScanJob job)
    {
        await MeshBridgeHub.BaslatanaYayinlaAsync(_hub.Clients, _kapsam, job.Baslatan, "ScanProgress",
            job.Id, job.ScannedCount, job.TotalCount, job.CurrentTarget);
    }

    private async Task CompleteJob(ScanJob job, string message)
    {
        // Status and CompletedAt must be set before WriteScanLog, which reads CompletedAt to
        // compute the duration.
        job.Status = "completed";
        job.Message = message;
        job.CompletedAt = DateTimeOffset.UtcNow;
        _logger.LogInformation("Scan completed: {Type} - {Message}", job.Type, message);
        await WriteScanLog(job, "OK", message);

        await MeshBridgeHub.BaslatanaYayinlaAsync(_hub.Clients, _kapsam, job.Baslatan, "ScanCompleted",
            job.Id, job.Type, message);
        // Not awaited, so CompleteJob returns while the five-minute removal delay runs in the
        // background.
        CleanupJobLater(job.Id);
    }

    private async Task FailJob(ScanJob job, string error)
    {
        job.Status = "failed";
        // The job message carries the "Hata: " prefix, while the log row and logger receive the
        // raw error.
        job.Message = "Hata: " + error;
        job.CompletedAt = DateTimeOffset.UtcNow;
        _logger.LogError("Scan failed: {Type} - {Error}", job.Type, error);
        await WriteScanLog(job, "Hata", error);

        await MeshBridgeHub.BaslatanaYayinlaAsync(_hub.Clients, _kapsam, job.Baslatan, "ScanCompleted",
            job.Id, job.Type, job.Message);
        CleanupJobLater(job.Id);
    }

    /// <summary>
    /// Uses its own scope and catches every exception, so a database failure while logging does not
    /// escape into the caller's catch block and turn a completed job into a failed one.
    /// </summary>
    private async Task WriteScanLog(ScanJob job, string status, string message)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            // Known types get readable labels, and others such as "ad" or "group" are stored
            // as-is. The message is cut to 500 characters, and DurationMs is CompletedAt minus
            // StartedAt.
            db.ScanLogs.Add(new ScanLogEntity
            {
                ScanType = job.Type switch
                {
                    "network" => "Ağ Tarama",
                    "snmp" => "SNMP Tarama",
                    "printer" => "Yazıcı Tarama",
                    _ => job.Type
                },
                GroupName = job.Description,
                Status = status,
                Message = message.Length > 500 ? message[..500] : message,
                DurationMs = (long)(job.CompletedAt!.Value - job.StartedAt).TotalMilliseconds,
                StartedAt = job.StartedAt,
                CompletedAt = job.CompletedAt!.Value,
            });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scan log yazılamadı");
        }
    }

    /// <summary>
    /// Switch adaylarını eşzamanlı (24 paralel) SNMP denemesiyle tarar:
    /// önce cevap verenler tespit edilir, sonra yalnızca onlara tam tarama yapılır.
    /// Böylece binlerce serbest IP'de sıralı zaman aşımı beklenmez.
    /// </summary>
    private async Task<int> SwitchleriTara(
        ISnmpScanService snmpScan, IEnumerable<string> ipler, string community,
        ScanJob job, int baslangicSayaci, CancellationToken ct)
    {
        // Limits how many SNMP probes run at once.
        const int eszamanli = 24;
        var kapi = new SemaphoreSlim(eszamanli);
        int sayac = baslangicSayaci;
        var cevapVerenler = new List<string>();
        var kilit = new object();

        // ToList starts one task per address immediately, and the semaphore keeps at most 24
        // probes in flight. With the 2000 ms timeout, 254 silent addresses need about 11 waves,
        // roughly 22 seconds, instead of about 508 seconds one by one.
        var gorevler = ipler.Select(async ip =>
        {
            // WaitAsync sits outside the try. If it is cancelled, no slot was taken, and the
            // finally that releases a slot is never reached.
            await kapi.WaitAsync(ct);
            try
            {
                if (ct.IsCancellationRequested) return;
                bool cevap = await snmpScan.SnmpYanitVeriyorMu(ip, community, zamanAsimiMs: 2000, ct: ct);
                // Probes finish concurrently, so the lock guards the responder list, the counter
                // and the job fields they update.
                lock (kilit)
                {
                    if (cevap) cevapVerenler.Add(ip);
                    // A probe that throws skips this block, so its address is not counted.
                    job.ScannedCount = ++sayac;
                    job.CurrentTarget = ip;
                }
            }
            catch { /* tarama iptal veya cihaz hatası */ }
            finally { kapi.Release(); }
        }).ToList();

        // İlerleme bildirimi, taramayla eşzamanlı periyodik gönderilir.
        var bildirim = Task.Run(async () =>
        {
            // Sends progress about every 1.5 seconds while any probe is still pending. The outer
            // Task.Run gets CancellationToken.None, so only this loop decides when to stop.
            while (!ct.IsCancellationRequested && gorevler.Any(g => !g.IsCompleted))
            {
                await SendProgress(job);
                try { await Task.Delay(1500, ct); } catch { return; }
            }
        }, CancellationToken.None);

        // Probe and reporter exceptions are swallowed. The final progress event below reports the
        // settled counter.
        try { await Task.WhenAll(gorevler); } catch { }
        try { await bildirim; } catch { }
        await SendProgress(job);

        // The second phase runs a full scan only on the addresses that answered, one at a time, in
        // the order their probes finished. It does not change the counter.
        foreach (var ip in cevapVerenler)
        {
            if (ct.IsCancellationRequested) break;
            job.CurrentTarget = ip;
            try { await snmpScan.ScanSwitchAsync(ip, community, ct); } catch { /* tek cihaz hatası taramayı bozmaz */ }
            await SendProgress(job);
        }
        // The caller stores this as its running scannedCount.
        return sayac;
    }

    // ---- aralık/CIDR yardımcıları ---------------------------------------

    private static uint IpToUint(string ip)
    {
        var p = System.Net.IPAddress.Parse(ip).GetAddressBytes();
        return ((uint)p[0] << 24) | ((uint)p[1] << 16) | ((uint)p[2] << 8) | p[3];
    }

    /// <summary>
    /// Lazy and inclusive of both ends. It yields nothing when the end is below the start.
    /// </summary>
    private static IEnumerable<string> ExpandRange(string startIp, string endIp)
    {
        var start = IpToUint(startIp);
        var end = IpToUint(endIp);
        for (var ip = start; ip <= end; ip++)
            yield return $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
    }

    /// <summary>"10.119.0.0/24" biçimindeki bir ağ bloğunu ana bilgisayar aralığına açar (ağ+yay adresleri hariç).
    /// Geçerli bir ağ bloğu değilse (x-y aralığı, tek IP) null döner.</summary>
    private static (string? start, string? end) ParseCidr(string entry)
    {
        // Rejects the entry unless it has exactly one slash, an IPv4 address before it, and a
        // prefix from 0 to 32.
        var parts = entry.Split('/');
        if (parts.Length != 2
            || !System.Net.IPAddress.TryParse(parts[0].Trim(), out _)
            || !int.TryParse(parts[1].Trim(), out var prefix)
            || prefix < 0 || prefix > 32
            || System.Net.IPAddress.Parse(parts[0].Trim()).GetAddressBytes().Length != 4)
        {
            return (null, null);
        }

        var hostBits = 32 - prefix;
        var baseAddr = IpToUint(parts[0].Trim());
        // Prefix 0 is special-cased because a C# uint shift uses only the low five bits of the
        // count, so 1u << 32 would equal 1 instead of giving an all-zero mask.
        var mask = prefix == 0 ? 0u : ~((1u << hostBits) - 1);
        var network = baseAddr & mask;
        // /32 returns the single address, and /31 returns both of its addresses, since there are
        // no separate network and broadcast addresses to drop.
        if (hostBits <= 1)
            return (UintToIp(network), UintToIp(network + (hostBits == 1 ? 1u : 0)));
        // Otherwise returns the first and last usable hosts; for example, /24 gives .1 to .254 and
        // /30 gives .1 to .2.
        return (UintToIp(network + 1), UintToIp(network + ((1u << hostBits) - 2)));
    }

    private static string UintToIp(uint ip) =>
        $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";

    /// <summary>
    /// "x.x.x.1 - x.x.x.50" gibi bir aralığı ["x.x.x.1", "x.x.x.50"] olarak döndürür;
    /// aralık değilse null döner. Ayraç olarak "-" kullanılır.
    /// </summary>
    private static (string? start, string? end) ParseRange(string entry)
    {
        if (!entry.Contains('-')) return (null, null);
        for (int i = entry.Length - 1; i >= 0; i--)
        {
            if (entry[i] != '-') continue;
            var left = entry[..i].Trim();
            var right = entry[(i + 1)..].Trim();
            if (System.Net.IPAddress.TryParse(left, out _) && System.Net.IPAddress.TryParse(right, out _))
                return (left, right);
        }
        return (null, null);
    }

    /// <summary>
    /// After the delay the job disappears from every listing, and GetJob returns null for its id.
    /// </summary>
    private async Task CleanupJobLater(string jobId)
    {
        await Task.Delay(TimeSpan.FromMinutes(5));
        _jobs.TryRemove(jobId, out _);
    }
}
