/*
 * Runs a background loop that waits one minute after start, then wakes once a minute, rereads scan
 * intervals from the AppSettings table and runs whichever jobs are due. The jobs are: pinging
 * network devices and printers, resolving port-mapping IPs, a full SNMP sweep of configured
 * switches and printers, per-group scheduled scans, and placing devices into facilities.
 * Loop-local timestamps remember when ping, resolve and SNMP last ran, while a group's due time
 * comes from its LastScanAt column. Each job creates its own DI scope so scoped services such as
 * the DbContext are resolved fresh, and finished scans are written to the ScanLogs table through
 * WriteScanLogAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Periyodik SNMP tarama + Ping servisi.
/// Ping: Varsayılan 5 dk (AppSettings'den değiştirilebilir)
/// SNMP: Varsayılan 24 saat (AppSettings'den değiştirilebilir)
/// IP çözümleme: Varsayılan 30 dk (AppSettings'den değiştirilebilir)
/// </summary>
public sealed class PeriodicScanHostedService : BackgroundService
{
    /// <summary>
    /// Held instead of a DbContext because each job needs its own short-lived scope, while this
    /// service lives for the whole host lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PeriodicScanHostedService> _logger;

    public PeriodicScanHostedService(IServiceScopeFactory scopeFactory, ILogger<PeriodicScanHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// The schedule is tick-based: each pass reads the time once into now, compares it with the
    /// three last-run values and ends with a one-minute delay. A job can therefore start up to a
    /// minute after it becomes due, and intervals are measured from tick start, not from job end.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Periyodik tarama servisi başlatılıyor, 1 dakika bekleniyor...");

        // Cancellation during the initial delay ends the service without running any job.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
        catch (OperationCanceledException) { return; }

        _logger.LogInformation("Periyodik tarama servisi aktif, döngü başlıyor");

        // MinValue makes now minus the timestamp enormous, so ping and resolve run on the first
        // tick whatever the configured intervals are.
        var lastPing = DateTimeOffset.MinValue;
        var lastSnmp = DateTimeOffset.MinValue;
        var lastResolve = DateTimeOffset.MinValue;
        // Forces the SNMP sweep on the first tick; it is cleared only after that sweep returns
        // without an exception.
        var firstRun = true;

        while (!stoppingToken.IsCancellationRequested)
        {
            // An exception escaping a job lands in the catch below and skips the rest of that
            // tick; that job's timestamp is not advanced, so it is tried again on the next tick.
            try
            {
                // Ayarları DB'den oku
                var settings = await LoadScanSettingsAsync(stoppingToken);

                // This same now is used for the due checks and stored as the last-run time, so a
                // 5-minute ping interval means 5 minutes between tick starts.
                var now = DateTimeOffset.UtcNow;
                // Jobs that never ran show a placeholder instead of a huge elapsed value derived
                // from MinValue.
                _logger.LogDebug(
                    "Tarama tick: Ping={PingMin}dk, SNMP={SnmpH}sa, Resolve={ResMin}dk | Son: Ping={LastPing}, SNMP={LastSnmp}, Resolve={LastResolve}",
                    settings.PingIntervalMinutes,
                    settings.SnmpScanIntervalHours,
                    settings.ResolveIntervalMinutes,
                    lastPing == DateTimeOffset.MinValue ? "hiç" : $"{(now - lastPing).TotalMinutes:F0}dk önce",
                    lastSnmp == DateTimeOffset.MinValue ? "hiç" : $"{(now - lastSnmp).TotalHours:F1}sa önce",
                    lastResolve == DateTimeOffset.MinValue ? "hiç" : $"{(now - lastResolve).TotalMinutes:F0}dk önce");

                // Ping tarama
                if ((now - lastPing).TotalMinutes >= settings.PingIntervalMinutes)
                {
                    // Example: with PingIntervalMinutes 5 and a last ping at 10:00, the ticks at
                    // 10:01 through 10:04 skip and the 10:05 tick pings again.
                    _logger.LogInformation("Ping taraması başlatılıyor");
                    var sw = Stopwatch.StartNew();
                    await RunPingAsync(stoppingToken);
                    sw.Stop();
                    // DevicesFound is passed as 0; only the duration is measured here.
                    await WriteScanLogAsync("Ping", "Tüm Cihazlar", "OK", "Ping taraması tamamlandı", 0, sw.ElapsedMilliseconds);
                    lastPing = now;
                }

                // IP çözümleme (SNMP taramadan ÖNCE — MAC bilinen portların IP'sini hemen doldurur)
                if ((now - lastResolve).TotalMinutes >= settings.ResolveIntervalMinutes)
                {
                    // Resolve errors are caught locally and lastResolve still advances, so a
                    // failing resolve waits a full interval instead of retrying every minute, and
                    // the SNMP step below still runs in the same tick.
                    try
                    {
                        using var resolveScope = _scopeFactory.CreateScope();
                        var snmpScan = resolveScope.ServiceProvider.GetRequiredService<ISnmpScanService>();
                        await snmpScan.ResolveMappingsAsync(stoppingToken);
                        _logger.LogInformation("Port eşleştirme IP çözümlemesi güncellendi");
                    }
                    catch (Exception ex) { _logger.LogWarning(ex, "IP çözümleme hatası"); }
                    lastResolve = now;
                }

                // SNMP tarama (ilk çalıştırmada hemen, sonra belirtilen saat aralıklarıyla)
                if (firstRun || (now - lastSnmp).TotalHours >= settings.SnmpScanIntervalHours)
                {
                    // RunSnmpScanAsync catches per-switch and per-printer failures itself, so this
                    // branch usually reaches the lines that update lastSnmp and firstRun.
                    _logger.LogInformation("SNMP taraması başlatılıyor (firstRun={FirstRun})", firstRun);
                    var snmpSw = Stopwatch.StartNew();
                    await RunSnmpScanAsync(stoppingToken);
                    snmpSw.Stop();
                    await WriteScanLogAsync("SNMP", "Tüm Switchler/Yazıcılar", "OK", "SNMP taraması tamamlandı", 0, snmpSw.ElapsedMilliseconds);
                    _logger.LogInformation("SNMP taraması tamamlandı");
                    lastSnmp = now;
                    firstRun = false;
                }

                // Grup bazlı zamanlı taramalar (Ad Keşif, Subnet, Printer grupları)
                await RunGroupScheduledScansAsync(stoppingToken);

                // Yazıcı/ağ cihazlarını tesislere otomatik yerleştir (sessiz)
                await CihazTesisleriniYerlestirAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // The when filter lets exceptions raised during shutdown propagate out of
                // ExecuteAsync instead of being logged as errors; otherwise the loop logs and
                // carries on after the delay.
                _logger.LogError(ex, "Periyodik tarama hatası");
            }

            // Cancellation while waiting breaks the loop without an exception.
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>DB'den tarama aralıklarını oku (her tick'te — ayar değişikliği anında yansır).</summary>
    private async Task<ScanSettings> LoadScanSettingsAsync(CancellationToken ct)
    {
        // Starts from the defaults in ScanSettings. A key replaces its default only if it is
        // present, parses as an int and is greater than zero, so "0", "-3" or "abc" leave the
        // default in place.
        var result = new ScanSettings();
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            // The whole settings table is reread on every tick, so a changed interval takes effect
            // within about a minute.
            var all = await db.AppSettings.ToListAsync(ct);
            // ToDictionary throws on duplicate keys; that exception, like a database failure, is
            // swallowed below and all three defaults are returned.
            var dict = all.ToDictionary(s => s.Key, s => s.Value);

            if (dict.TryGetValue("PingIntervalMinutes", out var pv) && int.TryParse(pv, out var pi) && pi > 0)
                result.PingIntervalMinutes = pi;
            if (dict.TryGetValue("SnmpScanIntervalHours", out var sv) && int.TryParse(sv, out var si) && si > 0)
                result.SnmpScanIntervalHours = si;
            if (dict.TryGetValue("ResolveIntervalMinutes", out var rv) && int.TryParse(rv, out var ri) && ri > 0)
                result.ResolveIntervalMinutes = ri;
        }
        catch { /* DB erişilemezse varsayılan değerler kullanılır */ }
        return result;
    }

    /// <summary>
    /// Tarama tikinde yazıcı/ağ cihazlarını tesislere otomatik yerleştirir.
    /// </summary>
    private async Task CihazTesisleriniYerlestirAsync(CancellationToken ct)
    {
        // Runs on every tick with no interval of its own; TesisAtamaServisi gets this scope's
        // DbContext and returns a count that is logged only when nonzero.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var yerlesen = await TesisAtamaServisi.CihazlariYerlestirAsync(db, ct);
            if (yerlesen > 0)
                _logger.LogInformation("[TESIS] {Sayi} yazıcı/ağ cihazı tesise yerleşti", yerlesen);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "[TESIS] Cihaz yerleşimi yapılamadı");
        }
    }

    /// <summary>
    /// Pings both device lists, saving results per list, then a final pass turns off anything still
    /// flagged online whose LastSeen is more than 15 minutes old. Database failures here propagate
    /// to the caller, which skips the rest of the tick.
    /// </summary>
    private async Task RunPingAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Ağ cihazları ping
        var devices = await db.NetworkDevices.ToListAsync(ct);
        if (devices.Count > 0)
        {
            _logger.LogInformation("Ağ cihazları ping taraması: {Count} cihaz", devices.Count);
            // Every device is pinged concurrently with a 2-second timeout, so the batch takes
            // about as long as the slowest reply rather than the sum. Each lambda writes only its
            // own entity, and SaveChangesAsync runs once after all pings finish.
            var pingTasks = devices.Select(async device =>
            {
                try
                {
                    var reply = await PingHostAsync(device.IpAddress);
                    device.IsOnline = reply;
                    // LastSeen changes only on success, so a failed ping sets IsOnline false but
                    // keeps the last successful time.
                    if (reply) device.LastSeen = DateTimeOffset.UtcNow;
                }
                catch { /* ping hatası görmezden gel */ }
            });
            await Task.WhenAll(pingTasks);
            await db.SaveChangesAsync(ct);
            // The online count is taken from the in-memory entities after the batch.
            _logger.LogInformation("Ağ cihazları ping sonucu: {Online}/{Total} çevrimiçi",
                devices.Count(d => d.IsOnline), devices.Count);
        }

        // Yazıcı ping
        var printers = await db.Printers.ToListAsync(ct);
        if (printers.Count > 0)
        {
            _logger.LogInformation("Yazıcılar ping taraması: {Count} yazıcı", printers.Count);
            // Same concurrent pattern as the device batch above, with the same 2-second timeout
            // per printer.
            var pingTasks = printers.Select(async printer =>
            {
                try
                {
                    var reply = await PingHostAsync(printer.IpAddress);
                    printer.IsOnline = reply;
                    if (reply) printer.LastSeen = DateTimeOffset.UtcNow;
                }
                catch { }
            });
            await Task.WhenAll(pingTasks);
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Yazıcılar ping sonucu: {Online}/{Total} çevrimiçi",
                printers.Count(p => p.IsOnline), printers.Count);
        }

        // Ping başarısız olanları offline yap + 15 dakikadır görülmeyenleri offline işaretle
        var staleThreshold = DateTimeOffset.UtcNow.AddMinutes(-15);
        // Queried from the database after the saves above, selecting rows still flagged online
        // with LastSeen older than the threshold. Example: at 12:00 the threshold is 11:45, so a
        // printer last seen at 11:40 and still online is switched off here.
        var stalePrinters = await db.Printers
            .Where(p => p.IsOnline && p.LastSeen < staleThreshold)
            .ToListAsync(ct);
        foreach (var sp in stalePrinters) sp.IsOnline = false;

        var staleDevices = await db.NetworkDevices
            .Where(d => d.IsOnline && d.LastSeen < staleThreshold)
            .ToListAsync(ct);
        foreach (var sd in staleDevices) sd.IsOnline = false;

        // Saves only when at least one row was changed.
        if (stalePrinters.Count > 0 || staleDevices.Count > 0)
            await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Scans each switch returned by the network scan service, then resolves port mappings, then
    /// scans each printer row. A failure on one device is logged and the loop moves on, and a
    /// cancellation check before each device returns early without throwing.
    /// </summary>
    private async Task RunSnmpScanAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var scanService = scope.ServiceProvider.GetRequiredService<INetworkScanService>();
        var snmpScan = scope.ServiceProvider.GetRequiredService<ISnmpScanService>();
        var printerScan = scope.ServiceProvider.GetRequiredService<IPrinterScanService>();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Switch listesini al
        var switches = await scanService.GetSwitchConfigsAsync();

        // Her switch'i SNMP ile tara
        foreach (var sw in switches)
        {
            if (ct.IsCancellationRequested) return;
            try
            {
                _logger.LogInformation("Switch taranıyor: {Ip}", sw.IpAddress);
                // A switch with no configured community is queried with "public".
                await snmpScan.ScanSwitchAsync(sw.IpAddress, sw.SnmpCommunity ?? "public", ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Switch tarama hatası: {Ip}", sw.IpAddress);
            }
        }

        // IP çözümleme (yeni MAC'ler + mevcut güncelleme)
        if (switches.Count > 0)
        {
            // Mapping resolution runs only when at least one switch was listed; its failure is
            // logged and does not stop the printer sweep.
            try
            {
                await snmpScan.ResolveMappingsAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Eşleştirme çözümleme hatası");
            }
        }

        // Yazıcı SNMP taraması
        var printers = await db.Printers.ToListAsync(ct);
        foreach (var printer in printers)
        {
            if (ct.IsCancellationRequested) return;
            try
            {
                // Printers in this sweep are always queried with "public", unlike group scans,
                // which use the group's own community.
                await printerScan.ScanPrinterAsync(printer.IpAddress, "public", ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Yazıcı tarama hatası: {Ip}", printer.IpAddress);
            }
        }
    }

    /// <summary>
    /// Grup bazlı zamanlı taramaları çalıştırır.
    /// Her grup kendi ScanIntervalHours değerine göre tetiklenir.
    /// </summary>
    private async Task RunGroupScheduledScansAsync(CancellationToken ct)
    {
        // One scope and DbContext serve the whole pass, so the group entities loaded here stay
        // tracked and their LastScanAt changes are saved through the same context.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var scanService = scope.ServiceProvider.GetRequiredService<INetworkScanService>();
        var printerScan = scope.ServiceProvider.GetRequiredService<IPrinterScanService>();
        var snmpScan = scope.ServiceProvider.GetRequiredService<ISnmpScanService>();

        var now = DateTimeOffset.UtcNow;

        // Aktif grupların tümünü yükle
        var groups = await db.IpGroups
            .Where(g => g.IsActive)
            .ToListAsync(ct);

        foreach (var group in groups)
        {
            if (ct.IsCancellationRequested) return;

            // A group never scanned has a null LastScanAt, which becomes MinValue and makes it due
            // at once. Example: ScanIntervalHours 6 and a last scan 5.5 hours ago skips the group
            // until a later tick.
            var lastScan = group.LastScanAt ?? DateTimeOffset.MinValue;
            if ((now - lastScan).TotalHours < group.ScanIntervalHours) continue;

            _logger.LogInformation("Grup zamanlı tarama başlatılıyor: {Name} (Tür: {Type}, Aralık: {Hours}sa)",
                group.Name, group.GroupType, group.ScanIntervalHours);

            var gsw = Stopwatch.StartNew();
            try
            {
                // Domain groups keep the domain name in Subnets and work through credentials;
                // every other type treats Subnets as a list of IP entries.
                if (group.GroupType == "domain")
                {
                    // Ad Keşif grubu — yapılandırılmış AD/WMI kimliklerini öncelik sırasıyla dene
                    var domainCreds = await db.GroupCredentials
                        .Where(gc => gc.GroupId == group.Id)
                        .Include(gc => gc.Credential)
                        .OrderBy(gc => gc.Priority)
                        .Where(gc => gc.Credential.IsActive
                                  && (gc.Credential.CredentialType == "AD"
                                   || gc.Credential.CredentialType == "WMI"))
                        .ToListAsync(ct);

                    // Alan adı = Subnets alanındaki değer
                    var domainName = group.Subnets.Trim();

                    // Credentials are tried in ascending Priority among active AD and WMI entries,
                    // and the first one that both discovers and persists without throwing ends the
                    // loop. If every credential fails, or none is linked, nothing escapes this
                    // block, so the group is still marked scanned and logged as OK.
                    var adDiscovery = scope.ServiceProvider.GetRequiredService<IAdComputerDiscoveryService>();

                    foreach (var gc in domainCreds)
                    {
                        try
                        {
                            var cred = gc.Credential;
                            var computers = await adDiscovery.DiscoverComputersAsync(
                                domainName, cred.Username, cred.PasswordEncrypted);
                            await adDiscovery.PersistDiscoveredComputersAsync(domainName, computers);
                            _logger.LogInformation("AD keşfi tamamlandı: {Domain} — {Count} bilgisayar (kimlik: {Label})",
                                domainName, computers.Count, cred.Label);
                            break; // Bu kimlik başarılı, sonrakileri deneme
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "AD keşfi başarısız (kimlik: {Label}), sonraki deneniyor",
                                gc.Credential.Label);
                        }
                    }
                }
                else
                {
                    // Subnet / Printer / Switch grupları — IP aralığı parse
                    var entries = group.Subnets.Split(
                        new[] { ',', ';', '\n' },
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    // SNMP community: grup ayarından veya "public"
                    var printerCommunity = string.IsNullOrEmpty(group.SnmpCommunity) ? "public" : group.SnmpCommunity;

                    foreach (var entry in entries)
                    {
                        // Returning here on cancellation skips the LastScanAt update, so the group
                        // stays due.
                        if (ct.IsCancellationRequested) return;

                        try
                        {
                            // Non-null start and end mean the entry was a dash range of two
                            // addresses; otherwise it is a CIDR block or a single address.
                            var (startIp, endIp) = ParseRange(entry);
                            if (group.GroupType == "printer")
                            {
                                // Printer grubu — her IP için SNMP printer taraması
                                if (startIp is not null && endIp is not null)
                                {
                                    // IP aralığı — tüm IP'leri tara
                                    var bytesStart = System.Net.IPAddress.Parse(startIp).GetAddressBytes();
                                    var bytesEnd = System.Net.IPAddress.Parse(endIp).GetAddressBytes();
                                    var sUint = (uint)bytesStart[0] << 24 | (uint)bytesStart[1] << 16 | (uint)bytesStart[2] << 8 | bytesStart[3];
                                    var eUint = (uint)bytesEnd[0] << 24 | (uint)bytesEnd[1] << 16 | (uint)bytesEnd[2] << 8 | bytesEnd[3];
                                    for (uint ip = sUint; ip <= eUint && !ct.IsCancellationRequested; ip++)
                                    {
                                        var ipStr = $"{ip >> 24 & 255}.{ip >> 16 & 255}.{ip >> 8 & 255}.{ip & 255}";
                                        // Addresses are scanned one after another, not
                                        // concurrently, and an exception here ends only the rest
                                        // of this entry.
                                        await printerScan.ScanPrinterAsync(ipStr, printerCommunity, ct);
                                    }
                                }
                                else
                                {
                                    // CIDR subnet — tüm IP'leri tara
                                    await printerScan.ScanSubnetForPrintersAsync(entry, printerCommunity, ct);
                                }
                            }
                            else if (group.GroupType == "switch")
                            {
                                // Switch grubu — aralık/CIDR içinde SNMP yanıtı verenleri tara, tek IP doğrudan taranır
                                var (cidrStart, cidrEnd) = CidrAraligi(entry);
                                // A dash range is checked first, then a parseable CIDR block, and
                                // anything else is treated as one address.
                                if (startIp is not null && endIp is not null)
                                {
                                    var sUint = IpDegeri(startIp);
                                    var eUint = IpDegeri(endIp);
                                    for (uint ip = sUint; ip <= eUint && !ct.IsCancellationRequested; ip++)
                                    {
                                        var ipStr = DegerdenIp(ip);
                                        try
                                        {
                                            // Each address first gets a 2000 ms SNMP probe, and
                                            // only responders get the full switch scan;
                                            // per-address errors are swallowed so the sweep
                                            // continues.
                                            var alive = await snmpScan.SnmpYanitVeriyorMu(ipStr, printerCommunity, 2000, ct);
                                            if (alive)
                                                await snmpScan.ScanSwitchAsync(ipStr, printerCommunity, ct);
                                        }
                                        catch { }
                                    }
                                }
                                else if (cidrStart is not null && cidrEnd is not null)
                                {
                                    var sUint = IpDegeri(cidrStart);
                                    var eUint = IpDegeri(cidrEnd);
                                    for (uint ip = sUint; ip <= eUint && !ct.IsCancellationRequested; ip++)
                                    {
                                        var ipStr = DegerdenIp(ip);
                                        try
                                        {
                                            var alive = await snmpScan.SnmpYanitVeriyorMu(ipStr, printerCommunity, 2000, ct);
                                            if (alive)
                                                await snmpScan.ScanSwitchAsync(ipStr, printerCommunity, ct);
                                        }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    // Tek IP — doğrudan SNMP switch taraması
                                    await snmpScan.ScanSwitchAsync(entry.Trim(), printerCommunity, ct);
                                }
                            }
                            else
                            {
                                // Subnet grubu — Ping tarama
                                if (startIp is not null && endIp is not null)
                                    await scanService.ScanRangeAsync(startIp, endIp, ct);
                                else
                                    await scanService.ScanSubnetAsync(entry, ct);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Grup tarama hatası: {Entry}", entry);
                        }
                    }
                }

                // LastScanAt güncelle
                group.LastScanAt = DateTimeOffset.UtcNow;
                // Reached only after all entries or credentials were handled; if the pass returned
                // on cancellation or threw before this point, the saved LastScanAt stays as it was
                // and the group is retried on a later tick.
                await db.SaveChangesAsync(ct);
                gsw.Stop();
                _logger.LogInformation("Grup zamanlı tarama tamamlandı: {Name}", group.Name);
                await WriteScanLogAsync("Grup (" + group.GroupType + ")", group.Name, "OK",
                    "Tarama tamamlandı", 0, gsw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                gsw.Stop();
                _logger.LogWarning(ex, "Grup tarama hatası: {Name}", group.Name);
                // The failure text goes through HataCevirici.Turkce and is cut to its first 500
                // characters before being stored in the scan log.
                var hataTurkce = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
                if (hataTurkce.Length > 500) hataTurkce = hataTurkce.Substring(0, 500);
                await WriteScanLogAsync("Grup (" + group.GroupType + ")", group.Name, "Hata",
                    hataTurkce, 0, gsw.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>Tarama sonucunu ScanLog tablosuna yaz</summary>
    private async Task WriteScanLogAsync(string scanType, string groupName, string status, string message, int devicesFound, long durationMs)
    {
        // Uses its own scope so a log write never shares change tracking with the caller's
        // context; any failure is only logged and cannot interrupt the scan loop.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            // StartedAt is derived by subtracting the duration from the current time; for example,
            // durationMs 90000 puts it 90 seconds before CompletedAt. Every caller in this class
            // passes 0 for devicesFound.
            db.ScanLogs.Add(new ScanLogEntity
            {
                ScanType = scanType,
                GroupName = groupName,
                Status = status,
                Message = message,
                DevicesFound = devicesFound,
                DurationMs = durationMs,
                StartedAt = DateTimeOffset.UtcNow.AddMilliseconds(-durationMs),
                CompletedAt = DateTimeOffset.UtcNow
            });
            // Called without the cancellation token, so the entry is still attempted while the
            // host is stopping.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Tarama logu yazılamadı");
        }
    }

    // --- Yardımcılar ---

    private static async Task<bool> PingHostAsync(string ip)
    {
        // Returns true only for an IPStatus.Success reply within 2000 ms. Timeouts, unreachable
        // hosts and exceptions such as an unparseable address all give false, so callers never see
        // an exception from here.
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, 2000);
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }

    /// <summary>Ayraç olmayan girdilerde (ör. 192.168.1.0/24) start/end null; ScanSubnetAsync CIDR'ı parse eder.</summary>
    private static (string? Start, string? End) ParseRange(string entry)
    {
        if (!entry.Contains('-')) return (null, null);
        for (var dash = entry.Length - 1; dash >= 0; dash--)
        {
            if (entry[dash] != '-') continue;
            var s = entry[..dash].Trim();
            var e = entry[(dash + 1)..].Trim();
            if (IPAddress.TryParse(s, out _) && IPAddress.TryParse(e, out _)) return (s, e);
        }
        return (null, null);
    }

    private static uint IpDegeri(string ip)
    {
        var b = IPAddress.Parse(ip).GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    /// <summary>
    /// Inverse of IpDegeri: shifts out each byte from high to low, so 3232235786 becomes
    /// 192.168.1.10.
    /// </summary>
    private static string DegerdenIp(uint ip)
        => $"{ip >> 24 & 255}.{ip >> 16 & 255}.{ip >> 8 & 255}.{ip & 255}";

    /// <summary>CIDR ("192.168.1.0/24") → host aralığı (ağ ve yayın adresi dışı). Aralık için (null, null).</summary>
    private static (string? Start, string? End) CidrAraligi(string girdi)
    {
        // Returns (null, null) unless the input has exactly one slash, an IPv4 address and a
        // prefix from 0 to 32; this is how dash ranges and single addresses fall through to the
        // other branches.
        var parca = girdi.Split('/');
        if (parca.Length != 2) return (null, null);
        if (!IPAddress.TryParse(parca[0].Trim(), out var ip) || ip.GetAddressBytes().Length != 4)
            return (null, null);
        if (!int.TryParse(parca[1].Trim(), out var prefix) || prefix < 0 || prefix > 32)
            return (null, null);
        var hostBits = 32 - prefix;
        var mask = prefix == 0 ? 0u : (uint)~((1 << hostBits) - 1);
        var ag = IpDegeri(parca[0].Trim()) & mask;
        if (hostBits <= 1)
            return (DegerdenIp(ag), DegerdenIp(ag | (uint)(hostBits == 1 ? 1 : 0)));
        return (DegerdenIp(ag + 1), DegerdenIp(ag + ((1u << hostBits) - 2u)));
    }

    /// <summary>Tarama ayarları DB'den okunur (Settings sayfasında değiştirilebilir).</summary>
    private sealed class ScanSettings
    {
        /// <summary>
        /// These defaults apply whenever a setting is missing, not numeric, not positive, or the
        /// table cannot be read.
        /// </summary>
        public int PingIntervalMinutes { get; set; } = 5;
        public int SnmpScanIntervalHours { get; set; } = 24;
        public int ResolveIntervalMinutes { get; set; } = 30;
    }
}
