/*
 * Runs a server-ordered self-update of the agent executable. HandleSelfUpdate checks the URL,
 * waits a random delay, downloads the new build next to the running exe with retries on 503, and
 * rejects it if it is too small, not a valid PE file, the same version or a blocked version. The
 * swap is then handed off in one of two ways: as a service, a flag file is written for a watcher;
 * in console mode, a batch script is started that replaces the exe and rolls back if the new one
 * does not stay running. Each outcome that gets reported goes through ReportUpdateToServer, which
 * only sends while the hub is connected.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Agent;


namespace MerkezKontrol.Agent.Services;

public sealed partial class AgentHubClient : IAsyncDisposable
{
    private async Task HandleSelfUpdate(string downloadUrl)
    {
        // Both versions are sent as "?" because the current version has not been read yet at this
        // point.
        if (!GuncellemeAdresiGuvenliMi(downloadUrl))
        {
            await ReportUpdateToServer("?", "?", "Failed", "Guncelleme adresi sunucuya ait degil, reddedildi");
            return;
        }

        // Next's upper bound is exclusive, so the wait is 0 to 119999 ms. This keeps many agents
        // that get the same command from all downloading at the same moment.
        var jitterMs = System.Random.Shared.Next(0, 120000);
        _logger.LogInformation("Self-update komutu alındı, {Jitter}ms sonra başlayacak: {Url}", jitterMs, downloadUrl);
        await Task.Delay(jitterMs);

        var asm = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // The version is trimmed to three parts, for example 2.4.1, so it matches the format
        // newVersion is put into below before the two are compared.
        var currentVersion = asm is not null ? $"{asm.Major}.{asm.Minor}.{asm.Build}" : "?";
        string? tempPath = null;

        try
        {
            var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(currentExe))
            {
                _logger.LogError("Self-update: CurrentExe path alınamadı!");
                await ReportUpdateToServer(currentVersion, "?", "Failed", "CurrentExe path alınamadı");
                return;
            }

            _logger.LogInformation("Self-update: CurrentExe={Path}", currentExe);

            var exeDir = System.IO.Path.GetDirectoryName(currentExe);
            // The new build is written into the same folder as the running exe, and both swap
            // paths move it from there.
            tempPath = System.IO.Path.Combine(exeDir, "MerkezKontrol.Agent.new.exe");

            var flagPath = System.IO.Path.Combine(exeDir, "update_ready.flag");
            // A flag plus a new exe means an earlier run already handed off to the watcher, so the
            // command is ignored without a report.
            if (System.IO.File.Exists(flagPath) && System.IO.File.Exists(tempPath))
            {
                _logger.LogInformation("Self-update: Zaten bekleyen güncelleme var, tekrar indirilmeyecek");
                return;
            }

            var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
            if (arch == System.Runtime.InteropServices.Architecture.X86)
            {
                // A URL with no query gets "?arch=x86" and one with a query gets "&arch=x86".
                downloadUrl += (downloadUrl.Contains('?') ? "&" : "?") + "arch=x86";
                _logger.LogInformation("Self-update: 32-bit mimari tespit edildi, x86 exe indirilecek");
            }

            _logger.LogInformation("Self-update: İndirme başlıyor... {Url}", downloadUrl);

            using var http = AgentTlsPolicy.CreateClient(TimeSpan.FromMinutes(10));

            System.Net.Http.HttpResponseMessage? response = null;
            // There are at most five tries, and only a 503 leads to another try. Each wait is 30
            // to 119 seconds. The logged number is the next attempt, so after the first 503 it
            // shows 2/5.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                response = await http.GetAsync(downloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                if (response.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable)
                    break;

                response.Dispose();
                var delay = TimeSpan.FromSeconds(30 + System.Random.Shared.Next(0, 90));
                _logger.LogWarning("Self-update: Sunucu yoğun (503), {Delay}s sonra tekrar denenecek (deneme {N}/5)",
                    delay.TotalSeconds, attempt + 2);
                await Task.Delay(delay);
            }

            // If all five tries returned 503, the response left here is a 503, so this throws and
            // the outer catch reports the failure.
            response!.EnsureSuccessStatusCode();
            // A missing Content-Length header is logged as 0 and is not used for any check.
            var contentLength = response.Content.Headers.ContentLength.GetValueOrDefault();
            _logger.LogInformation("Self-update: Sunucu yanıtı OK, boyut={Size} bytes", contentLength);

            if (System.IO.File.Exists(tempPath))
            {
                var locked = false;
                try
                {
                    // A leftover new exe from an earlier run must be removed first. If deleting it
                    // fails, for example because it is still open, the code tries to rename it out
                    // of the way and then delete the renamed copy.
                    System.IO.File.Delete(tempPath);
                }
                catch
                {
                    locked = true;
                }

                if (locked)
                {
                    // The TickCount suffix gives the renamed file a name that is unlikely to clash
                    // with an earlier leftover.
                    var trashPath = tempPath + $".{Environment.TickCount}.tmp";
                    try { System.IO.File.Move(tempPath, trashPath); } catch { }
                    try { System.IO.File.Delete(trashPath); } catch { }

                    // The move and delete errors are swallowed, so whether tempPath still exists
                    // is the only test of success.
                    if (System.IO.File.Exists(tempPath))
                    {
                        _logger.LogError("Self-update: {Path} silinemedi, dosya kilitli", tempPath);
                        await ReportUpdateToServer(currentVersion, "?", "Failed", "new.exe dosyası kilitli, silinemedi");
                        return;
                    }
                }
            }

            // FileMode.Create truncates any file that is there, and the using block closes the
            // stream before FileInfo reads the final length.
            using (var fs = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                await response.Content.CopyToAsync(fs);
                _logger.LogInformation("Self-update: Dosya yazıldı: {Path}, {Size} bytes", tempPath, fs.Length);
            }

            var downloaded = new System.IO.FileInfo(tempPath);
            // Any file under 1 KB is treated as a bad download and removed before the PE check
            // runs.
            if (downloaded.Length < 1024)
            {
                _logger.LogError("Self-update: İndirilen dosya çok küçük ({Size} bytes), güncelleme iptal", downloaded.Length);
                await ReportUpdateToServer(currentVersion, "?", "Failed", $"İndirilen dosya çok küçük: {downloaded.Length} bytes");
                AgentHubClient.TryDelete(tempPath);
                return;
            }

            if (!IsValidPeFile(tempPath))
            {
                _logger.LogError("Self-update: İndirilen dosya geçerli bir EXE değil, güncelleme iptal");
                await ReportUpdateToServer(currentVersion, "?", "Failed", "İndirilen dosya geçerli bir EXE değil");
                AgentHubClient.TryDelete(tempPath);
                return;
            }

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(tempPath);
            var fileVersion = versionInfo.FileVersion ?? "0.0.0.0";
            var newVersion = System.Version.TryParse(fileVersion, out var parsed)
                ? $"{parsed.Major}.{parsed.Minor}.{parsed.Build}"
                : fileVersion;
            _logger.LogInformation("Self-update: Yeni versiyon={Version}, Mevcut={Current}", newVersion, currentVersion);

            // When the versions match, the temp file is deleted and nothing is reported to the
            // server.
            if (newVersion == currentVersion)
            {
                _logger.LogInformation("Self-update: Zaten aynı versiyon ({Version}), güncelleme gereksiz", newVersion);
                AgentHubClient.TryDelete(tempPath);
                return;
            }

            if (IsVersionBlocked(newVersion))
            {
                _logger.LogWarning("Self-update: Versiyon {Version} daha önce 3 kez başarısız oldu, atlanıyor", newVersion);
                await ReportUpdateToServer(currentVersion, newVersion, "Blocked", "Versiyon 3 kez başarısız oldu, bloklandı");
                AgentHubClient.TryDelete(tempPath);
                return;
            }

            var svcName = AgentHubClient.GetServiceName();
            _logger.LogInformation("Self-update: Servis adı={Name}", svcName ?? "NULL (konsol modunda)");

            // A non-null service name selects the watcher handoff. Null means console mode, where
            // this process arranges the swap itself.
            if (svcName is not null)
            {
                var readyFlag = System.IO.Path.Combine(exeDir, "update_ready.flag");
                // The flag holds the new version as UTF-8 without a BOM. Together with the new
                // exe, it makes the check near the top skip later commands.
                await System.IO.File.WriteAllTextAsync(readyFlag, newVersion, new System.Text.UTF8Encoding(false));
                _logger.LogInformation("Self-update: Flag dosyası yazıldı, watcher devralacak: {Flag}", readyFlag);
                // The size uses integer division, so 5,000,000 bytes shows as 4MB.
                await ReportUpdateToServer(currentVersion, newVersion, "Downloading",
                    $"İndirildi, watcher devralacak ({downloaded.Length / 1048576}MB)");
            }
            else
            {
                var backupPath = System.IO.Path.Combine(exeDir, "MerkezKontrol.Agent.backup.exe");
                var batPath = System.IO.Path.Combine(exeDir, "update.bat");
                var logPath = System.IO.Path.Combine(exeDir, "update_log.txt");

                // A backup copy is made before the script runs, so rollback has a file to restore
                // even if the script's own move to backup fails.
                System.IO.File.Copy(currentExe, backupPath, true);
                // This is called before the swap, so the new version is recorded before the
                // outcome is known.
                RecordFailedUpdate(newVersion);

                // The script kills every MerkezKontrol.Agent.exe twice with pauses, including this
                // process, then moves the old exe to backup. It moves the new exe into place,
                // falling back to copy and delete, and starts it. It checks for the process after
                // 25 seconds and again after 20 more. If the process is missing, it restores the
                // backup and starts it; otherwise it deletes the backup. Finally the script
                // deletes itself.
                var script =
                    "@echo off\n" +
                    $"echo [%date% %time%] Guncelleme basliyor (konsol) > \"{logPath}\"\n" +
                    "timeout /t 3 /nobreak >nul\n" +
                    $"taskkill /F /IM MerkezKontrol.Agent.exe >> \"{logPath}\" 2>&1\n" +
                    "timeout /t 3 /nobreak >nul\n" +
                    $"taskkill /F /IM MerkezKontrol.Agent.exe >> \"{logPath}\" 2>&1\n" +
                    "timeout /t 2 /nobreak >nul\n" +
                    "\n" +
                    $"if exist \"{currentExe}\" (\n" +
                    $"    move /Y \"{currentExe}\" \"{backupPath}\" >> \"{logPath}\" 2>&1\n" +
                    ")\n" +
                    $"move /Y \"{tempPath}\" \"{currentExe}\" >> \"{logPath}\" 2>&1\n" +
                    "if errorlevel 1 (\n" +
                    $"    copy /Y \"{tempPath}\" \"{currentExe}\" >> \"{logPath}\" 2>&1\n" +
                    $"    del \"{tempPath}\" >nul 2>&1\n" +
                    ")\n" +
                    "\n" +
                    $"start \"\" \"{currentExe}\"\n" +
                    "timeout /t 25 /nobreak >nul\n" +
                    "\n" +
                    "tasklist /FI \"IMAGENAME eq MerkezKontrol.Agent.exe\" | find \"MerkezKontrol\" >nul 2>&1\n" +
                    "if %errorlevel% neq 0 (\n" +
                    "    timeout /t 20 /nobreak >nul\n" +
                    "    tasklist /FI \"IMAGENAME eq MerkezKontrol.Agent.exe\" | find \"MerkezKontrol\" >nul 2>&1\n" +
                    ")\n" +
                    "if %errorlevel% neq 0 (\n" +
                    $"    echo [%time%] Guncelleme basarisiz, rollback >> \"{logPath}\"\n" +
                    $"    move /Y \"{backupPath}\" \"{currentExe}\" >> \"{logPath}\" 2>&1\n" +
                    $"    start \"\" \"{currentExe}\"\n" +
                    ") else (\n" +
                    $"    echo [%time%] Guncelleme basarili >> \"{logPath}\"\n" +
                    $"    del \"{backupPath}\" >nul 2>&1\n" +
                    ")\n" +
                    "del \"%~f0\" >nul 2>&1";

                await System.IO.File.WriteAllTextAsync(batPath, script, new System.Text.UTF8Encoding(false));
                _logger.LogInformation("Self-update: Bat dosyası yazıldı (konsol modu)");

                // The script is started hidden. Dispose only releases the Process handle, so the
                // script keeps running and later kills this process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batPath + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                })?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any exception in the steps above ends up here, including the HTTP status failure and
            // file errors. It reports Failed with a Turkish message and removes the partial
            // download.
            _logger.LogError(ex, "Self-update başarısız");
            await ReportUpdateToServer(currentVersion, "?", "Failed", $"Hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}");
            if (tempPath is not null) AgentHubClient.TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Reports an update outcome to the hub and never throws. When the hub is null or not
    /// connected, the report is dropped without logging, and send errors are only logged at Debug
    /// level.
    /// </summary>
    private async Task ReportUpdateToServer(string? oldVersion, string? newVersion, string status, string message)
    {
        try
        {
            if (_hub?.State == HubConnectionState.Connected)
            {
                await _hub.InvokeAsync("ReportUpdateResult",
                    _agentId, oldVersion, newVersion, status, message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Güncelleme sonucu raporlanamadı");
        }
    }
}
